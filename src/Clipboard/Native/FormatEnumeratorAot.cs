/*
 * Enumerates the clipboard formats offered for virtual files, with a cursor in COM IEnumFORMATETC
 * style. With files, it lists three formats in a fixed order: FileGroupDescriptorW as HGLOBAL,
 * FileContents as IStream and Preferred DropEffect as HGLOBAL. Without files, the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace EZLink.Services.Clipboard.Native
{
    [GeneratedComClass]
    public partial class FormatEnumeratorAot : IEnumFORMATETCAot
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint RegisterClipboardFormat(string lpszFormat);

        private List<FORMATETC_AOT> _formats = new List<FORMATETC_AOT>();
        /// <summary>
        /// Index of the next format to return; it ranges from 0 to _formats.Count.
        /// </summary>
        private int _current = 0;

        public FormatEnumeratorAot(bool hasFiles)
        {
            if (hasFiles)
            {
                // lindex -1 asks for all of the data rather than one item.
                _formats.Add(new FORMATETC_AOT { 
                    cfFormat = (short)RegisterClipboardFormat("FileGroupDescriptorW"), 
                    ptd = IntPtr.Zero,
                    dwAspect = DvAspect.Content, 
                    lindex = -1, 
                    tymed = Tymed.HGlobal 
                });
                _formats.Add(new FORMATETC_AOT { 
                    cfFormat = (short)RegisterClipboardFormat("FileContents"), 
                    ptd = IntPtr.Zero, 
                    dwAspect = DvAspect.Content, 
                    lindex = -1, 
                    tymed = Tymed.IStream 
                });

                _formats.Add(new FORMATETC_AOT { 
                    cfFormat = (short)RegisterClipboardFormat("Preferred DropEffect"), 
                    ptd = IntPtr.Zero, 
                    dwAspect = DvAspect.Content, 
                    lindex = -1, 
                    tymed = Tymed.HGlobal 
                });
            }
        }

        /// <summary>
        /// Returns 0 (S_OK) only when all celt were filled, otherwise 1 (S_FALSE). For example,
        /// with 3 formats and the cursor at 0, Next(2) fetches 2 and returns 0; the following
        /// Next(2) fetches 1 and returns 1, leaving the cursor at 3.
        /// </summary>
        public int Next(int celt, FORMATETC_AOT[] rgelt, int[] pceltFetched)
        {
            int fetched = 0;
            if (celt <= 0 || rgelt == null || _current >= _formats.Count)
            {
                if (pceltFetched != null && pceltFetched.Length > 0) pceltFetched[0] = 0;
                return 1;
            }

            for (int i = 0; i < celt && _current < _formats.Count; i++)
            {
                rgelt[i] = _formats[_current];
                _current++;
                fetched++;
            }

            if (pceltFetched != null && pceltFetched.Length > 0) pceltFetched[0] = fetched;
            return (fetched == celt) ? 0 : 1;
        }

        /// <summary>
        /// Past the end, it clamps the cursor and returns 1. For example, with count 3 and the
        /// cursor at 2, Skip(2) sets the cursor to 3.
        /// </summary>
        public int Skip(int celt)
        {
            if (_current + celt <= _formats.Count)
            {
                _current += celt;
                return 0;
            }
            _current = _formats.Count;
            return 1;
        }

        public int Reset()
        {
            _current = 0;
            return 0;
        }

        /// <summary>
        /// Built with false to skip registration, then given a copy of the list and the cursor, so
        /// the clone advances independently of this one.
        /// </summary>
        public void Clone(out IEnumFORMATETCAot? newEnum)
        {
            var clone = new FormatEnumeratorAot(false);
            clone._formats = new List<FORMATETC_AOT>(_formats);
            clone._current = _current;
            newEnum = clone;
        }
    }
}
