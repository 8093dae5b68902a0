using System;
using System.Windows.Forms;

namespace LSManagementTool.Forms
{
    /// <summary>
    /// The licence agreement: Agree closes with OK, Disagree (or closing the window) with Cancel.
    /// </summary>
    public partial class FormEula : Form
    {
        public FormEula()
        {
            InitializeComponent();
            // The resource text uses CR LF; Mono's text box wraps such text wrongly.
            textBoxEula.Text = textBoxEula.Text.Replace("\r\n", Environment.NewLine);
        }
    }
}
