/*
 * Holds the filenames whose transfers identify update steps. CallbackTftpServer matches the same
 * values as string literals when it maps a transfer to its step, so a name changed here must also
 * change there.
 */
namespace IPHornV2Updater
{
	internal class Consts
	{
		public const string FileName_model_info_csv = "model_info.csv";

		public const string FileName_rebooting = "rebooting";

		public const string FileName_zImage = "zImage";

		/// <summary>
		/// Both device-tree names map to the same boot step, so either board variant advances
		/// progress in the same way.
		/// </summary>
		public const string FileName_imx6ull_var_dart_ipa1sc15_nand_sd_card = "imx6ull-var-dart-ipa1sc15-nand-sd-card.dtb";

		public const string FileName_imx6ull_var_dart_6ulcustomboard_nand_sd_card = "imx6ull-var-dart-6ulcustomboard-nand-sd-card.dtb";

		public const string FileName_meldaria_nwpa_initramfs_image_imx6ul_var_dart_cpio = "meldaria-nwpa-initramfs-image-imx6ul-var-dart.cpio.gz";

		public const string FileName_download1 = "download1";

		/// <summary>
		/// Used in both directions: a write is the settings upload and a read is the settings
		/// download.
		/// </summary>
		public const string FileName_data = "data.zip";

		public const string FileName_download2 = "download2";

		public const string FileName_FWUpdater = "IP-A1_SERIES.bin";

		public const string FileName_extract_start = "extract_start";

		public const string FileName_extract_end = "extract_end";

		public const string FileName_convert_start = "convert_start";

		public const string FileName_convert_end = "convert_end";

		public const string FileName_write = "write";

		public const string FileName_done = "done";

		public const string FileName_abort = "abort";
	}
}
