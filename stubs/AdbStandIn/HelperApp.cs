// Stand-in for the helper app (ProtectionProcess.apk) running on the stand-in phone. It listens on
// 127.0.0.1:AdbPhone.HelperPort and serves a connection only while its service runs ("am
// startservice" of an installed package) and adb forwards that port; otherwise it closes the
// connection at once, as adb does when nothing listens on the phone. A request is
// "<CommandCodeEnum>|<argument>", a reply <root><command_content>...</command_content></root>, both
// UTF-8 behind a 4-byte big-endian length. Every reply is computed from the phone's state folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace StandIn
{
    public class HelperApp
    {
        private readonly AdbPhone phone;
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, AdbPhone.HelperPort);
        private readonly List<TcpClient> clients = new List<TcpClient>();

        private HelperApp(string folder)
        {
            phone = new AdbPhone(folder);
        }

        /// <summary>
        /// Switches the phone in the state folder on (making a new phone if the folder has none) and
        /// sets ADB_STANDIN_PHONE to the folder for the adb processes started after this.
        /// </summary>
        public static HelperApp Start(string folder)
        {
            HelperApp app = new HelperApp(folder);
            Environment.SetEnvironmentVariable("ADB_STANDIN_PHONE", app.phone.Folder);
            app.listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            app.listener.Start();
            new System.Threading.Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = app.listener.AcceptTcpClient();
                        lock (app.clients)
                        {
                            app.clients.Add(client);
                        }
                        System.Threading.ThreadPool.QueueUserWorkItem(o => app.Serve(client));
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return app;
        }

        /// <summary>
        /// Switches the phone off: closes the port and every connection.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => c.Close());
            }
        }

        private bool Running()
        {
            Dictionary<string, string> installed = phone.Installed();
            return phone.Prop("standin.adb") == "device" && phone.Lines("running").Any(installed.ContainsKey)
                && phone.Lines("forward").Any(l => l.EndsWith(" tcp:" + AdbPhone.HelperPort));
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    while (Running())
                    {
                        byte[] length = Read(stream, 4);
                        if (length == null || !Running())
                        {
                            break;
                        }
                        string request = Encoding.UTF8.GetString(Read(stream, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(length, 0))));
                        int bar = request.IndexOf('|');
                        XElement content = new XElement("command_content");
                        Answer(bar == -1 ? request : request.Substring(0, bar), bar == -1 ? string.Empty : request.Substring(bar + 1), content);
                        byte[] reply = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + new XElement("root", content).ToString(SaveOptions.DisableFormatting));
                        stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(reply.Length)), 0, 4);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("helper app: " + e.Message);
            }
            lock (clients)
            {
                clients.Remove(client);
            }
        }

        private static byte[] Read(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            for (int read = 0; read < length; )
            {
                int n = stream.Read(buffer, read, length - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        private void Answer(string command, string argument, XElement content)
        {
            if (command == "Get_Mobile_Info")
            {
                string[] screen = phone.Prop("standin.screen").Split('x');
                string mac = phone.Prop("standin.mac");
                content.Add(Fields("phone_number", phone.Prop("standin.phone_number"), "phone_brand", phone.Prop("ro.product.brand"),
                    "phone_model", phone.Prop("ro.product.model"), "imei", phone.Prop("standin.imei"), "imsi", phone.Prop("standin.imsi"),
                    "baseband", phone.Prop("gsm.version.baseband"), "kernel", phone.Prop("standin.kernel"),
                    "has_sdcard", phone.HasCard ? "true" : "false", "android_version", phone.Prop("ro.build.version.release"),
                    "android_sdk_version", phone.Prop("ro.build.version.sdk"), "rawlevel", phone.Prop("standin.battery") + "%",
                    "total_phone_mem", phone.Prop("standin.data_size"), "available_phone_mem", phone.Free(false).ToString(),
                    "sdpath", "/mnt/sdcard/", "total_sd_mem", phone.HasCard ? phone.Prop("standin.sd_size") : "0",
                    "available_sd_mem", phone.HasCard ? phone.Free(true).ToString() : "0", "mac", mac.Length > 0 ? mac : "N/A",
                    "screen_width", screen[0], "screen_height", screen[1], "sys_version", phone.Prop("ro.build.display.id")));
            }
            else if (command == "Get_Disk_Usage")
            {
                Dictionary<string, long> usage = new Dictionary<string, long> { { "AudioUsage", 0 }, { "VideoUsage", 0 }, { "PhotoUsage", 0 }, { "ApplicationUsage", 0 }, { "OtherUsage", 0 } };
                foreach (FileInfo file in new DirectoryInfo(phone.Local("/mnt/sdcard")).GetFiles("*", SearchOption.AllDirectories))
                {
                    string ext = file.Extension.ToLower();
                    usage[new[] { ".mp3", ".wav", ".ogg", ".m4a", ".aac", ".amr", ".flac" }.Contains(ext) ? "AudioUsage"
                        : new[] { ".mp4", ".3gp", ".avi", ".mkv", ".wmv" }.Contains(ext) ? "VideoUsage"
                        : new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp" }.Contains(ext) ? "PhotoUsage"
                        : ext == ".apk" ? "ApplicationUsage" : "OtherUsage"] += file.Length;
                }
                content.Add(new XElement("TotalCapacity", phone.Prop("standin.sd_size")), usage.Select(u => new XElement(u.Key, u.Value)),
                    new XElement("FreeAvailable", phone.Free(true)));
            }
            else if (command == "Get_App_List" || command == "GetApplist" || command == "AppmgrAppPkgListAction")
            {
                foreach (KeyValuePair<string, string> package in phone.Installed())
                {
                    string apk = phone.Local(package.Value);
                    string badging = AdbPhone.Badging(apk);
                    content.Add(new XElement("app", Fields("app_name", Regex.Match(badging, "application-label:'([^']*)'").Groups[1].Value,
                        "app_packagename", package.Key, "app_versionname", Regex.Match(badging, "versionName='([^']*)'").Groups[1].Value,
                        "app_size", new FileInfo(apk).Length.ToString(), "app_install_path", package.Value.StartsWith("/mnt/sdcard/") ? "0" : "1",
                        "app_type", package.Value.StartsWith("/system/") ? "1" : "0",
                        "app_vsersioncode", Regex.Match(badging, "versionCode='(\\d+)'").Groups[1].Value.PadLeft(1, '0'), "apkpath", package.Value)));
                }
            }
            else if (command == "GetApkImages")
            {
                string apk;
                byte[] icon = phone.Installed().TryGetValue(argument, out apk) ? Icon(phone.Local(apk)) ?? DefaultIcon() : null;
                content.Value = icon != null ? Convert.ToBase64String(icon) : string.Empty;
            }
            else if (command == "GetContacts")
            {
                foreach (XElement contact in Contacts().Elements("Contact"))
                {
                    XElement photo = contact.Element("Photo");
                    if (photo != null)
                    {
                        photo.Remove();
                        contact.Element("ContactId").AddAfterSelf(new XElement("Photo"));
                    }
                    content.Add(contact);
                }
            }
            else if (command == "GetContactsGroup")
            {
                content.Add(Contacts().Elements("group"));
            }
            else if (command == "GetConacatIcon")
            {
                XElement contact = Contacts().Elements("Contact").FirstOrDefault(c => (string)c.Element("ContactId") == argument);
                content.Value = contact != null && contact.Element("Photo") != null ? contact.Element("Photo").Value : string.Empty;
            }
            else if (command == "Import_Contact")
            {
                Import(argument);
            }
        }

        private static IEnumerable<XElement> Fields(params string[] pairs)
        {
            for (int i = 0; i < pairs.Length; i += 2)
            {
                yield return new XElement(pairs[i], pairs[i + 1]);
            }
        }

        private XElement Contacts()
        {
            return XElement.Load(Path.Combine(phone.Folder, "contacts.xml"));
        }

        /// <summary>
        /// Adds the contacts of an import, written with {} for &lt;&gt;, each under a new ContactId; a
        /// GroupId that is a group's name is replaced by that group's id, and an unknown name makes
        /// a new group.
        /// </summary>
        private void Import(string payload)
        {
            XElement contacts = Contacts();
            payload = payload.Substring(Math.Max(0, payload.IndexOf("{root}")));
            XElement root = XElement.Parse(payload.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("{", "<").Replace("}", ">"));
            foreach (XElement contact in root.Elements("Contact"))
            {
                contact.AddFirst(new XElement("ContactId", contacts.Elements("Contact").Select(c => (int)c.Element("ContactId")).DefaultIfEmpty(0).Max() + 1));
                XElement groupId = contact.Element("GroupId");
                int id;
                if (groupId != null && !int.TryParse(groupId.Value, out id))
                {
                    XElement group = contacts.Elements("group").FirstOrDefault(g => (string)g.Element("GroupName") == groupId.Value);
                    if (group == null)
                    {
                        group = new XElement("group", new XElement("GroupId", contacts.Elements("group").Select(g => (int)g.Element("GroupId")).DefaultIfEmpty(0).Max() + 1),
                            new XElement("GroupName", groupId.Value));
                        contacts.Add(group);
                    }
                    groupId.Value = group.Element("GroupId").Value;
                }
                contacts.Add(contact);
            }
            contacts.Save(Path.Combine(phone.Folder, "contacts.xml"));
        }

        /// <summary>
        /// Android's default icon, which an installed app whose APK names none shows: a blank PNG.
        /// </summary>
        private static byte[] DefaultIcon()
        {
            using (System.Drawing.Bitmap icon = new System.Drawing.Bitmap(48, 48))
            using (MemoryStream png = new MemoryStream())
            {
                icon.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>
        /// The icon file of an APK, null when it names none.
        /// </summary>
        public static byte[] Icon(string apk)
        {
            Match icon = Regex.Match(AdbPhone.Badging(apk), "icon='([^']+)'");
            if (!icon.Success)
            {
                return null;
            }
            using (ZipArchive zip = ZipFile.OpenRead(apk))
            {
                ZipArchiveEntry entry = zip.GetEntry(icon.Groups[1].Value);
                if (entry == null)
                {
                    return null;
                }
                using (Stream stream = entry.Open())
                {
                    MemoryStream bytes = new MemoryStream();
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                }
            }
        }
    }
}
