// In the root namespace: LsDevice.ToCsvValue names it without a using of Utilities.
namespace LSManagementTool
{
    public static class CsvUtils
    {
        /// <summary>
        /// Quotes a CSV field when it holds a comma, a double quote, CR or LF; inner double quotes
        /// are doubled. Other text comes back unchanged.
        /// </summary>
        public static string CsvDoubleQuotesIfNeed(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return text;
            }
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
