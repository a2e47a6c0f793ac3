using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using DeviceStandIn;
using IPHornV2Updater.Properties;
using Xunit;

namespace IPHornV2Updater.Tests
{
    /// <summary>The rules that the update's steps rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void CallbackMapsDataZipByDirection()
        {
            // The mapping method is non-public, so it is found by reflection under its name as
            // spelled, and every call passes Trigger.Start.
            MethodInfo map = typeof(CallbackTftpServer).GetMethod("GetTotalProress", BindingFlags.NonPublic | BindingFlags.Instance);
            var callback = new CallbackTftpServer(null);
            Func<string, Direction, object> step = (name, direction) => map.Invoke(callback, new object[] { name, direction, Trigger.Start });
            Assert.Equal(TotalProgress.phase1_step5_SavingSettingFile, step("data.zip", Direction.Write));
            // The same name data.zip maps to a different step by direction: written by the device
            // it is phase 1 step 5, and read back it is phase 3 step 1.
            Assert.Equal(TotalProgress.phase3_step1_DownloadingSettingFile, step("data.zip", Direction.Read));
            // A name outside the mapping gives null rather than an exception.
            Assert.Null(step("unknown", Direction.Write));
        }

        [Fact]
        public void RemoteApiParsesResultsAndAuthenticationFailures()
        {
            Assert.True(RemoteAPI.ParseJson("{\"result\": true, \"response\": {\"code\": 0}}"));
            Assert.False(RemoteAPI.ParseJson("{\"result\": false, \"response\": {\"code\": 1}}"));
            // Response codes 3 and 4 both count as authentication failures, and a body that is not
            // JSON means the device is not ready.
            Assert.Throws<AuthenticationException>(() => RemoteAPI.ParseJson("{\"result\": false, \"response\": {\"code\": 3}}"));
            Assert.Throws<DeviceNotReadyException>(() => RemoteAPI.ParseJson("<html>"));
            Assert.Equal("v1.0.0", RemoteAPI.ParseJsonFirmwareVersion("{\"result\": true, \"response\": {\"code\": 0, \"version\": \"v1.0.0\"}}"));
            Assert.Throws<AuthenticationException>(() => RemoteAPI.ParseJsonFirmwareVersion("{\"result\": false, \"response\": {\"code\": 4}}"));
        }

        [Fact]
        public void PackageHoldsTheScriptUnderItsFolder()
        {
            using (var updater = new WorkUpdater())
            {
                string package = updater.CreateTempUpdater(Path.Combine(WorkUpdater.GetExeDir(), "xz.exe"), "127.0.0.1", "127.0.0.1", Consts.FileName_data, 0);
                // The -J flag reads the xz-compressed package and -O writes only the named member
                // to standard output, so a tar with xz support must be on the path.
                var tar = Process.Start(new ProcessStartInfo("tar", $"-xJOf \"{package}\" 4gpa_installer/script_fw_config.script") { UseShellExecute = false, RedirectStandardOutput = true });
                string script = tar.StandardOutput.ReadToEnd();
                tar.WaitForExit();
                Assert.Equal("ipaddr   127.0.0.1\nserverip 127.0.0.1\nupdater  IP-A1_SERIES.bin\ndatafile data.zip\nsetting 0\n", script);
            }
        }

        [Fact]
        public void TftpServerRefusesOutsideAnUpdateAndForeignRequests()
        {
            string dir = WorkDir.GetWorkdir();
            var server = new TftpServerHander(dir, new CallbackTftpServer(App.OnUiThread(() => new FormMain())));
            server.Start();
            try
            {
                var device = new TftpClient(IPAddress.Loopback, IPAddress.Loopback, _ => { });
                Func<Action, string> refusal = action => Assert.Throws<IOException>(action).Message;
                Assert.Contains("refused", refusal(() => device.Read("zImage")));

                server.StartUpdate("127.0.0.1");
                Assert.Equal(Resources.file_zImage, device.Read("zImage"));
                Assert.Contains("refused", refusal(() => new TftpClient(IPAddress.Parse("127.0.0.2"), IPAddress.Loopback, _ => { }).Read("zImage")));
                Assert.Contains("refused", refusal(() => device.Write("zImage", new byte[1])));
                Directory.CreateDirectory(dir + "x");
                File.WriteAllText(Path.Combine(dir + "x", "secret"), "s");
                // The file exists in a sibling folder, so this refusal comes from the path leaving
                // the work folder and not from a missing file.
                Assert.Contains("refused", refusal(() => device.Read("../" + Path.GetFileName(dir) + "x/secret")));
                // 1500 bytes travel as blocks of 512, 512 and 476, so both the write and the read
                // back span several blocks.
                byte[] data = Encoding.ASCII.GetBytes(new string('s', 1500));
                device.Write("data.zip", data);
                // A second write of data.zip within the same update is refused.
                Assert.Contains("refused", refusal(() => device.Write("data.zip", data)));
                Assert.Equal(data, device.Read("data.zip"));

                server.StopUpdate();
                Assert.Contains("refused", refusal(() => device.Read("zImage")));
            }
            finally
            {
                // Disposing here frees UDP port 69 for later tests even when an assertion above
                // fails.
                server.Dispose();
                WorkDir.Removedir(dir + "x");
            }
        }
    }
}
