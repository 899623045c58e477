/*
 * Keeps the list of app install tasks for one device and drives each through download, queueing
 * and installation. Tasks come from saved downloads at load, from server downloads opened by
 * source id, or from local files with source 0. Each task is matched to its download by DowSource,
 * and for deletes and pauses by name. At most three downloads run at once: TryToOpen promotes
 * queued tasks whenever a slot may have freed. A finished download's callback marks its task 等待安装
 * and hands the file to the device installer, and SuspendedAll pauses everything, drops local
 * tasks and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using U.Download;
using U.MobileTool;
using U.Thread;
using System.IO;
using System.Security.Cryptography;
using U.LoggerService;

namespace U.Mobile
{
    public class AppInstalTaskTool
    {
        #region 必备方法及属性
        /// <summary>
        /// One shared instance: Instance creates it on the first call and afterwards only swaps in
        /// the given device, so the task list and download tool carry over to the new device.
        /// </summary>
        private static AppInstalTaskTool _AppInstalTaskTool = null;
        /// <summary>
        /// Raised with each task newly added to TaskList, from both CreatLocalTask and
        /// ConversionDownType.
        /// </summary>
        public Action<AppInstalTaskInfo> NewsTask;
        public Mobile mobile = null;
        private AppDownloadTool DownloadTool = null;
        private List<AppInstalTaskInfo> taskList = null;
        public static AppInstalTaskTool Instance(Mobile _mobile)
        {
            if (_AppInstalTaskTool == null)
            {
                _AppInstalTaskTool = new AppInstalTaskTool(_mobile);
            }
            else
            {
                _AppInstalTaskTool.mobile = _mobile;
            }
            return _AppInstalTaskTool;
        }
        public AppInstalTaskTool(Mobile _mobile)
        {
            mobile = _mobile;
            if (DownloadTool == null)
            {
                DownloadTool = new AppDownloadTool();
            }
        }
        /// <summary>
        /// Created lazily on first read, so the getter never returns null, even after null has been
        /// assigned.
        /// </summary>
        public List<AppInstalTaskInfo> TaskList
        {
            get
            {
                if (taskList == null)
                {
                    taskList = new List<AppInstalTaskInfo>();
                }
                return taskList;
            }
            set { taskList = value; }
        }
        #endregion
        #region 加载
        /// <summary>
        /// 加载本地保存的任务
        /// </summary>
        public void IniLoad()
        {
            if (DownloadTool == null)
            {
                DownloadTool = new AppDownloadTool();
            }
            // Saved downloads must be loaded first, since the loop below builds tasks from
            // DownloadTool.List.
            DownloadTool.IniDownload();
            if (TaskList == null)
            {
                TaskList = new List<AppInstalTaskInfo>();
            }
            // Each saved download is re-registered so that its completion callback exists, but a
            // task is added only if none already has its DowSource. With isfor false, an
            // unfinished download comes back as 已暂停 rather than queued, and a finished one as
            // 等待安装.
            for (int i = 0; i < DownloadTool.List.Count; i++)
            {
                CreateAppDownload(DownloadTool.List[i].DowSource);
                if (CheckItem(DownloadTool.List[i].DowSource))
                {
                    ConversionDownType(DownloadTool.List[i], false);
                }
            }
        }
        /// <summary>
        /// 从服务器创建下载
        /// </summary>
        /// <param name="_DowSource"></param>
        /// <returns></returns>
        public AppDownload CreateAppDownload(int _DowSource)
        {
            // Runs when the download finishes: it suspends the download and marks the matching
            // task 等待安装. TryToOpen then fills the slot that task no longer holds, and the file
            // goes to the device installer. With no device, the task is marked IsFor false
            // instead.
            AppDownload download = DownloadTool.CreateAppDownload(_DowSource, (ar) =>
            {
                ar.Suspended();
                var com = TaskList.FirstOrDefault(com1 => com1.DowSource == ar.DowSource);
                if (com != null)
                {
                    com.Status = InstallationState.等待安装;
                    if (mobile != null)
                    {
                        TryToOpen();
                        mobile.InstallationApk(ar.DowFileName, com);
                    }
                    else
                    {
                        com.IsFor = false;
                    }
                }
            });
            // A download with an empty DowName counts as not created and yields null, which makes
            // ConversionDownType return null so that OpenDownload does nothing further.
            if (!string.IsNullOrEmpty(download.DowName))
            {
                return download;
            }
            return null;
        }
        /// <summary>
        /// 创建本地的任务
        /// </summary>
        /// <param name="s_info"></param>
        public void CreatLocalTask(Program.SoftwareInfo s_info)
        {
            // Tasks are keyed by AppName here, so a second request for the same app is ignored.
            // DowSource 0 marks the task as local, which SuspendedAll and DeleteWaitingInstallTask
            // use to drop it. Progress starts at 100 because the file is already on disk.
            lock (TaskList)
            {
                AppInstalTaskInfo task = TaskList.FirstOrDefault(com => com.TaskName == s_info.AppName);
                if (task == null)
                {
                    task = new AppInstalTaskInfo();
                    task.DowPerCent = 100;
                    task.DowSource = 0;
                    task.FailureText = string.Empty;
                    task.FileName = s_info.FileName;
                    task.TaskName = s_info.AppName;
                    task.TaskSize = s_info.AppSize;
                    task.IsFor = true;
                    task.Status = InstallationState.等待安装;
                    task.TaskImages = s_info.AppImages;
                    task.SetupValue = 0;
                    task.Speed = 0;
                    TaskList.Add(task);
                    if (NewsTask != null)
                    {
                        NewsTask(task);
                    }
                    if (mobile != null)
                    {
                        mobile.InstallationApk(task.FileName, task);
                    }
                }
            }
        }
        /// <summary>
        /// 打开本地的任务
        /// </summary>
        /// <param name="info"></param>
        public void OpenLocalTask(AppInstalTaskInfo info)
        {
            if (mobile != null)
            {
                mobile.InstallationApk(info.FileName, info);
            }
        }
        /// <summary>
        /// 获取文件 MD5值
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string GetMD5HashFromFile(string fileName)
        {
            try
            {
                byte[] retVal;
                using (FileStream file = new FileStream(fileName, System.IO.FileMode.Open))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    retVal = md5.ComputeHash(file);
                }

                // Each digest byte becomes two lowercase hex characters, so a byte of 10 gives
                // "0a" and the 16-byte MD5 gives 32 characters. OpenDownload compares this
                // directly with its md5 argument, so that argument must also be lowercase hex.
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                // Any failure opening or reading the file, such as a missing file, returns an
                // empty string instead of throwing.
                return string.Empty;
            }
        }
        /// <summary>
        /// 打开下载程序
        /// </summary>
        /// <param name="_DowSource"></param>
        public void OpenDownload(int _DowSource, string md5)
        {
            // A source with no task yet is created from the server and added as a queued task. For
            // an existing task that already has its file, the file's MD5 is checked against md5.
            // On a mismatch, the download's progress is reset, the file is deleted and the task
            // goes back to 等待下载, so the file is fetched again rather than installed.
            var com = TaskList.FirstOrDefault(com1 => com1.DowSource == _DowSource);
            if (com == null)
            {
                var dow = CreateAppDownload(_DowSource);
                com = ConversionDownType(dow, true);
            }
            else
            {
                if (com.Status == InstallationState.等待安装 || com.Status == InstallationState.安装失败 || com.Status == InstallationState.安装成功)
                {
                    string fileMd5 = GetMD5HashFromFile(com.FileName).ToLower();
                    if (fileMd5 != md5)
                    {
                        try
                        {
                            var dow = DownloadTool.SetAppDownload(_DowSource);
                            dow.DowIsEnd = 0;
                            dow.DowPerCent = 0;
                            dow.TotalDownloadedByte = 0;
                            File.Delete(com.FileName);
                            com.Status = InstallationState.等待下载;
                            dow = CreateAppDownload(_DowSource);
                        }
                        catch
                        {
                            // If any reset step throws, the task is still set to 等待下载 so that it
                            // re-queues.
                            com.Status = InstallationState.等待下载;
                        }
                    }
                }
                com.IsFor = true;
            }
            if (com != null)
            {
                // Tasks holding a file go straight to the installer; this includes 无法安装, which
                // skipped the MD5 check above. Every other status, such as 已暂停 or a task just
                // reset, becomes 等待下载, and TryToOpen starts it if a slot is free.
                if (com.Status == InstallationState.等待安装 || com.Status == InstallationState.无法安装 || com.Status == InstallationState.安装失败 || com.Status == InstallationState.安装成功)
                {
                    if (mobile != null)
                    {
                        mobile.InstallationApk(com.FileName, com);
                    }
                }
                else
                {
                    com.Status = InstallationState.等待下载;
                    TryToOpen();
                }
            }
        }
        /// <summary>
        /// 尝试打开一部分任务
        /// </summary>
        /// <returns></returns>
        public bool TryToOpen()
        {
            // At most three downloads run at once; freeSlots is how many more may
            // start. For example, with 1 running, freeSlots is 2.
            var downloading = TaskList.Where(com => com.Status == InstallationState.正在下载).ToArray();
            var freeSlots = 3 - downloading.Length;
            var queued = TaskList.Where(com => com.Status == InstallationState.等待下载).ToArray();
            bool open = false;
            if (queued.Length > 0)
            {
                for (int i = 0; i < freeSlots; i++)
                {
                    if (queued.Length > i)
                    {
                        // Up to freeSlots queued tasks are started, in queue order. A queued task
                        // with no matching download stays queued and takes no slot, so the tasks
                        // behind it still start.
                        var download = DownloadTool.List.FirstOrDefault(com => com.DowSource == queued[i].DowSource);
                        if (download != null)
                        {
                            download.OpenDownload();
                            queued[i].Status = InstallationState.正在下载;
                            open = true;
                        }
                        else
                        {
                            freeSlots++;
                        }
                    }
                }
            }
            // True when at least one queued download was started.
            return open;
        }
        /// <summary>
        /// 暂停下载
        /// </summary>
        /// <param name="DowName"></param>
        public void SuspendedDownload(string DowName)
        {
            // Only a running task is paused; a queued or already paused task keeps its status
            // here. The task is found by TaskName, and that same name is passed to the download
            // tool as the download name.
            var com = TaskList.FirstOrDefault(com1 => com1.TaskName == DowName);
            if (com != null)
            {
                if (com.Status == InstallationState.正在下载)
                {
                    com.Status = InstallationState.已暂停;
                    DownloadTool.SuspendedDownload(DowName);
                }
            }
        }
        /// <summary>
        /// 删除任务
        /// </summary>
        /// <param name="DowName"></param>
        public void DeleteTask(string DowName, bool openNext)
        {
            lock (TaskList)
            {
                try
                {
                    var com = TaskList.FirstOrDefault(com1 => com1.TaskName == DowName);
                    if (com != null)
                    {
                        if (mobile != null)
                        {
                            // The package is removed from the device install queue before the
                            // download and the task are dropped. Passing openNext as false skips
                            // starting the next queued download.
                            mobile.Rrank.DeleteRrank(com.FileName);
                        }
                        DownloadTool.DeleteDownload(DowName);
                        TaskList.Remove(com);
                        if (openNext)
                        {
                            TryToOpen();
                        }
                    }
                }
                catch (SystemException ex)
                {
                    // Errors during removal are logged and not rethrown, so the caller sees no
                    // exception.
                    ULogger.Debug("DeleteTask错误" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 删除任务
        /// </summary>
        /// <param name="DowName"></param>
        public void DeleteTask(string DowName)
        {
            // By default, deleting a task also starts the next queued download.
            DeleteTask(DowName, true);
        }
        /// <summary>
        /// 删除任务，如果取消安装的话，文件还在，应变为下载完成
        /// </summary>
        /// <param name="DowName"></param>
        public void DeleteWaitingInstallTask(string DowName)
        {
            lock (TaskList)
            {
                var com = TaskList.FirstOrDefault(com1 => com1.TaskName == DowName);
                if (com != null)
                {
                    if (mobile != null)
                    {
                        mobile.Rrank.DeleteRrank(com.FileName);
                    }
                    // The task stays in the list as 等待安装 with IsFor false, so its downloaded file
                    // can still be installed later. Only a local task (DowSource 0) is removed
                    // outright.
                    com.IsFor = false;
                    com.Status = InstallationState.等待安装;
                    if (com.DowSource == 0)
                    {
                        TaskList.Remove(com);
                    }
                    TryToOpen();
                }
            }
        }
        #endregion

        #region 内部工具
        /// <summary>
        /// 检查该任务是否存在
        /// </summary>
        /// <param name="DowSource"></param>
        /// <returns></returns>
        private bool CheckItem(int DowSource)
        {
            // Returns true when no task has this DowSource, which is the case in which IniLoad
            // creates one.
            var com = TaskList.FirstOrDefault(com1 => com1.DowSource == DowSource);
            return com == null;
        }
        /// <summary>
        /// 格式转换成待下载格式
        /// </summary>
        /// <param name="appdow"></param>
        /// <returns></returns>
        private AppInstalTaskInfo ConversionDownType(AppDownload appdow, bool isfor)
        {
            if (appdow != null)
            {
                AppInstalTaskInfo com = new AppInstalTaskInfo();
                com.DowPerCent = appdow.DowPerCent;
                com.DowSource = appdow.DowSource;
                com.FailureText = string.Empty;
                com.FileName = appdow.DowFileName;
                com.TaskName = appdow.DowName;
                com.TaskSize = appdow.DowTotalBytes;
                com.IsFor = isfor;
                // A DowIsEnd of 0 means the download is unfinished: isfor true queues it as 等待下载,
                // and false leaves it 已暂停. Any other value means the file is complete and waits
                // for install. For example, IniLoad passes false, so an unfinished saved download
                // reloads as paused.
                if (appdow.DowIsEnd == 0)
                {
                    if (isfor)
                    {
                        com.Status = InstallationState.等待下载;
                    }
                    else
                    {
                        com.Status = InstallationState.已暂停;
                    }
                }
                else
                {
                    com.Status = InstallationState.等待安装;
                }
                com.TaskImages = appdow.DowImg;
                com.SetupValue = 0;
                com.Speed = 0;
                // Links the download back to its task object.
                appdow.ChangeObj = com;
                TaskList.Add(com);
                if (NewsTask != null)
                {
                    NewsTask(com);
                }
                return com;
            }
            return null;
        }
        /// <summary>
        /// 保存所有任务
        /// </summary>
        public void SaveTask()
        {
            DownloadTool.SaveDownload();
        }
        /// <summary>
        /// 暂停所有任务,清楚没有下载断点的任务
        /// </summary>
        public void SuspendedAll()
        {
            for (int i = 0; i < TaskList.Count; i++)
            {
                // Every running, paused or queued task ends as 已暂停 with IsFor true, and every
                // other task becomes 等待安装 with IsFor false. Local tasks (DowSource 0) are then
                // removed, the device install queue is cleared and the downloads are saved.
                if (TaskList[i].Status == InstallationState.正在下载 || TaskList[i].Status == InstallationState.已暂停 || TaskList[i].Status == InstallationState.等待下载)
                {
                    SuspendedDownload(TaskList[i].TaskName);
                    TaskList[i].IsFor = true;
                    TaskList[i].Status = InstallationState.已暂停;
                }
                else
                {
                    TaskList[i].IsFor = false;
                    TaskList[i].Status = InstallationState.等待安装;
                }
            }
            TaskList.RemoveAll(com => com.DowSource == 0);
            if (mobile != null)
            {
                mobile.Rrank.ClearRrandk();
            }
            SaveTask();
        }
        #endregion
    }
}
