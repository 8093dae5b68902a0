using System;
using System.Collections.Generic;
using System.Linq;
using LSManagementTool.Forms;
using LSManagementTool.Wrapper;

namespace LSManagementTool.Utilities
{
    public static class OperationUtils
    {
        /// <summary>
        /// Restarts the devices that the server marks Reboot == true (matched by TempId): network
        /// devices by the SNMP reset OID, USB devices by the reboot PJL. Failures are only logged.
        /// </summary>
        public static void Reboot(List<ResponseDevice> serverDevices, List<LsDevice> devices)
        {
            foreach (var dev in RebootTargets(serverDevices, devices))
            {
                try
                {
                    SendingResult res;
                    if (dev.ConnectIf == ConnectInterface.Network)
                    {
                        res = Mib.Set_NetworkDeviceData(dev.IpAddress, Mib.OidPsReset, Mib.OidValueReboot);
                    }
                    else
                    {
                        res = DevConnectUsbCaller.SendOperationForUsb(dev.PrinterName, dev.AdsUsbFlag, dev.DeviceId, DevConnectUsbCaller.PJL.SET_REBOOT);
                    }
                    LogTrace.TraceLog($"Reboot {dev.DeviceId}: {res.State} ({res.Errcode})");
                }
                catch (Exception ex)
                {
                    LogTrace.TraceLog(ex);
                }
            }
        }

        /// <summary>
        /// Waits until the devices restarted by Reboot answer again. A device that does not come
        /// back is logged; its state is left as it is.
        /// </summary>
        public static void RebootWait(List<ResponseDevice> serverDevices, List<LsDevice> devices)
        {
            var targets = RebootTargets(serverDevices, devices);
            var netList = targets.Where(x => x.ConnectIf == ConnectInterface.Network)
                .Select(x => new DevConnectSnmpCaller.DevConnectSnmpCallerMibData { Id = x.Serial, Ip = x.IpAddress }).ToList();
            var usbList = targets.Where(x => x.ConnectIf != ConnectInterface.Network)
                .Select(x => new DevConnectUsbCaller.DevConnectUsbCallerMibData { PrinterName = x.PrinterName, DeviceId = x.DeviceId, AdsFlag = x.AdsUsbFlag }).ToList();
            // Each wait sleeps 10 s before its first poll, so it is only called when needed.
            if (netList.Any())
            {
                try
                {
                    var notBack = DevConnectSnmpCaller.WaitBootDeviceForNet(netList);
                    notBack?.ForEach(x => LogTrace.TraceLog($"RebootWait: no answer from {x.Ip} ({x.Id})"));
                }
                catch (Exception ex)
                {
                    LogTrace.TraceLog(ex);
                }
            }
            if (usbList.Any())
            {
                try
                {
                    var notBack = DevConnectUsbCaller.WaitBootDeviceForUSB(usbList);
                    notBack?.ForEach(x => LogTrace.TraceLog($"RebootWait: no answer from {x.PrinterName} ({x.DeviceId})"));
                }
                catch (Exception ex)
                {
                    LogTrace.TraceLog(ex);
                }
            }
        }

        private static List<LsDevice> RebootTargets(List<ResponseDevice> serverDevices, List<LsDevice> devices)
        {
            if (serverDevices == null || devices == null)
            {
                return new List<LsDevice>();
            }
            return devices.Where(d => !string.IsNullOrEmpty(d.TempId)
                && serverDevices.Any(s => s.Reboot == true && s.TempId == d.TempId)).ToList();
        }
    }
}
