using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using DeviceStandIn;
using IPHornV2Updater.Properties;
using Xunit;

namespace IPHornV2Updater.Tests
{
    /// <summary>The update from the main window against the device stand-in.</summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// The device listens on this port, and Update types it into the window unless a test
        /// passes another.
        /// </summary>
        const int HttpPort = 18080;
        /// <summary>
        /// xUnit builds a new instance for each test case, so every case saves into its own
        /// directory.
        /// </summary>
        readonly string saveDir = Path.Combine(Path.GetTempPath(), "device-test-" + Guid.NewGuid().ToString("N"));
        Device device;

        /// <summary>
        /// Overwrites port, save directory and reboot seconds on whatever settings the caller
        /// built, so callers only set Version, Model or FailAt.
        /// </summary>
        void StartDevice(Settings settings)
        {
            settings.Port = HttpPort;
            settings.SaveDir = saveDir;
            settings.RebootSeconds = 0;
            device = new Device(settings);
            device.Start();
        }

        public void Dispose()
        {
            // device stays null in tests that never call StartDevice, such as the second-copy and
            // version-dialog tests.
            device?.Dispose();
            if (Directory.Exists(saveDir))
            {
                Directory.Delete(saveDir, true);
            }
        }

        /// <summary>Fills the window, confirms the update, and returns the message it ends on.</summary>
        static string Update(App app, string address, string password = "admin", bool migrate = true, int port = HttpPort)
        {
            // Control lookups and edits run inside Post, on the window's thread.
            app.Post(() =>
            {
                app.Control<TextBox>("textBoxIPAddress").Text = address;
                app.Control<TextBox>("textBoxHttpPort").Text = port.ToString();
                app.Control<TextBox>("textBoxUserName").Text = "admin";
                app.Control<TextBox>("textBoxPassword").Text = password;
            });
            if (!migrate)
            {
                // Unchecking migration raises its own confirmation, which must be answered before
                // the update button is clicked.
                app.Post(() => app.Control<CheckBox>("checkBoxMigration").Checked = false);
                Assert.Equal(Resources.StringConfirmMessageUncheckMigration, App.Answer(DialogResult.Yes));
            }
            app.Post(app.Control<Button>("buttonUpdate").PerformClick);
            Assert.Equal(Resources.StringConfirmUpdateMessage, App.Answer(DialogResult.Yes));
            // The last dialog is the outcome message; its text is returned for the caller to
            // compare.
            return App.Answer(DialogResult.OK);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateRunsToCompleteAndServesTheImages(bool migrate)
        {
            StartDevice(new Settings());
            using (var app = new App(LanguageParam.English))
            {
                Assert.Equal(Resources.StringOKMessage, Update(app, "127.0.0.1", migrate: migrate));
                Assert.Equal(Resources.StringProgressBarMessage_phase4_step2_COMPLETE, app.Call(() => app.Control<Label>("labelStep").Text));
                // A finished update leaves the total bar at totalSteps.
                Assert.Equal((int)TotalProgress.totalSteps, app.Call(() => app.Control<ProgressBar>("progressBarTotal").Value));
                Assert.True(app.Call(() => app.Control<Button>("buttonUpdate").Enabled));
                // Each image the device saved must match its embedded resource byte for byte.
                Assert.Equal(Resources.file_zImage, File.ReadAllBytes(Path.Combine(saveDir, "zImage")));
                Assert.Equal(Resources.file_imx6ull_var_dart_ipa1sc15_nand_sd_card, File.ReadAllBytes(Path.Combine(saveDir, "imx6ull-var-dart-ipa1sc15-nand-sd-card.dtb")));
                Assert.Equal(Resources.file_meldaria_nwpa_initramfs_image_imx6ul_var_dart_cpio, File.ReadAllBytes(Path.Combine(saveDir, "meldaria-nwpa-initramfs-image-imx6ul-var-dart.cpio.gz")));
                Assert.Equal(Resources.file_IP_A1_SERIES_v2_1_0, File.ReadAllBytes(Path.Combine(saveDir, "IP-A1_SERIES.bin")));
                // data.zip went to the program and back only when the settings migrate.
                Assert.Equal(migrate, File.Exists(Path.Combine(saveDir, "data.zip")));

                // A timeout that fires once no update runs shows nothing.
                app.Form.OnAborted(Resources.StringErrorMessageTimeoutUnexpected);
                // This gives any stray message time to appear before HasMessage is checked.
                Thread.Sleep(500);
                Assert.False(app.HasMessage);
            }
        }

        public static TheoryData<string, string, string, string, string, int> Refusals = new TheoryData<string, string, string, string, string, int>
        {
            { "127.0.0.1", "wrong", "v1.0.0", "M100", nameof(Resources.StringErrorMessageFailAuthentication), HttpPort },
            { "127.0.0.2", "admin", "v1.0.0", "M100", nameof(Resources.StringErrorMessageTargetDeviceNotExist), HttpPort },
            { "", "admin", "v1.0.0", "M100", nameof(Resources.StringErrorMessageTargetDeviceNotExist), HttpPort },
            { "127.0.0.1", "admin", "v2.0.0", "M100", nameof(Resources.StringErrorMessageUnsupportedVersion), HttpPort },
            { "127.0.0.1", "admin", "v1.0.0", "Q100", nameof(Resources.StringErrorMessageUnsupportedModel), HttpPort },
            { "127.0.0.1", "admin", "v1.0.0", "M100", nameof(Resources.StringErrorMessageDeviceNotReady), 1 },
        };

        [Theory]
        [MemberData(nameof(Refusals))]
        public void RefusalShowsItsMessageAndGivesTheControlsBack(string address, string password, string version, string model, string message, int port)
        {
            StartDevice(new Settings { Version = version, Model = model });
            using (var app = new App(LanguageParam.English))
            {
                // The resource name from the row is turned into text in the current culture's
                // resources.
                Assert.Equal(Resources.ResourceManager.GetString(message), Update(app, address, password, port: port));
                Assert.Equal(Resources.StringProgressBarMessage_phase4_step2_ABORT, app.Call(() => app.Control<Label>("labelStep").Text));
                Assert.True(app.Call(() => app.Control<Button>("buttonUpdate").Enabled));
                // After a refusal, TftpServerHander must report that no update is running.
                Assert.False(TftpServerHander.IsUpdating());
            }
        }

        /// <summary>
        /// The window and every message in Japanese, also the device's abort, which is read on a
        /// TFTP thread.
        /// </summary>
        [Fact]
        public void JapaneseWindowShowsTheDevicesAbort()
        {
            StartDevice(new Settings { FailAt = "write" });
            using (var app = new App(LanguageParam.Japanse))
            {
                // The Japanese literals check the language choice directly rather than through the
                // resources.
                Assert.Equal("更新", app.Call(() => app.Control<Button>("buttonUpdate").Text));
                Assert.Equal("デバイスが更新を中止しました。", Update(app, "127.0.0.1"));
                Assert.False(File.Exists(Path.Combine(saveDir, "write")));
            }
        }

        [Fact]
        public void SecondCopyShowsAlreadyStartedAndEnds()
        {
            // Holding UDP port 69, the TFTP port, makes the new copy's startup find it taken, show
            // AlreadyStarted and end.
            using (var first = new UdpClient(new IPEndPoint(IPAddress.Any, 69)))
            {
                var second = new App(LanguageParam.English, window: false);
                Assert.Equal(Resources.StringErrorMessageAlreadyStarted, App.Answer(DialogResult.OK));
                Assert.True(second.Ended);
            }
        }

        [Fact]
        public void VersionDialogOpensFromTheContextMenu()
        {
            using (var app = new App(LanguageParam.English))
            {
                app.Post(() => app.Form.ContextMenuStrip.Items[0].PerformClick());
                // WaitFor polls until the lambda returns non-null, here the first visible
                // FormVersion.
                FormVersion dialog = App.WaitFor(() => App.Forms().OfType<FormVersion>().FirstOrDefault(f => f.Visible));
                // The dialog is read and clicked through Invoke because it belongs to the UI
                // thread.
                Assert.Equal(LogPrefix.AppName, dialog.Invoke((Func<string>)(() => dialog.Controls.Find("labelName", false)[0].Text)));
                dialog.Invoke((Action)(() => ((Button)dialog.AcceptButton).PerformClick()));
                // Returning null while the dialog is visible makes WaitFor wait until it closes.
                App.WaitFor(() => dialog.Visible ? null : dialog);
                Assert.True(app.Call(() => app.Control<Button>("buttonUpdate").Enabled));
            }
        }

    }
}
