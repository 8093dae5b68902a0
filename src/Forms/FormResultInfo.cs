/*
 * Shows a fixed dialog with a caption and read-only text, both taken from the constructor; the OK
 * button, which is also the Enter-key accept button, closes it.
 */
using System;
using System.Windows.Forms;

namespace LSManagementTool.Forms
{
    public partial class FormResultInfo : Form
    {
        public FormResultInfo(string strTitle, string strContent)
        {
            InitializeComponent();

            Text = strTitle;
            textBoxContent.Text = strContent;
        }

        public sealed override string Text
        {
            get => base.Text;
            set => base.Text = value;
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
