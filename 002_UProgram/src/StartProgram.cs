using U.LoggerService;
using U.Tool;
using System.Diagnostics;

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
            ///** 启动主程序
            if (!UTool.IsProcess(ProgramName))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = UTool.GetLocation() + @"\" + ProgramName + @".exe";

                ULogger.Debug(startInfo.FileName);
                startInfo.WindowStyle = ProcessWindowStyle.Minimized;
                Process.Start(startInfo);

            }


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
