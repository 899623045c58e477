/*
 * Drives one Android phone from USB detection to a working helper-app session and then serves app
 * lists, disk usage and contact import from it. Connection() polls every 2 s for up to 120 s,
 * using SetForming to match the USB device to an adb entry. Once matched, it starts DaemonApp's
 * background thread. That thread starts or installs the helper APK through Startservice, reads the
 * phone's info over the forwarded ConnectionMobile, fills the device properties, and records the
 * outcome in IsDemon before setting metricWaitHandle. RefreshAppList and DiskUsage block on that
 * handle until the handshake ends. CloseConnection tears the session down and swaps in a fresh
 * unsignalled handle for the next one. Helper objects for files, contacts, installs, screenshots
 * and app packages are created on first read and are given this phone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using U.MobileTool;
using System.Threading;
using System.Xml;
using System.Management;
using U.UsbHelp;
using U.Tool;
using Thought.vCards;
using U.LoggerService;
using System.IO;
using U.Thread;
using U.Program;

namespace U.Mobile
{
     /// <summary>
     /// Android implementation of Mobile; an instance serves one phone across repeated connect and
     /// close cycles, so fields reset in CloseConnection must be rebuilt by the next Connection.
     /// </summary>
     public class AndriodMobile: Mobile
    {
        /// <summary>
        /// Gate between the handshake thread and the data loaders; it is set when DaemonApp's
        /// thread finishes, succeeds or fails, and IsDemon tells waiters which outcome they got.
        /// </summary>
        private ManualResetEvent metricWaitHandle = new ManualResetEvent(false);

        /// <summary>
        /// Shared service whose StartAndroid is called on every SetForming attempt and whose
        /// m_Moblie list holds the adb entries matched against this phone.
        /// </summary>
        private MobileService mobileservice = MobileService.Instance();

        /// <summary>
        /// Serializes RefreshAppList, including its wait on metricWaitHandle.
        /// </summary>
        private object appListLock = new object();


        /// <summary>
        /// Used only when no adb entry matches, to look up an adb path for this UsbId and read the
        /// serial number from it.
        /// </summary>
        UsbPath adbpath = UsbPath.Instance();

        /// <summary>
        /// Cached disk report; an empty string means not computed yet. DiskUsage fills it and
        /// CloseConnection clears it.
        /// </summary>
        private string DiskString=string.Empty;
        private ApkLoc? apkPosition;


        /// <summary>
        /// Installed-app list; null means the next RefreshAppList must fetch the full list from the
        /// phone rather than reconcile.
        /// </summary>
        private List<AppPakInfo> appList;


        /// <summary>
        /// Resolved once per instance; while it is non-empty SetForming does not query adb paths
        /// again.
        /// </summary>
        private string AdbPath;
        public object applistobj = new object();
        /// <summary>
        /// True while a RefreshAppList load is in progress; a concurrent call that sees it returns
        /// without doing anything.
        /// </summary>
        private bool isappload;

        public bool IsCard;



        /// <summary>
        /// Handshake outcome read by the loaders: 0 while DaemonApp is still running, 1 once it has
        /// ended, 2 on the empty-list path in RefreshAppList.
        /// </summary>
        public int IsDemon = 0;

        /// <summary>
        /// Result of the last AndriodTool.Startservice call; when it is still false after
        /// Startservice, DaemonApp reinstalls the helper APK.
        /// </summary>
        private bool isStartservice;


        private Boolean ToConnection = false;


        /// <summary>
        /// Handshake thread; code inside it compares CurrentThread to this field, so a thread that
        /// has been replaced or cleared by CloseConnection stops early and does not signal.
        /// </summary>
        private System.Threading.Thread DaemonThread;


        private AndriodMobileFileTool fileTool;



        private InstalRrank rrank;


        AppPakClass appPak;
        /// <summary>
        /// Download tied to this phone; CloseConnection suspends it if it is still downloading.
        /// </summary>
        public U.Download.Download DevcesDownload;

        /// <summary>
        /// Created on first read with an empty second argument, and kept until the instance is
        /// discarded.
        /// </summary>
        public override AppPakClass AppPak
        {
            get
            {
                if (appPak == null)
                {
                    appPak = new AndriodAppPakClass(this, string.Empty);
                }
                return appPak;
            }
        }


        /// <summary>
        /// Stores the value only; SetApkLoc also pushes the location to the phone.
        /// </summary>
        public override U.MobileTool.ApkLoc? ApkPosition
        {
            get { return apkPosition; }
            set
            {
                apkPosition = value;
                

            }
        }

        public override List<AppPakInfo> AppList
        {
            get { return appList; }
            set { appList = value; }
        }


        ConnectionMobile connectionMobile;
        /// <summary>
        /// Reading this property has side effects: an "offline" connection raises the Offline state
        /// change and reads as null, and an "open" one is re-forwarded before being returned. Each
        /// read of an offline connection fires the event again.
        /// </summary>
        public override U.MobileTool.ConnectionMobile ConnectionMobile
        {
            get
            {
                if (connectionMobile == null)
                {
                    return null;
                }
                else if (connectionMobile.errstring == "offline")
                {
                    ConnectionState = ConnectionStateEnum.Offline;
                    ULogger.Debug("设备离线委托");

                    ConnectionStateChange(this);
                    
                    return null;
                }
                else if (connectionMobile.errstring == "open")
                {
                    connectionMobile = AndriodTool.Instance().Forward(Formingmobile);
                    return connectionMobile;
                }
                else
                {
                    return connectionMobile;
                }


            }
            set { connectionMobile = value; }
        }

        /// <summary>
        /// MD5 of UsbId, so the same phone always maps to the same key.
        /// </summary>
        public override string DataUsbId
        {
            get
            {
                return UTool.md5(UsbId);
            }
        }

        /// <summary>
        /// The setter only accepts null, which drops the tool so the next read builds a new one;
        /// non-null values are ignored.
        /// </summary>
        public override MobileFileTool FileTool
        {
            get
            {
                if (fileTool == null)
                    fileTool = new AndriodMobileFileTool(this);
                return fileTool;
            }
            set
            {
                if (value == null)
                {
                    fileTool = null;
                }
            }
        }

        /// <summary>
        /// Reads ConnectionMobile twice, so its getter's side effects can run twice per call.
        /// </summary>
        public override bool IsConnection
        {

            get
            {
                if (ConnectionMobile != null)
                    return ConnectionMobile.Check;
                return false;
            }
        }
        /// <summary>
        /// 判断USB是否是安卓手机
        /// </summary>
        public override UsbDevice IsMobile
        {
            // Rescans UsbDevice.SubList on every read and returns the first entry whose
            // CompatibleId passes check_is_adb, or null when none does.
            get
            {
                foreach (UsbDevice ud in UsbDevice.SubList)
                {
                    if (check_is_adb(ud.CompatibleId))
                    {
                        return ud;
                    }
                }
                return null;
            }

        }

        private ContactSms mobileContactSms;
        /// <summary>
        /// Created on first read and bound to this phone.
        /// </summary>
        public override ContactSms MobileContactSms
        {
            get
            {
                if (mobileContactSms == null)
                {
                    mobileContactSms = new AndriodContactSms(this);
                }

                return mobileContactSms;
            }
        }

        /// <summary>
        /// Install queue, created on first read and bound to this phone.
        /// </summary>
        public override InstalRrank Rrank
        {
            get
            {

                if (rrank == null)
                    rrank = new AndriodInstalRrank(this);
                return rrank;
            }
        }

        private ScreensHots screens;
        /// <summary>
        /// Created on first read; CloseConnection calls Closed on it.
        /// </summary>
        public override ScreensHots Screens
        {
            get
            {
                if (screens == null)
                    screens = new AndriodScreensHots(this);
                return screens;
            }
        }

        private DeviceStateEnum? state;
        /// <summary>
        /// Each read refreshes the device's instance id and re-checks the driver state. Before
        /// IdsDevice is set, NotInstalled or Installing is re-checked up to three times with a 500
        /// ms pause. If every check says NotInstalled, the property checks at retries 0, 1, 2 and
        /// 3, sleeps 1.5 s in total, and returns NotInstalled. Returns null when no adb USB device
        /// is present.
        /// </summary>
        public override DeviceStateEnum? State
        {
            get
            {

                int retries = 0;
                while (true)
                {
                    UsbDevice device = IsMobile;
                    if (device == null)
                    {
                        return null;
                    }
                    else
                    {
                        // Points the installer at the current device and gives it a fresh instance
                        // id from UsbDevice.PerId before CheckDevice runs.
                        Deviceinstallation.device = device;
                        Deviceinstallation.device.Instance_id = DeviceFunction.GetNewsInstanceIdNews(UsbDevice.PerId);
                        state = Deviceinstallation.CheckDevice();
                        if ((state == DeviceStateEnum.NotInstalled || state == DeviceStateEnum.Installing) && retries <= 2 && !IdsDevice)
                        {
                            System.Threading.Thread.Sleep(500);
                            retries++;
                        }
                        else
                        {

                            break;
                        }
                    }
                }
                // Only the first read after construction gets the retry window; later reads check
                // once.
                IdsDevice = true;
                return state;
            }
        }




        /// <summary>
        /// Tears down the session and resets per-session state so a later Connection starts clean.
        /// The Rrank, Screens, FileTool and AppPak getters create their objects on demand, so these
        /// null checks also create them when absent.
        /// </summary>
        public override void CloseConnection()
        {
            // Marks the adb entry as released before the connection closes.
            if (Formingmobile!=null)
              Formingmobile.IsOut = true;
            if (ConnectionMobile != null)
            {
                ConnectionMobile.CloseConnection();
            }
            if (DaemonThread != null)
            {
                // Aborting and clearing DaemonThread means the aborted thread's finally block no
                // longer matches and does not signal; the handle is set further down instead.
                DaemonThread.Abort();
                DaemonThread = null;
            }

            isappload = false;
            if (Deviceinstallation != null)
                Deviceinstallation.refrush();
            if(this.Rrank !=null)
            Rrank.ClearRrandk();
            if (this.Theheartbeat != null)
                Theheartbeat.Stop();
            if (this.Screens != null)
                Screens.Closed();
            if (this.FileTool != null)
            {
                FileTool = null;
            }
            if (AppPak != null)
            {
                if (AppPak.Rlist != null)
                {
                    // Each pending item in Rlist is reported through DeleteFailure before the list
                    // is emptied, so listeners learn it will not complete.
                    for (int i = 0; i < AppPak.Rlist.Count; i++)
                    {
                        if (AppPak.DeleteFailure != null)
                            AppPak.DeleteFailure(AppPak.Rlist[i]);
                    }
                    AppPak.Rlist.Clear();
                }
            }

            if (DevcesDownload != null)
            {
                if (DevcesDownload.State == U.Download.DownloadState.Download)
                {
                    DevcesDownload.Suspended();
                }
            }

            if (Rrank != null)
            {
                Rrank.ClearRrandk();
            }

            // Forces the next RefreshAppList to fetch a full list rather than reconcile against
            // stale data.
            appList = null;

            if (AppPak != null)
            {
                AppPak.IsLoad = false;
            }


            IsDemon = 0;
            // Callers still waiting on this session's handle are released; a new unsignalled
            // handle makes the next session's disk and app loads wait for the next handshake.
            metricWaitHandle.Set();
            metricWaitHandle = new ManualResetEvent(false);
            IsDisk = false;
            DiskString = string.Empty;
        }

        /// <summary>
        /// Returns false on timeout, offline or failure. Returns true once the handshake thread has
        /// been started, or when a driver problem has been reported as NotDrive. Retries every 2 s
        /// for as long as the serial number cannot be resolved.
        /// </summary>
        public override bool Connection()
        {
            try
            {
                DateTime dttimer = DateTime.Now;
                TimeSpan usetime = new TimeSpan();

                while (true)
                {
                    DateTime dtspan = DateTime.Now;
                    usetime = new TimeSpan(dtspan.Ticks - dttimer.Ticks);
                    // About 60 attempts fit in the 120 s window at one attempt per 2 s sleep.
                    if (usetime.TotalSeconds > 120)
                    {
                        ConnectionState = ConnectionStateEnum.ConnectionFailure;
                        ConnectionStateChange(this);
                        Select = false;
                        return false;
                    }
                    else
                    {
                        // Tries to bind Formingmobile to an adb entry; on success
                        // SerialnumberUsbId follows that entry's UsbId.
                        SetForming();
                        if (this.Formingmobile != null)
                        {
                            this.SerialnumberUsbId = this.Formingmobile.UsbId;
                        }
                        if (this.Formingmobile != null)
                        {
                            if (this.Formingmobile.IsOffline)
                            {
                                ULogger.Debug("设备离线");
                                this.Select = false;
                                this.ConnectionState = ConnectionStateEnum.Offline;
                                this.ConnectionStateChange(this);
                                return false;
                            }

                            this.ConnectionState = ConnectionStateEnum.YesConnection;
                            this.ConnectionStateChange(this);

                            // The 3 s heartbeat timer is built once per instance and restarted on
                            // each connection; CloseConnection stops it.
                            if (this.Theheartbeat == null)
                            {
                                this.Theheartbeat = new System.Timers.Timer(3000.0);
                                this.Theheartbeat.Elapsed +=
                                    new System.Timers.ElapsedEventHandler(this.Theheartbeat_Elapsed);
                            }

                            if (this.Theheartbeat.Enabled == false)
                            {
                                this.Theheartbeat.Start();
                            }


                            try
                            {
                                // DaemonApp only starts the thread, so true here means the
                                // handshake has begun, not that it has finished. Its result
                                // arrives later through state events and metricWaitHandle.
                                DaemonApp();
                                return true;
                            }
                            catch (System.SystemException ex)
                            {
                                ULogger.Debug("Connection" + ex.Message);
                                // An exception whose message contains "线程" is only logged; any
                                // other exception marks ConnectionFailure and deselects the phone.
                                if (ex.Message.IndexOf("线程") == -1)
                                {
                                    this.ConnectionState = ConnectionStateEnum.ConnectionFailure;
                                    this.Select = false;
                                    this.ConnectionStateChange(this);
                                }
                                ULogger.Debug("手机信息获取失败");
                                return false;

                            }

                        }
                        else
                        {
                            // No adb entry but a known driver state means the phone is visible on
                            // USB without a working driver.
                            if (this.State != DeviceStateEnum.Unknown)
                            {
                                if (!string.IsNullOrEmpty(BaseDevice))
                                {
                                    // When the configured driver file is an .exe or .msi, it is
                                    // replaced by a zip chosen by OS bitness (32 or 64) plus the
                                    // inf name android_winusb.inf.
                                    if (DeviceFileName.ToLower().IndexOf(".exe") != -1 || DeviceFileName.ToLower().IndexOf(".msi") != -1)
                                    {
                                        string Uri = "http://driver.example:8080/";
                                        if (UTool.OSBit == 32)
                                        {
                                            DeviceFile = Uri + "/32.zip";
                                        }
                                        else
                                        {
                                            DeviceFile = Uri + "/64.zip";
                                        }
                                        DeviceFileName = "android_winusb.inf";
                                    }
                                }
                                this.ConnectionState = ConnectionStateEnum.NotDrive;
                                this.ConnectionStateChange(this);
                                ULogger.Debug("在检测过程中，发现未安装驱动，继续安装" + State.ToString());
                                // Returns true so the caller treats the phone as handled; the
                                // driver install follows through Installationdriver.
                                return true;
                            }
                            else
                            {
                                // An Unknown state means the adb serial is not resolved yet, so
                                // the loop sleeps and tries again.
                                ToConnection = true;
                                ULogger.Debug("没有实别出ADB的序列号，重新加载,当前序列号" +        
                                   this.SerialNumber);
                            }
                        }
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            }
            catch (System.SystemException se)
            {
                // Same rule as the inner catch: an exception mentioning "线程" leaves the state as
                // it is.
                if (se.Message.IndexOf("线程") == -1)
                {
                    this.ConnectionState = ConnectionStateEnum.ConnectionFailure;
                    this.ConnectionStateChange(this);
                    this.Select = false;
                   
                }
                ULogger.Debug("Connection错误" +  se.Message);
                return false;
            }

        }

        /// <summary>
        /// Builds the handshake thread only when DaemonThread is null; CloseConnection clears it so
        /// the next session gets a fresh thread.
        /// </summary>
        public override void DaemonApp()
        {

            if (DaemonThread == null)
            {
                DaemonThread = new System.Threading.Thread(delegate(object ar)
                {
                    #region
                    try
                    {
                        // Guards against a stale thread doing any work once DaemonThread points
                        // elsewhere.
                        if (!System.Threading.Thread.CurrentThread.Equals(DaemonThread))
                            return;
                        // The install location starts as internal memory; only newer SDKs switch
                        // it to auto below.
                        AndriodTool.Instance().SetApkLoc(Formingmobile, ApkLoc.Memory);
                        this.ApkPosition = ApkLoc.Memory;
                        if (!ChecktheUSB())
                        {
                            return;
                        }
                        // When Startservice fails the thread ends here, and the finally block
                        // still signals waiters with IsDemon = 1.
                        if (Startservice() == false)
                            return;


                        // Polls the SDK version until it reads as a nonzero number, with no pause,
                        // timeout or thread check inside the loop.
                        Int32 SDKversion = UTool.SafeInt(AndriodTool.Instance().GetVerSdk(Formingmobile), 0);
                        while (SDKversion == 0)
                        {

                            SDKversion = UTool.SafeInt(AndriodTool.Instance().GetVerSdk(Formingmobile), 0);
                        }
                        Boolean IsSDcard = AndriodTool.Instance().sdcard(Formingmobile);
                        // For SDK levels above 7 the location is set to auto, and the final value
                        // is auto whether or not IsSDcard is true.
                        if (SDKversion > 7)
                        {
                            if (!IsSDcard)
                            {
                                AndriodTool.Instance().SetApkLoc(Formingmobile, ApkLoc.auto);
                                this.ApkPosition = ApkLoc.auto;
                            }
                                AndriodTool.Instance().SetApkLoc(Formingmobile, ApkLoc.auto);
                                this.ApkPosition = ApkLoc.auto;
                            
                        }

                        // Pre-set to "Success" so that, when the helper already started, the
                        // result check below passes without an install.
                        string installResult = "Success";

                        // isStartservice false means Startservice returned true without the helper
                        // running. The APK is then uninstalled by package name, reinstalled from
                        // the application folder through /data/local/tmp, and Startservice runs
                        // again.
                        if (!isStartservice)
                        {
                            string filename = AndriodTool.Instance().GetApkName(UTool.GetLocation() + @"\ProtectionProcess.apk");
                            AndriodTool.Instance().uninstallApk(Formingmobile, filename);
                            SetApkLoc(ApkLoc.Memory);
                            do
                            {
                                if (System.Threading.Thread.CurrentThread.Equals(DaemonThread))
                                {
                                    installResult = AndriodTool.Instance().installationApk(Formingmobile, UTool.GetLocation() + @"\ProtectionProcess.apk",
                                "/data/local/tmp/ProtectionProcess.apk", false, null);
                                }
                                else
                                    return;
                            } while (installResult == string.Empty || installResult.IndexOf("INSTALL_CANCELED_BY_USER") != -1);
                            Startservice();
                        }
                        if (System.Threading.Thread.CurrentThread.Equals(DaemonThread))
                        {
                            if (installResult.IndexOf("Success") == -1)
                            {
                                if (string.IsNullOrEmpty(installResult))
                                {
                                    DaemonApp();
                                }
                                else
                                {
                                    // An install failure marks ApkInstallationFailure, deselects
                                    // the phone and releases waiters with IsDemon = 1.
                                    IsDemon = 2;
                                    ConnectionState = ConnectionStateEnum.ApkInstallationFailure; ConnectionStateChange(this);
                                    Select = false;
                                    IsDemon = 1;
                                    metricWaitHandle.Set();
                                    return;
                                }
                            }
                            ULogger.Debug("APK已经安装成功");
                            ReponseBaseMobile model = null;
                            int i = 0;
                            // Reads Get_Mobile_Info with up to five attempts: after failures at i
                            // = 0 through 3, i reaches 4, and a fifth failure breaks the loop with
                            // model still null.
                            do
                            {
                                try
                                {
                                    if (System.Threading.Thread.CurrentThread.Equals(DaemonThread))
                                    {
                                        model = new ReponseBaseMobile(ConnectionMobile.SendData(CommandCodeEnum.Get_Mobile_Info));
                                    }
                                    else
                                        return;
                                    break;
                                }
                                catch
                                {
                                    if (i <= 3)
                                    {
                                        i++;
                                        continue;
                                    }
                                    break;
                                }
                            } while (true);
                            ULogger.Debug("获取手机信息成功");
                            // With no model the phone keeps its previous info but is still marked
                            // YesConnection below.
                            if (model != null)
                            {
                                Imei = model.Miei;
                                ModelName = model.Model;

                                // If the model name lacks the reported brand, the mapped brand
                                // name is prefixed unless the model already contains it; for Brand
                                // "abc" and Model "X1", BrandName becomes GetBrand("abc") + " X1".
                                // BrandName is left as it was when the model contains the mapped
                                // name.
                                if (ModelName.ToLower().IndexOf(model.Brand.ToLower()) == -1)
                                {
                                    string brand = UsersTool.Instance().GetBrand(model.Brand.ToLower());
                                    if (ModelName.ToLower().IndexOf(brand.ToLower()) == -1)
                                    {
                                        BrandName = brand + " " + ModelName;
                                    }
                                }
                                else
                                {
                                    // When the model already contains the brand, BrandName is the
                                    // mapped first word plus the second word; "abc X1 Pro" gives
                                    // GetBrand("abc") + " X1" and drops "Pro". A one-word model is
                                    // used as it stands.
                                    string[] strModel = ModelName.Split(' ');
                                    if (strModel.Length > 1)
                                    {
                                        BrandName = UsersTool.Instance().GetBrand(strModel[0].ToLower()) + " " +
                                                    strModel[1];

                                    }
                                    else
                                    {
                                        BrandName = ModelName;
                                    }


                                }

                                IsWifi = model.IsWifi;
                                Mobilephone = model.Number;
                                SystemVersion = model.Version;
                                Root = AndriodTool.Instance().IsRoot(Formingmobile);
                                DeviceInfoList = model.DeviceSdList;
                                Rawlevel = model.Rawlevel;

                                // Stored as text, for example "1080 * 1920" for width 1080 and
                                // height 1920.
                                this.Resolution = model.ResolutionW + " * " + model.ResolutionH;
                                this.Mac = model.Mac;
                                this.Imsi = model.Imsi;
                                this.Kernel = model.Kernel;
                                this.Baseband = model.Baseband;
                                this.IsCard = model.IsCard;
                                this.Sdpath = model.Sdpath;
                                // Without a card, installs go to internal memory.
                                if (!IsCard)
                                {
                                    SetApkLoc(ApkLoc.Memory);
                                }
                            }
                            ConnectionState = ConnectionStateEnum.YesConnection;
                            if (YesRendBase != null)
                            {
                                YesRendBase(this);

                               
                            }
                            
                           
                          
                            // Waiters are released before RefreshAppList and DiskUsage run on this
                            // thread, since both wait on metricWaitHandle and would otherwise
                            // block forever.
                            IsDemon = 1;

                            metricWaitHandle.Set();
                            try
                            {
                                this.RefreshAppList();
                                this.DiskUsage();
                            }
                            catch (System.SystemException stex)
                            {
                                ULogger.Error(stex.Message);
                            }
                        }
                    }
                    catch (System.SystemException se)
                    {
                        ULogger.Error(se.Message + "DaemonApp方法错误");
                        return;
                    }
                    finally
                    {
                        // The handshake of this connection has ended, whatever its outcome, so the
                        // waiters are released; a replaced thread leaves the next handshake's gate.
                        if (System.Threading.Thread.CurrentThread.Equals(DaemonThread))
                        {
                            IsDemon = 1;
                            metricWaitHandle.Set();
                        }
                    }
#endregion
                });
                // Background, so a handshake stuck in a polling loop does not keep the process
                // alive.
                DaemonThread.IsBackground = true;
            }

            DaemonThread.Start();

        }

        /// <summary>
        /// Busy flag for DiskUsage; a second run waits for it to clear, then reports the cached
        /// string.
        /// </summary>
        bool IsDisk = false;
        /// <summary>
        /// Reports the cached string at once when it exists. Otherwise it queues a worker through
        /// ThreadService, keyed by UsbId, that builds the report and passes it to
        /// DiskUsageComplete.
        /// </summary>
        public override void DiskUsage()
        {
            Action<Mobile> action = null;
            if (DiskString == string.Empty)
            {
               
                if (action == null)
                {
                    action = delegate(Mobile ar)
                    {
                        #region
                        // Polls once a second while another run is busy, so that run's result can
                        // be reused.
                        while (IsDisk)
                        {
                            System.Threading.Thread.Sleep(1000);
                        }
                        if (DiskString != string.Empty)
                        {
                           
                            if (DiskUsageComplete != null)
                            {
                                DiskUsageComplete(DiskString);
                            }
                            IsDisk = false;
                            return;
                        }
                        IsDisk = true;
                        StringBuilder str = new StringBuilder();
                        try
                        {
                            // Waits for the handshake unless it has already ended.
                            if (IsDemon != 1)
                                metricWaitHandle.WaitOne();

                            long AudioUsage = 0;//音频
                            long VideoUsage = 0;//视频
                            long OtherUsage = 0;//其他
                            long PhotoUsage = 0;//照片
                            long CapacityTotal = 0;//总大小
                            long ApplacitionUsage = 0;//下载
                            long FreeAvailable = 0;
                            // Each System entry adds total, used and free space, ending with "|";
                            // total 1000 with 400 free gives
                            // "TotalCapacity:1000\nOtherUsage:600\nFreeAvailable:400|". A null
                            // DeviceInfoList throws here and the catch below reports whatever text
                            // was built.
                            if (DeviceInfoList.Count >= 1)
                            {
                                for (int i = 0; i < DeviceInfoList.Count; i++)
                                {
                                    if (DeviceInfoList[i].DeviceType == MobileDeviceInfoEnum.System)
                                    {
                                        str.Append(string.Format("TotalCapacity:{0}\nOtherUsage:{1}\nFreeAvailable:{2}|", DeviceInfoList[i].FSTotalBytes, DeviceInfoList[i].FSTotalBytes - DeviceInfoList[i].FSFreeBytes, DeviceInfoList[i].FSFreeBytes));
                                    }
                                }


                            }
                            if (ConnectionState == ConnectionStateEnum.YesConnection)
                            {
                                // With a card, the phone's Get_Disk_Usage XML is read by child
                                // name under root/command_content. A value that is not a number
                                // makes long.Parse throw into the catch.
                                if (IsCard)
                                {
                                    string DisKResults = ConnectionMobile.SendData(CommandCodeEnum.Get_Disk_Usage);
                                    XmlDocument dox = new XmlDocument();
                                    dox.LoadXml(DisKResults);
                                    foreach (XmlNode xn in dox.SelectSingleNode("root/command_content"))
                                    {
                                        if (xn.Name == "TotalCapacity")
                                        {
                                            CapacityTotal = long.Parse(xn.InnerText.ToString());
                                        }
                                        else if (xn.Name == "AudioUsage")
                                        {
                                            if (xn.InnerText != "0")
                                                AudioUsage = long.Parse(xn.InnerText.ToString());
                                        }
                                        else if (xn.Name == "VideoUsage")
                                        {
                                            if (xn.InnerText != "0")
                                                VideoUsage = long.Parse(xn.InnerText.ToString());
                                        }
                                        else if (xn.Name == "PhotoUsage")
                                        {
                                            if (xn.InnerText != "0")
                                                PhotoUsage = long.Parse(xn.InnerText.ToString());
                                        }
                                        else if (xn.Name == "ApplicationUsage")
                                        {
                                            if (xn.InnerText != "0")
                                                ApplacitionUsage = long.Parse(xn.InnerText.ToString());
                                        }
                                        else if (xn.Name == "OtherUsage")
                                        {
                                            if (xn.InnerText != "0")
                                                OtherUsage = long.Parse(xn.InnerText.ToString());
                                        }
                                        else if (xn.Name == "FreeAvailable")
                                        {
                                            if (xn.InnerText != "0")
                                                FreeAvailable = long.Parse(xn.InnerText.ToString());
                                        }
                                    }

                                    // TotalCapacity, OtherUsage and FreeAvailable are always
                                    // written, while the media and application lines appear only
                                    // when nonzero; for example total 5000, photos 300 and free
                                    // 2000 give
                                    // "TotalCapacity:5000\nPhotoUsage:300\nOtherUsage:0\nFreeAvailable:2000".
                                    str.Append(string.Format("TotalCapacity:{0}\n", CapacityTotal));
                                    if (AudioUsage != 0)
                                        str.Append(string.Format("AudioUsage:{0}\n", AudioUsage));
                                    if (VideoUsage != 0)
                                    {
                                        str.Append(string.Format("VideoUsage:{0}\n", VideoUsage));
                                    }
                                    if (PhotoUsage != 0)
                                    {
                                        str.Append(string.Format("PhotoUsage:{0}\n", PhotoUsage));
                                    }
                                    if (ApplacitionUsage != 0)
                                    {
                                        str.Append(string.Format("ApplicationUsage:{0}\n", ApplacitionUsage));
                                    }
                                    if (ApplacitionUsage != 0)
                                    {
                                        str.Append(string.Format("BookUsage:{0}\n", ApplacitionUsage));
                                    }
                                    str.Append(string.Format("OtherUsage:{0}\n", OtherUsage));
                                    str.Append(string.Format("FreeAvailable:{0}", FreeAvailable));
                                }

                                // If the phone disconnected during the query, the result is
                                // neither cached nor reported.
                                if (ConnectionState == ConnectionStateEnum.YesConnection)
                                {
                                    DiskString = str.ToString();
                                    if (DiskUsageComplete != null)
                                    {
                                        DiskUsageComplete(str.ToString());
                                    }
                                }
                                IsDisk = false;
                            }
                            else
                            {
                                ULogger.Debug("DiskUsage手机已经拔出");
                                IsDisk = false;
                            }
                        }
                        catch (System.SystemException se)
                        {
                            // On failure, whatever text was built so far is cached and reported,
                            // and IsDisk is cleared so a later run does not wait on it.
                            IsDisk = false;
                            DiskString = str.ToString();
                            if (DiskUsageComplete != null)
                            {
                                DiskUsageComplete(str.ToString());
                            }
                            ULogger.Error("DiskUsage" + se.Message);
                        }
                        #endregion
                    };
                }
                // ThreadService runs the worker under this phone's UsbId, the same key
                // Startservice's StopTask works against.
                ThreadService<Mobile>.InstanceControl(action, this, UsbId);
            }
            else
            {
                if (DiskUsageComplete != null)
                {
                    DiskUsageComplete(DiskString);
                }
            }
        }

        /// <summary>
        /// Finds the adb entry for this phone. Entries flagged IsNorvabex are matched on the USB
        /// instance id, with the "usb\" prefix removed and "#" turned into "\". Other entries are
        /// matched by serial number: a substring match for entries not yet claimed as host, or an
        /// exact match on Serialnumber or ArrSerialnumber.
        /// </summary>
        private FormingMobile FormingMobileSelect()
        {
            for (int i = 0; i < MobileService.m_Moblie.Count; i++)
            {
                if (MobileService.m_Moblie[i].IsNorvabex)
                {



                    // IsMobile is read afresh for each entry; when no adb USB device is present
                    // this throws, and SetForming catches it.
                    string UsbStrNew = IsMobile.Instance_id.ToLower().Replace("usb\\", "");
                    string UsbStr = (MobileService.m_Moblie[i]).UsbId.ToLower().Replace("#", @"\");

                    if (UsbStrNew == UsbStr)
                    {

                        return MobileService.m_Moblie[i];
                    }
                    continue;
                }

                // The substring test means an unclaimed entry whose serial contains this phone's
                // serial, such as "xabcx" for "abc", is matched before an exact match later in the
                // list.
                if (!MobileService.m_Moblie[i].HostMobile && MobileService.m_Moblie[i].Serialnumber.ToLower().IndexOf(SerialNumber.ToLower()) != -1)
                {
                    return MobileService.m_Moblie[i];
                }
                else if (MobileService.m_Moblie[i].Serialnumber.ToLower() == SerialNumber.ToLower() || MobileService.m_Moblie[i].ArrSerialnumber.ToLower() == SerialNumber.ToLower())
                {
                    return MobileService.m_Moblie[i];
                }
            }
            return null;

        }

        /// <summary>
        /// Takes a directory path. Every non-empty file whose name contains "vcf" is converted into
        /// the phone's brace-tag contact format and sent in batches.
        /// </summary>
        public override void Import(string filelist)
        {
            #region
            try
            {
                DirectoryInfo dr = new DirectoryInfo(filelist);
                // Starts at 1, so on the first pass the send check fires on the fifth contact. A
                // folder of a single vcf file sends it at once, since 1 >= 1.
                int batchCount = 1;
                FileInfo[] inf = dr.GetFiles();

                StringBuilder sb = new StringBuilder();
                int Success = 0;
                for (int i = 0; i < inf.Length; i++)
                {
                    // The name test is case-sensitive and matches "vcf" anywhere in the name;
                    // empty files are skipped. The batch and percentage maths still count every
                    // file in the folder.
                    if (inf[i].Length > 0 && inf[i].Name.IndexOf("vcf") != -1)
                    {

                        vCard card = new vCard(inf[i].FullName);
                        sb.Append("{Contact}");
                        if (!string.IsNullOrEmpty(card.Role))
                        {
                            // The vCard Role is sent as the contact's group id.
                            sb.AppendFormat("{{GroupId}}{0}{{/GroupId}}", card.Role);
                        }
                        if (!string.IsNullOrEmpty(card.GivenName) && !string.IsNullOrEmpty(card.FamilyName))
                        {
                            // With both name parts present, the name is sent as "Family,Given";
                            // otherwise whichever part exists, or an empty family name.
                            sb.AppendFormat("{{ContactName}}{0}{{/ContactName}}", card.FamilyName + "," + card.GivenName);
                        }
                        else if (!string.IsNullOrEmpty(card.GivenName))
                        {
                            sb.AppendFormat("{{ContactName}}{0}{{/ContactName}}", card.GivenName);
                        }
                        else
                        {
                            sb.AppendFormat("{{ContactName}}{0}{{/ContactName}}", card.FamilyName);

                        }
                        //联系人名称

                        for (int j = 0; j < card.Phones.Count; j++)
                        {
                            sb.Append("{phonelist}");
                            sb.AppendFormat("{{phone}}{0}{{/phone}}", card.Phones[j].FullNumber);
                            // GetDataString turns the vCard phone type into the phone's type code;
                            // email and address types below go through the same mapping.
                            sb.AppendFormat("{{phoneType}}{0}{{/phoneType}}", GetDataString(card.Phones[j].PhoneType));
                            sb.Append("{/phonelist}");
                        }
                        for (int j = 0; j < card.EmailAddresses.Count; j++)
                        {
                            sb.Append("{emaillist}");
                            sb.AppendFormat("{{email}}{0}{{/email}}", card.EmailAddresses[j].Address);
                            sb.AppendFormat("{{emailType}}{0}{{/emailType}}", GetDataString(card.EmailAddresses[j].EmailType));
                            sb.Append("{/emaillist}");
                        }


                        // Mailer holds entries like "id|type" separated by commas. Each entry must
                        // contain "|", or reading imParts[1] throws and ends the import.
                        string[] imEntries = card.Mailer.Split(new char[] { ',' });
                        for (int j = 0; j < imEntries.Length; j++)
                        {
                            if (!string.IsNullOrEmpty(imEntries[j]))
                            {
                                string[] imParts = imEntries[j].Split(new char[] { '|' });
                                sb.Append("{imlist}");
                                sb.AppendFormat("{{im}}{0}{{/im}}", imParts[0]);
                                sb.AppendFormat("{{imType}}{0}{{/imType}}", imParts[1]);
                                sb.Append("{/imlist}");
                            }
                        }
                        for (int j = 0; j < card.Im.Count; j++)
                        {
                            sb.Append("{imlist}");
                            sb.AppendFormat("{{im}}{0}{{/im}}", card.Im[j].Imdata);
                            sb.AppendFormat("{{imType}}{0}{{/imType}}", card.Im[j].ImType);
                            sb.Append("{/imlist}");
                        }

                        for (int j = 0; j < card.DeliveryAddresses.Count; j++)
                        {
                            sb.Append("{Citys}");
                            // Address parts are joined as "Region|City|Street|PostalCode".
                            sb.AppendFormat("{{cdity}}{0}|{1}|{2}|{3}{{/cdity}}", card.DeliveryAddresses[j].Region, card.DeliveryAddresses[j].City, card.DeliveryAddresses[j].Street, card.DeliveryAddresses[j].PostalCode);
                            sb.AppendFormat("{{cityType}}{0}{{/cityType}}", GetDataString(card.DeliveryAddresses[j].AddressType));
                            sb.Append("{/Citys}");
                        }

                        if (card.Organization != string.Empty)
                        {
                            sb.Append("{Companylist}");
                            sb.AppendFormat("{{Company}}{0}{{/Company}}", card.Organization);
                            sb.AppendFormat("{{CompanyAdd}}{0}{{/CompanyAdd}}", card.Title);
                            // Company type is always 1, and the job title goes into CompanyAdd.
                            sb.AppendFormat("{{CompanyType}}{0}{{/CompanyType}}", 1);
                            sb.Append("{/Companylist}");
                        }


                        if (card.Notes.Count > 0)
                        {
                            // Only the first note and the first photo are sent; the photo as
                            // Base64.
                            sb.AppendFormat("{{ContactRemark}}{0}{{/ContactRemark}}", card.Notes[0].Text);
                        }
                        if (card.Photos.Count > 0)
                        {
                            Base64Encoder base64 = new Base64Encoder();

                            sb.Append("{Photo}" + base64.GetEncoded(card.Photos[0].GetBytes()) + "{/Photo}");

                        }

                        sb.Append("{/Contact}");


                        // Sends a batch when batchCount reaches 5 or the file count. batchCount is
                        // reset to 1 and then incremented, so batches after the first hold only 4
                        // contacts. A last partial batch is sent after the loop.
                        if (batchCount >= 5 || batchCount >= inf.Length)
                        {
                            ConnectionMobile.SendData(CommandCodeEnum.Import_Contact, new object[] { "{?xml version=\"1.0\" encoding=\"UTF8\"?}{root}" + sb.ToString() + "{/root}" });
                            // Success is the count before this contact, so with 10 files the first
                            // batch, sent at the fifth contact, reports (4 + 1) * 100 / 10 = 50
                            // percent.
                            int percentage = ((Success + 1) * 100) / inf.Length;
                            Contactprogress(percentage, card.GivenName + card.FamilyName, i, inf.Length);
                            batchCount = 1;
                            sb = new StringBuilder();
                        }
                        batchCount++;
                        Success++;
                    }
                }
                if (sb.Length > 0)
                {
                    // Sends the contacts still buffered when the loop ends, wrapped in the same
                    // brace-tag envelope as the batches.
                    ConnectionMobile.SendData(CommandCodeEnum.Import_Contact, new object[] { "{?xml version=\"1.0\" encoding=\"UTF8\"?}{root}" + sb.ToString() + "{/root}" });
                }
            }
            catch
            {
                // Any failure ends the import; batches already sent remain on the phone.
                ULogger.Debug("导入联系过程中，USB被拔出");
            }
#endregion
        }

        /// <summary>
        /// Queues the APK with importance priority and no retry, then asks the queue to start
        /// processing it.
        /// </summary>
        public override void InstallationApk(string FileName, object changeObj)
        {
            InstalInfo ins = new InstalInfo();
            ins.FileName = FileName;
            ins.IsRetry = false;
            ins.ChangeObj = changeObj;
            ins.State = InstallationState.importance;
            this.Rrank.AddRrank(ins);
            Rrank.ExtractionInstal();
        }

        /// <summary>
        /// In NotDrive state the driver goes onto the detected adb device, or the first USB
        /// sub-device when none is detected; in UsbDebugging the installer's current device is
        /// used. Other states do nothing. The method always returns true.
        /// </summary>
        public override bool Installationdriver(string DeviceFile)
        {
            
                if (this.ConnectionState == ConnectionStateEnum.NotDrive)
                {
                    UsbDevice usb = IsMobile;
                    if (usb == null)
                        usb = UsbDevice.SubList[0];
                    usb.DeviceFile = DeviceFile;
                    this.Deviceinstallation.device = usb;
                    // The first argument of Installation differs between the two branches (false
                    // here, true for UsbDebugging), and DeviceFileName is passed in both.
                    Deviceinstallation.Installation(false, this.DeviceFileName);
                }
                else if (ConnectionState == ConnectionStateEnum.UsbDebugging)
                {
                    Deviceinstallation.device.DeviceFile = DeviceFile;
                    Deviceinstallation.Installation(true, this.DeviceFileName);
                }
            
            return true;
        }

        /// <summary>
        /// The per-file download callback is not passed on; this overload behaves like the
        /// one-argument call.
        /// </summary>
        public override void Installationdriver(string DeviceFile, U.MobileTool.delegateDownloadEveryFile DownloadEveryFile)
        {
            Installationdriver(DeviceFile);
        }

        /// <summary>
        /// Runs only while connected and no other load is in progress, holding appListLock
        /// throughout, including the handshake wait. The first load fetches the full list from the
        /// phone. Later loads reconcile AppList in place: entries from comparison(newslist,
        /// AppList) are added and entries from comparison(AppList, newslist) are removed.
        /// </summary>
        public override void RefreshAppList()
        {


            try
            {
                lock (appListLock)
                {
                    if (ConnectionState == ConnectionStateEnum.YesConnection)
                    {
                        if (!isappload)
                        {
                            isappload = true;
                            // This waits while holding appListLock, so other callers block until
                            // the handshake has finished.
                            metricWaitHandle.WaitOne();
                            if (IsDemon == 1)
                            {

                                List<AppPakInfo> newslist = null;
                                if (AppList == null)
                                {
                                    AppList = new List<AppPakInfo>();
                                    // The full list comes from Get_App_List and is parsed by
                                    // AppPak; GetApkList then replaces the empty placeholder list.
                                    AppPak.RefreshAppList(ConnectionMobile.SendData(CommandCodeEnum.Get_App_List));
                                    AppList = AppPak.GetApkList();
                                    newslist = AppList;
                                }
                                else
                                {
                                    // Later refreshes take AppPak's new list instead of asking the
                                    // phone for the full list.
                                    newslist = AppPak.GetNewsList();
                                }

                                // Cleared before reconciliation, so another caller can begin a
                                // load once this one leaves the lock.
                                isappload = false;

                                List<AppPakInfo> add = comparison(newslist, AppList);
                                for (int i = 0; i < add.Count; i++)
                                {
                                    AppList.Add(add[i]);
                                }


                                List<AppPakInfo> remove = comparison(AppList, newslist);
                                for (int i = 0; i < remove.Count; i++)
                                {
                                    AppList.Remove(remove[i]);
                                }
                            }
                            else if (IsDemon == 2)
                            {


                                // Leaves an empty list rather than null, so the next call
                                // reconciles instead of doing a full fetch.
                                appList = new List<AppPakInfo>();


                            }




                        }
                    }
                }
            }
            catch (System.SystemException se)
            {
                // Cleared on failure so the next call can try again.
                isappload = false;
                ULogger.Error("安卓RefreshAppList" + se.Message);
            }

        }

        public override void Save()
        {
        }

        /// <summary>
        /// Pushes the install location to the phone through the bound adb entry and records it
        /// locally.
        /// </summary>
        public override void SetApkLoc(U.MobileTool.ApkLoc loc)
        {
            MobileTool.AndriodTool.Instance().SetApkLoc(this.Formingmobile, loc);
            this.ApkPosition = loc;
        }

        /// <summary>
        /// Binds this phone to an adb entry: first by the current serial, and if that fails, once
        /// per instance by reading the serial through the adb path found for UsbId. A bound entry
        /// is marked HostMobile, which takes it out of FormingMobileSelect's substring matching for
        /// other phones. Errors are logged and leave Formingmobile unchanged.
        /// </summary>
        public void SetForming()
        {
            try
            {
                mobileservice.StartAndroid();
                FormingMobile forming = FormingMobileSelect();
                if (forming == null)
                {
                    if (string.IsNullOrEmpty(AdbPath))
                    {
                        adbpath.QueryAllAdbPath();
                        AdbPath = adbpath.GetPathName(this.UsbId);
                        if (AdbPath != string.Empty)
                        {
                            // kill runs on the adb tool before the serial number is read through
                            // the resolved path.
                            AndriodTool.Instance().kill();
                            string SerNum = AndriodTool.Instance().GetSerialNumber(AdbPath);
                            if (!string.IsNullOrEmpty(SerNum))
                            {
                                this.SerialNumber = SerNum;
                                forming = FormingMobileSelect();
                                if (!(forming == null))
                                {
                                    SerialNumber = forming.Serialnumber;
                                    forming.HostMobile = true;
                                    Formingmobile = forming;
                                    SerialnumberUsbId = forming.UsbId;
                                    return;
                                }
                            }
                        }
                        return;

                    }
                    else if (SerialNumber.IndexOf("&") != -1)
                    {
                        // Once the adb path is already known, a serial containing "&" is replaced
                        // with "?", and no match is attempted this round.
                        SerialNumber = "?";
                        return;
                    }
                }
                else
                {
                    // Adopts the entry's own serial, which may differ from the one that matched it
                    // by substring or ArrSerialnumber.
                    SerialNumber = forming.Serialnumber;
                    forming.HostMobile = true;
                    Formingmobile = forming;
                    SerialnumberUsbId = forming.UsbId;

                }
            }
            catch (System.SystemException se)
            {
                ULogger.Error("SetForming" + se.Message);
            }
        }

        public override void SkipSysInstall()
        {
            this.Deviceinstallation.SkipSysInstall();
        }

        /// <summary>
        /// Starts the helper app and opens the forwarded connection, retrying once a second while
        /// the connection check fails. Only DaemonThread may loop here, and it gives up after 40 s,
        /// marking the phone Offline.
        /// </summary>
        public Boolean Startservice()
        {
            DateTime dt = DateTime.Now;
            TimeSpan ts = new TimeSpan();
            DateTime newdt = DateTime.Now;

            ts = new TimeSpan(newdt.Ticks - dt.Ticks);
            if (ts.TotalSeconds > 40)
            {
                this.Select = false;
                this.ConnectionState = ConnectionStateEnum.Offline;
                this.ConnectionStateChange(this);
                return false;
            }


            // When the USB link is gone, the current ThreadService task is stopped and false is
            // returned.
            if (ChecktheUSB() == false)
            {
                ThreadService<Mobile>.StopTask(System.Threading.Thread.CurrentThread);
                return false;
            }
            if (!Formingmobile.IsOffline)
            {
                // Any previous connection is closed before a new forward is opened.
                if (ConnectionMobile != null)
                {
                    ConnectionMobile.CloseConnection();
                }
                isStartservice = AndriodTool.Instance().Startservice(Formingmobile);
                if (isStartservice)
                {


                    ConnectionMobile = AndriodTool.Instance().Forward(Formingmobile);
                    ULogger.Debug("转发");
                    // Reading ConnectionMobile runs its getter, so a forward that came back
                    // "offline" has already raised Offline and reads as null here.
                    if (ConnectionMobile != null)
                    {
                        if (ConnectionMobile.errstring != "offline" && !ConnectionMobile.CheckNo)
                        {
                            ULogger.Debug("开始启动");
                            isStartservice = AndriodTool.Instance().Startservice(Formingmobile);
                            ULogger.Debug("启动结束");
                            if (isStartservice)
                            {
                                // Each pass restarts the helper, re-forwards and waits 1 s, so
                                // about 40 passes fit before the 40 s limit marks the phone
                                // Offline.
                                while (!ConnectionMobile.Check)
                                {
                                    if (!System.Threading.Thread.CurrentThread.Equals(DaemonThread))
                                        return false;
                                    ts = new TimeSpan(DateTime.Now.Ticks - dt.Ticks);
                                    if (ts.TotalSeconds > 40)
                                    {
                                        this.Select = false;
                                        this.ConnectionState = ConnectionStateEnum.Offline;
                                        this.ConnectionStateChange(this);
                                        return false;
                                    }
                                    try
                                    {
                                        isStartservice = AndriodTool.Instance().Startservice(Formingmobile);
                                        if (!isStartservice)
                                        {
                                            // A failed restart inside the loop ends the wait with
                                            // true.
                                            return true;
                                        }
                                        if (ConnectionMobile != null)
                                        {
                                            ConnectionMobile.CloseConnection();
                                        }
                                        ConnectionMobile = AndriodTool.Instance().Forward(Formingmobile);

                                        System.Threading.Thread.Sleep(1000);
                                    }
                                    catch (System.SystemException se)
                                    {
                                        ULogger.Debug(string.Format("Startservice方法错误{0}", se.Message));
                                    }

                                    // Marks that data traffic has begun on this connection.
                                    IsData = true;
                                }
                                isStartservice = true;
                            }
                            return true;
                        }
                        else
                        {
                            // The helper answered at once.
                            IsData = true;
                            isStartservice = true;
                            return true;
                        }
                    }
                    else
                    {
                        this.Select = false;
                        this.ConnectionState = ConnectionStateEnum.Offline;

                        this.ConnectionStateChange(this);
                    }

                    return false;

                }
                // Reached when AndriodTool.Startservice returned false: the method reports true,
                // but isStartservice stays false, which sends DaemonApp into its reinstall branch.
                return true;

            }
            else
            {
                // An offline adb entry stops the current task and marks the phone Offline.
                ThreadService<Mobile>.StopTask(System.Threading.Thread.CurrentThread);
                this.Select = false;
                this.ConnectionState = ConnectionStateEnum.Offline;

                this.ConnectionStateChange(this);
                return false;
            }
        }

        /// <summary>
        /// Each installer callback copies the device's driver state into the cached state and
        /// raises DriveStateChange, and the callback is registered before installation begins.
        /// </summary>
        public override void Sysinstallation()
        {
            Deviceinstallation.ActionInstallation = delegate(UsbDevice device)
            {
                state = device.State;
                if(DriveStateChange!=null)
                DriveStateChange(this);

            };
            Deviceinstallation.Sysinstallation();

        }

        /// <summary>
        /// Raised every 3 s by Theheartbeat on a timer thread while it is enabled; its body is
        /// empty, and CloseConnection stops the timer.
        /// </summary>
        private void Theheartbeat_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
        }



    }
}
