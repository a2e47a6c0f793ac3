namespace IPHornV2Updater
{
    partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.labelIPAddress = new System.Windows.Forms.Label();
            this.textBoxIPAddress = new System.Windows.Forms.TextBox();
            this.labelHttpPort = new System.Windows.Forms.Label();
            this.textBoxHttpPort = new System.Windows.Forms.TextBox();
            this.labelUserName = new System.Windows.Forms.Label();
            this.textBoxUserName = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.checkBoxMigration = new System.Windows.Forms.CheckBox();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.labelStep = new System.Windows.Forms.Label();
            this.progressBarTotal = new System.Windows.Forms.ProgressBar();
            this.progressBarStep = new System.Windows.Forms.ProgressBar();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            this.menuItemShowVersionInfomation = new System.Windows.Forms.ToolStripMenuItem();
            this.SuspendLayout();
            //
            // labelIPAddress
            //
            this.labelIPAddress.Location = new System.Drawing.Point(12, 15);
            this.labelIPAddress.Name = "labelIPAddress";
            this.labelIPAddress.Size = new System.Drawing.Size(120, 20);
            resources.ApplyResources(this.labelIPAddress, "labelIPAddress");
            //
            // textBoxIPAddress
            //
            this.textBoxIPAddress.Location = new System.Drawing.Point(140, 12);
            this.textBoxIPAddress.Name = "textBoxIPAddress";
            this.textBoxIPAddress.Size = new System.Drawing.Size(180, 20);
            this.textBoxIPAddress.TabIndex = 0;
            //
            // labelHttpPort
            //
            this.labelHttpPort.Location = new System.Drawing.Point(12, 45);
            this.labelHttpPort.Name = "labelHttpPort";
            this.labelHttpPort.Size = new System.Drawing.Size(120, 20);
            resources.ApplyResources(this.labelHttpPort, "labelHttpPort");
            //
            // textBoxHttpPort
            //
            this.textBoxHttpPort.Location = new System.Drawing.Point(140, 42);
            this.textBoxHttpPort.Name = "textBoxHttpPort";
            this.textBoxHttpPort.Size = new System.Drawing.Size(80, 20);
            this.textBoxHttpPort.TabIndex = 1;
            this.textBoxHttpPort.Text = "80";
            //
            // labelUserName
            //
            this.labelUserName.Location = new System.Drawing.Point(12, 75);
            this.labelUserName.Name = "labelUserName";
            this.labelUserName.Size = new System.Drawing.Size(120, 20);
            resources.ApplyResources(this.labelUserName, "labelUserName");
            //
            // textBoxUserName
            //
            this.textBoxUserName.Location = new System.Drawing.Point(140, 72);
            this.textBoxUserName.Name = "textBoxUserName";
            this.textBoxUserName.Size = new System.Drawing.Size(180, 20);
            this.textBoxUserName.TabIndex = 2;
            //
            // labelPassword
            //
            this.labelPassword.Location = new System.Drawing.Point(12, 105);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new System.Drawing.Size(120, 20);
            resources.ApplyResources(this.labelPassword, "labelPassword");
            //
            // textBoxPassword
            //
            this.textBoxPassword.Location = new System.Drawing.Point(140, 102);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new System.Drawing.Size(180, 20);
            this.textBoxPassword.TabIndex = 3;
            //
            // checkBoxMigration
            //
            this.checkBoxMigration.Checked = true;
            this.checkBoxMigration.Location = new System.Drawing.Point(140, 132);
            this.checkBoxMigration.Name = "checkBoxMigration";
            this.checkBoxMigration.Size = new System.Drawing.Size(240, 22);
            this.checkBoxMigration.TabIndex = 4;
            resources.ApplyResources(this.checkBoxMigration, "checkBoxMigration");
            this.checkBoxMigration.CheckedChanged += new System.EventHandler(this.checkBoxMigration_CheckedChanged);
            //
            // buttonUpdate
            //
            this.buttonUpdate.Location = new System.Drawing.Point(140, 162);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(120, 28);
            this.buttonUpdate.TabIndex = 5;
            resources.ApplyResources(this.buttonUpdate, "buttonUpdate");
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            //
            // labelStep
            //
            this.labelStep.Location = new System.Drawing.Point(12, 202);
            this.labelStep.Name = "labelStep";
            this.labelStep.Size = new System.Drawing.Size(396, 20);
            //
            // progressBarTotal
            //
            this.progressBarTotal.Location = new System.Drawing.Point(12, 226);
            this.progressBarTotal.Maximum = (int)TotalProgress.totalSteps;
            this.progressBarTotal.Name = "progressBarTotal";
            this.progressBarTotal.Size = new System.Drawing.Size(396, 20);
            //
            // progressBarStep
            //
            this.progressBarStep.Location = new System.Drawing.Point(12, 252);
            this.progressBarStep.Name = "progressBarStep";
            this.progressBarStep.Size = new System.Drawing.Size(396, 20);
            //
            // contextMenuStrip
            //
            this.contextMenuStrip.Items.Add(this.menuItemShowVersionInfomation);
            this.contextMenuStrip.Name = "contextMenuStrip";
            //
            // menuItemShowVersionInfomation
            //
            this.menuItemShowVersionInfomation.Name = "menuItemShowVersionInfomation";
            this.menuItemShowVersionInfomation.Text = Properties.Resources.StringMenuItemShowVersionInfomation;
            this.menuItemShowVersionInfomation.Click += new System.EventHandler(this.menuItemShowVersionInfomation_Click);
            //
            // FormMain
            //
            this.ContextMenuStrip = this.contextMenuStrip;
            this.ClientSize = new System.Drawing.Size(420, 286);
            this.Controls.Add(this.labelIPAddress);
            this.Controls.Add(this.textBoxIPAddress);
            this.Controls.Add(this.labelHttpPort);
            this.Controls.Add(this.textBoxHttpPort);
            this.Controls.Add(this.labelUserName);
            this.Controls.Add(this.textBoxUserName);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.checkBoxMigration);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.labelStep);
            this.Controls.Add(this.progressBarTotal);
            this.Controls.Add(this.progressBarStep);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            resources.ApplyResources(this, "$this");
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label labelIPAddress;
        private System.Windows.Forms.TextBox textBoxIPAddress;
        private System.Windows.Forms.Label labelHttpPort;
        private System.Windows.Forms.TextBox textBoxHttpPort;
        private System.Windows.Forms.Label labelUserName;
        private System.Windows.Forms.TextBox textBoxUserName;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.CheckBox checkBoxMigration;
        private System.Windows.Forms.Button buttonUpdate;
        private System.Windows.Forms.Label labelStep;
        private System.Windows.Forms.ProgressBar progressBarTotal;
        private System.Windows.Forms.ProgressBar progressBarStep;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem menuItemShowVersionInfomation;
    }
}
