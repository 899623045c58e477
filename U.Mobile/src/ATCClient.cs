/*
 * Runs one data-sync session with a connected mobile device over a native connection handle.
 * SyncData starts or reuses the connection through StartATCService, then runs two background
 * threads and waits for both: ReceiveMsgLoop reads device messages and moves the shared status
 * field forward, while SendMsgLoop polls that field every 5 ms and sends the sync request, the
 * metadata and finally the assets. The two threads share status, the one-shot flags, the anchor
 * and the queued manifests through plain fields. The session counts as successful only when status
 * ends at SyncFinished.
 */
namespace U.Mobile
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using System.IO;
    using System.Management;

    using U.MobileTool;

    public class ATCClient
    {
        /// <summary>
        /// Native connection handle; zero until StartATCService creates it, and ReadMessage throws
        /// while it is still zero.
        /// </summary>
        IntPtr atcConn;
        /// <summary>
        /// Cached library identifier; once GetLibraryID has filled it, later calls return it
        /// without reading the device again.
        /// </summary>
        string libraryID;
        /// <summary>
        /// Params of the latest AssetMetrics message; the receive thread replaces the whole
        /// dictionary and then signals metricWaitHandle.
        /// </summary>
        Dictionary<Object, Object> assetMetrics;
        /// <summary>
        /// Signalled when metrics arrive, and again in SyncData's finally block so that anything
        /// waiting on it is released even if no metrics message came.
        /// </summary>
        ManualResetEvent metricWaitHandle;
        /// <summary>
        /// Process names that GetThirdPartyProcess reports when they are running under a name
        /// different from this process.
        /// </summary>
        List<string> thirdPartyProcessNames;
        IphoneMobile device;
        AssetSyncBase syncer;
        /// <summary>
        /// Anchor for the syncer's data class; reset to 0 by each SyncData, replaced from a
        /// ReadyForSync message, passed to SendMetaData and SendHashData, and echoed back in
        /// SendFinishedSyncingMetadata.
        /// </summary>
        int dataClassAnchor;
        SyncCallBack callBack;
        /// <summary>
        /// One-shot flags that make the send loop send the sync request and the metadata only once
        /// per round; SetInitVariables clears both.
        /// </summary>
        bool finishedSendRequestingSync;
        bool finishedSendSyncingMetaData;
        /// <summary>
        /// Manifests queued by the receive thread and consumed by the send thread in
        /// SendAssetManifest.
        /// </summary>
        List<Dictionary<Object, Object>> receivedAssetManifests;
        Thread receiveThread;
        Thread sendThread;
        /// <summary>
        /// Once true, a later StartATCService call only re-sends the power assertion instead of
        /// creating a new connection.
        /// </summary>
        bool isServiceRunning;
        /// <summary>
        /// Library identifier used to create the connection and sent as LibraryID in every
        /// host-info dictionary.
        /// </summary>
        string Prefs;

        internal ATCClient(IphoneMobile device)
        {
            this.atcConn = IntPtr.Zero;
            this.libraryID = string.Empty;
            this.assetMetrics = new Dictionary<Object, Object>();
            this.metricWaitHandle = new ManualResetEvent(false);
            this.thirdPartyProcessNames = new List<string>() { "iTools" };
            this.device = device;
        }

        /// <summary>
        /// True for the whole of SyncData, including the time spent joining both worker threads.
        /// </summary>
        internal bool IsSyncing {
            get;
            private set;
        }

        /// <summary>
        /// Written by both worker threads and polled by both loops to decide what to send next and
        /// when to stop.
        /// </summary>
        private SyncStatus status;
        /// <summary>
        /// When true, both loops leave their while condition and each reports Disposed.
        /// </summary>
        private bool disposing = false;

        /// <summary>
        /// Runs on whichever thread changed the status, so the callback is usually invoked from a
        /// worker thread rather than the caller's.
        /// </summary>
        private void OnStatusChanged(SyncStatus status)
        {
            if (callBack != null)
                callBack(status);
        }

        /// <summary>
        /// Starts a fresh round; called once per session and again when a first ConnectionInvalid
        /// after the sync request makes the loops retry.
        /// </summary>
        private void SetInitVariables()
        {
            this.finishedSendRequestingSync = false;
            this.finishedSendSyncingMetaData = false;
            this.receivedAssetManifests = new List<Dictionary<Object, Object>>();
        }

        /// <summary>
        /// Locks on the instance, so concurrent calls run one after another, and blocks until both
        /// worker threads have ended.
        /// </summary>
        internal SyncResult SyncData(AssetSyncBase assetSyncer, SyncCallBack callBack)
        {
            bool locked = false;
            try
            {
                // The ref overload sets locked only when the monitor is actually taken, so the
                // outer finally exits only a lock it holds.
                Monitor.Enter(this, ref locked);
                this.syncer = assetSyncer;
                this.dataClassAnchor = 0;
                this.callBack = callBack;
                this.IsSyncing = true;

                // Stays Failed unless the final status is SyncFinished; if StartATCService throws,
                // the exception leaves after both finally blocks have run.
                SyncResult ret = SyncResult.Failed;

                try
                {
                    if (this.StartATCService()) {
                    this.status = SyncStatus.Initialized;
                        OnStatusChanged(this.status);
                    SetInitVariables();

                    // Both threads are background threads, so they do not keep the process alive
                    // on their own.
                    this.receiveThread = new Thread(ReceiveMsgLoop);
                    this.receiveThread.IsBackground = true;
                    this.receiveThread.Start();

                    this.sendThread = new Thread(SendMsgLoop);
                    this.sendThread.IsBackground = true;
                        this.sendThread.Start();

                        // Joining both means SyncData returns only after the receive loop has
                        // reached a terminal status and the send loop has finished its transfer or
                        // stopped.
                        this.receiveThread.Join();
                        this.sendThread.Join();
                    }
                }
                finally
                {
                    // The handle is checked first because Set on a closed wait handle throws
                    // instead of signalling.
                    if (!metricWaitHandle.SafeWaitHandle.IsInvalid && !metricWaitHandle.SafeWaitHandle.IsClosed)
                    {
                        metricWaitHandle.Set();
                    }

                    this.receiveThread = null;
                    this.sendThread = null;

                    // For example, a device that sends SyncFinished after receiving the assets
                    // leaves status at SyncFinished and yields Successed; SyncFailed or
                    // ConnectionInvalid yields Failed.
                    if (this.status == SyncStatus.SyncFinished) {
                        ret = SyncResult.Successed;
                    }

                    this.IsSyncing = false;
                }

                return ret;
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Collects the parent of every process named "ATH", looked up through WMI's
        /// ParentProcessId, unless that parent has the current process's name, then adds running
        /// processes whose names are in thirdPartyProcessNames. Any exception ends the scan and
        /// returns what was collected so far.
        /// </summary>
        internal List<Process> GetThirdPartyProcess()
        {
            List<Process> list = new List<Process>();
            try
            {
                string currentProcessName = Process.GetCurrentProcess().ProcessName;

                Process[] processes = Process.GetProcessesByName("ATH");
                int parentProcessId = 0;
                foreach (Process p in processes)
                {
                    ManagementObject mo = new ManagementObject(string.Format("win32_process.handle='{0}'", p.Id));
                    mo.Get();
                    parentProcessId = Convert.ToInt32(mo["ParentProcessId"]);

                    // A parent id of 0 means no parent is recorded, so nothing is added for that
                    // process.
                    if (parentProcessId != 0)
                    {
                        Process parentProc = Process.GetProcessById(parentProcessId);
                        if (parentProc.ProcessName != currentProcessName)
                        {
                            list.Add(parentProc);
                        }
                    }
                }

                foreach (Process p in Process.GetProcesses())
                {
                    // A listed name is skipped when it equals the current process name, so this
                    // program never reports itself.
                    if (this.thirdPartyProcessNames.Exists((name) => (name == p.ProcessName && name != currentProcessName)))
                    {
                        if (!list.Contains(p))
                        {
                            list.Add(p);
                        }
                    }
                }

            }
            catch (Exception)
            {
            }

            return list;
        }

        /// <summary>
        /// Loads the library ID first because the connection is created with it. On the first call
        /// it sends, in order, a power assertion, a cleared assertion, a retain and host info with
        /// no data classes; each step overwrites isServiceRunning, so its final value comes from
        /// SendHostInfo. Failure throws StartServiceException rather than returning false.
        /// </summary>
        private bool StartATCService()
        {
            this.Prefs = GetLibraryID();
            if (!this.isServiceRunning)
            {
                this.atcConn = IphoneApi.ATHostConnectionCreateWithLibrary(this.device.Tool.CFTypeFromManagedType(this.Prefs),
                    this.device.Tool.CFTypeFromManagedType(this.device.Identifier), IntPtr.Zero);

                if (this.atcConn == IntPtr.Zero)
                {
                    throw new StartServiceException("Can't start com.apple.atc service");
                }

                this.isServiceRunning = SendPowerAssertion();


                IphoneApi.ATHostConnectionSendPowerAssertion(this.atcConn, IphoneApi.kCFBooleanFalse);
                this.isServiceRunning = SendConnectionRetain();

                this.isServiceRunning = SendHostInfo(DataClass.None);
            }
            else
            {
                // If the connection is already up, only the power assertion is renewed before the
                // shared check below.
                this.isServiceRunning = SendPowerAssertion();
            }

            if (!this.isServiceRunning)
            {
                throw new StartServiceException("Can't start com.apple.atc service");
            }

            this.status = SyncStatus.Initialized;
            return this.isServiceRunning;
        }

        /// <summary>
        /// Builds the native dictionary, sends it, releases it, and treats a return code of 0 as
        /// success.
        /// </summary>
        private bool SendHostInfo(DataClass dataClasses)
        {
            IntPtr dict = MakeHostInfo(dataClasses);
            int result = IphoneApi.ATHostConnectionSendHostInfo(this.atcConn, dict);
            IphoneApi.CFRelease(dict);
            return result == 0;
        }

        /// <summary>
        /// Version is formatted with four components and the host name is upper-cased; the caller
        /// owns the returned native object and must release it.
        /// </summary>
        private IntPtr MakeHostInfo(DataClass dataClasses)
        {
            Dictionary<Object, Object> hostInfo = new Dictionary<Object, Object>();
            hostInfo.Add("Version", U.Tool.UTool.iTunesVersion.ToString(4));
            hostInfo.Add("SyncHostName", System.Net.Dns.GetHostName().ToUpper());
            hostInfo.Add("LibraryID", this.Prefs);

            List<Object> classArray = MakeClassesArray(dataClasses);
            hostInfo.Add("SyncedDataclasses", classArray);

            return this.device.Tool.CFTypeFromManagedType(hostInfo);
        }

        /// <summary>
        /// Maps flags to names in a fixed order; for example Media|Keybag gives ["Media","Keybag"]
        /// and None gives an empty list.
        /// </summary>
        private List<Object> MakeClassesArray(DataClass dataClasses)
        {
            List<Object> classArray = new List<object>();

            if ((dataClasses & DataClass.Media) == DataClass.Media)
            {
                classArray.Add("Media");
            }
            if ((dataClasses & DataClass.Ringtone) == DataClass.Ringtone)
            {
                classArray.Add("Ringtone");
            }
            if ((dataClasses & DataClass.VoiceMemo) == DataClass.VoiceMemo)
            {
                classArray.Add("VoiceMemo");
            }
            if ((dataClasses & DataClass.Book) == DataClass.Book)
            {
                classArray.Add("Book");
            }
            if ((dataClasses & DataClass.Application) == DataClass.Application)
            {
                classArray.Add("Application");
            }
            if ((dataClasses & DataClass.Keybag) == DataClass.Keybag)
            {
                classArray.Add("Keybag");
            }
            if ((dataClasses & DataClass.Photo) == DataClass.Photo)
            {
                classArray.Add("Photo");
            }
            if ((dataClasses & DataClass.Data) == DataClass.Data)
            {
                classArray.Add("Data");
            }

            return classArray;
        }

        private bool SendConnectionRetain()
        {
            return IphoneApi.ATHostConnectionRetain(this.atcConn) == 0;
        }

        private bool SendPowerAssertion()
        {
            return IphoneApi.ATHostConnectionSendPowerAssertion(this.atcConn, IphoneApi.kCFBooleanTrue) == 0;
        }

        /// <summary>
        /// Downloads the device prefs file to a temp path and reads its first 28 bytes. Two 8-digit
        /// uppercase hex halves come from XOR-ing the 32-bit words at offsets 16 and 24, then 12
        /// and 20. A short read, a missing file or any exception leaves the ID empty.
        /// </summary>
        private string GetLibraryID()
        {
            if (string.IsNullOrEmpty(this.libraryID))
            {
                string clientPref = "/iTunes_Control/iTunes/iTunesPrefs";
                try
                {
                    string localPath = U.Tool.UTool.GetAppTempPathFile();
                    if (this.device.FileTool.Exists(clientPref) && this.device.FileTool.DowFile(clientPref, localPath, null))
                    {
                        using (FileStream sr = new FileStream(localPath, FileMode.Open))
                        {
                            byte[] data = new byte[28];
                            if (sr.Read(data, 0, 28) == 28)
                            {
                                this.libraryID = ((BitConverter.ToUInt32(data, 16) ^ BitConverter.ToUInt32(data, 24))).ToString("X8");
                                this.libraryID += ((BitConverter.ToUInt32(data, 12) ^ BitConverter.ToUInt32(data, 20))).ToString("X8");
                            }
                        }
                    }
                }
                catch(Exception)
                {
                }

                // Fallback when nothing was read: two random values formatted as X8 give a
                // 16-character ID, which is also stored in Prefs.
                if (string.IsNullOrEmpty(this.libraryID))
                {
                    Random random = new Random();
                    this.libraryID = random.Next(1646807274, 1746807274).ToString("X8");
                    this.libraryID += random.Next(1646807274, 1746807274).ToString("X8");
                    this.Prefs = this.libraryID;
                }
            }

            return this.libraryID;
        }

        /// <summary>
        /// Converts the native message to a managed dictionary and releases the native object;
        /// returns null when nothing was read or the message is not a dictionary.
        /// </summary>
        private Dictionary<Object, Object> ReadMessage()
        {
            Dictionary<Object, Object> msg = null;
            if (this.atcConn == IntPtr.Zero)
            {
                throw new Exception("ATC service handle is invalid");
            }

            IntPtr intPtrMsg = IphoneApi.ATHostConnectionReadMessage(this.atcConn);
            if (intPtrMsg != IntPtr.Zero)
            {
                msg = this.device.Tool.ManagedTypeFromCFType(ref intPtrMsg) as Dictionary<Object, Object>;
                IphoneApi.CFRelease(intPtrMsg);
            }

            return msg;
        }

        /// <summary>
        /// Returns an empty string for a null message or one without Command; the receive loop
        /// ignores such messages and reads again.
        /// </summary>
        private string GetCommandFromMessage(Dictionary<Object, Object> msg)
        {
            string command = string.Empty;
            if (msg != null && msg.ContainsKey("Command"))
            {
                command = msg["Command"].ToString();
            }
            return command;
        }

        /// <summary>
        /// Returns null when Params is absent or is not a dictionary; callers reach this only with
        /// a non-null message.
        /// </summary>
        private Dictionary<Object, Object> GetParamsFromMessage(Dictionary<Object, Object> dictMsg)
        {
            if (dictMsg.ContainsKey("Params"))
            {
                return dictMsg["Params"] as Dictionary<Object, Object>;
            }
            return null;
        }

        private bool SendPing()
        {
            return IphoneApi.ATHostConnectionSendPing(this.atcConn) == 0;
        }

        /// <summary>
        /// Keeps reading until a terminal status is reached or disposing is set.
        /// </summary>
        private void ReceiveMsgLoop()
        {
            Dictionary<Object, Object> dictMsg = null;
            int connectionInvalidTimes = 0;

            while (!this.disposing)
            {
                dictMsg = ReadMessage();

                string command = GetCommandFromMessage(dictMsg);
                if (!string.IsNullOrEmpty(command)) {
                switch (command)
                {
                    case "InstalledAssets":
                        break;
                    case "AssetMetrics":
                        // The waiting side is woken only after the new dictionary is in place.
                        this.assetMetrics = GetParamsFromMessage(dictMsg);
                            this.metricWaitHandle.Set();
                            break;
                        // The anchor is looked up under the syncer's data class name; for example
                        // {"Media":"12"} with a Media syncer gives 12, and a value that does not
                        // parse sets it to 0. ReadyForSync then lets the send thread send the
                        // metadata.
                        case "ReadyForSync":
                            {
                                Dictionary<Object, Object> msgParams = GetParamsFromMessage(dictMsg);
                                if (msgParams != null && msgParams.ContainsKey("DataclassAnchors"))
                                {
                                    Dictionary<Object, Object> anchors = msgParams["DataclassAnchors"] as Dictionary<Object, Object>;
                                    if (anchors.ContainsKey(this.syncer.DataClass.ToString()))
                                    {
                                        int.TryParse(anchors[this.syncer.DataClass.ToString()].ToString(), out this.dataClassAnchor);
                                    }
                                }

                                this.status = SyncStatus.ReadyForSync;
                                OnStatusChanged(this.status);
                            }
                        break;
                    case "AssetManifest":
                        Dictionary<Object, Object> paras = GetParamsFromMessage(dictMsg);
                        if (paras != null && paras.ContainsKey("AssetManifest"))
                        {
                            this.receivedAssetManifests.Add(paras["AssetManifest"] as Dictionary<Object, Object>);
                        }
                        // Set without notifying the callback, once the manifest is queued; the send
                        // thread picks it up and starts the transfer.
                        this.status = SyncStatus.RequestingFiles;

                        break;
                    case "SyncFinished":
                        this.status = SyncStatus.SyncFinished;
                            OnStatusChanged(this.status);
                        break;
                    case "SyncFailed":
                        this.status = SyncStatus.SyncFailed;
                            OnStatusChanged(this.status);
                        break;
                    // Pings are answered at once from the receive thread.
                    case "Ping":
                        SendPing();
                        break;
                    // Forwards the asset ID with the device's error code, or "-1" when the message
                    // has none.
                    case "FileError":
                        {
                            Dictionary<Object, Object> paramsMsg = GetParamsFromMessage(dictMsg);
                            if (paramsMsg != null && paramsMsg.ContainsKey("AssetID"))
                            {
                                object dataClass = string.Empty;
                                paramsMsg.TryGetValue("Dataclass", out dataClass);
                                this.syncer.FileError(paramsMsg["AssetID"].ToString(),
                                    paramsMsg.ContainsKey("ErrorCode") ? paramsMsg["ErrorCode"].ToString() : "-1");
                            }
                        }
                        break;
                    // Sets SyncAllowed, the status that makes the send loop send the sync request.
                    case "SyncAllowed":
                        {
                            Dictionary<Object, Object> paramsMsg = GetParamsFromMessage(dictMsg);
                            if (paramsMsg != null)
                            {
                                bool autoSync = true;
                                if (paramsMsg.ContainsKey("AutoSync"))
                                {
                                    autoSync = bool.Parse(paramsMsg["AutoSync"].ToString());
                                }
                            }
                            
                            this.status = SyncStatus.SyncAllowed;
                            OnStatusChanged(this.status);
                        }
                        break;
                    // The first ConnectionInvalid can be absorbed: in SyncAllowed it is skipped,
                    // and in ReadyForSync after the request it resets to SyncAllowed with cleared
                    // flags, so the request is sent again. The counter never resets inside this
                    // loop, so a second one, or any one in another state, ends the session.
                    case "ConnectionInvalid":
                            {
                                connectionInvalidTimes++;
                                if (connectionInvalidTimes < 2)
                                {
                                    if (this.status == SyncStatus.SyncAllowed)
                                    {
                                        // continue restarts the while loop directly, skipping the
                                        // terminal-status check below.
                                        continue;
                                    }
                                    else if (this.status == SyncStatus.ReadyForSync
                                        && this.finishedSendRequestingSync)
                                    {
                                        this.status = SyncStatus.SyncAllowed;
                                        SetInitVariables();
                                        continue;
                                    }
                                }

                                this.status = SyncStatus.ConnectionInvalid;
                                OnStatusChanged(this.status);
                            }
                            break;

                }

                    // RequestingFiles is not terminal, so the receive thread keeps handling Ping
                    // and FileError during the transfer.
                    if (this.status == SyncStatus.SyncFailed
                        || this.status == SyncStatus.SyncFinished
                        || this.status == SyncStatus.ConnectionInvalid)
                    {
                        break;
                    }
                }
            }

            // Each loop reports Disposed on its own, so the callback can receive it twice.
            if (disposing)
            {
                this.status = SyncStatus.Disposed;
                OnStatusChanged(this.status);
            }
        }

        /// <summary>
        /// Polls the shared status every 5 ms and sends each step once, in the order the device's
        /// messages allow.
        /// </summary>
        private void SendMsgLoop()
        {
            while (!this.disposing)
            {
                if (!this.finishedSendRequestingSync
                    && this.status == SyncStatus.SyncAllowed)
                {
                    // The flag is set before sending, so the request goes out once per round
                    // whether or not the send succeeds; if the power assertion fails, no request
                    // is sent.
                    this.finishedSendRequestingSync = true;
                    if (SendPowerAssertion()) {
                    SendRequestingSync();
                    }
                    continue;
                }

                if (!this.finishedSendSyncingMetaData 
                    && this.status == SyncStatus.ReadyForSync)
                {
                    // A metadata failure sets SyncFailed here and ends the loop without calling
                    // the callback.
                    this.finishedSendSyncingMetaData = true;

                    bool result = SendSyncingMetaData();
                    if (result)
                    {
                        continue;
                    }
                    else
                    {
                        this.status = SyncStatus.SyncFailed;
                        break;
                    }
                }

                // The send thread transfers the queued assets and then exits, leaving the receive
                // thread to wait for SyncFinished or a failure.
                if (this.status == SyncStatus.RequestingFiles)
                {
                    SendAssetManifest();
                    break;
                }

                if (this.status == SyncStatus.SyncFinished
                    || this.status == SyncStatus.SyncFailed
                    || this.status == SyncStatus.ConnectionInvalid)
                {
                    break;
                }

                Thread.Sleep(5);
            }

            if (disposing)
            {
                this.status = SyncStatus.Disposed;
                OnStatusChanged(this.status);
            }
        }

        /// <summary>
        /// Requested classes always include Keybag, the anchors dictionary always carries Media
        /// with "0", and the host info adds Data to the syncer's class; all three native objects
        /// are released after the send.
        /// </summary>
        private bool SendRequestingSync()
        {
            IntPtr classArray = this.device.Tool.CFTypeFromManagedType(this.MakeClassesArray(this.syncer.DataClass | DataClass.Keybag));
            Dictionary<Object, Object> dictAnchors = new Dictionary<object, object>();
                dictAnchors.Add(DataClass.Media.ToString(), "0");
            IntPtr anchores = this.device.Tool.CFTypeFromManagedType(dictAnchors);

            IntPtr hostInfo = MakeHostInfo(this.syncer.DataClass | DataClass.Data);

            int result = IphoneApi.ATHostConnectionSendSyncRequest(this.atcConn, classArray, anchores, hostInfo);
            IphoneApi.CFRelease(classArray);
            IphoneApi.CFRelease(anchores);
            IphoneApi.CFRelease(hostInfo);

            return result == 0;
        }

        /// <summary>
        /// Sends a sync-failed message with the fixed code 4.
        /// </summary>
        private bool SendSyncFailed()
        {
            return IphoneApi.ATHostConnectionSendSyncFailed(this.atcConn, 4) == 0;
        }

        /// <summary>
        /// Sends the syncer's metadata for the current anchor; for Media it also sends hash data
        /// with the connection's session ID. Metadata failure sends a sync-failed message, but a
        /// hash failure only returns false. The finishing message goes out only when both succeed.
        /// </summary>
        private bool SendSyncingMetaData()
        {
            bool result = false;
            { 
                result = this.syncer.SendMetaData(this.dataClassAnchor);
                if (!result)
                {
                    this.SendSyncFailed();
                    return result;
                }

                if (this.syncer.DataClass == DataClass.Media)
                {
                    result = this.syncer.SendHashData(this.dataClassAnchor, IphoneApi.ATHostConnectionGetGrappaSessionId(this.atcConn));
                    if (!result)
                    {
                        return result;
                    }
                }
            }

            result = this.SendFinishedSyncingMetadata();

            return result;
        }

        /// <summary>
        /// Application sends no anchors; the classes always hold Keybag=1 plus the syncer's class
        /// unless it is None. For example, Media with anchor 12 gives anchors {"Media":"12"} and
        /// classes {"Keybag":1,"Media":1}.
        /// </summary>
        private bool SendFinishedSyncingMetadata()
        {
            Dictionary<Object, Object> dictAnchors = new Dictionary<object, object>();
            if (this.syncer.DataClass != DataClass.Application)
            {
                dictAnchors.Add(this.syncer.DataClass.ToString(), this.dataClassAnchor.ToString());
            }

            IntPtr cfAnchors = this.device.Tool.CFTypeFromManagedType(dictAnchors);

            Dictionary<Object, Object> dictClasses = new Dictionary<Object, Object>();
                dictClasses.Add(DataClass.Keybag.ToString(), 1);
            if (this.syncer.DataClass != DataClass.None)
                {
                dictClasses.Add(this.syncer.DataClass.ToString(), 1);
                }

            IntPtr cfClasses = this.device.Tool.CFTypeFromManagedType(dictClasses);

            int result = IphoneApi.ATHostConnectionSendMetadataSyncFinished(this.atcConn, cfClasses, cfAnchors);

            IphoneApi.CFRelease(cfClasses);
            IphoneApi.CFRelease(cfAnchors);
            return result == 0;
        }

        /// <summary>
        /// Sends every asset ID found in the queued manifests, stopping early when status turns to
        /// SyncFailed or ConnectionInvalid. Overall progress for each asset starts at index/count;
        /// with 4 IDs the third starts at 0.5, reports 0.625 when half sent, and 0.75 when done.
        /// </summary>
        private void SendAssetManifest()
        {
            if (this.receivedAssetManifests.Count > 0)
            {
                List<string> ids = GetAssetIDsFromAssetManifest();
                if (ids.Count > 0) {
                double overallProgress = 0;
                int index = 0;
                bool result = false;
                bool cancel = false;
                foreach (string id in ids)
                {
                        if (this.status == SyncStatus.SyncFailed || this.status == SyncStatus.ConnectionInvalid)
                    {
                        break;
                    }

                    overallProgress = ((double)index / (double)ids.Count);

                    AssetManifest manifest = this.syncer.GetAsset(id);
                    // An ID the syncer does not know gets an empty placeholder that counts as
                    // success, so the device receives a completion with an empty path.
                    if (manifest == null)
                    {
                        manifest = new AssetManifest();
                        manifest.AssetID = id;
                            manifest.LocalPath = string.Empty;
                            manifest.AssetPath = string.Empty;
                            result = true;
                    }
                    else
                        {
                        result = this.syncer.SendAsset(manifest, overallProgress, delegate(SendAssetProgressArgs args)
                        {
                            cancel = args.Cancel;
                            this.SendFileProgress(id, this.syncer.DataClass, args.AssetProgress, overallProgress + (1.0 / ids.Count) * args.AssetProgress);
                        });
                        }

                        // cancel is set inside the progress callback; a cancel sends sync-failed
                        // and skips all remaining assets.
                        if (cancel)
                        {
                            this.SendSyncFailed();
                            break;
                        }

                        if (!result)
                    {
                        // A failed asset is reported with error code 3, and the loop still moves
                        // on to the next one.
                        this.SendFileError(id, this.syncer.DataClass, 3);
                    }
                    else
                    {
                        this.SendFileProgress(id, this.syncer.DataClass, 1, overallProgress + 1.0 / ids.Count);
                        this.SendAssetCompleted(id, this.syncer.DataClass, manifest.AssetPath);
                    }

                    index++;
                }
        }
        }
            }

        /// <summary>
        /// Converts the three strings to native values, sends the completion and releases them; a
        /// return code of 0 means success.
        /// </summary>
        internal bool SendAssetCompleted(string assetID, DataClass dataClass, string assetPath)
        {
            IntPtr cfStringAssetID = this.device.Tool.CFTypeFromManagedType(assetID);
            IntPtr cfStringDataClass = this.device.Tool.CFTypeFromManagedType(dataClass.ToString());
            IntPtr cfIntPtrassetPath = this.device.Tool.CFTypeFromManagedType(assetPath);

            int result = IphoneApi.ATHostConnectionSendAssetCompleted(this.atcConn, cfStringAssetID, cfStringDataClass, cfIntPtrassetPath);
            IphoneApi.CFRelease(cfStringAssetID);
            IphoneApi.CFRelease(cfStringDataClass);
            IphoneApi.CFRelease(cfIntPtrassetPath);

            return result == 0;
        }

        private bool SendFileError(string fileName, DataClass dataClass, int errorNumber)
        {
            IntPtr cfFileName = this.device.Tool.CFTypeFromManagedType(fileName);
            IntPtr cfDataClass = this.device.Tool.CFTypeFromManagedType(dataClass.ToString());

            int result = IphoneApi.ATHostConnectionSendFileError(this.atcConn, cfFileName, cfDataClass, errorNumber);
            IphoneApi.CFRelease(cfFileName);
            IphoneApi.CFRelease(cfDataClass);
            return result == 0;
        }

        /// <summary>
        /// Progress values are passed through as given; SendAssetManifest supplies per-asset and
        /// overall fractions between 0 and 1.
        /// </summary>
        internal bool SendFileProgress(string assetID, DataClass dataClass, double assetProgress, double overallProgress)
        {
            IntPtr cfAssetID = this.device.Tool.CFTypeFromManagedType(assetID);
            IntPtr cfDataClass = this.device.Tool.CFTypeFromManagedType(dataClass.ToString());
            int result = IphoneApi.ATHostConnectionSendFileProgress(this.atcConn, cfAssetID, cfDataClass, assetProgress, overallProgress);
            IphoneApi.CFRelease(cfAssetID);
            IphoneApi.CFRelease(cfDataClass);
            return result == 0;
        }

        /// <summary>
        /// Walks every value in every manifest that is an object array and takes the AssetID of
        /// each entry that has one; manifest keys play no part, and duplicates are kept in
        /// enumeration order.
        /// </summary>
        private List<string> GetAssetIDsFromAssetManifest()
        {
            List<string> ids = new List<string>();
            string syncingDataClass = this.syncer.DataClass.ToString();

            { 
            foreach (Dictionary<Object, Object> recvManifest in this.receivedAssetManifests)
            {
                foreach (KeyValuePair<Object, Object> pair in recvManifest)
                {
                    object[] array = pair.Value as object[];
                    if (array != null)
                    {
                        foreach (object item in array)
                        {
                            Dictionary<Object, Object> dict = item as Dictionary<Object, Object>;
                                if (dict.ContainsKey("AssetID"))
                            {
                                    ids.Add(dict["AssetID"].ToString());
                                }
                            }
                        }
                    }
                }
            }

            return ids;
        }
    }
}
