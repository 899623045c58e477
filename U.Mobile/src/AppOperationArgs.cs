/*
 * Plain data holders for app operations: a backup request, progress event data, uninstall-result
 * event data, a marker attribute and an event argument that carries a model. Each type only stores
 * what its constructors or setters receive and has no behavior of its own. IphoneAppPakClass reads
 * BackupAppCom in BackupApp and raises DeleteApkEventArgs from its uninstall paths.
 */
using System;
using System.IO;
using System.Resources;
using System.Windows.Forms;


using U.Thread;
using U.MobileTool;
using U.Program;
using U.UsbHelp;
using U.Tool;

using Microsoft.VisualBasic;

namespace U.Mobile
{
    /// <summary>
    /// 备份程序类
    /// </summary>
    public class BackupAppCom
    {
        private string _apkpath;
        private bool cancel;
        /// <summary>
        /// Bundle identifier that BackupApp uses to find the app in its cached list and to name the
        /// device archive.
        /// </summary>
        private string comPkgName;
        /// <summary>
        /// When true, BackupApp adds the app's document size to the space check and archives both
        /// app and documents.
        /// </summary>
        private bool isDoc;
        /// <summary>
        /// Target folder; BackupApp joins it with a backslash, AppName and ".ipa" to form the
        /// output file path.
        /// </summary>
        private string path;
        /// <summary>
        /// File name part of the backup; "Notes" with Path "D:\bak" gives "D:\bak\Notes.ipa".
        /// </summary>
        private string appName;        

        

        public string Apkpath
        {
            get { return _apkpath; }
            set { _apkpath = value; }
        }      
       

        public bool Cancel
        {
            get { return cancel; }
            set { cancel = value; }
        }
        public string AppName
        {
            get { return appName; }
            set { appName = value; }
        }  

        public string ComPkgName
        {
            get { return comPkgName; }
            set { comPkgName = value; }
        }

        public bool IsDoc
        {
            get { return isDoc; }
            set { isDoc = value; }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }   

    }

    /// <summary>
    /// 备份进度
    /// </summary>
    public class AppOperationProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves every field at its default: null message, zero percentage, and the default enum
        /// values.
        /// </summary>
        public AppOperationProgressEventArgs()
        {
        }

        /// <summary>
        /// Sets only status, message and percentage; CurrentOperationStep and VerboseMessage keep
        /// their defaults until set.
        /// </summary>
        public AppOperationProgressEventArgs(AppOperationStatus status, string message, int percentage)
        {
            this.m_status = status;
            this.m_message = message;
            this.m_percentage = percentage;
        }

        public AppOperationStep CurrentOperationStep
        {
            get
            {
                return this.m_operationStep;
            }
            set
            {
                this.m_operationStep = value;
            }
        }

        public string Message
        {
            get
            {
                return this.m_message;
            }
            set
            {
                this.m_message = value;
            }
        }

        public int Percentage
        {
            get
            {
                return this.m_percentage;
            }
            set
            {
                this.m_percentage = value;
            }
        }

        public AppOperationStatus Status
        {
            get
            {
                return this.m_status;
            }
            set
            {
                this.m_status = value;
            }
        }

        /// <summary>
        /// Typed as object, so any extra detail can travel with the event, and readers must cast it
        /// themselves.
        /// </summary>
        public object VerboseMessage
        {
            get
            {
                return this.m_verboseMessage;
            }
            set
            {
                this.m_verboseMessage = value;
            }
        }

        private string m_message;
        private AppOperationStep m_operationStep;
        private int m_percentage;
        private AppOperationStatus m_status;
        private object m_verboseMessage;
    }

    /// <summary>
    /// 卸载事件参数
    /// </summary>
    public class DeleteApkEventArgs : EventArgs
    {
        /// <summary>
        /// IphoneAppPakClass raises 1 when an uninstall succeeds and 0 when it fails.
        /// </summary>
        private int _upLoadState;
        private AppPakInfo _appInfo;
        /// <summary>
        /// Caller-supplied value passed through unchanged, such as the obj given to Unload.
        /// </summary>
        private object _tag;

        /// <summary>
        /// 应用程序
        /// </summary>
        public AppPakInfo AppInfo
        {
            get { return _appInfo; }
            set { _appInfo = value; }
        }

        public object Tag { get { return _tag; } set { _tag = value; } }

        public int UpLoadState
        {
            get { return _upLoadState; }
            set { _upLoadState = value; }
        }

        /// <summary>
        /// Leaves Tag null.
        /// </summary>
        public DeleteApkEventArgs(AppPakInfo info, int _UpLoadState)
        {
            _appInfo = info;
            _upLoadState = _UpLoadState;
        }

        public DeleteApkEventArgs(AppPakInfo info, int _UpLoadState, object tag)
        {
            _appInfo = info;
            _tag = tag;
            _upLoadState = _UpLoadState;
        }

    }

    /// <summary>
    /// Marker attribute with no members; Inherited = true lets overriding members carry it as well.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, Inherited = true)]
    public class InvokableAttribute : System.Attribute
    {

    }

    /// <summary>
    /// Event data that carries an IModelBase instance through a settable Model property.
    /// </summary>
    public class RejectChangedEventArgs : EventArgs
    {
        public RejectChangedEventArgs (IModelBase model)
        {
            this.Model = model;
        }

        public IModelBase Model { get; set; }
    }
}
