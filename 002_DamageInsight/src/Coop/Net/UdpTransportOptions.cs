/*
 * Holds the UDP transport's settings with their defaults: the loopback address, the transport's
 * default port, three clients and timings in seconds; Clock stays null unless a time source is
 * assigned.
 */
using System;

namespace DamageInsight.Coop.Net
{
    /// <summary>
    /// Settings for the UDP transport.
    /// </summary>
    public sealed class UdpTransportOptions
    {
        public string Address { get; set; } = "127.0.0.1";
        public int Port { get; set; } = UdpTransport.DefaultPort;
        public int MaxClients { get; set; } = 3;
        public double ConnectTimeoutSeconds { get; set; } = 10;
        public double ConnectRetrySeconds { get; set; } = 0.25;
        public double TimeoutSeconds { get; set; } = 20;
        public double KeepAliveSeconds { get; set; } = 0.25;
        public int Mtu { get; set; } = 1200;
        public bool FlushEachSend { get; set; } = true;
        public Func<double> Clock { get; set; }
    }
}
