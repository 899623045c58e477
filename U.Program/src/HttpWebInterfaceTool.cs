/*
 * Serves brand-name and hardware lookups from one shared instance returned by Instance(). GetBrand
 * maps a name to a code through the lines of the brand resource, which are loaded into BrandList
 * on first use. GetHardwar queries the remote hardware endpoint through
 * HttpWebInterface.SendRequest and parses the XML reply into a HardwareInfo. It returns null on
 * any failure.
 */
using System;
using System.Collections.Generic;
using U.Tool.SysWebServices;
using System.Xml;
using U.LoggerService;
using ICSharpCode.SharpZipLib.Zip;
using U.Thread;
using System.Net.Sockets;
using U.Tool;

namespace U.Program
{
    public class HttpWebInterfaceTool
    {
        private static HttpWebInterfaceTool _HttpWebInterfaceTool;
        public string url = "http://api.service.example/";

        #region 品牌

        List<string> BrandList;
        /// <summary>
        /// Does a case-insensitive substring search. The first line that contains str wins, and its
        /// second '|'-separated field is returned; with no match, str comes back unchanged.
        /// Example: with lines "ab|X" then "abc|Y", the input "AB" returns "X", because line order
        /// decides.
        /// </summary>
        public string GetBrand(string str)
        {
            LoadBrandList();
            for (int i = 0; i < BrandList.Count; i++)
            {
                if (BrandList[i].ToLower().IndexOf(str.ToLower()) != -1)
                {
                    return BrandList[i].Split('|')[1];
                }
            }
            return str;
        }
        #endregion

        #region 硬件库

        List<HardwareInfo> HardList;
        /// <summary>
        /// 获取硬件库
        /// </summary>
        /// <returns></returns>
        public HardwareInfo GetHardwar(string HardwareEnId)
        {
            try
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
                list.Add(new KeyValuePair<string, string>("action", "getHardware"));
                // '&' in the id is sent as '@'. HardwareEnId and AndroidUsbId in the reply are
                // mapped back from '@' to '&'.
                list.Add(new KeyValuePair<string, string>("HardwareEnId", HardwareEnId.Replace("&", "@")));
                string data = HttpWebInterface.SendRequest(list, "http://api.service.example/clientData.php");
                // "error" from the server and string.Empty from a failed request both mean no
                // result.
                if (data == "error" || data == string.Empty)
                {
                    return null;
                }
                HardwareInfo info = new HardwareInfo();
                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities that the
                // reply references.
                doc.XmlResolver = null;
                doc.LoadXml(data);
                // Only the children of item/response_content are read, and other element names are
                // ignored. A missing node, malformed XML or a non-integer HardwareDriveType each
                // throws a SystemException subclass, which the catch below logs before returning
                // null.
                foreach (XmlNode node in doc.SelectSingleNode("item/response_content").ChildNodes)
                {
                    if (node.Name == "HardwareName")
                    {
                        info.HardwareName = node.InnerText;
                    }
                    else if (node.Name == "HardwareDrive")
                    {
                        info.HardwareDrive = node.InnerText;
                    }
                    else if (node.Name == "HardwareEnId")
                    {
                        info.HardwareEnId = node.InnerText.Replace("@", "&");
                    }
                    else if (node.Name == "HardwareDrive64")
                    {
                        info.HardwareDrive64 = node.InnerText;
                    }
                    else if (node.Name == "HardwareDriveType")
                    {
                        info.HardwareDriveType = int.Parse(node.InnerText);
                    }
                    else if (node.Name == "AndroidUsbId")
                    {
                        info.AndroidUsbId = node.InnerText.Replace("@", "&");
                    }
                }
                ThreadService<HttpWebInterfaceTool>.Instance((ar) =>
                {
                }, this, "保存机型库");
                return info;
            }
            catch (SystemException ex)
            {
                ULogger.Error("GetHardwar" + ex.Message);
                return null;
            }
        }
        #endregion

        #region 获取基本

        /// <summary>
        /// Creates the shared instance on the first call and returns the same object after that, so
        /// its BrandList is filled at most once.
        /// </summary>
        public static HttpWebInterfaceTool Instance()
        {
            if (_HttpWebInterfaceTool == null)
            {
                _HttpWebInterfaceTool = new HttpWebInterfaceTool();
            }
            return _HttpWebInterfaceTool;
        }

        /// <summary>
        /// 加载品牌
        /// </summary>
        private void LoadBrandList()
        {

            // Runs only while BrandList is null, so an empty resource leaves an empty list that is
            // never reloaded. Splitting on '\r' and '\n' separately leaves an empty entry for
            // every CRLF, and those entries are skipped along with blank lines.
            if (BrandList == null)
            {
                BrandList = new List<string>();
                var res = Resources.brand;
                if (res != string.Empty)
                {
                    var lines = res.Split("\r\n".ToCharArray());
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (lines[i] != string.Empty)
                        {
                            BrandList.Add(lines[i]);
                        }
                    }
                }
            }
        }

        public void StarttheService()
        {
        }
        #endregion

        /// <summary>
        /// 是否强制升级
        /// </summary>
        public bool IsMandatoryUpdate
        {
            // Always returns true; no condition is checked.
            get { return true; }
        }
    }
}
