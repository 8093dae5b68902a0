// Stand-in for the maker's USB helper program (bin\LocPrnCon.exe): `-search -file "FILE"` asks each
// usb device of the devices file over its cable (the brlm03a stand-in library) for its model and
// serial by PJL and writes one line `n,"queue name","model","serial"` per device that answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace StandIns
{
    internal static class Program
    {
        private const string Lib = "brlm03a";

        [DllImport(Lib, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr brOpenLMPrinter(string queue, byte[] pjl, uint size);
        [DllImport(Lib)] private static extern int brReadPort(IntPtr h, byte[] buf, uint size, out uint read);
        [DllImport(Lib)] private static extern int brCloseLMPrinter(IntPtr h);

        private static int Main(string[] args)
        {
            var again = DevicesFile.RunAgainUnderRealPath(args);
            if (again.HasValue) return again.Value;
            var i = Array.IndexOf(args, "-file");
            if (!args.Contains("-search") || i < 0 || i + 1 >= args.Length)
            {
                Console.Error.WriteLine("usage: -search -file FILE");
                return 2;
            }
            try
            {
                var lines = new List<string>();
                foreach (var queue in DevicesFile.Load().OfKind("usb").Select(d => DevicesFile.Value(d, "queue")))
                {
                    var model = Ask(queue, "@PJL INFO ID");
                    if (model == null) continue;
                    var serial = Ask(queue, "@PJL DINQUIRE SERIALNUMPRN") ?? string.Empty;
                    lines.Add($"{lines.Count + 1},\"{queue}\",\"{model}\",\"{serial}\"");
                }
                File.WriteAllLines(args[i + 1], lines, new UTF8Encoding(false));
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>The value line of the device's reply to one PJL command; null when it doesn't answer.</summary>
        private static string Ask(string queue, string command)
        {
            var pjl = Encoding.ASCII.GetBytes("\x1B%-12345X@PJL\r\n" + command + "\r\n\x1B%-12345X\r\n");
            var h = brOpenLMPrinter(queue, pjl, (uint)pjl.Length);
            if (h == IntPtr.Zero) return null;
            var reply = new List<byte>();
            var buf = new byte[1024];
            var deadline = DateTime.Now.AddSeconds(3);
            while (!reply.Contains((byte)'\f') && DateTime.Now < deadline && brReadPort(h, buf, (uint)buf.Length, out var read) != 0)
                reply.AddRange(buf.Take((int)read));
            brCloseLMPrinter(h);
            var text = Encoding.ASCII.GetString(reply.ToArray());
            var start = text.IndexOf("\r\n", StringComparison.Ordinal);
            if (!text.Contains('\f') || start < 0) return null;
            return text.Substring(start + 2).Split('\r', '\n', '\f')[0].Trim();
        }
    }
}
