/*
 * Drives iOS data-class syncs, such as ringtones, photos, media and ringtone deletion, through
 * device.ATCClient. Each public sync call stores the data class, metadata plist and manifest list
 * in instance fields under a static lock, rejects devices whose VersionNumber is below 500, and
 * passes itself to ATCClient.SyncData. Status changes relayed back from the client are raised as
 * SyncProgress events on one shared args object. The internal members SendMetaData, SendHashData,
 * SendAsset, FileError and GetAsset read that stored state. SendHashData signs the temp file that
 * SendMetaData saved in pcpath, so it depends on SendMetaData having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace U.Mobile
{
	public class AssetSyncBase
	{
		#region Public Properties
		/// <summary>
		/// Set by every SyncData call and left at its last value afterwards; it selects the
		/// metadata path in SendMetaData and the upload folder in SendAsset.
		/// </summary>
		internal DataClass DataClass
		{
			get;
			private set;
		}

		/// <summary>
		/// Raised with the single shared syncArgs instance, so its values change between events and
		/// handlers must copy any they keep; its CancelSync value is read back during transfers.
		/// </summary>
		public event EventHandler<ATCSyncProgressEventArgs> SyncProgress;
		#endregion

		#region Constructor and Initialization

		internal AssetSyncBase(IphoneMobile device)
		{
			// One args object per instance, reused for every progress report rather than created
			// per event.
			syncArgs = new ATCSyncProgressEventArgs(){ Status = SyncStatus.TransferringFiles };
			sendProgressArgs = new SendAssetProgressArgs();
			this.DataClass = DataClass.None;
			this.device = device;
		}		
		#endregion

		#region Sync Method

		/// <summary>
		/// Syncs as DataClass.Ringtone; DelRingtones also sends its delete plist through here.
		/// </summary>
		public SyncResult SyncRingtone(object metadataPlist, List<AssetManifest> manifests)
		{
			return SyncData(DataClass.Ringtone, metadataPlist, manifests);
		}

		/// <summary>
		/// Locks the same shared static locker as the three-argument overload, so syncs through
		/// either overload are serialized across all instances.
		/// </summary>
		protected SyncResult SyncData(DataClass syncDataClass, object metaDataPlist, List<AssetManifest> manifests, bool flg)
		{
			lock (locker)
			{
				this.DataClass = syncDataClass;
				this.metaData = metaDataPlist;
				this.assets = manifests;
				// For example, a VersionNumber of 432 throws while 500 or more proceeds; the
				// fields set above stay changed even when this throws.
				if (device.VersionNumber < 500)
				{
					throw new InvalidOperationException("The SyncData Method only support iOS5+");
				}
				// The lambda copies each status the client reports onto syncArgs and raises
				// SyncProgress. The lock is held until the client returns, so concurrent syncs on
				// any instance wait.
				return device.ATCClient.SyncData(this, (s) =>
				{
					syncArgs.Status = s;
					OnSyncProgress(syncArgs);
				});
			}
		}

		/// <summary>
		/// Kills each process the ATC client lists, with no filtering in this method.
		/// </summary>
		internal void KillThirdPartyProcesses()
		{
			List<System.Diagnostics.Process> allThirdPartyProcesses = device.ATCClient.GetThirdPartyProcess();
			if (allThirdPartyProcesses.Count > 0)
			{
				allThirdPartyProcesses.ForEach(p => p.Kill());
			}
		}

		protected void OnSyncProgress(ATCSyncProgressEventArgs args)
		{
			// The null check makes raising with no subscribers a no-op.
			if (SyncProgress != null)
				SyncProgress(this, args);
		}

		internal virtual void FileError(string assetID, string errorCode)
		{
			// A single file error marks the whole sync as failed in the reported status.
			syncArgs.Status = SyncStatus.SyncFailed;
			// Looks the asset up in the stored manifests; the result is null when manifests were
			// null or no AssetID matches.
			syncArgs.CurrentTransferAsset = GetAsset(assetID);
			syncArgs.CurrentAssetTransferResult = false;
			OnSyncProgress(syncArgs);
		}

		/// <summary>
		/// Builds { operations: [ { operation: delete_track, pid } ... ], revision: 0, timestamp };
		/// SendMetaData later replaces revision with the anchor. For example, AssetID "42" becomes
		/// pid 42 as a ulong, while a non-numeric id throws FormatException.
		/// </summary>
		private object BuildDeletePlist(List<AssetManifest> assets)
		{
			List<Dictionary<object, object>> operations = new List<Dictionary<object, object>>();

			foreach (AssetManifest m in assets)
			{
				Dictionary<object, object> operation = new Dictionary<object, object>();

				operation.Add("operation", "delete_track");
				ulong pid = ulong.Parse(m.AssetID);
				operation.Add("pid", pid);
				operations.Add(operation);
			}

			Dictionary<object, object> metaDict = new Dictionary<object, object>();
			metaDict.Add("operations", operations.ToArray());
			metaDict.Add("revision", 0);
			metaDict.Add("timestamp", System.DateTime.Now);
			return metaDict;

		}

		/// <summary>
		/// Pairs pids[i] with remotePaths[i], so remotePaths needs at least as many entries as
		/// pids. An empty pids list returns Failed without contacting the device. The sync passes
		/// null manifests, so GetAsset returns null during it.
		/// </summary>
		public SyncResult DelRingtones(List<string> pids, List<string> remotePaths)
		{
			List<AssetManifest> assests = new List<AssetManifest>();
			for (int i = 0; i < pids.Count; i++)
			{
				AssetManifest am = new AssetManifest()
				{
					AssetID = pids[i],
					AssetPath = remotePaths[i]
				};
				assests.Add(am);                
			}
			if (assests != null && assests.Count > 0)
			{                
				var delPlist = BuildDeletePlist(assests);
				return this.SyncRingtone(delPlist, null);
			}
			return SyncResult.Failed;
		}

		#endregion

		#region Send mete and hash

		/// <summary>
		/// Picks the on-device plist path from DataClass, with the anchor zero-padded to eight
		/// digits. For example, anchor 37 with Ringtone gives
		/// iTunes_Control/Ringtones/Sync/Sync_00000037.plist. It creates the parent folder when
		/// missing, writes the binary plist to a temp file, remembers that file in pcpath, and
		/// uploads it.
		/// </summary>
		internal virtual bool SendMetaData(int dataClassAnchor)
		{
			string onDeviceFolder = string.Empty;
			switch (DataClass)
			{
				case DataClass.Ringtone:
					onDeviceFolder = string.Format(RINGTONE_ATTACHMENT_META_PATH, dataClassAnchor.ToString("D8"));
					break;
				case DataClass.Media:
					onDeviceFolder = string.Format(MEDIA_ATTACHMENT_META_PATH, dataClassAnchor.ToString("D8"));
					break;
				case DataClass.Application:
					onDeviceFolder = APPLICATION_ATTACHMENT_META_PATH;
					break;
				case DataClass.Photo:
					onDeviceFolder = PHOTO_ATTACHMENT_META_PATH;
					break;
				case DataClass.VoiceMemo:
					onDeviceFolder = string.Format(VOICEMEMODATA_ATTACHMENT_META_PATH, dataClassAnchor.ToString("D8"));
					break;
				case DataClass.Book:
					onDeviceFolder = EBOOK_ATTACHMENT_META_PATH;
					break;
				case DataClass.None:
					onDeviceFolder = ASSET_METRICS_META_PATH;
					break;
				default:
					onDeviceFolder = string.Format(MEDIA_ATTACHMENT_META_PATH, dataClassAnchor.ToString("D8"));
					break;
			}

			int length;
			// The folder is everything before the last slash; for example
			// /Photos/Sync/PhotoLibrary.plist gives /Photos/Sync.
			length = onDeviceFolder.LastIndexOf('/');
			string folder = onDeviceFolder.Substring(0, length);
			if (!device.FileTool.Exists(folder))
			{
				device.FileTool.CreateDirectory(folder);
			}

			bool sendResult = false;
			try
			{
				var metaDict = this.metaData as Dictionary<object, object>;
				// The anchor is written only into a dictionary that already has a revision key;
				// any other metadata is sent as it is.
				if (metaDict != null && metaDict.ContainsKey(REVISION))
				{
					metaDict[REVISION] = dataClassAnchor;
				}
				var content = device.Tool.GetBinaryFormatPropertyListBytes(this.metaData);
				pcpath = U.Tool.UTool.GetAppTempPathFile();
				U.Tool.UTool.SevaFile(pcpath, content);
				sendResult = device.FileTool.SendFile(pcpath, onDeviceFolder);
			}
			catch (Exception ex)
			{
				// Failures while serialising, saving or sending are logged and reported as false.
				// The folder check above sits outside this try, so errors there propagate.
				U.LoggerService.ULogger.Error("SendMetaData" + ex.Message);
			}
			return sendResult;
		}

		/// <summary>
		/// Always writes to the Media hash path, whatever the data class is, and reports whether
		/// the upload succeeded.
		/// </summary>
		internal bool SendHashData(int dataClassAnchor, uint sessionID)
		{
			var hashSourcePath = U.Tool.UTool.GetAppTempPathFile();

			bool retValue = false;
			var hashOnDevice = string.Format(MEDIA_ATTACHMENT_HASH_PATH, dataClassAnchor.ToString("D8"));
			// The signature plist is built from the metadata file left in pcpath, which ties it to
			// the preceding SendMetaData.
			device.Tool.CreateCigPlist(sessionID, pcpath, hashSourcePath);
			retValue = device.FileTool.SendFile(hashSourcePath, hashOnDevice);
			return retValue;
		}

		#endregion

		#region Progress        

		internal virtual AssetManifest GetAsset(string assetID)
		{
			if (assets != null)
			{
				// Returns the first manifest whose AssetID matches exactly.
				return assets.Find(m => m.AssetID == assetID);
			}
			return null;
		}

		private void DataTransferCallBack(long totalSize, long completeSize, int speed, string file, ref bool cancel)
		{
			// The completed fraction; for example, 512 of 2048 bytes gives 0.25. A totalSize of 0
			// yields NaN or infinity.
			double progress = (double)completeSize / (double)totalSize;
			// Events and the stored callBack fire only when the fraction changes, and the cancel
			// flag handed back mirrors syncArgs.CancelSync.
			if (syncArgs.CurrentTransferAssetProgress != progress)
			{
				syncArgs.CurrentTransferAssetProgress = progress;
				OnSyncProgress(syncArgs);
				cancel = syncArgs.CancelSync;
				sendProgressArgs.AssetProgress = progress;
				sendProgressArgs.Cancel = syncArgs.CancelSync;
				callBack(sendProgressArgs);
			}
		}
		#endregion
		#region Public Methords
		public SyncResult SyncPhoto(object metaDataPlist, List<AssetManifest> manifests)
		{
			return SyncData(DataClass.Photo, metaDataPlist, manifests);
		}

		/// <summary>
		/// Every call syncs as DataClass.Media, whatever assetType is; the MediaAsset items are
		/// copied into a new AssetManifest list, which is empty when manifests is null.
		/// </summary>
		public SyncResult SyncData(AssetType assetType, object metaDataPlist, List<MediaAsset> manifests)
		{
			List<AssetManifest> ams = new List<AssetManifest>();
			if (manifests != null && manifests.Count > 0)
			{
				manifests.ForEach(m => ams.Add(m));
			}
			return SyncData(DataClass.Media, metaDataPlist, ams);
		}

		protected SyncResult SyncData(DataClass syncDataClass, object metaDataPlist, List<AssetManifest> manifests)
		{
			lock (locker)
			{
				this.DataClass = syncDataClass;
				this.metaData = metaDataPlist;
				this.assets = manifests;
				if (device.VersionNumber < 500)
				{
					throw new InvalidOperationException("The SyncData Method only support iOS5+");
				}
				return device.ATCClient.SyncData(this, (s) =>
				{
					syncArgs.Status = s;
					OnSyncProgress(syncArgs);
				});
			}
		}

		/// <summary>
		/// Uploads asset.LocalPath into the data-class folder under AssetID as the file name; for
		/// example, a Ringtone asset with id 42 goes to /Airlock/Ringtone/42. On success it reports
		/// progress 1.0 and clears CurrentTransferAsset, while on failure the asset stays set on
		/// syncArgs.
		/// </summary>
		internal virtual bool SendAsset(AssetManifest asset, double overallProgress, SendAssetProgressCallBack callBack)
		{
			this.callBack = callBack;
			sendProgressArgs.AssetProgress = 0.0;
			syncArgs.CurrentTransferAsset = asset;
			syncArgs.TotalTransferProgress = overallProgress;
			syncArgs.Status = SyncStatus.TransferringFiles;
			string folder = CreateSyncFolder(DataClass);
			if (!device.FileTool.SendFile(asset.LocalPath, folder + asset.AssetID))
			{
				syncArgs.CurrentAssetTransferResult = false;
				OnSyncProgress(syncArgs);
				return false;
			}
			else
			{
				syncArgs.CurrentAssetTransferResult = true;
				syncArgs.CurrentTransferAssetProgress = 1.0;
				OnSyncProgress(syncArgs);
				syncArgs.CurrentTransferAsset = null;
				return true;
			}
		}

		/// <summary>
		/// Maps the data class to its upload folder and creates that folder on the device if it is
		/// absent; the default case uses the Media folder.
		/// </summary>
		private string CreateSyncFolder(DataClass syncDataClass)
		{
			string folder = string.Empty;
			switch (syncDataClass)
			{
				case DataClass.Ringtone:
					folder = "/Airlock/Ringtone/";
					break;
				case DataClass.Photo:
					folder = "/Airlock/Photo/";
					break;
				case DataClass.Media:
					folder = "/Airlock/Media/";
					break;
				case DataClass.Book:
					folder = "/Airlock/Book/";
					break;
				case DataClass.VoiceMemo:
					folder = "/Airlock/VoiceMemo/";
					break;
				case DataClass.Application:
					folder = "/PublicStaging/";
					break;
				default:
					folder = "/Airlock/Media/";
					break;
			}

			CreateFolder(folder);

			// For Media syncs it also makes sure the artwork folder exists and records it in
			// ArtworkFolderOnDevice.
			if (this.DataClass == DataClass.Media)
			{
				ArtworkFolderOnDevice = "/Airlock/Media/Artwork/";
				CreateFolder(ArtworkFolderOnDevice);
			}
			return folder;
		}

		private void CreateFolder(string syncFolder)
		{
			// An empty or null path throws before the device is touched.
			if (string.IsNullOrEmpty(syncFolder))
			{
				throw new ArgumentNullException("syncFolder can't be null");
			}
			if (!device.FileTool.Exists(syncFolder))
			{
				device.FileTool.CreateDirectory(syncFolder);
			}
		}
		#endregion  
		#region Private Fields

		private const string RINGTONE_ATTACHMENT_META_PATH = "iTunes_Control/Ringtones/Sync/Sync_{0}.plist";
		private const string MEDIA_ATTACHMENT_META_PATH = "iTunes_Control/Sync/Media/Sync_{0}.plist";
		private const string MEDIA_ATTACHMENT_HASH_PATH = "iTunes_Control/Sync/Media/Sync_{0}.plist.cig";
		private const string APPLICATION_ATTACHMENT_META_PATH = "/PublicStaging/ApplicationSync/ApplicationsSync.plist";
		private const string PHOTO_ATTACHMENT_META_PATH = "/Photos/Sync/PhotoLibrary.plist";
		private const string VOICEMEMODATA_ATTACHMENT_META_PATH = "Recordings/Sync/Sync_{0}.plist";
		private const string EBOOK_ATTACHMENT_META_PATH = "Books/Sync/Books.plist";
		private const string ASSET_METRICS_META_PATH = "/Airlock/91_AssetMetrics.plist";
		private const string REVISION = "revision";

		private IphoneMobile device;
		private object metaData;
		/// <summary>
		/// Manifests of the current sync, replaced by each SyncData call; null during a
		/// DelRingtones sync.
		/// </summary>
		public List<AssetManifest> assets;
		private ATCSyncProgressEventArgs syncArgs;
		private SendAssetProgressArgs sendProgressArgs;
		/// <summary>
		/// Temp file holding the last metadata plist; written by SendMetaData and read by
		/// SendHashData.
		/// </summary>
		private string pcpath;
		private SendAssetProgressCallBack callBack;

		/// <summary>
		/// Static, so a single lock serialises syncs across all instances.
		/// </summary>
		private static object locker = new object();
		protected string ArtworkFolderOnDevice
		{
			get;
			private set;
		}
		#endregion
	}
}
