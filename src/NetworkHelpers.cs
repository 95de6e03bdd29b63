/*
 * Turns tunnelled IPv4 packets into real socket traffic and back. PacketHelper supplies the IP
 * header checksum, subnet tests and IP-in-IP wrapping. A TcpSession stands in for one remote TCP
 * endpoint: a SYN passed to HandlePacket makes Start open a real connection and answer with
 * SYN-ACK, in-order payload is written to that socket, and ReadLoop slices socket data into
 * segments that SendTcpPacket builds with the remote address as source and hands to SendPacket.
 * Sequence numbers and both buffers are shared by these paths and guarded by StateLock. A
 * UdpSession does the same for one UDP flow, without sequencing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EZLink.Services
{
    public static class PacketHelper
    {
        /// <summary>
        /// Computes the ones'-complement checksum of length bytes from offset. Words are read with
        /// BitConverter in host byte order, and callers store the result low byte first, so on a
        /// little-endian host the bytes land back in wire order. A trailing odd byte is added on
        /// its own.
        /// </summary>
        public static ushort CalculateChecksum(byte[] buffer, int offset, int length)
        {
            int sum = 0;
            int idx = offset;
            while (length > 1) { sum += BitConverter.ToUInt16(buffer, idx); idx += 2; length -= 2; }
            if (length > 0) sum += buffer[idx];
            while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
            // The loop above folds carries back into the low 16 bits until none remain, and the
            // total is then inverted.
            return (ushort)~sum;
        }

        public static bool IsIpInSubnet(string ip, string subnet)
        {
            try
            {
                var parts = subnet.Split('/');
                if (parts.Length != 2) return false;
                var netBytes = IPAddress.Parse(parts[0]).GetAddressBytes();
                var ipBytes = IPAddress.Parse(ip).GetAddressBytes();
                if (int.TryParse(parts[1], out int bits))
                {
                    if (bits == 24) return netBytes[0] == ipBytes[0] && netBytes[1] == ipBytes[1] && netBytes[2] == ipBytes[2];
                    if (bits == 16) return netBytes[0] == ipBytes[0] && netBytes[1] == ipBytes[1];
                    if (bits == 8) return netBytes[0] == ipBytes[0];
                    // Other prefixes compare whole bytes, then the partial byte under a mask. For
                    // example, /20 gives totalBytes 2 and remainingBits 4: two bytes must match
                    // and the third is compared under 0xF0.
                    int totalBytes = bits / 8; int remainingBits = bits % 8;
                    for (int i = 0; i < totalBytes; i++) if (netBytes[i] != ipBytes[i]) return false;
                    if (remainingBits > 0)
                    {
                        byte mask = (byte)(0xFF << (8 - remainingBits));
                        if ((netBytes[totalBytes] & mask) != (ipBytes[totalBytes] & mask)) return false;
                    }
                    return true;
                }
            }
            catch { }
            return false;
        }

        public static bool IsIpInSubnetFast(uint ipRaw, string subnet)
        {
            try
            {
                var parts = subnet.Split('/');
                if (parts.Length != 2) return false;
                var netBytes = IPAddress.Parse(parts[0]).GetAddressBytes();
                uint netIp = (uint)(netBytes[0] << 24 | netBytes[1] << 16 | netBytes[2] << 8 | netBytes[3]);
                if (int.TryParse(parts[1], out int bits) && bits >= 0 && bits <= 32)
                {
                    // A prefix of 0 is special-cased because C# masks int shift counts to five
                    // bits, so 1 << 32 would be 1 and give a full mask instead of an empty one.
                    // For /20, (1 << 12) - 1 = 0xFFF, and its inverse is 0xFFFFF000.
                    uint mask = bits == 0 ? 0 : (uint)~((1 << (32 - bits)) - 1);
                    return (ipRaw & mask) == (netIp & mask);
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Prepends a 20-byte IPv4 header with protocol 4 (IP-in-IP) to an existing packet. Both
        /// addresses must parse to IPv4, since exactly four bytes of each are copied.
        /// </summary>
        public static byte[] EncapsulateIpip(byte[] innerPacket, string srcIp, string dstIp)
        {
            byte[] outer = new byte[20 + innerPacket.Length];
            outer[0] = 0x45; outer[1] = 0x00;
            // The total length field is 16 bits, so it is correct only for inner packets of up to
            // 65515 bytes.
            ushort totalLen = (ushort)outer.Length;
            outer[2] = (byte)(totalLen >> 8); outer[3] = (byte)(totalLen & 0xFF);
            // Identification is zero, the Don't Fragment flag is set and the fragment offset is
            // zero.
            outer[4] = 0x00; outer[5] = 0x00; outer[6] = 0x40; outer[7] = 0x00;
            // TTL is 64 and the protocol is 4. The checksum bytes start at zero so that the
            // checksum is computed over a zero field.
            outer[8] = 64; outer[9] = 4; outer[10] = 0x00; outer[11] = 0x00;
            Buffer.BlockCopy(IPAddress.Parse(srcIp).GetAddressBytes(), 0, outer, 12, 4);
            Buffer.BlockCopy(IPAddress.Parse(dstIp).GetAddressBytes(), 0, outer, 16, 4);
            ushort cs = CalculateChecksum(outer, 0, 20);
            // The checksum is stored low byte first to match the host-order read in
            // CalculateChecksum.
            outer[10] = (byte)(cs & 0xFF); outer[11] = (byte)(cs >> 8);
            Buffer.BlockCopy(innerPacket, 0, outer, 20, innerPacket.Length);
            return outer;
        }
    }

    /// <summary>
    /// One tunnelled TCP flow. SrcEp is the tunnel-side peer and DstEp the real server. Packets
    /// sent back through SendPacket use DstEp as their source, so the peer sees the server
    /// answering.
    /// </summary>
    internal class TcpSession : IDisposable
    {
        /// <summary>
        /// LocalSeq is the next sequence number this side sends. RemoteSeq is the next byte
        /// expected from the peer and is also the acknowledgement in every packet sent.
        /// </summary>
        public System.Net.Sockets.TcpClient Client; public NetworkStream Stream; public uint LocalSeq, RemoteSeq, RemoteAck;
        public string Key; public IPEndPoint SrcEp; public IPEndPoint DstEp; public CancellationTokenSource Cts = new CancellationTokenSource(); public DateTime LastActive = DateTime.Now;
        public Action<byte[]> SendPacket; public Action<string> Log;
        
        /// <summary>
        /// Holds out-of-order peer payloads keyed by sequence number; each is replayed once
        /// RemoteSeq reaches its key.
        /// </summary>
        public SortedDictionary<uint, byte[]> ReorderBuffer = new SortedDictionary<uint, byte[]>();
        /// <summary>
        /// Holds segments sent to the peer but not yet acknowledged, keyed by starting sequence
        /// number. The lowest key is what every retransmission resends.
        /// </summary>
        public SortedDictionary<uint, byte[]> SentBuffer = new SortedDictionary<uint, byte[]>();
        
        public object BufferLock = new object();
        /// <summary>
        /// StateLock guards the sequence numbers, SentBuffer, ReorderBuffer, the peer's window and
        /// the duplicate-ACK count. Every SendTcpPacket call is made while holding it, and ReadLoop
        /// waits on it for the ACKs that HandlePacket pulses.
        /// </summary>
        public object StateLock = new object();
        
        /// <summary>
        /// Holds the last cumulative ACK seen from the peer and how often it has repeated while
        /// data was outstanding.
        /// </summary>
        private uint _lastAckReceived = 0;
        private int _dupAckCount = 0;

        /// <summary>
        /// The window the peer last advertised, in bytes past RemoteAck, and the shift that option
        /// 3 (window scale) of its SYN gave for the windows of its ACKs.
        /// </summary>
        private uint _peerWindow = 0;
        private int _windowScale = 0;
        
        /// <summary>
        /// Lets Dispose run its body only once, even when several paths close the session.
        /// </summary>
        private volatile bool _disposed = false;

        /// <summary>
        /// The SYN-ACK's option bytes go out as given. Eight bytes keep the header a multiple of
        /// four, so SendTcpPacket adds no padding.
        /// </summary>
        private static readonly byte[] SynOpts = { 0x02, 0x04, 0x05, 0xB4, 0x01, 0x03, 0x03, 0x07 };

        /// <summary>
        /// Opens the real connection, then answers the peer's SYN with a SYN-ACK. HandlePacket must
        /// already have set RemoteSeq from that SYN, or the acknowledgement will be wrong.
        /// </summary>
        public async Task Start()
        {
            try
            {
                Client = new System.Net.Sockets.TcpClient();
                
                Client.NoDelay = true;
                Client.ReceiveBufferSize = 2097152;
                Client.SendBufferSize = 2097152;
                
                await Client.ConnectAsync(DstEp.Address, DstEp.Port);
                Stream = Client.GetStream();

                lock (StateLock)
                {
                    SendTcpPacket(0x12, null, SynOpts); 
                    // The SYN-ACK uses one sequence number, so data starts one past it.
                    LocalSeq++; 
                    RemoteAck = LocalSeq;
                }
                
                // ReadLoop runs on a task of its own, as it may block waiting for the peer's ACKs,
                // and is not awaited. It and the timer below both stop when Cts is cancelled.
                _ = Task.Run(ReadLoop);

                // Checks once a second and resends only the oldest unacknowledged segment, with
                // its original sequence number. A resend happens when nothing has come from the
                // peer for over 3 s and the last resend is over 2 s old; if the last peer packet
                // came at t=0, the first resend falls on the first tick after 3 s.
                _ = Task.Run(async () =>
                {
                    DateTime lastRetransmit = DateTime.MinValue;
                    while (!Cts.IsCancellationRequested)
                    {
                        await Task.Delay(1000);
                        lock (StateLock)
                        {
                            if (SentBuffer.Count > 0)
                            {
                                double idleMs = (DateTime.Now - LastActive).TotalMilliseconds;
                                double retransmitSpan = (DateTime.Now - lastRetransmit).TotalMilliseconds;
                                
                                if (idleMs > 3000 && retransmitSpan > 2000)
                                {
                                    var first = SentBuffer.First();
                                    SendTcpPacket(0x18, first.Value, null, first.Key);
                                    lastRetransmit = DateTime.Now;
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // On a failed connect the peer gets a RST so it stops waiting, and then the
                // session is closed.
                Log($"[NAT-TCP] Connection failed to {DstEp}: {ex.Message}");
                lock (StateLock)
                {
                    SendTcpPacket(0x04, null); 
                }
                Dispose();
            }
        }

        /// <summary>
        /// Processes one segment from the peer: tcpOffset is where the TCP header starts and
        /// payloadLen the byte count after it. The ACK flag is handled first. SYN, FIN and RST then
        /// each return early, a FIN after writing its own data, and only after those is any other
        /// payload handled.
        /// </summary>
        public void HandlePacket(byte[] packet, int tcpOffset, int payloadLen)
        {
            LastActive = DateTime.Now;
            byte flags = packet[tcpOffset + 13];
            // Header fields are big-endian, and FromNetworkOrder turns them into numeric values.
            uint seq = FromNetworkOrder(BitConverter.ToUInt32(packet, tcpOffset + 4));
            // Payload starts after the TCP header, whose length is the top nibble of byte 12 times
            // four; 0x50 gives 20.
            int payloadOffset = tcpOffset + ((packet[tcpOffset + 12] >> 4) * 4);
            uint window = (uint)(packet[tcpOffset + 14] << 8 | packet[tcpOffset + 15]);

            if ((flags & 0x10) != 0) 
            {
                uint ack = FromNetworkOrder(BitConverter.ToUInt32(packet, tcpOffset + 8));
                lock (StateLock)
                {
                    RemoteAck = ack; _peerWindow = window << _windowScale;
                    Monitor.PulseAll(StateLock);
                    // Drops every buffered segment whose end the ACK covers; the signed difference
                    // survives sequence wraparound. A segment at 1000 of 1400 bytes ends at 2400,
                    // so ACK 2400 removes it, while ACK 2399 stops the scan, since later keys end
                    // further on.
                    var toRemove = new List<uint>();
                    foreach (var kv in SentBuffer)
                    {
                        uint segEnd = kv.Key + (uint)kv.Value.Length;
                        if ((int)(ack - segEnd) >= 0) toRemove.Add(kv.Key); else break;
                    }
                    foreach (var key in toRemove) SentBuffer.Remove(key);
                    
                    // A repeated ACK while data is outstanding means the peer lacks the oldest
                    // segment. After six repeats, that segment is resent with its own sequence
                    // number and the count restarts.
                    if (ack == _lastAckReceived && SentBuffer.Count > 0)
                    {
                        _dupAckCount++;
                        if (_dupAckCount >= 6)
                        {
                            var first = SentBuffer.First();
                            SendTcpPacket(0x18, first.Value, null, first.Key);
                            _dupAckCount = 0;
                        }
                    }
                    else
                    {
                        _lastAckReceived = ack;
                        _dupAckCount = 0;
                    }
                }
            }

            if ((flags & 0x02) != 0) 
            {
                lock (StateLock)
                {
                    // The peer's SYN uses one sequence number, so the next expected byte is seq +
                    // 1. Start is not awaited and carries on connecting in the background. A
                    // repeated SYN opens nothing new; once connected it gets the SYN-ACK again,
                    // with the sequence number just before the first data byte. The SYN's own
                    // window is not scaled; its option 3 scales the windows of later ACKs.
                    RemoteSeq = seq + 1;
                    _peerWindow = window;
                    for (int o = tcpOffset + 20; o + 2 < payloadOffset && packet[o] != 0; o += packet[o] == 1 ? 1 : Math.Max(2, (int)packet[o + 1]))
                        if (packet[o] == 3) _windowScale = packet[o + 2];
                    if (Client == null) _ = Start();
                    else if (Stream != null) SendTcpPacket(0x12, null, SynOpts, (SentBuffer.Count > 0 ? SentBuffer.First().Key : LocalSeq) - 1);
                }
                return;
            }
            
            if ((flags & 0x01) != 0) 
            {
                lock (StateLock)
                {
                    // Data in the FIN's segment is written first. The FIN also uses one sequence
                    // number; once all data before it has arrived, this side acknowledges it. A
                    // FIN ahead of missing data gets an ACK of the current RemoteSeq, and the peer
                    // sends it again with what is missing.
                    if (payloadLen > 0 && seq == RemoteSeq) ProcessData(packet, payloadOffset, payloadLen);
                    if (seq + (uint)payloadLen != RemoteSeq) { SendTcpPacket(0x10, null); return; }
                    RemoteSeq++; SendTcpPacket(0x10, null); 
                }
                // The peer has only stopped sending: the real server's side is shut for writing,
                // and ReadLoop still carries its answer and ends with a FIN when it closes.
                try { Client.Client.Shutdown(SocketShutdown.Send); } catch { Dispose(); }
                return;
            }
            
            if ((flags & 0x04) != 0) { Dispose(); return; }
            
            if (payloadLen > 0)
            {
                lock (StateLock)
                {
                    // This is the signed distance from the expected sequence: 0 means in order,
                    // positive means a gap ahead, and negative means already received.
                    int diff = (int)(seq - RemoteSeq);
                    if (diff == 0)
                    {
                        ProcessData(packet, payloadOffset, payloadLen);
                        
                        // After an in-order write, buffered segments are replayed while one starts
                        // exactly at the new RemoteSeq.
                        while (ReorderBuffer.Count > 0)
                        {
                            uint nextSeq = RemoteSeq;
                            if (ReorderBuffer.TryGetValue(nextSeq, out byte[]? buffered))
                            {
                                ProcessData(buffered, 0, buffered.Length);
                                ReorderBuffer.Remove(nextSeq);
                            }
                            else break;
                        }
                    }
                    else if (diff > 0)
                    {
                        // Data ahead of order is copied out, because packet is not kept, up to
                        // 2000 entries; the first copy of a sequence wins. The ACK still carries
                        // the old RemoteSeq, which tells the peer where the gap starts.
                        if (ReorderBuffer.Count < 2000) 
                        {
                            byte[] buf = new byte[payloadLen];
                            Array.Copy(packet, payloadOffset, buf, 0, payloadLen);
                            if (!ReorderBuffer.ContainsKey(seq)) ReorderBuffer.Add(seq, buf);
                        }
                        SendTcpPacket(0x10, null); 
                        return;
                    }
                    
                    // In-order and already-seen segments both get an ACK with the current
                    // RemoteSeq.
                    SendTcpPacket(0x10, null); 
                }
            }
        }

        /// <summary>
        /// Writes payload to the real server synchronously and advances RemoteSeq only after the
        /// write, so the next ACK covers exactly what was delivered. A write failure resets the
        /// peer and closes the session.
        /// </summary>
        private void ProcessData(byte[] data, int offset, int len)
        {
            try 
            { 
                if (Stream != null) 
                {
                    Stream.Write(data, offset, len);
                    RemoteSeq += (uint)len; 
                }
            }
            catch { SendTcpPacket(0x04, null); Dispose(); }
        }

        /// <summary>
        /// Copies bytes from the real server to the peer, within the window the peer advertises. The
        /// read size shrinks as unacknowledged segments pile up: over 500 reads 4096 bytes, over
        /// 200 reads 16384, otherwise 65536. A zero-byte read or any error ends the loop with a
        /// FIN, and Dispose follows once all that was sent is acknowledged or the session ends.
        /// </summary>
        private async Task ReadLoop()
        {
            byte[] buf = new byte[65536];
            try
            {
                while (!Cts.IsCancellationRequested && Client.Connected)
                {
                    int sendWindow = SentBuffer.Count;
                    int readSize;
                    if (sendWindow > 500) readSize = 4096;
                    else if (sendWindow > 200) readSize = 16384;
                    else readSize = 65536;

                    int read = await Stream.ReadAsync(buf, 0, readSize, Cts.Token);
                    if (read == 0) break;
                    
                    int offset = 0;
                    while (offset < read)
                    {
                        // Splits each read into segments of at most 1400 bytes, so a 3000-byte
                        // read becomes 1400, 1400 and 200.
                        int len = Math.Min(read - offset, 1400);
                        byte[] seg = new byte[len];
                        Buffer.BlockCopy(buf, offset, seg, 0, len);
                        
                        lock (StateLock)
                        {
                            // A segment goes out only while the unacknowledged bytes, itself
                            // included, stay within the peer's window; each ACK wakes the wait.
                            while ((int)(LocalSeq + (uint)len - RemoteAck) > _peerWindow && !_disposed) Monitor.Wait(StateLock, 100);
                            SendTcpPacket(0x18, seg); 
                            // Each segment is sent with the current LocalSeq and kept under that
                            // key for retransmission unless 5000 are already held. LocalSeq moves
                            // past it either way.
                            if (SentBuffer.Count < 5000) 
                            {
                                SentBuffer[LocalSeq] = seg;
                            }
                            LocalSeq += (uint)len;
                        }
                        offset += len;
                    }
                }
            }
            catch { }
            lock (StateLock)
            {
                SendTcpPacket(0x11, null); 
                // The retransmission keeps running until the peer has acknowledged every segment.
                while (SentBuffer.Count > 0 && !_disposed) Monitor.Wait(StateLock, 100);
            }
            Dispose();
        }

        /// <summary>
        /// Builds a complete IPv4 packet holding a TCP segment from DstEp to SrcEp and passes it to
        /// SendPacket. The sequence is overrideSeq when given, otherwise LocalSeq, and the
        /// acknowledgement is RemoteSeq.
        /// </summary>
        private void SendTcpPacket(byte flags, byte[]? payload, byte[]? options = null, uint? overrideSeq = null)
        {
            // headerLen is the TCP header length: 20 plus the options, padded up to a multiple of
            // four. Three option bytes give 23, which pads to 24.
            int headerLen = 20 + (options != null ? options.Length : 0);
            int padLen = 0;
            if (headerLen % 4 != 0) 
            {
                padLen = 4 - (headerLen % 4);
                headerLen += padLen;
            }
            int length = 20 + headerLen + (payload != null ? payload.Length : 0);
            byte[] tcp = new byte[length];
            tcp[0] = 0x45; tcp[2] = (byte)(length >> 8); tcp[3] = (byte)(length & 0xFF);
            tcp[4] = 0x00; tcp[5] = 0x00; tcp[6] = 0x40; tcp[7] = 0x00;
            tcp[8] = 64; tcp[9] = 6;
            byte[] srcB = DstEp.Address.GetAddressBytes(), dstB = SrcEp.Address.GetAddressBytes();
            Array.Copy(srcB, 0, tcp, 12, 4); Array.Copy(dstB, 0, tcp, 16, 4);
            int tcpOff = 20;
            byte[] srcP = BitConverter.GetBytes((ushort)DstEp.Port), dstP = BitConverter.GetBytes((ushort)SrcEp.Port);
            if (BitConverter.IsLittleEndian) { Array.Reverse(srcP); Array.Reverse(dstP); }
            Array.Copy(srcP, 0, tcp, tcpOff, 2); Array.Copy(dstP, 0, tcp, tcpOff + 2, 2);
            byte[] sBytes = BitConverter.GetBytes(overrideSeq ?? LocalSeq); if (BitConverter.IsLittleEndian) Array.Reverse(sBytes);
            Array.Copy(sBytes, 0, tcp, tcpOff + 4, 4);
            byte[] aBytes = BitConverter.GetBytes(RemoteSeq); if (BitConverter.IsLittleEndian) Array.Reverse(aBytes);
            Array.Copy(aBytes, 0, tcp, tcpOff + 8, 4);
            // The data offset is the header length in 32-bit words, placed in the top nibble. The
            // window is fixed at 0xFFFF.
            tcp[tcpOff + 12] = (byte)((headerLen / 4) << 4); tcp[tcpOff + 13] = flags; tcp[tcpOff + 14] = 0xFF; tcp[tcpOff + 15] = 0xFF;
            if (options != null) Array.Copy(options, 0, tcp, tcpOff + 20, options.Length);
            if (payload != null) Array.Copy(payload, 0, tcp, tcpOff + headerLen, payload.Length);
            // The IP checksum uses the host-order helper and is stored low byte first. The TCP
            // checksum below is summed in network order and stored high byte first, so each keeps
            // its read and write order paired.
            ushort cs = PacketHelper.CalculateChecksum(tcp, 0, 20);
            tcp[10] = (byte)(cs & 0xFF); tcp[11] = (byte)(cs >> 8);
            int tcpLen = headerLen + (payload != null ? payload.Length : 0);
            // The TCP checksum covers a pseudo-header (both addresses, protocol 6, segment length)
            // and then the segment, whose checksum field is still zero. An odd last byte counts as
            // the high half of a word.
            long sum = 0;
            sum += (ushort)((srcB[0] << 8) | srcB[1]); sum += (ushort)((srcB[2] << 8) | srcB[3]);
            sum += (ushort)((dstB[0] << 8) | dstB[1]); sum += (ushort)((dstB[2] << 8) | dstB[3]);
            sum += 6; sum += tcpLen;
            int idx = tcpOff;
            int len = tcpLen;
            for (; len > 1; len -= 2) { sum += (ushort)((tcp[idx] << 8) | tcp[idx + 1]); idx += 2; }
            if (len > 0) sum += tcp[idx] << 8;
            while ((sum >> 16) != 0) sum = (sum & 0xFFFF) + (sum >> 16);
            ushort csTcp = (ushort)~sum;
            tcp[tcpOff + 16] = (byte)(csTcp >> 8); tcp[tcpOff + 17] = (byte)(csTcp & 0xFF);
            SendPacket?.Invoke(tcp);
        }

        /// <summary>
        /// Reverses byte order on little-endian hosts so a big-endian field read by BitConverter
        /// yields its value; bytes 00 00 03 E8 give 1000.
        /// </summary>
        private uint FromNetworkOrder(uint val) => BitConverter.IsLittleEndian ? ((val & 0xFF) << 24 | (val & 0xFF00) << 8 | (val & 0xFF0000) >> 8 | (val >> 24) & 0xFF) : val;

        /// <summary>
        /// Cancelling Cts stops ReadLoop's pending read and the retransmit timer, and closing the
        /// client releases the real connection.
        /// </summary>
        public void Dispose() 
        { 
            if (_disposed) return;
            _disposed = true;
            Cts.Cancel(); 
            Cts.Dispose(); 
            try { Client?.Close(); } catch { }
        }
    }

    /// <summary>
    /// One UDP flow between the peer at SrcEp and the server at DstEp. Replies are rebuilt as IPv4
    /// packets from DstEp to SrcEp.
    /// </summary>
    internal class UdpSession : IDisposable
    {
        public System.Net.Sockets.UdpClient Client;
        public IPEndPoint SrcEp, DstEp;
        public DateTime LastActive;
        public Action<byte[]> SendPacket;
        public CancellationTokenSource Cts = new CancellationTokenSource();
        private volatile bool _disposed = false;
        
        public UdpSession(string srcIp, int srcPort, string dstIp, int dstPort, Action<byte[]> sendPacket)
        {
            SrcEp = new IPEndPoint(IPAddress.Parse(srcIp), srcPort);
            DstEp = new IPEndPoint(IPAddress.Parse(dstIp), dstPort);
            SendPacket = sendPacket;
            Client = new System.Net.Sockets.UdpClient();
            // Connecting fixes the destination for Send and limits received datagrams to those
            // from DstEp.
            Client.Connect(DstEp);
            LastActive = DateTime.Now;
            // Reading starts as soon as the session exists and runs until it is cancelled or a
            // receive fails.
            _ = ReadLoop();
        }

        private async Task ReadLoop()
        {
            try
            {
                while (!Cts.IsCancellationRequested)
                {
                    var result = await Client.ReceiveAsync(Cts.Token);
                    LastActive = DateTime.Now;
                    SendUdpBack(result.Buffer);
                }
            }
            catch { }
            Dispose();
        }

        /// <summary>
        /// The 28 bytes are the 20-byte IP header plus the 8-byte UDP header. The UDP checksum
        /// field stays zero, which in IPv4 means no checksum; only the IP header checksum is
        /// computed.
        /// </summary>
        private void SendUdpBack(byte[] payload)
        {
            int len = 28 + payload.Length;
            byte[] udp = new byte[len];
            udp[0] = 0x45; udp[2] = (byte)(len >> 8); udp[3] = (byte)(len & 0xFF);
            udp[8] = 64; udp[9] = 17;
            var srcB = DstEp.Address.GetAddressBytes(); var dstB = SrcEp.Address.GetAddressBytes();
            Array.Copy(srcB, 0, udp, 12, 4); Array.Copy(dstB, 0, udp, 16, 4);
            int udpStart = 20;
            var srcP = BitConverter.GetBytes((ushort)DstEp.Port); var dstP = BitConverter.GetBytes((ushort)SrcEp.Port);
            if (BitConverter.IsLittleEndian) { Array.Reverse(srcP); Array.Reverse(dstP); }
            Array.Copy(srcP, 0, udp, udpStart, 2); Array.Copy(dstP, 0, udp, udpStart + 2, 2);
            var udpLen = (ushort)(8 + payload.Length);
            udp[udpStart + 4] = (byte)(udpLen >> 8); udp[udpStart + 5] = (byte)(udpLen & 0xFF);
            Array.Copy(payload, 0, udp, udpStart + 8, payload.Length);
            var csUdp = PacketHelper.CalculateChecksum(udp, 0, 20);
            udp[10] = (byte)(csUdp & 0xFF); udp[11] = (byte)(csUdp >> 8);
            SendPacket?.Invoke(udp);
        }

        /// <summary>
        /// Socket errors are swallowed, so a failed send just drops that datagram.
        /// </summary>
        public void Send(byte[] data) { LastActive = DateTime.Now; try { Client.Send(data, data.Length); } catch {} }
        public void Dispose() 
        { 
            if (_disposed) return; 
            _disposed = true; 
            Cts.Cancel(); 
            Cts.Dispose(); 
            try { Client?.Close(); } catch { }
        }
    }
}
