using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Xml;

namespace MelraFen.Updated
{
    /// <summary>
    /// The update server's version list: VersionList.xml at the address of the setting UpdateServer,
    /// a root element holding one Version element (VersionId, VersionName, VersionLeve, VersionFile) per version.
    /// </summary>
    public class AppModule
    {
        /// <summary>
        /// The versions newer than level, lowest level first (the order they are installed in).
        /// </summary>
        public IEnumerable<VersionInfo> VersionSelectNews(int level)
        {
            XmlDocument document = new XmlDocument();
            document.Load(ConfigurationManager.AppSettings["UpdateServer"] + "VersionList.xml");
            return document.DocumentElement.SelectNodes("Version").Cast<XmlNode>()
                .Select(node => new VersionInfo
                {
                    VersionId = Convert.ToInt32(node["VersionId"].InnerText),
                    VersionName = node["VersionName"].InnerText,
                    VersionLeve = Convert.ToInt32(node["VersionLeve"].InnerText),
                    VersionFile = node["VersionFile"].InnerText
                })
                .Where(version => version.VersionLeve > level)
                .OrderBy(version => version.VersionLeve);
        }
    }
}
