using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace IPHornV2Updater
{
    static class Program
    {
        /// <summary>
        /// The optional first argument is one of LanguageParam; none, or default, keeps the
        /// system's language.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            SetLanguage(args.Length > 0 ? args[0] : LanguageParam.Default);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());
        }

        /// <summary>
        /// Sets the language of every thread, because timer and TFTP threads read messages too.
        /// </summary>
        static void SetLanguage(string language)
        {
            CultureInfo culture;
            switch (language)
            {
                case LanguageParam.Japanse:
                    culture = new CultureInfo("ja-JP");
                    break;
                case LanguageParam.English:
                    culture = new CultureInfo("en-US");
                    break;
                default:
                    return;
            }
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }
}
