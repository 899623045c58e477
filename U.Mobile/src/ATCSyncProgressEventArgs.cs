using System;

namespace U.Mobile
{
    /// <summary>
    /// ATC同步进度事件参数
    /// </summary>
    public class ATCSyncProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Status starts as UnStarted; the other properties keep their default values until the
        /// sync sets them.
        /// </summary>
        public ATCSyncProgressEventArgs()
        {
            Status = SyncStatus.UnStarted;
        }

        /// <summary>
        /// 取消ATC同步
        /// </summary>
        public bool CancelSync { get; set; }

        /// <summary>
        /// 表示当前资源文件传输的结果。若此值为false客户端可以进行重试
        /// </summary>
        public bool CurrentAssetTransferResult { get; internal set; }

        /// <summary>
        /// 当前正在传输的内容
        /// </summary>
        public AssetManifest CurrentTransferAsset { get; internal set; }

        /// <summary>
        /// 当前资源文件的传输进度
        /// </summary>
        public double CurrentTransferAssetProgress { get; internal set; }

        /// <summary>
        /// 当前状态
        /// </summary>
        public SyncStatus Status { get; internal set; }

        /// <summary>
        /// 总进度
        /// </summary>
        public double TotalTransferProgress { get; internal set; }
    }
}
