// Part of the Visual Studio stand-in: a COM IStream over memory, as the IDE hands packages for
// the solution's user options.
using System;
using System.IO;
using Microsoft.VisualStudio.OLE.Interop;

namespace VisualStudio.StandIn
{
    public sealed class ComStream : IStream
    {
        private readonly MemoryStream stream;

        public ComStream(byte[] data = null)
        {
            stream = new MemoryStream();
            if (data != null)
            {
                stream.Write(data, 0, data.Length);
                stream.Position = 0;
            }
        }

        public byte[] ToArray() => stream.ToArray();

        public void Read(byte[] pv, uint cb, out uint pcbRead)
        {
            pcbRead = (uint)stream.Read(pv, 0, (int)cb);
        }

        public void Write(byte[] pv, uint cb, out uint pcbWritten)
        {
            stream.Write(pv, 0, (int)cb);
            pcbWritten = cb;
        }

        public void Seek(LARGE_INTEGER dlibMove, uint dwOrigin, ULARGE_INTEGER[] plibNewPosition)
        {
            long position = stream.Seek(dlibMove.QuadPart, (SeekOrigin)dwOrigin);
            if (plibNewPosition != null && plibNewPosition.Length > 0)
                plibNewPosition[0].QuadPart = (ulong)position;
        }

        public void SetSize(ULARGE_INTEGER libNewSize) => stream.SetLength((long)libNewSize.QuadPart);

        /// <summary>
        /// Only the size is filled in and grfStatFlag is ignored, unlike a full IStream, whose Stat
        /// also reports the stream type and, unless told not to, its name.
        /// </summary>
        public void Stat(STATSTG[] pstatstg, uint grfStatFlag)
        {
            pstatstg[0].cbSize.QuadPart = (ulong)stream.Length;
        }

        public void Commit(uint grfCommitFlags) { }

        public void CopyTo(IStream pstm, ULARGE_INTEGER cb, ULARGE_INTEGER[] pcbRead, ULARGE_INTEGER[] pcbWritten) => throw new NotImplementedException();
        public void Revert() => throw new NotImplementedException();
        public void LockRegion(ULARGE_INTEGER libOffset, ULARGE_INTEGER cb, uint dwLockType) => throw new NotImplementedException();
        public void UnlockRegion(ULARGE_INTEGER libOffset, ULARGE_INTEGER cb, uint dwLockType) => throw new NotImplementedException();
        public void Clone(out IStream ppstm) => throw new NotImplementedException();
    }
}
