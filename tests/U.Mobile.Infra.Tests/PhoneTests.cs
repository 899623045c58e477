/*
 * Tests a MobileProvider against a phone made of files: the provider reads the folder named by
 * IPHONE_STANDIN, writing Lockdown.plist there makes it announce a device, and deleting it makes
 * it remove that device. One Phones instance is shared by every test in PhoneTests. It starts the
 * provider once and records each announced, removed or state-changed device into lists. Plug and
 * Connected poll those lists with Wait, reading the counts before acting so each wait only sees
 * events that action caused. The tests cover per-version file paths, a phone without a serial
 * number, a transfer's connection, icon downloads and hardware registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Xunit;
using static U.Tests.Polling;

namespace U.Mobile.Infra.Tests
{
    /// <summary>
    /// A MobileProvider started over the stand-in iPhone, which Plug plugs in with the lockdown
    /// values given.
    /// </summary>
    public class Phones
    {
        /// <summary>
        /// Static, so every instance in the process uses the same path. The GUID keeps runs apart
        /// inside the shared temp folder. The registry and the phone folder both sit under it.
        /// </summary>
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "umobile-infra-" + Guid.NewGuid().ToString("N"));
        public readonly MobileProvider Provider = new MobileProvider();
        /// <summary>
        /// Filled by the provider callbacks set in the constructor, each of which locks its list
        /// before adding. Plug and the tests read Count and index into the lists while polling.
        /// </summary>
        public readonly List<Mobile> News = new List<Mobile>(), Removed = new List<Mobile>();
        /// <summary>
        /// Each entry is the mobile type and its connection state joined by a space, added on every
        /// ConnectionStateChange callback.
        /// </summary>
        public readonly List<string> States = new List<string>();

        public Phones()
        {
            // Both variables are set before Provider.start at the end of the constructor, so the
            // provider started there sees the registry and phone folders under Data.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Data, "registry"));
            Environment.SetEnvironmentVariable("IPHONE_STANDIN", Path.Combine(Data, "iphone"));
            // The folder must exist before Plug writes Lockdown.plist into it.
            Directory.CreateDirectory(Path.Combine(Data, "iphone"));
            // The callbacks are assigned before start, so announcements made once the provider
            // runs reach the lists.
            Provider.NewsDevice = m => { lock (News) News.Add(m); };
            Provider.RemoveDevice = m => { lock (Removed) Removed.Add(m); };
            Provider.ConnectionStateChange = m => { lock (States) States.Add(m.MobileType + " " + m.ConnectionState); };
            Provider.start();
        }

        /// <summary>
        /// Unplugs the iPhone if it is in, then plugs it in as the phone given; returns the
        /// IphoneMobile announced.
        /// </summary>
        public IphoneMobile Plug(string version, string type, bool jailBroken)
        {
            string lockdown = Path.Combine(Data, "iphone", "Lockdown.plist");
            // If a phone is already plugged in, it is deleted and the removal waited for. The next
            // announcement is then a fresh device rather than the one already known.
            if (File.Exists(lockdown))
            {
                int removed = Removed.Count;
                File.Delete(lockdown);
                // Wait repeats the lambda until it gives a non-null result, so this returns once
                // Removed has grown past the count read before the delete.
                Wait(() => Removed.Count > removed ? "" : null);
            }
            // The count is read before writing the file, so News[count] is exactly the device this
            // write causes the provider to announce.
            int count = News.Count;
            // Only the product type, version and JailBroken flag vary between calls; the device id
            // and serial number are the same on every plug.
            File.WriteAllText(lockdown, "<plist version=\"1.0\"><dict><key>UniqueDeviceID</key><string>0123456789abcdef0123456789abcdef01234567</string>"
                + "<key>ProductType</key><string>" + type + "</string><key>ProductVersion</key><string>" + version + "</string>"
                + "<key>SerialNumber</key><string>C39K1234ABCD</string><key>JailBroken</key><" + (jailBroken ? "true" : "false") + "/></dict></plist>");
            // The cast throws InvalidCastException if the announced device is not an IphoneMobile.
            return (IphoneMobile)Wait(() => News.Count > count ? News[count] : null);
        }

        /// <summary>
        /// Plugs the phone in, asks the provider to connect it, and returns the same object once
        /// its state reaches YesConnection.
        /// </summary>
        public IphoneMobile Connected(string version, string type, bool jailBroken)
        {
            IphoneMobile phone = Plug(version, type, jailBroken);
            Provider.Connection(phone);
            return Wait(() => phone.ConnectionState == ConnectionStateEnum.YesConnection ? phone : null);
        }
    }

    /// <summary>
    /// IClassFixture gives all tests here one Phones, so a test starts with whatever phone an
    /// earlier test left plugged in. Plug's unplug step deals with that.
    /// </summary>
    public class PhoneTests : IClassFixture<Phones>
    {
        private readonly Phones f;

        public PhoneTests(Phones phones)
        {
            f = phones;
        }

        [Fact]
        public void CommonPathsFollowVersionJailbreakAndIpad()
        {
            // iPhoneCommonPath picks paths from the phone's version and product type. Version
            // 1.1.2 on iPhone1,1 gives paths under /private/var/root.
            iPhoneCommonPath old = new iPhoneCommonPath(f.Connected("1.1.2", "iPhone1,1", false));
            Assert.Equal("/private/var/root/Library/AddressBook/AddressBook.sqlitedb", old.AddressBook_DB);
            Assert.Equal("/private/var/root/Media/EBooks", old.Books_Folder);
            Assert.Equal("/private/var/root/Media/DCIM", old.Camera_Folder);
            Assert.Equal("/private/var/root/Library/Preferences/com.apple.springboard.plist", old.Clock_Plist);
            Assert.Equal("/private/var/root/Library/Safari/Bookmarks.plist", old.SafariDataFilePath);
            Assert.Equal("/System/Library/LaunchDaemons/com.apple.SpringBoard.plist", old.Springboard_Plist);
            Assert.Equal("/Library/Wallpaper", old.Wallpaper_Folder);
            // With 4.0 on iPhone3,1, the databases move under /private/var/mobile. Media paths
            // become relative to a media root of "/", e.g. Camera_Folder is "/DCIM".
            iPhoneCommonPath four = new iPhoneCommonPath(f.Connected("4.0", "iPhone3,1", false));
            Assert.Equal("/private/var/mobile/Library/AddressBook/AddressBook.sqlitedb", four.AddressBook_DB);
            Assert.Equal("/DCIM", four.Camera_Folder);
            Assert.Equal("/", four.Media_Root_Folder);
            Assert.Equal("/MyDocuments", four.MyDocuments);
            Assert.Equal("/private/var/wireless/Library/CallHistory/call_history.db", four.CallHistory_DB);
            Assert.Equal("/private/var/mobile/Library/SpringBoard/HomeBackground.jpg", four.HomeBackground_Path);
            Assert.Equal("/private/var/mobile/Library/Notes/notes.sqlite", four.Notes_DB);
            Assert.Equal("/Library/Wallpaper/iPhone", four.Wallpaper_Folder);
            // With jailbroken 6.1.3 on iPad2,1, the camera folder is a full path under
            // /private/var/mobile/Media, and the wallpaper folder ends in iPad instead of iPhone.
            iPhoneCommonPath pad = new iPhoneCommonPath(f.Connected("6.1.3", "iPad2,1", true));
            Assert.Equal("/private/var/mobile/Media/DCIM", pad.Camera_Folder);
            Assert.Equal("/private/var/mobile/Library/SpringBoard/LockBackground.cpbitmap", pad.LockBackground_Path);
            Assert.Equal("/private/var/mobile/Library/Preferences/com.apple.mobiletimer.plist", pad.Clock_Plist);
            Assert.Equal("/private/var/mobile/Library/Preferences/com.apple.springboard.plist", pad.Springboard_Plist);
            Assert.Equal("/Library/Wallpaper/iPad", pad.Wallpaper_Folder);
            // The constructor also accepts null and then gives the root-user address book folder.
            Assert.Equal("/private/var/root/Library/AddressBook", new iPhoneCommonPath(null).AddressBook_Folder);
        }
    
        [Fact]
        public void IphoneWithoutSerialNumberIsUnpluggedAndLaterPhonesStillCome()
        {
            // adb lists an Android phone while an iPhone that gives no serial number is unplugged.
            U.MobileTool.FormingMobile android = new U.MobileTool.FormingMobile { Serialnumber = "0123456789abcdef" };
            // MobileService.m_Moblie is static and shared, so the added entry is removed in
            // finally, even when an assertion fails.
            U.MobileTool.MobileService.m_Moblie.Add(android);
            string lockdown = Path.Combine(Phones.Data, "iphone", "Lockdown.plist");
            try
            {
                f.Plug("6.1.3", "iPhone5,2", false);
                // The counts are read after the first plug, so the waits below only see the
                // removal and announcement caused here.
                int removed = f.Removed.Count, news = f.News.Count;
                File.Delete(lockdown);
                Wait(() => f.Removed.Count > removed ? "" : null);
                // This plist holds only UniqueDeviceID, with no serial number, product type or
                // version. The wait on News checks that the provider still announces it.
                File.WriteAllText(lockdown, "<plist version=\"1.0\"><dict><key>UniqueDeviceID</key><string>0123456789abcdef0123456789abcdef01234567</string></dict></plist>");
                Wait(() => f.News.Count > news ? "" : null);
                // This Plug first unplugs the serial-less phone. The two plugs check that properly
                // described phones are still announced afterwards.
                f.Plug("6.1.3", "iPhone5,2", false);
                Assert.NotNull(f.Plug("6.1.3", "iPhone5,2", false));
            }
            finally
            {
                U.MobileTool.MobileService.m_Moblie.Remove(android);
            }
        }

        [Fact]
        public void TransferConnectsAPhoneThroughTheProviderUntilItsDataIsLoaded()
        {
            IphoneMobile iphone = f.Plug("6.1.3", "iPhone5,2", false);
            DataDerivedImport transfer = new DataDerivedImport(f.Provider);
            // On a phone not yet connected, LoadMobile1 returns false and leaves State at
            // LoadMobile1. Polling it again returns true once the provider has connected the
            // phone.
            Assert.False(transfer.LoadMobile1(iphone));
            Assert.Equal(DataDerivedImportState.LoadMobile1, transfer.State);
            Assert.NotNull(Wait(() => transfer.LoadMobile1(iphone) ? "" : null));
            Assert.Equal(ConnectionStateEnum.YesConnection, iphone.ConnectionState);
            // After the first phone is loaded, LoadMobile2 with the same phone succeeds and keeps
            // that instance as mobile2.
            Assert.True(transfer.LoadMobile2(iphone));
            Assert.Same(iphone, transfer.mobile2);
        }
    
        [Fact]
        public void AppIconsComeFromServerAndPhoneUnderTheNamesTheyAreReadBy()
        {
            // The random package name keeps icon files from earlier runs from matching. The served
            // path is laid out as host then URL path under Data/http, which is the folder given to
            // the HTTP server below.
            string pkg = "com.infra.a" + Guid.NewGuid().ToString("N").Substring(0, 8), served = Path.Combine(Phones.Data, "http", "img.service.example", "icons", pkg + ".png");
            byte[] png;
            // A blank 57×57 bitmap saved as PNG gives real image bytes to compare against.
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(57, 57))
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                png = stream.ToArray();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(served));
            File.WriteAllBytes(served, png);
            // The value Start returns is used as the proxy port. DefaultWebProxy is process-wide,
            // so later web requests without their own proxy go to the local server.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + StandIn.HttpStandIn.Start(Path.Combine(Phones.Data, "http"), 0));
            // Login has to succeed before SaveUrlImages is called.
            Assert.NotNull(U.Tool.WebServiceProvider.Login("demo", "demo123"));
            string local = new AppPakInfo().SaveUrlImages("icons/" + pkg + ".png");
            Assert.Equal(png, File.ReadAllBytes(local));
            // The served file is replaced with a single byte. The second call still returns the
            // same path with the original bytes, so an icon already saved is not fetched again.
            File.WriteAllBytes(served, new byte[1]);
            Assert.Equal(local, new AppPakInfo().SaveUrlImages("icons/" + pkg + ".png"));
            Assert.Equal(png, File.ReadAllBytes(local));
            // pkg.png is also the name the Android icon fetch writes for the version N/A.
            Assert.Equal(local, new AppPakInfo { ComPkgName = pkg, Version = "N/A" }.AppImages);

            // This app is written before Connected plugs the phone, so its Info.plist, with
            // version "2:1.0", is in the app list.
            string app = Path.Combine(Phones.Data, "iphone", "Applications", pkg, "A.app");
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "Info.plist"), "<plist version=\"1.0\"><dict><key>CFBundleIdentifier</key><string>" + pkg
                + "</string><key>CFBundleDisplayName</key><string>A</string><key>CFBundleShortVersionString</key><string>2:1.0</string></dict></plist>");
            File.WriteAllBytes(Path.Combine(app, "Icon.png"), png);
            IphoneMobile phone = f.Connected("6.1.3", "iPhone5,2", false);
            AppPakInfo onPhone = Wait(() => phone.AppList.FirstOrDefault(a => a.ComPkgName == pkg));
            // AppImages reads "001.png" until the icon has been loaded, so the wait ends once
            // another name appears.
            string icon = Wait(() => onPhone.AppImages != "001.png" ? onPhone.AppImages : null);
            // The name joins the package and the version with ':' turned into '-': "2:1.0" gives
            // pkg + "2-1.0.png".
            Assert.Equal(pkg + "2-1.0.png", Path.GetFileName(icon));
            // After the icon file is deleted, SevaIphoneAppImages(0) has to write it again and
            // give ImageObj_48 a new image.
            File.Delete(icon);
            System.Drawing.Image placeholder = onPhone.ImageObj_48;
            onPhone.SevaIphoneAppImages(0);
            Assert.True(File.Exists(icon));
            Assert.NotSame(placeholder, onPhone.ImageObj_48);
        }
    
        [Fact]
        public void HardwareIsRegisteredWithTheWebService()
        {
            // The random product id keeps entries from earlier runs in SysWebServices.xml from
            // matching the XPath below.
            string id = "VID_1234&PID_" + Guid.NewGuid().ToString("N").Substring(0, 4), file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SysWebServices.xml");
            MobileWebService.Instance().HardwareCreate(id, "Infra S1");
            Assert.Equal("Infra S1", Wait(() =>
            {
                // Any exception while loading or querying the file returns null, so the wait keeps
                // polling until the entry is readable.
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(file);
                    // Selects the HardwareName attribute of the hardware element whose
                    // HardwareEnId equals id; null means it has not been written yet.
                    XmlNode name = doc.SelectSingleNode("//hardware[@HardwareEnId='" + id + "']/@HardwareName");
                    return name == null ? null : name.Value;
                }
                catch (Exception)
                {
                    return null;
                }
            }));
        }
    }
}
