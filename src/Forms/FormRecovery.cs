/*
 * Runs a recovery job for a list of devices inside a dialog. When the form is shown, a
 * BackgroundWorker fetches a recovery PJL for each device and command ID from the server, sends it
 * over port 9100 or USB, reports the finish to the server, reboots the devices the server accepted
 * and marks the rest. The device list is shared state that is changed in place: each step rewrites
 * Result.State and SendingResultMessage, and every progress report refreshes the list view from
 * it. Progress reports carry a code rather than a percentage. Proceed advances the bar, and End
 * fills it, enables OK and restores the cursor. When the worker completes, the list view contents
 * are exported to a log file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Utilities;

using System.IO;
using LSManagementTool.Wrapper;

namespace LSManagementTool.Forms
{
    public sealed partial class FormRecovery : Form
    {
        /// <summary>
        /// This holds the caller's list itself, not a copy, so the states and messages written
        /// during the run stay on the caller's LsDevice objects after the form closes; it is
        /// touched from the worker, Parallel.ForEach and UI threads.
        /// </summary>
        private readonly List<LsDevice> _mSendDataDevice;

        /// <summary>
        /// These hold SendPjlFile's first server failure, or otherwise SendActivateFinish's status
        /// and message; if DoWork ends because no device is still Sending, both keep their default
        /// values.
        /// </summary>
        public ServerControllerStatus ServerControllerResponseStatus;
        public string ServerResponseMessage;

        /// <summary>
        /// This is the index of the fifth column, matching the empty sub-item that CreateResultList
        /// adds after node name, IP, serial and model.
        /// </summary>
        private const int ResultColumn = 4;
        /// <summary>
        /// These go out as ProgressPercentage codes, not percentages: Proceed steps the bar by one,
        /// and End fills it and ends the run.
        /// </summary>
        private const int ProgressActionProceed = 1;
        private const int ProgressActionEnd = 0;

        internal FormRecovery(List<LsDevice> listDevice)
        {
            InitializeComponent();
            progressBar1.Minimum = 0;
            progressBar1.Maximum = 0;
            listDevice.ForEach(x => { progressBar1.Maximum += x.CommandIds.Count; });
            // Maximum becomes twice the total command count plus two, so the two Proceed steps per
            // command in SendPjlFile and the one after SendActivateFinish never pass it; devices
            // with 1 and 2 command IDs give 3, then 3 + 3 + 2 = 8.
            progressBar1.Maximum += (progressBar1.Maximum + 1 + 1);
            progressBar1.Value = 0;

            // The rows are built before the worker starts, so every device already has a row when
            // UpdateListStatus first runs.
            CreateResultList(listDevice);

            _mSendDataDevice = listDevice;

            // OK stays disabled and the wait cursor shows until an End report reaches
            // backgroundWorker1_ProgressChanged.
            this.buttonOK.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
        }

        /// <summary>
        /// [OK]Click EventHandler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Create device list
        /// </summary>
        /// <param name="devlist"></param>
        private void CreateResultList(List<LsDevice> devlist)
        {
            if (devlist == null)
            {
                throw new ArgumentNullException("devlist");
            }

            // Clear makes a repeated call start over rather than append, and BeginUpdate/EndUpdate
            // batch the redraw.
            listView_Result.BeginUpdate();
            listView_Result.Items.Clear();

            foreach (LsDevice dev in devlist)
            {
                ListViewItem item = new ListViewItem(dev.NodeName);
                item.SubItems.Add(dev.IpAddress);
                item.SubItems.Add(dev.Serial);
                item.SubItems.Add(dev.Model);
                // This is a placeholder for the ResultColumn text, which UpdateListStatus
                // overwrites.
                item.SubItems.Add("");
                // The DeviceId in Tag is the key UpdateListStatus uses to match rows to devices.
                item.Tag = dev.DeviceId;
                listView_Result.Items.Add(item);
            }

            listView_Result.EndUpdate();
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            // Every device starts as Sending with no message, and later steps move failures out of
            // Sending, so whatever is still Sending at each point is the set still in progress.
            _mSendDataDevice.ForEach(x =>
                {
                    x.Result.State = SendingState.Sending;
                    x.SendingResultMessage = string.Empty;
                }
            );

            var pjlResult = SendPjlFile();
            if (pjlResult.Item1 != ServerControllerStatus.Success)
            {
                ServerControllerResponseStatus = pjlResult.Item1;
                ServerResponseMessage = pjlResult.Item2;

                // A server failure while fetching PJL gives the whole batch one state,
                // SessionTimeout for TempIdError and InternalError otherwise, overwriting any
                // per-device state that SendPjlFile set.
                if (pjlResult.Item1 == ServerControllerStatus.TempIdError)
                {
                    _mSendDataDevice.ForEach(x => { x.Result.State = SendingState.SessionTimeout; });
                }
                else
                {
                    _mSendDataDevice.ForEach(x => { x.Result.State = SendingState.InternalError; });
                }
                backgroundWorker1.ReportProgress(ProgressActionEnd);
                return;
            }

            // Devices that SendPjlFile moved to an error state drop out here, and only the rest
            // are reported to the server.
            var sendingDevice = _mSendDataDevice.Where(x => x.Result.State == SendingState.Sending).ToList();
            if (!sendingDevice.Any())
            {
                backgroundWorker1.ReportProgress(ProgressActionEnd);
                return;
            }

            var activateResult = SendActivateFinish(sendingDevice);
            ServerControllerResponseStatus = activateResult.Item2;
            ServerResponseMessage = activateResult.Item3;
            // TempIdError is handled like Success here: the server's per-device messages are
            // copied to the sending device with the same TempId, and devices with no message are
            // left alone.
            if (ServerControllerResponseStatus == ServerControllerStatus.Success || ServerControllerResponseStatus == ServerControllerStatus.TempIdError)
            {
                activateResult.Item1.ForEach(serverDev =>
                {
                    if (string.IsNullOrEmpty(serverDev.Message))
                    {
                        return;
                    }

                    // A ResponseDevice whose TempId matches no sending device is ignored.
                    var containsDev = sendingDevice.FirstOrDefault(listDev => serverDev.TempId == listDev.TempId);

                    if (containsDev != null)
                    {
                        containsDev.SendingResultMessage = serverDev.Message;
                    }
                });
                backgroundWorker1.ReportProgress(ProgressActionProceed);
            }
            else if (ServerControllerResponseStatus == ServerControllerStatus.ConnectionError)
            {
                // A server connection failure marks the whole batch, including devices that had
                // already failed in SendPjlFile.
                _mSendDataDevice.ForEach(x => { x.Result.State = SendingState.ConnectionErrorServer; });
                backgroundWorker1.ReportProgress(ProgressActionEnd);
                return;
            }
            else
            {
                _mSendDataDevice.ForEach(x => { x.Result.State = SendingState.InternalError; });
                backgroundWorker1.ReportProgress(ProgressActionEnd);
                return;
            }

            // This is only reached on Success or TempIdError, where Item1 holds the server's
            // device list.
            RebootDevice(activateResult.Item1);

            // Devices still Sending become SendFileSuccess, including those that got a server
            // message; UpdateListStatus shows that message in place of the state text.
            _mSendDataDevice.FindAll(x => x.Result.State == SendingState.Sending).ForEach(x => x.Result.State = SendingState.SendFileSuccess);
            backgroundWorker1.ReportProgress(ProgressActionEnd);
        }

        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // This handler runs on the UI thread, and it is also called directly from
            // RunWorkerCompleted after a worker exception.
            if (e.ProgressPercentage == ProgressActionProceed)
            {
                ++progressBar1.Value;
            }
            else
            {
                // An End report always fills the bar and unlocks OK, whatever the outcome, because
                // every exit path of DoWork ends with one (RunWorkerCompleted gives it when DoWork
                // throws).
                progressBar1.Value = progressBar1.Maximum;
                this.buttonOK.Enabled = true;
                this.Cursor = Cursors.Default;
            }

            // Reports of both kinds refresh the result column.
            UpdateListStatus(_mSendDataDevice);
        }

        /// <summary>
        /// SendTask Update.pjl file（Both in Net and USB）
        /// </summary>
        /// <returns>
        /// The result of this method:
        /// Item1 = communication result
        /// Item2 = error message（and also null on success)
        /// </returns>
        private Tuple<ServerControllerStatus, string> SendPjlFile()
        {
            LogTrace.TraceLog("SendPjlFile Start");
            var serverRet = ServerControllerStatus.Success;
            var activeMessage = string.Empty;
            var serverRetLock = new object();
            // At most SendTaskNum.MaxParatask devices are handled at once, and each device's
            // command IDs run in order on one thread.
            var po = new ParallelOptions
            {
                MaxDegreeOfParallelism = SendTaskNum.MaxParatask // The number of parallels to be processed at one time 
            };
            // A return inside this lambda ends the current device only and skips its remaining
            // command IDs, while other devices go on.
            Parallel.ForEach(_mSendDataDevice, po, dev =>
            {
                foreach (var commandId in dev.CommandIds)
                {
                    byte[] commondData;
                    if (dev.ConnectIf == ConnectInterface.Network)
                    {
                        // The challenge key is read again for each command ID, and an empty key
                        // stops the device as ConnectionErrorDevice before the server is
                        // contacted.
                        var challengeKey = DevConnectSnmpCaller.GetChallengeKeyMibDataToString(dev.IpAddress, dev.Serial);
                        if (string.IsNullOrEmpty(challengeKey))
                        {
                            dev.Result.State = SendingState.ConnectionErrorDevice;
                            return;
                        }
                        // The key is stored on dev, which is passed to GetActivatePjl below.
                        dev.PjlChallengeKey = challengeKey;
                        LogTrace.TraceLog(challengeKey);
                    }
                    else
                    {
                        // Both OIDs are read in one call; the list is passed by ref and comes back
                        // with a ConnectResult and Value on each entry.
                        var oids = new List<DevConnectUsbCaller.DevConnectUsbCallerMibData>
                        {
                            // Serial number
                            new DevConnectUsbCaller.DevConnectUsbCallerMibData()
                            {
                                PrinterName = dev.PrinterName,
                                DeviceId = dev.DeviceId,
                                AdsFlag = dev.AdsUsbFlag,
                                Oid = Mib.OidSerialNumber
                            },
                            // Got PJL ChallengeKey from device
                            new DevConnectUsbCaller.DevConnectUsbCallerMibData()
                            {
                                PrinterName = dev.PrinterName,
                                DeviceId = dev.DeviceId,
                                AdsFlag = dev.AdsUsbFlag,
                                Oid = Mib.OidBrPjlChallengeKey
                            },
                        };

                        if (DevConnectUsbCaller.GetOidDataFromUsbDevice(ref oids))
                        {
                            var productNoData = oids.FirstOrDefault(y => y.DeviceId == dev.DeviceId && y.Oid == Mib.OidSerialNumber);
                            // The serial comparison only runs when the serial read succeeded, so a
                            // failed serial read falls through to the challenge key check.
                            if (productNoData != null && productNoData.ConnectResult == (Int32)DevConnectUsbCaller.DevConnectResult.Success)
                            {
                                if (productNoData.Value != dev.Serial)
                                {
                                    LogTrace.TraceLog(
                                        $"Serial number didn't match.{dev.PrinterName} {dev.Model} {dev.Serial}. " +
                                        $"Getvalue:{productNoData.Value}");
                                    // This branch replaces Result with a new object, whereas the
                                    // network branch sets State on the existing one.
                                    dev.Result = new SendingResult() { State = SendingState.ConnectionErrorDevice };
                                    LogTrace.TraceLog(
                                        $"can not connect device {dev.PrinterName}.{dev.Model}{dev.Serial}");
                                    return;
                                }
                            }

                            var challengeKeyData =
                                oids.FirstOrDefault(
                                    y => y.DeviceId == dev.DeviceId && y.Oid == Mib.OidBrPjlChallengeKey);
                            if (challengeKeyData != null &&
                                challengeKeyData.ConnectResult == (Int32)DevConnectUsbCaller.DevConnectResult.Success)
                            {
                                dev.PjlChallengeKey = challengeKeyData.Value;
                                LogTrace.TraceLog(challengeKeyData.Value);
                            }
                            else
                            {
                                dev.Result = new SendingResult() { State = SendingState.ConnectionErrorDevice };
                                LogTrace.TraceLog(
                                    $"can not connect device {dev.PrinterName}.{dev.Model}{dev.Serial}");
                                return;
                            }
                        }
                        else
                        {
                            // A failure of the USB query as a whole gives InternalError rather
                            // than ConnectionErrorDevice.
                            dev.Result = new SendingResult() { State = SendingState.InternalError };
                            LogTrace.TraceLog(
                                $"can not connect device {dev.PrinterName}.{dev.Model}{dev.Serial}");
                            return;
                        }
                    }

                    // If serverRet is not Success, the device stops below before this value is
                    // used; otherwise it is replaced by the PJL bytes, which may be null.
                    commondData = new byte[0];
                    // Once any device has hit a server error, no further server requests are made.
                    if (serverRet == ServerControllerStatus.Success)
                    {
                        var pjlData = GetActivatePjl(dev, commandId);
                        if (pjlData.Item2 != ServerControllerStatus.Success)
                        {
                            // The lock and the second check keep only the first failing status and
                            // its message, so later failures from other threads do not overwrite
                            // them.
                            lock (serverRetLock)
                            {
                                if (serverRet == ServerControllerStatus.Success)
                                {
                                    serverRet = pjlData.Item2;
                                    activeMessage = pjlData.Item3;
                                }
                            }
                        }
                        else
                        {
                            commondData = pjlData.Item1;
                        }
                    }

                    // A server failure on any device, including one from another thread, marks
                    // this device InternalError and stops it, with one Proceed report to keep the
                    // bar moving.
                    if (serverRet != ServerControllerStatus.Success)
                    {
                        dev.Result = new SendingResult() { State = SendingState.InternalError, Errcode = 0 };
                        backgroundWorker1.ReportProgress(ProgressActionProceed);
                        return;
                    }

                    backgroundWorker1.ReportProgress(ProgressActionProceed);
                    // A null PJL skips sending and leaves dev.Result unchanged.
                    if (commondData != null && dev.ConnectIf == ConnectInterface.Network)
                    {
                        var sendNetDataResult = SendOperationForNet(dev.IpAddress, commondData);
                        dev.Result = sendNetDataResult;
                        // Sending means the PJL went out and the switch status was read; any other
                        // state stops this device and skips its remaining commands.
                        if (sendNetDataResult.State != SendingState.Sending)
                        {
                            backgroundWorker1.ReportProgress(ProgressActionProceed);
                            return;
                        }
                    }
                    else if (commondData != null)
                    {
                        // The USB send result is kept only if the status read succeeds; an empty
                        // status overrides it with ConnectionErrorDevice and code 601.
                        SendingResult sendUsbDataResult = DevConnectUsbCaller.SendOperationForUsb(dev.PrinterName, dev.AdsUsbFlag, dev.DeviceId, commondData);
                        string solutionSwitchAllStatus = DevConnectUsbCaller.GetSolutionSwitchAllStatusForUsb(dev);
                        if (string.IsNullOrEmpty(solutionSwitchAllStatus))
                        {
                            dev.Result = new SendingResult() { State = SendingState.ConnectionErrorDevice, Errcode = 601 };
                            dev.SolutionSwitchAllStatus = string.Empty;
                        }
                        else
                        {
                            dev.Result = sendUsbDataResult;
                            dev.SolutionSwitchAllStatus = solutionSwitchAllStatus;
                        }
                            
                    }

                    // This is the second Proceed for the command, so a command that runs to the
                    // end gives two steps.
                    backgroundWorker1.ReportProgress(ProgressActionProceed);
                }
            });


            // This returns the first server failure and its message; with no server failure it is
            // Success with an empty string, even if devices failed locally.
            return new Tuple<ServerControllerStatus, string>(serverRet, activeMessage);
        }

       
        /// <summary>
        /// SendTask Update.pjl file（Only in Net）
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="filedata"></param>
        /// <returns></returns>
        private SendingResult SendOperationForNet(string ip, byte[] filedata)
        {
            // The result starts as UnKnown with code 0, and every path below sets State.
            var result = new SendingResult
            {
                State = SendingState.UnKnown,
                Errcode = 0
            };
            var brSnmpWrap = new BrMuSnmpCaller();
            // A device reported busy is not sent to, and its state and error code come from
            // IsBusyDevice.
            var judgeRes = brSnmpWrap.IsBusyDevice(ip);
            if (judgeRes.Item1)
            {
                result.State = judgeRes.Item2;
                result.Errcode = judgeRes.Item3;
                return result;
            }

            // This sends the PJL bytes to the device over port 9100; rcvData is not read.
            var iRet = Port9100Connect.DoPort9100Connect(ip, filedata, false,out byte[] rcvData);
            LogTrace.TraceLog("Send ended.");

            if (iRet == (int)Port9100Connect.Port9100Result.Success)
            {
                // The device is looked up by IP in the shared list, so the first entry with that
                // IP receives the status.
                var currentDevice = _mSendDataDevice.FirstOrDefault(x => x.IpAddress == ip);
                if (currentDevice != null)
                {
                    var preSolutionSwitchAllStatus = currentDevice.SolutionSwitchAllStatus;
                    // The previous status is kept so that a failed read restores it rather than
                    // leaving it empty.
                    currentDevice.SolutionSwitchAllStatus = DevConnectSnmpCaller.GetSolutionSwitchAllStatusForNet(ip, currentDevice.SolutionSwitchAllStatus, 3, 3000);
                    if (string.IsNullOrEmpty(currentDevice.SolutionSwitchAllStatus))
                    {
                        result.State = SendingState.ConnectionErrorDevice;
                        currentDevice.SolutionSwitchAllStatus = preSolutionSwitchAllStatus;
                    }
                    else
                    {
                        // Sending here tells SendPjlFile that the send worked, since it only stops
                        // a device on other states.
                        result.State = SendingState.Sending;
                    }
                }
                else
                {
                    result.State = SendingState.InternalError;
                }
            }
            else if (iRet > 10000)
            {
                // Codes above 10000 map to ConnectionErrorDevice and all other failures to
                // InternalError, keeping the code; a result of 10001 gives ConnectionErrorDevice
                // with Errcode 10001.
                result.State = SendingState.ConnectionErrorDevice;
                result.Errcode = iRet;
            }
            else
            {
                result.State = SendingState.InternalError;
                result.Errcode = iRet;
            }

            return result;
        }

        /// <summary>
        /// Get recovery PJL Data
        ///
        /// The result of this method:
        /// Item1 = byte[]:recovery PJL, Item2 = communication result, Item3 = error message
        /// </summary>
        /// <param name="device"></param>
        /// <param name="commandId">Model type of updated by recovery</param>
        /// <returns></returns>
        private Tuple<byte[], ServerControllerStatus, string> GetActivatePjl(LsDevice device, string commandId)
        {
            var serverResult = ServerController.GetActivateCommand(device, commandId);

            // PJL bytes come back only from a reply with exactly one device whose TempId matches;
            // the Base64 decode throws FormatException on bad input, which ends the run through
            // RunWorkerCompleted's error path.
            if (serverResult.Item1.Devices != null 
                && serverResult.Item1.Devices.Count == 1 
                && serverResult.Item1.Devices.First().TempId == device.TempId)
            {
                if(serverResult.Item1.Devices.First().UpdatePjlFile != null)
                {
                    return new Tuple<byte[], ServerControllerStatus, string>
                      (Convert.FromBase64String(serverResult.Item1.Devices.First().UpdatePjlFile), serverResult.Item2, serverResult.Item1.Message);
                }  
            }
            else
            {
                LogTrace.TraceLog($"GetActivatePJL()Error:{serverResult.Item2}:{ServerResponseMessage}");
            }
            // Otherwise the bytes are null but the server status passes through unchanged, so
            // Success with null bytes is possible, and SendPjlFile then skips sending.
            return new Tuple<byte[], ServerControllerStatus, string>
                (null, serverResult.Item2, serverResult.Item1.Message);
        }

        /// <summary>
        /// Send the serial number, TempID, SolutionSwitchAllStatus, Result for the product
        /// 
        /// The result of this method:
        /// Item1 = Response Data of each device，Item2 = communication result, Item3 = error message（and also null on success)
        /// </summary>
        /// <returns></returns>
        private Tuple<List<ResponseDevice>, ServerControllerStatus, string> SendActivateFinish(List<LsDevice> devices)
        {
            var activateResult = ServerController.SendActivateFinish(devices);

            // TempIdError keeps the device list, as DoWork handles it like Success.
            if (activateResult.Item2 != ServerControllerStatus.Success && activateResult.Item2 != ServerControllerStatus.TempIdError)
            {
                LogTrace.TraceLog($"SendActivateFinish()Error:{activateResult.Item2}:{activateResult.Item1.Message}");
                // Other failures return a null list, which DoWork does not read on those paths.
                return new Tuple<List<ResponseDevice>, ServerControllerStatus, string>(null, activateResult.Item2, activateResult.Item1.Message);
            }
            return new Tuple<List<ResponseDevice>, ServerControllerStatus, string>(activateResult.Item1.Devices, activateResult.Item2, activateResult.Item1.Message);
        }

        /// <summary>
        /// After recovery processing, devices restart
        /// </summary>
        /// <param name="devices"></param>
        private void RebootDevice(List<ResponseDevice> devices)
        {
            // Only devices with no server message are rebooted; the others keep their message as
            // their shown result.
            var preprocessedDevices = devices.Where(x => string.IsNullOrEmpty(x.Message)).ToList();

            if (!preprocessedDevices.Any())
            {
                return;
            }
            // The reboot is sent before RebootWait, and both calls also receive the full
            // _mSendDataDevice list.
            OperationUtils.Reboot(preprocessedDevices, _mSendDataDevice);

            OperationUtils.RebootWait(preprocessedDevices, _mSendDataDevice);
        }
        
        /// <summary>
        /// Update device List
        /// </summary>
        /// <param name="tmpSendDataDevice"></param>
        private void UpdateListStatus(List<LsDevice> tmpSendDataDevice)
        {
            listView_Result.BeginUpdate();
            try
            {
                // Each row is matched to the device whose DeviceId equals its Tag, and break stops
                // at the first match.
                foreach (ListViewItem itemStore in listView_Result.Items)
                {
                    foreach (var device in tmpSendDataDevice)
                    {
                        if (device.DeviceId != (string)itemStore.Tag)
                        {
                            continue;
                        }
                        // A server message takes precedence over the state text from
                        // GetResultString.
                        itemStore.SubItems[ResultColumn].Text = string.IsNullOrEmpty(device.SendingResultMessage) ? device.GetResultString() : device.SendingResultMessage;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; EndUpdate runs after the catch, so the list is not left
                // in update mode.
                LogTrace.TraceLog($"UpdateListRegisterStatus Error {ex.Message}");
            }
            listView_Result.EndUpdate();
        }

        private void FormRecovery_Shown(object sender, EventArgs e)
        {
            // Starting here rather than in the constructor lets the form and its rows paint before
            // the work begins.
            backgroundWorker1.RunWorkerAsync();
        }

        // Completion event handler of backgroundWorker1
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception in DoWork skips its End report: the devices it left in Sending failed,
            // and the End report is given here so that OK is enabled.
            if (e.Error != null)
            {
                LogTrace.TraceLog(e.Error);
                _mSendDataDevice.FindAll(x => x.Result.State == SendingState.Sending).ForEach(x => x.Result.State = SendingState.InternalError);
                // Calling the handler directly works because RunWorkerCompleted runs on the UI
                // thread; it comes before SaveResultLog so the export holds the updated states.
                backgroundWorker1_ProgressChanged(sender, new ProgressChangedEventArgs(ProgressActionEnd, null));
            }
            // Export recovery log
            SaveResultLog();
        }

        /// <summary>
        /// Output recovery log
        /// </summary>
        private void SaveResultLog()
        {
            var filePath = AppInfo.GetRecoveryResultFilePath();
            // If the result folder cannot be created, the log goes to the user's Personal folder
            // instead.
            if (!DirectoryUtils.SafeCreateDirectory(Path.GetDirectoryName(filePath)))
            {
                filePath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + AppInfo.RecoveryResultLogFileName;
            }
            if (FileUtil.IsFileLocked(filePath))
            {
                // A locked file gets a new name made of its base name, an underscore and a
                // 14-digit local timestamp, with ".csv" whatever the first extension was.
                filePath = Path.GetDirectoryName(filePath) + "\\" + Path.GetFileNameWithoutExtension(filePath) + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".csv";
            }
            try
            {
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                using (var writer = new FileWriter(filePath, new UTF8Encoding(true)))
                {
                    writer.WriteLineData(FormItemExport.FormattedDataForExport(listView_Result, true));
                }
            }
            catch (Exception exception)
            {
                // A write failure shows an error dialog and is logged, and the results stay
                // visible in the list.
                ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, exception.Message, false, false, false, false);
                LogTrace.TraceLog(exception);
            }
        }
    }
}
