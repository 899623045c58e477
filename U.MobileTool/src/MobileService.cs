using System;
using System.Collections.Generic;

namespace U.MobileTool
{
    /// <summary>
    /// adb's device list.
    /// </summary>
    public class MobileService
    {
        public static MobileService mobileservice;

        /// <summary>
        /// The phones adb lists, one entry each, kept across refreshes.
        /// </summary>
        public static List<FormingMobile> m_Moblie = new List<FormingMobile>();

        public static MobileService Instance()
        {
            if (mobileservice == null)
            {
                mobileservice = new MobileService();
            }
            return mobileservice;
        }

        /// <summary>
        /// Reads "adb devices" into m_Moblie: adds the phones it newly lists, updates the state of
        /// the others and drops the phones it no longer lists.
        /// </summary>
        public void StartAndroid()
        {
            List<string> serials = new List<string>();
            lock (m_Moblie)
            {
                foreach (string line in AndriodTool.Instance().Adb("devices").Split('\n'))
                {
                    string[] parts = line.Trim().Split('\t');
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                    serials.Add(parts[0]);
                    FormingMobile mobile = m_Moblie.Find(m => m.Serialnumber == parts[0]);
                    if (mobile == null)
                    {
                        mobile = new FormingMobile { Serialnumber = parts[0], ArrSerialnumber = parts[0], UsbId = parts[0] };
                        m_Moblie.Add(mobile);
                    }
                    mobile.IsOffline = parts[1] != "device";
                }
                m_Moblie.RemoveAll(m => m.Serialnumber != null && !serials.Contains(m.Serialnumber));
            }
        }
    }
}
