using System;
using System.Diagnostics;
using System.Windows.Forms;
using LSManagementTool.Utilities;
using LSManagementTool.Wrapper;

namespace LSManagementTool {
    internal static class Program {
        [STAThread]
        private static void Main() {
            // .NET Framework 4.5以降がインストールされているかを確認
            if (!NetFrameworkVerCheck.IsExistDotNet45Later()) {
                MessageBox.Show(@"Application can't work.Please install .NET Framework Version 4.5 or later.");
                return;
            }
            // These calls must come before the first form is created;
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try {
                // 起動済みかどうかを確認
                var exist = GetExistingProcess();
                if (exist != null) {
                    // 起動済みであればウインドウをアクティブにして終了
                    WakeupWindow(exist.MainWindowHandle);
                    return;
                }

                // Set before the main form is created, because the shell expects an explicit
                // AppUserModelID before any window appears.
                NativeMethods.SetCurrentProcessExplicitAppUserModelID("IxsaLio.LSManagementTool");

                Application.Run(new FormMain());
            } catch (Exception ex) {
                // Exceptions escaping the form are logged, and the process then exits without a
                // message.
                LogTrace.TraceLog(ex);
            }
        }

        /// <summary>
        /// Matches by process name only, so any other running program with the same executable name
        /// counts as an existing instance.
        /// </summary>
        private static Process GetExistingProcess() {
            var current = Process.GetCurrentProcess();
            var processes = Process.GetProcessesByName(current.ProcessName);
            foreach (var process in processes) {
                if (process.Id != current.Id) {
                    if (string.Compare(process.ProcessName, current.ProcessName, StringComparison.OrdinalIgnoreCase) == 0) {
                        return process;
                    }
                }
            }
            return null;
        }

        private static void WakeupWindow(IntPtr hWnd) {
            // A minimized window is restored first, since SetForegroundWindow alone would leave it
            // minimized.
            if (NativeMethods.IsIconic(hWnd)) {
                NativeMethods.ShowWindowAsync(hWnd, NativeMethods.SwRestore);
            }

            NativeMethods.SetForegroundWindow(hWnd);
        }
    }
}
