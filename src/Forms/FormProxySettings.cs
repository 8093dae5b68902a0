/*
 * Edits the ProxySettings object passed in. The constructor copies its fields into the controls,
 * and the radio buttons enable or disable the manual fields. OK checks the manual input, writes it
 * back into that same object and saves it through RegProxyUtil. The caller's object changes only
 * on a successful OK. When auto is chosen, only the mode is written, so the previous server, port,
 * user and password stay in the object.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Utilities;

namespace LSManagementTool.Forms
{
    /// <summary>
    /// Proxy settings: auto or manual server, port, user and password. OK checks the values,
    /// writes them into the object given and saves them; Cancel changes nothing.
    /// </summary>
    public partial class FormProxySettings : Form
    {
        private const int MaxServer = 80;
        private const int MaxUserAndPassword = 32;

        private readonly ProxySettings _settings;

        public FormProxySettings(ProxySettings settings)
        {
            InitializeComponent();
            _settings = settings;

            // Any mode other than manual is shown as auto.
            radioButtonManual.Checked = settings.mode == ProxySettings.Mode.manual;
            radioButtonAuto.Checked = !radioButtonManual.Checked;
            textBoxServer.Text = settings.server;
            textBoxPort.Text = settings.port.ToString();
            textBoxUser.Text = settings.user;
            textBoxPassword.Text = settings.password;
            // Called directly so the enabled state matches the mode even if no CheckedChanged
            // event fires while the values are set.
            SetManualEnabled();
        }

        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            SetManualEnabled();
        }

        private void SetManualEnabled()
        {
            var manual = radioButtonManual.Checked;
            labelServer.Enabled = textBoxServer.Enabled = manual;
            labelPort.Enabled = textBoxPort.Enabled = manual;
            labelUser.Enabled = textBoxUser.Enabled = manual;
            labelPassword.Enabled = textBoxPassword.Enabled = manual;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            var manual = radioButtonManual.Checked;
            // Stays 0 in auto mode, where it is never written.
            int port = 0;
            if (manual)
            {
                // The || chain stops at the first field that fails, so only one message appears
                // and focus goes to that field. The server must be 1 to 80 characters, and the
                // port must parse and pass IsValidPort. User and password may be empty.
                if (!Check(textBoxServer.Text.Length >= 1 && textBoxServer.Text.Length <= MaxServer, labelServer, textBoxServer)
                    || !Check(int.TryParse(textBoxPort.Text, out port) && RegProxyUtil.IsValidPort(port), labelPort, textBoxPort)
                    || !Check(IsAsciiUpTo32(textBoxUser.Text), labelUser, textBoxUser)
                    || !Check(IsAsciiUpTo32(textBoxPassword.Text), labelPassword, textBoxPassword))
                {
                    return;
                }
            }

            _settings.mode = manual ? ProxySettings.Mode.manual : ProxySettings.Mode.auto;
            if (manual)
            {
                _settings.server = textBoxServer.Text;
                _settings.port = port;
                _settings.user = textBoxUser.Text;
                _settings.password = textBoxPassword.Text;
            }
            RegProxyUtil.SaveRegProxySettings(_settings);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Shows the invalid-value message naming the field's label when valid is false.
        /// </summary>
        private bool Check(bool valid, Label label, TextBox box)
        {
            if (valid) return true;
            // The format comes from this form's resources and takes the label text without its
            // trailing colon, so "Port:" becomes "Port".
            var format = new ComponentResourceManager(typeof(FormProxySettings)).GetString("ErrorInvalidValue");
            ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, string.Format(format, label.Text.TrimEnd(':')));
            box.Focus();
            return false;
        }

        private static bool IsAsciiUpTo32(string text)
        {
            // An empty string passes. The range 0x20 to 0x7E is printable ASCII, and it includes
            // the space.
            return text.Length <= MaxUserAndPassword && text.All(c => c >= 0x20 && c <= 0x7E);
        }
    }
}
