/*
 * Installs an application package on a connected Android phone and reports progress and outcome
 * through an InstalInfo. Instal picks a branch by file name. A plain .apk goes straight to
 * AndriodTool.installationApk. A .ntpk or .zip is unpacked into a hidden folder on the package's
 * drive, its first top-level .apk is installed, and the other unpacked files are pushed to the
 * device through SendDocFile using the lazily created filetool. The result string then leads
 * either to shared success logging or to a failure path that may switch the install location or
 * uninstall, then call Instal once more, before InstalEnd closes the task.
 */
using System;
using U.MobileTool;
using U.Tool;
using U.Tool.SysWebServices;
using U.Program;
using UploadDataEngine.WebReference;
using System.IO;

namespace U.Mobile
{
   /// <summary>
   /// Android installer used through the InstalRrank base, whose constructor receives the Mobile
   /// that the methods here read for ApkPosition, Sdpath, Formingmobile and the USB check.
   /// </summary>
   public class AndriodInstalRrank:InstalRrank
    {
       /// <summary>
       /// Null until the first successful .ntpk or .zip install creates it, then reused by later
       /// installs on this object. SendDocFile uses it without a null check, so it must be set
       /// before that call.
       /// </summary>
       private MobileFileTool filetool;
       public AndriodInstalRrank(Mobile _mobile):base(_mobile)
        {
        }

         /// <summary>
         /// Copies the local folder oldpath to the device folder path, recreating subfolders and
         /// joining names with '/'. Entries with an .apk extension are skipped, because the package
         /// itself is installed rather than copied. The USB check runs again at every level of
         /// recursion, so nothing more is copied once the phone is gone. A SystemException ends the
         /// copy of the current folder and is only logged; the calling level then goes on with its
         /// next entry.
         /// </summary>
         private void SendDocFile(string path, string oldpath)
        {
            try
            {

                if (Mobile.ChecktheUSB())
                {
                    DirectoryInfo dir = new DirectoryInfo(oldpath);
                    if (dir != null)
                    {
                        FileSystemInfo[] files = dir.GetFileSystemInfos();

                        for (int i = 0; i < files.Length; i++)
                        {
                            // GetExtension also works on folder names, so a folder whose name ends
                            // in .apk is skipped too.
                            if (Path.GetExtension(files[i].Name).ToLower() != ".apk")
                            {
                                if (files[i] is DirectoryInfo)
                                {
                                    // The device folder is made before recursing so the files
                                    // pushed into it have a parent.
                                    filetool.CreateDirectory(path + "/" + files[i].Name);
                                    SendDocFile(path + "/" + files[i].Name, files[i].FullName);
                                }

                                else
                                {

                                    // No progress callback is passed, so these extra files do not
                                    // move SetupValue.
                                    filetool.SendFile(files[i].FullName, path + "/" + files[i].Name, null);

                                }
                            }
                        }
                    }
                }

            }
            catch (SystemException ex)
            {
                U.LoggerService.ULogger.Error("SendDocFile" + ex.Message);
            }
        }

        /// <summary>
        /// Installs info.FileName and drives info.State and info.SetupValue, and sets FailureText
        /// on failure. It calls itself once with IsRetry set to retry after a location switch or an
        /// uninstall, and calls InstalEnd on the paths that finish.
        /// </summary>
        public override void Instal(InstalInfo info)
        {

            // installationApk replaces an installed package while replace is true. It is false only
            // when the phone reports a storage position other than Both; an Export task or an
            // unknown position keeps it true.
            bool replace = true;
            // This check matters only on the first call. The state is set to Installing below, so
            // a retry always derives replace from ApkPosition.
            if (info.State == InstallationState.Export)
            {
                replace = true;
            }
            else
            {
                if (Mobile.ApkPosition != null)
                {

                    if (Mobile.ApkPosition !=ApkLoc.Both)
                    {
                        replace = false;
                    }
                }
            }
            // Set only after replace is decided, because that decision reads the incoming state.
            info.State = InstallationState.Installing;
            // Device path the package is pushed to before installing. GetInstallLoc follows the
            // same ApkPosition rule as replace.
            string fileloc = GetInstallLoc(info.FileName);
            // Running byte total for the progress callback. Each Instal call, a retry included,
            // starts again from 0.
            double loadsendsize = 0;
            delegateSendAction progress = null;
            // The callback adds size to the running total and truncates total/countsize*100 to an
            // int. For example, chunks of 512 and then 512 of 2048 give 25 and then 50. Negative
            // results clamp to 0 and there is no upper clamp. Reaching 100 marks the package
            // Loaded before the install result is known.
            progress = (size, countsize) =>
            {
                if (info != null)
                {
                    loadsendsize += size;
                    int percentage = (int)(loadsendsize / countsize * 100);
                    if (percentage <= 0)
                    {
                        percentage = 0;
                    }
                    info.SetupValue = percentage;
                    if (info.SetupValue >= 100)
                    {
                        info.State = InstallationState.Loaded;
                    }
                }

            };
            string instal = string.Empty;
            // The .apk test looks at the lower-cased extension. The later tests search the whole
            // file name and are case-sensitive. The first match wins, so a.ntpk.zip takes the
            // .ntpk branch.
            if (Path.GetExtension(info.FileName).ToLower().IndexOf(".apk") != -1)
            {
                // The returned string is what every check below reads. fileloc is the device-side
                // copy, and replace lets an installed package be replaced.
                instal = AndriodTool.Instance().installationApk(this.Mobile.Formingmobile, info.FileName, fileloc, replace, progress);

            }
            else if (Path.GetFileName(info.FileName).IndexOf(".ntpk") != -1)
            {
                // Unpacks under a hidden Nt folder at the root of the package's drive, in a
                // subfolder named by the first 4 hex digits of a new GUID, so separate calls
                // normally unpack into separate folders. The hidden attribute is set only when Nt
                // itself is first created.
                string unpackFolder = Path.Combine(Path.GetPathRoot(info.FileName), "Nt");
                if (!Directory.Exists(unpackFolder))
                {
                    Directory.CreateDirectory(unpackFolder);
                    File.SetAttributes(unpackFolder, FileAttributes.Hidden);
                }
                string guid = System.Guid.NewGuid().ToString("N").Substring(0, 4);

                unpackFolder = Path.Combine(unpackFolder, guid);

                // Only top-level files of the extracted content are searched for the .apk below.
                UTool.UnZip(info.FileName, unpackFolder, "");
                SoftwareInfo software = null;
                // Only the first top-level file whose name contains .apk is installed. With none,
                // instal stays empty and the call ends as a failure.
                foreach (String filname in Directory.GetFiles(unpackFolder))
                {
                    if (Path.GetFileName(filname).IndexOf(".apk") != -1)
                    {
                        instal = AndriodTool.Instance().installationApk(this.Mobile.Formingmobile, filname, fileloc, replace, progress);
                        // Parsed only for its package name, which picks the device data folder the
                        // extra files go to.
                        software = U.Program.SoftwareLibrary.Instance(U.Program.SoftwareTypeEnum.Android).LoadFile(filname);
                        break;
                    }
                }
                // On success the other unpacked files are copied into /data/data/<package>/, but
                // only when package info was parsed and filetool.Su() returns true. Otherwise the
                // copy is skipped and the install still counts as OK.
                if (instal.IndexOf("Success") != -1)
                {
                    if (filetool == null)
                    {
                        filetool = new AndriodMobileFileTool(this.Mobile as AndriodMobile);
                    }
                    if (software != null)
                    {
                        if (filetool.Su())
                        {

                            // CurrentPath is set first, and the same path is then passed as the
                            // root of the copy.
                            filetool.CurrentPath = "/data/data/" + software.ComPkgName + "/";
                            SendDocFile(filetool.CurrentPath, unpackFolder);
                        }
                    }
                    // The shared Success check after the branches also runs for this result, so
                    // the task is counted and logged there as well.
                    info.State = InstallationState.OK;
                    info.IsFor = false;
                }
                // The unpack folder is removed whether the install succeeded or not.
                Directory.Delete(unpackFolder, true);
            }
            else if (Path.GetFileName(info.FileName).IndexOf(".zip") != -1)
            {

                // Unlike the .ntpk branch, the GUID subfolder itself is created here; as there,
                // it is removed after use.
                string unpackFolder = Path.Combine(Path.GetPathRoot(info.FileName), "Nt");
                string guid = System.Guid.NewGuid().ToString("N").Substring(0, 4);

                unpackFolder = Path.Combine(unpackFolder, guid);

                if (!Directory.Exists(unpackFolder))
                {
                    Directory.CreateDirectory(unpackFolder);
                    File.SetAttributes(unpackFolder, FileAttributes.Hidden);
                }
                // Extracts into the folder just created; as in the .ntpk branch, only top-level
                // files are searched for the .apk.
                UTool.UnZip(info.FileName, unpackFolder, "");
                foreach (String filname in Directory.GetFiles(unpackFolder))
                {
                    if (Path.GetFileName(filname).IndexOf(".apk") != -1)
                    {
                        instal = AndriodTool.Instance().installationApk(this.Mobile.Formingmobile, filname, fileloc, replace, progress);

                        break;
                    }
                }
                if (instal.IndexOf("Success") != -1)
                {

                    if (filetool == null)
                    {
                        filetool = new AndriodMobileFileTool(this.Mobile as AndriodMobile);
                    }

                    AndriodMobile mobile = this.Mobile as AndriodMobile;

                    // The extra files go to the root of the SD card path only when the phone
                    // reports a card and a non-empty Sdpath. Otherwise only the apk is installed.
                    if (mobile.IsCard && !string.IsNullOrEmpty(mobile.Sdpath))
                    {
                        filetool.CurrentPath = mobile.Sdpath;
                        SendDocFile(filetool.CurrentPath, unpackFolder);
                    }

                    info.State = InstallationState.OK;
                    info.IsFor = false;
                    // The shared Success check below also runs for this result and calls this
                    // again.
                    AppInstalTaskTool.Instance(this.Mobile);
                }
                Directory.Delete(unpackFolder, true);


            }
            else if (Path.GetFileName(info.FileName).IndexOf(".ipa") != -1)
            {
                // An iOS package cannot be installed here. The task ends with a failure message
                // and returns without calling InstalEnd, unlike the other endings.
                info.FailureText = "请连接您的苹果手机";
                info.State = InstallationState.No;
                info.IsFor = false;
                return;
            }

            // installationApk returns "Success" or the bare INSTALL_ code of the failure.
            if (instal.IndexOf("Success") != -1)
            {
                info.State = InstallationState.OK;
                info.IsFor = false;
                AppInstalTaskTool.Instance(this.Mobile);
                // Builds a store log entry from the current user, the phone's IMEI, system version
                // and brand, and the task name and download source. Both task values come from
                // info.ChangeObj read as an AppInstalTaskInfo.
                StoresLogInfo storesLog = new StoresLogInfo() { LogLevel = 1, LogContent = UsersTool.Instance().User.real_name + "为手机" + this.Mobile.Imei + "安装了" + (info.ChangeObj as AppInstalTaskInfo).TaskName + "应用", LogImei = this.Mobile.Imei, LogNumber = "", AppId = (info.ChangeObj as AppInstalTaskInfo).DowSource, LogType = "安装应用" };
                // Replaces the empty LogNumber from the initializer with the phone number.
                storesLog.LogNumber = this.Mobile.Mobilephone;
                storesLog.StoresId = UsersTool.Instance().User.departmentid;
                storesLog.UserId = UsersTool.Instance().User.id;
                storesLog.LogAndroid = this.Mobile.SystemVersion;
                storesLog.LogModel = this.Mobile.BrandName;
                U.LoggerService.StoresLogTool.Create(storesLog);
            }
            else
            {

                // A failure with the phone unplugged ends at once with its own message, before any
                // retry is tried.
                if (!Mobile.ChecktheUSB())
                {
                    info.IsFor = false;
                    info.FailureText = "手机已拔出";
                    info.State = InstallationState.No;
                    InstalEnd(info);
                    return;
                }

                // IsRetry marks the single allowed retry. The first failure may switch location or
                // uninstall and call Instal again; a second failure reaches the message table
                // below.
                if (!info.IsRetry)
                {
                    // Location-related codes save the current position in LastLoc and switch Phone
                    // to Sd, or Both or Sd to Phone, then retry. The retry recomputes replace and
                    // the push path from ApkPosition. A null ApkPosition matches none of the three
                    // and retries without a switch.
                    if (instal.IndexOf("INSTALL_FAILED_MEDIA_UNAVAILABLE") != -1 || instal.IndexOf("INSTALL_FAILED_INVALID_INSTALL_LOCATION") != -1 || instal.IndexOf("INSTALL_FAILED_INVALID_APK") != -1 || instal.IndexOf("INSTALL_FAILED_INSUFFICIENT_STORAGE") != -1 || instal.IndexOf("INSTALL_FAILED_INVALID_URI") != -1)
                    {
                        info.LastLoc = this.Mobile.ApkPosition;
                      

                        if (Mobile.ApkPosition == U.MobileTool.ApkLoc.Phone)
                        {

                            Mobile.SetApkLoc(U.MobileTool.ApkLoc.Sd);
                        }
                        else if (Mobile.ApkPosition == U.MobileTool.ApkLoc.Both)
                        {
                            Mobile.SetApkLoc(U.MobileTool.ApkLoc.Phone);
                        }
                        else if (Mobile.ApkPosition == U.MobileTool.ApkLoc.Sd)
                        {
                            Mobile.SetApkLoc(U.MobileTool.ApkLoc.Phone);

                        }
                        // Set before the nested call so that a failure inside it takes the else
                        // branch and cannot retry again.
                        info.IsRetry = true;
                        Instal(info);
                        return;
                    }
                    else if (instal.IndexOf("INSTALL_PARSE_FAILED_INCONSISTENT_CERTIFICATES") != -1)
                    {
                        // The installed package named by GetApkName for info.FileName is
                        // uninstalled, then the install is repeated once.
                        string name = AndriodTool.Instance().GetApkName(info.FileName);
                        AndriodTool.Instance().uninstallApk(this.Mobile.Formingmobile, name);
                        info.IsRetry = true;
                        Instal(info);
                        return;
                    }
                    else if (instal.IndexOf("INSTALL_FAILED_UPDATE_INCOMPATIBLE") != -1)
                    {
                        // Handled like a certificate mismatch: uninstall, then retry once.
                        string name = AndriodTool.Instance().GetApkName(info.FileName);
                        AndriodTool.Instance().uninstallApk(this.Mobile.Formingmobile, name);
                        info.IsRetry = true;
                        Instal(info);
                        return;
                    }
                    else if (instal.IndexOf("INSTALL_FAILED_ALREADY_EXISTS") != -1)
                    {

                        // Handled the same way: uninstall the existing package, then retry once.
                        string name = AndriodTool.Instance().GetApkName(info.FileName);
                        AndriodTool.Instance().uninstallApk(this.Mobile.Formingmobile, name);
                        info.IsRetry = true;
                        Instal(info);
                        return;
                    }

                }
                else
                {
                    // On the second failure the position saved before the switch is restored,
                    // unless the failure is MEDIA_UNAVAILABLE. A successful retry keeps the
                    // switched position, because LastLoc is read only here.
                    if (info.LastLoc != null)
                    {
                        if (instal.IndexOf("INSTALL_FAILED_MEDIA_UNAVAILABLE") == -1)
                        {
                            this.Mobile.SetApkLoc(info.LastLoc.Value);

                        }
                    }
                    // An empty result means installationApk returned no code; it gets its own
                    // message, as does each listed code below.
                    if (instal == "")
                    {

                        info.FailureText = "安装超时或手机被拔出，请查看设备";
                    }
                    else
                        if (instal.IndexOf("INSTALL_FAILED_INSUFFICIENT_STORAGE") != -1)
                        {
                            // Matched by substring, like the retry checks. The codes after it must
                            // equal instal exactly, so a result with extra text falls through to
                            // the last, generic message.
                            info.FailureText = "发现手机内存不足";
                        }
                        else
                            if (instal.IndexOf("INSTALL_PARSE_FAILED_INCONSISTENT_CERTIFICATES") != -1 && AndriodTool.Instance().uninstallApk(this.Mobile.Formingmobile, AndriodTool.Instance().GetApkName(info.FileName)).IndexOf("Success") != -1)
                            {
                                // A certificate mismatch on the retry still uninstalls and
                                // installs again, with IsRetry already true, when the uninstall
                                // removed a package; one it cannot clear takes its message below.
                                info.IsRetry = true;
                                Instal(info);
                                return;
                            }
                            else
                                if (instal == "INSTALL_FAILED_INVALID_APK")
                                {
                                    info.FailureText = "无效的应用";
                                }
                                else
                                    if (instal == "INSTALL_FAILED_INVALID_URI")
                                    {
                                        info.FailureText = "无效的链接";
                                    }
                                    else
                                        if (instal == "INSTALL_FAILED_DUPLICATE_PACKAGE")
                                        {

                                            info.FailureText = "已存在同名程序";
                                        }
                                        else
                                            if (instal == "INSTALL_FAILED_NO_SHARED_USER")
                                            {
                                                info.FailureText = "共享用户不存在";
                                            }
                                            else
                                                if (instal == "INSTALL_FAILED_UPDATE_INCOMPATIBLE")
                                                {
                                                    info.FailureText = "更新不兼容";
                                                }
                                                else
                                                    if (instal == "INSTALL_FAILED_SHARED_USER_INCOMPATIBLE")
                                                    {
                                                        info.FailureText = "共享用户不兼容";
                                                    }
                                                    else
                                                        if (instal == "INSTALL_FAILED_MISSING_SHARED_LIBRARY")
                                                        {
                                                            info.FailureText = "共享库已丢失";
                                                        }
                                                        else
                                                            if (instal == "INSTALL_FAILED_REPLACE_COULDNT_DELETE")
                                                            {
                                                                info.FailureText = "替换时无法删除";
                                                            }
                                                            else
                                                                if (instal == "INSTALL_FAILED_DEXOPT")
                                                                {
                                                                    info.FailureText = "空间不足或验证失败 ";
                                                                }
                                                                else
                                                                    if (instal == "INSTALL_FAILED_OLDER_SDK")
                                                                    {
                                                                        info.FailureText = "系统版本过旧 ";
                                                                    }
                                                                    else
                                                                        if (instal == "INSTALL_FAILED_CONFLICTING_PROVIDER")
                                                                        {
                                                                            info.FailureText = "存在同名的内容提供者 ";
                                                                        }
                                                                        else
                                                                            if (instal == "INSTALL_FAILED_NEWER_SDK")
                                                                            {
                                                                                info.FailureText = "系统版本过新 ";
                                                                            }
                                                                            else
                                                                                if (instal == "INSTALL_FAILED_TEST_ONLY")
                                                                                {
                                                                                    info.FailureText = "调用者不被允许测试的测试程序";
                                                                                }
                                                                                else
                                                                                    if (instal == "INSTALL_FAILED_CPU_ABI_INCOMPATIBLE")
                                                                                    {
                                                                                        info.FailureText = "包含的本机代码不兼容CPU_ABI";
                                                                                    }
                                                                                    else
                                                                                        if (instal == "INSTALL_FAILED_MISSING_FEATURE")
                                                                                        {
                                                                                            info.FailureText = "使用了一个无效的特性";
                                                                                        }
                                                                                        else
                                                                                            if (instal == "INSTALL_FAILED_CONTAINER_ERROR")
                                                                                            {
                                                                                                info.FailureText = "SD卡访问失败";
                                                                                            }
                                                                                            else
                                                                                                if (instal == "INSTALL_FAILED_INVALID_INSTALL_LOCATION")
                                                                                                {
                                                                                                    info.FailureText = "无效的安装路径";
                                                                                                }
                                                                                                else
                                                                                                    if (instal == "INSTALL_FAILED_MEDIA_UNAVAILABLE")
                                                                                                    {
                                                                                                        info.FailureText = "SD卡不可用";
                                                                                                    }
                                                                                                    else
                                                                                                        if (instal == "INSTALL_FAILED_VERIFICATION_TIMEOUT")
                                                                                                        {
                                                                                                            info.FailureText = "验证超时";
                                                                                                        }
                                                                                                        else
                                                                                                            if (instal == "INSTALL_FAILED_VERIFICATION_FAILURE")
                                                                                                            {
                                                                                                                info.FailureText = "验证失败";
                                                                                                            }
                                                                                                            else
                                                                                                                if (instal == "INSTALL_FAILED_PACKAGE_CHANGED")
                                                                                                                {
                                                                                                                    info.FailureText = "预期的应用被改变";
                                                                                                                }
                                                                                                                else
                                                                                                                    if (instal == "INSTALL_PARSE_FAILED_NOT_APK")
                                                                                                                    {
                                                                                                                        info.FailureText = "解析失败，不是有效的文件";
                                                                                                                    }
                                                                                                                    else
                                                                                                                        if (instal == "INSTALL_PARSE_FAILED_BAD_MANIFEST")
                                                                                                                        {
                                                                                                                            info.FailureText = "解析失败，无法提取Manifest";
                                                                                                                        }
                                                                                                                        else
                                                                                                                            if (instal == "INSTALL_PARSE_FAILED_UNEXPECTED_EXCEPTION")
                                                                                                                            {
                                                                                                                                info.FailureText = "解析失败，无法预期的异常";
                                                                                                                            }
                                                                                                                            else
                                                                                                                                if (instal == "INSTALL_PARSE_FAILED_NO_CERTIFICATES")
                                                                                                                                {
                                                                                                                                    info.FailureText = "解析失败，找不到证书";
                                                                                                                                }
                                                                                                                                else
                                                                                                                                    if (instal == "INSTALL_PARSE_FAILED_INCONSISTENT_CERTIFICATES")
                                                                                                                                    {
                                                                                                                                        info.FailureText = "解析失败，证书不一致";
                                                                                                                                    }
                                                                                                                                    else
                                                                                                                                        if (instal == "INSTALL_PARSE_FAILED_CERTIFICATE_ENCODING")
                                                                                                                                        {
                                                                                                                                            info.FailureText = "解析失败，证书编码异常";
                                                                                                                                        }
                                                                                                                                        else
                                                                                                                                            if (instal == "INSTALL_PARSE_FAILED_BAD_PACKAGE_NAME")
                                                                                                                                            {
                                                                                                                                                info.FailureText = "解析失败，manifest中的包名错误或丢失 ";
                                                                                                                                            }
                                                                                                                                            else
                                                                                                                                                if (instal == "INSTALL_PARSE_FAILED_BAD_SHARED_USER_ID")
                                                                                                                                                {
                                                                                                                                                    info.FailureText = "解析失败，manifest中的共享用户错误 ";
                                                                                                                                                }
                                                                                                                                                else
                                                                                                                                                    if (instal == "INSTALL_CANCELED_BY_USER")
                                                                                                                                                    {

                                                                                                                                                        info.FailureText = "安装失败，请在手机端点确定安装";
                                                                                                                                                    }
                                                                                                                                                    else
                                                                                                                                                    {
                                                                                                                                                        // Default message for any code not listed above.
                                                                                                                                                        info.FailureText = "手机内存不足，或APP应用错误";
                                                                                                                                                    }







                }

                // Reached on a second failure, and also on a first failure whose code matches none
                // of the retry cases. In that case FailureText is not set here.
                info.IsFor = false;
                info.State = InstallationState.No;

            }


            // Reached on success and on failures that did not return early. The unplugged path
            // calls InstalEnd itself, and each retry path leaves ending the task to the nested
            // call.
            InstalEnd(info);

        }

     

        /// <summary>
        /// Builds the device path the package is pushed to, using a name from
        /// UpFileLoad.GenerateFilename with the package's extension. An unknown position, or any
        /// position but Both, uses /data/local/tmp/. Both uses Sdpath followed by tmp/, so Sdpath
        /// must end with a separator: an Sdpath of /sdcard/ gives /sdcard/tmp/&lt;generated
        /// name&gt;.
        /// </summary>
        private string GetInstallLoc(string FileName)
        {
            string loc = UpFileLoad.GenerateFilename(Path.GetExtension(FileName));

            if (Mobile.ApkPosition == null)
            {
                loc = string.Format("/data/local/tmp/{0}", loc);
            }
            else
            {
                if (Mobile.ApkPosition != ApkLoc.Both)
                {
                    loc = string.Format("/data/local/tmp/{0}", loc);
                }
                else
                {
                    loc = string.Format("{0}tmp/{1}", Mobile.Sdpath, loc);
                }
            }

            return loc;
        }
    }
}
