/*
 * CallbackTftpServer uses these both as timeout lengths and as progress maxima, because its ticker
 * advances once per second.
 */
namespace IPHornV2Updater
{
	/// <summary>
	/// Step timeouts in seconds.
	/// </summary>
	internal class MaxTimeInSec
	{
		/// <summary>
		/// Multiplied by a seconds value to give a timer interval, so 30 becomes 30000 ms.
		/// </summary>
		public const double OneSecondInMsec = 1000.0;

		public const int TimeoutARP = 3;

		public const int TimeoutRemoteAPI = 15;

		public const int TimeoutCheckingModelInformation = 90;

		public const int TimeoutSettingFile = 900;

		public const int TimeoutFWUpdater = 900;

		public const int TimeoutExtractFiles = 120;

		public const int TimeoutConvertFiles = 30;

		public const int TimeoutWrite = 300;

		public const int TimeoutNormal = 30;
	}
}
