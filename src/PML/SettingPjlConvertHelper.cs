/*
 * Builds PJL byte jobs that read or write device values by OID through DMINFO ASCIIHEX lines, and
 * parses device replies back into an OID-to-value map. ConvertForGetPML and ConvertForSetPML pass
 * each OID to GetDmInfoPjl, which wraps it in a DmInfoParam and hex-encodes it with ToAsciiHex.
 * They then frame the resulting lines between the UEL start and end sequences as UTF-8 bytes.
 * AnalyzeAcquiredDataPml goes the other way, splitting a reply and decoding each piece with
 * DmInfoParam.FromAsciiHex. The date helpers pack and unpack an eight-byte binary date, and the
 * options given to the constructor supply the table that FindJsonPathByOid searches.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System;
using WTMw.Json.PMJR;
using LSManagementTool.Utilities;

namespace LSManagementTool.PML
{
    /// <summary>
    /// Convert between MIB (SNMP) and PJL (PML) systems.
    /// It also handles "FunctionLock" related setting.
    /// </summary>
    public class SettingPjlConvertHelper
    {
        private const string PJL_DEFAULT = "@PJL DEFAULT {0}";
        private const string PJL_DINQUIRE = "@PJL DINQUIRE {0}";
        private const string PJL_PML = "@PJL DMINFO ASCIIHEX=\"{0}\"";

        /// <summary>
        /// Jobs built here start with this escape-led sequence and end with PJL_UEL_END; each
        /// payload line between them ends in CRLF.
        /// </summary>
        private const string PJL_UEL_START = "\x1B%-12345X@PJL\r\n";
        private const string PJL_UEL_END = "\x1B%-12345X\r\n";

        /// <summary>
        /// MIB: .1.3.6.1.4.1.2435.2.3.9.4.2.1.5.1.2.63.1.0
        /// </summary>
        private const string PJL_SFL_SET_START = @"@PJL DMINFO ASCIIHEX=""04000C000200030009000400020001000500010002003F00010000140130""";

        /// <summary>
        /// MIB: .1.3.6.1.4.1.2435.2.3.9.4.2.1.5.1.2.63.10.0
        /// </summary>
        private const string PJL_SFL_SET_END = @"@PJL DMINFO ASCIIHEX=""04000C000200030009000400020001000500010002003F000A0000140130""";

        /// <summary>
        /// Reboot command for PRN's.
        /// "@PJL EXECUTE MFCREBOOT"
        /// </summary>
        private const string PJL_REBOOT_PRN = "@PJL EXECUTE MFCREBOOT\r\n";

        private const string OID_SFL_FUNCLOCK_INIT = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.1.2.63.1.0";
        private const string OID_SFL_FUNCLOCK_SETTING = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.1.2.63.10.0";

        private readonly PjlConvertOptions ConvertOptions;

        public SettingPjlConvertHelper(PjlConvertOptions options)
        {
            ConvertOptions = options;
        }

        /// <summary>
        /// Convert to the command for rebooting device (only for PRN's).
        /// </summary>
        public byte[] GetRebootPJLData()
        {
            // UEL start, the reboot line and UEL end are each UTF-8 encoded and concatenated into
            // one array.
            return Encoding.UTF8.GetBytes(PJL_UEL_START).Concat(Encoding.UTF8.GetBytes(PJL_REBOOT_PRN)).Concat(Encoding.UTF8.GetBytes(PJL_UEL_END)).ToArray();
        }

        /// <summary>
        /// Convert to the command for get PML value.
        /// </summary>
        public byte[] ConvertForGetPML(IEnumerable<string> mibs)
        {
            // One item is reused for every OID, which works because GetDmInfoPjl reads Target
            // before the next iteration overwrites it.
            var item = new PjlConversionTableItem();
            var SettingList = new List<string>();

            foreach (var mib in mibs)
            {
                item.Target = mib;

                // Convert the data to PJL format
                SettingList.Add(GetDmInfoPjl(item));
            }

            // Lines are joined with CRLF and one more CRLF is appended, so OIDs A and B give A
            // CRLF B CRLF; an empty sequence yields a lone CRLF between the UEL markers.
            string PJLPMLSetting = string.Join("\r\n", SettingList) + "\r\n";

            return Encoding.UTF8.GetBytes(PJL_UEL_START).Concat(Encoding.UTF8.GetBytes(PJLPMLSetting)).Concat(Encoding.UTF8.GetBytes(PJL_UEL_END)).ToArray();
        }

        /// <summary>
        /// Convert to the command for set PML value.
        /// </summary>
        public byte[] ConvertForSetPML(string oid, object value)
        {
            var item = new PjlConversionTableItem {
                Target = oid,
            };

            // A non-null value makes GetDmInfoPjl emit a Set command; passing null here produces a
            // Get instead.
            string PJLPMLSetting = GetDmInfoPjl(item, value);

            // Joining a single-element array returns that element unchanged, so this only appends
            // the trailing CRLF.
            PJLPMLSetting = string.Join("\r\n", new string[] { PJLPMLSetting }) + "\r\n";

            return Encoding.UTF8.GetBytes(PJL_UEL_START).Concat(Encoding.UTF8.GetBytes(PJLPMLSetting)).Concat(Encoding.UTF8.GetBytes(PJL_UEL_END)).ToArray();
        }


        /// <summary>
        /// input: PJL_UEL_START + DmInfo
        /// output: key-value (OID, value)
        /// </summary>
        public Dictionary<string, object> AnalyzeAcquiredDataPml(byte[] input)
        {
            // Null input returns null rather than an empty dictionary, so callers must check for
            // both.
            if (input == null)
            {
                LogTrace.TraceLog("AnalyzeAcquiredDataPjl(), input data is null");
                return null;
            }

            Dictionary<string, object> outputData = new Dictionary<string, object>();

            // Replies are split on the sequence CR, LF, form feed; empty pieces are dropped and
            // each remaining piece is trimmed before parsing.
            string[] asciis = Encoding.UTF8.GetString(input).Split(new string[]{ "\r\n\f" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string ascii in asciis)
            {
                var GetInfo = DmInfoParam.FromAsciiHex(ascii.Trim());

                // Pieces that do not parse to both an OID and a value are logged and skipped
                // instead of failing the whole reply.
                if (GetInfo?.Oid == null || GetInfo.Value == null)
                {
                    LogTrace.TraceLog("AnalyzeAcquiredDataPjl(), input data is null");
                    continue;
                }

                // Indexer assignment means a repeated OID keeps the value from its last
                // occurrence.
                outputData[GetInfo.Oid] = GetInfo.Value;
            }

            return outputData;
        }

        #region ConvertToPJL


        private string GetDmInfoPjl(PjlConversionTableItem pjlConversionItem, object settingValue = null)
        {
            DmInfoParam dminfo;

            string target = pjlConversionItem.Target;

            // A value means a Set request; without one, a Get request carrying only the OID is
            // built.
            if (settingValue != null)
            {
                switch (settingValue)
                {
                    // Integers are sent as their decimal digits in UTF-8, e.g. 42 becomes the
                    // bytes 0x34 0x32.
                    case int _:
                        settingValue = Encoding.UTF8.GetBytes(settingValue.ToString());
                        break;

                    case bool flag:
                        // Booleans become the ASCII characters '1' (0x31) or '0' (0x30).
                        settingValue = flag ? new byte[] { 0x31 } : new byte[] { 0x30 };
                        break;
                    case DateTime dateTime:
                        // A DateTime is packed into binary only when the item's Type is
                        // "BinaryDateTime"; otherwise it is passed to DmInfoParam unchanged, as is
                        // any other unmatched type.
                        if (pjlConversionItem.Type == "BinaryDateTime")
                            settingValue = ConvertToBinaryDateTime(dateTime);
                        break;
                }

                dminfo = new DmInfoParam
                {
                    Command = SettingConverter.CommandType.Set,
                    Oid = target,
                    Value = settingValue
                };
            }
            else
            {
                dminfo = new DmInfoParam
                {
                    Command = SettingConverter.CommandType.Get,
                    Oid = target
                };
            }

            string hexstr = dminfo.ToAsciiHex();

            return String.Format(PJL_PML, hexstr);
        }
        #endregion

        internal string FindJsonPathByOid(string oid)
        {
            // Returns the JsonPath of the first table entry whose Target equals the OID, or null
            // when none matches; the table must be non-null.
            return ConvertOptions.PjlConversionTable.Find(item => item.Target == oid)?.JsonPath;
        }

        /// <summary>
        /// Derive the byte string from a DateTime object.
        /// </summary>
        private static byte[] ConvertToBinaryDateTime(DateTime dateTime)
        {
            // Eight bytes: year high and low byte, month, day, hour, minute, second, then a zero
            // byte. For 2024, 2024 / 256 = 7 and 2024 % 256 = 232, giving 0x07 0xE8.
            return new List<byte>()
            {
                (byte)(dateTime.Year / 256),
                (byte)(dateTime.Year % 256),
                (byte)(dateTime.Month),
                (byte)(dateTime.Day),
                (byte)(dateTime.Hour),
                (byte)(dateTime.Minute),
                (byte)(dateTime.Second),
                (byte)0x00,
            }.ToArray();
        }

        internal static DateTime ConvertFromBinaryDateTime(string binDateTimeStr)
        {
            List<byte> answerBinDateTime = new List<byte>();
            // Reads two hex digits per byte and ignores an odd trailing digit; at least 16 digits
            // are needed, or the indexing below throws.
            for (int i = 0; i < binDateTimeStr.Length - 1; i += 2)
            {
                byte tmpByte = Convert.ToByte(binDateTimeStr.Substring(i, 2), 16);
                answerBinDateTime.Add(tmpByte);
            }

            // Rebuilds the year from its two bytes, e.g. 0x07 and 0xE8 give 7 * 256 + 232 = 2024.
            Int32 year = answerBinDateTime[0] * 256 + answerBinDateTime[1];

            // The eighth byte becomes the millisecond argument, and the DateTime constructor
            // throws on any out-of-range field.
            return new DateTime(year, answerBinDateTime[2], answerBinDateTime[3], answerBinDateTime[4], answerBinDateTime[5], answerBinDateTime[6], answerBinDateTime[7]);
        }

        /// <summary>
        /// Carries the conversion table and schema that the helper receives in its constructor.
        /// </summary>
        public class PjlConvertOptions
        {
            public bool RtcDevice = true;
            public List<PjlConversionTableItem> PjlConversionTable;
            public string Schema;
        }
    }
}
