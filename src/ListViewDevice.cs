using System.Windows.Forms;

namespace LSManagementTool {
    public class ListViewDevice : ListView {
        public ListViewDevice() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.EnableNotifyMessage, true);
        }

        /// <summary>
        /// Erase-background notifications are not passed on to the base handler; all other
        /// notifications are.
        /// </summary>
        protected override void OnNotifyMessage(Message m) {
            const int WM_ERASEBKGND = 0x0014;
            if (m.Msg != WM_ERASEBKGND)
                base.OnNotifyMessage(m);
        }
    }
}
