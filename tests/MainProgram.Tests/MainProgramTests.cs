/*
 * Runs the main program as a separate mono process and checks what it prints. The constructor sets
 * environment variables for the per-run folders and the HTTP proxy before Start launches the
 * process, so the child inherits them. Tests simulate hardware with files: the USB device list
 * plugs or unplugs the Android phone, and Lockdown.plist connects or removes an iPhone. Printed
 * polls the collected output, and Dispose kills the process and stops the phone helper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using U.Program;
using U.Tool;
using Xunit;
using static U.Tests.Polling;

namespace MainProgram.Tests
{
    /// <summary>
    /// The main program (ylifemainui.vshost.exe beside the tests) run as its own process over the
    /// stand-ins: the HTTP stand-in serving stubs/data, the stand-in phone and the stand-in iPhone.
    /// </summary>
    public class MainProgramTests : IDisposable
    {
        /// <summary>
        /// Writing this text to the device list is how a test plugs in the Android phone; writing
        /// an empty file unplugs it.
        /// </summary>
        private const string Android =
            "USB\\VID_18D1&PID_4EE2\\0123456789ABCDEF|USB\\VID_18D1&PID_4EE2&REV_0232|USB\\DevClass_00&SubClass_00&Prot_00|6&2c3d4e5f&0|usbccgp.inf\n" +
            "USB\\VID_18D1&PID_4EE2&MI_01\\6&2C3D4E5F&0&0001|USB\\VID_18D1&PID_4EE2&REV_0232&MI_01,USB\\VID_18D1&PID_4EE2&MI_01|USB\\Class_ff&SubClass_42&Prot_01||android_winusb.inf|{F72FE0D4-CBCB-407d-8814-9ED673D0DD6B}\n";
        /// <summary>
        /// Static, so every test in this class shares one Data folder per run; the Guid keeps
        /// separate runs apart.
        /// </summary>
        private static readonly string Data = Path.Combine(Path.GetTempPath(), "umobile-main-" + Guid.NewGuid().ToString("N"));
        private static readonly string Exe = Path.Combine(UTool.GetLocation(), "ylifemainui.vshost.exe");
        /// <summary>
        /// This file lives in the test output folder, not in Data, so it outlasts a run; the
        /// constructor empties it each time.
        /// </summary>
        private static readonly string Devices = Path.Combine(UTool.GetLocation(), "usbdevices.txt");
        private static readonly string Lockdown = Path.Combine(Data, "iphone", "Lockdown.plist");
        /// <summary>
        /// Filled from the child's output on another thread, hence the lock around every read and
        /// write.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        private readonly StandIn.HelperApp phone;
        private Process main;

        public MainProgramTests()
        {
            string src = Path.GetFullPath(Path.Combine(UTool.GetLocation(), "..", "..", "..", "..", ".."));
            // Start returns the port that goes into the proxy address. Because the variable is set
            // here before Start, the child sends its HTTP requests to the server rooted at
            // stubs/data.
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + StandIn.HttpStandIn.Start(Path.Combine(src, "stubs", "data"), 0));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Data, "registry"));
            Environment.SetEnvironmentVariable("IPHONE_STANDIN", Path.Combine(Data, "iphone"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Data, "config"));
            Directory.CreateDirectory(Path.Combine(Data, "iphone"));
            // No device is plugged when a test begins, whatever an earlier test left in the file.
            File.WriteAllText(Devices, "");
            UsersTool.Instance().Login("demo", "demo123", 1);
            // The phone helper keeps its storage under Data/phone; the install test reads
            // packages.list from there.
            phone = StandIn.HelperApp.Start(Path.Combine(Data, "phone"));
        }

        private void Start()
        {
            // UseShellExecute must be false for standard output to be redirected.
            main = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            main.OutputDataReceived += (o, e) => { lock (output) output.AppendLine(e.Data); };
            // Begun only after the handler is attached, so no early line is lost.
            main.BeginOutputReadLine();
        }

        /// <summary>
        /// Waits up to 60 s for the text in what the main program printed.
        /// </summary>
        private void Printed(string text)
        {
            Func<string> printed = () => { lock (output) return output.ToString(); };
            // Wait gives null after 60 s instead of throwing, so the assert that follows is what
            // fails the test, with the text in its message. The search covers all output so far,
            // so text printed earlier matches at once.
            Wait(() => printed().Contains(text) ? text : null);
            Assert.Contains(text, printed());
        }

        [Fact]
        public void PluggedPhonesArePrintedConnectedWithTheirDetailsAndUnpluggedAsRemoved()
        {
            Start();
            File.WriteAllText(Devices, Android);
            Printed("NewsDevice Android");
            Printed("Connected StandIn S1 4.4.2");
            File.WriteAllText(Devices, "");
            Printed("RemoveDevice StandIn S1");
            // The plist appearing connects an iPhone; deleting it below removes that device.
            File.WriteAllText(Lockdown, "<plist version=\"1.0\"><dict><key>UniqueDeviceID</key><string>0123456789abcdef0123456789abcdef01234567</string>"
                + "<key>ProductType</key><string>iPhone5,2</string><key>ProductVersion</key><string>6.1.3</string><key>SerialNumber</key><string>C39K1234ABCD</string></dict></plist>");
            Printed("NewsDevice Iphone");
            Printed("ConnectionStateChange YesConnection iPhone5,2 6.1.3");
            File.Delete(Lockdown);
            Printed("RemoveDevice iPhone5,2");
        }

        [Fact]
        public void LauncherUrlInstallsTheAppOnTheConnectedPhoneAndAnUnknownIdNothing()
        {
            Start();
            File.WriteAllText(Devices, Android);
            Printed("Connected StandIn S1");
            // With the main program running, the launcher's URL is expected to reach it, and it
            // installs app 12 served by the HTTP server.
            new StartProgram(new[] { "fensanex://Appdownload:12/" }).StartExe();
            string packages = Path.Combine(Data, "phone", "storage", "data", "system", "packages.list");
            Wait(() => File.ReadAllText(packages).Contains("com.example.demo") ? packages : null);
            Assert.Contains("com.example.demo", File.ReadAllText(packages));
            new StartProgram(new[] { "fensanex://Appdownload:13/" }).StartExe();
            Printed("Appdownload 13: the server has no such app");
        }

        [Fact]
        public void LauncherStartsTheMainProgramWhenItIsNotRunningAndTheUrlReachesIt()
        {
            string log = Path.Combine(UTool.GetLocation(), "log.txt");
            // Deleted so that a line from an earlier run cannot satisfy the check below.
            File.Delete(log);
            new StartProgram(new[] { "fensanex://Appdownload:13/" }).StartExe();
            // Found through /proc/<id>/cmdline, which exists only on Linux. It is kept in main so
            // that Dispose kills it.
            main = Process.GetProcesses().FirstOrDefault(p => File.Exists("/proc/" + p.Id + "/cmdline") && File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(Exe));
            Assert.NotNull(main);
            Wait(() => File.ReadAllText(log).Contains("Appdownload:13/") ? log : null);
            Assert.Contains("DEBUG Appdownload:13/", File.ReadAllText(log));
        }

        public void Dispose()
        {
            if (main != null)
            {
                // WaitForExit makes sure the process is gone before the next test starts its own.
                main.Kill();
                main.WaitForExit();
            }
            phone.Stop();
        }
    }
}
