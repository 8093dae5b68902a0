namespace LSManagementTool.Forms
{
    partial class FormEula
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelEula;
        private System.Windows.Forms.TextBox textBoxEula;
        private System.Windows.Forms.Button buttonAgree;
        private System.Windows.Forms.Button buttonDisagree;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormEula));
            this.labelEula = new System.Windows.Forms.Label();
            this.textBoxEula = new System.Windows.Forms.TextBox();
            this.buttonAgree = new System.Windows.Forms.Button();
            this.buttonDisagree = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labelEula
            // 
            resources.ApplyResources(this.labelEula, "labelEula");
            this.labelEula.Name = "labelEula";
            // 
            // textBoxEula
            // 
            resources.ApplyResources(this.textBoxEula, "textBoxEula");
            this.textBoxEula.BackColor = System.Drawing.SystemColors.Window;
            this.textBoxEula.Name = "textBoxEula";
            this.textBoxEula.ReadOnly = true;
            // 
            // buttonAgree
            // 
            resources.ApplyResources(this.buttonAgree, "buttonAgree");
            this.buttonAgree.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonAgree.Name = "buttonAgree";
            this.buttonAgree.UseVisualStyleBackColor = true;
            // 
            // buttonDisagree
            // 
            resources.ApplyResources(this.buttonDisagree, "buttonDisagree");
            this.buttonDisagree.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonDisagree.Name = "buttonDisagree";
            this.buttonDisagree.UseVisualStyleBackColor = true;
            // 
            // FormEula
            // 
            this.AcceptButton = this.buttonAgree;
            this.CancelButton = this.buttonDisagree;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.buttonDisagree);
            this.Controls.Add(this.buttonAgree);
            this.Controls.Add(this.textBoxEula);
            this.Controls.Add(this.labelEula);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormEula";
            this.ShowIcon = false;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
