using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using U.LoggerService;
using U.Thread;
using U.Tool;

namespace U.UsbHelp
{
    /// <summary>
    /// Reads and installs the Windows driver of one USB interface (device); each phone has its own.
    /// </summary>
    public class DeviceInstallation
    {
        private static DeviceInstallation deviceinstallation;
        private bool skip;

        public static DeviceInstallation Instance()
        {
            if (deviceinstallation == null)
            {
                deviceinstallation = new DeviceInstallation();
            }
            return deviceinstallation;
        }

        /// <summary>
        /// The interface whose driver is read and installed.
        /// </summary>
        public UsbDevice device { get; set; }

        /// <summary>
        /// Called with the device each time its driver state is read anew during an installation.
        /// </summary>
        public Action<UsbDevice> ActionInstallation { get; set; }

        private void OnActionInstallation()
        {
            if (ActionInstallation != null)
                ActionInstallation(device);
        }

        /// <summary>
        /// Driver state of device, found by its instance id: Yes, NotInstalled, Installing, or Unknown when it is not plugged.
        /// </summary>
        public DeviceStateEnum? CheckDevice()
        {
            DeviceStateEnum state = DeviceStateEnum.Unknown;
            IntPtr deviceInfoSet = DeviceFunction.getDeviceInfoSet("USB", 6);
            SetupApi.SP_DEVINFO_DATA deviceInfoData = new SetupApi.SP_DEVINFO_DATA();
            deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
            IntPtr deviceHandle;
            for (uint i = 0; device != null && (deviceHandle = SetupApi.SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData)) != IntPtr.Zero; i++)
            {
                StringBuilder id = new StringBuilder(513);
                int size;
                if (SetupApi.SetupDiGetDeviceInstanceId(deviceInfoSet, ref deviceInfoData, id, 513, out size)
                    && id.ToString().Equals(device.Instance_id, StringComparison.OrdinalIgnoreCase))
                {
                    IntPtr buffer = DeviceFunction.getProperty(deviceInfoSet, deviceInfoData, SetupApi.RegistryProperty.SPDRP_INSTALL_STATE);
                    if (buffer != IntPtr.Zero)
                    {
                        // CM_INSTALL_STATE: 0 installed, 3 finishing install, 1 and 2 need a driver.
                        int installState = Marshal.ReadInt32(buffer);
                        Marshal.FreeHGlobal(buffer);
                        state = installState == 0 ? DeviceStateEnum.Yes : installState == 3 ? DeviceStateEnum.Installing : DeviceStateEnum.NotInstalled;
                    }
                }
                Marshal.FreeHGlobal(deviceHandle);
            }
            SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            if (device != null)
                device.State = state;
            return state;
        }

        /// <summary>
        /// Scans for hardware changes, so Windows installs the drivers it holds for new interfaces.
        /// </summary>
        public void refrush()
        {
            uint root;
            if (SetupApi.CM_Locate_DevNode(out root, null, 0) == 0)
            {
                SetupApi.CM_Reenumerate_DevNode(root, 0);
            }
        }

        /// <summary>
        /// Downloads device.DeviceFile (a zip), unzips it and installs the file named deviceFileName
        /// from it: an INF goes to the driver store and a rescan installs it, an exe or msi is run.
        /// Unless forced, a device that already has its driver is left as it is.
        /// </summary>
        public void Installation(bool force, string deviceFileName)
        {
            if (!force && CheckDevice() == DeviceStateEnum.Yes)
            {
                OnActionInstallation();
                return;
            }
            device.State = DeviceStateEnum.Installing;
            OnActionInstallation();
            try
            {
                string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                string zip = Path.Combine(folder, "driver.zip");
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(device.DeviceFile, zip);
                }
                UTool.UnZip(zip, folder, "");
                string file = Directory.GetFiles(folder, deviceFileName, SearchOption.AllDirectories)[0];
                if (file.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                {
                    StringBuilder inf = new StringBuilder(260);
                    int size;
                    SetupApi.SetupCopyOEMInf(file, Path.GetDirectoryName(file), SetupApi.SPOST_PATH, 0, inf, inf.Capacity, out size, IntPtr.Zero);
                }
                else
                {
                    Process.Start(file).WaitForExit();
                }
                refrush();
            }
            catch (SystemException e)
            {
                ULogger.Error("Installation驱动安装失败" + e.Message);
            }
            CheckDevice();
            OnActionInstallation();
        }

        /// <summary>
        /// Lets Windows install the driver itself: rescans once a second, for up to 30 seconds, while
        /// the device is Installing, then reports the state; SkipSysInstall ends the wait.
        /// </summary>
        public void Sysinstallation()
        {
            skip = false;
            ThreadService<DeviceInstallation>.Instance(delegate(DeviceInstallation installation)
            {
                for (int i = 0; i < 30 && !skip; i++)
                {
                    refrush();
                    if (CheckDevice() != DeviceStateEnum.Installing)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                OnActionInstallation();
            }, this, "Sysinstallation");
        }

        /// <summary>
        /// Stops waiting for Windows' own installation.
        /// </summary>
        public void SkipSysInstall()
        {
            skip = true;
        }
    }
}
