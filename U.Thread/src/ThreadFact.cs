/*
 * Runs one action on a task started at construction. It keeps a cancellation source, a coordinator
 * and a group name alongside the task for callers to use.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace U.Thread
{
    public class ThreadFact<T>
    {
        public Task task;

        private CancellationTokenSource tokenSource = new CancellationTokenSource();

        public CancellationToken Token
        {
            get { return tokenSource.Token; }

        }
        private AsyncConrdinator async = new AsyncConrdinator();
        public AsyncConrdinator Async
        {
            get
            {
                return async;
            }
        }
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

        public ThreadFact(Action<T> _start, T _obj, string GroupName)
        {
            this.Start = _start;
            this.Obj = _obj;
            this.GroupName = GroupName;

            // The token stops the task only if it is cancelled before the task starts. Once the
            // task is running, the action must check Token itself. The delegate reads the Start
            // property when it runs.
            task = new Task(() => { Start(_obj); }, this.Token);
            task.Start();
            task.ContinueWith(t =>
            {
                // Reading Exception marks a fault as observed, so it is not reported as an
                // unobserved task exception.
                _ = t.Exception;
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private string groupName;
        public string GroupName
        {
            get { return groupName; }
            set { groupName = value; }
        }

        public TaskStatus Status
        {
            get
            {
                return task.Status;
            }
        }
        
        public void StopTask()
        {
            // Signals the token, but does not end an action that is already running.
            tokenSource.Cancel();
        }
    }
}
