// Stand-in for adb.exe, the Android Debug Bridge that ships beside the program, with one phone
// (AdbPhone: its state folder) behind it. It answers the commands AndriodTool runs: devices,
// kill-server, [-s <serial>] forward, shell, push, pull, uninstall; the shell knows getprop, pm,
// am, screencap, ls, rm, mv, mkdir, chmod, id and su. The phone is on while its helper app host
// runs ("adb phone", or HelperApp.Start in a test); adb lists it only then.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace StandIn
{
    /// <summary>
    /// Runs a fixed set of adb commands against the one phone in an AdbPhone folder, with no adb
    /// server and no USB device. The phone counts as attached only while something accepts
    /// connections on HelperPort, and each call runs under the phone's lock file. Shell lines have
    /// no pipes, redirection or command chaining, unlike a real device shell.
    /// </summary>
    public class Adb
    {
        private readonly AdbPhone phone;

        public Adb(AdbPhone phone)
        {
            this.phone = phone;
        }

        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Adb adb = new Adb(new AdbPhone(AdbPhone.DefaultFolder()));
            if (args.Length > 0 && args[0] == "phone")
            {
                HelperApp.Start(adb.phone.Folder);
                Console.WriteLine("Stand-in phone " + adb.phone.Prop("ro.serialno") + " is on, helper app on 127.0.0.1:" + AdbPhone.HelperPort + ", state in " + adb.phone.Folder);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
            string output = adb.phone.Locked(() => adb.Run(args.ToList()));
            Console.Write(output);
            return output.StartsWith("error") ? 1 : 0;
        }

        /// <summary>
        /// The phone's adb state ("device", "offline", "unauthorized"), or null when adb does not see
        /// it: switched off (no helper app host answers) or USB debugging off.
        /// </summary>
        private string State()
        {
            string state = phone.Prop("standin.adb");
            if (state == "off")
            {
                return null;
            }
            try
            {
                using (TcpClient probe = new TcpClient())
                {
                    probe.Connect("127.0.0.1", AdbPhone.HelperPort);
                }
                return state;
            }
            catch (SocketException)
            {
                return null;
            }
        }

        public string Run(List<string> args)
        {
            string serial = null;
            if (args.Count > 1 && args[0] == "-s")
            {
                serial = args[1];
                args = args.Skip(2).ToList();
            }
            string command = args.Count > 0 ? args[0] : string.Empty;
            if (command == "devices")
            {
                string state = State();
                return "List of devices attached\n" + (state != null ? phone.Prop("ro.serialno") + "\t" + state + "\n" : "") + "\n";
            }
            if (command == "kill-server")
            {
                phone.SaveLines("forward", new string[0]);
                return string.Empty;
            }
            string current = State();
            if (current == null || (serial != null && serial != phone.Prop("ro.serialno")))
            {
                return serial != null ? "error: device '" + serial + "' not found\n" : "error: no devices found\n";
            }
            if (current != "device")
            {
                return "error: device " + current + "\n";
            }
            // Only the "forward <local> <remote>" form is taken; --list and --remove, which real
            // adb accepts, end as an unknown command here.
            if (command == "forward" && args.Count == 3)
            {
                phone.SaveLines("forward", phone.Lines("forward").Where(l => !l.StartsWith(args[1] + " ")).Concat(new[] { args[1] + " " + args[2] }));
                return string.Empty;
            }
            if (command == "shell")
            {
                return Shell(string.Join(" ", args.Skip(1)), false);
            }
            if (command == "push" && args.Count == 3)
            {
                return Push(args[1], args[2]);
            }
            if (command == "pull" && args.Count == 3)
            {
                return Pull(args[1], args[2]);
            }
            if (command == "uninstall" && args.Count == 2)
            {
                return phone.Uninstall(args[1]) + "\n";
            }
            return "error: unknown command " + string.Join(" ", args) + "\n";
        }

        private string Push(string local, string remote)
        {
            if (!File.Exists(local))
            {
                return "cannot stat '" + local + "': No such file or directory\n";
            }
            string target = phone.Local(remote);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(local, target, true);
            return Copied(new FileInfo(local).Length);
        }

        private string Pull(string remote, string local)
        {
            string source = phone.Local(remote);
            if (!File.Exists(source))
            {
                return "remote object '" + remote + "' does not exist\n";
            }
            File.Copy(source, local, true);
            return Copied(new FileInfo(local).Length);
        }

        private static string Copied(long bytes)
        {
            // The rate assumes the copy took one millisecond, however long it took, whereas real
            // adb reports the measured time.
            return string.Format("{0} KB/s ({1} bytes in 0.001s)\n", bytes * 1000 / 1024, bytes);
        }

        /// <summary>
        /// Runs one command line of the phone's shell, as the shell user or as root.
        /// </summary>
        public string Shell(string line, bool root)
        {
            List<string> words = Words(line);
            List<string> args = words.Skip(1).Where(w => !w.StartsWith("-")).ToList();
            List<string> flags = words.Skip(1).Where(w => w.StartsWith("-")).ToList();
            string command = words.Count > 0 ? words[0] : string.Empty;
            if (command == "su")
            {
                if (phone.Prop("standin.root") != "1")
                {
                    return "/system/bin/sh: su: not found\n";
                }
                int c = words.IndexOf("-c");
                return c != -1 ? Shell(string.Join(" ", words.Skip(c + 1)), true) : string.Empty;
            }
            if (command == "id")
            {
                return root ? "uid=0(root) gid=0(root)\n" : "uid=2000(shell) gid=2000(shell)\n";
            }
            if (command == "getprop")
            {
                // Needs a key: real getprop with none lists every property, but here an empty
                // argument list throws.
                return phone.Prop(args[0]) + "\n";
            }
            if (command == "pm")
            {
                return Pm(args, flags);
            }
            if (command == "am" && args.Count == 2 && args[0] == "startservice")
            {
                string package = args[1].Split('/')[0];
                if (!phone.Installed().ContainsKey(package))
                {
                    return "Error: Not found; no service started.\n";
                }
                phone.SaveLines("running", phone.Lines("running").Where(l => l != package).Concat(new[] { package }));
                return "Starting service: Intent { cmp=" + args[1] + " }\n";
            }
            if (command == "screencap" && args.Count == 1)
            {
                Screen().Save(phone.Local(args[0]), ImageFormat.Png);
                return string.Empty;
            }
            if (command == "chmod")
            {
                // Any mode is accepted and nothing changes; only the path's existence is checked,
                // unlike Android's chmod.
                return args.Count == 2 && (File.Exists(phone.Local(args[1])) || Directory.Exists(phone.Local(args[1]))) ? string.Empty : "Unable to chmod " + args.Last() + ": No such file or directory\n";
            }
            string[] paths = args.Select(a => phone.Local(a)).ToArray();
            string missing = args.Take(command == "mv" ? 1 : args.Count).Where(a => !File.Exists(phone.Local(a)) && !Directory.Exists(phone.Local(a))).Select(a => a + ": No such file or directory\n").FirstOrDefault();
            if (missing != null && (command == "ls" || command == "rm" || command == "mv"))
            {
                return missing;
            }
            if (command == "ls")
            {
                return Ls(paths[0], flags.Contains("-l"));
            }
            if (command == "rm")
            {
                foreach (string path in paths)
                {
                    if (Directory.Exists(path))
                    {
                        // Directories are removed with their contents even without -r, where
                        // Android's rm refuses a directory.
                        Directory.Delete(path, true);
                    }
                    else
                    {
                        File.Delete(path);
                    }
                }
                return string.Empty;
            }
            if (command == "mv" && paths.Length == 2)
            {
                if (Directory.Exists(paths[0]))
                {
                    Directory.Move(paths[0], paths[1]);
                }
                else
                {
                    File.Move(paths[0], paths[1]);
                }
                return string.Empty;
            }
            if (command == "mkdir")
            {
                foreach (string path in paths)
                {
                    // Missing parents are made and an existing folder is no error, as with mkdir
                    // -p, whereas plain mkdir fails in both cases.
                    Directory.CreateDirectory(path);
                }
                return string.Empty;
            }
            return "/system/bin/sh: " + command + ": not found\n";
        }

        private string Pm(List<string> args, List<string> flags)
        {
            string verb = args.Count > 0 ? args[0] : string.Empty;
            if (verb == "install" && args.Count == 2)
            {
                // Only -r is read; other pm install flags such as -s are ignored, and the install
                // location comes from standin.install_location.
                return phone.Install(args[1], flags.Contains("-r")) + "\n";
            }
            if (verb == "set-install-location" && args.Count == 2)
            {
                phone.SetProp("standin.install_location", args[1]);
                return string.Empty;
            }
            return "Error: unknown command\n";
        }

        /// <summary>
        /// ls of a folder or file: names, or with -l toolbox's long lines
        /// ("drwxrwx--x root     root              2014-01-01 10:00 name", files with their size);
        /// names starting with "." are left out.
        /// </summary>
        private string Ls(string path, bool longList)
        {
            IEnumerable<FileSystemInfo> entries = Directory.Exists(path)
                ? new DirectoryInfo(path).GetFileSystemInfos().OrderBy(e => e.Name, StringComparer.Ordinal)
                : (IEnumerable<FileSystemInfo>)new[] { new FileInfo(path) };
            StringBuilder sb = new StringBuilder();
            foreach (FileSystemInfo entry in entries.Where(e => !e.Name.StartsWith(".")))
            {
                if (!longList)
                {
                    sb.Append(entry.Name + "\n");
                }
                else if (entry is DirectoryInfo)
                {
                    sb.AppendFormat("drwxrwx--x root     root              {0:yyyy-MM-dd HH:mm} {1}\n", entry.LastWriteTime, entry.Name);
                }
                else
                {
                    sb.AppendFormat("-rw-rw-rw- root     root     {0,8} {1:yyyy-MM-dd HH:mm} {2}\n", ((FileInfo)entry).Length, entry.LastWriteTime, entry.Name);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The home screen: the icons of the installed apps in rows of four on the screen's size.
        /// </summary>
        private Bitmap Screen()
        {
            string[] size = phone.Prop("standin.screen").Split('x');
            Bitmap screen = new Bitmap(int.Parse(size[0]), int.Parse(size[1]));
            using (Graphics g = Graphics.FromImage(screen))
            {
                g.Clear(Color.SteelBlue);
                int i = 0;
                int cell = screen.Width / 4;
                foreach (string apk in phone.Installed().Values)
                {
                    byte[] icon = HelperApp.Icon(phone.Local(apk));
                    if (icon != null)
                    {
                        using (Image image = Image.FromStream(new MemoryStream(icon)))
                        {
                            g.DrawImage(image, (i % 4) * cell + cell / 4, (i / 4) * cell + cell / 4, cell / 2, cell / 2);
                        }
                    }
                    i++;
                }
            }
            return screen;
        }

        /// <summary>
        /// The words of a shell line; '...' and "..." quote.
        /// </summary>
        private static List<string> Words(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            char quote = '\0';
            foreach (char c in line)
            {
                if (quote != '\0' && c != quote)
                {
                    word.Append(c);
                }
                else if (quote != '\0')
                {
                    quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                    word = word ?? new StringBuilder();
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (word != null)
                    {
                        words.Add(word.ToString());
                    }
                    word = null;
                }
                else
                {
                    word = (word ?? new StringBuilder()).Append(c);
                }
            }
            if (word != null)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
