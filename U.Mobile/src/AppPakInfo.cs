/*
 * Holds one installed app's package details for a connected phone and keeps its icon in a local
 * images folder. The XML constructor fills the fields from a package listing node and, on the
 * version name, hands ThreadService an icon fetch that asks the device for Base64 icon data and
 * saves it as a PNG. SevaIphoneAppImages fetches the same file for an IphoneMobile through a
 * springboard service connection number. Both fetchers clear the two cached images and raise
 * ImageLoad, so AppImages, ImageObj and ImageObj_48 read the new file next time, falling back to
 * NotPic while no file exists.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;

namespace U.Mobile
{
    /// <summary>
    /// 安装包基类
    /// </summary>
    public class AppPakInfo
    {
        #region IResponse 成员
        private string appName = string.Empty;

        public string AppName
        {
            get { return appName; }
            set { appName = value; }
        }
        private AppPakState state;
        public AppPakState State
        {
            get { return state; }
            set { state = value; }
        }
        private string comPkgName = string.Empty;

        public string ComPkgName
        {
            get { return comPkgName; }
            set { comPkgName = value; }
        }
        private string appSize = string.Empty;

        public string AppSize
        {
            get { return appSize; }
            set { appSize = value; }
        }
        private string apploc = string.Empty;

        public string AppLoc
        {
            get { return apploc; }
            set { apploc = value; }
        }
        private string appImages = string.Empty;
        /// <summary>
        /// Static, so it is shared by every instance; SevaIphoneAppImages takes it for the whole
        /// fetch.
        /// </summary>
        public static object iphoneIconLock = new object();

        /// <summary>
        /// The cached icon's file, named as the icon fetch writes it: a colon in the version
        /// becomes a dash, and the version "N/A" is left out.
        /// </summary>
        private string IconPath
        {
            // For example, ComPkgName "com.a" with Version "1:2" gives the images folder plus
            // "com.a1-2.png". Version "N/A" gives "com.a.png". The Replace touches only the
            // version part, so a colon in ComPkgName stays.
            get { return Tool.UTool.GetAppImagesPath() + ComPkgName + (Version != "N/A" ? (Version + ".png").Replace(":", "-") : ".png"); }
        }
        public string AppImages
        {
            // The getter ignores any value the setter stored and rebuilds the path from IconPath
            // on every read. It returns "001.png" whenever the cached file is missing.
            get
            {
                    appImages = IconPath;

                    if (System.IO.File.Exists(appImages))
                    {
                        return appImages;
                    }
                    else
                    {
                        return "001.png";
                    }
            }
            set
            {
                appImages = value;
            }
        }
        private Image imageObj;
        /// <summary>
        /// Builds a 36x36 icon once and caches it in imageObj until an icon fetch sets it back to
        /// null. It uses the cached file when it exists and the NotPic resource otherwise.
        /// </summary>
        public Image ImageObj
        {
            get
            {
                try
                {
                    if (imageObj == null)
                    {
                        appImages = IconPath;

                        if (System.IO.File.Exists(appImages))
                        {

                            try
                            {
                                imageObj = Tool.UTool.ZoomImage(Image.FromFile(appImages), 36, 36);
                            }
                            catch
                            {
                                // If scaling throws, the file is loaded again unscaled; if that
                                // load also throws, control reaches the outer catch.
                                imageObj = Image.FromFile(appImages);
                            }
                        }
                        else
                        {
                            imageObj = Tool.UTool.ZoomImage(Program.Resources.NotPic, 36, 36);
                        }
                    }
                    // Covers a ZoomImage call that returns null, so callers always get an image
                    // object from this branch.
                    if (imageObj == null)
                    {
                        imageObj = Tool.UTool.ZoomImage(Program.Resources.NotPic, 36, 36);
                    }
                    return imageObj;
                }
                catch (SystemException e)
                {
                    // After logging, NotPic is tried again. If that still gives null, the raw file
                    // or NotPic is returned uncached, and the next read starts over.
                    LoggerService.ULogger.Error("ImageObj" + e.Message);
                    imageObj = Tool.UTool.ZoomImage(Program.Resources.NotPic, 36, 36);
                    if (imageObj == null)
                    {
                        try
                        {
                            if (System.IO.File.Exists(appImages))
                            {
                                return Image.FromFile(appImages);
                            }
                            else
                            {
                                return Program.Resources.NotPic;
                            }
                        }
                        catch (SystemException ee)
                        {
                            LoggerService.ULogger.Error("ImageObj" + ee.Message);
                            return Program.Resources.NotPic;
                        }
                    }
                    else
                    {
                        return imageObj;
                    }
                }
            }
        }
        public Image ImageObj_48
        {
            get
            {
                try
                {
                    // This works the same way as ImageObj but at 40x40 with its own cache.
                    if (imageObj_48 == null)
                    {
                        appImages = IconPath;

                        if (System.IO.File.Exists(appImages))
                        {

                            try
                            {
                                imageObj_48 = Tool.UTool.ZoomImage(Image.FromFile(appImages), 40, 40);
                            }
                            catch
                            {
                                imageObj_48 = Image.FromFile(appImages);
                            }
                        }
                        else
                        {
                            imageObj_48 = Tool.UTool.ZoomImage(Program.Resources.NotPic, 40, 40);
                        }
                    }
                    if (imageObj_48 == null)
                    {
                        imageObj_48 = Tool.UTool.ZoomImage(Program.Resources.NotPic, 40, 40);
                    }
                    return imageObj_48;
                }
                catch (SystemException e)
                {
                    LoggerService.ULogger.Error("ImageObj" + e.Message);
                    imageObj_48 = Tool.UTool.ZoomImage(Program.Resources.NotPic, 40, 40);
                    if (imageObj_48 == null)
                    {
                        try
                        {
                            if (System.IO.File.Exists(appImages))
                            {
                                return Image.FromFile(appImages);
                            }
                            else
                            {
                                return Program.Resources.NotPic;
                            }
                        }
                        catch (SystemException ee)
                        {
                            LoggerService.ULogger.Error("ImageObj_48" + ee.Message);
                            return Program.Resources.NotPic;
                        }
                    }
                    else
                    {
                        return imageObj_48;
                    }
                }
            }
        }

        /// <summary>
        /// Only the file name of images is kept for the local copy, so two remote paths ending in
        /// the same name share one file. For example, "/icons/a.png" is saved as the images folder
        /// plus "a.png" and fetched from BaseImgDomain + "/icons/a.png". The download runs only
        /// when that file is absent, and the local path is returned either way.
        /// </summary>
        public string SaveUrlImages(string images)
        {
           
            string localip = Tool.UTool.GetAppImagesPath() + System.IO.Path.GetFileName(images);
           

           if (!System.IO.File.Exists(localip))
            {
                Tool.UTool.SaveUrlImages(Tool.WebServiceProvider.baseinfo.BaseImgDomain  +  images, localip);
            }
           return localip;
        }

        private string version = string.Empty;

        public string Version
        {
            get { return version; }
            set { version = value; }
        }
        private int versioncode;

        public int VersionCode
        {
            get { return versioncode; }
            set { versioncode = value; }
        }
        private PackageType packageType;

        public PackageType PackageType
        {
            get { return packageType; }
            set { packageType = value; }
        }
        private ApplicationType applicationType;

        public ApplicationType ApplicationType
        {
            get { return applicationType; }
            set { applicationType = value; }
        }
        private string minimumOSVersion = string.Empty;

        public string MinimumOSVersion
        {
            get
            {
                // Turns a null stored value into an empty string, so readers never see null.
                if (string.IsNullOrEmpty(minimumOSVersion))
                {
                    minimumOSVersion = string.Empty;
                }
                return minimumOSVersion;
            }
            set { minimumOSVersion = value; }
        }
        private string itemId;
        public string ItemId
        {
            get
            {
                // itemId has no initializer, so a fresh instance reads as an empty string here
                // rather than null.
                if (string.IsNullOrEmpty(itemId))
                {
                    itemId = string.Empty;
                }
                return itemId;
            }
            set { itemId = value; }
        }
        private string applicationPath;
        public string ApplicationPath
        {
            get { return applicationPath; }
            set { applicationPath = value; }
        }
        private string applicationDSID = string.Empty;
        public string ApplicationDSID
        {
            get { return applicationDSID; }
            set { applicationDSID = value; }
        }
        private long appDocomentDiskUsage;
        /// <summary>
        /// 应用文档大小
        /// </summary>
        public long AppDocomentDiskUsage
        {
            get { return appDocomentDiskUsage; }
            set { appDocomentDiskUsage = value; }
        }

        private long appDiskUsage;
        /// <summary>
        /// 应用程序大小
        /// </summary>
        public long AppDiskUsage
        {
            get { return appDiskUsage; }
            set { appDiskUsage = value; }
        }
        public AppPakInfo()
        {
        }
        /// <summary>
        /// String fields are reset first and mobile is stored before the loop, because the icon
        /// fetch queued below reads this.mobile.UsbId. Child nodes are matched by exact name, and
        /// names not listed are ignored.
        /// </summary>
        public AppPakInfo(XmlNode xml, Mobile _mobile)
        {
            appName = string.Empty;
            comPkgName = string.Empty;
            appSize = string.Empty;
            apploc = string.Empty;
            appImages = string.Empty;
            version = string.Empty;
            minimumOSVersion = string.Empty;
            applicationDSID = string.Empty;
            _apkpath = string.Empty;
            serviceVersion = string.Empty;
            this.mobile = _mobile;
            foreach (XmlNode xm in xml)
            {
                if (xm.Name == "app_name")
                {
                    this.AppName = xm.InnerText.ToString();
                }
                else if (xm.Name == "app_packagename")
                {
                    this.ComPkgName = xm.InnerText.ToString();
                }
                else if (xm.Name == "app_versionname")
                {
                    this.Version = xm.InnerText.ToString();
                    // The delegate reads Version and ComPkgName when it runs, so the file name
                    // depends on the nodes read by that time.
                    U.Thread.ThreadService<Mobile>.InstanceControl(delegate(Mobile ar)
                    {
                        // The static androidIconLock means only one Android icon download runs at a
                        // time across all packages.
                        lock (androidIconLock)
                        {
                            string localip = string.Empty;

                            if (Version != "N/A")
                            {

                                // Builds the same name IconPath gives, so the getters find the
                                // file this task writes.
                                localip = Tool.UTool.GetAppImagesPath() + ComPkgName + (Version + ".png").Replace(":", "-");
                            }
                            else
                            {
                                localip = Tool.UTool.GetAppImagesPath() + ComPkgName + ".png";
                            }
                            // The device is asked only when the file is not cached yet and
                            // IsInImagesFolder finds the path directly inside the images folder. A
                            // package name that carries directory parts therefore writes nothing.
                            if (IsInImagesFolder(localip) && !System.IO.File.Exists(localip))
                            {
                                // ReponseIcon parses the reply; a null Icon means no data came
                                // back, and nothing is saved.
                                string reply = _mobile.ConnectionMobile.SendData(MobileTool.CommandCodeEnum.GetApkImages, new object[] { ComPkgName });
                               ReponseIcon icon = new ReponseIcon(reply);
                               if (icon.Icon != null)
                               {
                                   byte[] buffer = Convert.FromBase64String(icon.Icon);
                                   Tool.UTool.byteArrayToImage(buffer).Save(localip);
                                   // The cached images are dropped so that the next read loads
                                   // the new file. ImageLoad then tells listeners that the icon is
                                   // ready.
                                   imageObj = null;
                                   imageObj_48 = null;
                                   if (ImageLoad != null)ImageLoad(this);
                               }
                            }
                        }
                    }, mobile, this.mobile.UsbId);
                }
                else if (xm.Name == "app_size")
                {
                    // "N/A" leaves AppSize empty. Any other text goes through Double.Parse, so
                    // non-numeric text throws out of the constructor.
                    if (xm.InnerText != "N/A")
                        this.AppSize = Tool.UTool.GetSizeString(Double.Parse(xm.InnerText.ToString()));
                }
                else if (xm.Name == "app_install_path")
                {
                    // "0" is shown as SD card storage; every other value, including an empty one,
                    // is shown as phone memory.
                    if (xm.InnerText.ToString() == "0")
                    {
                        this.AppLoc = "SD卡";
                    }
                    else
                    {
                        this.AppLoc = "手机内存";
                    }
                }
                else if (xm.Name == "app_type")
                {
                    // Only "1" marks a system app; any other value makes it a user app.
                    if (xm.InnerText.ToString() == "1")
                    {
                        this.ApplicationType =U.Mobile.ApplicationType.System;
                    }
                    else
                    {
                        this.ApplicationType = U.Mobile.ApplicationType.User;
                    }
                }
                else if (xm.Name == "app_vsersioncode")
                {
                    // The node name is matched exactly as spelled above. A value that is not an
                    // integer makes int.Parse throw out of the constructor.
                    this.VersionCode = int.Parse(xm.InnerText);
                }
                else if (xm.Name == "apkpath")
                {
                    this.Apkpath = xm.InnerText;
                }

            }
        }
        string _apkpath = string.Empty;
        public string Apkpath
        {
            get { return _apkpath; }
            set { _apkpath = value; }
        }

        /// <summary>
        /// 苹果安装包图标保存
        /// </summary>
        public int SevaIphoneAppImages(int num)
        {
            // The static iphoneIconLock serialises iPhone icon requests over the shared service
            // connection number.
            lock (iphoneIconLock)
            {
                // num is a service connection number. The method returns the number it ends up
                // using, which may be newly started, so callers can pass it back in for the next
                // package.
                IphoneMobile _mobile = mobile as IphoneMobile;
                string localip = IconPath;
                this.AppImages = localip;
                // A path outside the images folder returns at once, without contacting the device.
                if (!IsInImagesFolder(localip))
                {
                    return num;
                }
                // An existing file is loaded to check that it can be read. If it loads, nothing is
                // fetched; if loading throws, the code falls through and fetches it again.
                if (System.IO.File.Exists(localip))
                {
                    try
                    {
                        Image img = Image.FromFile(localip);
                        img.Dispose();
                        return num;
                    }
                    catch
                    {
                    }
                }
                Image appimg = null;
                // A number of zero or less means no connection yet, so StartService opens one and
                // writes its number into num.
                if (num <= 0)
                    _mobile.StartService("com.apple.springboardservices", ref num);
                Dictionary<object, object> request = new Dictionary<object, object>();
                request.Add("command", "getIconPNGData");
                request.Add("bundleId", this.ComPkgName);
                // count starts at 1 and each failed round adds one, with the loop stopping once
                // count passes 3. That allows three failed attempts (count 2, 3, 4) before giving
                // up, and a reply carrying pngData ends the loop at once.
                int count = 1;
                while (true)
                {
                    if (_mobile.send_message_managed(num, request) == true)
                    {
                        IDictionary<object, object> result = (Dictionary<object, object>)_mobile.receive_message(num);
                        if (result != null)
                        {
                            if (result.ContainsKey("pngData"))
                            {
                                byte[] pngData = (byte[])result["pngData"];
                                // The PNG bytes are decoded and saved under IconPath's name, then
                                // the caches are cleared as in the Android fetch.
                                appimg = Image.FromStream(new System.IO.MemoryStream(pngData));
                                appimg.Save(localip);
                                imageObj = null;
                                imageObj_48 = null;
                                if (ImageLoad != null)ImageLoad(this);
                                break;
                            }
                            else
                            {
                                count++;
                                if (count > 3)
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            count++;
                            if (count > 3)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A failed send restarts the service and, on success, passes the new
                        // number to UpdateService; num also holds it for the next attempt and for
                        // the return value.
                        if (_mobile.StartService("com.apple.springboardservices", ref num))
                        {
                            UpdateService(num);
                        }
                        count++;
                        if (count > 3)
                        {
                            break;
                        }
                    }
                }


                return num;
            }
        }

        private static bool IsInImagesFolder(string path)
        {
            try
            {
                // Appending a file name and taking its directory gives the normalised images
                // folder, given that GetAppImagesPath ends with a separator as the concatenations
                // here rely on. For example, "C:\img\" gives "C:\img". "C:\img\com.a1.png" matches
                // it, while "C:\img\..\b.png" resolves to "C:\" and does not.
                string folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Tool.UTool.GetAppImagesPath() + "x"));
                string parent = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
                return string.Equals(folder, parent, StringComparison.OrdinalIgnoreCase);
            }
            catch (SystemException)
            {
                // Paths that GetFullPath rejects, such as ones with invalid characters, count as
                // outside the folder.
                return false;
            }
        }

        /// <summary>
        /// Raised by both fetchers after a new icon file is saved, on whichever thread ran the
        /// fetch.
        /// </summary>
        public System.Action<AppPakInfo> ImageLoad;

        private Mobile mobile;

        private bool updateApp;
        /// <summary>
        /// 判断是不是更新的应用
        /// </summary>
        public bool UpdateApp
        {
            get { return updateApp; }
            set { updateApp = value; }
        }

        private string serviceVersion = string.Empty;

        public string ServiceVersion
        {
            get { return serviceVersion; }
            set { serviceVersion = value; }
        }
        private long appid;
        /// <summary>
        /// 应用的ID
        /// </summary>
        public long Appid
        {
            get { return appid; }
            set { appid = value; }
        }

        private Image imageObj_48;
        /// <summary>
        /// Static, so Android icon fetches for all packages run one at a time.
        /// </summary>
        private static Object androidIconLock=new object();

        private bool unloadIng;
        /// <summary>
        /// 是否正在卸载此应用
        /// </summary>
        public bool UnloadIng
        {
            get { return unloadIng; }
            set { unloadIng = value; }
        }


        /// <summary>
        /// Receives the connection number that SevaIphoneAppImages started after a failed send.
        /// </summary>
        public Action<int> UpdateService;

        public Action<bool> UpdateComplete;


        /// <summary>
        /// Only stores the device; other fields keep their initializers, so applicationPath and
        /// itemId start as null.
        /// </summary>
        public AppPakInfo(Mobile _mobile)
        {
            mobile = _mobile;
        }

        #endregion
    }
}
