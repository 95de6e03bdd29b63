/*
 * A stream of known length whose bytes the supplier writes in, in order, as they arrive from the
 * remote side. The reader has its own position; a Read waits until every byte it asks for has
 * arrived, or until the bytes up to the end of the file have, and then returns them.
 */
using System;
using System.IO;
using System.Threading;

namespace EZLink.Services.Clipboard.Native
{
    public class LazyRemoteStream : Stream
    {
        private readonly long _length;
        private readonly MemoryStream _received = new MemoryStream();
        private readonly object _lock = new object();
        private long _position;

        public LazyRemoteStream(long length)
        {
            _length = length;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => _length;

        public override long Position
        {
            get { lock (_lock) return _position; }
            set { lock (_lock) _position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                long end = Math.Min(_position + count, _length);
                while (_received.Length < end) Monitor.Wait(_lock);
                int read = (int)Math.Max(0, end - _position);
                Array.Copy(_received.GetBuffer(), _position, buffer, offset, read);
                _position += read;
                return read;
            }
        }

        /// <summary>
        /// Appends the next bytes from the remote side and wakes any waiting reader.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                _received.Write(buffer, offset, count);
                Monitor.PulseAll(_lock);
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            lock (_lock)
            {
                _position = origin switch
                {
                    SeekOrigin.Begin => offset,
                    SeekOrigin.Current => _position + offset,
                    _ => _length + offset
                };
                return _position;
            }
        }

        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
