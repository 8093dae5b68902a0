namespace LSManagementTool
{
    /// <summary>転送状態を定義します。</summary>
    public enum SendingState
    {
        /// <summary>未知で初期状態(0)</summary>
        UnKnown = 0,

        /// <summary>送信中(1)</summary>
        Sending = 1,

        /// <summary>サーバー接続エラー(2)</summary>
        ConnectionErrorServer,

        /// <summary>デバイス接続エラー(3)</summary>
        ConnectionErrorDevice,

        /// <summary>送信完了(4)</summary>
        SendFileSuccess,

        /// <summary>パスワードチェックエラー(5)</summary>
        PasswordError,

        /// <summary>デバイスBusyエラー(6)</summary>
        DeviceBusyError,

        /// <summary>内部エラー(7)</summary>
        InternalError,

        /// <summary>設定転送セッションTimeOut(8)</summary>
        SessionTimeout,

        /// <summary>デバイス応答Timeout(9)</summary>
        DeviceTimeout
    }
}
