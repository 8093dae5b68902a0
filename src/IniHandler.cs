using System;
using System.IO;
using System.Reflection;
using System.Text;
using LSManagementTool.Wrapper;

namespace LSManagementTool {
    /// <summary>
    /// Reads the Settings section of CustomUIDeployTool.ini. The file is looked up next to the
    /// executing assembly, not in the working directory.
    /// </summary>
    internal static class IniHandler {
        private const String Section = "Settings";
        private const String KeyFile = "File";
        private const String KeyId = "Solution Provider ID";
        private const String KeyTitle = "Title";
        private const String KeyPassChangeWait = "PassChangeWait";
        private const String IniName = "CustomUIDeployTool.ini";

        public static String GetFilefromIni() {
            return GetStrfromIni(KeyFile);
        }

        public static String GetSpiDfromIni() {
            return GetStrfromIni(KeyId);
        }

        public static String GetTitlefromIni() {
            return GetStrfromIni(KeyTitle);
        }

        public static int GetPassChangeWaitfromIni() {
            return GetIntfromIni(KeyPassChangeWait);
        }

        private static String GetStrfromIni(String key) {
            // The buffer capacity bounds the read, so values longer than 1023 characters are cut
            // off.
            var retstr = new StringBuilder(1024);
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + IniName;
            NativeMethods.GetPrivateProfileString(Section, key, "", retstr, (UInt32) retstr.Capacity, dir);
            var result = retstr.ToString();
            // A missing key and an empty value both read back as empty text, so callers get null
            // for either.
            return result.Length > 0 ? result : null;
        }

        private static int GetIntfromIni(String key) {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + IniName;
            // A missing key yields the default 0.
            return (int) NativeMethods.GetPrivateProfileInt(Section, key, 0, dir);
        }
    }
}
