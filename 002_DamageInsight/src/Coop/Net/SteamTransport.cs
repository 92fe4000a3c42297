/*
 * Connection states seen by the Steam transport, and ISteamSockets, the calls it listens,
 * connects, accepts, sends, receives and closes through by uint handle, and reads ping and loss
 * from.
 */
using System;
using DamageInsight.Crash;
using Steamworks;
using DamageInsight.Coop.Rules;

namespace DamageInsight.Coop.Net
{
    internal enum SteamConnState
    {
        None,
        Connecting,
        FindingRoute,
        Connected,
        ClosedByPeer,
        ProblemDetectedLocally,
    }

    /// <summary>
    /// The Steam networking sockets, as the transport uses them.
    /// </summary>
    internal interface ISteamSockets : IDisposable
    {
        ulong OwnId { get; }

        Action<SteamStatusChange> StatusChanged { set; }

        uint Listen(int virtualPort);

        uint Connect(ulong remote, int virtualPort);

        bool Accept(uint connection);

        void Close(uint connection, int reason, string debug, bool linger);

        void CloseListen(uint listenSocket);

        bool Send(uint connection, byte[] data, int count, bool reliable);

        /// <summary>
        /// The buffer is passed by ref, so Receive may hand back a different array than the one
        /// given.
        /// </summary>
        int Receive(uint connection, ref byte[] buffer);

        bool Quality(uint connection, out int pingMs, out float lossPercent);
    }
}
