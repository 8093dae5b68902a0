/*
 * Picks the proxy to use from saved ProxySettings, falling back to the system default proxy when
 * automatic mode is chosen or manual settings are incomplete.
 */
using System.Net;

namespace LSManagementTool
{
    public static class ProxyHelper
    {
        /// <summary>Proxy設定を作成する。(保存)</summary>
        /// <returns>作成したプロキシ設定</returns>
        public static IWebProxy CreateWebProxy(ProxySettings setting)
        {
            // Automatic mode always uses the system proxy configuration, whatever server or port
            // is stored.
            if (setting.mode == ProxySettings.Mode.auto)
            {
                return Proxy.GetDefaultWebProxy();
            }

            // Manual mode without a server name cannot build a proxy, so the system default is
            // used instead.
            if (string.IsNullOrEmpty(setting.server))
            {
                return Proxy.GetDefaultWebProxy();
            }

            if (string.IsNullOrEmpty(setting.port.ToString()))
            {
                return Proxy.GetDefaultWebProxy();
            }

            // Without a user name, the proxy is built with no credentials.
            if (string.IsNullOrEmpty(setting.user))
            {
                return Proxy.GetWebProxy(setting.server, setting.port.ToString());
            }
            return Proxy.GetWebProxy(setting.server, setting.port.ToString(), setting.user, setting.password);
        }
    }
}
