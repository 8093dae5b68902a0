using System.Collections.Generic;
using System.Text;
using LSManagementTool.Forms;
using LSManagementTool.Wrapper;
using MadWizard.WinUSBNet;

namespace LSManagementTool {
    /// <summary>
    /// SNMP access for network devices and PML access over USB, plus the object identifiers and
    /// expected values used across the tool.
    /// </summary>
    public static class Mib {
        /// <summary>
        /// Selects the SNMP set encoding. Interger, spelled as it stands, is the default in
        /// Set_NetworkDeviceData.
        /// </summary>
        public enum OidType {
            Interger,
            Binary
        }

        public const string OidNodeName = "1.3.6.1.2.1.1.5.0";
        public const string OidModelName = "1.3.6.1.2.1.25.3.2.1.3.1";
        public const string OidSerialNumber = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.1.0";
        public const string OidLocation = "1.3.6.1.2.1.1.6.0";
        public const string OidContact = "1.3.6.1.2.1.1.4.0";
        public const string OidLocalizationCharset = "1.3.6.1.2.1.43.7.1.1.4.1";
        public const string OidPsReset = "1.3.6.1.4.1.1240.2.3.4.2.3.0";
        public const string OidBrPjlChallengeKey = "1.3.6.1.4.1.2435.2.4.3.2435.5.100.11.0";
        public const string OidBrLsActivationModelName = "1.3.6.1.4.1.2435.2.4.3.2435.5.102.3.0";
        public const string OidBrSolutionSwitchAllStatus = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.82.4.0";
        public const string OidBrLsActivationVersion = "1.3.6.1.4.1.2435.2.4.3.2435.5.102.1.0";
        public const string OidBrLsActivationEnable = "1.3.6.1.4.1.2435.2.4.3.2435.5.102.2.0";
        public const string OidBrDeviceValidationId = "1.3.6.1.4.1.2435.2.4.3.2435.5.100.12.0";
        public const string OidIfPhysAddress1 = "1.3.6.1.2.1.2.2.1.6.1";
        public const string OidIfPhysAddress2 = "1.3.6.1.2.1.2.2.1.6.2";
        public const string OidGdStatusBusy = "1.3.6.1.4.1.11.2.3.9.1.1.2.14.0";

        public const int OidValueCharsetRfc3808Utf8 = 106;
        public const string OidValueStatusNotSet = "0000000000";
        public const string OidValueReboot = "21930";
        public const string OidValuebrLsActivationEnableTrue = "1";

        /// <summary>
        /// An enable value of "0" marks activation as not supported; LsDevice.LsActivationSupported
        /// relies on this.
        /// </summary>
        public const string OidValueLsActivationUnsupported = "0";

        /// <summary>
        /// Maps the SNMP result onto a SendingState, with Errcode carrying the raw SnmpRes value. A
        /// successful read is reported as SendFileSuccess. Any result not listed keeps UnKnown and
        /// Errcode 0.
        /// </summary>
        public static SendingResult Get_NetworkDeviceData(string ip, string oid, out byte[] value) {
            var snmp = new BrMuSnmpCaller();
            var retval = new SendingResult {
                State = SendingState.UnKnown,
                Errcode = 0
            };
            var snmpres = snmp.SNMPGet_Binary(ip, oid, out value);
            switch (snmpres) {
                case BrMuSnmpCaller.SnmpRes.Success:
                    retval.State = SendingState.SendFileSuccess;
                    retval.Errcode = (int)snmpres;
                    break;
                // Only a socket failure counts as the device being unreachable. Every
                // protocol-level error counts as internal.
                case BrMuSnmpCaller.SnmpRes.SockError:
                    retval.State = SendingState.ConnectionErrorDevice;
                    retval.Errcode = (int)snmpres;
                    break;
                case BrMuSnmpCaller.SnmpRes.TooManyOidError:
                case BrMuSnmpCaller.SnmpRes.TypeMissError:
                case BrMuSnmpCaller.SnmpRes.StrSizeError:
                case BrMuSnmpCaller.SnmpRes.DecodeError:
                case BrMuSnmpCaller.SnmpRes.EncodeError:
                case BrMuSnmpCaller.SnmpRes.PduSizeError:
                case BrMuSnmpCaller.SnmpRes.NoSuchError:
                case BrMuSnmpCaller.SnmpRes.BadValue:
                case BrMuSnmpCaller.SnmpRes.ReadOnlyError:
                case BrMuSnmpCaller.SnmpRes.OtherError:
                    retval.State = SendingState.InternalError;
                    retval.Errcode = (int)snmpres;
                    break;
            }
            return retval;
        }

        /// <summary>
        /// Reads several OIDs in one call and returns the USB helper's dictionary as it comes.
        /// </summary>
        public static Dictionary<string, string> Get_UsbDeviceData(USBDevice usbdev, List<string> oids) {
            return DevConnectUsbCaller.GetPmlDataAdsUsb(usbdev, oids);
        }

        /// <summary>
        /// For Interger, value must parse as an int, or int.Parse throws before anything is sent.
        /// Binary values are encoded with the system ANSI code page.
        /// </summary>
        public static SendingResult Set_NetworkDeviceData(string ip, string oid, string value, OidType type = OidType.Interger) {
            var snmp = new BrMuSnmpCaller();
            BrMuSnmpCaller.SnmpRes snmpres;
            var retval = new SendingResult {
                State = SendingState.UnKnown,
                Errcode = 5
            };

            switch (type) {
                case OidType.Interger:
                    snmpres = snmp.SNMPSet_Integer(ip, oid, int.Parse(value), 2, 0, "internal");
                    break;
                case OidType.Binary:
                    snmpres = snmp.SNMPSet_Binary(ip, oid, Encoding.Default.GetBytes(value), 2, 0, "internal");
                    break;
                default:
                    // Reached only for a type value cast from outside the enum. The preset UnKnown
                    // result with Errcode 5 is returned.
                    return retval;
            }
            // Same mapping as Get_NetworkDeviceData; keep the two in step.
            switch (snmpres) {
                case BrMuSnmpCaller.SnmpRes.Success:
                    retval.State = SendingState.SendFileSuccess;
                    retval.Errcode = (int)snmpres;
                    break;
                case BrMuSnmpCaller.SnmpRes.SockError:
                    retval.State = SendingState.ConnectionErrorDevice;
                    retval.Errcode = (int)snmpres;
                    break;
                case BrMuSnmpCaller.SnmpRes.TooManyOidError:
                case BrMuSnmpCaller.SnmpRes.TypeMissError:
                case BrMuSnmpCaller.SnmpRes.StrSizeError:
                case BrMuSnmpCaller.SnmpRes.DecodeError:
                case BrMuSnmpCaller.SnmpRes.EncodeError:
                case BrMuSnmpCaller.SnmpRes.PduSizeError:
                case BrMuSnmpCaller.SnmpRes.NoSuchError:
                case BrMuSnmpCaller.SnmpRes.BadValue:
                case BrMuSnmpCaller.SnmpRes.ReadOnlyError:
                case BrMuSnmpCaller.SnmpRes.OtherError:
                    retval.State = SendingState.InternalError;
                    retval.Errcode = (int)snmpres;
                    break;
            }
            return retval;
        }

        /// <summary>
        /// Returns the USB helper's success flag; this path has no SendingState mapping.
        /// </summary>
        public static bool Set_UsbDeviceData(USBDevice usbdev, string oid, string value) {
            return DevConnectUsbCaller.SetPmlLDataAdsUsb(usbdev, oid, value);
        }
    }
}
