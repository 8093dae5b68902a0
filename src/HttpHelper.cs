using System;
using System.IO;
using System.Net;
using System.Text;
using LSManagementTool.Utilities;

namespace LSManagementTool
{
    /// <summary>
    /// Posts JSON to the activation server. Holds nothing between requests; IDisposable so that
    /// callers can scope it with using.
    /// </summary>
    public class HttpHelper : IDisposable
    {
        /// <summary>
        /// POSTs jsonBody (UTF-8, application/json) to url through the proxy settings (null means
        /// the default settings) within timeoutMs. Returns the body and HTTP status, also for an
        /// HTTP error status; when no answer comes at all, (string.Empty, 0).
        /// </summary>
        public Tuple<string, int> WebRequest(string url, string jsonBody, ProxySettings proxy, int timeoutMs)
        {
            try
            {
                var request = (HttpWebRequest)System.Net.WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                request.Proxy = ProxyHelper.CreateWebProxy(proxy ?? new ProxySettings());
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                var data = Encoding.UTF8.GetBytes(jsonBody ?? string.Empty);
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return Tuple.Create(ReadBody(response), (int)response.StatusCode);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                // The server answered with an error status (e.g. 407 from a proxy).
                LogTrace.TraceLog(ex);
                using (var response = (HttpWebResponse)ex.Response)
                {
                    var status = (int)response.StatusCode;
                    try
                    {
                        return Tuple.Create(ReadBody(response), status);
                    }
                    catch (Exception readEx)
                    {
                        LogTrace.TraceLog(readEx);
                        return Tuple.Create(string.Empty, status);
                    }
                }
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
                return Tuple.Create(string.Empty, 0);
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
        }
    }
}
