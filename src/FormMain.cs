/*
 * Windows Forms main window for the firmware update. It reads the device address, HTTP port,
 * credentials and the migration choice, then runs the first steps of the update over HTTP. After
 * that it only shows progress that CallbackTftpServer reports from other threads. OnLoad creates
 * the work directory, the callback and the TFTP server handler, and OnFormClosed tears them down.
 * The update button sets `updating` and a fresh `modelNotified`, then awaits StartUpdateAsync, and
 * any message it returns goes to Abort. StopUpdate is the only place that clears `updating`, and
 * every callback path checks that flag before it touches the window.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using IPHornV2Updater.Properties;

namespace IPHornV2Updater
{
    /// <summary>
    /// The main window. It drives the update's first steps itself (ARP, version, package and
    /// upload, model, update call); the device then drives the rest over TFTP, and
    /// CallbackTftpServer reports it here from its own threads.
    /// </summary>
    partial class FormMain : Form
    {
        /// <summary>
        /// Created in OnLoad around this form. It is handed to the TFTP server handler, and
        /// StartUpdateAsync also calls it directly to report each step it drives.
        /// </summary>
        CallbackTftpServer callback;
        TftpServerHander tftpServer;
        /// <summary>
        /// Work directory from WorkDir.GetWorkdir, given to the TFTP server handler and removed
        /// again when the form closes.
        /// </summary>
        string serverDirectory;
        /// <summary>
        /// Builds the package that StartUpdateAsync uploads, and is disposed in OnFormClosed.
        /// </summary>
        readonly WorkUpdater workUpdater = new WorkUpdater();

        /// <summary>
        /// True from the confirmation until complete or abort; callbacks outside it show nothing.
        /// </summary>
        bool updating;
        /// <summary>
        /// Replaced for each run in buttonUpdate_Click, so a model reported during an earlier run
        /// cannot complete this one. OnNotifyModel completes it with the reported model, and
        /// StopUpdate completes it with Unknown. Because both use TrySetResult, the first result
        /// wins.
        /// </summary>
        TaskCompletionSource<ModelType> modelNotified;

        public FormMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Order matters here: the callback needs this form, and the server needs both the
        /// directory and the callback.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            serverDirectory = WorkDir.GetWorkdir();
            callback = new CallbackTftpServer(this);
            tftpServer = new TftpServerHander(serverDirectory, callback);
            try
            {
                tftpServer.Start();
            }
            catch (SocketException)
            {
                // Another copy of the program holds the TFTP port.
                ShowMessage(Resources.StringErrorMessageAlreadyStarted, MessageBoxButtons.OK);
                Close();
            }
        }

        /// <summary>
        /// The server is disposed before the directory it was given is removed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            tftpServer.Dispose();
            WorkDir.Removedir(serverDirectory);
            workUpdater.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Every message box is owned by this window and shares one title from the resources.
        /// </summary>
        DialogResult ShowMessage(string text, MessageBoxButtons buttons)
        {
            return MessageBox.Show(this, text, Resources.StringMessageBoxTitle, buttons);
        }

        void menuItemShowVersionInfomation_Click(object sender, EventArgs e)
        {
            using (var form = new FormVersion())
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Unchecking asks for confirmation, and any answer but Yes re-checks the box. That
        /// re-check raises this handler again, but Checked is then true, so no second prompt
        /// appears.
        /// </summary>
        void checkBoxMigration_CheckedChanged(object sender, EventArgs e)
        {
            if (!checkBoxMigration.Checked && ShowMessage(Resources.StringConfirmMessageUncheckMigration, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                checkBoxMigration.Checked = true;
            }
        }

        /// <summary>
        /// After a null result the controls stay disabled until OnCompleteUpdate or OnAborted calls
        /// StopUpdate. Abort ignores the message if the update already stopped.
        /// </summary>
        async void buttonUpdate_Click(object sender, EventArgs e)
        {
            if (ShowMessage(Resources.StringConfirmUpdateMessage, MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }
            // This must be set before any callback can arrive, because SetTotalProgress and Abort
            // do nothing while it is false.
            updating = true;
            modelNotified = new TaskCompletionSource<ModelType>();
            EnableControls(false);
            string error = await StartUpdateAsync();
            if (error != null)
            {
                Abort(error);
            }
        }

        /// <summary>
        /// The steps that the program drives itself, up to the update call. Returns the message of
        /// a refusal, or null once the device takes over (or the update already stopped).
        /// </summary>
        async Task<string> StartUpdateAsync()
        {
            // All inputs are read on the UI thread before the first await. The password is kept as
            // typed, while address and port are trimmed.
            string ip = textBoxIPAddress.Text.Trim();
            string port = textBoxHttpPort.Text.Trim();
            string user = textBoxUserName.Text;
            string pass = textBoxPassword.Text;
            int setting = checkBoxMigration.Checked ? 1 : 0;

            // CallbackTftpServer does not pass phase 0 on, so its text is shown here.
            SetTotalProgress(TotalProgress.phase0_step1_CheckingDeviceARP, Trigger.Start);
            callback.SetTotalProgress(TotalProgress.phase0_step1_CheckingDeviceARP, Trigger.Start);
            IPAddress address;
            // An unparsable address is refused without any ARP request. A null ARP result is
            // treated as no device at that address.
            if (!IPAddress.TryParse(ip, out address) || await ARP.SendArpAsync(ip) == null)
            {
                return Resources.StringErrorMessageTargetDeviceNotExist;
            }
            try
            {
                callback.SetTotalProgress(TotalProgress.phase1_step1_CheckingFirmwareVersion, Trigger.Start);
                var version = await RemoteAPI.GetFirmwareVersionAsync(ip, port, user, pass);
                // If an abort arrived during the await, it has already shown its message.
                // Returning null here stops the remaining steps without a second message.
                if (!updating)
                {
                    return null;
                }
                if (version.exitCode != 0)
                {
                    return Resources.StringErrorMessageDeviceNotReady;
                }
                // Only versions starting with "v1." pass: "v1.0.0" continues, "v2.0.0" gets the
                // unsupported-version message.
                if (!RemoteAPI.ParseJsonFirmwareVersion(version.result).StartsWith("v1."))
                {
                    return Resources.StringErrorMessageUnsupportedVersion;
                }

                callback.SetTotalProgress(TotalProgress.phase1_step2_PreparingUpdate, Trigger.Start);
                // This is called before the package is built and uploaded, since the device
                // answers the upload over TFTP.
                tftpServer.StartUpdate(ip);
                // xz.exe is expected beside the program's executable.
                string xz = Path.Combine(WorkUpdater.GetExeDir(), "xz.exe");
                string pc = GetLocalAddress(address);
                // Package creation runs on a pool thread, so the window keeps responding while it
                // works.
                string package = await Task.Run(() => workUpdater.CreateTempUpdater(xz, ip, pc, Consts.FileName_data, setting));
                var upload = await RemoteAPI.UploadFirmwareAsync(package, ip, port, user, pass);
                if (!updating)
                {
                    return null;
                }
                // The upload counts only when the exit code is 0 and the JSON parses as success.
                if (upload.exitCode != 0 || !RemoteAPI.ParseJson(upload.result))
                {
                    return Resources.StringErrorMessageUploadFW;
                }

                // The device answers the upload with model_info.csv, which may already be here.
                if (!modelNotified.Task.IsCompleted)
                {
                    callback.SetTotalProgress(TotalProgress.phase1_step3_CheckingModelInformation, Trigger.Start);
                }
                // Completes with the model from OnNotifyModel, or with Unknown from StopUpdate, in
                // which case the check below returns null.
                ModelType model = await modelNotified.Task;
                if (!updating)
                {
                    return null;
                }
                // Anything but SupportedModel is refused, including Unknown.
                if (model != ModelType.SupportedModel)
                {
                    return Resources.StringErrorMessageUnsupportedModel;
                }

                callback.SetTotalProgress(TotalProgress.phase1_step4_StartingUpdate, Trigger.Start);
                var update = await RemoteAPI.UpdateFirmwareAsync(ip, port, user, pass);
                // A result that arrives after the update stopped is ignored. A success returns
                // null and leaves the rest to the TFTP callbacks.
                if (updating && (update.exitCode != 0 || !RemoteAPI.ParseJson(update.result)))
                {
                    return Resources.StringErrorMessageUpdateFW;
                }
                return null;
            }
            catch (AuthenticationException)
            {
                return Resources.StringErrorMessageFailAuthentication;
            }
            catch (DeviceNotReadyException)
            {
                return Resources.StringErrorMessageDeviceNotReady;
            }
        }

        /// <summary>
        /// The local address that the system picks to reach the device; connecting a UDP socket
        /// sends nothing.
        /// </summary>
        static string GetLocalAddress(IPAddress device)
        {
            using (var socket = new Socket(device.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Connect(device, 69);
                // Gives the address of the local interface that the system would route through to
                // reach the device.
                return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
            }
        }

        /// <summary>
        /// The context menu is not touched, so the version dialog stays reachable during an update.
        /// </summary>
        void EnableControls(bool enabled)
        {
            textBoxIPAddress.Enabled = enabled;
            textBoxHttpPort.Enabled = enabled;
            textBoxUserName.Enabled = enabled;
            textBoxPassword.Enabled = enabled;
            checkBoxMigration.Enabled = enabled;
            buttonUpdate.Enabled = enabled;
        }

        /// <summary>
        /// The flag is cleared first so that callbacks already queued find it false. Completing
        /// `modelNotified` then releases StartUpdateAsync if it is still waiting for the model.
        /// </summary>
        void StopUpdate()
        {
            updating = false;
            modelNotified.TrySetResult(ModelType.Unknown);
            tftpServer.StopUpdate();
            EnableControls(true);
        }

        /// <summary>
        /// The guard makes only the first abort of a run show anything, whether it comes from
        /// StartUpdateAsync or from TFTP. The label is set before the modal message box blocks.
        /// </summary>
        void Abort(string text)
        {
            if (!updating)
            {
                return;
            }
            StopUpdate();
            labelStep.Text = Resources.StringProgressBarMessage_phase4_step2_ABORT;
            ShowMessage(text, MessageBoxButtons.OK);
        }

        /// <summary>
        /// TFTP callbacks and timers come on other threads; this moves them to the UI thread.
        /// </summary>
        void OnUiThread(Action action)
        {
            // BeginInvoke needs a window handle, so calls that come before the handle exists or
            // after disposal are dropped.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            if (InvokeRequired)
            {
                // BeginInvoke returns at once, so a TFTP or timer thread never waits for a modal
                // message box shown by the action.
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        static int Percent(long value, long max)
        {
            // Gives 0 when max is 0 or less, and clamps to 100 to fit the step bar's default
            // maximum. Multiplying before dividing keeps precision, and long keeps large sizes
            // from overflowing. For example, 512 of 2048 gives 25, and 3000 of 2048 gives 100.
            return max <= 0 ? 0 : (int)Math.Min(100, value * 100 / max);
        }

        internal void OnStart()
        {
            OnUiThread(() => progressBarStep.Value = 0);
        }

        internal void OnProgress(TotalProgress? totalProgress, long transferred, long total)
        {
            // totalProgress is not used here; only the step bar moves.
            OnUiThread(() => progressBarStep.Value = Percent(transferred, total));
        }

        internal void OnProgressByTimer(int current, int max)
        {
            OnUiThread(() => progressBarStep.Value = Percent(current, max));
        }

        /// <summary>
        /// A null step is ignored. The total bar takes the step's enum value, which the designer
        /// bounds by totalSteps. The step bar is filled on Finish and reset to 0 otherwise.
        /// </summary>
        internal void SetTotalProgress(TotalProgress? totalProgress, Trigger trigger)
        {
            OnUiThread(() =>
            {
                if (!updating || totalProgress == null)
                {
                    return;
                }
                labelStep.Text = StepText(totalProgress.Value);
                progressBarTotal.Value = (int)totalProgress.Value;
                progressBarStep.Value = trigger == Trigger.Finish ? progressBarStep.Maximum : 0;
            });
        }

        internal void OnNotifyModel(ModelType modelType)
        {
            // The null check covers callbacks that arrive before the first update has created the
            // source.
            OnUiThread(() => modelNotified?.TrySetResult(modelType));
        }

        internal void OnAborted(string text)
        {
            OnUiThread(() => Abort(text));
        }

        /// <summary>
        /// StopUpdate runs first so later callbacks are ignored. Both bars are then forced full,
        /// whatever the last reported step was.
        /// </summary>
        internal void OnCompleteUpdate()
        {
            OnUiThread(() =>
            {
                if (!updating)
                {
                    return;
                }
                StopUpdate();
                progressBarTotal.Value = progressBarTotal.Maximum;
                progressBarStep.Value = progressBarStep.Maximum;
                labelStep.Text = Resources.StringProgressBarMessage_phase4_step2_COMPLETE;
                ShowMessage(Resources.StringOKMessage, MessageBoxButtons.OK);
            });
        }

        /// <summary>
        /// Each phase 3 step shares one text between its two enum values. Any value not listed,
        /// totalSteps among them, falls through to the abort text.
        /// </summary>
        static string StepText(TotalProgress step)
        {
            switch (step)
            {
                case TotalProgress.phase0_step1_CheckingDeviceARP:
                    return Resources.StringProgressBarMessage_phase0_step1_CheckingDeviceARP;
                case TotalProgress.phase1_step1_CheckingFirmwareVersion:
                    return Resources.StringProgressBarMessage_phase1_step1_CheckingFirmwareVersion;
                case TotalProgress.phase1_step2_PreparingUpdate:
                    return Resources.StringProgressBarMessage_phase1_step2_PreparingUpdate;
                case TotalProgress.phase1_step3_CheckingModelInformation:
                    return Resources.StringProgressBarMessage_phase1_step3_CheckingModelInformation;
                case TotalProgress.phase1_step4_StartingUpdate:
                    return Resources.StringProgressBarMessage_phase1_step4_StartingUpdate;
                case TotalProgress.phase1_step5_SavingSettingFile:
                    return Resources.StringProgressBarMessage_phase1_step5_SavingSettingFile;
                case TotalProgress.phase2_step1_WaitingForReboot:
                    return Resources.StringProgressBarMessage_phase2_step1_WaitingForReboot;
                case TotalProgress.phase2_step2_Booting_1:
                    return Resources.StringProgressBarMessage_phase2_step2_Booting_1;
                case TotalProgress.phase2_step3_Booting_2:
                    return Resources.StringProgressBarMessage_phase2_step3_Booting_2;
                case TotalProgress.phase2_step4_Booting_3:
                    return Resources.StringProgressBarMessage_phase2_step4_Booting_3;
                case TotalProgress.phase3_step1_download1:
                case TotalProgress.phase3_step1_DownloadingSettingFile:
                    return Resources.StringProgressBarMessage_phase3_step1_DownloadingNecessaryFiles_1;
                case TotalProgress.phase3_step2_download2:
                case TotalProgress.phase3_step2_DownloadingFWUpdater:
                    return Resources.StringProgressBarMessage_phase3_step2_DownloadingNecessaryFiles_2;
                case TotalProgress.phase3_step3_ExtractingFiles_start:
                case TotalProgress.phase3_step3_ExtractingFiles_end:
                    return Resources.StringProgressBarMessage_phase3_step3_ExtractingFiles;
                case TotalProgress.phase3_step4_ConvertFiles_start:
                case TotalProgress.phase3_step4_ConvertFiles_end:
                    return Resources.StringProgressBarMessage_phase3_step4_ConvertFiles;
                case TotalProgress.phase4_step1_DONT_TURN_OFF_THE_DEVICE:
                    return Resources.StringProgressBarMessage_phase4_step1_DONT_TURN_OFF_THE_DEVICE;
                default:
                    return Resources.StringProgressBarMessage_phase4_step2_ABORT;
            }
        }
    }
}
