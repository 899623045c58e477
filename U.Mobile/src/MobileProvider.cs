/*
 * Tracks attached phones and drives each one from detection to a connected state. start wires the
 * USB add and remove events and the iPhone callbacks to handlers that build or reuse Mobile
 * objects, add them to MobileList and raise NewsDevice. Removals go through DeleteDevice, which
 * stops the device's work, fails its pending install tasks and raises RemoveDevice. Connection
 * runs each device's setup on its own background ControlerThread: an Android path with
 * USB-debugging and driver checks, and an iPhone path through the iPhone service. Progress is
 * reported through ConnectionStateChange. Look and metricWaitHandle form a single connection slot;
 * StartConnection or ReadyConnection takes it and NotLockMobleList releases it.
 */
using System;
using System.Collections.Generic;
using U.UsbHelp;
using U.MobileTool;
using U.Thread;
using U.LoggerService;
using System.Threading;
using U.Tool;



namespace U.Mobile
{
    public class MobileProvider
    {
        /// <summary>
        /// Raised when an arrival handler announces a device. A null value means nobody is
        /// listening.
        /// </summary>
        public Action<Mobile> NewsDevice;

        /// <summary>
        /// Raised by DeleteDevice when notify is true. Whether it has a subscriber also decides if
        /// DeleteDevice runs its task and service cleanup.
        /// </summary>
        public Action<Mobile> RemoveDevice;

        /// <summary>
        /// 状态产生变化
        /// </summary>
        public Action<Mobile> ConnectionStateChange;

        /// <summary>
        /// The USB watcher singleton, obtained in start. DeleteDevice and UsbDebugRetry also use it
        /// to drop a device id.
        /// </summary>
        private UsbService usbsevice;

        /// <summary>
        /// The iPhone service singleton. Its m_evnInited flag decides which iPhone branches run in
        /// the arrival handler and in Connection.
        /// </summary>
        private IphoneService iphoensevice;

        private AsyncConrdinator NewsIphoenasync = new AsyncConrdinator();

        /// <summary>
        /// Brackets the RemoveAll over the shared MobileService device list during deletion.
        /// </summary>
        private AsyncConrdinator asyncDeleteDevice = new AsyncConrdinator();

        /// <summary>
        /// The devices currently known. Adds and removes lock on the list itself; lookups read it
        /// without a lock.
        /// </summary>
        public List<Mobile> MobileList = new List<Mobile>();

        /// <summary>
        /// 准备队列中的列表
        /// </summary>
        private List<Mobile> ReadyConnectionList;

       
        /// <summary>
        /// 是否安装了Iphone
        /// </summary>
        public bool InstalliTunes = false;


        /// <summary>
        /// Held for the whole drain loop in ReadyConnection.
        /// </summary>
        public object readyConnectionLock = new object();

        /// <summary>
        /// True while a connection holds the single slot. StartConnection and ReadyConnection set
        /// it; NotLockMobleList and RefreshMobile clear it.
        /// </summary>
        public bool Look = false;

        /// <summary>
        /// Reset when StartConnection takes the slot, so a later call waits for the slot to be
        /// freed again.
        /// </summary>
        public ManualResetEvent metricWaitHandle = new ManualResetEvent(false);

        /// <summary>
        /// Makes StartConnection callers run one at a time, so only one of them waits on
        /// metricWaitHandle.
        /// </summary>
        public object StartConnectionasync = new object();

        /// <summary>
        /// 启动服务
        /// </summary>
        public void start()
        {
                usbsevice = global::U.UsbHelp.UsbService.Instance();
            // Each call creates a new ReadyConnectionList, which drops any devices queued before.
            ReadyConnectionList = new List<Mobile>();
            // Each handler is removed before it is added, so calling start again does not
            // subscribe it twice.
            usbsevice.NewsDeviceEvent -= new UsbService.NewsDeviceHandler(usbsevice_NewsDeviceEvent);
            usbsevice.NewsDeviceEvent += new UsbService.NewsDeviceHandler(usbsevice_NewsDeviceEvent);
          
            usbsevice.RemoveDeviceEvent -= new UsbService.RemoveDeviceHandler(usbsevice_RemoveDeviceEvent);
            usbsevice.RemoveDeviceEvent += new UsbService.RemoveDeviceHandler(usbsevice_RemoveDeviceEvent);
            usbsevice.start();
            iphoensevice = IphoneService.Instance();

            // These callbacks are assigned rather than added, so they replace any set earlier.
            iphoensevice.NewsIphoen = NewsIphoenEvent;
            iphoensevice.RemoveIphoen = this.RemoveIphoenEvent;

            iphoensevice.OpenService();
            UploadDataEngine.DataHandler.getInstance().Launch();



        }
        /// <summary>
        /// 移除苹果
        /// </summary>
        /// <param name="usbId"></param>
        public void RemoveIphoenEvent(string usbId)
        {
            // Matches devices by UsbId. Deletion goes through DeleteDevice with notification, so
            // RemoveDevice listeners are told.
            for (int i = 0; i < MobileList.Count; i++)
            {
                if (MobileList[i].UsbId == usbId)
                {
                    DeleteDevice(MobileList[i]);
                }
            }
        }
        /// <summary>
        /// 新增苹果服务
        /// </summary>
        /// <param name="intprt"></param>
        void NewsIphoenEvent(IntPtr intprt,string uid)
        {
            try
            {
                // A zero handle is ignored. A device found in PullOutList by uid is reused with
                // the new handle and its file tool is marked disconnected. Otherwise a new Mobile
                // is built from the handle.
                if (intprt != IntPtr.Zero)
                {
                    Mobile mobile = GetOutDevice(uid);
                    if (mobile == null)
                    {
                        mobile = Mobile.CreateEquipment(intprt);
                    }
                    else
                    {
                        mobile.IphonePrt = intprt;
                        mobile.FileTool.IsConnected = false;
                    }
                  
                    // JailBreak is found by trying an AFC connection on the afc2 service. A reused
                    // root tool first has IsConnected reset, so the check connects again instead
                    // of reporting an old result.
                    if (mobile.RootFileTool == null)
                    {
                        mobile.RootFileTool = new IphoneMobileFileTool(mobile as IphoneMobile);
                        mobile.RootFileTool.Sname = "com.apple.afc2";
                        if (!mobile.RootFileTool.IsAFCConnectionValid())
                        {
                            mobile.JailBreak = false;
                        }
                        else
                        {
                            mobile.JailBreak = true;
                        }
                    }
                    else
                    {
                        mobile.RootFileTool.IsConnected = false;
                        if (!mobile.RootFileTool.IsAFCConnectionValid())
                        {
                            mobile.JailBreak = false;
                        }
                        else
                        {
                            mobile.JailBreak = true;
                        }
                    }

                    // Unlike the USB arrival handler, no duplicate check runs before the device is
                    // added to MobileList.
                    if (mobile != null)
                    {
                        lock (MobileList)
                        {
                            MobileList.Add(mobile);
                        }
                        // Connection calls this delegate without a null check, so it is set before
                        // the device is announced.
                        mobile.ConnectionStateChange = this.ConnectionStateChange;

                        if (this.NewsDevice != null)
                        {
                            this.NewsDevice(mobile);
                        }
                    }
                }
            }
            catch (SystemException ex)
            {
                // Only SystemException is caught and logged; other exception types go on to the
                // caller.
                ULogger.Debug("NewsIphoenEvent" + ex.Message);
            }
        }
        /// <summary>
        /// 移除
        /// </summary>
        /// <param name="intprt"></param>
        public void RemoveIphoenEvent(IntPtr intprt)
        {


            // Matches devices by native handle. A zero handle matches nothing.
            if (intprt != IntPtr.Zero)
            {
                for (int i = 0; i < MobileList.Count; i++)
                {
                    if (MobileList[i].IphonePrt == intprt)
                    {
                        DeleteDevice(MobileList[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Matches devices by exact, case-sensitive serial number. The serial match inside
        /// DeleteDevice ignores case.
        /// </summary>
        public void RemoveEvent(FormingMobile mobile)
        {
            if (mobile != null)
            {
                for (int i = 0; i < MobileList.Count; i++)
                {
                    if (MobileList[i].SerialNumber == mobile.Serialnumber)
                    {
                        DeleteDevice(MobileList[i]);
                    }

                }
            }
        }


       /// <summary>
       /// Static, so it is shared by every provider. AddPullOutList creates it on the first add;
       /// until then it is null, and GetOutDevice treats null as no match.
       /// </summary>
       public static List<Mobile> PullOutList;

        /// <summary>
        /// Returns the first device whose key equals hid, or null if none matches. The key is
        /// UsbDevice.Hid when the device has a USB record and UsbId otherwise.
        /// </summary>
        private Mobile FirstOrDefault(string hid)
        {
            for (int i = 0; i < MobileList.Count; i++)
            {
                if (MobileList[i].UsbDevice != null)
                {
                    if (MobileList[i].UsbDevice.Hid == hid)
                    {
                        return MobileList[i];

                    }
                }
                else
                {
                    if (MobileList[i].UsbId == hid)
                    {
                        return MobileList[i];
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Finds a previously unplugged device by UsbId, so a reconnect reuses the same Mobile
        /// object. Returns null when the list was never created or holds no match.
        /// </summary>
        Mobile GetOutDevice(string UsbId)
        {
            if (PullOutList != null)
            {
            for (int i = 0; i < PullOutList.Count; i++)
            {
                if (PullOutList[i].UsbId == UsbId)
                {

                    return PullOutList[i];
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// 新增USB设备
        /// </summary>
        private void usbsevice_NewsDeviceEvent(object o, global::U.UsbHelp.MainUsbDevice device)
        {
            if (device.IsPullOut == false)
            {
                Mobile _mobile = null;

                    _mobile = null;
                    // A reused device has its connection state and links cleared, so Connection
                    // treats it as not yet connected.
                    _mobile = GetOutDevice(device.Hid);

                    if (_mobile == null)
                    {
                        //识别是什么设备
                        _mobile = Mobile.CreateEquipment(device);
                    }
                    else
                    {
                        _mobile.ConnectionState = ConnectionStateEnum.NotConnection;
                        _mobile.ConnectionMobile = null;
                        _mobile.Formingmobile = null;

                    }
                    if (_mobile != null)
                    {

                        // For a non-Android device, an already initialized iPhone service is
                        // reopened and the handler returns without adding the device. Non-Android
                        // devices enter MobileList only through NewsIphoenEvent.
                        if (_mobile.MobileType != MobileTypeEnum.Android)
                        {
                            if (iphoensevice.m_evnInited)
                            {
                                iphoensevice.OpenService();
                                return;
                            }
                        }
                        else
                        {
                            _mobile.CheckTheequipment = CheckTheequipment;
                        }

                        bool isnews = false;
                        // isnews is true when no known device matches this Hid by FirstOrDefault's
                        // rule.
                        lock (MobileList)
                        {
                            //如果不存在的设备
                            Mobile mobile = FirstOrDefault(device.Hid);
                            if (mobile == null)
                            {
                                isnews = true;
                            }

                        }

                        // Only Android devices are added here. Other new devices are announced
                        // below without being added.
                        if (isnews & _mobile.MobileType == MobileTypeEnum.Android)
                        {
                            lock (MobileList)
                            {
                                MobileList.Add(_mobile);
                            }

                        }


                        if (isnews)
                        {
                            _mobile.ConnectionStateChange = this.ConnectionStateChange;

                            if (this.NewsDevice != null)
                            {
                                // An iPhone is announced only while InstalliTunes is false. Once
                                // the iTunes prompt has been raised, a new iPhone arrival is
                                // logged but not announced. Other non-Android types are always
                                // announced.
                                if (_mobile.MobileType != MobileTypeEnum.Iphone)
                                {
                                    this.NewsDevice(_mobile);
                                }
                                else
                                {
                                    if (!InstalliTunes)
                                    {
                                        this.NewsDevice(_mobile);
                                    }
                                }
                            }
                            ULogger.Debug(_mobile.ModelName + "USB接入");
                        }
                    }
            }
        }

        /// <summary>
        /// 是否有处于连接状态的设备
        /// </summary>
        /// <returns></returns>
        private bool IsSelect()
        {
            // True if any device has Select set. Connection sets Select and DisconnectAll clears
            // it.
            for (int i = 0; i < MobileList.Count; i++)
            {
                if (MobileList[i].Select == true)
                {
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Spins while the list is non-empty and Look is true, holding readyConnectionLock
        /// until another thread clears Look.
        /// </summary>
        private void ReadyConnection()
        {
            lock (readyConnectionLock)
            {
                while (ReadyConnectionList.Count > 0)
                {

                    if (this.Look == false && ReadyConnectionList.Count > 0)
                    {
                        // Takes the head of the queue and claims the slot before connecting, so
                        // queued devices connect one at a time in arrival order.
                        Mobile next = ReadyConnectionList[0];
                        ReadyConnectionList.Remove(next);
                        Look = true;

                        Connection(next);
                    }
                }
            }
        }



        /// <summary>
        /// 开始连接【单线程】
        /// </summary>
        public void StartConnection(Mobile phone)
        {
            try
            {
                lock (StartConnectionasync)
                {
                    // If the slot is held, waits until the handle is set, either by
                    // NotLockMobleList or by a failed Android debug check. Reset then closes the
                    // handle again for the next caller.
                    if (Look == true)
                    {
                        metricWaitHandle.WaitOne();
                    }
                    metricWaitHandle.Reset();


                    Look = true;

                    Connection(phone);
                }
            }
            catch (SystemException ex)
            {
                ULogger.Debug("StartConnection  方法出现错误" + ex.Message);
            }
        }


        /// <summary>
        /// 不加锁
        /// </summary>
        /// <param name="phone"></param>
        public void MmandatoryConnection(Mobile phone)
        {
            try
            {
                // Bypasses the slot: Look and metricWaitHandle are left unchanged, so this can run
                // while a StartConnection connection is in progress.
                Connection(phone);
            }
            catch (SystemException ex)
            {
                ULogger.Debug("MmandatoryConnection  方法出现错误" + ex.Message);
            }
        }

        /// <summary>
        /// 关闭全部连接
        /// </summary>
        public void DisconnectAll()
        {
            // Clears Select, closes each device's connection and stops its background task, which
            // is keyed by UsbId. The devices stay in MobileList.
            foreach (var item in MobileList)
            {
                item.Select = false;
                item.CloseConnection();

                ThreadService<Mobile>.StopTask(item.UsbId);

            }
        }



        /// <summary>
        /// 切换设备
        /// </summary>
        /// <param name="Hid"></param>
        public bool SwitchingMobile(string Hid)
        {
            //主线程加载太慢
            ThreadService<MobileProvider>.Instance((MobileProvider ss) =>
            {
                // Runs on a worker thread. The target's install tasks are suspended and saved
                // before every device is disconnected and the target is reconnected. Nothing
                // happens if Hid is unknown.
                Mobile _mobile = FirstOrDefault(Hid);
                if (_mobile != null)
                {
                    AppInstalTaskTool.Instance(_mobile).SuspendedAll();
                    AppInstalTaskTool.Instance(_mobile).SaveTask();
                    DisconnectAll();
                    Connection(_mobile);

                }
            }, this, "切换设备");
            // Returns true at once, before the worker has finished or even found the device.
            return true;
        }

        /// <summary>
        /// 强制安装设备
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="DownloadEveryFile"></param>
        public void ForcedInstall(Mobile phone, delegateDownloadEveryFile DownloadEveryFile)
        {

            // Installs the driver from DeviceFile, then deletes the device with notification,
            // which removes it from MobileList.
            phone.Installationdriver(phone.DeviceFile, DownloadEveryFile);
            DeleteDevice(phone);
        }



        /// <summary>
        /// Result of UsbDebugging. UsbDbug means debugging could not be confirmed, NotDrive means a
        /// driver is missing, and Yes means the device reports a state.
        /// </summary>
        public enum UsbDebug
        {
            UsbDbug,
            NotDrive,
            Yes

        }

        private UsbDebug UsbDebugging(Mobile phone)
        {
            try
            {
                // Polling runs only when the device has no State yet and the caller is the
                // device's own control thread. In every other case the answer is Yes at once.
                if (phone.State == null && System.Threading.Thread.CurrentThread.Equals(phone.ControlerThread))
                {

                    // Runs up to seven rounds, sleeping 1.5 s after each round that still has no
                    // State (at most 7 × 1.5 = 10.5 s). Each round first refreshes the device
                    // installation list. If State never appears, the result is UsbDbug.
                    for (int i = 0; i < 7; i++)
                    {
                        UsbHelp.DeviceInstallation.Instance().refrush();
                        // Only in the fourth round: if UsbId does not contain AndroidUsbId
                        // (ignoring case), the adb paths are queried. A missing path means
                        // NotDrive. A found path rebuilds Hid from the old PerId, derives a new
                        // PerId from that Hid, and rebuilds UsbId from the new PerId.
                        if (i == 3)
                        {
                            if (!string.IsNullOrEmpty(phone.AndroidUsbId))
                            {
                                if (phone.UsbId.ToLower().IndexOf(phone.AndroidUsbId.ToLower()) == -1)
                                {
                                    UsbPath.Instance().QueryAllAdbPath();
                                    if (string.IsNullOrEmpty(UsbPath.Instance().GetPathName("USB\\" + phone.AndroidUsbId)))
                                    {

                                        ULogger.Debug("另外驱动安装驱动" + phone.DeviceFile);
                                        return UsbDebug.NotDrive;
                                    }
                                    else
                                    {
                                        ULogger.Debug("有ID" + UsbPath.Instance().GetPathName("USB\\" + phone.AndroidUsbId));
                                        phone.UsbDevice.Hid = "USB\\" + phone.AndroidUsbId + "\\" + phone.UsbDevice.PerId;

                                        phone.UsbDevice.PerId = DeviceFunction.GetParentIdPrefix(phone.UsbDevice.Hid);

                                        phone.UsbId = "USB\\" + phone.AndroidUsbId + "\\" + phone.UsbDevice.PerId;


                                    }
                                }
                            }
                        }

                        ULogger.Debug("正在尝试获取安卓的硬件ID" + phone.UsbDevice.PerId);
                        // An empty parent id prefix leaves PerId unchanged.
                        string id = DeviceFunction.GetParentIdPrefix(phone.UsbDevice.Hid);
                        ULogger.Debug("ID" + id);
                        if (id != string.Empty)
                        {
                            phone.UsbDevice.PerId = id;
                        }


                        // If the USB lookup fails but an AndroidUsbId is known, polling simply
                        // continues.
                        if (DeviceFunction.GetUsbList(phone.UsbDevice) == null)
                        {

                            // With no Android ID the device cannot be retried, so it is put on the
                            // ignore list and removed on a separate thread.
                            if (string.IsNullOrEmpty(phone.AndroidUsbId))
                            {
                                usbsevice.NotList.Add(phone.UsbDevice.Hid);

                                // Because the deletion runs on another thread, DeleteDevice sees a
                                // different current thread and aborts this control thread.
                                ThreadService<Mobile>.Instance((ss) =>
                                {
                                    DeleteDevice(phone);
                                }, null, "停止线程");

                                return UsbDebug.UsbDbug;
                            }
                        }

                        if (phone.State != null)
                        {
                            return UsbDebug.Yes;
                        }
                        else
                        {


                            System.Threading.Thread.Sleep(1500);
                        }
                    }
                    return UsbDebug.UsbDbug;

                }
                else
                {
                    return UsbDebug.Yes;
                }
            }
            catch (SystemException ex)
            {
                // Any SystemException during polling is logged and treated as debugging not
                // enabled.
                ULogger.Error("UsbDebugging" + ex.Message);
                return UsbDebug.UsbDbug;
            }
        }



        public void Connection(Mobile phone)
        {
            try
            {

                ParameterizedThreadStart start = null;

                string Url = "http://dl.driverhub.example/qudong";
                // Select is set even when the device is already connected.
                phone.Select = true;

                // An already connected device just reports YesConnection again. Otherwise setup
                // runs on a new control thread.
                if (phone.ConnectionState != ConnectionStateEnum.YesConnection)
                {
                    // Android devices report ReadyConnection right away. iPhones report it later,
                    // after the service check.
                    if (phone.MobileType == MobileTypeEnum.Android)
                    {
                        phone.ConnectionState = ConnectionStateEnum.ReadyConnection;
                        phone.ConnectionStateChange(phone);
                    }
                    //启动线程
                    if (phone.ControlerThread != null)
                    {
                        // Blocks the caller, checking once a second, until any earlier control
                        // thread has ended. This keeps a device from ever having two control
                        // threads.
                        while (phone.ControlerThread.IsAlive)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        phone.ControlerThread = null;
                    }
                    if (phone.ControlerThread == null)
                    {
                        phone.ControlerThread = new System.Threading.Thread(start ?? (start = (ar) =>
                        {

                            // The body runs only on the thread stored in ControlerThread. If the
                            // field is replaced or cleared before the thread starts, the thread
                            // exits without doing anything.
                            if (System.Threading.Thread.CurrentThread.Equals(phone.ControlerThread))
                            {
                                if (phone.MobileType == MobileTypeEnum.Android)
                                {
                                    UsbDebug usbDebug = UsbDebugging(phone);

                                    // Only the UsbDbug outcome releases the slot, through Look and
                                    // the wait handle, so the next device can connect. The
                                    // NotDrive, connect and driver-install outcomes leave the slot
                                    // held here.
                                    if (usbDebug == UsbDebug.UsbDbug)
                                    {
                                        ULogger.Debug("连接过程未打开调试");

                                        phone.ConnectionState = ConnectionStateEnum.UsbDebugging;
                                        metricWaitHandle.Set();
                                        NotLockMobleList();

                                        phone.ConnectionStateChange(phone);

                                    }
                                    else if (usbDebug == UsbDebug.NotDrive)
                                    {
                                        //这里表明没有驱动需要安装

                                        ULogger.Debug("安装驱动");

                                        phone.ConnectionState = ConnectionStateEnum.NotDrive;
                                        phone.ConnectionStateChange(phone);
                                    }
                                    else if (phone.State == DeviceStateEnum.Yes & phone.State != null)
                                    {
                                        ULogger.Debug("已经安装驱动，继续连接");
                                        phone.Connection();



                                    }
                                    else
                                    {
                                        ULogger.Debug("安装驱动");
                                        // Applies when a base driver is known and the driver file
                                        // name contains .exe or .msi. A name without .inf is first
                                        // saved in the EXE fields. DeviceFile then switches to a
                                        // WinUSB zip chosen by OS bitness, and the name becomes
                                        // android_winusb.inf.
                                        if (!string.IsNullOrEmpty(phone.BaseDevice))
                                        {
                                            if (phone.DeviceFileName.ToLower().IndexOf(".exe") != -1 || phone.DeviceFileName.ToLower().IndexOf(".msi") != -1)
                                            {
                                                if (phone.DeviceFileName.ToLower().IndexOf(".inf") == -1)
                                                {
                                                    phone.DeviceFileNameEXE = phone.DeviceFileName;
                                                    phone.DeviceFileExe = phone.DeviceFile;
                                                }




                                                // For example, a 32-bit OS gets the 32.zip archive
                                                // and any other bitness gets 64.zip.
                                                if (UTool.OSBit == 32)
                                                {

                                                    phone.DeviceFile = Url + "/32.zip";
                                                }
                                                else
                                                {
                                                    phone.DeviceFile = Url + "/64.zip";
                                                }

                                                phone.DeviceFileName = "android_winusb.inf";
                                            }

                                        }



                                        //这里表明没有驱动需要安装

                                        phone.ConnectionState = ConnectionStateEnum.NotDrive;
                                        phone.ConnectionStateChange(phone);

                                    }
                                }
                                else
                                {
                                    // iPhone path. Once the service initializes, a device with a
                                    // native handle is connected, and one without a handle is
                                    // deleted without notification, so it stays in MobileList. In
                                    // both cases the slot is then released.
                                    iphoensevice.Load();

                                    if (iphoensevice.m_evnInited)
                                    {
                                        if (phone.IphonePrt != IntPtr.Zero)
                                        {
                                            phone.ConnectionState = ConnectionStateEnum.ReadyConnection;
                                            phone.ConnectionStateChange(phone);
                                            phone.Connection();
                                        }
                                        else
                                        {
                                           
                                            DeleteDevice(phone,false);
                                        }
                                        NotLockMobleList();
                                    }
                                    else
                                    {
                                        // When the service is not initialized, the first iPhone
                                        // reports ReadyConnection and then NotiTunes, and sets
                                        // InstalliTunes. Any later iPhone is deleted with
                                        // notification while InstalliTunes stays set. Only the
                                        // deletion branch releases the slot, through DeleteDevice.
                                        if (!InstalliTunes)
                                        {

                                            phone.ConnectionState = ConnectionStateEnum.ReadyConnection;
                                            phone.ConnectionStateChange(phone);

                                            InstalliTunes = true;
                                            phone.ConnectionState = ConnectionStateEnum.NotiTunes;
                                            phone.ConnectionStateChange(phone);

                                        }
                                        else
                                        {
                                            
                                            DeleteDevice(phone);
                                        }
                                    }

                                }
                            }


                        }));

                        // A background thread, so it does not keep the process alive.
                        phone.ControlerThread.IsBackground = true;
                        phone.ControlerThread.Start();

                    }
                }
                else
                {
                    phone.ConnectionState = ConnectionStateEnum.YesConnection;
                    phone.ConnectionStateChange(phone);
                }
            
            }
            catch (SystemException ex)
            {
                // Only exceptions raised while starting the thread are caught here. Exceptions
                // inside the thread body are not.
                ULogger.Debug("Connection方法出现错误" + ex.Message);
            }

        }



        public void NotLockMobleList()
        {
            // Frees the connection slot: clearing Look lets ReadyConnection take the next device,
            // and setting the handle wakes a waiting StartConnection.
            Look = false;
            metricWaitHandle.Set();
        }



        /// <summary>
        /// 删除设备
        /// </summary>
        /// <param name="phone"></param>
        private void DeleteDevice(Mobile phone)
        {
            // The default deletion notifies listeners, removes the device from MobileList and
            // releases the slot.
            DeleteDevice(phone, true);
        }

        public bool iTunesSuccessfulInstallation(Mobile m)
        {
          // Releases the slot that was held since the NotiTunes report, then retries the iPhone
          // service.
          NotLockMobleList();
            return OpenIphoneSevice(m);
        }

        public bool OpenIphoneSevice(Mobile phone)
        {
            // iTunesFolder is cleared before Load. On success, OpenService runs on a worker thread
            // and true is returned without waiting for it.
            UTool.iTunesFolder = string.Empty;
            iphoensevice.Load();
            if (iphoensevice.m_evnInited)
            {
                ThreadService<Mobile>.InstanceControl((ar) =>
                {
                    iphoensevice.OpenService();

                }, null, string.Empty);
                return true;
            }
            else
            {


                return false;
            }

        }

        public bool LoadIphoneSevice(Mobile phone)
        {
            // Unlike OpenIphoneSevice, this calls OpenService right away even when initialization
            // failed, and returns the init flag as it stands afterwards.
            UTool.iTunesFolder = string.Empty;
            iphoensevice.Load();
            iphoensevice.OpenService();

            return iphoensevice.m_evnInited;
        }
        public void UsbDebugRetry(Mobile mobile)
        {
            // Drops the id from the USB service and deletes the device without notification, so it
            // stays in MobileList.
            usbsevice.DeleteDevice(mobile.UsbId);
            DeleteDevice(mobile, false);
        }

        /// <summary>
        /// 删除设备
        /// </summary>
        /// <param name="phone"></param>
        /// <param name="notify">是否回调</param>
        private void DeleteDevice(Mobile phone, bool notify)
        {

            try
            {
                // Deleting any iPhone clears InstalliTunes, so a later iPhone can raise the iTunes
                // prompt again.
                if (phone is IphoneMobile)
                {
                    InstalliTunes = false;
                }
                
               // Every deletion clears the shared MobileService instance, whichever device is
               // removed.
               MobileService.mobileservice = null;
                phone.ConnectionState = ConnectionStateEnum.TemporaryDisconnection;
                if (phone.ControlerThread != null)
                {
                    // Called from the device's own control thread, that thread is not aborted: it
                    // ends by returning after this call.
                    if (phone.ControlerThread != System.Threading.Thread.CurrentThread)
                        phone.ControlerThread.Abort();
                    phone.ControlerThread = null;
                }
                // notify controls only the list removal, the RemoveDevice event and the release of
                // the slot. Stopping the device's task and closing its connection happen either
                // way.
                if (notify)
                {
                    lock (MobileList)
                    {

                        MobileList.Remove(phone);
                    }

                    if (this.RemoveDevice != null)
                    {
                        this.RemoveDevice(phone);
                    }
                    // A failure while releasing the slot is logged and does not stop the rest of
                    // the deletion.
                    try
                    {
                        NotLockMobleList();
                    }
                    catch (SystemException ex)
                    {

                        ULogger.Error("NotLockMobleList出错" + ex.Message);
                    }


                }
                ThreadService<Mobile>.StopTask(phone.UsbId);

                phone.CloseConnection();
                // Depends on a RemoveDevice subscriber rather than on notify, so unwired use skips
                // the cleanup below.
                if (RemoveDevice != null)
                {
                    AppInstalTaskTool InstallTaks = AppInstalTaskTool.Instance(phone);
                    // The task tool is detached from the device before its tasks are marked
                    // failed.
                    InstallTaks.mobile = null;
                    lock (InstallTaks)
                    {
                        // Tasks that are started, ready to start or at the DownLoad stage get
                        // IsFor cleared, a removal message and Failure status. Downloaded or
                        // downloading tasks are only marked Failure. A 10 ms sleep comes before
                        // each status change.
                        for (int i = 0; i < InstallTaks.TaskList.Count; i++)
                        {
                            if (InstallTaks.TaskList[i].Status == InstallationState.Start || InstallTaks.TaskList[i].Status == InstallationState.ReadyStart || InstallTaks.TaskList[i].Status == InstallationState.DownLoad)
                            {

                                InstallTaks.TaskList[i].IsFor = false;
                                InstallTaks.TaskList[i].FailureText = "安装失败，设备已拔出";
                                System.Threading.Thread.Sleep(10);
                                InstallTaks.TaskList[i].Status = InstallationState.Failure;

                            }
                            else if (InstallTaks.TaskList[i].Status == InstallationState.Downloaded || InstallTaks.TaskList[i].Status == InstallationState.Downloading)
                            {
                                System.Threading.Thread.Sleep(10);
                                InstallTaks.TaskList[i].Status = InstallationState.Failure;
                            }
                        }
                    }

                    phone.IdsDevice = false;

                    asyncDeleteDevice.Enter();
                    try
                    {
                        // Removes entries whose serial number matches case-insensitively. Entries
                        // with a null serial are kept.
                        MobileService.m_Moblie.RemoveAll((FormingMobile com) =>
                        {
                            if (com.Serialnumber != null)
                            {
                                if (com.Serialnumber.ToLower() == phone.SerialNumber.ToLower())
                                {
                                    return true;
                                }
                            }
                            return false;
                        });
                    }
                    finally
                    {
                        asyncDeleteDevice.Leave();
                    }

                    if (IphoneService.Instance().m_list != null)
                    {
                        // The iPhone service's list is cleared by UsbId, the same key the USB
                        // service uses on the next line.
                        IphoneService.Instance().m_list.Remove(phone.UsbId);
                    }
                    usbsevice.DeleteDevice(phone.UsbId);
                    ULogger.Debug("后执行");


                    phone = null;
                }
            }
            catch (SystemException ex)
            {
                ULogger.Error("DeleteDevice" + ex.Message);
            }
        }


        private bool CheckTheequipment(Mobile mobile)
        {
            // Returns true when MobileList is not empty and FirstOrDefault finds a device for
            // mobile.UsbId. The result does not depend on i.
            for (int i = 0; i < MobileList.Count; i++)
            {
                if (FirstOrDefault(mobile.UsbId) != null)
                {
                    return true;
                }
            }
            return false;
        }

        public static void AddPullOutList(Mobile mobile)
        {
            // The list is created before locking because lock needs a non-null object.
            if (PullOutList == null)
            {
                PullOutList = new List<Mobile>();

            }

            lock (PullOutList)
            {
                if (PullOutList == null)
                {
                    PullOutList = new List<Mobile>();

                    PullOutList.Add(mobile);
                    return;
                }
                else
                {
                    //判断是否存在
                    for (int i = 0; i < PullOutList.Count; i++)
                    {
                        // A device whose UsbId is already listed is not added again, so the first
                        // object stored for an id is the one reused.
                        if (PullOutList[i].UsbId == mobile.UsbId)
                        {
                            return;
                        }
                    }

                    PullOutList.Add(mobile);
                    return;

                }

            }
        }

        /// <summary>
        /// 刷新设备
        /// </summary>
        public void RefreshMobile()
        {
            // Deletes every device, resets the slot and rescans USB; the loop runs backwards
            // because each delete removes the device from the list.
            ThreadService<Mobile>.Instance((ar) =>
            {
                for (int i = MobileList.Count - 1; i >= 0; i--)
                {
                    DeleteDevice(MobileList[i]);
                }
                // Look is cleared once every device is deleted, so the next connection can proceed
                // even if no deletion released the slot.
                this.Look = false;
                UsbHelp.UsbService.Instance().RefreshUsb();
                // The shared MobileService device list is emptied after the USB rescan is
                // requested.
                MobileTool.MobileService.m_Moblie.Clear();


                GC.Collect();
            }, null, "刷新设备");

        }

        /// <summary>
        /// 移除USB设备
        /// </summary>
        private void usbsevice_RemoveDeviceEvent(object o, global::U.UsbHelp.MainUsbDevice device)
        {

            // Finds the device by Hid, or by UsbId when it has no USB record, and deletes it with
            // notification. Unknown devices are ignored.
            Mobile _mobile = FirstOrDefault(device.Hid);

            if (_mobile != null)
            {
                DeleteDevice(_mobile);
            }

        }
    }
}
