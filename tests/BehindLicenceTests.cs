using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LSManagementTool.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Utilities;
using LSManagementTool.Wrapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LSManagementTool.Tests
{
    /// <summary>
    /// Sending and recovery, which lie behind the licence check: the licence server stand-in always
    /// refuses, so these tests answer the server's calls from their own responder, as the server
    /// would after accepting a code, and drive the real forms against the device stand-in.
    /// </summary>
    [Collection("stand-ins")]
    public class BehindLicenceTests
    {
        /// <summary>
        /// SNMP OID that ReadStatus reads on network devices; after a send or recovery the asserts
        /// expect it to hold the ALLSSW value that Command sets.
        /// </summary>
        private const string Status = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.82.4.0";
        private static readonly string UserLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "userLog");
        /// <summary>
        /// Base64 because Accepting hands it out as the updatePjlFile of every device in the
        /// /getActivateCommand reply.
        /// </summary>
        private static readonly string Command = Convert.ToBase64String(Encoding.ASCII.GetBytes(
            "\x1B%-12345X@PJL\r\n@PJL SET ALLSSW=0100000000\r\n\x1B%-12345X\r\n"));

        private readonly StandIns _standIns;

        public BehindLicenceTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        /// <summary>The server after it accepted a code: every device gets one command and a restart.</summary>
        private static object Accepting(string path, JObject posted, int functionListStatus = 0)
        {
            // Every posted device is keyed by its tempId, or by "T" + activationId when it has
            // none, so {activationId: "7"} gives "T7". The /getActivatedFunctionList case strips
            // that first character to get back "7". When no devices array is posted, the list is
            // empty and every per-device reply is empty too.
            var devices = (posted["devices"] as JArray ?? new JArray()).Select(d => (string)d["tempId"] ?? "T" + d["activationId"]).ToList();
            switch (path)
            {
                case "/activationCodeCheck":
                    return new { status = 0, message = "Activate Function B on the devices?" };
                case "/getActivationDevices":
                    return new { status = 0, devices = devices.Select(t => new { tempId = t, commandIds = new[] { "C1" }, activated = false }) };
                case "/getActivateCommand":
                    return new { status = 0, devices = devices.Select(t => new { tempId = t, updatePjlFile = Command }) };
                case "/sendActivateFinish":
                    return new { status = 0, devices = devices.Select(t => new { tempId = t, reboot = true, message = "" }) };
                case "/sendActivateResult":
                    return new { status = 0, message = "Licence saved: {0}", usedAllActivateCds = true,
                        activateCdsFile = Convert.ToBase64String(Encoding.ASCII.GetBytes("LICENCE B")) };
                case "/getActivatedFunctionList":
                    // Only a functionListStatus of 6 gives each device a pending command "R1"; the
                    // recovery test passes 6 on its first call, so that recovery has something to
                    // send.
                    return new { status = functionListStatus, message = "Recovery needed", devices = devices.Select(t =>
                        new { tempId = t, activationId = t.Substring(1), message = "Function B",
                            commandIds = functionListStatus == 6 ? new[] { "R1" } : new string[0] }) };
                // Any path not listed gets a bare status 0.
                default:
                    return new { status = 0 };
            }
        }

        private static string ReadStatus(LsDevice device)
        {
            // USB devices are read through DevConnectUsbCaller. Network devices are read at the
            // Status OID and hex-encoded with the dashes removed, so the bytes 01 00 become
            // "0100".
            if (device.ConnectIf == ConnectInterface.Usb) return DevConnectUsbCaller.GetSolutionSwitchAllStatusForUsb(device);
            Mib.Get_NetworkDeviceData(device.IpAddress, Status, out var data);
            return BitConverter.ToString(data).Replace("-", "");
        }

        private static void Reset(params LsDevice[] devices)
        {
            foreach (var device in devices)
            {
                // Plain PJL without the UEL wrapper, sent over the printer queue for USB devices
                // and over port 9100 for network devices; the USB error code is not checked.
                var pjl = Encoding.ASCII.GetBytes("@PJL SET ALLSSW=0000000000\r\n");
                var error = 0;
                if (device.ConnectIf == ConnectInterface.Usb) Brlm03ACaller.WriteDataToPrinter(device.PrinterName, pjl, ref error);
                else Port9100Connect.DoPort9100Connect(device.IpAddress, pjl, false, out _);
                // The in-memory status is set to match what was written, so the device object
                // agrees with the device for the next test.
                device.SolutionSwitchAllStatus = "0000000000";
            }
        }

        private static List<string> Rows(Form form)
        {
            // Each row is the text of subitems 2 and 4 joined by "|"; the asserts compare them as
            // serial number and result.
            return Ui.Get(() => ((ListView)Priv.Field(form, "listView_Result")).Items.Cast<ListViewItem>()
                .Select(i => i.SubItems[2].Text + "|" + i.SubItems[4].Text).ToList());
        }

        /// <summary>Waits for the form's run to end (OK enabled).</summary>
        private static T Finished<T>() where T : Form
        {
            Ui.WaitFor(() => Application.OpenForms.OfType<T>().Any(f => ((Button)Priv.Field(f, "buttonOK")).Enabled), 180);
            // Single throws when two forms of the type are open, so each test closes or finishes
            // one form before it opens the next.
            return Ui.Get(() => Application.OpenForms.OfType<T>().Single());
        }

        [Fact]
        public void Send_activates_network_and_usb_devices_restarts_them_saves_the_licence_and_the_log()
        {
            var main = MainWindow.Open();
            var net = LsDevicesManager.Instance.GetAll().Single(d => d.Serial == "B00000000000002");
            var usb = LsDevicesManager.Instance.GetAll().Single(d => d.Serial == "E00000000000005");
            // The log and licence files are deleted and Events cleared first, so the File.Exists
            // wait, the licence text and the restart entries prove that this run produced them.
            var log = Path.Combine(UserLog, AppInfo.DefaultLogFileName);
            File.Delete(log);
            File.Delete(Path.Combine(UserLog, "licence.lic"));
            lock (StandIns.Events) StandIns.Events.Clear();
            using (var server = new Responder((path, posted) => Accepting(path, posted)))
            {
                ServerURL.RootPath = server.Url;
                try
                {
                    // The handler picks its action by form type. The licence selection gets a code
                    // and password, the confirmation gets Activate, and the result info gets OK.
                    // Every other form except FormSending goes to JobTests.SaveAs.
                    Ui.Answer = form =>
                    {
                        if (form is FormLicenceSelection)
                        {
                            ((RadioButton)Priv.Field(form, "radioButtonCode")).PerformClick();
                            ((TextBox)Priv.Field(form, "textBoxCode")).Text = "12345678901234567890";
                            ((TextBox)Priv.Field(form, "textBoxPassword")).Text = "passB";
                            Ui.Post(() => Ui.Click(form, "buttonOK"));
                        }
                        else if (form is FormConfirmation) Ui.Post(() => Ui.Click(form, "buttonActivate"));
                        else if (form is FormResultInfo) Ui.Click(form, "buttonOK");
                        else if (!(form is FormSending)) JobTests.SaveAs(form, null);
                    };
                    Ui.Do(() =>
                    {
                        MainWindow.Item("B00000000000002").Checked = true;
                        MainWindow.Item("E00000000000005").Checked = true;
                    });
                    MainWindow.Handle("toolStripButton_Activate_Click");

                    var sending = Finished<FormSending>();
                    // The rows are sorted first, so the assert does not depend on the order in
                    // which the two devices finish.
                    Assert.Equal(new[] { "B00000000000002|" + StringTable.Status_Complete, "E00000000000005|" + StringTable.Status_Complete },
                        Rows(sending).OrderBy(r => r));
                    Ui.Post(() => Ui.Click(sending, "buttonSaveLog"));
                    Ui.WaitFor(() => File.Exists(log));
                    Ui.Post(() => Ui.Click(sending, "buttonOK"));
                    // "Function B" is the message that /getActivatedFunctionList returns per
                    // device, so the list shows it only after the form ended and the function list
                    // was fetched.
                    MainWindow.WaitIdle(() => MainWindow.Items().Any(i => i.Contains("B00000000000002") && i.EndsWith("Function B")));
                }
                finally
                {
                    ServerURL.RootPath = _standIns.ServerUrl;
                }
                // The responder's recorded requests are read here, inside the using block, before
                // the responder is disposed.
                Assert.Contains(server.Requests, r => r.StartsWith("/getActivateCommand") && r.Contains("6B2D4F8C0E3A5B72"));
            }

            Assert.Equal("0100000000", ReadStatus(net));
            Assert.Equal("0100000000", ReadStatus(usb));
            Assert.Contains("restart NODE-B", StandIns.Events);
            Assert.Contains("restart NODE-E", StandIns.Events);
            // The licence file must hold the decoded activateCdsFile from /sendActivateResult; a
            // leading BOM is trimmed before the compare.
            Assert.Equal("LICENCE B", File.ReadAllText(Path.Combine(UserLog, "licence.lic")).TrimStart('\uFEFF'));
            var lines = File.ReadAllLines(log);
            Assert.Equal("Node name,IP address,Serial number,Model,Result", lines[0]);
            Assert.Contains(lines, l => l == "NODE-B,127.0.1.22,B00000000000002,Printer B200," + StringTable.Status_Complete);
            Reset(net, usb);
            // Unchecks every item, so the main list starts with nothing selected for later tests.
            Ui.Do(() => MainWindow.List.Items.Cast<ListViewItem>().ToList().ForEach(i => i.Checked = false));
        }

        [Fact]
        public void Send_reports_a_wrong_password_a_busy_device_and_a_missing_device()
        {
            var main = MainWindow.Open();
            // These devices are built by hand with their own TempIds instead of taken from
            // LsDevicesManager; the third is a USB device that is expected to come out as a
            // connection error.
            var b = new LsDevice { DeviceId = "b", TempId = "TB", IpAddress = "127.0.1.22", Serial = "B00000000000002", BrotherDevice = true };
            var busy = new LsDevice { DeviceId = "h", TempId = "TH", IpAddress = "127.0.1.31", Serial = "H00000000000008", BrotherDevice = true };
            var missing = new LsDevice { DeviceId = "m", TempId = "TM", ConnectIf = ConnectInterface.Usb, PrinterName = "USB Printer E600", Serial = "E00000000000006", BrotherDevice = true };
            using (var server = new Responder((path, posted) => Accepting(path, posted)))
            {
                ServerURL.RootPath = server.Url;
                Ui.Answer = form => { };
                try
                {
                    var prefix = StringTable.Error_Prefix + " ";
                    // The password "wrong" must make the network device's row read as an incorrect
                    // password.
                    Ui.Post(() => new FormSending(new List<LsDevice> { b }, new List<string> { "12345678901234567890" }, "wrong", main).ShowDialog());
                    var sending = Finished<FormSending>();
                    Assert.Equal(new[] { "B00000000000002|" + prefix + StringTable.Status_IncorrectPassword }, Rows(sending));
                    Ui.Do(() => sending.Close());

                    Ui.Post(() => new FormSending(new List<LsDevice> { busy, missing }, new List<string> { "12345678901234567890" }, "passB", main).ShowDialog());
                    sending = Finished<FormSending>();
                    Assert.Equal(new[] { "H00000000000008|" + prefix + StringTable.Status_DevBusy, "E00000000000006|" + prefix + StringTable.Status_ConnectionError_Machine },
                        Rows(sending));
                    Ui.Do(() => sending.Close());

                    // a password check that fails, or still runs after 30 s, fails every network device
                    foreach (var check in new[] { "/bin/false", "/bin/sleep" })
                    {
                        var form = Ui.Get(() => new FormSending(new List<LsDevice> { b, busy }, new List<string> { "12345678901234567890" }, "passB", main));
                        // The check process either exits with a failure or would run for 60. After
                        // it is placed in m_pwCheckProcess, CheckPasswordTask must return -1,
                        // leave the process exited, and mark both network devices InternalError.
                        var process = Process.Start(new ProcessStartInfo(check, "60") { UseShellExecute = false });
                        Priv.Set(form, "m_pwCheckProcess", process);
                        Assert.Equal(-1, Priv.Call(form, "CheckPasswordTask"));
                        Assert.True(process.HasExited);
                        Assert.All(new[] { b, busy }, d => Assert.Equal(SendingState.InternalError, d.Result.State));
                        Ui.Do(() => form.Dispose());
                        // Both states go back to UnKnown, so the next turn of the loop sees only
                        // its own outcome.
                        b.Result.State = busy.Result.State = SendingState.UnKnown;
                    }
                }
                finally
                {
                    ServerURL.RootPath = _standIns.ServerUrl;
                }
            }
        }

        [Fact]
        public void Recovery_sends_the_pending_commands_reports_restarts_and_writes_RecoveryResult()
        {
            MainWindow.Open();
            var net = LsDevicesManager.Instance.GetAll().Single(d => d.Serial == "A00000000000001");
            var usb = LsDevicesManager.Instance.GetAll().Single(d => d.Serial == "E00000000000005");
            var result = Path.Combine(UserLog, "RecoveryResult.csv");
            File.Delete(result);
            lock (StandIns.Events) StandIns.Events.Clear();
            // asked counts only the /getActivatedFunctionList calls, because the && stops asked++
            // on other paths. The first call returns status 6 with command "R1", later calls
            // return 0, and the test waits until asked reaches 2.
            var asked = 0;
            ServerControllerStatus status = ServerControllerStatus.UnknounError;
            using (var server = new Responder((path, posted) =>
                Accepting(path, posted, path == "/getActivatedFunctionList" && asked++ == 0 ? 6 : 0)))
            {
                ServerURL.RootPath = server.Url;
                try
                {
                    Ui.Answer = form =>
                    {
                        if (form is FormResultInfo) Ui.Click(form, "buttonOK");
                    };
                    // status is written inside the posted call, and the assert checks it only
                    // after the recovery form was closed and the second function-list call came
                    // in.
                    Ui.Post(() => status = ServerController.GetSswAndActivatedFunctionList(new List<LsDevice> { net, usb }));
                    var recovery = Finished<FormRecovery>();
                    Assert.Equal(new[] { "A00000000000001|" + StringTable.Status_Complete, "E00000000000005|" + StringTable.Status_Complete },
                        Rows(recovery));
                    Ui.Post(() => Ui.Click(recovery, "buttonOK"));
                    MainWindow.WaitIdle(() => asked == 2);
                }
                finally
                {
                    ServerURL.RootPath = _standIns.ServerUrl;
                }
            }

            Assert.Equal(ServerControllerStatus.Success, status);
            // A successful recovery must leave the device with no pending command ids.
            Assert.Equal(new List<string>(), net.CommandIds);
            Assert.Equal("0100000000", ReadStatus(net));
            Assert.Contains("restart NODE-A", StandIns.Events);
            Assert.Contains("restart NODE-E", StandIns.Events);
            var lines = File.ReadAllLines(result);
            // RecoveryResult.csv quotes every field, unlike the sending log checked in the first
            // test.
            Assert.Contains(lines, l => l == "\"NODE-A\",\"127.0.1.21\",\"A00000000000001\",\"Printer A100\",\"" + StringTable.Status_Complete + "\"");
            Reset(net, usb);

            // a run that fails on the way (here on the server's session error at the finish) still ends
            using (var server = new Responder((path, posted) =>
                path == "/sendActivateFinish" ? new { status = 4, message = "Session expired" } : Accepting(path, posted)))
            {
                ServerURL.RootPath = server.Url;
                // A pending "R1" gives FormRecovery something to send; the finally empties the
                // list again so the device object stays as the other tests expect.
                net.CommandIds = new List<string> { "R1" };
                try
                {
                    Ui.Post(() => new FormRecovery(new List<LsDevice> { net }).ShowDialog());
                    var recovery = Finished<FormRecovery>();
                    // The session error at /sendActivateFinish must turn into an internal-error
                    // row instead of leaving the run unfinished.
                    Assert.Equal(new[] { "A00000000000001|" + StringTable.Error_Prefix + " " + StringTable.Status_InternalErr }, Rows(recovery));
                    Ui.Do(() => recovery.Close());
                }
                finally
                {
                    ServerURL.RootPath = _standIns.ServerUrl;
                    net.CommandIds = new List<string>();
                }
            }
            Reset(net);
        }
    }
}
