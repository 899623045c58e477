// Stand-in (see IphoneApi.cs): AirTrafficHost, the media sync (com.apple.atc) of the simulated
// iPhone. Host info (naming its LibraryID) is answered with AssetMetrics and SyncAllowed, a sync
// request with ReadyForSync (the anchors of the classes asked for), the end of the metadata with an
// AssetManifest of the assets its plist adds (operations carrying a pid; delete_track removes
// one), and SyncFinished once every asset asked for has been completed or has failed. A completed
// asset moves from Airlock/<class>/<id> to its asset path on the media partition. Sync.plist keeps
// each class's anchor and its assets. Media metadata must carry a .cig made by CreateCig.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Claunia.PropertyList;

namespace U.MobileTool
{
    public static partial class IphoneApi
    {
        private class AthConnection
        {
            public Device Device;
            public uint Grappa;
            public bool Released;
            public readonly Queue<NSDictionary> Messages = new Queue<NSDictionary>();
            public readonly Dictionary<string, string> Pending = new Dictionary<string, string>();
        }

        private static readonly object syncState = new object();

        public static IntPtr ATHostConnectionCreateWithLibrary(IntPtr libraryID, IntPtr deviceID, IntPtr unknown)
        {
            NSString udid = Get<NSString>(deviceID);
            Device d = device;
            if (d == null || udid == null || udid.Content != LockdownString("UniqueDeviceID"))
            {
                return IntPtr.Zero;
            }
            return Alloc(new AthConnection { Device = d, Grappa = (uint)new Random().Next(1, int.MaxValue) });
        }

        private static AthConnection Ath(IntPtr conn)
        {
            AthConnection c = Get<AthConnection>(conn);
            return c != null && !c.Released && !c.Device.Gone ? c : null;
        }

        private static string Str(IntPtr cf)
        {
            NSObject value = Get<NSObject>(cf);
            return value == null ? null : value.ToString();
        }

        private static int Post(AthConnection c, string command, NSDictionary parameters)
        {
            lock (c.Messages)
            {
                c.Messages.Enqueue(Dict("Command", command, "Params", parameters));
                Monitor.PulseAll(c.Messages);
            }
            return 0;
        }

        /// <summary>
        /// Blocks until the phone sends a message; Zero once the connection is released or the
        /// phone is unplugged.
        /// </summary>
        public static IntPtr ATHostConnectionReadMessage(IntPtr conn)
        {
            AthConnection c = Get<AthConnection>(conn);
            if (c == null)
            {
                return IntPtr.Zero;
            }
            lock (c.Messages)
            {
                while (c.Messages.Count == 0)
                {
                    if (c.Released || c.Device.Gone)
                    {
                        return IntPtr.Zero;
                    }
                    Monitor.Wait(c.Messages, 200);
                }
                return Alloc(c.Messages.Dequeue());
            }
        }

        private static NSDictionary Child(NSDictionary parent, string key)
        {
            if (!parent.ContainsKey(key))
            {
                parent.Add(key, new NSDictionary());
            }
            return (NSDictionary)parent.ObjectForKey(key);
        }

        private static NSDictionary SyncState()
        {
            string file = Path("Sync.plist");
            return File.Exists(file) ? (NSDictionary)PropertyListParser.Parse(file) : new NSDictionary();
        }

        private static long Anchor(NSDictionary state, string dataClass)
        {
            NSNumber anchor = Child(state, "Anchors").ObjectForKey(dataClass) as NSNumber;
            return anchor == null ? 1 : anchor.ToLong();
        }

        public static int ATHostConnectionSendHostInfo(IntPtr conn, IntPtr hostInfo)
        {
            AthConnection c = Ath(conn);
            NSDictionary info = Get<NSDictionary>(hostInfo);
            if (c == null || info == null || !info.ContainsKey("LibraryID"))
            {
                return -1;
            }
            NSDictionary metrics = new NSDictionary();
            lock (syncState)
            {
                foreach (KeyValuePair<string, NSObject> pair in Child(SyncState(), "Assets"))
                {
                    metrics.Add(pair.Key, Dict("_Count", (long)((NSDictionary)pair.Value).Count));
                }
            }
            Post(c, "AssetMetrics", metrics);
            return Post(c, "SyncAllowed", new NSDictionary());
        }

        public static int ATHostConnectionSendSyncRequest(IntPtr conn, IntPtr dataClassArray, IntPtr dataClassAnchors, IntPtr hostInfo)
        {
            AthConnection c = Ath(conn);
            NSArray classes = Get<NSArray>(dataClassArray);
            if (c == null || classes == null)
            {
                return -1;
            }
            NSDictionary anchors = new NSDictionary();
            lock (syncState)
            {
                NSDictionary state = SyncState();
                foreach (NSObject name in classes)
                {
                    anchors.Add(name.ToString(), Anchor(state, name.ToString()));
                }
            }
            return Post(c, "ReadyForSync", Dict("DataclassAnchors", anchors, "DeviceInfo", Dict("Grappa", BitConverter.GetBytes(c.Grappa))));
        }

        private static string MetadataPath(string dataClass, long anchor)
        {
            switch (dataClass)
            {
                case "Ringtone":
                    return string.Format("iTunes_Control/Ringtones/Sync/Sync_{0:D8}.plist", anchor);
                case "Media":
                    return string.Format("iTunes_Control/Sync/Media/Sync_{0:D8}.plist", anchor);
                case "VoiceMemo":
                    return string.Format("Recordings/Sync/Sync_{0:D8}.plist", anchor);
                case "Photo":
                    return "Photos/Sync/PhotoLibrary.plist";
                case "Book":
                    return "Books/Sync/Books.plist";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Apple's signature of sync metadata for a Grappa session (made inside its libraries);
        /// here an HMAC-SHA1 keyed by the session id.
        /// </summary>
        public static byte[] CreateCig(uint grappaSessionId, byte[] metadata)
        {
            using (HMACSHA1 hmac = new HMACSHA1(BitConverter.GetBytes(grappaSessionId)))
            {
                return hmac.ComputeHash(metadata);
            }
        }

        public static int ATHostConnectionSendMetadataSyncFinished(IntPtr conn, IntPtr syncTypes, IntPtr dataClassAnchors)
        {
            AthConnection c = Ath(conn);
            NSDictionary types = Get<NSDictionary>(syncTypes);
            if (c == null || types == null)
            {
                return -1;
            }
            NSDictionary manifest = new NSDictionary();
            lock (syncState)
            {
                NSDictionary state = SyncState();
                foreach (string dataClass in types.Keys)
                {
                    long anchor = Anchor(state, dataClass);
                    string meta = MetadataPath(dataClass, anchor);
                    if (meta == null || !File.Exists(Path("Media", meta)))
                    {
                        continue;
                    }
                    byte[] plist = File.ReadAllBytes(Path("Media", meta));
                    string cig = Path("Media", meta + ".cig");
                    if (dataClass == "Media" && (!File.Exists(cig) || Convert.ToBase64String(File.ReadAllBytes(cig)) != Convert.ToBase64String(CreateCig(c.Grappa, plist))))
                    {
                        Post(c, "SyncFailed", new NSDictionary());
                        return Post(c, "SyncAllowed", new NSDictionary());
                    }
                    NSDictionary assets = Child(Child(state, "Assets"), dataClass);
                    List<NSObject> wanted = new List<NSObject>();
                    NSArray operations = ((NSDictionary)PropertyListParser.Parse(plist)).ObjectForKey("operations") as NSArray;
                    foreach (NSObject operation in operations ?? new NSArray(0))
                    {
                        string pid = Text(operation as NSDictionary, "pid");
                        if (pid != null && Text((NSDictionary)operation, "operation") == "delete_track")
                        {
                            if (assets.ContainsKey(pid))
                            {
                                File.Delete(Path("Media", assets.ObjectForKey(pid).ToString()));
                                assets.Remove(pid);
                            }
                        }
                        else if (pid != null)
                        {
                            c.Pending[pid] = dataClass;
                            wanted.Add(Dict("AssetID", pid, "Dataclass", dataClass));
                        }
                    }
                    manifest.Add(dataClass, new NSArray(wanted.ToArray()));
                    Child(state, "Anchors")[dataClass] = new NSNumber(anchor + 1);
                }
                PropertyListParser.SaveAsXml(state, new FileInfo(Path("Sync.plist")));
            }
            Post(c, "AssetManifest", Dict("AssetManifest", manifest));
            return Done(c, null);
        }

        /// <summary>
        /// Marks an asset as no longer awaited; the sync finishes when none is left.
        /// </summary>
        private static int Done(AthConnection c, string assetID)
        {
            lock (c.Pending)
            {
                if (assetID != null)
                {
                    c.Pending.Remove(assetID);
                }
                if (c.Pending.Count == 0)
                {
                    Post(c, "SyncFinished", new NSDictionary());
                    Post(c, "SyncAllowed", new NSDictionary());
                }
            }
            return 0;
        }

        public static int ATHostConnectionSendAssetCompleted(IntPtr conn, IntPtr assetID, IntPtr dataClass, IntPtr assetPath)
        {
            AthConnection c = Ath(conn);
            string id = Str(assetID);
            string name = Str(dataClass);
            if (c == null || id == null || name == null)
            {
                return -1;
            }
            string airlock = Path("Media", "Airlock", name, id);
            if (File.Exists(airlock))
            {
                string path = Str(assetPath);
                if (string.IsNullOrEmpty(path) || path.Contains(".."))
                {
                    path = "iTunes_Control/" + name + "/" + id;
                }
                path = path.TrimStart('/');
                string target = Path("Media", path);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                File.Delete(target);
                File.Move(airlock, target);
                lock (syncState)
                {
                    NSDictionary state = SyncState();
                    Child(Child(state, "Assets"), name)[id] = new NSString(path);
                    PropertyListParser.SaveAsXml(state, new FileInfo(Path("Sync.plist")));
                }
            }
            return Done(c, id);
        }

        public static int ATHostConnectionSendFileError(IntPtr conn, IntPtr assetID, IntPtr dataClass, int errorCode)
        {
            AthConnection c = Ath(conn);
            return c == null ? -1 : Done(c, Str(assetID));
        }

        public static int ATHostConnectionSendSyncFailed(IntPtr conn, int errorCode)
        {
            AthConnection c = Ath(conn);
            if (c == null)
            {
                return -1;
            }
            lock (c.Pending)
            {
                c.Pending.Clear();
            }
            Post(c, "SyncFailed", new NSDictionary());
            return Post(c, "SyncAllowed", new NSDictionary());
        }

        /// <summary>
        /// This only checks the connection and ignores its arguments. AirTrafficHost sends a power
        /// assertion to the phone, but here nothing reaches the phone and no message is queued.
        /// </summary>
        public static int ATHostConnectionSendPowerAssertion(IntPtr conn, IntPtr cfBoolEnable)
        {
            return Ath(conn) == null ? -1 : 0;
        }

        /// <summary>
        /// A ping only checks the connection here. AirTrafficHost sends it to the phone, but this
        /// stub sends nothing and queues no reply.
        /// </summary>
        public static int ATHostConnectionSendPing(IntPtr conn)
        {
            return Ath(conn) == null ? -1 : 0;
        }

        public static int ATHostConnectionRetain(IntPtr conn)
        {
            return Ath(conn) == null ? -1 : 0;
        }

        /// <summary>
        /// Progress values are discarded here, unlike AirTrafficHost, which reports them to the
        /// phone.
        /// </summary>
        public static int ATHostConnectionSendFileProgress(IntPtr conn, IntPtr assetID, IntPtr dataClass, double assetProgress, double overallProgress)
        {
            return Ath(conn) == null ? -1 : 0;
        }

        public static uint ATHostConnectionGetGrappaSessionId(IntPtr conn)
        {
            AthConnection c = Ath(conn);
            return c == null ? 0 : c.Grappa;
        }

        public static void ATHostConnectionRelease(IntPtr conn)
        {
            AthConnection c = Get<AthConnection>(conn);
            if (c != null)
            {
                lock (c.Messages)
                {
                    c.Released = true;
                    Monitor.PulseAll(c.Messages);
                }
            }
        }
    }
}
