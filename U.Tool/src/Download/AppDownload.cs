using System;
using System.Xml.Serialization;
using MelraFen.Updated;

namespace U.Download
{
    /// <summary>
    /// The download of one app from the server, known by the app's server id.
    /// </summary>
    public class AppDownload : Download
    {
        /// <summary>
        /// The app's id on the server.
        /// </summary>
        public int DowSource { get; set; }

        /// <summary>
        /// The task row shown for this download; its DowPerCent follows the download.
        /// </summary>
        [XmlIgnore]
        public object ChangeObj { get; set; }

        /// <summary>
        /// Runs once the file is here.
        /// </summary>
        [XmlIgnore]
        public Action<AppDownload> Finished { get; set; }

        protected override void Downloading(object sender, DownloadEventArgs info)
        {
            base.Downloading(sender, info);
            SetChangeObj();
        }

        protected override void Downloaded(DownloadEventArgs info)
        {
            base.Downloaded(info);
            SetChangeObj();
            if (Finished != null)
            {
                Finished(this);
            }
        }

        private void SetChangeObj()
        {
            if (ChangeObj != null)
            {
                ChangeObj.GetType().GetProperty("DowPerCent").SetValue(ChangeObj, DowPerCent, null);
            }
        }
    }
}
