using System;

namespace DamageInsight.Coop.Net
{
    /// <summary>
    /// The one engine transport behind the session protocol: connected peers
    /// with internal ids, best-effort and exact sends, events surfaced by
    /// polling so every reaction to the network happens in the frame loop.
    ///
    /// Polled message segments stay valid only until the next Poll.
    /// </summary>
    public interface ITransport : IDisposable
    {
        PeerId Self { get; }

        /// <summary>
        /// The message goes as a segment, so only its slice of the array is sent.
        /// </summary>
        void Send(PeerId to, ArraySegment<byte> message, Delivery delivery);

        /// <summary>
        /// Delivers everything that arrived since the previous Poll, in order,
        /// on the calling thread. Invalidates last Poll's message segments
        /// when it runs.
        /// </summary>
        void Poll(ITransportListener listener);

        void Disconnect(PeerId peer, string reason);

        ConnectionQuality QualityOf(PeerId peer);
    }

    public interface ITransportListener
    {
        void OnConnected(PeerId peer);

        /// <param name="reason">Transport-specific and for logs only</param>
        void OnDisconnected(PeerId peer, string reason);

        /// <summary>
        /// The segment is valid only until the next Poll; copy it to keep it longer.
        /// </summary>
        void OnMessage(PeerId from, ArraySegment<byte> message, Delivery delivery);
    }

    /// <summary>
    /// The shape of added lag.
    /// </summary>
    public enum LagJitter
    {
        /// <summary>
        /// Bell is zero, so default jitter is bell-shaped.
        /// </summary>
        Bell,
        Uniform,
    }
}
