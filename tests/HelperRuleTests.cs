/*
 * Unit tests for the helper rules. They cover PacketHelper's checksum, its two subnet tests and
 * IP-in-IP wrapping, CompressionHelper's extension rule, and the UINotificationService events. For
 * NetworkService they check AddLog tagging and its 200-entry limit, plus IsSubnetConflictWithLocal
 * against the host's real interfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using EZLink.Services;
using Xunit;

namespace Tests
{
    public class HelperRuleTests
    {
        [Fact]
        public void ChecksumOfKnownHeaderLandsInWireOrderAndVerifies()
        {
            // The checksum bytes 10 and 11 are zero before the checksum is computed.
            byte[] header = { 0x45, 0x00, 0x00, 0x73, 0x00, 0x00, 0x40, 0x00, 0x40, 0x11, 0x00, 0x00, 0xc0, 0xa8, 0x00, 0x01, 0xc0, 0xa8, 0x00, 0xc7 };
            ushort cs = PacketHelper.CalculateChecksum(header, 0, 20);
            // Storing the low byte first and getting b8 61 means the returned value's low byte is
            // the first byte on the wire.
            header[10] = (byte)(cs & 0xFF); header[11] = (byte)(cs >> 8);
            Assert.Equal(new byte[] { 0xb8, 0x61 }, header[10..12]);
            // Summing a header that already holds its checksum must give 0, which is how a
            // receiver verifies it.
            Assert.Equal(0, PacketHelper.CalculateChecksum(header, 0, 20));
        }

        [Theory]
        [InlineData("192.168.5.77", "192.168.5.0/24", true)]
        [InlineData("192.168.6.77", "192.168.5.0/24", false)]
        [InlineData("10.1.31.5", "10.1.16.0/20", true)]
        [InlineData("10.1.32.1", "10.1.16.0/20", false)]
        [InlineData("8.8.4.4", "0.0.0.0/0", true)]
        public void SubnetTestsAgree(string ip, string subnet, bool inside)
        {
            var b = IPAddress.Parse(ip).GetAddressBytes();
            uint raw = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
            Assert.Equal(inside, PacketHelper.IsIpInSubnet(ip, subnet));
            Assert.Equal(inside, PacketHelper.IsIpInSubnetFast(raw, subnet));
        }

        [Fact]
        public void IpipHeaderWrapsInnerPacket()
        {
            var inner = new byte[] { 0x45, 1, 2, 3, 4 };
            var outer = PacketHelper.EncapsulateIpip(inner, "10.8.0.2", "10.8.0.3");
            Assert.Equal(25, outer.Length);
            // The expected header: version 4 with 20 bytes, total length 25 (20 plus the 5 inner
            // bytes), id 0, the don't-fragment flag 0x40, TTL 64 and protocol 4 (IP in IP).
            Assert.Equal(new byte[] { 0x45, 0x00, 0x00, 25, 0, 0, 0x40, 0, 64, 4 }, outer[..10]);
            Assert.Equal(new byte[] { 10, 8, 0, 2, 10, 8, 0, 3 }, outer[12..20]);
            Assert.Equal(0, PacketHelper.CalculateChecksum(outer, 0, 20));
            Assert.Equal(inner, outer[20..]);
        }

        /// <summary>
        /// No extension counts as compressible, and .JPG is excluded despite the upper case.
        /// </summary>
        [Theory]
        [InlineData("", false)]
        [InlineData("README", true)]
        [InlineData("photo.JPG", false)]
        [InlineData("notes.txt", true)]
        public void CompressibleFollowsExtensionRules(string name, bool expected)
        {
            Assert.Equal(expected, CompressionHelper.IsCompressible(name));
        }

        [Fact]
        public void NotificationsReachSubscribers()
        {
            var ui = new UINotificationService();
            var toasts = new List<(string, string, string)>();
            var modals = new List<(string, string)>();
            // With no subscriber yet, this ShowTodo must not throw and must not appear later, so
            // toasts[1] comes from the second call.
            ui.ShowTodo();
            ui.OnShowToast += (t, m, k) => toasts.Add((t, m, k));
            // The modal's third argument is ignored here.
            ui.OnShowModal += (t, m, _) => modals.Add((t, m));
            ui.ShowToast("标题", "内容", "error");
            ui.ShowTodo();
            ui.ShowModal("更新", "v2");
            Assert.Equal(("标题", "内容", "error"), toasts[0]);
            Assert.Equal(("TODO", "该功能正在开发中，敬请期待！", "info"), toasts[1]);
            Assert.Equal(("更新", "v2"), Assert.Single(modals));
        }

        /// <summary>
        /// Recognised tags are stripped, while an unknown tag like [NET] gives INFO with the text
        /// kept whole. "[VPN] 启动失败" turns into ERROR with the tag kept, and a WARN starting
        /// "网络策略优化失败" becomes INFO. WINTUN-ERROR becomes DRV-ERR, and both WINTUN lines shown
        /// become DRIVER.
        /// </summary>
        [Theory]
        [InlineData("[ERROR] 坏了", "ERROR", "坏了")]
        [InlineData("[VPN] 启动失败: x", "ERROR", "[VPN] 启动失败: x")]
        [InlineData("[WARN] 慢", "WARN", "慢")]
        [InlineData("[WARN] 网络策略优化失败: y", "INFO", "网络策略优化失败: y")]
        [InlineData("[SUCCESS] 好", "SUCCESS", "好")]
        [InlineData("[P2P] punch", "P2P", "punch")]
        [InlineData("[WINTUN-ERROR] bad", "DRV-ERR", "bad")]
        [InlineData("[WINTUN-WARN] Failed to find matching adapter name", "DRIVER", "Failed to find matching adapter name")]
        [InlineData("[WINTUN-INFO] made", "DRIVER", "made")]
        [InlineData("[VPN] up", "VPN", "up")]
        [InlineData("[INFO] hi", "INFO", "hi")]
        [InlineData("[NET] plain", "INFO", "[NET] plain")]
        public void AddLogTagsEntries(string message, string type, string shown)
        {
            var service = new NetworkService();
            LogEntry? raised = null;
            service.OnLogEntryAdded += e => raised = e;
            service.AddLog(message);
            // A new service starts with no logs, and the event must carry an entry equal to the
            // stored one.
            var entry = Assert.Single(service.RecentLogs);
            Assert.Equal((type, shown), (entry.Type, entry.Message));
            Assert.Equal(entry, raised);
        }

        [Fact]
        public void AddLogKeepsTheLatest200()
        {
            var service = new NetworkService();
            for (int i = 0; i < 250; i++) service.AddLog("line " + i);
            Assert.Equal(200, service.RecentLogs.Count);
            Assert.Equal("line 50", service.RecentLogs.First().Message);
        }

        [Fact]
        public void SubnetConflictGivesTheLocalAddressInsideTheSubnet()
        {
            // Takes the first interface that is up, not loopback and has an IPv4 gateway; First
            // throws on a host without one, so the test needs such a host.
            var lan = NetworkInterface.GetAllNetworkInterfaces().First(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
            var address = lan.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
            var b = address.GetAddressBytes();
            Assert.Equal(address.ToString(), new NetworkService().IsSubnetConflictWithLocal($"{b[0]}.{b[1]}.{b[2]}.0/24"));
        }

        [Theory]
        [InlineData("192.168.1.0")]
        [InlineData("fd00::/64")]
        [InlineData("203.0.113.0/24")]
        public void SubnetConflictIsNullWithoutLocalAddress(string subnet)
        {
            Assert.Null(new NetworkService().IsSubnetConflictWithLocal(subnet));
        }
    }
}
