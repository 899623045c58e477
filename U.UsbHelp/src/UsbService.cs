/*
 * Polls the USB device list once a second and turns the differences into arrival and removal
 * events. Each timer tick calls UpdateDevice, which under a lock replaces m_DeviceList with a
 * fresh DeviceFunction.GetDevices result. SendMsg then compares that result with n_DeviceList, the
 * devices already announced, matching on Serialnumber. Devices whose Hid is in NotList are neither
 * stored nor announced as arrivals. Polling starts only after start or RefreshUsb starts the
 * timer; the hidden form's window passes every message to the base handler.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using U.Thread;
using U.LoggerService;
using U.Tool;
using System.Management;
using System.Security.Principal;

namespace U.UsbHelp
{
    public class UsbService : NativeWindow
    {
        public delegate void NewsDeviceHandler(object o, MainUsbDevice e);
        public delegate void RemoveDeviceHandler(object o, MainUsbDevice e);
        public event NewsDeviceHandler NewsDeviceEvent;
        public event RemoveDeviceHandler RemoveDeviceEvent;
   
        private void OnNewsDeviceEvent(MainUsbDevice device)
        {
            if (NewsDeviceEvent != null)
                NewsDeviceEvent(this,device);
        }
        private void OnRemoveDeviceEvent(MainUsbDevice device)
        {
            if (RemoveDeviceEvent != null)
            {
                // IsPullOut is set only when a handler is attached. With no subscriber, the device
                // is left unchanged and nothing is logged.
                device.IsPullOut = true;
                RemoveDeviceEvent(this, device);
                ULogger.Debug("OnRemoveDeviceEvent移除一个新设备，ID为:" + (device.Hid));
               
            }
        }

        // Port messages to watch for.
        public const int WM_DEVICECHANGE = 0x00000219;
        public const int DBT_DEVICEARRIVAL = 0x00008000;
        public const int DBT_CONFIGCHANGECANCELED = 0x00000019;
        public const int DBT_CONFIGCHANGED = 0x00000018;
        public const int DBT_CUSTOMEVENT = 0x00008006;
        public const int DBT_DEVICEQUERYREMOVE = 0x00008001;
        public const int DBT_DEVICEQUERYREMOVEFAILED = 0x00008002;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x00008004;
        public const int DBT_DEVICEREMOVEPENDING = 0x00008003;
        public const int DBT_DEVICETYPESPECIFIC = 0x00008005;
        public const int DBT_DEVNODES_CHANGED = 0x00000007;
        public const int DBT_QUERYCHANGECONFIG = 0x00000017;
        public const int DBT_USERDEFINED = 0x0000FFFF;
        /// <summary>
        /// Fires every 1000 ms once started, and Elapsed runs on a thread-pool thread rather than
        /// the UI thread.
        /// </summary>
        private System.Timers.Timer t_timer = new System.Timers.Timer(1000);
        public static bool IsPullOut = false;
        public static UsbService usbservice;
        /// <summary>
        /// Creates the shared instance on the first call and returns that same object afterwards.
        /// The public constructor can still create separate instances.
        /// </summary>
        public static UsbService Instance()
        {
            if (usbservice == null)
            {
                usbservice = new UsbService();
            }
            return usbservice;
        }
        private Form mParent = null;
        /// <summary>
        /// Devices announced through NewsDeviceEvent and not yet reported removed; SendMsg adds and
        /// removes entries here.
        /// </summary>
        List<MainUsbDevice> n_DeviceList = new List<MainUsbDevice>();
        /// <summary>
        /// The latest scan, replaced on every tick. It is null before the first tick and whenever
        /// GetDevices fails.
        /// </summary>
        List<MainUsbDevice> m_DeviceList = null;

        /// <summary>
        /// Hids, compared ignoring case, that are kept out of n_DeviceList and never raise an
        /// arrival event.
        /// </summary>
        public List<string> NotList = new List<string>();
        AsyncConrdinator RefreshUsbaysnc = new AsyncConrdinator();
        AsyncConrdinator SendMsgasync = new AsyncConrdinator();
  
        public UsbService()
        {
            this.mParent = new System.Windows.Forms.Form();
            this.mParent.HandleCreated += new EventHandler(mParent_HandleCreated);
            this.mParent.HandleDestroyed += new EventHandler(mParent_HandleDestroyed);
            // Reading Handle creates the window. Because HandleCreated is subscribed first,
            // mParent_HandleCreated attaches this object to the window during construction.
            this.registerUSBDeviceNotification(this.mParent.Handle);
            t_timer.Elapsed += new ElapsedEventHandler(t_timer_Elapsed);
        }
        void t_timer_Elapsed(object o, ElapsedEventArgs e) {
            UpdateDevice(true);
           
        }
        /// <summary>
        /// Clears both lists so the next tick reports every present device as new again. The timer
        /// is started only if it is not already running.
        /// </summary>
        public void RefreshUsb()
        {
            if (m_DeviceList != null)
                m_DeviceList.Clear();
            n_DeviceList.Clear();
            if (!t_timer.Enabled)
            {
                RefreshUsbaysnc.Enter();
                t_timer.Start();
                RefreshUsbaysnc.Leave();
            }
        }
        public void registerUSBDeviceNotification(IntPtr handle)
        {
        }

        private int aysncUpdateDevice_i = 0;
        /// <summary>
        /// The lock is taken on the known list, which is never replaced, so overlapping ticks run
        /// one after the other.
        /// </summary>
        private void UpdateDevice(bool ComType)
        {
            if (m_DeviceList == null)
                m_DeviceList = new List<MainUsbDevice>();
            lock (n_DeviceList)
            {
                // GetDevices returns null on a system error; SendMsg then finds no arrivals, and its
                // removal comparison throws while devices are known, so the tick reports nothing.
                m_DeviceList = DeviceFunction.GetDevices("USB", 0x06, ComType);
                SendMsg();  
            }
        }
        public void start()
        {
            t_timer.Start();
        }   
        public void stop() 
        {
            t_timer.Stop();
        }

        /// <summary>
        /// Returns true when hid is not in NotList, ignoring case; true means the device may be
        /// stored and announced.
        /// </summary>
        private bool NotListSelect(string hid) {
            for (int i = 0; i < NotList.Count; i++) {
                if (NotList[i].ToLower() == (hid.ToLower()))
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Removes known entries whose Hid equals usbid exactly, with case counting. If that device
        /// is still attached, the next tick reports it as new again.
        /// </summary>
        public void DeleteDevice(string usbid) {
            n_DeviceList.RemoveAll(delegate(MainUsbDevice device)
            {
                return device.Hid == usbid;
            });
        }

        /// <summary>
        /// Arrivals are found and stored first, then removals are found against the updated known
        /// list, and removal events fire before arrival events. For example, if sn01 is known and a
        /// scan shows only sn02, sn02 is stored, sn01 is removed and announced, and then sn02 is
        /// announced.
        /// </summary>
        private void SendMsg()
        {
            List<MainUsbDevice> List_news = comparison(m_DeviceList,n_DeviceList);
            for (int k = 0; k < List_news.Count; k++)
            {
                SendMsgasync.Enter();
                if (NotListSelect(List_news[k].Hid))
                {
                    n_DeviceList.Add(List_news[k]);
                }
                SendMsgasync.Leave();
                
            }
            List<MainUsbDevice> List_remove = comparison(n_DeviceList, m_DeviceList);
            // A NotList device is never stored, so it shows up in List_news on every tick without
            // raising an event.
            if (List_remove.Count > 0 || List_news.Count > 0)
            {
                foreach (MainUsbDevice dev in List_remove)
                {
                    SendMsgasync.Enter();
                    n_DeviceList.Remove(dev);
                    SendMsgasync.Leave();
                    OnRemoveDeviceEvent(dev);
                }
                foreach (MainUsbDevice dev in List_news)
                {
                    if (NotListSelect(dev.Hid))
                        OnNewsDeviceEvent(dev);
                }
            }
        }
        /// <summary>
        /// Returns the entries of newHardware whose Serialnumber matches no entry of deviceList. An
        /// entry with a null Serialnumber never matches, so it counts as new, or as removed, on
        /// every call. A null newHardware yields a new empty list, and an empty one is returned as
        /// the same instance.
        /// </summary>
        private List<MainUsbDevice> comparison(List<MainUsbDevice> newHardware, List<MainUsbDevice> deviceList)
        {
            if (newHardware == null)
                newHardware = new List<MainUsbDevice>();
            List<MainUsbDevice> tempList = new List<MainUsbDevice>();
            if (newHardware.Count > 0)
            {
                for (int i = 0; i < newHardware.Count; i++)
                {
                    bool notFound = true;
                    for (int j = 0; j < deviceList.Count; j++)
                    {
                        if (newHardware[i].Serialnumber != null)
                        {
                            if (deviceList[j].Serialnumber == newHardware[i].Serialnumber)
                            {
                                notFound = false;
                                break;
                            }
                        }
                    }
                    if (notFound)
                    {
                        tempList.Add(newHardware[i]);
                    }
                }
                return tempList;
            }
            else
            {
                return newHardware;
            }
        }
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
        }
     
        private void mParent_HandleDestroyed(object o, EventArgs e)
        {
            ReleaseHandle();
        }
        /// <summary>
        /// Attaches to the hidden form's handle so that messages for that window pass through
        /// WndProc.
        /// </summary>
        private void mParent_HandleCreated(object o, EventArgs e)
        {
            AssignHandle(((Form)o).Handle);
        }
    }
}
