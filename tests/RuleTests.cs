/*
 * Runs the server, SNMP and dialog rules against the servers and devices of the shared StandIns
 * fixture. Tests that need scripted answers point the static ServerURL.RootPath at a short-lived
 * Responder and restore the fixture URL in a finally block, because later tests share it. Dialog
 * tests build forms through Ui, call private handlers and read private fields with Priv, and pick
 * up the one message each attempt raises from Ui.Seen. Ui.Answer is set before a form opens so
 * that boxes raised during the calls are answered by the test's handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LSManagementTool.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Wrapper;
using Xunit;

namespace LSManagementTool.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    [Collection("stand-ins")]
    public class RuleTests
    {
        private const string Serial = "1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.1.0";
        private readonly StandIns _standIns;

        /// <summary>
        /// xUnit builds a new instance for each test, so this resets RootPath to the fixture server
        /// before every test, whatever an earlier test left in it.
        /// </summary>
        public RuleTests(StandIns standIns)
        {
            _standIns = standIns;
            ServerURL.RootPath = standIns.ServerUrl;
        }

        [Fact]
        public void Server_answers_map_to_controller_statuses()
        {
            // Each request dequeues the next answer in order, so the four calls below get a status
            // 4 object with a message, a bare 407, a bare 500, and an object with no status.
            var answers = new Queue<object>(new object[] { new { status = 4, message = "expired" }, 407, 500, new { message = "no status" } });
            using (var server = new Responder((path, posted) => answers.Dequeue()))
            {
                ServerURL.RootPath = server.Url;
                try
                {
                    var temp = ServerController.ServerAccsess();
                    Assert.Equal(ServerControllerStatus.TempIdError, temp.Item2);
                    Assert.Equal("expired", temp.Item1.Message);
                    // The 407 maps to ProxyError, the 500 to ConnectionError, and the object
                    // without a status to InternalError.
                    Assert.Equal(ServerControllerStatus.ProxyError, ServerController.ServerAccsess().Item2);
                    Assert.Equal(ServerControllerStatus.ConnectionError, ServerController.ServerAccsess().Item2);
                    Assert.Equal(ServerControllerStatus.InternalError, ServerController.ServerAccsess().Item2);
                }
                finally
                {
                    ServerURL.RootPath = _standIns.ServerUrl;
                }
            }
            // The port from FreePort has no listener, so the refused connection also reports
            // ConnectionError.
            ServerURL.RootPath = "http://127.0.0.1:" + StandIns.FreePort();
            Assert.Equal(ServerControllerStatus.ConnectionError, ServerController.ServerAccsess().Item2);
            ServerURL.RootPath = _standIns.ServerUrl;
        }

        [Fact]
        public void Receiving_marks_silent_devices_and_asks_nothing_when_none_is_left()
        {
            var silent = new LsDevice { DeviceId = "silent", IpAddress = "127.0.1.25", SolutionSwitchAllStatus = "0000000000" };
            using (var server = new Responder((path, posted) => new { status = 0 }))
            {
                ServerURL.RootPath = server.Url;
                try
                {
                    Ui.Answer = form => { };
                    var status = Ui.Get(() => ServerController.GetSswAndActivatedFunctionList(new List<LsDevice> { silent }, false, false, true));
                    Assert.Equal(ServerControllerStatus.Success, status);
                    Assert.Equal(SendingState.ConnectionErrorDevice, silent.Result.State);
                    // Once the only device is marked silent, the server is never asked, even
                    // though it would answer status 0.
                    Assert.Empty(server.Requests);
                }
                finally
                {
                    ServerURL.RootPath = _standIns.ServerUrl;
                }
            }
        }

        [Fact]
        public void Snmp_reads_report_success_unknown_objects_and_silent_devices()
        {
            var ok = Mib.Get_NetworkDeviceData("127.0.1.22", Serial, out var serial);
            Assert.Equal(SendingState.SendFileSuccess, ok.State);
            Assert.Equal("B00000000000002", Encoding.ASCII.GetString(serial));

            // An object the device lacks gives InternalError with the NoSuchError code and a null
            // out value.
            var unknown = Mib.Get_NetworkDeviceData("127.0.1.22", "1.3.6.1.4.1.2435.9.9.9.0", out var none);
            Assert.Equal(SendingState.InternalError, unknown.State);
            Assert.Equal((int)BrMuSnmpCaller.SnmpRes.NoSuchError, unknown.Errcode);
            Assert.Null(none);

            Assert.Equal(SendingState.ConnectionErrorDevice, Mib.Get_NetworkDeviceData("127.0.1.25", Serial, out _).State);

            Assert.Equal("6B2D4F8C0E3A5B72", DevConnectSnmpCaller.GetChallengeKeyMibDataToString("127.0.1.22", "B00000000000002"));
            // A serial other than the device's yields an empty string, not a key.
            Assert.Equal(string.Empty, DevConnectSnmpCaller.GetChallengeKeyMibDataToString("127.0.1.22", "A00000000000001"));
        }

        [Fact]
        public void Licence_entry_is_checked_locally_before_the_server_refuses_it()
        {
            var device = new LsDevice { DeviceId = "l", TempId = "TL" };
            var binary = Path.GetTempFileName();
            // These bytes include a zero byte, and the dialog reports this file as not recognised.
            File.WriteAllBytes(binary, new byte[] { 0x4C, 0x00, 0x01, 0x02 });
            var licence = Path.GetTempFileName();
            File.WriteAllText(licence, "LICENCE\r\n");
            Ui.Answer = form => Ui.Click(form, "buttonOK");
            var form = Ui.Get(() => new FormLicenceSelection(new List<LsDevice> { device }));

            // Selects the code or file radio button, fills its box and presses OK, then checks
            // that the dialog stayed open and returns the single message raised. Single fails if
            // no box or more than one box appears.
            string Check(bool code, string text)
            {
                var seen = Ui.Seen.Count;
                Ui.Do(() =>
                {
                    Priv.Call(form, code ? "radioButtonCode_Click" : "radioButtonLicenceFile_Click", form, EventArgs.Empty);
                    ((TextBox)Priv.Field(form, code ? "textBoxCode" : "textBoxFilePath")).Text = text;
                    Priv.Call(form, "buttonOK_Click", form, EventArgs.Empty);
                });
                Assert.False((bool)Priv.Field(form, "_isCloseOk"));
                return Ui.Seen.Skip(seen).Single();
            }

            Assert.Contains(StringTable.TipInfo_NoLicenceFile, Check(false, ""));
            Assert.Contains(StringTable.TipInfo_NoLicenceFile, Check(false, binary + ".missing"));
            Assert.Contains(StringTable.TipInfo_NotRecognisedFile, Check(false, binary));
            // A readable file passes the local checks and reaches the server, whose refusal shows
            // as the invalid-code text and sets ServerResultStatus.
            Assert.Contains("The licence code is not valid.", Check(false, licence));
            // Code format errors are caught locally, so ServerResultStatus still holds the earlier
            // server refusal.
            Assert.Contains(StringTable.TipInfo_IncorrectCodeFormat, Check(true, "\n\n"));
            Assert.Contains(StringTable.TipInfo_IncorrectCodeFormat, Check(true, "1234-5678-9012-3456-7890\n1234-5678"));
            Assert.Equal((int)ServerControllerStatus.InvalidCodeError, form.ServerResultStatus);
            Ui.Do(() => form.Dispose());
        }

        [Fact]
        public void Add_machine_rejects_bad_names_and_too_many_devices()
        {
            Ui.Answer = form => Ui.Click(form, "buttonOK");
            var form = Ui.Get(() => new FormAddMachine());
            // Uses the same pattern as the licence check, without the radio step.
            string Check(string text)
            {
                var seen = Ui.Seen.Count;
                Ui.Do(() =>
                {
                    ((TextBox)Priv.Field(form, "textBoxTargets")).Text = text;
                    Priv.Call(form, "buttonOK_Click", form, EventArgs.Empty);
                });
                return Ui.Seen.Skip(seen).Single();
            }

            Assert.Contains(StringTable.ErrorInfo_InvalidIP, Check("127.0.1.30-127.0.1.20"));
            Assert.Contains(StringTable.ErrorInfo_InvalidNodename, Check("node name with spaces"));
            Assert.Contains(StringTable.ErrorInfo_TooManyDevices, Check("127.0.1.0-127.0.2.10"));
            // DialogResult None shows that none of the three attempts closed the form.
            Assert.Equal(DialogResult.None, form.DialogResult);
            Ui.Do(() => form.Dispose());
        }
    }
}
