/*
 * Runs a sync session with a connected device through native ATHostConnection calls on a handle
 * kept in ATHostPrt. A library ID is built from a prefs file copied off the device, and it is
 * passed both to the handle factory and to the host-info dictionaries. A background reader thread
 * (ReadAtHost) takes device messages and sets shared flags and fields: SyncAllowed, ReadyForSync,
 * isassetMetrics, AssetManifest, the anchors, the Grappa bytes and the Params dictionaries. The
 * public methods send a request, start the reader, then poll those flags every 50 ms until a
 * timeout or IsEnd. Asset transfer copies files into fixed device folders, then reports progress
 * and completion for each asset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using U.LoggerService;
using U.MobileTool;
using U.Tool;
using System.Threading;
using System.IO;
using System.Windows.Forms;
namespace U.Mobile
{
    using Thread = System.Threading.Thread;

    public class ATHost
    {
        /// <summary>
        /// Written only by SetCreateFolder, always to "/Airlock/Media/Artwork/"; until then it is
        /// null.
        /// </summary>
        private string artworkFolderOnDevice;
        /// <summary>
        /// SendAsset appends the asset ID to this folder to name artwork files, so the value must
        /// end with a slash.
        /// </summary>
        protected string ArtworkFolderOnDevice
        {
            get { return artworkFolderOnDevice; }
            private set { artworkFolderOnDevice = value; }
        }
        /// <summary>
        /// Holds the Params of the latest AssetManifest message, or null when that message has no
        /// Params dictionary.
        /// </summary>
        private Dictionary<object, object> assetManifest;
        /// <summary>
        /// Set by the reader on an AssetManifest message, or forced true by ATHostSendSyncFinished
        /// after 3 seconds when it is not waiting for a manifest; that method clears it before
        /// sending.
        /// </summary>
        private bool AssetManifest;
        /// <summary>
        /// Holds the Params of the latest AssetMetrics message; GetAssetMetrics returns it once
        /// isassetMetrics turns true.
        /// </summary>
        private Dictionary<object, object> assetMetrics;
        /// <summary>
        /// Native connection handle; IntPtr.Zero means no connection. Zeroing it ends the reader
        /// loop and makes ATHostConnection create a new handle.
        /// </summary>
        public IntPtr ATHostPrt;
        /// <summary>
        /// Filled from DeviceInfo["Grappa"] when a ReadyForSync message carries it.
        /// </summary>
        private byte[] GrappaData;
        /// <summary>
        /// Session id read from the native connection after ReadyForSync or AssetMetrics waits.
        /// </summary>
        public uint GrappaID;
        /// <summary>
        /// Set by the reader on AssetMetrics and cleared by GetAssetMetrics just before it sends
        /// host info.
        /// </summary>
        public bool isassetMetrics;
        /// <summary>
        /// Media anchor from the last ReadyForSync message, sent back in ATHostSendSyncFinished;
        /// null if no such message was seen.
        /// </summary>
        private string Media;
        private IphoneMobile mobile;
        /// <summary>
        /// Library ID from GetiTunesPrefs: 16 hex digits, or empty when the prefs file cannot be
        /// read.
        /// </summary>
        private string PrefSstr;
        /// <summary>
        /// Set by the reader on ReadyForSync; only ATHostSendSyncFinished clears it.
        /// </summary>
        private bool ReadyForSync;
        private string Ringtone;
        /// <summary>
        /// Set by the reader on SyncAllowed; only ATHostSendSyncFinished clears it.
        /// </summary>
        private bool SyncAllowed;
        /// <summary>
        /// At most one live reader is kept; StartReadAtHost replaces it only after it has exited.
        /// </summary>
        private Thread readerThread;
        /// <summary>
        /// Stop flag set from outside; the connection and sync-request waits end early when it is
        /// true.
        /// </summary>
        public bool IsEnd;

        public ATHost(IphoneMobile _mobile)
        {
            this.mobile = _mobile;
        }

        /// <summary>
        /// Returns true at once when a handle exists, without checking SyncAllowed. Otherwise it
        /// creates a handle, announces the host and returns whether SyncAllowed arrived within
        /// about 30 seconds.
        /// </summary>
        private bool ATHostConnection()
        {
            if (this.ATHostPrt != IntPtr.Zero)
            {
                return true;
            }
            // The library ID must exist before the handle is created, because CreateWithLibrary
            // takes it.
            this.PrefSstr = this.GetiTunesPrefs();
            this.ATHostPrt = this.mobile.Tool.CreateWithLibrary(this.PrefSstr, mobile.Identifier);
            if (this.ATHostPrt != IntPtr.Zero)
            {
                // The reader is started before host info is sent so the reply is consumed; it
                // spins until the handle is non-zero.
                this.StartReadAtHost();
                // If the assertion fails, no host info is sent, and the result is whatever
                // SyncAllowed already holds.
                if (this.ConnectionSendPowerAssertion(this.ATHostPrt, true))
                {
                    // A null data list makes the host info name only the "Data" class.
                    IntPtr value = this.mobile.Tool.CFTypeFromManagedType(this.GetConnectionSendHostInfo(null, PrefSstr));
                    U.MobileTool.IphoneApi.ATHostConnectionSendHostInfo(this.ATHostPrt, value);
                    // The assertion is dropped after host info is sent and before the wait, so it
                    // is not held during polling.
                    this.ConnectionSendPowerAssertion(this.ATHostPrt, false);
                    DateTime now = DateAndTime.Now;
                    double totalSeconds = DateAndTime.Now.Subtract(now).TotalSeconds;
                    // Polls every 50 ms and stops on SyncAllowed, 30 seconds elapsed or IsEnd,
                    // which is at most about 600 polls.
                    do
                    {
                        U.Tool.UTool.WaitSeconds(0.05);
                        totalSeconds = DateAndTime.Now.Subtract(now).TotalSeconds;
                    }
                    while (!(this.SyncAllowed || (totalSeconds >= 30.0) || this.IsEnd));
                }
            }
            return this.SyncAllowed;
        }

        /// <summary>
        /// Sends one assertion with no retry or pause. IIf returns a boxed value, which is cast
        /// back to IntPtr; the result is false when there is no handle.
        /// </summary>
        public bool ATHostConnectionSendPowerAssertion(bool blnValue)
        {
            if (this.ATHostPrt != IntPtr.Zero)
            {
                return (U.MobileTool.IphoneApi.ATHostConnectionSendPowerAssertion(this.ATHostPrt, (IntPtr)Interaction.IIf(blnValue, U.MobileTool.IphoneApi.kCFBooleanTrue, U.MobileTool.IphoneApi.kCFBooleanFalse)) == 0);
            }
            return false;
        }

        /// <summary>
        /// Same as the two-argument overload with isSyncPhoto false.
        /// </summary>
        public bool ATHostSendSyncFinished(bool blnWaitingAssetManifest)
        {
            return this.ATHostSendSyncFinished(blnWaitingAssetManifest, false);
        }

        /// <summary>
        /// Opens or reuses the connection, sends MetadataSyncFinished with class and anchor
        /// dictionaries, and waits for the reader to report an asset manifest.
        /// </summary>
        public bool ATHostSendSyncFinished(bool blnWaitingAssetManifest, bool isSyncPhoto)
        {
            bool blnResult = false;
            if (!this.ATHostConnection())
            {
                return blnResult;
            }
            // All three flags are cleared so the wait below reacts only to messages that arrive
            // after this point.
            this.AssetManifest = false;
            this.SyncAllowed = false;
            this.ReadyForSync = false;

            Dictionary<object, object> classes = new Dictionary<object, object>();
            // A photo sync sends only the "Photo" class and an empty anchor dictionary; otherwise
            // four classes are sent with the stored Media and Ringtone anchors.
            if (isSyncPhoto)
            {
                classes.Add("Photo", 1);
            }
            else
            {
                classes.Add("Keybag", 1);
                classes.Add("Media", 1);
                classes.Add("Ringtone", 1);
                classes.Add("None", 1);
            }
            Dictionary<object, object> anchors = new Dictionary<object, object>();
            if (!isSyncPhoto)
            {
                anchors.Add("Media", this.Media);
                anchors.Add("Ringtone", this.Ringtone);
            }
            IntPtr cfClasses = this.mobile.Tool.CFTypeFromManagedType(classes);
            IntPtr cfAnchors = this.mobile.Tool.CFTypeFromManagedType(anchors);
            U.MobileTool.IphoneApi.ATHostConnectionSendPowerAssertion(this.ATHostPrt, U.MobileTool.IphoneApi.kCFBooleanTrue);
            U.MobileTool.IphoneApi.ATHostConnectionSendMetadataSyncFinished(this.ATHostPrt, cfClasses, cfAnchors);
            // Restarts the reader in case it already stopped, for example after a SyncFinished
            // message.
            this.StartReadAtHost();
            DateTime now = DateAndTime.Now;
            TimeSpan span = new TimeSpan();
            // Example: with blnWaitingAssetManifest false and no manifest, the loop ends after
            // just over 3 seconds and returns true. With it true, the loop waits up to 20 seconds
            // and returns false if none comes.
            do
            {
                U.Tool.UTool.WaitSeconds(0.05);
                span = new TimeSpan(DateAndTime.Now.Ticks - now.Ticks);
                if (this.AssetManifest)
                {
                    break;
                }
                if (!blnWaitingAssetManifest && (span.TotalSeconds > 3.0))
                {
                    this.AssetManifest = true;
                    break;
                }
            }
            while (span.TotalSeconds < 20.0);
            return this.AssetManifest;
        }

        /// <summary>
        /// Sends a sync request for every data class set in syncType. Returns true only if the
        /// reader sees ReadyForSync within 40 seconds.
        /// </summary>
        public bool ATHostSendSyncRequest(ATHostSyncType syncType)
        {
            bool blnResult = false;
            object locker = new object();
            lock (locker)
            {
                if (!this.ATHostConnection())
                {
                    return blnResult;
                }
                // A half-second pause comes after the connection is up and before the power
                // assertion.
                UTool.WaitSeconds(0.5);
                if (!this.ATHostConnectionSendPowerAssertion(true))
                {
                    return blnResult;
                }
                Dictionary<object, object> dicProtoDataClass = new Dictionary<object, object>();
                List<object> lstDataClass = new List<object>();
                // A member matches when all of its bits are set in syncType. For syncType = A|B,
                // both A and B are added; a member worth 0, if defined, always matches because x &
                // 0 == 0.
                Array enumValues = Enum.GetValues(typeof(ATHostSyncType));
                IEnumerator enumerator = enumValues.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    ATHostSyncType dataClass = (ATHostSyncType)Conversions.ToInteger(enumerator.Current);
                    if ((syncType & dataClass) == dataClass)
                    {
                        // Each class gets the anchor "0" and is also listed in the data-class
                        // array sent with the request.
                        dicProtoDataClass.Add(dataClass.ToString(), "0");
                        lstDataClass.Add(dataClass.ToString());
                    }
                }
                object sendHostInfo = this.GetConnectionSendHostInfo(lstDataClass, PrefSstr);
                IntPtr cfAnchors = this.mobile.Tool.CFTypeFromManagedType(dicProtoDataClass);
                IntPtr cfDataClasses = this.mobile.Tool.CFTypeFromManagedType(lstDataClass);
                IntPtr cfTypeHostInfo = this.mobile.Tool.CFTypeFromManagedType(sendHostInfo);
                // The request is sent before the reader restarts, and the reader queues the
                // ReadyForSync reply that the loop below polls.
                U.MobileTool.IphoneApi.ATHostConnectionSendSyncRequest(this.ATHostPrt, cfDataClasses, cfAnchors, cfTypeHostInfo);
                StartReadAtHost();
                DateTime now = DateAndTime.Now;
                TimeSpan span = new TimeSpan();
                bool ready = false;
                // Ends when ReadyForSync is seen, when IsEnd is set (result stays false) or when
                // over 40 seconds pass (returns false).
                do
                {
                    span = new TimeSpan(DateTime.Now.Ticks - now.Ticks);
                    if (span.TotalSeconds > 40)
                    {
                        return blnResult;
                    }
                    U.Tool.UTool.WaitSeconds(0.05);
                    if (!this.ReadyForSync)
                    {
                        // After 10 seconds without ReadyForSync, the session id is read again on
                        // each poll while waiting.
                        TimeSpan ts = DateAndTime.Now.Subtract(now);
                        if (ts.TotalSeconds >= 10)
                        {
                            ready = this.ReadyForSync;
                            blnResult = ready;
                            if (ready)
                            {
                                GrappaID = U.MobileTool.IphoneApi.ATHostConnectionGetGrappaSessionId(ATHostPrt);
                            }
                            else
                            {
                                GrappaID = U.MobileTool.IphoneApi.ATHostConnectionGetGrappaSessionId(ATHostPrt);
                            }
                        }
                    }
                    else
                    {
                        ready = this.ReadyForSync;
                        blnResult = ready;
                        if (ready)
                        {
                            GrappaID = U.MobileTool.IphoneApi.ATHostConnectionGetGrappaSessionId(ATHostPrt);
                        }
                        else
                        {
                            GrappaID = U.MobileTool.IphoneApi.ATHostConnectionGetGrappaSessionId(ATHostPrt);
                        }
                    }
                }
                while (!this.ReadyForSync && !IsEnd);
            }
            return blnResult;
        }

        /// <summary>
        /// After release the handle is zeroed, so the reader exits on its next check and
        /// ATHostConnection builds a new connection.
        /// </summary>
        private void ConnectionRelease()
        {
            if (this.ATHostPrt != IntPtr.Zero)
            {
                U.MobileTool.IphoneApi.ATHostConnectionRelease(this.ATHostPrt);
                this.ATHostPrt = IntPtr.Zero;
            }
        }

        /// <summary>
        /// To enable, the assertion is sent twice, and there is a 100 ms pause after the second
        /// one succeeds. Exceptions are swallowed, and the result reflects the last status code.
        /// </summary>
        private bool ConnectionSendPowerAssertion(IntPtr ATHostPrt, bool enable)
        {
            int status = 0;
            try
            {
                if (enable)
                {
                    status = U.MobileTool.IphoneApi.ATHostConnectionSendPowerAssertion(ATHostPrt, U.MobileTool.IphoneApi.kCFBooleanTrue);
                    if (status != 0)
                    {
                        return false;
                    }
                    status = U.MobileTool.IphoneApi.ATHostConnectionSendPowerAssertion(this.ATHostPrt, U.MobileTool.IphoneApi.kCFBooleanTrue);
                    if (status == 0)
                    {
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    status = U.MobileTool.IphoneApi.ATHostConnectionSendPowerAssertion(this.ATHostPrt, U.MobileTool.IphoneApi.kCFBooleanFalse);
                }
            }
            catch (Exception)
            {
            }
            return (status == 0);
        }

        /// <summary>
        /// Null or empty input throws; an existing folder is left as it is.
        /// </summary>
        private void CreateFolder(string syncFolder)
        {
            if (string.IsNullOrEmpty(syncFolder))
            {
                throw new ArgumentNullException("syncFolder can't be null");
            }
            if (!mobile.FileTool.Exists(syncFolder))
            {
                mobile.FileTool.CreateDirectory(syncFolder);
            }
        }

        /// <summary>
        /// Returns the device folder for a data class and creates it when missing; each creation
        /// through SetCreateFolder also makes the artwork folder. Example: Book creates
        /// "/Airlock/Book/" and then "/Airlock/Media/", and returns "/Airlock/Media/". An unlisted
        /// class creates nothing and returns an empty string.
        /// </summary>
        private string CreateSyncFolder(DataClass syncDataClass)
        {
            string syncFolder = string.Empty;
            switch (syncDataClass)
            {
                case DataClass.Media:
                    {
                        syncFolder = "/Airlock/Ringtone/";
                        this.SetCreateFolder(syncFolder);
                        syncFolder = "/Airlock/Media/";
                        this.SetCreateFolder(syncFolder);
                        return syncFolder;
                    }
                case DataClass.Book:
                    {
                        syncFolder = "/Airlock/Book/";
                        this.SetCreateFolder(syncFolder);
                        syncFolder = "/Airlock/Media/";
                        this.SetCreateFolder(syncFolder);
                        return syncFolder;
                    }
                case DataClass.VoiceMemo:
                    {
                        syncFolder = "/Airlock/VoiceMemo/";
                        this.SetCreateFolder(syncFolder);
                        return syncFolder;
                    }
                case DataClass.Application:
                    {
                        syncFolder = "/PublicStaging/";
                        this.SetCreateFolder(syncFolder);
                        return syncFolder;
                    }
                case DataClass.Photo:
                    {
                        syncFolder = "/Airlock/Photo/";
                        this.SetCreateFolder(syncFolder);
                        return syncFolder;
                    }
                default:
                    {
                        return syncFolder;
                    }
            }
        }
        /// <summary>
        /// Each try builds a new library ID and handle, sends host info naming syncType and waits
        /// up to 10 seconds for AssetMetrics. The loop exits only by returning: null when the power
        /// assertion fails, or the metrics once they arrive.
        /// </summary>
        public Dictionary<object, object> GetAssetMetrics(ATHostSyncType syncType)
        {
            object locker = new object();
            lock (locker)
            {
                for (; ; )
                {
                    this.PrefSstr = this.GetiTunesPrefs();
                    this.ATHostPrt = this.mobile.Tool.CreateWithLibrary(this.PrefSstr, this.mobile.Identifier);

                    UTool.WaitSeconds(0.5);
                    if (!this.ATHostConnectionSendPowerAssertion(true))
                    {
                        return null;
                    }
                    Dictionary<object, object> anchors = new Dictionary<object, object>();
                    List<object> arrData = new List<object>();
                    anchors.Add(syncType.ToString(), "0");
                    arrData.Add(syncType.ToString());
                    object hostInfo = this.GetConnectionSendHostInfo(arrData, this.PrefSstr);
                    IntPtr cfHostInfo = this.mobile.Tool.CFTypeFromManagedType(hostInfo);
                    // Cleared first, so only the metrics this host info brings end the wait.
                    this.isassetMetrics = false;
                    U.MobileTool.IphoneApi.ATHostConnectionSendHostInfo(this.ATHostPrt, cfHostInfo);
                    StartReadAtHost();
                    DateTime now = DateAndTime.Now;
                    TimeSpan span = new TimeSpan();
                    bool timedOut = false;
                    while (!this.isassetMetrics)
                    {
                        span = new TimeSpan(DateAndTime.Now.Ticks - now.Ticks);
                        if (span.TotalSeconds > 10)
                        {
                            // The reader is aborted so that StartReadAtHost on the next try sees
                            // no live thread and starts a new one.
                            this.readerThread.Abort();
                            timedOut = true;
                            break;
                        }
                        U.Tool.UTool.WaitSeconds(0.05);
                    }
                    if (timedOut)
                    {
                        continue;
                    }
                    // The session id is read only after metrics arrive, just before they are
                    // returned.
                    GrappaID = U.MobileTool.IphoneApi.ATHostConnectionGetGrappaSessionId(this.ATHostPrt);
                    return this.assetMetrics;
                }
            }
        }

        /// <summary>
        /// Builds the host-info dictionary with the keys LibraryID, SyncHostName, SyncedDataclasses
        /// and Version.
        /// </summary>
        public object GetConnectionSendHostInfo(List<object> arrData, string LibraryID)
        {
            if (arrData == null)
            {
                arrData = new List<object>();
                arrData.Add("Data");
            }
            Dictionary<object, object> dictionary = new Dictionary<object, object>();
            dictionary.Add("LibraryID", LibraryID);
            dictionary.Add("SyncHostName", Environment.MachineName);
            dictionary.Add("SyncedDataclasses", arrData);
            // Version.ToString(4) throws unless all four version components are defined.
            dictionary.Add("Version", UTool.iTunesVersion.ToString(4));
            return dictionary;
        }

        /// <summary>
        /// Copies the prefs file from the device to a temp file and builds a library ID from four
        /// 32-bit words in it. Download failure, a file under 104 bytes or any exception gives an
        /// empty string.
        /// </summary>
        public string GetiTunesPrefs()
        {
            string str = string.Empty;
            try
            {
                string remoteFile = "/iTunes_Control/iTunes/iTunesPrefs";
                string localFile = U.Tool.UTool.GetAppTempPathFile();
                bool flag = this.mobile.FileTool.DowFile(remoteFile, localFile, null);
                if (!flag)
                {
                    return str;
                }
                FileStream input = new FileStream(localFile, FileMode.Open);
                try
                {
                    // 0x68 is 104 bytes, which covers the last read: offset 96 plus two 4-byte
                    // words.
                    if (input.Length >= 0x68L)
                    {
                        BinaryReader reader = new BinaryReader(input);
                        // BinaryReader reads little-endian Int32 values at offsets 20 and 24, then
                        // at 96 and 100.
                        reader.BaseStream.Seek(20L, SeekOrigin.Begin);
                        int word20 = reader.ReadInt32();
                        int word24 = reader.ReadInt32();
                        reader.BaseStream.Seek(0x60L, SeekOrigin.Begin);
                        int word96 = reader.ReadInt32();
                        int word100 = reader.ReadInt32();
                        int firstXor = word20 ^ word96;
                        int secondXor = word24 ^ word100;
                        // The second XOR comes first, then the first XOR, each as lowercase hex
                        // padded to 8 digits. Example: firstXor = 0x1A2B and secondXor = 0xFF give
                        // "000000ff00001a2b"; negative values already print as 8 digits.
                        str = Convert.ToString(secondXor, 0x10).PadLeft(8, '0') + Convert.ToString(firstXor, 0x10).PadLeft(8, '0');
                    }
                }
                finally
                {
                    if (input != null)
                    {
                        input.Dispose();
                    }
                }
            }
            catch
            {
            }
            return str;
        }

        /// <summary>
        /// Returns null when "Params" is missing or is not a Dictionary&lt;object, object&gt;.
        /// </summary>
        private Dictionary<object, object> GetParamsFromMessage(Dictionary<object, object> dictMsg)
        {
            if (dictMsg.ContainsKey("Params"))
            {
                return dictMsg["Params"] as Dictionary<object, object>;
            }
            return null;
        }

        /// <summary>
        /// Message loop for the background thread. lock(this) means a second reader blocks until
        /// the first exits. The loop ends on a zero handle, a failed read, SyncFinished or any
        /// exception.
        /// </summary>
        private void ReadAtHost()
        {
            lock (this)
            {
                try
                {
                    // Started threads may run before a handle exists, so this spins in 1 ms steps
                    // until one is set.
                    while (this.ATHostPrt == IntPtr.Zero)
                    {
                        Thread.Sleep(1);
                    }
                    while (true)
                    {
                        if (this.ATHostPrt == IntPtr.Zero)
                        {
                            break;
                        }
                        IntPtr cFDictRef = U.MobileTool.IphoneApi.ATHostConnectionReadMessage(this.ATHostPrt);
                        if (cFDictRef == IntPtr.Zero)
                        {
                            break;
                        }
                        Dictionary<object, object> message = (Dictionary<object, object>)this.mobile.Tool.ManagedTypeFromCFType(ref cFDictRef);
                        // A message without a "Command" key throws here, which logs the error and
                        // ends the reader.
                        string command = Conversions.ToString(message["Command"]);

                        if (command == "ReadyForSync")
                        {
                            this.ReadyForSync = true;
                            // The indexers throw when Params, DeviceInfo or DataclassAnchors is
                            // missing; the null checks only handle keys that are present with null
                            // values.
                            Dictionary<object, object> msgParams = (Dictionary<object, object>)message["Params"];
                            Dictionary<object, object> deviceInfo = (Dictionary<object, object>)msgParams["DeviceInfo"];
                            if ((deviceInfo != null) && deviceInfo.ContainsKey("Grappa"))
                            {
                                this.GrappaData = (byte[])deviceInfo["Grappa"];
                            }
                            Dictionary<object, object> anchors = (Dictionary<object, object>)msgParams["DataclassAnchors"];
                            if (anchors != null)
                            {
                                if (anchors.ContainsKey("Media"))
                                {
                                    this.Media = anchors["Media"].ToString();
                                }
                                if (anchors.ContainsKey("Ringtone"))
                                {
                                    this.Ringtone = anchors["Ringtone"].ToString();
                                }
                            }
                            U.MobileTool.IphoneApi.CFRelease(cFDictRef);
                        }
                        else if (command == "SyncAllowed")
                        {
                            Dictionary<object, object> msgParams = (Dictionary<object, object>)message["Params"];
                            if (msgParams.ContainsKey("DisabledAssetTypes"))
                            {
                                IEnumerator enumerator = null;
                                AssetType disabledTypes = 0;
                                try
                                {
                                    enumerator = ((IEnumerable)msgParams["DisabledAssetTypes"]).GetEnumerator();
                                    while (enumerator.MoveNext())
                                    {
                                        string assetType = Conversions.ToString(enumerator.Current);
                                        if (assetType == "Audiobook")
                                        {
                                            disabledTypes |= AssetType.Audiobook;
                                        }
                                        else if (assetType == "Movie")
                                        {
                                            disabledTypes |= AssetType.Movie;
                                        }
                                        else if (assetType == "Music")
                                        {
                                            disabledTypes |= AssetType.Music;
                                        }
                                        else if (assetType == "MusicVideo")
                                        {
                                            disabledTypes |= AssetType.MusicVideo;
                                        }
                                        else if (assetType == "TVEpisode")
                                        {
                                            disabledTypes |= AssetType.TVEpisode;
                                        }
                                        else if (assetType == "Podcast")
                                        {
                                            disabledTypes |= AssetType.Podcast;
                                        }
                                        else if (assetType == "VideoPodcast")
                                        {
                                            disabledTypes |= AssetType.VideoPodcast;
                                        }
                                        else if (assetType == "iTunesU")
                                        {
                                            disabledTypes |= AssetType.iTunesU;
                                        }
                                        else if (assetType == "iTunesUVideo")
                                        {
                                            disabledTypes |= AssetType.iTunesUVideo;
                                        }
                                    }
                                }
                                finally
                                {
                                    if (enumerator is IDisposable)
                                    {
                                        (enumerator as IDisposable).Dispose();
                                    }
                                }
                            }
                            // SyncAllowed is set whether or not DisabledAssetTypes is present.
                            this.SyncAllowed = true;
                            U.MobileTool.IphoneApi.CFRelease(cFDictRef);
                        }
                        else if (command == "AssetMetrics")
                        {
                            // The params are stored before the flag is raised, so a waiting
                            // GetAssetMetrics never sees the flag with stale metrics.
                            this.assetMetrics = this.GetParamsFromMessage(message);
                            this.isassetMetrics = true;
                        }
                        else if (command == "AssetManifest")
                        {
                            // Same order as for metrics: store the manifest first, then raise the
                            // flag that ATHostSendSyncFinished polls.
                            this.assetManifest = this.GetParamsFromMessage(message);
                            this.AssetManifest = true;
                        }
                        else
                        {
                            // ConnectionInvalid zeroes the handle, and the next loop check then
                            // ends the reader; commands that match no branch are ignored.
                            if (command == "ConnectionInvalid")
                            {
                                ConnectionRelease();
                            }
                            // SyncFinished stops reading but keeps the handle, so a later
                            // StartReadAtHost can read from it again.
                            if (command == "SyncFinished")
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Flags keep their last values after an error, so the waits run out by their
                    // own timeouts.
                    ULogger.Error("ReadAtHost" + exception.Message);
                }
            }
        }

        /// <summary>
        /// Copies the asset file to folder + AssetID, so the folder must end with a slash, as the
        /// CreateSyncFolder paths do. Artwork is sent only for a MediaAsset with a non-empty
        /// artwork path.
        /// </summary>
        protected void SendAsset(AssetManifest asset, string syncFolderOnDevice)
        {
            if (!this.mobile.FileTool.Exists(syncFolderOnDevice))
            {
                this.mobile.FileTool.CreateDirectory(syncFolderOnDevice);
            }
            this.mobile.FileTool.SendFile(asset.LocalPath, syncFolderOnDevice + asset.AssetID, null);
            MediaAsset mediaAsset = asset as MediaAsset;
            if ((mediaAsset != null) && !string.IsNullOrEmpty(mediaAsset.ArtworkLocalPath))
            {
                if (!this.mobile.FileTool.Exists(this.ArtworkFolderOnDevice))
                {
                    this.mobile.FileTool.CreateDirectory(this.ArtworkFolderOnDevice);
                }
                this.mobile.FileTool.SendFile(mediaAsset.ArtworkLocalPath, this.ArtworkFolderOnDevice + mediaAsset.AssetID, null);
            }
        }

        /// <summary>
        /// Converts the three strings to CF values, sends the completion and releases the values.
        /// Returns true on status 0; it does not open a connection first.
        /// </summary>
        internal bool SendAssetCompleted(string assetID, DataClass dataClass, string assetPath)
        {
            IntPtr cftypeassetID = this.mobile.Tool.CFTypeFromManagedType(assetID);
            IntPtr dataclasscf = this.mobile.Tool.CFTypeFromManagedType(dataClass.ToString());
            IntPtr assetPathcf = this.mobile.Tool.CFTypeFromManagedType(assetPath);
            int status = U.MobileTool.IphoneApi.ATHostConnectionSendAssetCompleted(this.ATHostPrt, cftypeassetID, dataclasscf, assetPathcf);
            U.MobileTool.IphoneApi.CFRelease(cftypeassetID);
            U.MobileTool.IphoneApi.CFRelease(dataclasscf);
            U.MobileTool.IphoneApi.CFRelease(assetPathcf);
            return (status == 0);
        }

        /// <summary>
        /// Adds a native retain on the current handle; true on status 0.
        /// </summary>
        private bool SendConnectionRetain()
        {
            return (U.MobileTool.IphoneApi.ATHostConnectionRetain(this.ATHostPrt) == 0);
        }

        /// <summary>
        /// Calls ATHostConnection first. With a live handle that returns at once; without one it
        /// connects and may wait up to 30 seconds. Its result is not checked.
        /// </summary>
        internal bool SendFileProgress(string assetID, DataClass dataClass, double assetProgress, double overallProgress)
        {
            IntPtr cftypeassetID = this.mobile.Tool.CFTypeFromManagedType(assetID);
            IntPtr dataclasscf = this.mobile.Tool.CFTypeFromManagedType(dataClass.ToString());
            this.ATHostConnection();
            int status = U.MobileTool.IphoneApi.ATHostConnectionSendFileProgress(this.ATHostPrt, cftypeassetID, dataclasscf, assetProgress, overallProgress);
            U.MobileTool.IphoneApi.CFRelease(cftypeassetID);
            U.MobileTool.IphoneApi.CFRelease(dataclasscf);
            return (status == 0);
        }

        /// <summary>
        /// Creates the given folder, then sets and creates the shared artwork folder that SendAsset
        /// uses.
        /// </summary>
        private string SetCreateFolder(string syncFolder)
        {
            this.CreateFolder(syncFolder);
            this.ArtworkFolderOnDevice = "/Airlock/Media/Artwork/";
            this.CreateFolder(this.ArtworkFolderOnDevice);
            return syncFolder;
        }

        /// <summary>
        /// Starts a reader only when none exists or the last one has exited. Background threads do
        /// not keep the process alive, and DoEvents lets pending window messages run.
        /// </summary>
        private void StartReadAtHost()
        {
            if (this.readerThread == null)
            {
                this.readerThread = new Thread(new ThreadStart(this.ReadAtHost));
                this.readerThread.IsBackground = true;
                this.readerThread.Start();
                Application.DoEvents();
            }
            else if (!this.readerThread.IsAlive)
            {
                this.readerThread = new Thread(new ThreadStart(this.ReadAtHost));
                this.readerThread.IsBackground = true;
                this.readerThread.Start();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Opens a new handle, asserts power, retains the handle and sends host info for syncType.
        /// Each manifest is then copied and reported with progress and completion under the Media
        /// class.
        /// </summary>
        public Dictionary<object, object> SyncAsset(AssetType syncType, object metaDataPlist, List<MediaAsset> manifests)
        {
            List<AssetManifest> ams = new List<AssetManifest>();
            if ((manifests != null) && (manifests.Count > 0))
            {
                manifests.ForEach(m => ams.Add(m));
            }
            double progress = 0.0;
            int position = 1;
            this.PrefSstr = this.GetiTunesPrefs();
            this.ATHostPrt = this.mobile.Tool.CreateWithLibrary(this.PrefSstr, mobile.Identifier);

            UTool.WaitSeconds(0.5);
            // The second assertion runs only after the first succeeds, and its failure returns
            // null.
            if (this.ATHostConnectionSendPowerAssertion(true))
            {
                if (!this.ATHostConnectionSendPowerAssertion(true))
                {
                    return null;
                }
                this.SendConnectionRetain();
                Dictionary<object, object> anchors = new Dictionary<object, object>();
                List<object> arrData = new List<object>();
                anchors.Add(syncType.ToString(), "0");
                arrData.Add(syncType.ToString());
                object hostInfo = this.GetConnectionSendHostInfo(arrData, this.PrefSstr);
                IntPtr cfHostInfo = this.mobile.Tool.CFTypeFromManagedType(hostInfo);
                U.MobileTool.IphoneApi.ATHostConnectionSendHostInfo(this.ATHostPrt, cfHostInfo);

                // manifests is iterated directly, so it must not be null once the assertion
                // succeeds.
                foreach (MediaAsset asset in manifests)
                {
                    int current = position;
                    position = current + 1;
                    // progress is the asset's 1-based position over the count: 4 assets give 0.25,
                    // 0.5, 0.75 and 1.0.
                    progress = ((double)current) / ((double)manifests.Count);
                    string syncFolderOnDevice = this.CreateSyncFolder(DataClass.Media);
                    this.SendAsset(asset, syncFolderOnDevice);
                    // Each asset reports 0.0 and then 1.0 for its own progress, both with the same
                    // overall value.
                    this.SendFileProgress(asset.AssetID, DataClass.Media, 0.0, progress);
                    this.SendFileProgress(asset.AssetID, DataClass.Media, 1.0, progress);
                    this.SendAssetCompleted(asset.AssetID, DataClass.Media, asset.AssetPath);
                }
                if (UTool.iTunesVersion > new Version("10.5.0.142"))
                {
                    StartReadAtHost();
                    readerThread.Join();
                }
            }

            // Every path returns null.
            return null;
        }
    }
}
