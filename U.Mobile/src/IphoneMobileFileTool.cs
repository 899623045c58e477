using System;
using U.MobileTool;

namespace U.Mobile
{
    /// <summary>
    /// The files of a connected iPhone through its AFC service Sname: com.apple.afc for the media
    /// partition, com.apple.afc2 for the whole phone of a jailbroken one. The service is opened when
    /// first needed and again after IsConnected is cleared.
    /// </summary>
    public class IphoneMobileFileTool : iPhoneFileTool
    {
        private IphoneMobile mobile;
        private string sname = "com.apple.afc";

        public IphoneMobileFileTool(IphoneMobile mobile)
            : base(mobile.IphonePrt, IntPtr.Zero, mobile.Tool, mobile.JailBreak)
        {
            this.mobile = mobile;
        }

        public string Sname
        {
            get { return sname; }
            set { sname = value; }
        }

        public override bool LoadSocket()
        {
            lock (this)
            {
                if (!isConnected)
                {
                    if (afcHandle != IntPtr.Zero)
                    {
                        IphoneApi.AFCConnectionClose(afcHandle);
                        afcHandle = IntPtr.Zero;
                    }
                    int socket = 0;
                    device = mobile.IphonePrt;
                    isConnected = mobile.StartService(sname, ref socket) && IphoneApi.AFCConnectionOpen(socket, 0, out afcHandle) == 0;
                }
                return isConnected;
            }
        }

        /// <summary>
        /// True when the service can be opened (for afc2: the phone is jailbroken).
        /// </summary>
        public bool IsAFCConnectionValid()
        {
            return LoadSocket();
        }
    }
}
