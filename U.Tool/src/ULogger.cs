using System;
using System.IO;
using U.Tool;

namespace U.LoggerService
{
    /// <summary>
    /// Writes log lines to log.txt in the program folder.
    /// </summary>
    public static class ULogger
    {
        private static readonly object locker = new object();

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            // The lock orders writes within this process only. Each call opens log.txt, appends to
            // it and closes it.
            lock (locker)
            {
                File.AppendAllText(Path.Combine(UTool.GetLocation(), "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + level + " " + message + Environment.NewLine);
            }
        }
    }
}
