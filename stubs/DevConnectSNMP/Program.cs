// Stand-in for the maker's network helper program (bin\DevConnectSNMP.exe): a small SNMPv1 client
// over the BrMuSNMP stand-in library. -ipbc asks the devices file's search range instead of a
// broadcast; -ipuc asks a list of addresses, ranges and node names (resolved from the devices
// file's network devices, wherever they are); -io gets/sets OIDs; -pw checks a password. Result
// files are written in the formats DevConnectSnmpCaller reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace StandIns
{
    /// <summary>
    /// Main picks a job by its switches: -ipbc and -ipuc run Search, and -io and -pw run Rewrite.
    /// Search sends sysObjectID to each distinct address on up to 64 threads, and every device with
    /// a code below NoAnswer becomes one quoted, numbered CSV row of its MAC, maker flag and
    /// SearchOids values. Rewrite passes each non-empty line of the file through Io or PassCheck
    /// and writes the results back in their original order. Each request goes through Snmp, which
    /// opens one BrMuSNMP session per varbind and closes it again, between WinsockStart and the
    /// WinsockClose in Main's finally.
    /// </summary>
    internal static class Program
    {
        private const string Lib = "BrMuSNMP";

        [StructLayout(LayoutKind.Sequential)]
        private struct Oiddata
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)] public byte[] oid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] byteval;
            public int integer;
            public int messtype;
        }

        [DllImport(Lib)] private static extern int WinsockStart();
        [DllImport(Lib)] private static extern void WinsockClose();
        [DllImport(Lib)] private static extern void Init(string community, uint operation, int af, uint reqid, out IntPtr s);
        [DllImport(Lib)] private static extern void SetAddress(string addr, IntPtr s);
        [DllImport(Lib)] private static extern void SetWaitTime(int sec, int msec, IntPtr s);
        [DllImport(Lib)] private static extern int SetOidMess(ref Oiddata d, int len, IntPtr s);
        [DllImport(Lib)] private static extern int Load(IntPtr s);
        [DllImport(Lib)] private static extern int GetValuesEx(ref Oiddata d, int len, IntPtr s);
        [DllImport(Lib)] private static extern void Quit(IntPtr s);

        private const int NoAnswer = 100;
        private const string Maker = "1.3.6.1.4.1.2435";
        private const string SysObjectId = "1.3.6.1.2.1.1.2.0";
        private const string SysName = "1.3.6.1.2.1.1.5.0";
        private const string Ls = "1.3.6.1.4.1.2435.2.4.3.2435.5.";
        // SearchColumnMember order after ResultId, IpAddress, MacAddress and BrotherDevice.
        private static readonly string[] SearchOids =
        {
            SysName, "1.3.6.1.2.1.25.3.2.1.3.1", "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.1.0", "1.3.6.1.2.1.1.6.0",
            "1.3.6.1.2.1.1.4.0", Ls + "100.11.0", Ls + "102.1.0", Ls + "102.2.0", Ls + "102.3.0"
        };
        private static int _reqId;

        private static int Main(string[] args)
        {
            var again = DevicesFile.RunAgainUnderRealPath(args);
            if (again.HasValue) return again.Value;
            var a = args.ToList();
            string Arg(string name) => a.IndexOf(name) >= 0 && a.IndexOf(name) + 1 < a.Count ? a[a.IndexOf(name) + 1] : null;
            ThreadPool.SetMinThreads(64, 64);
            WinsockStart();
            try
            {
                if (Arg("-ds") != null && a.Contains("-ipbc"))
                    Search(Arg("-ds"), DevicesFile.Load().Range);
                else if (Arg("-ds") != null && Arg("-ipuc") != null)
                    Search(Arg("-ds"), Targets(Arg("-ipuc")));
                else if (Arg("-io") != null)
                    Rewrite(Arg("-io"), Io);
                else if (Arg("-pw") != null)
                    Rewrite(Arg("-pw"), PassCheck);
                else
                {
                    Console.Error.WriteLine("usage: -ds FILE -ipbc | -ds FILE -ipuc LIST | -io FILE | -pw FILE");
                    return 2;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                WinsockClose();
            }
        }

        /// <summary>One SNMP request of one varbind; returns the Load code (0 ok, 1..5 SNMP error, 100+ failure).</summary>
        private static int Snmp(string ip, string community, bool set, ref Oiddata d, int waitMs)
        {
            Init(community, set ? 1u : 0u, 2, (uint)Interlocked.Increment(ref _reqId), out var s);
            try
            {
                SetAddress(ip, s);
                SetWaitTime(waitMs / 1000, waitMs % 1000, s);
                if (SetOidMess(ref d, 1, s) == 0) return 103;
                var code = Load(s);
                if (code == 0) GetValuesEx(ref d, 1, s);
                return code;
            }
            finally
            {
                Quit(s);
            }
        }

        private static Oiddata Varbind(string oid, int messtype, byte[] value)
        {
            var d = new Oiddata { oid = new byte[512], byteval = new byte[256], messtype = messtype, integer = value.Length };
            Array.Copy(Encoding.ASCII.GetBytes(oid), d.oid, Math.Min(oid.Length, 511));
            Array.Copy(value, d.byteval, Math.Min(value.Length, 256));
            return d;
        }

        private static int Get(string ip, string community, string oid, out Oiddata d, int waitMs = 1000)
        {
            d = Varbind(oid, 5, new byte[0]);
            return Snmp(ip, community, false, ref d, waitMs);
        }

        /// <summary>The value's bytes: octets, OID text, or an INTEGER as 4 bytes big endian.</summary>
        private static byte[] Bytes(Oiddata d)
        {
            if (d.messtype == 2) return BitConverter.GetBytes(d.integer).Reverse().ToArray();
            return d.messtype == 4 || d.messtype == 6 ? d.byteval.Take(Math.Min(d.integer, 256)).ToArray() : new byte[0];
        }

        private static string Text(Oiddata d)
        {
            return d.messtype == 2 ? d.integer.ToString() : Encoding.UTF8.GetString(Bytes(d));
        }

        private static string GetText(string ip, string oid)
        {
            return Get(ip, "public", oid, out var d) == 0 ? Text(d) : string.Empty;
        }

        // ---- -ipbc / -ipuc ----

        private static void Search(string file, IEnumerable<string> addresses)
        {
            var found = addresses.Distinct().AsParallel().AsOrdered().WithDegreeOfParallelism(64)
                .Select(ip => Get(ip, "public", SysObjectId, out var d) < NoAnswer ? Columns(ip, d) : null)
                .Where(c => c != null).ToList();
            var lines = found.Select((c, i) => string.Join(",", new[] { (i + 1).ToString() }.Concat(c).Select(Quote)) + ";");
            File.WriteAllLines(file, lines, new UTF8Encoding(false));
        }

        /// <summary>IpAddress .. LsActivationModelName of a device that answered sysObjectID with d.</summary>
        private static List<string> Columns(string ip, Oiddata sysObjectId)
        {
            var objectId = sysObjectId.messtype == 6 ? Text(sysObjectId) : string.Empty;
            var mac = Get(ip, "public", "1.3.6.1.2.1.2.2.1.6.1", out var m) == 0 ? BitConverter.ToString(Bytes(m)).Replace("-", ":") : string.Empty;
            var maker = objectId == Maker || objectId.StartsWith(Maker + ".") ? "1" : "0";
            return new[] { ip, mac, maker }.Concat(SearchOids.Select(oid => GetText(ip, oid))).ToList();
        }

        /// <summary>A field as TokenizeCsv reads it: quoted, with '"' and ',' escaped; empty is "".</summary>
        private static string Quote(string field)
        {
            return "\"" + field.Replace("\"", "ESCAPE_DOUBLE_QUOTATION").Replace(",", "ESCAPE_COMMA") + "\"";
        }

        /// <summary>The addresses of FormAddMachine's list: addresses, ranges a-b and node names.</summary>
        private static IEnumerable<string> Targets(string list)
        {
            var entries = list.Split(',').Select(e => e.Trim()).Where(e => e.Length > 0).ToList();
            var names = entries.Where(e => Address(e) == null && Range(e) == null).ToList();
            // a node name resolves, as on a network, to the network device of that name (its sysName)
            var named = names.Count == 0 ? Enumerable.Empty<string>() : DevicesFile.Load().OfKind("net")
                .Where(d => names.Contains(DevicesFile.Value(d, "name"), StringComparer.OrdinalIgnoreCase)).Select(d => DevicesFile.Value(d, "ip"));
            return entries.SelectMany(e => Address(e) != null ? new[] { Address(e) } : Range(e) ?? Enumerable.Empty<string>()).Concat(named);
        }

        private static string Address(string text)
        {
            var parts = text.Split('.');
            return parts.Length == 4 && parts.All(p => byte.TryParse(p, out _)) ? string.Join(".", parts.Select(byte.Parse)) : null;
        }

        private static IEnumerable<string> Range(string text)
        {
            var ends = text.Split('-');
            if (ends.Length != 2 || Address(ends[0].Trim()) == null || Address(ends[1].Trim()) == null) return null;
            uint Number(string ip) => ip.Split('.').Select(uint.Parse).Aggregate(0u, (n, b) => (n << 8) | b);
            var first = Number(ends[0].Trim());
            var last = Number(ends[1].Trim());
            return first > last ? null : Enumerable.Range(0, (int)(last - first + 1))
                .Select(i => string.Join(".", BitConverter.GetBytes(first + (uint)i).Reverse()));
        }

        // ---- -io / -pw: each line is done (in parallel) and the file rewritten ----

        private static void Rewrite(string file, Func<string, string> work)
        {
            var lines = File.ReadAllLines(file).Where(l => l.Trim().Length > 0).AsParallel().AsOrdered()
                .WithDegreeOfParallelism(64).Select(work).ToList();
            File.WriteAllLines(file, lines, new UTF8Encoding(false));
        }

        /// <summary>"ip,-g|-G|-s,oid,value;" -> "code,ip,mode,oid,value;".</summary>
        private static string Io(string line)
        {
            var f = line.Trim().TrimEnd(';').Split(new[] { ',' }, 4);
            if (f.Length < 3) return line;
            var value = f.Length > 3 ? f[3] : string.Empty;
            int code;
            Oiddata d;
            if (f[1] == "-s")
            {
                var hex = value.Length % 2 == 0 && value.All(Uri.IsHexDigit);
                var bytes = hex ? Enumerable.Range(0, value.Length / 2).Select(i => Convert.ToByte(value.Substring(i * 2, 2), 16)).ToArray() : null;
                d = hex && bytes.Length <= 256 ? Varbind(f[2], 4, bytes) : default(Oiddata);
                code = hex && bytes.Length <= 256 ? Snmp(f[0], "internal", true, ref d, 2000) : 103;
            }
            else if (f[1] == "-g" || f[1] == "-G")
            {
                code = Get(f[0], "public", f[2], out d, 2000);
                value = code != 0 ? string.Empty : f[1] == "-g" ? BitConverter.ToString(Bytes(d)).Replace("-", string.Empty) : Text(d);
            }
            else
            {
                code = 103;
            }
            return $"{code},{f[0]},{f[1]},{f[2]},{value};";
        }

        /// <summary>"ip,password,;" -> "ip,password,result;" (1 password ok, 0 only "public" answers, empty no answer).</summary>
        private static string PassCheck(string line)
        {
            var first = line.IndexOf(',');
            var end = line.LastIndexOf(",;", StringComparison.Ordinal);
            if (first < 0 || end < first) return line;
            var ip = line.Substring(0, first);
            var password = line.Substring(first + 1, end - first - 1);
            var result = Get(ip, password, SysName, out _, 2000) < NoAnswer ? "1"
                : Get(ip, "public", SysName, out _, 2000) < NoAnswer ? "0" : string.Empty;
            return $"{ip},{password},{result};";
        }
    }
}
