/*
 * Builds device file paths adjusted to the firmware version and device kind given at construction.
 * Most properties pass a fixed path through CheckPath. CheckPath switches Media and Library
 * folders between /root and /mobile based on Version and, on non-iPad devices, strips the
 * /var/mobile/Media prefix so paths are relative to the media root but still start with a slash.
 * Several properties return fixed absolute paths that skip CheckPath, and WallpaperFolder picks
 * its folder from Version and isIPAD directly.
 */
using System;

namespace U.Mobile
{

    public class iPhonePath
    {
        /// <summary>
        /// Controls whether CheckPath keeps full Media paths (true) or trims them to the media root
        /// (false), and which wallpaper subfolder is used.
        /// </summary>
        private bool isIPAD;

        /// <summary>
        /// Firmware number as supplied by the caller; CheckPath compares it with 113 and
        /// WallpaperFolder compares it with 400.
        /// </summary>
        private int Version;

        private bool isJailBreak = true;

        public iPhonePath(int firmwareVersion, bool _isJailBreak, bool _isIPAD)
        {
            this.Version = firmwareVersion;
            this.isJailBreak = _isJailBreak;
            this.isIPAD = _isIPAD;
        }

        /// <summary>
        /// Works in two passes: first the owning folder is normalized, then on non-iPad devices the
        /// media prefix is removed. Examples: at Version 200 on a non-iPad, "/var/root/Media/DCIM"
        /// becomes "/var/mobile/Media/DCIM" and then "/DCIM"; on an iPad the same input stays
        /// "/var/mobile/Media/DCIM". At Version 100, "/var/mobile/Media/Recordings/" becomes
        /// "/var/root/Media/Recordings/", which the second pass no longer matches, so even a
        /// non-iPad keeps the full path.
        /// </summary>
        public string CheckPath(string iPath)
        {
            if (this.Version >= 113)
            {
                // Replace acts on every occurrence anywhere in the string, not only a leading
                // prefix.
                iPath = iPath.Replace("/root/Media", "/mobile/Media");
                iPath = iPath.Replace("/root/Library", "/mobile/Library");
            }
            else
            {
                iPath = iPath.Replace("/mobile/Media", "/root/Media");
                iPath = iPath.Replace("/mobile/Library", "/root/Library");
            }
            if (!this.isIPAD)
            {
                // The /private form is removed first. If only its /var/mobile/Media tail were
                // stripped, a dangling "/private" would remain, e.g. "/private/X".
                if (iPath.IndexOf("/private/var/mobile/Media") >= 0 || iPath.IndexOf("/var/mobile/Media") >= 0)
                {
                    iPath = iPath.Replace("/private/var/mobile/Media", "").Replace("/var/mobile/Media", "");
                }
                // Restores the leading slash when the input was exactly the media root or was not
                // rooted; for example "/var/mobile/Media" is cut to "" and then becomes "/". iPad
                // paths never reach this step.
                if (!iPath.StartsWith("/"))
                {
                    iPath = "/" + iPath;
                }
            }
            return iPath;
        }

        public string AirlockMedia
        {
            get
            {
                // Paths already relative to the media root, like this one, contain no /root or
                // /mobile segment, so CheckPath returns them unchanged.
                return this.CheckPath("/Airlock/Media");
            }
        }

        public string AirlockMediaArtwork
        {
            get
            {
                return this.CheckPath("/Airlock/Media/Artwork");
            }
        }

        public string AirlockPhoto
        {
            get
            {
                return this.CheckPath("/Airlock/Photo");
            }
        }

        public string AirlockRingtone
        {
            get
            {
                return this.CheckPath("/Airlock/Ringtone");
            }
        }

        public string BooksFolder
        {
            get
            {
                // Written in full form. At Version 113 or above on a non-iPad it becomes "/Books",
                // the same base as BooksPlist. Below 113 it turns into "/var/root/Media/Books" and
                // keeps the full path.
                return this.CheckPath("/var/mobile/Media/Books");
            }
        }

        public string BooksPlist
        {
            get
            {
                return this.CheckPath("/Books/Books.plist");
            }
        }

        public string BooksPurchasesFolder
        {
            get
            {
                return this.CheckPath("/Books/Purchases");
            }
        }

        public string BooksPurchasesPlist
        {
            get
            {
                return this.CheckPath("/Books/Purchases/Purchases.plist");
            }
        }

        public string Camera100APPLEFolder
        {
            get
            {
                // Written with /root. At Version 113 or above it becomes
                // "/var/mobile/Media/DCIM/100APPLE", which a non-iPad then cuts to
                // "/DCIM/100APPLE".
                return this.CheckPath("/var/root/Media/DCIM/100APPLE");
            }
        }

        public string Camera999APPLEFolder
        {
            get
            {
                return this.CheckPath("/var/root/Media/DCIM/999APPLE");
            }
        }

        public string CameraFolder
        {
            get
            {
                return this.CheckPath("/var/root/Media/DCIM");
            }
        }

        public string CameraMISCFolder
        {
            get
            {
                return this.CheckPath("/var/root/Media/DCIM/.MISC");
            }
        }

        public string CydiaInstallFolder
        {
            get
            {
                // Returned as is, without CheckPath, so it keeps /var/root for every Version and
                // device kind.
                return "/var/root/Media/Cydia/AutoInstall/";
            }
        }

        public string DocumentsFolder
        {
            get
            {
                return this.CheckPath("/var/mobile/Media/general_storage/");
            }
        }

        public string InstallousFolder
        {
            get
            {
                // Fixed absolute path that bypasses CheckPath, so it is never made relative to the
                // media root, even on a non-iPad.
                return "/var/mobile/Documents/Installous/Downloads/";
            }
        }

        public string iTunesArtworkDB
        {
            get
            {
                return this.CheckPath("/iTunes_Control/Artwork/ArtworkDB");
            }
        }

        public string iTunesArtworkFolder
        {
            get
            {
                return this.CheckPath("/iTunes_Control/Artwork");
            }
        }

        public string iTunesCDB
        {
            get
            {
                return this.CheckPath("/iTunes_Control/iTunes/iTunesCDB");
            }
        }

        public string iTunesControlFolder
        {
            get
            {
                return this.CheckPath("/iTunes_Control");
            }
        }

        public string iTunesControlMusicFolder
        {
            get
            {
                return this.CheckPath("/iTunes_Control/Music");
            }
        }

        public string iTunesControlRingtonesSyncFolder
        {
            get
            {
                return this.CheckPath("/iTunes_Control/Ringtones/Sync");
            }
        }

        public string iTunesControlSyncMediaFolder
        {
            get
            {
                return this.CheckPath("/iTunes_Control/Sync/Media");
            }
        }

        public string iTunesDB
        {
            get
            {
                return this.CheckPath("/iTunes_Control/iTunes/iTunesDB");
            }
        }

        public string iTunesLibrary
        {
            get
            {
                return this.CheckPath("/iTunes_Control/iTunes/iTunes Library.itlp");
            }
        }

        public string iTunesLock
        {
            get
            {
                return this.CheckPath("/iTunes_Control/iTunes/iTunesLock");
            }
        }

        public string iTunesPhotoDatabase
        {
            get
            {
                return this.CheckPath("/Photos/Photo Database");
            }
        }

        public string iTunesPhotoFolder
        {
            get
            {
                return this.CheckPath("/Photos");
            }
        }

        public string iTunesPhotosFolderAlbums
        {
            get
            {
                return this.CheckPath("/iTunes_Control/iTunes/PhotosFolderAlbums");
            }
        }

        public string iTunesPhotoThumbsFolder
        {
            get
            {
                return this.CheckPath("/Photos/Thumbs");
            }
        }

        public string iTunesPlayCountsDB
        {
            get
            {
                return this.CheckPath("/iTunes_Control/iTunes/Play Counts");
            }
        }

        public string iTunesPlayCountsPlist
        {
            get
            {
                return this.CheckPath("/iTunes_Control/iTunes/PlayCounts.plist");
            }
        }

        public string iTunesSDFolder
        {
            get
            {
                return this.CheckPath("/iTunes_Control/iTunes/iTunesSD");
            }
        }

        public string MediaFolder
        {
            get
            {
                return this.CheckPath("/var/root/Media");
            }
        }

        public string PhotoDataFolder
        {
            get
            {
                return this.CheckPath("/var/root/Media/PhotoData");
            }
        }

        public string PhotosLibraryFolder
        {
            get
            {
                return this.CheckPath("/var/root/Media/Photos");
            }
        }

        public string PhotosSyncFolder
        {
            get
            {
                return this.CheckPath("/Photos/Sync");
            }
        }

        public string PhotosThumbsFolder
        {
            get
            {
                return this.CheckPath("/Photos/Thumbs");
            }
        }

        public string PxlInstallFolder
        {
            get
            {
                // Like the other fixed paths here, unaffected by Version or isIPAD.
                return "/var/mobile/Packages/";
            }
        }

        public string RecordingsSyncFolder
        {
            get
            {
                return this.CheckPath("/Recordings/Sync");
            }
        }

        public string Ringtones_LibraryFolder
        {
            get
            {
                return "/Library/Ringtones";
            }
        }

        public string RingtonesFolder
        {
            get
            {
                return this.CheckPath("/iTunes_Control/Ringtones");
            }
        }

        public string Ring_Plist
        {
            get
            {
                // CheckPath leaves this unchanged because it holds no /root or /mobile Media or
                // Library segment.
                return this.CheckPath("/Preferences/com.apple.springboard.plist");
            }
        }

        public string RingtonesPlist
        {
            get
            {
                return this.CheckPath("/iTunes_Control/iTunes/Ringtones.plist");
            }
        }

        public string SystemApplictionFolder
        {
            get
            {
                return "/Applications";
            }
        }

        public string UISoundsFolder
        {
            get
            {
                return "/System/Library/Audio/UISounds";
            }
        }

        public string UserApplictionFolder
        {
            get
            {
                return "/var/mobile/Applications";
            }
        }

        public string VoiceMemosDB
        {
            get
            {
                // At Version 113 or above on a non-iPad this yields "/Recordings/Recordings.db",
                // the same base as RecordingsSyncFolder. Below 113 it becomes the full
                // "/var/root/Media/Recordings/Recordings.db".
                return this.CheckPath("/var/mobile/Media/Recordings/Recordings.db");
            }
        }

        public string VoiceMemosFolder
        {
            get
            {
                return this.CheckPath("/var/mobile/Media/Recordings/");
            }
        }

        public string VoiceMemosPlist
        {
            get
            {
                return this.CheckPath("/var/mobile/Media/Recordings/CustomLabels.plist");
            }
        }

        public string WallpaperFolder
        {
            get
            {
                // Does not go through CheckPath. From Version 400, a device-specific subfolder is
                // appended: an iPad gets "/Library/Wallpaper/iPad" and other devices get
                // "/Library/Wallpaper/iPhone". Below 400 both get "/Library/Wallpaper".
                if (this.Version >= 400)
                {
                    // IIf evaluates both branches and returns an Object, so its result is
                    // converted back to a string before concatenation.
                    return "/Library/Wallpaper/" + Microsoft.VisualBasic.CompilerServices.Conversions.ToString(Microsoft.VisualBasic.Interaction.IIf(this.isIPAD, "iPad", "iPhone"));
                }
                return "/Library/Wallpaper";
            }
        }
    }
}
