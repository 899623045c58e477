/*
 * Holds process-wide helpers and a reader/writer lock wrapper. LibSysUtils probes the environment
 * the first time IsSupportWpfEnv, IsVsHostEnv or IsVsIdeEnv is read, caching WPF support and
 * whether a Visual Studio assembly is loaded in static fields. It also forces a garbage collection
 * followed by a working-set trim, and offers short sleeps that yield the CPU. LibReaderWriterLock
 * wraps one ReaderWriterLock with fixed timeouts and rethrows every failure after passing it to
 * SendError. It raises the priority of a writer thread that is below Normal and restores it on
 * release or downgrade.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Reflection;

namespace U.Mobile
{
    using Thread = System.Threading.Thread;

    public class LibSysUtils
    {
        /// <summary>
        /// Guards the one-time probe in CheckInitializeEnv; the static constructor sets it false
        /// and the probe sets it true after the WPF check.
        /// </summary>
        static bool isInitializeEnv;
        static bool isSupportWpfEnv;
        static bool isVSHostEnv;
        static bool isVSIdeEnv;
        public static bool IsCollectMemory = true;
        public static bool IsPreLoadEnv;
        static bool programIsExiting;
        public static AppDomain PreLoadAppDomain;
        public static bool ServerDebugMode = false;

        static LibSysUtils()
        {
            isInitializeEnv = false;
        }

        /// <summary>
        /// Runs the probe at most once per process: the first call fills isSupportWpfEnv and at
        /// most one of isVSIdeEnv and isVSHostEnv, and later calls return at once.
        /// </summary>
        static void CheckInitializeEnv()
        {
            if (!isInitializeEnv)
            {
                // 检查是否为WPF环境
                try
                {
                    // Any exception from the framework check counts as no WPF support.
                    isSupportWpfEnv = FrameworkVersionDetection.IsInstalled(WindowsFoundationLibrary.WPF);
                }
                catch
                {
                    isSupportWpfEnv = false;
                }

                isInitializeEnv = true;
                // 检查是否为VS Host环境
                Assembly[] steAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                // Scans loaded assemblies in order and stops at the first Visual Studio name,
                // compared ignoring case.
                for (int i = 0; i < steAssemblies.Length; i++)
                {
                    string curAssemblyName = steAssemblies[i].GetName().Name;
                    if (string.Compare(curAssemblyName, "Microsoft.VisualStudio.CommonIDE", true) == 0)
                    {
                        isVSIdeEnv = true;
                        break;
                    }
                    else if (string.Compare(
                        curAssemblyName, "Microsoft.VisualStudio.HostingProcess.Utilities", true) == 0)
                    {
                        isVSHostEnv = true;
                        break;
                    }
                    // The cap is checked after the comparisons, so indexes 0 to 5 are examined,
                    // six assemblies at most; with ten loaded, index 5 is compared and then the
                    // loop breaks.
                    if (i > 4)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Blocks until a full collection and the pending finalizers finish, then trims the working
        /// set only on NT-family Windows, so kernel32 is not called on other platforms.
        /// </summary>
        public static void CollectMemory()
        {
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Passing -1 as both minimum and maximum is the Win32 request to remove as many
                // pages as possible from the working set.
                SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, new IntPtr(-1), new IntPtr(-1));
            }
        }

        /// <summary>
        /// Sleeps the calling thread for 50 ms so other threads can run; the overload below takes
        /// the delay in milliseconds.
        /// </summary>
        public static void SwitchCpuExec()
        {
            System.Threading.Thread.Sleep(50);
        }

        public static void SwitchCpuExec(int milliseconds)
        {
            System.Threading.Thread.Sleep(milliseconds);
        }

        [DllImport("kernel32", EntryPoint = "SetProcessWorkingSetSize")]
        private static extern int SetProcessWorkingSetSize(IntPtr hProcess, IntPtr dwMinimumWorkingSetSize, IntPtr dwMaximumWorkingSetSize);


        #region Properties (4) 

        /// <summary>
        /// 取当前环境是否支持WPF
        /// /* isSupportWpfEnv返回值说明：
        ///            ------                是否支持WPF        是否支持XAML
        ///    Vista/Win7/Server2008均自带： Y                 Y
        ///    XP安装了.NET 3.0支持包:       Y                 N
        ///    XP安装了.NET 3.5支持包所:     Y                 Y
        ///    XP未安装.NET 3.0支持包:       N / N             N*/
        /// </summary>
        public static bool IsSupportWpfEnv
        {
            get
            {
                // The first read triggers the probe, and the value stays fixed for the rest of the
                // process.
                CheckInitializeEnv();
                return isSupportWpfEnv;
            }
        }


        /// <summary>
        /// 取当前程序是否运行在VS的HOST环境下
        /// </summary>
        public static bool IsVsHostEnv
        {
            get
            {
                CheckInitializeEnv();
                return isVSHostEnv;
            }
        }


        /// <summary>
        /// 取当前程序是否运行在VS的环境下
        /// </summary>
        public static bool IsVsIdeEnv
        {
            get
            {
                CheckInitializeEnv();
                return isVSIdeEnv;
            }
        }


        /// <summary>
        /// 设置/取当前程序是否正在退出
        /// </summary>
        public static bool ProgramIsExiting
        {
            get { return programIsExiting; }
            set { programIsExiting = value; }
        }
        #endregion Properties 
    }

    /// <summary>
    /// U3无异步读写大锁
    /// </summary>
    public class LibReaderWriterLock : ILibReaderWriterLock
    {
        string curWriteLockStack;
        string lastWriteLockStack;
        string lockName;
        /// <summary>
        /// Every lock operation goes through this one ReaderWriterLock; the priority field below is
        /// shared by whichever thread is writing.
        /// </summary>
        ReaderWriterLock lockObj;
        /// <summary>
        /// The writer thread's priority from before it was raised; Normal means there is nothing to
        /// restore.
        /// </summary>
        ThreadPriority oldWriteThreadPriority;
        int readLockCount;
        bool traceSwitch;

        public LibReaderWriterLock()
        {
            this.lockObj = new ReaderWriterLock();
            this.oldWriteThreadPriority = ThreadPriority.Normal;
        }

        /// <summary>
        /// traceSwitch gates SendDebug, which returns at once when it is false.
        /// </summary>
        public LibReaderWriterLock(string lockName, bool traceSwitch)
            : this()
        {
            this.lockName = lockName;
            this.traceSwitch = traceSwitch;
        }

        /// <summary>
        /// 得到读者锁
        /// </summary>
        public void AcquireReaderLock()
        {
            // Uses a 5000 ms timeout; writer acquisition and upgrade use 30000 ms.
            AcquireReaderLock(5000);
        }

        /// <summary>
        /// 得到读者锁
        /// </summary>
        /// <param name="nTimerOut">读者锁超时时间
        /// <para/>超时将触发异常
        /// <para/>毫秒
        /// </param>
        /// <exception cref="System.ApplicationException"></exception>
        /// <exception cref="System.Threading.ThreadInterruptedException"></exception>
        /// <exception cref="System.Threading.ThreadStateException"></exception>
        /// <exception cref="System.OutOfMemoryException"></exception>
        public void AcquireReaderLock(int nTimerOut)
        {
            SendDebug("AcquireReader", true);
            try
            {
                // ReaderWriterLock throws ApplicationException when the timeout expires, and the
                // rethrow below passes it on to the caller.
                this.lockObj.AcquireReaderLock(nTimerOut);
            }
            catch (Exception ex)
            {
                SendError(ex);
                // A bare throw keeps the original stack trace after SendError has seen the
                // exception.
                throw;
            }
        }

        /// <summary>
        /// 得到编写者锁
        /// </summary>
        public void AcquireWriterLock()
        {
            SendDebug("AcquireWriter");
            try
            {
                this.lockObj.AcquireWriterLock(30000);
                // Only a thread below Normal is raised, to AboveNormal, and its old priority is
                // saved. Example: a BelowNormal thread writes at AboveNormal, and
                // ReleaseWriterLock later sets it back to BelowNormal.
                if (Thread.CurrentThread.Priority < ThreadPriority.Normal)
                {
                    this.oldWriteThreadPriority = Thread.CurrentThread.Priority;
                    Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                }
            }
            catch (Exception ex)
            {
                SendError(ex);
                throw;
            }
        }

        /// <summary>
        /// 将编写者锁降级为读者锁
        /// </summary>
        /// <param name="lockCookie"></param>
        public void DowngradeFromWriterLock(ref LockCookie lockCookie)
        {
            SendDebug("DowngradeFromWriter");
            try
            {
                // Restores the saved priority only when the thread is at Highest, the level
                // UpgradeToWriterLock sets; a thread raised by AcquireWriterLock keeps AboveNormal
                // after downgrading.
                if (Thread.CurrentThread.Priority == ThreadPriority.Highest
                    && this.oldWriteThreadPriority != ThreadPriority.Normal)
                {
                    Thread.CurrentThread.Priority = this.oldWriteThreadPriority;
                    this.oldWriteThreadPriority = ThreadPriority.Normal;
                }
                // Expects the cookie that UpgradeToWriterLock returned on this thread.
                lockObj.DowngradeFromWriterLock(ref lockCookie);
            }
            catch (Exception ex)
            {
                SendError(ex);
                throw;
            }
        }

        /// <summary>
        /// 释放读着锁
        /// </summary>
        public void ReleaseReaderLock()
        {
            SendDebug("ReleaseReader");
            try
            {
                this.lockObj.ReleaseReaderLock();
            }
            catch (Exception ex)
            {
                SendError(ex);
                throw;
            }
        }

        /// <summary>
        /// 释放写着锁
        /// </summary>
        public void ReleaseWriterLock()
        {
            SendDebug("ReleaseWriter");
            try
            {
                // Undoes only the AboveNormal raise made by AcquireWriterLock; a saved value of
                // Normal means the thread was never raised.
                if (Thread.CurrentThread.Priority == ThreadPriority.AboveNormal
                    && this.oldWriteThreadPriority != ThreadPriority.Normal)
                {
                    Thread.CurrentThread.Priority = this.oldWriteThreadPriority;
                    this.oldWriteThreadPriority = ThreadPriority.Normal;
                }
                this.lockObj.ReleaseWriterLock();
            }
            catch (Exception ex)
            {
                SendError(ex);
                throw;
            }
        }

        void SendDebug(string debugInfo)
        {
            SendDebug(debugInfo, false);
        }

        void SendDebug(string debugInfo, bool logWriteStack)
        {
            if (!this.traceSwitch)
            {
                return;
            }
        }

        void SendError(Exception ex)
        {
            if (LibSysUtils.IsVsHostEnv)
            {
                string stackTrace = new StackTrace().ToString();
            }
        }

        /// <summary>
        /// 将读者锁升级为编写者锁
        /// </summary>
        /// <returns></returns>
        public LockCookie UpgradeToWriterLock()
        {
            SendDebug("UpgradeToWriter");
            try
            {
                // The returned cookie records the prior lock state; pass it to
                // DowngradeFromWriterLock to return to that state.
                LockCookie lockCookie = this.lockObj.UpgradeToWriterLock(30000);
                // Same raise rule as AcquireWriterLock, but to Highest, the level that
                // DowngradeFromWriterLock checks for.
                if (Thread.CurrentThread.Priority < ThreadPriority.Normal)
                {
                    this.oldWriteThreadPriority = Thread.CurrentThread.Priority;
                    Thread.CurrentThread.Priority = ThreadPriority.Highest;
                }
                return lockCookie;
            }
            catch (Exception ex)
            {
                SendError(ex);
                throw;
            }
        }

        #region Properties (2) 

        /// <summary>
        /// Both properties report whether the calling thread holds the lock, as ReaderWriterLock
        /// defines it.
        /// </summary>
        public bool IsReaderLockHeld
        {
            get { return lockObj.IsReaderLockHeld; }
        }
        public bool IsWriterLockHeld
        {
            get { return lockObj.IsWriterLockHeld; }
        }

        #endregion Properties 
    }
}
