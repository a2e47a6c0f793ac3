// Stand-in for the device that this program updates, which can't be had here. A console program
// that plays the device's side of the update: the HTTP API under /api/v1/firmware/ with Digest
// authentication (MD5, qop=auth), reading the uploaded package, then the TFTP transfers to the
// serverip that the package names, from its own address. It prints each step it takes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DeviceStandIn
{
    public class Settings
    {
        public string Address = "127.0.0.1";
        public int Port = 80;
        public string User = "admin";
        public string Password = "admin";
        public string Version = "v1.0.0";
        public string Model = "M100";
        /// <summary>The file name of the step at which the device sends abort instead.</summary>
        public string FailAt;
        public string SaveDir = "device-files";
        public int RebootSeconds = 2;

        /// <summary>Options as --address 127.0.0.1 --port 80 --user --password --version --model
        /// --fail-at --save-dir --reboot-seconds.</summary>
        public static Settings Parse(string[] args)
        {
            var settings = new Settings();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--address": settings.Address = value; break;
                    case "--port": settings.Port = int.Parse(value); break;
                    case "--user": settings.User = value; break;
                    case "--password": settings.Password = value; break;
                    case "--version": settings.Version = value; break;
                    case "--model": settings.Model = value; break;
                    case "--fail-at": settings.FailAt = value; break;
                    case "--save-dir": settings.SaveDir = value; break;
                    case "--reboot-seconds": settings.RebootSeconds = int.Parse(value); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return settings;
        }
    }

    public class Device : IDisposable
    {
        const string Realm = "device";
        readonly Settings settings;
        readonly HttpListener listener = new HttpListener();
        readonly HashSet<string> nonces = new HashSet<string>();
        /// <summary>The script of the last good upload; null before one.</summary>
        Dictionary<string, string> script;

        public Device(Settings settings)
        {
            this.settings = settings;
        }

        static void Main(string[] args)
        {
            using (var device = new Device(Settings.Parse(args)))
            {
                device.Start();
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Log(string message)
        {
            Console.WriteLine("device: " + message);
        }

        public void Start()
        {
            listener.Prefixes.Add($"http://{settings.Address}:{settings.Port}/");
            listener.Start();
            Log($"HTTP API on {settings.Address}:{settings.Port}, firmware {settings.Version}, model {settings.Model}");
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return; // closed
                    }
                    Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext context)
        {
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            string path = context.Request.Url.AbsolutePath;
            Log($"{context.Request.HttpMethod} {path}");
            Action then = null;
            string reply;
            if (!Authorized(context.Request))
            {
                string nonce = Guid.NewGuid().ToString("N");
                lock (nonces)
                {
                    nonces.Add(nonce);
                }
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", $"Digest realm=\"{Realm}\", qop=\"auth\", nonce=\"{nonce}\", algorithm=MD5");
                reply = Reply(false, 3);
            }
            else if (path == "/api/v1/firmware/version")
            {
                reply = "{\"result\": true, \"response\": {\"code\": 0, \"version\": \"" + settings.Version + "\"}}";
            }
            else if (path == "/api/v1/firmware/upload" && context.Request.HttpMethod == "POST")
            {
                script = ReadPackage(body.ToArray());
                reply = Reply(script != null, script != null ? 0 : 1);
                var upload = script;
                if (upload != null)
                {
                    then = () => SendModelInfo(upload);
                }
            }
            else if (path == "/api/v1/firmware/update")
            {
                reply = Reply(script != null, script != null ? 0 : 1);
                var update = script;
                if (update != null)
                {
                    then = () => RunUpdate(update);
                }
            }
            else
            {
                context.Response.StatusCode = 404;
                reply = Reply(false, 5);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            if (then != null)
            {
                new Thread(() => then()) { IsBackground = true }.Start();
            }
        }

        static string Reply(bool result, int code)
        {
            return "{\"result\": " + (result ? "true" : "false") + ", \"response\": {\"code\": " + code + "}}";
        }

        static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        bool Authorized(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Digest "))
            {
                return false;
            }
            var fields = Regex.Matches(header.Substring(7), @"(\w+)=(?:""([^""]*)""|([^,\s]*))").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            string[] needed = { "username", "realm", "nonce", "uri", "qop", "nc", "cnonce", "response" };
            if (needed.Any(name => !fields.ContainsKey(name)) || fields["username"] != settings.User || fields["qop"] != "auth")
            {
                return false;
            }
            lock (nonces)
            {
                if (!nonces.Contains(fields["nonce"]))
                {
                    return false;
                }
            }
            string ha1 = Md5($"{settings.User}:{fields["realm"]}:{settings.Password}");
            string ha2 = Md5($"{request.HttpMethod}:{fields["uri"]}");
            return fields["response"] == Md5($"{ha1}:{fields["nonce"]}:{fields["nc"]}:{fields["cnonce"]}:auth:{ha2}");
        }

        /// <summary>
        /// Unpacks the .tar.xz with Debian's tar and reads 4gpa_installer/script_fw_config.script;
        /// null when the body is not such a package.
        /// </summary>
        Dictionary<string, string> ReadPackage(byte[] package)
        {
            string dir = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllBytes(Path.Combine(dir, "package.tar.xz"), package);
                var tar = Process.Start(new ProcessStartInfo("tar", "-xJf package.tar.xz") { WorkingDirectory = dir, UseShellExecute = false });
                tar.WaitForExit();
                string path = Path.Combine(dir, "4gpa_installer", "script_fw_config.script");
                if (tar.ExitCode != 0 || !File.Exists(path))
                {
                    Log("upload: not a package");
                    return null;
                }
                var values = File.ReadAllLines(path).Select(line => line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries))
                    .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1].Trim());
                string[] needed = { "ipaddr", "serverip", "updater", "datafile", "setting" };
                if (needed.Any(name => !values.ContainsKey(name)))
                {
                    Log("upload: the script lacks a value");
                    return null;
                }
                Log("upload: " + string.Join(", ", values.Select(pair => pair.Key + " " + pair.Value)));
                return values;
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        TftpClient Client(Dictionary<string, string> upload)
        {
            return new TftpClient(IPAddress.Parse(settings.Address), IPAddress.Parse(upload["serverip"]), Log);
        }

        void SendModelInfo(Dictionary<string, string> upload)
        {
            try
            {
                Client(upload).Write("model_info.csv", Encoding.ASCII.GetBytes($"IP-A1SC15,{settings.Address},{settings.Model}"));
            }
            catch (IOException e)
            {
                Log("model_info.csv: " + e.Message);
            }
        }

        /// <summary>The device's own settings file: what it sends, and expects to read back.</summary>
        byte[] SettingsFile()
        {
            var text = new StringBuilder($"address={settings.Address}\nport={settings.Port}\nuser={settings.User}\nmodel={settings.Model}\nversion={settings.Version}\n");
            for (int i = 0; i < 64; i++)
            {
                text.Append($"entry{i}={settings.Model}-{i * 7919}\n");
            }
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        void RunUpdate(Dictionary<string, string> upload)
        {
            TftpClient tftp = Client(upload);
            bool setting = upload["setting"] == "1";
            byte[] data = SettingsFile();
            var steps = new List<KeyValuePair<string, Action<string>>>();
            Action<string, Action<string>> step = (name, action) => steps.Add(new KeyValuePair<string, Action<string>>(name, action));
            Action<string> mark = name => tftp.Write(name, new byte[0]);
            Action<string> read = name => Save(name, tftp.Read(name));
            if (setting)
            {
                step(upload["datafile"], name => tftp.Write(name, data));
            }
            step("rebooting", name => { mark(name); Log("rebooting"); Thread.Sleep(settings.RebootSeconds * 1000); });
            step("zImage", read);
            step("imx6ull-var-dart-ipa1sc15-nand-sd-card.dtb", read);
            step("meldaria-nwpa-initramfs-image-imx6ul-var-dart.cpio.gz", read);
            step("download1", mark);
            if (setting)
            {
                step(upload["datafile"], name =>
                {
                    byte[] back = tftp.Read(name);
                    Save(name, back);
                    if (!back.SequenceEqual(data))
                    {
                        throw new IOException("the settings read back differ from those sent");
                    }
                });
            }
            step("download2", mark);
            step(upload["updater"], read);
            foreach (string name in new[] { "extract_start", "extract_end", "convert_start", "convert_end", "write", "done" })
            {
                step(name, mark);
            }
            try
            {
                foreach (var pair in steps)
                {
                    if (pair.Key == settings.FailAt)
                    {
                        throw new IOException("fails at " + pair.Key + " (setting)");
                    }
                    pair.Value(pair.Key);
                }
                Log("update done");
            }
            catch (IOException e)
            {
                Log("abort: " + e.Message);
                try
                {
                    mark("abort");
                }
                catch (IOException)
                {
                }
            }
        }

        void Save(string name, byte[] bytes)
        {
            Directory.CreateDirectory(settings.SaveDir);
            File.WriteAllBytes(Path.Combine(settings.SaveDir, name), bytes);
        }
    }
}
