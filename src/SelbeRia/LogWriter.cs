/*
 * Keeps a per-source, day-by-day text log. Log builds a timestamped entry and appends it to a
 * shared StringBuilder under a lock. Every two seconds a background thread refreshes the debug
 * flag and calls InternalWrite, which takes the buffer and appends it to today's file in the
 * source's folder. At a day change, InternalWrite deletes folder files outside a seven-day window.
 * A ProcessExit handler flushes whatever is still buffered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SelbeRia
{
    public class LogWriter
    {
        private StringBuilder mSB;
        /// <summary>
        /// Guards mSB, because Log runs on callers' threads while InternalWrite runs on the
        /// background thread or in the exit handler.
        /// </summary>
        object lockObj;
        private string mSourceName;
        private System.Threading.Thread mThread;

        /// <summary>
        /// Marked volatile so that Log, on other threads, sees the value the background loop last
        /// set.
        /// </summary>
        private volatile bool mDebugMode;

        public LogWriter(string sourceName)
        {
            lockObj = new object();
            mSourceName = sourceName;
            mSB = new StringBuilder();
            // The folder is the shared log directory plus the source name. Failure to create it is
            // ignored, so later writes in that case just fail silently.
            string sDir = System.IO.Path.Combine(PathProvider.AppPaths.GetLogDirectory(), mSourceName);
            if (!System.IO.Directory.Exists(sDir))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(sDir);
                }
                catch { }
            }
            // At startup this removes files created more than seven days ago, the window kept at a
            // day change.
            CleanDirectory(sDir);
            mThread = new System.Threading.Thread(new System.Threading.ThreadStart(BackgroundLoop));
            // A background thread does not keep the process alive, so what is still buffered is
            // written when the process exits.
            mThread.IsBackground = true;
            // InternalWrite may run here while the background thread is also in it, because only
            // the buffer swap is locked.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => InternalWrite();
            mThread.Name = "LogWriter_" + sourceName;
            mThread.Start();
        }

        /// <summary>
        /// Holds the file name of the previous flush, and is null until the first non-empty flush,
        /// so no day-change cleanup runs on the first write.
        /// </summary>
        private string mLastWriteLogName = null;
        private void BackgroundLoop()
        {
            while (true)
            {
                try
                {
                    mDebugMode = IsDebugMode();
                    InternalWrite();
                }
                catch
                {

                }
                // Sets how often the debug flag is refreshed and the buffer written. Entries wait
                // up to about two seconds before reaching disk.
                System.Threading.Thread.Sleep(2000);
            }
        }

        private void InternalWrite()
        {
            string cSB = null;
            lock (this.lockObj)
            {
                // Copying and clearing in one lock means each entry goes into exactly one flush,
                // either this one or the next.
                cSB = mSB.ToString();
                mSB.Clear();
            }
            // Nothing touches the disk or the cleanup when there is nothing to write.
            if (string.IsNullOrWhiteSpace(cSB))
                return;

            string sCurrentLogName = CurrentLogName();

            List<string> validLogs = new List<string>();
            validLogs.Add(sCurrentLogName);

            // Adds the names for days −1 through −6, so together with today, seven file names are
            // kept.
            for (int i = 0; i < 6; i++)
            {
                int iDay = (-1 * (i + 1));
                validLogs.Add(
                    mSourceName + "." +
                    "log." +
                    DateTime.Now.AddDays(iDay).ToString("yyyy_MM_dd") + ".txt"
                    );
            }

            // Runs only when the date changed since the last flush. For example, going from day D
            // to D+1 keeps D+1 and the six days before it, and deletes every other file in the
            // folder, including files not written by this class.
            if (!string.IsNullOrEmpty(mLastWriteLogName) && mLastWriteLogName != sCurrentLogName)
            {
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(System.IO.Path.Combine(PathProvider.AppPaths.GetLogDirectory(), mSourceName));
                foreach (System.IO.FileInfo file in di.GetFiles())
                {
                    if (validLogs.Contains(file.Name) == false)
                    {
                        try { file.Delete(); }
                        catch { }

                    }
                }
                mLastWriteLogName = sCurrentLogName;
            }
            else
            {
                mLastWriteLogName = sCurrentLogName;
            }
            // Every flush re-reads the date, so an entry buffered just before midnight can land in
            // the next day's file.
            string fileTW = System.IO.Path.Combine(System.IO.Path.Combine(PathProvider.AppPaths.GetLogDirectory(), mSourceName), mLastWriteLogName);
            try
            {
                // AppendAllText creates the file when it is missing. A failed write is ignored,
                // and the entries are lost.
                System.IO.File.AppendAllText(fileTW, cSB);
            }
            catch { }
            validLogs.Clear();
            validLogs = null;
        }

        private void CleanDirectory(string dirPath)
        {
            try
            {
                string[] files = System.IO.Directory.GetFiles(dirPath);
                // Going by creation time, the whole loop is inside one try, so the first file that
                // can't be deleted stops the cleanup of the remaining files.
                DateTime limit = DateTime.Now.AddDays(-7);
                foreach (string file in files)
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo(file);
                    if (fi.CreationTime < limit)
                    {
                        fi.Delete();
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        private string CurrentLogName()
        {
            // For example, source SigCheck gives SigCheck.log.yyyy_MM_dd.txt. The date format
            // matches the one in InternalWrite's keep-list, so today's file is never deleted.
            return mSourceName + ".log." + DateTime.Now.ToString("yyyy_MM_dd") + ".txt";
        }

        public void Log(string message, bool onlyIfDebug)
        {
            // Debug-only messages are dropped before formatting, so they cost little while debug
            // mode is off.
            if (onlyIfDebug == true && mDebugMode == false)
                return;

            // The entry layout is [dd-MM-yyyyTHH:mm:ss.fff][Source]~message. The timestamp records
            // when Log was called, not when the entry was flushed.
            string entry = "[" + DateTime.Now.ToString("dd-MM-yyyyTHH:mm:ss.fff") + "][";
            if (mSourceName != null)
            {
                entry += mSourceName + "]~";
            }
            // Each entry ends with its own line break.
            entry += message + Environment.NewLine;
            lock (lockObj)
            {
                mSB.Append(entry);
            }
        }

        /// <summary>
        /// Debug mode is on when a debugger is attached, or when a fixed-name file next to the
        /// executable holds a set code, compared after trimming and lowercasing. Any exception
        /// leaves it off.
        /// </summary>
        private bool IsDebugMode()
        {
            bool ret = false;

            try
            {
                string debugFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "DordetoMasterLogDebug.txt");
                ret = System.Diagnostics.Debugger.IsAttached || (System.IO.File.Exists(debugFilePath) && System.IO.File.ReadAllText(debugFilePath).Trim().ToLower() == "mylonglongdebugcode");

            }
            catch
            {

            }
            return ret;
        }

    }

}
