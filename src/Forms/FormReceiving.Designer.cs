namespace LSManagementTool.Forms
{
    partial class FormReceiving
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelReceiving;
        private System.Windows.Forms.ProgressBar progressBarReceiving;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormReceiving));
            this.labelReceiving = new System.Windows.Forms.Label();
            this.progressBarReceiving = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // labelReceiving
            // 
            resources.ApplyResources(this.labelReceiving, "labelReceiving");
            this.labelReceiving.Name = "labelReceiving";
            // 
            // progressBarReceiving
            // 
            resources.ApplyResources(this.progressBarReceiving, "progressBarReceiving");
            this.progressBarReceiving.MarqueeAnimationSpeed = 30;
            this.progressBarReceiving.Name = "progressBarReceiving";
            this.progressBarReceiving.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            // 
            // FormReceiving
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ControlBox = false;
            this.Controls.Add(this.progressBarReceiving);
            this.Controls.Add(this.labelReceiving);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormReceiving";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Shown += new System.EventHandler(this.FormReceiving_Shown);
            this.ResumeLayout(false);
        }
    }
}
