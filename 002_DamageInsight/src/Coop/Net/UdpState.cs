/*
 * The three states a UDP connection can report: connecting, connected, closed.
 */
using System.Net.Sockets;
using DamageInsight.Coop.Rules;

namespace DamageInsight.Coop.Net
{
    public enum UdpState
    {
        Connecting,
        Connected,
        Closed,
    }
}
