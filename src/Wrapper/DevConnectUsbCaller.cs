/*
 * Talks to USB-attached printers along two paths: through Brlm03ACaller, addressed by printer
 * name, and directly over WinUSB pipes for devices flagged as ADS, whose open USBDevice handles
 * live in SearchDevice.AdsUsbDevice keyed by device id. Discovery either parses the
 * comma-separated result file of an external search process or walks SearchDevice.AdsDeviceList.
 * Either way, it then queries each device for a fixed set of OIDs that Oid2Pjl_Get maps to PJL
 * request buffers. Devices that answer nothing, or whose LsActivationSupported is false, are
 * dropped. Later PJL or PML gets and sets, raw sends and the post-restart wait all pick the path
 * from the per-device ADS flag.
 */
using LSManagementTool.Forms;
using LSManagementTool.PML;
using LSManagementTool.Utilities;
using MadWizard.WinUSBNet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace LSManagementTool.Wrapper
{
    internal static class DevConnectUsbCaller
    {
        public enum DevConnectResult { Success = 0 }

        /// <summary>
        /// Request buffers shared by every caller. Oid2Pjl_Get returns these same array instances,
        /// which are written to the device as they are.
        /// </summary>
        public static class PJL
        {
            public static byte[] GET_CHALLENGEKEY = new byte[]
            {
                0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33, // <esc>%-12345X
                0x34, 0x35, 0x58, 0x40, 0x50, 0x4A,
                0x4C, 0x0D, 0x0A, 0x40, 0x50, 0x4A,
                0x4C, 0x20, 0x44, 0x49, 0x4E, 0x51, // @PJL DINQUIRE CHALLENGE<CR><LF>
                0x55, 0x49, 0x52, 0x45, 0x20, 0x43,
                0x48, 0x41, 0x4C, 0x4C, 0x45, 0x4E,
                0x47, 0x45, 0x0D, 0x0A, 0x1B, 0x25,
                0x2D, 0x31, 0x32, 0x33, 0x34, 0x35, // <esc>%-12345X
                0x58
            };

            public static byte[] GET_ACTIVATIONMODELNAME = new byte[]
            {
                0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33, // <esc>%-12345X
                0x34, 0x35, 0x58, 0x40, 0x50, 0x4A,
                0x4C, 0x0D, 0x0A, 0x40, 0x50, 0x4A,
                0x4C, 0x20, 0x44, 0x49, 0x4E, 0x51, // @PJL DINQUIRE CLOUDMODELNAME<CR><LF>
                0x55, 0x49, 0x52, 0x45, 0x20, 0x43,
                0x4C, 0x4F, 0x55, 0x44, 0x4D, 0x4F,
                0x44, 0x45, 0x4C, 0x4E, 0x41, 0x4D,
                0x45, 0x0D, 0x0A, 0x1B, 0x25, 0x2D,
                0x31, 0x32, 0x33, 0x34, 0x35, 0x58 // <esc>%-12345X
            };

            public static byte[] GET_ACTIVATIONVERSION = new byte[]
            {
                0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33, // <esc>%-12345X
                0x34, 0x35, 0x58, 0x40, 0x50, 0x4A,
                0x4C, 0x0D, 0x0A, 0x40, 0x50, 0x4A,
                0x4C, 0x20, 0x44, 0x49, 0x4E, 0x51, // @PJL DINQUIRE LSACTIVATIONVERSION<CR><LF>
                0x55, 0x49, 0x52, 0x45, 0x20, 0x4C,
                0x53, 0x41, 0x43, 0x54, 0x49, 0x56,
                0x41, 0x54, 0x49, 0x4F, 0x4E, 0x56,
                0x45, 0x52, 0x53, 0x49, 0x4F, 0x4E,
                0x0D, 0x0A, 0x1B, 0x25, 0x2D, 0x31, // <esc>%-12345X
                0x32, 0x33, 0x34, 0x35, 0x58
            };

            public static byte[] GET_ACTIVATIONENABLE = new byte[]
            {
                0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33, // <esc>%-12345X
                0x34, 0x35, 0x58, 0x40, 0x50, 0x4A,
                0x4C, 0x0D, 0x0A, 0x40, 0x50, 0x4A,
                0x4C, 0x20, 0x44, 0x49, 0x4E, 0x51, // @PJL DINQUIRE LSACTIVATIONENABLE<CR><LF>
                0x55, 0x49, 0x52, 0x45, 0x20, 0x4C,
                0x53, 0x41, 0x43, 0x54, 0x49, 0x56,
                0x41, 0x54, 0x49, 0x4F, 0x4E, 0x45,
                0x4E, 0x41, 0x42, 0x4C, 0x45, 0x0D,
                0x0A, 0x1B, 0x25, 0x2D, 0x31, 0x32, // <esc>%-12345X
                0x33, 0x34, 0x35, 0x58
            };

            public static byte[] GET_SSW = new byte[]
            {
                0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33, // <esc>%-12345X
                0x34, 0x35, 0x58, 0x40, 0x50, 0x4A,
                0x4C, 0x0D, 0x0A, 0x40, 0x50, 0x4A,
                0x4C, 0x20, 0x49, 0x4E, 0x46, 0x4F, // @PJL INFO ALLSSW<CR><LF>
                0x20, 0x41, 0x4C, 0x4C, 0x53, 0x53,
                0x57, 0x0D, 0x0A, 0x1B, 0x25, 0x2D,
                0x31, 0x32, 0x33, 0x34, 0x35, 0x58 // <esc>%-12345X
            };

            public static byte[] GET_VALIDATIONID = new byte[]
            {
                0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33, // <esc>%-12345X
                0x34, 0x35, 0x58, 0x40, 0x50, 0x4A,
                0x4C, 0x0D, 0x0A, 0x40, 0x50, 0x4A,
                0x4C, 0x20, 0x44, 0x49, 0x4E, 0x51, // @PJL DINQUIRE DEVICEVALIDATIONID<CR><LF>
                0x55, 0x49, 0x52, 0x45, 0x20, 0x44,
                0x45, 0x56, 0x49, 0x43, 0x45, 0x56,
                0x41, 0x4C, 0x49, 0x44, 0x41, 0x54,
                0x49, 0x4F, 0x4E, 0x49, 0x44, 0x0D,
                0x0A, 0x1B, 0x25, 0x2D, 0x31, 0x32,  // <esc>%-12345X
                0x33, 0x34, 0x35, 0x58
            };

            public static byte[] GET_SERIALNUMBER = new byte[]
            {
                0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33,  // <esc>%-12345X
                0x34, 0x35, 0x58, 0x40, 0x50, 0x4A,
                0x4C, 0x0D, 0x0A, 0x40, 0x50, 0x4A,
                0x4C, 0x20, 0x44, 0x49, 0x4E, 0x51, // @PJL DINQUIRE SERIALNUMPRN<CR><LF>
                0x55, 0x49, 0x52, 0x45, 0x20, 0x53,
                0x45, 0x52, 0x49, 0x41, 0x4C, 0x4E,
                0x55, 0x4D, 0x50, 0x52, 0x4E, 0x0D,
                0x0A, 0x1B, 0x25, 0x2D, 0x31, 0x32, // <esc>%-12345X<CR><LF>
                0x33, 0x34, 0x35, 0x58, 0x0D, 0x0A
            };

            public static byte[] GET_MACADDR1 = new byte[]
            {
                0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33, // <esc>%-12345X
                0x34, 0x35, 0x58, 0x40, 0x50, 0x4A,
                0x4C, 0x0D, 0x0A, 0x40, 0x50, 0x4A,
                0x4C, 0x20, 0x44, 0x49, 0x4E, 0x51, // @PJL DINQUIRE MACADDRESSBR<CR><LF>
                0x55, 0x49, 0x52, 0x45, 0x20, 0x4D,
                0x41, 0x43, 0x41, 0x44, 0x44, 0x52,
                0x45, 0x53, 0x53, 0x42, 0x52, 0x0D,
                0x0A, 0x1B, 0x25, 0x2D, 0x31, 0x32, // <esc>%-12345X
                0x33, 0x34, 0x35, 0x58
            };

            public static byte[] GET_MACADDR2 = new byte[]
            {
                0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33, // <esc>%-12345X
                0x34, 0x35, 0x58, 0x40, 0x50, 0x4A,
                0x4C, 0x0D, 0x0A, 0x40, 0x50, 0x4A,
                0x4C, 0x20, 0x44, 0x49, 0x4E, 0x51, // @PJL DINQUIRE WMACADDRESSBR<CR><LF>
                0x55, 0x49, 0x52, 0x45, 0x20, 0x57,
                0x4D, 0x41, 0x43, 0x41, 0x44, 0x44,
                0x52, 0x45, 0x53, 0x53, 0x42, 0x52,
                0x0D, 0x0A, 0x1B, 0x25, 0x2D, 0x31, // <esc>%-12345X
                0x32, 0x33, 0x34, 0x35, 0x58
            };

            /// <summary>
            /// Oid2Pjl_Get never returns this buffer, so no OID query uses it.
            /// </summary>
            public static byte[] SET_REBOOT = new byte[]
            {
                0x1B, 0x25, 0x2D, 0x31, 0x32, 0x33, // <esc>%-12345X
                0x34, 0x35, 0x58, 0x40, 0x50, 0x4A,
                0x4C, 0x0D, 0x0A, 0x40, 0x50, 0x4A,
                0x4C, 0x20, 0x45, 0x58, 0x45, 0x43,
                0x55, 0x54, 0x45, 0x20, 0x4D, 0x46,
                0x43, 0x52, 0x45, 0x42, 0x4F, 0x4F,
                0x54, 0x0D, 0x0A, 0x1B, 0x25, 0x2D,
                0x31, 0x32, 0x33, 0x34, 0x35, 0x58  // <esc>%-12345X
            };
        }

        /// <summary>
        /// Resolves to a "bin" subfolder beside the executing assembly's file, so it depends on
        /// where that assembly is loaded from, not on the working directory.
        /// </summary>
        private static string ExeFullPath
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                     + "\\bin" + "\\LocPrnCon.exe";
            }
        }

        /// <summary>
        /// Passed as the last argument of every Brlm03ACaller.GetReadbackFromPrinter call in this
        /// class. The WinUSB paths do not use it; they rely on fixed retry counts and a one-second
        /// sleep.
        /// </summary>
        private const int DefaultTimeOut = 30; //sec

        /// <summary>
        /// Starts the external search tool and hands the Process back through the ref parameter. It
        /// does not wait for the process to exit. Returns 0 on start, or 2001 if Process.Start
        /// throws; in that case process keeps whatever value the caller passed in.
        /// </summary>
        public static int CreateSearchProcess(string resfile, ref Process process)
        {
            int result = 0;
            // The result path is wrapped in double quotes so a path containing spaces reaches the
            // tool as a single argument.
            string arg = "-search -file \"" + resfile + "\"";
            try
            {
                process = Process.Start(ExeFullPath, arg);
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
                result = 2001;
            }
            return result;
        }

        /// <summary>
        /// Parses the search result file as UTF-8, one device per line. Lines that
        /// ReadSearchResult_OneLine rejects are skipped, so an empty file gives an empty list. Any
        /// exception, such as a missing file, is logged and yields null rather than a partial list.
        /// </summary>
        public static List<LsDevice> ReadSearchResult(string filepath)
        {
            var USBDevices = new List<LsDevice>();

            try
            {
                using (StreamReader fs = new StreamReader(filepath, Encoding.GetEncoding("UTF-8")))

                {
                    LogTrace.TraceLog("ReadUSBSearchResult(): ");
                    string bf = "";
                    // The loop condition is kept only as a guard; the explicit null check after
                    // ReadLine is what ends the loop at end of file.
                    while ( bf != null)
                    {
                        bf = fs.ReadLine();
                        if (bf == null)
                        { break; }
                        LogTrace.TraceLog(bf);
                        LsDevice USB = ReadSearchResult_OneLine(bf);
                        if (USB != null)
                        {
                            USBDevices.Add(USB);
                            LogTrace.TraceLog("-->> LsDevice USB: "
                                + USB.ToString().Replace(Environment.NewLine, ", "));
                        }
                    }
                }
                return USBDevices;
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
                return null;
            }
        }

        /// <summary>
        /// Turns one result line into a device and then queries it live. Each line costs up to
        /// eight driver round trips, each bounded by DefaultTimeOut. Returns null for a malformed
        /// line, for a device that answered nothing, or for one whose LsActivationSupported is
        /// false.
        /// </summary>
        private static LsDevice ReadSearchResult_OneLine(string line)
        {
            // The split is a plain comma split with no quote handling, so a quoted field that
            // contains a comma produces more than four tokens and the whole line is rejected.
            List<string> tokens = line.Split(',').ToList();
            if (tokens.Count != 4) return null;

            // Field 0 is not used. For a line such as "x","P1","M1","S1", the name becomes P1, the
            // model M1 and the serial S1, with the quotes removed by EliminateQuotes.
            var USB = new LsDevice
            {
                PrinterName   = EliminateQuotes(tokens[1]),
                Model         = EliminateQuotes(tokens[2]),
                Serial        = EliminateQuotes(tokens[3]),
                ConnectIf     = ConnectInterface.Usb,
                BrotherDevice = true
            };

            USB.DeviceId = LsDevice.MakeDeviceId(USB.Serial, USB.Model);
            USB.Result.State = SendingState.SendFileSuccess;
            // With the flag false, GetOidDataFromUsbDevice and SendOperationForUsb later reach
            // this device through Brlm03ACaller by PrinterName rather than through AdsUsbDevice.
            USB.AdsUsbFlag = false;
            #region GetPjlData
            List<string> oids = new List<string>()
            {
                Mib.OidBrPjlChallengeKey,
                Mib.OidBrLsActivationModelName,
                Mib.OidBrLsActivationVersion,
                Mib.OidBrLsActivationEnable,
                Mib.OidBrSolutionSwitchAllStatus,
                Mib.OidBrDeviceValidationId,
                Mib.OidIfPhysAddress1,
                Mib.OidIfPhysAddress2
            };
            #endregion

            LogTrace.TraceLog(string.Format("findPrinter: {0}", USB.PrinterName));
            // The PJL requests are addressed by PrinterName, the second field of the line, not by
            // the model.
            var results = GetPjlDatas(USB.PrinterName, oids);
            // Returns null only when not one OID produced a readback. The indexers below expect
            // every key to be present; a missing one throws KeyNotFoundException, which the catch
            // in ReadSearchResult turns into a null list.
            if (!results.Any()) return null;
            USB.PjlChallengeKey        = results[Mib.OidBrPjlChallengeKey];
            USB.LsActivationVersion    = results[Mib.OidBrLsActivationVersion];
            // The comparison is exact and case-sensitive: only "ON" maps to "1". Anything else,
            // including "on" or the empty string that replaces "?", maps to "0".
            USB.LsActivationEnable     = (results[Mib.OidBrLsActivationEnable] == "ON") ? "1" : "0";
            USB.LsActivationModelName  = results[Mib.OidBrLsActivationModelName];
            USB.SolutionSwitchAllStatus = results[Mib.OidBrSolutionSwitchAllStatus];
            USB.DeviceValidationId     = results[Mib.OidBrDeviceValidationId];
            // Converts dash-separated hex to colon form, for example 00-80-77-12-34-56 becomes
            // 00:80:77:12:34:56.
            USB.MacAddress             = results[Mib.OidIfPhysAddress1].Replace('-', ':');
            USB.MacAddress2            = results[Mib.OidIfPhysAddress2].Replace('-', ':');

            if (USB.LsActivationSupported == false)
            {
                return null;
            }
            return USB;
        }
        /// <summary>
        /// Maps an OID string to its PJL request. The serial-number OID is mapped here even though
        /// the discovery lists do not request it; GetSolutionSwitchAllStatusForUsb and
        /// WaitBootDeviceForUSB do.
        /// </summary>
        private static byte[] Oid2Pjl_Get(string oid)
        {
            switch (oid)
            {
                case Mib.OidBrPjlChallengeKey:
                    return PJL.GET_CHALLENGEKEY;
                case Mib.OidBrLsActivationModelName:
                    return PJL.GET_ACTIVATIONMODELNAME;
                case Mib.OidBrLsActivationVersion:
                    return PJL.GET_ACTIVATIONVERSION;
                case Mib.OidBrLsActivationEnable:
                    return PJL.GET_ACTIVATIONENABLE;
                case Mib.OidBrSolutionSwitchAllStatus:
                    return PJL.GET_SSW;
                case Mib.OidBrDeviceValidationId:
                    return PJL.GET_VALIDATIONID;
                case Mib.OidSerialNumber:
                    return PJL.GET_SERIALNUMBER;
                case Mib.OidIfPhysAddress1:
                    return PJL.GET_MACADDR1;
                case Mib.OidIfPhysAddress2:
                    return PJL.GET_MACADDR2;
                // An unknown OID gets an empty array. The caller still sends it, and whatever
                // comes back is stored under that OID.
                default:
                    return new byte[]{ };
            }
        }
        /// <summary>
        /// Fills Value and ConnectResult in place on each item: 0 with a value when data came back,
        /// -1 when nothing did. Each item is sent as a separate single-OID request, routed by
        /// AdsFlag. An exception stops processing at that item and returns false; items already
        /// handled keep their results.
        /// </summary>
        public static bool GetOidDataFromUsbDevice(ref List<DevConnectUsbCallerMibData> list)
        {
            try
            {
                list.ForEach(x =>
                {
                    var results = new Dictionary<string, string>();
                    if (x.AdsFlag)
                    {
                        // On the ADS path, DeviceId must be a key of SearchDevice.AdsUsbDevice,
                        // otherwise the indexer throws and the whole call returns false.
                        results = GetPjlDatasFromADS(SearchDevice.AdsUsbDevice[x.DeviceId], new List<string> { x.Oid });
                    }
                    else
                    {
                        results = GetPjlDatas(x.PrinterName, new List<string> { x.Oid });
                    }
                    // Only one OID is requested, so a non-empty dictionary always holds x.Oid, and
                    // the indexer cannot miss.
                    if (results.Any()) { 
                        x.Value = results[x.Oid];
                        x.ConnectResult = 0;
                    }
                    else { x.ConnectResult = -1; }
                });
                return true;
            }catch(Exception ex)
            {
                LogTrace.TraceLog("GetOidDataFromUsbDevice()" + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// One request/response slot. PrinterName, DeviceId, Oid and AdsFlag are inputs. Value and
        /// ConnectResult are written by GetOidDataFromUsbDevice; ConnectResult stays 0 by default
        /// until a call sets it.
        /// </summary>
        public class DevConnectUsbCallerMibData
        {
            public string PrinterName;
            public string DeviceId;
            public string Oid;
            public string Value;
            public int ConnectResult;
            public bool AdsFlag;
        }

        /// <summary>
        /// Sends each OID's PJL request through Brlm03ACaller and collects the parsed replies keyed
        /// by OID. OIDs that failed are simply absent, so callers must check for the key or use
        /// Any(). A reply of "?" is stored as an empty string.
        /// </summary>
        private static Dictionary<string, string> GetPjlDatas(string modelName, List<string> oids)
        {
            try
            {
                var results = new Dictionary<string, string>();
                foreach (var oid in oids)
                {
                    int error = 0;
                    byte[] readback;
                    Brlm03ACaller.GetReadbackFromPrinter(modelName, Oid2Pjl_Get(oid), out readback, ref error, DefaultTimeOut);
                    // A readback that arrived with a non-zero error code is discarded without
                    // logging. The null-readback case below is logged whatever the error code is.
                    if (error != 0 && readback != null)
                    {
                        continue;
                    }
                    if (readback == null)
                    {
                        LogTrace.TraceLog(string.Format("errorCode:{0}, val: null", error));
                        continue;
                    }
                    var rb = Utils.GetReadbackString(readback);
                    results[oid] = rb != "?" ? rb : "";
                    LogTrace.TraceLog(string.Format("Oid: {0}, val: {1}", oid, results[oid]));
                }
                return results;
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
                return null;
            }
        }
        /// <summary>
        /// Queries OIDs over the vendor-specific WinUSB interface, one PJL request per OID. Every
        /// OID that gets as far as a read is stored, even as an empty string, so a non-empty result
        /// does not mean any value was obtained. On an exception the partial dictionary is returned
        /// instead of null.
        /// </summary>
        public static Dictionary<string, string> GetPjlDatasFromADS(USBDevice usbdev, List<string> oids)
        {
            // Find runs outside the try block, so any failure here reaches the caller rather than
            // the catch below.
            var usbInterface = usbdev.Interfaces.Find(USBBaseClass.VendorSpecific);
            var results = new Dictionary<string, string>();

            try
            {
                foreach (var oid in oids)
                {
                    byte[] buff = new byte[1024];
                    int read = 0;
                    // Drains stale input before the request, up to four reads, stopping at the
                    // first empty read, so an earlier reply is not taken as the answer to this
                    // one.
                    for (int i = 0; i <= 3; i++)
                    {                        
                        read = usbInterface.InPipe.Read(buff);
                        if (read == 0) break; // if done

                    }
                    Array.Clear(buff, 0, buff.Length);
                    usbInterface.OutPipe.Write(Oid2Pjl_Get(oid));
                    // Gives the device a fixed second to prepare its reply; each OID therefore
                    // costs at least one second on this path.
                    Thread.Sleep(1000);
                    // Up to four parse attempts. Each attempt makes up to four reads and keeps the
                    // first non-empty one. Replies longer than the 1024-byte buffer are seen only
                    // in pieces, and only the current piece is parsed.
                    for (int i = 0; i <= 3; i++)
                    {
                        for (int j = 0; j <= 3; j++)
                        {
                            read = usbInterface.InPipe.Read(buff);
                            if (read != 0) break;
                        }
                        LogTrace.TraceLog(string.Format("Read: {0}", Encoding.ASCII.GetString(buff.Take(read).ToArray())));
                        var rb = Utils.GetReadbackString(buff.Take(read).ToArray());
                        results[oid] = (rb != "?" ? rb : "");

                        LogTrace.TraceLog(string.Format("Key: {0}, val: {1}", oid, results[oid]));
                        // A "?" reply has already become "", so it keeps the retry going just as
                        // silence does.
                        if (!string.IsNullOrEmpty(results[oid])) break;
                    }
                }
                
            }
            catch (Exception e)
            {
                LogTrace.TraceLog(e.ToString());
            }
            
            return results;
        }

        /// <summary>
        /// Runs one PML get per OID through the driver path. It returns the driver error code for
        /// every OID, including 0 for success and in request order, together with values only for
        /// OIDs whose parsed reply's first key equals the requested OID.
        /// </summary>
        public static Tuple<List<int>, Dictionary<string, string>> GetPmlDatas(string modelName, List<string> oids)
        {
            var errorCodes = new List<int>();
            var results = new Dictionary<string, string>();

            var pjlHelper = new SettingPjlConvertHelper(new SettingPjlConvertHelper.PjlConvertOptions());
            foreach (var oid in oids)
            {
                var getPml = pjlHelper.ConvertForGetPML(new List<string> { oid });

                int error = 0;
                byte[] readback;
                Brlm03ACaller.GetReadbackFromPrinter(modelName, getPml, out readback, ref error, DefaultTimeOut);
                errorCodes.Add(error);
                if (error != 0 || readback == null) continue;

                var analyzed = pjlHelper.AnalyzeAcquiredDataPml(readback);
                if (analyzed != null && analyzed.Any())
                {
                    // Only the first parsed entry is checked. A reply for some other OID is logged
                    // but not stored.
                    if (oid == analyzed.Keys.First())
                    {
                        results[oid] = analyzed.Values.First().ToString();
                    }
                    LogTrace.TraceLog(string.Format("Oid: {0}, Return:{1}, val: {2}", oid, analyzed.Keys.First(), analyzed.Values.First()));
                }
            }

            return new Tuple<List<int>, Dictionary<string, string>>(errorCodes, results);
        }

        /// <summary>
        /// Sends one PML set. Returns the driver error code if it is non-zero or if no readback
        /// came; -1 if the reply did not parse into any entry; -2 if the first parsed key is not
        /// the OID that was set; 0 otherwise.
        /// </summary>
        public static int SetPmlData(string modelName, string oid, string value)
        {
            var pjlHelper = new SettingPjlConvertHelper(new SettingPjlConvertHelper.PjlConvertOptions());
            var setPjl = pjlHelper.ConvertForSetPML(oid, value);

            int error = 0;
            byte[] readback;
            Brlm03ACaller.GetReadbackFromPrinter(modelName, setPjl, out readback, ref error, DefaultTimeOut);
            if (error != 0 || readback == null)
            {
                return error;
            }

            var analyzed = pjlHelper.AnalyzeAcquiredDataPml(readback);
            if (analyzed == null || !analyzed.Any())
            {
                return -1;
            }

            LogTrace.TraceLog(string.Format("Set Oid: {0}, Return:{1}, val: {2}",
                oid, analyzed.Keys.First(), analyzed.Values.First()));
            
            if (oid != analyzed.Keys.First())
            {
                return -2;
            }

            return 0;
        }

        /// <summary>
        /// Removes every double quote, not only the ones at the ends, so "ab\"c" becomes abc.
        /// </summary>
        private static string EliminateQuotes(string orignalData)
        {
            return orignalData.Where(character => character != '\"').Aggregate(string.Empty, (current, s) => current + s.ToString());
        }
        /// <summary>
        /// Reads the solution-switch status only after confirming that the same device is still
        /// attached. If the serial number was read and differs from device.Serial, it returns
        /// empty. If the serial read failed, the check is skipped and the status is still returned
        /// when it was read. Any other failure gives an empty string.
        /// </summary>
        public static string GetSolutionSwitchAllStatusForUsb(LsDevice device)
        {
            var list = new List<DevConnectUsbCallerMibData>
            {
                new DevConnectUsbCallerMibData()
                {
                    PrinterName = device.PrinterName,
                    DeviceId = device.DeviceId,
                    AdsFlag = device.AdsUsbFlag,
                    Oid = Mib.OidSerialNumber
                },
                new DevConnectUsbCallerMibData()
                {
                    PrinterName = device.PrinterName,
                    DeviceId = device.DeviceId,
                    AdsFlag = device.AdsUsbFlag,
                    Oid = Mib.OidBrSolutionSwitchAllStatus
                }
            };
            if (GetOidDataFromUsbDevice(ref list))
            {
                // Both items share the same DeviceId, so the Oid in each filter is what picks the
                // right slot.
                var serial = list.FirstOrDefault(y => y.DeviceId == device.DeviceId && y.Oid == Mib.OidSerialNumber);
                if (serial != null && serial.ConnectResult == 0 && serial.Value != device.Serial)
                {
                    LogTrace.TraceLog($"Serial number didn't match.{device.PrinterName} {device.Model} {device.Serial}. Getvalue:{serial.Value}");
                    return string.Empty;
                }
                var solutionSWAll = list.FirstOrDefault(y => y.DeviceId == device.DeviceId && y.Oid == Mib.OidBrSolutionSwitchAllStatus);
                if (solutionSWAll != null && solutionSWAll.ConnectResult == 0)
                {
                    return solutionSWAll.Value;
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Writes raw data to the printer without waiting for a reply and reports the outcome in a
        /// SendingResult. State is Sending on success. On the driver path it is
        /// ConnectionErrorDevice with Errcode taken from the driver on failure. On the ADS path it
        /// is 601 with ConnectionErrorDevice on an exception.
        /// </summary>
        public static SendingResult SendOperationForUsb(string printername, bool isAdsUsb, string deviceid, byte[] senddata)
        {
            SendingResult resultset = new SendingResult { State = SendingState.UnKnown, Errcode = 0 };
            int apt_err = 0;

            resultset.StageResult = (int)SendingResult.Stage.FileSend;
            if (isAdsUsb)
            {
                // Accepts the device only when some AdsDeviceList entry's description, combined
                // with the handle's serial number, rebuilds deviceid. With no match State ends as
                // DeviceBusyError, and with an empty AdsDeviceList it stays UnKnown.
                for (int i = 0; i < SearchDevice.AdsDeviceList.Count; i++)
                {
                    // The AdsUsbDevice lookup sits outside the try, so an unknown deviceid throws
                    // to the caller.
                    string devid = LsDevice.MakeDeviceId(SearchDevice.AdsUsbDevice[deviceid].Interfaces.Find(USBBaseClass.VendorSpecific).Device.Descriptor.SerialNumber,
                                                         SearchDevice.AdsDeviceList[i].DeviceDescription);
                    if (deviceid == devid)
                    {
                        try
                        {
                            var usbInterface = SearchDevice.AdsUsbDevice[deviceid].Interfaces.Find(USBBaseClass.VendorSpecific);
                            byte[] buff = new byte[1024];
                            // Drains up to four pending reads so that leftover input does not sit
                            // ahead of this job.
                            for (int j = 0; j <= 3; j++)
                            {
                                int read = usbInterface.InPipe.Read(buff);
                                if (read == 0) break; // if done
                            }
                            usbInterface.OutPipe.Write(senddata);
                            resultset.State = SendingState.Sending;
                            break;
                        }
                        catch (Exception)
                        {
                            resultset.Errcode = 601;
                            resultset.State = SendingState.ConnectionErrorDevice;
                            break;
                        }
                    }
                    // Reached only on a non-matching entry, because both the success and catch
                    // branches break first; a later match overwrites it.
                    resultset.State = SendingState.DeviceBusyError;
                }
            }
            else
            {
                if (Brlm03ACaller.WriteDataToPrinter(printername, senddata, ref apt_err))
                {
                    resultset.State = SendingState.Sending;
                }
                else resultset.State = SendingState.ConnectionErrorDevice;
                resultset.Errcode = apt_err;
            }
            return resultset;
        }
        /// <summary>
        /// Polls until every listed device answers a serial-number query again, for example after a
        /// reboot. Returns null once all have answered, or the devices still silent after retry
        /// rounds. The caller's list is changed in place as responders are removed. With the
        /// defaults the longest wait is 10 s plus 16 gaps of 3 s, 58 s, plus query time. A retry of
        /// 0 or less never matches count, so polling only ends when every device has answered.
        /// </summary>
        public static List<DevConnectUsbCallerMibData> WaitBootDeviceForUSB(List<DevConnectUsbCallerMibData> list, int retry = 17, int firstWait = 10000, int waitTime = 3000)
        {
            int count = 0;
            Thread.Sleep(firstWait);
            while (true)
            {
                var searchThreadList = new List<DevConnectUsbCallerMibData>();
                // Fresh probe items are built each round, so results from a previous round cannot
                // mark a device as booted.
                foreach (var nd in list)
                {
                    var thd = new DevConnectUsbCallerMibData
                    {
                        PrinterName = nd.PrinterName,
                        DeviceId    = nd.DeviceId,
                        AdsFlag     = nd.AdsFlag,
                        Oid         = Mib.OidSerialNumber
                    };
                    searchThreadList.Add(thd);
                }
                if (searchThreadList.Any(x => x.AdsFlag))
                {
                    for (int i = 0; i < SearchDevice.AdsDeviceList.Count; i++)
                    {
                        // Re-reads every ADS device so that its USBDevice handle in AdsUsbDevice
                        // is replaced after the restart. With bSearch false, the old entry is
                        // removed before the new one is added. A device that does not answer yet
                        // is tried again on the next round.
                        try
                        {
                            Ads_ReadDeviceData(i, false);
                        }
                        catch (Exception ex)
                        {
                            LogTrace.TraceLog(ex);
                        }
                    }
                }
                if (GetOidDataFromUsbDevice(ref searchThreadList))
                {
                    var delList = new List<DevConnectUsbCallerMibData>();
                    foreach (var dev in list)
                    {
                        // A device counts as booted when its own probe returned data
                        // (ConnectResult 0), whatever the serial value was.
                        if (searchThreadList.FirstOrDefault(x => dev.DeviceId == x.DeviceId && x.ConnectResult == 0) != null) // exist
                        {
                            delList.Add(dev);
                        }
                    }
                    if (delList.Any())
                    {
                        delList.ForEach(x =>
                        {
                            list.Remove(x);
                        });
                    }
                    // This check runs only after a query call that did not throw; a failed round
                    // just counts toward retry.
                    if (!list.Any())
                    {
                        return null;
                    }
                }
                count++;
                // The count is tested before sleeping, so the last round returns at once without a
                // final wait.
                if (count == retry)
                {
                    return list;
                }
                Thread.Sleep(waitTime);
                LogTrace.TraceLog(string.Format("Wait {0}", count));
            }
        }
        /// <summary>
        /// Builds LsDevice entries for every ADS device in SearchDevice.AdsDeviceList in search
        /// mode, so handles are added to AdsUsbDevice without removing earlier ones. An index that
        /// fails or is unsupported is logged or skipped and leaves no entry in the returned list.
        /// </summary>
        public static List<LsDevice> AdsReadSearchResult()
        {
                var USBsDevices = new List < LsDevice >();

                for (int i = 0; i < SearchDevice.AdsDeviceList.Count; i++)
                {
                    LsDevice USB = Ads_ReadSearchResult_OneLine(i);
                    if (USB != null)
                    {
                        USBsDevices.Add(USB);
                        LogTrace.TraceLog("-->> LsDevice ADS: "
                            + USB.ToString().Replace(Environment.NewLine, ", "));
                    }
                }
                return USBsDevices;
        }
        /// <summary>
        /// Opens a new USBDevice for the ADS entry at index count, reads the same eight OIDs as the
        /// driver path, and on success registers the handle in AdsUsbDevice under its device id,
        /// which then owns the handle. The null-return paths dispose the handle. bSearch false
        /// first replaces any existing entry for the same id.
        /// </summary>
        public static LsDevice Ads_ReadDeviceData(int count, bool bSearch)
        {
            var USB = new LsDevice();
            List<string> oids = new List<string>()
            {
                Mib.OidBrPjlChallengeKey,
                Mib.OidBrLsActivationModelName,
                Mib.OidBrLsActivationVersion,
                Mib.OidBrLsActivationEnable,
                Mib.OidBrSolutionSwitchAllStatus,
                Mib.OidBrDeviceValidationId,
                Mib.OidIfPhysAddress1,
                Mib.OidIfPhysAddress2
            };
            var adsDev = SearchDevice.AdsDeviceList[count];
            var device = new USBDevice(adsDev);
            var adsInf = device.Interfaces.Find(USBBaseClass.VendorSpecific);
            // Name and model both come from the device description, so DeviceId is built from the
            // descriptor's serial number plus that description, the same pair that
            // SendOperationForUsb rebuilds.
            USB.PrinterName           = SearchDevice.AdsDeviceList[count].DeviceDescription;
            USB.Model                 = SearchDevice.AdsDeviceList[count].DeviceDescription;
            USB.Serial                = adsInf.Device.Descriptor.SerialNumber;
            USB.ConnectIf             = ConnectInterface.Usb;
            USB.BrotherDevice         = true;
            USB.AdsUsbFlag = true;
            USB.Result.State = SendingState.SendFileSuccess;
            var results = GetPjlDatasFromADS(device, oids);
            // GetPjlDatasFromADS stores every OID it reaches, so this is empty only when it failed
            // before the first value was stored.
            if (!results.Any())
            {
                device.Dispose();
                return null;
            }
            USB.PjlChallengeKey     = results[Mib.OidBrPjlChallengeKey];
            USB.LsActivationVersion = results[Mib.OidBrLsActivationVersion];
            USB.LsActivationEnable  = (results[Mib.OidBrLsActivationEnable] == "ON") ? "1" : "0";
            USB.LsActivationModelName = results[Mib.OidBrLsActivationModelName];
            USB.SolutionSwitchAllStatus = results[Mib.OidBrSolutionSwitchAllStatus];
            USB.DeviceValidationId = results[Mib.OidBrDeviceValidationId];
            USB.MacAddress = results[Mib.OidIfPhysAddress1].Replace('-', ':');
            USB.MacAddress2 = results[Mib.OidIfPhysAddress2].Replace('-', ':');

            USB.DeviceId = LsDevice.MakeDeviceId(USB.Serial, USB.Model);
            // Outside search mode the old handle is disposed and dropped first, because
            // Dictionary.Add below throws when the key already exists.
            if (!bSearch)
            {
                // This runs before the support check, so an existing entry that now reports no
                // activation support is removed and nothing replaces it.
                if (SearchDevice.AdsUsbDevice.TryGetValue(USB.DeviceId, out var oldDevice)) oldDevice.Dispose();
                SearchDevice.AdsUsbDevice.Remove(USB.DeviceId);
            }
            if (USB.LsActivationSupported == false)
            {
                device.Dispose();
                return null;
            }
            // In search mode an id that is already present makes Add throw;
            // Ads_ReadSearchResult_OneLine catches that and returns null.
            SearchDevice.AdsUsbDevice.Add(USB.DeviceId, device);
            
            return USB;
        }
        /// <summary>
        /// Search-mode wrapper that turns any exception from reading one ADS device into a logged
        /// null, so one failing device does not stop AdsReadSearchResult.
        /// </summary>
        private static LsDevice Ads_ReadSearchResult_OneLine(int count)
        {
            try
            {
                return Ads_ReadDeviceData(count, true);
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
                return null;
            }
        }
        /// <summary>
        /// Requests all OIDs in a single PML message over WinUSB. Results start as "" for every
        /// requested OID and are filled from each parsed reply. Any key the parser returns is
        /// written, even one that was not requested. On an exception the partially filled
        /// dictionary is returned.
        /// </summary>
        public static Dictionary<string, string> GetPmlDataAdsUsb(USBDevice usbdev, List<string> oids)
        {
            var pjlHelper = new SettingPjlConvertHelper(new SettingPjlConvertHelper.PjlConvertOptions());
            var readPml = pjlHelper.ConvertForGetPML(oids);

            var usbInterface = usbdev.Interfaces.Find(USBBaseClass.VendorSpecific);
            var results = new Dictionary<string, string>();
            // Add throws when the same OID appears twice in oids, and this happens before the try
            // block, so the exception reaches the caller.
            oids.ForEach(x => results.Add(x, ""));

            try
            {
                byte[] buff = new byte[1024];
                int read = 0;
                // Same drain as in GetPjlDatasFromADS: up to four reads, stopping once the device
                // has nothing queued.
                for (int i = 0; i <= 3; i++)
                { // clear buffer
                    read = usbInterface.InPipe.Read(buff);
                    if (read == 0) break; // if done
                }

                Array.Clear(buff, 0, buff.Length);
                usbInterface.OutPipe.Write(readPml);
                Thread.Sleep(1000);
                for (int i = 0; i <= 3; i++)
                {
                    for (int j = 0; j <= 3; j++)
                    {
                        read = usbInterface.InPipe.Read(buff);
                        if (read != 0) break;
                    }
                    LogTrace.TraceLog(string.Format("Read: {0}", Encoding.ASCII.GetString(buff.Take(read).ToArray())));
                    var readbacks = pjlHelper.AnalyzeAcquiredDataPml(buff.Take(read).ToArray());
                    foreach (var read_result in readbacks)
                    {
                        // A parsed value that is not a string makes this cast throw; the catch
                        // below logs it and the values gathered so far are returned.
                        results[read_result.Key] = (String)read_result.Value;
                        LogTrace.TraceLog(string.Format("Key: {0}, val: {1}", read_result.Key, read_result.Value));
                    }

                    // Stops early once as many non-empty values exist as OIDs were requested.
                    // Otherwise up to four reply reads are attempted.
                    if (results.Values.Where(x => x != "").Count() == oids.Count())
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                LogTrace.TraceLog(e);
            }

            return results;
        }
        /// <summary>
        /// Sends one PML set over WinUSB and returns true once a parsed reply contains the OID that
        /// was set. The value in the reply is only logged, not compared. Silence, an exception, or
        /// replies that lack the OID all give false.
        /// </summary>
        public static bool SetPmlLDataAdsUsb(USBDevice usbde, string oid, string value)
        {
            var pjlHelper = new SettingPjlConvertHelper(new SettingPjlConvertHelper.PjlConvertOptions());
            var setPml = pjlHelper.ConvertForSetPML(oid, value);

            var usbInterface = usbde.Interfaces.Find(USBBaseClass.VendorSpecific);
            bool ret = false;
            try
            {
                byte[] buff = new byte[1024];
                int read = 0;
                for (int i = 0; i <= 3; i++)
                { // clear buffer
                    read = usbInterface.InPipe.Read(buff);
                    if (read == 0) break; // if done
                }

                Array.Clear(buff, 0, buff.Length);
                usbInterface.OutPipe.Write(setPml);
                Thread.Sleep(1000);
                for (int i = 0; i <= 3; i++)
                {
                    for (int j = 0; j <= 3; j++)
                    {
                        read = usbInterface.InPipe.Read(buff);
                        if (read != 0) break;
                    }
                    LogTrace.TraceLog(string.Format("Read: {0}", Encoding.ASCII.GetString(buff.Take(read).ToArray())));
                    var readbacks = pjlHelper.AnalyzeAcquiredDataPml(buff.Take(read).ToArray());
                    foreach (var read_result in readbacks)
                    {
                        LogTrace.TraceLog(string.Format("Res Key: {0}, val: {1}", read_result.Key, read_result.Value));
                    }
                    // Unlike SetPmlData, any position in the reply counts, not only the first key.
                    if (readbacks.Select(x => x.Key).ToList().Contains(oid))
                    {
                        ret = true;
                        break;
                   
                    }
                }
            }
            catch (Exception e)
            {
                LogTrace.TraceLog(e);
            }

            return ret;
        }
    }
}
