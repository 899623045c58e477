using UploadDataEngine;
using UploadDataEngine.WebReference;

namespace U.LoggerService
{
    /// <summary>
    /// Sends a shop's usage logs to the server.
    /// </summary>
    public static class StoresLogTool
    {
        /// <summary>
        /// Queues the log for upload by DataHandler.
        /// </summary>
        public static void Create(StoresLogInfo info)
        {
            DataHandler.getInstance().AddTask(info);
        }
    }
}
