using System;
using System.Xml.Serialization;
using MelraFen.Updated;
using U.LoggerService;

namespace U.Download
{
    /// <summary>
    /// Where a download stands.
    /// </summary>
    public enum DownloadState
    {
        Wait,
        Download,
        Suspended,
        Complete,
        Failure
    }

    /// <summary>
    /// A file downloaded over HTTP from DowUrl to DowFileName by the updater's DownLoad, which can
    /// be paused; a paused or failed download starts again from the beginning when reopened.
    /// </summary>
    public class Download : DownloadEventArgs
    {
        private DownLoad running;

        [XmlIgnore]
        public DownloadState State { get; set; }

        /// <summary>
        /// 1 once the whole file is here, else 0.
        /// </summary>
        public int DowIsEnd { get; set; }

        public long DowTotalBytes { get; set; }

        public long TotalDownloadedByte { get; set; }

        /// <summary>
        /// Starts the download on a background thread, unless it is running or finished.
        /// </summary>
        public void OpenDownload()
        {
            if (State == DownloadState.Download)
            {
                return;
            }
            if (DowIsEnd == 1)
            {
                Downloaded(this);
                return;
            }
            State = DownloadState.Download;
            DowPerCent = 0;
            TotalDownloadedByte = 0;
            running = new DownLoad { DownloadInfo = this };
            try
            {
                running.Start(null, Downloading, Downloaded, Failed);
            }
            catch (Exception ex)
            {
                Failed(this, ex);
            }
        }

        /// <summary>
        /// Pauses a running download at its next percent.
        /// </summary>
        public void Suspended()
        {
            if (State == DownloadState.Download)
            {
                State = DownloadState.Suspended;
                running = null;
            }
        }

        protected virtual void Downloading(object sender, DownloadEventArgs info)
        {
            if (sender != running)
            {
                // Thrown out of the progress callback, this ends DownLoad's reading thread.
                throw new OperationCanceledException();
            }
            TotalDownloadedByte = DowTotalBytes * DowPerCent / 100;
        }

        protected virtual void Downloaded(DownloadEventArgs info)
        {
            running = null;
            DowIsEnd = 1;
            DowPerCent = 100;
            TotalDownloadedByte = DowTotalBytes;
            State = DownloadState.Complete;
        }

        protected virtual void Failed(DownloadEventArgs info, Exception ex)
        {
            if (!(ex is OperationCanceledException))
            {
                running = null;
                State = DownloadState.Failure;
                ULogger.Error("Download " + DowUrl + " " + ex.Message);
            }
        }
    }
}
