/*
 * Keeps a list of delegates behind a reader-writer lock and fires them all with one sender and
 * event argument. Add and Remove take the writer lock. Do copies the list under the reader lock,
 * releases the lock, and only then calls each copied handler. A handler can therefore call Add or
 * Remove while Do runs, and its change takes effect from the next Do.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace U.Mobile
{
    public class EventHandlerListEx<T>
    {
        /// <summary>
        /// Created in the constructor, while the list stays null until the first Add creates it.
        /// </summary>
        private ReaderWriterLock listLock;
        private List<T> m_List;

        public EventHandlerListEx()
        {
            listLock = new ReaderWriterLock();
        }

        public void Add(T t)
        {
            // The wait is at most 30 seconds; on timeout ReaderWriterLock throws before the try,
            // so nothing is added and the finally never runs a release.
            listLock.AcquireWriterLock(30000);
            try
            {
                if (m_List == null)
                {
                    m_List = new List<T>();
                }
                m_List.Add(t);
            }
            finally
            {
                listLock.ReleaseWriterLock();
            }
        }

        public void Remove(T v)
        {
            listLock.AcquireWriterLock(30000);
            try
            {
                if (m_List != null)
                {
                    m_List.Remove(v);
                }
            }
            finally
            {
                listLock.ReleaseWriterLock();
            }
        }

        public void Do(object sender, EventArgs e)
        {
            T[] handlers = null;
            // Readers wait at most 5 seconds, against 30 for writers, and a timeout throws before
            // the try, so no handler is called.
            listLock.AcquireReaderLock(5000);
            try
            {
                if (m_List != null)
                {
                    handlers = m_List.ToArray();
                }
            }
            finally
            {
                listLock.ReleaseReaderLock();
            }
            if (handlers != null)
            {
                foreach (T item in handlers)
                {
                    Delegate handler = item as Delegate;
                    // An exception from one handler is swallowed so that the rest still run; this
                    // also covers an item that is not a Delegate, which makes handler null.
                    try
                    {
                        handler.DynamicInvoke(new object[] { sender, e });
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
