/*
 * One member of the active network. The server sends the plain fields in TERMINALS; the fields
 * marked JsonIgnore are this client's own view of the member (P2P state, endpoints, timing).
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Serialization;

namespace EZLink.Models
{
    public class TerminalInfo
    {
        public string VirtualIp { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string DeviceSN { get; set; } = "";
        public bool IsController { get; set; }
        public string Status { get; set; } = "";
        public DateTime ConnectedAt { get; set; }
        public DateTime LastSeen { get; set; }
        public string PublicEndpointStr { get; set; } = "";
        public string LocalEndpointStr { get; set; } = "";
        public string Remark { get; set; } = "";

        [JsonIgnore] public DateTime LocalLastSeen { get; set; }
        [JsonIgnore] public DateTime DiscoveryTime { get; set; }
        [JsonIgnore] public DateTime StatusTime { get; set; }
        [JsonIgnore] public DateTime LastDiscoveryLogTime { get; set; }
        [JsonIgnore] public bool IsP2PVerified { get; set; }
        [JsonIgnore] public IPEndPoint? P2PVerifiedEndpoint { get; set; }
        [JsonIgnore] public IPEndPoint? PublicEndpoint { get; set; }
        [JsonIgnore] public IPEndPoint? LanEndpoint { get; set; }
        [JsonIgnore] public string RouteSubnet { get; set; } = "";
        [JsonIgnore] public bool HasActivePunchTask { get; set; }
        [JsonIgnore] public long Latency { get; set; }

        /// <summary>
        /// Drops the direct path, so traffic to this member goes back to the relay.
        /// </summary>
        public void ClearP2PState()
        {
            IsP2PVerified = false;
            P2PVerifiedEndpoint = null;
        }
    }

    [JsonSerializable(typeof(List<TerminalInfo>))]
    public partial class NetworkServiceJsonContext : JsonSerializerContext
    {
    }
}
