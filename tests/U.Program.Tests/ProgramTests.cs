/*
 * Tests the program library through its shared singletons: the local socket command receiver,
 * login and saved users, brand lookup, the Android and iOS software libraries, the HTTP helpers
 * and the hardware API. The SqlProgram database, the singleton instances and
 * WebRequest.DefaultWebProxy are shared between tests. For that reason parallel runs are off, and
 * tests that read a table clear it first. The test packages, including an .ntpk, an .ipa with a
 * binary Info.plist and a CgBI icon, are built in memory with SharpZipLib and plist-cil.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Claunia.PropertyList;
using ICSharpCode.SharpZipLib.Zip;
using U.Tool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace U.Program.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Gives every caller a new, empty folder under the temp path, named by a GUID.
        /// </summary>
        private static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Deletes every library entry, so that each library test starts from the default entry
        /// only.
        /// </summary>
        private static void ClearLibrary()
        {
            foreach (SoftwareLibraryInfo info in SqlProgram.Instance().SoftwareSelect())
            {
                SqlProgram.Instance().SoftwareDelete(info.SoftwaredName);
            }
        }

        [Fact]
        public void SocketSendDeliversOnlyValidCommandsToTheReceiversCallbacks()
        {
            // A BlockingCollection lets the test wait for each callback with a timeout.
            var received = new BlockingCollection<string>();
            ReceivingProgram receiver = ReceivingProgram.Instance();
            receiver.Appdownload = id => received.Add("Appdownload " + id);
            receiver.Casedownload = id => received.Add("Casedownload " + id);
            receiver.StartReceivng();
            receiver.Accept();
            // Of these four URLs, the ones with id 0 or with no id are dropped. Only 12 and 7
            // reach the callbacks, in the order they were sent.
            foreach (string url in new[] { "fensanex://Appdownload:0/", "fensanex://Appdownload", "fensanex://Appdownload:12/", "fensanex://Casedownload:7/" })
            {
                // The sender connects to the port stored by SqlProgram.
                SocketSend send = new SocketSend(SqlProgram.Instance().PortSelect());
                send.SendMsg(url);
                send.Closes();
            }
            string command;
            Assert.True(received.TryTake(out command, 10000));
            Assert.Equal("Appdownload 12", command);
            Assert.True(received.TryTake(out command, 10000));
            Assert.Equal("Casedownload 7", command);
            // No third command may arrive within 500 ms.
            Assert.False(received.TryTake(out command, 500));

            // Once the receiver is closed, a sender finds no listener and throws.
            receiver.Closes();
            Assert.Throws<System.Net.Sockets.SocketException>(() => new SocketSend(SqlProgram.Instance().PortSelect()));
        }

        [Fact]
        public void LoginSavesNewUsersUpdatesKnownOnesAndRefusesAWrongPassword()
        {
            // Removes the user first, so that the first successful login has to create the row.
            SqlProgram.Instance().UserDelete("demo");
            // Starts non-null, so that a null afterwards shows LoginAction ran with a null user.
            UserInfo result = new UserInfo();
            UsersTool tool = UsersTool.Instance();
            tool.LoginAction = info => result = info;
            tool.Login("demo", "wrong", 1);
            Assert.Null(result);
            tool.Login("demo", "demo123", 0);
            // Store, name and id come from the login answer, and the name is also saved to the
            // database.
            Assert.Equal("中山路门店", result.StoresName);
            Assert.Equal("王小明", SqlProgram.Instance().UserSelect("demo").BaseName);
            Assert.Equal(1001, tool.User.id);
            tool.Login("demo", "demo123", 1);
            // Logging in again with 1 updates the saved row's AutoLogin.
            Assert.Equal(1, SqlProgram.Instance().UserSelect("demo").AutoLogin);
        }

        [Fact]
        public void SavedAccountsAreListedNewestFirstAndCanBeDeleted()
        {
            foreach (UserInfo user in SqlProgram.Instance().UserSelectList())
            {
                SqlProgram.Instance().UserDelete(user.UserName);
            }
            SqlProgram.Instance().UserCreate(new UserInfo { UserName = "old", AutoLogin = 1, FinallyLogin = DateTime.Now.AddDays(-2) });
            SqlProgram.Instance().UserCreate(new UserInfo { UserName = "new", AutoLogin = 1, FinallyLogin = DateTime.Now.AddDays(-1) });
            SqlProgram.Instance().UserCreate(new UserInfo { UserName = "manual", AutoLogin = 0, FinallyLogin = DateTime.Now });
            // LoginUser orders by FinallyLogin, newest first, whatever AutoLogin holds.
            Assert.Equal(new[] { "manual", "new", "old" }, new UsersTool().LoginUser.Select(u => u.UserName));
            // AutoLoogin picks the newest user with AutoLogin 1, skipping manual. After new is
            // deleted, it falls back to old.
            Assert.Equal("new", UsersTool.Instance().AutoLoogin().UserName);
            UsersTool.Instance().DeleteUser("new");
            Assert.Equal("old", UsersTool.Instance().AutoLoogin().UserName);
        }

        [Fact]
        public void GetBrandGivesTheCodeOfAKnownBrandAndTheInputOtherwise()
        {
            // The result's case comes from the mapping, not the input: a lower-case input can come
            // back capitalized, and an upper-case one lower-cased.
            Assert.Equal("Xiaomi", UsersTool.Instance().GetBrand("xiaomi"));
            Assert.Equal("Hisuite", HttpWebInterfaceTool.Instance().GetBrand("华为"));
            Assert.Equal("acme", UsersTool.Instance().GetBrand("acme"));
            Assert.Equal("oppo", UsersTool.Instance().GetBrand("OPPO"));
            Assert.Equal("tcl", HttpWebInterfaceTool.Instance().GetBrand("TCL"));
        }

        [Fact]
        public void AndroidLibraryListsEachReadableApkOfEachFolder()
        {
            // Starts from an empty library and no package folder.
            ClearLibrary();
            if (Directory.Exists(UTool.GetPackagePath()))
            {
                Directory.Delete(UTool.GetPackagePath(), true);
            }
            string folder = NewFolder();
            File.Copy("tiny.apk", Path.Combine(folder, "tiny.apk"));
            File.WriteAllText(Path.Combine(folder, "broken.apk"), "not a package");
            SoftwareLibrary library = SoftwareLibrary.Instance(SoftwareTypeEnum.Android);
            library.LoadSoftwareList();
            // With no folders added, the only entry is the download folder.
            Assert.Equal(UTool.GetDownloadPath(), library.SoftwareList.Single().Path);

            library.SoftwareCreate(new SoftwareLibraryInfo { Path = folder, SoftwaredName = "apps" });
            library.LoadSoftwareList();
            // broken.apk cannot be read, so the folder lists only tiny.apk.
            SoftwareInfo apk = library.SoftwareList.Single(l => l.SoftwaredName == "apps").List.Single();
            Assert.Equal(new object[] { "Tiny", "com.example.tiny", "1.2", new FileInfo("tiny.apk").Length }, new object[] { apk.AppName, apk.ComPkgName, apk.Version, apk.AppSize });
            using (Bitmap icon = new Bitmap(new MemoryStream(File.ReadAllBytes(apk.AppImages))))
            {
                // The icon file that AppImages points to must be the real decoded icon image.
                Assert.Equal(Color.FromArgb(200, 30, 30).ToArgb(), icon.GetPixel(0, 0).ToArgb());
            }

            // An .ntpk package (app.xml naming the APK, and the APK) reads as the APK it holds.
            string ntpk = Path.Combine(NewFolder(), "tiny.ntpk");
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(ntpk)))
            {
                zip.PutNextEntry(new ZipEntry("app.xml"));
                byte[] data = System.Text.Encoding.UTF8.GetBytes("tiny");
                zip.Write(data, 0, data.Length);
                zip.PutNextEntry(new ZipEntry("tiny.apk"));
                data = File.ReadAllBytes("tiny.apk");
                zip.Write(data, 0, data.Length);
            }
            // LoadFile opens the .ntpk archive and reads the APK inside it, giving the same
            // package and version as tiny.apk.
            SoftwareInfo packed = library.LoadFile(ntpk);
            Assert.Equal(new[] { apk.ComPkgName, apk.Version }, new[] { packed.ComPkgName, packed.Version });

            // Pointing the entry at an empty folder empties its list, and deleting the entry
            // leaves only the default one.
            library.SoftwareUpdate(new SoftwareLibraryInfo { Path = NewFolder(), SoftwaredName = "apps" });
            library.LoadSoftwareList();
            Assert.Empty(library.SoftwareList.Single(l => l.SoftwaredName == "apps").List);
            library.SoftwareDelete("apps");
            library.LoadSoftwareList();
            Assert.Single(library.SoftwareList);
        }

        [Fact]
        public void IosLibraryReadsInfoPlistAndDecodesTheCrushedIcon()
        {
            ClearLibrary();
            string folder = NewFolder();
            NSDictionary plist = new NSDictionary();
            plist.Add("CFBundleDisplayName", "Tiny");
            plist.Add("CFBundleIdentifier", "com.example.tiny");
            plist.Add("CFBundleShortVersionString", "2.5");
            NSDictionary primary = new NSDictionary();
            // Only AppIcon60x60 is written into the archive, so the library has to find the one
            // listed icon that exists.
            primary.Add("CFBundleIconFiles", new NSArray(new NSString("Icon-Small"), new NSString("AppIcon60x60")));
            NSDictionary icons = new NSDictionary();
            icons.Add("CFBundlePrimaryIcon", primary);
            plist.Add("CFBundleIcons", icons);
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(folder, "tiny.ipa"))))
            {
                zip.PutNextEntry(new ZipEntry("Payload/Tiny.app/Info.plist"));
                byte[] data = BinaryPropertyListWriter.WriteToArray(plist);
                zip.Write(data, 0, data.Length);
                zip.PutNextEntry(new ZipEntry("Payload/Tiny.app/AppIcon60x60.png"));
                data = CrushedPng();
                zip.Write(data, 0, data.Length);
            }
            // broken.ipa cannot be read, so the folder lists only tiny.ipa.
            File.WriteAllText(Path.Combine(folder, "broken.ipa"), "not a package");
            SoftwareLibrary library = SoftwareLibrary.Instance(SoftwareTypeEnum.Ios);
            library.SoftwareCreate(new SoftwareLibraryInfo { Path = folder, SoftwaredName = "ipas" });
            library.LoadSoftwareList();
            SoftwareInfo ipa = library.SoftwareList.Single().List.Single();
            Assert.Equal(new[] { "Tiny", "com.example.tiny", "2.5" }, new[] { ipa.AppName, ipa.ComPkgName, ipa.Version });
            using (Bitmap icon = new Bitmap(new MemoryStream(File.ReadAllBytes(ipa.AppImages))))
            {
                // The first pixel must read back as R 30, G 20, B 10, fully opaque, after the BGRA
                // channel order is swapped back.
                Assert.Equal(Color.FromArgb(255, 30, 20, 10).ToArgb(), icon.GetPixel(0, 0).ToArgb());
                // The range 197 to 201 allows for rounding when the premultiplied colour is
                // divided by alpha 128.
                Assert.InRange(icon.GetPixel(1, 1).R, 197, 201);
                Assert.Equal(128, icon.GetPixel(1, 1).A);
            }
        }

        /// <summary>
        /// A 2x2 CgBI PNG: BGRA with premultiplied alpha, raw deflate, the second row "Up"-filtered.
        /// </summary>
        private static byte[] CrushedPng()
        {
            byte[] rows = { 0, 10, 20, 30, 255, 10, 20, 30, 255, 2, 0, 0, 0, 0, 15, 30, 70, 129 };
            MemoryStream idat = new MemoryStream();
            // The using block closes the deflate stream, which flushes it; leaveOpen keeps idat
            // readable afterwards.
            using (DeflateStream deflate = new DeflateStream(idat, CompressionMode.Compress, true))
            {
                deflate.Write(rows, 0, rows.Length);
            }
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            // The CgBI chunk comes before IHDR, as it does in crushed PNGs.
            Chunk(png, "CgBI", new byte[] { 0x50, 0, 0x20, 6 });
            Chunk(png, "IHDR", new byte[] { 0, 0, 0, 2, 0, 0, 0, 2, 8, 6, 0, 0, 0 });
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            // A PNG chunk starts with its length as a big-endian 4-byte number; HostToNetworkOrder
            // makes it big-endian, and the 4 type bytes follow.
            byte[] head = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(data.Length)).Concat(System.Text.Encoding.ASCII.GetBytes(type)).ToArray();
            ICSharpCode.SharpZipLib.Checksum.Crc32 crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
            // The CRC covers the type and the data but not the length, hence Skip(4).
            crc.Update(head.Skip(4).Concat(data).ToArray());
            byte[] tail = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)crc.Value));
            png.Write(head, 0, 8);
            png.Write(data, 0, data.Length);
            png.Write(tail, 0, 4);
        }

        [Fact]
        public void RequestsCarryTheirValuesEncodedAndAnUploadEndsWithTheClosingBoundary()
        {
            // A server that answers each request with its query (GET) or its body (POST).
            System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // The background thread echoes every request forever; IsBackground keeps it from
            // holding the process open.
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c = server.GetContext();
                    string text = c.Request.HttpMethod == "GET" ? c.Request.RawUrl : new StreamReader(c.Request.InputStream).ReadToEnd();
                    byte[] answer = System.Text.Encoding.UTF8.GetBytes(text);
                    c.Response.OutputStream.Write(answer, 0, answer.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // Other tests set a proxy, so it is cleared here and requests go straight to the local
            // listener.
            WebRequest.DefaultWebProxy = null;

            // The space, plus sign, ampersand, equals sign and é must all survive encoding.
            string value = "a b+c&d=é";
            var list = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("q", value) };
            // Takes the text after q= up to the next & and URL-decodes it.
            Func<string, string> q = text => WebUtility.UrlDecode(text.Substring(text.IndexOf("q=") + 2).Split('&')[0]);
            Assert.Equal(value, q(HttpWebInterface.SendRequest(list, url)));
            Assert.Equal(value, q(HttpWebInterface.SendRequestPost(list, url)));

            string file = Path.Combine(NewFolder(), "log.txt");
            File.WriteAllText(file, "log");
            string body = HttpWebInterface.UploadFilesToRemoteUrl(url, new Dictionary<string, string> { { "file", file } }, null, new Dictionary<string, string> { { "q", "x" } });
            // The body's first line is the boundary, and the body must end with that line plus --.
            // For example, a first line of --xyz needs the ending \r\n--xyz--\r\n.
            Assert.EndsWith("\r\n" + body.Substring(0, body.IndexOf("\r\n")) + "--\r\n", body);
            server.Stop();
        }

        [Fact]
        public void GetHardwarReadsTheHardwareApiAndGivesNullForAnUnknownId()
        {
            string data = NewFolder();
            string api = Path.Combine(data, "api.service.example", "clientData.php");
            Directory.CreateDirectory(api);
            // The HTTP server looks up this file by the request's path and query.
            File.WriteAllText(Path.Combine(api, "action=getHardware&HardwareEnId=VID_18D1@PID_4EE2&"),
                "<item><response_content><HardwareName>Nexus 5</HardwareName><HardwareEnId>VID_18D1@PID_4EE2</HardwareEnId>"
                + "<HardwareDriveType>1</HardwareDriveType><AndroidUsbId>VID_18D1@PID_4EE2@MI_01</AndroidUsbId></response_content></item>");
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + StandIn.HttpStandIn.Start(data, 0));
            HardwareInfo info = HttpWebInterfaceTool.Instance().GetHardwar("VID_18D1&PID_4EE2");
            // GetHardwar takes an id with & between its parts, while the API's answer uses @. The
            // fields come back with @ turned into &, for example VID_18D1@PID_4EE2@MI_01 becomes
            // VID_18D1&PID_4EE2&MI_01.
            Assert.Equal(new object[] { "Nexus 5", "VID_18D1&PID_4EE2", 1, "VID_18D1&PID_4EE2&MI_01" }, new object[] { info.HardwareName, info.HardwareEnId, info.HardwareDriveType, info.AndroidUsbId });
            // No file exists for this id, so the lookup gives null.
            Assert.Null(HttpWebInterfaceTool.Instance().GetHardwar("VID_0000&PID_0000"));
        }
    }
}
