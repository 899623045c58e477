/*
 * Sets up the phone that IphoneJobTests work against. The folder named by IPHONE_STANDIN holds a
 * Lockdown.plist and app folders, and the static helpers write into it. The constructor runs in a
 * fixed order: environment, one app, plug, callbacks, start. Connect(1) then waits for the first
 * announced device and its ready callback. App, Plug, OnPhone and Ipa are static, so tests can add
 * apps, replug the phone, build .ipa packages or find files without the instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using static U.Tests.Polling;

namespace U.Mobile.Iphone.Tests
{
    /// <summary>
    /// The stand-in iPhone (iOS 6.1.3) plugged in with one app, com.test.one, and a MobileProvider
    /// started over it; Phone is the IphoneMobile it announced, connected.
    /// </summary>
    public class IphoneFixture
    {
        /// <summary>
        /// Static and made unique by a GUID, so the static helpers and every instance write under
        /// the same per-process folder.
        /// </summary>
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "umobile-iphone-" + Guid.NewGuid().ToString("N"));
        public static readonly string Folder = Path.Combine(Data, "iphone");
        public readonly MobileProvider Provider = new MobileProvider();
        public readonly List<Mobile> News = new List<Mobile>(), Removed = new List<Mobile>();
        /// <summary>
        /// Phone and Ready are replaced on each Connect call, so after a replug they refer to the
        /// new device.
        /// </summary>
        public IphoneMobile Phone;
        public Mobile Ready;

        public IphoneFixture()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Data, "registry"));
            Environment.SetEnvironmentVariable("IPHONE_STANDIN", Folder);
            // The app is written before the phone is plugged and the provider started, so it is
            // already present when the provider first sees the phone.
            App("com.test.one", "One", "1.2.0");
            Plug(false);
            Provider.NewsDevice = m => { lock (News) News.Add(m); };
            Provider.RemoveDevice = m => { lock (Removed) Removed.Add(m); };
            Provider.ConnectionStateChange = m => { };
            Provider.start();
            Connect(1);
        }

        /// <summary>
        /// Connects the count-th phone announced and waits until it says it is ready.
        /// </summary>
        public void Connect(int count)
        {
            // count is 1-based: Connect(1) takes News[0], and Connect(2) takes News[1], the device
            // announced after a replug.
            Phone = (IphoneMobile)Wait(() => News.Count >= count ? News[count - 1] : null);
            // Ready is cleared so the wait below only ends on the callback from this connection,
            // not one left from a previous device.
            Ready = null;
            // The handler is set before StartConnection, so a ready callback made during the
            // connection reaches Ready.
            Phone.YesRendBase = m => Ready = m;
            Provider.StartConnection(Phone);
            Wait(() => Ready);
        }

        public static void Plug(bool jailBroken)
        {
            Directory.CreateDirectory(Folder);
            // Unlike Phones.Plug, the product type and version are fixed here; only the JailBroken
            // flag varies, and the method does not wait for an announcement.
            File.WriteAllText(Path.Combine(Folder, "Lockdown.plist"), "<plist version=\"1.0\"><dict>"
                + "<key>UniqueDeviceID</key><string>0123456789abcdef0123456789abcdef01234567</string>"
                + "<key>ProductType</key><string>iPhone5,2</string><key>ProductVersion</key><string>6.1.3</string>"
                + "<key>SerialNumber</key><string>C39K1234ABCD</string><key>JailBroken</key><" + (jailBroken ? "true" : "false") + "/></dict></plist>");
        }

        /// <summary>
        /// The path is relative to the phone; callers pass it with forward slashes.
        /// </summary>
        public static string OnPhone(string path)
        {
            return Path.Combine(Folder, path);
        }

        /// <summary>
        /// Builds a plist with the bundle id, display name, version and MinimumOSVersion. The
        /// install tests set minimumOs to check the version match.
        /// </summary>
        private static string InfoPlist(string id, string name, string version, string minimumOs)
        {
            return "<plist version=\"1.0\"><dict><key>CFBundleIdentifier</key><string>" + id + "</string><key>CFBundleDisplayName</key><string>" + name
                + "</string><key>CFBundleShortVersionString</key><string>" + version + "</string><key>MinimumOSVersion</key><string>" + minimumOs + "</string></dict></plist>";
        }

        private static byte[] Icon()
        {
            using (Bitmap icon = new Bitmap(57, 57))
            using (MemoryStream png = new MemoryStream())
            {
                icon.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>
        /// An app installed on the phone, with an icon and a document.
        /// </summary>
        public static void App(string id, string name, string version)
        {
            // The layout is Applications/id/name.app plus Applications/id/Documents/notes.txt,
            // whose text names the id so a backup can be checked.
            string app = OnPhone(Path.Combine("Applications", id, name + ".app"));
            Directory.CreateDirectory(app);
            Directory.CreateDirectory(OnPhone(Path.Combine("Applications", id, "Documents")));
            File.WriteAllText(Path.Combine(app, "Info.plist"), InfoPlist(id, name, version, "5.0"));
            File.WriteAllBytes(Path.Combine(app, "Icon.png"), Icon());
            File.WriteAllText(OnPhone(Path.Combine("Applications", id, "Documents", "notes.txt")), "notes of " + id);
        }

        /// <summary>
        /// An .ipa of the app whose binary has the size given, with a document and synced
        /// preferences under Container/.
        /// </summary>
        public static string Ipa(string id, string minimumOs, int size)
        {
            string ipa = Path.Combine(Data, id + ".ipa");
            // The fixed seed gives the same bytes on each call. Random bytes also keep the
            // binary's stored size close to size.
            byte[] binary = new byte[size];
            new Random(1).NextBytes(binary);
            using (ZipArchive zip = ZipFile.Open(ipa, ZipArchiveMode.Create))
            {
                using (StreamWriter info = new StreamWriter(zip.CreateEntry("Payload/App.app/Info.plist").Open()))
                {
                    info.Write(InfoPlist(id, "App", "1.0", minimumOs));
                }
                // The binary is stored without compression, so the .ipa grows with size. For
                // example, 10 << 20 gives a file over 10,485,760 bytes.
                using (Stream app = zip.CreateEntry("Payload/App.app/App", CompressionLevel.NoCompression).Open())
                {
                    app.Write(binary, 0, size);
                }
                // These two Container/ entries carry the app data that an install is expected to
                // restore on the phone.
                foreach (string name in new[] { "Documents/Container.dat", "Library/SyncedPreferences/" + id + ".plist" })
                {
                    using (StreamWriter doc = new StreamWriter(zip.CreateEntry("Container/" + name).Open()))
                    {
                        doc.Write("data of " + id);
                    }
                }
            }
            return ipa;
        }
    }
}
