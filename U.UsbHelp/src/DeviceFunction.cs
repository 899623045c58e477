/*
 * Reads the present USB devices through SetupAPI and the registry, and groups them into
 * MainUsbDevice entries that each hold a SubList of UsbDevice records. GetDevices opens a device
 * information set with getDeviceInfoSet, hands it to enumDevicesFromInfoSet for grouping, then
 * destroys it. GetUsbList, GetNewsInstanceId and GetNewsInstanceIdNews open and destroy their own
 * sets. Property strings come from getProperty, which allocates an unmanaged buffer that the
 * reading helper must free. Group keys combine GetMainHid with the registry ParentIdPrefix, so a
 * device whose instance number starts with another device's prefix joins that device's group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using U.LoggerService;
using U.Tool;
using System.Management;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace U.UsbHelp
{
    public class DeviceFunction
    {
        /// <summary>
        /// Returns the grouped devices for the given enumerator and flag. Any SystemException,
        /// including one thrown during grouping, is logged and turns the whole result into null.
        /// </summary>
        public static List<MainUsbDevice> GetDevices(string enumerator, int flag, bool ComType)
        {
            try
            {
                IntPtr deviceInfoSet = getDeviceInfoSet(enumerator, flag);

                List<MainUsbDevice> deviceIds = enumDevicesFromInfoSet(deviceInfoSet, ComType, null);

                // The grouped result holds only managed strings, so the set can be destroyed
                // before returning it.
                SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                return deviceIds;
            }
            catch (SystemException e)
            {
                ULogger.Error("GetDevices方法" + e.Message);
                return null;

            }
        }
        /// <summary>
        /// Returns true when no entry in usb.SubList already has this hardware ID, so callers add a
        /// sub-device once per hardware ID. The comparison is exact and case-sensitive, and SubList
        /// must not be null.
        /// </summary>
        private static bool IsUsb(MainUsbDevice usb, String hid)
        {
            for (int i = 0; i < usb.SubList.Count; i++)
            {
                if (usb.SubList[i].Hid == hid)
                {
                    return false;
                }
            }
            return true;
        }
        //获取USB信息
        private static uint BUFFER_SIZE = 513;
        /// <summary>
        /// Rescans present USB devices and adds to usb.SubList each device whose instance ID
        /// contains both the second backslash segment of usb.Hid and usb.PerId, ignoring case. For
        /// example, Hid USB\VID_1234&amp;PID_5678\7&amp;abc&amp;0 gives the segment
        /// vid_1234&amp;pid_5678, so instance ID
        /// USB\VID_1234&amp;PID_5678&amp;MI_01\7&amp;ABC&amp;0&amp;0001 matches when PerId is
        /// 7&amp;abc&amp;0. Returns null if nothing matched, otherwise the same object passed in.
        /// </summary>
        public static MainUsbDevice GetUsbList(MainUsbDevice usb)
        {

            IntPtr deviceInfoSet = getDeviceInfoSet("USB", 6);
            SetupApi.SP_DEVINFO_DATA deviceInfoData = new SetupApi.SP_DEVINFO_DATA();
            deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
            bool found = false;
            // The loop ends when SetupDiEnumDeviceInfo returns zero for an index past the last
            // device.
            for (uint i = 0; SetupApi.SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData) !=
                           IntPtr.Zero; i++)
            {
                // An exception for one device, such as a Hid without a second segment, is
                // swallowed, so the scan moves on to the next index.
                try
                {

                    String hardwareID = getHardwareID(deviceInfoSet, deviceInfoData);//获取硬件ID
                    // getHardwareID returns an empty string for IDs that isHidItem rejects, and
                    // those are skipped here.
                    if (hardwareID != string.Empty)
                    {
                        String instance_id = get_instance_id(deviceInfoSet, deviceInfoData);//InstanceID实例ID 
                        String[] hid = usb.Hid.ToLower().Split('\\');
                        if (instance_id.ToLower().IndexOf(hid[1]) != -1 && instance_id.ToLower().IndexOf(usb.PerId.ToLower()) != -1)
                        {
                            // found is set before the duplicate check. A rescan that meets only
                            // devices already listed therefore still returns usb rather than null.
                            found = true;
                            if (!string.IsNullOrEmpty(instance_id))
                            {
                                if (IsUsb(usb, hardwareID))
                                {
                                    UsbDevice udev = new UsbDevice(hardwareID);
                                    udev.Instance_id = instance_id;
                                    udev.classid = deviceInfoData.ClassGuid.ToString();//类型ID
                                    udev.Hid = hardwareID;       //设备私有ID
                                    udev.CompatibleId = get_compatible_id(deviceInfoSet, deviceInfoData);
                                    usb.SubList.Add(udev);
                                }
                            }
                        }
                    }
                }
                catch
                {


                }
            }
            SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            if (!found)
            {
                return null;
            }
            return usb;
        }


        /// <summary>
        /// Polls for a present USB device whose instance ID contains the third backslash segment of
        /// InstanceId, lowercased, and whose compatible ID contains usb\class_ff&amp;subclass_42,
        /// then returns that device's instance ID. For InstanceId USB\VID_1234&amp;PID_5678\SN01
        /// the search text is sn01. InstanceId needs at least three segments, or the indexing
        /// throws out of the method. A null InstanceId returns an empty string at once; an empty
        /// one skips the scans but still sleeps before returning empty.
        /// </summary>
        public static string GetNewsInstanceId(string InstanceId)
        {
            int i = 1;
            if (InstanceId != null)
            {
                while (true)
                {
                    if (InstanceId != string.Empty)
                    {
                        IntPtr deviceInfoSet = getDeviceInfoSet("USB", 6);
                        SetupApi.SP_DEVINFO_DATA deviceInfoData = new SetupApi.SP_DEVINFO_DATA();
                        deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
                        for (uint j = 0; SetupApi.SetupDiEnumDeviceInfo(deviceInfoSet, j, ref deviceInfoData) !=
                                       IntPtr.Zero; j++)
                        {
                            String hardwareID = getHardwareID(deviceInfoSet, deviceInfoData);//获取硬件ID
                            if (hardwareID != string.Empty)
                            {
                                String instance_id = get_instance_id(deviceInfoSet, deviceInfoData);//InstanceID实例ID 
                                if (instance_id.ToLower().IndexOf(InstanceId.ToLower().Split('\\')[2]) != -1)
                                {
                                    string Compatible_id = get_compatible_id(deviceInfoSet, deviceInfoData);//兼容ID  
                                    if (Compatible_id.ToLower().Contains("usb\\class_ff&subclass_42"))
                                    {
                                        // The set is destroyed on this early return as well as
                                        // after a full scan.
                                        SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                                        return instance_id;
                                    }
                                }

                            }
                        }
                        SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                    }
                    // The exit check follows each scan, so attempts run with i = 1, 2, 3 and 4. A
                    // miss costs four scans and three 300 ms sleeps.
                    if (i > 3)
                    {
                        break;
                    }
                    i++;
                    System.Threading.Thread.Sleep(300);
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// Uses the same polling as GetNewsInstanceId, but the whole of InstanceId, lowercased,
        /// must appear inside the device's instance ID. No segment count is needed.
        /// </summary>
        public static string GetNewsInstanceIdNews(string InstanceId)
        {
            int i = 1;
            if (InstanceId != null)
            {
                while (true)
                {
                    if (InstanceId != string.Empty)
                    {
                        IntPtr deviceInfoSet = getDeviceInfoSet("USB", 6);
                        SetupApi.SP_DEVINFO_DATA deviceInfoData = new SetupApi.SP_DEVINFO_DATA();
                        deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
                        for (uint j = 0; SetupApi.SetupDiEnumDeviceInfo(deviceInfoSet, j, ref deviceInfoData) !=
                                       IntPtr.Zero; j++)
                        {
                            String hardwareID = getHardwareID(deviceInfoSet, deviceInfoData);//获取硬件ID
                            if (hardwareID != string.Empty)
                            {
                                String instance_id = get_instance_id(deviceInfoSet, deviceInfoData);//InstanceID实例ID 
                                if (instance_id.ToLower().IndexOf(InstanceId.ToLower()) != -1)
                                {
                                    string Compatible_id = get_compatible_id(deviceInfoSet, deviceInfoData);//兼容ID  
                                    if (Compatible_id.ToLower().Contains("usb\\class_ff&subclass_42"))
                                    {
                                        SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                                        return instance_id;
                                    }
                                }

                            }
                        }
                        SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
                    }
                    if (i > 3)
                    {
                        break;
                    }
                    i++;
                    System.Threading.Thread.Sleep(300);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Looks up ParentIdPrefix under each HKLM\SYSTEM subkey whose name contains controlset,
        /// ignoring case, and returns the first non-null value in GetSubKeyNames order. The path
        /// uses the second and third backslash segments of hid, so USB\VID_1234&amp;PID_5678\SN01
        /// reads Enum\USB\VID_1234&amp;PID_5678\SN01. With fewer than three segments the indexing
        /// throws, and inside GetDevices that ends as a null result. Returns an empty string when
        /// no control set has the value.
        /// </summary>
        public static string GetParentIdPrefix(string hid)
        {
            String[] arrayHwidFromDevice =  hid.Split('\\');
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(String.Format("SYSTEM\\"));
            String[] idProfileKeys = registryKey.GetSubKeyNames();

            for (int j = 0; j < idProfileKeys.Length; j++)
            {
                if (idProfileKeys[j].ToLower().IndexOf("controlset") != -1)
                {
                    RegistryKey optionKey = Registry.LocalMachine.OpenSubKey(String.Format("SYSTEM\\" + idProfileKeys[j] + "\\Enum\\USB\\{0}\\{1}\\",
                        arrayHwidFromDevice[1], arrayHwidFromDevice[2]));
                    if (optionKey != null)
                    {
                        object value = optionKey.GetValue("ParentIdPrefix");
                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Reads ClassGUID for the device named by the second and third segments of hid, looking
        /// only under ControlSet001. Returns an empty string when the key or value is missing.
        /// </summary>
        private static string GetGUID(string hid)
        {
            String[] arrayHwidFromDevice =  hid.Split('\\');
            RegistryKey optionKey = Registry.LocalMachine.OpenSubKey(String.Format("SYSTEM\\" + "ControlSet001" + "\\Enum\\USB\\{0}\\{1}\\",
                        arrayHwidFromDevice[1], arrayHwidFromDevice[2]));
            if (optionKey != null)
            {
                object value = optionKey.GetValue("ClassGUID");
                if (value != null)
                {
                    return value.ToString();
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Walks every device in the set and builds the grouped list. Each device gets the key id =
        /// GetMainHid(hardware ID) + \ + prefix. The prefix is the registry ParentIdPrefix, or the
        /// instance number when that is absent. A device joins the first existing group whose ShID
        /// occurs in its id and whose PerId occurs in its prefix. Otherwise a new group is made,
        /// and it is kept only under the class rules further down.
        /// </summary>
        private static List<MainUsbDevice> enumDevicesFromInfoSet(IntPtr deviceInfoSet, bool ComType, ManagementObjectCollection coll)
        {

            List<MainUsbDevice> deviceIds = new List<MainUsbDevice>();
            SetupApi.SP_DEVINFO_DATA deviceInfoData = new SetupApi.SP_DEVINFO_DATA();
            deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
            IntPtr deviceHandle = IntPtr.Zero;
            uint i = 0;
            while (true)
            {

                deviceHandle = SetupApi.SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData);
                if (!(deviceHandle != IntPtr.Zero))
                {
                    break;
                }
                // The index advances before any filtering, so skipped devices do not stall the
                // enumeration.
                i++;
                String hardwareID = getHardwareID(deviceInfoSet, deviceInfoData);//获取硬件ID 
                if (hardwareID != string.Empty)
                {
                    String instance_id = get_instance_id(deviceInfoSet, deviceInfoData);//InstanceID实例ID 
                    if (!string.IsNullOrEmpty(instance_id))
                    {
                        string ParentIdPrefix = GetParentIdPrefix(instance_id);
                        String[] strID = instance_id.Split('\\');
                        string arrayInstanceNumber = string.Empty;
                        try
                        {   //实例编号
                            arrayInstanceNumber = strID[2];
                        }
                        catch
                        {
                            arrayInstanceNumber = string.Empty;
                        }
                        Boolean isAdd = true;
                        Boolean isNewsUsb = true; //是否添加到ManDeviceList集合
                        string id = GetMainHid(hardwareID);
                        // For hardware ID USB\VID_1234&PID_5678&REV_0100 with registry prefix
                        // 7&abc&0, id becomes USB\VID_1234&PID_5678\7&abc&0.
                        if (ParentIdPrefix != string.Empty)
                        {
                            id = id + "\\" + ParentIdPrefix;
                        }
                        else
                        {

                            // Without a registry prefix, the instance number serves as the prefix
                            // and is appended twice. Instance ID
                            // USB\VID_1234&PID_5678&MI_00\7&abc&0&0000 gives id
                            // USB\VID_1234&PID_5678\7&abc&0&0000\7&abc&0&0000 and prefix
                            // 7&abc&0&0000. With fewer than three segments, id ends in a bare
                            // backslash and the prefix is empty.
                            id = id + "\\" + arrayInstanceNumber;
                            ParentIdPrefix = arrayInstanceNumber;
                            string[] list = instance_id.Split('\\');
                            if (list.Length >= 3)
                            {
                                id = id + "\\" + ParentIdPrefix;
                            }
                        }
                        if (!string.IsNullOrEmpty(id))
                        {
                            MainUsbDevice usbdev = null;
                            List<MainUsbDevice> newsListTemp = new List<MainUsbDevice>();
                            for (int index = 0; index < deviceIds.Count; index++)
                            {
                                // Matching is by substring and ignores case. The interface above
                                // joins the group keyed USB\VID_1234&PID_5678\7&abc&0 because its
                                // id contains that ShID and its prefix contains PerId 7&abc&0. A
                                // group with an empty PerId matches any prefix.
                                if (id.ToLower().IndexOf(deviceIds[index].ShID.ToLower()) != -1
                                    && ParentIdPrefix.ToLower().IndexOf(deviceIds[index].PerId.ToLower()) != -1)
                                {
                                    newsListTemp.Add(deviceIds[index]);
                                }
                            }
                            if (deviceIds.Count == 0 || newsListTemp.Count <= 0)
                            {
                                usbdev = new MainUsbDevice();
                                usbdev.Hid = id;
                                usbdev.ShID = id;
                                usbdev.PerId = ParentIdPrefix;
                                string[] list = instance_id.Split('\\');
                                if (list.Length >= 3)
                                {
                                    // Serialnumber is the lowercased instance number, and
                                    // UsbService compares groups by this value.
                                    usbdev.Serialnumber = list[2].ToLower();
                                }
                            }
                            else
                            {
                                // When several groups match, only the first one found is used.
                                usbdev = newsListTemp[0];
                                isNewsUsb = false;
                                isAdd = true;
                            }

                            if (isAdd)
                            {

                                if (usbdev.SubList == null)
                                {
                                    usbdev.SubList = new List<UsbDevice>();
                                }
                                UsbDevice udev = new UsbDevice(hardwareID);
                                udev.Instance_id = instance_id;
                                udev.classid = deviceInfoData.ClassGuid.ToString();//类型ID
                                udev.Hid = hardwareID;       //设备私有ID
                                udev.CompatibleId = get_compatible_id(deviceInfoSet, deviceInfoData);//兼容ID
                                // The sub-device is added before deciding whether a new group is
                                // kept. A new group that fails the rules below is dropped together
                                // with this sub-device.
                                usbdev.SubList.Add(udev);
                                if (udev.CompatibleId.IndexOf("USB\\Class_08") == -1)
                                {
                                    // Both tests are case-sensitive substring checks on the first
                                    // compatible ID string. A new group outside USB\Class_08 is
                                    // kept when it has a prefix; with no prefix, it is kept only
                                    // if its compatible ID contains
                                    // USB\Class_06&SubClass_01&Prot_01.
                                    if (isNewsUsb)
                                    {
                                        if (ParentIdPrefix != string.Empty)//Add Mouse
                                        {
                                            deviceIds.Add(usbdev);
                                        }
                                        else
                                        {
                                            if (udev.CompatibleId.IndexOf("USB\\Class_06&SubClass_01&Prot_01") != -1)
                                            {
                                                deviceIds.Add(usbdev);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A new USB\Class_08 group is kept only when it has a prefix
                                    // and no existing group's Hid already contains its main
                                    // hardware ID. A second device with the same main hardware ID
                                    // therefore gets no group of its own.
                                    if (isNewsUsb)
                                    {
                                        bool check = true;
                                        for (int index = 0; index < deviceIds.Count; index++)
                                        {
                                            string mainID = GetMainHid(hardwareID);
                                            if (deviceIds[index].Hid.ToLower().IndexOf(mainID.ToLower()) != -1)
                                            {
                                                check = false;
                                                break;
                                            }
                                        }
                                        if (check && ParentIdPrefix != string.Empty)
                                        {
                                            deviceIds.Add(usbdev);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
                // Each non-zero value returned for a device is released after that device is
                // processed. The zero value that ends the loop is not freed.
                Marshal.FreeHGlobal(deviceHandle);
            }
            return deviceIds;
        }

        /// <summary>
        /// Takes the text after the last DeviceID=" in str, removes every quote and the DeviceID=
        /// label, and turns doubled backslashes into single ones. For example,
        /// DeviceID="USB\\VID_1234\\SN01" gives USB\VID_1234\SN01. When str has no DeviceID=" the
        /// index is -1 and Substring throws ArgumentOutOfRangeException.
        /// </summary>
        public static string GetUsbName(String str)
        {
            String result = str.Substring(str.LastIndexOf("DeviceID=\"")).Replace("\"", "").Replace("DeviceID=", "").Replace("\\\\", "\\");
            return result;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr handle, IntPtr hdc);  

        /// <summary>
        /// Returns the first compatible ID, read as ANSI up to its first null, and frees the buffer
        /// that getProperty allocated. Returns an empty string when the property cannot be read or
        /// a SystemException occurs; callers call IndexOf and ToLower on the result.
        /// </summary>
        public static string get_compatible_id(IntPtr deviceInfoSet, SetupApi.SP_DEVINFO_DATA deviceInfoData)//获取兼容id
        {
            try
            {
                IntPtr buffer = getProperty(deviceInfoSet, deviceInfoData, SetupApi.RegistryProperty.SPDRP_COMPATIBLEIDS);
                if (buffer != IntPtr.Zero)
                {
                   string valueStrings = Marshal.PtrToStringAnsi(buffer);
                   Marshal.FreeHGlobal(buffer);
                   return valueStrings;
                }
                else
                {
                    return "";
                }
            }
            catch(SystemException e)
            {
                ULogger.Debug("get_compatible_id方法出现在错误" + e.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// With at least three &amp;-separated parts, keeps the first two, so
        /// USB\VID_1234&amp;PID_5678&amp;REV_0100 gives USB\VID_1234&amp;PID_5678. With one or two
        /// parts the ID is returned whole, and null or empty input gives an empty string.
        /// </summary>
        private static string GetMainHid(String Hid)
        {
            if (!string.IsNullOrEmpty(Hid))
            {
                String[] tempList = Hid.Split('&');
                if (tempList.Length >= 3)
                {
                    return tempList[0] + "&" + tempList[1];
                }
                return Hid;
            }
            return string.Empty;
        }

        /// <summary>
        /// Copies the instance ID into a 513-character buffer. Returns null when the call fails,
        /// including when the ID does not fit.
        /// </summary>
        private static string get_instance_id(IntPtr deviceInfoSet, SetupApi.SP_DEVINFO_DATA deviceInfoData)
        {
            StringBuilder str = new StringBuilder(513);
            int size;
            if (SetupApi.SetupDiGetDeviceInstanceId(deviceInfoSet, ref deviceInfoData, str, 513, out size))
            {
                return str.ToString();
            }
            return null;
        }

        /// <summary>
        /// Returns null when the hardware ID property cannot be read, and an empty string when
        /// isHidItem rejects it. Otherwise it returns the first ID string; parseBufToID frees the
        /// buffer.
        /// </summary>
        private static string getHardwareID(IntPtr deviceInfoSet, SetupApi.SP_DEVINFO_DATA structure)
        {
            IntPtr bytes = getProperty(deviceInfoSet, structure, SetupApi.RegistryProperty.SPDRP_HARDWAREID);
            if (bytes == IntPtr.Zero) { return null; }
            return parseBufToID(bytes);
        }

        /// <summary>
        /// Takes ownership of the unmanaged buffer and frees it on both normal return paths.
        /// </summary>
        private static String parseBufToID(IntPtr ptrBuf)
        {
            try
            {
                string strBuf = Marshal.PtrToStringAnsi(ptrBuf);
                if (!isHidItem(strBuf))
                {
                    Marshal.FreeHGlobal(ptrBuf);
                    return string.Empty;
                }
                Marshal.FreeHGlobal(ptrBuf);
                return strBuf;
            }
            catch(SystemException e)
            {
                ULogger.Debug("parseBufToID方法出现在错误" + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Allocates BUFFER_SIZE (513) bytes and asks SetupAPI to fill them with the requested
        /// property. On success the caller owns the returned buffer and must free it with
        /// Marshal.FreeHGlobal. On failure, including a property larger than the buffer, the buffer
        /// is freed here and IntPtr.Zero is returned.
        /// </summary>
        public static IntPtr getProperty(IntPtr deviceInfoSet, SetupApi.SP_DEVINFO_DATA devinfodata,
                                                SetupApi.RegistryProperty flag)
        {
            uint propertyRegDataType = 0;
            IntPtr ptrBuf = Marshal.AllocHGlobal((int)BUFFER_SIZE);
            uint RequiredSize = 0;

            try
            {
                if (SetupApi.SetupDiGetDeviceRegistryProperty(
                        deviceInfoSet,
                        ref devinfodata,
                        (uint)flag,
                        out propertyRegDataType,
                        ptrBuf,
                        BUFFER_SIZE,
                        out RequiredSize))
                {
                    return ptrBuf;
                }
            }
            catch { }

            Marshal.FreeHGlobal(ptrBuf);
            return IntPtr.Zero;
        }


        /// <summary>
        /// Turns the -1 failure value from SetupDiGetClassDevs into IntPtr.Zero.
        /// </summary>
        public static IntPtr getDeviceInfoSet(string enumerator, int flag)
        {
            IntPtr deviceInfoSet = SetupApi.SetupDiGetClassDevs(IntPtr.Zero, enumerator, IntPtr.Zero, flag);
            if (deviceInfoSet.ToInt64() == -1)
            {
                return IntPtr.Zero;
            }
            return deviceInfoSet;
        }
       
        /// <summary>
        /// Accepts an ID whose uppercase form contains USB\VID, PID or MI anywhere in the string. A
        /// string holding the letters MI in any position passes as well.
        /// </summary>
        private static Boolean isHidItem(String item)
        {
            String tmpstr = item.ToUpper();
            return tmpstr.IndexOf("USB\\VID") != -1 || tmpstr.IndexOf("PID") != -1 || tmpstr.IndexOf("MI") != -1;
        }
    }

}
