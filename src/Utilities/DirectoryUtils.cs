using System;
using System.IO;

namespace LSManagementTool.Utilities
{
    public static class DirectoryUtils
    {
        /// <summary>
        /// Creates the folder (and its parents) when it is missing. Returns false when it can't
        /// be made; the reason is logged.
        /// </summary>
        public static bool SafeCreateDirectory(string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
                return false;
            }
        }
    }
}
