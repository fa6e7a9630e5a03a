/*
 * Runs the sigcheck64.exe tool on a file and turns its comma-separated output into a JObject of
 * selected signature and version fields plus a timestamp. Those objects are cached on disk under
 * each file's SHA-256. GetSigcheckResultFromCache is the entry point: it hashes the file,
 * remembering hashes per path in fileHashes, and returns a cached object when there is one.
 * Otherwise it calls ConvertSigcheckResultToJObjArray, which runs the tool through
 * GetResultFromSigCheck. Each new result is added to jSigcheckResultCache and the whole cache file
 * is rewritten. The cache is read from disk once, when the class is first initialized.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SelbeRia.Helpers;
using Newtonsoft.Json;
using FileHashing;
using PathProvider;

namespace SelbeRia.Helpers
{
    public static class SigCheckHelper
    {


        /// <summary>
        /// Only header columns named here are copied into a result, and matching is exact and
        /// case-sensitive.
        /// </summary>
        private static string[] arrExpectedKeyword = new string[] { "Verified", "Path", "Signer", "Company", "File Version", "Product Version", "Publisher", "Company", "File Type", "Product", "Description" };
        private static string sigcheckFilePath = Path.Combine(AppPaths.DORDETOAgentPath(), "sigcheck64.exe");
        private static string sigcheckCacheFilePath = Path.Combine(AppPaths.DORDETOAgentConfigPath(), "signature", "sigcheckresultcache.txt");
        private static Dictionary<string, string> fileHashes = new Dictionary<string, string>();
        /// <summary>
        /// Static fields initialize in textual order, so sigcheckCacheFilePath is already set when
        /// this runs. Placed above it, the loader would get a null path and start with an empty
        /// cache.
        /// </summary>
        public static JObject jSigcheckResultCache = LoadSigcheckResultCache(sigcheckCacheFilePath);

        private static JObject LoadSigcheckResultCache(string cachefilepath)
        {
            JObject jsigcheckresultcache = new JObject();
            try
            {
                AVLog.Log(LogSource.SigCheck, "Start_LoadSigcheckResultCache...", true);

                if (File.Exists(cachefilepath))
                {
                    // JSON that is not an object leaves the cache null, which makes every later
                    // lookup skip caching; a parse error is caught and keeps the empty object.
                    jsigcheckresultcache = JsonConvert.DeserializeObject(File.ReadAllText(cachefilepath)) as JObject;
                }

                AVLog.Log(LogSource.SigCheck, "End_LoadSigcheckResultCache.", true);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SigCheck, "Error_LoadSigcheckResultCache.", false);
                AVLog.Log(LogSource.SigCheck, e.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, e.StackTrace ?? "", false);
            }

            return jsigcheckresultcache;
        }

        private static void SaveSigcheckResultCache()
        {
            try
            {
                AVLog.Log(LogSource.SigCheck, "Start_SaveSigcheckResultCache...", true);

                if (!Directory.Exists(Path.GetDirectoryName(sigcheckCacheFilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(sigcheckCacheFilePath));
                }

                File.WriteAllText(sigcheckCacheFilePath, jSigcheckResultCache.ToString());

                AVLog.Log(LogSource.SigCheck, "SaveSigcheckResultCache: " + sigcheckCacheFilePath + " succeed.", true);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SigCheck, "Error_SaveSigcheckResultCache.", false);
                AVLog.Log(LogSource.SigCheck, e.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, e.StackTrace ?? "", false);
            }
        }

        private static List<string> GetResultFromSigCheck(string filepath)
        {
            List<string> liresult = new List<string>();
            try
            {
                AVLog.Log(LogSource.SigCheck, "GetResultFromSigCheck: " + filepath + ", Start...", true);

                ProcessStartInfo ps = new ProcessStartInfo(sigcheckFilePath);
                // The path is quoted after any quotes in it are removed, so a path with spaces
                // stays one argument; -c asks sigcheck for comma-separated output.
                string arguments = "\"" + (filepath ?? "").Replace("\"", "") + "\" /accepteula -c -nobanner";
                ps.Arguments = arguments;
                ps.UseShellExecute = false;
                ps.CreateNoWindow = true;
                ps.RedirectStandardOutput = true;
                Process process = Process.Start(ps);
                // Output is read to its end before waiting, so the 5000 ms timeout below only
                // starts once the tool closes its output stream.
                while (!process.StandardOutput.EndOfStream)
                {
                    string line = process.StandardOutput.ReadLine();
                    liresult.Add(line);
                    Console.WriteLine(line);
                }

                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                }

                process.Dispose();
                process = null;

                AVLog.Log(LogSource.SigCheck, "End_GetResultFromSigCheck.", true);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SigCheck, "Error_GetResultFromSigCheck.", false);
                AVLog.Log(LogSource.SigCheck, e.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, e.StackTrace ?? "", false);
            }
            return liresult;
        }


        private static JObject ConvertSigcheckResultToJObjArray(string filepath)
        {
            JObject result = null;
            try
            {
                AVLog.Log(LogSource.SigCheck, "ConvertSigcheckResultToJObjArray:" + filepath + ", Start...", true);

                List<string> liresult = GetResultFromSigCheck(filepath);
                result = new JObject
                {
                    {"DateTime", DateTime.Now}
                };
                // The first output line is taken as the header, split on plain commas. The second
                // is taken as the values, split on the quote-comma-quote between quoted fields so
                // a comma inside a value survives: "c:\a,b.exe","Signed" splits into "c:\a,b.exe
                // and Signed", and the Replace below removes the leftover quotes. With fewer than
                // two lines the index throws and null is returned.
                string[] arrHead = liresult[0].Split(new string[] { "," }, StringSplitOptions.None);
                string[] arrResult = liresult[1].Split(new string[] { "\",\"" }, StringSplitOptions.None);

                //reprocessing
                for (int i = 0; i < arrHead.Length; i++)
                {
                    if (arrExpectedKeyword.Contains(arrHead[i]))
                    {
                        // Headers and values pair by position. A value line with fewer fields, or
                        // a repeated header name, throws and makes the whole result null.
                        result.Add(arrHead[i], arrResult[i].Replace("\"", ""));
                    }
                }

                liresult.Clear();
                liresult = null;

                AVLog.Log(LogSource.SigCheck, "End_ConvertSigcheckResultToJObjArray.", true);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SigCheck, "Error_ConvertSigcheckResultToJObjArray.", false);
                AVLog.Log(LogSource.SigCheck, e.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, e.StackTrace ?? "", false);
                result = null;
            }

            return result;
        }

        public static JObject GetSigcheckResultFromCache(string filePath)
        {
            JObject result = null;
            string fileSHA256 = null;
            try
            {
                AVLog.Log(LogSource.SigCheck, "GetSigcheckResultFromCache: " + filePath + ", Start...", true);
                if (jSigcheckResultCache != null)
                {
                    // Hashes are kept per path for the life of the process, so a file changed
                    // after its first lookup keeps its old hash and old cached result. A null hash
                    // from a failed read is stored but recomputed next time, since IsNullOrEmpty
                    // treats it as missing.
                    fileHashes.TryGetValue(filePath, out fileSHA256);
                    if (string.IsNullOrEmpty(fileSHA256))
                    {
                        fileSHA256 = FileHasher.ComputeSha256(filePath);
                        fileHashes[filePath] = fileSHA256;
                    }
                    // The hash is used directly as the cache key; without a hash the file is
                    // checked without the cache.
                    var cached = fileSHA256 == null ? null : jSigcheckResultCache[fileSHA256];

                    // An entry that is not an object is ignored, and the fresh result below
                    // overwrites it.
                    if (cached != null && cached is JObject)
                    {
                        result = cached as JObject;
                    }

                }

                if (result == null)
                {
                    result = ConvertSigcheckResultToJObjArray(filePath);
                    // Without a hash, or when the cache failed to load, the result is returned but
                    // neither stored nor saved.
                    if (result != null && fileSHA256 != null)
                    {
                        // Stored under the file's SHA-256, the key the lookup above uses.
                        jSigcheckResultCache[fileSHA256] = result;
                        SaveSigcheckResultCache();
                    }
                }

                AVLog.Log(LogSource.SigCheck, "End_GetSigcheckResultFromCache.", true);
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SigCheck, "Error_GetSigcheckResultFromCache.", false);
                AVLog.Log(LogSource.SigCheck, e.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, e.StackTrace ?? "", false);
            }
            return result;
        }



    }
}
