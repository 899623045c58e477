/*
 * Describes one named folder group: its path, its display name and the packages that
 * SoftwareLibrary finds there.
 */
using System.Collections.Generic;

namespace U.Program
{
    public class SoftwareLibraryInfo
    {
        private string path;
        public string Path
        {
            get { return path; }
            set { path = value; }
        }
        private List<SoftwareInfo> list;
        /// <summary>
        /// The getter creates an empty list on demand, so reading List never yields null, even
        /// after null is assigned.
        /// </summary>
        public List<SoftwareInfo> List
        {
            get
            {
                if (list == null)
                {
                    list = new List<SoftwareInfo>();
                }
                return list;
            }
            set { list = value; }
        }
        private string softwaredName;
        public string SoftwaredName
        {
            get { return softwaredName; }
            set { softwaredName = value; }
        }
    }
}
