namespace LSManagementTool
{
    /// <summary>
    /// The activation server's root and the path of each request. The RootPath app setting
    /// replaces the root when the main form loads.
    /// </summary>
    public static class ServerURL
    {
        public static string RootPath { get; set; } = string.Empty;

        public const string AccsessCheckUrl = "/accessCheck";
        public const string GetActivatedFunctionListUrl = "/getActivatedFunctionList";
        public const string ActivationCodeCheckUrl = "/activationCodeCheck";
        public const string GetActivationDevicesUrl = "/getActivationDevices";
        public const string GetActivateCommandUrl = "/getActivateCommand";
        public const string SendActivateFinishUrl = "/sendActivateFinish";
        public const string SendActivateResultUrl = "/sendActivateResult";
        public const string CancelUrl = "/cancel";
    }
}
