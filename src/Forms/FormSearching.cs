/*
 * Displays a wait dialog while a SearchDevice runs its network and USB searches, and holds the
 * lists of devices it found. Constructing the form creates the SearchDevice, which starts its
 * launch tasks at once, and starts the timer; Shown awaits those tasks. Each tick runs DoSearch on
 * a worker thread, copies the result lists, and then either closes the form or re-arms the timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Wrapper;

namespace LSManagementTool.Forms
{
    /// <summary>
    /// LAN Connectを使用した機器検索中表示ダイアログクラス
    /// </summary>
    public partial class FormSearching : Form
    {
        /// <summary>
        /// These lists are replaced on every tick with SearchDevice's current lists, so they hold
        /// whatever the last tick copied.
        /// </summary>
        internal List<LsDevice> Netdevlist = new List<LsDevice>();
        internal List<LsDevice> Usbdevlist = new List<LsDevice>();
        internal List<LsDevice> Adsusbdevlist = new List<LsDevice>();
        private readonly SearchDevice _searchDev;
        /// <summary>
        /// It starts when the form is constructed, so the 60000 ms timeout counts from creation and
        /// not from Shown.
        /// </summary>
        private readonly Stopwatch _stopWatch = Stopwatch.StartNew();
        private const int SearchTimeout = 60000;
        private readonly IProgress<int> _iProgress;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FormSearching(List<LsDevice> listdevice)
        {
            InitializeComponent();

            ShowInTaskbar = false;

            _iProgress = new Progress<int>(SetProgressValue);

            _searchDev = new SearchDevice(listdevice, false);

            timerSearching.Start();
        }

        public FormSearching(List<LsDevice> listdevice, SnmpMode mode, string param = "")
        {
            InitializeComponent();

            ShowInTaskbar = false;

            _iProgress = new Progress<int>(SetProgressValue);

            _searchDev = new SearchDevice(listdevice, false, mode, param);

            timerSearching.Start();
        }

        private async Task ExecuteSearching()
        {
            if (_searchDev.TaskSearch != null) await Task.WhenAll(_searchDev.TaskSearch.ToArray());
        }

        /// <summary>
        /// タイマー
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void timer_TickAsync(object sender, EventArgs e)
        {
            // The timer is disabled while the awaited work runs, so a new tick cannot start
            // DoSearch again before this one finishes.
            timerSearching.Enabled = false; //Tick中は止めておく
            Cursor = Cursors.WaitCursor;
            await Task.Run(() => { _searchDev.DoSearch(); });
            Netdevlist = _searchDev.NewNetDeviceList;
            Usbdevlist = _searchDev.NewUsbDeviceList;
            Adsusbdevlist = _searchDev.NewAdsDeviceList;
            // The form closes when both channels have reported, when one has reported and the
            // other never started, or when neither started. For example, NetStatus true with
            // UsbModuleExist false closes it.
            if ((_searchDev.NetStatus && _searchDev.UsbStatus) || (_searchDev.NetStatus && !_searchDev.UsbModuleExist) || (_searchDev.UsbStatus && !_searchDev.NetModuleExist) ||
                (!_searchDev.NetModuleExist && !_searchDev.UsbModuleExist))
            {
                timerSearching.Stop();
                Cursor = Cursors.Default;
                Close();
            }
            else
            {
                //timeoutだと終了
                if (_stopWatch.ElapsedMilliseconds > SearchTimeout)
                {
                    timerSearching.Stop();
                    Cursor = Cursors.Default;
                    Close();
                }
                else
                {
                    timerSearching.Enabled = true; //Tick開始前に戻す
                }
            }
            // The reported value is ignored. The Progress instance was created on the UI thread,
            // so SetProgressValue runs there.
            _iProgress.Report(progressBarSearching.Value);
        }

        private void SetProgressValue(int dummy)
        {
            // The value wraps to Minimum at Maximum, so the bar cycles instead of being set past
            // Maximum, which would throw.
            if (progressBarSearching.Value == progressBarSearching.Maximum)
                progressBarSearching.Value = progressBarSearching.Minimum;
            progressBarSearching.Value += 1;
            progressBarSearching.Refresh();
        }

        private async void FormSearching_Shown(object sender, EventArgs e)
        {
            await ExecuteSearching();
        }
    }
}
