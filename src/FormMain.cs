/*
 * Keeps a checkbox list view in step with the shared device store in LsDevicesManager.Instance and
 * drives the license activation workflow for the devices the user checks. Load applies the
 * configured root path, shows the EULA and loads proxy settings. Shown checks server access and
 * then runs a device search whose results are merged into the store; DeviceServerStatusRefresh
 * then queries the server and rebuilds the view. Each row stores its device ID in Tag, which is
 * how checked rows, coloring and selection map back to store entries. Activation runs the license
 * selection, confirmation and sending dialogs in that order, and each of them can stop the flow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LSManagementTool.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Utilities;
using Microsoft.Win32;

namespace LSManagementTool
{
    /// <summary>
    /// Holds only UI state. Device data lives in LsDevicesManager.Instance, which every search, add
    /// and refresh reads and rewrites before the list view is rebuilt from it.
    /// </summary>
    public class FormMain : Form
    {
        #region Constructor

        public FormMain()
        {
            // GetCommandLineArgs puts the executable path at index 0, so one user argument gives
            // an array of length 2, which is the case SetLocaleLanguage looks for.
            string[] args = Environment.GetCommandLineArgs();

            // The culture has to be set before InitializeComponent, because ApplyResources there
            // and the StringTable lookups read the current UI culture.
            SetLocaleLanguage(args);

            // The offset flag is on only for the start marker and the argument lines, and is
            // switched off again before any other tracing happens.
            LogTrace.UseTimeOffset = true;
            LogTrace.TraceLog("---Start---");
            args.ToList().ForEach(x => LogTrace.TraceLog(x));
            LogTrace.UseTimeOffset = false;

            InitializeComponent();

            // Must follow InitializeComponent, because it edits the two designer groups and
            // appends the groups at indices 2 and 3 that GetListviewItemGroup uses.
            ListViewGroupsMultiLang();
        }

        #endregion
        #region Fields

        /// <summary>
        /// Set by the search and add paths before they run. GetListviewItemChecked reads it while
        /// the view is rebuilt, and UpdateListviewItem resets it to None afterwards.
        /// </summary>
        private OperationMode _actMode;
        public static bool FromSendForm;

        // List View Sorting State
        private bool _mColumnSort;
        /// <summary>
        /// -1 until a header is clicked. _mColumnSort flips on every click on any column, so the
        /// first click sorts ascending and the next one descending.
        /// </summary>
        private int _mCurrentCol = -1;

        private enum OperationMode
        {
            None = 0,
            Search = 1,
            Refresh = 2,
            DeviceAdd = 3,
            SendFile = 4,
        }

        /// <summary>
        /// Indices follow the order of the columns added in InitializeComponent.
        /// ListViewItemCompare casts the clicked column index to this enum to choose the
        /// comparison.
        /// </summary>
        private enum ColIdx
        {
            ColIdxHeader = 0,
            ColIdxIp = 1,
            ColIdxSn = 2,
            ColIdxMode = 3,
            ColIdxLocation = 4,
            ColIdxContact = 5,
            ColIdxVersion = 6,
            ColIdxWriteLock = 7,
        }

        #endregion
        #region Events

        /// <summary>
        /// A connection error only shows the network message and leaves the form open with no
        /// search. Any other failure shows the server message with the extra flag set and closes
        /// the form. If the EULA was cancelled, Load has already detached this handler.
        /// </summary>
        private void FormMain_Shown(object sender, EventArgs e)
        {
            var serverStatus = ServerAccessCheck();

            if (serverStatus.Item1 != ServerControllerStatus.Success)
            {
                if (serverStatus.Item1 == ServerControllerStatus.ConnectionError)
                {
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, serverStatus.Item2);
                    return;
                }
                else
                {
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, serverStatus.Item2, true);
                    this.Close();
                    return;
                }
            }
            SearchingDevices();
        }

        /// <summary>
        /// Pairs the access status with a message to display. Connection errors get the localized
        /// network failure text; every other status uses the Message of the returned first item, or
        /// an empty string when that Message is null.
        /// </summary>
        private Tuple<ServerControllerStatus, string> ServerAccessCheck()
        {
            var serverAccess = ServerController.ServerAccsess();
            var status = serverAccess.Item2;
            string message;

            if (status == ServerControllerStatus.ConnectionError)
                message = StringTable.ErrorInfo_ConnectNetworkFailed;
            else
                message = serverAccess.Item1.Message ?? String.Empty;

            return new Tuple<ServerControllerStatus, string>(serverAccess.Item2, message);
        }

        /// <summary>
        /// Merges the search results into the store. The dialog's network, USB and ADS-USB lists
        /// are joined, de-duplicated by ID and stripped of default serials. Devices stored earlier
        /// but not found again are then put back, marked as connection errors, before the whole
        /// list is written and statuses are refreshed.
        /// </summary>
        private void SearchingDevices()
        {
            using (var frm = new FormSearching(LsDevicesManager.Instance.GetAll()))
            {
                // ShowDialog on a disposed form throws, so the dialog is shown only while it is
                // alive. The result lists are read in either case.
                if (!frm.IsDisposed)
                {
                    frm.ShowDialog();
                }

                // Union keeps sequence order: network results first, then USB, then ADS-USB.
                // DeleteSameId depends on this order when two entries share a DeviceId.
                var resultIfList = frm.Netdevlist.Union(frm.Usbdevlist).Union(frm.Adsusbdevlist).ToList();

                var filteredSameIdList = DeleteSameId(resultIfList);

                var filteredSerialList = DeleteDefaultSerial(filteredSameIdList);

                var connectionErrorDevList = LsDevicesManager.Instance.GetAll();
                // Every device held before the search is marked ConnectionErrorDevice. Only those
                // whose ID is missing from the filtered results are added back below, so they stay
                // listed but are greyed and cannot be checked.
                connectionErrorDevList.ForEach(x => x.Result.State = SendingState.ConnectionErrorDevice);

                foreach (var dev in connectionErrorDevList)
                {
                    if (filteredSerialList.FirstOrDefault(x => x.DeviceId == dev.DeviceId) == null)
                    {
                        filteredSerialList.Add(
                            connectionErrorDevList.First(x => x.DeviceId == dev.DeviceId));
                    }
                }
                // Example: the store held A and B, and the search found B and C. The list written
                // back is B, C, then A marked as a connection error.
                LsDevicesManager.Instance.AddOrUpdate(filteredSerialList);
            }
            // The refresh skips devices in the ConnectionErrorDevice state, so only devices found
            // in this search are sent to the server.
            DeviceServerStatusRefresh();
        }

        /// <summary>
        /// Keeps one entry per DeviceId, in order of first appearance. When an ID repeats and the
        /// entry kept so far is in the ConnectionErrorDevice state, the first input entry with that
        /// ID is removed and the last one is appended. Example: [A(error), B, A(usb)] gives
        /// A(error), then B; the second A replaces A(error), giving [B, A(usb)].
        /// </summary>
        public List<LsDevice> DeleteSameId(List<LsDevice> tmplist) 
        {
            var filterlist = new List<LsDevice>();

            foreach (var id in tmplist.Select(x => x.DeviceId).ToList())
            {
                var sameIdLsdevice = filterlist.Where(x => x.DeviceId == id).ToList();

                if (!sameIdLsdevice.Any())
                {
                    // The loop visits the ID once for each occurrence, so this branch runs only at
                    // the first occurrence, and FirstOrDefault then returns that same entry.
                    filterlist.Add(tmplist.FirstOrDefault(x => x.DeviceId == id));
                }
                else
                {
                    if (sameIdLsdevice[0].Result.State == SendingState.ConnectionErrorDevice)
                    {
                        filterlist.Remove(tmplist.FirstOrDefault(x => x.DeviceId == id));
                        filterlist.Add(tmplist.LastOrDefault(x => x.DeviceId == id));
                    }
                }
            }
            return filterlist;
        }

        /// <summary>
        /// When the DefaultSerial app setting is exactly "on", the input list itself is returned
        /// unchanged. A missing setting reads as null, so filtering applies, and the result is a
        /// new list without devices carrying the fixed serial literal.
        /// </summary>
        public List<LsDevice> DeleteDefaultSerial(List<LsDevice> tmplist)
        {
            if (ConfigurationManager.AppSettings["DefaultSerial"] == "on") return tmplist;

            var filterlist = tmplist.Where(x => x.Serial != "000G01234567890").ToList();

            return filterlist;
        }

        /// <summary>
        /// Anything not connected by USB is counted as a network device. Example: three network
        /// devices and one USB device show the network label with 3 and the USB label with 1.
        /// </summary>
        private void UpdateStatusDevNumber()
        {
            int actDevNumber = 0;
            int usbDevNumber = 0;
            toolStripStatus_DevNum.Text = "";

            foreach (LsDevice dev in LsDevicesManager.Instance.GetAll())
            {
                if (dev.ConnectIf == ConnectInterface.Usb)
                {
                    usbDevNumber++;
                }
                else
                {
                    actDevNumber++;
                }
            }

            toolStripStatus_DevNum.Text = StringTable.MainList_NetDev + ": " + actDevNumber
                                          + " " + StringTable.MainList_USBDev + ": " + usbDevNumber;
        }

        /// <summary>
        /// Does nothing when no checked row maps to a stored device. Otherwise each dialog in turn
        /// can end the flow: selection supplies the codes, code file and password; confirmation
        /// must return OK; sending returns a status that has to be Success before the log is shown
        /// and the server data is fetched again.
        /// </summary>
        private void toolStripButton_Activate_Click(object sender, EventArgs e)
        {
            var checkedDevList = GetCheckedDevices();

            if (checkedDevList == null || checkedDevList.Count == 0) return;

            List<string> activationCodes;
            string activationCodeFile;
            string userPasswd;
            string serverResponseMessage;
            ServerControllerStatus controllerStatus;

            using (var frm = new FormLicenceSelection(checkedDevList))
            {
                frm.ShowDialog();

                // The status is read before DialogResult is checked, but it is acted on only when
                // the dialog returned OK.
                var resultStatus = (ServerControllerStatus)frm.ServerResultStatus;

                if (frm.DialogResult != DialogResult.OK) return;

                // Access and connection errors close the main form, and a temp-ID error refreshes
                // device statuses. Only Success goes on to collect the values used below.
                switch (resultStatus)
                {
                    case ServerControllerStatus.AccsessError:
                    case ServerControllerStatus.ConnectionError:
                        Close();
                        return;
                    case ServerControllerStatus.TempIdError:
                        DeviceServerStatusRefresh();
                        return;
                    case ServerControllerStatus.Success:
                        serverResponseMessage = frm.ServerResultMessage;
                        activationCodes = frm.ActivationCodeData;
                        activationCodeFile = frm.ActivationCodeFile;
                        userPasswd = frm.NetworkdevicePassword;
                        break;
                    default: return;
                }
            }

            // A null server message falls back to the internal-error text. Any result other than
            // OK stops the activation: an access error shows the message and closes the form, and
            // a Success status ends silently.
            using (var frmConfirmation = new FormConfirmation(serverResponseMessage ?? StringTable.Status_InternalErr))
            {
                if (frmConfirmation.ShowDialog() != DialogResult.OK)
                {
                    switch (frmConfirmation.status)
                    {
                        case ServerControllerStatus.AccsessError:
                            ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, frmConfirmation.serverMessage, true);
                            Close();
                            break;
                        case ServerControllerStatus.ConnectionError:
                            ErrorMessage.ShowErrorMessage(
                                StringTable.FormTitle_Error, StringTable.ErrorInfo_ConnectNetworkFailed);
                            break;
                        case ServerControllerStatus.Success:
                            break;
                        default:
                            ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, frmConfirmation.serverMessage);
                            break;
                    }
                    return;
                }
            }

            string sendLogMessage;
            // A non-empty code file path sends that file. Otherwise the activation code list from
            // the selection dialog is sent. Both paths use the same checked devices and password.
            if (!string.IsNullOrEmpty(activationCodeFile))  // [Send file Mode]
            {
                using (var frmSending = new FormSending(checkedDevList, activationCodeFile, userPasswd, this))
                {
                    frmSending.ShowDialog();
                    sendLogMessage = frmSending.ServerResponseMessage;
                    controllerStatus = frmSending.ServerControllerResponseStatus;
                }
            }
            else                                            // [Activate Mode]
            {
                using (var frmSending = new FormSending(checkedDevList, activationCodes, userPasswd, this))
                {
                    frmSending.ShowDialog();
                    sendLogMessage = frmSending.ServerResponseMessage;
                    controllerStatus = frmSending.ServerControllerResponseStatus;
                }
            }


            // Returns here unless sending reported Success. ServerStatusResultCheck has already
            // shown the error, closed the form or refreshed statuses.
            if (!ServerStatusResultCheck(controllerStatus, sendLogMessage)) return;

            // Display Sending Logs
            if (!string.IsNullOrEmpty(sendLogMessage))
            {
                using (var frmResultInfo = new FormResultInfo(StringTable.FormTitle_Complete, sendLogMessage))
                {
                    frmResultInfo.ShowDialog();
                }
            }
            // Get server SW
            var getSswStatus = ServerController.GetSswAndActivatedFunctionList(
                                   LsDevicesManager.Instance.GetAll(),true, false, true);
            // After a temp-id error the list is fetched again with all flags off; an access error
            // closes the form; other non-success results are ignored and the list view is still
            // rebuilt.
            switch (getSswStatus)
            {
                case ServerControllerStatus.AccsessError:
                    Close();
                    return;
                case ServerControllerStatus.TempIdError:
                    ServerController.GetSswAndActivatedFunctionList(
                        LsDevicesManager.Instance.GetAll(), false, false, false);
                    break;
            }
            // This handler does not set _actMode, so check marks are restored only if the mode is
            // still None or Refresh from an earlier rebuild.
            UpdateListviewItem();
            listView_Device.Refresh();
        }

        /// <summary>
        /// Turns a sending status into a UI reaction and returns true only for Success. An access
        /// error shows the content with the extra flag and closes the form. A temp-ID error shows
        /// it and refreshes with the alive check on. A connection error shows nothing here, and
        /// every other status shows the content.
        /// </summary>
        private bool ServerStatusResultCheck(ServerControllerStatus sendingServerStatus, string content)
        {
            switch (sendingServerStatus)
            {
                case ServerControllerStatus.AccsessError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, content, true);
                    Close();
                    break;
                case ServerControllerStatus.TempIdError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, content);
                    DeviceServerStatusRefresh(true);
                    break;
                case ServerControllerStatus.CodeMissing:
                case ServerControllerStatus.NoActivateDevices:
                case ServerControllerStatus.CodeFileError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, content);
                    break;
                case ServerControllerStatus.ConnectionError:
                    break;
                case ServerControllerStatus.Success:
                    return true;
                default:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, content);
                    break;
            }
            return false;
        }

        /// <summary>
        /// Queries the server only for devices not marked ConnectionErrorDevice. An access error
        /// closes the form. Success, TempIdError and NeedRecovery continue, and any other status
        /// leaves the view as it was. The queried devices are then written back by interface and
        /// the view and count are rebuilt.
        /// </summary>
        private void DeviceServerStatusRefresh(bool checkDeviceAlive = false)
        {
            var checkedDevList = LsDevicesManager.Instance.GetAll().Where(
                                 x => x.Result.State != SendingState.ConnectionErrorDevice).ToList();

            var serverStatus = ServerController.GetSswAndActivatedFunctionList(
                                   checkedDevList, false, true, checkDeviceAlive);

            switch (serverStatus)
            {
                case ServerControllerStatus.AccsessError:
                    Close();
                    return;
                case ServerControllerStatus.Success:
                case ServerControllerStatus.TempIdError:
                case ServerControllerStatus.NeedRecovery:
                    break;
                case ServerControllerStatus.UnknounError:
                case ServerControllerStatus.InputError:
                case ServerControllerStatus.ActivationIdError:
                default:
                    return;
            }

            // With no queried devices, for example an empty store or one holding only
            // connection-error devices, the view and the device count are not rebuilt.
            if (!checkedDevList.Any()) return;

            UpdateNetDeviceList(checkedDevList.Where(x => x.ConnectIf == ConnectInterface.Network).ToList());
            // UpdateUsbDeviceList first removes every stored USB device, including the
            // connection-error ones left out of checkedDevList. Example: stored U1 (found) and U2
            // (error) leave only U1.
            UpdateUsbDeviceList(checkedDevList.Where(x => x.ConnectIf == ConnectInterface.Usb).ToList());

            UpdateListviewItem();
            UpdateStatusDevNumber();
            listView_Device.Refresh();
        }

        /// <summary>
        /// Returns false for null or empty input. Otherwise it returns true when the loop reaches
        /// the last index without meeting a network device flagged BrotherDevice. Example: [USB,
        /// network not flagged] gives true; [USB, flagged network] gives false.
        /// </summary>
        private static bool UsbDevicesOnly(IReadOnlyList<LsDevice> checkedDevList)
        {
            if (checkedDevList == null) return false;

            bool usbDeviceOnly = false;
            for (int i = 0; i < checkedDevList.Count; i++)
            {
                if (checkedDevList[i].BrotherDevice && checkedDevList[i].ConnectIf == ConnectInterface.Network) break;
                if (i == checkedDevList.Count - 1)
                {
                    usbDeviceOnly = true;
                }
            }
            return usbDeviceOnly;
        }

        private void toolStripButton_About_Click(object sender, EventArgs e)
        {
            using (var frmInformation = new FormInformation())
            {
                frmInformation.ShowDialog();
            }
        }

        private void toolStripButton_Search_Click(object sender, EventArgs e)
        {
            // The mode makes the rebuild that follows leave every row unchecked. The rebuild then
            // resets the mode to None.
            _actMode = OperationMode.Search;
            SearchingDevices();
        }

        /// <summary>
        /// Adds or updates only. Stored network devices missing from the list stay in the store.
        /// </summary>
        private static void UpdateNetDeviceList(List<LsDevice> list)
        {
            LsDevicesManager.Instance.AddOrUpdate(list);
        }

        /// <summary>
        /// A null list returns before anything is removed. Stored USB IDs are copied into listTemp
        /// first, so removal never runs inside the query over GetAll. The given list then becomes
        /// the full set of USB devices.
        /// </summary>
        private static void UpdateUsbDeviceList(List<LsDevice> list)
        {
            if (list == null) return;

            var instance = LsDevicesManager.Instance;

            var listTemp = new List<string>();
            listTemp.AddRange(
                instance.GetAll().Where(x => x.ConnectIf == ConnectInterface.Usb).Select(x=>x.DeviceId));

            foreach (var devId in listTemp)
            {
                instance.Remove(devId);
            }

            instance.AddOrUpdate(list);
        }

        private static void UpdateAddDeviceList(List<LsDevice> list)
        {
            if (list == null) return;
            LsDevicesManager.Instance.AddOrUpdate(list);
        }

        /// <summary>
        /// Reads the checked devices before Clear, because clearing drops every check state. Then
        /// it adds one row per stored device, with DeviceId in Tag and sub-items in the column
        /// order ColIdx assumes. Check marks come back only where GetListviewItemChecked allows.
        /// </summary>
        private void UpdateListviewItem()
        {
            var checkedDevList = GetCheckedDevices();

            listView_Device.BeginUpdate();

            listView_Device.Items.Clear();

            foreach (var dev in LsDevicesManager.Instance.GetAll())
            {
                var item = new ListViewItem(dev.NodeName)
                {
                    Tag = dev.DeviceId
                };

                item.SubItems.Add(dev.IpAddress);
                item.SubItems.Add(dev.Serial);
                item.SubItems.Add(dev.Model);
                item.SubItems.Add(dev.Location);
                item.SubItems.Add(dev.Contact);
                item.SubItems.Add(dev.ActiveFunctions);

                item.Group = GetListviewItemGroup(dev);
                item.Checked = GetListviewItemChecked(checkedDevList, dev);

                listView_Device.Items.Add(item);
            }
            // Widths follow the header texts, not the cell contents.
            listView_Device.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
            listView_Device.EndUpdate();

            // Resetting here makes the next rebuild restore check marks unless a handler sets
            // another mode first.
            _actMode = OperationMode.None;
        }

        /// <summary>
        /// Indices 2 and 3 are the groups appended by ListViewGroupsMultiLang. Any interface other
        /// than USB falls into the network group.
        /// </summary>
        private ListViewGroup GetListviewItemGroup(LsDevice device)
        {
            ListViewGroup group;
            switch (device.ConnectIf)
            {
                case ConnectInterface.Network:
                    group = listView_Device.Groups[2];
                    break;
                case ConnectInterface.Usb:
                    group = listView_Device.Groups[3];
                    break;
                default:
                    group = listView_Device.Groups[2];
                    break;
            }
            return group;
        }

        /// <summary>
        /// A row is rechecked only in None or Refresh mode, and only when its DeviceId was among
        /// the checked devices. In Search, DeviceAdd and SendFile mode every row comes back
        /// unchecked.
        /// </summary>
        private bool GetListviewItemChecked(IReadOnlyList<LsDevice> checkedlist, LsDevice device)
        {
            bool result = false;

            if (checkedlist == null || checkedlist.Count == 0) return false;

            switch (_actMode)
            {
                case OperationMode.None:
                case OperationMode.Refresh:
                    foreach (LsDevice dev in checkedlist)
                    {
                        if (device.DeviceId == dev.DeviceId)
                        {
                            result = true;
                        }
                    }
                    break;
                case OperationMode.SendFile:
                    return result;
            }
            return result;
        }

        /// <summary>
        /// The Activate button is enabled only while at least one checked row resolves to a stored
        /// device.
        /// </summary>
        private void SetSendFileButtonEnabled()
        {
            this.toolStripButtonActivate.Enabled = false;

            var checkedDevList = GetCheckedDevices();

            if (checkedDevList != null && checkedDevList.Count > 0)
            {
                this.toolStripButtonActivate.Enabled = true;               
            }
            else
            {
                this.toolStripButtonActivate.Enabled = false; 
            }
        }

        // Change of color under the check of CheckBox And It Fills In A CheckBox
        private readonly Color _bColorChecked = Color.FromArgb(255, 255, 204);        // Yellow
        private readonly Color _bColorOffline = Color.FromArgb(205, 201, 201);        // Gray
        private readonly Color _fColorOffline = Color.FromArgb(139, 137, 137);        // Dark gray
        /// <summary>
        /// Rows of devices whose state is not SendFileSuccess are forced unchecked and greyed. When
        /// such a row had been checked, clearing it raises this event again, which takes the same
        /// branch. Other rows turn yellow when checked, get the list's default colors when
        /// unchecked, and update the Activate button.
        /// </summary>
        private void listView_Device_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            listView_Device.BeginUpdate();

            // IsConnectionErrorDevice is true for every state other than SendFileSuccess, not only
            // ConnectionErrorDevice.
            if (IsConnectionErrorDevice(e.Item))
            {
                // Unselectable gray color
                e.Item.Checked = false;
                e.Item.BackColor = _bColorOffline;
                e.Item.ForeColor = _fColorOffline;
            }
            else
            {
                if (e.Item.Checked)
                {
                    e.Item.BackColor = _bColorChecked;
                }
                else
                {
                    e.Item.ForeColor = listView_Device.ForeColor;
                    e.Item.BackColor = listView_Device.BackColor;
                }
                SetSendFileButtonEnabled();
            }
            listView_Device.EndUpdate();
        }

        /// <summary>
        /// True from a Ctrl or Shift KeyDown in the list view until the next KeyUp there.
        /// </summary>
        private bool isSelectMode = false;
        private void listView_Device_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // With more than one row selected and a modifier held, the new check value is replaced
            // by the current one, so the click does not change any check box.
            if (this.listView_Device.SelectedItems.Count > 1 && this.isSelectMode)
            {
                e.NewValue = e.CurrentValue;
            }
        }

        private void listView_Device_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Control == true) || (e.Shift == true))
            {
                isSelectMode = true;
            }
            // Ctrl+A selects every row. SelectedIndexChanged then deselects the rows of
            // connection-error devices.
            if (e.Control == true && e.KeyCode == Keys.A)
            {
                foreach (ListViewItem item in listView_Device.Items.Cast<ListViewItem>().ToList())
                {
                    item.Selected = true;
                }
            }
        }
        private void listView_Device_KeyUp(object sender, KeyEventArgs e)
        {
            this.isSelectMode = false;
        }

        /// <summary>
        /// Maps checked rows to store entries through the ID in Tag and skips rows whose ID is no
        /// longer stored. The result is never null and can be empty.
        /// </summary>
        private List<LsDevice> GetCheckedDevices()
        {
            var devList = new List<LsDevice>();
            foreach (ListViewItem item in listView_Device.CheckedItems)
            {
                LsDevice device;
                if (LsDevicesManager.Instance.GetValue((string)item.Tag, out device))
                {
                    devList.Add(device);
                }
            }
            return devList;
        }

        private void toolStripButton_Add_Click(object sender, EventArgs e)
        {
            _actMode = OperationMode.DeviceAdd;
            AddDevice();
        }

        private void toolStripMenuExportFile_Click(object sender, EventArgs e)
        {
            // An empty path means the save dialog was cancelled, and nothing is written.
            var filePath = GetExportFilePath();
            if (String.IsNullOrEmpty(filePath)) return;

            try
            {
                // UTF8Encoding(true) writes a byte order mark. Any failure while writing is shown
                // to the user and logged, not thrown.
                using (var fileWriter = new FileWriter(filePath, new UTF8Encoding(true)))
                {
                    fileWriter.WriteLineData(FormattedDataForExport());
                }
            }
            catch (Exception ex)
            {
                ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, ex.Message);
                LogTrace.TraceLog(ex);
            }
        }

        /// <summary>
        /// Scans the whole store for the row's ID. Returns true when the matching device is in any
        /// state other than SendFileSuccess, and false when no stored device has that ID.
        /// </summary>
        private bool IsConnectionErrorDevice(ListViewItem item)
        {
            bool ret = false;
            foreach (LsDevice dev in LsDevicesManager.Instance.GetAll())
            {
                if (dev.DeviceId == item.Tag.ToString())
                {
                    if (dev.Result.State != SendingState.SendFileSuccess)
                    {
                        ret = true;
                    }
                }
            }
            return ret;
        }

        private void toolStripButton_Select_Click(object sender, EventArgs e)
        {
            // Checking a row raises ItemChecked, which unchecks it again if its device is a
            // connection error.
            foreach (ListViewItem item in listView_Device.SelectedItems)
            {
                this.listView_Device.Items[item.Index].Checked = true;
            }
        }

        private void toolStripButton_Deselect_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem item in listView_Device.SelectedItems)
            {
                this.listView_Device.Items[item.Index].Checked = false;
            }
        }

        private void listView_Device_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // The flag flips before sorting, so the first click on any column sorts ascending.
            _mColumnSort = !_mColumnSort;

            var sendList = sender as ListView;
            if (sendList == null) return;

            // A new comparer is installed on every click. Assigning ListViewItemSorter already
            // sorts the list, and Sort sorts it again.
            sendList.ListViewItemSorter = new ListViewItemCompare(e.Column, _mColumnSort);
            sendList.Sort();

            int count = sendList.Items.Count;

            if (_mCurrentCol != -1)
            {
                for (int i = 0; i < count; i++)
                {
                    sendList.Items[i].UseItemStyleForSubItems = true;
                }
            }

            for (int i = 0; i < count; i++)
            {
                sendList.Items[i].UseItemStyleForSubItems = true;
            }

            // Recorded so that later clicks know a column was sorted before.
            _mCurrentCol = e.Column;
        }

        private void Form_Main_Load(object sender, EventArgs e)
        {
            // A non-empty RootPath setting replaces ServerURL.RootPath. A missing setting or a
            // failure reading the configuration keeps the existing value, and only the exception
            // is logged.
            try
            {
                var rootPath = ConfigurationManager.AppSettings["RootPath"];
                if (!string.IsNullOrEmpty(rootPath))
                {
                    ServerURL.RootPath = rootPath;
                }
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
            }

            var ret = DialogResult.OK;

            using (var frmEulaConfirm = new FormEula())
            {
                // The dialog result decides whether the form stays open. The proxy settings below
                // are loaded either way.
                ret = frmEulaConfirm.ShowDialog();
            }

            // Cancelling the EULA closes the form as soon as Load returns (Mono ignores a Close
            // during Load), before the server check and the search of Shown.
            if (ret == DialogResult.Cancel)
            {
                Shown -= FormMain_Shown;
                BeginInvoke(new Action(Close));
            }

            // Proxy Server Settings
            ServerConnect.Proxy = RegProxyUtil.LoadRegProxySettings();

            // Starts disabled because no row is checked yet. ItemChecked enables it later.
            this.toolStripButtonActivate.Enabled = false;
        }

        /// <summary>
        /// Deselects the rows of connection-error devices so they cannot be part of the selection.
        /// Deselecting changes SelectedItems and can raise this event again, so a later pass sees
        /// the reduced selection. Any exception is logged and dropped.
        /// </summary>
        private void listView_Device_SelectedIndexChanged(object sender, EventArgs e)
        {
            var sendListview = sender as ListView;
            if (sendListview == null) return;

            int list_count = sendListview.SelectedItems.Count;

            try
            {
                if (list_count > 0)
                {
                    for (int i = 0; i < list_count; i++)
                    {
                        if (IsConnectionErrorDevice(sendListview.SelectedItems[i]))
                        {
                            sendListview.SelectedItems[i].Selected = false;
                            list_count--;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
            }
        }

        /// <summary>
        /// Exactly one user argument of the form -Lang=&lt;name&gt; forces that culture, for
        /// example -Lang=ja-JP. A single argument of any other form keeps StringTable on the
        /// current UI culture. An invalid name, or -Lang with no '=', lands in the catch and falls
        /// back to CurrentCulture. With zero or several arguments, cached culture data is cleared
        /// and the UI culture follows CurrentCulture.
        /// </summary>
        private static void SetLocaleLanguage(string[] args)
        {
            if (args == null) throw new ArgumentNullException(nameof(args));

            // Default will be PC locale language
            StringTable.Culture = Thread.CurrentThread.CurrentUICulture;

            // If there is a specification of the Locale language setting
            if (args.ToList().Count == 2)
            {
                var param = args[1].Split('=');

                // Forced specify of the Locale settings
                if (param[0].Equals("-Lang"))
                {
                    try
                    {
                        Thread.CurrentThread.CurrentUICulture =
                            CultureInfo.CreateSpecificCulture(param[1]);
                        StringTable.Culture = Thread.CurrentThread.CurrentUICulture;
                    }
                    catch
                    {
                        StringTable.Culture = CultureInfo.CurrentCulture;
                    }
                }
            }
            else
            {
                CultureInfo.CurrentCulture.ClearCachedData();
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentCulture;
                StringTable.Culture = CultureInfo.CurrentCulture;
            }
        }

        private static string GetExportFilePath()
        {
            // Returns String.Empty when the save dialog is cancelled. The user log folder is
            // created first so it can serve as the initial directory.
            string filePath = String.Empty;
            var path = AppInfo.GetUserLogPath();

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var saveFD = new SaveFileDialog
            {
                Filter = "CSV file(*.csv)|*.csv",
                FileName = AppInfo.ExportFileName,
                InitialDirectory = path
            };

            if (saveFD.ShowDialog() == DialogResult.OK)
            {
                filePath = saveFD.FileName;
            }

            return filePath;
        }

        /// <summary>
        /// Joins the row's texts, including the item's own text as sub-item 0, with the system list
        /// separator. A text containing the separator or a double quote is wrapped in quotes with
        /// inner quotes doubled. With a comma separator, x,y becomes "x,y" and a"b becomes "a""b".
        /// A null or empty separator leaves fields unseparated, and only quotes then trigger
        /// quoting.
        /// </summary>
        private string ConvertUIDataToLine(ICollection subItems)
        {
            if (subItems == null) return "";   
            var strSeparator = GetSystemSeparator();

            var sb = new StringBuilder();
            bool isFirst = true;

            foreach (var subItem in subItems)
            {
                var docItem = ((ListViewItem.ListViewSubItem)subItem).Text;

                if (!isFirst && !String.IsNullOrEmpty(strSeparator))
                {
                    sb.Append(strSeparator);
                }
                var strTmp = strSeparator;
                strTmp += "\"";
                if (docItem.IndexOfAny(strTmp.ToCharArray()) != -1)
                {
                    sb.AppendFormat("\"{0}\"", docItem.Replace("\"", "\"\""));
                }
                else
                {
                    sb.Append(docItem);
                }
                isFirst = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Orders rows by the text in column _column, or by parsed address for the IP column.
        /// _bSort true means ascending. Descending swaps the arguments instead of negating the
        /// result. Column indices outside ColIdx compare as -1.
        /// </summary>
        private class ListViewItemCompare : IComparer
        {
            private readonly bool _bSort;
            private readonly int _column;

            /// <summary>
            /// Column 0 with _bSort left false, which means descending.
            /// </summary>
            public ListViewItemCompare()
            {
                _column = 0;
            }

            public ListViewItemCompare(int column, bool sort)
            {
                this._column = column;
                this._bSort = sort;
            }

            /// <summary>
            /// Returns null for empty or unparseable text. Otherwise it returns the address bytes:
            /// 4 for IPv4 and 16 for IPv6.
            /// </summary>
            private static byte[] ItemTextToIpSegments(string text)
            {
                if (String.IsNullOrEmpty(text)) return null;

                byte[] segments = null;
                System.Net.IPAddress ip;
                System.Net.IPAddress.TryParse(text, out ip);
                if (ip != null) segments = ip.GetAddressBytes();

                return segments;
            }

            private static int IpCompare(IReadOnlyList<byte> ip1Segments, IReadOnlyList<byte> ip2Segments)
            {
                int ret = -1;
                if(ip1Segments == null && ip2Segments == null) return 0;                
                if(ip1Segments == null) return -1;
                if(ip2Segments == null) return 1;

                if (ip1Segments.Count != 4)
                {
                    if (ip2Segments.Count != 4)
                    {
                        ret = 0;
                    }
                    else
                    {
                        ret = -1;
                    }
                }
                else if(ip2Segments.Count != 4)
                {
                    ret = 1;
                }
                else
                {
                    int i;
                    for (i = 0; i < 4; i++)
                    {
                        if (ip1Segments[i] > ip2Segments[i])
                        {
                            ret = 1;
                            break;
                        }
                        else if (ip1Segments[i] < ip2Segments[i])
                        {
                            ret = -1;
                            break;
                        }
                    }
                    // i reaches 4 only when no byte differed, so the addresses are equal.
                    if (i == 4)
                    {
                        ret = 0;
                    }
                }
                return ret;
            }

            public int Compare(object obj1, object obj2)
            {
                int ret = -1;
                switch ((ColIdx)_column)
                {
                    case ColIdx.ColIdxHeader:
                    case ColIdx.ColIdxSn:
                    case ColIdx.ColIdxMode:
                    case ColIdx.ColIdxLocation:
                    case ColIdx.ColIdxContact:
                    case ColIdx.ColIdxVersion:
                    case ColIdx.ColIdxWriteLock:
                        // Ordinal comparison ignores culture, so upper case sorts before lower
                        // case and digits are compared one character at a time.
                        ret = _bSort ? String.CompareOrdinal(((ListViewItem)obj1)?.SubItems[_column].Text, ((ListViewItem)obj2)?.SubItems[_column].Text)
                                        : String.CompareOrdinal(((ListViewItem)obj2)?.SubItems[_column].Text, ((ListViewItem)obj1)?.SubItems[_column].Text);
                        break;
                    case ColIdx.ColIdxIp:
                        var item1 = ((ListViewItem)obj1)?.SubItems[_column].Text;
                        var item2 = ((ListViewItem)obj2)?.SubItems[_column].Text;

                        var item1Segments = ItemTextToIpSegments(item1);
                        var item2Segments = ItemTextToIpSegments(item2);
                        ret = _bSort ? IpCompare(item1Segments, item2Segments)
                                     : IpCompare(item2Segments, item1Segments);
                        break;
                }
                return ret;
            }
        }

        // Get System Separator
        private static string GetSystemSeparator()
        {
            // Reads the user's list separator from the International control panel key.
            // Registry.GetValue returns "," when the value is absent and null when the key itself
            // is missing. The cast gives null for a value that is not a string.
            return Registry.GetValue(
                "HKEY_CURRENT_USER\\Control Panel\\International\\", "sList", ",") as string;
        }

        /// <summary>
        /// Builds the CSV lines. The first line holds the column header texts, joined but not
        /// quoted. Then come a line with the network label and the network rows, followed by a line
        /// with the USB label and the USB rows, each in current list-view order.
        /// </summary>
        private List<string> FormattedDataForExport()
        {
            var exportDataList = new List<string>();
            var sb = new StringBuilder();
            var netHeaderList = new List<string>(){StringTable.MainList_NetDev};
            var usbHeaderList = new List<string>(){StringTable.MainList_USBDev};

            // Separator
            var strSeparator = GetSystemSeparator();
            
            var isFirst = true;

            // Add header
            foreach (ColumnHeader col in listView_Device.Columns)
            {
                if (!isFirst && !String.IsNullOrEmpty(strSeparator))
                {
                    sb.Append(strSeparator);
                }
                sb.Append(col.Text);

                isFirst = false;
            }
            exportDataList.Add(sb.ToString());

            // Add body
            foreach (ListViewItem item in listView_Device.Items)
            {
                // Rows are sorted into sections by comparing the group header with the localized
                // labels. A row in a group matching neither label is not exported.
                if (item.Group.Header.Equals(StringTable.MainList_NetDev))
                {
                    netHeaderList.Add(ConvertUIDataToLine(item.SubItems));
                }
                if (item.Group.Header.Equals(StringTable.MainList_USBDev))
                {
                    usbHeaderList.Add(ConvertUIDataToLine(item.SubItems));
                }
            }

            // sorted
            var headerList = netHeaderList.Concat(usbHeaderList);
            exportDataList.AddRange(headerList);

            return exportDataList;
        }

        /// <summary>
        /// Localizes the two designer groups and appends two new groups with the localized headers
        /// as groups 2 and 3. Under Mono a group read from resources holds a placeholder item and
        /// keeps the items later removed from the list, so the designer groups are emptied and the
        /// copies are made new rather than read from resources.
        /// </summary>
        private void ListViewGroupsMultiLang()
        {
            this.listView_Device.Groups[0].Items.Clear();
            this.listView_Device.Groups[1].Items.Clear();
            this.listView_Device.Groups[0].Header = StringTable.MainList_NetDev;
            this.listView_Device.Groups[1].Header = StringTable.MainList_USBDev;

            this.listView_Device.Groups.AddRange(new[]
            {
                new ListViewGroup(StringTable.MainList_NetDev), new ListViewGroup(StringTable.MainList_USBDev)
            });
        }

        private void toolStripButton_Settings_Click(object sender, EventArgs e)
        {
            // The dialog receives the current proxy object loaded from the registry during Load.
            using (var frmProxySettings = new FormProxySettings(ServerConnect.Proxy))
            {
                frmProxySettings.ShowDialog();
            }
        }

        /// <summary>
        /// Wired to the form's KeyDown, with KeyPreview on, so it runs on key press in any control.
        /// Insert opens the add dialog and F4 runs a search, each after setting the mode that
        /// leaves rows unchecked on rebuild.
        /// </summary>
        private void MainForm_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Insert:
                    _actMode = OperationMode.DeviceAdd;
                    AddDevice();
                    break;
                case Keys.F4:
                    _actMode = OperationMode.Search;
                    SearchingDevices();
                    break;
            }
        }

        /// <summary>
        /// The dialog's Device list goes through the default-serial filter, is merged into the
        /// store and is followed by a full status refresh. Cancelling the dialog changes nothing.
        /// </summary>
        private void AddDevice()
        {
            var frm = new FormAddMachine
            {
                StartPosition = FormStartPosition.CenterParent
            };
            using (frm)
            {
                if (frm.IsDisposed) return;
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    var devList = DeleteDefaultSerial(frm.Device);

                    UpdateNetDeviceList(devList);
                    LsDevicesManager.Instance.AddOrUpdate(devList);
                    DeviceServerStatusRefresh();
                }
            }
        }

        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Pairs with the start marker logged by the constructor.
            LogTrace.TraceLog("---End---\n");
        }

        #endregion
        #region Designer

        private IContainer components;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripButton toolStripButtonAbout;
        private ColumnHeader NodeName;
        private ColumnHeader IPAddress;
        private ColumnHeader SerialNumber;
        private ColumnHeader ModelName;
        private ToolStripStatusLabel toolStripStatus_DevNum;
        private ColumnHeader ColLocation;
        private ColumnHeader Contact;
        private ImageList imageList_Regist;
        private ToolStripButton toolStripButtonSelect;
        private ToolStripButton toolStripButtonDeselect;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSplitButton toolStripButtonSearch;
        private ToolStripMenuItem toolStripMenuSearch;
        private ToolStripMenuItem toolStripMenuAddMachine;
        private ToolStripButton toolStripButtonActivate;
        private ListViewDevice listView_Device;
        private ToolStripMenuItem toolStripMenuExportFile;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton toolStripButtonSettings;
        private ColumnHeader ActivatedFunctions;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStrip toolStrip1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wires all of the form's events. Both the split button's own click and its first menu
        /// item run the search, and the form's KeyDown goes to MainForm_KeyUp.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormMain));
            this.imageList_Regist = new ImageList(this.components);
            this.statusStrip1 = new StatusStrip();
            this.toolStripStatusLabel1 = new ToolStripStatusLabel();
            this.toolStripStatus_DevNum = new ToolStripStatusLabel();
            this.toolStripButtonSearch = new ToolStripSplitButton();
            this.toolStripMenuSearch = new ToolStripMenuItem();
            this.toolStripMenuAddMachine = new ToolStripMenuItem();
            this.toolStripMenuExportFile = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.toolStripButtonSelect = new ToolStripButton();
            this.toolStripButtonDeselect = new ToolStripButton();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.toolStripButtonActivate = new ToolStripButton();
            this.toolStripButtonSettings = new ToolStripButton();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.toolStripButtonAbout = new ToolStripButton();
            this.toolStrip1 = new ToolStrip();
            this.listView_Device = new ListViewDevice();
            this.NodeName = new ColumnHeader();
            this.IPAddress = new ColumnHeader();
            this.SerialNumber = new ColumnHeader();
            this.ModelName = new ColumnHeader();
            this.ColLocation = new ColumnHeader();
            this.Contact = new ColumnHeader();
            this.ActivatedFunctions = new ColumnHeader();
            this.statusStrip1.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList_Regist
            // 
            this.imageList_Regist.ImageStream = (ImageListStreamer)resources.GetObject("imageList_Regist.ImageStream");
            this.imageList_Regist.TransparentColor = Color.Transparent;
            this.imageList_Regist.Images.SetKeyName(0, "registered_device.png");
            this.imageList_Regist.Images.SetKeyName(1, "unregistered_device.png");
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
                this.toolStripStatusLabel1,
                this.toolStripStatus_DevNum});
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Name = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            resources.ApplyResources(this.toolStripStatusLabel1, "toolStripStatusLabel1");
            this.toolStripStatusLabel1.Spring = true;
            // 
            // toolStripStatus_DevNum
            // 
            resources.ApplyResources(this.toolStripStatus_DevNum, "toolStripStatus_DevNum");
            this.toolStripStatus_DevNum.Name = "toolStripStatus_DevNum";
            // 
            // toolStripButtonSearch
            // 
            this.toolStripButtonSearch.DropDownItems.AddRange(new ToolStripItem[] {
                this.toolStripMenuSearch,
                this.toolStripMenuAddMachine,
                this.toolStripMenuExportFile});
            resources.ApplyResources(this.toolStripButtonSearch, "toolStripButtonSearch");
            this.toolStripButtonSearch.Name = "toolStripButtonSearch";
            this.toolStripButtonSearch.ButtonClick += new EventHandler(this.toolStripButton_Search_Click);
            // 
            // toolStripMenuSearch
            // 
            this.toolStripMenuSearch.Name = "toolStripMenuSearch";
            resources.ApplyResources(this.toolStripMenuSearch, "toolStripMenuSearch");
            this.toolStripMenuSearch.Click += new EventHandler(this.toolStripButton_Search_Click);
            // 
            // toolStripMenuAddMachine
            // 
            this.toolStripMenuAddMachine.Name = "toolStripMenuAddMachine";
            resources.ApplyResources(this.toolStripMenuAddMachine, "toolStripMenuAddMachine");
            this.toolStripMenuAddMachine.Click += new EventHandler(this.toolStripButton_Add_Click);
            // 
            // toolStripMenuExportFile
            // 
            this.toolStripMenuExportFile.Name = "toolStripMenuExportFile";
            resources.ApplyResources(this.toolStripMenuExportFile, "toolStripMenuExportFile");
            this.toolStripMenuExportFile.Click += new EventHandler(this.toolStripMenuExportFile_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // toolStripButtonSelect
            // 
            resources.ApplyResources(this.toolStripButtonSelect, "toolStripButtonSelect");
            this.toolStripButtonSelect.Name = "toolStripButtonSelect";
            this.toolStripButtonSelect.Click += new EventHandler(this.toolStripButton_Select_Click);
            // 
            // toolStripButtonDeselect
            // 
            resources.ApplyResources(this.toolStripButtonDeselect, "toolStripButtonDeselect");
            this.toolStripButtonDeselect.Name = "toolStripButtonDeselect";
            this.toolStripButtonDeselect.Click += new EventHandler(this.toolStripButton_Deselect_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
            // 
            // toolStripButtonActivate
            // 
            resources.ApplyResources(this.toolStripButtonActivate, "toolStripButtonActivate");
            this.toolStripButtonActivate.Name = "toolStripButtonActivate";
            this.toolStripButtonActivate.Click += new EventHandler(this.toolStripButton_Activate_Click);
            // 
            // toolStripButtonSettings
            // 
            resources.ApplyResources(this.toolStripButtonSettings, "toolStripButtonSettings");
            this.toolStripButtonSettings.Name = "toolStripButtonSettings";
            this.toolStripButtonSettings.Click += new EventHandler(this.toolStripButton_Settings_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // toolStripButtonAbout
            // 
            resources.ApplyResources(this.toolStripButtonAbout, "toolStripButtonAbout");
            this.toolStripButtonAbout.Name = "toolStripButtonAbout";
            this.toolStripButtonAbout.Click += new EventHandler(this.toolStripButton_About_Click);
            // 
            // toolStrip1
            // 
            resources.ApplyResources(this.toolStrip1, "toolStrip1");
            this.toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
            this.toolStrip1.ImageScalingSize = new Size(32, 32);
            this.toolStrip1.Items.AddRange(new ToolStripItem[] {
                this.toolStripButtonSearch,
                this.toolStripSeparator1,
                this.toolStripButtonSelect,
                this.toolStripButtonDeselect,
                this.toolStripSeparator2,
                this.toolStripButtonActivate,
                this.toolStripButtonSettings,
                this.toolStripSeparator3,
                this.toolStripButtonAbout});
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.TabStop = true;
            // 
            // listView_Device
            // 
            this.listView_Device.AutoArrange = false;
            this.listView_Device.BorderStyle = BorderStyle.None;
            this.listView_Device.CheckBoxes = true;
            this.listView_Device.Columns.AddRange(new ColumnHeader[] {
                this.NodeName,
                this.IPAddress,
                this.SerialNumber,
                this.ModelName,
                this.ColLocation,
                this.Contact,
                this.ActivatedFunctions});
            resources.ApplyResources(this.listView_Device, "listView_Device");
            this.listView_Device.FullRowSelect = true;
            this.listView_Device.Groups.AddRange(new ListViewGroup[] {
                (ListViewGroup)resources.GetObject("listView_Device.Groups"),
                (ListViewGroup)resources.GetObject("listView_Device.Groups1")});
            this.listView_Device.Name = "listView_Device";
            this.listView_Device.UseCompatibleStateImageBehavior = false;
            this.listView_Device.View = View.Details;
            this.listView_Device.ColumnClick += new ColumnClickEventHandler(this.listView_Device_ColumnClick);
            this.listView_Device.ItemCheck += new ItemCheckEventHandler(this.listView_Device_ItemCheck);
            this.listView_Device.ItemChecked += new ItemCheckedEventHandler(this.listView_Device_ItemChecked);
            this.listView_Device.SelectedIndexChanged += new EventHandler(this.listView_Device_SelectedIndexChanged);
            this.listView_Device.KeyDown += new KeyEventHandler(this.listView_Device_KeyDown);
            this.listView_Device.KeyUp += new KeyEventHandler(this.listView_Device_KeyUp);
            // 
            // NodeName
            // 
            resources.ApplyResources(this.NodeName, "NodeName");
            // 
            // IPAddress
            // 
            resources.ApplyResources(this.IPAddress, "IPAddress");
            // 
            // SerialNumber
            // 
            resources.ApplyResources(this.SerialNumber, "SerialNumber");
            // 
            // ModelName
            // 
            resources.ApplyResources(this.ModelName, "ModelName");
            // 
            // ColLocation
            // 
            resources.ApplyResources(this.ColLocation, "ColLocation");
            // 
            // Contact
            // 
            resources.ApplyResources(this.Contact, "Contact");
            // 
            // ActivatedFunctions
            // 
            resources.ApplyResources(this.ActivatedFunctions, "ActivatedFunctions");
            // 
            // FormMain
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.listView_Device);
            this.Controls.Add(this.toolStrip1);
            this.Controls.Add(this.statusStrip1);
            this.KeyPreview = true;
            this.Name = "FormMain";
            this.SizeGripStyle = SizeGripStyle.Show;
            this.FormClosing += new FormClosingEventHandler(this.FormMain_FormClosing);
            this.Load += new EventHandler(this.Form_Main_Load);
            this.Shown += new EventHandler(this.FormMain_Shown);
            this.KeyDown += new KeyEventHandler(this.MainForm_KeyUp);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
