using System;
using System.Collections.Generic;
using U.MobileTool;

namespace U.Mobile
{
    /// <summary>
    /// Base class for file access on the device. The optional operations are virtual and by default
    /// do nothing or return false, so callers must treat false as meaning "unsupported" as well as
    /// "failed".
    /// </summary>
    public abstract class MobileFileTool
    {
        private string currentPath;
        /// <summary>
        /// finder加载掉内容处理
        /// </summary>
        public Action<List<MobileFileInfo>> LoadingComplete;
        /// <summary>
        /// 发送完成
        /// </summary>
        public Action<int> SendComplete;
        /// <summary>
        /// 下载完成
        /// </summary>
        public Action<int> DownComplete;
        /// <summary>
        /// 文件句柄
        /// </summary>
        protected IntPtr afcHandle;
        protected bool isConnected;

        /// <summary>
        /// 加载文件，返回处理对象
        /// </summary>
        public abstract List<MobileFileInfo> LoadFile();
        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public abstract bool DeleteFile(string path);
        /// <summary>
        /// 文件的重命名
        /// </summary>
        /// <param name="oldpath"></param>
        /// <param name="newpath"></param>
        /// <returns></returns>
        public abstract bool RenameFile(string oldpath, string newpath);
        /// <summary>
        /// 异步发送文件,repath为本地路径，newpath为手机文件路径
        /// </summary>
        /// <param name="repath"></param>
        /// <param name="newpath"></param>
        /// <returns></returns>
        public abstract bool SendFile(string repath, string newpath, delegateSendAction SendAction = null);
        /// <summary>
        /// 下载文件，newpath为源文件目录，repath为本地路径
        /// </summary>
        /// <param name="newpath"></param>
        /// <param name="repath"></param>
        /// <returns></returns>
        public abstract bool DowFile(string newpath, string repath, delegateSendAction SendAction);
        /// <summary>
        /// 加载socket
        /// </summary>
        /// <returns></returns>
        public abstract bool LoadSocket();
        /// <summary>
        /// 需要的话可以直接更改
        /// </summary>
        public string CurrentPath
        {
            get { return currentPath; }
            set { currentPath = value; }
        }
        /// <summary>
        /// CF框架有专门应用的方法,window框架暂不支持
        /// </summary>
        public virtual void RLoadFile()
        {
        }
        /// <summary>
        /// The device argument is not stored, so subclasses must keep their own reference to it.
        /// </summary>
        public MobileFileTool(Mobile mobile)
        {
        }
        /// <summary>
        /// CF框架有专门应用的方法,window框架暂不支持
        /// </summary>
        public virtual bool DeleteDirectory(string path)
        {
            return false;
        }
        /// <summary>
        /// 是否越狱
        /// </summary>
        /// <returns></returns>
        public virtual bool Su()
        {
            return false;
        }
        /// <summary>
        ///  赋予文件rw权限，per为777 等字符串value
        /// </summary>
        /// <param name="repath"></param>
        /// <param name="per"></param>
        public virtual void ChmodFile(string repath, string per)
        {
        }
        /// <summary>
        /// 检查文件或者文件夹是否存在
        /// </summary>
        /// <param name="path"></param>
        public virtual bool Exists(string path)
        {
            return false;
        }
        public virtual bool CreateDirectory(string path)
        {
            return false;
        }
        /// <summary>
        /// AF服务的句柄
        /// </summary>
        public IntPtr AFCHandle
        {
            get { return afcHandle; }
            set { afcHandle = value; }
        }
        public bool IsConnected
        {
            get { return isConnected; }
            set { isConnected = value; }
        }
    }
}
