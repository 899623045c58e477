using System;
using System.Collections.Generic;
using U.Tool;

namespace U.MobileTool
{
    /// <summary>
    /// Loads Apple's MobileDevice library and reports iPhones as they are plugged in and out.
    /// </summary>
    public class IphoneService
    {
        private static IphoneService instance;

        /// <summary>
        /// True once the MobileDevice library is loaded.
        /// </summary>
        public bool m_evnInited;

        /// <summary>
        /// The UDIDs of the iPhones plugged in.
        /// </summary>
        public List<string> m_list = new List<string>();

        /// <summary>
        /// Raised with the device handle and the UDID of an iPhone plugged in.
        /// </summary>
        public Action<IntPtr, string> NewsIphoen;

        /// <summary>
        /// Raised with the UDID of an iPhone unplugged.
        /// </summary>
        public Action<string> RemoveIphoen;

        private IntPtr notification;
        private IphoneApi.DeviceNotificationCallback callback;
        private Dictionary<IntPtr, string> devices = new Dictionary<IntPtr, string>();

        public static IphoneService Instance()
        {
            if (instance == null)
            {
                instance = new IphoneService();
            }
            return instance;
        }

        /// <summary>
        /// Finds the folder of the MobileDevice library (kept in UTool.iTunesFolder) and loads it.
        /// </summary>
        public void Load()
        {
            if (string.IsNullOrEmpty(UTool.iTunesFolder))
            {
                UTool.iTunesFolder = IphoneApi.GetMobileDeviceFolder();
            }
            m_evnInited = IphoneApi.LoadMobileDevice(UTool.iTunesFolder);
        }

        /// <summary>
        /// Subscribes once to the device notifications, loading the library first when needed.
        /// </summary>
        public void OpenService()
        {
            lock (this)
            {
                if (notification != IntPtr.Zero)
                {
                    return;
                }
                if (!m_evnInited)
                {
                    Load();
                }
                if (m_evnInited)
                {
                    callback = DeviceNotification;
                    IphoneApi.AMDeviceNotificationSubscribe(callback, 0, 0, 0, out notification);
                }
            }
        }

        private void DeviceNotification(ref IphoneApi.AMDeviceNotificationCallbackInfo info)
        {
            string udid;
            if (info.msg == IphoneApi.ADNCI_MSG_CONNECTED)
            {
                udid = new IphoneTool().GetSerialNumber(info.dev);
                devices[info.dev] = udid;
                if (!m_list.Contains(udid))
                {
                    m_list.Add(udid);
                }
                if (NewsIphoen != null)
                {
                    NewsIphoen(info.dev, udid);
                }
            }
            else if (info.msg == IphoneApi.ADNCI_MSG_DISCONNECTED && devices.TryGetValue(info.dev, out udid))
            {
                devices.Remove(info.dev);
                m_list.Remove(udid);
                if (RemoveIphoen != null)
                {
                    RemoveIphoen(udid);
                }
            }
        }
    }
}
