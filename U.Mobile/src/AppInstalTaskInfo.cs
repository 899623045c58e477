/*
 * Holds one install task's state and reports changes to selected properties through
 * INotifyPropertyChanged. Only the Status, FailureText, SetupValue, Speed and DowPerCent setters
 * raise PropertyChanged, so listeners are told about those; the other properties are plain fields
 * that a listener sees only when it reads them again.
 */
using System.ComponentModel;
using U.MobileTool;

namespace U.Mobile
{
    public class AppInstalTaskInfo:INotifyPropertyChanged
    {
        string taskname;
        long taskSize;
        string taskImages;
        InstallationState status;
        string failuretext;
        int setupValue;
        string fileName;
        long speed;
        int dowSource;
        int dowPerCent;
        bool isFor;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name, and the null check skips the call when
        /// nothing is subscribed. Setters call it even when the new value equals the old one.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

        }

        public string TaskName
        {
            get { return taskname; }
            set
            { taskname = value; }
        }

        public long TaskSize
        {
            get { return taskSize; }
            set { taskSize = value; }
        }

        public string TaskImages
        {
            get { return taskImages; }
            set { taskImages = value; }
        }

        public InstallationState Status
        {
            get { return status; }
            set 
            { 
                // The field is assigned before the event is raised, so a handler reading Status
                // sees the new value.
                status = value;
                OnPropertyChanged("Status");
            }
        }
        public string FailureText
        {
            get { return failuretext; }
            set { failuretext = value; OnPropertyChanged("FailureText"); }
        }
        public int SetupValue
        {
            get { return setupValue; }
            set { setupValue = value; OnPropertyChanged("SetupValue"); }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public long Speed
        {
            get { return speed; }
            set { speed = value; OnPropertyChanged("Speed"); }
        }

        public int DowSource
        {
            get { return dowSource; }
            set { dowSource = value; }
        }

        public int DowPerCent
        {
            get { return dowPerCent; }
            set { dowPerCent = value; OnPropertyChanged("DowPerCent"); }
        }

        public bool IsFor
        {
            get { return isFor; }
            set { isFor = value; }
        }
    }
}
