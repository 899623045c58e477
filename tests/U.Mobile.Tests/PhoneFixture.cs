/*
 * Builds once per test class the environment that AndroidJobTests run in. It points the default
 * web proxy at an HTTP server that serves files under Data/http, starts the helper app over
 * Data/phone, writes the device file and logs a user in. It then starts the provider and collects
 * the devices it announces and removes. Every canned file lives under Data, a folder that is
 * unique to each run. The constructor returns only after the first announced phone is connected
 * and has its app list, and Dispose stops the helper app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using U.UsbHelp;
using static U.Tests.Polling;

namespace U.Mobile.Tests
{
    /// <summary>
    /// The stand-in phone, switched on and plugged in with its driver, and a MobileProvider started
    /// over it; Phone is the AndriodMobile it announced.
    /// </summary>
    public class PhoneFixture : IDisposable
    {
        /// <summary>
        /// Device-file lines for the phone: one line for the device and one for its MI_01
        /// interface, with fields separated by |.
        /// </summary>
        public const string Usb =
            "USB\\VID_18D1&PID_4EE2\\0123456789ABCDEF|USB\\VID_18D1&PID_4EE2&REV_0232|USB\\DevClass_00&SubClass_00&Prot_00|6&2c3d4e5f&0|usbccgp.inf\n" +
            "USB\\VID_18D1&PID_4EE2&MI_01\\6&2C3D4E5F&0&0001|USB\\VID_18D1&PID_4EE2&REV_0232&MI_01,USB\\VID_18D1&PID_4EE2&MI_01|USB\\Class_ff&SubClass_42&Prot_01||";
        /// <summary>
        /// Completes the interface line with a driver; without it the phone's connection stops at
        /// NotDrive.
        /// </summary>
        public const string Driver = "android_winusb.inf|{F72FE0D4-CBCB-407d-8814-9ED673D0DD6B}\n";
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "umobile-tests-" + Guid.NewGuid().ToString("N"));
        public readonly MobileProvider Provider = new MobileProvider();
        /// <summary>
        /// Filled from provider callbacks that may run on other threads, so both lists are locked
        /// on write.
        /// </summary>
        public readonly List<Mobile> News = new List<Mobile>(), Removed = new List<Mobile>();
        public readonly StandIn.HelperApp App;
        public AndriodMobile Phone;

        public PhoneFixture()
        {
            // Points registry storage into Data, so registry writes stay inside this run's folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Data, "registry"));
            // Serves the hardware API answer for the phone's USB id from the repository's stubs
            // data.
            Server("api.service.example/clientData.php/action=getHardware&HardwareEnId=VID_18D1@PID_4EE2&", File.ReadAllBytes(Path.Combine(Src, "stubs", "data", "api.service.example", "clientData.php", "action=getHardware&HardwareEnId=VID_18D1@PID_4EE2&")));
            // Port 0 lets the server choose a free port. The port it returns becomes the default
            // proxy, so every WebRequest goes through the server.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + StandIn.HttpStandIn.Start(Path.Combine(Data, "http"), 0));
            App = StandIn.HelperApp.Start(Path.Combine(Data, "phone"));
            // The device file must list the phone before start, so that the phone is among the
            // first devices the provider sees.
            File.WriteAllText(SetupApi.DeviceFile, Usb + Driver);
            Provider.NewsDevice = m => { lock (News) News.Add(m); };
            Provider.RemoveDevice = m => { lock (Removed) Removed.Add(m); };
            Provider.ConnectionStateChange = m => { };
            // Logs in before the provider starts.
            U.Program.UsersTool.Instance().Login("demo", "demo123", 0);
            Provider.start();
            // Takes the first announcement and connects it, blocking construction until the
            // connection is complete with its app list.
            Phone = (AndriodMobile)Wait(() => News.Count > 0 ? News[0] : null);
            Provider.StartConnection(Phone);
            Wait(() => Phone.ConnectionState == ConnectionStateEnum.YesConnection && Phone.AppList != null ? Phone : null);
        }

        /// <summary>
        /// The repository's folder.
        /// </summary>
        public static string Src
        {
            // Goes five folders up from the test binaries' base folder.
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..")); }
        }

        /// <summary>
        /// Makes the HTTP stand-in serve the bytes at http://path.
        /// </summary>
        public static void Server(string path, byte[] data)
        {
            // The URL path, query included, becomes the file path under Data/http. For example,
            // dl.apps.example/dl.apk is stored at Data/http/dl.apps.example/dl.apk.
            string file = Path.Combine(Data, "http", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
        }

        /// <summary>
        /// Builds an APK of the package with aapt, with the helper app's name and icon.
        /// </summary>
        public static string Apk(string package)
        {
            // Each package gets its own folder for its manifest, and the APK is written next to it
            // as package.apk.
            string dir = Path.Combine(Data, package);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "AndroidManifest.xml"), "<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"" + package
                + "\" android:versionCode=\"1\" android:versionName=\"1.0\"><application android:label=\"@string/app_name\" android:icon=\"@drawable/icon\" /></manifest>");
            string apk = Path.Combine(Data, package + ".apk");
            // Runs aapt with the repository's stub resources and android.apk, and waits for it to
            // exit before returning the path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("aapt", "package -f -M " + dir + "/AndroidManifest.xml -S " + Src + "/stubs/AdbStandIn/apk/res -I " + Src + "/stubs/AdbStandIn/obj/android.apk -F " + apk) { UseShellExecute = false }).WaitForExit();
            return apk;
        }

        public void Dispose()
        {
            App.Stop();
        }
    }
}
