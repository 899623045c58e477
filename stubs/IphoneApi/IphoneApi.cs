// Stand-in for Apple's iTunes libraries that U.MobileTool.IphoneApi binds: MobileDevice (device
// notifications, lockdown values, services, AFC), CoreFoundation (CF objects are plist-cil
// NSObjects held in a handle table), AirTrafficHost (media sync) and the Winsock calls made on the
// device's service sockets. It simulates one iPhone whose whole state is a folder:
//   the folder              IPHONE_STANDIN, else <program folder>/iphone; the libraries count as
//                           installed while it exists.
//   Lockdown.plist          lockdown values (UniqueDeviceID, ProductType, ProductVersion,
//                           SerialNumber, DeviceName, InternationalMobileEquipmentIdentity,
//                           PhoneNumber, TotalDataCapacity) and JailBroken (true opens
//                           com.apple.afc2 on the whole folder); the phone is plugged in while this
//                           file exists.
//   Media/                  the media partition (com.apple.afc).
//   Applications/<bundle id>/  an installed app: its <Name>.app folder and its container.
//   Sync.plist              anchors and assets kept by the media sync (IphoneApi.Ath.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Claunia.PropertyList;

namespace U.MobileTool
{
    /// <summary>
    /// The MobileDevice, CoreFoundation and socket calls, answered by the simulated iPhone.
    /// </summary>
    public static partial class IphoneApi
    {
        public const int ADNCI_MSG_CONNECTED = 1;
        public const int ADNCI_MSG_DISCONNECTED = 2;

        [StructLayout(LayoutKind.Sequential)]
        public struct AMDeviceNotificationCallbackInfo
        {
            public IntPtr dev;
            public int msg;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CFRange
        {
            public int location;
            public int length;
        }

        public delegate void DeviceNotificationCallback(ref AMDeviceNotificationCallbackInfo info);

        public delegate void DeviceSecureTransferCallback(IntPtr status, IntPtr context);

        /// <summary>
        /// What installation_proxy's Archive keeps: the application alone, or with its documents.
        /// </summary>
        public enum kArchiveType
        {
            kArchiveTypeInfo,
            kArchiveTypeBoth
        }

        private class Device
        {
            public bool Gone;
            public bool Connected;
            public bool Session;
        }

        private static readonly Dictionary<long, object> handles = new Dictionary<long, object>();
        private static long nextHandle = 0x1000;
        private static string folder;
        private static Device device;
        // The lockdown values read when the phone arrived.
        private static NSDictionary lockdown;
        private static readonly List<DeviceNotificationCallback> subscribers = new List<DeviceNotificationCallback>();

        public static readonly IntPtr kCFBooleanTrue = Alloc(new NSNumber(true));
        public static readonly IntPtr kCFBooleanFalse = Alloc(new NSNumber(false));

        private static IntPtr Alloc(object value)
        {
            lock (handles)
            {
                handles[++nextHandle] = value;
                return new IntPtr(nextHandle);
            }
        }

        private static T Get<T>(IntPtr handle) where T : class
        {
            object value;
            lock (handles)
            {
                handles.TryGetValue(handle.ToInt64(), out value);
            }
            return value as T;
        }

        private static string Path(params string[] parts)
        {
            return System.IO.Path.Combine(folder, System.IO.Path.Combine(parts));
        }

        /// <summary>
        /// The folder the MobileDevice library is installed in, or "" when it is not installed.
        /// </summary>
        public static string GetMobileDeviceFolder()
        {
            string path = Environment.GetEnvironmentVariable("IPHONE_STANDIN");
            if (string.IsNullOrEmpty(path))
            {
                path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iphone");
            }
            return Directory.Exists(path) ? path : string.Empty;
        }

        /// <summary>
        /// Loads the libraries from the folder; false when they are not there.
        /// </summary>
        public static bool LoadMobileDevice(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return false;
            }
            folder = path;
            Directory.CreateDirectory(Path("Applications"));
            return true;
        }

        public static int AMDeviceNotificationSubscribe(DeviceNotificationCallback callback, uint unused0, uint unused1, uint unused2, out IntPtr notification)
        {
            notification = IntPtr.Zero;
            if (folder == null)
            {
                return -1;
            }
            lock (subscribers)
            {
                subscribers.Add(callback);
                if (subscribers.Count == 1)
                {
                    new Thread(WatchUsb) { IsBackground = true }.Start();
                }
            }
            notification = Alloc(callback);
            return 0;
        }

        /// <summary>
        /// Reports the phone as plugged in while Lockdown.plist exists, with a new device handle
        /// each time it arrives; a file that cannot be read yet (being written) is no phone yet.
        /// </summary>
        private static void WatchUsb()
        {
            IntPtr handle = IntPtr.Zero;
            while (true)
            {
                bool plugged = File.Exists(Path("Lockdown.plist"));
                int msg = 0;
                if (plugged && device == null && (lockdown = ReadLockdown()) != null)
                {
                    device = new Device();
                    handle = Alloc(device);
                    msg = ADNCI_MSG_CONNECTED;
                }
                else if (!plugged && device != null)
                {
                    device.Gone = true;
                    device = null;
                    msg = ADNCI_MSG_DISCONNECTED;
                }
                if (msg != 0)
                {
                    AMDeviceNotificationCallbackInfo info = new AMDeviceNotificationCallbackInfo { dev = handle, msg = msg };
                    lock (subscribers)
                    {
                        foreach (DeviceNotificationCallback callback in subscribers)
                        {
                            callback(ref info);
                        }
                    }
                }
                Thread.Sleep(200);
            }
        }

        private static Device Live(IntPtr handle)
        {
            Device d = Get<Device>(handle);
            return d != null && !d.Gone ? d : null;
        }

        private static NSDictionary ReadLockdown()
        {
            try
            {
                return (NSDictionary)PropertyListParser.Parse(Path("Lockdown.plist"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string LockdownString(string key)
        {
            NSObject value = lockdown.ObjectForKey(key);
            return value == null ? string.Empty : value.ToString();
        }

        public static IntPtr AMDeviceCopyDeviceIdentifier(IntPtr dev)
        {
            return Live(dev) == null ? IntPtr.Zero : Alloc(new NSString(LockdownString("UniqueDeviceID")));
        }

        public static int AMDeviceConnect(IntPtr dev)
        {
            Device d = Live(dev);
            if (d == null)
            {
                return -1;
            }
            d.Connected = true;
            return 0;
        }

        public static int AMDeviceValidatePairing(IntPtr dev)
        {
            Device d = Live(dev);
            return d != null && d.Connected ? 0 : -1;
        }

        public static int AMDeviceStartSession(IntPtr dev)
        {
            Device d = Live(dev);
            if (d == null || !d.Connected)
            {
                return -1;
            }
            d.Session = true;
            return 0;
        }

        public static int AMDeviceStopSession(IntPtr dev)
        {
            Device d = Live(dev);
            if (d == null || !d.Session)
            {
                return -1;
            }
            d.Session = false;
            return 0;
        }

        public static int AMDeviceDisconnect(IntPtr dev)
        {
            Device d = Live(dev);
            if (d == null)
            {
                return -1;
            }
            d.Connected = false;
            d.Session = false;
            return 0;
        }

        /// <summary>
        /// A lockdown value (domain Zero) or the whole lockdown dictionary (key Zero); the domain
        /// com.apple.disk_usage is computed from the folder.
        /// </summary>
        public static IntPtr AMDeviceCopyValue(IntPtr dev, IntPtr domain, IntPtr key)
        {
            Device d = Live(dev);
            if (d == null || !d.Connected)
            {
                return IntPtr.Zero;
            }
            NSDictionary values = lockdown;
            NSString domainName = Get<NSString>(domain);
            if (domainName != null && domainName.Content == "com.apple.disk_usage")
            {
                NSObject capacity = values.ObjectForKey("TotalDataCapacity");
                long total = capacity == null ? 16L << 30 : ((NSNumber)capacity).ToLong();
                values = new NSDictionary();
                values.Add("TotalDataAvailable", total - FolderSize(Path("Applications")) - FolderSize(Path("Media")));
            }
            else if (domainName != null)
            {
                return IntPtr.Zero;
            }
            NSString keyName = Get<NSString>(key);
            NSObject value = keyName == null ? values : values.ObjectForKey(keyName.Content);
            return value == null ? IntPtr.Zero : Alloc(value);
        }

        private static long FolderSize(string path)
        {
            long size = 0;
            if (Directory.Exists(path))
            {
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    size += new FileInfo(file).Length;
                }
            }
            return size;
        }

        public static void CFRelease(IntPtr cf)
        {
            if (cf != kCFBooleanTrue && cf != kCFBooleanFalse)
            {
                lock (handles)
                {
                    handles.Remove(cf.ToInt64());
                }
            }
        }

        public static IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, int length)
        {
            byte[] copy = new byte[length];
            Array.Copy(bytes, copy, length);
            return Alloc(new NSData(copy));
        }

        public static int CFDataGetLength(IntPtr data)
        {
            return Get<NSData>(data).Length;
        }

        public static void CFDataGetBytes(IntPtr data, CFRange range, byte[] buffer)
        {
            Array.Copy(Get<NSData>(data).Bytes, range.location, buffer, 0, range.length);
        }

        /// <summary>
        /// Parses XML or binary property list data into a CF object; Zero when it is no plist.
        /// </summary>
        public static IntPtr CFPropertyListCreateFromXMLData(IntPtr allocator, IntPtr xmlData, uint options, IntPtr errorString)
        {
            try
            {
                return Alloc(PropertyListParser.Parse(Get<NSData>(xmlData).Bytes));
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        public static IntPtr CFPropertyListCreateXMLData(IntPtr allocator, IntPtr propertyList)
        {
            return Alloc(new NSData(Encoding.UTF8.GetBytes(Get<NSObject>(propertyList).ToXmlPropertyList())));
        }

        public static IntPtr CFURLCreateWithFileSystemPath(IntPtr allocator, IntPtr filePath, int pathStyle, bool isDirectory)
        {
            return Alloc(new Uri(Get<NSString>(filePath).Content));
        }

        /// <summary>
        /// Copies a local file (a CFURL) to PublicStaging on the media partition, reporting
        /// PercentComplete to the callback.
        /// </summary>
        public static int AMDeviceSecureTransferPath(IntPtr zero, IntPtr dev, IntPtr url, IntPtr options, DeviceSecureTransferCallback callback, IntPtr context)
        {
            Uri uri = Get<Uri>(url);
            if (Live(dev) == null || uri == null || !File.Exists(uri.LocalPath))
            {
                return -1;
            }
            string staging = Path("Media", "PublicStaging");
            Directory.CreateDirectory(staging);
            File.Copy(uri.LocalPath, System.IO.Path.Combine(staging, System.IO.Path.GetFileName(uri.LocalPath)), true);
            NSDictionary status = new NSDictionary();
            status.Add("Status", "CopyingFile");
            status.Add("PercentComplete", 100L);
            IntPtr handle = Alloc(status);
            if (callback != null)
            {
                callback(handle, context);
            }
            CFRelease(handle);
            return 0;
        }
    }
}
