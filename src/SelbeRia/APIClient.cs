/*
 * Sends one JSON request by POST to the URL given at construction, and reads whole files either
 * over HTTP or HTTPS or from disk. Every asynchronous call blocks its caller through .Result. One
 * HttpClient is shared by all instances and by the static download methods, so connections are
 * reused across calls.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    /// <summary>
    /// Posts JSON requests to one of the agent's server URLs, and downloads files from a URL or a
    /// local path.
    /// </summary>
    public class APIClient
    {
        private static readonly HttpClient client = new HttpClient();
        private string mUrl;

        public APIClient(string url)
        {
            mUrl = url;
        }

        /// <summary>
        /// Never throws. A non-success status gives Success false, Result null and Raw such as "404
        /// Not Found: body". An exception, including one thrown while building the request, gives
        /// Raw the innermost exception's message, which is what GetBaseException unwraps from
        /// .Result's AggregateException.
        /// </summary>
        public ApiResult Call(JObject request)
        {
            ApiResult result = new ApiResult();
            try
            {
                StringContent content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = client.PostAsync(mUrl, content).Result)
                {
                    string body = response.Content.ReadAsStringAsync().Result;
                    result.Success = response.IsSuccessStatusCode;
                    result.Raw = result.Success ? body : (int)response.StatusCode + " " + response.ReasonPhrase + ": " + body;
                    result.Result = result.Success ? body : null;
                }
            }
            catch (Exception e)
            {
                result.Success = false;
                result.Raw = (e.GetBaseException() ?? e).Message;
            }
            return result;
        }

        public static string DownloadString(string path)
        {
            return IsWebAddress(path) ? client.GetStringAsync(path).Result : File.ReadAllText(path);
        }

        public static byte[] DownloadBytes(string path)
        {
            return IsWebAddress(path) ? client.GetByteArrayAsync(path).Result : File.ReadAllBytes(path);
        }

        private static bool IsWebAddress(string path)
        {
            return path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }
    }
}
