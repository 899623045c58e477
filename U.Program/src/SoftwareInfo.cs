/*
 * Holds the data shown for one software package as plain properties over private fields. It
 * implements INotifyPropertyChanged, but only SelectBl raises PropertyChanged, so bindings to the
 * other properties don't refresh when those properties change. The fields in the archive region
 * describe what a package archive contains, such as a hidden inner archive, its entries queued as
 * SharpZipLib ZipEntry objects, and the sizes of the container and payload.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace U.Program
{
    /// <summary>
    /// 软件数据
    /// </summary>
    public class SoftwareInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name when a handler is attached, and does nothing
        /// otherwise. Because it is public, other code can call it to announce a change to a
        /// property that doesn't notify on its own.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private string appName;
        private string comPkgName;
        /// <summary>
        /// Kept as a 64-bit count, so sizes beyond the range of int fit.
        /// </summary>
        private long appSize;
        private string appImages;
        private string version;
        private DateTime softwarDate;
        private string filename;
        private Dictionary<Object, Object> rawInfoDict;
        /// <summary>
        /// Packages start out unselected.
        /// </summary>
        private bool selectBl = false;

        #region 压缩数据        
        private bool containArchive;
        private double containerSize;
        private System.Collections.Generic.Queue<ICSharpCode.SharpZipLib.Zip.ZipEntry> containerQueue;
        private double payloadSize;
        private bool normalZip;
        private string payloadInfoPlist;
        #endregion

        private SoftwareTypeEnum appType;
        /// <summary>
        /// 软件名称
        /// </summary>
        public string AppName
        {
            get { return appName; }
            set { appName = value; }
        }
        /// <summary>
        /// 软件包名
        /// </summary>
        public string ComPkgName
        {
            get { return comPkgName; }
            set { comPkgName = value; }
        }
        /// <summary>
        /// 软件大小
        /// </summary>
        public Int64 AppSize
        {
            get { return appSize; }
            set { appSize = value; }
        }
        /// <summary>
        /// 软件图标
        /// </summary>
        public string AppImages
        {
            get { return appImages; }
            set { appImages = value; }
        }
        /// <summary>
        /// 版本
        /// </summary>
        public string Version
        {
            get { return version; }
            set { version = value; }
        }
        /// <summary>
        /// 修改日期
        /// </summary>
        public DateTime SoftwarDate
        {
            get { return softwarDate; }
            set { softwarDate = value; }
        }
        /// <summary>
        /// 文件名
        /// </summary>
        public string FileName
        {
            get { return filename; }
            set { filename = value; }
        }
        /// <summary>
        /// 软件信息集
        /// </summary>
        public Dictionary<Object, Object> RawInfoDict
        {
            get { return rawInfoDict; }
            set { rawInfoDict = value; }
        }
        /// <summary>
        /// 选中状态
        /// </summary>
        public bool SelectBl
        {
            get { return selectBl; }
            // Notifies on every set, even when the new value equals the old one.
            set { selectBl = value; OnPropertyChanged("SelectBl"); }
        }

        #region 压缩数据
        /// <summary>
        /// 是否隐藏的压缩文件
        /// </summary>
        public bool ContainArchive
        {
            get { return containArchive; }
            set { containArchive = value; }
        }
        public double ContainerSize
        {
            get { return containerSize; }
            set { containerSize = value; }
        }
        /// <summary>
        /// 隐藏文件的实体类
        /// </summary>
        public System.Collections.Generic.Queue<ICSharpCode.SharpZipLib.Zip.ZipEntry> ContainerQueue
        {
            // The queue is created on first read, so the getter never returns null. A null
            // assigned through the setter is replaced by a fresh empty queue at the next read.
            get { if (containerQueue == null)
                {
                    containerQueue = new Queue<ZipEntry>();
                }
                return containerQueue; }
            set { containerQueue = value; }
        }
        /// <summary>
        /// 消息体大小
        /// </summary>
        public double PayloadSize
        {
            get { return payloadSize; }
            set { payloadSize = value; }
        }
        /// <summary>
        /// 是否为普通压缩包
        /// </summary>
        public bool NormalZip
        {
            get { return normalZip; }
            set { normalZip = value; }
        }
        /// <summary>
        /// 消息体plist
        /// </summary>
        public string PayloadInfoPlist
        {
            get { return payloadInfoPlist; }
            set { payloadInfoPlist = value; }
        }
        #endregion
        /// <summary>
        /// 包类型
        /// </summary>
        public SoftwareTypeEnum AppType
        {
            get { return appType; }
            set { appType = value; }
        }
    }
}
