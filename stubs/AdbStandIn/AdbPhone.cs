// Stand-in for an Android phone: the state of the one phone that the stand-in adb and the stand-in
// helper app share, kept in a folder so that it lasts between adb calls. The folder is
// ADB_STANDIN_PHONE, else "phone" beside adb.exe; a missing one is made as a new phone:
//   props           key=value lines: getprop values (ro.serialno, ro.product.brand, ro.product.model,
//                   ro.build.version.release, ro.build.version.sdk, ...) and the stand-in's own
//                   settings: standin.adb (device, offline, unauthorized, or off = USB debugging
//                   off), standin.root (1 = su works), standin.imei, .imsi, .phone_number, .kernel,
//                   .mac, .battery, .screen (WxH), .data_size and .sd_size (bytes, 0 = no SD card),
//                   .install_location (0 auto, 1 internal, 2 SD card)
//   storage/        the phone's file system; /sdcard is /mnt/sdcard, the SD card
//   storage/data/system/packages.list   installed packages, "<package> <apk path>" a line
//   contacts.xml    contact groups and contacts, each Contact as the helper app sends it
//   forward         the ports adb forwards, "tcp:<local> tcp:<remote>" a line
//   running         the packages whose service was started
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace StandIn
{
    /// <summary>
    /// The phone's state folder.
    /// </summary>
    public class AdbPhone
    {
        /// <summary>
        /// The port the helper app listens on; the phone's network is this machine's loopback.
        /// </summary>
        public const int HelperPort = 12580;

        public readonly string Folder;

        public AdbPhone(string folder)
        {
            Folder = Path.GetFullPath(folder);
            if (!File.Exists(Path.Combine(Folder, "props")))
            {
                foreach (string dir in new[] { "/data/app", "/data/data", "/data/local/tmp", "/data/system", "/system/app", "/mnt/sdcard" })
                {
                    Directory.CreateDirectory(Local(dir));
                }
                File.WriteAllLines(Path.Combine(Folder, "props"), new[] {
                    "ro.serialno=0123456789ABCDEF", "ro.product.brand=StandIn", "ro.product.model=StandIn S1",
                    "ro.build.version.release=4.4.2", "ro.build.version.sdk=19", "ro.build.display.id=KOT49H",
                    "gsm.version.baseband=M8974A-2.0.50", "standin.adb=device", "standin.root=1",
                    "standin.imei=355555000000001", "standin.imsi=460001234567890", "standin.phone_number=13800000000",
                    "standin.kernel=3.4.0", "standin.mac=02:00:00:00:00:01", "standin.battery=85", "standin.screen=480x800",
                    "standin.data_size=2147483648", "standin.sd_size=4294967296", "standin.install_location=0" });
                File.WriteAllText(Path.Combine(Folder, "contacts.xml"), "<contacts><group><GroupId>1</GroupId><GroupName>Friends</GroupName></group>"
                    + "<group><GroupId>2</GroupId><GroupName>Family</GroupName></group></contacts>");
                File.WriteAllText(Packages, "");
            }
        }

        /// <summary>
        /// ADB_STANDIN_PHONE, else the folder "phone" beside the program.
        /// </summary>
        public static string DefaultFolder()
        {
            return Environment.GetEnvironmentVariable("ADB_STANDIN_PHONE") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "phone");
        }

        /// <summary>
        /// The props; a key given again takes the last value.
        /// </summary>
        public Dictionary<string, string> Props()
        {
            return Lines("props").Where(l => l.Contains("=")).GroupBy(l => l.Substring(0, l.IndexOf('='))).ToDictionary(g => g.Key, g => g.Last().Substring(g.Key.Length + 1));
        }

        public string Prop(string key)
        {
            string value;
            return Props().TryGetValue(key, out value) ? value : string.Empty;
        }

        public void SetProp(string key, string value)
        {
            Dictionary<string, string> props = Props();
            props[key] = value;
            Write(Path.Combine(Folder, "props"), props.Select(p => p.Key + "=" + p.Value));
        }

        /// <summary>
        /// The lines of a state file, none when it is missing.
        /// </summary>
        public List<string> Lines(string name)
        {
            string file = Path.Combine(Folder, name);
            return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Length > 0).ToList() : new List<string>();
        }

        public void SaveLines(string name, IEnumerable<string> lines)
        {
            Write(Path.Combine(Folder, name), lines);
        }

        /// <summary>
        /// Writes a state file whole through a temporary file, so that another process never reads it half written.
        /// </summary>
        private static void Write(string file, IEnumerable<string> lines)
        {
            File.WriteAllLines(file + ".tmp", lines);
            if (File.Exists(file))
            {
                File.Replace(file + ".tmp", file, null);
            }
            else
            {
                File.Move(file + ".tmp", file);
            }
        }

        /// <summary>
        /// Runs one adb call alone: the lock file is made exclusively, and taken over after 5 s.
        /// </summary>
        public T Locked<T>(Func<T> call)
        {
            string file = Path.Combine(Folder, "lock");
            FileStream lockFile = null;
            for (DateTime end = DateTime.Now.AddSeconds(5); lockFile == null && DateTime.Now < end; System.Threading.Thread.Sleep(20))
            {
                try
                {
                    lockFile = new FileStream(file, FileMode.CreateNew);
                }
                catch (IOException)
                {
                }
            }
            try
            {
                return call();
            }
            finally
            {
                if (lockFile != null)
                {
                    lockFile.Dispose();
                }
                File.Delete(file);
            }
        }

        /// <summary>
        /// The local path of a path on the phone.
        /// </summary>
        public string Local(string path)
        {
            path = "/" + path.Trim('/');
            if (path == "/sdcard" || path.StartsWith("/sdcard/"))
            {
                path = "/mnt" + path;
            }
            return Path.Combine(new[] { Folder, "storage" }.Concat(path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
        }

        private string Packages
        {
            get { return Local("/data/system/packages.list"); }
        }

        /// <summary>
        /// The installed packages and the paths of their APKs on the phone.
        /// </summary>
        public Dictionary<string, string> Installed()
        {
            return File.ReadAllLines(Packages).Where(l => l.Contains(" ")).ToDictionary(l => l.Split(' ')[0], l => l.Substring(l.IndexOf(' ') + 1));
        }

        private void SaveInstalled(Dictionary<string, string> packages)
        {
            Write(Packages, packages.Select(p => p.Key + " " + p.Value));
        }

        public bool HasCard
        {
            get { return long.Parse(Prop("standin.sd_size")) > 0; }
        }

        /// <summary>
        /// Bytes used in the phone's memory (everything but the SD card) or on the SD card.
        /// </summary>
        public long Used(bool card)
        {
            string sd = Local("/mnt/sdcard");
            return Directory.GetFiles(card ? sd : Local("/"), "*", SearchOption.AllDirectories)
                .Where(f => card || !f.StartsWith(sd + Path.DirectorySeparatorChar)).Sum(f => new FileInfo(f).Length);
        }

        public long Free(bool card)
        {
            return long.Parse(Prop(card ? "standin.sd_size" : "standin.data_size")) - Used(card);
        }

        /// <summary>
        /// "aapt dump badging" of a local APK, empty when aapt cannot read it.
        /// </summary>
        public static string Badging(string apk)
        {
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("aapt", "dump badging \"" + apk + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
            {
                process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? output : string.Empty;
            }
        }

        /// <summary>
        /// pm install: installs the APK at a phone path to the install location, as pm prints it.
        /// </summary>
        public string Install(string path, bool replace)
        {
            string apk = Local(path);
            if (!File.Exists(apk))
            {
                return "Failure [INSTALL_FAILED_INVALID_URI]";
            }
            string badging = Badging(apk);
            string package = Regex.Match(badging, "package: name='([^']*)'").Groups[1].Value;
            Match sdk = Regex.Match(badging, "sdkVersion:'(\\d+)'");
            Dictionary<string, string> packages = Installed();
            bool card = Prop("standin.install_location") == "2";
            if (package.Length == 0)
            {
                return "Failure [INSTALL_FAILED_INVALID_APK]";
            }
            if (sdk.Success && int.Parse(sdk.Groups[1].Value) > int.Parse(Prop("ro.build.version.sdk")))
            {
                return "Failure [INSTALL_FAILED_OLDER_SDK]";
            }
            if (packages.ContainsKey(package) && !replace)
            {
                return "Failure [INSTALL_FAILED_ALREADY_EXISTS]";
            }
            if (card && !HasCard)
            {
                return "Failure [INSTALL_FAILED_MEDIA_UNAVAILABLE]";
            }
            if (new FileInfo(apk).Length > Free(card))
            {
                return "Failure [INSTALL_FAILED_INSUFFICIENT_STORAGE]";
            }
            if (packages.ContainsKey(package))
            {
                File.Delete(Local(packages[package]));
            }
            packages[package] = (card ? "/mnt/sdcard/.android_secure/" : "/data/app/") + package + "-1.apk";
            Directory.CreateDirectory(Path.GetDirectoryName(Local(packages[package])));
            File.Copy(apk, Local(packages[package]), true);
            Directory.CreateDirectory(Local("/data/data/" + package));
            SaveInstalled(packages);
            return "\tpkg: " + path + "\nSuccess";
        }

        /// <summary>
        /// pm uninstall: removes the package, its APK and its data.
        /// </summary>
        public string Uninstall(string package)
        {
            Dictionary<string, string> packages = Installed();
            if (!packages.ContainsKey(package))
            {
                return "Failure";
            }
            File.Delete(Local(packages[package]));
            if (Directory.Exists(Local("/data/data/" + package)))
            {
                Directory.Delete(Local("/data/data/" + package), true);
            }
            packages.Remove(package);
            SaveInstalled(packages);
            SaveLines("running", Lines("running").Where(l => l != package));
            return "Success";
        }
    }
}
