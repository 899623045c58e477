/*
 * Carries out MobileFileTool's file operations through AFC calls on afcHandle, each guarded by
 * LoadSocket, which here only reports IsConnected and which IphoneMobileFileTool overrides to open
 * the service. Listings combine GetNames with one GetFileInfo per entry, and folder deletion
 * recurses through the same two. Transfers in both directions share Copy, which streams 1 MB
 * chunks between a local file and an iPhoneFile, reports progress and turns any exception into
 * false; SendComplete or DownComplete then gets 1 or 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using U.MobileTool;

namespace U.Mobile
{
    /// <summary>
    /// Files of an iPhone over an open AFC connection: the media partition, the whole phone (afc2)
    /// or an app's container. Paths are device paths with "/".
    /// </summary>
    public class iPhoneFileTool : MobileFileTool
    {
        /// <summary>
        /// The device pointer handed to iPhoneFile whenever a transfer opens a file on the phone.
        /// </summary>
        protected IntPtr device;

        public iPhoneFileTool(IntPtr device, IntPtr afc, IphoneTool tool, bool jailBreak)
            : base(null)
        {
            this.device = device;
            this.afcHandle = afc;
            // A zero AFC handle means no connection, so the object starts out disconnected.
            this.isConnected = afc != IntPtr.Zero;
        }

        public override bool LoadSocket()
        {
            return IsConnected;
        }

        /// <summary>
        /// AFC's record of the file; Exist is false when there is none.
        /// </summary>
        private iPhoneFileInfo GetFileInfo(string path)
        {
            iPhoneFileInfo info = new iPhoneFileInfo(path);
            IntPtr values;
            // Exist stays false both when the socket is down and when AFC cannot open the path's
            // info, so Exists covers both cases.
            if (LoadSocket() && IphoneApi.AFCFileInfoOpen(afcHandle, path, out values) == 0)
            {
                string key;
                string value;
                // Reading stops on a non-zero result or on a null key, which marks the end of the
                // key-value list.
                while (IphoneApi.AFCKeyValueRead(values, out key, out value) == 0 && key != null)
                {
                    info.AddInfo(key, value);
                }
                // The list is closed only when the open succeeded.
                IphoneApi.AFCKeyValueClose(values);
                info.Exist = true;
            }
            return info;
        }

        private List<string> GetNames(string folder)
        {
            List<string> names = new List<string>();
            IntPtr dir;
            if (LoadSocket() && IphoneApi.AFCDirectoryOpen(afcHandle, folder, out dir) == 0)
            {
                string name;
                while (IphoneApi.AFCDirectoryRead(afcHandle, dir, out name) == 0 && name != null)
                {
                    // AFC lists "." and ".."; skipping them keeps listings clean and keeps the
                    // recursive delete from running on the folder itself or its parent.
                    if (name != "." && name != "..")
                    {
                        names.Add(name);
                    }
                }
                IphoneApi.AFCDirectoryClose(afcHandle, dir);
            }
            return names;
        }

        /// <summary>
        /// The files and folders in CurrentPath ("/" when it is not set).
        /// </summary>
        public override List<MobileFileInfo> LoadFile()
        {
            // Normalizes the folder to end in exactly one slash, e.g. "/DCIM//" becomes "/DCIM/"
            // and "/" stays "/", so folder + name is a valid path.
            string folder = string.IsNullOrEmpty(CurrentPath) ? "/" : CurrentPath.TrimEnd('/') + "/";
            List<MobileFileInfo> list = new List<MobileFileInfo>();
            foreach (string name in GetNames(folder))
            {
                // Each entry costs one more AFC info call, which supplies its size, time and
                // folder flag.
                iPhoneFileInfo info = GetFileInfo(folder + name);
                list.Add(new IphoneMobileFileInfo
                {
                    FileName = name,
                    FullPath = folder + name,
                    Size = info.Size,
                    UpdateDate = info.ModifyTime,
                    FileType = info.IsDirectory ? MobileFileType.Folder : MobileFileType.File,
                    IsSubFile = info.IsDirectory
                });
            }
            if (LoadingComplete != null)
            {
                LoadingComplete(list);
            }
            return list;
        }

        public override bool Exists(string path)
        {
            return GetFileInfo(path).Exist;
        }

        /// <summary>
        /// Creates the folder and any missing parents.
        /// </summary>
        public override bool CreateDirectory(string path)
        {
            return LoadSocket() && IphoneApi.AFCDirectoryCreate(afcHandle, path) == 0;
        }

        public override bool DeleteFile(string path)
        {
            return LoadSocket() && IphoneApi.AFCRemovePath(afcHandle, path) == 0;
        }

        /// <summary>
        /// Deletes the folder with everything in it.
        /// </summary>
        public override bool DeleteDirectory(string path)
        {
            // Children are removed first, depth first through subfolders, and the folder itself
            // only at the end.
            string folder = path.TrimEnd('/') + "/";
            foreach (string name in GetNames(folder))
            {
                if (GetFileInfo(folder + name).IsDirectory)
                {
                    DeleteDirectory(folder + name);
                }
                else
                {
                    DeleteFile(folder + name);
                }
            }
            // The children's results are ignored; only the removal of the folder itself decides
            // the return value.
            return DeleteFile(path);
        }

        public override bool RenameFile(string oldpath, string newpath)
        {
            return LoadSocket() && IphoneApi.AFCRenamePath(afcHandle, oldpath, newpath) == 0;
        }

        /// <summary>
        /// Copies a local file to the phone, reporting the bytes sent and the total to SendAction
        /// and the result (1 or 0) to SendComplete.
        /// </summary>
        public override bool SendFile(string repath, string newpath, delegateSendAction SendAction)
        {
            // The total passed to SendAction is the local file's length, taken before the copy
            // starts; when LoadSocket fails, && skips the copy and 0 is reported.
            bool result = LoadSocket() && Copy(() => File.OpenRead(repath), () => iPhoneFile.OpenWrite(device, afcHandle, newpath), new FileInfo(repath).Length, SendAction);
            if (SendComplete != null)
            {
                SendComplete(result ? 1 : 0);
            }
            return result;
        }

        /// <summary>
        /// Copies a file of the phone to a local file, reporting like SendFile to DownComplete.
        /// </summary>
        public override bool DowFile(string newpath, string repath, delegateSendAction SendAction)
        {
            // The total comes from AFC's Size for the phone file; File.Create replaces any local
            // file already at repath.
            bool result = LoadSocket() && Copy(() => iPhoneFile.OpenRead(device, afcHandle, newpath), () => File.Create(repath), GetFileInfo(newpath).Size, SendAction);
            if (DownComplete != null)
            {
                DownComplete(result ? 1 : 0);
            }
            return result;
        }

        public void CopyToPhone(string localPath, string devicePath)
        {
            // Works like SendFile with no progress callback; the result is dropped, though
            // SendComplete still fires.
            SendFile(localPath, devicePath, null);
        }

        private static bool Copy(Func<Stream> openInput, Func<Stream> openOutput, long total, delegateSendAction SendAction)
        {
            try
            {
                using (Stream input = openInput())
                {
                    using (Stream output = openOutput())
                    {
                        // With a 1 MB buffer, SendAction fires once per chunk read, e.g. three
                        // times for a 2.5 MB file when each read fills the buffer.
                        byte[] buffer = new byte[1024 * 1024];
                        long sent = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            sent += read;
                            if (SendAction != null)
                            {
                                SendAction(sent, total);
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure while opening, reading or writing ends as false; the using blocks
                // still dispose whichever streams were opened.
                return false;
            }
        }
    }
}
