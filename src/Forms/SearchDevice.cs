/*
 * Finds devices through two external helper processes, SNMP for the network and one for USB, each
 * writing its results to its own temp file. The constructor starts tasks that launch the helpers.
 * A caller then polls DoSearch, which handles each helper only after it exits: it reads and merges
 * the results, deletes the temp file, and sets NetStatus or UsbStatus. Errors appear in message
 * boxes whose text is the internal-error string plus a numeric suffix. A helper that fails to
 * start clears NetModuleExist or UsbModuleExist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Utilities;
using LSManagementTool.Wrapper;
using MadWizard.WinUSBNet;

namespace LSManagementTool.Forms
{
    public class SearchDevice
    {
        /// <summary>
        /// This is the device interface GUID passed to USBDevice.GetDevices.
        /// </summary>
        private static readonly Guid Guid = new Guid(0xC88C9CC8, 0xA67A, 0x44D4, 0x9C, 0xAC, 0x2A, 0x49, 0x52, 0x92, 0xA6, 0xF6);
        /// <summary>
        /// Holds the network-connected devices from the given list, which DoSearch compares with
        /// the new SNMP results. It is null when no list was given.
        /// </summary>
        private readonly List<LsDevice> _mPreDeviceList;
        private readonly string _internalErrorMsg = StringTable.Status_InternalErr;
        /// <summary>
        /// Both start true and become false only when creating a helper process returns no process.
        /// </summary>
        public bool NetModuleExist = true;
        public bool UsbModuleExist = true;
        /// <summary>
        /// DoSearch sets these once it has handled that helper's exit, whether it succeeded or
        /// failed. They also keep that handling from running more than once.
        /// </summary>
        public bool NetStatus;
        public bool UsbStatus;
        public List<LsDevice> NewNetDeviceList;
        public List<LsDevice> NewUsbDeviceList;
        public List<LsDevice> NewAdsDeviceList;
        private Process _snmpSearchProcess;
        public Process UsbSearchProcess;
        private string _snmpSearchedFile;
        private string _usbSearchedfile;
        /// <summary>
        /// These tasks complete when the launch methods return. The search results are collected
        /// later by DoSearch.
        /// </summary>
        public readonly List<Task> TaskSearch;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SearchDevice(List<LsDevice> listdevice, bool isOnlyUsb,
            SnmpMode mode = SnmpMode.Ipbc, string param = "")
        {
            TaskSearch = new List<Task>();
            NewNetDeviceList = new List<LsDevice>();
            NewUsbDeviceList = new List<LsDevice>();
            NewAdsDeviceList = new List<LsDevice>();

            if (listdevice != null)
                _mPreDeviceList = listdevice.Where(x => x.ConnectIf == ConnectInterface.Network).ToList();

            // With isOnlyUsb set, the SNMP process stays null, so DoSearch never handles the
            // network side and NetStatus stays false.
            if (!isOnlyUsb)
                TaskSearch.Add(Task.Run(() => { NetworkDeviceSearch(mode, param); }));

            TaskSearch.Add(Task.Run(() => { UsbDeviceSearch(); }));
            
        }

        /// <summary>
        /// This dictionary is static, so its devices are shared by all instances and are disposed
        /// on the next USB search.
        /// </summary>
        public static Dictionary<string, USBDevice> AdsUsbDevice { get; } = new Dictionary<string, USBDevice>();

        public static List<USBDeviceInfo> AdsDeviceList { get; private set; }
        
        private void UsbDeviceSearch()
        {
            // The helper writes its results to this temp file; DoSearch reads and deletes it after
            // the process exits, and it is deleted here when the helper does not start.
            _usbSearchedfile = Path.GetTempFileName();
            var ret = DevConnectUsbCaller.CreateSearchProcess(_usbSearchedfile, ref UsbSearchProcess);

            if (UsbSearchProcess == null)
            {
                File.Delete(_usbSearchedfile);
                // The error suffix is "0" followed by the return code; for example, ret 5 gives
                // "05".
                ShowErrorMsg(_internalErrorMsg + "0" + ret);
                UsbModuleExist = false;
                return;
            }

            AdsDeviceList?.Clear();

            AdsDeviceList = USBDevice.GetDevices(Guid).ToList();
            // Previously stored devices are disposed before the dictionary is emptied.
            foreach (var devinfo in AdsUsbDevice)
            {
                devinfo.Value.Dispose();
            }
            AdsUsbDevice?.Clear();
        }

        private void NetworkDeviceSearch(SnmpMode mode = SnmpMode.Ipbc, string param = "")
        {
            _snmpSearchedFile = Path.GetTempFileName();
            int ret = 0;

            // Any other mode makes no call, leaving ret at 0 and no process, which leads into the
            // error path with the suffix "00".
            switch (mode)
            {
                case SnmpMode.Ipbc:
                    ret = DevConnectSnmpCaller.CreateSnmpProcess(_snmpSearchedFile, ref _snmpSearchProcess,
                        SnmpMode.Ipbc, "");
                    break;
                case SnmpMode.Ipuc:
                    ret = DevConnectSnmpCaller.CreateSnmpProcess(_snmpSearchedFile, ref _snmpSearchProcess,
                        SnmpMode.Ipuc, param);
                    break;
            }

            if (_snmpSearchProcess == null)
            {
                File.Delete(_snmpSearchedFile);
                ShowErrorMsg(_internalErrorMsg + "0" + ret);
                NetModuleExist = false;
            }
        }

        public void DoSearch()
        {
            string msg;

            // This block runs only once the helper has exited, and only once. The process is
            // disposed and set to null at the end, so later calls skip it.
            if (_snmpSearchProcess != null && _snmpSearchProcess.HasExited && !NetStatus)
            {
                if (_snmpSearchProcess.ExitCode != 0)
                {
                    // Exit codes 2 and 200 share the suffix "01200". Other codes are appended; for
                    // example, exit 3 gives "013".
                    msg = _snmpSearchProcess.ExitCode == 2 || _snmpSearchProcess.ExitCode == 200
                        ? _internalErrorMsg + "01200"
                        : _internalErrorMsg + "01" + _snmpSearchProcess.ExitCode;

                    ShowErrorMsg(msg);
                }
                else
                {
                    var newNetDevList = DevConnectSnmpCaller.ReadSearchResult(_snmpSearchedFile);
                    if (newNetDevList == null)
                    {
                        msg = _internalErrorMsg + "01002";
                        ShowErrorMsg(msg);
                    }

                    // NewNetDeviceList takes the reference to the new list, so previous devices
                    // are appended to that same list. If the read failed, it stays null and no
                    // previous device is added.
                    if ((_mPreDeviceList != null) && _mPreDeviceList.Count != 0)
                    {
                        NewNetDeviceList = newNetDevList;
                        if (newNetDevList != null)
                            foreach (var predevice in _mPreDeviceList)
                            {
                                if (!newNetDevList.Any(newdevice => newdevice.DeviceId == predevice.DeviceId))
                                {
                                    predevice.Result.State = SendingState.ConnectionErrorDevice; //前回ネットワーク検索したが、今回は見つからない時は、前回--->Attentionにして、リストへ反映
                                    NewNetDeviceList.Add(predevice);
                                }
                            }
                    }
                    else
                    {
                        NewNetDeviceList = newNetDevList;
                    }
                }

                // This is set even after an error, so pollers stop waiting for the network
                // channel.
                NetStatus = true;
                File.Delete(_snmpSearchedFile);
                _snmpSearchProcess.Dispose();
                _snmpSearchProcess = null;
            }

            // Returns while the USB helper is missing or still running, or once its result has
            // already been handled.
            if ((UsbSearchProcess == null || !UsbSearchProcess.HasExited) || UsbStatus) return;

            // Exit code 107 is logged as a timeout, but its result file is still read.
            if (UsbSearchProcess.ExitCode != 0 && UsbSearchProcess.ExitCode != 107)
            {
                msg = UsbSearchProcess.ExitCode == 2 || UsbSearchProcess.ExitCode == 200
                    ? _internalErrorMsg + "01200"
                    : _internalErrorMsg + "01" + UsbSearchProcess.ExitCode;

                ShowErrorMsg(msg);
            }
            else
            {
                if (UsbSearchProcess.ExitCode == 107)
                {
                    LogTrace.TraceLog("107:TIMEOUT USB Search ");
                }
                var newUsbDevList = DevConnectUsbCaller.ReadSearchResult(_usbSearchedfile);
                if (newUsbDevList == null)
                {
                    msg = _internalErrorMsg + "02002";
                    ShowErrorMsg(msg);
                }

                if (NewUsbDeviceList == null)
                {
                    NewUsbDeviceList = newUsbDevList;
                }
                else
                {
                    if (newUsbDevList != null)
                        foreach (var devInfo in newUsbDevList)
                        {
                            NewUsbDeviceList.Add(devInfo);
                        }
                }

                //ADS-Link
                var newAdsList = DevConnectUsbCaller.AdsReadSearchResult();
                // A missing ADS result uses the same suffix "02002" as a failed USB file read.
                if (newAdsList == null)
                {
                    msg = _internalErrorMsg + "02002";
                    ShowErrorMsg(msg);
                }

                if (NewAdsDeviceList == null)
                {
                    NewAdsDeviceList = newAdsList;
                }
                else
                {
                    if (newAdsList != null)
                        foreach (var devInfo in newAdsList)
                        {
                            NewAdsDeviceList.Add(devInfo);
                        }
                }
            }

            // Both the error and success paths reach this point, so the file is deleted and the
            // channel marked done either way.
            UsbStatus = true;
            File.Delete(_usbSearchedfile);
        }

        /// <summary>
        /// This is called on thread-pool threads: the launch methods run in the constructor's
        /// tasks, and FormSearching calls DoSearch through Task.Run.
        /// </summary>
        private static void ShowErrorMsg(string msg)
        {
            MessageBox.Show(msg, StringTable.FormTitle_Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
