/*
 * Keeps static lists of the tasks and dedicated threads it creates, with a separate set for each
 * type argument, and stops them by group name or by thread. Instance adds tasks under a lock, and
 * a timer drops each task once it is canceled, faulted or completed. Threads stay in their list
 * until StopTask with their group name removes them. TaskDeleteEnd stops matching threads but
 * leaves them in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace U.Thread
{
    public class ThreadService<T>
    {
        public static List<ThreadFact<T>> S_Task;
        public static List<ThreadControl<T>> S_Thread;
        private static System.Timers.Timer T_CheckingThread;

        static ThreadService()
        {
            S_Task = new List<ThreadFact<T>>();
            S_Thread = new List<ThreadControl<T>>();
            // The timer fires every 1000 ms on a thread-pool thread; the cleanup pass and Instance
            // change S_Task under its lock.
            T_CheckingThread = new System.Timers.Timer(1000);
            if (!T_CheckingThread.Enabled)
            {
                T_CheckingThread.Elapsed += T_CheckingThread_Elapsed;
                T_CheckingThread.Start();
            }
        }
        public static ThreadFact<T> Instance(Action<T> _start, T _obj, string GroupName)
        {
            ThreadFact<T> fact = new ThreadFact<T>(_start, _obj, GroupName);
            lock (S_Task)
            {
                S_Task.Add(fact);
            }
            return fact;
        }

        public static ThreadControl<T> InstanceControl(Action<T> _start, T _obj, string GroupName)
        {
            ThreadControl<T> control = new ThreadControl<T>(_start, _obj, GroupName);
            // Unlike Instance, this adds to the list without taking a lock.
            S_Thread.Add(control);
            return control;
        }
        public static ThreadControl<T> InstanceControl(Action<T> _start, T _obj, string GroupName,bool priority)
        {
            // Passes true whatever value priority holds, so threads from this overload always run
            // AboveNormal.
            ThreadControl<T> control = new ThreadControl<T>(_start, _obj, GroupName,true);
            S_Thread.Add(control);
            return control;
        }
        static void T_CheckingThread_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                lock (S_Task)
                {
                    // A task that is still waiting or running stays in the list, and the next tick
                    // checks it again.
                    S_Task.RemoveAll(item => item.Status == TaskStatus.Canceled || item.Status == TaskStatus.Faulted || item.Status == TaskStatus.RanToCompletion);
                }
            }
            catch
            {
            }
        }
        public static void StopTask(string Key)
        {
            // ToArray takes a snapshot, so the list can be changed after the matches are found.
            // Each matched thread is stopped before the group is removed. For example, two threads
            // in group "A" and one in "B" leave only the "B" entry after StopTask("A").
            foreach (ThreadControl<T> control in S_Thread.Where(item => item.GroupName == Key).ToArray())
            {
                control.StopTask();
            }
            S_Thread.RemoveAll(item => item.GroupName == Key);
        }

        public static void StopTask(System.Threading.Thread thread)
        {
           
            // A null or finished thread is left alone.
            if (thread != null && thread.IsAlive)
            {
                  try
                  {
                      thread.Abort();
                      thread.Join();
                      System.Threading.Thread.ResetAbort();
                  }
                  catch (Exception)
                  {
                      // Only a thread stopping itself has an abort of its own to cancel.
                      if ((System.Threading.Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0)
                      {
                          System.Threading.Thread.ResetAbort();
                      }
                  }
             }
        }

        public static void CreateJoinThread(Action<T> _start, T _obj, string GroupName)
        {
            ThreadControl<T> control = InstanceControl(_start, _obj, GroupName);
            // Blocks the caller until the new thread ends.
            control.thread.Join();
        }

        public static void TaskDeleteEnd(string key)
        {
            // Matching entries are stopped but stay in S_Thread, unlike StopTask with a key.
            foreach (ThreadControl<T> control in ThreadService<T>.S_Thread.ToArray())
            {
                if (control.GroupName == key)
                {
                    control.StopTask();
                }
            }
        }
    }
}
