/*
 * Carries co-op traffic over Steam's peer-to-peer networking sockets. SteamworksSockets wraps the
 * Steamworks calls behind ISteamSockets and turns each failure into a logged warning or a 0, -1,
 * false or null result, and SteamTransport builds an ITransport on top of it. Steam's
 * connection-status callbacks reach SteamworksSockets.OnStatus, come out as SteamStatusChange
 * values, and SteamTransport.OnStatus turns them into peer bookkeeping in two dictionaries plus a
 * queue of connect and disconnect events. The listener is only called from Poll, which first
 * drains that queue and then reads each connected peer's messages, each prefixed by one byte
 * holding its Delivery value. SteamRelay formats the relay network's status as one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace DamageInsight.Coop.Net
{
    /// <summary>
    /// Copies the fields of one Steam connection-status callback that SteamTransport uses; Incoming
    /// is true when the connection belongs to a listen socket, which is how the host tells an
    /// arriving connection from one it opened.
    /// </summary>
    internal readonly struct SteamStatusChange
    {
        public readonly uint Connection;
        public readonly SteamConnState State;
        public readonly ulong Remote;
        public readonly bool Incoming;
        public readonly int EndReason;
        public readonly string EndDebug;

        public SteamStatusChange(uint connection, SteamConnState state, ulong remote, bool incoming, int endReason, string endDebug) =>
            (Connection, State, Remote, Incoming, EndReason, EndDebug) = (connection, state, remote, incoming, endReason, endDebug);
    }

    /// <summary>
    /// Holds one callback registration for connection-status changes and a one-slot array reused by
    /// every Receive call; Dispose removes the registration.
    /// </summary>
    internal sealed class SteamworksSockets : ISteamSockets
    {
        /// <summary>
        /// Frees a received message with the allocator Steam used for it.
        /// </summary>
        [DllImport("steam_api64", EntryPoint = "SteamAPI_SteamNetworkingMessage_t_Release", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ReleaseMessage(IntPtr message);

        private Steamworks.Callback<Steamworks.SteamNetConnectionStatusChangedCallback_t> _callback;
        /// <summary>
        /// Receive asks Steam for at most one message, so a single slot suffices and no array is
        /// allocated per call.
        /// </summary>
        private readonly IntPtr[] _messages = new IntPtr[1];

        /// <summary>
        /// Only TryCreate constructs an instance, after it has checked that Steam is running; the
        /// registration made here is what feeds OnStatus.
        /// </summary>
        private SteamworksSockets() =>
            _callback = Steamworks.Callback<Steamworks.SteamNetConnectionStatusChangedCallback_t>.Create(OnStatus);

        /// <summary>
        /// Null when the game is not running under Steam, so callers can treat a missing Steam as a
        /// transport they cannot create.
        /// </summary>
        public static SteamworksSockets TryCreate()
        {
            try
            {
                // Steam not running yields null before any callback is registered; an exception
                // while checking or registering is logged and also yields null.
                if (!Steamworks.SteamAPI.IsSteamRunning()) return null;
                return new SteamworksSockets();
            }
            catch (Exception e)
            {
                Warn("Steam networking is not available", e);
                return null;
            }
        }

        /// <summary>
        /// Can be called before any transport exists and returns quietly when Steam is not running.
        /// </summary>
        public static void WarmUp()
        {
            try
            {
                // The handshake for connections this host accepts, started ahead of time.
                if (!Steamworks.SteamAPI.IsSteamRunning()) return;
                Steamworks.SteamNetworkingSockets.InitAuthentication();
                // Asks for ping data no older than 60 seconds, so relay pings can be measured
                // before a connection needs them.
                Steamworks.SteamNetworkingUtils.CheckPingDataUpToDate(60f);
            }
            catch (Exception e)
            {
                Warn("Steam networking warm-up failed", e);
            }
        }

        private static void Warn(string what, Exception e)
        {
            // The logger may be null or may throw, so even the warning is guarded.
            try { Plugin.Log?.LogWarning("Co-op: " + what + " (" + e.GetType().Name + ": " + e.Message + ")"); }
            catch (Exception) { /* nowhere to log */ }
        }

        /// <summary>
        /// SteamTransport's constructor sets it; the getter is private, so outside code can only
        /// replace the handler, never read it.
        /// </summary>
        public Action<SteamStatusChange> StatusChanged { private get; set; }

        private void OnStatus(Steamworks.SteamNetConnectionStatusChangedCallback_t c)
        {
            try
            {
                var info = c.m_info;
                // A null handler drops the change; an error while reading the callback is logged
                // instead of escaping into Steam's callback dispatch.
                StatusChanged?.Invoke(new SteamStatusChange(
                    c.m_hConn.m_HSteamNetConnection,
                    (SteamConnState)info.m_eState,
                    info.m_identityRemote.GetSteamID64(),
                    info.m_hListenSocket != Steamworks.HSteamListenSocket.Invalid,
                    info.m_eEndReason,
                    info.m_szEndDebug));
            }
            catch (Exception e)
            {
                Warn("a connection status could not be read", e);
            }
        }

        public ulong OwnId
        {
            get
            {
                // Returns 0 when SteamUser cannot be queried.
                try { return Steamworks.SteamUser.GetSteamID().m_SteamID; }
                catch (Exception) { return 0UL; }
            }
        }

        /// <summary>
        /// Sets Steam's timeout for established connections to the drop setting plus ten seconds,
        /// kept between 30 and 130 seconds.
        /// </summary>
        private static void KeepLinesOpen()
        {
            try
            {
                // Falls back to 20 seconds when the setting is missing. Example: 20 gives 30 s,
                // inside the range, so 30000 ms; 150 gives 160, clamped to 130000 ms; 5 gives 15,
                // raised to 30000 ms.
                float drop = Plugin.CoopDropSeconds?.Value ?? 20f;
                int ms = (int)(Math.Max(30f, Math.Min(130f, drop + 10f)) * 1000f);
                // Steam reads the value through a pointer, so the boxed int is pinned for the call
                // and freed in the finally block whatever happens.
                var v = System.Runtime.InteropServices.GCHandle.Alloc(ms, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    // Global scope with a zero object handle sets the value for all connections;
                    // Listen and Connect each apply it again, so a changed drop setting takes
                    // effect on the next one.
                    if (!Steamworks.SteamNetworkingUtils.SetConfigValue(
                        Steamworks.ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_TimeoutConnected,
                        Steamworks.ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global,
                        IntPtr.Zero,
                        Steamworks.ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32,
                        v.AddrOfPinnedObject()))
                        Plugin.Log?.LogWarning("Co-op: Steam did not take the connection timeout");
                }
                finally { v.Free(); }
            }
            catch (Exception e) { Warn("Steam connection timeout not set", e); }
        }

        public uint Listen(int virtualPort)
        {
            KeepLinesOpen();
            // Returns 0 on failure, which SteamTransport treats as having no listen socket.
            try { return Steamworks.SteamNetworkingSockets.CreateListenSocketP2P(virtualPort, 0, null).m_HSteamListenSocket; }
            catch (Exception e) { Warn("CreateListenSocketP2P failed", e); return 0; }
        }

        public uint Connect(ulong remote, int virtualPort)
        {
            KeepLinesOpen();
            try
            {
                // The remote is identified by its 64-bit Steam id; 0 is returned when the
                // connection cannot be started.
                var id = default(Steamworks.SteamNetworkingIdentity);
                id.SetSteamID64(remote);
                return Steamworks.SteamNetworkingSockets.ConnectP2P(ref id, virtualPort, 0, null).m_HSteamNetConnection;
            }
            catch (Exception e) { Warn("ConnectP2P failed", e); return 0; }
        }

        public bool Accept(uint connection)
        {
            // True only when Steam answers OK; any other result or an exception gives false.
            try { return Steamworks.SteamNetworkingSockets.AcceptConnection(new Steamworks.HSteamNetConnection(connection)) == Steamworks.EResult.k_EResultOK; }
            catch (Exception e) { Warn("AcceptConnection failed", e); return false; }
        }

        public void Close(uint connection, int reason, string debug, bool linger)
        {
            try { Steamworks.SteamNetworkingSockets.CloseConnection(new Steamworks.HSteamNetConnection(connection), reason, debug, linger); }
            catch (Exception) { /* already closed */ }
        }

        public void CloseListen(uint listenSocket)
        {
            try { Steamworks.SteamNetworkingSockets.CloseListenSocket(new Steamworks.HSteamListenSocket(listenSocket)); }
            catch (Exception) { /* already closed */ }
        }

        public unsafe bool Send(uint connection, byte[] data, int count, bool reliable)
        {
            try
            {
                int flags = reliable ? 8 : 1;   // k_nSteamNetworkingSend_Reliable, k_nSteamNetworkingSend_UnreliableNoNagle
                // data is pinned so Steam copies from a fixed address; count may be less than
                // data.Length because SteamTransport passes a reused buffer.
                fixed (byte* p = data)
                {
                    return Steamworks.SteamNetworkingSockets.SendMessageToConnection(
                        new Steamworks.HSteamNetConnection(connection), (IntPtr)p, (uint)count, flags, out _)
                        == Steamworks.EResult.k_EResultOK;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns -1 when no message is waiting or the call failed, 0 for a message that could not
        /// be read, and otherwise the number of bytes copied into buffer, which may be replaced by
        /// a larger array.
        /// </summary>
        public int Receive(uint connection, ref byte[] buffer)
        {
            IntPtr msg;
            try
            {
                int n = Steamworks.SteamNetworkingSockets.ReceiveMessagesOnConnection(
                    new Steamworks.HSteamNetConnection(connection), _messages, 1);
                if (n <= 0) return -1;
                msg = _messages[0];
            }
            catch (Exception) { return -1; }

            try
            {
                // SteamNetworkingMessage_t: pData at offset 0, cbSize right after it.
                IntPtr pData = Marshal.ReadIntPtr(msg, 0);
                int cb = Marshal.ReadInt32(msg, IntPtr.Size);
                if (cb < 0) return 0;
                // Example: a 5000-byte message with a 4096-byte buffer allocates max(5000, 8192) =
                // 8192 bytes; doubling keeps repeated growth rare.
                if (buffer.Length < cb) buffer = new byte[Math.Max(cb, buffer.Length * 2)];
                if (cb > 0) Marshal.Copy(pData, buffer, 0, cb);
                return cb;
            }
            catch (Exception) { return 0; }
            finally
            {
                // Once a message has been received it is released on every path, including when
                // reading it failed.
                try { ReleaseMessage(msg); }
                catch (Exception) { /* nothing more to free */ }
            }
        }

        public bool Quality(uint connection, out int pingMs, out float lossPercent)
        {
            // Both outputs start at -1, so a false return still leaves defined unknown values.
            pingMs = -1;
            lossPercent = -1f;
            var status = default(Steamworks.SteamNetworkingQuickConnectionStatus);
            try
            {
                if (!Steamworks.SteamNetworkingSockets.GetQuickConnectionStatus(new Steamworks.HSteamNetConnection(connection), out status)) return false;
                pingMs = status.m_nPing;
                // Local quality is the fraction of packets delivered: 0.95 becomes 5 percent loss,
                // and a negative (unknown) quality stays -1.
                lossPercent = status.m_flConnectionQualityLocal < 0f ? -1f : (1f - status.m_flConnectionQualityLocal) * 100f;
                return true;
            }
            catch (Exception) { return false; }
        }

        public void Dispose()
        {
            // Disposing the registration stops Steam from calling OnStatus on this instance.
            try { _callback?.Dispose(); }
            catch (Exception) { /* no callback loop yet */ }
            _callback = null;
        }
    }

    /// <summary>
    /// One line describing the state of Steam's relay network.
    /// </summary>
    internal static class SteamRelay
    {
        /// <summary>
        /// Null when Steam is not running; otherwise for example "relay ok, network config ok, any
        /// relay ok", with ", measuring pings" and Steam's trimmed debug text added when present.
        /// </summary>
        public static string Describe()
        {
            try
            {
                if (!Steamworks.SteamAPI.IsSteamRunning()) return null;
                var status = default(Steamworks.SteamRelayNetworkStatus_t);
                var net = Steamworks.SteamNetworkingUtils.GetRelayNetworkStatus(out status);
                // A null debug message becomes empty so the length test below works.
                string msg = (status.m_debugMsg ?? "").Trim();
                return "relay " + Name(net)
                    + ", network config " + Name(status.m_eAvailNetworkConfig)
                    + ", any relay " + Name(status.m_eAvailAnyRelay)
                    + (status.m_bPingMeasurementInProgress != 0 ? ", measuring pings" : "")
                    + (msg.Length > 0 ? " (" + msg + ")" : "");
            }
            catch (Exception e) { return "relay status unknown (" + e.GetType().Name + ")"; }
        }

        private static string Name(Steamworks.ESteamNetworkingAvailability value)
        {
            switch (value)
            {
                case Steamworks.ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_CannotTry: return "cannot try";
                case Steamworks.ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Failed: return "failed";
                case Steamworks.ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Previously: return "lost (worked before)";
                case Steamworks.ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Retrying: return "retrying";
                case Steamworks.ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Current: return "ok";
                case Steamworks.ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Unknown: return "unknown";
                case Steamworks.ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_NeverTried: return "not tried";
                case Steamworks.ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Waiting: return "waiting";
                case Steamworks.ESteamNetworkingAvailability.k_ESteamNetworkingAvailability_Attempting: return "connecting";
                // A value with no name above is shown as its number.
                default: return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// The thin part: steam ids become PeerIds, incoming connections are accepted (or turned away
    /// when the host is full), and the rest of the game only ever sees an ITransport.
    /// </summary>
    public sealed class SteamTransport : ITransport
    {
        /// <summary>
        /// End reasons passed to Close: ReasonFull when the host turns an account away for lack of
        /// room, ReasonGeneric for other refusals and deliberate closes.
        /// </summary>
        private const int ReasonGeneric = 1000;
        private const int ReasonFull = 1001;

        private readonly ISteamSockets _sockets;
        private readonly bool _isHost;
        private readonly int _maxClients;
        private readonly uint _listenSocket;
        private readonly PeerId _hostPeer;
        private bool _disposed;

        /// <summary>
        /// A host needs no remote id; its own Steam id becomes both Self and HostPeer.
        /// </summary>
        public static SteamTransport Host(int virtualPort = 0, int maxClients = 3) =>
            new SteamTransport(SteamworksSockets.TryCreate(), host: true, hostSteamId: 0, virtualPort: virtualPort, maxClients: maxClients);

        /// <summary>
        /// A client only ever tracks the host, so it has one slot.
        /// </summary>
        public static SteamTransport Join(ulong hostSteamId, int virtualPort = 0) =>
            new SteamTransport(SteamworksSockets.TryCreate(), host: false, hostSteamId: hostSteamId, virtualPort: virtualPort, maxClients: 1);

        public static void WarmUp() => SteamworksSockets.WarmUp();

        internal SteamTransport(ISteamSockets sockets, bool host, ulong hostSteamId, int virtualPort, int maxClients)
        {
            _sockets = sockets;
            _isHost = host;
            _maxClients = maxClients;

            // Without Steam the transport still exists: Self is None and the first Poll reports a
            // disconnect of the intended host, whose id is 0 for a host.
            if (sockets == null)
            {
                Self = PeerId.None;
                _events.Add((false, new PeerId(hostSteamId), "Steam is not running"));
                return;
            }

            // From here on every status change for this wrapper goes to OnStatus; Self is 0 if
            // OwnId could not be read.
            sockets.StatusChanged = OnStatus;
            Self = new PeerId(sockets.OwnId);

            if (host)
            {
                _hostPeer = Self;
                _listenSocket = sockets.Listen(virtualPort);
                // A failed listen only sets Failed; no event is queued, so callers learn of it
                // only through that property.
                if (_listenSocket == 0) Failed = "Steam could not open a listen socket";
            }
            else
            {
                _hostPeer = new PeerId(hostSteamId);
                uint connection = sockets.Connect(hostSteamId, virtualPort);
                if (connection == 0)
                {
                    _events.Add((false, _hostPeer, "Steam could not start the connection"));
                    return;
                }
                // The host is tracked at once, unconnected, so the later Connected status finds it
                // by connection handle and queues the connect event.
                Track(new Peer { Id = _hostPeer, Connection = connection });
            }
        }

        /// <summary>
        /// Each peer is stored by Steam connection handle, for status callbacks, and by PeerId, for
        /// Send, Disconnect and QualityOf; Track and Forget keep both maps in step.
        /// </summary>
        private readonly Dictionary<uint, Peer> _byConnection = new Dictionary<uint, Peer>();
        private readonly Dictionary<PeerId, Peer> _byId = new Dictionary<PeerId, Peer>();
        /// <summary>
        /// Changes recorded by OnStatus, Disconnect and the constructor, waiting for Poll to hand
        /// them to the listener; up is true for a connect, with a null reason.
        /// </summary>
        private readonly List<(bool up, PeerId who, string reason)> _events = new List<(bool, PeerId, string)>();
        /// <summary>
        /// Reused by Poll as a snapshot of the peers.
        /// </summary>
        private readonly List<Peer> _scratch = new List<Peer>();
        /// <summary>
        /// Both buffers grow on demand and keep their size; the send buffer holds the one-byte
        /// Delivery prefix plus the payload.
        /// </summary>
        private byte[] _receive = new byte[4096];
        private byte[] _send = new byte[4096];

        public PeerId Self { get; }
        public bool IsHost => _isHost;
        public PeerId HostPeer => _hostPeer;
        public string Failed { get; }
        /// <summary>
        /// Counts only peers that reached Connected, whereas the host's capacity check counts every
        /// tracked peer.
        /// </summary>
        public int PeerCount { get { int n = 0; foreach (var p in _byId.Values) if (p.Connected) n++; return n; } }

        private void Track(Peer peer)
        {
            _byConnection[peer.Connection] = peer;
            _byId[peer.Id] = peer;
        }

        private void Forget(Peer peer)
        {
            _byConnection.Remove(peer.Connection);
            // The id entry is removed only if it still holds this peer, so forgetting an old
            // connection never drops a newer connection of the same account.
            if (_byId.TryGetValue(peer.Id, out var cur) && ReferenceEquals(cur, peer)) _byId.Remove(peer.Id);
        }

        private void OnStatus(SteamStatusChange change)
        {
            // Callbacks that arrive after Dispose are ignored.
            if (_disposed) return;
            _byConnection.TryGetValue(change.Connection, out var peer);

            switch (change.State)
            {
                case SteamConnState.Connecting:
                {
                    // Only an arriving connection concerns the host, and only one we have not met
                    // before. A connection id that is already ours is a callback for one of them.
                    if (!_isHost || !change.Incoming || peer != null) break;

                    var id = new PeerId(change.Remote);
                    // The same account connecting again replaces its previous connection, and the
                    // old peer's loss is reported like any other disappearance.
                    if (_byId.TryGetValue(id, out var previous))
                    {
                        // The old connection is closed without lingering; if it never reached
                        // Connected, nothing is reported for it.
                        _sockets.Close(previous.Connection, 0, null, linger: false);
                        Forget(previous);
                        if (previous.Connected) _events.Add((false, previous.Id, "replaced by a new connection of the same player"));
                    }
                    // Pending peers count too: with maxClients 3 and three tracked peers, a fourth
                    // account is closed with ReasonFull before it is accepted.
                    if (_byId.Count >= _maxClients)
                    {
                        _sockets.Close(change.Connection, ReasonFull, "the host is full", linger: false);
                        break;
                    }
                    if (!_sockets.Accept(change.Connection))
                    {
                        _sockets.Close(change.Connection, ReasonGeneric, "accept failed", linger: false);
                        break;
                    }
                    // The new peer stays unconnected until its Connected status arrives.
                    Track(new Peer { Id = id, Connection = change.Connection });
                    break;
                }

                case SteamConnState.Connected:
                    // Unknown connections are ignored, and a repeated Connected queues no second
                    // event.
                    if (peer == null || peer.Connected) break;
                    peer.Connected = true;
                    _events.Add((true, peer.Id, null));
                    break;

                case SteamConnState.ClosedByPeer:
                case SteamConnState.ProblemDetectedLocally:
                    // The handle is closed even when no peer is tracked for it, such as a
                    // connection refused above.
                    _sockets.Close(change.Connection, 0, null, false);
                    if (peer == null) break;
                    Forget(peer);
                    {
                        // Example: an empty EndDebug with EndReason 1001 gives "end reason 1001".
                        string reason = string.IsNullOrEmpty(change.EndDebug)
                            ? "end reason " + change.EndReason
                            : change.EndDebug;
                        // A peer that never connected is dropped silently on a host; on a client
                        // it is reported as "could not connect".
                        if (peer.Connected) _events.Add((false, peer.Id, change.State == SteamConnState.ClosedByPeer ? reason : "connection problem: " + reason));
                        else if (!_isHost) _events.Add((false, peer.Id, "could not connect: " + reason));
                    }
                    break;

                case SteamConnState.FindingRoute:
                    break;
            }
        }

        public void Send(PeerId to, ArraySegment<byte> message, Delivery delivery)
        {
            // Messages to unknown or unconnected peers, or after Dispose, are dropped without
            // notice.
            if (_disposed || !_byId.TryGetValue(to, out var peer) || !peer.Connected) return;
            // One extra byte carries the Delivery value ahead of the payload, so a 100-byte
            // message goes out as 101 bytes from _send.
            int n = message.Count + 1;
            if (_send.Length < n) _send = new byte[Math.Max(n, _send.Length * 2)];
            _send[0] = (byte)delivery;
            Buffer.BlockCopy(message.Array, message.Offset, _send, 1, message.Count);
            // The result of the send is not checked.
            _sockets.Send(peer.Connection, _send, n, delivery == Delivery.Reliable);
        }

        public void Poll(ITransportListener listener)
        {
            // Status changes first, so OnConnected/OnDisconnected arrive in the right order and the
            // host always has a peer before a message from it.
            if (_events.Count > 0)
            {
                // The queue is copied and cleared before the listener runs, so events the listener
                // causes, for example through Disconnect, are delivered on the next Poll.
                var pending = _events.ToArray();
                _events.Clear();
                foreach (var (up, who, reason) in pending)
                {
                    if (up) listener.OnConnected(who);
                    else listener.OnDisconnected(who, reason);
                }
            }

            // Queued events are still delivered after Dispose or without Steam; only the reading
            // below stops.
            if (_disposed || _sockets == null) return;
            _scratch.Clear();
            // Works on a snapshot because listener calls may change _byId during the loop.
            _scratch.AddRange(_byId.Values);
            foreach (var peer in _scratch)
            {
                // Reads at most 4096 messages per peer per Poll, stopping early when none is
                // waiting or the peer is no longer marked connected.
                for (int i = 0; i < 4096 && peer.Connected; i++)
                {
                    int n = _sockets.Receive(peer.Connection, ref _receive);
                    if (n < 0) break;
                    // An unreadable message is skipped without ending the loop.
                    if (n == 0) continue;
                    // Any first byte other than Reliable counts as Unreliable; the listener
                    // receives the bytes after it, which point into _receive and are empty for a
                    // one-byte message.
                    var delivery = _receive[0] == (byte)Delivery.Reliable ? Delivery.Reliable : Delivery.Unreliable;
                    listener.OnMessage(peer.Id, new ArraySegment<byte>(_receive, 1, n - 1), delivery);
                }
            }
        }

        public void Disconnect(PeerId peer, string reason)
        {
            if (!_byId.TryGetValue(peer, out var p)) return;
            // Closes with linger so already queued reliable data can still be sent, then queues
            // the disconnect even for a peer that never connected.
            _sockets.Close(p.Connection, ReasonGeneric, reason, true);
            Forget(p);
            _events.Add((false, peer, reason));
        }

        public ConnectionQuality QualityOf(PeerId peer)
        {
            // Unknown for an untracked or not yet connected peer, or when Steam returns no status.
            if (!_byId.TryGetValue(peer, out var p) || !p.Connected) return ConnectionQuality.Unknown;
            if (!_sockets.Quality(p.Connection, out int ping, out float loss)) return ConnectionQuality.Unknown;
            return new ConnectionQuality(ping, loss);
        }

        /// <summary>
        /// Connected only ever turns true, on Steam's Connected status; a closed peer is removed
        /// rather than reset.
        /// </summary>
        private sealed class Peer
        {
            public PeerId Id;
            public uint Connection;
            public bool Connected;
        }

        public void Dispose()
        {
            if (_disposed) return;
            if (_sockets != null)
            {
                // Works on a copy of the peers; each tracked connection is closed with linger
                // before the listen socket and the sockets wrapper.
                foreach (var p in new List<Peer>(_byId.Values)) _sockets.Close(p.Connection, ReasonGeneric, "closed", true);
                if (_listenSocket != 0) _sockets.CloseListen(_listenSocket);
                _sockets.Dispose();
            }
            _byId.Clear();
            _byConnection.Clear();
            // From here on OnStatus, Send and Poll's reading do nothing.
            _disposed = true;
        }
    }

}
