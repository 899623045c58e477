// Stand-in for the maker's upload web service (the SOAP web reference UploadDataEngine.WebReference).
// Each StoresLogInfo it receives is appended as one tab-separated line to StoresLog.txt in the
// program folder, where a run or a test can read what was uploaded.
using System;
using System.IO;

namespace UploadDataEngine.WebReference
{
    /// <summary>
    /// One usage log of a shop: who did what to which phone.
    /// </summary>
    public class StoresLogInfo
    {
        public int LogLevel { get; set; }
        public string LogContent { get; set; }
        public string LogImei { get; set; }
        public string LogNumber { get; set; }
        public int AppId { get; set; }
        public string LogType { get; set; }
        public int StoresId { get; set; }
        public int UserId { get; set; }
        public string LogAndroid { get; set; }
        public string LogModel { get; set; }
        public string UDID { get; set; }
        public string CUNumber { get; set; }
        public int Flag { get; set; }
        public string AppPakName { get; set; }
    }

    /// <summary>
    /// The web service's calls.
    /// </summary>
    public class UploadService
    {
        private static readonly object locker = new object();

        /// <summary>
        /// Records one log.
        /// </summary>
        public void StoresLogAdd(StoresLogInfo info)
        {
            lock (locker)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StoresLog.txt"), string.Join("\t", info.LogType, info.LogLevel, info.StoresId, info.UserId, info.AppId,
                    info.LogImei, info.LogNumber, info.LogModel, info.LogAndroid, info.UDID, info.CUNumber, info.Flag, info.AppPakName, info.LogContent) + Environment.NewLine);
            }
        }
    }
}
