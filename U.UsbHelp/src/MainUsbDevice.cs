using System.Collections.Generic;

namespace U.UsbHelp
{
    /// <summary>
    /// One physical USB device: the interfaces DeviceFunction groups under one ParentIdPrefix.
    /// </summary>
    public class MainUsbDevice
    {
        /// <summary>
        /// Composite id "USB\VID_x&amp;PID_y\prefix".
        /// </summary>
        public string Hid { get; set; }
        /// <summary>
        /// Grouping key; an interface whose key contains it belongs to this device.
        /// </summary>
        public string ShID { get; set; }
        /// <summary>
        /// ParentIdPrefix, or the instance number when the device has none.
        /// </summary>
        public string PerId { get; set; }
        /// <summary>
        /// Third part of the instance id, in lower case; UsbService tells devices apart by it.
        /// </summary>
        public string Serialnumber { get; set; }
        public List<UsbDevice> SubList { get; set; } = new List<UsbDevice>();
        /// <summary>
        /// Set by UsbService when the device is unplugged.
        /// </summary>
        public bool IsPullOut { get; set; }
    }
}
