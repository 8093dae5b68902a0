namespace LSManagementTool
{
    /// <summary>通信インターフェースを定義します。</summary>
    public enum ConnectInterface
    {
        /// <summary>ネットワーク</summary>
        Network = 0,
        /// <summary>USBケーブル</summary>
        Usb
    }
}
