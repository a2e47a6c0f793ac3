/*
 * Version dialog built entirely in code, with no designer file. It shows the logo,
 * LogPrefix.AppName and the executing assembly's version. Its single OK button carries
 * DialogResult.OK and is the AcceptButton, so a click or Enter closes it. FormMain disposes it
 * after ShowDialog.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using IPHornV2Updater.Properties;

namespace IPHornV2Updater
{
    /// <summary>
    /// The version dialog that the main window's context menu opens: logo, name and version.
    /// </summary>
    class FormVersion : Form
    {
        public FormVersion()
        {
            var logo = new PictureBox
            {
                Image = Resources.VersionLogoWhiteBackground,
                Location = new Point(12, 12),
                Size = new Size(64, 64),
                SizeMode = PictureBoxSizeMode.Zoom,
            };
            var name = new Label { Name = "labelName", Text = LogPrefix.AppName, Location = new Point(88, 20), AutoSize = true };
            var version = new Label
            {
                Name = "labelVersion",
                Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version,
                Location = new Point(88, 48),
                AutoSize = true,
            };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(196, 88), Size = new Size(80, 26) };
            Controls.AddRange(new Control[] { logo, name, version, ok });
            AcceptButton = ok;
            ClientSize = new Size(288, 126);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Resources.StringMenuItemShowVersionInfomation;
        }
    }
}
