using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DamageInsight.Coop.Net
{
    /// <summary>
    /// A host-client transport over UDP: one host, its clients, one socket each end.
    ///
    /// A request whose payload is too short, or that names another protocol version, is
    /// dropped where it arrives and never becomes a peer. What survives is accepted until
    /// the lobby fills; after that it is refused with an answer that says the host is full.
    ///
    /// The client answer carries a host-minted random token, and both sides put it on every
    /// data and bye datagram; anything that does not carry the right one is dropped. A request
    /// from an address already holding a peer with the same nonce re-answers that peer instead
    /// of minting a second one. Disconnect on a peer the host does not hold is ignored.
    /// </summary>
    public sealed class UdpTransport : ITransport
    {
        public const int DefaultPort = 27960;
        public static readonly PeerId HostPeer = new PeerId(1);

        /// <summary>
        /// Request is type, four fixed bytes, version, nonce (10 bytes). Accept is type, nonce,
        /// token, id byte (10). Reject is type, nonce, flag (6). Data and Bye are type, token, then
        /// payload.
        /// </summary>
        const byte Request = 0xA1, Accept = 0xA2, Reject = 0xA3, Data = 0xA4, Bye = 0xA5;
        const byte Version = 1;
        const int HeaderRoom = 1 + 4; // type, then the token on every message but the requests

        readonly UdpTransportOptions _options;

        readonly Func<double> _clock;

        readonly Socket _socket;
        readonly bool _isHost;
        readonly byte[] _receive = new byte[65536];
        readonly byte[] _control = new byte[256];
        readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();
        // Any address of the socket's family: what a receive starts from, and the client's own bind.
        readonly EndPoint _anyEndPoint;

        // Host: one peer per address, one per id. Client: one peer, the host.
        readonly Dictionary<EndPoint, Peer> _byEndPoint = new Dictionary<EndPoint, Peer>();
        readonly Dictionary<PeerId, Peer> _byId = new Dictionary<PeerId, Peer>();
        readonly List<Peer> _scratch = new List<Peer>();
        readonly List<(PeerId, string)> _pendingDisconnects = new List<(PeerId, string)>();

        ITransportListener _listener; // set only while a Poll runs

        // Client only.
        readonly EndPoint _hostEndPoint;
        readonly uint _nonce;
        readonly double _connectStarted;
        double _nextRequest;
        bool _disposed;

        UdpTransport(UdpTransportOptions options, bool host)
        {
            _options = options ?? new UdpTransportOptions();
            if (_options.Clock != null) _clock = _options.Clock;
            else
            {
                var watch = Stopwatch.StartNew();
                _clock = () => watch.Elapsed.TotalSeconds;
            }
            _isHost = host;
            var hostAddress = Resolve(_options.Address);
            _socket = new Socket(hostAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
            _anyEndPoint = new IPEndPoint(hostAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            try
            {
                // Keep an ICMP port-unreachable from surfacing as ConnectionReset on receive;
                // not every platform supports this.
                _socket.IOControl(unchecked((int)0x9800000C), new byte[] { 0, 0, 0, 0 }, null);
            }
            catch (Exception)
            {
            }
            try { _socket.ReceiveBufferSize = 1048576; _socket.SendBufferSize = 1048576; }
            catch (SocketException) { /* the OS may refuse a larger buffer; the defaults still work */ }

            if (host)
            {
                _socket.Bind(new IPEndPoint(hostAddress, _options.Port));
                // The host needs no handshake of its own, so it is connected from the start.
                State = UdpState.Connected;
                Self = HostPeer;
            }
            else
            {
                // The client binds an ephemeral port of the same address family as the host
                // address.
                _socket.Bind(_anyEndPoint);
                _hostEndPoint = new IPEndPoint(hostAddress, _options.Port);
                // Zero is never used as a nonce.
                do { _nonce = NextU32(); } while (_nonce == 0);
                _connectStarted = _clock();
                State = UdpState.Connecting;
                Self = PeerId.None;
                SendRequest();
            }
        }

        /// <summary>A literal address as it is; a host name as its first IPv4 address.</summary>
        static IPAddress Resolve(string address)
        {
            IPAddress parsed;
            if (IPAddress.TryParse(address, out parsed)) return parsed;
            foreach (var candidate in Dns.GetHostAddresses(address))
                if (candidate.AddressFamily == AddressFamily.InterNetwork) return candidate;
            throw new ArgumentException("no IPv4 address for " + address);
        }

        public static UdpTransport Host(UdpTransportOptions options)
        {
            return new UdpTransport(options, host: true);
        }

        public static UdpTransport Join(UdpTransportOptions options)
        {
            return new UdpTransport(options, host: false);
        }

        /// <summary>Our own id: 1 on the host; on a client, set once the host has answered.</summary>
        public PeerId Self { get; private set; }
        public bool IsHost { get { return _isHost; } }
        public UdpState State { get; private set; }
        public int BoundPort { get { return ((IPEndPoint)_socket.LocalEndPoint).Port; } }
        public int PeerCount { get { return _byId.Count; } }

        public void Send(PeerId to, ArraySegment<byte> message, Delivery delivery)
        {
            Peer peer;
            // Sends to an unknown or already dropped peer are silently ignored.
            if (_disposed || !_byId.TryGetValue(to, out peer) || !peer.Connected) return;
            peer.Channel.Send(message, delivery);
            if (_options.FlushEachSend) peer.Channel.Flush();
        }

        public void Flush()
        {
            foreach (var peer in _byId.Values) peer.Channel.Flush();
        }

        public void Poll(ITransportListener listener)
        {
            if (_disposed) return;
            _listener = listener;
            try
            {
            if (_pendingDisconnects.Count > 0)
            {
                // Copied and cleared before reporting, so a Disconnect made inside a callback
                // lands in the emptied list for the next Poll instead of changing the list being
                // walked.
                var reported = _pendingDisconnects.ToArray();
                _pendingDisconnects.Clear();
                foreach (var entry in reported) listener.OnDisconnected(entry.Item1, entry.Item2);
            }

            ReceiveAll();
            var now = _clock();

            if (State == UdpState.Connecting)
            {
                // With a 5-second timeout and a start at 10.0, the attempt is abandoned at the
                // first Poll at or after 15.0.
                if (now - _connectStarted >= _options.ConnectTimeoutSeconds)
                {
                    State = UdpState.Closed;
                    listener.OnDisconnected(HostPeer, "could not connect to the host");
                }
                else if (now >= _nextRequest)
                {
                    SendRequest();
                }
            }

            // Drop removes entries from _byId, so the loop walks a copy; changing a dictionary
            // while enumerating it throws.
            _scratch.Clear();
            _scratch.AddRange(_byId.Values);
            foreach (var peer in _scratch)
            {
                peer.Channel.Update();
                // The snapshot can still hold a peer that a callback earlier in this loop
                // disconnected; Connected keeps it from being dropped and reported twice.
                if (peer.Channel.IsDead && peer.Connected) Drop(peer, "timeout", insidePoll: true);
            }
            }
            finally
            {
                _listener = null;
            }
        }

        public void Disconnect(PeerId peer, string reason)
        {
            Peer target;
            if (_byId.TryGetValue(peer, out target)) Drop(target, reason, insidePoll: false);
            // A client still connecting gives up the attempt; the report waits for the next Poll.
            else if (!_isHost && State == UdpState.Connecting && peer == HostPeer)
            {
                State = UdpState.Closed;
                _pendingDisconnects.Add((HostPeer, reason));
            }
        }

        public ConnectionQuality QualityOf(PeerId peer)
        {
            Peer target;
            return _byId.TryGetValue(peer, out target) ? target.Channel.Quality : ConnectionQuality.Unknown;
        }

        public void Dispose()
        {
            if (_disposed) return;
            foreach (var peer in new List<Peer>(_byId.Values)) Drop(peer, "closed", insidePoll: false);
            // Drops made here are never reported, since Poll returns at once after disposal.
            _pendingDisconnects.Clear();
            // Set only after the peers are dropped, because SendRaw sends nothing once disposed
            // and the byes would never leave.
            _disposed = true;
            try { _socket.Close(); } catch (Exception) { }
        }

        // Says bye twice, forgets the peer, and reports it now when inside a Poll,
        // otherwise on the next one.
        void Drop(Peer peer, string reason, bool insidePoll)
        {
            var at = 0;
            _control[at++] = Bye;
            TransportBytes.WriteU32(_control, at, peer.Token); at += 4;
            var note = Encoding.UTF8.GetBytes(reason ?? "");
            // Capped at 200 bytes so type, token and note (at most 205 bytes) fit the 256-byte
            // control buffer.
            var length = Math.Min(note.Length, 200);
            Buffer.BlockCopy(note, 0, _control, at, length); at += length;
            SendRaw(_control, at, peer.EndPoint);
            SendRaw(_control, at, peer.EndPoint); // once more, in case it is the only one that lands
            Forget(peer);
            if (!_isHost) State = UdpState.Closed;
            // Outside a Poll there is no listener to call, so the report is deferred.
            if (insidePoll && _listener != null) _listener.OnDisconnected(peer.Id, reason);
            else _pendingDisconnects.Add((peer.Id, reason));
        }

        void Forget(Peer peer)
        {
            peer.Connected = false;
            _byId.Remove(peer.Id);
            _byEndPoint.Remove(peer.EndPoint);
        }

        void ReceiveAll()
        {
            // Caps one Poll's reading so a flood cannot keep it here indefinitely.
            for (var i = 0; i < 10000; i++) // a backstop; Available is the real limit
            {
                EndPoint from = _anyEndPoint;
                int n;
                try
                {
                    if (_socket.Available <= 0) break;
                    n = _socket.ReceiveFrom(_receive, 0, _receive.Length, SocketFlags.None, ref from);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.WouldBlock) { break; }
                // Windows says ConnectionReset when a datagram earlier sent from this socket
                // came back unreachable. The socket is fine; read past it.
                catch (SocketException) { continue; }
                // The socket was closed under us.
                catch (ObjectDisposedException) { break; }
                if (n > 0) Handle(from, n);
            }
        }

        void Handle(EndPoint from, int n)
        {
            var type = _receive[0];
            Peer peer;
            _byEndPoint.TryGetValue(from, out peer);

            if (type == Data || type == Bye)
            {
                if (n < HeaderRoom || peer == null || !peer.Connected) return;
                if (TransportBytes.ReadU32(_receive, 1) != peer.Token) return;
                if (type == Data) peer.Channel.Receive(new ArraySegment<byte>(_receive, HeaderRoom, n - HeaderRoom));
                else
                {
                    Forget(peer);
                    if (!_isHost) State = UdpState.Closed;
                    // The note starts right after the header; a bye with no note gives an empty
                    // reason.
                    _listener.OnDisconnected(peer.Id, Encoding.UTF8.GetString(_receive, HeaderRoom, n - HeaderRoom));
                }
                return;
            }

            if (_isHost)
            {
                // What a request can do is bounded before any of it is believed.
                if (type != Request || n < 10 || _receive[1] != (byte)'S' || _receive[2] != (byte)'K'
                    || _receive[3] != (byte)'C' || _receive[4] != (byte)'P' || _receive[5] != Version) return;
                var nonce = TransportBytes.ReadU32(_receive, 6);

                // Re-hearing a peer already seated answers it again rather than seating a second
                // one: the answer is what was lost.
                if (peer != null && peer.Nonce == nonce) { SendAccept(peer); return; }
                // Same address with a new nonce: the old peer is forgotten and reported before a
                // fresh one is seated, and it may be handed the id it just freed.
                if (peer != null) { Forget(peer); _listener.OnDisconnected(peer.Id, "reconnected"); }

                var id = FreeId();
                if (id.IsNone) // full
                {
                    _control[0] = Reject;
                    TransportBytes.WriteU32(_control, 1, nonce);
                    // The client reads 1 as "full" and any other value as a plain refusal.
                    _control[5] = 1; // full: waiting is worth it
                    SendRaw(_control, 6, from);
                    return;
                }

                uint token;
                // A zero token is never minted, just as a zero nonce is never chosen.
                do { token = NextU32(); } while (token == 0);
                peer = NewPeer(id, from, token, nonce);
                SendAccept(peer);
                _listener.OnConnected(id);
            }
            else
            {
                // Only the exact host endpoint is heard, and only while connecting. Six bytes
                // cover the nonce and the Reject flag byte.
                if (State != UdpState.Connecting || n < 6 || !from.Equals(_hostEndPoint)) return;
                if (TransportBytes.ReadU32(_receive, 1) != _nonce) return;
                // Accept needs 10 bytes: the token at 5 to 8 and the id at 9.
                if (type == Accept && n >= 10)
                {
                    Self = new PeerId(_receive[9]);
                    State = UdpState.Connected;
                    NewPeer(HostPeer, from, TransportBytes.ReadU32(_receive, 5), _nonce);
                    _listener.OnConnected(HostPeer);
                }
                else if (type == Reject)
                {
                    State = UdpState.Closed;
                    _listener.OnDisconnected(HostPeer, _receive[5] == 1 ? "the host is full" : "the host refused");
                }
            }
        }

        uint NextU32()
        {
            var bytes = new byte[4];
            _random.GetBytes(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

        PeerId FreeId()
        {
            // Ids run from 2 to MaxClients + 1, so MaxClients 4 gives ids 2 to 5. A negative
            // MaxClients counts as 0, which refuses every request.
            for (ulong value = 2; value < (ulong)(2 + Math.Max(0, _options.MaxClients)); value++)
            {
                var candidate = new PeerId(value);
                if (!_byId.ContainsKey(candidate)) return candidate;
            }
            return PeerId.None;
        }

        Peer NewPeer(PeerId id, EndPoint endPoint, uint token, uint nonce)
        {
            var peer = new Peer { Id = id, EndPoint = endPoint, Token = token, Nonce = nonce, Connected = true };
            peer.Channel = new ReliableChannel(
                _clock,
                delegate (ArraySegment<byte> d) { SendData(peer, d); },
                delegate (ArraySegment<byte> m, Delivery d) { if (peer.Connected) _listener?.OnMessage(peer.Id, m, d); },
                new ReliableChannelOptions
                {
                    Mtu = _options.Mtu,
                    HeaderRoom = HeaderRoom,
                    KeepAliveSeconds = _options.KeepAliveSeconds,
                    DeadAfterSeconds = _options.TimeoutSeconds
                });
            _byId[id] = peer;
            _byEndPoint[endPoint] = peer;
            return peer;
        }

        void SendRequest()
        {
            // With a 1-second retry, a request sent at 10.0 is repeated at the first Poll at or
            // after 11.0.
            _nextRequest = _clock() + _options.ConnectRetrySeconds;
            _control[0] = Request;
            _control[1] = (byte)'S'; _control[2] = (byte)'K'; _control[3] = (byte)'C'; _control[4] = (byte)'P';
            _control[5] = Version;
            TransportBytes.WriteU32(_control, 6, _nonce);
            SendRaw(_control, 10, _hostEndPoint);
        }

        void SendAccept(Peer peer)
        {
            _control[0] = Accept;
            TransportBytes.WriteU32(_control, 1, peer.Nonce);
            TransportBytes.WriteU32(_control, 5, peer.Token);
            // The id travels as a single byte.
            _control[9] = (byte)peer.Id.Value;
            SendRaw(_control, 10, peer.EndPoint);
        }

        /// <summary>Writes the transport header, type and token, into the room the channel
        /// left at the front of the datagram, then sends it.</summary>
        void SendData(Peer peer, ArraySegment<byte> datagram)
        {
            var bytes = datagram.Array;
            bytes[datagram.Offset] = Data;
            TransportBytes.WriteU32(bytes, datagram.Offset + 1, peer.Token);
            SendRaw(bytes, datagram.Offset, datagram.Count, peer.EndPoint);
        }

        void SendRaw(byte[] bytes, int count, EndPoint to)
        {
            SendRaw(bytes, 0, count, to);
        }

        void SendRaw(byte[] bytes, int offset, int count, EndPoint to)
        {
            if (_disposed) return;
            try { _socket.SendTo(bytes, offset, count, SocketFlags.None, to); }
            catch (SocketException) { /* a datagram lost is one the channels already clocked */ }
            // The socket is already closed; nothing is left to send on.
            catch (ObjectDisposedException) { }
        }

        // ---- one peer -----------------------------------------------------

        sealed class Peer
        {
            public PeerId Id;
            public EndPoint EndPoint;
            public uint Token;
            public uint Nonce;
            public ReliableChannel Channel;
            public bool Connected;
        }
    }
}
