using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using U.LoggerService;
using U.Tool;

namespace U.Download
{
    /// <summary>
    /// The app downloads, saved to AppDownload.xml in the data folder and restored from it. An
    /// app's name, icon, package address and size come from the server's clientData.php
    /// (action=getApp&amp;AppId=id, answered like getHardware: item/response_content).
    /// </summary>
    public class AppDownloadTool
    {
        public List<AppDownload> List = new List<AppDownload>();

        private static string SaveFile
        {
            get { return UTool.GetAppData() + "AppDownload.xml"; }
        }

        /// <summary>
        /// Adds the saved downloads that are not in the list yet.
        /// </summary>
        public void IniDownload()
        {
            if (!File.Exists(SaveFile))
            {
                return;
            }
            using (Stream input = File.OpenRead(SaveFile))
            {
                foreach (AppDownload dow in (List<AppDownload>)new XmlSerializer(typeof(List<AppDownload>)).Deserialize(input))
                {
                    if (SetAppDownload(dow.DowSource) == null)
                    {
                        List.Add(dow);
                    }
                }
            }
        }

        /// <summary>
        /// The download of the app, created from the server's answer when it is not in the list;
        /// its DowName is empty when the server does not know the app.
        /// </summary>
        public AppDownload CreateAppDownload(int dowSource, Action<AppDownload> finished)
        {
            AppDownload dow = SetAppDownload(dowSource);
            if (dow == null)
            {
                dow = new AppDownload { DowSource = dowSource };
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.LoadXml(Encoding.UTF8.GetString(new WebClient().DownloadData("http://api.service.example/clientData.php?action=getApp&AppId=" + dowSource)));
                    XmlNode info = doc.SelectSingleNode("item/response_content");
                    dow.DowName = info["AppName"].InnerText;
                    dow.DowImg = info["AppImg"].InnerText;
                    dow.DowUrl = info["AppFile"].InnerText;
                    dow.DowTotalBytes = long.Parse(info["AppSize"].InnerText);
                    dow.DowFileName = UTool.GetDownloadPath() + Path.GetFileName(new Uri(dow.DowUrl).LocalPath);
                    List.Add(dow);
                }
                catch (Exception ex)
                {
                    ULogger.Error("CreateAppDownload" + ex.Message);
                    dow.DowName = null;
                }
            }
            dow.Finished = finished;
            return dow;
        }

        /// <summary>
        /// The download of the app, or null.
        /// </summary>
        public AppDownload SetAppDownload(int dowSource)
        {
            return List.FirstOrDefault(dow => dow.DowSource == dowSource);
        }

        public void SuspendedDownload(string dowName)
        {
            foreach (AppDownload dow in List.Where(dow => dow.DowName == dowName))
            {
                dow.Suspended();
            }
        }

        /// <summary>
        /// Stops and forgets the download and deletes its file.
        /// </summary>
        public void DeleteDownload(string dowName)
        {
            foreach (AppDownload dow in List.Where(dow => dow.DowName == dowName).ToList())
            {
                dow.Suspended();
                List.Remove(dow);
                File.Delete(dow.DowFileName);
            }
        }

        public void SaveDownload()
        {
            using (Stream output = File.Create(SaveFile))
            {
                new XmlSerializer(typeof(List<AppDownload>)).Serialize(output, List);
            }
        }
    }
}
