/*
 * Starts the main executable when it is not running and forwards the first command-line argument
 * to it over a socket. StartExe reads the port stored through SqlProgram, launches the program
 * minimized, then polls until the stored port changes before sending.
 */
using U.LoggerService;
using U.Tool;
using System.Diagnostics;
using System.IO;

namespace U.Program
{
    public class StartProgram
    {
        //** 单例模式
        private static StartProgram _StartProgram;

        /// <summary>
        /// 静态获取实例
        /// </summary>
        public static StartProgram Instance(string[] args)
        {
            // Only the first call's args are kept; later calls return the same instance and ignore
            // their own args.
            if (_StartProgram == null)
            {
                _StartProgram = new StartProgram(args);
            }
            return _StartProgram;
        }
        private string[] Args;
        private string ProgramName = "ylifemainui.vshost";
        public StartProgram(string[] args)
        {
            Args = args;
        }

        /// <summary>
        /// 启动主程序
        /// </summary>
        public void StartExe()
        {
            // Read before the launch so that the loop below can detect a new value.
            int port = SqlProgram.Instance().PortSelect();
            ///** 启动主程序
            if (!UTool.IsProcess(ProgramName))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Path.Combine(UTool.GetLocation(), ProgramName + @".exe");

                ULogger.Debug(startInfo.FileName);
                startInfo.WindowStyle = ProcessWindowStyle.Minimized;
                Process.Start(startInfo);
                // The started program stores a new port as it opens its listener; wait up to 30 s for it.
                for (int i = 0; i < 300 && SqlProgram.Instance().PortSelect() == port; i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }


            // The port is read again here. If it did not change within the wait, or the program
            // was already running, the stored value is used as it stands.
            if (Args.Length > 0)
            {
                string ClickUrl = Args[0];
                SocketSend sendsoc = new SocketSend(SqlProgram.Instance().PortSelect());
                sendsoc.SendMsg(ClickUrl);
                sendsoc.Closes();
            }
        }
    }
}
