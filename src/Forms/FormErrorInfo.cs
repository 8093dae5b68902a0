/*
 * Shows a modal error dialog with the system error icon, a message and up to two links to saved
 * error report files. ErrorMessage.ShowErrorMessage builds a FormErrorInfo, shows it with
 * ShowDialog and disposes it once it closes. The constructor chooses between the fixed label and a
 * read-only text box for the message. With bExit set, the FormClosed handler ends the application
 * as soon as the dialog closes, whichever way it was closed.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Utilities;

namespace LSManagementTool.Forms
{
    public class FormErrorInfo : Form
    {
        /// <summary>
        /// Set once in the constructor; read only by FormErrorInfo_FormClosed.
        /// </summary>
        private readonly bool _exit;

        private IContainer components;
        private Button buttonOK;
        private Label labelErrorInfo;
        private LinkLabel linkLabelCodeError;
        private LinkLabel linkLabelDeviceError;
        private PictureBox pictureBox1;
        private TextBox textBoxConfirmationErrorInfo;

        public FormErrorInfo(string strTitle, string strErrorInfo, bool bExit = false, bool bCodeLink = false, bool bDeviceLink = false,bool needscroll=false)
        {
            InitializeComponent();
            #region set icon to the picture box to draw the image
            // The error icon is painted once into a bitmap the size of the picture box. The
            // Graphics is released right after drawing, but the bitmap stays with the picture box
            // until Dispose frees it.
            var errorImage = new Bitmap(pictureBox1.Width, pictureBox1.Height);
            var errorGraphics = Graphics.FromImage(errorImage);
            errorGraphics.DrawIcon(SystemIcons.Error, 0, 0);
            errorGraphics.Dispose();
            pictureBox1.Image = errorImage;
            #endregion

            Text = strTitle;
            _exit = bExit;
            labelErrorInfo.Text = strErrorInfo; 

            linkLabelCodeError.Visible = bCodeLink;
            // Each link's data is attached even when the link is hidden. It is the same path that
            // FormLicenceSelection writes the decoded server error file to, so a visible link
            // always opens the file just saved.
            linkLabelCodeError.Links.Add(0, linkLabelCodeError.Text.Length, AppInfo.GetCodeErrorFilePath());
            linkLabelDeviceError.Visible = bDeviceLink;
            linkLabelDeviceError.Links.Add(0, linkLabelDeviceError.Text.Length, AppInfo.GetDeviceErrorFilePath());

            buttonOK.Text = bExit ? StringTable.ButtonExist : StringTable.Button_OK;
            // The label is hidden and the same text goes into the read-only text box, which holds
            // the message in place of the label.
            if (needscroll)
            {
                labelErrorInfo.Visible = false;
                textBoxConfirmationErrorInfo.Text = strErrorInfo;
                textBoxConfirmationErrorInfo.Visible = true;
            }
        }

        /// <summary>
        /// Sealed so that assigning Text in the constructor can't reach an override in a derived
        /// class before that class is constructed.
        /// </summary>
        public sealed override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        private void FormErrorInfo_FormClosed(object sender, FormClosedEventArgs e)
        {
            // With bExit set, closing this dialog in any way ends the whole application, not just
            // the dialog.
            if (_exit) Application.Exit();
        }

        private void linkLabelCodeError_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Marks the clicked link as visited, then hands the stored path to the shell, which
            // opens the file in the program associated with its type. A null or empty path does
            // nothing.
            linkLabelCodeError.Links[linkLabelCodeError.Links.IndexOf(e.Link)].Visited = true;
            var target = e.Link.LinkData as string;
            if (string.IsNullOrEmpty(target)) return;
            Process.Start(target);
        }

        private void linkLabelDeviceError_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            linkLabelDeviceError.Links[linkLabelDeviceError.Links.IndexOf(e.Link)].Visited = true;
            var target = e.Link.LinkData as string;
            if (string.IsNullOrEmpty(target)) return;
            Process.Start(target);
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
            {
                // The bitmap built in the constructor isn't tracked by components, so it has to be
                // disposed here explicitly.
                pictureBox1.Image?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(FormErrorInfo));
            buttonOK = new Button();
            labelErrorInfo = new Label();
            linkLabelCodeError = new LinkLabel();
            linkLabelDeviceError = new LinkLabel();
            pictureBox1 = new PictureBox();
            textBoxConfirmationErrorInfo = new TextBox();
            ((ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            // 
            // buttonOK
            // 
            buttonOK.DialogResult = DialogResult.OK;
            resources.ApplyResources(buttonOK, "buttonOK");
            buttonOK.Name = "buttonOK";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += buttonOK_Click;
            // 
            // labelErrorInfo
            // 
            resources.ApplyResources(labelErrorInfo, "labelErrorInfo");
            labelErrorInfo.Name = "labelErrorInfo";
            // 
            // linkLabelCodeError
            // 
            resources.ApplyResources(linkLabelCodeError, "linkLabelCodeError");
            linkLabelCodeError.Name = "linkLabelCodeError";
            linkLabelCodeError.TabStop = true;
            linkLabelCodeError.LinkClicked += linkLabelCodeError_LinkClicked;
            // 
            // linkLabelDeviceError
            // 
            resources.ApplyResources(linkLabelDeviceError, "linkLabelDeviceError");
            linkLabelDeviceError.Name = "linkLabelDeviceError";
            linkLabelDeviceError.TabStop = true;
            linkLabelDeviceError.LinkClicked += linkLabelDeviceError_LinkClicked;
            // 
            // pictureBox1
            // 
            resources.ApplyResources(pictureBox1, "pictureBox1");
            pictureBox1.Name = "pictureBox1";
            pictureBox1.TabStop = false;
            // 
            // textBoxConfirmationErrorInfo
            // 
            resources.ApplyResources(textBoxConfirmationErrorInfo, "textBoxConfirmationErrorInfo");
            textBoxConfirmationErrorInfo.Name = "textBoxConfirmationErrorInfo";
            textBoxConfirmationErrorInfo.ReadOnly = true;
            textBoxConfirmationErrorInfo.TabStop = false;
            // 
            // FormErrorInfo
            // 
            AcceptButton = buttonOK;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(textBoxConfirmationErrorInfo);
            Controls.Add(pictureBox1);
            Controls.Add(linkLabelDeviceError);
            Controls.Add(linkLabelCodeError);
            Controls.Add(labelErrorInfo);
            Controls.Add(buttonOK);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormErrorInfo";
            ShowIcon = false;
            ShowInTaskbar = false;
            FormClosed += FormErrorInfo_FormClosed;
            ((ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }

    public static class ErrorMessage
    {
        /// <summary>
        /// Blocks until the user closes the dialog; the using block then disposes the form together
        /// with its bitmap.
        /// </summary>
        public static void ShowErrorMessage(string strTitle, string strErrorInfo, bool bExit = false,
                                            bool bCodeLink = false, bool bDeviceLink = false,bool needscroll=false)
        {
            using (var formError = new FormErrorInfo(strTitle, strErrorInfo, bExit, bCodeLink, bDeviceLink,needscroll))
            {
                formError.ShowDialog();
            }
        }
    }
}
