using System.Globalization;
using System.Reflection;
using LSManagementTool.Strings;

namespace LSManagementTool
{
    /// <summary>
    /// Values sent in the query of every server request. None of them holds '&amp;' or '='.
    /// </summary>
    public static class ToolCommonData
    {
        /// <summary>The assembly version, e.g. 1.0.0.0.</summary>
        public static string ToolVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>Identifies the environment the tool runs in.</summary>
        public const string EnvId = "1";

        /// <summary>Two-letter language of the string table, else of the current UI culture.</summary>
        public static string Language
        {
            get { return (StringTable.Culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName; }
        }
    }
}
