/*
 * Wraps one AFC file reference as a forward-only Stream that either reads or writes, depending on
 * the factory used. Reads and writes pass through a fresh buffer of the requested size and raise
 * IOException on any non-zero AFC result; Length and Position both report the running byte count,
 * while Seek and SetLength throw. Disposing closes the file reference once.
 */
using System;
using System.IO;
using U.MobileTool;

namespace U.Mobile
{
    /// <summary>
    /// A file on an iPhone, read or written through an AFC connection. Length is the number of
    /// bytes read or written so far.
    /// </summary>
    public class iPhoneFile : Stream
    {
        private IntPtr afcHandle;
        private long fileRef;
        private bool write;
        private long length;

        private iPhoneFile(IntPtr afc, string path, int mode)
        {
            // A non-zero result means the open failed; throwing from the constructor leaves no
            // half-made stream to dispose.
            if (IphoneApi.AFCFileRefOpen(afc, path, mode, out fileRef) != 0)
            {
                throw new IOException("AFC can't open " + path);
            }
            afcHandle = afc;
            // Any mode other than read-only counts as writing, which decides CanRead and CanWrite.
            write = mode != IphoneApi.AFC_FOPEN_RDONLY;
        }

        /// <summary>
        /// Creates or truncates the file.
        /// </summary>
        public static Stream OpenWrite(IntPtr device, IntPtr afc, string path)
        {
            return new iPhoneFile(afc, path, IphoneApi.AFC_FOPEN_WRONLY);
        }

        public static Stream OpenRead(IntPtr device, IntPtr afc, string path)
        {
            return new iPhoneFile(afc, path, IphoneApi.AFC_FOPEN_RDONLY);
        }

        public override bool CanRead
        {
            get { return !write; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return write; }
        }

        public override long Length
        {
            get { return length; }
        }

        public override long Position
        {
            get { return length; }
            set { throw new NotSupportedException(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] chunk = new byte[count];
            // read goes in as the room requested and comes back as the number of bytes AFC gave; 0
            // ends a caller's read loop.
            uint read = (uint)count;
            if (IphoneApi.AFCFileRefRead(afcHandle, fileRef, chunk, ref read) != 0)
            {
                throw new IOException("AFC read failed");
            }
            // Only the bytes actually read are copied, e.g. 300 of a 1024-byte request land in
            // buffer starting at offset.
            Array.Copy(chunk, 0, buffer, offset, read);
            length += read;
            return (int)read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] chunk = new byte[count];
            Array.Copy(buffer, offset, chunk, 0, count);
            if (IphoneApi.AFCFileRefWrite(afcHandle, fileRef, chunk, (uint)count) != 0)
            {
                throw new IOException("AFC write failed");
            }
            length += count;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            // fileRef is zeroed after closing, so a second Dispose does not close it again.
            if (fileRef != 0)
            {
                IphoneApi.AFCFileRefClose(afcHandle, fileRef);
                fileRef = 0;
            }
            base.Dispose(disposing);
        }
    }
}
