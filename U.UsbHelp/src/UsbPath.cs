/*
 * Keeps a list of the device paths of the present adb interfaces and finds the one belonging to a
 * given USB id. QueryAllAdbPath must run first, because GetPathName searches only the list that
 * the last query stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace U.UsbHelp
{
    /// <summary>
    /// Device paths of the adb interfaces, which the Android USB driver registers.
    /// </summary>
    public class UsbPath
    {
        private static Guid AdbGuid = new Guid("F72FE0D4-CBCB-407d-8814-9ED673D0DD6B");
        private static UsbPath usbpath;
        private List<string> PathList = new List<string>();

        public static UsbPath Instance()
        {
            if (usbpath == null)
            {
                usbpath = new UsbPath();
            }
            return usbpath;
        }

        /// <summary>
        /// Lists the device paths of the present adb interfaces.
        /// </summary>
        public void QueryAllAdbPath()
        {
            List<string> list = new List<string>();
            IntPtr deviceInfoSet = SetupApi.SetupDiGetClassDevs(ref AdbGuid, null, IntPtr.Zero, SetupApi.DIGCF_PRESENT | SetupApi.DIGCF_DEVICEINTERFACE);
            SetupApi.SP_DEVICE_INTERFACE_DATA data = new SetupApi.SP_DEVICE_INTERFACE_DATA();
            data.cbSize = Marshal.SizeOf(data);
            // The loop stops at the first index for which the enumeration returns false, which is
            // past the last interface.
            for (uint i = 0; SetupApi.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref AdbGuid, i, ref data); i++)
            {
                SetupApi.SP_DEVICE_INTERFACE_DETAIL_DATA detail = new SetupApi.SP_DEVICE_INTERFACE_DETAIL_DATA();
                // SetupAPI expects the size of the structure's fixed header, not the whole
                // marshaled structure: 8 bytes in a 64-bit process and 5 in a 32-bit one.
                detail.cbSize = IntPtr.Size == 8 ? 8 : 5;
                int size;
                if (SetupApi.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref data, ref detail, Marshal.SizeOf(detail), out size, IntPtr.Zero))
                {
                    list.Add(detail.DevicePath);
                }
            }
            SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            // The list is replaced whole. Before any query it is empty, so GetPathName returns "".
            PathList = list;
        }

        /// <summary>
        /// The listed path that holds every part of the id ("USB\VID_x&amp;PID_y[\prefix]"), or "" when none does.
        /// </summary>
        public string GetPathName(string usbId)
        {
            // For example, "USB\VID_x&PID_y\p" splits into "usb", "vid_x&pid_y" and "p". Each part
            // must appear somewhere in the lower-cased path, in any order, and the first such path
            // wins.
            string[] parts = usbId.ToLower().Split('\\');
            foreach (string path in PathList)
            {
                if (parts.All(p => path.ToLower().Contains(p)))
                {
                    return path;
                }
            }
            return string.Empty;
        }
    }
}
