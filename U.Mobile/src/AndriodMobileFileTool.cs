using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using U.MobileTool;

namespace U.Mobile
{
    /// <summary>
    /// The files of an Android phone over adb: shell commands for listing and changes (through su
    /// once Su has found root), push and pull for transfers.
    /// </summary>
    public class AndriodMobileFileTool : MobileFileTool
    {
        private AndriodMobile mobile;
        private bool root;

        public AndriodMobileFileTool(AndriodMobile _mobile) : base(_mobile)
        {
            mobile = _mobile;
        }

        private string Shell(string command)
        {
            return AndriodTool.Instance().shell(mobile.Formingmobile, root ? "su -c \"" + command + "\"" : command);
        }

        private static string Quote(string path)
        {
            return "'" + path + "'";
        }

        /// <summary>
        /// Lists CurrentPath from ls -l ("drwxrwx--x root root 2014-01-01 10:00 name", files with
        /// their size, links as "name -> target").
        /// </summary>
        public override List<MobileFileInfo> LoadFile()
        {
            string folder = CurrentPath.EndsWith("/") ? CurrentPath : CurrentPath + "/";
            List<MobileFileInfo> list = new List<MobileFileInfo>();
            foreach (string line in Shell("ls -l " + Quote(folder)).Split('\n'))
            {
                Match m = Regex.Match(line.TrimEnd('\r'), @"^([-dl])\S*\s+\S+\s+\S+\s+(?:(\d+)\s+)?(\d{4}-\d\d-\d\d \d\d:\d\d) (.+)$");
                if (m.Success)
                {
                    string name = m.Groups[4].Value;
                    if (m.Groups[1].Value == "l")
                    {
                        name = name.Substring(0, name.IndexOf(" -> ") == -1 ? name.Length : name.IndexOf(" -> "));
                    }
                    list.Add(new AndriodMobileFileInfo
                    {
                        FileName = name,
                        FullPath = folder + name,
                        Size = m.Groups[2].Success ? long.Parse(m.Groups[2].Value) : 0,
                        UpdateDate = DateTime.ParseExact(m.Groups[3].Value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                        FileType = m.Groups[1].Value == "-" ? MobileFileType.File : MobileFileType.Folder
                    });
                }
            }
            if (LoadingComplete != null)
            {
                LoadingComplete(list);
            }
            return list;
        }

        public override bool DeleteFile(string path)
        {
            return Shell("rm -r " + Quote(path)).Trim() == string.Empty;
        }

        public override bool DeleteDirectory(string path)
        {
            return DeleteFile(path);
        }

        public override bool RenameFile(string oldpath, string newpath)
        {
            return Shell("mv " + Quote(oldpath) + " " + Quote(newpath)).Trim() == string.Empty;
        }

        public override bool SendFile(string repath, string newpath, delegateSendAction SendAction)
        {
            bool ok = AndriodTool.Instance().push(mobile.Formingmobile, repath, newpath, SendAction);
            if (SendComplete != null)
            {
                SendComplete(ok ? 1 : 0);
            }
            return ok;
        }

        /// <summary>
        /// Pulls the phone file; SendAction then gets its length as done and total.
        /// </summary>
        public override bool DowFile(string newpath, string repath, delegateSendAction SendAction)
        {
            bool ok = AndriodTool.Instance().pull(mobile.Formingmobile, newpath, repath);
            if (ok && SendAction != null)
            {
                long length = new FileInfo(repath).Length;
                SendAction(length, length);
            }
            if (DownComplete != null)
            {
                DownComplete(ok ? 1 : 0);
            }
            return ok;
        }

        /// <summary>
        /// adb needs no socket of its own: true while the phone is connected.
        /// </summary>
        public override bool LoadSocket()
        {
            isConnected = mobile.IsConnection;
            return isConnected;
        }

        /// <summary>
        /// True when the phone has root; later commands then run through su.
        /// </summary>
        public override bool Su()
        {
            root = AndriodTool.Instance().IsRoot(mobile.Formingmobile);
            return root;
        }

        public override void ChmodFile(string repath, string per)
        {
            Shell("chmod " + per + " " + Quote(repath));
        }

        public override bool Exists(string path)
        {
            return Shell("ls " + Quote(path)).IndexOf("No such file") == -1;
        }

        public override bool CreateDirectory(string path)
        {
            return Shell("mkdir -p " + Quote(path)).Trim() == string.Empty;
        }
    }
}
