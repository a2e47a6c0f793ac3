/*
 * Names and removes temporary folders under a fixed folder in the system temp path. GetWorkdir
 * returns a fresh random path without creating it, and Removedir deletes a whole tree, skipping a
 * missing folder and ignoring any failure.
 */
using System;
using System.IO;

using IPHornV2Updater;

namespace IPHornV2Updater
{
    class WorkDir
    {
        public static string GetTopWorkdir()
        {
            return Path.Combine(Path.GetTempPath(), "_IPA1SC15V2Updater");
        }

        public static string GetWorkdir()
        {
            return Path.Combine(GetTopWorkdir(), Path.GetRandomFileName());
        }

        public static void Removedir(string dirname)
        {
            try
            {
                //  Clear Updating directory.
                if (Directory.Exists(dirname))
                {
                    Directory.Delete(dirname, true);
                }
            }
            catch( Exception )
            {
                //  NOP
            }
        }
    }
}
