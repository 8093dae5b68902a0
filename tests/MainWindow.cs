using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LSManagementTool.Forms;

namespace LSManagementTool.Tests
{
    /// <summary>The main window as a user has it after the licence agreement and the first search.</summary>
    internal static class MainWindow
    {
        private static FormMain _main;

        /// <summary>Answers the agreement with Agree and every error or result box with OK.</summary>
        public static void AnswerOk(Form form)
        {
            if (form is FormEula) Ui.Click(form, "buttonAgree");
            else if (form is FormErrorInfo || form is FormResultInfo) Ui.Click(form, "buttonOK");
        }

        /// <summary>The dialogs seen while the main window first opened.</summary>
        public static List<string> Opening;

        public static FormMain Open()
        {
            if (_main != null && !_main.IsDisposed) return _main;
            var seen = Ui.Seen.Count;
            Ui.Answer = AnswerOk;
            Ui.Do(() =>
            {
                _main = new FormMain();
                _main.Show();
            });
            WaitIdle(() => Items().Count > 0);
            lock (Ui.Seen) Opening = Ui.Seen.Skip(seen).ToList();
            return _main;
        }

        public static ListView List => (ListView)Priv.Field(_main, "listView_Device");

        public static void Handle(string handler, EventArgs args = null)
        {
            Ui.Post(() => Priv.Call(_main, handler, List, args ?? EventArgs.Empty));
        }

        /// <summary>Waits until the condition holds and no dialog is open.</summary>
        public static void WaitIdle(Func<bool> condition, int seconds = 90)
        {
            Ui.WaitFor(() => condition() && !Application.OpenForms.Cast<Form>().Any(f => f.Modal && f.Visible), seconds);
        }

        /// <summary>Each row as "group|node|ip|serial|model|location|contact|functions".</summary>
        public static List<string> Items()
        {
            return Ui.Get(() => List.Items.Cast<ListViewItem>()
                .Select(i => i.Group?.Header + "|" + string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)))
                .ToList());
        }

        public static ListViewItem Item(string serial)
        {
            return List.Items.Cast<ListViewItem>().Single(i => i.SubItems[2].Text == serial);
        }
    }
}
