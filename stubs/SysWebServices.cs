// Stand-in for the maker's sign-in web service (the SOAP web reference U.Tool.SysWebServices).
// It answers from SysWebServices.xml in the program folder (shipped from stubs/, copied beside the
// program): one <manager> element a user, with the password it accepts, and the base info as
// attributes of the root. HardwareCreate records the model there as a <hardware> element.
using System;
using System.IO;
using System.Xml;

namespace U.Tool.SysWebServices
{
    /// <summary>
    /// A signed-in employee.
    /// </summary>
    public class manager
    {
        public int id { get; set; }
        public string real_name { get; set; }
        public int departmentid { get; set; }
        public string departmentname { get; set; }
    }

    /// <summary>
    /// The server's base information.
    /// </summary>
    public class baseinfo
    {
        public string BaseImgDomain { get; set; }
    }

    /// <summary>
    /// The web service's calls.
    /// </summary>
    public class SysService
    {
        private static readonly object locker = new object();

        private static string DataFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SysWebServices.xml"); }
        }

        private static XmlDocument Load()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(DataFile);
            return doc;
        }

        /// <summary>
        /// The employee with this name and password, or null.
        /// </summary>
        public manager Login(string name, string password)
        {
            foreach (XmlElement e in Load().DocumentElement.SelectNodes("manager"))
            {
                if (e.GetAttribute("name") == name && e.GetAttribute("password") == password)
                {
                    return new manager
                    {
                        id = int.Parse(e.GetAttribute("id")),
                        real_name = e.GetAttribute("real_name"),
                        departmentid = int.Parse(e.GetAttribute("departmentid")),
                        departmentname = e.GetAttribute("departmentname")
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// The base information.
        /// </summary>
        public baseinfo GetBaseInfo()
        {
            return new baseinfo { BaseImgDomain = Load().DocumentElement.GetAttribute("BaseImgDomain") };
        }

        /// <summary>
        /// Records a hardware model.
        /// </summary>
        public void HardwareCreate(string hardwareEnId, string hardwareName)
        {
            lock (locker)
            {
                XmlDocument doc = Load();
                XmlElement e = doc.CreateElement("hardware");
                e.SetAttribute("HardwareEnId", hardwareEnId);
                e.SetAttribute("HardwareName", hardwareName);
                doc.DocumentElement.AppendChild(e);
                doc.Save(DataFile);
            }
        }
    }
}
