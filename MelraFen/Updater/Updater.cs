/*
 * Checks for a newer version and, if there is one, runs Update, printing the names and percents it
 * reports until its all-done callback fires.
 */
using System;
using System.Threading;

namespace MelraFen
{
    /// <summary>
    /// The updater's start: applies each newer version from the update server to the program folder.
    /// </summary>
    static class Updater
    {
        static void Main()
        {
            // Relative paths then resolve against the updater's own folder, whatever folder it was
            // started from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            ManualResetEvent end = new ManualResetEvent(false);
            VersionUp up = new VersionUp();
            up.NewUpdataAction = name => Console.WriteLine("Updating to " + name);
            up.UpdataValueChanged = percent => Console.WriteLine(percent + "%");
            up.UpdataEndAllAction = () => end.Set();
            if (!up.checkUpdate())
            {
                Console.WriteLine("Version " + up.OldVersion.VersionName + " is current.");
                return;
            }
            up.Update();
            // Blocks until UpdataEndAllAction sets the event, so Main does not return before that
            // callback runs.
            end.WaitOne();
            Console.WriteLine("Update done.");
        }
    }
}
