/*
 * Tests the virtual-file clipboard data object from both sides. Offer builds a two-file
 * VirtualFileDataObjectAot whose supplier fills each file's lazy stream in two halves, puts it on
 * the clipboard, and returns it along with the IDataObjectAot a paste target sees. The tests then
 * check the descriptor, contents and drop effect, the HRESULTs returned for refused requests, and
 * the IStream pointer in the medium. They also cover format enumeration, stream seeking and
 * reading, and the blocking behaviour of LazyRemoteStream on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ClipboardExample;
using EZLink.Services.Clipboard.Native;
using Xunit;

namespace Tests
{
    public unsafe class ClipboardTests
    {
        /// <summary>
        /// The first file is 70000 bytes counting 0 to 255 over and over, because the byte cast
        /// wraps; the second is the 11 UTF-8 bytes of "README text", matching the sizes asserted in
        /// the descriptor test.
        /// </summary>
        private static readonly byte[][] Contents = { Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray(), "README text"u8.ToArray() };

        /// <summary>
        /// The data object as its host makes it: the supplier writes the first half of each requested
        /// file at once and the rest from another thread a little later, as a remote side would.
        /// </summary>
        private static (VirtualFileDataObjectAot, IDataObjectAot) Offer()
        {
            var files = new List<VirtualFile> { new VirtualFile { Name = "data.bin", Size = Contents[0].Length }, new VirtualFile { Name = "README", Size = Contents[1].Length } };
            // The supplier gets the file index and its stream; the cast assumes the stream is
            // always a VirtualStreamWrapperAot and would throw otherwise.
            var dataObject = new VirtualFileDataObjectAot(files, (index, stream) =>
            {
                ((VirtualStreamWrapperAot)stream).GetInternalStream(out var lazy);
                var bytes = Contents[index];
                // Integer halving splits 70000 into 35000 and 35000, and 11 into 5 and 6. Any read
                // of a whole file must therefore wait for the delayed second write.
                lazy.Write(bytes, 0, bytes.Length / 2);
                Task.Run(() => { Thread.Sleep(300); lazy.Write(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2); });
            });
            VirtualFileDataObjectAot.SetToClipboard(dataObject);
            return (dataObject, PasteTarget.Through<IDataObjectAot>(dataObject));
        }

        /// <summary>
        /// Fails the test if the call returns normally; otherwise it gives back the HResult of
        /// whatever exception was thrown.
        /// </summary>
        private static int HResult(Action call) => Assert.ThrowsAny<Exception>(call).HResult;

        [Fact]
        public void PasteTargetReadsNamesSizesBytesAndDropEffect()
        {
            var (_, data) = Offer();
            Assert.Equal(new[] { ("data.bin", 70000L), ("README", 11L) }, PasteTarget.Descriptor(data));
            Assert.Equal(Contents[0], PasteTarget.ReadAll(PasteTarget.Contents(data, 0)));
            Assert.Equal(Contents[1], PasteTarget.ReadAll(PasteTarget.Contents(data, 1)));
            // 5 is the standard DROPEFFECT_COPY (1) combined with DROPEFFECT_LINK (4).
            Assert.Equal(5, PasteTarget.ReadHGlobalInt(data, "Preferred DropEffect"));
        }

        [Fact]
        public void DataObjectRefusesUnknownFormatsAndIndexes()
        {
            var (_, data) = Offer();
            var unknown = PasteTarget.Format("HTML Format", Tymed.HGlobal);
            var contents = PasteTarget.Format("FileContents", Tymed.IStream, 5);
            // 0x80040064 is the standard DV_E_FORMATETC, the refusal for a format the object does
            // not offer.
            Assert.Equal(unchecked((int)0x80040064), data.QueryGetData(ref unknown));
            // QueryGetData accepts FileContents with index 5 even though only two files exist, so
            // the index is checked by GetData alone, as the next line shows.
            Assert.Equal(0, data.QueryGetData(ref contents));
            Assert.Equal(unchecked((int)0x80040064), HResult(() => data.GetData(ref contents, out _)));
            // 2 is the standard DATADIR_SET direction; enumerating it gives E_NOTIMPL
            // (0x80004001), while direction 1 (get) works in the enumerator test.
            Assert.Equal(unchecked((int)0x80004001), HResult(() => data.EnumFormatEtc(2)));
        }

        [Fact]
        public void FileContentsMediumHoldsAnIStreamPointer()
        {
            var (dataObject, _) = Offer();
            var contents = PasteTarget.Format("FileContents", Tymed.IStream, 0);
            dataObject.GetData(ref contents, out var medium);
            // QueryInterface for IStream returning the same pointer shows the medium already
            // carries an IStream. That call adds a reference, so two Releases follow: one for it
            // and one for the reference held in the medium.
            Marshal.QueryInterface(medium.unionmember, typeof(IStreamAot).GUID, out var stream);
            Assert.Equal(medium.unionmember, stream);
            Marshal.Release(stream);
            Marshal.Release(medium.unionmember);
        }

        [Fact]
        public void FormatEnumeratorMovesAsDescribed()
        {
            var (_, data) = Offer();
            var formats = data.EnumFormatEtc(1);
            var got = new FORMATETC_AOT[2];
            var fetched = new int[1];
            // The first Next(2) returns S_OK with two formats, the second being IStream. The next
            // Next(2) returns S_FALSE (1) with just one, an HGlobal format, so the enumerator
            // holds three entries.
            Assert.Equal(0, formats.Next(2, got, fetched));
            Assert.Equal(2, fetched[0]);
            Assert.Equal(Tymed.IStream, got[1].tymed);
            Assert.Equal(1, formats.Next(2, got, fetched));
            Assert.Equal(1, fetched[0]);
            Assert.Equal(Tymed.HGlobal, got[0].tymed);

            Assert.Equal(0, formats.Reset());
            Assert.Equal(0, formats.Skip(1));
            // The clone is taken at position 1, after Reset and Skip(1). The Skip(5) and Next on
            // the original that follow must not move it, so the clone still yields IStream.
            formats.Clone(out var clone);
            Assert.Equal(1, formats.Skip(5));
            Assert.Equal(1, formats.Next(1, got, fetched));
            Assert.Equal(0, fetched[0]);
            Assert.Equal(0, clone!.Next(1, got, fetched));
            Assert.Equal(Tymed.IStream, got[0].tymed);
        }

        [Fact]
        public void StreamSeeksAndRefusesWrites()
        {
            var (_, data) = Offer();
            var stream = PasteTarget.Contents(data, 1);
            long position;
            // Origin 2 is STREAM_SEEK_END, so -4 from the 11-byte end gives 7; reading 4 bytes
            // from there yields "text". Origin 0 below is STREAM_SEEK_SET.
            stream.Seek(-4, 2, (nint)(&position));
            Assert.Equal(7, position);
            var buffer = new byte[4];
            int read;
            fixed (byte* p = buffer) stream.Read(p, 4, (nint)(&read));
            // Writes are refused with E_NOTIMPL regardless of the null buffer.
            Assert.Equal(unchecked((int)0x80004001), HResult(() => stream.Write(null, 4, 0)));
            Assert.Equal("text"u8.ToArray(), buffer);
            stream.Seek(1, 0, (nint)(&position));
            Assert.Equal(1, position);
        }

        [Fact]
        public void LazyStreamReadWaitsForBytesAndEndsAtTheSize()
        {
            // The stream is created for 6 bytes, while the reader asks for 10.
            var stream = new LazyRemoteStream(6);
            var read = Task.Run(() => { var b = new byte[10]; return b[..stream.Read(b, 0, 10)]; });
            stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            // With 3 of 6 bytes present, Read must still block rather than return a partial count.
            Assert.False(read.Wait(200));
            stream.Write(new byte[] { 4, 5, 6 }, 0, 3);
            Assert.True(read.Wait(5000));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, read.Result);
            // Once all 6 declared bytes have been read, Read returns 0 at once instead of waiting.
            Assert.Equal(0, stream.Read(new byte[4], 0, 4));
        }
    }
}
