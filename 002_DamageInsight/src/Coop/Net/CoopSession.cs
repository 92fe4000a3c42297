using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DamageInsight.Coop.Net
{
    // The co-op session: one host, up to four players. It talks to its peers through an ITransport
    // and knows nothing about the game itself.
    //
    // ONE THREAD. Update, Send and the game message handlers all run on the game thread: Update
    // polls the transport, which raises its events right there, so none of this class's own fields
    // need a lock.
    //
    // Two halves over one class: a client talks to the host, and the host keeps a peer per player,
    // including connections that have not said hello yet. Update pulls the handshake and the clocks
    // along, and drops a peer that goes quiet. A client that loses its host ends its session; the
    // host goes on with whoever is left.
    public sealed class CoopSession : ITransportListener
    {
        private readonly ITransport _transport;
        private readonly PeerId _hostId;
        private readonly int _maxPlayers;
        private readonly Peer _host;                                            // client side: the host
        private double _now;

        private readonly Dictionary<PeerId, Peer> _peers = new Dictionary<PeerId, Peer>();
        private readonly Peer[] _slotPeers = new Peer[Protocol.MaxPlayers];    // host side: slot -> peer

        private readonly RosterEntry[] _slots = new RosterEntry[Protocol.MaxPlayers];
        private readonly RosterEntry[] _incoming = new RosterEntry[Protocol.MaxPlayers];   // a roster being read
        private readonly List<RosterEntry> _roster = new List<RosterEntry>(Protocol.MaxPlayers);
        private readonly List<RosterEntry> _left = new List<RosterEntry>(Protocol.MaxPlayers);       // scratch
        private readonly List<RosterEntry> _joined = new List<RosterEntry>(Protocol.MaxPlayers);     // scratch
        private readonly List<Peer> _scratch = new List<Peer>();                                     // scratch

        private readonly GameMessageHandler[] _handlers = new GameMessageHandler[256];
        private readonly bool[] _relay = new bool[256];
        private readonly HashSet<ulong> _banned = new HashSet<ulong>();

        private readonly ulong[] _reservedId = new ulong[Protocol.MaxPlayers];   // slot 0 (the host) never reserved
        private readonly double[] _reservedUntil = new double[Protocol.MaxPlayers];

        // Who was where when they dropped during the run. With AcceptingPlayers off (the run has
        // started) and Options.KeepRunPlaces on, the host remembers it here, past RejoinWindowSeconds,
        // so the player can take the same slot again for the rest of the run. A deliberate leave
        // forgets the place, and opening the lobby again clears the table.
        private readonly Dictionary<ulong, int> _runPlaces = new Dictionary<ulong, int>();

        private readonly NetWriter _send = new NetWriter(256);
        private readonly NetReader _reader = new NetReader();

        private CoopSession(ITransport transport, SessionOptions options, bool isHost, PeerId host, double now)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            Options = options ?? throw new ArgumentNullException(nameof(options));
            CheckLength(options.ModVersion, Protocol.MaxModVersion, nameof(options.ModVersion));
            CheckLength(options.ModListHash, Protocol.MaxModListHash, nameof(options.ModListHash));

            IsHost = isHost;
            _hostId = host;
            // The value is clamped to 1 .. Protocol.MaxPlayers. A MaxPlayers of 0 gives 1, which
            // leaves only the host's slot, so FreeSlot never finds one.
            _maxPlayers = Math.Max(1, Math.Min(Protocol.MaxPlayers, options.MaxPlayers));
            _now = now;
            Roster = new ReadOnlyCollection<RosterEntry>(_roster);

            if (!isHost)
            {
                // The host is known before any of this: the client connects to it and says hello
                // itself. Only the host WAITS for a hello.
                _host = new Peer(host, options.ClockWindow, now);
                _peers[host] = _host;
                _slotPeers[0] = _host;
            }
        }

        // ---- Starting -------------------------------------------------------------------------------

        // The host side: a lobby is open, the host sits in slot 0 and nobody else is in it yet.
        public static CoopSession Host(ITransport transport, SessionOptions options, double now)
        {
            CoopSession s = new CoopSession(transport, options, isHost: true, host: PeerId.None, now) { State = SessionState.Active, LocalSlot = 0 };
            // The host's own entry carries transport.Self as its connection, which WriteRoster
            // sends to the clients.
            s._slots[0] = new RosterEntry(0, options.PlayerId, Protocol.CleanName(options.PlayerName, 0), transport.Self);
            s.RebuildRoster();
            return s;
        }

        // The client side: connected to the host, says hello, waits for the host's welcome.
        public static CoopSession Join(ITransport transport, PeerId host, SessionOptions options, double now)
        {
            CoopSession s = new CoopSession(transport, options, isHost: false, host, now);
            s.SendHello();
            return s;
        }

        // ---- What the session is -------------------------------------------------------------------

        public SessionOptions Options { get; }
        public bool IsHost { get; }
        public SessionState State { get; private set; }
        public int LocalSlot { get; private set; } = -1;

        public RosterEntry LocalPlayer
        {
            get { return LocalSlot >= 0 ? _slots[LocalSlot] : null; }
        }

        // In slot order: index 0 is the host, the lowest present slot after it the next.
        public IReadOnlyList<RosterEntry> Roster { get; }

        public RosterEntry PlayerAt(int slot)
        {
            return slot >= 0 && slot < Protocol.MaxPlayers ? _slots[slot] : null;
        }

        // Whether a new player may come in. The host closes it when a run starts and opens it again
        // afterwards; opening it again is what wipes the run's places.
        public bool AcceptingPlayers
        {
            get { return _accepting; }
            set
            {
                // The table is cleared only on the change from closed to open. Setting true while
                // already open keeps it.
                if (value && !_accepting)
                    _runPlaces.Clear();
                _accepting = value;
            }
        }
        private bool _accepting = true;

        // An outside decision about who is let in, asked after the versions match and before a seat
        // is given. Null: every player is let in.
        public Func<PeerId, ulong, bool> Admit { get; set; }

        public LeaveReason EndReason { get; private set; }
        public RejectReason Rejection { get; private set; }
        public string HostModVersion { get; private set; } = "";
        public ushort HostProtocolVersion { get; private set; }

        public long BytesSent { get; private set; }
        public long BytesReceived { get; private set; }
        public int MalformedMessages { get; private set; }
        public int HandlerErrors { get; private set; }

        // ---- Events ---------------------------------------------------------------------------------

        // A client was welcomed: it has its slot and the roster says so.
        public event Action Started;
        public event Action<RosterEntry> PlayerJoined;                 // came back too, raised once
        public event Action<RosterEntry, LeaveReason> PlayerLeft;      // "they left" vs "they dropped"
        public event Action<LeaveReason> SessionEnded;
        public event Action<string> Log;

        // ================================================================================================
        // The game loop: time, the transport, the peers
        // ================================================================================================

        // The quiet time allowed before a peer has finished its handshake. An explicit budget
        // (HandshakeTimeoutSeconds) wins; otherwise the ordinary one does.
        private double HandshakeTimeout =>
            Options.HandshakeTimeoutSeconds > 0 ? Options.HandshakeTimeoutSeconds : Options.TimeoutSeconds;

        // One frame: let the transport fire its events, then keep on top of the peers. A client's
        // host going quiet ends the session; on the host a peer that goes quiet is dropped.
        public void Update(double now)
        {
            if (State == SessionState.Ended)
                return;
            _now = now;

            _transport.Poll(this);
            // A transport event raised during Poll may have ended the session.
            if (State == SessionState.Ended)
                return;

            // The peers to remove are collected first and handled after the loop, because Drop and
            // Remove change _peers, and changing a Dictionary while enumerating it throws.
            _scratch.Clear();
            foreach (Peer p in _peers.Values)
            {
                if (p.Closing)
                {
                    // A closing peer is exempt from the timeout. It goes only when its linger is
                    // over.
                    if (now >= p.CloseAt)
                        _scratch.Add(p);
                    continue;
                }

                // An open session expects a PONG back, so a dead one is a ping away. A peer still
                // shaking hands gets the handshake budget instead.
                bool quick = IsHost ? p.Player == null : State == SessionState.Connecting;
                // On the host a peer with no seat yet is still shaking hands. On a client that
                // holds while the session is Connecting.
                if (now - p.LastHeard > (quick ? HandshakeTimeout : Options.TimeoutSeconds))
                    _scratch.Add(p);             // closed silently: the connection is already dead
                else if ((IsHost ? p.Player != null : State == SessionState.Active) && now >= p.NextPing)
                {
                    SendPing(p);
                    p.NextPing = now + Options.PingIntervalSeconds;
                }
            }

            // This stops early once a client's Drop has ended the session. End has already cleared
            // _peers and disconnected everything.
            for (int i = 0; i < _scratch.Count && State != SessionState.Ended; i++)
            {
                Peer p = _scratch[i];
                if (p.Closing)
                {
                    _peers.Remove(p.Id);
                    _transport.Disconnect(p.Id, p.CloseReason);
                }
                else
                    Drop(p, LeaveReason.Timeout, FormattableString.Invariant($"nothing heard for {now - p.LastHeard:0.#} s"));
            }
        }

        // Whether the seat is still kept for its player coming back (not yet past its rejoin window).
        public bool IsReserved(int slot)
        {
            // A reserved id of 0 stands for no reservation, which is what Release writes.
            return slot >= 0 && slot < Protocol.MaxPlayers && _reservedId[slot] != 0 && _now < _reservedUntil[slot];
        }

        // When the seat stops being kept, or 0 when it is not.
        public double ReservedUntil(int slot)
        {
            return IsReserved(slot) ? _reservedUntil[slot] : 0;
        }

        // The kept seat, if there is one, of the player arriving under this id.
        private int ReservedSlotOf(ulong playerId)
        {
            // The search starts at 1 because the host's slot 0 is never reserved.
            for (int s = 1; s < Protocol.MaxPlayers; s++)
                if (_reservedId[s] == playerId && IsReserved(s))
                    return s;
            return -1;
        }

        // The slot this player had when they dropped during the run, or -1.
        public int RunPlaceOf(ulong playerId)
        {
            return _runPlaces.TryGetValue(playerId, out int slot) ? slot : -1;
        }

        // Putting the kept slot back needs the same run the slot was kept from: anything else is a
        // new run, and the player starts over in the lobby.
        public static bool BackIntoTheRun(int? hostRun, bool told, bool inRun, int seed)
        {
            // Example: host run 42, told and in a run with seed 42 gives true. Seed 7, a host with
            // no run, or a hello that told nothing all give false.
            return hostRun.HasValue && told && inRun && seed == hostRun.Value;
        }

        // Stops keeping the seat for the player who dropped from it.
        public void Release(int slot)
        {
            if (slot < 0 || slot >= Protocol.MaxPlayers)
                return;
            _reservedId[slot] = 0;
            _reservedUntil[slot] = 0;
        }

        // ---- Leaving and the host's scissors --------------------------------------------------------

        // Leaving ends the session. Every peer is told first: the host says goodbye to its players
        // and turns away a connection still shaking hands; a client says goodbye to the host.
        public void Leave()
        {
            if (State == SessionState.Ended)
                return;

            _scratch.Clear();
            _scratch.AddRange(_peers.Values);
            foreach (Peer p in _scratch)
            {
                if (p.Closing)
                    continue;

                // Every write resets _send, so each peer gets its own freshly written message. On
                // a client the only peer is the host.
                if (!IsHost)
                    WriteGoodbye(LeaveReason.Goodbye);
                else if (p.Player != null)
                    WriteGoodbye(LeaveReason.HostLeft);
                else
                    WriteReject(RejectReason.HostLeaving);        // a hello that came in while we closed

                SendRaw(p, _send.ToSegment(), Delivery.Reliable);
            }

            End(LeaveReason.LocalLeave, "left");
        }

        // Host only: sends the player in this slot away, and with ban keeps them out for the session.
        public bool Kick(int slot, bool ban = false)
        {
            // Slot 0 is excluded, so the host cannot kick itself.
            if (!IsHost || State != SessionState.Active || slot <= 0 || slot >= Protocol.MaxPlayers || _slotPeers[slot] == null)
                return false;

            Peer p = _slotPeers[slot];
            // The ban is by player id, not by connection, so a new connection under the same id is
            // turned away in OnHello.
            if (ban)
                _banned.Add(p.Player.PlayerId);

            WriteGoodbye(LeaveReason.Kicked);
            SendRaw(p, _send.ToSegment(), Delivery.Reliable);
            // The goodbye is sent before Close, and the peer stays in _peers while it lingers.
            // Update lets it go after RejectLingerSeconds.
            Close(p, ban ? "kicked and banned" : "kicked");
            RemovePlayer(p, LeaveReason.Kicked);
            return true;
        }

        // ---- Game traffic ---------------------------------------------------------------------------

        public void RegisterHandler(MessageType type, GameMessageHandler handler)
        {
            CheckGameType(type);
            _handlers[(byte)type] = handler;
        }

        public void UnregisterHandler(MessageType type)
        {
            // With no handler, messages of this type are read past and ignored. The host still
            // relays them if the type is set to relay.
            RegisterHandler(type, null);
        }

        // Only the host relays: a client's message of this type is sent on by the host to the other
        // players. Without it a client's message reaches the host only.
        public void SetRelay(MessageType type, bool relay = true)
        {
            CheckGameType(type);
            _relay[(byte)type] = relay;
        }

        // Host: toSlot names the player. Client: the host, and toSlot must be 0.
        public bool Send(int toSlot, MessageType type, NetWriter payload, Delivery delivery)
        {
            // A null writer becomes a default segment, so the frame carries only the type and the
            // sender slot.
            return Send(toSlot, type, payload?.ToSegment() ?? default, delivery);
        }

        public bool Send(int toSlot, MessageType type, ArraySegment<byte> payload, Delivery delivery)
        {
            CheckGameType(type);
            // Nothing is sent to the local slot. A client can address only slot 0.
            if (State != SessionState.Active || toSlot == LocalSlot || toSlot < 0 || toSlot >= Protocol.MaxPlayers)
                return false;

            Peer to = IsHost ? _slotPeers[toSlot] : (toSlot == 0 ? _host : null);
            if (to == null)
                return false;

            SendRaw(to, Frame(type, payload), delivery);
            return true;
        }

        // Host: every player. Client: the host, which relays it on if the type is set to.
        public int Broadcast(MessageType type, NetWriter payload, Delivery delivery)
        {
            return Broadcast(type, payload?.ToSegment() ?? default, delivery);
        }

        public int Broadcast(MessageType type, ArraySegment<byte> payload, Delivery delivery)
        {
            CheckGameType(type);
            if (State != SessionState.Active)
                return 0;

            ArraySegment<byte> framed = Frame(type, payload);
            if (!IsHost)
            {
                SendRaw(_host, framed, delivery);
                // This counts the one send to the host, not the players the host may relay it on
                // to.
                return 1;
            }

            int sent = 0;
            // Slot 0 is the host itself.
            for (int s = 1; s < Protocol.MaxPlayers; s++)
                if (_slotPeers[s] != null)
                {
                    SendRaw(_slotPeers[s], framed, delivery);
                    sent++;
                }
            return sent;
        }

        // ---- Time across the wire -------------------------------------------------------------------

        public NetClock ClockOf(int slot)
        {
            if (slot < 0 || slot >= Protocol.MaxPlayers || slot == LocalSlot)
                return null;
            // A client knows a clock for the host only.
            return IsHost ? _slotPeers[slot]?.Clock : (slot == 0 ? _host.Clock : null);
        }

        public double PingMs(int slot)
        {
            NetClock c = ClockOf(slot);
            // -1 means there is no peer or no PONG has come back yet.
            return c is { HasSamples: true } ? c.RttMs : -1;
        }

        public double JitterMs(int slot)
        {
            NetClock c = ClockOf(slot);
            return c is { HasSamples: true } ? c.JitterMs : -1;
        }

        public double SilenceSeconds(int slot)
        {
            Peer p = PeerAt(slot);
            return p != null ? _now - p.LastHeard : -1;
        }

        public ConnectionQuality QualityOf(int slot)
        {
            Peer p = PeerAt(slot);
            return p != null ? _transport.QualityOf(p.Id) : ConnectionQuality.Unknown;
        }

        // The host is the clock. A client converts a reading of its own time into the host's time
        // before a message carries it, and back into its own time when a message brings one. Until
        // the first PONG there is nothing to convert with; these then hand the time back unchanged.
        public bool ClockSynced => IsHost || _host.Clock.HasSamples;

        public double ToSessionTime(double localTime)
        {
            return ClockSynced && !IsHost ? _host.Clock.LocalToRemote(localTime) : localTime;
        }

        public double ToLocalTime(double sessionTime)
        {
            return ClockSynced && !IsHost ? _host.Clock.RemoteToLocal(sessionTime) : sessionTime;
        }

        // ================================================================================================
        // The peers, and how they come and go
        // ================================================================================================

        void ITransportListener.OnConnected(PeerId peer)
        {
            if (State == SessionState.Ended)
                return;

            if (IsHost)
            {
                // A message can arrive before OnConnected and create the peer in OnMessage. That
                // peer is kept rather than replaced, so its state is not lost.
                if (!_peers.ContainsKey(peer))
                    _peers[peer] = new Peer(peer, Options.ClockWindow, _now);
            }
            else if (peer == _hostId)
            {
                // LastHeard is refreshed so the handshake timeout counts from the connection
                // rather than from Join.
                _host.LastHeard = _now;
                if (State == SessionState.Connecting)
                    SendHello();                          // the hello sent at once may have left before the connection did
            }
        }

        void ITransportListener.OnDisconnected(PeerId peer, string reason)
        {
            // A peer already removed (by a goodbye, a drop or the end of a linger) is not in
            // _peers, so its disconnect is never handled twice.
            if (State == SessionState.Ended || !_peers.TryGetValue(peer, out Peer p))
                return;

            if (!IsHost)
            {
                // On a client the only peer is the host, so any known disconnect ends the session.
                End(LeaveReason.ConnectionLost, reason ?? "connection lost");
                return;
            }

            _peers.Remove(peer);
            if (p.Player != null)
                RemovePlayer(p, LeaveReason.ConnectionLost);
        }

        void ITransportListener.OnMessage(PeerId from, ArraySegment<byte> message, Delivery delivery)
        {
            // An empty message has no type byte to read.
            if (State == SessionState.Ended || message.Count == 0 || message.Array == null)
                return;
            // Bytes are counted before any check, so traffic from strangers and closing peers is
            // counted too.
            BytesReceived += message.Count;

            if (!_peers.TryGetValue(from, out Peer p))
            {
                if (!IsHost)
                    return;                               // not the host, and we have no sessions: a stranger
                // Only the host creates a peer for an unknown sender. This covers a message that
                // arrives before OnConnected.
                p = new Peer(from, Options.ClockWindow, _now);
                _peers[from] = p;
            }
            if (p.Closing)
                return;                                   // said goodbye or been turned away: nothing counts any more

            // LastHeard is updated before parsing, so even a malformed message keeps the peer from
            // timing out.
            p.LastHeard = _now;
            MessageType type = (MessageType)message.Array[message.Offset];
            // The reader sees everything after the type byte. A one-byte message gives it an empty
            // payload.
            _reader.Reset(new ArraySegment<byte>(message.Array, message.Offset + 1, message.Count - 1));

            // A network value is the least trusted input there is: a forged flag or a cut payload
            // throws while reading, before anyone acts on half of it.
            try
            {
                if (Protocol.IsGameMessage(type))
                    OnGameMessage(p, type, message, delivery);
                else if (IsHost)
                    OnHostMessage(p, type);
                else
                    OnClientMessage(type);
            }
            catch (NetReadException e)
            {
                MalformedMessages++;
                Note(FormattableString.Invariant($"broken {type} from {from}: {e.Message}"));
                if (type >= MessageType.Hello && type <= MessageType.Roster)
                    ProtocolError(p, e.Message);          // handshake and roster: a broken one is someone to turn away
                // Anything else broken is dropped without a word: ending the run over one garbled
                // message is the worse evil.
            }
        }

        private void OnHostMessage(Peer p, MessageType type)
        {
            switch (type)
            {
                case MessageType.Hello: OnHello(p); break;
                // Only a seated player's ping is answered. A connection still shaking hands gets
                // no pong.
                case MessageType.Ping: if (p.Player != null) SendPong(p); break;
                case MessageType.Pong: OnPong(p); break;
                // A goodbye is removed from _peers and disconnected at once, without the linger
                // that Close gives.
                case MessageType.Goodbye:
                    _peers.Remove(p.Id);
                    _transport.Disconnect(p.Id, "goodbye");
                    if (p.Player != null)
                        RemovePlayer(p, LeaveReason.Goodbye);
                    break;
                default:
                    break;   // a client gets the host's messages, not its own
            }
        }

        private void OnClientMessage(MessageType type)
        {
            switch (type)
            {
                case MessageType.Welcome: OnWelcome(); break;
                // A reject is only acted on while the session is connecting. Once the client is
                // welcomed, it is ignored.
                case MessageType.Reject: if (State == SessionState.Connecting) OnReject(); break;
                case MessageType.Roster:
                    if (State == SessionState.Active)
                    {
                        // The reason byte comes before the roster, in the order SendRoster writes
                        // them.
                        LeaveReason reason = (LeaveReason)_reader.ReadByte();
                        ReadRoster();
                        ApplyRoster(reason, false);
                    }
                    break;
                case MessageType.Ping: SendPong(_host); break;
                case MessageType.Pong: OnPong(_host); break;
                case MessageType.Goodbye:
                    LeaveReason why = (LeaveReason)_reader.ReadByte();
                    // Any goodbye reason other than Kicked is reported as HostLeft.
                    End(why == LeaveReason.Kicked ? LeaveReason.Kicked : LeaveReason.HostLeft, "the host said goodbye");
                    break;
                default:
                    break;
            }
        }

        // ---- Hello, welcome, reject, goodbye --------------------------------------------------------

        private void SendHello()
        {
            // Blank is allowed: every receiver of a name substitutes one (Protocol.CleanName).
            string name = string.IsNullOrWhiteSpace(Options.PlayerName) ? "" : Protocol.CleanName(Options.PlayerName, 0);

            _send.Reset();
            _send.WriteByte((byte)MessageType.Hello);
            // The field order here must match what OnHello reads: version, mod version, mod list
            // hash, name, id, then the optional run part.
            _send.WriteUInt16(Protocol.WireVersion);
            _send.WriteString(Options.ModVersion, Protocol.MaxModVersion);
            _send.WriteString(Options.ModListHash, Protocol.MaxModListHash);
            _send.WriteString(name, Protocol.MaxPlayerName);
            _send.WriteUInt64(Options.PlayerId);
            // The run this client is in, if it has a notion of one: a hello that does not carry one
            // leaves the run out of the matter.
            if (Options.RunSeed != null)
            {
                int? run = Options.RunSeed();
                _send.WriteBool(run != null);
                // The seed is written even when there is no run, as 0, so the run part is always 5
                // bytes. The false flag before it says the 0 means nothing.
                _send.WriteInt32(run ?? 0);
            }
            SendRaw(_host, _send.ToSegment(), Delivery.Reliable);
        }

        // True when a returning player tells its run and is not in the host's: outside any run, or
        // in another one. The other half is BackIntoTheRun.
        public static bool RejoinFromOutsideTheRun(int? hostRun, bool told, bool inRun, int seed)
        {
            // Example: host run 42 and told, but not in a run, gives true. Seed 7 in a run also
            // gives true, and seed 42 in a run gives false. A host with no run, or a hello that
            // did not tell, gives false.
            return hostRun.HasValue && told && (!inRun || seed != hostRun.Value);
        }

        private void OnHello(Peer p)
        {
            ushort version = _reader.ReadUInt16();
            // The protocol version is checked before anything else is read, since the rest of the
            // layout may differ between protocol versions.
            if (version != Protocol.WireVersion)
            {
                Reject(p, RejectReason.VersionMismatch, FormattableString.Invariant($"protocol {version}, ours {Protocol.WireVersion}"));
                return;
            }
            string theirMod = _reader.ReadString(Protocol.MaxModVersion);
            string theirList = _reader.ReadString(Protocol.MaxModListHash);
            string name = _reader.ReadString(Protocol.MaxPlayerName);
            ulong id = _reader.ReadUInt64();
            // A hello without a run in it says nothing about one.
            bool told = _reader.Remaining >= 5;
            bool inRun = told && _reader.ReadBool();
            int seed = told ? _reader.ReadInt32() : 0;

            // A player already seated on this connection says hello again: the place is still theirs,
            // but only if it is the same player.
            if (p.Player != null)
            {
                // The hello is ignored without an answer, and the peer is left as it is.
                if (p.Player.PlayerId != id)
                    return;                               // two sessions on one connection: the old one stands
                // Soon after the welcome it is a repeated copy of the same hello: answer with the same
                // answer. Later it is a new session of theirs, which takes a fresh seat.
                if (_now - p.WelcomedAt <= Options.RepeatedHelloSeconds)
                {
                    SendWelcome(p);
                    return;
                }
                Note(FormattableString.Invariant($"{p.Player.Name} said hello again on the same connection: a new session of theirs"));
                // Whether ConnectionLost keeps a seat is up to LeaveReasons.IsDrop. Where it does,
                // ReservedSlotOf below finds the seat just kept, and the player takes the same
                // slot again.
                RemovePlayer(p, LeaveReason.ConnectionLost);    // the old one is over; this one starts again
            }

            // Coming back after a drop (not a kick: a kicked id is in _banned and is turned away first).
            // The seat is kept for a player whose connection dropped, for RejoinWindowSeconds, and a
            // mid-run drop keeps its place for the run beyond that (_runPlaces).
            int returning = ReservedSlotOf(id);
            int reclaim = returning < 0 && !AcceptingPlayers ? RunPlaceOf(id) : -1;

            int slot = -1;
            RejectReason reason = RejectReason.None;
            string why = "";

            // The mod lists decide first, whether the player is coming back or arriving.
            if (Options.RequireSameModVersion && theirMod != (Options.ModVersion ?? ""))
            {
                reason = RejectReason.VersionMismatch;
                why = $"mod {theirMod}, ours {Options.ModVersion}";
            }
            else if (Options.RequireSameModList && theirList != (Options.ModListHash ?? ""))
            {
                reason = RejectReason.ModListMismatch;
                why = $"mod list {theirList}, ours {Options.ModListHash}";
            }
            else if (_banned.Contains(id))
                reason = RejectReason.Kicked;
            else if (PlayerIdTaken(id))
                reason = RejectReason.DuplicatePlayer;
            else if (returning < 0 && !AcceptingPlayers && reclaim < 0)
                reason = RejectReason.NotAccepting;
            else
            {
                // Coming back into a run needs the same run, told by the player's own hello.
                if (reclaim >= 0 && !BackIntoTheRun(Options.RunSeed?.Invoke(), told, inRun, seed))
                {
                    reason = RejectReason.NotAccepting;
                    why = told
                        ? (!inRun ? "back into the run from a castle" : FormattableString.Invariant($"back into the run from another run (seed {seed})"))
                        : "back into the run from a game that doesn't tell its run";
                }
                else if (returning >= 0 && !AcceptingPlayers && RejoinFromOutsideTheRun(Options.RunSeed?.Invoke(), told, inRun, seed))
                {
                    // The other half: a player with a kept seat who is not in the host's run while
                    // it is on is not let back in before the run is over.
                    reason = RejectReason.NotAccepting;
                    why = inRun ? FormattableString.Invariant($"rejoin from another run (seed {seed})") : "rejoin from a castle during the run";
                }
                else
                {
                    // Admit is asked only after the version, ban, duplicate and run checks, and it
                    // is asked of returning players as well.
                    if (Admit != null && !Admit(p.Id, id))
                        reason = RejectReason.NotAccepting;
                    else
                    {
                        // Order of preference: the kept seat, then the run place if it is still
                        // empty and unreserved, then the lowest free slot. A run place that has
                        // been taken falls back to any free slot.
                        int seat = returning >= 0 ? returning
                            : reclaim >= 0 && SlotFree(reclaim) ? reclaim
                            : FreeSlot();
                        if (seat < 0)
                            reason = RejectReason.Full;
                        else
                            slot = seat;
                    }
                }
            }

            if (reason != RejectReason.None)
            {
                Reject(p, reason, why);
                return;
            }

            // The kept seat is released before the player sits in it. From then on IsReserved is
            // false for that slot.
            if (returning >= 0)
                Release(returning);
            _runPlaces.Remove(id);              // from here the slot is held until the player leaves
            var player = new RosterEntry(slot, id, Protocol.CleanName(name, slot), p.Id);
            p.Player = player;
            // NextPing set to now means the next Update pings the new player at once.
            p.NextPing = _now;
            p.WelcomedAt = _now;
            _slots[slot] = player;
            _slotPeers[slot] = p;
            RebuildRoster();

            SendWelcome(p);
            // The same roster goes out to everyone else.
            SendRoster(LeaveReason.Goodbye, except: p);
            Note(FormattableString.Invariant($"{player.Name} {(returning >= 0 ? "came back to" : reclaim >= 0 ? "came back into the run in" : "joined in")} slot {slot} (peer {p.Id})"));
            PlayerJoined?.Invoke(player);
        }

        private void Reject(Peer p, RejectReason reason, string detail)
        {
            WriteReject(reason);
            SendRaw(p, _send.ToSegment(), Delivery.Reliable);
            // Close is called after the send: the linger keeps the connection open long enough for
            // the reject to get out.
            Close(p, $"rejected: {reason}");
            Note(FormattableString.Invariant($"turned away peer {p.Id}: {reason}") + (detail.Length > 0 ? $" ({detail})" : ""));
        }

        private void WriteReject(RejectReason reason)
        {
            _send.Reset();
            _send.WriteByte((byte)MessageType.Reject);
            _send.WriteByte((byte)reason);
            // The reject carries the host's protocol and mod versions, so OnReject can report what
            // the host runs.
            _send.WriteUInt16(Protocol.WireVersion);
            _send.WriteString(Options.ModVersion, Protocol.MaxModVersion);
        }

        private void OnReject()
        {
            Rejection = (RejectReason)_reader.ReadByte();
            HostProtocolVersion = _reader.ReadUInt16();
            HostModVersion = _reader.ReadString(Protocol.MaxModVersion);
            End(LeaveReason.Rejected, FormattableString.Invariant($"the host said no: {Rejection} (host: protocol {HostProtocolVersion}, mod {HostModVersion})"));
        }

        private void SendWelcome(Peer p)
        {
            _send.Reset();
            _send.WriteByte((byte)MessageType.Welcome);
            _send.WriteByte((byte)p.Player.Slot);
            WriteRoster();
            SendRaw(p, _send.ToSegment(), Delivery.Reliable);
        }

        private void OnWelcome()
        {
            int slot = _reader.ReadByte();
            // Slot 0 is always the host's, so a welcome can never seat a client there. A byte is
            // never negative.
            if (slot == 0 || slot >= Protocol.MaxPlayers)
                throw new NetReadException(FormattableString.Invariant($"welcome to slot {slot}"));
            ReadRoster();
            // The roster must seat this player, by PlayerId, in the very slot the welcome names.
            if (_incoming[slot] == null || _incoming[slot].PlayerId != Options.PlayerId)
                throw new NetReadException(FormattableString.Invariant($"welcome to slot {slot} without this player in it"));

            if (State == SessionState.Active)
            {
                // A copy of the same welcome (the hello was answered again): take any change in the
                // roster, say nothing again.
                if (slot == LocalSlot)
                    ApplyRoster(LeaveReason.Goodbye, false);
                return;
            }

            LocalSlot = slot;
            State = SessionState.Active;
            _host.NextPing = _now;
            Note(FormattableString.Invariant($"joined the host {_hostId} in slot {slot}"));
            // LocalSlot is set before ApplyRoster on purpose: ApplyRoster never reports the local
            // slot, so this player's own entry does not come out as a PlayerJoined. Started is
            // raised before the joins of the others.
            ApplyRoster(LeaveReason.Goodbye, true);
        }

        private void WriteRoster()
        {
            // The count is found first because it is written ahead of the entries. It is at most
            // Protocol.MaxPlayers.
            int count = 0;
            for (int s = 0; s < Protocol.MaxPlayers; s++)
                if (_slots[s] != null)
                    count++;

            _send.WriteByte((byte)count);
            for (int s = 0; s < Protocol.MaxPlayers; s++)
            {
                RosterEntry e = _slots[s];
                if (e == null)
                    continue;
                _send.WriteByte((byte)e.Slot);
                _send.WriteUInt64(e.PlayerId);
                _send.WriteUInt64(e.Peer.Value);
                _send.WriteString(e.Name, Protocol.MaxPlayerName);
            }
        }

        private void SendRoster(LeaveReason reason, Peer except)
        {
            _send.Reset();
            _send.WriteByte((byte)MessageType.Roster);
            _send.WriteByte((byte)reason);
            WriteRoster();
            ArraySegment<byte> bytes = _send.ToSegment();

            // The loop starts at 1 because slot 0 is the host itself.
            for (int s = 1; s < Protocol.MaxPlayers; s++)
                if (_slotPeers[s] != null && !ReferenceEquals(_slotPeers[s], except))
                    SendRaw(_slotPeers[s], bytes, Delivery.Reliable);
        }

        // Reads a roster into _incoming; rejects one that is malformed rather than half using it.
        private void ReadRoster()
        {
            // The array is cleared so that slots the message does not list read as empty.
            Array.Clear(_incoming, 0, _incoming.Length);
            int count = _reader.ReadByte();
            if (count > Protocol.MaxPlayers)
                throw new NetReadException(FormattableString.Invariant($"roster of {count} players"));

            for (int i = 0; i < count; i++)
            {
                int slot = _reader.ReadByte();
                // A slot listed twice or out of range rejects the whole roster before any of it is
                // applied.
                if (slot >= Protocol.MaxPlayers || _incoming[slot] != null)
                    throw new NetReadException(FormattableString.Invariant($"roster with slot {slot} twice or out of range"));
                ulong id = _reader.ReadUInt64();
                ulong peer = _reader.ReadUInt64();
                string name = _reader.ReadString(Protocol.MaxPlayerName);
                _incoming[slot] = new RosterEntry(slot, id, name, new PeerId(peer));
            }
            if (_incoming[0] == null)
                throw new NetReadException("roster without the host");
        }

        // Compares the new roster with the old one slot by slot and says what happened, instead of
        // swapping the arrays and hoping. A different player in a slot reads as the old one having
        // left and the new one having joined.
        private void ApplyRoster(LeaveReason reason, bool started)
        {
            _left.Clear();
            _joined.Clear();
            for (int s = 0; s < Protocol.MaxPlayers; s++)
            {
                RosterEntry before = _slots[s];
                RosterEntry after = _incoming[s];
                bool unchanged = before != null && after != null
                    && before.PlayerId == after.PlayerId && before.Name == after.Name
                    && before.Peer == after.Peer;
                if (unchanged)
                    continue;

                if (before != null && (after == null || before.PlayerId != after.PlayerId))
                    if (s != LocalSlot)
                        _left.Add(before);
                // A name change or connection change on the same player is not a leave: the entry
                // is replaced silently.
                if (after != null && (before == null || before.PlayerId != after.PlayerId))
                    if (s != LocalSlot)
                        _joined.Add(after);
                // The incoming entry replaces the old one even when only the name or the
                // connection changed.
                _slots[s] = after;
            }
            RebuildRoster();

            if (started)
                Started?.Invoke();
            foreach (RosterEntry e in _left)
                if (State != SessionState.Ended)
                    PlayerLeft?.Invoke(e, reason);
            foreach (RosterEntry e in _joined)
                if (State != SessionState.Ended)
                    PlayerJoined?.Invoke(e);
        }

        private void RemovePlayer(Peer p, LeaveReason reason)
        {
            // Callers only pass a peer that has a Player, so player is never null here.
            RosterEntry player = p.Player;
            p.Player = null;
            _slots[player.Slot] = null;
            _slotPeers[player.Slot] = null;

            // A RejoinWindowSeconds of 0 or less keeps no seat.
            bool kept = LeaveReasons.IsDrop(reason) && Options.RejoinWindowSeconds > 0;
            if (kept)
            {
                _reservedId[player.Slot] = player.PlayerId;
                // For example, now 100 and a window of 30 keep the seat until 130. IsReserved is
                // already false at exactly 130, because it uses strict less-than.
                _reservedUntil[player.Slot] = _now + Options.RejoinWindowSeconds;
            }
            // A drop while the run is in progress gets the slot back for the whole run (not just the
            // window). A drop in the lobby keeps only the window above, and a deliberate leave
            // forgets both.
            if (LeaveReasons.IsDrop(reason) && !_accepting && Options.KeepRunPlaces)
                _runPlaces[player.PlayerId] = player.Slot;
            else
                _runPlaces.Remove(player.PlayerId);

            RebuildRoster();
            // The removed player's _slotPeers entry is already null, so the roster reaches only
            // the players who remain.
            SendRoster(reason, except: null);
            Note(FormattableString.Invariant($"{player.Name} (slot {player.Slot}) left: {reason}") + (kept ? FormattableString.Invariant($"; the slot is kept {Options.RejoinWindowSeconds:0} s for a rejoin") : ""));
            PlayerLeft?.Invoke(player, reason);
        }

        private void RebuildRoster()
        {
            _roster.Clear();
            foreach (RosterEntry e in _slots)
                if (e != null)
                    _roster.Add(e);
        }

        private bool SlotFree(int slot)
        {
            // Slot 0 is never free. With _maxPlayers 4, only slots 1 to 3 can be given out.
            return slot > 0 && slot < _maxPlayers && _slots[slot] == null && !IsReserved(slot);
        }

        private int FreeSlot()
        {
            // The lowest empty slot wins, and seats still kept for a returning player are skipped.
            for (int s = 1; s < _maxPlayers; s++)
                if (_slots[s] == null && !IsReserved(s))
                    return s;
            return -1;
        }

        private bool PlayerIdTaken(ulong playerId)
        {
            foreach (RosterEntry e in _slots)
                if (e != null && e.PlayerId == playerId)
                    return true;
            return false;
        }

        // ---- Clocks ---------------------------------------------------------------------------------

        private void SendPing(Peer p)
        {
            _send.Reset();
            _send.WriteByte((byte)MessageType.Ping);
            // The ping carries the sender's own time. The pong echoes it back along with the
            // answerer's time, so OnPong has the send, remote and arrival times for one sample.
            _send.WriteDouble(_now);
            SendRaw(p, _send.ToSegment(), Delivery.Unreliable);
        }

        private void SendPong(Peer p)
        {
            // This reads the ping's timestamp from _reader. It may only be called while a Ping is
            // being handled, with the reader just past the type byte.
            double sent = _reader.ReadDouble();
            _send.Reset();
            _send.WriteByte((byte)MessageType.Pong);
            _send.WriteDouble(sent);
            _send.WriteDouble(_now);
            SendRaw(p, _send.ToSegment(), Delivery.Unreliable);
        }

        private void OnPong(Peer p)
        {
            double sent = _reader.ReadDouble();
            double answered = _reader.ReadDouble();
            // sent and _now are this side's clock and answered is the peer's. For example, sent
            // 10.00, answered 52.03 and now 10.06 give a 60 ms round trip.
            p.Clock.AddSample(sent, answered, _now);
        }

        // ---- Game messages --------------------------------------------------------------------------

        private void OnGameMessage(Peer p, MessageType type, ArraySegment<byte> message, Delivery delivery)
        {
            if (State != SessionState.Active)
                return;

            // The sender slot byte comes right after the type, as Frame writes it.
            int fromSlot = _reader.ReadByte();
            if (IsHost)
            {
                if (p.Player == null)
                    return;                               // says a message before its hello: a stranger
                // The host checks the claimed slot against the connection's seat. It relays the
                // message unchanged, sender byte included, so receivers see the real sender.
                if (fromSlot != p.Player.Slot)
                {
                    MalformedMessages++;
                    Note(FormattableString.Invariant($"{type} from slot {p.Player.Slot} claimed to be from slot {fromSlot}: dropped"));
                    return;
                }
                if (_relay[(byte)type])
                    for (int s = 1; s < Protocol.MaxPlayers; s++)
                        if (s != fromSlot && _slotPeers[s] != null)
                            SendRaw(_slotPeers[s], message, delivery);
            }
            else if (fromSlot >= Protocol.MaxPlayers || fromSlot == LocalSlot)
            {
                MalformedMessages++;
                return;
            }

            GameMessageHandler handler = _handlers[(byte)type];
            if (handler == null)
                return;
            try
            {
                // The handler's reader is positioned just past the sender byte, at the start of
                // the payload.
                handler(new GameMessage(type, fromSlot, delivery, relayed: !IsHost && fromSlot != 0), _reader);
            }
            catch (Exception e)
            {
                // A game handler is game code; a bug in it must not take the session down, and neither
                // does one that tripped over a payload it did not expect.
                if (e is NetReadException)
                    MalformedMessages++;
                else
                    HandlerErrors++;
                Note(FormattableString.Invariant($"the handler for {type} from slot {fromSlot} failed: {e.GetType().Name}: {e.Message}"));
            }
        }

        private ArraySegment<byte> Frame(MessageType type, ArraySegment<byte> payload)
        {
            _send.Reset();
            _send.WriteByte((byte)type);
            // Send and Broadcast only frame while the session is Active, when LocalSlot is already
            // set.
            _send.WriteByte((byte)LocalSlot);
            _send.WriteBytes(payload);
            return _send.ToSegment();
        }

        private static void CheckGameType(MessageType type)
        {
            if (!Protocol.IsGameMessage(type))
                throw new ArgumentOutOfRangeException(nameof(type), type, "game messages start at " + Protocol.FirstGameType);
        }

        private static void CheckLength(string value, int maxBytes, string name)
        {
            // The limit is on UTF-8 bytes, not characters: "é" counts as 2. A null value passes.
            if (value != null && System.Text.Encoding.UTF8.GetByteCount(value) > maxBytes)
                throw new ArgumentException(FormattableString.Invariant($"{name} is over {maxBytes} bytes"), name);
        }

        // ================================================================================================
        // Ending, dropping, and the small parts of both
        // ================================================================================================

        private void WriteGoodbye(LeaveReason reason)
        {
            _send.Reset();
            _send.WriteByte((byte)MessageType.Goodbye);
            _send.WriteByte((byte)reason);
        }

        // Says nothing more to this peer and forgets about it when the post-close linger is over. The
        // linger is what gets the goodbye and the reject out before the connection is pulled apart.
        private void Close(Peer p, string reason)
        {
            p.Closing = true;
            // For example, now 50 and RejectLingerSeconds 2 let the connection go at the first
            // Update at or after 52.
            p.CloseAt = _now + Options.RejectLingerSeconds;
            p.CloseReason = reason;
        }

        private void Drop(Peer p, LeaveReason reason, string detail)
        {
            if (!IsHost)
            {
                End(reason, detail);
                return;
            }
            // The peer is removed before the disconnect, so if the transport reports that
            // disconnect, OnDisconnected finds nothing to do.
            _peers.Remove(p.Id);
            _transport.Disconnect(p.Id, detail);
            if (p.Player != null)
                RemovePlayer(p, reason);
            else
                Note(FormattableString.Invariant($"dropped peer {p.Id} before its hello: {detail}"));
        }

        private void ProtocolError(Peer p, string detail)
        {
            // A peer already turned away is left to finish its linger and is not dropped again.
            if (p.Closing)
                return;
            Drop(p, LeaveReason.ProtocolError, "protocol error: " + detail);
        }

        private void End(LeaveReason reason, string detail)
        {
            if (State == SessionState.Ended)
                return;
            // State is set first, so handlers and calls that re-enter during the teardown already
            // see Ended.
            State = SessionState.Ended;
            EndReason = reason;

            _scratch.Clear();
            // This is a copy because _peers is cleared right after.
            _scratch.AddRange(_peers.Values);
            foreach (Peer p in _scratch)
                _transport.Disconnect(p.Id, detail);
            _peers.Clear();
            // _slots is left as it was, so Roster still shows the last players after the session
            // ends.
            Array.Clear(_slotPeers, 0, _slotPeers.Length);

            Note(FormattableString.Invariant($"session ended: {reason} ({detail})"));
            SessionEnded?.Invoke(reason);
        }

        private Peer PeerAt(int slot)
        {
            if (slot < 0 || slot >= Protocol.MaxPlayers || slot == LocalSlot)
                return null;
            // After the end a client has no host peer to report.
            return IsHost ? _slotPeers[slot] : (slot == 0 && State != SessionState.Ended ? _host : null);
        }

        private void SendRaw(Peer p, ArraySegment<byte> bytes, Delivery delivery)
        {
            _transport.Send(p.Id, bytes, delivery);
            BytesSent += bytes.Count;
        }

        private void Note(string line)
        {
            Log?.Invoke(line);
        }

        // ================================================================================================
        // A connection
        // ================================================================================================

        // What one peer is, as the session on this side knows it. On the host there is one of these
        // per connection, player or not yet; on a client there is one, for the host, and losing it
        // ends the session.
        private sealed class Peer
        {
            public readonly PeerId Id;
            public readonly NetClock Clock;
            public double LastHeard;
            public double NextPing;
            public double CloseAt;                        // when a Closing connection is let go of
            public double WelcomedAt;                     // when its current welcome went out
            public RosterEntry Player;                    // null until the hello is accepted
            public bool Closing;
            public string CloseReason;

            public Peer(PeerId id, int window, double now)
            {
                Id = id;
                Clock = new NetClock(window);
                // LastHeard starts at creation, so a connection that never speaks still times out.
                LastHeard = now;
            }
        }
    }
}
