/*
 * Builds IWebProxy instances, either from the system proxy configuration or from an explicit
 * server and port, optionally with a user name and password.
 */
using System;
using System.Net;

namespace LSManagementTool
{
    public class Proxy
    {
        /// <summary>
        /// プロキシ設定（自動）
        /// </summary>
        /// <returns></returns>
        public static IWebProxy GetDefaultWebProxy()
        {
            // DefaultWebProxy is shared across the process, so setting Credentials here changes
            // the default proxy for every request that uses it.
            var proxy = WebRequest.DefaultWebProxy;
            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            return proxy;
        }

        public static IWebProxy GetWebProxy(string url, string port)
        {
            // Joins host and port with a colon, for example a server name with port 8080 gives
            // "server:8080", and WebProxy parses that string.
            var target = url + ":" + port;
            var proxy = new WebProxy(target);
            return proxy;
        }

        /// <summary>
        /// If attaching the credentials throws, this falls back to a proxy without credentials.
        /// </summary>
        private static IWebProxy GetWebProxy_User(string url, string port, string user, string password)
        {
            try
            {
                var proxy = GetWebProxy(url, port);
                var networkCredential = new NetworkCredential(user, password);
                proxy.Credentials = networkCredential;
                return proxy;
            }
            catch (Exception)
            {
                return GetWebProxy(url, port);
            }
        }

        public static IWebProxy GetWebProxy(string url, string port, string user, string password)
        {
            // An empty user name means no authentication, and the password is then ignored.
            if (string.IsNullOrEmpty(user))
                return GetWebProxy(url, port);
            else
                return GetWebProxy_User(url, port, user, password);
        }
    }
}
