/*
 * Builds the compressed installer package for one device in a private temporary folder. The
 * constructor picks a random folder path under WorkDir's top folder. Each CreateTempUpdater call
 * makes a random subfolder there, writes the embedded installer tar into it, and writes two
 * configuration files holding the device and PC addresses. It then appends those files to the tar
 * with tar.exe, compresses the tar with the given xz program and returns the .xz path. Stop and
 * Dispose delete the whole folder with everything built in it.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace IPHornV2Updater
{
    //  Generate a temporary directory with workUdater.
    class WorkUpdater : IDisposable
    {
        bool _disposedValue = false;
        string topWorkdir;

        static byte[] bytes_file_4gpa_installer = Properties.Resources.file_4gpa_installer;

        //  Retrieves the path of an executable file.
        public static string GetExeDir()
        {
            // The folder of the entry assembly, that is, of the program's own executable.
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public WorkUpdater()
        {
            topWorkdir = WorkDir.GetWorkdir();
        }
        /// <summary>
        /// Acts only when no folder path is held: it then picks a new one, clears anything at that
        /// path and creates it.
        /// </summary>
        public void Start()
        {
            if (topWorkdir == null)
            {
                topWorkdir = WorkDir.GetWorkdir();
                WorkDir.Removedir(topWorkdir);
                Directory.CreateDirectory(topWorkdir);
            }
        }

        public void Stop()
        {
            //  Delete the whole directory
            WorkDir.Removedir(topWorkdir);
        }

        /// <summary>
        /// Standard dispose pattern: the flag turns repeated calls into no-ops, and the folder is
        /// deleted only when called with disposing true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Delete the whole directory.
                    Stop();
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Returns only a path; CreateTempUpdater creates the folder, together with its package
        /// subfolder, through Directory.CreateDirectory.
        /// </summary>
        string CreateWorkdir( )
        {
            return Path.Combine(topWorkdir, Path.GetRandomFileName());
        }

        void CreateTemp4gpaInstallerTar( string tarFilePath )
        {
              // FileMode.Create overwrites any file already at that path.
              using (FileStream fs = new FileStream(tarFilePath, FileMode.Create))
            using (BinaryWriter bw = new BinaryWriter(fs))
            {
                bw.Write(bytes_file_4gpa_installer);
            }
        }

        //  dataFilename: shortfilename.
        //
        //  Workdir\
        //      '4gpa_installer'
        //          ..\script_fw_config.script
        //          ..\4gpa_config.sh
        //      '4gpa_installer.tar'
        //      '4gpa_installer.tar.xz'
        //
        public string CreateTempUpdater(string xzEXEfilePath, string ipaddrTarget, string ipaddrPC, string dataFilename, int setting)
        {
            // The same relative paths are used to write the files and as the tar entry names.
            const string relativeScriptPath = "4gpa_installer\\script_fw_config.script";
            const string relativeShellPath = "4gpa_installer\\4gpa_config.sh";

            string workdir = CreateWorkdir();

            string package = Path.Combine(workdir, @"4gpa_installer");
            Directory.CreateDirectory(package);
            string path_to_script = Path.Combine(workdir, relativeScriptPath);
            string path_to_shell = Path.Combine(workdir, relativeShellPath);
            string path_to_tarFile = Path.Combine(workdir, @"4gpa_installer.tar");
            string workingDirectory;
            CreateTemp4gpaInstallerTar( path_to_tarFile );

            // Both files are ASCII with bare \n line endings; setting 3, for example, becomes the
            // lines "setting 3" and "SETTING=3".
            using (var sw = new StreamWriter(path_to_script, false, Encoding.ASCII))
            {
                sw.Write("ipaddr   " + ipaddrTarget + "\n");
                sw.Write("serverip " + ipaddrPC + "\n");
                sw.Write("updater  IP-A1_SERIES.bin\n");
                sw.Write("datafile " + dataFilename + "\n");
                sw.Write($"setting {setting}\n");
            }
            using (var sw = new StreamWriter(path_to_shell, false, Encoding.ASCII))
            {
                sw.Write("IPADDR=" + ipaddrTarget + "\n");
                sw.Write("SERVER=" + ipaddrPC + "\n");
                sw.Write("DATAFILE=" + dataFilename + "\n");
                sw.Write($"SETTING={setting}\n");
            }
            // "u" adds both config files to the embedded tar. Running from workdir keeps the
            // member paths relative. The names are quoted so that their backslash arrives whole.
            string arguments = $"uf \"{path_to_tarFile}\" \"{relativeScriptPath}\" \"{relativeShellPath}\"";
            workingDirectory = workdir;
            // CallCommand waits for tar to exit, so xz below sees the finished archive.
            CallCommand(@"tar.exe", arguments, workingDirectory);

            workingDirectory = workdir;
            arguments = $"-f \"{path_to_tarFile}\"";
            // xz compresses the tar into 4gpa_installer.tar.xz, and -f lets it replace an .xz
            // already at that path.
            CallCommand(xzEXEfilePath, arguments, workingDirectory);

            //  Delete the package directory.
            Directory.Delete(package, true);

            // Relies on xz's default naming, which appends .xz to the input path.
            return path_to_tarFile + ".xz";
        }


        /// <summary>
        /// Runs a program in workingDirectory and blocks until it exits. Standard output is read to
        /// the end before WaitForExit, so a child that fills the pipe is not left waiting for a
        /// reader. The output is returned; the exit code is not looked at.
        /// </summary>
        static string CallCommand(string filename, string arguments, string workingDirectory)
        {
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = filename,          //  Trusted to use exec() with the system PATH.
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    WorkingDirectory = workingDirectory,
                }
            };
            process.Start();
            string strOutput = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            process.Dispose();
            return strOutput;
        }
    }
}
