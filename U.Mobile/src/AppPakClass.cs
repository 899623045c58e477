/*
 * Abstract base for listing, uninstalling and backing up app packages on a Mobile, where
 * subclasses supply the package list and device operations. Results go out through the
 * DeleteApkevent event and public callback fields. Lookups by package name search whatever
 * GetApkList returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using U.MobileTool;

namespace U.Mobile
{
    public abstract class AppPakClass : ReponseMobile
    {
        public abstract List<AppPakInfo> GetNewsList();
        public abstract void UnloadingApk(Dictionary<string, string> Applist);
        public abstract void Unload(AppPakInfo info);
        public abstract void Unload(AppPakInfo info, object dataRow);
        public abstract List<AppPakInfo> GetApkList();
        public abstract void RefreshAppList(string str);
        public abstract void BackupApp(BackupAppCom com, delegateSendAction SendAction); //备份 PC到手机
        public bool IsLoad = false;                      //是否已经加载过
        private DeleteApkHandler deleteApkevent;
        public event DeleteApkHandler DeleteApkevent
        {
            // The combined delegate is stored only if the field still holds the value it was built
            // from; otherwise CompareExchange returns the newer value and the loop rebuilds from
            // it, so concurrent subscriptions are not lost.
            add { DeleteApkHandler handler = this.deleteApkevent; DeleteApkHandler expected; do { expected = handler; DeleteApkHandler updated = (DeleteApkHandler)Delegate.Combine(expected, value); handler = Interlocked.CompareExchange<DeleteApkHandler>(ref this.deleteApkevent, updated, expected); } while (handler != expected); }
            // Same compare-and-swap retry as add, using Delegate.Remove on the latest value.
            remove { DeleteApkHandler handler = this.deleteApkevent; DeleteApkHandler expected; do { expected = handler; DeleteApkHandler updated = (DeleteApkHandler)Delegate.Remove(expected, value); handler = Interlocked.CompareExchange<DeleteApkHandler>(ref this.deleteApkevent, updated, expected); } while (handler != expected); }
        }
        public void OnDeleteApkevent(object o, DeleteApkEventArgs arg)
        {
            // With no subscribers the field is null and nothing is raised.
            if (this.deleteApkevent != null)
            {
                this.deleteApkevent(o, arg);
            }
        }
        /// <summary>
        /// 当卸载成功的时候
        /// </summary>
        public Action<AppPakInfo> DeleteSuccess;
        /// <summary>
        /// 当卸载失败的时候
        /// </summary>
        public Action<AppPakInfo> DeleteFailure;
        /// <summary>
        /// 一条一条卸载的  有多少条  就要反回多少次
        /// 第一个参数是包名
        /// 第二个参数 成功/失败
        /// </summary>
        public delegateEveryDelete EveryDelete;
        public delegate void delegateEveryDelete(string comPkgName, bool success);
        /// <summary>
        ///返回成功卸载了多少个包
        /// </summary>
        public Action<int> AllDelete;
        /// <summary>
        ///返回成功卸载了多少个备份的包
        /// </summary>
        public Action<int> BackupAction;//返回备份到PC的数量
        public delegate void DeleteApkHandler(object o, DeleteApkEventArgs arg);
        public List<AppPakInfo> Rlist = new List<AppPakInfo>();//排除系统应用剩余包的集合
        private Mobile mobile;
        protected Mobile Mobile
        {
            get { return mobile; }
            set { mobile = value; }
        }
        /// <summary>
        /// The base constructor runs first and calls ResponseData, so an override of ResponseData
        /// still sees Mobile as null.
        /// </summary>
        public AppPakClass(Mobile _mobile, string str):base(str)
        {
            this.Mobile = _mobile;
        }
        /// <summary>
        /// Exact, case-sensitive match on ComPkgName; false for a null or empty list or no match.
        /// GetApkList is called again for every test and index, so this assumes it returns the same
        /// list each time.
        /// </summary>
        public bool CheckInfo(string ComPak)
        {
            if (this.GetApkList() != null && this.GetApkList().Count > 0)
            {
                for (int i = 0; i < this.GetApkList().Count; i++)
                {
                    if (this.GetApkList()[i].ComPkgName == ComPak)
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Same search as CheckInfo but returns the first matching entry or null, so CheckInfo(x)
        /// equals SelectInfo(x) != null.
        /// </summary>
        public AppPakInfo SelectInfo(string ComPak)
        {
            if (this.GetApkList() != null && this.GetApkList().Count > 0)
            {
                for (int i = 0; i < this.GetApkList().Count; i++)
                {
                    if (this.GetApkList()[i].ComPkgName == ComPak)
                    {
                        return this.GetApkList()[i];
                    }
                }
                return null;
            }
            else
            {
                return null;
            }
        }
    }
}
