/*
 * Turns the TFTP transfers of a device's firmware update into progress and failure reports for
 * FormMain. Each transfer's filename is mapped to an update step. The start and finish of a
 * transfer re-arm a one-shot timeout whose length depends on the step and the trigger, and if it
 * expires before the next event the update is aborted with a message for that step. A second,
 * repeating one-second ticker reports elapsed steps for waits that carry no byte counts. The
 * direction is stored when a transfer starts and reused by the later callbacks, and a finished
 * done or abort transfer stops both timers.
 */
using System;
using System.Timers;
using IPHornV2Updater.Properties;
using Tftp.Net;

namespace IPHornV2Updater
{
	internal class CallbackTftpServer
	{
		/// <summary>
		/// Both timers start as idle placeholders so the stop and disable calls work before any
		/// step has armed them.
		/// </summary>
		public CallbackTftpServer(FormMain main)
		{
			this.main = main;
			this.timerTimeout = new System.Timers.Timer();
			this.timerProgress = new System.Timers.Timer();
		}

		/// <summary>
		/// Runs on a thread-pool thread, because the timers have no synchronizing object, so
		/// FormMain.OnAborted is reached from that thread. The ARP step and the two final steps
		/// fall to the unexpected-timeout message. Only the ticker is stopped here, since the
		/// one-shot timeout has already fired.
		/// </summary>
		private void timeoutHandler(TotalProgress totalProgress)
		{
			string message = null;
			switch (totalProgress)
			{
			case TotalProgress.phase1_step1_CheckingFirmwareVersion:
			case TotalProgress.phase1_step2_PreparingUpdate:
			case TotalProgress.phase1_step3_CheckingModelInformation:
			case TotalProgress.phase1_step4_StartingUpdate:
				message = Resources.StringErrorMessageTimeoutOnStartUpdate;
				break;
			case TotalProgress.phase1_step5_SavingSettingFile:
				message = Resources.StringErrorMessageTimeoutOnUploading;
				break;
			case TotalProgress.phase2_step1_WaitingForReboot:
			case TotalProgress.phase2_step2_Booting_1:
			case TotalProgress.phase2_step3_Booting_2:
			case TotalProgress.phase2_step4_Booting_3:
				message = Resources.StringErrorMessageTimeoutOnBoot;
				break;
			case TotalProgress.phase3_step1_DownloadingSettingFile:
			case TotalProgress.phase3_step1_download1:
				message = Resources.StringErrorMessageTimeoutOnDownload1;
				break;
			case TotalProgress.phase3_step2_DownloadingFWUpdater:
			case TotalProgress.phase3_step2_download2:
				message = Resources.StringErrorMessageTimeoutOnDownload2;
				break;
			case TotalProgress.phase3_step3_ExtractingFiles_start:
			case TotalProgress.phase3_step3_ExtractingFiles_end:
				message = Resources.StringErrorMessageTimeoutOnExtracting;
				break;
			case TotalProgress.phase3_step4_ConvertFiles_start:
			case TotalProgress.phase3_step4_ConvertFiles_end:
				message = Resources.StringErrorMessageTimeoutOnConverting;
				break;
			case TotalProgress.phase4_step1_DONT_TURN_OFF_THE_DEVICE:
				message = Resources.StringErrorMessageTimeoutOnWrite;
				break;
			default:
				message = Resources.StringErrorMessageTimeoutUnexpected;
				break;
			}
			this.StopProgressTimer();
			this.main.OnAborted(message);
		}

		private void StartTimer(TotalProgress totalProgress, Trigger trigger)
		{
			int seconds = 12;
			switch (totalProgress)
			{
			case TotalProgress.phase0_step1_CheckingDeviceARP:
				seconds = MaxTimeInSec.TimeoutARP;
				break;
			case TotalProgress.phase1_step1_CheckingFirmwareVersion:
			case TotalProgress.phase1_step2_PreparingUpdate:
			case TotalProgress.phase1_step4_StartingUpdate:
				seconds = MaxTimeInSec.TimeoutRemoteAPI;
				break;
			case TotalProgress.phase1_step3_CheckingModelInformation:
				seconds = MaxTimeInSec.TimeoutCheckingModelInformation;
				break;
			case TotalProgress.phase1_step5_SavingSettingFile:
			case TotalProgress.phase3_step1_DownloadingSettingFile:
				// The start of a settings-file transfer allows the long transfer limit, and its
				// finish allows only the normal gap before the next step. For example, data.zip
				// starting arms 900 s and finishing arms 30 s.
				seconds = trigger == Trigger.Start ? MaxTimeInSec.TimeoutSettingFile : MaxTimeInSec.TimeoutNormal;
				break;
			case TotalProgress.phase3_step2_DownloadingFWUpdater:
				seconds = trigger == Trigger.Start ? MaxTimeInSec.TimeoutFWUpdater : MaxTimeInSec.TimeoutNormal;
				break;
			case TotalProgress.phase3_step3_ExtractingFiles_start:
				// The order is reversed here: the finish of extract_start begins the extraction
				// wait, so it gets 120 s while the start gets 30 s.
				seconds = trigger == Trigger.Start ? MaxTimeInSec.TimeoutNormal : MaxTimeInSec.TimeoutExtractFiles;
				break;
			case TotalProgress.phase3_step4_ConvertFiles_start:
				seconds = trigger == Trigger.Start ? MaxTimeInSec.TimeoutNormal : MaxTimeInSec.TimeoutConvertFiles;
				break;
			case TotalProgress.phase4_step1_DONT_TURN_OFF_THE_DEVICE:
				seconds = trigger == Trigger.Start ? MaxTimeInSec.TimeoutNormal : MaxTimeInSec.TimeoutWrite;
				break;
			default:
				seconds = MaxTimeInSec.TimeoutNormal;
				break;
			}
			// For example, 120 s times 1000.0 gives an interval of 120000 ms.
			double interval = seconds * MaxTimeInSec.OneSecondInMsec;
			// The previous timer is disabled before it is replaced, so a pending expiry cannot
			// abort a step that has already moved on. The new handler captures the step that armed
			// it.
			this.timerTimeout.Enabled = false;
			this.timerTimeout = new System.Timers.Timer();
			this.timerTimeout.Enabled = false;
			this.timerTimeout.AutoReset = false;
			this.timerTimeout.Interval = interval;
			this.timerTimeout.Elapsed += delegate(object s, ElapsedEventArgs ev)
			{
				this.timeoutHandler(totalProgress);
			};
			this.timerTimeout.Start();
		}

		/// <summary>
		/// Only disables the current timer; a later StartTimer still replaces it with a fresh one.
		/// </summary>
		private void StopTimer()
		{
			this.timerTimeout.Enabled = false;
		}

		private void progressTimerHandler(TotalProgress totalProgress)
		{
			// Each one-second tick adds one step, so the count equals the seconds since the ticker
			// started and is reported against the maximum set for the step.
			this.currentProgressSteps++;
			this.main.OnProgressByTimer(this.currentProgressSteps, this.maxProgressSteps);
		}

		/// <summary>
		/// Resets the count so the next ticker starts again from zero.
		/// </summary>
		private void StopProgressTimer()
		{
			if (this.timerProgress != null)
			{
				this.timerProgress.Stop();
				this.currentProgressSteps = 0;
			}
		}

		/// <summary>
		/// On finish of a boot step, extract_start, convert_start or write, the ticker is rebuilt
		/// with a maximum equal to that step's timeout, so a full bar matches the time allowed. For
		/// example, 60 s after extract_start finishes it reports 60 of 120. The finish of download1
		/// only stops the ticker. The other download and end finishes leave it running, and on
		/// start only the range below stops it.
		/// </summary>
		private void UpdateProgressTimer(TotalProgress totalProgress, Trigger trigger)
		{
			if (trigger == Trigger.Finish)
			{
				switch (totalProgress)
				{
				case TotalProgress.phase2_step1_WaitingForReboot:
				case TotalProgress.phase2_step2_Booting_1:
				case TotalProgress.phase2_step3_Booting_2:
				case TotalProgress.phase2_step4_Booting_3:
					this.maxProgressSteps = MaxTimeInSec.TimeoutNormal;
					break;
				case TotalProgress.phase3_step1_download1:
					this.timerProgress.AutoReset = false;
					this.timerProgress.Enabled = false;
					this.currentProgressSteps = 0;
					return;
				case TotalProgress.phase3_step1_DownloadingSettingFile:
				case TotalProgress.phase3_step2_DownloadingFWUpdater:
				case TotalProgress.phase3_step2_download2:
				case TotalProgress.phase3_step3_ExtractingFiles_end:
				case TotalProgress.phase3_step4_ConvertFiles_end:
					return;
				case TotalProgress.phase3_step3_ExtractingFiles_start:
					this.maxProgressSteps = MaxTimeInSec.TimeoutExtractFiles;
					break;
				case TotalProgress.phase3_step4_ConvertFiles_start:
					this.maxProgressSteps = MaxTimeInSec.TimeoutConvertFiles;
					break;
				case TotalProgress.phase4_step1_DONT_TURN_OFF_THE_DEVICE:
					this.maxProgressSteps = MaxTimeInSec.TimeoutWrite;
					break;
				default:
					return;
				}
				this.timerProgress.AutoReset = false;
				this.timerProgress.Enabled = false;
				this.currentProgressSteps = 0;
			}
			else if (trigger == Trigger.Start)
			{
				// The range holds DownloadingFWUpdater and both extract steps declared after it.
				// Reordering TotalProgress changes which steps stop the ticker.
				if (totalProgress >= TotalProgress.phase3_step2_DownloadingFWUpdater && totalProgress <= TotalProgress.phase3_step3_ExtractingFiles_end)
				{
					this.timerProgress.Enabled = false;
					this.currentProgressSteps = 0;
				}
				return;
			}
			// Reached only from the finish branch; the ticker repeats every second until a later
			// event stops it.
			this.timerProgress = new System.Timers.Timer();
			this.timerProgress.Enabled = false;
			this.timerProgress.AutoReset = true;
			this.timerProgress.Interval = MaxTimeInSec.OneSecondInMsec;
			this.timerProgress.Elapsed += delegate(object s, ElapsedEventArgs ev)
			{
				this.progressTimerHandler(totalProgress);
			};
			this.timerProgress.Start();
		}

		/// <summary>
		/// The direction is kept because the later callbacks do not receive it, and data.zip maps
		/// to different steps by direction. FormMain.OnStart is called for every transfer, even
		/// when the filename maps to no step.
		/// </summary>
		public void OnStart(ITftpTransfer transfer, Direction direction)
		{
			this.directionState = direction;
			TotalProgress? totalProress = this.GetTotalProress(transfer.Filename, direction, Trigger.Start);
			this.main.OnStart();
			if (totalProress != null)
			{
				this.SetTotalProgress(totalProress, Trigger.Start);
			}
		}

		public void OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
		{
			TotalProgress? totalProress = this.GetTotalProress(transfer.Filename, this.directionState, Trigger.Progress);
			if (totalProress != null)
			{
				long totalBytes = progress.TotalBytes;
				// A settings-file upload is measured against the fixed FileSize.MaxConfigSize
				// rather than the reported total; any other transfer whose total is zero or less
				// reports nothing.
				if (totalProress.Value == TotalProgress.phase1_step5_SavingSettingFile)
				{
					totalBytes = FileSize.MaxConfigSize;
				}
				if (totalBytes > 0L)
				{
					this.main.OnProgress(totalProress, progress.TransferredBytes, totalBytes);
				}
			}
		}

		/// <summary>
		/// Phase-one steps, the final steps and unknown filenames leave the message null. The
		/// transfer is then cancelled, but the timers keep running and the update is not aborted.
		/// The other steps reuse the timeout texts, except that the write step uses the
		/// preparing-write text.
		/// </summary>
		public void OnError(ITftpTransfer transfer, TftpTransferError error)
		{
			TotalProgress? totalProress = this.GetTotalProress(transfer.Filename, this.directionState, Trigger.Finish);
			string message = null;
			if (totalProress != null)
			{
				switch (totalProress.Value)
				{
				case TotalProgress.phase1_step1_CheckingFirmwareVersion:
				case TotalProgress.phase1_step2_PreparingUpdate:
				case TotalProgress.phase1_step3_CheckingModelInformation:
				case TotalProgress.phase1_step4_StartingUpdate:
				case TotalProgress.phase4_step2_COMPLETE:
				case TotalProgress.phase4_step2_ABORT:
					break;
				case TotalProgress.phase1_step5_SavingSettingFile:
					message = Resources.StringErrorMessageTimeoutOnUploading;
					break;
				case TotalProgress.phase2_step1_WaitingForReboot:
				case TotalProgress.phase2_step2_Booting_1:
				case TotalProgress.phase2_step3_Booting_2:
				case TotalProgress.phase2_step4_Booting_3:
					message = Resources.StringErrorMessageTimeoutOnBoot;
					break;
				case TotalProgress.phase3_step1_DownloadingSettingFile:
				case TotalProgress.phase3_step1_download1:
					message = Resources.StringErrorMessageTimeoutOnDownload1;
					break;
				case TotalProgress.phase3_step2_DownloadingFWUpdater:
				case TotalProgress.phase3_step2_download2:
					message = Resources.StringErrorMessageTimeoutOnDownload2;
					break;
				case TotalProgress.phase3_step3_ExtractingFiles_start:
				case TotalProgress.phase3_step3_ExtractingFiles_end:
					message = Resources.StringErrorMessageTimeoutOnExtracting;
					break;
				case TotalProgress.phase3_step4_ConvertFiles_start:
				case TotalProgress.phase3_step4_ConvertFiles_end:
					message = Resources.StringErrorMessageTimeoutOnConverting;
					break;
				case TotalProgress.phase4_step1_DONT_TURN_OFF_THE_DEVICE:
					message = Resources.StringErrorMessageTimeoutOnPreparingWrite;
					break;
				default:
					message = null;
					break;
				}
			}
			// Every failing transfer is cancelled with an access-violation error, whether or not
			// the update is aborted.
			transfer.Cancel(TftpErrorPacket.AccessViolation);
			if (message != null)
			{
				this.StopTimer();
				this.StopProgressTimer();
				this.main.OnAborted(message);
			}
		}

		public void OnFinished(ITftpTransfer transfer)
		{
			TotalProgress? totalProress = this.GetTotalProress(transfer.Filename, this.directionState, Trigger.Finish);
			if (totalProress != null)
			{
				this.SetTotalProgress(totalProress, Trigger.Finish);
			}
		}

		/// <summary>
		/// The timeout is re-armed first for every step, including the final ones, whose finish
		/// branch then disables it again. The ARP step matches no case, so it arms a timeout
		/// without notifying FormMain.
		/// </summary>
		internal void SetTotalProgress(TotalProgress? totalProgress, Trigger trigger)
		{
			if (totalProgress != null)
			{
				TotalProgress value = totalProgress.Value;
				this.StartTimer(value, trigger);
				switch (value)
				{
				case TotalProgress.phase1_step1_CheckingFirmwareVersion:
				case TotalProgress.phase1_step2_PreparingUpdate:
				case TotalProgress.phase1_step3_CheckingModelInformation:
				case TotalProgress.phase1_step4_StartingUpdate:
				case TotalProgress.phase1_step5_SavingSettingFile:
				case TotalProgress.phase2_step1_WaitingForReboot:
				case TotalProgress.phase2_step2_Booting_1:
				case TotalProgress.phase2_step3_Booting_2:
				case TotalProgress.phase2_step4_Booting_3:
				case TotalProgress.phase3_step1_DownloadingSettingFile:
				case TotalProgress.phase3_step1_download1:
				case TotalProgress.phase3_step2_DownloadingFWUpdater:
				case TotalProgress.phase3_step2_download2:
				case TotalProgress.phase3_step3_ExtractingFiles_start:
				case TotalProgress.phase3_step3_ExtractingFiles_end:
				case TotalProgress.phase3_step4_ConvertFiles_start:
				case TotalProgress.phase3_step4_ConvertFiles_end:
				case TotalProgress.phase4_step1_DONT_TURN_OFF_THE_DEVICE:
					this.main.SetTotalProgress(totalProgress, trigger);
					break;
				case TotalProgress.phase4_step2_ABORT:
					// Only the finish of the abort transfer ends the update; its start just arms
					// the normal timeout.
					if (trigger == Trigger.Finish)
					{
						this.StopTimer();
						this.StopProgressTimer();
						this.main.OnAborted(Resources.StringErrorMessageAborted);
					}
					break;
				case TotalProgress.phase4_step2_COMPLETE:
					if (trigger == Trigger.Finish)
					{
						this.StopTimer();
						this.StopProgressTimer();
						this.main.OnCompleteUpdate();
					}
					break;
				}
				// The ticker is adjusted last, after FormMain has been told of the step.
				this.UpdateProgressTimer(value, trigger);
			}
		}

		public void OnNotifyModel(ModelType modelType)
		{
			this.main.OnNotifyModel(modelType);
		}

		/// <summary>
		/// Matches the filename exactly and case-sensitively against literals equal to the names in
		/// Consts. Both device-tree files map to the same boot step, and data.zip depends on
		/// direction. Any other name yields null, which callers treat as no step.
		/// </summary>
		private TotalProgress? GetTotalProress(string filename, Direction direction, Trigger triggger)
		{
			switch (filename)
			{
			case "model_info.csv":
				return TotalProgress.phase1_step3_CheckingModelInformation;
			case "zImage":
				return TotalProgress.phase2_step2_Booting_1;
			case "imx6ull-var-dart-ipa1sc15-nand-sd-card.dtb":
				return TotalProgress.phase2_step3_Booting_2;
			case "imx6ull-var-dart-6ulcustomboard-nand-sd-card.dtb":
				return TotalProgress.phase2_step3_Booting_2;
			case "meldaria-nwpa-initramfs-image-imx6ul-var-dart.cpio.gz":
				return TotalProgress.phase2_step4_Booting_3;
			case "download1":
				return TotalProgress.phase3_step1_download1;
			case "rebooting":
				return TotalProgress.phase2_step1_WaitingForReboot;
			case "data.zip":
				return direction == Direction.Write ? TotalProgress.phase1_step5_SavingSettingFile : TotalProgress.phase3_step1_DownloadingSettingFile;
			case "download2":
				return TotalProgress.phase3_step2_download2;
			case "IP-A1_SERIES.bin":
				return TotalProgress.phase3_step2_DownloadingFWUpdater;
			case "extract_start":
				return TotalProgress.phase3_step3_ExtractingFiles_start;
			case "extract_end":
				return TotalProgress.phase3_step3_ExtractingFiles_end;
			case "convert_start":
				return TotalProgress.phase3_step4_ConvertFiles_start;
			case "convert_end":
				return TotalProgress.phase3_step4_ConvertFiles_end;
			case "write":
				return TotalProgress.phase4_step1_DONT_TURN_OFF_THE_DEVICE;
			case "done":
				return TotalProgress.phase4_step2_COMPLETE;
			case "abort":
				return TotalProgress.phase4_step2_ABORT;
			default:
				return null;
			}
		}

		private FormMain main;

		/// <summary>
		/// Set in OnStart and read by the progress, error and finish callbacks, so it reflects the
		/// most recently started transfer.
		/// </summary>
		private Direction directionState;

		private System.Timers.Timer timerTimeout;

		private System.Timers.Timer timerProgress;

		private int currentProgressSteps;

		/// <summary>
		/// Used until a finish event sets a maximum for a specific step.
		/// </summary>
		private int maxProgressSteps = 100;
	}
}
