/*
 * Exposes a COM IStream as a System.IO.Stream by forwarding each member to the matching IStream
 * call. Every member that touches the stream first checks that it is on the UI thread.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;

namespace SyleTia
{
    /// <summary>
    /// Implements a 'System.IO.Stream' representation for an 'IStream'.
    /// </summary>
    internal sealed class StreamWrapper : Stream
    {
        public StreamWrapper(IStream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Reading is reported as possible only when a stream was given; seeking and writing are
        /// always reported as possible.
        /// </summary>
        public override bool CanRead => stream != null;

        public override bool CanSeek => true;

        public override bool CanWrite => true;

        public override void Flush()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            this.stream.Commit((uint)STGC.STGC_DEFAULT);
        }

        public override long Length
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                STATSTG[] stats = new STATSTG[1];
                this.stream.Stat(stats, (uint)STATFLAG.STATFLAG_DEFAULT);

                // The size comes from Stat and is read again on each access.
                return (long)stats[0].cbSize.QuadPart;
            }
        }

        public override long Position
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                // The IStream keeps the position itself, so seeking by zero from the current point
                // reads it.
                return this.Seek(0, SeekOrigin.Current);
            }
            set
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                this.Seek(value, SeekOrigin.Begin);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            uint bytesRead;

            // IStream.Read fills its array from index 0, so with a nonzero offset it reads into a
            // copy of the buffer's tail and copies that back. A short read is returned as it is,
            // not retried.
            byte[] buf = buffer;
            if (offset != 0)
            {
                buf = new byte[buffer.Length - offset];
                Array.Copy(buffer, offset, buf, 0, buf.Length);
            }

            this.stream.Read(buf, (uint)count, out bytesRead);

            if (offset != 0)
            {
                buf.CopyTo(buffer, offset);
            }

            return (int)bytesRead;
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // SeekOrigin Begin, Current and End have the same values 0, 1 and 2 as the STREAM_SEEK
            // values, so origin is passed through unchanged. The new absolute position comes back
            // in newPos.
            LARGE_INTEGER pos = new LARGE_INTEGER();
            ULARGE_INTEGER[] newPos = new ULARGE_INTEGER[1];
            pos.QuadPart = offset;
            this.stream.Seek(pos, (uint)origin, newPos);
            return (long)newPos[0].QuadPart;
        }

        public override void SetLength(long value)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (!CanWrite)
            {
                throw new InvalidOperationException();
            }

            ULARGE_INTEGER uLong = new ULARGE_INTEGER();
            uLong.QuadPart = (ulong)value;
            this.stream.SetSize(uLong);
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (!CanWrite)
            {
                throw new InvalidOperationException();
            }
            // As in Read, a nonzero offset writes from a copy of the tail. Unlike Read, writing
            // fewer than count bytes throws IOException, and a count of 0 writes nothing.
            if (count > 0)
            {
                uint bytesWritten;

                byte[] buf = buffer;
                if (offset != 0)
                {
                    buf = new byte[buffer.Length - offset];
                    Array.Copy(buffer, offset, buf, 0, buf.Length);
                }

                this.stream.Write(buf, (uint)count, out bytesWritten);
                if (bytesWritten != count)
                {
                    throw new IOException("Failed to write all data to IStream");
                }

                if (offset != 0)
                {
                    buf.CopyTo(buffer, offset);
                }
            }
        }

        private readonly IStream stream;
    }
}
