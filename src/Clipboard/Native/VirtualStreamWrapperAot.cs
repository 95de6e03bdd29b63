/*
 * Exposes one virtual file as a read-only COM IStream over a LazyRemoteStream sized to the file.
 * The constructor immediately passes its index and itself to the callback, so whatever supplies
 * the remote bytes can reach the inner stream through GetInternalStream. Read and Seek forward to
 * that stream and turn any exception into E_FAIL. Write, SetSize, CopyTo and Clone return
 * E_NOTIMPL, and commit, revert and locking do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.IO;

namespace EZLink.Services.Clipboard.Native
{
    [GeneratedComClass]
    public partial class VirtualStreamWrapperAot : IStreamAot
    {
        private readonly VirtualFile _file;
        private readonly int _index;
        private readonly Action<int, IStreamAot> _onStreamRequest;
        private LazyRemoteStream _internalStream;

        public VirtualStreamWrapperAot(VirtualFile file, int index, Action<int, IStreamAot> onStreamRequest)
        {
            _file = file;
            _index = index;
            _onStreamRequest = onStreamRequest;
            _internalStream = new LazyRemoteStream(file.Size);
            // The callback runs inside the constructor, before GetData hands the stream's COM
            // pointer to the caller.
            onStreamRequest(index, this);
        }

        public void GetInternalStream(out LazyRemoteStream stream) => stream = _internalStream;

        public unsafe void Read(byte* pv, int cb, nint pcbRead)
        {
            try
            {
                // The pool may return a larger array, but only cb bytes are requested from the
                // stream and only the bytes actually read are copied out.
                var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(cb);
                int read = 0;
                try
                {
                    // Without a Seek, this reads on from the current position.
                    read = _internalStream.Read(buffer, 0, cb);
                    if (read > 0) Marshal.Copy(buffer, 0, (nint)pv, read);
                }
                finally
                {
                    System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                }

                // pcbRead is optional in IStream, so the count is written only through a non-null
                // pointer.
                if (pcbRead != nint.Zero)
                    Marshal.WriteInt32(pcbRead, read);
            }
            catch (Exception)
            {
                // On failure it reports zero bytes read and surfaces as HRESULT 0x80004005
                // (E_FAIL).
                if (pcbRead != nint.Zero) Marshal.WriteInt32(pcbRead, 0);
                throw new COMException("Read Error", unchecked((int)0x80004005));
            }
        }

        public unsafe void Write(byte* pv, int cb, nint pcbWritten) => throw new COMException("Write not supported", unchecked((int)0x80004001));

        public void Seek(long dlibMove, int dwOrigin, nint plibNewPosition)
        {
            try
            {
                // IStream origins 0, 1 and 2 (set, current, end) map one-to-one onto SeekOrigin
                // Begin, Current and End.
                long newPos = _internalStream.Seek(dlibMove, (SeekOrigin)dwOrigin);
                if (plibNewPosition != nint.Zero)
                    Marshal.WriteInt64(plibNewPosition, newPos);
            }
            catch { throw new COMException("Seek Error", unchecked((int)0x80004005)); }
        }

        public void SetSize(long libNewSize) => throw new COMException("Not supported", unchecked((int)0x80004001));
        public void CopyTo(IStreamAot? pstm, long cb, nint pcbRead, nint pcbWritten) => throw new COMException("Not supported", unchecked((int)0x80004001));
        public void Commit(int grfCommitFlags) { }
        public void Revert() { }
        public void LockRegion(long libOffset, long cb, int dwLockType) { }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { }

        /// <summary>
        /// Fills only the size and the stream type; grfStatFlag is ignored, so no name is returned.
        /// </summary>
        public void Stat(out STATSTG_AOT pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG_AOT
            {
                cbSize = _file.Size,
                type = StatStgType.STGTY_STREAM
            };
        }

        public void Clone(out IStreamAot? ppstm) => throw new COMException("Not supported", unchecked((int)0x80004001));
    }
}
