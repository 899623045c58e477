using System;
using System.Collections.Generic;
using System.Threading;
using U.LoggerService;
using UploadDataEngine.WebReference;

namespace UploadDataEngine
{
    /// <summary>
    /// Uploads queued logs to the server, in order, on one background thread; a log whose upload
    /// fails stays first in the queue and is tried again a minute later or when the next one comes.
    /// </summary>
    public class DataHandler
    {
        private static DataHandler dataHandler;
        private readonly Queue<StoresLogInfo> tasks = new Queue<StoresLogInfo>();
        private readonly AutoResetEvent added = new AutoResetEvent(false);
        private System.Threading.Thread thread;

        public static DataHandler getInstance()
        {
            if (dataHandler == null)
            {
                dataHandler = new DataHandler();
            }
            return dataHandler;
        }

        /// <summary>
        /// Starts the upload thread; later calls do nothing.
        /// </summary>
        public void Launch()
        {
            lock (tasks)
            {
                if (thread == null)
                {
                    thread = new System.Threading.Thread(Run) { IsBackground = true };
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Queues a log for upload.
        /// </summary>
        public void AddTask(StoresLogInfo info)
        {
            lock (tasks)
            {
                tasks.Enqueue(info);
            }
            added.Set();
        }

        private void Run()
        {
            UploadService service = new UploadService();
            while (true)
            {
                StoresLogInfo info = null;
                lock (tasks)
                {
                    if (tasks.Count > 0)
                    {
                        info = tasks.Peek();
                    }
                }
                if (info == null)
                {
                    added.WaitOne();
                    continue;
                }
                try
                {
                    service.StoresLogAdd(info);
                    lock (tasks)
                    {
                        tasks.Dequeue();
                    }
                }
                catch (Exception ex)
                {
                    ULogger.Error("DataHandler" + ex.Message);
                    added.WaitOne(60000);
                }
            }
        }
    }
}
