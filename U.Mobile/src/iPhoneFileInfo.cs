/*
 * Describes one file or folder on the device from its path plus text attributes added through
 * AddInfo under keys such as st_ifmt, st_size, st_mtime, st_birthtime and LinkTarget. The
 * properties parse these strings when read: sizes as long, times as nanoseconds since 1970 turned
 * into local time, and type flags by substring search. Name is cut from the path once, in the
 * constructor. For links, LinkTargetAbsolutePath resolves a relative target against the link's own
 * path with ReadLink. Exist and IsLinkToDir are not derived from the attributes and are set from
 * inside the assembly.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace U.Mobile
{
    /// <summary>
    /// 文件信息
    /// </summary>
    public class iPhoneFileInfo
    {
        /// <summary>
        /// Set only through the internal Exist setter. It stays false until code in this assembly
        /// sets it.
        /// </summary>
        bool m_exist;
        /// <summary>
        /// 其他信息
        /// </summary>
        private Dictionary<string, string> m_infos;
        /// <summary>
        /// 链接的目标是否是一个目录
        /// </summary>
        private bool m_isLinkToDir;
        /// <summary>
        /// 名称
        /// </summary>
        private string m_name = string.Empty;
        /// <summary>
        /// 路径
        /// </summary>
        private string m_path;
        /// <summary>
        /// Scans backwards for the last '/' and returns what follows it. For example,
        /// "/var/mobile/Media/a.jpg" gives "a.jpg", and "/var/x/" gives an empty string. A null or
        /// empty path, or a path with no '/', is returned unchanged.
        /// </summary>
        internal string GetFileNameFromUnixPath(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                int length = path.Length;
                for (int i = length - 1; i >= 0; i--)
                {
                    char ch = path[i];
                    if (ch == '/')
                    {
                        return path.Substring(i + 1, (length - i) - 1);
                    }
                }
            }
            return path;
        }
        /// <summary>
        /// 初始化<see cref="U.Mobile.iPhoneFileInfo"/>类的新实例。
        /// </summary>
        /// <param name="path">路径.</param>
        public iPhoneFileInfo(string path)
        {
            // The attribute dictionary is created first, so AddInfo and the property getters work
            // even when no attributes are ever added.
            try
            {
                this.m_infos = new Dictionary<string, string>();
                this.m_path = path;
                this.m_name = GetFileNameFromUnixPath(this.m_path);
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(string.Format("iPhoneFileInfo Parse FileName Exception {0}", ex.Message));
                this.m_name = path;
            }
        }
        /// <summary>
        /// 添加文件其他信息
        /// </summary>
        public void AddInfo(string strName, string strValue)
        {
            // Uses Dictionary.Add, so adding the same attribute name twice throws
            // ArgumentException instead of replacing the value.
            this.m_infos.Add(strName, strValue);
        }
        /// <summary>
        /// 通过文件路径获取链接的目标
        /// </summary>
        /// <param name="linkPath"></param>
        /// <param name="linkTarget">链接中的路径</param>
        /// <returns>链接的目标</returns>
        private string ReadLink(string linkPath, string linkTarget)
        {
            // Builds the result as a stack of path segments in szTemps, with depth as its height.
            // Both inputs are split on '/' and '\'. Empty and "." segments are skipped, and ".."
            // pops one segment but never below zero.
            char[] splitChar = { '/', '\\' };
            string[] szTemp1 = new string[] { };
            string[] szTemp2 = new string[] { };

            if (!string.IsNullOrEmpty(linkPath))
            {
                szTemp1 = linkPath.Split(splitChar);
            }
            if (!string.IsNullOrEmpty(linkTarget))
            {
                szTemp2 = linkTarget.Split(splitChar);
            }
            StringBuilder sb = new StringBuilder();
            // Each push comes from one input segment, so the combined length is always enough.
            // Slots above depth may hold stale segments, but the join below ignores them.
            string[] szTemps = new string[szTemp1.Length + szTemp2.Length];
            int depth = 0;
            foreach (string szTemp in szTemp1)
            {
                if (!string.IsNullOrEmpty(szTemp) && szTemp != ".")
                {
                    if (szTemp == "..")
                    {
                        if (depth > 0)
                        {
                            depth -= 1;
                        }
                    }
                    else
                    {
                        szTemps[depth] = szTemp;
                        depth += 1;
                    }
                }
            }
            // Drops the link's own name so the target is resolved relative to the folder that
            // holds the link. Example: link "/var/mobile/a/link" with target "../b/c" leaves [var,
            // mobile, a], ".." pops to [var, mobile], and the result is "/var/mobile/b/c".
            if (depth > 0)
            {
                depth -= 1;
            }
            foreach (string szTemp in szTemp2)
            {
                if (!string.IsNullOrEmpty(szTemp) && szTemp != ".")
                {
                    if (szTemp == "..")
                    {
                        if (depth > 0)
                        {
                            depth -= 1;
                        }
                    }
                    else
                    {
                        szTemps[depth] = szTemp;
                        depth += 1;
                    }
                }
            }
            // Joins only the first depth segments under a leading "/". A target that climbs above
            // the root yields "/".
            String strPath = "/" + String.Join("/", szTemps, 0, depth);
            return (strPath).Replace("//", "/");
        }
        /// <summary>
        /// 返回代表当前对象的字符串。
        /// </summary>
        /// <returns>System.String：返回代表当前对象的字符串。</returns>
        public override string ToString()
        {
            // Falls back to Path when Name is empty, for example for a path ending in '/'.
            if (!string.IsNullOrEmpty(this.Name))
            {
                return this.Name;
            }
            return this.Path;
        }
        /// <summary>
        /// 文件创建时间
        /// </summary>
        public DateTime CreateTime
        {
            get
            {
                if (this.m_infos.ContainsKey("st_birthtime"))
                {
                    try
                    {
                        // Dividing by 100 three times divides by 1,000,000, so the value is read
                        // as nanoseconds since the Unix epoch. For example, 1,000,000,000,000
                        // gives 1,000,000 ms, which is 00:16:40 UTC on 1 January 1970, then shown
                        // in local time.
                        double nanoseconds = double.Parse(this.m_infos["st_birthtime"]);
                        DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        time = time.AddMilliseconds(nanoseconds / 100.0 / 100.0 / 100.0);
                        return time.ToLocalTime();
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("V2:CreateTime Error:" + exception.Message);
                    }
                }
                // A missing key or a value that cannot be parsed both give DateTime with zero
                // ticks. A parse failure is also written to the console.
                return new DateTime(0L);
            }
        }
        /// <summary>
        /// 文件是否存在
        /// </summary>
        public bool Exist
        {
            get
            {
                return m_exist;
            }
            // Internal, so callers outside the assembly can only read whether the file exists.
            internal set
            {
                m_exist = value;
            }
        }

        /// <summary>
        /// 格式字符串
        /// </summary>
        public string Format
        {
            get
            {
                if (this.m_infos.ContainsKey("st_ifmt"))
                {
                    return this.m_infos["st_ifmt"];
                }
                return "";
            }
        }
        /// <summary>
        /// 是否目录
        /// </summary>
        public bool IsDirectory
        {
            get
            {
                if (this.m_infos.ContainsKey("st_ifmt"))
                {
                    // A substring test on the raw st_ifmt text. A missing key gives false, the
                    // same as a non-directory.
                    return this.m_infos["st_ifmt"].Contains("S_IFDIR");
                }
                return false;
            }
        }
        /// <summary>
        /// 是否为连接
        /// </summary>
        public bool IsLink
        {
            get
            {
                if (this.m_infos.ContainsKey("st_ifmt"))
                {
                    return this.m_infos["st_ifmt"].Contains("S_IFLNK");
                }
                return false;
            }
        }
        /// <summary>
        /// 链接的目标是否是一个目录
        /// </summary>
        public bool IsLinkToDir
        {
            get
            {
                return m_isLinkToDir;
            }
            internal set
            {
                m_isLinkToDir = value;
            }
        }
        /// <summary>
        /// 链接的目标
        /// </summary>
        public string LinkTarget
        {
            get
            {
                if (this.m_infos.ContainsKey("LinkTarget"))
                {
                    return this.m_infos["LinkTarget"];
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// 链接目标的绝对路径
        /// </summary>
        public string LinkTargetAbsolutePath
        {
            get
            {
                if (this.IsLink && !string.IsNullOrEmpty(this.LinkTarget))
                {
                    // An absolute target is returned as stored. A relative one is resolved against
                    // Path. Entries that are not links, or that have no LinkTarget, give an empty
                    // string.
                    if (this.LinkTarget.StartsWith("/"))
                    {
                        return this.LinkTarget;
                    }
                    return this.ReadLink(this.Path, this.LinkTarget);
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// 文件修改时间
        /// </summary>
        public DateTime ModifyTime
        {
            get
            {
                if (this.m_infos.ContainsKey("st_mtime"))
                {
                    try
                    {
                        // Uses the same factor as CreateTime: 1000 times 1000 turns nanoseconds
                        // into milliseconds after 1970 UTC. A failure again falls back to zero
                        // ticks.
                        double nanoseconds = double.Parse(this.m_infos["st_mtime"]);
                        DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        time = time.AddMilliseconds(nanoseconds / 1000.0 / 1000.0);
                        return time.ToLocalTime();
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("V2:ModifyTime Error:" + exception.Message);
                    }
                }
                return new DateTime(0L);
            }
        }
        /// <summary>
        /// 文件名
        /// </summary>
        public string Name
        {
            get
            {
                return this.m_name;
            }
        }

        /// <summary>
        /// 路径
        /// </summary>
        public String Path
        {
            get
            {
                return this.m_path;
            }
        }
        /// <summary>
        /// 文件大小
        /// </summary>
        public long Size
        {
            get
            {
                if (this.m_infos.ContainsKey("st_size"))
                {
                    // No catch here, unlike the time properties. A value that long.Parse rejects
                    // raises its exception to the caller, while a missing st_size gives 0.
                    return long.Parse(this.m_infos["st_size"]);
                }
                return 0L;
            }
        }
    }
}
