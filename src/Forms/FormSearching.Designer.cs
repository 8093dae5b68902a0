namespace LSManagementTool.Forms
{
    partial class FormSearching
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar progressBarSearching;
        private System.Windows.Forms.Timer timerSearching;
        private System.Windows.Forms.Label labelSearching;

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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSearching));
            this.progressBarSearching = new System.Windows.Forms.ProgressBar();
            this.timerSearching = new System.Windows.Forms.Timer(this.components);
            this.labelSearching = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBarSearching
            // 
            resources.ApplyResources(this.progressBarSearching, "progressBarSearching");
            this.progressBarSearching.Name = "progressBarSearching";
            // 
            // timerSearching
            // 
            this.timerSearching.Tick += new System.EventHandler(this.timer_TickAsync);
            // 
            // labelSearching
            // 
            resources.ApplyResources(this.labelSearching, "labelSearching");
            this.labelSearching.Name = "labelSearching";
            // 
            // FormSearching
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ControlBox = false;
            this.Controls.Add(this.labelSearching);
            this.Controls.Add(this.progressBarSearching);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSearching";
            this.ShowIcon = false;
            this.Shown += new System.EventHandler(this.FormSearching_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
