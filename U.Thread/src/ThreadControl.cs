/*
 * Starts a dedicated background thread for one action and argument as soon as it is built, and
 * tags it with a group name. StopTask stops it by aborting. The thread runs the action passed to
 * the constructor, not the Start property, so setting Start later does not change what runs.
 */
using System;
using System.Linq;
using System.Threading;

namespace U.Thread
{
    public class ThreadControl<T>
    {
        public System.Threading.Thread thread;
        private T obj;


        public T Obj
        {
            get { return obj; }
            set { obj = value; }
        }


        private Action<T> start;

        public Action<T> Start
        {
            get { return start; }
            set { start = value; }
        }

        public ThreadControl(Action<T> _start, T _obj, string GroupName)
        {
            this.Start = _start;
            this.Obj = _obj;
            this.GroupName = GroupName;
            // The lambda reads the obj field when the thread begins, which is after it was
            // assigned above.
            thread = new System.Threading.Thread(state => _start(obj));
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.Normal;
            thread.Start();
        }
        public ThreadControl(Action<T> _start, T _obj, string GroupName,bool priority)
        {
            this.Start = _start;
            this.Obj = _obj;
            this.GroupName = GroupName;
            thread = new System.Threading.Thread(state => _start(obj));
            thread.IsBackground = true;
            // This overload sets AboveNormal whatever value the flag holds.
            thread.Priority = ThreadPriority.AboveNormal;
            thread.Start();
        }

        private string groupName;
        public string GroupName
        {
            get { return groupName; }
            set { groupName = value; }
        }

        public void StopTask()
        {
      
            if (thread != null)
            {
   
                // Repeats abort and join until the thread is no longer alive, so an abort the
                // target cancels with ResetAbort is tried again.
                while (thread.IsAlive)
                {
                    try
                    {
                        thread.Abort();
                        thread.Join();
                    }
                    catch (Exception)
                    {
                        System.Threading.Thread.ResetAbort(); 
                    }
                }
            }
        }
    }
}
