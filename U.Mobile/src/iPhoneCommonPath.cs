/*
 * Maps named data items on an iPhone to path strings, adjusting many of them for the connected
 * device through CheckPathByVersion. The class holds one IphoneMobile, and each property either
 * returns a fixed string or passes a path written in one layout through CheckPathByVersion. That
 * method swaps the root and mobile folders around a VersionNumber threshold of 113. For a device
 * that is not jailbroken, it also strips the media prefix. Some properties first choose between
 * candidate paths by their own VersionNumber tests or by isiPad. The static Daemon properties
 * return the same strings as their instance counterparts, so callers can use them without a
 * device.
 */
using System;

namespace U.Mobile
{
    /// <summary>
    /// 设备通用路径,根据版本动态选择
    /// </summary>
    public class iPhoneCommonPath
    {
        /// <summary>
        /// May be null. CheckPathByVersion, CallHistory_DB, CallHistory_Folder and isiPad test for
        /// that. The other properties that read VersionNumber or JailBreak need a device to be set.
        /// </summary>
        private IphoneMobile iphone;
        public iPhoneCommonPath(IphoneMobile iphone) { this.iphone = iphone; }

        /// <summary>
        /// 根据设备版本及越狱状态调整路径
        /// </summary>
        public string CheckPathByVersion(string path)
        {
            // With no device, both steps are skipped and the path comes back exactly as given.
            if (this.iphone != null)
            {
                // At 113 and above, paths under /root/Media and /root/Library move to the mobile
                // folders. Below 113 they move the other way. So a caller may pass either spelling
                // and still get the one that fits the device.
                if (this.iphone.VersionNumber >= 113)
                {
                    // For example, "/private/var/root/Library/SMS/sms.db" becomes
                    // "/private/var/mobile/Library/SMS/sms.db" on a device at 113 or higher.
                    path = path.Replace("/root/Media", "/mobile/Media");
                    path = path.Replace("/root/Library", "/mobile/Library");
                }
                else
                {
                    // Paths written with /mobile, such as the Firewall and MyDocuments ones, are
                    // turned back to /root on these older devices.
                    path = path.Replace("/mobile/Media", "/root/Media");
                    path = path.Replace("/mobile/Library", "/root/Library");
                }
            }
            // Runs after the folder swap, so on devices at 113 or higher a path written with
            // /root/Media is already in its mobile form and gets stripped too. The longer
            // "/private" form is replaced first; in the other order, "/private/var/mobile/Media/x"
            // would leave "/private/x". Example: "/private/var/mobile/Media/DCIM" becomes "/DCIM".
            // Paths outside the media folder only lose any extra leading slashes and keep one.
            if (this.iphone != null && !this.iphone.JailBreak)
            {
                // The AFC root is the media folder, written with or without /private.
                path = "/" + path.Replace("/private/var/mobile/Media", "").Replace("/var/mobile/Media", "").TrimStart('/');
            }
            // Returns a path in the layout chosen above, or the unchanged input when there is no
            // device.
            return path;
        }

        /// <summary>
        /// 地址簿plist
        /// </summary>
        public String ABPhoneFormats_Plist { get { return "/System/Library/Frameworks/AddressBookUI.framework/ABPhoneFormats.plist"; } }


        /// <summary>
        /// 通讯录数据文件
        /// </summary>
        public String AddressBook_DB { get { return this.CheckPathByVersion("/private/var/root/Library/AddressBook/AddressBook.sqlitedb"); } }

        /// <summary>
        /// 通讯录数据所在文件夹
        /// </summary>
        public String AddressBook_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/AddressBook"); } }


        /// <summary>
        /// 通讯录图片数据库
        /// </summary>
        public String AddressImages_DB { get { return this.CheckPathByVersion("/private/var/root/Library/AddressBook/AddressBookImages.sqlitedb"); } }

        /// <summary>
        /// 水晶球数据文件
        /// </summary>
        public String Appsupport_File { get { return "/System/Library/Frameworks/AppSupport.framework/AppSupport"; } }

        /// <summary>
        /// PandaReader的Book目录
        /// </summary>
        public String Books_Folder
        {
            get
            {
                // The Books paths pick their folder by their own test at 200 rather than through
                // CheckPathByVersion. So they keep the full /private prefix even on a device that
                // is not jailbroken.
                if (this.iphone.VersionNumber >= 200)
                {
                    return "/private/var/mobile/Media/EBooks";
                }
                return "/private/var/root/Media/EBooks";
            }
        }

        /// <summary>
        /// PandaReader当前阅读
        /// </summary>
        public String Books_History
        {
            get
            {
                if (this.iphone.VersionNumber >= 200)
                {
                    return "/private/var/mobile/Library/Preferences/PandaReader/current.plist";
                }
                return "/private/var/root/Library/Preferences/PandaReader/current.plist";
            }
        }

        /// <summary>
        /// 阅读纪录数据库文件
        /// </summary>
        public String Books_HistoryDB { get { return "/private/var/mobile/Library/Preferences/PandaReader/history.db"; } }

        /// <summary>
        /// PandaReader的阅读纪录
        /// </summary>
        public String Books_Log
        {
            get
            {
                if (this.iphone.VersionNumber >= 200)
                {
                    return "/private/var/mobile/Library/Preferences/PandaReader/history.plist";
                }
                return "/private/var/root/Library/Preferences/PandaReader/history.plist";
            }
        }

        /// <summary>
        /// 日历数据文件
        /// </summary>
        public String Calendar_DB { get { return this.CheckPathByVersion("/private/var/root/Library/Calendar/Calendar.sqlitedb"); } }

        /// <summary>
        /// 日历数据文件夹
        /// </summary>
        public String Calendar_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/Calendar"); } }

        /// <summary>
        /// 话单(calldata.db)路径
        /// </summary>
        public String Calldata_DB { get { return "/System/Library/Frameworks/AppSupport.framework/calldata.db"; } }

        /// <summary>
        /// 通话/短信纪录数据文件
        /// </summary>
        public String CallHistory_DB
        {
            get
            {
                // From 400 the call history lives under /private/var/wireless, which the
                // root/mobile swap does not touch. Without a device, the root path is returned,
                // and CheckPathByVersion leaves it unchanged.
                if (this.iphone != null && this.iphone.VersionNumber >= 400)
                {
                    return this.CheckPathByVersion("/private/var/wireless/Library/CallHistory/call_history.db");
                }
                return this.CheckPathByVersion("/private/var/root/Library/CallHistory/call_history.db");
            }
        }

        /// <summary>
        /// 通话纪录文件夹
        /// </summary>
        public String CallHistory_Folder
        {
            get
            {
                if (this.iphone != null && this.iphone.VersionNumber >= 400)
                {
                    return this.CheckPathByVersion("/private/var/wireless/Library/CallHistory");
                }
                return this.CheckPathByVersion("/private/var/root/Library/CallHistory");
            }
        }

        /// <summary>
        /// 拍照目录100APPLE
        /// </summary>
        public String Camera_100APPLE_Folder { get { return this.CheckPathByVersion("/private/var/root/Media/DCIM/100APPLE"); } }

        /// <summary>
        /// 拍照目录999APPLE
        /// </summary>
        public String Camera_999APPLE_Folder { get { return this.CheckPathByVersion("/private/var/root/Media/DCIM/999APPLE"); } }

        /// <summary>
        /// 拍照目录
        /// </summary>
        public String Camera_Folder { get { return this.CheckPathByVersion("/private/var/root/Media/DCIM"); } }

        /// <summary>
        /// 拍照目录MISC文件名
        /// </summary>
        public String Camera_MISC_Folder { get { return this.CheckPathByVersion("/private/var/root/Media/DCIM/.MISC"); } }

        /// <summary>
        /// 计时器plist
        /// </summary>
        public String Clock_Plist
        {
            get
            {
                // The test is strictly greater, so 320 itself still gets the springboard plist.
                // Above 320 the path is the same one WorldClock_Plist returns.
                if (this.iphone.VersionNumber > 320)
                {
                    return this.CheckPathByVersion("/private/var/root/Library/Preferences/com.apple.mobiletimer.plist");
                }
                return this.CheckPathByVersion("/private/var/root/Library/Preferences/com.apple.springboard.plist");
            }
        }

        /// <summary>
        /// Cydia的计划任务目录
        /// </summary>
        public string CydiaAppAutoInstallFoler{get{ return "/var/root/Media/Cydia/AutoInstall"; }}

        /// <summary>
        /// Daemon数据目录
        /// </summary>
        public String Daemon_Folder { get { return "/private/var/root/Media/ndDaemon"; } }

        /// <summary>
        /// Daemon发送文件路径
        /// </summary>
        public String DaemonCmd_Folder { get { return "/private/var/root/Media/ndDaemon/cmd"; } }

        /// <summary>
        /// Daemon发送文件路径
        /// </summary>
        public static String DaemonCmdFolder { get { return "/private/var/root/Media/ndDaemon/cmd"; } }

        /// <summary>
        /// 设备守护进程的数据文件夹
        /// </summary>
        public static String DaemonFolder { get { return "/private/var/root/Media/ndDaemon"; } }

        /// <summary>
        /// Daemon安装包路径
        /// </summary>
        public String DaemonInstaller_Folder { get { return "/private/var/root/Media/ndDaemon/installer"; } }

        /// <summary>
        /// Daemon安装包路径
        /// </summary>
        public static String DaemonInstallerFolder { get { return "/private/var/root/Media/ndDaemon/installer"; } }

        /// <summary>
        /// Daemon发送短信文件路径
        /// </summary>
        public String DaemonSms_Folder { get { return "/private/var/root/Media/ndDaemon/sms"; } }

        /// <summary>
        /// Daemon发送短信文件路径
        /// </summary>
        public static String DaemonSmsFolder { get { return "/private/var/root/Media/ndDaemon/sms"; } }

        /// <summary>
        /// 防火墙数据文件
        /// </summary>
        public String Firewall_DB { get { return this.CheckPathByVersion("/private/var/mobile/Media/P-Firewall/BlackBook.sqlitedb"); } }

        /// <summary>
        /// 防火墙数据文件夹
        /// </summary>
        public String Firewall_Folder { get { return this.CheckPathByVersion("/private/var/mobile/Media/P-Firewall"); } }

        /// <summary>
        /// 防火墙plist文件
        /// </summary>
        public String Firewall_Plist { get { return this.CheckPathByVersion("/private/var/mobile/Media/P-Firewall/PandaFirewall.plist"); } }

        /// <summary>
        /// 桌面背景路径
        /// </summary>
        public String HomeBackground_Path
        {
            get
            {
                // Three tiers. Below 400 the image sits directly in Library. From 400 to 420 it is
                // a jpg under SpringBoard. From 421 it is a .cpbitmap file. For example, 420 gives
                // HomeBackground.jpg and 421 gives HomeBackground.cpbitmap.
                if (this.iphone.VersionNumber < 400)
                {
                    return this.CheckPathByVersion("/private/var/mobile/Library/HomeBackground.jpg");
                }
                if (this.iphone.VersionNumber < 421)
                {
                    return this.CheckPathByVersion("/private/var/mobile/Library/SpringBoard/HomeBackground.jpg");
                }
              return this.CheckPathByVersion("/private/var/mobile/Library/SpringBoard/HomeBackground.cpbitmap");
            }
        }

        /// <summary>
        /// iBook文件夹
        /// </summary>
        public String iBook_Folder { get { return this.CheckPathByVersion("/private/var/root/Media/Books"); } }

        /// <summary>
        /// 默认图标排序plist
        /// </summary>
        public String IconDisplayOrder_Plist { get { return "/System/Library/CoreServices/SpringBoard.app/DisplayOrder.plist"; } }

        /// <summary>
        /// CoreGoods(非正式版有,越狱专用)
        /// </summary>
        public String iCosta_Folder { get { return "/Library/iCosta"; } }


        /// <summary>
        /// Cydia安装记录
        /// </summary>
        public String Installer_Folder { get { return this.CheckPathByVersion("/private/var/mobile/Library/Installer"); } }

        /// <summary>
        /// Installous的计划任务目录
        /// </summary>
        public string InstallousAppAutoInstallFoler{get{ return "/var/mobile/Documents/Installous/Downloads"; }}

        /// <summary>
        /// IPA安装目录
        /// </summary>
        public String IPA_Folder { get { return "/private/var/mobile/Applications/"; } }

        /// <summary>
        /// IPA的已安装列表
        /// </summary>
        public String ipa_List { get { return "/private/var/mobile/Library/Caches/com.apple.mobile.installation.plist"; } }

        /// <summary>
        /// 是否ipad
        /// </summary>
        private bool isiPad
        {
            get
            {
                // With no device, the result is false, so Springboard_Plist and Wallpaper_Folder
                // then take their iPhone branches.
                if (iphone == null)
                {
                    return false;
                }
                // Matches by prefix only, so any ProductType that begins with either string counts
                // as an iPad.
                if (iphone.ProductType.StartsWith("iPad") || iphone.ProductType.StartsWith("iProd"))
                {
                    return true;
                }
                return false;
            }
        }


        /// <summary>
        /// iTunes音乐数据文件
        /// </summary>
        public String iTunes_CDB { get { return "/private/var/mobile/Media/iTunes_Control/iTunes/iTunesCDB"; } }

        /// <summary>
        /// iTunes媒体数据文件夹
        /// </summary>
        public String iTunes_Control_Folder { get { return this.CheckPathByVersion("/private/var/root/Media/iTunes_Control"); } }

        /// <summary>
        /// iTunes音乐数据文件
        /// </summary>
        public String iTunes_DB { get { return this.CheckPathByVersion("/private/var/root/Media/iTunes_Control/iTunes/iTunesDB"); } }

        /// <summary>
        /// 待机背景文件所在文件夹
        /// </summary>
        public String LockBackground_Folder
        {
            get
            {
                // Below 400 this is the bare Library folder. From 400 it is the SpringBoard
                // folder, written with a trailing slash, which CheckPathByVersion keeps.
                if (this.iphone.VersionNumber < 400)
                {
                    return this.CheckPathByVersion("/private/var/root/Library");
                }
                return this.CheckPathByVersion("/private/var/mobile/Library/SpringBoard/");
            }
        }

        /// <summary>
        /// 待机背景jpg路径
        /// </summary>
        public String LockBackground_Path
        {
            get
            {
                // Same tiers as HomeBackground_Path: below 400, from 400 to 420, and from 421, the
                // last using the .cpbitmap file.
                if (this.iphone.VersionNumber < 400)
                {
                    return this.CheckPathByVersion("/private/var/root/Library/LockBackground.jpg");
                }
                if (this.iphone.VersionNumber < 421)
                {
                    return this.CheckPathByVersion("/private/var/mobile/Library/SpringBoard/LockBackground.jpg");
                }
                return this.CheckPathByVersion("/private/var/mobile/Library/SpringBoard/LockBackground.cpbitmap");
            }
        }

        /// <summary>
        /// LumaQQ聊天记录文件夹
        /// </summary>
        public String LumaQQ_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/LumaQQ"); } }

        /// <summary>
        /// 邮件数据文件夹
        /// </summary>
        public String Mail_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/Mail"); } }

        /// <summary>
        /// 地图瓦片数据文件
        /// </summary>
        public String Maps_DB { get { return this.CheckPathByVersion("/private/var/root/Library/Caches/MapTiles/MapTiles.sqlitedb"); } }

        /// <summary>
        /// 地图历史纪录plist
        /// </summary>
        public String Maps_Plist { get { return this.CheckPathByVersion("/private/var/root/Library/Maps/History.plist"); } }

        /// <summary>
        /// 根目录Media文件夹
        /// </summary>
        public String Media_Root_Folder { get { return this.CheckPathByVersion("/private/var/root/Media"); } }

        /// <summary>
        /// 我的文件路径
        /// </summary>
        public string MyDocuments { get { return this.CheckPathByVersion("/var/mobile/Media/MyDocuments"); } }

        /// <summary>
        /// ndInstaller的已安装列表
        /// </summary>
        public String ndInstaller_List { get { return "/private/var/root/Media/TQINSTALLER/installed.plist"; } }

        /// <summary>
        /// 网络接口名字ed0/en0
        /// </summary>
        public String NetworkIdentification_Plist { get { return "/private/var/preferences/SystemConfiguration/com.apple.network.identification.plist"; } }

        /// <summary>
        /// 网络配置plist
        /// </summary>
        public String NetworkPreferences_Plist { get { return this.CheckPathByVersion("/private/var/root/Library/Preferences/com.apple.preferences.network.plist"); } }

        /// <summary>
        /// 新的系统音效
        /// </summary>
        public String NewUISounds_Folder { get { return "/System/Library/Audio/UISounds/New"; } }

        /// <summary>
        /// 记事本数据文件
        /// </summary>
        public String Notes_DB
        {
            get
            {
                // From 400 the notes database is notes.sqlite rather than notes.db, in the same
                // Notes folder.
                if (this.iphone.VersionNumber >= 400)
                {
                    return this.CheckPathByVersion("/private/var/root/Library/Notes/notes.sqlite");
                }
                return this.CheckPathByVersion("/private/var/root/Library/Notes/notes.db");
            }
        }

        /// <summary>
        /// 记事本数据文件夹
        /// </summary>
        public String Notes_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/Notes"); } }

        /// <summary>
        /// PDF数据上传路径
        /// </summary>
        public String PDF_Folder { get { return "/private/var/root/Media/PDF"; } }

        /// <summary>
        /// 系统通讯录plist
        /// </summary>
        public String PeoplePicker_Plist { get { return this.CheckPathByVersion("/private/var/root/Library/Preferences/com.apple.PeoplePicker.plist"); } }

        /// <summary>
        /// 照片数据文件夹
        /// </summary>
        public String PhotosLibrary_Folder { get { return this.CheckPathByVersion("/private/var/root/Media/Photos"); } }

        /// <summary>
        /// pxl中间件定义文件
        /// </summary>
        public String PXL_App_Plist { get { return "/private/var/root/Media/PXL/Dropoff/ndapp.pxl"; } }

        /// <summary>
        /// pxl中间件实验数据存储文件夹
        /// </summary>
        public String PXL_DB_Folder { get { return "/private/var/root/Media/PXL/DB"; } }

        /// <summary>
        /// 企业交流数据
        /// </summary>
        public String Pxl_SpeakEasy_DB { get { return "/private/var/mobile/Documents/speakeasydb.sql"; } }

        /// <summary>
        /// 企业交流图片数据
        /// </summary>
        public String Pxl_SpeakEasy_Folder { get { return "/private/var/mobile/Documents/"; } }

        /// <summary>
        /// pxl中间件接收基础数据文件夹
        /// </summary>
        public String PxlPickup_Folder { get { return "/private/var/root/Media/PXL/Dropoff/PxlPickup"; } }

        /// <summary>
        /// 铃声设置数据文件
        /// </summary>
        public String Ring_Plist { get { return this.CheckPathByVersion("/private/var/root/Library/Preferences/com.apple.springboard.plist"); } }

        /// <summary>
        /// 铃声文件夹
        /// </summary>
        public String Ringtones_Folder { get { return this.CheckPathByVersion("/private/var/root/Media/iTunes_Control/Ringtones"); } }

        /// <summary>
        /// 铃声文件夹
        /// </summary>
        public String Ringtones_Library_Folder { get { return "/Library/Ringtones"; } }

        /// <summary>
        /// 铃声plist
        /// </summary>
        public String Ringtones_Plist { get { return this.CheckPathByVersion("/private/var/root/Media/iTunes_Control/iTunes/Ringtones.plist"); } }

        /// <summary>
        /// Rss文件夹
        /// </summary>
        public String Rss_Folder { get { return "/private/var/root/Media/EBooks/Panda News"; } }

        /// <summary>
        /// Safari数据文件夹
        /// </summary>
        public String Safari_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/Safari"); } }

        /// <summary>
        /// Safari数据文件路径
        /// </summary>
        public String SafariDataFilePath
         {
            get
            {
                // The boundary here is "below 320", so 320 already gets Bookmarks.db. Clock_Plist,
                // by contrast, keeps its older file at exactly 320.
                if (this.iphone.VersionNumber < 320)
                {
                    return this.CheckPathByVersion("/private/var/mobile/Library/Safari/Bookmarks.plist");
                }
                return this.CheckPathByVersion("/private/var/mobile/Library/Safari/Bookmarks.db");
            }
        }

        /// <summary>
        /// 短信数据文件
        /// </summary>
        public String SMS_DB { get { return this.CheckPathByVersion("/private/var/root/Library/SMS/sms.db"); } }

        /// <summary>
        /// 短信数据文件夹
        /// </summary>
        public String SMS_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/SMS"); } }
        /// <summary>
        /// 首页截图路径
        /// </summary>
        public String SnapImage { get { return "/tmp/foo_0.png"; } }

        /// <summary>
        /// 电话快拨plist
        /// </summary>
        public String SpeedDial_Plist { get { return this.CheckPathByVersion("/private/var/root/Library/Preferences/com.apple.mobilephone.speeddial.plist"); } }

        /// <summary>
        /// 桌面布局plist
        /// </summary>
        public String Springboard_Plist {
            get
            {
                // Only an older non-iPad device gets the system LaunchDaemons path, and that path
                // skips CheckPathByVersion. An iPad below 400 gets the preferences plist like
                // newer devices.
                if (this.iphone.VersionNumber < 400 && !this.isiPad)
                {
                    return "/System/Library/LaunchDaemons/com.apple.SpringBoard.plist";
                }
                return this.CheckPathByVersion("/private/var/mobile/Library/Preferences/com.apple.springboard.plist");
            }
        }

        /// <summary>
        /// 股市plist
        /// </summary>
        public String Stocks_Plist { get { return this.CheckPathByVersion("/private/var/root/Library/Preferences/com.apple.stocks.plist"); } }

        /// <summary>
        /// 皮肤设置plist
        /// </summary>
        public String SummerBoardSetting_Plist { get { return this.CheckPathByVersion("/var/root/Library/Preferences/com.apptapp.SummerBoard.plist"); } }

        /// <summary>
        /// 皮肤文件夹
        /// </summary>
        public String SummerBoardThemes_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/SummerBoard/Themes"); } }

        /// <summary>
        /// 系统配置plist
        /// </summary>
        public String SystemPreferences_Plist { get { return "/private/var/preferences/SystemConfiguration/preferences.plist"; } }


        /// <summary>
        /// PandaReader的Log目录
        /// </summary>
        public String TQReaderLog_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/Preferences/belletec.iphone.PandaReader.plist"); } }

        /// <summary>
        /// 系统音效
        /// </summary>
        public String UISounds_Folder { get { return "/System/Library/Audio/UISounds"; } }
        /// <summary>
        /// 录音文件夹
        /// </summary>
        public String VNotes_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/Recordings"); } }

        /// <summary>
        /// 语音邮件数据文件
        /// </summary>
        public String Voicemail_DB { get { return this.CheckPathByVersion("/private/var/root/Library/Voicemail/voicemail.db"); } }

        /// <summary>
        /// 语音备忘录数据文件
        /// </summary>
        public String VoiceMemos_DB { get { return "/var/mobile/Media/Recordings/Recordings.db"; } }

        /// <summary>
        /// 语音备忘录数据文件夹
        /// </summary>
        public String VoiceMemos_Folder { get { return "/var/mobile/Media/Recordings/"; } }

        /// <summary>
        /// 系统壁纸文件夹
        /// </summary>
        public String Wallpaper_Folder
        {
            get
            {
                // Below 400 the device type is not checked. From 400 the folder splits into iPad
                // and iPhone subfolders. None of these paths go through CheckPathByVersion.
                if (this.iphone.VersionNumber < 400)
                {
                    return "/Library/Wallpaper";
                }
                if (this.isiPad)
                {
                    return "/Library/Wallpaper/iPad";
                }
                return "/Library/Wallpaper/iPhone";
            }
        }

        /// <summary>
        /// 天气数据文件
        /// </summary>
        public String Weather_DB { get { return this.CheckPathByVersion("/private/var/root/Library/Preferences/com.apple.weather.plist"); } }

        /// <summary>
        /// 网页文件夹
        /// </summary>
        public String WebClips_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/WebClips"); } }

        /// <summary>
        /// 字典文件夹
        /// </summary>
        public String weDict_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/weDict"); } }
        /// <summary>
        /// IP/MAC plist
        /// </summary>
        public String Wifi_Plist { get { return "/private/var/preferences/SystemConfiguration/com.apple.wifi.plist"; } }

        /// <summary>
        /// Returns the same file as Clock_Plist does on devices above 320.
        /// </summary>
        public String WorldClock_Plist { get { return this.CheckPathByVersion("/private/var/root/Library/Preferences/com.apple.mobiletimer.plist"); } }

        /// <summary>
        /// 优兔视频缓存文件夹
        /// </summary>
        public String YoutubeCache_Folder { get { return this.CheckPathByVersion("/private/var/root/Library/YouTube/VideoCache"); } }
    }
}
