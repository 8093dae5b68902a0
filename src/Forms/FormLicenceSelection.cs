/*
 * Lets the user supply activation data for a list of devices, either as a licence file or as typed
 * activation codes, and checks it with the server before the dialog may close with OK. Pressing OK
 * runs CheckLicenseData, which validates the input, calls ServerController.ActivationCodeCheck and
 * passes the answer to ServerResult. Any of these steps can clear _isCloseOk, and only if it stays
 * true does the handler set DialogResult.OK. The caller then reads the public fields for the
 * encoded file or code list, the server status and message, and the network password. Error files
 * returned by the server are decoded and saved so the error dialog can link to them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using LSManagementTool.Strings;
using LSManagementTool.Utilities;

namespace LSManagementTool.Forms
{
    public class FormLicenceSelection : Form
    {
        private readonly List<LsDevice> _listDevice;
        /// <summary>
        /// Defaults to FromFile (0), which matches the licence-file radio button being checked by
        /// the designer and the constructor enabling the file controls.
        /// </summary>
        private SelectionType _selectionType;
        /// <summary>
        /// Cleared by any failed check during one OK press; buttonOK_Click resets it to true at the
        /// start of each attempt.
        /// </summary>
        private bool _isCloseOk = true;

        /// <summary>
        /// Base64 of the licence file's text as ASCII bytes, sent to the server as is.
        /// </summary>
        public string ActivationCodeFile;
        /// <summary>
        /// Non-empty lines of the code box, each already matched against the code format.
        /// </summary>
        public List<string> ActivationCodeData;

        /// <summary>
        /// Stays -1 until a server answer with a status arrives, and is also -1 when the answer
        /// carries no status.
        /// </summary>
        public int ServerResultStatus = -1;
        public string ServerResultMessage = string.Empty;
        /// <summary>
        /// Copied from the password box only when the server answers Success.
        /// </summary>
        public string NetworkdevicePassword = string.Empty;

        private IContainer components;
        private CustomTextBox textBoxPassword;
        private Label labelPassword;
        private TextBox textBoxCode;
        private RadioButton radioButtonCode;
        private RadioButton radioButtonLicenceFile;
        private Button buttonOK;
        private Button buttonCancel;
        private TextBox textBoxFilePath;
        private Label labelNote;
        private Button buttonBrowseFile;
        private Label labelLicence;
        
        public FormLicenceSelection(List<LsDevice> listSelDevice)
        {
            InitializeComponent();
            _listDevice = listSelDevice;
            ChangeLicenceGui(true);
            textBoxFilePath.Focus();
            // All returns true for an empty list too, so with no devices the password controls are
            // disabled as well.
            if (_listDevice.All(x => x.ConnectIf == ConnectInterface.Usb))
            {
                labelPassword.Enabled = false;
                textBoxPassword.Enabled = false;
            }
        }

        private void buttonBrowseFile_Click(object sender, EventArgs e)
        {
            using (var fileDialog = new OpenFileDialog())
            {
                fileDialog.FilterIndex = 1;
                fileDialog.RestoreDirectory = true;
                fileDialog.Filter = "License files (*.lic)|*.lic|All files (*.*)|*.*";
                fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (fileDialog.ShowDialog() != DialogResult.OK) return;
                textBoxFilePath.Text = fileDialog.FileName;
            }
        }

        /// <summary>
        /// True enables the file path and browse controls; false enables the code box and note.
        /// Focus moves to whichever input became active.
        /// </summary>
        private void ChangeLicenceGui(bool bFlag)
        {
            textBoxFilePath.Enabled = bFlag;
            buttonBrowseFile.Enabled = bFlag;
            textBoxCode.Enabled = !bFlag;
            labelNote.Enabled = !bFlag;
            if (bFlag) textBoxFilePath.Focus();
            if (!bFlag) textBoxCode.Focus();
        }

        private void radioButtonLicenceFile_Click(object sender, EventArgs e)
        {
            ChangeLicenceGui(true);
            _selectionType = SelectionType.FromFile;
        }

        private void radioButtonCode_Click(object sender, EventArgs e)
        {
            ChangeLicenceGui(false);
            _selectionType = SelectionType.FromCode;
        }

        /// <summary>
        /// The handler sets DialogResult.OK itself only when the entry was accepted, so the form
        /// closes only then. The flag must be reset first so that only failures from this attempt
        /// block the close.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            _isCloseOk = true;
            Cursor = Cursors.WaitCursor;

            CheckLicenseData();
            // On failure, empties whichever input matches the current selection so the user can
            // enter it again.
            ClearInvalidData(_isCloseOk);
            // Nothing else closes the dialog with OK. The designer gives buttonOK no DialogResult,
            // so this assignment is what ends ShowDialog.
            if (_isCloseOk) DialogResult = DialogResult.OK;

            Cursor = Cursors.Default;
        }

        private void ClearInvalidData(bool bFlag)
        {
            if (bFlag) return;
            switch (_selectionType)
            {
                case SelectionType.FromFile:
                    textBoxFilePath.Clear();
                    textBoxFilePath.Focus();
                    break;
                case SelectionType.FromCode:
                    textBoxCode.Clear();
                    textBoxCode.Focus();
                    break;
            }
        }

        /// <summary>
        /// Each failure shows a message and clears _isCloseOk before returning, so ServerResult is
        /// reached only when the input passed the local checks.
        /// </summary>
        private void CheckLicenseData()
        {
            var title = StringTable.FormTitle_Error;
            var file = textBoxFilePath.Text;
            Tuple<ResponseItemData, ServerControllerStatus> checkAictuteResult;

            switch (_selectionType)
            {
                case SelectionType.FromFile:
                    if (string.IsNullOrEmpty(file))
                    {
                        ErrorMessage.ShowErrorMessage(title, StringTable.TipInfo_NoLicenceFile);
                        _isCloseOk = false;
                        return;
                    }

                    // The file state decides the path. A missing file reports the same message as
                    // an empty path, and a wrong format or non-text content reports an
                    // unrecognised file. Any other state sends the content to the server.
                    var fileRead = FileUtil.FileRead(file, 100);
                    switch (fileRead.Item1)
                    {
                        case FileUtil.FileState.ErrorNotExist:
                            ErrorMessage.ShowErrorMessage(title, StringTable.TipInfo_NoLicenceFile);
                            _isCloseOk = false;
                            return;
                        case FileUtil.FileState.IncorrectFormat:
                        case FileUtil.FileState.NotText:
                            ErrorMessage.ShowErrorMessage(title, StringTable.TipInfo_NotRecognisedFile);
                            _isCloseOk = false;
                            return;
                        default:
                            ActivationCodeFile = Convert.ToBase64String(Encoding.ASCII.GetBytes(fileRead.Item2));
                            checkAictuteResult = ServerController.ActivationCodeCheck(_listDevice, ActivationCodeFile);
                            Task.WhenAll();
                            break;
                    }
                    break;
                case SelectionType.FromCode:
                    // Splitting on both "\r\n" and "\n" handles either line ending. For example,
                    // "A\r\nB\nC\n" gives A, B, C and a trailing empty entry, which the filter
                    // drops.
                    ActivationCodeData =
                        textBoxCode.Text.Split(new[] {Environment.NewLine, "\n"}, StringSplitOptions.None)
                            .Where(x => !string.IsNullOrEmpty(x)).ToList();
                    if (!ActivationCodeData.Any())
                    {
                        _isCloseOk = false;
                        ErrorMessage.ShowErrorMessage(title, StringTable.TipInfo_IncorrectCodeFormat);
                        return;
                    }
                    foreach (var data in ActivationCodeData)
                    {
                        if (!AnalysisCodeData(data))
                        {
                            _isCloseOk = false;
                            ErrorMessage.ShowErrorMessage(title, StringTable.TipInfo_IncorrectCodeFormat);
                            textBoxCode.Clear();
                            return;
                        }
                    }
                    checkAictuteResult = ServerController.ActivationCodeCheck(_listDevice, ActivationCodeData);
                    Task.WhenAll();
                    break;
                default:
                    return;
            }

            // When the server supplies no status, -1 is stored.
            ServerResultStatus = checkAictuteResult.Item1.Status ?? -1;
            ServerResult(checkAictuteResult);
        }

        /// <summary>
        /// Only InvalidCodeError, MultipleTypePackage and CodeFileError clear _isCloseOk. After the
        /// other error statuses the flag stays true, so the licence dialog still closes with OK
        /// once the message is dismissed. AccsessError and InvalidCodeHightError pass bExit, so
        /// dismissing their message exits the application.
        /// </summary>
        private void ServerResult(Tuple<ResponseItemData, ServerControllerStatus> checkAictuteResult)
        {
            switch (checkAictuteResult.Item2)
            {
                case ServerControllerStatus.Success:
                    ServerResultMessage = checkAictuteResult.Item1.Message;
                    NetworkdevicePassword = textBoxPassword.Text;
                    break;
                case ServerControllerStatus.UnknounError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, checkAictuteResult.Item1.Message);
                    break;
                case ServerControllerStatus.AccsessError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, checkAictuteResult.Item1.Message, true);
                    break;
                case ServerControllerStatus.InputError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, checkAictuteResult.Item1.Message);
                    break;
                case ServerControllerStatus.TempIdError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, checkAictuteResult.Item1.Message);
                    break;
                case ServerControllerStatus.InvalidCodeError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, checkAictuteResult.Item1.Message);
                    _isCloseOk = false;
                    break;
                case ServerControllerStatus.InvalidCodeHightError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, checkAictuteResult.Item1.Message, true);
                    break;
                case ServerControllerStatus.MultipleTypePackage:
                    // The link flags show only links whose file was actually written.
                    var codeDeviceFlag = SaveErrorFiles(checkAictuteResult.Item1);
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, checkAictuteResult.Item1.Message,
                        bCodeLink: codeDeviceFlag.Item1, bDeviceLink: codeDeviceFlag.Item2);
                    _isCloseOk = false;
                    break;
                case ServerControllerStatus.CodeMissing:
                    var codeDeviceFlag2 = SaveErrorFiles(checkAictuteResult.Item1);
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, checkAictuteResult.Item1.Message,
                        bCodeLink: codeDeviceFlag2.Item1, bDeviceLink: codeDeviceFlag2.Item2);
                    break;
                case ServerControllerStatus.CodeFileError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, checkAictuteResult.Item1.Message);
                    _isCloseOk = false;
                    break;
                case ServerControllerStatus.NoActivateDevices:
                    var codeDeviceFlag3 = SaveErrorFiles(checkAictuteResult.Item1);
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, checkAictuteResult.Item1.Message,
                        bCodeLink: codeDeviceFlag3.Item1, bDeviceLink: codeDeviceFlag3.Item2,needscroll:true);
                    break;
                case ServerControllerStatus.ConnectionError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error,
                        StringTable.ErrorInfo_ConnectNetworkFailed);
                    break;
                case ServerControllerStatus.InternalError:
                    ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error,StringTable.Status_InternalErr);
                    break;
                case ServerControllerStatus.ActivationIdError:
                case ServerControllerStatus.NeedRecovery:
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes both error files from the server answer and reports, per file, whether it was
        /// saved. That result drives whether the matching link in the error dialog is visible.
        /// </summary>
        private Tuple<bool, bool> SaveErrorFiles(ResponseItemData checkAictuteResult)
        {
            ServerResultStatus = checkAictuteResult.Status ?? -1;
            var codeFlag = SaveErrorFileFromServer(checkAictuteResult.CodeErrorFile,
                AppInfo.GetCodeErrorFilePath());
            var deviceFlag = SaveErrorFileFromServer(checkAictuteResult.DeviceErrorFile,
                AppInfo.GetDeviceErrorFilePath());
            return new Tuple<bool, bool>(codeFlag, deviceFlag);
        }

        private static bool SaveErrorFileFromServer(string errorFile, string filePath)
        {
            // A null field means the server sent no such file; it returns false and shows no link.
            if (errorFile == null) return false;
            try
            {
                // The field is Base64 of UTF-8 text. Bad Base64 or any IO failure lands in the
                // catch, which shows the message, logs it and returns false.
                var errorFileData = Encoding.UTF8.GetString(Convert.FromBase64String(errorFile));
                DirectoryUtils.SafeCreateDirectory(Path.GetDirectoryName(filePath));
                // Passes a UTF-8 encoding set to emit a byte-order mark.
                using (var writer = new FileWriter(filePath, new UTF8Encoding(true) ))
                {
                    writer.WriteData(errorFileData);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage.ShowErrorMessage(StringTable.FormTitle_Error, ex.Message);
                LogTrace.TraceLog(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts exactly 20 digits, or five groups of four digits joined by hyphens.
        /// "12345678901234567890" and "1234-5678-9012-3456-7890" pass, while "1234 5678 9012 3456
        /// 7890" or a line with surrounding spaces fails.
        /// </summary>
        private bool AnalysisCodeData(string strCode)
        {
            var reg = new Regex("^[0-9]{20}$|^[0-9]{4}-[0-9]{4}-[0-9]{4}-[0-9]{4}-[0-9]{4}$");
            return reg.Match(strCode).Success;
        }

        private void FormLicenceSelection_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is set in the designer, so Escape reaches this handler even while a child
            // control has focus.
            if (e.KeyCode == Keys.Escape)
                Close();
        }

        private void FormLicenceSelection_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Keeps the dialog open when it is closing with OK but the last check failed.
            if (DialogResult == DialogResult.OK && !_isCloseOk)
            {
                e.Cancel = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(FormLicenceSelection));
            textBoxPassword = new CustomTextBox();
            labelPassword = new Label();
            textBoxCode = new TextBox();
            radioButtonCode = new RadioButton();
            radioButtonLicenceFile = new RadioButton();
            buttonOK = new Button();
            buttonCancel = new Button();
            textBoxFilePath = new TextBox();
            labelNote = new Label();
            buttonBrowseFile = new Button();
            labelLicence = new Label();
            SuspendLayout();
            // 
            // textBoxPassword
            // 
            resources.ApplyResources(textBoxPassword, "textBoxPassword");
            textBoxPassword.Name = "textBoxPassword";
            // 
            // labelPassword
            // 
            resources.ApplyResources(labelPassword, "labelPassword");
            labelPassword.Name = "labelPassword";
            // 
            // textBoxCode
            // 
            textBoxCode.AcceptsReturn = true;
            textBoxCode.BackColor = SystemColors.Window;
            resources.ApplyResources(textBoxCode, "textBoxCode");
            textBoxCode.Name = "textBoxCode";
            // 
            // radioButtonCode
            // 
            resources.ApplyResources(radioButtonCode, "radioButtonCode");
            radioButtonCode.Name = "radioButtonCode";
            radioButtonCode.TabStop = true;
            radioButtonCode.UseVisualStyleBackColor = true;
            radioButtonCode.Click += radioButtonCode_Click;
            // 
            // radioButtonLicenceFile
            // 
            radioButtonLicenceFile.AllowDrop = true;
            resources.ApplyResources(radioButtonLicenceFile, "radioButtonLicenceFile");
            radioButtonLicenceFile.Checked = true;
            radioButtonLicenceFile.Name = "radioButtonLicenceFile";
            radioButtonLicenceFile.TabStop = true;
            radioButtonLicenceFile.UseVisualStyleBackColor = true;
            radioButtonLicenceFile.Click += radioButtonLicenceFile_Click;
            // 
            // buttonOK
            // 
            resources.ApplyResources(buttonOK, "buttonOK");
            buttonOK.Name = "buttonOK";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += buttonOK_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(buttonCancel, "buttonCancel");
            buttonCancel.Name = "buttonCancel";
            buttonCancel.UseVisualStyleBackColor = true;
            // 
            // textBoxFilePath
            // 
            resources.ApplyResources(textBoxFilePath, "textBoxFilePath");
            textBoxFilePath.Name = "textBoxFilePath";
            // 
            // labelNote
            // 
            resources.ApplyResources(labelNote, "labelNote");
            labelNote.Name = "labelNote";
            // 
            // buttonBrowseFile
            // 
            resources.ApplyResources(buttonBrowseFile, "buttonBrowseFile");
            buttonBrowseFile.Name = "buttonBrowseFile";
            buttonBrowseFile.UseVisualStyleBackColor = true;
            buttonBrowseFile.Click += buttonBrowseFile_Click;
            // 
            // labelLicence
            // 
            resources.ApplyResources(labelLicence, "labelLicence");
            labelLicence.Name = "labelLicence";
            // 
            // FormLicenceSelection
            // 
            AcceptButton = buttonOK;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(labelLicence);
            Controls.Add(buttonBrowseFile);
            Controls.Add(textBoxPassword);
            Controls.Add(labelPassword);
            Controls.Add(textBoxCode);
            Controls.Add(radioButtonCode);
            Controls.Add(radioButtonLicenceFile);
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            Controls.Add(textBoxFilePath);
            Controls.Add(labelNote);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormLicenceSelection";
            ShowIcon = false;
            FormClosing += FormLicenceSelection_FormClosing;
            KeyDown += FormLicenceSelection_KeyDown;
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// The numeric values matter: FromFile is 0, the default of the _selectionType field.
        /// </summary>
        private enum SelectionType
        {
            FromFile = 0,
            FromCode = 1
        }
    }

    public class CustomTextBox : TextBox
    {
        /// <summary>
        /// A dropped message never reaches the base TextBox, so its default handling never runs.
        /// The password can't be copied out or pasted in by keyboard, mouse or context menu; all
        /// other messages pass through unchanged.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg != 0x007B //WM_CONTEXTMENU, Suppress context menu.
                && m.Msg != 0x0301 //WM_COPY, Suppress Ctrl+C
                && m.Msg != 0x0302) //WM_PASTE, Suppress Shift+Ins and rightclick and Ctrl+V
            {
                base.WndProc(ref m);
            }
        }
    }


}
