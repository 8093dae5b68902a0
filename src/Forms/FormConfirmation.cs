/*
 * Shows a message in a read-only box and asks the user to confirm. Closing any way other than the
 * activate button sends a cancel through ServerController.SendActivateCancel. The outcome of that
 * call is kept in status and serverMessage for the caller to read after the dialog closes.
 */
using System;
using System.Windows.Forms;

namespace LSManagementTool.Forms {
    public partial class FormConfirmation : Form {
        /// <summary>
        /// Stays InternalError unless a cancel was sent while closing.
        /// </summary>
        internal ServerControllerStatus status = ServerControllerStatus.InternalError;
        internal string serverMessage = string.Empty;

        // You can call this form from any parent form with message.
        public FormConfirmation(string message) {
            InitializeComponent();
            ShowConfirmationInfo(message);
        }

        // Show messages on Confirmation Pop-up screen.
        private void ShowConfirmationInfo(string message) {
            textBoxConfirmationInfo.Text = message;
        }

        private void buttonCancel_Click(object sender, EventArgs e) {
            this.DialogResult = DialogResult.Cancel;
        }

        private void buttonActivate_Click(object sender, EventArgs e) {
            this.DialogResult = DialogResult.OK;
        }

        private void FormConfirmation_FormClosing(object sender, FormClosingEventArgs e) {
            if (this.DialogResult == DialogResult.OK) {
                return;
            }
            // Runs on any close that leaves DialogResult other than OK, such as the Cancel button
            // or the title-bar close box.
            var result = ServerController.SendActivateCancel();
            status = result.Item2;
            serverMessage = result.Item1.Message ?? string.Empty;
        }
    }
}
