/*
 * Data record for one file entry: size, name, path, icon, update time, type and a sub-file flag,
 * with no logic.
 */
using System;
using System.Drawing;

namespace U.Mobile
{
    public class MobileFileInfo
    {
        public long Size { get; set; }
        public string FileName { get; set; }
        public string FullPath { get; set; }
        public Icon fileIcon;
        System.DateTime updateDate;
        /// <summary>
        /// UpdateDate and FileType are virtual, so a subclass can replace their getters and
        /// setters.
        /// </summary>
        public virtual DateTime UpdateDate
        {
            get { return updateDate; }
            set { updateDate = value; }
        }
        MobileFileType fileType;
        public virtual MobileFileType FileType
        {
            get { return fileType; }
            set { fileType = value;}
        }
        bool isSubFile;
        public bool IsSubFile
        {
            get { return isSubFile;}
            set { isSubFile = value; }
        }
    }
}
