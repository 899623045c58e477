using System;
using System.IO;
using System.Net;

namespace MelraFen.Updated
{
    /// <summary>
    /// Downloads DownloadInfo.DowUrl over HTTP into the file DownloadInfo.DowFileName, reporting DowPerCent.
    /// DowFileName may use \ as the folder separator; it is turned into this system's separator.
    /// </summary>
    public class DownLoad
    {
        /// <summary>
        /// The download to run; its DowPerCent follows the progress.
        /// </summary>
        public DownloadEventArgs DownloadInfo { get; set; }

        /// <summary>
        /// Connects at once (a failed request throws to the caller), then reads on a background thread.
        /// started runs when reading begins, downloading at each new percent, downloaded once the file is
        /// complete and closed, failed when reading fails (without it the error is thrown on that thread).
        /// </summary>
        public void Start(Action<DownloadEventArgs> started, Action<object, DownloadEventArgs> downloading, Action<DownloadEventArgs> downloaded, Action<DownloadEventArgs, Exception> failed)
        {
            DownloadEventArgs info = DownloadInfo;
            WebResponse response = WebRequest.Create(info.DowUrl).GetResponse();
            new System.Threading.Thread(() =>
            {
                try
                {
                    info.DowFileName = info.DowFileName.Replace('\\', Path.DirectorySeparatorChar);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(info.DowFileName)));
                    using (response)
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = File.Create(info.DowFileName))
                    {
                        if (started != null) started(info);
                        long total = response.ContentLength;
                        long done = 0;
                        byte[] data = new byte[8192];
                        int size;
                        while ((size = input.Read(data, 0, data.Length)) > 0)
                        {
                            output.Write(data, 0, size);
                            done += size;
                            int percent = total > 0 ? (int)(done * 100 / total) : 0;
                            if (percent != info.DowPerCent)
                            {
                                info.DowPerCent = percent;
                                if (downloading != null) downloading(this, info);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (failed == null) throw;
                    failed(info, ex);
                    return;
                }
                if (downloaded != null) downloaded(info);
            }) { IsBackground = true }.Start();
        }
    }
}
