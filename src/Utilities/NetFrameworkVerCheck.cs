using System;
using Microsoft.Win32;

namespace LSManagementTool.Utilities
{
    public static class NetFrameworkVerCheck
    {
        private const string NdpFullKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        // Release value of .NET Framework 4.5.
        private const int Release45 = 378389;

        /// <summary>
        /// True when .NET Framework 4.5 or later runs this. Uses the Windows registry's Release
        /// value; where that key is missing (e.g. Mono) the runtime version decides: 4.5 and later
        /// report 4.0.30319 with a revision of 17000 or more.
        /// </summary>
        public static bool IsExistDotNet45Later()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(NdpFullKey))
                {
                    var release = key?.GetValue("Release");
                    if (release is int)
                    {
                        return (int)release >= Release45;
                    }
                }
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
            }
            return Environment.Version >= new Version(4, 0, 30319, 17000);
        }
    }
}
