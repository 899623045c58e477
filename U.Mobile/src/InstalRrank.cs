/*
 * Queues app installations for one Mobile and runs them one at a time. AddRrank puts an InstalInfo
 * in the queue, and ExtractionInstal picks queued items and hands each to OpenInstance, which runs
 * the subclass's Instal through ThreadService and, on success, syncs the device's app list. A
 * subclass reports completion through InstalEnd, which drops the item, starts the next one and
 * fires the one-shot InstallationEnd callback. InstalInfo also pushes each State change on an item
 * into its ChangeObj.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using U.MobileTool;


using U.LoggerService;
using U.Thread;
using U.Tool;

#endregion



namespace U.Mobile
{
    public abstract class InstalRrank
    {
        /// <summary>
        /// 安装结束后进行操作的事件
        /// </summary>
        Action<InstalInfo> installationEnd;

        /// <summary>
        /// InstalEnd invokes this with the finished item and then clears it, so it fires for one
        /// completion only and must be set again for the next.
        /// </summary>
        public Action<InstalInfo> InstallationEnd
        {
            get { return installationEnd; }
            set { installationEnd = value; }
        }

        /// <summary>
        /// 安装队列
        /// </summary>
        protected List<InstalInfo> InstalList = null;
        /// <summary>
        /// 是否正在安装
        /// </summary>
        public bool isServiceRunning = false;
        
        Mobile mobile;
        public Mobile Mobile
        {
            get { return mobile; }
            set { mobile = value; }
        }

        /// <summary>
        /// Runs synchronously inside OpenInstance's callback, and the info.State it leaves decides
        /// the next step: only Installed triggers the app-list refresh. InstalEnd is the method
        /// that removes a finished item and starts the next one.
        /// </summary>
        public abstract void Instal(InstalInfo info);

        /// <summary>
        /// False until the first ExtractionInstal call. That call starts the head of the queue
        /// directly, and later calls go through the slot-counting path.
        /// </summary>
        bool started = false;

        public bool Started
        {
            get { return started; }
            set { started = value; }
        }

		public InstalRrank(Mobile _mobile)
        {            
            // The field starts as null, so each new instance gets its own empty queue here.
            if (InstalList == null)
            {
                InstalList = new List<InstalInfo>();
            }

            this.Mobile = _mobile;
        }        

        /// <summary>
        /// 添加列表
        /// </summary>
        /// <param name="info"></param>
        public void AddRrank(InstalInfo info)
        {
           
            // A file name already queued is not added twice; the first entry with that name is set
            // back to Waitinginstalled so ExtractionInstal will start it again. Adding does not
            // start anything by itself.
            if (GetInstalListName(info.FileName).ToArray().Length <= 0)
            {
                InstalList.Add(info);
            }
            else
            {
                GetInstalListName(info.FileName)[0].State = InstallationState.Waitinginstalled;
            }
        }

        //清除列表
        public void ClearRrandk()
        {
            InstalList.Clear();
        }

        /// <summary>
        /// 删除列表
        /// </summary>
        /// <param name="filename"></param>
        public void DeleteRrank(string filename)
        {
            // Removal happens only while no item is in the InstallFailed state. Either way
            // ExtractionInstal then runs so a freed slot can be refilled.
            if (GetInstalListState(InstallationState.InstallFailed).ToArray().Length <= 0)
            {
                    InstalList.RemoveAll(com => com.FileName == filename); 
            }
            ExtractionInstal();
        }

        /// <summary>
        /// 启动安装任务
        /// </summary>
        public void ExtractionInstal()
        {
            if (!Started)
            {
                // The first call starts InstalList[0] whatever its state. It marks the queue
                // started even if the list was empty, so later items wait for the slot path below.
                if (InstalList.Count > 0)
                {
                        InstalList[0].State = InstallationState.installing;
                        OpenInstance(InstalList[0]);
                }
                Started = true;
            }
            else
            {
                // Counts items that are installing or Reinstalling against a limit of one and
                // starts that many Waitinginstalled items in list order. Example: one item
                // installing gives 1 - 1 = 0 free slots, so nothing starts; none installing with
                // three waiting gives one slot, so only the first waiting item starts.
                lock (InstalList)
                {
                    //同时安装的最大数量
                    int maxAppCount = 1;

                    InstalInfo[] infoArr = GetInstalListState().ToArray();//处于安装中的APP


                    int niCounts = maxAppCount - infoArr.Length;//最多还能放几个app
                    if (niCounts >= 0)
                    {
                        InstalInfo[] waitInstallArr = GetInstalListState(InstallationState.Waitinginstalled).ToArray();
                        if (waitInstallArr.Length > 0)
                        {
                            for (int j = 0; j < niCounts; j++)
                            {
                                if (j < waitInstallArr.Length)
                                {
                                    waitInstallArr[j].State = InstallationState.installing;
                                    OpenInstance(waitInstallArr[j]);
                                }

                            }
                        }
                    }
                }
            }
        }

        #region 测试扩展
        private List<InstalInfo> GetInstalListName(string Name)
        {
            List<InstalInfo> list = new List<InstalInfo>();
            for (int i = 0; i < InstalList.Count; i++)
            {
                if (InstalList[i].FileName == Name)
                {
                    list.Add(InstalList[i]);
                }
            }
            return list;
        }

        /// <summary>
        /// 获取正在安装和等待安装中的列表
        /// </summary>
        /// <returns></returns>
        private List<InstalInfo> GetInstalListState()
        {
            List<InstalInfo> list = new List<InstalInfo>();
            for (int i = 0; i < InstalList.Count; i++)
            {
                // Reinstalling occupies a slot just like installing.
                if (InstalList[i].State == InstallationState.installing || InstalList[i].State == InstallationState.Reinstalling)
                {
                    list.Add(InstalList[i]);
                }
            }
            return list;
        }

        //获取单个状态信息列表
        private List<InstalInfo> GetInstalListState(InstallationState State)
        {
            List<InstalInfo> list = new List<InstalInfo>();
            for (int i = 0; i < InstalList.Count; i++)
            {
                if (InstalList[i].State == State)
                {
                    list.Add(InstalList[i]);
                }
            }
            return list;
        }

        #endregion

        protected void InstalEnd(InstalInfo info)
        {            
            // Removing the item first means it no longer counts as installing, so ExtractionInstal
            // can fill its slot before the callback runs.
            InstalList.Remove(info);
            
            ExtractionInstal();

             if (InstallationEnd != null)
            {
                 InstallationEnd(info);
                 InstallationEnd = null;
            }      
       }

        /// <summary>
        /// Returns the items of minuend whose ComPkgName matches no item in subtrahend; items with
        /// a null ComPkgName are always kept. A null minuend becomes an empty list, and an empty
        /// minuend is returned as the same instance. Example: minuend [a, b, c] with subtrahend [b]
        /// gives [a, c].
        /// </summary>
        private List<AppPakInfo> comparison(List<AppPakInfo> minuend, List<AppPakInfo> subtrahend)
        {
            if (minuend == null)
            {
                minuend = new List<AppPakInfo>();
            }
            List<AppPakInfo> difference = new List<AppPakInfo>();
            if (minuend.Count <= 0)
            {
                return minuend;
            }
            for (int i = 0; i < minuend.Count; i++)
            {
                bool istrue = true;
                for (int j = 0; j < subtrahend.Count; j++)
                {
                    if (minuend[i].ComPkgName != null)
                    {
                        if (subtrahend[j].ComPkgName == minuend[i].ComPkgName)
                        {
                            istrue = false;
                            break;
                        }
                    }

                }
                if (istrue)
                {
                    difference.Add(minuend[i]);
                }
            }
            return difference;
        }

        public void OpenInstance(InstalInfo info)
        {
            // The whole install and refresh runs in the callback given to ThreadService together
            // with this Mobile and its UsbId.
            ThreadService<Mobile>.InstanceControl(ar =>
            {
                Instal(info);

                //安装成功刷新程序列表
                if (info.State == InstallationState.Installed)
                {
                    try
                    {
                        List<AppPakInfo> lListPak = new List<AppPakInfo>();
                        // Each device type rebuilds the package list its own way. The Android path
                        // asks the device for the package list through ConnectionMobile.SendData.
                        // For any other Mobile type lListPak stays empty.
                        if (this.mobile is IphoneMobile)
                        {
                            var pakclass = new IphoneAppPakClass(this.mobile, "");
                            pakclass.RefreshAppList("");
                            lListPak = pakclass.GetApkList();
                        }
                        else if (this.mobile is AndriodMobile)
                        {
                            var pakclass = new AndriodAppPakClass(this.mobile, "");
                            // 因不是应用管理界面,应通过特定的传输接口发送获取应用数据包列表
                            pakclass.RefreshAppList(this.mobile.ConnectionMobile.SendData(CommandCodeEnum.AppmgrAppPkgListAction, null));
                            lListPak = pakclass.GetApkList();
                        }                        

                        // Two passes sync mobile.AppList with the fresh list by package name.
                        // Packages found only on the device are added and raise NewsPak; then
                        // packages found only in AppList are removed and raise RemovePak.
                        List<AppPakInfo> DifferenceList = new List<AppPakInfo>();
                        DifferenceList = comparison(lListPak, this.mobile.AppList);
                        for (int i = 0; i < DifferenceList.Count; i++)
                        {
                            this.mobile.AppList.Add(DifferenceList[i]);
                            if (this.mobile.NewsPak != null)
                            {
                                this.mobile.NewsPak(DifferenceList[i]);
                            }
                        }

                        DifferenceList = comparison(this.mobile.AppList, lListPak);
                        for (int i = 0; i < DifferenceList.Count; i++)
                        {
                            this.mobile.AppList.Remove(DifferenceList[i]);
                            if (this.mobile.RemovePak != null)
                            {
                                this.mobile.RemovePak(DifferenceList[i]);
                            }
                        }
                    }
                    catch (SystemException ex)
                    {
                        // A SystemException during the refresh is logged and dropped, so the
                        // install result already in info.State stands.
                        ULogger.Error("刷新应用失败" + ex.Message);
                    }
                }
            }, this.Mobile, this.Mobile.UsbId);
        }

        #region 未知

        /// <summary>
        /// The base version removes nothing and reports false; device-specific subclasses can
        /// override it.
        /// </summary>
        public virtual bool UnistallApp(string bundleid)
        {
			return false;
		}

        #endregion
    }
}
