using System;

namespace MelraFen.Updated
{
    /// <summary>
    /// One download: what to fetch, where to keep it, and its progress.
    /// </summary>
    public class DownloadEventArgs : EventArgs
    {
        /// <summary>
        /// Name shown for the download.
        /// </summary>
        public string DowName { get; set; }

        /// <summary>
        /// Image shown for the download.
        /// </summary>
        public string DowImg { get; set; }

        /// <summary>
        /// Address the file is downloaded from.
        /// </summary>
        public string DowUrl { get; set; }

        /// <summary>
        /// File the download is written to (a relative path is relative to the current directory).
        /// </summary>
        public string DowFileName { get; set; }

        /// <summary>
        /// Kind of download.
        /// </summary>
        public int DowTypeId { get; set; }

        /// <summary>
        /// Progress in percent.
        /// </summary>
        public int DowPerCent { get; set; }
    }
}
