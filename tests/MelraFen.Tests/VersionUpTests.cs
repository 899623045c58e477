/*
 * Tests the updater VersionUp end to end over HTTP. The static constructor serves Root/data and
 * routes every WebRequest through that server, so the update host from App.config maps to the
 * folder data/update.localhost. Setup writes zip packages and a VersionList.xml there. It then
 * makes a fresh program folder the current directory, with its own Version.xml. Run attaches
 * VersionUp's callbacks, checks for an update, starts it and waits for the end callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace MelraFen.Tests
{
    /// <summary>
    /// The updater through VersionUp, against the HTTP stand-in as update server (App.config: update.localhost).
    /// Each test runs in its own program folder (the current directory) with its own version list.
    /// </summary>
    public class VersionUpTests
    {
        /// <summary>
        /// Static, so the server folder is shared by all tests; each Setup overwrites
        /// VersionList.xml and the packages it lists.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "MelraFenTests" + Guid.NewGuid().ToString("N"));
        static readonly string Server = Path.Combine(Root, "data", "update.localhost");

        static VersionUpTests()
        {
            Directory.CreateDirectory(Path.Combine(Server, "update"));
            // DefaultWebProxy is process-wide, so setting it once here covers every test.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + StandIn.HttpStandIn.Start(Path.Combine(Root, "data"), 0));
        }

        /// <summary>
        /// Version(2), for example, gives VersionId 2, VersionName v2, VersionLeve 2 and
        /// VersionFile update/v2.zip. The same text serves the server list, each package's
        /// Version.xml and the local Version.xml.
        /// </summary>
        static string Version(int level)
        {
            return "<Version><VersionId>" + level + "</VersionId><VersionName>v" + level + "</VersionName><VersionLeve>" + level
                + "</VersionLeve><VersionFile>update/v" + level + ".zip</VersionFile></Version>";
        }

        /// <summary>
        /// A program folder at the given level, and a server listing the given levels, each package
        /// holding its Version.xml, a file news/v{level}.txt and a file docs/v{level}.txt whose folder has no entry.
        /// </summary>
        static void Setup(int local, params int[] levels)
        {
            // Levels enter the list in the order given, so a test can list them out of order.
            string list = "<Versions>";
            foreach (int level in levels)
            {
                list += Version(level);
                using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(Server, "update", "v" + level + ".zip"))))
                {
                    // news/ has its own folder entry and docs/ has none, so the unzip must create
                    // a missing folder from a file's path. The packaged Version.xml replaces the
                    // local one, which is how the level read back afterwards rises.
                    foreach (KeyValuePair<string, string> file in new Dictionary<string, string> { { "Version.xml", Version(level) }, { "news/", "" }, { "news/v" + level + ".txt", "v" + level }, { "docs/v" + level + ".txt", "v" + level } })
                    {
                        zip.PutNextEntry(new ZipEntry(file.Key));
                        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(file.Value);
                        zip.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            File.WriteAllText(Path.Combine(Server, "VersionList.xml"), list + "</Versions>");
            // A new folder for each call becomes the current directory, and the tests read the
            // unpacked files relative to it.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Root, "program" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText("Version.xml", Version(local));
        }

        static List<string> Run()
        {
            List<string> seen = new List<string>();
            ManualResetEvent end = new ManualResetEvent(false);
            VersionUp up = new VersionUp();
            // Version names as they start and percentages as they advance go into one list, in
            // order of arrival.
            up.NewUpdataAction = name => seen.Add(name);
            up.UpdataValueChanged = percent => seen.Add(percent + "%");
            up.UpdataEndAllAction = () => end.Set();
            // checkUpdate must report true before Update. The end is then awaited through the
            // callback for up to 20 s.
            Assert.True(up.checkUpdate());
            up.Update();
            Assert.True(end.WaitOne(20000));
            return seen;
        }

        [Fact]
        public void ANewerVersionIsDownloadedAndUnzippedIntoTheProgramFolder()
        {
            // Local level 1 and server levels 1 and 2: only v2 is newer, so it is the first entry
            // seen and 100% is the last.
            Setup(1, 1, 2);
            List<string> seen = Run();
            Assert.Equal("v2", seen[0]);
            Assert.Equal("100%", seen[seen.Count - 1]);
            Assert.Equal("v2", File.ReadAllText("news/v2.txt"));
            Assert.Equal("v2", File.ReadAllText("docs/v2.txt"));
            Assert.Equal(2, new VersionUp().OldVersion.VersionLeve);
        }

        [Fact]
        public void AnEntryThatCannotBeWrittenFailsTheUnzipAndTheUpdateDoesNotEnd()
        {
            Setup(1, 2);
            // A folder at the path of a packaged file makes that entry impossible to write.
            Directory.CreateDirectory("news/v2.txt");
            bool ended = false;
            VersionUp up = new VersionUp();
            up.UpdataEndAllAction = () => ended = true;
            Assert.True(up.checkUpdate());
            // DownLoadedTask is called directly with the package's path in the served folder, as
            // if the package had just been downloaded.
            Assert.ThrowsAny<Exception>(() => up.DownLoadedTask(new MelraFen.Updated.DownloadEventArgs { DowFileName = Path.Combine(Server, "update", "v2.zip") }));
            Assert.False(ended);
        }

        [Fact]
        public void TwoNewerVersionsAreAppliedInOrder()
        {
            // Listed as 3 then 2; the test expects v2 to be applied before v3.
            Setup(1, 3, 2);
            List<string> seen = Run();
            Assert.Equal(new[] { "v2", "v3" }, seen.FindAll(s => s.StartsWith("v")));
            Assert.True(File.Exists("news/v2.txt") && File.Exists("news/v3.txt"));
            Assert.Equal(3, new VersionUp().OldVersion.VersionLeve);
        }

        [Fact]
        public void NoNewerVersionMeansNoUpdate()
        {
            // The local level equals the highest level on the server.
            Setup(2, 1, 2);
            Assert.False(new VersionUp().checkUpdate());
        }

        [Fact]
        public void AMissingVersionFileFailsTheConstructor()
        {
            // No versions on the server, and the local Version.xml is removed next.
            Setup(1);
            File.Delete("Version.xml");
            Assert.Equal("加载版本信息错误!", Assert.Throws<Exception>(() => new VersionUp()).Message);
        }
    }
}
