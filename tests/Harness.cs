using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LSManagementTool.Tests
{
    /// <summary>One UI thread for every test; dialogs that open on it are answered by <see cref="Answer"/>.</summary>
    internal static class Ui
    {
        /// <summary>
        /// Created on the UI thread and used only as the target of Invoke and BeginInvoke, so work
        /// sent through it runs on that thread.
        /// </summary>
        private static readonly Form Host;
        /// <summary>
        /// A modal form stays in OpenForms on every timer tick while it is open, so this set keeps
        /// it from being answered again; entries are never removed.
        /// </summary>
        private static readonly HashSet<Form> Answered = new HashSet<Form>();

        /// <summary>Called once for each dialog that shows; it may click its buttons.</summary>
        public static Action<Form> Answer = form => { };

        /// <summary>Title and texts of every dialog seen, in order.</summary>
        public static readonly List<string> Seen = new List<string>();

        /// <summary>
        /// Blocks the first caller until the thread has made the host and its handle; before that,
        /// Invoke on Host could not work.
        /// </summary>
        static Ui()
        {
            var ready = new ManualResetEvent(false);
            Form host = null;
            var thread = new Thread(() =>
            {
                host = new Form { ShowInTaskbar = false };
                // Reading Handle forces the window handle to be created, which Invoke and
                // BeginInvoke need; it happens before ready.Set for that reason.
                var unused = host.Handle;
                // An error box that ends the program calls Application.Exit, which would end this
                // thread's loop and every test after it: the host, the first form, refuses it.
                host.FormClosing += (s, e) => e.Cancel = e.CloseReason == CloseReason.ApplicationExitCall;
                // A WinForms timer ticks through the thread's message queue, and a modal dialog's
                // own loop pumps that queue, so dialogs are answered even while ShowDialog blocks.
                var timer = new System.Windows.Forms.Timer { Interval = 150 };
                timer.Tick += (s, e) => AnswerDialogs();
                timer.Start();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test process alive after the run.
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            Host = host;
        }

        private static void AnswerDialogs()
        {
            // The list is copied because Answer may close or open forms, which would change
            // OpenForms during the loop.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                // The main window is not modal, so only dialogs pass.
                if (!form.Visible || !form.Modal || Answered.Contains(form)) continue;
                Answered.Add(form);
                // Entries read "TypeName: Title: texts", which is why tests match with
                // StartsWith(nameof(...)); the lock is needed because test threads read Seen.
                lock (Seen) Seen.Add(form.GetType().Name + ": " + form.Text + ": " + Texts(form));
                // A throwing callback is recorded instead of breaking the timer, so it shows up in
                // WaitFor's timeout message.
                try { Answer(form); }
                catch (Exception e) { lock (Seen) Seen.Add("answer failed: " + e); }
            }
        }

        /// <summary>
        /// Depth-first: each child's own text comes before its children's texts, and empty results
        /// are dropped. For example, an empty-text panel holding a label "Error" and a button "OK"
        /// yields "Error | OK".
        /// </summary>
        public static string Texts(Control control)
        {
            return string.Join(" | ", control.Controls.Cast<Control>().Select(c => c.Text + Texts(c)).Where(t => t.Length > 0));
        }

        /// <summary>
        /// Invoke blocks until the action ends on the UI thread; the exception is caught there and
        /// rethrown on the calling thread, wrapped as the inner exception.
        /// </summary>
        public static void Do(Action action)
        {
            Exception error = null;
            Host.Invoke((Action)(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
            }));
            if (error != null) throw new TargetInvocationException(error);
        }

        public static T Get<T>(Func<T> func)
        {
            var result = default(T);
            Do(() => result = func());
            return result;
        }

        /// <summary>Starts an action on the UI thread without waiting (for a modal dialog it opens).</summary>
        public static void Post(Action action)
        {
            // BeginInvoke returns at once, so the test thread goes on while a ShowDialog opened by
            // the action waits for the timer to answer it.
            Host.BeginInvoke(action);
        }

        /// <summary>
        /// The condition runs on the UI thread every 100 ms. With the default, after 60 seconds the
        /// test fails and lists the open forms and every dialog seen, each cut to 160 characters.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var watch = Stopwatch.StartNew();
            while (!Get(condition))
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    lock (Seen) Assert.Fail("timed out; open: " + Get(() => string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name)))
                        + "; dialogs seen: " + string.Join(Environment.NewLine, Seen.Select(x => x.Substring(0, Math.Min(x.Length, 160)))));
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The button is found by its field name, and PerformClick must run on the UI thread, as it
        /// does inside Answer callbacks.
        /// </summary>
        public static void Click(Form form, string button)
        {
            ((Button)Priv.Field(form, button)).PerformClick();
        }
    }

    internal static class Priv
    {
        /// <summary>
        /// Covers instance and static members of any visibility; an unknown name gives null from
        /// GetField or GetMethod, so the next call throws.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, Any).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, Any).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // A Type passed as target means a static method, invoked with no instance.
            var type = target as Type ?? target.GetType();
            return type.GetMethod(name, Any).Invoke(target is Type ? null : target, args);
        }
    }

    /// <summary>The device stand-in and the activation server stand-in, shared by the tests.</summary>
    public sealed class StandIns : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string ServerUrl;
        /// <summary>
        /// Every process started, kept so Dispose can kill those still running.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();

        /// <summary>What the device stand-in reports after it is ready, e.g. "restart NODE-B".</summary>
        public static readonly List<string> Events = new List<string>();

        /// <summary>
        /// The device script is started and awaited before the server script, and the server gets a
        /// port chosen just before its launch.
        /// </summary>
        public StandIns()
        {
            // LSM_STANDINS is set to the same devices.conf path that is passed to the device
            // script.
            Environment.SetEnvironmentVariable("LSM_STANDINS", Path.Combine(Root, "tests", "devices.conf"));
            Start("stubs/devices.py", Path.Combine(Root, "tests", "devices.conf"));
            var port = FreePort();
            Start("stubs/server.py", port + " " + Path.Combine(Root, "stubs", "activated.conf"));
            ServerUrl = "http://127.0.0.1:" + port;
            // Later server requests go to this address; JobTests sets it again before each test,
            // because some tests change it.
            ServerURL.RootPath = ServerUrl;
            ServerConnect.Proxy = new ProxySettings();
        }

        private void Start(string script, string args)
        {
            // Python's -u flag turns off output buffering, so "ready" and later lines arrive as
            // soon as the script prints them.
            var process = Process.Start(new ProcessStartInfo("python3", "-u " + Path.Combine(Root, script) + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            _processes.Add(process);
            // Blocks until the script's first output line; any other first line fails the fixture.
            Assert.Equal("ready", process.StandardOutput.ReadLine());
            // The rest of the output is read on its own thread into Events for the whole run.
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null) lock (Events) Events.Add(line);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port; the listener is stopped and only
        /// the number is returned.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Walks up from the test binaries' folder until stubs/devices.py exists. TrimEnd('/')
        /// matters: GetDirectoryName("/r/tests/bin/") gives "/r/tests/bin", but with the slash
        /// trimmed it gives "/r/tests".
        /// </summary>
        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "devices.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public void Dispose()
        {
            foreach (var process in _processes)
            {
                if (!process.HasExited) process.Kill();
            }
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }

    /// <summary>
    /// A test's own server: answers the posts behind the licence check as the server would; an int
    /// answer is sent as that HTTP status with no body.
    /// </summary>
    internal sealed class Responder : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly string Url;
        public readonly List<string> Requests = new List<string>();

        /// <summary>
        /// Requests are served one at a time on one background thread; answer gets the URL path and
        /// the posted JSON object.
        /// </summary>
        public Responder(Func<string, JObject, object> answer)
        {
            Url = "http://127.0.0.1:" + StandIns.FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, which ends the thread.
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    var path = context.Request.Url.AbsolutePath;
                    // Logged as "path body", e.g. "/accessCheck {...}".
                    lock (Requests) Requests.Add(path + " " + body);
                    var result = answer(path, JObject.Parse(body));
                    // An int becomes that status with an empty body, e.g. 500 gives status 500;
                    // any other value is serialized as the JSON body with the default 200.
                    var reply = Encoding.UTF8.GetBytes(result is int ? string.Empty : JsonConvert.SerializeObject(result));
                    if (result is int) context.Response.StatusCode = (int)result;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
