/*
 * Drives the shared UsbService end to end by writing device lines to SetupApi.DeviceFile and
 * collecting what its new-device and removal events report. The static constructor keeps registry
 * data in a per-run temp directory, routes web requests through a local HTTP server and starts the
 * service once for all facts. Each fact gets a fresh instance whose constructor empties the device
 * file and pauses before attaching its handlers, and Wait then polls the event lists. The last
 * fact installs a zipped driver package and checks the resulting device path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using ICSharpCode.SharpZipLib.Zip;
using U.UsbHelp;
using Xunit;

namespace U.UsbHelp.Tests
{
    public class UsbServiceTests
    {
        // An Android phone: the composite device holds the ParentIdPrefix, then mass storage and adb.
        private const string Phone =
            "USB\\VID_18D1&PID_4EE2\\0123456789ABCDEF|USB\\VID_18D1&PID_4EE2&REV_0232|USB\\DevClass_00&SubClass_00&Prot_00|6&2c3d4e5f&0|usbccgp.inf\n" +
            "USB\\VID_18D1&PID_4EE2&MI_00\\6&2C3D4E5F&0&0000|USB\\VID_18D1&PID_4EE2&REV_0232&MI_00|USB\\Class_08&SubClass_06&Prot_50||usbstor.inf\n" +
            "USB\\VID_18D1&PID_4EE2&MI_01\\6&2C3D4E5F&0&0001|USB\\VID_18D1&PID_4EE2&REV_0232&MI_01,USB\\VID_18D1&PID_4EE2&MI_01|USB\\Class_ff&SubClass_42&Prot_01||\n";
        /// <summary>
        /// This line has an empty fourth field, and its reported serial is the instance id tail in
        /// lower case, a1b2c3d4e5f6.
        /// </summary>
        private const string Iphone = "USB\\VID_05AC&PID_12A8\\A1B2C3D4E5F6|USB\\VID_05AC&PID_12A8&REV_0510|USB\\Class_06&SubClass_01&Prot_01||usbaapl64.inf\n";
        /// <summary>
        /// A unique directory per run under the temp path holds the registry, the server's files
        /// and the driver package.
        /// </summary>
        private static readonly string Data = Path.Combine(Path.GetTempPath(), "usbhelp-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Event handlers fill these lists on service threads, so every read and write locks the
        /// list itself.
        /// </summary>
        private readonly List<MainUsbDevice> news = new List<MainUsbDevice>();
        private readonly List<MainUsbDevice> removed = new List<MainUsbDevice>();

        static UsbServiceTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Data, "registry"));
            // The server starts on port 0, and the value it returns becomes the proxy port, so the
            // service's HTTP requests reach it.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + StandIn.HttpStandIn.Start(Data, 0));
            UsbService.Instance().start();
        }

        public UsbServiceTests()
        {
            // Emptying the file and pausing 1.5 s lets the service report the removal of an
            // earlier fact's devices before this instance's handlers attach.
            Plug("");
            System.Threading.Thread.Sleep(1500);
            UsbService.Instance().NewsDeviceEvent += (o, d) => { lock (news) news.Add(d); };
            UsbService.Instance().RemoveDeviceEvent += (o, d) => { lock (removed) removed.Add(d); };
        }

        private static void Plug(string lines)
        {
            File.WriteAllText(SetupApi.DeviceFile, lines);
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about 5 s, and returns the devices whose Hid contains
        /// vid once at least count match, or whatever matched on the last try. With count 0 the
        /// check passes at once, so Wait(removed, vid, 0) reads the current list without waiting.
        /// </summary>
        private static List<MainUsbDevice> Wait(List<MainUsbDevice> list, string vid, int count)
        {
            for (int i = 0; i < 50; i++)
            {
                lock (list)
                {
                    if (list.FindAll(d => d.Hid.Contains(vid)).Count >= count || i == 49)
                        return list.FindAll(d => d.Hid.Contains(vid));
                }
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }

        [Fact]
        public void PluggedPhoneIsOneDeviceReportedAgainOnRefreshAndRemovedWhenUnplugged()
        {
            Plug(Phone);
            MainUsbDevice phone = Assert.Single(Wait(news, "VID_18D1", 1));
            // The Hid joins the VID/PID part of the first line's first field with its fourth
            // field, 6&2c3d4e5f&0, which is also PerId. The serial is 0123456789ABCDEF in lower
            // case.
            Assert.Equal("USB\\VID_18D1&PID_4EE2\\6&2c3d4e5f&0", phone.Hid);
            Assert.Equal("6&2c3d4e5f&0", phone.PerId);
            Assert.Equal("0123456789abcdef", phone.Serialnumber);
            // SubList has one entry per line of Phone, the composite line included.
            Assert.Equal(3, phone.SubList.Count);
            Assert.Contains(phone.SubList, u => u.CompatibleId == "USB\\Class_08&SubClass_06&Prot_50");
            Assert.Contains(phone.SubList, u => u.Instance_id == "USB\\VID_18D1&PID_4EE2&MI_01\\6&2C3D4E5F&0&0001" && u.CompatibleId == "USB\\Class_ff&SubClass_42&Prot_01");

            // RefreshUsb reports the still-plugged phone a second time and does not remove it.
            UsbService.Instance().RefreshUsb();
            Assert.Equal(2, Wait(news, "VID_18D1", 2).Count);
            Assert.Empty(Wait(removed, "VID_18D1", 0));

            Plug("");
            Assert.True(Assert.Single(Wait(removed, "VID_18D1", 1)).IsPullOut);
        }

        [Fact]
        public void DeviceInNotListIsNotReportedButAnIphoneIs()
        {
            // The lower-case entry matches only the phone's Hid, and the list is cleared
            // afterwards because every fact shares the service.
            UsbService.Instance().NotList.Add("usb\\vid_18d1&pid_4ee2\\6&2c3d4e5f&0");
            Plug(Phone + Iphone);
            MainUsbDevice iphone = Assert.Single(Wait(news, "VID_05AC", 1));
            Assert.Equal("a1b2c3d4e5f6", iphone.Serialnumber);
            Assert.Empty(Wait(news, "VID_18D1", 0));
            UsbService.Instance().NotList.Clear();
        }

        [Fact]
        public void DevicesUnpluggedTogetherAreEachRemovedOnceWhileARemovalHandlerTakesLongerThanATick()
        {
            Plug(Phone + Iphone);
            Wait(news, "VID_05AC", 1);
            Wait(news, "VID_18D1", 1);
            // This handler sleeps 1.5 s per removal, and the 4.5 s pause lets both removals run
            // before it is detached.
            UsbService.RemoveDeviceHandler slow = (o, d) => System.Threading.Thread.Sleep(1500);
            UsbService.Instance().RemoveDeviceEvent += slow;
            Plug("");
            System.Threading.Thread.Sleep(4500);
            UsbService.Instance().RemoveDeviceEvent -= slow;
            // Each device must be reported removed exactly once, even with the slow handler
            // running during later checks.
            Assert.Single(Wait(removed, "VID_18D1", 1));
            Assert.Single(Wait(removed, "VID_05AC", 1));
        }

        [Fact]
        public void DriverPackageIsDownloadedAndInstalledOnTheAdbInterface()
        {
            Directory.CreateDirectory(Path.Combine(Data, "package"));
            // The inf maps the MI_01 interface id to an install section and supplies the
            // DeviceInterfaceGUIDs value that later shows up in the device path.
            File.WriteAllText(Path.Combine(Data, "package", "android_winusb.inf"),
                "[Google.NTamd64]\n%CompositeAdbInterface% = USB_Install, USB\\VID_18D1&PID_4EE2&MI_01\n" +
                "[Dev_AddReg]\nHKR,,DeviceInterfaceGUIDs,0x10000,\"{F72FE0D4-CBCB-407d-8814-9ED673D0DD6B}\"\n");
            Directory.CreateDirectory(Path.Combine(Data, "dl.driver-downloads.example", "qudong"));
            // The zip is written under Data at the host and path that the DeviceFile URL below
            // names.
            new FastZip().CreateZip(Path.Combine(Data, "dl.driver-downloads.example", "qudong", "64.zip"), Path.Combine(Data, "package"), true, null);
            Plug(Phone);

            // The interface belonging to this PerId is expected to be the MI_01 line of Phone.
            string adb = DeviceFunction.GetNewsInstanceIdNews("6&2c3d4e5f&0");
            Assert.Equal("USB\\VID_18D1&PID_4EE2&MI_01\\6&2C3D4E5F&0&0001", adb);
            MainUsbDevice phone = DeviceFunction.GetUsbList(new MainUsbDevice { Hid = "USB\\VID_18D1&PID_4EE2\\6&2c3d4e5f&0", PerId = "6&2c3d4e5f&0" });
            UsbDevice device = phone.SubList.Find(u => u.Instance_id == adb);
            DeviceInstallation installation = new DeviceInstallation { device = device };
            // Before installation the interface reports NotInstalled, and no path is found for it.
            Assert.Equal(DeviceStateEnum.NotInstalled, installation.CheckDevice());
            UsbPath.Instance().QueryAllAdbPath();
            Assert.Equal("", UsbPath.Instance().GetPathName("USB\\VID_18D1&PID_4EE2"));

            List<DeviceStateEnum?> states = new List<DeviceStateEnum?>();
            // Records each state passed to the callback, and installation must report Installing
            // and then Yes.
            installation.ActionInstallation = u => states.Add(u.State);
            device.DeviceFile = "http://dl.driver-downloads.example/qudong/64.zip";
            installation.Installation(false, "android_winusb.inf");
            Assert.Equal(new DeviceStateEnum?[] { DeviceStateEnum.Installing, DeviceStateEnum.Yes }, states);
            Assert.Equal(DeviceStateEnum.Yes, installation.CheckDevice());
            UsbPath.Instance().QueryAllAdbPath();
            // The path is the interface instance id in lower case with each backslash turned into
            // '#', prefixed by \\?\ and followed by the inf's GUID in lower case.
            Assert.Equal("\\\\?\\usb#vid_18d1&pid_4ee2&mi_01#6&2c3d4e5f&0&0001#{f72fe0d4-cbcb-407d-8814-9ed673d0dd6b}",
                UsbPath.Instance().GetPathName("USB\\VID_18D1&PID_4EE2\\6&2c3d4e5f&0"));
        }
    }
}
