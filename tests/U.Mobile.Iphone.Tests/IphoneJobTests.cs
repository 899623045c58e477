/*
 * Runs install, listing, uninstall, backup, screenshot and media sync jobs against the connected
 * phone from IphoneFixture, and checks their results in the phone folder. The assembly attribute
 * turns off parallel test runs, since every test shares the fixture, the environment variables and
 * the one phone folder. Jobs that report through callbacks are turned into values by storing the
 * callback's argument in a local, starting the job and polling that local with Wait. Some tests
 * change the shared phone, by replugging it or adding and removing apps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using U.MobileTool;
using U.Program;
using U.Tool.SysWebServices;
using Xunit;
using static U.Tests.Polling;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace U.Mobile.Iphone.Tests
{
    public class IphoneJobTests : IClassFixture<IphoneFixture>
    {
        private readonly IphoneFixture f;

        public IphoneJobTests(IphoneFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// The InstallationEnd handler is set before the install starts, so its report is captured.
        /// Wait returns that InstalInfo once it arrives.
        /// </summary>
        private InstalInfo Install(string ipa, object task = null)
        {
            InstalInfo end = null;
            f.Phone.Rrank.InstallationEnd = i => end = i;
            f.Phone.InstallationApk(ipa, task);
            return Wait(() => end);
        }

        [Fact]
        public void PluggedIphoneConnectsAndUnpluggingRemovesIt()
        {
            Assert.Equal(ConnectionStateEnum.YesConnection, f.Phone.ConnectionState);
            Assert.Same(f.Phone, f.Ready);
            Assert.Equal("C39K1234ABCD", f.Phone.SerialNumber);
            // VersionNumber is the ProductVersion 6.1.3 read as 613.
            Assert.Equal(613, f.Phone.VersionNumber);
            Assert.False(f.Phone.JailBreak);
            File.Delete(IphoneFixture.OnPhone("Lockdown.plist"));
            // No other test here unplugs the phone, so the first removal recorded must be this
            // phone.
            Assert.Same(f.Phone, Wait(() => f.Removed.FirstOrDefault()));
            IphoneFixture.Plug(true);
            // The replugged phone is the second announcement. Connect(2) makes it f.Phone for the
            // tests that follow.
            f.Connect(2);
            Assert.True(f.Phone.JailBreak);
        }

        [Fact]
        public void InstalledAppsAreListedWithNameVersionSizeAndIcon()
        {
            AppPakInfo app = f.Phone.AppPak.GetNewsList().Single(a => a.ComPkgName == "com.test.one");
            Assert.Equal("One", app.AppName);
            Assert.Equal("1.2.0", app.Version);
            Assert.True(app.AppDiskUsage > 0);
            // The icon is loaded after the listing; AppImages reads "001.png" until then.
            Assert.NotNull(Wait(() => app.AppImages != "001.png" ? app.AppImages : null));
            Assert.Contains(f.Phone.AppList, a => a.ComPkgName == "com.test.one");
        }

        [Fact]
        public void SmallIpaInstallsInZipModeWithItsDataAndIsListed()
        {
            // A 1000-byte binary is the small case. The app must appear in AppList and its
            // Container/ files must be restored.
            Assert.Equal(InstallationState.Success, Install(IphoneFixture.Ipa("com.test.zip", "5.0", 1000)).State);
            Assert.NotNull(Wait(() => f.Phone.AppList.FirstOrDefault(a => a.ComPkgName == "com.test.zip")));
            Assert.Equal("data of com.test.zip", File.ReadAllText(IphoneFixture.OnPhone("Applications/com.test.zip/Documents/Container.dat")));
            // The Library/SyncedPreferences entry from the .ipa has to end up under
            // Library/Preferences.
            Assert.True(File.Exists(IphoneFixture.OnPhone("Applications/com.test.zip/Library/Preferences/com.test.zip.plist")));
        }

        [Fact]
        public void LargeIpaWithContainerInstallsUnpackedAndRestoresItsData()
        {
            // The binary is 10 << 20 = 10,485,760 bytes, the large case. Its App file must be on
            // the phone unpacked.
            Assert.Equal(InstallationState.Success, Install(IphoneFixture.Ipa("com.test.big", "5.0", 10 << 20)).State);
            Assert.True(File.Exists(IphoneFixture.OnPhone("Applications/com.test.big/App.app/App")));
            Assert.Equal("data of com.test.big", File.ReadAllText(IphoneFixture.OnPhone("Applications/com.test.big/Documents/Container.dat")));
            // No .ipa directory may remain in Media/PublicStaging after the unpacked install.
            Assert.Empty(Directory.GetDirectories(IphoneFixture.OnPhone("Media/PublicStaging"), "*.ipa"));
        }

        [Fact]
        public void IpaForANewerIosFailsWithItsMessage()
        {
            // MinimumOSVersion 7.0 is above the phone's 6.1.3, so the install fails with the text
            // asserted below and leaves no app folder.
            InstalInfo info = Install(IphoneFixture.Ipa("com.test.new", "7.0", 1000));
            Assert.Equal(InstallationState.Failure, info.State);
            Assert.Equal("当前设备的版本与应用不匹配", info.FailureText);
            Assert.False(Directory.Exists(IphoneFixture.OnPhone("Applications/com.test.new")));
            // A user is set before the second install, which is passed an AppInstalTaskInfo task;
            // that install must also end in Failure.
            UsersTool.Instance().User = new manager { real_name = "demo" };
            Assert.Equal(InstallationState.Failure, Install(IphoneFixture.Ipa("", "5.0", 1000), new AppInstalTaskInfo()).State);
        }

        [Fact]
        public void AppsAreUninstalledOneOrSeveralAtATime()
        {
            foreach (string id in new[] { "com.test.u1", "com.test.u2", "com.test.u3" })
            {
                IphoneFixture.App(id, id, "1.0");
            }
            // RefreshAppList picks up the three new app folders before AppList is searched.
            f.Phone.RefreshAppList();
            List<string> deleted = new List<string>();
            string all = null;
            // Each successful delete adds its package under a lock; AllDelete sets all once a
            // batch ends.
            f.Phone.AppPak.DeleteSuccess = a => { lock (deleted) deleted.Add(a.ComPkgName); };
            f.Phone.AppPak.AllDelete = n => all = "done";
            f.Phone.AppPak.Unload(f.Phone.AppList.Single(a => a.ComPkgName == "com.test.u1"));
            Assert.NotNull(Wait(() => deleted.Count == 1 ? deleted : null));
            // com.test.none is not installed. The deleted list still ends as u1, u2, u3, so a
            // missing id adds no entry and does not stop the others.
            f.Phone.AppPak.UnloadingApk(new Dictionary<string, string> { { "com.test.none", "none" }, { "com.test.u2", "u2" }, { "com.test.u3", "u3" } });
            Assert.NotNull(Wait(() => all));
            Assert.Equal(new[] { "com.test.u1", "com.test.u2", "com.test.u3" }, deleted);
            Assert.DoesNotContain(f.Phone.AppList, a => a.ComPkgName == "com.test.u1");
            Assert.False(Directory.Exists(IphoneFixture.OnPhone("Applications/com.test.u3")));
        }

        [Fact]
        public void AppIsBackedUpWithItsDocumentsAsIpa()
        {
            IphoneFixture.App("com.test.b", "B", "2.0");
            f.Phone.RefreshAppList();
            int? result = null;
            f.Phone.AppPak.BackupAction = n => result = n;
            // IsDoc requests the Documents folder too. The .ipa is written to Path and named after
            // AppName, so this gives B.ipa.
            f.Phone.AppPak.BackupApp(new BackupAppCom { ComPkgName = "com.test.b", AppName = "B", Path = IphoneFixture.Data, IsDoc = true }, null);
            // result is boxed to object so Wait can test it for null. BackupAction is expected to
            // report 1.
            Assert.Equal(1, Wait(() => (object)result));
            using (ZipArchive ipa = ZipFile.OpenRead(Path.Combine(IphoneFixture.Data, "B.ipa")))
            {
                Assert.NotNull(ipa.GetEntry("Payload/B.app/Info.plist"));
                Assert.NotNull(ipa.GetEntry("Container/Documents/notes.txt"));
            }
            Assert.True(Directory.Exists(IphoneFixture.OnPhone("Applications/com.test.b")));
            // The backup leaves the app installed and no archive in Media/ApplicationArchives.
            Assert.False(File.Exists(IphoneFixture.OnPhone("Media/ApplicationArchives/com.test.b.zip")));
        }

        [Fact]
        public void ScreenshotIsAnImage()
        {
            Assert.Equal(320, f.Phone.Screens.ScreensHotsImage().Width);
        }

        /// <summary>
        /// Writes the content to a uniquely named file under Data, to be used as an asset's
        /// LocalPath.
        /// </summary>
        private string Asset(string content)
        {
            string file = Path.Combine(IphoneFixture.Data, Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, content);
            return file;
        }

        /// <summary>
        /// Builds a sync plan with one insert_track operation for the pid, at revision 0.
        /// </summary>
        private static Dictionary<object, object> Adding(ulong pid)
        {
            Dictionary<object, object> operation = new Dictionary<object, object> { { "operation", "insert_track" }, { "pid", pid } };
            return new Dictionary<object, object> { { "operations", new[] { operation } }, { "revision", 0 } };
        }

        [Fact]
        public void RingtonesPhotosAndMediaAreSyncedAndRingtonesDeleted()
        {
            AssetSyncBase sync = f.Phone.AssetSync;
            List<SyncStatus> statuses = new List<SyncStatus>();
            // Every progress status is recorded; after the ringtone sync the last one must be
            // SyncFinished.
            sync.SyncProgress += (s, e) => statuses.Add(e.Status);
            List<AssetManifest> ringtone = new List<AssetManifest> { new AssetManifest { AssetID = "1001", LocalPath = Asset("ring"), AssetPath = "iTunes_Control/Ringtones/R1.m4r" } };
            Assert.Equal(SyncResult.Successed, sync.SyncRingtone(Adding(1001), ringtone));
            Assert.Equal(SyncStatus.SyncFinished, statuses.Last());
            Assert.Equal("ring", File.ReadAllText(IphoneFixture.OnPhone("Media/iTunes_Control/Ringtones/R1.m4r")));
            // The ringtone sync also writes a Sync_00000001.plist record next to the ringtone
            // file.
            Assert.True(File.Exists(IphoneFixture.OnPhone("Media/iTunes_Control/Ringtones/Sync/Sync_00000001.plist")));
            Assert.Equal(SyncResult.Successed, sync.SyncPhoto(Adding(2001), new List<AssetManifest> { new AssetManifest { AssetID = "2001", LocalPath = Asset("photo") } }));
            Assert.Equal("photo", File.ReadAllText(IphoneFixture.OnPhone("Media/iTunes_Control/Photo/2001")));
            Assert.Equal(SyncResult.Successed, sync.SyncData(AssetType.Music, Adding(3001), new List<MediaAsset> { new MediaAsset { AssetID = "3001", LocalPath = Asset("song") } }));
            Assert.Equal("song", File.ReadAllText(IphoneFixture.OnPhone("Media/iTunes_Control/Media/3001")));
            // Deleting by asset id 1001 must remove the R1.m4r file that SyncRingtone wrote.
            Assert.Equal(SyncResult.Successed, sync.DelRingtones(new List<string> { "1001" }, new List<string> { "" }));
            Assert.False(File.Exists(IphoneFixture.OnPhone("Media/iTunes_Control/Ringtones/R1.m4r")));
        }

        [Fact]
        public void AtHostSendsMediaThroughTheSameLibrary()
        {
            // ATHost writes music to the same Media/iTunes_Control/Media folder that
            // AssetSync.SyncData uses.
            new ATHost(f.Phone).SyncAsset(AssetType.Music, null, new List<MediaAsset> { new MediaAsset { AssetID = "4001", LocalPath = Asset("video") } });
            Assert.Equal("video", File.ReadAllText(IphoneFixture.OnPhone("Media/iTunes_Control/Media/4001")));
        }

        [Fact]
        public void AtHostReadsNewAssetMetricsOnEachCall()
        {
            ATHost host = new ATHost(f.Phone);
            Func<Dictionary<object, object>> metrics = () =>
            {
                // GetAssetMetrics runs in a task, and Wait polls for it to finish; Result is read
                // only once IsCompleted is true.
                Task<Dictionary<object, object>> read = Task.Run(() => host.GetAssetMetrics(ATHostSyncType.Ringtone));
                return Wait(() => read.IsCompleted ? read.Result : null);
            };
            Assert.NotNull(metrics());
            List<AssetManifest> ringtone = new List<AssetManifest> { new AssetManifest { AssetID = "5001", LocalPath = Asset("ring"), AssetPath = "iTunes_Control/Ringtones/R5.m4r" } };
            Assert.Equal(SyncResult.Successed, f.Phone.AssetSync.SyncRingtone(Adding(5001), ringtone));
            // The second call has to count the new ringtone. _Count must equal the number of .m4r
            // files now in the Ringtones folder.
            Dictionary<object, object> ringtones = (Dictionary<object, object>)metrics()["Ringtone"];
            Assert.Equal(Directory.GetFiles(IphoneFixture.OnPhone("Media/iTunes_Control/Ringtones"), "*.m4r").Length, Convert.ToInt32(ringtones["_Count"]));
        }
    }
}
