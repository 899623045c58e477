/*
 * Plain holder for one phone's device type and its free and total storage sizes. The sizes are
 * stored as doubles and nothing here checks that free stays within total.
 */
namespace U.Mobile
{
    //手机设备信息
    public class MobileDeviceInfo
    {

        MobileDeviceInfoEnum deviceType;
        /// <summary>
        /// 设备类型
        /// </summary>
        public MobileDeviceInfoEnum DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }

        double fSFreeBytes;
        /// <summary>
        /// 剩余空间
        /// </summary>
        public double FSFreeBytes
        {
            get { return fSFreeBytes; }
            set { fSFreeBytes = value; }
        }

        double fSTotalBytes;
        /// <summary>
        /// 总大小
        /// </summary>
        public double FSTotalBytes
        {
            get { return fSTotalBytes; }
            set { fSTotalBytes = value; }
        }
    }
}
