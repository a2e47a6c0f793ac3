namespace IPHornV2Updater
{
	internal class FileSize
	{
		/// <summary>
		/// The total that OnProgress uses for data.zip uploads.
		/// </summary>
		public const long MaxConfigSize = 85983232L;
	}
}
