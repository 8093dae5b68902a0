/*
 * Runs when the dialog is shown: Receive goes to a thread-pool task while a wait cursor shows, and
 * the form then closes itself. Receive can refresh each device's switch status and mark
 * unreachable ones as connection errors. It then sends the rest to ServerController and copies
 * temp ids, command ids and function text back onto the caller's own LsDevice objects. Callers
 * read ServerStatus and Message after the dialog closes. If an exception escapes Receive,
 * ServerStatus is InternalError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Utilities;
using LSManagementTool.Wrapper;

namespace LSManagementTool.Forms
{
    /// <summary>
    /// Progress dialog that reads the devices' status (optional), asks the server for temp ids and
    /// activated functions in the background and closes itself.
    /// </summary>
    public partial class FormReceiving : Form
    {
        private readonly List<LsDevice> _devices;
        private readonly bool _tmpIdOnly;
        private readonly bool _checkDeviceAlive;

        public ServerControllerStatus ServerStatus { get; set; } = ServerControllerStatus.InternalError;

        public string Message { get; private set; } = string.Empty;

        public FormReceiving(List<LsDevice> devices, bool tmpIdOnly, bool checkDeviceAlive)
        {
            InitializeComponent();
            _devices = devices;
            _tmpIdOnly = tmpIdOnly;
            _checkDeviceAlive = checkDeviceAlive;
        }

        /// <summary>
        /// Exceptions from the task are caught inside this async void handler, so none reach the UI
        /// thread. The cursor reset and Close run back on the UI thread after the await.
        /// </summary>
        private async void FormReceiving_Shown(object sender, EventArgs e)
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                await Task.Run(() => Receive());
            }
            catch (Exception ex)
            {
                LogTrace.TraceLog(ex);
                ServerStatus = ServerControllerStatus.InternalError;
            }
            Cursor = Cursors.Default;
            Close();
        }

        private void Receive()
        {
            if (_checkDeviceAlive)
            {
                foreach (var dev in _devices)
                {
                    // retry 1: an unchanged status costs a single read.
                    var status = dev.ConnectIf == ConnectInterface.Usb
                        ? DevConnectUsbCaller.GetSolutionSwitchAllStatusForUsb(dev)
                        : DevConnectSnmpCaller.GetSolutionSwitchAllStatusForNet(dev.IpAddress, dev.SolutionSwitchAllStatus, 1);
                    // A null or empty status marks the device. Its previous status is kept.
                    if (string.IsNullOrEmpty(status))
                    {
                        dev.Result.State = SendingState.ConnectionErrorDevice;
                    }
                    else
                    {
                        dev.SolutionSwitchAllStatus = status;
                    }
                }
            }

            // This also drops devices already marked as connection errors before this dialog, even
            // when the alive check is off.
            var targets = _devices.Where(x => x.Result.State != SendingState.ConnectionErrorDevice).ToList();
            // ServerConnect throws on an empty list, so nothing is asked.
            if (!targets.Any())
            {
                ServerStatus = ServerControllerStatus.Success;
                return;
            }

            var ret = ServerController.GetActivatedFunctionList(targets, _tmpIdOnly);
            ServerStatus = ret.Item2;
            Message = ret.Item1.Message ?? string.Empty;
            // Status and Message are already set at this point. With no device list, no device is
            // changed.
            if (ret.Item1.Devices == null) return;

            foreach (var answer in ret.Item1.Devices)
            {
                // The match key depends on the mode: temp id, or the device validation id against
                // the answer's activation id. Answers that match no target are skipped, and for
                // duplicates the first target wins.
                var dev = _tmpIdOnly
                    ? targets.FirstOrDefault(x => x.TempId == answer.TempId)
                    : targets.FirstOrDefault(x => x.DeviceValidationId == answer.ActivationId);
                if (dev == null) continue;

                dev.TempId = answer.TempId ?? string.Empty;
                dev.CommandIds = answer.CommandIds ?? new List<string>();
                // Pending command ids show the NotCompleted text. Otherwise the server's message
                // is shown, or an empty string.
                dev.ActiveFunctions = dev.CommandIds.Any()
                    ? StringTable.ActivatedStatus_NotCompleted
                    : answer.Message ?? string.Empty;
            }
        }
    }
}
