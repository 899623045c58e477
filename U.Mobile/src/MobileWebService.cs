/*
 * Keeps one lazily created MobileWebService instance. HardwareCreate sends the hardware id and
 * name to the server through U.Tool.WebServiceProvider, queued on ThreadService under the label
 * "服务端通讯".
 */
using U.LoggerService;
using U.Thread;

namespace U.Mobile
{
    /// <summary>
    /// 设备的通讯类
    /// </summary>
    public class MobileWebService
    {

        static MobileWebService _Instance;

        /// <summary>
        /// 连接对象
        /// </summary>
        /// <returns></returns>
        public static MobileWebService Instance()
        {
            if (_Instance == null)
                _Instance = new MobileWebService();
            return _Instance;
        }

        public void HardwareCreate(string HardwareEnId,string HardwareName)
        {
            ThreadService<MobileWebService>.Instance((ar) =>
            {
                U.Tool.WebServiceProvider.HardwareCreate(HardwareEnId,HardwareName);
            },this,"服务端通讯");
        }
    }
}
