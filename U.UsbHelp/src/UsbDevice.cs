namespace U.UsbHelp
{
    /// <summary>
    /// One interface of a USB device.
    /// </summary>
    public class UsbDevice
    {
        public UsbDevice(string hid)
        {
            Hid = hid;
        }

        /// <summary>
        /// First hardware id, such as "USB\VID_x&amp;PID_y&amp;REV_z&amp;MI_01".
        /// </summary>
        public string Hid { get; set; }
        public string Instance_id { get; set; }
        public string classid { get; set; }
        /// <summary>
        /// First compatible id; "USB\Class_ff&amp;SubClass_42" is an adb interface.
        /// </summary>
        public string CompatibleId { get; set; }
        /// <summary>
        /// URL of the zipped driver package DeviceInstallation installs.
        /// </summary>
        public string DeviceFile { get; set; }
        /// <summary>
        /// Driver state, as DeviceInstallation last read it.
        /// </summary>
        public DeviceStateEnum? State { get; set; }
    }
}
