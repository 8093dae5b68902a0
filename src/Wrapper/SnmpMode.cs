namespace LSManagementTool.Wrapper
{
    /// <summary>SNMPの通信モードを定義します。</summary>
    public enum SnmpMode
    {
        /// <summary>Ipbc(0)</summary>
        Ipbc = 0,

        /// <summary>Ipuc(1)</summary>
        Ipuc = 1,

        /// <summary>Io(2)</summary>
        Io = 2
    }
}
