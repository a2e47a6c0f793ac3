/*
 * Shared constants and enums for the updater: the log prefix, device model kinds, numbered update
 * progress steps, trigger and direction kinds, and language codes.
 */
namespace IPHornV2Updater
{
    using System;

    static class LogPrefix
    {
        public const string AppName = "IPA1SC15V2Updater";
        /// <summary>
        /// Gives a log prefix of the app name followed by a colon and a space.
        /// </summary>
        public const string Prefix = AppName + ": ";
    }

    enum ModelType
    {
        Q,
        M,
        Unknown,
        /// <summary>
        /// Alias with the same value as M, so checks against SupportedModel match only M.
        /// </summary>
        SupportedModel = M
    }

    enum TotalProgress
    {
        phase0_step1_CheckingDeviceARP = 1,
        phase1_step1_CheckingFirmwareVersion,
        phase1_step2_PreparingUpdate,
        phase1_step3_CheckingModelInformation,
        phase1_step4_StartingUpdate,
        phase1_step5_SavingSettingFile,
        phase2_step1_WaitingForReboot,
        phase2_step2_Booting_1,
        phase2_step3_Booting_2,
        phase2_step4_Booting_3,
        /// <summary>
        /// The explicit values equal the implicit sequence, since phase2_step4_Booting_3 is 10.
        /// </summary>
        phase3_step1_download1 = 11,
        phase3_step1_DownloadingSettingFile,
        phase3_step2_download2 = 13,
        phase3_step2_DownloadingFWUpdater,
        phase3_step3_ExtractingFiles_start = 15,
        phase3_step3_ExtractingFiles_end,
        phase3_step4_ConvertFiles_start = 17,
        phase3_step4_ConvertFiles_end,
        phase4_step1_DONT_TURN_OFF_THE_DEVICE,
        phase4_step2_COMPLETE,
        phase4_step2_ABORT,
        /// <summary>
        /// Equals COMPLETE, which is 20, so ABORT at 21 falls one past this total.
        /// </summary>
        totalSteps = phase4_step2_COMPLETE
    };

    enum Trigger
    {
        Start,
        Progress,
        Finish
    }

    enum Direction
    {
        Write,
        Read
    };

    static class LanguageParam
    {
        public const string Japanse = "jp";
        public const string English = "en";
        public const string Default = "default";
    }
}
