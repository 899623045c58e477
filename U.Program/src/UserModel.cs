/*
 * Declares plain data types: HardwareInfo, a property bag of hardware ids, names and driver
 * strings with no validation, and CommandDataEnum with two command kinds.
 */
namespace U.Program
{
    #region HardwareInfo
    /// <summary>
    /// Each property only reads or writes its backing field; unset strings stay null and unset ints
    /// stay 0.
    /// </summary>
    public class HardwareInfo
    {
        private int hardwareIdField;

        private string hardwareNameField;

        private string hardwareDriveField;

        private string hardwareEnIdField;

        private string hardwareDrive64Field;

        private string androidUsbId;

        /// <summary>
        /// Held as a plain int; this class gives no meaning to its values.
        /// </summary>
        private int hardwareDriveType;

        public int HardwareId
        {
            get
            {
                return this.hardwareIdField;
            }
            set
            {
                this.hardwareIdField = value;
            }
        }

        public string HardwareName
        {
            get
            {
                return this.hardwareNameField;
            }
            set
            {
                this.hardwareNameField = value;
            }
        }

        public string HardwareDrive
        {
            get
            {
                return this.hardwareDriveField;
            }
            set
            {
                this.hardwareDriveField = value;
            }
        }

        public string HardwareEnId
        {
            get
            {
                return this.hardwareEnIdField;
            }
            set
            {
                this.hardwareEnIdField = value;
            }
        }

        public string HardwareDrive64
        {
            get
            {
                return this.hardwareDrive64Field;
            }
            set
            {
                this.hardwareDrive64Field = value;
            }
        }

        public string AndroidUsbId
        {
            get
            {
                return this.androidUsbId;
            }
            set
            {
                this.androidUsbId = value;
            }
        }

        public int HardwareDriveType
        {
            get
            {
                return this.hardwareDriveType;
            }
            set
            {
                this.hardwareDriveType = value;
            }
        }
    }

    #endregion
    /// <summary>
    /// Explicit numbers keep Appdownload at 0 and Casedownload at 1 even if members are reordered
    /// or added.
    /// </summary>
    public enum CommandDataEnum
    {
        Appdownload = 0,
        Casedownload = 1,

    }



}
