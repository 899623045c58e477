/*
 * Installs and uninstalls iOS application packages on a connected device and reports progress and
 * outcome through an InstalInfo. Instal parses the package and checks it against the device's OS
 * version and device family. It then stages the ipa under "PublicStaging" on the device, either as
 * one whole file or as unpacked zip entries, and sends an Install command to the device's
 * installation_proxy service with that path. After a successful install, entries under a
 * "Container" prefix are copied into the app's file-sharing area by two pool workers. The proxy
 * methods share serviceSock and the inherited isServiceRunning flag: StartInstallationProxy must
 * open the service before any message is sent, and StopInstallationProxy closes it only on devices
 * below version 500.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using U.LoggerService;
using U.MobileTool;
using U.Program;
using U.Tool;
using UploadDataEngine.WebReference;

namespace U.Mobile
{
    using Thread = System.Threading.Thread;

    /// <summary>
    /// iOS installer built on InstalRrank. serviceSock holds the installation_proxy connection that
    /// is shared by the start, stop and perform-operation methods, so every proxy call on one
    /// instance uses the same socket.
    /// </summary>
    public class IphoneInstalRrank:InstalRrank
    {
        #region Private Variables

        /// <summary>
        /// The socket of installation_proxy service on device.
        /// </summary>
        private int serviceSock;
        private  Object o = new Object();

        #endregion//Private Variables   

        public  IphoneInstalRrank(Mobile _mobile)
            : base(_mobile)
        {
           
        }

      

        /// <summary>
        /// Runs one install attempt and finishes it through Iinfo. The package is parsed, rejected
        /// if it is not an ipa, checked for device compatibility, sent in zip or self-unzip mode,
        /// and retried once in zip mode on most failures. A store log is queued when the install
        /// belongs to a task.
        /// </summary>
        public override   void Instal(InstalInfo Iinfo)
        {
            try
            {
                
                // Installing is set before any check. Every failure path below overwrites it with
                // Failure.
                Iinfo.State = InstallationState.Installing;

                // Progress callback that is passed to both transfer modes. It turns bytes sent out
                // of total into a whole percentage: 5,242,880 of 10,485,760 gives 50. At 100 it
                // marks the state Installed, which means the transfer is finished, not the
                // install.
                delegateSendAction SendAction = delegate(double size, double countsize)
                {
                    if (Iinfo != null)
                    {
                        int Value = (int)(size / countsize * 100);         //根据已发送，总数给进度条赋值
                        if (Value <= 0)
                            Value = 0;

                        Iinfo.SetupValue = Value;

                        if (Iinfo.SetupValue >= 100)   //如果安装到100%，表示推送完毕。
                        {
                            Iinfo.State = InstallationState.Installed;
                        }
                    }
                };

                IphoneMobile iphone = Mobile as IphoneMobile;

                // The package is parsed through the iOS software library. A null result means
                // parsing failed, and it is reported the same way as every other early failure:
                // failure text, Failure state, then InstalEnd.
                SoftwareInfo packageInfo = SoftwareLibrary.Instance(SoftwareTypeEnum.Ios).LoadFile(Iinfo.FileName);
                if (packageInfo == null)
                {
                    Iinfo.FailureText = "安装失败,文件解析失败";
                    Iinfo.State = InstallationState.Failure;
                    this.InstalEnd(Iinfo);
                    return;
                }

                       // The file name is lower-cased before the search, so ".IPA" also passes.
                       // Any other package is turned away with a message that points the user to
                       // an Android phone, and IsFor is cleared.
                       if (packageInfo.FileName.ToLower().IndexOf(".ipa") == -1)
                        {
                            Iinfo.IsFor = false;
                            Iinfo.FailureText = "请连接您的安卓手机";
                            Iinfo.State = InstallationState.Failure;
                            this.InstalEnd(Iinfo);
                            return;
                        }

                // ContainArchive chooses the mode for large files below. It also decides whether
                // container entries are copied after a successful install in InstallIPAOnDevice.
                packageInfo.ContainArchive = UTool.GetContainer(packageInfo.FileName);
                if (packageInfo != null)
                {
                    string errorMsg = string.Empty;
                    // A result of 0 means compatible. Either nonzero code sends control to the
                    // else branch, with errorMsg already set for display.
                    int result = IsCurrentDeviceSupportTheIPA(packageInfo.RawInfoDict, out errorMsg);  //判断是否与是否可安装
                    if (result == 0)
                    {
                        FileInfo fileInfo = new FileInfo(Iinfo.FileName);
                        // Files under 10,485,760 bytes (10 × 1024 × 1024) always go in zip mode as
                        // one file. Larger files use zip mode unless they carry container data,
                        // and then the entries are unpacked. For example, a 20 MB ipa with a
                        // Container folder uses InstallIPAInSelfUnzipMode.
                        if (fileInfo.Length < 10485760)       //if ipa size < 10m
                            result = InstallIPAInZipMode(packageInfo, fileInfo.Length, out errorMsg, SendAction, Iinfo);       //应用安装
                        else
                        {
                            if (!packageInfo.ContainArchive)  //if there is no pyhsics files
                                result = InstallIPAInZipMode(packageInfo, fileInfo.Length, out errorMsg, SendAction, Iinfo);       //应用安装
                            else
                                result = InstallIPAInSelfUnzipMode(packageInfo, out errorMsg, SendAction, Iinfo);                 //直接解压后安装
                        }
                        // Only the verification-failure text set by the three-argument
                        // InstallationProxyPerformOperation stops the retry. Other proxy errors
                        // leave errorMsg empty, so zip mode is tried once more. The else branch
                        // runs both on success and on that verification failure. In the second
                        // case Iinfo already holds Failure, set by the proxy method.
                        if (result != 0 && errorMsg != "不能安装非越狱应用")
                        {
                            result = InstallIPAInZipMode(packageInfo, fileInfo.Length, out errorMsg, SendAction,Iinfo);
                            if (result != 0)
                            {
                              Iinfo.FailureText = "安装失败";
                              Iinfo.State = InstallationState.Failure;
                            }                            

                        }else 
                        {
                                // A log is built only for installs tied to a task. ChangeObj is
                                // read as AppInstalTaskInfo for the task name and download source.
                                // A cast that yields null throws on use, and the SystemException
                                // handler below reports that as a failed install.
                                if (Iinfo.ChangeObj != null)
                                {
                                    StoresLogInfo storesLog = new StoresLogInfo();
                                    storesLog.LogLevel = 1;//日志等级
                                    storesLog.LogContent = UsersTool.Instance().User.real_name + "为手机" + Mobile.Imei + "安装了" + (Iinfo.ChangeObj as AppInstalTaskInfo).TaskName + "应用";
                                    storesLog.LogImei = Mobile.Imei;//手机串号
                                    storesLog.LogNumber= "";
                                    storesLog.AppId = (Iinfo.ChangeObj as AppInstalTaskInfo).DowSource;
                                    storesLog.LogType = "安装应用";//日志类型
                                   
                                        // LogNumber is set to empty above and then overwritten
                                        // here with the phone number of Mobile.
                                        storesLog.LogNumber = Mobile.Mobilephone;//员工工号
                                    
                                    storesLog.StoresId = UsersTool.Instance().User.departmentid;//门店Id
                                    storesLog.UserId = UsersTool.Instance().User.id;//员工编码            
                                    storesLog.LogAndroid = Mobile.SystemVersion;
                                    storesLog.LogModel = Mobile.ModelName;
                                    storesLog.UDID = Mobile.UsbId;
                                    storesLog.CUNumber = Mobile.SerialNumber;
                                    // Flag is 1 when the package id is already in Mobile.AppList,
                                    // found through ComIs, and 0 otherwise.
                                    storesLog.Flag = ComIs(packageInfo.ComPkgName);
                                    storesLog.AppPakName = packageInfo.ComPkgName;
                                    //数据上传到服务器
                                    UploadDataEngine.DataHandler.getInstance().AddTask(storesLog);
                                }
                            }
                        AppInstalTaskTool.Instance(Mobile);
                        this.InstalEnd(Iinfo);
                       
                    }
                    else
                    {
                        Iinfo.FailureText = errorMsg;
                        Iinfo.State = InstallationState.Failure;
                        this.InstalEnd(Iinfo);
                    }
                    // IsFor is cleared after both the compatible and the incompatible branch.
                    Iinfo.IsFor = false;

                }

            }
            catch (SystemException ex)
            {
                // Most runtime errors derive from SystemException and end here, including failed
                // casts and null dereferences above. The attempt is logged, marked Failure with a
                // message asking the user to unplug and retry, and closed with InstalEnd.
                ULogger.Error("苹果安装失败"+ex.Message);
                Iinfo.FailureText = "安装失败，请拔掉手机重试";
                Iinfo.State = InstallationState.Failure;
                this.InstalEnd(Iinfo);
                Iinfo.IsFor = false;
            }
          
           
        }
        /// <summary>
        /// Linear scan of Mobile.AppList that uses case-sensitive string equality. It returns 1 at
        /// the first entry whose ComPkgName matches and 0 if none does. With an empty list the
        /// result is 0.
        /// </summary>
        public  int ComIs(string comname)
        {
            for (int i = 0; i < Mobile.AppList.Count; i++)
            {
                if (Mobile.AppList[i].ComPkgName == comname)
                {
                    return 1;
                }
            }
            return 0;
        }
        #region Custom Func Get IPA

        /// <summary>
        /// Install an the given ipa on device, use protocol client.
        /// 
        /// The steps shows below:
        /// ----------------------------------------------------
        /// | 1. Transfer ipa's zip entries on ios device.     |
        /// |                                                  |
        /// | 2. Install application on ios device.            |
        /// ----------------------------------------------------
        /// </summary>
        /// <param name="packageInfo">The specified ipa's info</param>
        /// <param name="SendAction">Your own progress bar</param>
        /// <param name="errorMsg">error message if installation failed</param>
        /// <returns>0 if success or -1 if fail</returns>
        private int InstallIPAInSelfUnzipMode(SoftwareInfo packageInfo, out string errorMsg,  delegateSendAction SendAction,InstalInfo info)
        {
            // errorMsg is cleared first so that a transfer failure returns -1 with an empty
            // message. Instal then retries in zip mode.
            errorMsg = string.Empty;
            // The FileTool socket is reloaded before any device file work. TransferIPAPayload and
            // the cleanup calls use it.
            this.Mobile.FileTool.LoadSocket();
            string pathOnDevice = string.Empty;
            //step(1) :transfer it's entries on ios device
            if (TransferIPAPayload(packageInfo.FileName, packageInfo, out pathOnDevice,SendAction))
            {
                //step(2) : install it
                int result = InstallIPAOnDevice(pathOnDevice, packageInfo, out errorMsg,info);  //执行安装

                //step(3):delete payload on device
                this.Mobile.FileTool.DeleteDirectory(pathOnDevice);
                // The staging folder is deleted whether the install succeeded or not, because the
                // app has already been copied by the proxy or rejected.
                return result;
            }
            //step(3):delete payload on device
            this.Mobile.FileTool.DeleteDirectory(pathOnDevice);
            // pathOnDevice is the folder TransferIPAPayload had reached. If it failed before the
            // random folder was built, this is the "PublicStaging/" root.
            return -1;
        }
        /// <summary>
        /// Get the zip stream of a ZipEntry
        /// </summary>
        /// <param name="zf">ZipFile</param>
        /// <param name="entry">ZipEntry</param>
        /// <returns></returns>
        private Stream GetZipEntryStream(ZipFile zf, ZipEntry entry)
        {
            if (entry == null)
            {
                return null;
            }
            MemoryStream ms = new MemoryStream();

            try
            {
                using (Stream s = zf.GetInputStream(entry.ZipFileIndex))
                {
                    int size = 2048;
                    byte[] buffer = new byte[2048];
                    while (size > 0)
                    {
                        size = s.Read(buffer, 0, buffer.Length);
                        ms.Write(buffer, 0, size);
                        if (ms.Length > entry.Size && ms.Length > 0)
                        {
                            ms.Position = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            return ms;
        }

        /// <summary>
        /// Transfer the ipa payload entries to device.
        /// 
        /// 
        /// after executing this function, the specified ipa will be under a directory like:
        ///  PublicStaging/***/***.ipa , *** for random chars.
        ///  
        /// Remember to clean ipa floder after installation completed.
        /// </summary>
        /// <param name="ipaPath"></param>
        /// <param name="packageInfo"></param>
        /// <param name="ipaFolder">Out value : The root path of ipa on device</param>
        /// <returns>Operation succeeded or not</returns>
        internal bool TransferIPAPayload(string ipaPath, SoftwareInfo packageInfo ,out string ipaFolder,delegateSendAction SendAction)
        {
            // created is the return value only when the zip work throws. Normal exits return
            // earlier.
            bool created = false;
            // The out value is assigned at once so that callers get a path even on an early
            // return.
            ipaFolder = "PublicStaging/";

            // 6 random bytes give 12 upper-case hex characters, for example "0A1B2C3D4E5F", which
            // makes the staging folder name unique.
            string randomString = GenerateRandomFileName();
            if (!this.Mobile.FileTool.Exists(ipaFolder))
            {
                created = this.Mobile.FileTool.CreateDirectory(ipaFolder);
                if (!created)
                    return false;
            }
            // The target becomes a directory named like a file, for example
            // "PublicStaging/0A1B2C3D4E5F.ipa/". Payload entries are written beneath it, and this
            // path is what the proxy installs from.
            ipaFolder = ipaFolder + randomString + ".ipa/";
            if (!this.Mobile.FileTool.Exists(ipaFolder))
            {
                created = this.Mobile.FileTool.CreateDirectory(ipaFolder);
                if (!created)
                {
                    // A device that is not jailbroken fails at once. On a jailbroken device the
                    // root is created again without the trailing slash, and the random folder is
                    // tried once more.
                    if (!this.Mobile.JailBreak)
                        return false;
                    else
                    {
                        created = this.Mobile.FileTool.CreateDirectory("PublicStaging");

                        if (created)
                            created = this.Mobile.FileTool.CreateDirectory(ipaFolder);
                    }
                    if (!created)
                        return false;
                }
            }

            // DefaultCodePage is a static SharpZipLib setting that controls how entry names are
            // decoded. It is set to UTF-8 so non-ASCII names read correctly, and restored in
            // finally. While it is changed, it applies to all zip reading in the process.
            int defaultcode = ZipConstants.DefaultCodePage;
            ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;

            try
            {
                using (ZipFile zf = new ZipFile(ipaPath))
                {
                    #region Sort zip file entries

                    List<ZipEntry> entries = new List<ZipEntry>();
                    List<ZipEntry> containerentries = new List<ZipEntry>();
                    bool findinfo_plist = false;

                    // A single pass sorts the entries. Names with a ".." segment are dropped.
                    // Names starting with "Container" go to the container list and ContainerSize,
                    // and everything else goes to the payload list and PayloadSize. Both sizes are
                    // added to the existing values, not reset.
                    foreach (ZipEntry ze in zf)
                    {
                        if (!IsRelativeEntryPath(ze.Name))
                            continue;

                        // NormalZip is set when the archive has an explicit directory entry for
                        // the ".app" bundle. It decides below whether directories come from
                        // directory entries or from file paths.
                        if (ze.Name.EndsWith(".app/", StringComparison.InvariantCultureIgnoreCase))
                        {
                            //this ipa is not encrypted by apple
                            packageInfo.NormalZip = true;
                        }

                        // Only the first ".app/Info.plist" is recorded, so a nested bundle's plist
                        // that is listed later does not replace it.
                        if (!findinfo_plist && ze.Name.EndsWith(".app/Info.plist", StringComparison.OrdinalIgnoreCase))
                        {
                            findinfo_plist = true;
                            packageInfo.PayloadInfoPlist = ze.Name;
                        }

                        // Any name that begins with "Container" matches, with no separator
                        // required.
                        if (ze.Name.StartsWith("Container"))
                        {
                            packageInfo.ContainArchive = true;
                            if (ze.IsFile && ze.Size > 0)
                            {
                                packageInfo.ContainerSize += ze.Size;
                            }
                            containerentries.Add(ze);
                        }
                        else
                        {
                            if (ze.IsFile && ze.Size > 0)
                            {
                                packageInfo.PayloadSize += ze.Size;
                            }
                            entries.Add(ze);
                        }
                    }

                    // Sorting by name puts a directory before its contents, because
                    // "Payload/A.app/" is a prefix of "Payload/A.app/Info.plist" and sorts first.
                    // Parents therefore exist before children are written.
                    entries.Sort(delegate(ZipEntry x, ZipEntry y)
                    {
                        return x.Name.CompareTo(y.Name);
                    });

                    SoftwareInfo ApppackageInfo = packageInfo;
                    if (containerentries.Count > 0)
                    {
                        containerentries.Sort(delegate(ZipEntry x, ZipEntry y)
                        {
                            return x.Name.CompareTo(y.Name);
                        });
                        // The container entries are queued on the package info. TransferIPAArchive
                        // later replaces this queue with a fresh scan.
                        containerentries.ForEach(z => ApppackageInfo.ContainerQueue.Enqueue(z));
                    }
                    #endregion

                    #region Transfer payload entries to device
                    string ipaFolderOnIos = ipaFolder;
                    var waittingForTransfers = new Queue<ZipEntry>();
                    var folderName = string.Empty;
                    // With NormalZip, every directory is created now from its directory entry, for
                    // example "PublicStaging/0A1B2C3D4E5F.ipa/Payload/A.app/". Directory entries
                    // are still queued, and the worker skips them because they are not files.
                    entries.ForEach(z =>
                    {
                        if (ApppackageInfo.NormalZip && !z.IsFile)
                        {
                            folderName = ipaFolderOnIos + z.Name;
                            if (!string.IsNullOrEmpty(folderName))
                            {
                                this.Mobile.FileTool.CreateDirectory(folderName);
                            }
                        }

                        waittingForTransfers.Enqueue(z);
                    });

                    #region Transfer via 1 threads

                    // The single worker writes transferSize. It is compared against PayloadSize
                    // for progress.
                    double transferSize = 0;

                    bool transferError = false;
                   
                    // One event for one worker. WaitAll blocks the caller until the worker
                    // signals, so the transfer runs on a pool thread while this method waits.
                    AutoResetEvent[] transferPayloadEvents = new AutoResetEvent[1] { new AutoResetEvent(false) };
                    WaitCallback wc = new WaitCallback(delegate(object index)
                    {
                        double persent = 0;
                        double cutpersent = 0;
                        byte[] bytes = new byte[256 * 1024];
                        string directoryName = string.Empty;
                        // The loop ends when the queue is empty, the device is no longer
                        // connected, or an entry failed. Any entries still queued make the method
                        // return false.
                        while (!transferError)
                        {
                            if (waittingForTransfers.Count <= 0 || this.Mobile.ConnectionState != ConnectionStateEnum.YesConnection)
                                break;

                            ZipEntry ze = waittingForTransfers.Dequeue();
                            if (ze != null)
                            {
                                try
                                {
                                    if (!ApppackageInfo.NormalZip)
                                    {
                                        // Without NormalZip, the parent folder comes from the
                                        // entry path: "Payload/A.app/Info.plist" gives
                                        // "Payload/A.app". It is created only when it differs from
                                        // the last one, and the sorted order keeps siblings next
                                        // to each other.
                                        string currentDirectoryName = GetDirectoryName(ze.Name);
                                        if (!string.IsNullOrEmpty(currentDirectoryName) && currentDirectoryName != directoryName)
                                        {
                                            this.Mobile.FileTool.CreateDirectory(ipaFolderOnIos + currentDirectoryName);
                                            directoryName = currentDirectoryName;
                                        }
                                    }
                                    if (ze.IsFile && !string.IsNullOrEmpty(ze.Name))
                                    {
                                        string currentFile = ipaFolderOnIos + ze.Name;
                                        int readBytes = 0;
                                        using (Stream s = zf.GetInputStream(ze.ZipFileIndex))
                                        {
                                            // Each file is opened for writing through the AFC
                                            // handle and filled in chunks of 262,144 bytes.
                                            // Writing stops at the end of the input, when the
                                            // written length passes the entry's declared size, or
                                            // when FileTool reports a disconnect.
                                            using (Stream outputStream = iPhoneFile.OpenWrite(Mobile.IphonePrt, this.Mobile.FileTool.AFCHandle, currentFile))
                                            {
                                                while (this.Mobile.FileTool.IsConnected)
                                                {
                                                    readBytes = s.Read(bytes, 0, 256 * 1024);

                                                    if (readBytes <= 0)
                                                    {
                                                        //End
                                                        s.Dispose();
                                                        outputStream.Dispose();
                                                        break;
                                                    }

                                                    outputStream.Write(bytes, 0, readBytes);

                                                    if (outputStream.Length > ze.Size)
                                                    {
                                                        s.Dispose();
                                                        outputStream.Dispose();
                                                        break;
                                                    }

                                                    transferSize += readBytes;

                                                    // Progress is measured against PayloadSize: 5 MB
                                                    // written of 20 MB gives 0.25. Because cutpersent
                                                    // stays 0, every chunk after the first 1% calls
                                                    // SendAction.
                                                    persent = transferSize / ApppackageInfo.PayloadSize;

                                                    if ((persent - cutpersent >= 0.01) && SendAction != null)
                                                    {
                                                        SendAction(transferSize, ApppackageInfo.PayloadSize);
                                                    }
                                                }
                                            }//using--outputstream
                                        }//using --sream
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The first exception sets transferError and ends the worker.
                                    // The dequeued entry is not put back.
                                    transferError = true;
                                    break;
                                }
                            }
                        }
                        Thread.Sleep(1);
                        // The boxed index 0 from QueueUserWorkItem is parsed back to find this
                        // worker's event.
                        transferPayloadEvents[int.Parse(index.ToString())].Set();
                    });


                    ThreadPool.QueueUserWorkItem(wc, 0);

                    WaitHandle.WaitAll(transferPayloadEvents);

                    // Success means every entry was taken off the queue.
                    return waittingForTransfers.Count == 0;
                    #endregion
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // An unreadable zip or any other exception returns false through created.
                created = false;
            }
            finally
            {
                ZipConstants.DefaultCodePage = defaultcode;
            }
            return created;
        }

     

        public delegate void InstallIPAProgressCallBack(AppOperationProgressEventArgs args);
        /// <summary>
        /// Install an ipa , use iTunes Interface
        /// </summary>
        /// <returns>0 if success or -1 if fail</returns>
        private int InstallIPAInUnzipModeWithiTunesInterface(SoftwareInfo packageInfo, InstallIPAProgressCallBack installIPAProgressCallBack, out string errorMsg,InstalInfo info)
        {
            errorMsg = string.Empty;
            this.Mobile.FileTool.LoadSocket();
            string path = @"c:\nt\";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string newPath = path + UpFileLoad.GenerateFilename(".ipa");
            try
            {
                // A failed local copy is ignored. The transfer then runs on whatever the path
                // holds, and its error code reports the failure.
                File.Copy(packageInfo.FileName, newPath, true);
            }
            catch { }

            // The local path is converted into a CoreFoundation URL for the native call. It is
            // released further down once the transfer has returned.
            IntPtr device_full_path = this.Mobile.Tool.CFURLFromManagedURL(newPath);

            int result = IphoneApi.AMDeviceSecureTransferPath(IntPtr.Zero, this.Mobile.IphonePrt, device_full_path, IntPtr.Zero,
                                                            delegate(IntPtr sender, IntPtr userData)
                                                            {
                                                                if (sender != IntPtr.Zero)
                                                                {
                                                                    Dictionary<object, object> dict_returned = (Dictionary<object, object>)this.Mobile.Tool.ManagedTypeFromCFType(ref sender);
                                                                    if (dict_returned.ContainsKey("PercentComplete"))
                                                                    {
                                                                        int current = int.Parse(dict_returned["PercentComplete"].ToString());
                                                                        info.SetupValue = current;
                                                                    }
                                                                }
                                                            }, IntPtr.Zero);

            try
            {
                System.IO.File.Delete(newPath);
            }
            catch { }

            // SetupValue 100 and state Installed are set before the result is checked, so a failed
            // transfer shows them too until a later step changes them.
            info.SetupValue = 100;
            if (device_full_path != IntPtr.Zero)
            {
                IphoneApi.CFRelease(device_full_path);
            }
            info.State = InstallationState.Installed;

            string destFullPath = "PublicStaging/" + System.IO.Path.GetFileName(newPath);
            if (result != 0)
            {
                this.Mobile.FileTool.DeleteDirectory(destFullPath);
                return result;
            }
            result = InstallIPAOnDevice(destFullPath, packageInfo, out errorMsg,info);
            this.Mobile.FileTool.DeleteDirectory(destFullPath);
            return result;
        }
      
        /// <summary>
        /// Install silently
        /// </summary>
        /// <returns></returns>
        private int InstallIPAInZipMode(SoftwareInfo packageInfo,double ipaSize ,out string errorMsg,  delegateSendAction SendAction,InstalInfo info)
        {
            int flag = -1;
            errorMsg = string.Empty;

            this.Mobile.FileTool.LoadSocket();


            string ipaFileName = @"/" + UpFileLoad.GenerateFilename(".ipa");
            string floder = @"PublicStaging";


            string destFullPath = floder + ipaFileName;
            // The staging root is created if it is missing. Its result is not checked, and a
            // failure shows up when the file is opened for writing.
            if (!this.Mobile.FileTool.Exists(floder))
            {
                this.Mobile.FileTool.CreateDirectory(floder);
            }
            int bufferSize = 1 * 1024 * 1024;
            byte[] bytes = new byte[bufferSize];
            int readBytes = 0;
            double transferSize = 0;
            try
            {
                
                using ( Stream inputStream = File.OpenRead(packageInfo.FileName))
                {
                    using (Stream outputStream = iPhoneFile.OpenWrite(this.Mobile.IphonePrt, this.Mobile.FileTool.AFCHandle, destFullPath))
                    {
                        while (this.Mobile.FileTool.IsConnected)
                        {
                            readBytes = inputStream.Read(bytes, 0, bufferSize);
                            if (readBytes <= 0)
                            {
                                //end of stream.
                                outputStream.Close();
                                // Installed marks the end of the upload before the proxy runs.
                                // InstallIPAOnDevice then sets Success or Failure.
                                info.State = InstallationState.Installed;
                                int result = InstallIPAOnDevice(destFullPath, packageInfo, out errorMsg,info);
                                // This return leaves before the DeleteFile calls below. They run
                                // only when an exception is caught or IsConnected turns false
                                // during the copy.
                                return result;
                            }
                            outputStream.Write(bytes, 0, readBytes);
                            transferSize += readBytes;
                            if (SendAction != null)
                            {
                                // Progress is sent as bytes so far against the file length: after
                                // three chunks of a 10 MB file, 3,145,728 of 10,485,760.
                                SendAction((int)transferSize, ipaSize);
                            }
                        }
                    }
                }
            }
            catch (SystemException ee)
            {
                ULogger.Error("InstallIPAInZipMode" + ee.Message);
                this.Mobile.FileTool.DeleteFile(destFullPath);
                flag = -1;
            }
            this.Mobile.FileTool.DeleteFile(destFullPath);
            return flag;
        }

     

        /// <summary>
        /// Install an application on device, on client  side, use protocol.
        /// 
        /// Make sure the app payload was already transferred to the device.
        /// Otherwise an error will be returned.
        /// </summary>
        /// <param name="pathOnDevice">The path of the app on device</param>
        /// <param name="clientOptionsDict">An optional dictionary that can contain the 
        ///                                  following key/value pairs:
        ///                                  "CFBundleIdentifier" - A string containing the  bundle ID. 
        ///                                  If this is the only element for key "ClientOptions" , the 
        ///                                  whole "ClientOptions" key/value pair may be omitted.</param>
        /// <returns>Operation succeeded or not</returns>
        internal bool InstallAppOnDeviceWithProtocol(string pathOnDevice, object clientOptionsDict, out string errorMsg  ,InstalInfo info)
        {
            Dictionary<object, object> install_dict = new Dictionary<object, object>();
            install_dict.Add("Command", "Install");
            install_dict.Add("PackagePath", pathOnDevice);
            if (clientOptionsDict != null)
            {
                install_dict.Add("ClientOptions", clientOptionsDict);
            }
            return InstallationProxyPerformOperation(install_dict, out errorMsg,info);
        }

        /// <summary>
        /// Sends Command "Uninstall" with the bundle id through the four-argument overload. The
        /// error text is dropped, and only success or failure is returned.
        /// </summary>
        public override bool UnistallApp(string bundleid)
        {

            Dictionary<object, object> uninstall_dict = new Dictionary<object, object>();
            uninstall_dict.Add("Command", "Uninstall");
            uninstall_dict.Add("ApplicationIdentifier", bundleid);

            string errorMsg=string.Empty;
            return InstallationProxyPerformOperation(string.Format("Uninstall bundleid is {0}",bundleid),AppOperationStep.Uninstall,uninstall_dict, out errorMsg);
        }



        /// <summary>
        /// Do operation with the installation_proxy service
        /// </summary>
        /// <param name="operation">operation info,just for debug</param>
        /// <param name="step">the operation step</param>
        /// <param name="msgDict">the dictionary used to communicate with installation_proxy service</param>
        /// <param name="errorMsg">error message if request fail</param>
        /// <returns></returns>
        private bool InstallationProxyPerformOperation(string operation, AppOperationStep step, Dictionary<object, object> msgDict, out string errorMsg)
        {

            IphoneMobile iphone = this.Mobile as IphoneMobile;
            bool isSuccess = false;

            errorMsg = string.Empty;
            try
            {
                
                Dictionary<object, object> response_dict = null;
                // StartInstallationProxy throws StartServiceException when the service cannot
                // start. The catch below turns that into a false result with an empty errorMsg.
                isSuccess = StartInstallationProxy();

                AppOperationProgressEventArgs args = new AppOperationProgressEventArgs();
                args.Message = operation;
                args.CurrentOperationStep = step;
                args.Status = AppOperationStatus.Start;
                args.VerboseMessage = msgDict;


                // The send and each receive are locked on this instance. Two of these calls on one
                // object therefore cannot interleave their messages on the shared socket.
                lock (this)
                {
                    if (isSuccess == true)
                    {
                        isSuccess = iphone.send_message_managed(this.serviceSock, msgDict);
                    }
                    if (!isSuccess)
                    {
                        return isSuccess;
                    }
                }


                do
                {
                    lock (this)
                    {
                        response_dict = iphone.receive_message(this.serviceSock) as Dictionary<object, object>;
                    }
                    if (response_dict == null)
                    {
                        break;
                    }
                    if (response_dict.ContainsKey("Error"))
                    {
                        isSuccess = false;
                    }
                    if (response_dict.ContainsKey("Status") && (response_dict["Status"].ToString().Contains("Complete")))
                    {
                       
                        isSuccess = true;
                        return isSuccess;
                    }
                }
                while (response_dict != null);

                // A null reply means the connection ended without a Complete status. The flag is
                // cleared and the socket closed so that the next call opens a new service.
                this.isServiceRunning = false;

                IphoneApi.closesocket(this.serviceSock);
                args.Message = "The installationProxyService error";
                errorMsg = args.Message;
                isSuccess = false;
             
            }
            catch (Exception ex)
            {
                // After an exception the flag is cleared, so the next StartInstallationProxy
                // starts the service again.
                this.isServiceRunning = false;
                Trace.WriteLine(string.Format("InstallationProxyPerformOperation Error {0}", ex.Message));
            }
            finally
            {
                StopInstallationProxy();
            }
            return isSuccess;
        }

        /// <summary>
        /// Indicates whether this feature should work 
        /// without an activated phone.
        /// </summary>
        protected virtual bool AllowUnactivated
        {
            get { return false; }
        }
        /// <summary>
        /// Open the installation_proxy service
        /// </summary>
        /// <returns></returns>
        protected bool StartService()
        {
            // Asks the device to start installation_proxy and receives the socket through
            // serviceSock. On failure the socket is set to 0 and an exception is thrown instead of
            // returning false, so callers must catch it. Both perform-operation overloads do.
            string serviceName = "com.apple.mobile.installation_proxy";
            bool result = this.Mobile.StartService(serviceName, ref serviceSock);
            if (result == false)
            {
                serviceSock = 0;

                    throw new StartServiceException(string.Format("Can't start {0} Service on device,error", serviceName));
            }
            return true;
        }




        /// <summary>
        /// Start the installation_proxy service,move code to StartService;
        /// </summary>
        private bool StartInstallationProxy()
        {
            // An open service is reused while isServiceRunning is true. Because
            // StopInstallationProxy clears the flag only below version 500, newer devices keep one
            // socket across operations until an error clears it.
            if (!this.isServiceRunning)
            {
                this.isServiceRunning = this.StartService();
            }
            return this.isServiceRunning;
        }

        /// <summary>
        /// Do operation with the installation_proxy service
        /// </summary>
        /// <param name="msgDict">the dictionary used to communicate with installation_proxy service</param>
        /// <param name="errorMsg">error message if request fail</param>
        /// <returns></returns>
        private bool InstallationProxyPerformOperation(Dictionary<object, object> msgDict, out string errorMsg,InstalInfo info)
        {
            IphoneMobile iphone = this.Mobile as IphoneMobile;
            bool bSuccess = false;


                errorMsg = string.Empty;

                try
                {
                    Dictionary<object, object> response_dict = null;

                    bSuccess = StartInstallationProxy();

                    if (bSuccess == true)
                    {
                        bSuccess = iphone.send_message_managed(this.serviceSock, msgDict);
                    }
                    if (!bSuccess)
                    {
                        return bSuccess;
                    }
                    // The device's replies are read, for task installs (ChangeObj set) too, until
                    // it reports Complete or an error.
                    {

                        do
                        {
                            response_dict = iphone.receive_message(this.serviceSock) as Dictionary<object, object>;

                            if (response_dict == null)
                            {
                                break;
                            }
                            // Every Error value sets info's failure text to the verification
                            // message. errorMsg gets that text only for
                            // ApplicationVerificationFailed, so for any other error Instal sees an
                            // empty errorMsg and retries in zip mode.
                            if (response_dict.ContainsKey("Error"))
                            {
                                if (response_dict["Error"].ToString() == "ApplicationVerificationFailed")
                                {

                                    errorMsg = "不能安装非越狱应用";
                                }
                                info.State = InstallationState.Failure;
                                info.FailureText = "不能安装非越狱应用";
                                bSuccess = false;
                                ULogger.Debug("应用安装错误" + errorMsg);
                                return bSuccess;
                            }
                        } while (!response_dict.ContainsKey("Status") || (!response_dict["Status"].ToString().Contains("Complete")));
                        // This runs only when the loop ended on a Complete status. A null reply
                        // leaves through the break, with response_dict null.
                        if (response_dict != null)
                        {
                            bSuccess = true;
                            return bSuccess;
                        }
                    }

                    // Reached only after a null reply. The socket is closed and the flag cleared
                    // so that the service restarts on the next call.
                    this.isServiceRunning = false;

                    IphoneApi.closesocket(this.serviceSock);

                    errorMsg = "The installationProxyService error";
                    bSuccess = false;
                    return bSuccess;
                }
                catch (Exception ex)
                {
                    this.isServiceRunning = false;
                    Trace.WriteLine(string.Format("InstallationProxyPerformOperation Error {0}", ex.Message));
                }
                finally
                {

                    StopInstallationProxy();
                }
            return bSuccess;
        }


        /// <summary>
        /// Below VersionNumber 500 the socket is closed and the flag cleared after each operation.
        /// At 500 or above nothing happens, and StartInstallationProxy reuses the open connection.
        /// </summary>
        private void StopInstallationProxy()
        {
            int IosVersionNum = 500;  //最新ios版本号暂定5.0.0
            if (this.Mobile.VersionNumber < IosVersionNum)
            {
                IphoneApi.closesocket(this.serviceSock);
                this.isServiceRunning = false;
            }

        }

        /// <summary>
        /// Installs from a path that is already staged. On success it copies container entries when
        /// ContainArchive is set, then sets Success and returns 0. Errors inside TransferIPAArchive
        /// are only traced and do not change that result. On failure it reloads the FileTool socket
        /// and returns -1.
        /// </summary>
        private int InstallIPAOnDevice(string pathOnDevice, SoftwareInfo packageInfo,out string errorMsg,InstalInfo info)
        {
            bool result = false;
                 result = InstallAppOnDeviceWithProtocol(pathOnDevice, null, out errorMsg,info);
              
                if (result)
                {
                    if (packageInfo.ContainArchive)
                    {
     
                        TransferIPAArchive(packageInfo.FileName, packageInfo);
                    
                    }
                    info.State = InstallationState.Success ;
                    return 0;
                }
                
            this.Mobile.FileTool.LoadSocket();

            return -1;
        }

        /// <summary>
        /// Splits on both slash kinds and returns false for null or any segment that is exactly
        /// "..". "Payload/../x" fails, and "Payload/a..b" passes. Empty segments from leading or
        /// doubled slashes are accepted.
        /// </summary>
        private static bool IsRelativeEntryPath(string name)
        {
            if (name == null)
                return false;
            foreach (string part in name.Split('/', '\\'))
            {
                if (part == "..")
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the text before the last "/", or empty when there is no slash or the path is one
        /// character long. "Payload/A.app/Info.plist" gives "Payload/A.app", and the directory
        /// entry "Payload/A.app/" gives the same.
        /// </summary>
        private string GetDirectoryName(string path)
        {
            if (path.Contains("/") && path.Length > 1)
            {
                int index = path.LastIndexOf("/");
                if (index < path.Length)
                {
                    return path.Substring(0, index);
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Transfer ipa's archive entries to ios device.
        /// 
        /// ipa path will be like ：mobile/Application/***/***.app
        /// 
        /// NOTE:
        /// 1>if this is an iTunes ipa, it is NOT encrypted
        /// 2>... else 
        /// </summary>
        /// <param name="ipaPath"></param>
        /// <param name="packageInfo"></param>
        private void TransferIPAArchive(string ipaPath, SoftwareInfo packageInfo)
        {
            if (packageInfo.RawInfoDict != null)
            {
                
                // A missing CFBundleIdentifier gives an empty id, which is still passed to
                // GetAfcByFileSharing.
                string bundleId = packageInfo.RawInfoDict.ContainsKey("CFBundleIdentifier") ? packageInfo.RawInfoDict["CFBundleIdentifier"] as string : string.Empty;

                IntPtr containerAfc = (this.Mobile as IphoneMobile).GetAfcByFileSharing(bundleId);

                var filetool = new iPhoneFileTool(this.Mobile.IphonePrt, containerAfc, this.Mobile.Tool,this.Mobile.JailBreak);


                int defaultcode = ZipConstants.DefaultCodePage;
                ZipConstants.DefaultCodePage = Encoding.UTF8.CodePage;

                try
                {
                    // The size and queue from TransferIPAPayload are discarded. Since the queue is
                    // now empty, the scan below always runs.
                    packageInfo.ContainerSize = 0;
                    packageInfo.ContainerQueue = new Queue<ZipEntry>();


                    using (ZipFile zf = new ZipFile(ipaPath))
                    {
                        if (packageInfo.ContainerSize == -1 || packageInfo.ContainerQueue.Count == 0)
                        {
                            #region Sort ipa file

                            List<ZipEntry> containerentries = new List<ZipEntry>();

                            foreach (ZipEntry ze in zf)
                            {
                                // Only names that start with "Container" and contain no ".."
                                // segment are kept, and their file sizes are summed into
                                // ContainerSize.
                                if (ze.Name.StartsWith("Container") && IsRelativeEntryPath(ze.Name))
                                {
                                    packageInfo.ContainArchive = true;
                                    if (ze.IsFile && ze.Size > 0)
                                    {
                                        packageInfo.ContainerSize += ze.Size;
                                    }
                                    containerentries.Add(ze);
                                }
                            }

                            if (containerentries.Count > 0)
                            {
                                containerentries.Sort(delegate(ZipEntry x, ZipEntry y)
                                {
                                    return x.Name.CompareTo(y.Name);
                                });

                                string directoryName = string.Empty;
                                containerentries.ForEach(z =>
                                {
                                    packageInfo.ContainerQueue.Enqueue(z);
                                    if (z.IsDirectory)
                                    {
                                        // "Container".Length + 1 removes the prefix and its slash,
                                        // and the parent folder is then taken:
                                        // "Container/Documents/Sub/" gives "Documents/Sub/" and
                                        // then "Documents/Sub". Sorted order creates parents
                                        // before children, and folders that already exist are
                                        // skipped.
                                        directoryName = GetDirectoryName(z.Name.Remove(0, "Container".Length + 1));
                                        if (!string.IsNullOrEmpty(directoryName) && !filetool.Exists(directoryName))
                                        {
                                            filetool.CreateDirectory(directoryName);
                                        }
                                    }
                                });
                            }
                            #endregion
                        }

                        if (packageInfo.PayloadSize <= 0)
                        {
                            // When no payload size is known yet, as in zip mode, it is estimated
                            // as the ipa length minus container bytes: 30,000,000 − 12,000,000 =
                            // 18,000,000.
                            packageInfo.PayloadSize = new FileInfo(ipaPath).Length - packageInfo.ContainerSize;
                        }

                        double transferSize = 0;


                        double percentage = 0;
                        // Two workers drain the same container queue, taking entries under its
                        // lock, and each signals its own event. WaitAll returns only after both
                        // finish.
                        AutoResetEvent[] restoreAppContentEvents = new AutoResetEvent[2] { new AutoResetEvent(false), new AutoResetEvent(false) };
                        WaitCallback wc = new WaitCallback(delegate(object index)
                        {
                            string containerFileName = string.Empty;
                            
                            int exceptionCount = 0;
                            // The count is read outside the lock, so the other worker can take the
                            // last entry in between. The Dequeue that follows on an empty queue
                            // throws, and the catch counts it.
                            while (packageInfo.ContainerQueue.Count > 0)
                            {
                                try
                                {
                                    ZipEntry ze;
                                    lock (packageInfo.ContainerQueue)
                                    {
                                        ze = packageInfo.ContainerQueue.Dequeue();
                                    }
                                    // The "Container/" prefix is removed. For example,
                                    // "Container/Documents/a" becomes "Documents/a".
                                    containerFileName = ze.Name.Remove(0, "Container".Length + 1);
                                    // Only files with a non-empty relative name are written. The
                                    // two listed preference files are always left out.
                                    if (ze != null &&
                                        ze.IsFile &&
                                        !string.IsNullOrEmpty(containerFileName) &&
                                        IsRelativeEntryPath(containerFileName) &&
                                        containerFileName != "Library/Preferences/com.apple.PeoplePicker.plist" &&
                                        containerFileName != "Library/Preferences/.GlobalPreferences.plist")
                                    {

                                        // On devices with VersionNumber 500 or above, files from
                                        // "Library/SyncedPreferences" are written to
                                        // "Library/Preferences" instead.
                                        int iosVersion = 500;
                                        if (this.Mobile.VersionNumber >= iosVersion && containerFileName.Contains("Library/SyncedPreferences"))
                                        {
                                            containerFileName = containerFileName.Replace("SyncedPreferences", "Preferences");
                                        }
                                        // Files that already exist in the container are not
                                        // overwritten.
                                        if (!filetool.Exists(containerFileName))
                                        {
                                            int readBytes = 0;
                                            byte[] bytes = new byte[256 * 1024];

                                            using (Stream inputStream = zf.GetInputStream(ze.ZipFileIndex))
                                            {
                                                using (Stream outputStream = iPhoneFile.OpenWrite(this.Mobile.IphonePrt, containerAfc, containerFileName))
                                                {
                                                    #region While
                                                    while (true)
                                                    {
                                                        readBytes = inputStream.Read(bytes, 0, 256 * 1024);

                                                        if (readBytes <= 0)
                                                            break;

                                                        outputStream.Write(bytes, 0, readBytes);

                                                        transferSize += readBytes;
                                                        percentage = transferSize / packageInfo.ContainerSize;
                                                    }
                                                    #endregion
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A worker stops after its 11th exception. The other worker
                                    // keeps taking entries.
                                    exceptionCount++;
                                    if (exceptionCount > 10)
                                        break;
                                }
                            }
                            restoreAppContentEvents[int.Parse(index.ToString())].Set();
                        });

                        // The indexes 0 and 1 pick each worker's own event. Both must be set
                        // before WaitAll returns.
                        ThreadPool.QueueUserWorkItem(wc, 0);
                        ThreadPool.QueueUserWorkItem(wc, 1);

                        WaitHandle.WaitAll(restoreAppContentEvents);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(string.Format("TransferIPAArchive error {0}", ex.Message));
                }
                finally
                {
                    ZipConstants.DefaultCodePage = defaultcode;
                }
            }
        }

        /// <summary>
        /// Six bytes from the cryptographic generator become "0A-1B-2C-3D-4E-5F" through
        /// BitConverter, and "0A1B2C3D4E5F" once the dashes are removed.
        /// </summary>
        internal string GenerateRandomFileName()
        {
            byte[] bytes = new byte[6];
            new RNGCryptoServiceProvider().GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "");
        }
        #region Check is an application is supported by device
        /// <summary>
        /// Returns 0 when the ipa suits the device, or when the check throws, since the exception
        /// is only logged. The two nonzero codes separate an OS version mismatch from a
        /// device-family mismatch, and Instal only tests for nonzero.
        /// </summary>
        internal int IsCurrentDeviceSupportTheIPA(Dictionary<object, object> ipaInfos, out string errorMsg)
        {
            IphoneMobile iphone = this.Mobile as IphoneMobile;
            errorMsg = string.Empty;
            try
            {
                if (ipaInfos.ContainsKey("MinimumOSVersion"))
                {
                    string minimumOSVer = ipaInfos["MinimumOSVersion"] as string;
                    Version ipaVersion = new Version(minimumOSVer);
                    Version deviceVersion = new Version(iphone.ProductVersion);

                    // Versions are compared part by part: a MinimumOSVersion of "9.0" on a device
                    // at "8.4.1" is rejected. A version string that Version cannot parse throws
                    // and ends in a return of 0.
                    if (ipaVersion > deviceVersion)
                    {
                        errorMsg = "当前设备的版本与应用不匹配";
                        return -402653124;
                    }

                }
                if (ipaInfos.ContainsKey("UIDeviceFamily"))
                {
                    // UIDeviceFamily can be an array or a single number. A single value is wrapped
                    // into a one-item list so that both forms are checked the same way.
                    IList<object> deviceFamilyInIpa = ipaInfos["UIDeviceFamily"] as IList<object>;

                    if (deviceFamilyInIpa == null)
                    {
                        deviceFamilyInIpa = new List<object>();
                        int? deviceFamilyIdNumber = ipaInfos["UIDeviceFamily"] as int?;
                        if (deviceFamilyIdNumber != 0)
                        {
                            deviceFamilyInIpa.Add(deviceFamilyIdNumber);
                        }
                    }

                    // Only an app without family 1 is checked further, and only iPhone or iPod
                    // product types are rejected. An iPad passes this check whatever the list
                    // holds.
                    if (!deviceFamilyInIpa.Contains(1))
                    {
                        if (iphone.ProductType.Contains("iPhone") || iphone.ProductType.Contains("iPod"))
                        {
                            string ipaFamilies = string.Empty;
                            // Builds a readable list of the app's families, for example [2, 3]
                            // gives "iPad/AppleTV". A value that is not a boxed int throws while
                            // unboxing, and the catch then returns 0.
                            foreach (int devicefamilyid in deviceFamilyInIpa)
                            {
                                switch (devicefamilyid)
                                {
                                    case 1:
                                        if (!string.IsNullOrEmpty(ipaFamilies))
                                            ipaFamilies += "/";
                                        ipaFamilies += "iPhone/iPod";
                                        break;
                                    case 2:
                                        if (!string.IsNullOrEmpty(ipaFamilies))
                                            ipaFamilies += "/";
                                        ipaFamilies += "iPad";
                                        break;
                                    case 3:
                                        if (!string.IsNullOrEmpty(ipaFamilies))
                                            ipaFamilies += "/";
                                        ipaFamilies += "AppleTV";
                                        break;

                                }
                            }
                            errorMsg ="您的设备是" + iphone.ProductType + ",此应用不适合安装";
                            return -402653056;
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                ULogger.Error("IsCurrentDeviceSupportTheIPA"+ex.Message);
            }
            return 0;
        }

        #endregion  

        #endregion//Custom Func

       
    }
}
