/*
 * An OLE IDataObject placed on the clipboard to describe a list of remote files. A paste target
 * asks for FileGroupDescriptorW to learn the files, then for FileContents with lindex selecting
 * each file, and each such request builds a fresh VirtualStreamWrapperAot that registers itself
 * through the callback. Preferred DropEffect returns a fixed effect value. The three format IDs
 * are registered once in the constructor and compared against each request's cfFormat.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace EZLink.Services.Clipboard.Native
{
    [GeneratedComClass]
    public partial class VirtualFileDataObjectAot : IDataObjectAot
    {
        private readonly List<VirtualFile> _files;
        private readonly Action<int, IStreamAot> _onStreamRequest;
        private readonly short _cfFileDescriptor;
        private readonly short _cfFileContents;
        private readonly short _cfPreferredDropEffect;

        private const uint GMEM_MOVEABLE = 0x0002;
        private const uint GMEM_ZEROINIT = 0x0040;
        private const uint GHND = GMEM_MOVEABLE | GMEM_ZEROINIT;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegisterClipboardFormat(string lpszFormat);

        [LibraryImport("ole32.dll")]
        private static partial int OleSetClipboard(IDataObjectAot pDataObj);

        [DllImport("kernel32.dll")]
        private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);
        [DllImport("kernel32.dll")]
        private static extern nint GlobalLock(nint hMem);
        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(nint hMem);

        public VirtualFileDataObjectAot(List<VirtualFile> files, Action<int, IStreamAot> onStreamRequest)
        {
            _files = files;
            _onStreamRequest = onStreamRequest;
            _cfFileDescriptor = (short)RegisterClipboardFormat("FileGroupDescriptorW");
            _cfFileContents = (short)RegisterClipboardFormat("FileContents");
            _cfPreferredDropEffect = (short)RegisterClipboardFormat("Preferred DropEffect");
        }

        /// <summary>
        /// Retries because OleSetClipboard can fail while another window holds the clipboard open:
        /// up to 10 attempts 50 ms apart, about 500 ms in all. After that it throws with the last
        /// HRESULT.
        /// </summary>
        public static void SetToClipboard(VirtualFileDataObjectAot dataObject)
        {
            int attempts = 10;
            int hr = 0;
            while (attempts-- > 0)
            {
                hr = OleSetClipboard(dataObject);
                if (hr == 0) return;
                System.Threading.Thread.Sleep(50);
            }
            throw new COMException($"OleSetClipboard failed. HRESULT: {hr}");
        }

        public void GetData(ref FORMATETC_AOT format, out STGMEDIUM_AOT medium)
        {
            medium = new STGMEDIUM_AOT();
            var cf = format.cfFormat;

            if (cf == _cfFileDescriptor)
            {
                medium.tymed = Tymed.HGlobal;
                medium.unionmember = GetFileGroupDescriptorHGlobal();
                medium.pUnkForRelease = IntPtr.Zero;
                return;
            }

            if (cf == _cfFileContents)
            {
                // lindex selects the file. An index outside 0..Count-1 skips this branch and
                // reaches the DV_E_FORMATETC throw at the end.
                int index = format.lindex;
                if (index >= 0 && index < _files.Count)
                {
                    medium.tymed = Tymed.IStream;
                    var stream = new VirtualStreamWrapperAot(_files[index], index, _onStreamRequest);
                    // Hands over the new stream's IStream pointer (the wrapper's IUnknown is a
                    // different pointer); with pUnkForRelease zero, the receiver releases the
                    // medium itself.
                    nint unknown = new StrategyBasedComWrappers().GetOrCreateComInterfaceForObject(stream, CreateComInterfaceFlags.None);
                    Marshal.QueryInterface(unknown, typeof(IStreamAot).GUID, out medium.unionmember);
                    Marshal.Release(unknown);
                    medium.pUnkForRelease = IntPtr.Zero;
                    return;
                }
            }
            else if (cf == _cfPreferredDropEffect)
            {
                medium.tymed = Tymed.HGlobal;
                medium.unionmember = GetPreferredDropEffectHGlobal();
                medium.pUnkForRelease = IntPtr.Zero;
                return;
            }

            throw new COMException("Invalid format", unchecked((int)0x80040064));
        }

        public void GetDataHere(ref FORMATETC_AOT format, ref STGMEDIUM_AOT medium) => throw new COMException("Not supported", unchecked((int)0x80004001));
        
        /// <summary>
        /// Returns S_OK for the three known formats and 0x80040064 (DV_E_FORMATETC) for any other;
        /// only cfFormat is checked, not tymed or lindex.
        /// </summary>
        public int QueryGetData(ref FORMATETC_AOT format)
        {
            var cf = format.cfFormat;
            return (cf == _cfFileDescriptor || cf == _cfFileContents || cf == _cfPreferredDropEffect) ? 0 : unchecked((int)0x80040064);
        }
        
        /// <summary>
        /// 0x80040130 is DATA_S_SAMEFORMATETC, meaning the input format is also the canonical one.
        /// </summary>
        public int GetCanonicalFormatEtc(ref FORMATETC_AOT formatIn, out FORMATETC_AOT formatOut) { formatOut = formatIn; return unchecked((int)0x80040130); }
        public void SetData(ref FORMATETC_AOT formatIn, ref STGMEDIUM_AOT medium, bool release) => throw new COMException("Not supported", unchecked((int)0x80004001));
        public IEnumFORMATETCAot EnumFormatEtc(int direction) 
        {
            // Direction 1 is DATADIR_GET; set-direction enumeration is not offered.
            if (direction == 1) return new FormatEnumeratorAot(_files != null && _files.Count > 0);
            throw new COMException("Not supported", unchecked((int)0x80004001));
        }
        /// <summary>
        /// 0x80040201 is OLE_E_ADVISENOTSUPPORTED; change notifications are not offered.
        /// </summary>
        public int DAdvise(ref FORMATETC_AOT pFormatetc, int advf, nint adviseSink, out int connection) { connection = 0; return unchecked((int)0x80040201); }
        public void DUnadvise(int connection) { }
        public int EnumDAdvise(out nint enumAdvise) { enumAdvise = nint.Zero; return unchecked((int)0x80040201); }

        private nint GetPreferredDropEffectHGlobal()
        {
            // Allocates a zeroed, movable 4-byte block; because pUnkForRelease is zero, the
            // receiver frees it after GetData.
            nint hGlobal = GlobalAlloc(GHND, (nuint)sizeof(int));
            if (hGlobal == nint.Zero) return nint.Zero;
            nint ptr = GlobalLock(hGlobal);
            try { Marshal.WriteInt32(ptr, 5); } // DROPEFFECT_COPY = 1 | DROPEFFECT_LINK = 4 -> 5
            finally { GlobalUnlock(hGlobal); }
            return hGlobal;
        }

        /// <summary>
        /// A FILEGROUPDESCRIPTORW: the file count, then one 592-byte FILEDESCRIPTORW per file whose
        /// flags (FD_FILESIZE | FD_PROGRESSUI) say that the size at offsets 64 (high) and 68 (low)
        /// is valid, with the UTF-16 name at offset 72, at most 259 characters and zero-ended.
        /// </summary>
        private nint GetFileGroupDescriptorHGlobal()
        {
            const int descriptorSize = 592;
            nint hGlobal = GlobalAlloc(GHND, (nuint)(4 + descriptorSize * _files.Count));
            if (hGlobal == nint.Zero) return nint.Zero;
            nint ptr = GlobalLock(hGlobal);
            try
            {
                Marshal.WriteInt32(ptr, _files.Count);
                for (int i = 0; i < _files.Count; i++)
                {
                    nint descriptor = ptr + 4 + i * descriptorSize;
                    Marshal.WriteInt32(descriptor, 0x4040);
                    Marshal.WriteInt32(descriptor + 64, (int)(_files[i].Size >> 32));
                    Marshal.WriteInt32(descriptor + 68, (int)(_files[i].Size & 0xFFFFFFFF));
                    var name = _files[i].Name.ToCharArray(0, Math.Min(_files[i].Name.Length, 259));
                    Marshal.Copy(name, 0, descriptor + 72, name.Length);
                }
            }
            finally { GlobalUnlock(hGlobal); }
            return hGlobal;
        }
    }
}
