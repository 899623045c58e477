/*
 * Runs delegates on a UI thread reached through an ILibDispatcher, or files them by page name.
 * Current lazily creates one shared instance, and setting its Dispatcher also records the calling
 * thread as the UI thread, so it must be set on that thread before calls are marshalled. Invoke
 * with a page name asks IsNeedInvoke whether to run now; if not, the call is stored in
 * FunctionDict. Calls that do run go through InvokeEx, which dispatches to the UI thread when
 * needed and otherwise calls the delegate directly.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using U.Thread;
using U.LoggerService;

namespace U.Mobile
{
    /// <summary>
    /// 类似微软的SynchronizationContext类
    /// 提供一种后台线程执行完一项任务后menu.Invoke(通知并同步)到主线程进行对UI控件的操作处理,通知并同步)到主线程进行对UI控件的操作处理
    /// 使用Current.Dispatcher启动或保存主线程的Dispatcher,菜单窗口在load或构造函数中(代码主要在菜单窗口的InitUi)
    /// 调用Current.Function属性指示当前激活的菜单页名称(代码主要在菜单窗口的InitUi)
    /// 使用Current.Trace()挂钩动态信息.(代码主要在菜单窗口的InitUi)
    /// </summary>
    public class LibSynchronizationContext
    {
        #region Members
        private static int m_nInvokeNum = 0;
        private static int nTick = 0;

        /// <summary>
        /// Matches InternalMethodExec, so the dispatcher receives the target delegate and its
        /// arguments as plain parameters and runs them through that wrapper.
        /// </summary>
        private delegate object InternalMethodInvokerDelegate(System.Delegate method, params object[] args);
        #endregion Members

        #region Static Methods		
        private static LibSynchronizationContext current;
        /// <summary>
        /// Runs the delegate with DynamicInvoke on the dispatcher's thread. On failure it unwraps
        /// the inner exception for the report. When LibSysUtils.IsVsHostEnv is false, throw;
        /// rethrows the exception as caught; otherwise a message box shows the message, method
        /// name, target and stack, and null is returned. A null method also returns null.
        /// </summary>
        private static object InternalMethodExec(Delegate method, params object[] args)
        {
			if (method != null)
			{
                try
                {                    
                    return method.DynamicInvoke(args);
                }
                catch (Exception ex)
                {                
                    ex = LibException.GetOriginalInnerException(ex);

                    string strArgInfo = $"LibSynchronizationContext.InternalMethodExec.DynamicInvoke:MethodName[{method.Method.Name}], Target[{method.Target}]";

					if (!LibSysUtils.IsVsHostEnv)
					{
                        throw;
					}

					System.Windows.Forms.MessageBox.Show(
							 $"{ex.Message}\r\n\r\n{strArgInfo}\r\n\r\n调试技巧,请在如下堆栈单元的代码行设定断点,重新运行,即可拦截异常出错点.\r\n\r\n{ex.StackTrace}",
                             "Invoke回调函数中发生错误",
                             System.Windows.Forms.MessageBoxButtons.OK,
                             System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
            return null;
        }

        /// <summary>
        /// One deferred call: the delegate and its arguments as passed to Invoke.
        /// </summary>
        private struct MethodNode
        {
            public Delegate method;
            public object[] args;
        }

        #endregion
     /// <summary>
     /// Maps a page name to the calls deferred for it, in order of arrival. Invoke locks the
     /// dictionary itself while adding to it.
     /// </summary>
     Dictionary<string, List<MethodNode>> FunctionDict = new Dictionary<string, List<MethodNode>>();
        /// <summary>
        /// Page names that IsNeedInvoke treats specially; the constructor fills it with six names.
        /// </summary>
        List<string> FunctionList = new List<string>();

        public LibSynchronizationContext()
        {
            FunctionList.Add("ConnectionGuide");
            FunctionList.Add("Application");
            FunctionList.Add("Book");
            FunctionList.Add("MusicRing");
            FunctionList.Add("PhotoWallpaper");
            FunctionList.Add("Theme");
        }
        #region Methods

        //同步非阻塞模式(通知描述符消息即完成,需要轻量快速的处理方式)
        public object Invoke(System.Delegate method, params object[] args)
        {
            return InvokeEx(method, args);
        }
        
        //同步方式
        public object Invoke(string strfunction,System.Delegate method, params object[] args)
        {
            // Calls that IsNeedInvoke approves run at once. The others are appended to the page's
            // list under a lock, and null is returned, so callers get no result for deferred
            // calls.
            if(IsNeedInvoke(strfunction))
            {
                return InvokeEx(method, args);
            }
            else
            {

                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(FunctionDict, ref lockTaken);
                        List<MethodNode> funclist = new List<MethodNode>();
                        if (FunctionDict.ContainsKey(strfunction))
                        {
                            funclist = FunctionDict[strfunction];
                        }
                        else
                        {
                            // The new list is stored before the node is added, so the first call
                            // for a page is kept too.
                            FunctionDict[strfunction] = funclist;
                        }
                        MethodNode node = new MethodNode();
                        node.method = method;
                        node.args = args;
                        funclist.Add(node);
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(FunctionDict);
                        }
                    }
            }
            return null;
        }

        private object InvokeEx(System.Delegate method, params object[] args)
        {
            // Once the program is exiting nothing runs and null is returned.
            if (LibSysUtils.ProgramIsExiting)
            {
                return null;
            }

            // Marshals only when the caller is not the recorded UI thread and the dispatcher
            // reports that dispatching is required; otherwise the delegate runs on the calling
            // thread. The dispatcher is read from the static shared instance, whichever instance
            // this is called on.
            if (System.Threading.Thread.CurrentThread != uiThread)
            {
                if (current.Dispatcher != null && current.Dispatcher.DispatchRequired)
                {
                    try
                    {
                        nTick++;
                        if (current.Dispatcher != null)
                        {
                            m_nInvokeNum++;
                            DateTime dtStart = DateTime.Now;

                            
                            // The dispatcher runs the call through InternalMethodExec, and that
                            // result is returned to the caller.
                            return current.Dispatcher.Invoke(new InternalMethodInvokerDelegate(InternalMethodExec), method, args);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The inner exception is rethrown with throw ex, which restarts its stack
                        // trace at this line.
                        ex = LibException.GetOriginalInnerException(ex);   
                        throw ex;
                    }
                }
                else
                {
                    return method.DynamicInvoke(args);
                }
            }
            else
            {
                return method.DynamicInvoke(args);
            }
            return null;
        }

        /// <summary>
        ///1.打开非在线宝箱，要使用阻塞模式进行操作，需要服务器返回获得了什么物品；
        ///2.对于菜单的页面函数，需要进行阻塞调用操作；
        ///3.对于回调函数同样要需要进行阻塞操作；
        ///在3种情况下，需要判断当前页面是否需要进行阻塞添加，如果是菜单页或者回调函数则不需要判断，直接通过；
        ///需要判断时则通过当前页面进行判断。
        ///不同页面的设定通过Function属性进行设定，在page之间的跳转进行设定。
        /// </summary>
        /// <param name="strFunction">要（执行）调用的接口函数名</param>
        /// <returns></returns>
        public bool IsNeedInvoke(string strFunction)
        {
            // Empty names on either side mean run now. When strFunction is the active Function, it
            // runs now only if it is one of FunctionList's pages. When it is another page, listed
            // pages are deferred and unlisted ones run. Example: with Function "Book" and
            // strFunction "Theme", the result is false, so the call is queued.
            if (string.IsNullOrEmpty(Function) || string.IsNullOrEmpty(strFunction))
            {
                return true;
            }

            if (strFunction == Function)
            {

                if (! ( FunctionList.Contains(strFunction) ))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                if (FunctionList.Contains(strFunction))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        #endregion Methods

        #region Propeties

        public static void Trace()
        {
        }

        public static LibSynchronizationContext Current
        {
            get
            {
                // Created on first access without a lock.
                if (current == null)
                {
                    current = new LibSynchronizationContext();
                }
                

                return current;
            }
        }

        ILibDispatcher dispatcher = null;
        public ILibDispatcher Dispatcher {
            get { return this.dispatcher; }
            set {
                // InvokeEx compares callers against this thread, so setting the dispatcher from a
                // worker thread would make that worker count as the UI thread.
                this.dispatcher = value;
                this.uiThread = System.Threading.Thread.CurrentThread;
            }
        }

        string strFunction;
        public string Function
        {
            get { return strFunction; }
            set
            {
            }
        }
        #endregion Propeties

        private System.Threading.Thread uiThread;

        public System.Threading.Thread UiThread
        {
            get { return uiThread; }
        }
    }
}
