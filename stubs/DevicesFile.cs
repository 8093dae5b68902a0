// Stand-in helper, not part of the product: reads the devices file that all stand-ins share
// (the simulated devices and the search range; see stubs/devices.conf).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace StandIns
{
    internal sealed class DevicesFile
    {
        public List<string> Range { get; } = new List<string>();
        public List<Dictionary<string, string>> Devices { get; } = new List<Dictionary<string, string>>();

        public IEnumerable<Dictionary<string, string>> OfKind(string kind)
        {
            return Devices.Where(d => d["kind"] == kind);
        }

        public static string Value(Dictionary<string, string> device, string key)
        {
            return device.TryGetValue(key, out var value) ? value : string.Empty;
        }

        /// <summary>
        /// The tool starts "folder\bin\X.exe"; Mono keeps the backslashes in the assembly's path and
        /// so would look for the native library and devices.conf in the wrong folder. Returns the
        /// exit code of the program started again under the real path, null when it runs from there.
        /// </summary>
        public static int? RunAgainUnderRealPath(string[] args)
        {
            var self = Assembly.GetEntryAssembly().Location;
            if (!self.Contains("\\")) return null;
            var line = $"\"{self.Replace('\\', '/')}\" " + string.Join(" ", args.Select(x => $"\"{x}\""));
            var again = Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, line) { UseShellExecute = false });
            again.WaitForExit();
            return again.ExitCode;
        }

        public static DevicesFile Load()
        {
            var path = Environment.GetEnvironmentVariable("LSM_STANDINS");
            if (string.IsNullOrEmpty(path))
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                path = Path.Combine(dir, "devices.conf");
                if (!File.Exists(path)) path = Path.Combine(dir, "..", "devices.conf");
            }
            var file = new DevicesFile();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var fields = line.Split(';').Select(f => f.Split(new[] { '=' }, 2))
                    .ToDictionary(f => f[0].Trim(), f => f.Length > 1 ? f[1].Trim() : string.Empty);
                if (fields.ContainsKey("kind")) file.Devices.Add(fields);
                else if (fields.ContainsKey("range")) file.Range.AddRange(Expand(fields["range"]));
            }
            return file;
        }

        private static IEnumerable<string> Expand(string range)
        {
            var ends = range.Split('-').Select(a => ToNumber(a.Trim())).ToArray();
            for (var n = ends[0]; n <= ends[ends.Length - 1]; n++)
            {
                yield return string.Join(".", BitConverter.GetBytes(n).Reverse());
            }
        }

        private static uint ToNumber(string address)
        {
            return BitConverter.ToUInt32(address.Split('.').Select(byte.Parse).Reverse().ToArray(), 0);
        }
    }
}
