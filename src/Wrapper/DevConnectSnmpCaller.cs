/*
 * Drives an external helper, bin\DevConnectSNMP.exe next to the running assembly, through files.
 * Callers write a line-based input file, start the helper with a mode switch that names that file,
 * wait for it to exit, and read results back from the same file. Search results become LsDevice
 * objects through a CSV tokenizer. Password checks write IP/password lines and read back one
 * result code per line. Batch get/set requests go through GetOidDataFromNetworkDevice, which
 * matches result rows to requests by IP and OID. Several public helpers poll devices with
 * Thread.Sleep and so block the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LSManagementTool.Utilities;
using Microsoft.VisualBasic.FileIO;

namespace LSManagementTool.Wrapper
{
    static class DevConnectSnmpCaller
    {
        /// <summary>
        /// Placeholder tokens that can appear inside helper output fields. TokenizeCsv splits a
        /// line first and only then turns these back into a double quote and a comma, so the
        /// characters they stand for cannot split a field.
        /// </summary>
        private const string EscapeDoubleQuatation = "ESCAPE_DOUBLE_QUOTATION";
        private const string EscapeComma = "ESCAPE_COMMA";
        /// <summary>
        /// CreateCommandInputFile writes Get as "-g" with an empty value field and Set as "-s"
        /// followed by Value.
        /// </summary>
        public enum DevConnectSnmpCallerMessType {
         Get = 0,
         Set = 1
        }
        /// <summary>
        /// One request and its result for GetOidDataFromNetworkDevice. Ip and Oid are the key used
        /// to match result rows, and GetCommandResult fills in Value and ConnectResult. Id is only
        /// read by WaitBootDeviceForNet, which compares it with the serial number read back from
        /// the device.
        /// </summary>
        public class DevConnectSnmpCallerMibData {
            public string Id;
            public string Ip;
            public string Oid;
            public DevConnectSnmpCallerMessType Type;
            public string Value;
            public int ConnectResult;
        }
        /// <summary>
        /// One request line for io mode, written by WriteIoInputFileContent. Value holds plain text
        /// and is hex-encoded only when it is written.
        /// </summary>
        public struct IoData {
            public readonly string IpAddress;
            public readonly string OperationMode;
            public readonly string OidString;
            public readonly string Value;

            public IoData(string ip, string mode, string oid, string val) {
                IpAddress = ip;
                OperationMode = mode;
                OidString = oid;
                Value = val;
            }
        }
        /// <summary>
        /// Rebuilt on every access from the executing assembly's directory plus a
        /// backslash-separated relative path.
        /// </summary>
        private static string ExeFullPath {get { return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\bin\DevConnectSNMP.exe";}}
        /// <summary>
        /// Starts the helper and returns at once, handing the Process back through ref; the caller
        /// must wait for it and then read resfile. Returns 0 once started. Any exception, including
        /// the one thrown here for an unknown mode, is caught, sets process to null and returns
        /// 1000.
        /// </summary>
        public static int CreateSnmpProcess(string resfile, ref Process process, SnmpMode mode = SnmpMode.Ipbc, string ucParam ="") {
            var ret=0;
            try
            {
                switch (mode)
                {
                    case SnmpMode.Ipbc:
                        var param1 = $"-ds \"{resfile}\" -ipbc";
                        process = Process.Start(ExeFullPath, param1);
                        break;
                    case SnmpMode.Ipuc:
                        // Double quotes are stripped from ucParam so it cannot end the quoted
                        // argument early. A null ucParam interpolates as an empty string and gives
                        // "".
                        var param2 = $"-ds \"{resfile}\" -ipuc \"{ucParam?.Replace("\"", string.Empty)}\"";
                        process = Process.Start(ExeFullPath, param2);
                        break;
                    case SnmpMode.Io:
                        var param3 = $"-io \"{resfile}\"";
                        process = Process.Start(ExeFullPath, param3);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }
            }
            catch (Exception)
            {
                process = null;
                ret = 1000;
            }
            return ret;
        }
        /// <summary>
        /// Returns two uppercase hex digits per byte, so the output is twice as long as the byte
        /// count. Null or empty input gives an empty string.
        /// </summary>
        private static string StringToHex(string str, bool bUtf8){
            var ret = string.Empty; 
            if (string.IsNullOrEmpty(str))return string.Empty;
            if (bUtf8)
            {
                // Each byte goes out as two hex digits, e.g. "\nA" becomes "0A41".
                ret = Encoding.GetEncoding("UTF-8").GetBytes(str).Aggregate(ret, (current, t) => current + string.Format("{0:X2}", t));
            }
            else
            {
                // Same formatting, but the bytes come from Encoding.Default, so non-ASCII text can
                // give a different byte sequence than the UTF-8 branch does.
                ret = Encoding.Default.GetBytes(str).Aggregate(ret, (current, t) => current + string.Format("{0:X2}", t));
            }
            return ret;
        }
        /// <summary>
        /// Reads one OID with a full helper round trip: it writes a single request to a temp file,
        /// runs the helper in io mode, and parses the reply the helper leaves in that same file.
        /// Returns true only when the start succeeds, the exit code is 0 and the parsed result code
        /// is 0. Every return path deletes the temp file first.
        /// </summary>
        private static bool CheckSingleOidValue(string ip, string oid, ref string value) {
            var tmpFile = Path.GetTempFileName();
            using (var sw = new StreamWriter(tmpFile, false, new UTF8Encoding(false)))
            {
                // The value field is left empty and ';' ends the record, e.g. "ip,-G,oid,;".
                var writeString = ip + ",-G," + oid + ",;";
                sw.WriteLine(writeString);
            }
            Process process = null;
            var ret = CreateSnmpProcess(tmpFile,ref process, SnmpMode.Io);
            if (process == null || ret != 0){
                File.Delete(tmpFile); 
                return false;
            }
            // Polls HasExited until the helper ends, because ExitCode may only be read after exit.
            do{} while (!process.HasExited);
            var exitCode = process.ExitCode;
            process.Dispose();
            if (exitCode != 0){
                File.Delete(tmpFile);
                return false;
            }
            if (ReadIoProcessResult(tmpFile, ref value) != 0){
                File.Delete(tmpFile);
                return false;
            }

            File.Delete(tmpFile);
            return true;
        }
        /// <summary>
        /// Reads the value at Mib.OidLocation, then reads Mib.OidLocalizationCharset.&lt;value&gt;
        /// and reports true only when that reads 106 (UTF-8). Any failed read or non-numeric reply gives
        /// false, so the value is then encoded with Encoding.Default.
        /// </summary>
        private static bool IsUtf8Device(string ip){
            var val = string.Empty;
            if (!CheckSingleOidValue(ip, Mib.OidLocation, ref val)) { return false; }

            try
            {
                // Convert.ToInt32 throws on non-numeric text, and the catch below turns that into
                // false. A value of 0 or less skips the second read. Example: val "1" makes
                // targetOid equal to OidLocalizationCharset + ".1".
                if (Convert.ToInt32(val) > 0){
                    var outv = string.Empty;
                    var targetOid = Mib.OidLocalizationCharset;
                    targetOid += ".";
                    targetOid += val;
                    if (CheckSingleOidValue(ip, targetOid, ref outv)){
                        if (Convert.ToInt32(outv) == Mib.OidValueCharsetRfc3808Utf8){
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Before writing, it queries the device's charset through IsUtf8Device, which costs one or
        /// two helper runs. It then writes one line "ip,mode,oid,hexvalue;". This method does not
        /// start the helper for the write itself. Any exception returns false.
        /// </summary>
        public static bool WriteIoInputFileContent(string filepath, IoData data){
            try
            {
                // Example: Value "A" becomes "41" with either encoding; only non-ASCII text
                // differs between the two.
                var convert = StringToHex(data.Value,IsUtf8Device(data.IpAddress)); 
                using (var sw = new StreamWriter(filepath, false, new UTF8Encoding(false))){
                    var writeString = data.IpAddress + ",";       //IPアドレス
                    writeString += data.OperationMode + ",";      //動作モード
                    writeString += data.OidString + ",";          //OID
                    writeString += convert + ";";                 //値(hex)
                    sw.WriteLine(writeString);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Parses only the first line of the helper's reply. Field 0 is the result code, and field
        /// 4 is the value with its last character (the ';') cut off; e.g. "0,a,b,c,4142;" gives 0
        /// and "4142". An empty file returns -1 and leaves oidValue unchanged. Exceptions are
        /// logged and return -1.
        /// </summary>
        private static int ReadIoProcessResult(string filepath, ref string oidValue){
            try{
                using (var sr = new StreamReader(filepath, Encoding.GetEncoding("UTF-8"))){
                    string line;
                    var result = -1;
                    if ((line = sr.ReadLine()) == null){
                        return result;
                    }
                    var res = line.Split(',');
                    result = Convert.ToInt32(res[0]);
                    var sub = res[4];
                    oidValue = sub.Substring(0, sub.Length - 1);
                    return result; 
                }
            }
            catch (Exception e) { 
                LogTrace.TraceLog("ReadIOProcessResult " + e); 
                return -1; 
            }
        }
        /// <summary>
        /// Field order of one search-result line. ColumnMax (13) is the exact field count that
        /// ReadSearchResult_OneLine requires.
        /// </summary>
        private enum SearchColumnMember {
         ResultId = 0, 
         IpAddress, 
         MacAddress, 
         BrotherDevice, 
         NodeName, 
         ModelName, 
         SerialNumber, 
         Location, 
         Contact, 
         PjlChallengeKey, 
         LsActivationVersion,
         LsActivationEnable,
         LsActivationModelName,
         ColumnMax
        }
        /// <summary>
        /// Writes one "ip,password,;" line per device that is on the network, has BrotherDevice set
        /// and has an IP. Skipped devices get no line, so the output can hold fewer lines than
        /// devlist or none at all, and it still returns true. Exceptions are logged and return
        /// false.
        /// </summary>
        public static bool CreatePassCheckInputFile(string infile, IEnumerable<LsDevice> devlist, string pass){
            try { using (var sw = new StreamWriter(infile, false, new UTF8Encoding(false))){
                foreach (var dev in devlist){
                    if(dev.ConnectIf != ConnectInterface.Network) continue;         //ネットワーク以外OK
                    if(!dev.BrotherDevice) continue;                                //対象メーカー製以外は除外
                    if(string.IsNullOrEmpty(dev.IpAddress)) continue;               //IP-ADDRESSがないのは除外
                    var writeString = dev.IpAddress + ",";                          //IPアドレス
                    writeString += pass + ",";                                      //password
                    writeString += ";";
                    sw.WriteLine(writeString);
                }
                return true;
            } } catch (Exception e) { LogTrace.TraceLog("CreatePassCheckInputFile " + e); return false; }
        }
        /// <summary>
        /// A numeric code from the helper is cast straight to this enum, so by declaration order 0
        /// is PassCheckNg, 1 is PassCheckOk and 2 is PassConnectionError.
        /// ReadPassCheckResult_OneLine sets PassCheckError and PassConnectionError itself for bad
        /// or empty codes.
        /// </summary>
        public enum PassCheckResult {
         Unknown = -2, 
         PassCheckError = -1, 
         PassCheckNg, 
         PassCheckOk, 
         PassConnectionError
        }
        /// <summary>
        /// Makes one slot per result line, in file order. Slot i is filled only if line i parses
        /// and its IP equals the IpAddress of a device in rawData, where the first match wins;
        /// other slots stay null. A negative len or a null input returns null.
        /// </summary>
        private static Tuple<string, bool,PassCheckResult>[] CreateTupleInfos(List<LsDevice> rawData, IReadOnlyList<string> contents, int len){
            if (len < 0) return null;
            if (rawData == null) return null;
            if (contents == null) return null;

            var ip = string.Empty;
            // Both are reused across lines, and each successful parse overwrites them before they
            // are stored.
            var ret = PassCheckResult.Unknown;
            var array = new Tuple<string, bool, PassCheckResult>[len];
            for (var i = 0; i < contents.Count; i++){
                if (ReadPassCheckResult_OneLine(contents[i], ref ip, ref ret)){
                    foreach (var dev in rawData){
                        try{
                            if (!ip.Equals(dev.IpAddress)){continue;}
                            array.SetValue(Tuple.Create(ip, dev.BrotherDevice, ret), i);
                            break;
                        }
                        catch (Exception e) { LogTrace.TraceLog("CreateTupleInfos " + e); }
                    }
                }
            }
            return array;
        }
        /// <summary>
        /// Reads every line of the password-check output, logs it with the second field masked,
        /// then pairs the lines with rawData through CreateTupleInfos. Returns null if the file
        /// cannot be read.
        /// </summary>
        public static Tuple<string, bool, PassCheckResult>[] ReadPassCheckInfos(List<LsDevice> rawData, string filepath){
            try{
                using (var sr = new StreamReader(filepath, Encoding.GetEncoding("UTF-8"))){
                    string line;
                    var count = 0;
                    var list = new List<string>();
                    while ((line = sr.ReadLine()) != null){
                        var logParts = line.Split(',');
                        // Example: "ip,secret,1;" is logged as "ip,****,1;", while the unmasked
                        // line is kept for parsing.
                        if (logParts.Length > 1) logParts[1] = "****";
                        LogTrace.TraceLog($"ReadPassCheckInfos:{string.Join(",", logParts)}");
                        list.Add(line);
                        count++;
                    }
                    return CreateTupleInfos(rawData, list, count);
                }
            }catch (Exception e) { LogTrace.TraceLog("ReadPassCheckResult " + e); return null; }
        }
        /// <summary>
        /// Starts the helper in password-check mode without waiting. Returns 0 once started, or
        /// 2001 with process set to null if starting throws.
        /// </summary>
        public static int CreatePassCheckProcess(string infile, ref Process process){
            var param = $"-pw \"{infile}\"";
            try { process = Process.Start(ExeFullPath,param);}
            catch (Exception e){LogTrace.TraceLog("CreatePassCheckProcess " + e);process = null;return 2001;}
            return 0;
        }
        /// <summary>
        /// A device is kept only if its line parses, it has BrotherDevice set and it reports
        /// LsActivationSupported. A line that throws is logged and skipped. A file-level failure
        /// returns null, which differs from an empty list.
        /// </summary>
        public static List<LsDevice> ReadSearchResult(string resfile){
            LogTrace.TraceLog("ReadSearchResult()");
            var ret = new List<LsDevice>();
            try{
                using (var sr = new StreamReader(resfile, Encoding.GetEncoding("UTF-8"))){
                    string line;
                    while ((line = sr.ReadLine()) != null){
                        try{
                            var dev = ReadSearchResult_OneLine(line);
                            if (dev == null || !dev.LsActivationSupported) continue;
                            ret.Add(dev);
                            LogTrace.TraceLog("-->> LsDevice: " + dev.ToString().Replace(Environment.NewLine, ", "));
                        }
                        catch (Exception e) { LogTrace.TraceLog("ReadSearchResult " + e); }
                    }
                    return ret;
                }
            }
            catch (Exception e) { LogTrace.TraceLog("ReadSearchResult " + e); return null; }
        }
        /// <summary>
        /// Besides parsing the line, it makes three Mib.Get_NetworkDeviceData reads per device, so
        /// each line costs network round trips. These reads happen even for lines that the final
        /// BrotherDevice check then discards. Data that cannot be read becomes an empty string.
        /// </summary>
        private static LsDevice ReadSearchResult_OneLine(string line){
            LogTrace.TraceLog(line);
            var ret = new LsDevice();
            var tokenize = TokenizeCsv(line);
            // Needs exactly 13 fields; a malformed line or a different count gives null.
            if (tokenize == null || tokenize.Count != (int) SearchColumnMember.ColumnMax) return null;
            ret.IpAddress = tokenize[(int) SearchColumnMember.IpAddress];
            ret.MacAddress = tokenize[(int) SearchColumnMember.MacAddress];
                byte[] mac2;
            Mib.Get_NetworkDeviceData(ret.IpAddress,Mib.OidIfPhysAddress2,out mac2);
            // BitConverter gives "00-1B"; replacing '-' gives "00:1B".
            ret.MacAddress2 = mac2 != null ? BitConverter.ToString(mac2).Replace("-",":") : string.Empty;

            // int.Parse throws on non-numeric text; the per-line catch in ReadSearchResult logs it
            // and moves on.
            ret.BrotherDevice = int.Parse(tokenize[(int) SearchColumnMember.BrotherDevice]) != 0;
            ret.NodeName = tokenize[(int) SearchColumnMember.NodeName];
            ret.Model = tokenize[(int) SearchColumnMember.ModelName];
            ret.Serial = tokenize[(int) SearchColumnMember.SerialNumber];
            ret.Location = tokenize[(int) SearchColumnMember.Location];
            ret.Contact = tokenize[(int) SearchColumnMember.Contact];
            ret.PjlChallengeKey = tokenize[(int) SearchColumnMember.PjlChallengeKey];
                byte[] data;
            Mib.Get_NetworkDeviceData(ret.IpAddress,Mib.OidBrSolutionSwitchAllStatus, out data);
            // Joined with no separator, e.g. bytes 0x0A, 0xFF give "0AFF"; DeviceValidationId
            // below is built the same way.
            ret.SolutionSwitchAllStatus = data != null ? BitConverter.ToString(data).Replace("-",string.Empty) : string.Empty;
            ret.LsActivationVersion = tokenize[(int)SearchColumnMember.LsActivationVersion];
            ret.LsActivationEnable = tokenize[(int)SearchColumnMember.LsActivationEnable];
            ret.LsActivationModelName = tokenize[(int)SearchColumnMember.LsActivationModelName];
                byte[] validationId;
            Mib.Get_NetworkDeviceData(ret.IpAddress, Mib.OidBrDeviceValidationId, out validationId);
            ret.DeviceValidationId = validationId != null ? BitConverter.ToString(validationId).Replace("-", string.Empty) : string.Empty;
            ret.ConnectIf = ConnectInterface.Network;
            ret.DeviceId = LsDevice.MakeDeviceId(ret.Serial,ret.Model);
            ret.Result.State = SendingState.SendFileSuccess;
            ret.SendingResultMessage = string.Empty;
            // Lines without BrotherDevice give null even after the MIB reads above.
            return ret.BrotherDevice ? ret : null;
        }
        /// <summary>
        /// Splits one line into fields. An unquoted field ends at the next comma, or at ';' once no
        /// comma remains. A quoted field ends at its closing quote, and parsing resumes after the
        /// next comma. Returns null when a quote opens at the last character or has no closing
        /// quote.
        /// </summary>
        private static List<string> TokenizeCsv(string line){
            var ret = new List<string>();
            var end = 0;
            while (end >= 0 && end < line.Length){
                var idx = end;
                if (line[end] == '"'){
                    if (end == line.Length - 1) { return null; }
                    // A field that starts with two quotes runs to the next comma, or to the end of
                    // the line if there is none. When that comma comes straight after the two
                    // quotes ("",), the field is empty.
                    if(line[end+1] == '"'){
                        end = line.IndexOf(',', idx + 1) + 1;
                        if (end <= 0) {end = line.Length;}
                        if ((end - (idx + 1)) == 2){
                            var element = "";
                            ret.Add(element);
                        }else{
                            var element = line.Substring(idx + 1, end - 2 - (idx + 1));
                            element = element.Replace(EscapeDoubleQuatation, "\"");
                            element = element.Replace(EscapeComma, ",");
                            ret.Add(element);
                        }
                        continue;
                    }

                    // Finds the closing quote. A quote followed by another quote is taken as a
                    // doubled pair, and the search continues after it.
                    idx = line.IndexOf('"', end + 1);
                    while (idx + 2 < line.Length && line[idx + 1] == '"') {
                        idx = line.IndexOf('"', idx + 2);
                        if (idx < 0) return null;
                    }
                    if (idx < 0) return null;
                    {
                        var element = line.Substring(end + 1, idx - (end + 1));
                        element = element.Replace(EscapeDoubleQuatation, "\"");
                        element = element.Replace(EscapeComma, ",");
                        ret.Add(element);
                    }
                    // Skips anything after the closing quote up to and including the next comma.
                    // With no comma left, end moves to the line length and the loop stops.
                    end = line.IndexOf(',', idx + 1) + 1; 
                    if (end <= 0) {end = line.Length;}
                }
                else{
                    // Searched from end itself, so an empty field (",," or ",;") gives "".
                    idx = line.IndexOf(',', end);
                    // ';' is looked for only when no comma remains. Example: "a,b;" gives "a",
                    // then "b" stopping before ';', and end reaches the length.
                    if (idx < 0)
                        idx = line.IndexOf(';', end);
                    string element;
                    if (idx < 0)
                    {
                        element = line.Substring(end);
                        end = line.Length;
                    }else{
                        element = line.Substring(end, idx - end);
                        end = idx + 1;
                    }
                    element = element.Replace(EscapeDoubleQuatation, "\"");
                    element = element.Replace(EscapeComma, ",");
                    ret.Add(element);
                }
            }
            return ret;
        }
        /// <summary>
        /// Expects "ip,password,result;". Returns false if any separator is missing, though ip may
        /// already have been overwritten by then. An empty result gives PassConnectionError and
        /// non-integer text gives PassCheckError. Any integer is cast as is, so "ip,pw,1;" gives
        /// PassCheckOk.
        /// </summary>
        private static bool ReadPassCheckResult_OneLine(string line, ref string ip, ref PassCheckResult result){
            var idx = 0;
            var end = line.IndexOf(',');        //IPアドレス
            if (end < 0) return false;
            ip = line.Substring(idx, end - idx);
            idx = end + 1;

            end = line.IndexOf(',',idx);        //password
            if(end < 0) return false;
            idx = end + 1;

            end = line.IndexOf(';', idx);      //結果
            if(end < 0) return false;
            var passcheckresult = line.Substring(idx , end - idx);
            if (passcheckresult.Length != 0)
            {
                try
                {
                    result = (PassCheckResult)int.Parse(passcheckresult); 
                }
                catch
                {
                    result = PassCheckResult.PassCheckError;
                }
            }
            else
            {
                result = PassCheckResult.PassConnectionError;     
            }
            return true;
        }
        /// <summary>
        /// Writes one line per request, "ip,-g|-s,oid,value;", with an empty value for Get. Set
        /// values are written exactly as given, with no hex encoding. Exceptions are logged and
        /// return false.
        /// </summary>
        private static bool CreateCommandInputFile(string infile, List<DevConnectSnmpCallerMibData> list){
            try{
                using (var sw = new StreamWriter(infile, false, new UTF8Encoding(false))){
                    foreach (var dev in list){
                        var typestring = dev.Type == DevConnectSnmpCallerMessType.Get ? "-g" : "-s";
                        var writeString = dev.Ip + ",";              //IPアドレス
                        writeString += typestring +",";              //動作モード
                        writeString += dev.Oid + ",";                //OID
                        writeString += dev.Type == DevConnectSnmpCallerMessType.Get ? "":dev.Value;      //値
                        writeString += ";";
                        sw.WriteLine(writeString);
                    }
                }
            }
            catch (Exception e)
            {
                LogTrace.TraceLog(e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Starts io mode and returns the running process, or null if starting throws. The caller
        /// must wait for it and dispose it.
        /// </summary>
        private static Process CreateCommandProcess(string iofile){
            Process process;
            try{
                var param = $"-io \"{iofile}\"";
                process = Process.Start(ExeFullPath, param);
            }catch (Exception e){
                LogTrace.TraceLog(e); return null;
            }
            return process;
        }
        /// <summary>
        /// Reads the file the helper rewrote, splitting each row on commas with TextFieldParser and
        /// skipping rows that do not have exactly 5 fields. Each row updates the first request
        /// whose Ip equals field 1 and whose Oid equals field 3; rows with no such request are
        /// ignored. Requests that get no row keep their earlier Value and ConnectResult.
        /// </summary>
        private static bool GetCommandResult(string infile, ref List<DevConnectSnmpCallerMibData> list){
            try{
                using (var parser = new TextFieldParser(infile)){
                    parser.TextFieldType = FieldType.Delimited;
                    parser.SetDelimiters(",");
                    while (!parser.EndOfData){
                        var row = parser.ReadFields();
                        if (row == null || row.Length != 5) continue;
                        // A nonzero code clears Value and stores the code, and a code that is not
                        // numeric is stored as -99.
                        if (row[0] != "0"){
                            var item = list.FirstOrDefault(m => m.Ip == row[1] && m.Oid == row[3]);
                            if (item != null)
                            {
                                item.Value = string.Empty;
                                int retCode;
                                if (!int.TryParse(row[0], out retCode))
                                    retCode = -99;
                                item.ConnectResult = retCode;
                            }
                            continue;
                        }

                        {
                            var item = list.FirstOrDefault(m => m.Ip == row[1] && m.Oid == row[3]);
                            if (item == null) continue;
                            {
                                // On success the ';' is removed and the hex is upper-cased, e.g.
                                // "4a6b;" becomes "4A6B".
                                item.Value = row[4].Replace(";", "").ToUpper();
                                int retCode;
                                if (!int.TryParse(row[0], out retCode))
                                    retCode = -99;
                                item.ConnectResult = retCode;
                            }
                        }
                    }
                }

            }catch (Exception e){
                LogTrace.TraceLog(e); return false;
            }
            return true;
        }
        /// <summary>
        /// Sends all of the list in a single helper run. Returns false if the run takes longer than
        /// 10 s; the process is then killed and its input file deleted.
        /// </summary>
        public static bool GetOidDataFromNetworkDevice(ref List<DevConnectSnmpCallerMibData> list){
            // The same temp file is the helper's input and its output, and every return path
            // deletes it.
            var tmpInFile = Path.GetTempFileName(); 
            if (!CreateCommandInputFile(tmpInFile, list)){
                File.Delete(tmpInFile);
                return false;
            }
            var process = CreateCommandProcess(tmpInFile);
            if (process == null){
                File.Delete(tmpInFile);
                return false;
            }
            // Waits up to 10 000 ms for the helper to exit; the check below handles a run that is
            // still going.
            process.WaitForExit(10 * 1000);
            if (!process.HasExited){
                process.Kill();
                process.Dispose();
                File.Delete(tmpInFile);
                return false;
            }
            process.Dispose();
            var ret = GetCommandResult(tmpInFile, ref list);
            File.Delete(tmpInFile);
            return ret;
        }
        /// <summary>
        /// Turns each pair of hex digits into a byte, e.g. "4142" gives 0x41, 0x42. An odd trailing
        /// digit is dropped, and non-hex text throws FormatException.
        /// </summary>
        private static byte[] FromHexString(string str){
            var length = str.Length / 2;
            var bytes = new byte[length];
            var index = 0;
            for (var i = 0; i < length; i++)
            {
                bytes[i] = Convert.ToByte(str.Substring(index, 2), 16);
                index += 2;
            }
            return bytes;
        }
        /// <summary>
        /// Reads the challenge key and the serial number in one batch, using the default Get type.
        /// Returns the key decoded as ASCII only when both reads succeed and the device's serial
        /// equals serial. Otherwise it returns an empty string.
        /// </summary>
        public static string GetChallengeKeyMibDataToString(string ip, string serial){
            var ret = string.Empty;
            var items = new List<DevConnectSnmpCallerMibData>();
            var getitem1 = new DevConnectSnmpCallerMibData() {Ip = ip, Oid = Mib.OidBrPjlChallengeKey};
            items.Add(getitem1);
            var getitem2 = new DevConnectSnmpCallerMibData() {Ip = ip, Oid = Mib.OidSerialNumber};
            items.Add(getitem2);
            if (!GetOidDataFromNetworkDevice(ref items)) return ret;
            // GetCommandResult updates items in place, so index 0 is still the key and index 1 the
            // serial.
            if (items[0].ConnectResult != 0 || items[1].ConnectResult != 0) return ret;
            if (serial == Encoding.ASCII.GetString(FromHexString(items[1].Value)))
            {
                ret = Encoding.ASCII.GetString(FromHexString(items[0].Value));
            }
            return ret;
        }
        /// <summary>
        /// Reads the status up to retry times, sleeping waitTime ms between reads, and returns the
        /// new hex string as soon as it differs from oldStatus. With the defaults that is at most 3
        /// reads and 6 s of sleep.
        /// </summary>
        public static string GetSolutionSwitchAllStatusForNet(string ip, string oldStatus, int retry = 3, int waitTime = 3000){
            var retryCount = 0;
            while (true)
            {
                byte[] data;
                Mib.Get_NetworkDeviceData(ip, Mib.OidBrSolutionSwitchAllStatus, out data);
                if (data != null){
                    var s = BitConverter.ToString(data).Replace("-", string.Empty);
                    if (oldStatus != s)return s;
                }
                retryCount++;
                if (retryCount == retry)
                {
                    // Only the final read matters here: it returns oldStatus if that read gave
                    // data and null if it failed.
                    if (data != null) return oldStatus;
                    return null;
                }
                Thread.Sleep(waitTime);
            }
        }
        /// <summary>
        /// Waits firstWait ms, then in each round reads the serial number of every device still in
        /// list. A device whose Id equals any returned serial, decoded from hex, is removed from
        /// the caller's list. Returns null once every device has answered; otherwise, after retry
        /// rounds, it returns the devices still missing. With the defaults that is 10 s, then 17
        /// rounds with 3 s between them, plus each helper run.
        /// </summary>
        public static List<DevConnectSnmpCallerMibData> WaitBootDeviceForNet(List<DevConnectSnmpCallerMibData> list, int retry = 17, int firstWait = 10 * 1000, int waitTime = 3000){
            var retryCount = 0;
            Thread.Sleep(firstWait);
            while (true){
                var items = new List<DevConnectSnmpCallerMibData>();
                foreach (var l in list){
                    var item = new DevConnectSnmpCallerMibData() {Ip = l.Ip, Oid = Mib.OidSerialNumber};
                    items.Add(item);
                }
                var res = GetOidDataFromNetworkDevice(ref items);
                if (res){
                    var itemstmp = new List<DevConnectSnmpCallerMibData>();
                    foreach (var dev in list){
                        // The match is by serial value against any returned item, not by IP.
                        var res2 = items.FirstOrDefault(x => (dev.Id == Encoding.ASCII.GetString(FromHexString(x.Value))));
                        if (res2 != null)
                            itemstmp.Add(dev);
                    }
                    if (itemstmp.Any()){
                        // Removal happens only after the loop over list ends, since changing a
                        // List during foreach throws InvalidOperationException.
                        itemstmp.ForEach(x => list.Remove(x));
                    }
                    // A round where the helper run fails removes nothing but still counts toward
                    // retry.
                    if (list.Any() == false) return null;
                }
                retryCount++;
                if (retryCount == retry)
                {
                    return list;
                }
                Thread.Sleep(waitTime);
                LogTrace.TraceLog($"Wait {retryCount}");
            }
        }
    }
}
