/*
 * Checks for and installs program updates. The constructor reads the local version from the XML
 * file named by the VersionUri setting. checkUpdate then loads the newer versions from AppModule
 * by the local version level. Update downloads the first package, and each DownLoadedTask call
 * unzips the finished package into the working directory and starts the next one, so the packages
 * are applied in list order. Progress, version-name and finish callbacks must be set through the
 * write-only properties before Update runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using MelraFen.Updated;
using ICSharpCode.SharpZipLib.Zip;
using System.Configuration;

namespace MelraFen
{
    //
    // 摘要:
    //     版本更新
    public class VersionUp
    {
        #region 线程

        Action<int> updataValueChanged;
        Action<string> newUpdataAction;
        Action updataEndAllAction;

        /// <summary>
        /// Position in newVersionList of the package now downloading. Update resets it to zero and
        /// DownLoadedTask moves it forward one step per finished download.
        /// </summary>
        int DownIndex;

        //
        // 摘要:
        //     获取网络上是否有最新版本
        private bool isUpdate = false;

        //
        // 摘要:
        //     本地版本信息
        private VersionInfo oldVersion = new VersionInfo();
        public VersionInfo OldVersion { get { return oldVersion; } }

        //
        // 摘要:
        //     待升级的版本信息
        private List<VersionInfo> newVersionList = new List<VersionInfo>();
        public List<VersionInfo> NewVersionList { get { return newVersionList; } }


        public Action<int> UpdataValueChanged { set { updataValueChanged = value; } }

        public Action<string> NewUpdataAction { set { newUpdataAction = value; } }

        public Action UpdataEndAllAction { set { updataEndAllAction = value; } }
        #endregion

        AppModule module = new AppModule();

        public VersionUp()
        {
            try
            {

                //加载
                oldVersion = new VersionInfo();

                var path = ConfigurationManager.AppSettings["VersionUri"];

                XmlDocument versionDocument = new XmlDocument();
                versionDocument.Load(path);
                XmlNode versionNode = versionDocument.SelectSingleNode("Version");

                // The Version node's children are read by position, not by name: id, name, level,
                // then file. Reordering the XML would put values in the wrong fields or make
                // Convert.ToInt32 fail.
                oldVersion.VersionId = Convert.ToInt32(versionNode.ChildNodes[0].InnerText);
                oldVersion.VersionName = versionNode.ChildNodes[1].InnerText;
                oldVersion.VersionLeve = Convert.ToInt32(versionNode.ChildNodes[2].InnerText);
                oldVersion.VersionFile = versionNode.ChildNodes[3].InnerText;
            }
            catch
            {
                // Any failure here is replaced by this generic message and the original exception
                // is discarded. This includes a missing setting, a missing file, a missing node or
                // a non-numeric value.
                throw new Exception("加载版本信息错误!");
            }
        }

        public void Update()
        {
            try
            {
                // checkUpdate must run first. With an empty list, Update returns without calling
                // any callback, not even the finish action.
                if (newVersionList.Count == 0) return;
                DownIndex = 0;

                if (newUpdataAction != null) newUpdataAction(newVersionList[0].VersionName);

                DownloadEventArgs e = new DownloadEventArgs();
                e.DowName = newVersionList[DownIndex].VersionName;
                e.DowImg = string.Empty;
                // The URL is the UpdateServer setting joined directly to VersionFile, with no
                // separator added, so one of the two must supply the slash.
                e.DowUrl = ConfigurationManager.AppSettings["UpdateServer"] + newVersionList[0].VersionFile;
                // The local name keeps only the text after the last slash. For example, a URL
                // ending in "/pkg/v5.zip" is saved as "Dome\v5.zip", relative to the working
                // directory.
                e.DowFileName = "Dome\\" + e.DowUrl.Substring(e.DowUrl.LastIndexOf("/") + 1);
                e.DowTypeId = 3;

                DownLoad dow = new DownLoad();
                dow.DownloadInfo = e;
                dow.Start(null, DownLoadingTask, DownLoadedTask, null);

            }
            catch
            {
                throw new Exception("更新出现错误，网络连接失败！");
            }
        }

        public void DownLoadingTask(object o, DownloadEventArgs info)
        {
            if (updataValueChanged != null) updataValueChanged(info.DowPerCent);
        }


        /// <summary>
        /// Runs when a download reports completion. It extracts that package, then either chains
        /// the next download or signals the end. Example with three versions: the index goes 0 to 1
        /// to 2, and at 2 the test 2 &lt; 2 fails, so updataEndAllAction fires.
        /// </summary>
        public void DownLoadedTask(DownloadEventArgs info)
        {
            // Extracts with an empty password. The zip entries overwrite files in the current
            // working directory.
            UnZip(info.DowFileName, Environment.CurrentDirectory, "");
            if (DownIndex < newVersionList.Count - 1)
            {
                DownIndex++;
                if (newUpdataAction != null) newUpdataAction(newVersionList[DownIndex].VersionName);

                DownloadEventArgs e = new DownloadEventArgs();
                e.DowName = newVersionList[DownIndex].VersionName;
                e.DowImg = string.Empty;
                e.DowUrl = ConfigurationManager.AppSettings["UpdateServer"] + newVersionList[DownIndex].VersionFile;
                e.DowFileName = "Dome\\" + e.DowUrl.Substring(e.DowUrl.LastIndexOf("/") + 1);

                DownLoad dow = new DownLoad();
                dow.DownloadInfo = e;
                dow.Start(null, DownLoadingTask, DownLoadedTask, null);
            }
            else
            {
                if (updataEndAllAction != null) updataEndAllAction();
            }
        }


        public bool checkUpdate()
        {
            try
            {
                //加载新版本信息
                newVersionList = module.VersionSelectNews(oldVersion.VersionLeve).ToList();

                if (newVersionList.Count > 0)
                {
                    // isUpdate is only written here, and the same value is returned to the caller.
                    isUpdate = true;
                }
                else
                {
                    isUpdate = false;
                }

                return isUpdate;
            }
            catch
            {
                throw new Exception("读取最新版本号出现错误，请确认网络连接无误后重试！");
            }
        }


        private void UnZip(string FileToUpZip, string ZipedFolder, string Password)
        {
            // A missing archive is skipped silently, and DownLoadedTask still continues with the
            // next version.
            if (!File.Exists(FileToUpZip))
            {
                return;
            }
            if (!System.IO.Directory.Exists(ZipedFolder))
            {
                System.IO.Directory.CreateDirectory(ZipedFolder);
            }
            string rootPath = Path.GetFullPath(ZipedFolder);
            // The trailing separator keeps the prefix check at 192 from also accepting a sibling
            // folder. For example, root "C:\app" would otherwise match "C:\app2\x".
            if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                rootPath += Path.DirectorySeparatorChar;
            }
            ZipInputStream s = null;
            ZipEntry theEntry = null;
            string fileName;
            FileStream streamWriter = null;
            try
            {
                s = new ZipInputStream(File.OpenRead(FileToUpZip));
                s.Password = Password;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    try
                    {
                        if (theEntry.Name != String.Empty)
                        {
                            fileName = Path.Combine(ZipedFolder, theEntry.Name);
                            string fullPath = Path.GetFullPath(fileName);
                            // Any entry whose resolved path falls outside the target folder, for
                            // example a name containing "..\", is skipped and not written.
                            if (!fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            // Entry names ending in a slash are directories. They are created and
                            // have no data to copy.
                            if (fileName.EndsWith("/") || fileName.EndsWith("\\"))//是文件夹
                            {
                                System.IO.Directory.CreateDirectory(fileName);
                                continue;
                            }
                            // Parent folders are created first, because File.Create fails when the
                            // directory does not exist.
                            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                            streamWriter = File.Create(fileName);
                            int size = 2048;
                            byte[] data = new byte[2048];
                            while (true)
                            {
                                // Read returns 0 at the end of the current entry, which ends the
                                // copy loop for that file.
                                size = s.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            streamWriter.Close();
                            streamWriter = null;
                        }
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            finally
            {
                // The writer is only non-null here if an exception interrupted a copy. Closing it
                // releases the partly written file.
                if (streamWriter != null)
                {
                    streamWriter.Close();
                    streamWriter = null;
                }
                if (theEntry != null)
                {
                    theEntry = null;
                }
                if (s != null)
                {
                    s.Close();
                    s = null;
                }
                GC.Collect();
                GC.Collect(1);
            }
        }
    }
}
