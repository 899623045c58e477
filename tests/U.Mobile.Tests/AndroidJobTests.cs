/*
 * Runs end-to-end xUnit tests against one shared PhoneFixture, whose MobileProvider has already
 * announced and connected a phone before the first test starts. Tests plug and unplug devices by
 * rewriting or appending to SetupApi.DeviceFile, whose lines the provider reads as plugged
 * devices, and they place canned HTTP answers with PhoneFixture.Server. Results arrive
 * asynchronously, so checks go through Wait with lambdas that return null until their condition
 * holds. All tests share and change f.Phone, f.News and f.Removed, so parallel runs are switched
 * off for the assembly. Tests that unplug the phone rewrite the device file to a connected phone
 * before ending, and they store any newly announced phone back into f.Phone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using U.MobileTool;
using U.Program;
using Xunit;
using static U.Tests.Polling;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace U.Mobile.Tests
{
    /// <summary>
    /// Gets one PhoneFixture for all of its tests through IClassFixture, so whatever one test
    /// leaves on the phone or in the device file is what the next test starts from.
    /// </summary>
    public class AndroidJobTests : IClassFixture<PhoneFixture>
    {
        private readonly PhoneFixture f;

        public AndroidJobTests(PhoneFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Maps a path on the phone to the storage folder under Data/phone, the folder the fixture
        /// started the helper app on. For example, Phone("mnt/sdcard/x") gives
        /// Data/phone/storage/mnt/sdcard/x, so tests can check files that phone-side operations
        /// wrote.
        /// </summary>
        private string Phone(string path)
        {
            return Path.Combine(PhoneFixture.Data, "phone", "storage", path);
        }

        [Fact]
        public void PluggedPhoneIsAnnouncedAndConnectsWithItsDetails()
        {
            // The fixture waited for YesConnection before any test ran, so these checks read the
            // details that the finished connection filled in.
            Assert.Equal(ConnectionStateEnum.YesConnection, f.Phone.ConnectionState);
            Assert.Equal("StandIn S1", f.Phone.ModelName);
            Assert.Equal("355555000000001", f.Phone.Imei);
            Assert.Equal("4.4.2", f.Phone.SystemVersion);
        }

        [Fact]
        public void UnpluggedPhoneIsRemovedAndOneWithoutDriverGetsItByForcedInstall()
        {
            // An empty device file lists no devices, so the provider should report f.Phone through
            // RemoveDevice.
            File.WriteAllText(U.UsbHelp.SetupApi.DeviceFile, "");
            Assert.NotNull(Wait(() => f.Removed.Contains(f.Phone) ? "" : null));
            // Records the count first, so that only an announcement made after the replug is taken
            // as the new phone.
            int news = f.News.Count;
            // Replugging with Usb but without the Driver line leaves the phone without a driver,
            // so its connection stops at NotDrive.
            File.WriteAllText(U.UsbHelp.SetupApi.DeviceFile, PhoneFixture.Usb + "\n");
            Mobile phone = Wait(() => f.News.Count > news ? f.News.Last() : null);
            f.Provider.StartConnection(phone);
            Assert.NotNull(Wait(() => phone.ConnectionState == ConnectionStateEnum.NotDrive ? phone : null));

            // ForcedInstall fetches these driver archives over HTTP; they are served from copies
            // in the repository's stubs data.
            foreach (string zip in new[] { "google_usb_x64.zip", "google_usb_x86.zip" })
            {
                PhoneFixture.Server("dl.driver-downloads.example/qudong/" + zip, File.ReadAllBytes(Path.Combine(PhoneFixture.Src, "stubs", "data", "dl.driver-downloads.example", "qudong", zip)));
            }
            news = f.News.Count;
            // After the forced install the phone is announced again as a new Mobile. That object
            // becomes f.Phone, so later tests use the driven, connected instance.
            f.Provider.ForcedInstall(phone, null);
            f.Phone = (AndriodMobile)Wait(() => f.News.Count > news ? f.News.Last() : null);
            f.Provider.StartConnection(f.Phone);
            // A non-null AppList is the sign that the connection has also finished loading the app
            // list, not just reached YesConnection.
            Assert.NotNull(Wait(() => f.Phone.ConnectionState == ConnectionStateEnum.YesConnection && f.Phone.AppList != null ? f.Phone : null));
        }

        [Fact]
        public void PhoneWithUsbDebuggingOffEndsInUsbDebugging()
        {
            // Server stores this answer under a path that includes the query, so only the hardware
            // request for PID_D002 receives it.
            PhoneFixture.Server("api.service.example/clientData.php/action=getHardware&HardwareEnId=VID_18D1@PID_D002&", System.Text.Encoding.UTF8.GetBytes("<item><response_content>"
                + "<HardwareName>Off</HardwareName><HardwareDrive>a.zip|a.inf</HardwareDrive><HardwareDrive64>a.zip|a.inf</HardwareDrive64><HardwareDriveType>1</HardwareDriveType>"
                + "<AndroidUsbId>VID_18D1@PID_D002</AndroidUsbId></response_content></item>"));
            int news = f.News.Count;
            // Appending keeps the fixture's phone plugged and adds a second device described by a
            // single line, with no interface line like the second line of Usb.
            File.AppendAllText(U.UsbHelp.SetupApi.DeviceFile, "USB\\VID_18D1&PID_D002\\D002|USB\\VID_18D1&PID_D002&REV_0100|USB\\Class_06&SubClass_01&Prot_01|7&1a2b3c&0|wpdmtp.inf\n");
            // The new device is picked from announcements made after the append, by the PID in its
            // UsbId.
            Mobile phone = Wait(() => f.News.Skip(news).FirstOrDefault(m => m.UsbId.Contains("D002")));
            f.Provider.MmandatoryConnection(phone);
            // The connection attempt for this device must settle on UsbDebugging.
            Assert.NotNull(Wait(() => phone.ConnectionState == ConnectionStateEnum.UsbDebugging ? phone : null));
            // Puts the device file back to the fixture's phone and its driver, which removes the
            // second device.
            File.WriteAllText(U.UsbHelp.SetupApi.DeviceFile, PhoneFixture.Usb + PhoneFixture.Driver);
        }

        [Fact]
        public void PhonePluggedWhileAnotherIsConnectedWaitsForItsRemoval()
        {
            PhoneFixture.Server("api.service.example/clientData.php/action=getHardware&HardwareEnId=VID_18D1@PID_D002&", System.Text.Encoding.UTF8.GetBytes("<item><response_content>"
                + "<HardwareName>Off</HardwareName><HardwareDrive>a.zip|a.inf</HardwareDrive><HardwareDrive64>a.zip|a.inf</HardwareDrive64><HardwareDriveType>1</HardwareDriveType>"
                + "<AndroidUsbId>VID_18D1@PID_D002</AndroidUsbId></response_content></item>"));
            string second = "USB\\VID_18D1&PID_D002\\D002|USB\\VID_18D1&PID_D002&REV_0100|USB\\Class_06&SubClass_01&Prot_01|7&1a2b3c&0|wpdmtp.inf\n";
            // The connected phone is plugged in again with a second one: its removal frees the
            // connection slot once, and its connection takes it again.
            int removed = f.Removed.Count, news = f.News.Count;
            File.WriteAllText(U.UsbHelp.SetupApi.DeviceFile, "");
            Assert.NotNull(Wait(() => f.Removed.Count > removed ? "" : null));
            // Both devices are plugged at once, and each is announced as a new Mobile; the two are
            // told apart by the PID in their UsbId.
            File.WriteAllText(U.UsbHelp.SetupApi.DeviceFile, PhoneFixture.Usb + PhoneFixture.Driver + second);
            f.Phone = (AndriodMobile)Wait(() => f.News.Skip(news).FirstOrDefault(m => m.UsbId.Contains("4EE2")));
            Mobile phone = Wait(() => f.News.Skip(news).FirstOrDefault(m => m.UsbId.Contains("D002")));
            f.Provider.StartConnection(f.Phone);
            Assert.NotNull(Wait(() => f.Phone.ConnectionState == ConnectionStateEnum.YesConnection && f.Phone.AppList != null ? f.Phone : null));

            // StartConnection for the second phone must block while the first phone holds the
            // connection: the thread is still running after 3 seconds.
            System.Threading.Thread connecting = new System.Threading.Thread(() => f.Provider.StartConnection(phone));
            connecting.Start();
            Assert.False(connecting.Join(3000));
            // Leaving only the second device plugged removes the first phone, and the blocked call
            // must then return within 60 seconds.
            File.WriteAllText(U.UsbHelp.SetupApi.DeviceFile, second);
            Assert.True(connecting.Join(60000));

            news = f.News.Count;
            // Replugs the fixture's phone and reconnects it, so later tests find f.Phone connected
            // with its app list.
            File.WriteAllText(U.UsbHelp.SetupApi.DeviceFile, PhoneFixture.Usb + PhoneFixture.Driver);
            f.Phone = (AndriodMobile)Wait(() => f.News.Skip(news).FirstOrDefault(m => m.UsbId.Contains("4EE2")));
            f.Provider.StartConnection(f.Phone);
            Assert.NotNull(Wait(() => f.Phone.ConnectionState == ConnectionStateEnum.YesConnection && f.Phone.AppList != null ? f.Phone : null));
        }

        [Fact]
        public void HandshakeEndedByAnUnpluggedPhoneReleasesTheAppListAndDiskUsage()
        {
            // Builds a phone object without the provider. CheckTheequipment always answers false,
            // as it would for a phone that is no longer plugged in.
            AndriodMobile gone = new AndriodMobile { Formingmobile = new FormingMobile { Serialnumber = "gone" }, CheckTheequipment = m => false };
            gone.ConnectionState = ConnectionStateEnum.YesConnection;
            gone.DaemonApp();
            // Even though the handshake cannot complete, RefreshAppList must return within 20
            // seconds instead of hanging.
            Assert.True(System.Threading.Tasks.Task.Run(() => gone.RefreshAppList()).Wait(20000));
            string usage = null;
            // DiskUsage must still call DiskUsageComplete with a non-null value for the unplugged
            // phone.
            gone.DiskUsageComplete = s => usage = s;
            gone.DiskUsage();
            Assert.NotNull(Wait(() => usage));
        }

        [Fact]
        public void InstalledAppsAreListedWithTheirIcons()
        {
            AppPakInfo helper = f.Phone.AppList.Single(a => a.ComPkgName == "com.standin.protectionprocess");
            Assert.Contains(f.Phone.AppPak.GetNewsList(), a => a.ComPkgName == helper.ComPkgName);
            // Waits until AppImages holds something other than 001.png.
            Assert.NotNull(Wait(() => helper.AppImages != "001.png" ? helper.AppImages : null));

            // A fresh AndriodAppPakClass is fed an empty reply first and then the raw Get_App_List
            // reply. The empty input must not stop the second call from listing the helper.
            AndriodAppPakClass pak = new AndriodAppPakClass(f.Phone, "");
            pak.RefreshAppList("");
            pak.RefreshAppList(f.Phone.ConnectionMobile.SendData(CommandCodeEnum.Get_App_List));
            Assert.Contains(pak.GetApkList(), a => a.ComPkgName == helper.ComPkgName);
        }

        [Fact]
        public void QueuedInstallsAllRunAndABrokenApkFailsWithItsText()
        {
            string broken = Path.Combine(PhoneFixture.Data, "broken.apk");
            File.WriteAllText(broken, "no apk");
            // The tool from Instance(f.Phone) runs queued tasks against the fixture's phone; all
            // three tasks are queued before any result is checked.
            AppInstalTaskTool tool = AppInstalTaskTool.Instance(f.Phone);
            foreach (string file in new[] { PhoneFixture.Apk("com.test.one"), PhoneFixture.Apk("com.test.two"), broken })
            {
                tool.CreatLocalTask(new SoftwareInfo { AppName = Path.GetFileName(file), FileName = file });
            }
            // Finds a task by name only once it has reached 安装成功 or 安装失败, so each Wait below
            // blocks until that task is finished.
            Func<string, AppInstalTaskInfo> done = name => tool.TaskList.FirstOrDefault(t => t.TaskName == name && (t.Status == InstallationState.安装成功 || t.Status == InstallationState.安装失败));
            // Task names are the file names, for example com.test.one.apk.
            Assert.Equal(InstallationState.安装成功, Wait(() => done("com.test.one.apk")).Status);
            Assert.Equal(InstallationState.安装成功, Wait(() => done("com.test.two.apk")).Status);
            AppInstalTaskInfo failed = Wait(() => done("broken.apk"));
            Assert.Equal(InstallationState.安装失败, failed.Status);
            // A failed task must carry a non-empty FailureText.
            Assert.NotEmpty(failed.FailureText);
            Assert.NotNull(Wait(() => f.Phone.AppList.FirstOrDefault(a => a.ComPkgName == "com.test.two")));
            // StoresLog.txt in the base folder must contain the phone's IMEI after these installs.
            Assert.Contains("355555000000001", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StoresLog.txt")));
        }

        [Fact]
        public void BundlesInstallTheirApkAndCopyTheirFilesToTheAppDataOrTheSdCard()
        {
            AppInstalTaskTool tool = AppInstalTaskTool.Instance(f.Phone);
            // Records the folders already in Nt at the root of Data's drive, so the last check can
            // tell whether the bundle installs left any new folder there.
            string nt = Path.Combine(Path.GetPathRoot(PhoneFixture.Data), "Nt");
            Directory.CreateDirectory(nt);
            string[] staged = Directory.GetDirectories(nt);
            // com.test.nt is packed as .ntpk and com.test.zp as .zip. Each bundle holds the APK,
            // an app.xml containing the package name, and a files folder.
            foreach (string package in new[] { "com.test.nt", "com.test.zp" })
            {
                string dir = Path.Combine(PhoneFixture.Data, "bundle-" + package);
                Directory.CreateDirectory(Path.Combine(dir, "files"));
                File.Copy(PhoneFixture.Apk(package), Path.Combine(dir, package + ".apk"));
                File.WriteAllText(Path.Combine(dir, "app.xml"), package);
                File.WriteAllText(Path.Combine(dir, "files", package + ".txt"), "data");
                string bundle = dir + (package == "com.test.nt" ? ".ntpk" : ".zip");
                new ICSharpCode.SharpZipLib.Zip.FastZip().CreateZip(bundle, dir, true, null);
                tool.CreatLocalTask(new SoftwareInfo { AppName = package, FileName = bundle });
            }
            // Both task names are 11-character package names, such as com.test.nt, and both tasks
            // must reach 安装成功.
            Assert.NotNull(Wait(() => tool.TaskList.Count(t => t.TaskName.StartsWith("com.test.") && t.TaskName.Length == 11 && t.Status == InstallationState.安装成功) == 2 ? "" : null));
            // The .ntpk bundle's files end up under the app's data folder, and the .zip bundle's
            // files end up on the SD card.
            Assert.True(File.Exists(Phone("data/data/com.test.nt/files/com.test.nt.txt")));
            Assert.True(File.Exists(Phone("mnt/sdcard/files/com.test.zp.txt")));
            Assert.Empty(Directory.GetDirectories(nt).Except(staged));
        }

        [Fact]
        public void InstallLocationIsSetOnThePhone()
        {
            // SetApkLoc(Sd) must write standin.install_location=2 into the phone's props file. The
            // test restores auto afterwards because the phone is shared with later tests.
            f.Phone.SetApkLoc(ApkLoc.Sd);
            Assert.Contains("standin.install_location=2", File.ReadAllLines(Path.Combine(PhoneFixture.Data, "phone", "props")));
            f.Phone.SetApkLoc(ApkLoc.auto);
        }

        [Fact]
        public void AppsAreUninstalledOneOrSeveralAtATime()
        {
            foreach (string package in new[] { "com.test.u1", "com.test.u2", "com.test.u3" })
            {
                // Installs directly through AndriodTool rather than the task queue, so that the
                // phone has three packages to remove.
                AndriodTool.Instance().installationApk(f.Phone.Formingmobile, PhoneFixture.Apk(package), "/data/local/tmp/" + package + ".apk", true, null);
            }
            f.Phone.RefreshAppList();
            List<string> deleted = new List<string>();
            // The callbacks may run on other threads, so the list is locked before each write.
            f.Phone.AppPak.DeleteSuccess = a => { lock (deleted) deleted.Add(a.ComPkgName); };
            // Starts at -1, so a reported 0 can be told apart from no report at all.
            int all = -1;
            f.Phone.AppPak.AllDelete = n => all = n;
            // Removes one app with Unload and waits for its DeleteSuccess before starting the
            // batch.
            f.Phone.AppPak.Unload(f.Phone.AppList.Single(a => a.ComPkgName == "com.test.u1"));
            Wait(() => deleted.Count == 1 ? deleted : null);
            // Removes several apps at once, keyed by package name. The test waits for AllDelete to
            // report 0.
            f.Phone.AppPak.UnloadingApk(new Dictionary<string, string> { { "com.test.u2", "u2" }, { "com.test.u3", "u3" } });
            Assert.NotNull(Wait(() => all == 0 ? "" : null));
            // Deletions may finish in any order, so the names are sorted before they are compared.
            Assert.Equal(new[] { "com.test.u1", "com.test.u2", "com.test.u3" }, Wait(() => deleted.Count == 3 ? deleted.OrderBy(d => d).ToList() : null));
            Assert.DoesNotContain("com.test.u2", File.ReadAllText(Phone("data/system/packages.list")));
        }

        [Fact]
        public void AppIsBackedUpAsApkAndWithItsDataAsZip()
        {
            string dir = Path.Combine(PhoneFixture.Data, "backup");
            Directory.CreateDirectory(dir);
            AndriodTool.Instance().installationApk(f.Phone.Formingmobile, PhoneFixture.Apk("com.test.b"), "/data/local/tmp/b.apk", true, null);
            Directory.CreateDirectory(Phone("data/data/com.test.b/files"));
            File.WriteAllText(Phone("data/data/com.test.b/files/save.txt"), "level 3");
            // Each packages.list line starts with the package name and a space, then the APK path,
            // so the second field is the path on the phone.
            string apkPath = File.ReadAllLines(Phone("data/system/packages.list")).Single(l => l.StartsWith("com.test.b ")).Split(' ')[1];
            List<int> results = new List<int>();
            f.Phone.AppPak.BackupAction = n => { lock (results) results.Add(n); };
            // Of this call with Cancel set and the plain call after it, only one result arrives,
            // and that result is 1.
            f.Phone.AppPak.BackupApp(new BackupAppCom { ComPkgName = "com.test.b", Apkpath = apkPath, AppName = "B", Path = dir, IsDoc = true, Cancel = true }, null);
            f.Phone.AppPak.BackupApp(new BackupAppCom { ComPkgName = "com.test.b", Apkpath = apkPath, AppName = "B", Path = dir }, null);
            Assert.NotNull(Wait(() => results.Count == 1 ? results : null));
            // With IsDoc set, the backup writes B.zip holding the app's data files and its APK.
            f.Phone.AppPak.BackupApp(new BackupAppCom { ComPkgName = "com.test.b", Apkpath = apkPath, AppName = "B", Path = dir, IsDoc = true }, null);
            Assert.Equal(new[] { 1, 1 }, Wait(() => results.Count == 2 ? results : null));
            // A target folder that does not exist gives result 0, while the earlier successful
            // backups gave 1.
            f.Phone.AppPak.BackupApp(new BackupAppCom { ComPkgName = "com.test.b", Apkpath = apkPath, AppName = "B", Path = Path.Combine(dir, "gone") }, null);
            Assert.Equal(new[] { 1, 1, 0 }, Wait(() => results.Count == 3 ? results : null));
            Assert.True(File.Exists(Path.Combine(dir, "B.apk")));
            using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(Path.Combine(dir, "B.zip")))
            {
                Assert.NotNull(zip.GetEntry("files/save.txt"));
                Assert.NotNull(zip.GetEntry("com.test.b.apk"));
            }
        }

        [Fact]
        public void ImportedContactsAreListedByGroupAndExportedAsVCards()
        {
            string dir = Path.Combine(PhoneFixture.Data, "vcf");
            Directory.CreateDirectory(dir);
            // Writes seven cards over six files. c5 reuses the name Li4 with its own number, and
            // c6 ends with an extra card that has only a name.
            for (int i = 1; i <= 6; i++)
            {
                File.WriteAllText(Path.Combine(dir, "c" + i + ".vcf"), "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Wang;Li" + (i == 5 ? 4 : i) + "\r\nROLE:1\r\nTEL;CELL:1390000000" + i + "\r\nEMAIL;HOME:li" + i + "@example.com\r\nEND:VCARD\r\n" + (i == 6 ? "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Zhao;Na\r\nEND:VCARD\r\n" : ""));
            }
            f.Phone.Contactprogress = (a, b, c, d) => { };
            f.Phone.Import(dir);
            f.Phone.MobileContactSms.refresh();
            List<ContactInfo> list = f.Phone.MobileContactSms.List;
            // Six contacts are expected from the seven cards.
            Assert.Equal(6, list.Count);
            Assert.Contains(f.Phone.MobileContactSms.GroupList, g => g.GroupId == 1 && g.GroupName == "Friends");
            Assert.Equal(6, f.Phone.MobileContactSms.SelectList(1).Count);
            Assert.Empty(f.Phone.MobileContactSms.SelectList(2));
            ContactInfo li6 = list.Single(c => c.Name.Contains("Li6"));
            Assert.Equal("13900000006", li6.Telephone[0].Telephone);
            // The EMAIL;HOME entry must read back as MailType 3.
            Assert.Equal(3, li6.MailBox[0].MailType);

            // DerivedContact exports contacts chosen by comma-joined Ids. The two Li4 contacts
            // plus Li6 give three vCard files in the returned folder.
            string folder = f.Phone.MobileContactSms.DerivedContact(PhoneFixture.Data, string.Join(",", list.Where(c => c.Name.Contains("Li4") || c == li6).Select(c => c.Id)));
            Assert.Equal(3, Directory.GetFiles(folder, "*.vcf").Length);
            Thought.vCards.vCard back = new Thought.vCards.vCard(Directory.GetFiles(folder, "*Li6*")[0]);
            Assert.Equal("13900000006", back.Phones[0].FullNumber);
            Assert.Equal("Wang Li6", back.FamilyName + " " + back.GivenName);

            string contacts = Path.Combine(PhoneFixture.Data, "phone", "contacts.xml"), saved = File.ReadAllText(contacts);
            // A contact whose cdity entry has this form makes refresh throw. The saved file is
            // then put back, and the list reads six contacts again.
            File.WriteAllText(contacts, saved.Replace("</contacts>", "<Contact><ContactId>99</ContactId><Citys><cdity>Main St|Town</cdity></Citys></Contact></contacts>"));
            Assert.ThrowsAny<Exception>(() => f.Phone.MobileContactSms.refresh());
            File.WriteAllText(contacts, saved);
            Assert.Equal(6, f.Phone.MobileContactSms.List.Count);
        }

        [Fact]
        public void DiskUsageScreenshotAndFilesComeFromThePhone()
        {
            string usage = null;
            f.Phone.DiskUsageComplete = s => usage = s;
            f.Phone.DiskUsage();
            // The usage text passed to DiskUsageComplete must include TotalCapacity:.
            Assert.Contains("TotalCapacity:", Wait(() => usage));
            Assert.Equal(480, f.Phone.Screens.ScreensHotsImage().Width);

            string local = Path.Combine(PhoneFixture.Data, "note.txt");
            File.WriteAllText(local, "hello");
            MobileFileTool files = f.Phone.FileTool;
            // SendFile, RenameFile, DowFile and DeleteFile report success as true. LoadFile lists
            // CurrentPath, so that path is set before listing.
            Assert.True(files.SendFile(local, "/sdcard/note.txt", null));
            Assert.True(files.RenameFile("/sdcard/note.txt", "/sdcard/note2.txt"));
            files.CurrentPath = "/sdcard/";
            // Size 5 is the length of "hello".
            Assert.Contains(files.LoadFile(), i => i.FileName == "note2.txt" && i.FileType == MobileFileType.File && i.Size == 5);
            Assert.True(files.DowFile("/sdcard/note2.txt", local + ".back", null));
            Assert.Equal("hello", File.ReadAllText(local + ".back"));
            Assert.True(files.DeleteFile("/sdcard/note2.txt"));
            Assert.DoesNotContain(files.LoadFile(), i => i.FileName == "note2.txt");
        }

        [Fact]
        public void AppDownloadedByItsIdIsInstalledAndItsTaskIsSavedAndRestored()
        {
            byte[] apk = File.ReadAllBytes(PhoneFixture.Apk("com.test.dl"));
            PhoneFixture.Server("dl.apps.example/dl.apk", apk);
            // The app API answer for id 7 points AppFile at dl.apk; since the default proxy routes
            // every request to the HTTP server, the APK is fetched from there.
            PhoneFixture.Server("api.service.example/clientData.php/action=getApp&AppId=7", System.Text.Encoding.UTF8.GetBytes(
                "<item><response_content><AppName>Dl</AppName><AppImg>dl.png</AppImg><AppFile>http://dl.apps.example/dl.apk</AppFile><AppSize>" + apk.Length + "</AppSize></response_content></item>"));
            AppInstalTaskTool tool = AppInstalTaskTool.Instance(f.Phone);
            // A queued task whose download is gone does not hold up the one behind it.
            AppInstalTaskInfo gone = new AppInstalTaskInfo { TaskName = "Gone", DowSource = 99, Status = InstallationState.等待下载 };
            tool.TaskList.Add(gone);
            tool.OpenDownload(7, "");
            Assert.NotNull(Wait(() => tool.TaskList.FirstOrDefault(t => t.DowSource == 7 && t.Status == InstallationState.安装成功)));
            // Removes the placeholder task before SaveTask, so the saved list holds only the real
            // task.
            tool.TaskList.Remove(gone);
            Assert.Contains("com.test.dl", File.ReadAllText(Phone("data/system/packages.list")));
            tool.SaveTask();

            // A new tool with no phone runs IniLoad on the saved tasks. The installed task comes
            // back as 等待安装, and its downloaded file is kept.
            AppInstalTaskTool restored = new AppInstalTaskTool(null);
            restored.IniLoad();
            AppInstalTaskInfo task = restored.TaskList.Single(t => t.DowSource == 7);
            Assert.Equal(InstallationState.等待安装, task.Status);
            Assert.Equal(apk, File.ReadAllBytes(task.FileName));
            // DeleteTask, called by the app name, also deletes the task's downloaded file.
            restored.DeleteTask("Dl");
            Assert.False(File.Exists(task.FileName));
        }

        [Fact]
        public void PausedDownloadStopsAndGoesOnWhenOpenedAgain()
        {
            // 8 << 20 is 8,388,608 bytes of seeded random data, large enough that the pause lands
            // before the download completes.
            byte[] big = new byte[8 << 20];
            new Random(1).NextBytes(big);
            PhoneFixture.Server("dl.apps.example/big.apk", big);
            PhoneFixture.Server("api.service.example/clientData.php/action=getApp&AppId=8", System.Text.Encoding.UTF8.GetBytes(
                "<item><response_content><AppName>Big</AppName><AppImg>big.png</AppImg><AppFile>http://dl.apps.example/big.apk</AppFile><AppSize>" + big.Length + "</AppSize></response_content></item>"));
            AppInstalTaskTool tool = AppInstalTaskTool.Instance(f.Phone);
            tool.OpenDownload(8, "");
            tool.SuspendedDownload("Big");
            AppInstalTaskInfo task = tool.TaskList.Single(t => t.DowSource == 8);
            // After one second the task must be 已暂停, with a file shorter than the payload.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(InstallationState.已暂停, task.Status);
            Assert.True(new FileInfo(task.FileName).Length < big.Length);
            // Opening the download again resumes it. Because the payload is random bytes, the task
            // ends in 安装失败, and the check is that the file then holds every byte.
            tool.OpenDownload(8, "");
            Assert.NotNull(Wait(() => task.Status == InstallationState.安装失败 ? task : null));
            Assert.Equal(big, File.ReadAllBytes(task.FileName));
        }
    }
}
