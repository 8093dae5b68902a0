/*
 * Stores the proxy choice that ProxyHelper turns into an IWebProxy. It holds the mode, the server,
 * the port and optional credentials.
 */
namespace LSManagementTool
{
    /// <summary>Toolで使用するプロキシ設定のデータ構造</summary>
    public class ProxySettings
    {
        #region モード

        /// <summary>プロキシ設定の自動/手動を表す列挙型</summary>
        public enum Mode
        {
            /// <summary>プロキシ設定しない</summary>
            auto,

            /// <summary>プロキシ設定する</summary>
            manual
        }

        #endregion モード

        #region プロパティ

        /// <summary>
        /// It defaults to auto, the first enum member, so a new settings object uses the system
        /// proxy.
        /// </summary>
        public Mode mode { get; set; }

        public string server { get; set; } = string.Empty;

        /// <summary>
        /// Default port used when manual mode is chosen without a changed port.
        /// </summary>
        public int port { get; set; } = 8080;

        public string user { get; set; } = string.Empty;

        public string password { get; set; } = string.Empty;

        #endregion プロパティ
    }
}
