using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LSManagementTool.Wrapper
{
    /// <summary>PJL exchange with a USB printer through its printer queue.</summary>
    internal static class Brlm03ACaller
    {
        /// <summary>Error code for a device that sent nothing back in time.</summary>
        private const int ErrorTimeout = 1460;

        private const byte FormFeed = 0x0C;

        /// <summary>
        /// Sends the PJL and collects the reply until it ends with a form feed, the device stops
        /// sending, or timeoutSec passes. readback is null when nothing came; error is set then.
        /// </summary>
        public static void GetReadbackFromPrinter(string printerName, byte[] pjl, out byte[] readback, ref int error, int timeoutSec)
        {
            readback = null;
            var port = NativeMethods.brOpenLMPrinter(printerName, pjl, (uint)pjl.Length);
            if (port == IntPtr.Zero)
            {
                error = LastError();
                return;
            }
            try
            {
                NativeMethods.brGetLMPort(port, 0);
                var data = new List<byte>();
                var buffer = new byte[4096];
                var deadline = DateTime.Now.AddSeconds(timeoutSec);
                var readError = 0;
                while (DateTime.Now < deadline)
                {
                    if (!NativeMethods.brReadPort(port, buffer, (uint)buffer.Length, out var read))
                    {
                        // The connection is gone.
                        readError = LastError();
                        break;
                    }
                    if (read > 0)
                    {
                        data.AddRange(new ArraySegment<byte>(buffer, 0, (int)read));
                        if (data[data.Count - 1] == FormFeed)
                        {
                            break;
                        }
                    }
                    else if (data.Count > 0)
                    {
                        // The reply has stopped coming.
                        break;
                    }
                }
                if (data.Count > 0)
                {
                    readback = data.ToArray();
                }
                else
                {
                    error = readError != 0 ? readError : ErrorTimeout;
                }
            }
            finally
            {
                NativeMethods.brReleaseLMPort(port);
                NativeMethods.brCloseLMPrinter(port);
            }
        }

        /// <summary>Sends data to the printer queue as one RAW print job.</summary>
        public static bool WriteDataToPrinter(string printerName, byte[] data, ref int error)
        {
            if (!NativeMethods.OpenPrinter(printerName, out var printer, IntPtr.Zero))
            {
                error = LastError();
                return false;
            }
            var bytes = IntPtr.Zero;
            try
            {
                var doc = new NativeMethods.DocInfo1 { pDocName = "LSManagementTool", pDataType = "RAW" };
                if (NativeMethods.StartDocPrinter(printer, 1, doc) == 0)
                {
                    error = LastError();
                    return false;
                }
                bytes = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, bytes, data.Length);
                var ok = NativeMethods.WritePrinter(printer, bytes, data.Length, out var count) && count == data.Length;
                if (!ok)
                {
                    error = LastError();
                }
                if (!NativeMethods.EndDocPrinter(printer) && ok)
                {
                    error = LastError();
                    ok = false;
                }
                return ok;
            }
            finally
            {
                if (bytes != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(bytes);
                }
                NativeMethods.ClosePrinter(printer);
            }
        }

        /// <summary>The last native error, never 0.</summary>
        private static int LastError()
        {
            var code = Marshal.GetLastWin32Error();
            return code != 0 ? code : -1;
        }
    }
}
