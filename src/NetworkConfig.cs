/*
 * Declares the networking config variables as shared static instances, each with a key and a
 * default. They cover the transport provider, local IP and port overrides (empty and 0 by
 * default), a LAN-only flag, several STUN server addresses, and a packet capture file path with an
 * on/off switch that is off by default.
 */
using Carbon.Core;

namespace Carbon.Network
{
    public static class NetworkConfig
    {
        public static readonly ConfigStringVar sTransportProvider = new ConfigStringVar("transport_provider", "UnityTransportProvider");
        public static readonly ConfigStringVar sLocalIPOverride = new ConfigStringVar("local_ip_override", "");
        public static readonly ConfigIntVar sLocalPortOverride = new ConfigIntVar("local_port_override", 0);
        public static readonly ConfigBoolVar sLanOnly = new ConfigBoolVar("lan_only", false);
        public static readonly ConfigStringVar sStunServer = new ConfigStringVar("stun_server",
            "stun://stun.useast1.cloud.example",
            "stun://stun.uswest1.cloud.example",
            "stun://stun.useast2.cloud.example",
            "stun://stun.euwest1.cloud.example",
            "stun://stun.apsouth1.cloud.example");
        public static readonly ConfigStringVar sPacketCaptureFile = new ConfigStringVar("packet_capture_file", "log/packet_capture.pcap");
        public static readonly ConfigBoolVar sPacketCaptureEnabled = new ConfigBoolVar("packet_capture_enabled", false);
    }
}
