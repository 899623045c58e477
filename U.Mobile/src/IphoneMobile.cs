/*
 * Wraps one iPhone device handle for the rest of the program. StartSession connects, validates
 * pairing and opens a lockdown session once per device handle, and copies ProductType,
 * ProductVersion and other lockdown values into the base class. StartService, GetAfcByFileSharing
 * and GetCoreDiskUsage each call it first, so any of them can be the first call made. Service
 * sockets carry length-prefixed plists through send_message_managed and receive_message, and the
 * installation_proxy commands and the screenshot handshake are built on that pair. File access,
 * the app list, the install queue, screenshots and media sync live in helper objects that are
 * created on first use and kept by this object. CloseConnection closes the screenshot socket,
 * marks the file tools disconnected and ends the session.
 */
using System;
using System.Collections.Generic;
using U.MobileTool;
using U.Tool;
using U.UsbHelp;

namespace U.Mobile
{
    /// <summary>
    /// An iPhone reached through Apple's MobileDevice library: a lockdown session on the device
    /// handle IphonePrt, its lockdown values, its services (plist messages with a 4-byte big-endian
    /// length on their sockets), its files over AFC and its media sync.
    /// </summary>
    public class IphoneMobile : Mobile
    {
        /// <summary>
        /// The phone's disk usage (lockdown domain com.apple.disk_usage); 0 when unknown.
        /// </summary>
        public class CoreDiskUsage
        {
            public long TotalDataAvailable;
        }

        private IphoneTool tool = new IphoneTool();
        /// <summary>
        /// Guards session start and stop and service starts. Methods that take it also call
        /// StartSession, which takes it again; C# locks are re-entrant on the same thread, so this
        /// nesting does not block.
        /// </summary>
        private object lockdown = new object();
        /// <summary>
        /// The device handle the running session was started on, or Zero when none is running.
        /// Comparing it with IphonePrt means a new handle, as after a reconnect, gets a fresh
        /// session instead of reusing the old one.
        /// </summary>
        private IntPtr sessionDevice;
        private string productType = string.Empty;
        private string productVersion = string.Empty;
        private int screenshotInt;
        private ApkLoc? apkPosition;
        private List<AppPakInfo> appList = new List<AppPakInfo>();
        private AppPakClass appPak;
        private IphoneMobileFileTool fileTool;
        private InstalRrank rrank;
        private ScreensHots screens;
        private ATCClient atcClient;
        private AssetSyncBase assetSync;

        public override IphoneTool Tool
        {
            get { return tool; }
        }

        /// <summary>
        /// The UDID.
        /// </summary>
        public string Identifier
        {
            get { return UsbId; }
        }

        /// <summary>
        /// Lockdown ProductType, such as "iPhone5,2".
        /// </summary>
        public string ProductType
        {
            get { return productType; }
        }

        /// <summary>
        /// Lockdown ProductVersion, such as "6.1.3".
        /// </summary>
        public string ProductVersion
        {
            get { return productVersion; }
        }

        /// <summary>
        /// The iOS version as major * 100 + minor * 10 + patch: 421 for 4.2.1.
        /// </summary>
        public override int VersionNumber
        {
            get
            {
                // Each of the first three dot-separated parts becomes one decimal step; extra
                // parts are ignored and missing or non-numeric parts count as 0. Examples: "6.1.3"
                // gives 613, "7.0" gives 700, an empty version gives 0, and "10.3.1" gives 1031
                // because a two-digit part is not limited to one digit.
                string[] parts = productVersion.Split('.');
                int number = 0;
                for (int i = 0; i < 3; i++)
                {
                    int part = 0;
                    if (i < parts.Length)
                    {
                        int.TryParse(parts[i], out part);
                    }
                    number = number * 10 + part;
                }
                return number;
            }
        }

        /// <summary>
        /// The socket of the screenshot service; 0 when it is not open.
        /// </summary>
        public int ScreenshotInt
        {
            get { return screenshotInt; }
            set { screenshotInt = value; }
        }

        public override ApkLoc? ApkPosition
        {
            get { return apkPosition; }
            set { apkPosition = value; }
        }

        public override List<AppPakInfo> AppList
        {
            get { return appList; }
            set { appList = value; }
        }

        public override AppPakClass AppPak
        {
            get
            {
                // Created on first access with an empty second argument and then kept;
                // CloseConnection only clears its IsLoad flag and does not drop it.
                if (appPak == null)
                {
                    appPak = new IphoneAppPakClass(this, string.Empty);
                }
                return appPak;
            }
        }

        public override ConnectionMobile ConnectionMobile
        {
            get { return null; }
            set { }
        }

        public override string DataUsbId
        {
            get { return UTool.md5(UsbId); }
        }

        public override MobileFileTool FileTool
        {
            get
            {
                if (fileTool == null)
                {
                    fileTool = new IphoneMobileFileTool(this);
                }
                return fileTool;
            }
            // Only an IphoneMobileFileTool is kept; a value of any other type leaves the field
            // null, so the next get builds a fresh tool.
            set { fileTool = value as IphoneMobileFileTool; }
        }

        public override UsbDevice IsMobile
        {
            get { return null; }
        }

        /// <summary>
        /// There is no contact reader for iPhones.
        /// </summary>
        public override ContactSms MobileContactSms
        {
            get { return null; }
        }

        public override InstalRrank Rrank
        {
            get
            {
                if (rrank == null)
                {
                    rrank = new IphoneInstalRrank(this);
                }
                return rrank;
            }
        }

        public override ScreensHots Screens
        {
            get
            {
                if (screens == null)
                {
                    screens = new IphoneScreensHots(this);
                }
                return screens;
            }
        }

        public override DeviceStateEnum? State
        {
            get { return null; }
        }

        /// <summary>
        /// The media sync connection, one per phone.
        /// </summary>
        public ATCClient ATCClient
        {
            get
            {
                if (atcClient == null)
                {
                    atcClient = new ATCClient(this);
                }
                return atcClient;
            }
        }

        /// <summary>
        /// Ringtone, photo and media sync of this phone.
        /// </summary>
        public AssetSyncBase AssetSync
        {
            get
            {
                if (assetSync == null)
                {
                    assetSync = new AssetSyncBase(this);
                }
                return assetSync;
            }
        }

        /// <summary>
        /// Connects to the phone, starts a lockdown session unless one is running on the current
        /// device handle, and reads its values on the first one.
        /// </summary>
        private bool StartSession()
        {
            lock (lockdown)
            {
                // The running session is reused only when it belongs to the current, non-zero
                // handle.
                if (sessionDevice == IphonePrt && IphonePrt != IntPtr.Zero)
                {
                    return true;
                }
                if (IphoneApi.AMDeviceConnect(IphonePrt) != 0)
                {
                    return false;
                }
                // A failed pairing check or session start disconnects again, so a failed call
                // leaves no connection open.
                if (IphoneApi.AMDeviceValidatePairing(IphonePrt) != 0 || IphoneApi.AMDeviceStartSession(IphonePrt) != 0)
                {
                    IphoneApi.AMDeviceDisconnect(IphonePrt);
                    return false;
                }
                // Set before the reads below so the session counts as running; GetValue does not
                // start a session itself. ProductType and ProductVersion fall back to empty
                // strings, so ProductType and VersionNumber never see null.
                sessionDevice = IphonePrt;
                productType = GetValue(null, "ProductType") as string ?? string.Empty;
                productVersion = GetValue(null, "ProductVersion") as string ?? string.Empty;
                SerialNumber = GetValue(null, "SerialNumber") as string;
                Imei = GetValue(null, "InternationalMobileEquipmentIdentity") as string;
                Mobilephone = GetValue(null, "PhoneNumber") as string;
                ModelName = productType;
                SystemVersion = productVersion;
                return true;
            }
        }

        private object GetValue(string domain, string key)
        {
            // Converts domain and key to CF objects, asks the device for the value and converts
            // the answer to a managed object before the three CF references are released. It
            // starts no session, so its callers run StartSession first.
            IntPtr cfDomain = Tool.CFTypeFromManagedType(domain);
            IntPtr cfKey = Tool.CFTypeFromManagedType(key);
            IntPtr value = IphoneApi.AMDeviceCopyValue(IphonePrt, cfDomain, cfKey);
            object result = Tool.ManagedTypeFromCFType(ref value);
            IphoneApi.CFRelease(value);
            IphoneApi.CFRelease(cfDomain);
            IphoneApi.CFRelease(cfKey);
            return result;
        }

        public void StopSession()
        {
            lock (lockdown)
            {
                // Only the session is stopped; the connection opened by StartSession stays open
                // until Disconnect.
                if (sessionDevice != IntPtr.Zero)
                {
                    IphoneApi.AMDeviceStopSession(sessionDevice);
                    sessionDevice = IntPtr.Zero;
                }
            }
        }

        public void Disconnect()
        {
            lock (lockdown)
            {
                // After this, sessionDevice is Zero, so the next StartSession connects and pairs
                // again.
                StopSession();
                IphoneApi.AMDeviceDisconnect(IphonePrt);
            }
        }

        public CoreDiskUsage GetCoreDiskUsage()
        {
            CoreDiskUsage usage = new CoreDiskUsage();
            // The disk usage domain is read with no key and expected back as a dictionary. If the
            // session cannot start, the answer is not a dictionary or the key is absent,
            // TotalDataAvailable stays 0.
            Dictionary<object, object> values = StartSession() ? GetValue("com.apple.disk_usage", null) as Dictionary<object, object> : null;
            if (values != null && values.ContainsKey("TotalDataAvailable"))
            {
                usage.TotalDataAvailable = (long)values["TotalDataAvailable"];
            }
            return usage;
        }

        public override bool StartService(string SeviceName, ref int SocketInt)
        {
            lock (lockdown)
            {
                if (!StartSession())
                {
                    return false;
                }
                IntPtr name = Tool.CFTypeFromManagedType(SeviceName);
                int socket;
                // The CF name is released whether or not the start succeeded, and SocketInt is
                // written only on success, so a failed start leaves the caller's value as it was.
                int result = IphoneApi.AMDeviceStartService(IphonePrt, name, out socket, IntPtr.Zero);
                IphoneApi.CFRelease(name);
                if (result != 0)
                {
                    return false;
                }
                SocketInt = socket;
                return true;
            }
        }

        /// <summary>
        /// Sends a plist message (dictionaries, lists, strings, numbers, data) on a service socket.
        /// </summary>
        public bool send_message_managed(int socket, object message)
        {
            if (socket == 0)
            {
                return false;
            }
            // The frame is a 4-byte big-endian body length followed by the binary plist; a
            // 300-byte body gets the header 00 00 01 2C. Success means a single send call wrote
            // the whole frame, so a shorter write returns false. A socket of 0 counts as not open.
            byte[] body = Tool.GetBinaryFormatPropertyListBytes(message);
            byte[] frame = new byte[4 + body.Length];
            frame[0] = (byte)(body.Length >> 24);
            frame[1] = (byte)(body.Length >> 16);
            frame[2] = (byte)(body.Length >> 8);
            frame[3] = (byte)body.Length;
            body.CopyTo(frame, 4);
            return IphoneApi.send(socket, frame, frame.Length, 0) == frame.Length;
        }

        /// <summary>
        /// The next plist message of a service socket, or null when none comes.
        /// </summary>
        public object receive_message(int socket)
        {
            // Reads the 4-byte header, rebuilds the big-endian length (00 00 01 2C gives 300) and
            // then reads exactly that many bytes; a closed socket at either step gives null. The
            // body is wrapped in CFData, parsed to a property list and converted to managed
            // objects, and both CF references are released afterwards.
            byte[] header = Receive(socket, 4);
            byte[] body = header == null ? null : Receive(socket, (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3]);
            if (body == null)
            {
                return null;
            }
            IntPtr data = IphoneApi.CFDataCreate(IntPtr.Zero, body, body.Length);
            IntPtr plist = IphoneApi.CFPropertyListCreateFromXMLData(IntPtr.Zero, data, 0, IntPtr.Zero);
            object message = Tool.ManagedTypeFromCFType(ref plist);
            IphoneApi.CFRelease(plist);
            IphoneApi.CFRelease(data);
            return message;
        }

        /// <summary>
        /// recv may return fewer bytes than asked, so this loops, asking only for what is still
        /// missing and copying each chunk to its offset. A return of 0 or less discards what was
        /// already read and yields null. A length of 0 returns an empty array without calling recv.
        /// </summary>
        private static byte[] Receive(int socket, int length)
        {
            byte[] buffer = new byte[length];
            int read = 0;
            while (read < length)
            {
                byte[] chunk = new byte[length - read];
                int count = IphoneApi.recv(socket, chunk, chunk.Length, 0);
                if (count <= 0)
                {
                    return null;
                }
                Array.Copy(chunk, 0, buffer, read, count);
                read += count;
            }
            return buffer;
        }

        /// <summary>
        /// Opens the screenshot service and makes its version exchange, unless it is open.
        /// </summary>
        public bool StartScreenshot()
        {
            if (ScreenshotInt != 0)
            {
                return true;
            }
            int socket = 0;
            if (!StartService("com.apple.mobile.screenshotr", ref socket))
            {
                return false;
            }
            // The service opens by sending a version list; the reply echoes its second entry with
            // DLVersionsOk, and the service's answer to that must arrive before the socket is
            // stored. Any failure closes the socket, so ScreenshotInt stays 0 and a later call
            // tries again.
            object[] versions = receive_message(socket) as object[];
            if (versions != null && versions.Length > 1 && send_message_managed(socket, new List<object> { "DLMessageVersionExchange", "DLVersionsOk", versions[1] }) && receive_message(socket) != null)
            {
                ScreenshotInt = socket;
                return true;
            }
            IphoneApi.closesocket(socket);
            return false;
        }

        /// <summary>
        /// An AFC connection on the container of an installed app; Zero when there is none.
        /// </summary>
        public IntPtr GetAfcByFileSharing(string bundleId)
        {
            lock (lockdown)
            {
                IntPtr afc = IntPtr.Zero;
                int socket;
                IntPtr id = Tool.CFTypeFromManagedType(bundleId);
                // afc stays Zero when the session or the house arrest service cannot start;
                // otherwise it holds whatever AFCConnectionOpen wrote. The bundle id's CF string
                // is released on every path.
                if (StartSession() && IphoneApi.AMDeviceStartHouseArrestService(IphonePrt, id, IntPtr.Zero, out socket, IntPtr.Zero) == 0)
                {
                    IphoneApi.AFCConnectionOpen(socket, 0, out afc);
                }
                IphoneApi.CFRelease(id);
                return afc;
            }
        }

        /// <summary>
        /// Where installation_proxy's Archive leaves an app's archive on the media partition.
        /// </summary>
        public string GetArchiveFilePath(string bundleId)
        {
            return "/ApplicationArchives/" + bundleId + ".zip";
        }

        /// <summary>
        /// Runs an installation_proxy command on the socket (one of its own when 0) until it
        /// completes; false on an error.
        /// </summary>
        private bool InstallationProxy(Dictionary<object, object> request, int socket)
        {
            // A socket of 0 means one is opened here and closed at the end; a socket passed in by
            // the caller is left open for further commands.
            bool own = socket == 0;
            if (own && !StartService("com.apple.mobile.installation_proxy", ref socket))
            {
                return false;
            }
            bool result = send_message_managed(socket, request);
            // Replies without a Complete status, such as progress messages, are skipped. The loop
            // ends with true on Complete, or with false on a missing reply or one carrying an
            // Error key. A failed send never enters the loop.
            while (result)
            {
                Dictionary<object, object> reply = receive_message(socket) as Dictionary<object, object>;
                if (reply == null || reply.ContainsKey("Error"))
                {
                    result = false;
                }
                else if (reply.ContainsKey("Status") && reply["Status"].ToString() == "Complete")
                {
                    break;
                }
            }
            if (own)
            {
                IphoneApi.closesocket(socket);
            }
            return result;
        }

        public bool RemoveArchive(string bundleId, int socket)
        {
            Dictionary<object, object> request = new Dictionary<object, object>();
            request.Add("Command", "RemoveArchive");
            request.Add("ApplicationIdentifier", bundleId);
            return InstallationProxy(request, socket);
        }

        /// <summary>
        /// Archives the app on the phone (kArchiveTypeBoth keeps its documents too; uninstall
        /// removes it afterwards), copies the archive to the local .ipa, reporting to SendAction,
        /// and removes the archive from the phone.
        /// </summary>
        public bool ArchiveApplication(string bundleId, IphoneApi.kArchiveType type, bool uninstall, string localPath, delegateSendAction SendAction, BackupAppCom com, int socket)
        {
            Dictionary<object, object> options = new Dictionary<object, object>();
            // SkipUninstall is the inverse of uninstall, so uninstall=false keeps the app
            // installed on the phone.
            options.Add("SkipUninstall", !uninstall);
            // Only kArchiveTypeInfo sets ArchiveType to ApplicationOnly; the other types send no
            // ArchiveType at all.
            if (type == IphoneApi.kArchiveType.kArchiveTypeInfo)
            {
                options.Add("ArchiveType", "ApplicationOnly");
            }
            Dictionary<object, object> request = new Dictionary<object, object>();
            request.Add("Command", "Archive");
            request.Add("ApplicationIdentifier", bundleId);
            request.Add("ClientOptions", options);
            // Cancel is checked before archiving and again before the download starts.
            if (com.Cancel || !InstallationProxy(request, socket))
            {
                return false;
            }
            bool result = !com.Cancel && FileTool.DowFile(GetArchiveFilePath(bundleId), localPath, SendAction);
            // The archive is removed whenever it was created, even if the download failed or was
            // cancelled; the result of the removal does not change the return value.
            RemoveArchive(bundleId, socket);
            return result;
        }

        /// <summary>
        /// Starts the session, reads the phone's values and its apps.
        /// </summary>
        public override bool Connection()
        {
            // On failure Select is cleared and listeners hear ConnectionFailure. On success the
            // state change is raised before the app list is read, then IsData is set and
            // YesRendBase fires if anything subscribed.
            if (!StartSession())
            {
                Select = false;
                ConnectionState = ConnectionStateEnum.ConnectionFailure;
                ConnectionStateChange(this);
                return false;
            }
            ConnectionState = ConnectionStateEnum.YesConnection;
            ConnectionStateChange(this);
            RefreshAppList();
            IsData = true;
            if (YesRendBase != null)
            {
                YesRendBase(this);
            }
            return true;
        }

        /// <summary>
        /// Closes the screenshot socket and the session; the file services reopen when next used.
        /// </summary>
        public override void CloseConnection()
        {
            // Closing the screenshot socket and zeroing it lets StartScreenshot reopen it later.
            if (ScreenshotInt != 0)
            {
                IphoneApi.closesocket(ScreenshotInt);
                ScreenshotInt = 0;
            }
            // Clearing IsConnected makes each file tool's LoadSocket reopen its AFC service on
            // next use. The FileTool getter creates a tool here if none exists yet.
            FileTool.IsConnected = false;
            if (RootFileTool != null)
            {
                RootFileTool.IsConnected = false;
            }
            Rrank.ClearRrandk();
            AppPak.IsLoad = false;
            // Disconnect comes last, after the helpers have been reset.
            Disconnect();
        }

        public override void RefreshAppList()
        {
            // The previous list is kept when AppPak returns null.
            AppPak.RefreshAppList(string.Empty);
            if (AppPak.GetApkList() != null)
            {
                AppList = AppPak.GetApkList();
            }
        }

        /// <summary>
        /// Queues the .ipa and starts the queue.
        /// </summary>
        public override void InstallationApk(string FileName, object o)
        {
            // New entries are marked importance and not a retry; ExtractionInstal then works
            // through the queue.
            InstalInfo ins = new InstalInfo();
            ins.FileName = FileName;
            ins.IsRetry = false;
            ins.ChangeObj = o;
            ins.State = InstallationState.importance;
            this.Rrank.AddRrank(ins);
            Rrank.ExtractionInstal();
        }

        /// <summary>
        /// Installs iTunes from its package DeviceFile (a zip) for an iPhone found on USB without it.
        /// </summary>
        public override bool Installationdriver(string DeviceFile)
        {
            // Only the first device under the USB entry is used; with no USB entry or no
            // sub-device nothing is installed and false is returned.
            if (UsbDevice == null || UsbDevice.SubList.Count == 0)
            {
                return false;
            }
            UsbDevice usb = UsbDevice.SubList[0];
            usb.DeviceFile = DeviceFile;
            Deviceinstallation.device = usb;
            Deviceinstallation.Installation(true, DeviceFileName);
            return true;
        }

        public override void Installationdriver(string DeviceFile, delegateDownloadEveryFile DownloadEveryFile)
        {
            Installationdriver(DeviceFile);
        }

        public override void DaemonApp()
        {
        }

        /// <summary>
        /// There is no contact import for iPhones.
        /// </summary>
        public override void Import(string filelist)
        {
        }

        public override void Save()
        {
        }
    }
}
