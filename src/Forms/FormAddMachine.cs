using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Utilities;
using LSManagementTool.Wrapper;

namespace LSManagementTool.Forms
{
    /// <summary>
    /// Takes IPv4 addresses, ranges (first-last) and node names, one per line or separated by
    /// commas, checks them and searches them; Device holds the devices found.
    /// </summary>
    public partial class FormAddMachine : Form
    {
        private static readonly Regex AddressLike = new Regex(@"^[0-9.]+$");
        private static readonly Regex RangeLike = new Regex(@"^[0-9.]*-[0-9.-]*$");
        // Printable ASCII without spaces, as IpUtil.GetIpRangeCount counts node names.
        private static readonly Regex NodeName = new Regex(@"^[\x21-\x7E]{1,32}$");

        public List<LsDevice> Device { get; private set; } = new List<LsDevice>();

        public FormAddMachine()
        {
            InitializeComponent();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            var entries = textBoxTargets.Text
                .Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();

            var error = CheckEntries(entries);
            if (error != null)
            {
                ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, error);
                textBoxTargets.Focus();
                return;
            }

            using (var frm = new FormSearching(LsDevicesManager.Instance.GetAll(), SnmpMode.Ipuc, string.Join(",", entries)))
            {
                frm.ShowDialog(this);
                Device = frm.Netdevlist ?? new List<LsDevice>();
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns the error message for the first bad entry (or too many targets), null when all
        /// are valid.
        /// </summary>
        private static string CheckEntries(List<string> entries)
        {
            if (!entries.Any()) return StringTable.ErrorInfo_InvalidIP;

            var hyphenNames = 0;
            foreach (var entry in entries)
            {
                if (RangeLike.IsMatch(entry))
                {
                    var from = entry.Substring(0, entry.IndexOf('-'));
                    var to = entry.Substring(entry.IndexOf('-') + 1);
                    if (!IpUtil.IPv4Address_ValidCheck(from) || !IpUtil.IPv4Address_ValidCheck(to)
                        || !IpUtil.IPRange_ValidCheck(from, to))
                    {
                        return StringTable.ErrorInfo_InvalidIP;
                    }
                }
                else if (AddressLike.IsMatch(entry))
                {
                    if (!IpUtil.IPv4Address_ValidCheck(entry)) return StringTable.ErrorInfo_InvalidIP;
                }
                else if (!NodeName.IsMatch(entry))
                {
                    return StringTable.ErrorInfo_InvalidNodename;
                }
                else if (entry.Contains("-"))
                {
                    // GetIpRangeCount skips a hyphenated name that is not a range.
                    hyphenNames++;
                }
            }

            if (IpUtil.GetIpRangeCount(entries) + hyphenNames > IpUtil.SpecifiedDeviceMaxCount)
            {
                return StringTable.ErrorInfo_TooManyDevices;
            }
            return null;
        }
    }
}
