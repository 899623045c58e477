/*
 * Models a connected phone as an abstract base that the AndriodMobile and IphoneMobile subclasses
 * complete, holding device identity, hardware details, driver download locations and the callback
 * hooks that the UI and services attach to. The static CreateEquipment overloads build the
 * concrete subclass from three sources: an existing Android connection record, a raw USB device,
 * or a native iPhone handle. The USB path picks driver archives by process bitness and Windows
 * version. ChecktheUSB decides whether the device is still attached, using the CheckTheequipment
 * callback for Android and the iPhone service's id list otherwise. Only a few setters raise
 * PropertyChanged. OfflineRetry drops the current connection record and reconnects on a worker
 * thread keyed by the USB id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using U.Download;
using U.LoggerService;
using U.MobileTool;
using U.Tool;
using U.UsbHelp;
using U.Program;
using U.Thread;
using System.Diagnostics;

namespace U.Mobile
{
    /// <summary>
    /// Subclasses supply connection handling, installation, app lists, file access and the abstract
    /// state properties; the base keeps shared identity fields and the factory logic.
    /// </summary>
    public abstract class Mobile : INotifyPropertyChanged
    {
        /// <summary>
        /// Invoked by IsAndriodMoblie, so it must be assigned before ChecktheUSB runs on an Android
        /// device; returning true means the device is still present.
        /// </summary>
        public delegate bool CheckTheequipmentDelegate(Mobile mobole);

        public delegate void delegateContactprogress(int percentage, string name, int index, int count);

        /// <summary>
        /// Base location for every driver archive path built below, such as this value plus
        /// "/32.zip" or "/64.zip".
        /// </summary>
        private static string Url = "http://dl.driver-downloads.example/qudong";

        public bool IsOutDevice;
        private bool _jailBreak;

        /// <summary>
        /// Backing store for the virtual RepairWaitHandle property; the base class only stores it.
        /// </summary>
        private ManualResetEvent repairWaitHandle;

        private bool activation;
        private string androidUsbId;
        private string baseband;
        private string baseDevice;
        private string brandName;
        public CheckTheequipmentDelegate CheckTheequipment;
        private IntPtr clientPrt;
        private ConnectionStateEnum connectionState;
        public Action<Mobile> ConnectionStateChange;
        public delegateContactprogress Contactprogress;
        /// <summary>
        /// Filled lazily by whichever of GetDataString or GetDataType runs first, then reused by
        /// both.
        /// </summary>
        private string[] dataarr;
        private string deviceColor;
        private string deviceFile;
        public string DeviceFileName = string.Empty;
        public string DeviceFileNameEXE = string.Empty;
        public string DeviceFileExe;
        private List<MobileDeviceInfo> deviceinfoList;
        private DeviceInstallation deviceinstallation;
        public Action<string> DiskUsageComplete;
        public Action<Mobile> DriveStateChange;
        private string[] emdataarr;
        private IntPtr filePrt;
        private FormingMobile formingmobile;
        private string iCCID;
        public bool IdsDevice;
        private string imei;
        private string imsi;
        private IntPtr iphonePrt;
        private bool isData;
        public bool IsLoadinstallationRepair;
        public bool IsLoadRepair;
        private bool isWifi;
        private string kernel;
        private string mac;
        private string mobilephone;
        public MobileTypeEnum MobileType;
        private string modelName;
        public Action<AppPakInfo> NewsPak;
        public Action<AppPakInfo> RemovePak;
        private int rawlevel;
        public Action<int> RepairResonse;
        private string resolution;
        private bool root;
        public IphoneMobileFileTool RootFileTool;
        public Action<int> SaveMobileComplete;
        private bool select;
        private string serialnumber;
        protected string SerialnumberUsbId;
        private string systemVersion;
        public System.Timers.Timer Theheartbeat;

        public Action<AppPakInfo> UpdateNotice;
        private MainUsbDevice usbDevice;
        private string usbDeviceFile;
        private string usbId;
        private bool webMode;
        public Action<Mobile> YesRendBase;
        private string sdpath;
        /// <summary>
        /// Single multicast delegate behind the explicit PropertyChanged accessors; both
        /// OnPropertyChanged and NotifyPropertyChanged invoke it.
        /// </summary>
        private PropertyChangedEventHandler propertyChanged;

        /// <summary>
        /// Returns the minuend entries whose ComPkgName has no equal in subtrahend, keeping the
        /// minuend's order. A null minuend becomes an empty list, and an empty minuend is returned
        /// as that same instance rather than as a copy. Example: minuend {a, b, c} and subtrahend
        /// {b} give {a, c}. Every minuend entry is compared with every subtrahend entry.
        /// </summary>
        public List<AppPakInfo> comparison(List<AppPakInfo> minuend, List<AppPakInfo> subtrahend)
        {
            if (minuend == null) minuend = new List<AppPakInfo>();
            List<AppPakInfo> difference = new List<AppPakInfo>();
            if (minuend.Count <= 0)
            {
                return minuend;
            }
            else
            {
                for (int i = 0; i < minuend.Count; i++)
                {
                    bool isdifference = true;
                    for (int j = 0; j < subtrahend.Count; j++)
                    {
                        // The null check on the minuend name means entries without a package name
                        // never match, so they always end up in the difference.
                        if ((minuend[i].ComPkgName != null) && (subtrahend[j].ComPkgName == minuend[i].ComPkgName))
                        {
                            isdifference = false;
                            break;
                        }
                    }
                    if (isdifference)
                    {
                        difference.Add(minuend[i]);
                    }
                }
            }
            return difference;
        }

        public string Sdpath
        {
            get { return sdpath; }
            set { sdpath = value; }
        }

        /// <summary>
        /// Tells AndriodTool about the new location for the current Formingmobile record first,
        /// then stores it in the subclass's ApkPosition.
        /// </summary>
        public void SetSd(ApkLoc loc)
        {
            AndriodTool.Instance().SetApkLoc(Formingmobile, loc);
            this.ApkPosition = loc;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Synchronized on an instance accessor locks the object itself, so concurrent
            // subscribe and unsubscribe calls cannot lose a handler while Combine or Remove builds
            // the new delegate.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.propertyChanged = (PropertyChangedEventHandler) System.Delegate.Combine(this.propertyChanged, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.propertyChanged = (PropertyChangedEventHandler) System.Delegate.Remove(this.propertyChanged, value);
            }
        }

        /// <summary>
        /// Public way to raise PropertyChanged. Handlers run on the calling thread, and nothing
        /// happens when no handler is attached.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Case-insensitive test of whether a compatible id names the vendor-specific USB class ff
        /// with subclass 42, the interface class ADB uses. Example:
        /// "USB\Class_ff&amp;SubClass_42&amp;Prot_01" lowercases to a string containing the pattern
        /// and yields true. Null or empty input yields false.
        /// </summary>
        protected bool check_is_adb(string compatible_id)
        {
            if (string.IsNullOrEmpty(compatible_id))
            {
                return false;
            }
            return compatible_id.ToLower().Contains("usb\\class_ff&subclass_42");
        }

        public bool ChecktheUSB()
        {
            return this.ChecktheUSB(this.SerialNumber);
        }

        /// <summary>
        /// The argument is used only in the debug log. For AndriodMobile, presence requires both
        /// the CheckTheequipment callback and a Formingmobile record that is not offline; the
        /// record is only read after the callback returns true. For other types, presence means
        /// usbId appears in the iPhone service list.
        /// </summary>
        public bool ChecktheUSB(string Serialnumber)
        {
            if (this is AndriodMobile)
            {
                if (IsAndriodMoblie() && !this.Formingmobile.IsOffline)
                {
                    return true;
                }
                ULogger.Debug(Serialnumber + "USB拔出");
                return false;
            }
            else if (IsIphoneMoblie())
            {
                return true;
            }
            else
            {
                ULogger.Debug(Serialnumber + "USB拔出");
                return false;
            }
        }

        /// <summary>
        /// Wraps an already connected Android record. The record's serial is used as both UsbId and
        /// SerialNumber, and DeviceFile is left empty because no driver download is set up on this
        /// path.
        /// </summary>
        public static Mobile CreateEquipment(FormingMobile mobile)
        {
            var info = new AndriodMobile
                {
                    UsbId = mobile.Serialnumber,
                    Formingmobile = mobile,
                    SerialNumber = mobile.Serialnumber,
                    BrandName = "安卓设备",
                    Deviceinstallation = new DeviceInstallation(),
                    WebMode = false,
                    DeviceFile = string.Empty
                };
            return info;
        }

        /// <summary>
        /// Classifies a raw USB device. It strips the "USB\" prefix and looks up hardware info by
        /// the first path segment; for example, Hid "USB\VID_1234&amp;PID_5678\X" is looked up by
        /// "VID_1234&amp;PID_5678". Any failure in that lookup is swallowed and leaves hInfo null,
        /// which sends the device to the generic Android fallback at the end.
        /// </summary>
        public static Mobile CreateEquipment(MainUsbDevice Device)
        {
            HardwareInfo hInfo = null;
            try
            {
                var subhid = Device.Hid.Replace("USB\\", "");
                var ids = subhid.Split('\\');
                hInfo = HttpWebInterfaceTool.Instance().GetHardwar(ids[0]);
            }
            catch
            {
            }
            var mobile = new AndriodMobile
            {
                UsbId = Device.Hid,
                SerialNumber = Device.Serialnumber,
                UsbDevice = Device,
                MobileType = MobileTypeEnum.Android
            };
            if (hInfo!=null)
            {
                // Drive type 1 is handled as Android with driver files named by the lookup. Any
                // other type on a successful lookup falls through to the iPhone branch below.
                if (hInfo.HardwareDriveType == 1)
                {
                    mobile.AndroidUsbId = hInfo.AndroidUsbId;
                    mobile.BrandName = hInfo.HardwareName;
                    mobile.Deviceinstallation = new DeviceInstallation();
                    mobile.WebMode = true;
                    try
                    {
                        string[] hwinfo = null;
                        // The bitness picks both the '@'-separated driver list (32-bit or 64-bit
                        // field) and the base archive stored in BaseDevice.
                        if (UTool.OSBit == 32)
                        {
                            hwinfo = hInfo.HardwareDrive.Split('@');
                            mobile.BaseDevice = Url + "/32.zip";
                        }
                        else
                        {
                            hwinfo = hInfo.HardwareDrive64.Split('@');
                            mobile.BaseDevice = Url + "/64.zip";
                        }
                        var os = Environment.OSVersion.Version;
                        string driver = string.Empty;
                        if (os.Major == 5 && os.Minor == 1)
                        {
                            driver =  hwinfo[0];
                        }
                        else if (os.Major == 6 && os.Minor == 0)
                        {
                            driver = hwinfo[1];
                        }
                        else if (os.Major == 6 && os.Minor == 1)
                        {
                            driver = hwinfo[2];
                        }
                        else { driver = hwinfo[0]; }
                        var hwdevice = driver.Split('|');
                        mobile.DeviceFileName=hwdevice[1];
                        mobile.DeviceFile = Url + "/" + hwdevice[0];
                    }
                    catch
                    {
                        // Reached when the driver string is null, has too few entries, or lacks a
                        // '|' part. The generic bitness archive and android_winusb.inf are used
                        // instead, and BaseDevice keeps whatever was assigned before the failure.
                        if (UTool.OSBit == 32)
                        {
                            mobile.DeviceFile = Url + "/32.zip";
                        }
                        else
                        {
                            mobile.DeviceFile = Url + "/64.zip";
                        }
                        mobile.DeviceFileName = "android_winusb.inf";
                    }
                    return mobile;
                }
                // Once the iPhone service environment is initialised, this path returns null
                // instead of creating a USB-based iPhone object.
                if (IphoneService.Instance().m_evnInited)
                    return null;

                var iphoneMobile = new IphoneMobile
                {
                    UsbId = Device.Hid,
                    SerialNumber = Device.Serialnumber,
                    UsbDevice = Device,
                    MobileType = MobileTypeEnum.Iphone
                };
                // iPhone devices get a bitness-specific archive. UsbId and SerialNumber come from
                // the USB device rather than from the native handle.
                if (UTool.OSBit == 32)
                {
                    iphoneMobile.DeviceFile = Url + "/32iTunes.zip";
                    return iphoneMobile;
                }
                else
                {
                    iphoneMobile.DeviceFile = Url + "/64iTunes.zip";
                    return iphoneMobile;
                }
            }
            // With no hardware info, the subclass's IsMobile decides: null means the device is not
            // treated as a phone and no object is returned.
            if (mobile.IsMobile == null) return null;
            try
            {
                if (UTool.OSBit == 32)
                {
                    mobile.DeviceFile = Url + "/32.zip";
                }
                else
                {
                    mobile.DeviceFile = Url + "/64.zip";
                }
            }
            catch { }
            // Generic Android fallback: default inf name, WebMode false and a fresh installation
            // tracker.
            mobile.DeviceFileName = "android_winusb.inf";
            mobile.BrandName = "安卓设备";
            mobile.Deviceinstallation = new DeviceInstallation();
            mobile.WebMode = false;
            return mobile;
        }

        /// <summary>
        /// Builds an iPhone from a native handle. IphonePrt is set in the initializer before Tool
        /// reads the serial from that handle. Because the base Tool returns null, the lookup
        /// depends on IphoneMobile supplying a tool.
        /// </summary>
        public static Mobile CreateEquipment(IntPtr Device)
        {
            var info = new IphoneMobile
                {
                    BrandName = "Iphone设备",
                    Deviceinstallation = new DeviceInstallation(),
                    WebMode = false,
                    IphonePrt = Device,
                    DeviceFile = string.Empty
                };
            info.UsbId = info.Tool.GetSerialNumber(Device);
            info.MobileType = MobileTypeEnum.Iphone;
            return info;
        }

        public abstract void CloseConnection();

        public abstract bool Connection();

        public abstract void DaemonApp();

        public virtual void DiskUsage()
        {
        }

        public virtual bool FileExists(string path)
        {
            return false;
        }

        /// <summary>
        /// Returns the 1-based position of an exact, case-sensitive match in the phone-type labels,
        /// or -1 when absent. Example: "HOME" gives 3.
        /// </summary>
        public int GetDataString(string str)
        {
            if (dataarr == null)
            {
                dataarr = new[]
                              {
                                  "Cell", "MAIN", "HOME", "WORK", "PREF", "FAX", "FAX;WORK", "PAGER", "OTHER",
                                  "MOBILE", "HOME PAGE"
                              };
            }
            for (int i = 0; i < dataarr.Length; i++)
            {
                if (dataarr[i] == str)
                {
                    return i + 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Maps a 1-based code back to a label. Both 0 and 1 give the first entry, -1 gives
        /// "OTHER", and codes past the end give "Cell". Example: 3 gives "HOME"; 12 checks 11 &gt;=
        /// 11 and gives "Cell".
        /// </summary>
        public virtual string GetDataType(int index)
        {
            if (dataarr == null)
            {
                dataarr = new[]
                              {
                                  "Cell", "TELEX", "HOME", "WORK", "PREF", "FAX", "FAX;WORK", "PAGER", "OTHER", "MOBILE",
                                  "HOME PAGE"
                              };
            }
            if (index - 1 >= dataarr.Length)
            {
                return "Cell";
            }
            if (index == 0)
            {
                return dataarr[0];
            }
            else if (index == -1)
                return "OTHER";
            else
                return dataarr[index - 1];
        }


        /// <summary>
        /// Same 1-based lookup for email labels: "HOME" gives 1, "WORK" gives 2, and anything else
        /// gives -1.
        /// </summary>
        public int GetEmString(string str)
        {
            if (emdataarr == null)
            {
                emdataarr = new[] {"HOME", "WORK"};
            }
            for (int i = 0; i < emdataarr.Length; i++)
            {
                if (emdataarr[i] == str)
                {
                    return i + 1;
                }
            }
            return -1;
        }


        public abstract void Import(string filelist);

        public abstract void InstallationApk(string FileName, object changeObj);

        public abstract bool Installationdriver(string DeviceFile);

        public abstract void Installationdriver(string DeviceFile, delegateDownloadEveryFile DownloadEveryFile);
        /// <summary>
        /// 判断是否为Android设备
        /// </summary>
        /// <returns></returns>
        private bool IsAndriodMoblie()
        {
            // Presence is decided entirely by the externally assigned CheckTheequipment callback.
            return CheckTheequipment(this);
        }
        /// <summary>
        /// 判断是否为Iphone设备
        /// </summary>
        /// <returns></returns>
        private bool IsIphoneMoblie()
        {
            // Linear scan comparing the iPhone service's list against usbId, not SerialNumber.
            for (int i = 0; i < IphoneService.Instance().m_list.Count; i++)
            {
                if (IphoneService.Instance().m_list[i] == usbId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Private twin of OnPropertyChanged, used by the BrandName and ConnectionState setters.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (propertyChanged != null)
            {
                propertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Drops this device's record from the service collection and clears Formingmobile before
        /// reconnecting. Connection then runs on a ThreadService worker keyed by usbId. Its boolean
        /// result is not returned to the caller, so the outcome must be seen through state or
        /// callbacks.
        /// </summary>
        public void OfflineRetry()
        {
            MobileService.m_Moblie.Remove(Formingmobile);
            Formingmobile = null;
            ThreadService<Mobile>.InstanceControl(w =>
            {
                var isok = this.Connection();
            }, this, this.usbId);
        }

        public virtual void Repair()
        {
        }

        public virtual void SetApkLoc(ApkLoc loc)
        {
        }

        public virtual void SkipSysInstall()
        {
        }

        public virtual bool StartService(string SeviceName, ref int SocketInt)
        {
            return false;
        }

        public virtual void Sysinstallation()
        {
        }

        public virtual bool UninstallApplication(string inBundleIdentifier)
        {
            return false;
        }

        public void UpdateApp(int _DowSource, AppPakInfo info)
        {
        }
        #region Property

        public bool Activation
        {
            get { return activation; }
            set { activation = value; }
        }

        public abstract ApkLoc? ApkPosition { get; set; }
        public string AndroidUsbId
        {
            get { return androidUsbId; }
            set { androidUsbId = value; }
        }

        public abstract AppPakClass AppPak { get; }

        public abstract List<AppPakInfo> AppList { get; set; }
        public string Baseband
        {
            get { return baseband; }
            set { baseband = value; }
        }
        public string BaseDevice
        {
            get { return baseDevice; }
            set { baseDevice = value; }
        }
        /// <summary>
        /// One of the two properties whose setter raises PropertyChanged; bindings to most other
        /// plain properties will not refresh on change.
        /// </summary>
        public string BrandName
        {
            get { return brandName; }
            set
            {
                brandName = value;
                NotifyPropertyChanged("BrandName");
            }
        }

        public bool IsBinData
        {
            get { return false; }
        }

        public IntPtr ClientPrt
        {
            get { return clientPrt; }
            set { clientPrt = value; }
        }
        /// <summary>
        /// Raises PropertyChanged so views bound to the connection state update whenever a subclass
        /// or service assigns it.
        /// </summary>
        public ConnectionStateEnum ConnectionState
        {
            get { return connectionState; }
            set
            {
                connectionState = value;
                NotifyPropertyChanged("ConnectionState");
            }
        }
        public abstract ConnectionMobile ConnectionMobile { get; set; }
        public string DeviceColor
        {
            get { return deviceColor; }
            set { deviceColor = value; }
        }
        public string DeviceFile
        {
            get { return deviceFile; }
            set { deviceFile = value; }
        }

        /// <summary>
        /// Created on first read, and recreated if null was assigned, so the getter never hands out
        /// null.
        /// </summary>
        public List<MobileDeviceInfo> DeviceInfoList
        {
            get
            {
                if (deviceinfoList == null)
                {
                    deviceinfoList = new List<MobileDeviceInfo>();
                }
                return deviceinfoList;
            }
            set { deviceinfoList = value; }
        }

        /// <summary>
        /// Same lazy creation as DeviceInfoList: reading it never returns null.
        /// </summary>
        public DeviceInstallation Deviceinstallation
        {
            get
            {
                if (deviceinstallation == null)
                {
                    deviceinstallation = new DeviceInstallation();
                }
                return deviceinstallation;
            }
            set { deviceinstallation = value; }
        }

        public abstract string DataUsbId { get; }

        public abstract MobileFileTool FileTool { get; set; }
        public IntPtr FilePrt
        {
            get { return filePrt; }
            set { filePrt = value; }
        }

        public FormingMobile Formingmobile
        {
            get { return formingmobile; }
            set { formingmobile = value; }
        }
        public string ICCID
        {
            get { return iCCID; }
            set { iCCID = value; }
        }
        
        public string Imei
        {
            get { return imei; }
            set { imei = value; }
        }
        public string Imsi
        {
            get { return imsi; }
            set { imsi = value; }
        }

        public IntPtr IphonePrt
        {
            get { return iphonePrt; }
            set { iphonePrt = value; }
        }

        public virtual bool IsConnection
        {
            get { return false; }
        }

        public bool IsData
        {
            get { return isData; }
            set { isData = value; }
        }

        public virtual bool IsRepair
        {
            get { return false; }
        }

        public bool IsWifi
        {
            get { return isWifi; }
            set { isWifi = value; }
        }

        public bool JailBreak
        {
            get { return _jailBreak; }
            set { _jailBreak = value; }
        }

        public string Kernel
        {
            get { return kernel; }
            set { kernel = value; }
        }

        public string Mac
        {
            get { return mac; }
            set { mac = value; }
        }

        public string Mobilephone
        {
            get { return mobilephone; }
            set { mobilephone = value; }
        }

        public string ModelName
        {
            get { return modelName; }
            set { modelName = value; }
        }

        /// <summary>
        /// Product code: Iphone gives 1, Ipad gives 2, and every other type, Android included,
        /// gives 4.
        /// </summary>
        public int ProductId
        {
            get
            {
                if (MobileType == MobileTypeEnum.Iphone)
                {
                    return 1;
                }
                else if (MobileType == MobileTypeEnum.Ipad)
                {
                    return 2;
                }
                else
                    return 4;
            }
        }

        public abstract ContactSms MobileContactSms { get; }
        /// <summary>
        /// System code: 1 for Iphone or Ipad, otherwise 4.
        /// </summary>
        public int SysmtemId
        {
            get
            {
                if (MobileType == MobileTypeEnum.Iphone || MobileType == MobileTypeEnum.Ipad)
                {
                    return 1;
                }
                else
                    return 4;
            }
        }


        public int Rawlevel
        {
            get { return rawlevel; }
            set { rawlevel = value; }
        }

        public virtual ManualResetEvent RepairWaitHandle
        {
            get { return repairWaitHandle; }
            set { repairWaitHandle = value; }
        }

        public abstract InstalRrank Rrank { get; }

        public string Resolution
        {
            get { return resolution; }
            set { resolution = value; }
        }

        public bool Root
        {
            get { return root; }
            set { root = value; }
        }

        public bool Select
        {
            get { return select; }
            set { select = value; }
        }

        public string SerialNumber
        {
            get { return serialnumber; }
            set { serialnumber = value; }
        }

        public abstract ScreensHots Screens { get; }

        public abstract void RefreshAppList();

        public abstract void Save();

        public abstract U.UsbHelp.DeviceStateEnum? State { get; }

        public string SystemVersion
        {
            get { return systemVersion; }
            set { systemVersion = value; }
        }

        /// <summary>
        /// The base returns null and ignores assignments, so only a subclass override gives a
        /// usable tool; CreateEquipment(IntPtr) depends on that.
        /// </summary>
        public virtual IphoneTool Tool
        {
            get { return null; }
            set { }
        }

        public MainUsbDevice UsbDevice
        {
            get { return usbDevice; }
            set { usbDevice = value; }
        }

        public string UsbDeviceFile
        {
            get { return usbDeviceFile; }
            set { usbDeviceFile = value; }
        }

        public string UsbId
        {
            get { return usbId; }
            set { usbId = value; }
        }

        public abstract UsbDevice IsMobile { get; }

        /// <summary>
        /// Apple devices give 2 when JailBreak is set and 1 otherwise; all other types give 4.
        /// </summary>
        public int Version_type
        {
            get
            {
                if (MobileType == MobileTypeEnum.Iphone || MobileType == MobileTypeEnum.Ipad)
                {
                    if (JailBreak)
                        return 2;
                    else
                        return 1;
                }
                else
                    return 4;
            }
        }

        public virtual int VersionNumber
        {
            get { return 0; }
        }

        public bool WebMode
        {
            get { return webMode; }
            set { webMode = value; }
        }

        public System.Threading.Thread ControlerThread;
        public Action<int> ItunesProgressUpdate;

        public U.Download.Download DevcesDownload;

        #endregion
    }
}
