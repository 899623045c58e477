/*
 * Lets one caller in at a time. Enter and Leave keep a count of callers, and an auto-reset event
 * passes the turn to exactly one blocked caller on each Leave.
 */
using System;
using System.Threading;

namespace U.Thread
{
    public class AsyncConrdinator : IDisposable
    {
        private int m_waiters;
        private AutoResetEvent m_waiterLock = new AutoResetEvent(false);

        public void Enter()
        {
            // The first caller takes the count from 0 to 1 and goes straight in. With three Enter
            // calls the counts are 1, 2 and 3, so two callers block.
            if (Interlocked.Increment(ref m_waiters) == 1) return;
            m_waiterLock.WaitOne();
        }

        public void Leave()
        {
            // If others are still counted, Set wakes one waiter. With three callers, the first
            // Leave drops the count to 2 and releases one of them.
            if (Interlocked.Decrement(ref m_waiters) == 0) return;
            m_waiterLock.Set();
        }

        public void Dispose() { m_waiterLock.Dispose(); }
    }

}
