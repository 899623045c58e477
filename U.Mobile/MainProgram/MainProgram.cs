/*
 * Logs in with the saved auto-login user when there is one, watches for phones and hands each new
 * one to ThreadService to connect, loads the install tasks and logs their status changes, then
 * starts the launcher receiver and keeps the process alive in a message loop. An Appdownload id
 * opens a download on the first connected phone and is reported when no task has that id as its
 * source.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using U.Program;
using U.Thread;

namespace U.Mobile
{
    /// <summary>
    /// The main program's start (ylifemainui.vshost.exe, which the launcher starts): logs in with the
    /// saved auto-login account, connects each phone plugged in and acts on the launcher's URLs.
    /// </summary>
    static class MainProgram
    {
        [STAThread]
        static void Main()
        {
            UserInfo user = UsersTool.Instance().AutoLoogin();
            // With a null user the program goes on without logging in.
            if (user != null)
            {
                UsersTool.Instance().Login(user.UserName, user.UserPwd, user.AutoLogin);
            }
            MobileProvider provider = new MobileProvider();
            provider.ConnectionStateChange = m => Console.WriteLine("ConnectionStateChange " + m.ConnectionState + " " + m.ModelName + " " + m.SystemVersion);
            provider.RemoveDevice = m => Console.WriteLine("RemoveDevice " + m.ModelName);
            provider.NewsDevice = m =>
            {
                Console.WriteLine("NewsDevice " + m.MobileType + " " + m.UsbId);
                m.YesRendBase = d => Console.WriteLine("Connected " + d.ModelName + " " + d.SystemVersion);
                ThreadService<MobileProvider>.Instance(p => p.StartConnection(m), provider, "连接设备");
            };
            provider.start();
            AppInstalTaskTool tasks = AppInstalTaskTool.Instance(null);
            // Each new task gets a handler that logs only Status changes, together with the task's
            // failure text.
            tasks.NewsTask = t => t.PropertyChanged += (o, e) =>
            {
                if (e.PropertyName == "Status")
                {
                    Console.WriteLine("Task " + t.TaskName + " " + t.Status + " " + t.FailureText);
                }
            };
            tasks.IniLoad();
            ReceivingProgram receiver = ReceivingProgram.Instance();
            receiver.Appdownload = id =>
            {
                // When no phone is in the YesConnection state, FirstOrDefault gives null and that
                // null is what Instance receives.
                AppInstalTaskTool.Instance(provider.MobileList.FirstOrDefault(m => m.ConnectionState == ConnectionStateEnum.YesConnection)).OpenDownload(id, null);
                // If, after OpenDownload, no task in the list has this id as DowSource, the id is
                // reported as unknown to the server.
                if (!tasks.TaskList.Any(t => t.DowSource == id))
                {
                    Console.WriteLine("Appdownload " + id + ": the server has no such app");
                }
            };
            // No code handles a Casedownload id, so that callback stays unset.
            receiver.StartReceivng();
            receiver.Accept();
            // Runs a message loop with no form, so Main does not return and the process keeps
            // running.
            Application.Run();
        }
    }
}
