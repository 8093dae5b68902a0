namespace LSManagementTool.PML {
    public abstract class SettingConverter {
        protected SettingConverter() { }

        /// <summary>
        /// Get and Set requests and their matching replies.
        /// </summary>
        public enum CommandType {
            Get,
            Set,
            ReplyGet,
            ReplySet
        }
    }
}
