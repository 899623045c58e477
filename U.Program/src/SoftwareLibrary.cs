/*
 * Indexes app packages kept in folder groups stored through SqlProgram, with one SoftwareLibrary
 * per platform obtained from Instance, which fixes whether .apk or .ipa files are read.
 * LoadSoftwareList reads the groups and adds a default group at the download path when none exist.
 * CreateSoftware then scans each group's folder in parallel and fills that group's List. Each
 * matching file goes through LoadFile, which gets name, package id, version and icon either by
 * parsing the text from UTool.GetApkInfo or by reading app/Info.plist out of the archive. Icons
 * are cached as files under the package path, in a folder named after the extension, so later
 * scans skip extracting them.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using U.LoggerService;
using U.MobileTool;
using U.Tool;

namespace U.Program
{
    public class SoftwareLibrary
    {
        /// <summary>
        /// Set once by the constructor; it chooses the Android or iOS branch of LoadFile.
        /// </summary>
        private SoftwareTypeEnum S_Type;


        /// <summary>
        /// Lowercase extension with its dot: .apk for Android and .ipa otherwise. It filters files
        /// in CreateSoftware and also names the icon cache folder, e.g. .apkico.
        /// </summary>
        private string extension;

        #region 公开属性
        /// <summary>
        /// Null until LoadSoftwareList runs; each entry's List holds the packages found in that
        /// group's folder.
        /// </summary>
        public List<SoftwareLibraryInfo> SoftwareList;
        /// <summary>
        /// 加载软件集合
        /// </summary>
        public void LoadSoftwareList()
        {
            // When the store returns no groups, a default group pointing at
            // UTool.GetDownloadPath() is saved and the list is read again, so the scan below has
            // at least that folder if the save succeeded.
            SoftwareList = SqlProgram.Instance().SoftwareSelect();
            if (SoftwareList.Count <= 0)
            {
                SoftwareLibraryInfo sinfo = new SoftwareLibraryInfo();
                sinfo.Path = UTool.GetDownloadPath();
                sinfo.SoftwaredName = "天嗨助手下载路径";
                this.SoftwareCreate(sinfo);
                SoftwareList = SqlProgram.Instance().SoftwareSelect();
            }
            // Groups are scanned one at a time; each call clears and refills that group's List.
            for (int i = 0; i < SoftwareList.Count; i++)
            {
                string path = SoftwareList[i].Path;
                CreateSoftware(path, SoftwareList[i]);
            }
        }
        /// <summary>
        /// 创建软件组
        /// </summary>
        public void SoftwareCreate(SoftwareLibraryInfo info)
        {
            // Writes straight to the store; SoftwareList is not changed until LoadSoftwareList
            // runs again.
            SqlProgram.Instance().SoftwareCreate(info);
        }
        /// <summary>
        /// 软件路径更新
        /// </summary>
        public void SoftwareUpdate(SoftwareLibraryInfo info)
        {
            SqlProgram.Instance().SoftwareUpdate(info);
        }
        /// <summary>
        /// 删除软件组
        /// </summary>
        /// <param name="SoftwaredName">名称</param>
        public void SoftwareDelete(string SoftwaredName)
        {
            // Matches the group by name; the in-memory SoftwareList still holds the group until
            // the next load.
            SqlProgram.Instance().SoftwareDelete(SoftwaredName);
        }
        #endregion
        /// <summary>
        /// 创建软件
        /// </summary>
        private void CreateSoftware(string path, SoftwareLibraryInfo soinfo)
        {
            // Cleared first so a rescan replaces earlier results instead of appending duplicates.
            soinfo.List.Clear();
            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);
                // Only the top level is read, so files in subfolders are not scanned. A missing or
                // unreadable folder throws here and is logged by the outer catch, leaving the List
                // empty.
                FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  //返回目录中所有文件和子目录
                fileinfo.AsParallel();
                // Files load concurrently, so entries land in the List in completion order, not
                // folder order.
                Parallel.ForEach(fileinfo, (FileSystemInfo file) => //循环目录下的文件
                    {
                        // Directories are skipped, and the extension test ignores case, so App.APK
                        // matches in an Android library.
                        if (file is FileInfo && Path.GetExtension(file.Name).ToLower() == this.extension)
                        {
                            SoftwareInfo si = new SoftwareInfo();
                            try
                            {
                                si = this.LoadFile(file.FullName);
                                // LoadFile returns null after failing, and such files are left
                                // out.
                                if (si != null)
                                {
                                    // List<T> is not thread-safe, so adds from the parallel
                                    // workers are serialized by locking the List itself.
                                    lock (soinfo.List)
                                    {
                                        soinfo.List.Add(si); //保存文件名字 
                                    }
                                }
                            }
                            catch (SystemException ex)
                            {
                                // A failure on one file is logged, and the rest of the folder
                                // still loads.
                                ULogger.Debug("CreateSoftware方法出现错误" + ex.Message);
                            }

                        }

                    });
            }
            catch (SystemException ex)
            {
                ULogger.Debug("CreateSoftware方法出现错误"+ ex.Message);
            }
        }

        /// <summary>
        /// Cuts the text at its first apostrophe. The regex groups in LoadFile are greedy and can
        /// run past the closing quote, so a capture of 1.2' x='9 comes back as 1.2. Text without an
        /// apostrophe is returned unchanged.
        /// </summary>
        private string formatString(string str)
        {
            if ((str.IndexOf("'") > -1))
            {
                return str.Substring(0, str.IndexOf("'"));
            }
            else
            {
                return str;
            }
        }

        /// <summary>
        /// One library per platform, filled lazily by Instance.
        /// </summary>
        public static Dictionary<SoftwareTypeEnum, SoftwareLibrary> softwareLibrary = new Dictionary<SoftwareTypeEnum, SoftwareLibrary>();

        /// <summary>
        /// Returns the cached library for the type and creates it on the first request, so every
        /// caller asking for the same type shares one SoftwareList.
        /// </summary>
        public static SoftwareLibrary Instance(SoftwareTypeEnum _Stype)
        {
            if (!softwareLibrary.ContainsKey(_Stype))
            {
                softwareLibrary[_Stype] = new SoftwareLibrary(_Stype);

            }
            return softwareLibrary[_Stype];
        }

        public SoftwareLibrary(SoftwareTypeEnum _Stype)
        {
            S_Type = _Stype;
            // Any value other than Android, Ios included, reads .ipa files.
            if (S_Type == SoftwareTypeEnum.Android)
            {
                this.extension = ".apk";
            }
            else
            {
                this.extension = ".ipa";
            }
        }

        /// <summary>
        /// Fills only the creation date, the file name and the raw app/Info.plist dictionary; name,
        /// version and icon stay unset. If the plist entry is not found, the info is still returned
        /// without RawInfoDict. Any SystemException is logged and yields null.
        /// </summary>
        public SoftwareInfo LoadFileIpa(string filename)
        {
            try
            {
                FileInfo file = new FileInfo(filename);


                SoftwareInfo info = new SoftwareInfo();

                info.SoftwarDate = file.CreationTime;
                info.FileName = filename;

                //解压zip文件
                string guidstr = Guid.NewGuid().ToString("N").Substring(0, 8);
                // The entry is asked for under a random 8-hex-digit name in the temp folder,
                // giving each call its own file; File.Exists below tells whether it was found.
                UTool.UnZipFile(filename, UTool.GetAppData() + "temp\\", "app/Info.plist", guidstr, true);
                string fname = UTool.GetAppData() + "temp\\" + guidstr;
                if (File.Exists(fname))
                {
                    IphoneTool Plist = new IphoneTool();
                    var infoPlist = (Dictionary<object, object>)Plist.ManagedPropertyListFromXMLData(fname);
                    info.RawInfoDict = infoPlist;
                }

                // Cleanup errors are ignored so that a stuck temp file does not throw away the
                // parsed result.
                try
                {
                    File.Delete(fname);
                }
                catch { }

                return info;

            }
            catch (SystemException ex)
            {
                ULogger.Error("LoadFileIpa" + ex.Message + filename);
                return null;
            }
        }

        /// <summary>
        /// Returns the package text for the .apk inside an .ntpk archive, or an empty string. The
        /// archive's app.xml holds the inner package's base name, and that .apk is extracted and
        /// passed to UTool.GetApkInfo. Work happens in a hidden folder Nt\&lt;4 hex digits&gt; at
        /// the root of the file's drive, e.g. D:\Nt\3f9a for D:\apps\x.ntpk, and the folder is
        /// deleted on both the success and the failure path.
        /// </summary>
        private string GetNtpkApkInfo(string filename)
        {
            string path = Path.Combine(Path.GetPathRoot(filename), "Nt");
            string guid = Guid.NewGuid().ToString("N").Substring(0, 4);
            path = Path.Combine(path, guid);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                File.SetAttributes(path, FileAttributes.Hidden);
            }

            if (UTool.UnZipFile(filename, path, "app.xml", "app.xml"))
            {
                // If app.xml holds game, the entry game.apk is extracted next.
                string apkname = File.ReadAllText(path + "\\app.xml") + ".apk";

                if (UTool.UnZipFile(filename, path, apkname, apkname))
                {
                    string apkInfo = UTool.GetApkInfo(Path.Combine(path, apkname));
                    try
                    {
                        Directory.Delete(path, true);
                    }
                    catch { }
                    return apkInfo;
                }

            }
            try
            {
                Directory.Delete(path, true);
            }
            catch { }

            // An empty result makes the regexes in LoadFile find nothing, so matches[0] throws and
            // LoadFile's retry loop takes over.
            return string.Empty;

        }
        /// <summary>
        /// 获取APK文件详细信息
        /// </summary>
        public SoftwareInfo LoadFile(string filename)
        {
            // Builds a SoftwareInfo for one package file according to S_Type, or returns null. Any
            // SystemException in an attempt restarts the whole read: trycount goes 0→1→2→3 over
            // three retries, so a file gets four attempts before the error is logged and null is
            // returned. The iOS branch also returns null, without retrying, when Info.plist is not
            // found or parses to null.
            int trycount = 0;
            while (true)
            {
                try
                {
                    FileInfo file = new FileInfo(filename);


                    SoftwareInfo info = new SoftwareInfo();

                    // Icon cache folders are built from this path plus the extension, e.g. .apkico
                    // or .ipaico.
                    string packagePath = UTool.GetPackagePath();

                    info.SoftwarDate = file.CreationTime;

                    if (S_Type == SoftwareTypeEnum.Android)
                    {
                        info.AppType = SoftwareTypeEnum.Android;
                        string ApkInfo = string.Empty;
                        // CreateSoftware never passes .ntpk files because it filters on
                        // this.extension, so only direct calls reach this branch.
                        if (Path.GetExtension(filename).ToLower() == ".ntpk")
                        {
                            ApkInfo = GetNtpkApkInfo(filename);

                        }
                        else
                        {
                            ApkInfo = UTool.GetApkInfo(filename);
                        }

                        // When this regex or the next one finds no match, matches[0] throws
                        // ArgumentOutOfRangeException, which the outer catch turns into a retry.
                        Regex re = new Regex(@"package: name='(?<packagename>[^<]+)' versionCode='(?<versionCode>[^<]+)' versionName='(?<versionName>[^<]+)'", RegexOptions.None);
                        MatchCollection matches = re.Matches(ApkInfo);
                        info.Version = formatString(matches[0].Groups["versionName"].Value);
                        string compname = formatString(matches[0].Groups["packagename"].Value);
                        re = new Regex(@"application: label='(?<appname>[^<]+)' icon='(?<icon>[^<]+)'", RegexOptions.None);
                        matches = re.Matches(ApkInfo);
                        info.AppName = formatString(matches[0].Groups["appname"].Value);
                        // With compname com.a.b and packagePath D:\P\, this is
                        // D:\P\.apkico\com.a.b.png, so the cached icon is named by package and
                        // always ends in .png.
                        string icofile = packagePath + this.extension + @"ico\" + compname + ".png";
                        string icondrop = formatString(matches[0].Groups["icon"].Value).ToLower(); //图标
                        // When the captured icon has no .png, .jpg or .bmp ending, the text is
                        // matched again with launchable required right after the icon quote, and
                        // both name and icon are replaced from that match.
                        if (!icondrop.EndsWith(".png") && !icondrop.EndsWith(".jpg") && !icondrop.EndsWith(".bmp"))
                        {
                            re = new Regex(@"application: label='(?<appname>[^<]+)' icon='(?<icon>[^<]+)'launchable", RegexOptions.None);
                            matches = re.Matches(ApkInfo);
                            info.AppName = formatString(matches[0].Groups["appname"].Value);
                            icondrop = formatString(matches[0].Groups["icon"].Value).ToLower(); //图标
                        }
                        // The icon entry is extracted only when no cached file exists, and it is
                        // saved as compname.png in the .apkico folder.
                        if (!File.Exists(icofile) && !File.Exists(icofile))
                        {
                            UTool.UnZipFile(filename, packagePath + this.extension + @"ico", icondrop, compname + ".png", true);
                        }
                        info.ComPkgName = compname;
                        info.FileName = filename;
                        info.AppImages = icofile;
                        info.AppSize = file.Length;
                        return info;
                    }
                    else
                    {
                        info.AppType = SoftwareTypeEnum.Ios;
                        //解压zip文件
                        string guidstr = Guid.NewGuid().ToString("N").Substring(0, 8);
                        String fname = UTool.GetAppData() + "temp\\" + guidstr;
                        // Info.plist is asked for under a random temp name, as in LoadFileIpa.
                        UTool.UnZipFile(filename, UTool.GetAppData() + "temp\\", "app/Info.plist", guidstr, true);
                        fname = UTool.GetAppData() + "temp\\" + guidstr;
                        if (File.Exists(fname))
                        {
                            string iosImg = string.Empty;
                            IphoneTool Plist = new IphoneTool();
                            var infoPlist = (Dictionary<object, object>)Plist.ManagedPropertyListFromXMLData(fname);
                            info.RawInfoDict = infoPlist;

                            if (infoPlist != null)
                            {
                                // The name falls back in order: CFBundleDisplayName, then
                                // UIRoleDisplayName, CFBundleName and RDPxlPackageName. The first
                                // key present wins, and an empty display name lets the later keys
                                // be tried.
                                if (string.IsNullOrEmpty(info.AppName) && infoPlist.ContainsKey("CFBundleDisplayName"))
                                {
                                    info.AppName = infoPlist["CFBundleDisplayName"].ToString();
                                }
                                if (string.IsNullOrEmpty(info.AppName))
                                {
                                    if (infoPlist.ContainsKey("UIRoleDisplayName"))
                                    {
                                        info.AppName = infoPlist["UIRoleDisplayName"].ToString();
                                    }
                                    else if (infoPlist.ContainsKey("CFBundleName"))
                                    {
                                        info.AppName = infoPlist["CFBundleName"].ToString();
                                    }
                                    else if (infoPlist.ContainsKey("RDPxlPackageName"))
                                    {
                                        info.AppName = infoPlist["RDPxlPackageName"].ToString();
                                    }
                                }

                                if (infoPlist.ContainsKey("CFBundleIdentifier"))
                                {
                                    info.ComPkgName = infoPlist["CFBundleIdentifier"].ToString();
                                }

                                // The short version is used only when it is a string; a non-string
                                // value leaves Version as it was. If Version is already set or
                                // CFBundleShortVersionString is absent, CFBundleVersion is used
                                // when present.
                                if (string.IsNullOrEmpty(info.Version) && infoPlist.ContainsKey("CFBundleShortVersionString"))
                                {
                                    var shortVersion = infoPlist["CFBundleShortVersionString"];
                                    if (shortVersion is string)
                                    {
                                        info.Version = shortVersion.ToString();
                                    }
                                }
                                else if (infoPlist.ContainsKey("CFBundleVersion"))
                                {
                                    info.Version = infoPlist["CFBundleVersion"].ToString();
                                }


                                // Icon keys are tried in order: CFBundleIconFile,
                                // CFBundleIconFiles, then CFBundleIcons → CFBundlePrimaryIcon →
                                // CFBundleIconFiles. A failed cast in the nested lookup is logged
                                // and leaves iosImg empty.
                                if (infoPlist.ContainsKey("CFBundleIconFile"))
                                { //取图片信息
                                    iosImg = GetIosImage(infoPlist, "CFBundleIconFile");
                                }
                                else if (infoPlist.ContainsKey("CFBundleIconFiles"))
                                { //取图片信息
                                    iosImg = GetIosImage(infoPlist, "CFBundleIconFiles");
                                }
                                else if (infoPlist.ContainsKey("CFBundleIcons"))
                                { //取图片信息
                                    try
                                    {
                                        var icons = (Dictionary<object, object>)infoPlist["CFBundleIcons"];
                                        if (icons.ContainsKey("CFBundlePrimaryIcon"))
                                        {
                                            var primaryIcon = (Dictionary<object, object>)icons["CFBundlePrimaryIcon"];
                                            if (primaryIcon.ContainsKey("CFBundleIconFiles"))
                                            {
                                                iosImg = GetIosImage(primaryIcon, "CFBundleIconFiles");
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ULogger.Error("LoadFile" + ex.Message);
                                    }

                                }


                                // A name without an image extension gets .png appended, so Icon
                                // becomes Icon.png; when no icon name is found, Icon.png is the
                                // default.
                                if (iosImg.Length > 0 && !iosImg.ToLower().EndsWith(".png")
                                    && !iosImg.ToLower().EndsWith(".jpg")
                                    && !iosImg.ToLower().EndsWith(".jpeg")
                                    && !iosImg.ToLower().EndsWith(".gif")
                                    && !iosImg.ToLower().EndsWith(".tif")
                                    && !iosImg.ToLower().EndsWith(".tiff"))
                                {
                                    iosImg = iosImg + ".png";
                                }
                                else if (iosImg == string.Empty)
                                {
                                    iosImg = "Icon.png";
                                }
                                // The cache file joins AppName and the icon name, e.g. Notes and
                                // Icon.png give …\.ipaico\NotesIcon.png. Extraction reads app/
                                // plus the icon name from the archive.
                                info.AppImages = packagePath + this.extension + @"ico\" + info.AppName + iosImg;
                                if (!File.Exists(info.AppImages))
                                {
                                    UTool.UnZipFile(filename, packagePath + this.extension + @"ico", @"app/" + iosImg, info.AppName + iosImg, true);
                                    // After extraction, the file is loaded through
                                    // iPhonePNG.ImageFromFile and saved back over the same path,
                                    // so the cached file holds what that loader produced.
                                    if (File.Exists(info.AppImages))
                                    {
                                        Image images = null;
                                        images = iPhonePNG.ImageFromFile(info.AppImages);
                                        images.Save(info.AppImages.Replace('\\', Path.DirectorySeparatorChar));
                                    }
                                }
                                info.FileName = filename;
                                info.AppSize = file.Length;
                                try
                                {
                                    //** 删除零时文件
                                    File.Delete(fname);
                                }
                                catch { }
                                return info;
                            }
                            else
                            {
                                ULogger.Debug("LoadFile对象为空");
                            }
                        }
                        else
                        {
                            ULogger.Debug("LoadFile文件不存在");
                        }
                        return null;

                    }
                }
                catch (SystemException ex)
                {
                    if (trycount <= 2)
                    {
                        trycount++;
                        continue;
                    }
                    ULogger.Debug("LoadFile" + ex.Message + filename);
                    return null;
                }
            }
        }

        /// <summary>
        /// Picks an icon name from a plist value. A string is returned as is. An array yields its
        /// first entry that contains none of Icon-Small, iTunesArtwork, Default or *, or else its
        /// first entry, e.g. [Icon-Small.png, Icon-72.png] gives Icon-72.png; an empty array gives
        /// an empty string. Any other value type throws InvalidCastException to the caller.
        /// </summary>
        private static string GetIosImage(Dictionary<object, object> dict, string key)
        {
            string iosImg = "";
            if (dict[key] is string)
            {
                return dict[key].ToString();
            }

            object[] imgs = (object[])dict[key];

            if (imgs.Length > 0)
            {
                foreach (object img in imgs)
                {
                    string imgS = img.ToString();
                    if (!imgS.Contains("Icon-Small")
                        && !imgS.Contains("iTunesArtwork")
                        && !imgS.Contains("Default")
                        && !imgS.Contains("*"))
                    {
                        iosImg = imgS;
                        break;
                    }
                }
                if (iosImg.Length == 0)
                {
                    iosImg = imgs[0].ToString();
                }
            }
            return iosImg;
        }
    }

    /// <summary>
    /// Instance keys its cache on these values, and the constructor treats anything but Android as
    /// iOS.
    /// </summary>
    public enum SoftwareTypeEnum
    {
        Android = 0,
        Ios = 1,

    }
}
