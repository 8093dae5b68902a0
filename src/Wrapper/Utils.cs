using System;
using System.Security.Cryptography;
using System.Text;

namespace LSManagementTool.Wrapper
{
    /// <summary>Helpers for device replies and password encryption.</summary>
    internal static class Utils
    {
        /// <summary>
        /// The value line of a PJL reply: the text after the first CRLF up to the next CR, LF or
        /// form feed, trimmed. "" when there is none.
        /// </summary>
        public static string GetReadbackString(byte[] readback)
        {
            if (readback == null)
            {
                return string.Empty;
            }
            var text = Encoding.UTF8.GetString(readback);
            var start = text.IndexOf("\r\n", StringComparison.Ordinal);
            if (start < 0)
            {
                return string.Empty;
            }
            start += 2;
            var end = text.IndexOfAny(new[] { '\r', '\n', '\f' }, start);
            if (end < 0)
            {
                end = text.Length;
            }
            return text.Substring(start, end - start).Trim();
        }

        /// <summary>
        /// AES in ECB mode without padding (data is a multiple of the 16-byte block).
        /// encrypted is null when it cannot be done.
        /// </summary>
        public static void EncryptBytesEcb(byte[] key, byte[] data, out byte[] encrypted)
        {
            encrypted = null;
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.None;
                    aes.Key = key;
                    using (var encryptor = aes.CreateEncryptor())
                    {
                        encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
                    }
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is ArgumentException)
            {
                encrypted = null;
            }
        }
    }
}
