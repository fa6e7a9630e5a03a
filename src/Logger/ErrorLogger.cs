using SelbeRia;

namespace Logger
{
    /// <summary>
    /// The agent-wide log, for the parts that have no LogSource of their own.
    /// </summary>
    public static class ErrorLogger
    {
        private static readonly object lockObj = new object();
        private static LogWriter mWriter;

        public static void Log(string message, bool onlyIfDebug)
        {
            lock (lockObj)
            {
                if (mWriter == null)
                {
                    mWriter = new LogWriter("ErrorLogger");
                }
            }
            mWriter.Log(message, onlyIfDebug);
        }
    }
}
