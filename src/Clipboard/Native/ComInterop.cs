/*
 * The OLE clipboard types the virtual-file classes implement and exchange, as source-generated
 * COM interfaces in the vtable order and with the IIDs of IDataObject, IEnumFORMATETC and IStream,
 * and the structures and constants in their native layouts and values.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace EZLink.Services.Clipboard.Native
{
    /// <summary>
    /// The value is DVASPECT_CONTENT, the full rendering of the data.
    /// </summary>
    public enum DvAspect
    {
        Content = 1
    }

    /// <summary>
    /// TYMED_HGLOBAL and TYMED_ISTREAM carry their native bit values. The enum is marked Flags
    /// because one FORMATETC may ask for several media at once.
    /// </summary>
    [Flags]
    public enum Tymed
    {
        HGlobal = 1,
        IStream = 4
    }

    public enum StatStgType
    {
        /// <summary>
        /// STGTY_STREAM, the type a stream reports in STATSTG.
        /// </summary>
        STGTY_STREAM = 2
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FORMATETC_AOT
    {
        /// <summary>
        /// CLIPFORMAT is 16-bit. Registered formats above 0x7FFF therefore read as negative here,
        /// and ptd stays zero for device-independent data.
        /// </summary>
        public short cfFormat;
        public IntPtr ptd;
        public DvAspect dwAspect;
        public int lindex;
        public Tymed tymed;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct STGMEDIUM_AOT
    {
        public Tymed tymed;
        /// <summary>
        /// This holds the hGlobal or the IStream pointer, whichever tymed names.
        /// </summary>
        public nint unionmember;
        public nint pUnkForRelease;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct STATSTG_AOT
    {
        public nint pwcsName;
        public StatStgType type;
        /// <summary>
        /// ULARGE_INTEGER and the three FILETIMEs are read as 64-bit longs.
        /// </summary>
        public long cbSize;
        public long mtime;
        public long ctime;
        public long atime;
        public int grfMode;
        public int grfLocksSupported;
        public Guid clsid;
        public int grfStateBits;
        public int reserved;
    }

    [GeneratedComInterface]
    [Guid("0000010e-0000-0000-C000-000000000046")]
    public partial interface IDataObjectAot
    {
        /// <summary>
        /// The methods follow the vtable order after IUnknown. Those without PreserveSig throw on a
        /// failing HRESULT; the PreserveSig ones return it so that results such as S_FALSE can be
        /// seen.
        /// </summary>
        void GetData(ref FORMATETC_AOT format, out STGMEDIUM_AOT medium);
        void GetDataHere(ref FORMATETC_AOT format, ref STGMEDIUM_AOT medium);
        [PreserveSig] int QueryGetData(ref FORMATETC_AOT format);
        [PreserveSig] int GetCanonicalFormatEtc(ref FORMATETC_AOT formatIn, out FORMATETC_AOT formatOut);
        void SetData(ref FORMATETC_AOT formatIn, ref STGMEDIUM_AOT medium, [MarshalAs(UnmanagedType.Bool)] bool release);
        IEnumFORMATETCAot EnumFormatEtc(int direction);
        [PreserveSig] int DAdvise(ref FORMATETC_AOT pFormatetc, int advf, nint adviseSink, out int connection);
        void DUnadvise(int connection);
        [PreserveSig] int EnumDAdvise(out nint enumAdvise);
    }

    [GeneratedComInterface]
    [Guid("00000103-0000-0000-C000-000000000046")]
    public partial interface IEnumFORMATETCAot
    {
        /// <summary>
        /// A PreserveSig Next returns S_FALSE (1) when fewer than celt formats remain. Asking for 8
        /// with 3 left fills three entries, sets pceltFetched[0] to 3 and returns 1.
        /// </summary>
        [PreserveSig]
        int Next(int celt,
            [Out, MarshalUsing(CountElementName = nameof(celt))] FORMATETC_AOT[] rgelt,
            [Out, MarshalUsing(ConstantElementCount = 1)] int[] pceltFetched);
        [PreserveSig] int Skip(int celt);
        [PreserveSig] int Reset();
        void Clone(out IEnumFORMATETCAot? newEnum);
    }

    [GeneratedComInterface]
    [Guid("0000000c-0000-0000-C000-000000000046")]
    public unsafe partial interface IStreamAot
    {
        /// <summary>
        /// pcbRead, pcbWritten and plibNewPosition are raw addresses, either that of a local or
        /// zero when the count is not wanted.
        /// </summary>
        void Read(byte* pv, int cb, nint pcbRead);
        void Write(byte* pv, int cb, nint pcbWritten);
        /// <summary>
        /// dwOrigin 0, 1 and 2 are STREAM_SEEK_SET, STREAM_SEEK_CUR and STREAM_SEEK_END.
        /// </summary>
        void Seek(long dlibMove, int dwOrigin, nint plibNewPosition);
        void SetSize(long libNewSize);
        void CopyTo(IStreamAot? pstm, long cb, nint pcbRead, nint pcbWritten);
        void Commit(int grfCommitFlags);
        void Revert();
        void LockRegion(long libOffset, long cb, int dwLockType);
        void UnlockRegion(long libOffset, long cb, int dwLockType);
        void Stat(out STATSTG_AOT pstatstg, int grfStatFlag);
        void Clone(out IStreamAot? ppstm);
    }
}
