using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using U.Tool;

namespace U.MobileTool
{
    /// <summary>
    /// Runs adb (adb.exe in the program folder) for a phone and reads what it prints.
    /// </summary>
    public class AndriodTool
    {
        /// <summary>
        /// The port the helper app listens on in the phone, forwarded to the same port here.
        /// </summary>
        public const int HelperPort = 12580;

        private static AndriodTool andriodTool;

        private string helperPackage;

        public static AndriodTool Instance()
        {
            if (andriodTool == null)
            {
                andriodTool = new AndriodTool();
            }
            return andriodTool;
        }

        /// <summary>
        /// Runs adb with the arguments and returns its output followed by its errors.
        /// </summary>
        internal string Adb(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(UTool.GetLocation(), "adb.exe"), args);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        private string Device(FormingMobile fm)
        {
            return "-s " + fm.Serialnumber + " ";
        }

        /// <summary>
        /// Runs a command line in the phone's shell and returns what it printed. The line is passed
        /// whole, so quote paths with spaces in single quotes.
        /// </summary>
        public string shell(FormingMobile fm, string command)
        {
            return Adb(Device(fm) + "shell \"" + command.Replace("\"", "\\\"") + "\"");
        }

        /// <summary>
        /// Copies a local file to the phone; progress gets the file's length once it is sent.
        /// </summary>
        public bool push(FormingMobile fm, string local, string remote, delegateSendAction progress)
        {
            string output = Adb(Device(fm) + "push \"" + local + "\" \"" + remote + "\"");
            if (output.IndexOf("bytes in") == -1)
            {
                return false;
            }
            if (progress != null)
            {
                long length = new FileInfo(local).Length;
                progress(length, length);
            }
            return true;
        }

        /// <summary>
        /// Copies a file or folder from the phone to a local path.
        /// </summary>
        public bool pull(FormingMobile fm, string remote, string local)
        {
            return Adb(Device(fm) + "pull \"" + remote + "\" \"" + local + "\"").IndexOf("bytes in") != -1;
        }

        /// <summary>
        /// The phone's screen, or null when it cannot be taken.
        /// </summary>
        public Image screencap(FormingMobile fm)
        {
            string local = Path.GetTempFileName();
            try
            {
                shell(fm, "screencap -p /data/local/tmp/screen.png");
                if (!pull(fm, "/data/local/tmp/screen.png", local))
                {
                    return null;
                }
                shell(fm, "rm /data/local/tmp/screen.png");
                return new Bitmap(new MemoryStream(File.ReadAllBytes(local)));
            }
            finally
            {
                File.Delete(local);
            }
        }

        /// <summary>
        /// Forwards the helper app's port and opens it. errstring is "offline" when adb cannot reach
        /// the phone.
        /// </summary>
        public ConnectionMobile Forward(FormingMobile fm)
        {
            if (Adb(Device(fm) + "forward tcp:" + HelperPort + " tcp:" + HelperPort).IndexOf("error") != -1)
            {
                return new ConnectionMobile("offline");
            }
            return new ConnectionMobile(HelperPort);
        }

        /// <summary>
        /// Starts the service of the helper app (the package of ProtectionProcess.apk in the program
        /// folder); false when the phone does not have it.
        /// </summary>
        public bool Startservice(FormingMobile fm)
        {
            if (helperPackage == null)
            {
                helperPackage = GetApkName(Path.Combine(UTool.GetLocation(), "ProtectionProcess.apk"));
            }
            string output = shell(fm, "am startservice -n " + helperPackage + "/.ProtectionService");
            return output.IndexOf("Starting service") != -1 && output.IndexOf("Error") == -1;
        }

        /// <summary>
        /// Sets where the phone installs apps.
        /// </summary>
        public void SetApkLoc(FormingMobile fm, ApkLoc loc)
        {
            int location = 0;
            if (loc == ApkLoc.Memory || loc == ApkLoc.Phone)
            {
                location = 1;
            }
            else if (loc == ApkLoc.Sd)
            {
                location = 2;
            }
            shell(fm, "pm set-install-location " + location);
        }

        /// <summary>
        /// The phone's SDK level as text.
        /// </summary>
        public string GetVerSdk(FormingMobile fm)
        {
            return shell(fm, "getprop ro.build.version.sdk").Trim();
        }

        /// <summary>
        /// The phone has an SD card.
        /// </summary>
        public bool sdcard(FormingMobile fm)
        {
            string output = shell(fm, "ls /mnt/sdcard");
            return output.IndexOf("No such file") == -1 && output.IndexOf("error") == -1;
        }

        /// <summary>
        /// The phone's shell can become root.
        /// </summary>
        public bool IsRoot(FormingMobile fm)
        {
            return shell(fm, "su -c id").IndexOf("uid=0") != -1;
        }

        /// <summary>
        /// The package name of a local APK, or "" when it is no APK.
        /// </summary>
        public string GetApkName(string apk)
        {
            if (Path.DirectorySeparatorChar == '/')
            {
                apk = apk.Replace('\\', '/');
            }
            return Regex.Match(UTool.GetApkInfo(apk), "package: name='([^']*)'").Groups[1].Value;
        }

        /// <summary>
        /// Uninstalls a package; the output holds "Success" when it was removed.
        /// </summary>
        public string uninstallApk(FormingMobile fm, string pkg)
        {
            return Adb(Device(fm) + "uninstall " + pkg);
        }

        /// <summary>
        /// Pushes the APK to the remote path, installs it from there (replacing an installed one when
        /// replace is true) and deletes the copy. Returns "Success", the installer's INSTALL_* code,
        /// or "" when the phone could not be reached.
        /// </summary>
        public string installationApk(FormingMobile fm, string local, string remote, bool replace, delegateSendAction progress)
        {
            if (!push(fm, local, remote, progress))
            {
                return string.Empty;
            }
            string output = shell(fm, "pm install " + (replace ? "-r " : "") + "'" + remote + "'");
            shell(fm, "rm '" + remote + "'");
            if (output.IndexOf("Success") != -1)
            {
                return "Success";
            }
            return Regex.Match(output, "INSTALL_[A-Z_]+").Value;
        }

        /// <summary>
        /// Stops the adb server; the next adb command starts it again.
        /// </summary>
        public void kill()
        {
            Adb("kill-server");
        }

        /// <summary>
        /// The serial number in a Windows adb interface path such as
        /// \\?\usb#vid_18d1&amp;pid_4ee2#0123456789abcdef#{f72fe0d4-...}, or "" when it has none.
        /// </summary>
        public string GetSerialNumber(string adbPath)
        {
            string[] parts = adbPath.Split('#');
            return parts.Length > 2 ? parts[2] : string.Empty;
        }
    }
}
