namespace IPHornV2Updater
{
	internal class FileSize
	{
		/// <summary>
		/// Matches the literal total that OnProgress uses for data.zip uploads.
		/// </summary>
		public const long MaxConfigSize = 85983232L;
	}
}
