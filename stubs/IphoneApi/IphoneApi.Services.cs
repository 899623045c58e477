// Stand-in (see IphoneApi.cs): the lockdown services of the simulated iPhone behind their sockets.
// A message is a 4-byte big-endian length and a property list; each request is answered as soon
// as it has been sent, so recv finds the replies waiting (0 when there are none).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using Claunia.PropertyList;

namespace U.MobileTool
{
    public static partial class IphoneApi
    {
        private class Service
        {
            public string Name;
            public Device Device;
            public string Root;
            public bool Closed;
            public MemoryStream In = new MemoryStream();
            public byte[] Out = new byte[0];
            public int OutPos;
        }

        private static readonly Dictionary<int, Service> sockets = new Dictionary<int, Service>();
        private static int nextSocket = 3;

        public static int AMDeviceStartService(IntPtr dev, IntPtr serviceName, out int socket, IntPtr unknown)
        {
            socket = 0;
            Device d = Live(dev);
            NSString name = Get<NSString>(serviceName);
            if (d == null || !d.Session || name == null)
            {
                return -1;
            }
            string root = null;
            switch (name.Content)
            {
                case "com.apple.afc":
                    root = Path("Media");
                    break;
                case "com.apple.afc2":
                    NSObject jailBroken = lockdown.ObjectForKey("JailBroken");
                    if (jailBroken == null || !((NSNumber)jailBroken).ToBool())
                    {
                        return -402653150;
                    }
                    root = folder;
                    break;
                case "com.apple.mobile.installation_proxy":
                case "com.apple.springboardservices":
                case "com.apple.mobile.screenshotr":
                    break;
                default:
                    return -402653150;
            }
            socket = Open(new Service { Name = name.Content, Device = d, Root = root });
            if (name.Content == "com.apple.mobile.screenshotr")
            {
                Reply(sockets[socket], new NSArray(new NSString("DLMessageVersionExchange"), new NSNumber(300), new NSNumber(0)));
            }
            return 0;
        }

        /// <summary>
        /// An AFC service rooted at the container of an installed app.
        /// </summary>
        public static int AMDeviceStartHouseArrestService(IntPtr dev, IntPtr bundleId, IntPtr options, out int socket, IntPtr unknown)
        {
            socket = 0;
            Device d = Live(dev);
            NSString id = Get<NSString>(bundleId);
            if (d == null || !d.Session || id == null || !Directory.Exists(Path("Applications", id.Content)))
            {
                return -1;
            }
            socket = Open(new Service { Name = "com.apple.mobile.house_arrest", Device = d, Root = Path("Applications", id.Content) });
            return 0;
        }

        private static int Open(Service service)
        {
            Directory.CreateDirectory(service.Root ?? folder);
            lock (sockets)
            {
                sockets[nextSocket] = service;
                return nextSocket++;
            }
        }

        private static Service Socket(int socket)
        {
            Service service;
            lock (sockets)
            {
                sockets.TryGetValue(socket, out service);
            }
            return service != null && !service.Closed && !service.Device.Gone ? service : null;
        }

        public static int closesocket(int socket)
        {
            lock (sockets)
            {
                return sockets.Remove(socket) ? 0 : -1;
            }
        }

        /// <summary>
        /// Winsock send would transmit the bytes on any connected socket, but this stub takes data
        /// only on sockets whose service has no Root (installation_proxy, springboardservices,
        /// screenshotr) and returns -1 for the AFC and house_arrest sockets. The flags argument is
        /// ignored. Each complete length-prefixed message is handled as soon as its last byte
        /// arrives, so its reply is already queued when send returns.
        /// </summary>
        public static int send(int socket, byte[] buffer, int length, int flags)
        {
            Service s = Socket(socket);
            if (s == null || s.Root != null)
            {
                return -1;
            }
            lock (s)
            {
                s.In.Write(buffer, 0, length);
                byte[] data = s.In.ToArray();
                while (data.Length >= 4)
                {
                    int size = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
                    if (data.Length < 4 + size)
                    {
                        break;
                    }
                    byte[] body = new byte[size];
                    Array.Copy(data, 4, body, 0, size);
                    byte[] rest = new byte[data.Length - 4 - size];
                    Array.Copy(data, 4 + size, rest, 0, rest.Length);
                    data = rest;
                    Handle(s, PropertyListParser.Parse(body));
                }
                s.In = new MemoryStream();
                s.In.Write(data, 0, data.Length);
            }
            return length;
        }

        /// <summary>
        /// Unlike a blocking Winsock recv, which waits for data and returns 0 only after the peer
        /// has closed the connection, this recv never waits. It returns 0 whenever no reply is
        /// queued, so a 0 here does not mean the service has closed. The flags argument is ignored,
        /// so flags such as MSG_PEEK have no effect.
        /// </summary>
        public static int recv(int socket, byte[] buffer, int length, int flags)
        {
            Service s = Socket(socket);
            if (s == null)
            {
                return -1;
            }
            lock (s)
            {
                // Example: if a 10-byte reply is queued and 4 bytes were already read, OutPos is
                // 4, so a call with length 100 copies Min(100, 10 - 4) = 6 bytes, and the next
                // call returns 0.
                int count = Math.Min(length, s.Out.Length - s.OutPos);
                Array.Copy(s.Out, s.OutPos, buffer, 0, count);
                s.OutPos += count;
                return count;
            }
        }

        private static void Reply(Service s, NSObject message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
            byte[] left = new byte[s.Out.Length - s.OutPos];
            Array.Copy(s.Out, s.OutPos, left, 0, left.Length);
            byte[] all = new byte[left.Length + 4 + body.Length];
            left.CopyTo(all, 0);
            all[left.Length] = (byte)(body.Length >> 24);
            all[left.Length + 1] = (byte)(body.Length >> 16);
            all[left.Length + 2] = (byte)(body.Length >> 8);
            all[left.Length + 3] = (byte)body.Length;
            body.CopyTo(all, left.Length + 4);
            s.Out = all;
            s.OutPos = 0;
        }

        private static NSDictionary Dict(params object[] pairs)
        {
            NSDictionary dict = new NSDictionary();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                dict.Add((string)pairs[i], pairs[i + 1] as NSObject ?? NSObject.Wrap(pairs[i + 1]));
            }
            return dict;
        }

        private static string Text(NSDictionary dict, string key)
        {
            NSObject value = dict == null ? null : dict.ObjectForKey(key);
            return value == null ? null : value.ToString();
        }

        private static void Handle(Service s, NSObject message)
        {
            NSDictionary dict = message as NSDictionary;
            NSArray list = message as NSArray;
            if (s.Name == "com.apple.springboardservices")
            {
                if (Text(dict, "command") == "getIconPNGData")
                {
                    byte[] png = IconPng(Text(dict, "bundleId"));
                    Reply(s, png == null ? Dict("Error", "InvalidBundleId") : Dict("pngData", png));
                }
            }
            else if (s.Name == "com.apple.mobile.screenshotr")
            {
                if (list != null && list.Count > 1 && list[1].ToString() == "DLVersionsOk")
                {
                    Reply(s, new NSArray(new NSString("DLMessageDeviceReady")));
                }
                else if (list != null && list.Count > 1 && Text(list[1] as NSDictionary, "MessageType") == "ScreenShotRequest")
                {
                    Reply(s, new NSArray(new NSString("DLMessageProcessMessage"), Dict("MessageType", "ScreenShotReply", "ScreenShotData", ScreenPng())));
                }
            }
            else
            {
                InstallationProxy(s, dict);
            }
        }

        private static void InstallationProxy(Service s, NSDictionary request)
        {
            string command = Text(request, "Command");
            string id = Text(request, "ApplicationIdentifier");
            NSDictionary options = request == null ? null : request.ObjectForKey("ClientOptions") as NSDictionary;
            string error = null;
            if (command == "Browse")
            {
                NSArray attributes = options == null ? null : options.ObjectForKey("ReturnAttributes") as NSArray;
                List<NSObject> apps = new List<NSObject>();
                foreach (string app in Directory.GetDirectories(Path("Applications")))
                {
                    NSDictionary entry = Browse(app, attributes);
                    if (entry != null)
                    {
                        apps.Add(entry);
                    }
                }
                for (int i = 0; i < apps.Count; i += 20)
                {
                    NSObject[] batch = apps.GetRange(i, Math.Min(20, apps.Count - i)).ToArray();
                    Reply(s, Dict("Status", "BrowsingApplications", "CurrentIndex", (long)i, "CurrentAmount", (long)batch.Length, "Total", (long)apps.Count, "CurrentList", new NSArray(batch)));
                }
            }
            else if (command == "Install")
            {
                error = Install(Text(request, "PackagePath"));
            }
            else if (command == "Uninstall" || command == "Archive" || command == "RemoveArchive")
            {
                string app = Path("Applications", id ?? string.Empty);
                string archive = Path("Media", "ApplicationArchives", id + ".zip");
                if (command != "RemoveArchive" && (string.IsNullOrEmpty(id) || !Directory.Exists(app)))
                {
                    error = "APIInternalError";
                }
                else if (command == "RemoveArchive")
                {
                    File.Delete(archive);
                }
                else
                {
                    if (command == "Archive")
                    {
                        Archive(app, archive, Text(options, "ArchiveType") != "ApplicationOnly");
                    }
                    NSNumber skip = options == null ? null : options.ObjectForKey("SkipUninstall") as NSNumber;
                    if (command == "Uninstall" || skip == null || !skip.ToBool())
                    {
                        Directory.Delete(app, true);
                    }
                }
            }
            else
            {
                error = "UnknownCommand";
            }
            Reply(s, error == null ? Dict("Status", "Complete") : Dict("Error", error));
        }

        private static string AppFolder(string app)
        {
            string[] found = Directory.Exists(app) ? Directory.GetDirectories(app, "*.app") : new string[0];
            return found.Length > 0 ? found[0] : null;
        }

        private static NSDictionary InfoPlist(string appFolder)
        {
            try
            {
                return (NSDictionary)PropertyListParser.Parse(System.IO.Path.Combine(appFolder, "Info.plist"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One app as Browse reports it: the attributes asked for, from its Info.plist and from the
        /// folder (ApplicationType, Path, StaticDiskUsage, DynamicDiskUsage).
        /// </summary>
        private static NSDictionary Browse(string app, NSArray attributes)
        {
            string appFolder = AppFolder(app);
            NSDictionary info = appFolder == null ? null : InfoPlist(appFolder);
            if (info == null)
            {
                return null;
            }
            long staticSize = FolderSize(appFolder);
            NSDictionary all = new NSDictionary();
            foreach (KeyValuePair<string, NSObject> pair in info)
            {
                all.Add(pair.Key, pair.Value);
            }
            all["ApplicationType"] = new NSString(Text(info, "ApplicationType") ?? "User");
            all["Path"] = new NSString("/Applications/" + System.IO.Path.GetFileName(app) + "/" + System.IO.Path.GetFileName(appFolder));
            all["StaticDiskUsage"] = new NSNumber(staticSize);
            all["DynamicDiskUsage"] = new NSNumber(FolderSize(app) - staticSize);
            if (attributes == null)
            {
                return all;
            }
            NSDictionary entry = new NSDictionary();
            foreach (NSObject attribute in attributes)
            {
                NSObject value = all.ObjectForKey(attribute.ToString());
                if (value != null)
                {
                    entry.Add(attribute.ToString(), value);
                }
            }
            return entry;
        }

        /// <summary>
        /// Installs the app of a zip .ipa or of an unpacked folder on the media partition; its
        /// bundle id comes from Payload/*.app/Info.plist. Returns the error, or null.
        /// </summary>
        private static string Install(string packagePath)
        {
            string package = Path("Media", (packagePath ?? string.Empty).TrimStart('/'));
            string unpacked = package;
            try
            {
                if (File.Exists(package))
                {
                    unpacked = Path("Media", "PublicStaging", Guid.NewGuid().ToString("N"));
                    ZipFile.ExtractToDirectory(package, unpacked);
                }
                string[] payload = Directory.Exists(System.IO.Path.Combine(unpacked, "Payload")) ? Directory.GetDirectories(System.IO.Path.Combine(unpacked, "Payload"), "*.app") : new string[0];
                NSDictionary info = payload.Length == 0 ? null : InfoPlist(payload[0]);
                string id = Text(info, "CFBundleIdentifier");
                if (string.IsNullOrEmpty(id))
                {
                    return "PackageInspectionFailed";
                }
                string minimum = Text(info, "MinimumOSVersion");
                if (minimum != null && new Version(minimum) > new Version(LockdownString("ProductVersion")))
                {
                    return "DeviceOSVersionTooLow";
                }
                string app = Path("Applications", id);
                string old = AppFolder(app);
                if (old != null)
                {
                    Directory.Delete(old, true);
                }
                Directory.CreateDirectory(System.IO.Path.Combine(app, "Documents"));
                Directory.CreateDirectory(System.IO.Path.Combine(app, "Library", "Preferences"));
                CopyFolder(payload[0], System.IO.Path.Combine(app, System.IO.Path.GetFileName(payload[0])));
                return null;
            }
            catch (Exception)
            {
                return "PackageExtractionFailed";
            }
            finally
            {
                if (unpacked != package && Directory.Exists(unpacked))
                {
                    Directory.Delete(unpacked, true);
                }
            }
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetFileName(file)), true);
            }
            foreach (string sub in Directory.GetDirectories(from))
            {
                CopyFolder(sub, System.IO.Path.Combine(to, System.IO.Path.GetFileName(sub)));
            }
        }

        /// <summary>
        /// Zips the app as an .ipa: Payload/<Name>.app, and with documents its container under
        /// Container/.
        /// </summary>
        private static void Archive(string app, string archive, bool documents)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(archive));
            File.Delete(archive);
            string appFolder = AppFolder(app);
            using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                foreach (string file in Directory.GetFiles(app, "*", SearchOption.AllDirectories))
                {
                    string name = file.Substring(app.Length + 1).Replace('\\', '/');
                    if (file.StartsWith(appFolder + System.IO.Path.DirectorySeparatorChar))
                    {
                        zip.CreateEntryFromFile(file, "Payload/" + name);
                    }
                    else if (documents)
                    {
                        zip.CreateEntryFromFile(file, "Container/" + name);
                    }
                }
            }
        }

        /// <summary>
        /// The app's icon file named in its Info.plist (or Icon.png); one drawn in a colour of its
        /// own when the app has none; null for an app that is not installed.
        /// </summary>
        private static byte[] IconPng(string id)
        {
            string appFolder = AppFolder(Path("Applications", id ?? string.Empty));
            if (appFolder == null)
            {
                return null;
            }
            NSDictionary info = InfoPlist(appFolder);
            NSArray files = info == null ? null : info.ObjectForKey("CFBundleIconFiles") as NSArray;
            string name = files != null && files.Count > 0 ? files[0].ToString() : Text(info, "CFBundleIconFile") ?? "Icon.png";
            string file = System.IO.Path.Combine(appFolder, name);
            if (File.Exists(file))
            {
                return File.ReadAllBytes(file);
            }
            using (Bitmap icon = new Bitmap(57, 57))
            {
                using (Graphics g = Graphics.FromImage(icon))
                {
                    g.Clear(Color.FromArgb(id.GetHashCode() | unchecked((int)0xFF000000)));
                }
                return Png(icon);
            }
        }

        /// <summary>
        /// The home screen: the device name and the names of the installed apps.
        /// </summary>
        private static byte[] ScreenPng()
        {
            using (Bitmap screen = new Bitmap(320, 480))
            {
                using (Graphics g = Graphics.FromImage(screen))
                {
                    g.Clear(Color.Black);
                    StringBuilder text = new StringBuilder(LockdownString("DeviceName"));
                    foreach (string app in Directory.GetDirectories(Path("Applications")))
                    {
                        NSDictionary info = AppFolder(app) == null ? null : InfoPlist(AppFolder(app));
                        text.Append("\n" + (Text(info, "CFBundleDisplayName") ?? Text(info, "CFBundleName") ?? System.IO.Path.GetFileName(app)));
                    }
                    g.DrawString(text.ToString(), SystemFonts.DefaultFont, Brushes.White, 10, 10);
                }
                return Png(screen);
            }
        }

        private static byte[] Png(Image image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
