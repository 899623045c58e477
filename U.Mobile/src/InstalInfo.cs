#region using

using System;
using U.MobileTool;
using System.Reflection;

#endregion

namespace U.Mobile
{
    /// <summary>
    /// Install state for one file in the queue. Setting FailureText, SetupValue, State or IsFor
    /// also copies the value onto ChangeObj so a bound view follows the install.
    /// </summary>
    public class InstalInfo
    {
        /// <summary>
        ///安装时绑定要变化的信息 
        /// </summary>
        object changeObj;
        public object ChangeObj
        {
            get { return changeObj; }
            set { changeObj = value; }
        }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        string fileName;
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        string failuretext;
        public string FailureText
        {
            get { return failuretext; }
            set
            {
                failuretext = value;
                SetValue("FailureText", value);
            }
        }

        int setupValue;
        public int SetupValue
        {
            get { return setupValue; }
            set
            {
                setupValue = value;
                SetValue("SetupValue", value);
            }
        }


        bool isRetry;
        public bool IsRetry
        {
            get { return isRetry; }
            set { isRetry = value; }
        }


        ApkLoc? lastLoc;
        public ApkLoc? LastLoc
        {
            get { return lastLoc; }
            set { lastLoc = value; }
        }

        /// <summary>
        /// Gets or sets the state of the installation.
        /// </summary>
        /// <value>The state of the installation.</value>
        InstallationState state;
        public InstallationState State
        {
            get { return state; }
            set
            {
                state = value;
                // The state is published under the name "Status", not "State".
                SetValue("Status", value);
            }
        }

        bool isFor;
        public bool IsFor
        {
            get { return isFor; }
            set
            {
                isFor = value;
                SetValue("IsFor", value);
            }
        }

        /// <summary>
        /// Copies a value to the same-named property on ChangeObj, then calls its OnPropertyChanged
        /// if it has one. Nothing happens while ChangeObj is null.
        /// </summary>
        private void SetValue(String name, object Value)
        {
            if (ChangeObj != null)
            {
                // An enum ChangeObj is a boxed value with no properties, so it is replaced by the
                // new state instead, and no change notice is raised. Other values leave it an enum.
                if (ChangeObj is Enum)
                {
                    if (Value is Enum)
                    {
                        ChangeObj = Value;
                    }
                    return;
                }

                Type objType = ChangeObj.GetType();
                // GetProperty returns null when ChangeObj has no property with this name, so the
                // next line then throws NullReferenceException. Any bound object needs all four
                // property names.
                PropertyInfo pi = objType.GetProperty(name);
                pi.SetValue(ChangeObj, Value, null);

                MethodInfo mi = objType.GetMethod("OnPropertyChanged");
                if (mi != null)
                {
                    mi.Invoke(ChangeObj, new Object[] { name });
                }
            }
        }
    }
}
