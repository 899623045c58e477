namespace U.MobileTool
{
    /// <summary>
    /// One phone in adb's device list.
    /// </summary>
    public class FormingMobile
    {
        /// <summary>
        /// The serial number adb lists the phone under.
        /// </summary>
        public string Serialnumber { get; set; }

        /// <summary>
        /// The serial number as adb printed it, for an exact match.
        /// </summary>
        public string ArrSerialnumber { get; set; }

        /// <summary>
        /// The USB id of the phone: its serial number, or vid_xxxx&amp;pid_xxxx#instance for an entry
        /// matched by its USB instance (IsNorvabex).
        /// </summary>
        public string UsbId { get; set; }

        /// <summary>
        /// adb lists the phone, but not as a usable device (offline or unauthorized).
        /// </summary>
        public bool IsOffline { get; set; }

        /// <summary>
        /// The entry is matched by its USB instance id instead of its serial number.
        /// </summary>
        public bool IsNorvabex { get; set; }

        /// <summary>
        /// A phone object has claimed this entry.
        /// </summary>
        public bool HostMobile { get; set; }

        /// <summary>
        /// The phone was disconnected.
        /// </summary>
        public bool IsOut { get; set; }
    }
}
