/*
 * Manages apps on a connected Android phone: it lists installed packages from the phone's XML
 * replies, backs an app up to the PC and uninstalls apps. Listing goes through the shared doc
 * field. RefreshAppList or GetNewsList loads an XML reply, and ResponseData turns its "app" nodes
 * into AppPakInfo items kept in applist. BackupApp downloads the APK into a hidden staging folder,
 * along with the app's data folder when it has root access. It then zips or moves the result into
 * the target folder and reports through BackupAction. Backup and uninstall work is queued through
 * ThreadService, keyed by the Mobile and its USB id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.IO.Compression;
using U.MobileTool;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using U.LoggerService;
using U.Thread;
using U.Tool;

namespace U.Mobile
{
    public class AndriodAppPakClass : AppPakClass
    {
        /// <summary>
        /// Holds the last parsed app list and is filled only by ResponseData. It is null until the
        /// first refresh, and each refresh replaces it rather than merging.
        /// </summary>
        List<AppPakInfo> applist;

        public AndriodAppPakClass(Mobile _mobile, string str)
            : base(_mobile,str)
        {
        }

        /// <summary>
        /// Serializes the uninstall jobs queued by Unload, so only one runs at a time per instance.
        /// </summary>
        object unloadLock = new object();

        /// <summary>
        /// Created on the first BackupApp and reused afterwards; DowDocFile relies on it already
        /// being set.
        /// </summary>
        MobileFileTool filetool;

        public override List<AppPakInfo> GetNewsList()
        {
            List<AppPakInfo> list = new List<AppPakInfo>();
            if (Mobile.IsConnection)
            {
                // Overwrites the shared doc, so a later ResponseData parses this reply. The list
                // is returned without touching applist, and it is empty when the phone is not
                // connected.
                doc = new XmlDocument();
                doc.LoadXml(Mobile.ConnectionMobile.SendData(CommandCodeEnum.GetApplist, null));
                foreach (XmlNode node in doc.SelectSingleNode("root/command_content"))
                {
                    if (node.Name == "app")
                        list.Add(new AppPakInfo(node, this.Mobile));
                }
            }
            return list;
        }

        public override void BackupApp(BackupAppCom com, delegateSendAction SendAction)
        {
            ThreadService<Mobile>.InstanceControl((ar) =>
            {
                // Wraps the caller's callback so it receives a whole percentage, always with 0 as
                // the second argument. For example, 512 of 2048 gives 25.
                delegateSendAction sendAction = (size, countsize) =>
                {
                    // The division is in doubles, so a zero countsize yields NaN or infinity rather
                    // than an exception; the cast result is then clamped below.
                    int intresult = (int)((size / countsize) * 100);
                    if (intresult <= 0)
                        intresult = 0;
                    if (SendAction != null)
                        SendAction(intresult, 0);
                };
                try
                {
                    if (filetool == null)
                        filetool = new AndriodMobileFileTool(Mobile as AndriodMobile);
                    // The staging folder is built at the root of the backup folder's drive, and is
                    // hidden so it stays out of the user's view.
                    string Apppath = Path.Combine(Path.GetPathRoot(Path.GetFullPath(com.Path)), "Nt");
                    if (!Directory.Exists(Apppath))
                    {
                        Directory.CreateDirectory(Apppath);
                        File.SetAttributes(Apppath, FileAttributes.Hidden);
                    }
                    // The first 4 hex characters of a new GUID name a per-backup subfolder, e.g.
                    // "3f9a", under the hidden "Nt" folder.
                    var guid = Guid.NewGuid();
                    string strguid = guid.ToString("N").Substring(0, 4);
                    Apppath = Path.Combine(Apppath, strguid);
                    if (!Directory.Exists(Apppath))
                    {
                        Directory.CreateDirectory(Apppath);
                        File.SetAttributes(Apppath, FileAttributes.Hidden);
                    }
                    // The APK is staged under the package name; only the APK-only path renames it
                    // to the app name when moving it out.
                    string filepath = Apppath + "\\" + com.ComPkgName + ".apk";
                    if (File.Exists(filepath))
                        File.Delete(filepath);

                    // count starts at 1 and becomes 2 before the retry, so the check passes and
                    // the retry path is "/data/app/<package>-2.apk".
                    int count = 1;
                    // Su() is asked only when IsDoc is set. With root, the backup is a zip of the
                    // staged APK plus the app's data folder. Every path through this branch
                    // returns, so the code from the APK-only download on runs only without IsDoc
                    // or without root.
                    if (com.IsDoc && filetool.Su())
                    {
                        if (!filetool.DowFile(com.Apkpath, filepath, sendAction))
                        {
                            count++;
                            if (count <= 2)
                            {
                                if (filetool.DowFile("/data/app/" + com.ComPkgName + "-" + count + ".apk", filepath, sendAction))
                                {
                                    // If the caller has set Cancel by this point, the staging
                                    // subfolder is deleted and no BackupAction is raised.
                                    if (!com.Cancel)
                                    {
                                        DowDocFile("/data/data/" + com.ComPkgName + "/", Apppath);
                                        // An older .npk for the package in the target folder is
                                        // removed before the new zip is written.
                                        if (File.Exists(com.Path + "\\" + com.ComPkgName + ".npk"))
                                            File.Delete(com.Path + "\\" + com.ComPkgName + ".npk");
                                        // The zip is named after AppName and holds the staging
                                        // subfolder's contents; PackFile removes that subfolder
                                        // once packing succeeds.
                                        PackFile(com.Path + "\\" + com.AppName + ".zip", Apppath, com.Path);
                                        if (BackupAction != null)
                                            BackupAction(1);
                                    }
                                    else
                                        Directory.Delete(Apppath, true);
                                }
                                else
                                {
                                    if (BackupAction != null)
                                        BackupAction(0);
                                }
                                return;
                            }
                        }
                        else
                        {
                            if (!com.Cancel)
                            {
                                if (File.Exists(com.Path + "\\" + com.ComPkgName + ".npk"))
                                    File.Delete(com.Path + "\\" + com.ComPkgName + ".npk");
                                DowDocFile("/data/data/" + com.ComPkgName + "/", Apppath);
                                try
                                {
                                    // app.xml holds only the package name as UTF-8 text. Errors
                                    // while writing it are swallowed, so packing still goes ahead.
                                    FileStream docstm = new FileStream(Apppath + "\\" + "app.xml", FileMode.Create, FileAccess.ReadWrite);
                                    byte[] buffer = Encoding.UTF8.GetBytes(com.ComPkgName);
                                    //将数据写入文件
                                    docstm.Write(buffer, 0, buffer.Length);
                                    //写入完成后关闭文件
                                    docstm.Close();
                                }
                                catch
                                {
                                }

                                PackFile(com.Path + "\\" + com.AppName + ".zip", Apppath, com.Path);
                                if (BackupAction != null)
                                    BackupAction(1);
                                return;
                            }
                            else
                            {
                                Directory.Delete(Apppath, true);
                                return;
                            }
                        }
                    }
                    // The APK-only path: the APK is fetched first from Apkpath, then from the "-2"
                    // path.
                    if (!filetool.DowFile(com.Apkpath, filepath, sendAction))
                    {
                        count++;
                        if (count <= 2)
                        {
                            if (filetool.DowFile("/data/app/" + com.ComPkgName + "-" + count + ".apk", filepath, sendAction))
                            {
                                if (!com.Cancel)
                                {
                                    if (File.Exists(com.Path + "\\" + com.AppName + ".apk"))
                                        File.Delete(com.Path + "\\" + com.AppName + ".apk");
                                    // Any existing "<AppName>.apk" in the target folder is
                                    // replaced, then the staging subfolder is removed; the hidden
                                    // "Nt" parent stays.
                                    File.Move(filepath, com.Path + "\\" + com.AppName + ".apk");
                                    Directory.Delete(Apppath, true);
                                    if (BackupAction != null)
                                        BackupAction(1);
                                }
                                else
                                    Directory.Delete(Apppath, true);
                            }
                            else
                            {
                                if (BackupAction != null)
                                    BackupAction(0);
                            }
                        }
                    }
                    else
                    {
                        if (!com.Cancel)
                        {
                            if (File.Exists(com.Path + "\\" + com.AppName + ".apk"))
                                File.Delete(com.Path + "\\" + com.AppName + ".apk");
                            File.Move(filepath, com.Path + "\\" + com.AppName + ".apk");
                            Directory.Delete(Apppath, true);
                            if (BackupAction != null)
                                BackupAction(1);
                        }
                        else
                            Directory.Delete(Apppath, true);
                    }
                }
                catch (SystemException ex)
                {
                    // Only SystemException is caught; it is logged and reported as a failure.
                    ULogger.Error("BackupApp" + ex.Message);
                    if (BackupAction != null)
                        BackupAction(0);
                }

            },Mobile,Mobile.UsbId);
            
        }

        /// <summary>
        /// Copies a phone folder tree into a local folder, recursing into subfolders. CurrentPath
        /// must end with "/" because names are appended directly. For example, "/data/data/com.x/"
        /// plus "files" gives "/data/data/com.x/files/" for the next level. Setting
        /// filetool.CurrentPath picks the folder that LoadFile lists.
        /// </summary>
        private void DowDocFile(string CurrentPath, string path)
        {
            filetool.CurrentPath = CurrentPath;
            var list = filetool.LoadFile();
            for (int ij = 0; ij < list.Count; ij++)
            {
                // Entries whose local path would resolve outside the folder, such as "..", or to
                // the folder itself, such as ".", are skipped.
                if (!IsInsideFolder(path, path + "\\" + list[ij].FileName))
                    continue;
                if (list[ij].FileType == MobileFileType.Folder)
                {
                    string file = path + "\\" + list[ij].FileName;
                    // A local folder that already exists is neither recreated nor descended into.
                    if (!Directory.Exists(file))
                    {
                        Directory.CreateDirectory(file);
                        DowDocFile(CurrentPath + list[ij].FileName + "/", file);
                    }
                }
                else
                {
                    string file = path + "\\" + list[ij].FileName;
                    // Each file is set to mode 0755 on the phone before it is downloaded, with no
                    // progress reporting.
                    filetool.ChmodFile(CurrentPath + list[ij].FileName , "0755");
                    filetool.DowFile(CurrentPath + list[ij].FileName, file, null);
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute and the folder gets exactly one trailing separator. So
        /// "C:\Nt\ab" does not match "C:\Nt\abc\x", and "C:\Nt\ab\..\x" (which is "C:\Nt\x") is
        /// rejected. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        #region Apk
        public override List<AppPakInfo> GetApkList()
        {
            // Returns applist as held, which is null before any ResponseData.
            return applist;
        }

        /// <summary>
        /// Deletes the staging folder only when UTool.PackFiles reports success, and swallows any
        /// delete error; on failure the folder is left on disk.
        /// </summary>
        void PackFile(string zipfile, string path, string topath)
        {
            if (UTool.PackFiles(zipfile, path))
            {
                try { Directory.Delete(path, true); }
                catch { }
            }
        }

        public override void RefreshAppList(string str)
        {
            // IsLoad blocks re-entry while a refresh runs; it is cleared however the refresh
            // ends, so a disconnected phone, an empty str or bad XML does not block later ones.
            if (!IsLoad)
            {
                IsLoad = true;
                try
                {
                    if (Mobile.IsConnection)
                    {
                        if (!string.IsNullOrEmpty(str))
                        {
                            doc = new XmlDocument();
                            doc.LoadXml(str);
                            ResponseData();
                        }
                    }
                }
                finally
                {
                    IsLoad = false;
                }

            }
        }

        public override void ResponseData()
        {
            applist = new List<AppPakInfo>();
            // Only the direct children of root/command_content named "app" become entries. If that
            // node is absent, SelectSingleNode returns null and the foreach throws.
            foreach (XmlNode node in doc.SelectSingleNode("root/command_content"))
            {
                if (node.Name == "app")
                    applist.Add(new AppPakInfo(node, this.Mobile));
            }
        }

        #endregion

        #region 删除应用
        public override void  Unload(AppPakInfo info)
        {
            // Same as the two-argument form, with no extra object passed to the event.
            Unload(info, null);
        }

        /// <summary>
        /// Uninstalls one app on the device thread, but only when ConnectionState is YesConnection.
        /// obj is passed unchanged into DeleteApkEventArgs, whose code is 1 on success and 0 on
        /// failure.
        /// </summary>
        public override void Unload(AppPakInfo info, object obj)
        {
            try
            {
                if (Mobile.ConnectionState == ConnectionStateEnum.YesConnection)
                {
                    ThreadService<Mobile>.InstanceControl(
                        ar =>
                        {
                            lock (unloadLock)
                            {
                                // The USB check runs again inside the queued job, right before the
                                // uninstall command is sent.
                                if (Mobile.ChecktheUSB())
                                {
                                    info.UnloadIng = true;
                                    info.State = AppPakState.Uninstalling;
                                    string output = AndriodTool.Instance().uninstallApk(Mobile.Formingmobile, info.ComPkgName);
                                    // Success means "Success" appears anywhere in the uninstall
                                    // output. Any other output is logged and the app's state
                                    // returns to Normal.
                                    if (output.IndexOf("Success") != -1)
                                    {
                                        info.UnloadIng = false;
                                        info.State = AppPakState.Uninstalled;
                                        // Only a successful uninstall removes the item from
                                        // Mobile.AppList.
                                        Mobile.AppList.Remove(info);
                                        OnDeleteApkevent(this, new DeleteApkEventArgs(info, 1, obj));
                                        if (DeleteSuccess != null)
                                            DeleteSuccess(info);
                                    }
                                    else
                                    {
                                        ULogger.Error("卸载失败" + info.ComPkgName + output);
                                        info.UnloadIng = false;
                                        info.State = AppPakState.Normal;
                                        OnDeleteApkevent(this, new DeleteApkEventArgs(info, 0, obj));
                                        if (DeleteFailure != null)
                                            DeleteFailure(info);
                                    }
                                }
                                else
                                {
                                    // When the phone is unplugged, the event reports 0 but
                                    // DeleteFailure is not called.
                                    ULogger.Error("卸载失败拔出");
                                    info.UnloadIng = false;
                                    info.State = AppPakState.Normal;
                                    OnDeleteApkevent(this, new DeleteApkEventArgs(info, 0, obj));
                                }
                            }
                        }, Mobile, Mobile.UsbId);
                }
                else
                {
                    // When not connected, DeleteFailure is called directly on the caller's thread,
                    // without queuing.
                    DeleteFailure(info);
                }
            }
            catch (SystemException ex)
            {
                ULogger.Debug("Unload" + ex.Message);
            }
        }

        /// <summary>
        /// Uninstalls each package named by a key of Applist, in turn, on the device thread; the
        /// values are not read. Each result goes to DeleteSuccess or DeleteFailure with the
        /// AppPakInfo from SelectInfo. AllDelete(0) follows the loop, only when the dictionary was
        /// not empty. Unlike Unload, this changes neither app states nor Mobile.AppList.
        /// </summary>
        public override void UnloadingApk(Dictionary<string, string> Applist)
        {
            if (Mobile.IsConnection)
            {
                ThreadService<Mobile>.InstanceControl(ar =>
                {
                    if (Applist.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> kvp in Applist)
                        {
                            string output = AndriodTool.Instance().uninstallApk(Mobile.Formingmobile, kvp.Key);
                            if (output.IndexOf("Success") != -1)
                            {
                                if (DeleteSuccess != null)
                                    DeleteSuccess(SelectInfo(kvp.Key));
                            }
                            else if (DeleteFailure != null)
                                DeleteFailure(SelectInfo(kvp.Key));
                        }
                        if (AllDelete != null)
                            AllDelete(0);
                    }
                },Mobile,Mobile.UsbId);
            }
        }

        #endregion
    }
}
