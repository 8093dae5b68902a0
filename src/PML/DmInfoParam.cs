/*
 * Encodes and decodes one PML message as upper-case hex text. ToAsciiHex turns Command, Oid and
 * Value into bytes. FromAsciiHex reads such bytes back, from a full DMINFO line or from bare hex.
 * Both work on the same byte layout and constants. ToAsciiHex throws on an OID or value it can't
 * encode, while FromAsciiHex returns null for anything it can't read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LSManagementTool.PML;

namespace WTMw.Json.PMJR
{
    /// <summary>
    /// One PML request or reply as carried in "@PJL DMINFO ASCIIHEX": command byte, 0x00, the
    /// number of OID components after 1.3.6.1.4.1.2435, each component as 16 bits big endian,
    /// then (when there is a value) value type, length and value bytes.
    /// </summary>
    public class DmInfoParam
    {
        /// <summary>
        /// Only OIDs under this prefix can be encoded, and only the part after it is sent.
        /// FromAsciiHex puts the prefix back in front of the decoded components.
        /// </summary>
        private const string OidPrefix = "1.3.6.1.4.1.2435.";
        private const string HexStart = "ASCIIHEX=\"";

        // Command bytes.
        private const byte CommandGet = 0x00;
        private const byte CommandSet = 0x04;
        /// <summary>
        /// Each reply byte is its request byte with the high bit 0x80 set.
        /// </summary>
        private const byte CommandReplyGet = 0x80;
        private const byte CommandReplySet = 0x84;

        // Value types.
        private const byte TypeEnumeration = 0x04;
        private const byte TypeInteger = 0x08;
        private const byte TypeString = 0x10;
        private const byte TypeBinary = 0x14;

        public SettingConverter.CommandType Command { get; set; }

        public string Oid { get; set; }

        /// <summary>byte[], string or int to send; a reply holds it as text.</summary>
        public object Value { get; set; }

        /// <summary>The upper-case hex text of this request.</summary>
        public string ToAsciiHex()
        {
            // A null OID, or one outside the prefix, throws here instead of producing text.
            if (Oid == null || !Oid.StartsWith(OidPrefix, StringComparison.Ordinal))
            {
                throw new ArgumentException("The OID is not a PML OID: " + Oid);
            }
            // ushort.Parse throws for a component that is empty (as after a trailing dot), not a
            // number, or above 65535. So each component fits the 16 bits written below.
            var components = Oid.Substring(OidPrefix.Length).Split('.').Select(ushort.Parse).ToArray();
            // Header: command byte, a 0x00 byte, then the component count. Example: a Get of
            // 1.3.6.1.4.1.2435.2.3 starts 00 00 02.
            var bytes = new List<byte> { ToCommandByte(Command), 0x00, (byte)components.Length };
            foreach (var component in components)
            {
                // High byte first, so component 2435 (0x0983) is written as 09 83.
                bytes.Add((byte)(component >> 8));
                bytes.Add((byte)component);
            }
            if (Value != null)
            {
                byte type;
                byte[] value;
                // The CLR type of Value picks the PML type. Enumeration is never written, though
                // FromAsciiHex reads it.
                switch (Value)
                {
                    case byte[] binary:
                        type = TypeBinary;
                        value = binary;
                        break;
                    case int number:
                        type = TypeInteger;
                        // Always four bytes, big endian, two's complement: 258 gives 00 00 01 02
                        // and -1 gives FF FF FF FF.
                        value = new[] { (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number };
                        break;
                    default:
                        type = TypeString;
                        // Any other object, a string included, is sent as its invariant-culture
                        // text in ASCII. Encoding.ASCII turns characters outside ASCII into '?'.
                        value = Encoding.ASCII.GetBytes(Convert.ToString(Value, CultureInfo.InvariantCulture));
                        break;
                }
                // The length is written as a single byte, so 255 is the largest length it can
                // describe.
                if (value.Length > byte.MaxValue)
                {
                    throw new ArgumentException("The value is longer than 255 bytes.");
                }
                bytes.Add(type);
                bytes.Add((byte)value.Length);
                bytes.AddRange(value);
            }
            // X2 gives two upper-case digits per byte, so the example Get with no value becomes
            // "00000200020003".
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// Reads a DMINFO line or bare hex text. Value is text (numbers in decimal), null when
        /// there is none or the device answered with an error; null for anything unreadable.
        /// </summary>
        public static DmInfoParam FromAsciiHex(string text)
        {
            if (text == null)
            {
                return null;
            }
            var hex = text.Trim();
            // The search ignores case. When the marker is missing, the whole trimmed text is taken
            // as bare hex.
            var start = hex.IndexOf(HexStart, StringComparison.OrdinalIgnoreCase);
            if (start >= 0)
            {
                hex = hex.Substring(start + HexStart.Length);
                // The hex ends at the next double quote, so a line with no closing quote is
                // unreadable.
                var end = hex.IndexOf('"');
                if (end < 0)
                {
                    return null;
                }
                hex = hex.Substring(0, end);
            }
            var bytes = FromHex(hex);
            // Fewer than three bytes can't hold the command, the 0x00 byte and the count. Empty
            // text gives zero bytes and ends here too. The second byte is never checked.
            if (bytes == null || bytes.Length < 3)
            {
                return null;
            }

            SettingConverter.CommandType command;
            switch (bytes[0])
            {
                case CommandGet:
                    command = SettingConverter.CommandType.Get;
                    break;
                case CommandSet:
                    command = SettingConverter.CommandType.Set;
                    break;
                case CommandReplyGet:
                    command = SettingConverter.CommandType.ReplyGet;
                    break;
                case CommandReplySet:
                    command = SettingConverter.CommandType.ReplySet;
                    break;
                default:
                    return null;
            }
            var count = bytes[2];
            // pos is the index just past the OID: with count 2 the components take bytes 3 to 6
            // and pos is 7.
            var pos = 3 + 2 * count;
            // An OID with no components, or a count larger than the bytes present, makes the reply
            // unreadable.
            if (count == 0 || bytes.Length < pos)
            {
                return null;
            }
            // Rebuilds each 16-bit component high byte first, the reverse of ToAsciiHex.
            var components = Enumerable.Range(0, count).Select(i => (bytes[3 + 2 * i] << 8) | bytes[4 + 2 * i]);
            var result = new DmInfoParam { Command = command, Oid = OidPrefix + string.Join(".", components) };
            // Nothing follows the OID, so Value stays null.
            if (bytes.Length == pos)
            {
                return result;
            }

            // The type and length bytes must be present, followed by as many value bytes as the
            // length says. Bytes past that are ignored.
            if (bytes.Length < pos + 2 || bytes.Length < pos + 2 + bytes[pos + 1])
            {
                return null;
            }
            var value = new byte[bytes[pos + 1]];
            Array.Copy(bytes, pos + 2, value, 0, value.Length);
            switch (bytes[pos])
            {
                case TypeString:
                case TypeBinary:
                    // Binary values also become ASCII text, so bytes above 0x7F come out as '?'.
                    result.Value = Encoding.ASCII.GetString(value);
                    break;
                case TypeEnumeration:
                case TypeInteger:
                    // Signed big endian.
                    long number = value.Length > 0 && value[0] >= 0x80 ? -1 : 0;
                    // number starts at -1 when the top bit is set, so each shift keeps the sign.
                    // FF FE gives -1 then -2, 01 00 gives 256, and an empty value gives 0.
                    foreach (var b in value)
                    {
                        number = (number << 8) | b;
                    }
                    result.Value = number.ToString(CultureInfo.InvariantCulture);
                    break;
                default:
                    // An error code or an unknown type carries no value.
                    break;
            }
            return result;
        }

        /// <summary>
        /// Get, and any CommandType value not listed, becomes 0x00.
        /// </summary>
        private static byte ToCommandByte(SettingConverter.CommandType command)
        {
            switch (command)
            {
                case SettingConverter.CommandType.Set:
                    return CommandSet;
                case SettingConverter.CommandType.ReplyGet:
                    return CommandReplyGet;
                case SettingConverter.CommandType.ReplySet:
                    return CommandReplySet;
                default:
                    return CommandGet;
            }
        }

        /// <summary>Bytes of hex text; null when it is not hex.</summary>
        private static byte[] FromHex(string hex)
        {
            if (hex.Length % 2 != 0)
            {
                return null;
            }
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                // Upper- and lower-case digits both parse. A pair holding a sign or white space
                // fails, and then the whole text is unreadable.
                if (!byte.TryParse(hex.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    return null;
                }
            }
            return bytes;
        }
    }
}
