// Stand-in (see IphoneApi.cs): AFC, the file service of the simulated iPhone, on the folder its
// service is rooted at (the media partition, the whole phone for afc2, or an app's container).
using System;
using System.Collections.Generic;
using System.IO;

namespace U.MobileTool
{
    public static partial class IphoneApi
    {
        public const int AFC_FOPEN_RDONLY = 1;
        public const int AFC_FOPEN_WRONLY = 3;

        private class Afc
        {
            public Service Service;
        }

        public static int AFCConnectionOpen(int socket, uint ioTimeout, out IntPtr conn)
        {
            Service s = Socket(socket);
            conn = s == null || s.Root == null ? IntPtr.Zero : Alloc(new Afc { Service = s });
            return conn == IntPtr.Zero ? -1 : 0;
        }

        public static int AFCConnectionClose(IntPtr conn)
        {
            Afc afc = Get<Afc>(conn);
            if (afc == null)
            {
                return -1;
            }
            closesocket(SocketOf(afc.Service));
            CFRelease(conn);
            return 0;
        }

        private static int SocketOf(Service service)
        {
            lock (sockets)
            {
                foreach (KeyValuePair<int, Service> pair in sockets)
                {
                    if (pair.Value == service)
                    {
                        return pair.Key;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// The local path of a device path, or null when the connection is gone or the path leaves
        /// the service's root.
        /// </summary>
        private static string Local(IntPtr conn, string path)
        {
            Afc afc = Get<Afc>(conn);
            if (afc == null || afc.Service.Device.Gone || path == null)
            {
                return null;
            }
            string root = System.IO.Path.GetFullPath(afc.Service.Root);
            string local = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, path.Replace('\\', '/').TrimStart('/')));
            return local == root || local.StartsWith(root.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar) ? local : null;
        }

        /// <summary>
        /// The file's st_size, st_ifmt, st_mtime and st_birthtime (ns since 1970), read back with
        /// AFCKeyValueRead.
        /// </summary>
        public static int AFCFileInfoOpen(IntPtr conn, string path, out IntPtr info)
        {
            info = IntPtr.Zero;
            string local = Local(conn, path);
            bool isDir = local != null && Directory.Exists(local);
            if (local == null || (!isDir && !File.Exists(local)))
            {
                return 8;
            }
            FileSystemInfo fs = isDir ? (FileSystemInfo)new DirectoryInfo(local) : new FileInfo(local);
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Only these four keys are given here. AFC file info also reports st_blocks and
            // st_nlink, and for a symbolic link it gives an st_ifmt of S_IFLNK with a LinkTarget;
            // this stub reports only S_IFDIR or S_IFREG.
            Queue<KeyValuePair<string, string>> values = new Queue<KeyValuePair<string, string>>(new[]
            {
                new KeyValuePair<string, string>("st_size", isDir ? "0" : ((FileInfo)fs).Length.ToString()),
                new KeyValuePair<string, string>("st_ifmt", isDir ? "S_IFDIR" : "S_IFREG"),
                new KeyValuePair<string, string>("st_mtime", ((fs.LastWriteTimeUtc - epoch).Ticks * 100).ToString()),
                new KeyValuePair<string, string>("st_birthtime", ((fs.CreationTimeUtc - epoch).Ticks * 100).ToString())
            });
            info = Alloc(values);
            return 0;
        }

        public static int AFCKeyValueRead(IntPtr info, out string key, out string value)
        {
            key = null;
            value = null;
            Queue<KeyValuePair<string, string>> values = Get<Queue<KeyValuePair<string, string>>>(info);
            if (values == null)
            {
                return -1;
            }
            if (values.Count > 0)
            {
                KeyValuePair<string, string> pair = values.Dequeue();
                key = pair.Key;
                value = pair.Value;
            }
            return 0;
        }

        public static int AFCKeyValueClose(IntPtr info)
        {
            CFRelease(info);
            return 0;
        }

        public static int AFCDirectoryOpen(IntPtr conn, string path, out IntPtr dir)
        {
            dir = IntPtr.Zero;
            string local = Local(conn, path);
            if (local == null || !Directory.Exists(local))
            {
                return 8;
            }
            Queue<string> names = new Queue<string>(new[] { ".", ".." });
            foreach (string entry in Directory.GetFileSystemEntries(local))
            {
                names.Enqueue(System.IO.Path.GetFileName(entry));
            }
            dir = Alloc(names);
            return 0;
        }

        /// <summary>
        /// The next name in the folder, null after the last.
        /// </summary>
        public static int AFCDirectoryRead(IntPtr conn, IntPtr dir, out string name)
        {
            name = null;
            Queue<string> names = Get<Queue<string>>(dir);
            if (names == null)
            {
                return -1;
            }
            if (names.Count > 0)
            {
                name = names.Dequeue();
            }
            return 0;
        }

        public static int AFCDirectoryClose(IntPtr conn, IntPtr dir)
        {
            CFRelease(dir);
            return 0;
        }

        /// <summary>
        /// Creates the folder and any missing parents.
        /// </summary>
        public static int AFCDirectoryCreate(IntPtr conn, string path)
        {
            string local = Local(conn, path);
            if (local == null || File.Exists(local))
            {
                return 7;
            }
            Directory.CreateDirectory(local);
            return 0;
        }

        /// <summary>
        /// Removes a file or an empty folder.
        /// </summary>
        public static int AFCRemovePath(IntPtr conn, string path)
        {
            string local = Local(conn, path);
            if (local != null && File.Exists(local))
            {
                File.Delete(local);
                return 0;
            }
            if (local != null && Directory.Exists(local) && Directory.GetFileSystemEntries(local).Length == 0)
            {
                Directory.Delete(local);
                return 0;
            }
            return 8;
        }

        public static int AFCRenamePath(IntPtr conn, string oldPath, string newPath)
        {
            string from = Local(conn, oldPath);
            string to = Local(conn, newPath);
            if (from == null || to == null || File.Exists(to) || Directory.Exists(to))
            {
                return 8;
            }
            if (File.Exists(from))
            {
                File.Move(from, to);
            }
            else if (Directory.Exists(from))
            {
                Directory.Move(from, to);
            }
            else
            {
                return 8;
            }
            return 0;
        }

        public static int AFCFileRefOpen(IntPtr conn, string path, int mode, out long fileRef)
        {
            fileRef = 0;
            string local = Local(conn, path);
            if (local == null || Directory.Exists(local) || !Directory.Exists(System.IO.Path.GetDirectoryName(local)))
            {
                return 8;
            }
            try
            {
                // Every mode other than read-only creates or truncates the file here, so opening
                // an existing file in read-write or append mode empties it. AFC's read-write and
                // append modes keep the file's existing content.
                FileStream stream = mode == AFC_FOPEN_RDONLY ? File.OpenRead(local) : File.Create(local);
                fileRef = Alloc(stream).ToInt64();
                return 0;
            }
            catch (IOException)
            {
                return 8;
            }
        }

        public static int AFCFileRefRead(IntPtr conn, long fileRef, byte[] buffer, ref uint len)
        {
            FileStream stream = Get<FileStream>(new IntPtr(fileRef));
            if (stream == null || Local(conn, string.Empty) == null)
            {
                len = 0;
                return -1;
            }
            len = (uint)stream.Read(buffer, 0, (int)len);
            return 0;
        }

        public static int AFCFileRefWrite(IntPtr conn, long fileRef, byte[] buffer, uint len)
        {
            FileStream stream = Get<FileStream>(new IntPtr(fileRef));
            if (stream == null || Local(conn, string.Empty) == null)
            {
                return -1;
            }
            stream.Write(buffer, 0, (int)len);
            return 0;
        }

        public static int AFCFileRefClose(IntPtr conn, long fileRef)
        {
            FileStream stream = Get<FileStream>(new IntPtr(fileRef));
            if (stream == null)
            {
                return -1;
            }
            stream.Dispose();
            CFRelease(new IntPtr(fileRef));
            return 0;
        }
    }
}
