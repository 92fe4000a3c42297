/*
 * Delivers reliable ordered messages and unreliable ones over a datagram transport that may drop
 * or reorder. Send copies reliable messages into sequenced pieces and unreliable ones into a byte
 * buffer. Flush, called directly or by Update, packs timed-out resends, then new pieces within the
 * window, then unreliable messages and fragments into one reused outgoing buffer, sending it
 * whenever the next message would not fit. Receive drops repeated datagrams, applies the
 * acknowledgments they carry and hands each message to the callback, holding early reliable pieces
 * and rebuilding split messages first. Sequence counters, the RTT estimate and the backoff tie the
 * two directions together.
 */
using System;
using System.Collections.Generic;

namespace DamageInsight.Coop.Net
{
    /// <summary>
    /// Mtu and HeaderRoom are read only by the constructor; the channel keeps this object and reads
    /// every other value each time it uses it.
    /// </summary>
    public sealed class ReliableChannelOptions
    {
        /// <summary>Whole datagram is this, header included.</summary>
        public int Mtu { get; set; } = 1200;
        /// <summary>Put at the front for an encryptor or a padder. Everything else is ours.</summary>
        public int HeaderRoom { get; set; }
        /// <summary>
        /// The estimate is raised to the minimum before the backoff multiplies it, and the product
        /// is capped at the maximum.
        /// </summary>
        public double MinRtoSeconds { get; set; } = 0.05;
        public double MaxRtoSeconds { get; set; } = 2.0;
        /// <summary>
        /// Used as the timeout until an acknowledged piece that went out only once gives a
        /// round-trip sample.
        /// </summary>
        public double InitialRtoSeconds { get; set; } = 0.25;
        /// <summary>A datagram goes out at least this often, even with nothing but the ack in it.</summary>
        public double KeepAliveSeconds { get; set; } = 0.25;
        /// <summary>
        /// Seconds with no datagram received before Update marks the channel dead and invokes Died.
        /// </summary>
        public double DeadAfterSeconds { get; set; } = 20.0;
        /// <summary>Biggest reliable or fragmented message taken in.</summary>
        public int MaxMessageBytes { get; set; } = 1024 * 1024;
    }

    /// <summary>
    /// Reliable ordered delivery over an unreliable, unordered datagram transport. Datagrams
    /// bundle everything outstanding; reliable messages that do not fit in one are cut into
    /// pieces that arrive in order, and big unreliable messages travel as fragments.
    /// </summary>
    public sealed class ReliableChannel
    {
        /// <summary>
        /// At most 256 reliable pieces are in flight; _inFlight and _received are indexed by seq %
        /// 256, and because 65536 is a multiple of 256 the index stays consistent when the ushort
        /// sequence wraps.
        /// </summary>
        const int Window = 256;
        /// <summary>Datagram header: flags, packet sequence and the ack block. Piece header: a
        /// fragment's, the largest of the three kinds.</summary>
        const int DatagramHeaderMax = 9;
        /// <summary>
        /// Fragment header: kind, group (2), index, count, stride (2) and length (2); reliable
        /// pieces take 5 bytes and whole unreliable messages 3.
        /// </summary>
        const int PieceHeaderMax = 9;

        /// <summary>
        /// Kinds sit in the low four bits of a message's first byte, which Receive masks with 15;
        /// FlagFirst and FlagLast share that byte on reliable pieces.
        /// </summary>
        const byte KindUnreliable = 0;
        const byte KindFragment = 1;
        const byte KindReliable = 2;
        const byte FlagFirst = 16;
        const byte FlagLast = 32;

        /// <summary>
        /// At most four fragmented unreliable messages are rebuilt at once; a fifth group evicts
        /// the slot with the oldest stamp.
        /// </summary>
        const int FragmentSlots = 4;

        readonly Func<double> _clock;
        /// <summary>
        /// The segment points into _out, which Begin rewrites as soon as the call returns.
        /// </summary>
        readonly Action<ArraySegment<byte>> _sendDatagram;
        /// <summary>
        /// Segments point into the received datagram, _assembly or a fragment slot buffer, all of
        /// which later messages can overwrite.
        /// </summary>
        readonly Action<ArraySegment<byte>, Delivery> _onMessage;
        readonly ReliableChannelOptions _options;
        /// <summary>
        /// Largest payload of one piece or fragment, leaving room for both maximum headers; with
        /// the defaults 1200 - 0 - 9 - 9 = 1182 bytes.
        /// </summary>
        readonly int _maxPayload;

        // Outgoing: one datagram of MTU size, reused.
        readonly byte[] _out;
        /// <summary>
        /// _outLength counts from the start of _out, HeaderRoom included; _outMessages counts
        /// messages appended since Begin, so a datagram holding only its header goes out only for
        /// an owed ack or a keep-alive.
        /// </summary>
        int _outLength, _outMessages;
        /// <summary>
        /// _packetSeq numbers datagrams; _nextSeq and _oldestUnacked bound the reliable pieces in
        /// flight, and their ushort difference is how many there are.
        /// </summary>
        ushort _packetSeq, _nextSeq, _oldestUnacked;
        /// <summary>
        /// A slot is cleared once its piece is acknowledged.
        /// </summary>
        readonly Piece[] _inFlight = new Piece[Window];
        /// <summary>
        /// Pieces not yet given a sequence number because no Flush has run or the window is full.
        /// </summary>
        readonly Queue<Piece> _waiting = new Queue<Piece>();
        /// <summary>
        /// Recycled pieces for both directions; incoming use may have grown their Data above
        /// _maxPayload.
        /// </summary>
        readonly Stack<Piece> _pool = new Stack<Piece>();
        // Unreliable messages are copied here as they are sent and appended to datagrams at flush time.
        byte[] _unreliable = new byte[2048];
        /// <summary>
        /// Reset by each Flush, which sends every queued range.
        /// </summary>
        int _unreliableLength;
        readonly List<Range> _unreliableRanges = new List<Range>();
        /// <summary>
        /// Incremented for each fragmented message and wraps at 65536.
        /// </summary>
        ushort _fragmentGroup;
        double _lastSent;
        /// <summary>
        /// Set when a reliable piece arrives so the next Flush sends the ack even with no messages.
        /// </summary>
        bool _ackOwed;

        struct Range { public int Offset, Length; }
        /// <summary>
        /// _srtt below zero means no sample yet.
        /// </summary>
        double _srtt = -1, _rttVar;
        /// <summary>
        /// Multiplies Rto; doubled by a Flush that resent anything, up to 64, and reset to 1 by a
        /// clean RTT sample.
        /// </summary>
        int _backoff = 1;

        // Incoming.
        readonly Piece[] _received = new Piece[Window];
        /// <summary>
        /// _nextExpected is the next reliable sequence to deliver; _highestPacket is the newest
        /// datagram number seen.
        /// </summary>
        ushort _nextExpected, _highestPacket;
        /// <summary>
        /// Bit n set means datagram _highestPacket - n has arrived.
        /// </summary>
        ulong _packetMask;
        /// <summary>
        /// Pieces are delivered in order, so at most one multi-piece reliable message is being
        /// rebuilt at a time.
        /// </summary>
        byte[] _assembly = new byte[2048];
        int _assemblyLength;
        bool _assembling, _assemblyTooBig;
        readonly FragmentSlot[] _fragments = new FragmentSlot[FragmentSlots];
        /// <summary>
        /// Once a reliable piece has arrived, every later datagram carries the ack block; neither
        /// flag is ever cleared.
        /// </summary>
        bool _anyReliable, _anyPacket;
        double _lastReceived;
        /// <summary>
        /// Skipped datagrams against all expected ones, both halved past 400 so recent traffic
        /// weighs more.
        /// </summary>
        double _lossLost, _lossTotal;
        bool _died;

        public ReliableChannel(Func<double> clock, Action<ArraySegment<byte>> sendDatagram,
                               Action<ArraySegment<byte>, Delivery> onMessage, ReliableChannelOptions options = null)
        {
            _clock = clock ?? throw new ArgumentNullException("clock");
            _sendDatagram = sendDatagram ?? throw new ArgumentNullException("sendDatagram");
            _onMessage = onMessage ?? throw new ArgumentNullException("onMessage");
            _options = options ?? new ReliableChannelOptions();
            // A payload under 64 bytes is refused, as pieces would be too small to be useful.
            _maxPayload = _options.Mtu - _options.HeaderRoom - DatagramHeaderMax - PieceHeaderMax;
            if (_maxPayload < 64) throw new ArgumentException("MTU too small for the header room", "options");
            _out = new byte[_options.Mtu];
            for (int i = 0; i < FragmentSlots; i++) _fragments[i] = new FragmentSlot();
            // Both timers start at construction, so the dead and keep-alive periods count from
            // here.
            _lastReceived = _lastSent = _clock();
        }

        /// <summary>If nothing arrives for the configured dead timeout, notify once and then stay dead.</summary>
        public Action Died { get; set; }

        public bool IsDead { get { return _died; } }
        public double SecondsSinceReceive { get { return _clock() - _lastReceived; } }
        public double SmoothedRttMs { get { return _srtt < 0 ? -1 : _srtt * 1000; } }
        public double RtoMs { get { return Rto * 1000; } }
        /// <summary>
        /// Example: 3 lost of 100 gives 3 percent; zero before any datagram.
        /// </summary>
        public float LossPercent { get { return _lossTotal <= 0 ? 0 : (float)(_lossLost / _lossTotal * 100); } }
        /// <summary>Round trip and loss; the loss is -1 until the first datagram lands.</summary>
        public ConnectionQuality Quality { get { return new ConnectionQuality((float)SmoothedRttMs, _anyPacket ? LossPercent : -1); } }
        /// <summary>Messages handed over that the peer has not yet acknowledged.</summary>
        public int PendingReliable { get { return _waiting.Count + (ushort)(_nextSeq - _oldestUnacked); } }

        public long DatagramsSent { get; private set; }
        public long DatagramsReceived { get; private set; }
        public long Resends { get; private set; }
        public long DuplicatesDropped { get; private set; }
        public long BadDatagrams { get; private set; }
        public long OversizedDropped { get; private set; }

        /// <summary>
        /// Example: srtt 0.1 and rttVar 0.01 give 0.1 + max(0.04, 0.02) = 0.14; with backoff 2 that
        /// is 0.28, then capped at MaxRtoSeconds.
        /// </summary>
        double Rto
        {
            get
            {
                double rto = _srtt < 0 ? _options.InitialRtoSeconds : _srtt + Math.Max(4 * _rttVar, 0.02);
                return Math.Min(_options.MaxRtoSeconds, Math.Max(_options.MinRtoSeconds, rto) * _backoff);
            }
        }

        /// <summary>
        /// Copies the message. Reliable: cut into pieces, queued and sent by the next Flush.
        /// Unreliable: queued whole and sent by the next Flush, as fragments if it is bigger than
        /// one piece. Anything over the configured maximum is dropped.
        /// </summary>
        public void Send(ArraySegment<byte> message, Delivery delivery)
        {
            int total = message.Count;
            // Oversized messages are dropped silently; only OversizedDropped records them.
            if (total > _options.MaxMessageBytes)
            {
                OversizedDropped++;
                return;
            }
            if (delivery == Delivery.Reliable)
            {
                int offset = 0;
                // do-while so an empty message still queues one zero-length piece carrying both
                // flags.
                do
                {
                    // Example: 3000 bytes with a 1182-byte payload become pieces of 1182, 1182 and
                    // 636; the first gets FlagFirst, the last FlagLast, and a message that fits in
                    // one gets both.
                    int piece = Math.Min(_maxPayload, total - offset);
                    Piece p = _pool.Count > 0 ? _pool.Pop() : new Piece { Data = new byte[_maxPayload] };
                    Buffer.BlockCopy(message.Array, message.Offset + offset, p.Data, 0, piece);
                    p.Length = piece;
                    p.Flags = (byte)((offset == 0 ? FlagFirst : 0) | (offset + piece == total ? FlagLast : 0));
                    // Flush sets Sends to 1 when it assigns the sequence number.
                    p.Sends = 0;
                    _waiting.Enqueue(p);
                    offset += piece;
                } while (offset < total);
                return;
            }
            // Unreliable: at most 255 fragments.
            if ((total + _maxPayload - 1) / _maxPayload > 255)
            {
                OversizedDropped++;
                return;
            }
            // Grows to at least double, so repeated sends between flushes copy rarely.
            if (_unreliableLength + total > _unreliable.Length) Array.Resize(ref _unreliable, Math.Max(_unreliable.Length * 2, _unreliableLength + total));
            Buffer.BlockCopy(message.Array, message.Offset, _unreliable, _unreliableLength, total);
            _unreliableRanges.Add(new Range { Offset = _unreliableLength, Length = total });
            _unreliableLength += total;
        }

        /// <summary>Notifies <see cref="Died"/> once past the dead timeout, then flushes, with a
        /// keep-alive datagram if nothing went out for the keep-alive period.</summary>
        public void Update()
        {
            double now = _clock();
            // _died is never cleared, so Died fires at most once; flushing continues afterward.
            if (!_died && now - _lastReceived >= _options.DeadAfterSeconds) { _died = true; Died?.Invoke(); }
            Flush(keepAlive: now - _lastSent >= _options.KeepAliveSeconds);
        }

        /// <summary>
        /// Sends only when there are messages or an owed ack.
        /// </summary>
        public void Flush() { Flush(keepAlive: false); }

        void Flush(bool keepAlive)
        {
            double now = _clock();
            // Rebuilds the header so it carries the current ack block.
            Begin();

            // Outstanding pieces go again once their backed-off retransmission timeout has passed.
            double rto = Rto;
            bool resent = false;
            // Walks the window with ushort arithmetic, so it works across wraparound; acknowledged
            // slots are null.
            for (ushort seq = _oldestUnacked; seq != _nextSeq; seq++)
            {
                Piece p = _inFlight[seq % Window];
                if (p == null) continue;
                // Each earlier send doubles the wait: rto 0.25 and Sends 3 give 1.0 seconds,
                // capped at MaxRtoSeconds and at a factor of 1024.
                double gone = Math.Min(_options.MaxRtoSeconds, rto * (1 << Math.Min(p.Sends - 1, 10)));
                if (now - p.LastSent < gone) continue;
                AppendReliable(p);
                p.LastSent = now;
                p.Sends++;
                Resends++;
                resent = true;
            }
            // Doubles once per Flush that resent anything, not once per piece.
            if (resent && _backoff < 64) _backoff *= 2;

            // New pieces take sequence numbers only while fewer than Window are in flight; the
            // rest wait for later flushes.
            while (_waiting.Count > 0 && (ushort)(_nextSeq - _oldestUnacked) < Window)
            {
                Piece p = _waiting.Dequeue();
                p.Seq = _nextSeq++;
                _inFlight[p.Seq % Window] = p;
                AppendReliable(p);
                p.FirstSent = p.LastSent = now;
                p.Sends = 1;
            }

            // Unreliable messages go out once, never resent.
            for (int i = 0; i < _unreliableRanges.Count; i++) AppendUnreliable(_unreliableRanges[i]);
            _unreliableRanges.Clear();
            _unreliableLength = 0;

            if (_outMessages > 0 || _ackOwed || keepAlive) SendOut();
        }

        /// <summary>
        /// Header after HeaderRoom: a flags byte with bit 0 marking the ack block, the packet
        /// sequence, then if present the last in-order sequence and a 32-bit mask: 3 or 9 bytes.
        /// </summary>
        void Begin()
        {
            int at = _options.HeaderRoom;
            _out[at] = _anyReliable ? (byte)1 : (byte)0;
            TransportBytes.WriteU16(_out, at + 1, _packetSeq);
            at += 3;
            if (_anyReliable)
            {
                // Bit n of the mask is "nextExpected + 1 + n", which is exactly "ack + 2 + n".
                uint mask = 0;
                for (int n = 0; n < 32; n++)
                    if (_received[(ushort)(_nextExpected + 1 + n) % Window] != null) mask |= 1u << n;
                // Example: _nextExpected 10 with pieces 12 and 13 held sends ack 9 with bits 1 and
                // 2 set, which OnAck reads as 9 + 2 + n.
                TransportBytes.WriteU16(_out, at, (ushort)(_nextExpected - 1));
                TransportBytes.WriteU32(_out, at + 2, mask);
                at += 6;
            }
            _outLength = at;
            _outMessages = 0;
        }

        void SendOut()
        {
            _sendDatagram(new ArraySegment<byte>(_out, 0, _outLength));
            // The next datagram gets a new number and a fresh header, and its ack covers what it
            // just carried.
            _packetSeq++;
            _lastSent = _clock();
            _ackOwed = false;
            DatagramsSent++;
            Begin();
        }

        /// <summary>Makes room for one more message of <paramref name="bytes"/> in the outgoing
        /// datagram, sending it first if this does not fit.</summary>
        void Room(int bytes)
        {
            // _maxPayload leaves room for both maximum headers, so any single piece fits in a
            // fresh datagram.
            if (_outLength + bytes > _out.Length) SendOut();
        }

        void AppendReliable(Piece p)
        {
            Room(5 + p.Length);
            // Piece header: kind with First/Last flags, sequence, then length.
            _out[_outLength] = (byte)(KindReliable | p.Flags);
            TransportBytes.WriteU16(_out, _outLength + 1, p.Seq);
            TransportBytes.WriteU16(_out, _outLength + 3, (ushort)p.Length);
            Buffer.BlockCopy(p.Data, 0, _out, _outLength + 5, p.Length);
            _outLength += 5 + p.Length;
            _outMessages++;
        }

        /// <summary>An unreliable message that fits goes whole; a bigger one goes as fragments.</summary>
        void AppendUnreliable(Range r)
        {
            if (r.Length <= _maxPayload)
            {
                Room(3 + r.Length);
                _out[_outLength] = KindUnreliable;
                TransportBytes.WriteU16(_out, _outLength + 1, (ushort)r.Length);
                Buffer.BlockCopy(_unreliable, r.Offset, _out, _outLength + 3, r.Length);
                _outLength += 3 + r.Length;
                _outMessages++;
                return;
            }
            // Example: 3000 bytes make count 3; every fragment states the stride, 1182, so the
            // receiver places fragment i at i * 1182.
            int count = (r.Length + _maxPayload - 1) / _maxPayload;
            ushort group = _fragmentGroup++;
            for (int i = 0; i < count; i++)
            {
                int piece = Math.Min(_maxPayload, r.Length - i * _maxPayload);
                Room(9 + piece);
                int at = _outLength;
                _out[at] = KindFragment;
                TransportBytes.WriteU16(_out, at + 1, group);
                _out[at + 3] = (byte)i;
                _out[at + 4] = (byte)count;
                TransportBytes.WriteU16(_out, at + 5, (ushort)_maxPayload);
                TransportBytes.WriteU16(_out, at + 7, (ushort)piece);
                Buffer.BlockCopy(_unreliable, r.Offset + i * _maxPayload, _out, at + 9, piece);
                _outLength += 9 + piece;
                _outMessages++;
            }
        }

        public void Receive(ArraySegment<byte> datagram)
        {
            byte[] b = datagram.Array;
            int at = datagram.Offset, end = datagram.Offset + datagram.Count;
            // Too short for a header; such a datagram does not count as a sign of life.
            if (datagram.Count < 3) { BadDatagrams++; return; }
            // Any datagram of header size refreshes liveness, even one then dropped as a repeat.
            _lastReceived = _clock();
            DatagramsReceived++;

            int flags = b[at];
            // The segment must start at the flags byte; Begin's HeaderRoom bytes are not skipped
            // here.
            ushort packet = TransportBytes.ReadU16(b, at + 1);
            // A repeated datagram is dropped whole, acks included.
            if (!AcceptPacket(packet)) { DuplicatesDropped++; return; }
            at += 3;

            if ((flags & 1) != 0)
            {
                if (end - at < 6) { BadDatagrams++; return; }
                OnAck(TransportBytes.ReadU16(b, at), TransportBytes.ReadU32(b, at + 2));
                at += 6;
            }
            // A malformed message stops parsing; messages already handed over stay delivered.
            while (at < end)
            {
                int flag = b[at];
                switch (flag & 15)
                {
                    case KindUnreliable:
                        if (end - at < 3) { BadDatagrams++; return; }
                        int whole = TransportBytes.ReadU16(b, at + 1);
                        if (end - at - 3 < whole) { BadDatagrams++; return; }
                        // The segment points into the caller's datagram array.
                        _onMessage(new ArraySegment<byte>(b, at + 3, whole), Delivery.Unreliable);
                        at += 3 + whole;
                        break;
                    case KindFragment:
                        if (end - at < 9) { BadDatagrams++; return; }
                        int fragment = TransportBytes.ReadU16(b, at + 7);
                        if (end - at - 9 < fragment) { BadDatagrams++; return; }
                        OnFragment(TransportBytes.ReadU16(b, at + 1), b[at + 3], b[at + 4], TransportBytes.ReadU16(b, at + 5), b, at + 9, fragment);
                        at += 9 + fragment;
                        break;
                    case KindReliable:
                        if (end - at < 5) { BadDatagrams++; return; }
                        int piece = TransportBytes.ReadU16(b, at + 3);
                        if (end - at - 5 < piece) { BadDatagrams++; return; }
                        OnReliable(TransportBytes.ReadU16(b, at + 1), (byte)(flag & (FlagFirst | FlagLast)), b, at + 5, piece);
                        at += 5 + piece;
                        break;
                    default:
                        BadDatagrams++;
                        return;
                }
            }
        }

        /// <summary>
        /// Accepts a packet unless it was seen already or is sixty-four or more behind the newest
        /// one received, and keeps the loss estimate up to date.
        /// </summary>
        bool AcceptPacket(ushort seq)
        {
            if (!_anyPacket)
            {
                _anyPacket = true;
                _highestPacket = seq;
                _packetMask = 1;
                _lossTotal = 1;
                return true;
            }
            // The signed 16-bit difference handles wrap: highest 65535 and seq 2 give ahead 3.
            int ahead = (short)(seq - _highestPacket);
            if (ahead > 0)
            {
                // A jump of 64 or more forgets all older history.
                _packetMask = ahead >= 64 ? 1 : (_packetMask << ahead) | 1;
                _highestPacket = seq;
                // Every datagram skipped over counts as lost until it turns up.
                _lossLost += ahead - 1;
                _lossTotal += ahead;
                if (_lossTotal > 400) { _lossLost /= 2; _lossTotal /= 2; }
                return true;
            }
            int behind = -ahead;
            // Example: highest 100 and seq 98 give behind 2, checking bit 2; seq equal to highest
            // hits bit 0, already set, and is rejected.
            if (behind >= 64 || (_packetMask & (1UL << behind)) != 0) return false;
            _packetMask |= 1UL << behind;
            // A late arrival takes back one loss.
            _lossLost = Math.Max(0, _lossLost - 1);
            return true;
        }

        void OnAck(ushort ack, uint bits)
        {
            double now = _clock();
            // Cumulative part: every in-flight sequence at or before ack, compared as signed
            // 16-bit.
            for (ushort seq = _oldestUnacked; seq != _nextSeq && (short)(ack - seq) >= 0; seq++)
                Acked(seq, now);
            for (int n = 0; n < 32; n++)
            {
                if (((int)bits & (1 << n)) == 0) continue;
                ushort seq = (ushort)(ack + 2 + n);
                // Skips sequences outside the range now in flight.
                if ((ushort)(seq - _oldestUnacked) >= (ushort)(_nextSeq - _oldestUnacked)) continue;
                Acked(seq, now);
            }
            while (_oldestUnacked != _nextSeq && _inFlight[_oldestUnacked % Window] == null) _oldestUnacked++;
        }

        void Acked(ushort seq, double now)
        {
            Piece p = _inFlight[seq % Window];
            // Ignores an empty slot or one now holding a different sequence.
            if (p == null || p.Seq != seq) return;
            _inFlight[seq % Window] = null;
            // Only a piece sent once gives an RTT sample, since a resent piece's ack cannot be
            // matched to one send.
            if (p.Sends == 1)
            {
                double sample = now - p.FirstSent;
                _backoff = 1;
                if (_srtt < 0) { _srtt = sample; _rttVar = sample / 2; }
                else
                {
                    _rttVar = 0.75 * _rttVar + 0.25 * Math.Abs(_srtt - sample);
                    // Example: srtt 0.1 and sample 0.2 give srtt 0.1125.
                    _srtt = 0.875 * _srtt + 0.125 * sample;
                }
            }
            _pool.Push(p);
        }

        /// <summary>
        /// Anything before the next expected piece, past the window or already held is a
        /// duplicate; pieces ahead are held until the gap before them fills.
        /// </summary>
        void OnReliable(ushort seq, byte flags, byte[] buf, int at, int n)
        {
            // Set before the duplicate check, so even a repeat makes the next Flush resend the
            // ack.
            _anyReliable = true;
            _ackOwed = true;
            int ahead = (short)(seq - _nextExpected);
            if (ahead < 0 || ahead >= Window || (ahead > 0 && _received[seq % Window] != null))
            {
                DuplicatesDropped++;
                return;
            }
            // An early piece is copied, since buf belongs to the caller's datagram.
            if (ahead > 0)
            {
                Piece p = _pool.Count > 0 ? _pool.Pop() : new Piece { Data = new byte[_maxPayload] };
                if (p.Data.Length < n) p.Data = new byte[n];
                Buffer.BlockCopy(buf, at, p.Data, 0, n);
                p.Length = n;
                p.Flags = flags;
                p.Seq = seq;
                _received[seq % Window] = p;
                return;
            }
            _nextExpected++;
            Deliver(flags, buf, at, n);
            Piece q;
            // Example: expecting 5 with 6 and 7 held, arrival of 5 delivers 5, 6 and 7 and leaves
            // _nextExpected at 8.
            while ((q = _received[_nextExpected % Window]) != null)
            {
                _received[_nextExpected % Window] = null;
                _nextExpected++;
                Deliver(q.Flags, q.Data, 0, q.Length);
                _pool.Push(q);
            }
        }

        void Deliver(byte flags, byte[] buf, int at, int n)
        {
            bool first = (flags & FlagFirst) != 0, last = (flags & FlagLast) != 0;
            // Single-piece messages go straight from the datagram and drop any partial assembly.
            if (first && last) { _assembling = false; _onMessage(new ArraySegment<byte>(buf, at, n), Delivery.Reliable); return; }
            if (first) { _assembling = true; _assemblyTooBig = false; _assemblyLength = 0; }
            else if (!_assembling) { BadDatagrams++; return; }
            // A message that grows too big is still read up to its last piece, then dropped.
            if (_assemblyLength + n > _options.MaxMessageBytes) _assemblyTooBig = true;
            if (!_assemblyTooBig)
            {
                if (_assemblyLength + n > _assembly.Length) Array.Resize(ref _assembly, Math.Max(_assembly.Length * 2, _assemblyLength + n));
                Buffer.BlockCopy(buf, at, _assembly, _assemblyLength, n);
                _assemblyLength += n;
            }
            if (!last) return;
            _assembling = false;
            if (_assemblyTooBig) { OversizedDropped++; return; }
            // The segment points into _assembly, which the next multi-piece message overwrites.
            _onMessage(new ArraySegment<byte>(_assembly, 0, _assemblyLength), Delivery.Reliable);
        }

        void OnFragment(ushort group, int index, int count, int stride, byte[] buf, int at, int n)
        {
            // Only the last fragment may be shorter than the stride.
            if (count == 0 || index >= count || n > stride || index < count - 1 && n != stride)
            {
                BadDatagrams++;
                return;
            }
            // Every fragment but the last is full, so the message is over (count - 1) * stride bytes.
            if ((long)(count - 1) * stride >= _options.MaxMessageBytes)
            {
                OversizedDropped++;
                return;
            }
            FragmentSlot slot = null, free = null, stale = null;
            foreach (var s in _fragments)
            {
                if (s.Used && s.Group == group) { slot = s; continue; }
                if (!s.Used) { if (free == null) free = s; }
                else if (stale == null || s.Stamp < stale.Stamp) stale = s;
            }
            if (slot == null)
            {
                // Reusing a stale slot discards its partial message.
                slot = free ?? stale;
                slot.Used = true;
                slot.Group = group;
                slot.Count = count;
                slot.Stride = stride;
                slot.Received = 0;
                slot.Total = -1;
                // Have holds 256 flags, enough for any byte index.
                Array.Clear(slot.Have, 0, Window);
                slot.Stamp = _clock();
                if (slot.Buffer.Length < count * stride) slot.Buffer = new byte[count * stride];
            }
            // A fragment disagreeing with its slot's count or stride, or repeating an index, is
            // ignored without counting as bad.
            if (slot.Count != count || slot.Stride != stride || slot.Have[index]) return;
            slot.Have[index] = true;
            slot.Received++;
            Buffer.BlockCopy(buf, at, slot.Buffer, index * stride, n);
            // The last fragment fixes the total: with stride 1182, index 2 and 636 bytes give
            // 3000.
            if (index == count - 1) slot.Total = index * stride + n;
            if (slot.Received < count) return;
            slot.Used = false;
            // The segment points into slot.Buffer, reused by the next group to claim the slot.
            _onMessage(new ArraySegment<byte>(slot.Buffer, 0, slot.Total), Delivery.Unreliable);
        }

        /// <summary>
        /// Outgoing pieces use every field; held incoming ones use only Data, Length, Flags and
        /// Seq.
        /// </summary>
        sealed class Piece
        {
            public byte[] Data;
            public int Length;
            public byte Flags;
            public ushort Seq;
            /// <summary>
            /// FirstSent feeds the RTT sample; LastSent times the next resend.
            /// </summary>
            public double FirstSent, LastSent;
            public int Sends;
        }

        sealed class FragmentSlot
        {
            public bool Used;
            public ushort Group;
            public int Count, Received, Total, Stride;
            /// <summary>
            /// Time the group's first fragment arrived; the smallest is evicted first.
            /// </summary>
            public double Stamp;
            public readonly bool[] Have = new bool[Window];
            /// <summary>
            /// Grows to count * stride when a group needs more.
            /// </summary>
            public byte[] Buffer = new byte[FragmentSlots * 1024];
        }
    }

    /// <summary>Little-endian fixed-width integers.</summary>
    internal static class TransportBytes
    {
        public static void WriteU16(byte[] b, int at, ushort v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); }
        public static void WriteU32(byte[] b, int at, uint v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24); }
        /// <summary>
        /// No bounds checks; Receive checks lengths first. Example: bytes 0x34, 0x12 read as
        /// 0x1234.
        /// </summary>
        public static ushort ReadU16(byte[] b, int at) { return (ushort)(b[at] | b[at + 1] << 8); }
        public static uint ReadU32(byte[] b, int at) { return (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24); }
    }
}
