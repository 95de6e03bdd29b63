/*
 * Connects to the relay by TCP and sends a HELLO line. It takes its VIP from the reply line, then
 * starts a background loop that reads 4-byte length-prefixed frames into a shared list. Take waits
 * on that list with Monitor until a frame matches or the time runs out, and Packet and Text are
 * filters built on it. Send writes frames the same way under a lock.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A member that speaks the server's protocol by hand, to play a controller whose packets
    /// reach the managed client by relay; it keeps every frame it gets until a test takes it.
    /// </summary>
    public sealed class FakeMember : IDisposable
    {
        private readonly TcpClient _tcp = new TcpClient();
        private readonly NetworkStream _stream;
        private readonly List<byte[]> _frames = new List<byte[]>();
        /// <summary>
        /// Written by the constructor and later by the reader thread whenever an "IP:" frame
        /// arrives.
        /// </summary>
        public string Vip;

        public FakeMember(int port, string sn, string network = "")
        {
            _tcp.Connect("127.0.0.1", port);
            _stream = _tcp.GetStream();
            // An empty network argument still sends the trailing colon, giving "HELLO:sn:"
            // followed by a newline.
            _stream.Write(Encoding.UTF8.GetBytes($"HELLO:{sn}:{network}\n"));
            var line = new List<byte>();
            for (int b; (b = _stream.ReadByte()) != '\n';) line.Add((byte)b);
            // Drops the first three characters of the reply line and keeps the rest as the VIP.
            Vip = Encoding.UTF8.GetString(line.ToArray()).Substring(3);
            _ = Task.Run(ReadLoop);
        }

        private void ReadLoop()
        {
            try
            {
                // Each frame is a length in BitConverter's host byte order followed by that many
                // payload bytes.
                var len = new byte[4];
                while (true)
                {
                    // ReadExactly throws once the connection closes, for example after Dispose,
                    // and the empty catch then simply ends the loop.
                    _stream.ReadExactly(len);
                    var frame = new byte[BitConverter.ToInt32(len)];
                    _stream.ReadExactly(frame);
                    var text = Encoding.UTF8.GetString(frame);
                    // An IP: frame updates Vip and is still stored, so a test can Take it as well.
                    if (text.StartsWith("IP:")) Vip = text.Substring(3).Trim();
                    // PulseAll wakes every waiting Take so each rescans the list.
                    lock (_frames) { _frames.Add(frame); Monitor.PulseAll(_frames); }
                }
            }
            catch (Exception) { }
        }

        public void Send(byte[] payload)
        {
            // Holding the lock keeps one caller's length prefix and payload together when several
            // threads send.
            lock (_stream)
            {
                _stream.Write(BitConverter.GetBytes(payload.Length));
                _stream.Write(payload);
            }
        }

        public void Send(string text) => Send(Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Returns null after the timeout, 10 seconds by default. Frames that arrived before the
        /// call also count.
        /// </summary>
        public byte[]? Take(Func<byte[], bool> match, int milliseconds = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            lock (_frames)
            {
                while (true)
                {
                    // The first matching frame is removed, so each frame is handed out once and
                    // earlier non-matching frames stay for other calls.
                    int i = _frames.FindIndex(f => match(f));
                    if (i >= 0) { var f = _frames[i]; _frames.RemoveAt(i); return f; }
                    var left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero) return null;
                    // Wait releases the lock so the reader thread can add frames, and it waits
                    // only for the time left before the deadline.
                    Monitor.Wait(_frames, left);
                }
            }
        }

        /// <summary>
        /// Only frames of at least 20 bytes starting with 0x45 (IPv4 with a 20-byte header) reach
        /// the caller's match. If none arrives in time it throws, naming what was expected.
        /// </summary>
        public byte[] Packet(Func<byte[], bool> match, string what) =>
            Take(f => f.Length >= 20 && f[0] == 0x45 && match(f)) ?? throw new Xunit.Sdk.XunitException("no packet: " + what);

        public string Text(string prefix)
        {
            // Every frame is decoded as UTF-8, binary packets included, and the text after the
            // prefix is returned.
            var f = Take(f => Encoding.UTF8.GetString(f).StartsWith(prefix)) ?? throw new Xunit.Sdk.XunitException("no " + prefix);
            return Encoding.UTF8.GetString(f).Substring(prefix.Length);
        }

        public void Dispose() => _tcp.Close();
    }
}
