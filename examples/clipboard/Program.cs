/*
 * Example: offers files on the clipboard as virtual files, doing the part of the host that owns
 * remote files (a callback that, like the remote side, writes each requested file's bytes into its
 * stream in chunks from another thread), then reads them back as a paste target does, through the
 * COM pointers.
 *   Clipboard <file>...
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading;
using System.Threading.Tasks;
using EZLink.Services;
using EZLink.Services.Clipboard.Native;

namespace ClipboardExample
{
    /// <summary>What a paste target does with the data object, through its COM interfaces.</summary>
    public static unsafe class PasteTarget
    {
        [DllImport("kernel32.dll")]
        private static extern nint GlobalLock(nint hMem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterClipboardFormat(string lpszFormat);

        /// <summary>
        /// One ComWrappers instance serves both directions: it makes the COM pointer for a managed
        /// object, and it wraps pointers handed back, such as the stream from FileContents.
        /// </summary>
        private static readonly StrategyBasedComWrappers Wrappers = new StrategyBasedComWrappers();

        /// <summary>A COM object reached only through its interface pointer.</summary>
        public static T Through<T>(object managed)
        {
            // The pointer returned here carries a reference the caller owns, so it is released
            // once the wrapper exists. Without CreateObjectFlags.Unwrap, the result is a new COM
            // wrapper rather than the managed object, so every call goes through the vtable and
            // the generated marshalling.
            nint unknown = Wrappers.GetOrCreateComInterfaceForObject(managed, CreateComInterfaceFlags.None);
            try { return (T)Wrappers.GetOrCreateObjectForComInstance(unknown, CreateObjectFlags.UniqueInstance); }
            finally { Marshal.Release(unknown); }
        }

        /// <summary>
        /// RegisterClipboardFormat gives the same id for the same name each time. Ids from 0xC000
        /// up turn negative in the short, e.g. 0xC0F3 becomes -16141, which is why formats are
        /// printed masked with 0xFFFF. For FileContents, lindex selects the file; -1 asks for the
        /// whole content.
        /// </summary>
        public static FORMATETC_AOT Format(string name, Tymed tymed, int lindex = -1) =>
            new FORMATETC_AOT { cfFormat = (short)RegisterClipboardFormat(name), dwAspect = DvAspect.Content, lindex = lindex, tymed = tymed };

        /// <summary>
        /// Reads the first four bytes of the HGLOBAL the data object returns for a format, as an
        /// int.
        /// </summary>
        public static int ReadHGlobalInt(IDataObjectAot data, string format)
        {
            var f = Format(format, Tymed.HGlobal);
            data.GetData(ref f, out var medium);
            return Marshal.ReadInt32(GlobalLock(medium.unionmember));
        }

        /// <summary>
        /// The block is a UINT item count followed by 592-byte FILEDESCRIPTORW records. In each
        /// record, nFileSizeHigh is at offset 64, nFileSizeLow at 68, and the 260-character name at
        /// 72. For i = 2, the record starts at block + 4 + 1184.
        /// </summary>
        public static List<(string Name, long Size)> Descriptor(IDataObjectAot data)
        {
            var f = Format("FileGroupDescriptorW", Tymed.HGlobal);
            data.GetData(ref f, out var medium);
            nint block = GlobalLock(medium.unionmember);
            var files = new List<(string, long)>();
            for (int i = 0; i < Marshal.ReadInt32(block); i++)
            {
                nint descriptor = block + 4 + i * 592;
                // The (uint) casts stop sign extension. A high word of 1 and a low word of
                // 0x80000010 give 4294967296 + 2147483664, not a negative number.
                long size = (long)(uint)Marshal.ReadInt32(descriptor + 64) << 32 | (uint)Marshal.ReadInt32(descriptor + 68);
                files.Add((Marshal.PtrToStringUni(descriptor + 72)!, size));
            }
            return files;
        }

        /// <summary>
        /// The IStream pointer in unionmember belongs to the receiver. It is wrapped first, and
        /// then that reference is released, leaving the wrapper as the only holder.
        /// </summary>
        public static IStreamAot Contents(IDataObjectAot data, int index)
        {
            var f = Format("FileContents", Tymed.IStream, index);
            data.GetData(ref f, out var medium);
            try { return (IStreamAot)Wrappers.GetOrCreateObjectForComInstance(medium.unionmember, CreateObjectFlags.UniqueInstance); }
            finally { Marshal.Release(medium.unionmember); }
        }

        /// <summary>Reads the whole stream, in the size Stat gives, with IStream Read.</summary>
        public static byte[] ReadAll(IStreamAot stream)
        {
            // Flag 1 is STATFLAG_NONAME, so Stat allocates no pwcsName, and cbSize alone sizes the
            // buffer.
            stream.Stat(out var stat, 1);
            var bytes = new byte[stat.cbSize];
            int total = 0, read;
            fixed (byte* p = bytes)
            {
                do
                {
                    // Each call asks for at most 64 KiB. A 150000-byte stream takes reads of
                    // 65536, 65536 and 18928; the loop stops when the buffer is full or a Read
                    // reports 0 bytes.
                    stream.Read(p + total, Math.Min(65536, bytes.Length - total), (nint)(&read));
                    total += read;
                } while (read > 0 && total < bytes.Length);
            }
            return bytes;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Exit code 2 means no files were given, 1 that some file read back differently, and 0
        /// that every file matched.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Clipboard <file>...");
                return 2;
            }
            // Sizes are taken from disk now. The bytes themselves are read again only when a
            // stream is requested, and once more for the comparison below.
            var files = args.Select(path => new VirtualFile { Name = Path.GetFileName(path), Size = new FileInfo(path).Length }).ToList();
            // The index given to the callback is the position in files, which follows the order of
            // args, so args[index] is the matching path. The callback returns at once, and
            // Task.Run fills the stream afterwards in 4096-byte chunks: a 10000-byte file arrives
            // as 4096, 4096 and 1808.
            var dataObject = new VirtualFileDataObjectAot(files, (index, stream) =>
            {
                ((VirtualStreamWrapperAot)stream).GetInternalStream(out var lazy);
                Task.Run(() =>
                {
                    var bytes = File.ReadAllBytes(args[index]);
                    for (int at = 0; at < bytes.Length; at += 4096)
                    {
                        lazy.Write(bytes, at, Math.Min(4096, bytes.Length - at));
                        Thread.Sleep(1);
                    }
                });
            });
            VirtualFileDataObjectAot.SetToClipboard(dataObject);

            // Everything below uses only the IDataObject pointer, as a paste target would.
            var data = PasteTarget.Through<IDataObjectAot>(dataObject);
            var formats = new FORMATETC_AOT[8];
            var fetched = new int[1];
            // Direction 1 is DATADIR_GET. Only the first eight formats are asked for, and
            // fetched[0] tells how many came back.
            data.EnumFormatEtc(1).Next(formats.Length, formats, fetched);
            Console.WriteLine("formats: " + string.Join(", ", formats.Take(fetched[0]).Select(f => $"0x{f.cfFormat & 0xFFFF:X4} {f.tymed}")));

            var descriptor = PasteTarget.Descriptor(data);
            bool allMatch = true;
            // This relies on the descriptor listing files in argument order, since the bytes are
            // compared with args[i].
            for (int i = 0; i < descriptor.Count; i++)
            {
                var bytes = PasteTarget.ReadAll(PasteTarget.Contents(data, i));
                bool match = bytes.AsSpan().SequenceEqual(File.ReadAllBytes(args[i]));
                allMatch &= match;
                Console.WriteLine($"{descriptor[i].Name}  {descriptor[i].Size} bytes  read {bytes.Length}  {(match ? "bytes match" : "BYTES DIFFER")}  " +
                    (CompressionHelper.IsCompressible(descriptor[i].Name) ? "compressible" : "already compressed"));
            }
            // A DROPEFFECT value, such as 1 for copy or 2 for move.
            Console.WriteLine("drop effect: " + PasteTarget.ReadHGlobalInt(data, "Preferred DropEffect"));
            return allMatch ? 0 : 1;
        }
    }
}
