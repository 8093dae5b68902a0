namespace LSManagementTool.Utilities
{
    public static class SendTaskNum
    {
        /// <summary>How many devices are sent to at the same time.</summary>
        public const int MaxParatask = 4;
    }
}
