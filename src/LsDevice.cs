using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LSManagementTool.Forms;
using LSManagementTool.Strings;

namespace LSManagementTool {
    /// <summary>
    /// One device row: its identity and capability values, plus the result of the last operation on
    /// it.
    /// </summary>
    public class LsDevice {
        public SendingResult Result;
        public ConnectInterface ConnectIf;

        public bool BrotherDevice { get; set; }

        public bool AdsUsbFlag { get; set; }

        /// <summary>
        /// True only when every activation-related value was read and the enable flag equals the
        /// "1" true value. Any empty field means unsupported.
        /// </summary>
        public bool LsActivationSupported {
            get {
                return !string.IsNullOrEmpty(LsActivationVersion)
                    && !string.IsNullOrEmpty(LsActivationEnable)
                    && LsActivationEnable == Mib.OidValuebrLsActivationEnableTrue
                    && LsActivationEnable != Mib.OidValueLsActivationUnsupported
                    && !string.IsNullOrEmpty(DeviceValidationId)
                    && !string.IsNullOrEmpty(LsActivationModelName)
                    && !string.IsNullOrEmpty(SolutionSwitchAllStatus);
            }
        }

        /// <summary>
        /// Text values start empty, never null, until they are filled in.
        /// </summary>
        public string SendingResultMessage { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string NodeName { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public string MacAddress { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string Contact { get; set; } = string.Empty;
        public string PrinterName { get; set; } = string.Empty;
        public string PjlChallengeKey { get; set; } = string.Empty;
        public string SolutionSwitchAllStatus { get; set; } = string.Empty;
        public string LsActivationVersion { get; set; } = string.Empty;
        public string LsActivationEnable { get; set; } = string.Empty;
        public string LsActivationModelName { get; set; } = string.Empty;
        public string DeviceValidationId { get; set; } = string.Empty;
        public string MacAddress2 { get; set; } = string.Empty;
        public List<string> CommandIds { get; set; } = new List<string>();
        public string CommandId { get; set; } = string.Empty;
        public string TempId { get; set; } = string.Empty;
        public string ActiveFunctions { get; set; } = string.Empty;

        public LsDevice() {
            // A new device starts as UnKnown, which GetStatusString renders as empty text.
            Result.State = SendingState.UnKnown;
        }

        /// <summary>
        /// Failure states get the localized error prefix. Unlisted states, including UnKnown, give
        /// an empty string.
        /// </summary>
        private static string GetStatusString(SendingState stat) {
            string status;
            var prefix = StringTable.Error_Prefix + " ";
            switch (stat) {
                case SendingState.Sending:
                    status = StringTable.Status_Sending;
                    break;
                case SendingState.SendFileSuccess:
                    status = StringTable.Status_Complete;
                    break;
                case SendingState.ConnectionErrorServer:
                    status = prefix + StringTable.Status_ConnectionError_Server;
                    break;
                case SendingState.ConnectionErrorDevice:
                    status = prefix + StringTable.Status_ConnectionError_Machine;
                    break;
                case SendingState.DeviceBusyError:
                    status = prefix + StringTable.Status_DevBusy;
                    break;
                case SendingState.PasswordError:
                    status = prefix + StringTable.Status_IncorrectPassword;
                    break;
                case SendingState.InternalError:
                    status = prefix + StringTable.Status_InternalErr;
                    break;
                case SendingState.SessionTimeout:
                    status = prefix + StringTable.Status_SessionTimeout;
                    break;
                default:
                    status = string.Empty;
                    break;
            }
            return status;
        }

        public string GetResultString() {
            return GetStatusString(Result.State);
        }

        /// <summary>
        /// Builds a GUID-shaped id from the lowercase MD5 hex of serial followed by model, split
        /// 8-4-4-4-12 from 32 characters. The same pair always gives the same id. With no
        /// separator, "AB"+"C" and "A"+"BC" hash alike.
        /// </summary>
        public static string MakeDeviceId(string serial, string model) {
            var hash = GetMd5Hexa(serial + model).ToLowerInvariant();
            return hash.Substring(0, 8) + "-" + hash.Substring(8, 4) + "-" + hash.Substring(12, 4) + "-"
                + hash.Substring(16, 4) + "-" + hash.Substring(20);
        }

        private static string GetMd5Hexa(string value) {
            // ASCII encoding turns any non-ASCII character into '?', so such inputs can collide.
            var bytes = Encoding.ASCII.GetBytes(value);
            // Each byte becomes two upper-case hex digits, e.g. 0x0A gives "0A"; 16 bytes give 32
            // characters.
            return MD5.Create().ComputeHash(bytes).Aggregate(string.Empty, (current, b) => current + b.ToString("X2"));
        }

        /// <summary>
        /// Multi-line name:value dump, one field per line.
        /// </summary>
        public override string ToString() {
            var nl = Environment.NewLine;
            return string.Concat(new object[] {
                "NodeName:", NodeName, nl,
                "ConnectIf:", ConnectIf, nl,
                "IpAddress:", IpAddress, nl,
                "MacAddress:", MacAddress, nl,
                "MacAddress2:", MacAddress2, nl,
                "Model:", Model, nl,
                "Serial:", Serial, nl,
                "Location:", Location, nl,
                "Contact:", Contact, nl,
                "Errcode:", Result.Errcode, nl,
                "StageResult:", Result.StageResult, nl,
                "State:", Result.State, nl,
                "SendingResultMessage:", SendingResultMessage, nl,
                "DeviceId:", DeviceId, nl,
                "AdsUsbFlag:", AdsUsbFlag.ToString(), nl,
                "BrotherDevice:", BrotherDevice.ToString(), nl,
                "PrinterName:", PrinterName, nl,
                "PjlChallengeKey:", PjlChallengeKey, nl,
                "LsActivationModelName:", LsActivationModelName, nl,
                "LsActivationVersion:", LsActivationVersion, nl,
                "LsActivationEnable:", LsActivationEnable, nl,
                "ActiveFunctions:", ActiveFunctions
            });
        }

        /// <summary>
        /// Column order must match ToCsvValue exactly, so adding a field means editing both.
        /// </summary>
        public static string GetCsvHeader() {
            return "NodeName,ConnectIf,IpAddress,MacAddress,MacAddress2,Model,Serial,Location,Contact,DeviceId,AdsUsbFlag,BrotherDevice,PrinterName,SolutionSwitchAllStatus,PjlChallengeKey,LsActivationModelName,LsActivationVersion,LsActivationEnable,ActiveFunctions,DeviceValidationId,LsActivationSupported,CommandIds count,CommandId,TempId,Result.Errcode,Result.StageResult,Result.State,SendingResultMessage";
        }

        public string ToCsvValue() {
            // The order here is the column order of GetCsvHeader.
            var values = new List<object> {
                NodeName, ConnectIf, IpAddress, MacAddress, MacAddress2, Model, Serial, Location, Contact,
                DeviceId, AdsUsbFlag, BrotherDevice, PrinterName, SolutionSwitchAllStatus, PjlChallengeKey,
                LsActivationModelName, LsActivationVersion, LsActivationEnable, ActiveFunctions, DeviceValidationId,
                LsActivationSupported, CommandIds.Count, CommandId, TempId,
                Result.Errcode, Result.StageResult, Result.State, SendingResultMessage
            };
            // string.Format turns null into empty text and prints booleans and enums by name. Each
            // value is then passed to the CSV quoting helper.
            return string.Join(",", values.Select(v => CsvUtils.CsvDoubleQuotesIfNeed(string.Format("{0}", v))).ToList());
        }
    }
}
