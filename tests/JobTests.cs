/*
 * Runs one xUnit test per job of the program, mostly driving FormMain through its private handlers
 * and answering each dialog by setting Ui.Answer before the action. Results are checked in
 * Ui.Seen, list rows, exported files, the log file, a fake proxy socket and the registry proxy
 * settings. Some tests start the built executable as a separate process instead. Tests that change
 * shared state, such as the device list, proxy, server address or UI culture, put it back in
 * finally blocks or in the constructor that runs before each test.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LSManagementTool.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Utilities;
using Xunit;

namespace LSManagementTool.Tests
{
    /// <summary>One test for each job of the program, driven through FormMain's own handlers.</summary>
    [Collection("stand-ins")]
    public class JobTests
    {
        /// <summary>
        /// The folder holding the test binaries and the program executable, used for StartProgram
        /// and the log path.
        /// </summary>
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        private readonly string _serverUrl;

        /// <summary>
        /// xUnit builds a new instance for each test, so this puts the server address back after
        /// any test that pointed it elsewhere.
        /// </summary>
        public JobTests(StandIns standIns)
        {
            _serverUrl = standIns.ServerUrl;
            ServerURL.RootPath = standIns.ServerUrl;
        }

        [Fact]
        public void Start_Disagree_ends_and_Agree_opens_the_main_window_after_the_server_check()
        {
            FormMain refused = null;
            // Every dialog shown while this form opens is answered with its buttonDisagree field.
            Ui.Answer = form => Ui.Click(form, "buttonDisagree");
            Ui.Do(() =>
            {
                refused = new FormMain();
                refused.Show();
            });
            // Either a closed or a hidden window counts as the refused start ending.
            Ui.WaitFor(() => refused.IsDisposed || !refused.Visible);

            // an access error at the server check ends the start: no search follows
            using (var server = new Responder((path, posted) => new { status = 2, message = "Access denied" }))
            {
                // Put back at the end of the block, before the asserts, so later steps use the
                // shared server again.
                ServerURL.RootPath = server.Url;
                FormMain denied = null;
                // Only Seen entries added after this count belong to this start, hence the
                // Skip(seen) checks below.
                var seen = Ui.Seen.Count;
                Ui.Answer = MainWindow.AnswerOk;
                Ui.Do(() =>
                {
                    denied = new FormMain();
                    denied.Show();
                });
                MainWindow.WaitIdle(() => denied.IsDisposed);
                ServerURL.RootPath = _serverUrl;
                // The Responder's reply, status 2 with a message, must show up as an error box
                // that carries that message text.
                Assert.Contains(Ui.Seen.Skip(seen), s => s.StartsWith(nameof(FormErrorInfo)) && s.Contains("Access denied"));
                Assert.DoesNotContain(Ui.Seen.Skip(seen), s => s.StartsWith(nameof(FormSearching)));
            }

            // The final start must show the searching dialog and no error box while the main
            // window opens.
            var main = MainWindow.Open();
            Assert.True(Ui.Get(() => main.Visible));
            Assert.Contains(MainWindow.Opening, s => s.StartsWith(nameof(FormSearching)));
            Assert.DoesNotContain(MainWindow.Opening, s => s.StartsWith(nameof(FormErrorInfo)));
        }

        [Fact]
        public void Start_A_second_start_ends_at_once_while_the_first_runs()
        {
            // The first process gets three seconds to start before the second launches; the second
            // must exit within 20 seconds while the first keeps running, and the first is then
            // killed.
            using (var first = StartProgram())
            {
                Thread.Sleep(3000);
                using (var second = StartProgram())
                {
                    Assert.True(second.WaitForExit(20000));
                }
                Assert.False(first.HasExited);
                first.Kill();
            }
        }

        [Fact]
        public void Log_records_the_run_in_AppLog_beside_the_exe()
        {
            // One log per day, named "LM-" plus the date in yyyy-MM-dd form, under AppLog in Dir.
            var log = Path.Combine(Dir, "AppLog", "LM-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // Only text added after this length counts, so output from earlier runs on the same
            // day cannot satisfy the asserts.
            var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            string Written() => File.Exists(log) ? File.ReadAllText(log).Substring(before) : string.Empty;
            using (var program = StartProgram("-Lang=en"))
            {
                var watch = Stopwatch.StartNew();
                while (!Written().Contains("-Lang=en") && watch.Elapsed.TotalSeconds < 30) Thread.Sleep(200);
                program.Kill();
            }
            Assert.Contains("---Start---", Written());
            Assert.Contains("-Lang=en", Written());
        }

        [Fact]
        public void Search_lists_supported_devices_in_both_groups_with_the_count()
        {
            MainWindow.Open();
            // Clearing the list first means the wait below can only be satisfied by a new search.
            Ui.Do(() => MainWindow.List.Items.Clear());
            // F4 delivered through the key-up handler starts the search.
            MainWindow.Handle("MainForm_KeyUp", new KeyEventArgs(Keys.F4));
            MainWindow.WaitIdle(() => MainWindow.Items().Any(i => i.EndsWith("Function A")));

            // Each row reads "group|node|IP|serial|model|location|contact|functions"; USB rows
            // have empty node and IP fields.
            var items = MainWindow.Items();
            Assert.Contains(items, i => i.StartsWith("Network devices|NODE-A|127.0.1.21|A00000000000001|Printer A100|Floor 1|Admin|Function A"));
            Assert.Contains(items, i => i.StartsWith("Network devices|NODE-B|127.0.1.22|B00000000000002"));
            Assert.Contains(items, i => i.StartsWith("USB devices|||E00000000000005|Printer E500"));
            Assert.Contains(items, i => i.StartsWith("USB devices|||F00000000000006|Scanner F600"));
            Assert.DoesNotContain(items, i => i.Contains("C00000000000003") || i.Contains("000G01234567890"));
            var count = Ui.Get(() => ((ToolStripStatusLabel)Priv.Field(MainWindow.Open(), "toolStripStatus_DevNum")).Text);
            // The network count comes from the rows found, while exactly two USB rows are
            // expected.
            Assert.Equal($"Network devices: {items.Count(i => i.StartsWith("Network"))} USB devices: 2", count);

            // a result line with an empty field left unquoted (no MAC address) still gives the device
            var result = Path.GetTempFileName();
            // The third field is empty with no quotes, so the reader must keep counting fields
            // past it.
            File.WriteAllText(result, "1,\"127.0.1.22\",,\"1\",\"NODE-B\",\"Printer B200\",\"B00000000000002\",\"Floor 2\",\"Admin\","
                + "\"6B2D4F8C0E3A5B72\",\"1\",\"1\",\"PRINTERB200\";\r\n");
            var read = Wrapper.DevConnectSnmpCaller.ReadSearchResult(result);
            File.Delete(result);
            Assert.Equal("NODE-B", Assert.Single(read).NodeName);
            Assert.Equal(string.Empty, read[0].MacAddress);
        }

        [Fact]
        public void Add_rejects_a_bad_address_then_adds_the_device_found()
        {
            MainWindow.Open();
            var errors = 0;
            // The first address has an octet above 255 and must be refused; the error box's first
            // answer enters valid targets, and any later error box cancels the add dialog.
            Ui.Answer = form =>
            {
                if (form is FormAddMachine) Enter(form, "300.1.2.3");
                else if (form is FormErrorInfo)
                {
                    Ui.Click(form, "buttonOK");
                    var add = Application.OpenForms.OfType<FormAddMachine>().Single();
                    // a range whose end is written with a leading zero counts its two addresses
                    if (errors++ == 0) Enter(add, "127.0.1.100, 127.0.1.98-127.0.1.099");
                    else Ui.Post(() => Ui.Click(add, "buttonCancel"));
                }
            };
            MainWindow.Handle("toolStripButton_Add_Click");
            // Waits until a second error appears or the device with serial G00000000000007 is
            // listed; one error then proves the second entry was taken.
            MainWindow.WaitIdle(() => errors > 1 || MainWindow.Items().Any(i => i.Contains("G00000000000007")));
            Assert.Equal(1, errors);
            Assert.Contains(Ui.Seen, s => s.StartsWith(nameof(FormErrorInfo)) && s.Contains(StringTable.ErrorInfo_InvalidIP));
        }

        /// <summary>
        /// The click is posted so the Answer callback and the current timer tick end before the OK
        /// handler can open another modal dialog.
        /// </summary>
        private static void Enter(Form form, string targets)
        {
            ((TextBox)Priv.Field(form, "textBoxTargets")).Text = targets;
            Ui.Post(() => Ui.Click(form, "buttonOK"));
        }

        [Fact]
        public void Export_writes_the_columns_then_the_network_group_then_the_usb_group()
        {
            MainWindow.Open();
            // A GUID in the name keeps runs from finding an old file.
            var path = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid() + ".csv");
            Ui.Answer = form => SaveAs(form, path);
            MainWindow.Handle("toolStripMenuExportFile_Click");
            MainWindow.WaitIdle(() => File.Exists(path));

            var lines = File.ReadAllLines(path, Encoding.UTF8);
            Assert.Equal("Node name,IP address,Serial number,Model,Location,Contact,Activated functions", lines[0]);
            Assert.Equal("Network devices", lines[1]);
            var usb = Array.IndexOf(lines, "USB devices");
            Assert.Contains(lines.Take(usb), l => l.StartsWith("NODE-A,127.0.1.21,A00000000000001,"));
            Assert.Contains(lines.Skip(usb), l => l.StartsWith(",,E00000000000005,Printer E500"));
        }

        /// <summary>Answers Mono's save dialog with the given file name (null: the one it offers).</summary>
        internal static void SaveAs(Form form, string path)
        {
            // The Save button is searched through every nested control, ignoring the "&" of its
            // mnemonic; dialogs without one are left alone.
            var save = Controls(form).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Save");
            if (save == null) return;
            // The editable combo box is the file-name field; with a null path its offered name is
            // kept.
            if (path != null) Controls(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Ui.Post(() => save.PerformClick());
        }

        /// <summary>
        /// Each control is followed by all of its descendants, depth first.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> Controls(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));
        }

        [Fact]
        public void Checks_follow_the_selection_unavailable_devices_stay_grey_and_columns_sort_addresses_by_number()
        {
            var main = MainWindow.Open();
            var activate = (ToolStripButton)Priv.Field(main, "toolStripButtonActivate");
            // A device in the manager with a success state makes one more row, whose address tests
            // the sort.
            var extra = new LsDevice { DeviceId = "sort-check", IpAddress = "127.0.1.9", Serial = "X00000000000009" };
            extra.Result.State = SendingState.SendFileSuccess;
            LsDevicesManager.Instance.AddOrUpdate(extra);
            try
            {
                // Runs on the UI thread because the list and buttons belong to it; a failing
                // Assert comes back wrapped by Ui.Do.
                Ui.Do(() =>
                {
                    Priv.Call(main, "UpdateListviewItem");
                    var list = MainWindow.List;
                    // Ctrl+A selects every row, the Select button then checks them, which enables
                    // Activate, and Deselect clears every check and disables it again.
                    Priv.Call(main, "listView_Device_KeyDown", list, new KeyEventArgs(Keys.Control | Keys.A));
                    Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.True(i.Selected));
                    Priv.Call(main, "toolStripButton_Select_Click", list, EventArgs.Empty);
                    Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.True(i.Checked));
                    Assert.True(activate.Enabled);
                    Priv.Call(main, "toolStripButton_Deselect_Click", list, EventArgs.Empty);
                    Assert.Empty(list.CheckedItems);
                    Assert.False(activate.Enabled);

                    // After the state changes to a connection error, checking the row is refused,
                    // the row takes the ARGB colour of (205, 201, 201), and Activate stays off.
                    extra.Result.State = SendingState.ConnectionErrorDevice;
                    MainWindow.Item("X00000000000009").Checked = true;
                    Assert.False(MainWindow.Item("X00000000000009").Checked);
                    Assert.Equal(Color(205, 201, 201), MainWindow.Item("X00000000000009").BackColor.ToArgb());
                    Assert.False(activate.Enabled);

                    // Sorting by column 1 must order addresses by number, .9, .21, .22; plain text
                    // order would give .21, .22, .9.
                    Priv.Call(main, "listView_Device_ColumnClick", list, new ColumnClickEventArgs(1));
                    var addresses = list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).Where(a => a.Length > 0).ToList();
                    Assert.Equal(new[] { "127.0.1.9", "127.0.1.21", "127.0.1.22" }, addresses.Take(3));
                });
            }
            finally
            {
                // Removing the device and refreshing keeps its row out of later tests even when an
                // assert fails.
                LsDevicesManager.Instance.Remove("sort-check");
                Ui.Do(() => Priv.Call(main, "UpdateListviewItem"));
            }
        }

        /// <summary>
        /// Returns the ARGB value so it can be compared with BackColor.ToArgb().
        /// </summary>
        private static int Color(int r, int g, int b)
        {
            return System.Drawing.Color.FromArgb(r, g, b).ToArgb();
        }

        [Fact]
        public void Activate_checks_the_code_and_shows_the_licence_servers_refusal()
        {
            var main = MainWindow.Open();
            Ui.Do(() => MainWindow.Item("A00000000000001").Checked = true);
            // Null means the error box has not yet been answered.
            bool? stayedOpen = null;
            // The licence dialog gets the code option and a code, then OK; the error box that
            // follows is closed, and a posted step checks whether the licence dialog is still
            // visible, then cancels it.
            Ui.Answer = form =>
            {
                if (form is FormLicenceSelection)
                {
                    ((RadioButton)Priv.Field(form, "radioButtonCode")).PerformClick();
                    ((TextBox)Priv.Field(form, "textBoxCode")).Text = "1234-5678-9012-3456-7890";
                    Ui.Post(() => Ui.Click(form, "buttonOK"));
                }
                else if (form is FormErrorInfo)
                {
                    Ui.Click(form, "buttonOK");
                    // Posted so it runs after the error box's modal loop has ended and the licence
                    // dialog is active again.
                    Ui.Post(() =>
                    {
                        // the error box is dismissed: the licence dialog is still open for another entry
                        var licence = Application.OpenForms.OfType<FormLicenceSelection>().SingleOrDefault(f => f.Visible);
                        stayedOpen = licence != null;
                        if (licence != null) Ui.Click(licence, "buttonCancel");
                    });
                }
            };
            var seen = Ui.Seen.Count;
            MainWindow.Handle("toolStripButton_Activate_Click");
            MainWindow.WaitIdle(() => stayedOpen.HasValue);
            // The message must be the refusal text, the licence dialog must stay open for another
            // entry, and the main window must remain shown.
            Assert.Contains(Ui.Seen.Skip(seen), s => s.StartsWith(nameof(FormErrorInfo)) && s.Contains("The licence code is not valid."));
            Assert.True(stayedOpen);
            Assert.True(Ui.Get(() => main.Visible));
            Ui.Do(() => MainWindow.Item("A00000000000001").Checked = false);
        }

        [Fact]
        public async System.Threading.Tasks.Task ProxySettings_are_saved_and_the_next_request_goes_through_them()
        {
            var main = MainWindow.Open();
            // A bare TCP listener acts as the proxy, so the test sees the raw request line.
            var proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            var port = ((IPEndPoint)proxy.LocalEndpoint).Port;
            Ui.Answer = form =>
            {
                if (!(form is FormProxySettings)) return;
                ((RadioButton)Priv.Field(form, "radioButtonManual")).Checked = true;
                ((TextBox)Priv.Field(form, "textBoxServer")).Text = "127.0.0.1";
                ((TextBox)Priv.Field(form, "textBoxPort")).Text = port.ToString();
                Ui.Post(() => Ui.Click(form, "buttonOK"));
            };
            try
            {
                MainWindow.Handle("toolStripButton_Settings_Click");
                // Waits until the dialog's OK has set manual mode, then checks the port saved in
                // the registry.
                MainWindow.WaitIdle(() => ServerConnect.Proxy.mode == ProxySettings.Mode.manual);
                Assert.Equal(port, RegProxyUtil.LoadRegProxySettings().port);

                // The host name only has to appear in the request line sent to the proxy.
                ServerURL.RootPath = "http://activation.test";
                var asked = proxy.AcceptTcpClientAsync();
                // Task.Run lets the blocking server check wait while this test accepts and answers
                // the connection.
                var check = System.Threading.Tasks.Task.Run(() => ServerController.ServerAccsess());
                using (var client = await asked)
                {
                    var stream = client.GetStream();
                    var request = new StreamReader(stream).ReadLine();
                    // A request sent through an HTTP proxy carries the absolute URL in its first
                    // line.
                    Assert.StartsWith("POST http://activation.test/accessCheck?", request);
                    // Content-Length 12 is the byte count of {"status":0}, which the check must
                    // read as Success.
                    var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 12\r\nConnection: close\r\n\r\n{\"status\":0}");
                    stream.Write(reply, 0, reply.Length);
                }
                Assert.Equal(ServerControllerStatus.Success, (await check).Item2);
            }
            finally
            {
                proxy.Stop();
                // Resets the proxy both in memory and in the registry, so later tests and runs do
                // not go through the closed listener.
                ServerConnect.Proxy = new ProxySettings();
                RegProxyUtil.SaveRegProxySettings(ServerConnect.Proxy);
            }
        }

        [Fact]
        public void About_shows_product_and_version()
        {
            MainWindow.Open();
            var seen = Ui.Seen.Count;
            // Every dialog here is closed with its buttonOK, and the first new Seen entry must be
            // the information box.
            Ui.Answer = form => Ui.Click(form, "buttonOK");
            MainWindow.Handle("toolStripButton_About_Click");
            MainWindow.WaitIdle(() => Ui.Seen.Count > seen);
            var about = Ui.Seen[seen];
            Assert.StartsWith(nameof(FormInformation), about);
            Assert.Contains("LSManagementTool", about);
            Assert.Contains(typeof(FormMain).Assembly.GetName().Version.ToString(), about);
        }

        [Fact]
        public void Language_argument_sets_the_ui_culture_and_falls_back_to_english()
        {
            var culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // The cast to object passes the array as one argument rather than spreading it
                // over params.
                Priv.Call(typeof(FormMain), "SetLocaleLanguage", (object)new[] { "LSManagementTool.exe", "-Lang=fr" });
                Assert.Equal("fr-FR", Thread.CurrentThread.CurrentUICulture.Name);
                Assert.Equal("fr-FR", StringTable.Culture.Name);
                // Even with fr-FR set, this string still comes out in English.
                Assert.Equal("Network devices", StringTable.MainList_NetDev);
            }
            finally
            {
                // The UI culture and StringTable.Culture are restored so the next test sees the
                // culture it started with.
                Thread.CurrentThread.CurrentUICulture = culture;
                StringTable.Culture = culture;
            }
        }

        /// <summary>
        /// The arguments begin with the exe name, the same shape as the array passed to
        /// SetLocaleLanguage in the language test.
        /// </summary>
        private static Process StartProgram(string args = "")
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(Dir, "LSManagementTool"), "LSManagementTool.exe " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = Dir
            });
        }
    }
}
