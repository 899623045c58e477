// Test helper, compiled into each test project that waits on a phone or the main program.
using System;

namespace U.Tests
{
    public static class Polling
    {
        /// <summary>
        /// The first non-null result of get within 60 s, else null.
        /// </summary>
        public static T Wait<T>(Func<T> get) where T : class
        {
            for (int i = 0; i < 600; i++)
            {
                T value = get();
                if (value != null)
                {
                    return value;
                }
                System.Threading.Thread.Sleep(100);
            }
            return null;
        }
    }
}
