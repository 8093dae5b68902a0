using System;
using System.IO;
using System.Linq;
using System.Text;

namespace LSManagementTool.Utilities
{
    public static class FileUtil
    {
        public enum FileState
        {
            Success,
            ErrorNotExist,
            IncorrectFormat,
            NotText
        }

        /// <summary>
        /// Reads a short text file such as a licence file. limit is the largest size accepted, in
        /// KB: a bigger file, an empty one or one that can't be read is IncorrectFormat; bytes
        /// below 0x20 other than CR, LF and TAB make it NotText. Item2 is the text only on
        /// Success, otherwise empty.
        /// </summary>
        public static Tuple<FileState, string> FileRead(string path, int limit)
        {
            if (!File.Exists(path))
            {
                return Tuple.Create(FileState.ErrorNotExist, string.Empty);
            }
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
                return Tuple.Create(FileState.IncorrectFormat, string.Empty);
            }
            if (bytes.Length == 0 || bytes.Length > (long)limit * 1024)
            {
                return Tuple.Create(FileState.IncorrectFormat, string.Empty);
            }
            if (bytes.Any(b => b < 0x20 && b != '\r' && b != '\n' && b != '\t'))
            {
                return Tuple.Create(FileState.NotText, string.Empty);
            }
            // The reader drops a UTF-8 byte order mark.
            string text;
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true))
            {
                text = reader.ReadToEnd();
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return Tuple.Create(FileState.IncorrectFormat, string.Empty);
            }
            return Tuple.Create(FileState.Success, text);
        }

        /// <summary>
        /// True when the file exists and can't be opened for exclusive read and write, e.g. it is
        /// open in another program. A missing file is not locked.
        /// </summary>
        public static bool IsFileLocked(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
                return true;
            }
        }
    }
}
