/*
 * Both listing paths, GetNewsList and ResponseData, fetch raw app dictionaries through GetAppList,
 * turn each user app into an AppPakInfo and load icons over a shared icon handle. Only
 * ResponseData stores its result in applist, and GetPakInfo, GetApkList, SetDynamicDiskUsage,
 * BackupApp and UnloadingApk all read that cache, so ResponseData must run before they can find
 * any app. The installation_proxy handle in proxySocket is shared by the list, size and archive
 * calls. Uninstall and backup work is queued on the device's ThreadService and reports back
 * through events and callbacks. LoadDoc with metricWaitHandle makes readers wait for a
 * document-size pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;


using U.MobileTool;
using U.Program;
using U.Tool;
using U.LoggerService;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace U.Mobile
{
    /// <summary>
    /// Lists, uninstalls and backs up the user apps of a connected iPhone. App data comes from the
    /// phone's installation_proxy service, which is reached through the socket handle held in
    /// proxySocket.
    /// </summary>
    public class IphoneAppPakClass : AppPakClass
    {
        /// <summary>
        /// Starts unsignaled. GetNewsList, RefreshAppList and BackupApp wait on it while LoadDoc is
        /// true, and SetDynamicDiskUsage sets it after writing document sizes; a set
        /// ManualResetEvent stays signaled until reset, so later waits return at once.
        /// </summary>
        public System.Threading.ManualResetEvent metricWaitHandle = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// When true, readers block on metricWaitHandle; SetDynamicDiskUsage sets it back to false
        /// just before signaling.
        /// </summary>
        private bool LoadDoc = false;
        /// <summary>
        /// Current local folder that WriteFile lists; each recursion overwrites it with the
        /// subfolder, and BackupApp also reuses it for the device archive path.
        /// </summary>
        private string path = string.Empty;
        /// <summary>
        /// Root prefix that WriteFile strips from local paths to form the device-relative path.
        /// </summary>
        private string path1 = string.Empty; 

        /// <summary>
        /// Icon handle shared by all icon loads of one listing; 0 means none is open. AppPakInfo
        /// can replace it through UpdateService, and each listing closes it and resets it to 0 at
        /// the end.
        /// </summary>
        private int iconSocket;
        /// <summary>
        /// Cache filled by ResponseData; null until ResponseData has received app data, and
        /// replaced by a new list on every successful fetch.
        /// </summary>
        private List<AppPakInfo> applist;
        /// <summary>
        /// installation_proxy connection shared by GetAppList, SetDynamicDiskUsage and the archive
        /// calls in BackupApp; 0 means not connected, and a failed send closes it and resets it to
        /// 0.
        /// </summary>
        private int proxySocket;
        /// <summary>
        /// Lock object that makes single-app uninstalls from this instance run one at a time.
        /// </summary>
        private object UnloadObj = new object();

        public IphoneAppPakClass(Mobile _mobile,string str)
            : base(_mobile,str)
        {
        }

        /// <summary>
        /// 取得手机安装的用户应用
        /// </summary>
        public override List<AppPakInfo> GetNewsList()
        {
            // Waits out a pending document-size pass so the listing does not run alongside it.
            if (this.LoadDoc)
            {
                metricWaitHandle.WaitOne();
            }
            // A fresh list on every call; unlike ResponseData, the result is not stored in
            // applist, so GetPakInfo and the backup and uninstall paths do not see it.
            List<AppPakInfo> list = new List<AppPakInfo>();
            try
            {
                Dictionary<object, object> dict = GetAppList();
                if (dict != null)
                {
                    foreach (KeyValuePair<object, object> item in dict)
                    {
                        AppPakInfo info = new AppPakInfo(Mobile as IphoneMobile);
                        info.UpdateService = new Action<int>(s => iconSocket = s);
                        String key = item.Key.ToString();
                        var dic = (Dictionary<object, object>)item.Value;

                        // Entries without an ApplicationType key skip this filter and are kept.
                        // The type name is compared to "system" after lowercasing, so "System" and
                        // "SYSTEM" both give Emuca.
                        if (dic.ContainsKey("ApplicationType"))
                        {
                            String app_type = dic["ApplicationType"].ToString();
                            info.PackageType = app_type.ToLower() == "system" ? PackageType.Emuca : PackageType.Original;
                            // Enum.Parse throws on a name with no ApplicationType member; the
                            // outer catch then ends the loop and the apps built so far are
                            // returned.
                            info.ApplicationType = (ApplicationType)Conversions.ToInteger(Enum.Parse(typeof(ApplicationType), app_type));
                            if (info.ApplicationType != ApplicationType.User) continue;
                        }

                        if (dic.ContainsKey("CFBundleVersion"))
                        {
                            try
                            {
                                String cfbundleversion = dic["CFBundleVersion"].ToString();
                                // A build number without a dot is read as an integer code, so
                                // "1234" gives VersionCode 1234, while "2.1.0" goes to Version. A
                                // dotless non-number such as "12a" makes int.Parse throw, and the
                                // empty catch leaves both fields unset.
                                if (!cfbundleversion.Contains("."))
                                {
                                    info.VersionCode = int.Parse(cfbundleversion);
                                }
                                else
                                {
                                    info.Version = cfbundleversion;
                                }
                            }
                            catch
                            {

                            }
                        }

                        if (dic.ContainsKey("CFBundleShortVersionString"))
                        {
                            try
                            {
                                var cfbundleshortversionstring = dic["CFBundleShortVersionString"].ToString();
                                // Only a dotted short version replaces Version: "3.2" overrides a
                                // dotted CFBundleVersion, while "3" leaves it as it was.
                                if (cfbundleshortversionstring.Contains("."))
                                {
                                    info.Version = cfbundleshortversionstring;
                                }
                            }
                            catch
                            {
                            }

                        }

                        if (dic.ContainsKey("CFBundleName"))
                        {
                            info.AppName = Conversions.ToString(dic["CFBundleName"]);
                        }
                        // Assigned after CFBundleName, so the display name wins when both keys
                        // exist.
                        if (dic.ContainsKey("CFBundleDisplayName"))
                        {
                            info.AppName = Conversions.ToString(dic["CFBundleDisplayName"]);
                        }
                        if (dic.ContainsKey("MinimumOSVersion"))
                        {
                            info.MinimumOSVersion = Conversions.ToString(dic["MinimumOSVersion"]);
                        }
                        if (dic.ContainsKey("itemId"))
                        {
                            info.ItemId = Conversions.ToString(dic["itemId"]);
                        }
                        if (dic.ContainsKey("Path"))
                        {
                            info.ApplicationPath = Conversions.ToString(dic["Path"]);
                        }
                        if (dic.ContainsKey("ApplicationDSID"))
                        {
                            info.ApplicationDSID = dic["ApplicationDSID"].ToString();
                        }
                        if (dic.ContainsKey("StaticDiskUsage"))
                        {
                            // The same value gives a text size formatted by UTool.GetSizeString
                            // and a raw count; the cast needs the value boxed as a long, otherwise
                            // InvalidCastException reaches the outer catch.
                            info.AppSize = UTool.GetSizeString(double.Parse(dic["StaticDiskUsage"].ToString()));
                            info.AppDiskUsage = (long)dic["StaticDiskUsage"];
                        }

                        // GetAppList does not request this attribute; SetDynamicDiskUsage writes
                        // AppDocomentDiskUsage in a separate pass, and only onto apps already in
                        // applist.
                        if (dic.ContainsKey("DynamicDiskUsage"))
                        {
                            info.AppDocomentDiskUsage = (long)dic["DynamicDiskUsage"];
                        }

                        // Every listed app gets the same fixed location label; ComPkgName is the
                        // bundle identifier used as the dictionary key.
                        info.AppLoc = "手机内存";
                        info.ComPkgName = key;
                        // The first app opens the icon connection synchronously, and its return
                        // value becomes the shared handle. Later apps queue their icon loads on
                        // the device's ThreadService with that handle.
                        if (iconSocket == 0)
                        {
                            iconSocket = info.SevaIphoneAppImages(iconSocket);
                        }
                        else
                        {
                            U.Thread.ThreadService<Mobile>.InstanceControl(s => info.SevaIphoneAppImages(iconSocket), Mobile, Mobile.UsbId);
                        }
                        list.Add(info);
                    }

                    // Closes the icon service and resets the counter before the next listing.
                    IphoneApi.closesocket(iconSocket);
                    iconSocket = 0;
                }
                else
                {
                    ULogger.Debug("加载应用时dict为空");
                }
            }
            catch (SystemException exception)
            {
                ULogger.Error("ResponseData" + exception.Message);
            }
            // A null app dictionary gives an empty list, and an exception partway still returns
            // the apps parsed before it.
            return list;
        }

        /// <summary>
        /// 刷新手机安装的应用
        /// </summary>
        public override void RefreshAppList(string str)
        {
            if (this.LoadDoc)
            {
                metricWaitHandle.WaitOne();
            }
            // IsLoad guards against overlapping reloads: a call made while a reload is running
            // returns at once and reloads nothing.
            if (!this.IsLoad)
            {
                this.IsLoad = true;                
                ResponseData();
                this.IsLoad = false;
            }
        }

        /// <summary>
        /// 设置应用的DynamicDiskUsage
        /// </summary>
        void SetDynamicDiskUsage()
        {
            // Holds the Mobile instance's lock for the whole pass, so other code that locks the
            // same object waits until sizes are written.
            lock (Mobile)
            {
                IphoneMobile iphoneMobile;
                Dictionary<object, object> dict;
                // Retries until the Browse request is sent. On a send failure the socket is closed
                // and proxySocket is cleared, so the next pass starts a fresh service.
                while (true)
                {
                    iphoneMobile = Mobile as IphoneMobile; 
                    if (this.proxySocket == 0 && !iphoneMobile.StartService("com.apple.mobile.installation_proxy", ref this.proxySocket))
                    {
                        return;
                    }

                    dict = new Dictionary<object, object>();

                    Dictionary<object, object> request = new Dictionary<object, object>();

                    Dictionary<object, object> client_opts = new Dictionary<object, object>();

                    ArrayList return_attrs = new ArrayList();
                    // DynamicDiskUsage is requested only when VersionNumber is 400 or more; below
                    // that the method returns without sending a request.
                    if (iphoneMobile.VersionNumber >= 400)
                    {
                        return_attrs.Add("DynamicDiskUsage");
                    }
                    else
                    {
                        return;
                    }

                    return_attrs.Add("CFBundleIdentifier");
                    return_attrs.Add("ApplicationType");

                    client_opts.Add("ReturnAttributes", return_attrs);

                    request.Add("ClientOptions", client_opts);
                    request.Add("Command", "Browse");
                    if (iphoneMobile.send_message_managed(this.proxySocket, request))
                    {
                        break;
                    }
                    IphoneApi.closesocket(this.proxySocket);
                    this.proxySocket = 0;
                }
                // Reads replies until one is empty, lacks Status, reports Complete, or is not a
                // BrowsingApplications batch with a CurrentList array. Each batch is merged into
                // dict by bundle identifier, and a repeated identifier overwrites the earlier
                // entry.
                while (true)
                {
                    IDictionary<object, object> reply = (Dictionary<Object, Object>)iphoneMobile.receive_message(this.proxySocket);
                    if (reply != null && reply.Count != 0 && reply.ContainsKey("Status"))
                    {
                        String str = reply["Status"].ToString();
                        if (string.Compare(str, "Complete", true) == 0 || (string.Compare(str, "BrowsingApplications", true) != 0 || !reply.ContainsKey("CurrentList") || (reply == null || !(reply["CurrentList"] is Array))))
                        {
                            break;
                        }
                        Array array = (Array)reply["CurrentList"];
                        if (array != null)
                        {
                            foreach (Dictionary<object, object> retDict in array)
                            {
                                if (retDict.ContainsKey("CFBundleIdentifier"))
                                {
                                    var key = retDict["CFBundleIdentifier"].ToString();
                                    dict[key] = retDict;
                                }
                            }
                        }
                        // Clearing empties only the reply containers; the per-app dictionaries
                        // already put into dict stay intact.
                        Array.Clear(array, 0, array.Length);
                        reply.Clear();
                        continue;
                    }
                    break;
                }
                if (dict != null)
                {
                    try
                    {
                        foreach (KeyValuePair<object, object> pair in dict)
                        {
                            Dictionary<object, object> app = (Dictionary<object, object>)pair.Value;
                            // Reads CFBundleIdentifier without checking for it, which is safe
                            // because entries entered dict only when they had that key.
                            AppPakInfo appInfo = GetPakInfo(app["CFBundleIdentifier"].ToString());
                            // Sizes are written only onto apps already in applist. If ResponseData
                            // has not run, applist is null and no app gets one.
                            if (appInfo != null && app.ContainsKey("DynamicDiskUsage"))
                            {
                                appInfo.AppDocomentDiskUsage = (long)app["DynamicDiskUsage"];
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // The gate is cleared and waiting readers are released only after every size has
                // been written.
                LoadDoc = false;
                metricWaitHandle.Set();
            }
        }

        /// <summary>
        /// 响应数据
        /// </summary>
        public override void ResponseData()
        {
            // Parses entries the same way as GetNewsList, but stores the result in applist, where
            // the backup and uninstall paths look apps up.
            try
            {
                Dictionary<object, object> dict = GetAppList();
                if (dict != null)
                {
                    // applist is replaced only after GetAppList returns data, so on null the
                    // previous list stays. An exception partway leaves applist holding only the
                    // apps parsed before it.
                    applist = new List<AppPakInfo>();
                    foreach (KeyValuePair<Object, Object> item in dict)
                    {
                        AppPakInfo info = new AppPakInfo(Mobile as IphoneMobile);                        
                        info.UpdateService = new Action<int>(s => iconSocket = s);
                        String key = item.Key.ToString();
                        Dictionary<object, object> dic = (Dictionary<object, object>)item.Value;

                        if (dic.ContainsKey("ApplicationType"))
                        {
                            String app_type = dic["ApplicationType"].ToString();
                            info.PackageType = app_type.ToLower() == "system" ? PackageType.Emuca : PackageType.Original;
                            // As in GetNewsList, an unknown type name throws here and ends the
                            // whole refresh early.
                            info.ApplicationType = (ApplicationType)Conversions.ToInteger(Enum.Parse(typeof(ApplicationType), app_type));
                            if (info.ApplicationType != ApplicationType.User) continue;
                        }

                        if (dic.ContainsKey("CFBundleVersion"))
                        {
                            try
                            {
                                String cfbundleversion = dic["CFBundleVersion"].ToString();
                                if (!cfbundleversion.Contains("."))
                                {
                                    info.VersionCode = int.Parse(cfbundleversion);
                                }
                                else
                                {
                                    info.Version = cfbundleversion;
                                }
                            }
                            catch
                            {

                            }
                        }

                        if (dic.ContainsKey("CFBundleShortVersionString"))
                        {
                            try
                            {
                                var cfbundleshortversionstring = dic["CFBundleShortVersionString"].ToString();
                                if (cfbundleshortversionstring.Contains("."))
                                {
                                    info.Version = cfbundleshortversionstring;
                                }
                            }
                            catch
                            {
                            }
                            
                        }

                        if (dic.ContainsKey("CFBundleName"))
                        {
                            info.AppName = Conversions.ToString(dic["CFBundleName"]);
                        }
                        if (dic.ContainsKey("CFBundleDisplayName"))
                        {
                            info.AppName = Conversions.ToString(dic["CFBundleDisplayName"]);
                        }
                        if (dic.ContainsKey("MinimumOSVersion"))
                        {
                            info.MinimumOSVersion = Conversions.ToString(dic["MinimumOSVersion"]);
                        }
                        if (dic.ContainsKey("itemId"))
                        {
                            info.ItemId = Conversions.ToString(dic["itemId"]);
                        }
                        if (dic.ContainsKey("Path"))
                        {
                            info.ApplicationPath = Conversions.ToString(dic["Path"]);
                        }
                        if (dic.ContainsKey("ApplicationDSID"))
                        {
                            info.ApplicationDSID = dic["ApplicationDSID"].ToString();
                        }
                        if (dic.ContainsKey("StaticDiskUsage"))
                        {
                            info.AppSize = UTool.GetSizeString(double.Parse(dic["StaticDiskUsage"].ToString()));
                            info.AppDiskUsage = (long)dic["StaticDiskUsage"];
                        }

                        if (dic.ContainsKey("DynamicDiskUsage"))
                        {
                            info.AppDocomentDiskUsage = (long)dic["DynamicDiskUsage"];
                        }

                        info.AppLoc = "手机内存";
                        info.ComPkgName = key;
                        // The first app opens the icon handle synchronously, and later apps queue
                        // their loads with it. The handle is closed and reset once the loop ends.
                        if (iconSocket == 0)
                        {
                            iconSocket = info.SevaIphoneAppImages(iconSocket);
                        }
                        else
                        {
                            U.Thread.ThreadService<Mobile>.InstanceControl(s => info.SevaIphoneAppImages(iconSocket), Mobile, Mobile.UsbId);
                        }
                        applist.Add(info);
                    }

                     IphoneApi.closesocket(iconSocket);
                     iconSocket = 0;
                }
                else
                {
                    ULogger.Debug("加载应用时dict为空");
                }
                
            }
            catch (SystemException exception)
            {
                ULogger.Error("ResponseData" + exception.Message);
            } 
        }

        /// <summary>
        /// 从文件夹写文件到手机里
        /// </summary>
        private void WriteFile(iPhoneFileTool file)
        {
            // Walks the folder in path depth first. Each subfolder is created on the device, path
            // is pointed at it, and it is walked by a recursive call; each file is copied with
            // CopyToPhone. The loop keeps its own fileinfo array, so moving path does not change
            // which entries remain to visit.
            DirectoryInfo info = new DirectoryInfo(path);
            FileSystemInfo[] fileinfo = info.GetFileSystemInfos();           

            for (int i = 0; i < fileinfo.Length; i++)
            {
                if (fileinfo[i] is DirectoryInfo)
                {
                    this.path = fileinfo[i].FullName;
                    // The device path is the local path minus the path1 prefix, with backslashes
                    // turned into slashes, so path1 "C:\bak" and folder "C:\bak\Documents" give
                    // "/Documents".
                    file.CreateDirectory(fileinfo[i].FullName.Replace(path1, "").Replace("\\", "/"));
                    WriteFile(file);                   
                }
                else
                {
                    // The target is built from the file's relative folder, with the file name
                    // removed and backslashes turned into slashes, followed by "/" and the name.
                    file.CopyToPhone(fileinfo[i].FullName, fileinfo[i].FullName.Replace(path1, "").Replace(fileinfo[i].Name, "").Replace("\\", "/") + "/" + fileinfo[i].Name);
                }
            }
        }    

        /// <summary>
        /// 获取系统中已安装的user程序信息
        /// </summary>
        /// <returns>返回信息列表</returns>
        private Dictionary<object, object> GetAppList()
        {            
            // A failed service start, a failed send or any SystemException from the service calls
            // or casts yields null, which callers log as an empty listing.
            try
            {
                IphoneMobile iphoneMobile = Mobile as IphoneMobile;
                // Reuses an open connection when proxySocket is not zero. Otherwise it starts
                // installation_proxy and stores the new handle in proxySocket.
                if (this.proxySocket != 0 || iphoneMobile.StartService("com.apple.mobile.installation_proxy", ref this.proxySocket))
                {
                    Dictionary<object, object> apps = new Dictionary<object, object>();
                    Dictionary<object, object> request = new Dictionary<object, object>();
                    Dictionary<object, object> clientOptions = new Dictionary<object, object>();
                    ArrayList list = new ArrayList();
                    // StaticDiskUsage is requested only when VersionNumber is 400 or more, so
                    // entries from older devices have no size.
                    if (iphoneMobile.VersionNumber >= 400)
                    {
                        list.Add("StaticDiskUsage");
                    }
                    list.Add("CFBundleIdentifier");
                    list.Add("CFBundleName");
                    list.Add("CFBundleDisplayName");
                    list.Add("CFBundleVersion");
                    list.Add("CFBundleShortVersionString");
                    list.Add("Path");
                    list.Add("UIDeviceFamily");
                    list.Add("CFBundleSupportedPlatforms");
                    list.Add("DTPlatformName");
                    list.Add("UIFileSharingEnabled");
                    list.Add("ApplicationType");
                    list.Add("MinimumOSVersion");
                    list.Add("ApplicationDSID");
                    clientOptions.Add("ReturnAttributes", list);
                    request.Add("ClientOptions", clientOptions);
                    request.Add("Command", "Browse");
                    if (!iphoneMobile.send_message_managed(this.proxySocket, request))
                    {
                        // The socket is closed on a failed send, and the next call starts a new one.
                        IphoneApi.closesocket(this.proxySocket);
                        this.proxySocket = 0;
                        return null;
                    }
                    while (true)
                    {
                        // The reply is cast to Dictionary; a reply of another type throws
                        // InvalidCastException, which the catch turns into null.
                        IDictionary<object, object> dict = (Dictionary<Object, Object>)iphoneMobile.receive_message(this.proxySocket);
                        if (dict != null && dict.Count != 0 && dict.ContainsKey("Status"))
                        {
                            String str = dict["Status"].ToString();
                            // Reading continues only while Status is BrowsingApplications and
                            // CurrentList is an array; Complete or any other status returns the
                            // apps collected so far.
                            if (string.Compare(str, "Complete", true) == 0 || (string.Compare(str, "BrowsingApplications", true) != 0 || !dict.ContainsKey("CurrentList") || (dict == null || !(dict["CurrentList"] is Array))))
                            {
                                return apps;
                            }
                            Array array = (Array)dict["CurrentList"];
                            if (array != null)
                            {
                                foreach (Dictionary<object, object> retDict in array)
                                {
                                    if (retDict.ContainsKey("CFBundleIdentifier"))
                                    {
                                        var key = retDict["CFBundleIdentifier"].ToString();                                        
                                        // Keyed by bundle identifier, so an identifier seen in a
                                        // later batch replaces the earlier entry.
                                        apps[key] = retDict;
                                    }
                                }
                            }
                            Array.Clear(array, 0, array.Length);
                            dict.Clear();
                            continue;
                        }
                        // An empty reply, or one without Status, also ends reading with the apps
                        // collected so far.
                        return apps;
                    }
                }
                return null;
            }
            catch (SystemException exception)
            {
                ULogger.Error("GetAppList" + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// 取得apk包
        /// </summary>
        /// <returns>返回包列表</returns>
        public override List<AppPakInfo> GetApkList()
        {
            // Returns the cached list itself rather than a copy, so callers share its instances;
            // it is null until ResponseData has filled it.
            return applist;
        }

        /// <summary>
        /// 卸载程序
        /// </summary>
        public override void Unload(AppPakInfo info)
        {
            // Passes a null tag, so the raised DeleteApkEventArgs carries no Tag.
            Unload(info, null);
        }

        /// <summary>
        /// 卸载程序
        /// </summary>
        public override void Unload(AppPakInfo info, object obj)
        {
            // The work is queued on the device's ThreadService, keyed by Mobile and UsbId, so
            // Unload returns before the uninstall ends. Results arrive through OnDeleteApkevent
            // and the DeleteSuccess or DeleteFailure callbacks.
            U.Thread.ThreadService<Mobile>.InstanceControl(s =>
                {
                    lock (UnloadObj)
                    {
                       
                        // If the USB check fails, nothing changes and no event or callback fires.
                        if (Mobile.ChecktheUSB())
                        {
                            // Rlist holds apps with an uninstall in progress; both branches below
                            // take the app out again.
                            Rlist.Add(info);
                            info.State = AppPakState.Uninstalling;
                            if (Mobile.Rrank.UnistallApp(info.ComPkgName))
                            {
                                info.State = AppPakState.Uninstalled;                                
                                Mobile.AppList.Remove(info);
                                // State 1 marks success and 0 failure, and obj travels along as
                                // Tag.
                                OnDeleteApkevent(this, new DeleteApkEventArgs(info, 1, obj));
                                Rlist.Remove(info);
                                if (DeleteSuccess != null)
                                {
                                    DeleteSuccess(info);
                                }                               
                            }
                            else
                            {
                                info.State = AppPakState.Normal;
                                OnDeleteApkevent(this, new DeleteApkEventArgs(info, 0, obj));
                                Rlist.Remove(info);
                                if (DeleteFailure != null)
                                {
                                    DeleteFailure(info);
                                }
                            }
                        }
                    }

                }, Mobile, Mobile.UsbId);
        }

        /// <summary>
        /// 卸载多个Apk包
        /// </summary>
        /// <param name="Applist">应用List</param>
        public override void UnloadingApk(Dictionary<string, string> Applist)
        {

            // The whole batch runs in one queued task, one uninstall after another, without taking
            // UnloadObj and without setting Uninstalling or adding apps to Rlist first.
            U.Thread.ThreadService<Mobile>.InstanceControl(s =>
            {                
                // Only the keys are read and the values are ignored. AllDelete(0) fires once after
                // the loop, and only for a non-empty dictionary.
                if (Applist.Count > 0)
                {                
                    foreach (KeyValuePair<string, string> dict in Applist)
                    {                        
                        // Keys are bundle identifiers. A key GetPakInfo does not know is skipped.
                        AppPakInfo info = GetPakInfo(dict.Key);
                        if (info == null)
                        {
                            continue;
                        }
                        // On success only DeleteSuccess runs: the app's state is not changed, no
                        // OnDeleteApkevent is raised, and Mobile.AppList is not touched.
                        if (Mobile.Rrank.UnistallApp(info.ComPkgName))
                        {        
                            if (DeleteSuccess != null)
                            {
                                DeleteSuccess(info);
                            }
                        }
                        else
                        {
                            info.State = AppPakState.Normal;
                            OnDeleteApkevent(this, new DeleteApkEventArgs(info, 0));
                            Rlist.Remove(info);
                            if (DeleteFailure != null)
                            {
                                DeleteFailure(info);
                            }
                        }

                    }          
                    if (AllDelete != null)
                    {
                        AllDelete(0);
                    }
                }
           
            }, Mobile, Mobile.UsbId);
        }

        /// <summary>
        /// 获取程序信息
        /// </summary>
        private AppPakInfo GetPakInfo(string CompkgName)
        {
            // Linear search by bundle identifier that returns the first match, or null, also
            // before applist is filled.
            for (int i = 0; applist != null && i < applist.Count; i++)
            {
                if (applist[i].ComPkgName == CompkgName)
                {
                    return applist[i];
                }
            }
            return null;
        }  

        /// <summary>
        /// 备份程序
        /// </summary>
        public override void BackupApp(BackupAppCom com, delegateSendAction SendAction)
        {
            // Queued on the device's ThreadService. BackupAction receives 1 on success and 0 on
            // failure or lack of space; an app missing from applist gets no callback at all.
            U.Thread.ThreadService<Mobile>.InstanceControl(s =>
                {
                    if (LoadDoc) metricWaitHandle.WaitOne();
                    IphoneMobile mobile = Mobile as IphoneMobile;
                    AppPakInfo info = GetPakInfo(com.ComPkgName);
                    if (info != null)
                    {
                        // Interaction.IIf evaluates both branches and returns object, which is
                        // unboxed to long. With AppDiskUsage 300 and AppDocomentDiskUsage 200,
                        // IsDoc gives 500 and otherwise 300.
                        long size = (long)Interaction.IIf(com.IsDoc, info.AppDiskUsage + info.AppDocomentDiskUsage, info.AppDiskUsage);
                        // The check stops the session and disconnects before archiving starts.
                        if (CheckBackupFileSizeGreaterThanTotalDataAvailable(size))
                        {
                            if (BackupAction != null)
                            {
                                BackupAction(0);
                            }
                            return;
                        }
                        // Info archives the app alone; Both adds its documents when IsDoc is set.
                        IphoneApi.kArchiveType type = IphoneApi.kArchiveType.kArchiveTypeInfo;
                        if (com.IsDoc)
                        {
                            type = IphoneApi.kArchiveType.kArchiveTypeBoth;
                        }
                        // path now holds the device-side archive location for this bundle, and an
                        // archive already there is removed before the new one is made.
                        path = mobile.GetArchiveFilePath(com.ComPkgName);
    
                        if (mobile.FileTool.Exists(path))
                        {
                            mobile.RemoveArchive(com.ComPkgName, proxySocket);
                        }

                        // The local target is com.Path, a backslash, AppName and ".ipa"; Path
                        // "D:\bak" with AppName "Notes" gives "D:\bak\Notes.ipa". SendAction, com
                        // and proxySocket are passed on to ArchiveApplication.
                        if (mobile.ArchiveApplication(com.ComPkgName, type, false, com.Path + @"\" + com.AppName + ".ipa",SendAction,com,proxySocket))
                        {
                            if (BackupAction != null)
                            {
                                BackupAction(1);
                            }
                        }
                        else
                        {
                            if (BackupAction != null)
                            {
                                BackupAction(0);
                            }
                        }
                    }
                   
                }, Mobile, Mobile.UsbId);
        }

        /// <summary>
        /// 检查备份文件是否大于Iphone剩余空间
        /// </summary>
        private bool CheckBackupFileSizeGreaterThanTotalDataAvailable(long lngBackupFileSize)
        {
            // Returns true only when the device reports positive free space and the backup is
            // larger. For example, 800 needed with 500 free gives true, while 800 needed with 0
            // reported gives false, so a zero or negative reading never blocks a backup.
            IphoneMobile mobile = Mobile as IphoneMobile;
            bool flag = false;
            long lngTotalDataAvailable = 0;
            lngTotalDataAvailable = mobile.GetCoreDiskUsage().TotalDataAvailable;
            if ((lngTotalDataAvailable > 0) && (lngBackupFileSize > lngTotalDataAvailable))
            {
                flag = true;
            }
            // Stops the session and disconnects after every check that reaches this point,
            // whatever the result.
            mobile.StopSession();
            mobile.Disconnect();
            return flag;
        }    
     }
}
