using U.Tool.SysWebServices;

namespace U.Tool
{
    /// <summary>
    /// Calls of the company web service.
    /// </summary>
    public static class WebServiceProvider
    {
        /// <summary>
        /// The server's base information, loaded at the first login; null before.
        /// </summary>
        public static baseinfo baseinfo;

        /// <summary>
        /// Signs the employee in; null when the name or password is wrong.
        /// </summary>
        public static manager Login(string userName, string userPwd)
        {
            SysService service = new SysService();
            manager m = service.Login(userName, userPwd);
            if (m != null && baseinfo == null)
            {
                baseinfo = service.GetBaseInfo();
            }
            return m;
        }

        /// <summary>
        /// Registers a hardware model with the server.
        /// </summary>
        public static void HardwareCreate(string hardwareEnId, string hardwareName)
        {
            new SysService().HardwareCreate(hardwareEnId, hardwareName);
        }
    }
}
