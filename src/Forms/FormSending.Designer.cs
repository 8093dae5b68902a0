using LSManagementTool.Strings;
namespace LSManagementTool.Forms
{
	using System.ComponentModel;
	using System.Windows.Forms;

	partial class FormSending
	{
		/// <summary>
		/// 必要なデザイナー変数です。
		/// </summary>
		private IContainer components = null;

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージリソースが破棄される場合 true、破棄されない場合は false です。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			if (disposing)
			{
				m_pwCheckProcess?.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナーで生成されたコード

		/// <summary>
		/// デザイナー サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディターで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSending));
            this.buttonOK = new System.Windows.Forms.Button();
            this.label_Progress = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.listView_Result = new System.Windows.Forms.ListView();
            this.columnHeader_NodeName = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader_IPAddress = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader_SerialNo = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader_ModelName = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader_Result = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.buttonSaveLog = new System.Windows.Forms.Button();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // label_Progress
            // 
            resources.ApplyResources(this.label_Progress, "label_Progress");
            this.label_Progress.Name = "label_Progress";
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            // 
            // listView_Result
            // 
            resources.ApplyResources(this.listView_Result, "listView_Result");
            this.listView_Result.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader_NodeName,
            this.columnHeader_IPAddress,
            this.columnHeader_SerialNo,
            this.columnHeader_ModelName,
            this.columnHeader_Result});
            this.listView_Result.Name = "listView_Result";
            this.listView_Result.UseCompatibleStateImageBehavior = false;
            this.listView_Result.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader_NodeName
            // 
            resources.ApplyResources(this.columnHeader_NodeName, "columnHeader_NodeName");
            // 
            // columnHeader_IPAddress
            // 
            resources.ApplyResources(this.columnHeader_IPAddress, "columnHeader_IPAddress");
            // 
            // columnHeader_SerialNo
            // 
            resources.ApplyResources(this.columnHeader_SerialNo, "columnHeader_SerialNo");
            // 
            // columnHeader_ModelName
            // 
            resources.ApplyResources(this.columnHeader_ModelName, "columnHeader_ModelName");
            // 
            // columnHeader_Result
            // 
            resources.ApplyResources(this.columnHeader_Result, "columnHeader_Result");
            // 
            // buttonSaveLog
            // 
            resources.ApplyResources(this.buttonSaveLog, "buttonSaveLog");
            this.buttonSaveLog.Name = "buttonSaveLog";
            this.buttonSaveLog.UseVisualStyleBackColor = true;
            this.buttonSaveLog.Click += new System.EventHandler(this.buttonSaveLog_Click);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            // 
            // FormSending
            // 
            this.AcceptButton = this.buttonOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ControlBox = false;
            this.Controls.Add(this.buttonSaveLog);
            this.Controls.Add(this.listView_Result);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label_Progress);
            this.Controls.Add(this.buttonOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSending";
            this.ShowIcon = false;
            this.Load += new System.EventHandler(this.Sending_Load);
            this.Shown += new System.EventHandler(this.Sending_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Label label_Progress;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.ListView listView_Result;
		private System.Windows.Forms.ColumnHeader columnHeader_NodeName;
		private System.Windows.Forms.ColumnHeader columnHeader_IPAddress;
		private System.Windows.Forms.ColumnHeader columnHeader_ModelName;
		private System.Windows.Forms.ColumnHeader columnHeader_Result;
		private System.Windows.Forms.ColumnHeader columnHeader_SerialNo;
		private System.Windows.Forms.Button buttonSaveLog;
		private System.ComponentModel.BackgroundWorker backgroundWorker1;
	}
}
