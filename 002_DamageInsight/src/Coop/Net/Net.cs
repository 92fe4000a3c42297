/*
 * Provides the networking pieces of co-op play: connection settings, room members, peer ids, link
 * quality, two transports, a clock estimator and a message reader. LoopbackTransport joins
 * endpoints in one process through a Hub, and each endpoint holds an inbox that its own Poll
 * drains. LagSimulator wraps any ITransport and delays or drops what goes out through Send and
 * what comes in through Poll. It keeps a time-ordered queue for each direction and per-peer
 * floors, so ordering holds under delay. NetClock turns ping samples into round-trip, jitter and
 * clock-offset estimates, in the same units as the times it is given. NetReader decodes
 * little-endian payloads and reports any short or malformed input as a NetReadException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace DamageInsight.Coop.Net
{
   /// <summary>
   /// How a client connects and how its connection behaves.
   /// </summary>
   public sealed class SessionOptions
   {
      /// <summary>
      /// The name this player is known by.
      /// </summary>
      public string PlayerName { get; set; } = "";

      /// <summary>
      /// The id of the player on the platform in use, or 0 if there is not one.
      /// </summary>
      public ulong PlayerId { get; set; }

      /// <summary>
      /// The version of this plugin, sent so that a session can be refused when it
      /// differs. Always sent; <see cref="RequireSameModVersion"/> decides.
      /// </summary>
      public string ModVersion { get; set; } = "";

      /// <summary>
      /// A fingerprint of the assemblies that were loaded, for checking that the two
      /// sides are running the same set of installed mods.
      /// </summary>
      public string ModListHash { get; set; } = "";

      /// <summary>
      /// The largest room, including the host.
      /// </summary>
      public int MaxPlayers { get; set; } = Protocol.MaxPlayers;

      /// <summary>
      /// How often this client sends a ping for round-trip time.
      /// </summary>
      public double PingIntervalSeconds { get; set; } = 0.5;

      /// <summary>
      /// How long nothing at all may be heard before the other side is considered
      /// gone.
      /// </summary>
      public double TimeoutSeconds { get; set; } = 10;

      /// <summary>
      /// No initialiser, so this is 0 unless a caller sets it.
      /// </summary>
      public double HandshakeTimeoutSeconds { get; set; }

      /// <summary>
      /// No initialiser, so this is 0 unless a caller sets it.
      /// </summary>
      public double RejoinWindowSeconds { get; set; }

      /// <summary>
      /// How long a request to join may stand unanswered before it is sent again.
      /// </summary>
      public double RepeatedHelloSeconds { get; set; } = 10;

      /// <summary>
      /// How long a rejected connection's identity is kept so that its message can be
      /// answered.
      /// </summary>
      public double RejectLingerSeconds { get; set; } = 1;

      /// <summary>
      /// Whether two players must be running the same version of the plugin.
      /// </summary>
      public bool RequireSameModVersion { get; set; } = true;

      /// <summary>
      /// Whether two players must have the same mods installed.
      /// </summary>
      public bool RequireSameModList { get; set; } = true;

      /// <summary>
      /// How many samples a clock estimate looks back over.
      /// </summary>
      public int ClockWindow { get; set; } = NetClock.DefaultWindow;

      /// <summary>
      /// Null unless assigned; when assigned, the delegate itself may return null.
      /// </summary>
      public Func<int?> RunSeed { get; set; }

      public bool KeepRunPlaces { get; set; }
   }

   /// <summary>
   /// One named member of a room.
   /// </summary>
   public sealed class RosterEntry
   {
      /// <summary>
      /// A null name is stored as an empty string, so Name and ToString never see null.
      /// </summary>
      public RosterEntry(int slot, ulong playerId, string name, PeerId peer)
      {
         Slot = slot;
         PlayerId = playerId;
         Name = name ?? "";
         Peer = peer;
      }

      public int Slot { get; }

      /// <summary>The player's own platform id, 0 if there is not one.</summary>
      public ulong PlayerId { get; }

      public string Name { get; }

      /// <summary>
      /// This client's connection to the player, or <see cref="PeerId.None"/> if there
      /// is no direct one.
      /// </summary>
      public PeerId Peer { get; }

      /// <summary>
      /// Slot 0 is the host; every other slot is a joined player.
      /// </summary>
      public bool IsHost => Slot == 0;

      /// <summary>
      /// For example, slot 2 named "red" prints as "2:red".
      /// </summary>
      public override string ToString()
         => FormattableString.Invariant($"{Slot}:{Name}");
   }

   /// <summary>
   /// A game payload as received, and which way it was sent.
   /// </summary>
   public readonly struct GameMessage
   {
      public readonly MessageType Type;
      public readonly int FromSlot;
      public readonly Delivery Delivery;

      /// <summary>
      /// Whether this arrived by way of the host.
      /// </summary>
      public readonly bool Relayed;

      public GameMessage(MessageType type, int fromSlot, Delivery delivery, bool relayed)
      {
         Type = type;
         FromSlot = fromSlot;
         Delivery = delivery;
         Relayed = relayed;
      }
   }

   /// <summary>
   /// Names another machine in the conversation, independently of the transport.
   ///
   /// Transports number peers differently, so the session never assumes a peer is
   /// its slot. Zero means none.
   /// </summary>
   public readonly struct PeerId : IEquatable<PeerId>
   {
      /// <summary>
      /// Value 0 is also what default(PeerId) holds, so an uninitialised PeerId equals None.
      /// </summary>
      public static readonly PeerId None = new PeerId(0);

      public readonly ulong Value;

      public PeerId(ulong value) => Value = value;

      public bool IsNone => Value == 0;

      /// <summary>
      /// Equality and hashing use only Value, which lets LagSimulator and LoopbackTransport key
      /// dictionaries and sets by PeerId.
      /// </summary>
      public bool Equals(PeerId other) => Value == other.Value;
      public override bool Equals(object obj) => obj is PeerId a && Equals(a);
      public override int GetHashCode() => Value.GetHashCode();

      public static bool operator ==(PeerId a, PeerId b) => a.Value == b.Value;
      public static bool operator !=(PeerId a, PeerId b) => a.Value != b.Value;

      public override string ToString()
         => Value.ToString(CultureInfo.InvariantCulture);
   }

   /// <summary>
   /// What is known about a connection, for telling a player how it is doing.
   /// </summary>
   public readonly struct ConnectionQuality
   {
      /// <summary>
      /// Round-trip time in milliseconds, or -1 if no message has come back yet.
      /// </summary>
      public readonly float PingMs;

      /// <summary>
      /// The share of recent unreliable traffic that did not arrive, from 0 to 100,
      /// or -1 if it is too early to say.
      /// </summary>
      public readonly float LossPercent;

      public ConnectionQuality(float pingMs, float lossPercent)
      {
         PingMs = pingMs;
         LossPercent = lossPercent;
      }

      /// <summary>
      /// Both fields are -1, the "no data yet" value. LagSimulator.QualityOf checks PingMs below 0
      /// and passes such a value through unchanged.
      /// </summary>
      public static readonly ConnectionQuality Unknown =
         new ConnectionQuality(-1, -1);
   }

   /// <summary>
   /// What to make the link behave like, shared by everything that delivers a
   /// message, which is why it is one object rather than values copied about.
   /// </summary>
   public sealed class LagSettings
   {
      /// <summary>One-way delay to add, in milliseconds. Applied on the way out, and
      /// on the way in only when <see cref="Incoming"/> is set.</summary>
      public double DelayMs { get; set; }

      /// <summary>The uncertainty around <see cref="DelayMs"/>, in milliseconds, spent
      /// independently on every message. Centred on the delay, so jitter and delay
      /// are set independently.</summary>
      public double JitterMs { get; set; }

      /// <summary>How that uncertainty is spread.</summary>
      public LagJitter Shape { get; set; }

      /// <summary>The percentage of unreliable messages dropped. Reliable traffic never
      /// is; it is delayed by simulated resends instead.</summary>
      public double LossPercent { get; set; }

      /// <summary>
      /// How long a simulated resend of a reliable message takes, in milliseconds, or
      /// 0 for twice the delay plus 50.
      /// </summary>
      public double ResendDelayMs { get; set; }

      /// <summary>
      /// Whether unreliable messages may overtake one another.
      /// </summary>
      public bool ReorderUnreliable { get; set; }

      /// <summary>
      /// Whether incoming traffic is delayed as well as outgoing.
      /// </summary>
      public bool Incoming { get; set; }

      /// <summary>
      /// Whether a reliable message that would have been lost is delayed as if it had
      /// been sent again.
      /// </summary>
      public bool SimulateResends { get; set; } = true;

      /// <summary>
      /// Reordering, Incoming and resend settings are not considered here. When this is true and
      /// nothing is queued, LagSimulator.Send hands messages straight to the inner transport.
      /// </summary>
      public bool IsOff => DelayMs <= 0 && JitterMs <= 0 && LossPercent <= 0;
   }

   /// <summary>
   /// A planned break in the line: it starts some time after being armed and lasts
   /// for a while, or for good.
   /// </summary>
   public sealed class Outage
   {
      /// <summary>
      /// Negative inputs are clamped to 0. Positive infinity passes through the clamp unchanged,
      /// and that is how Forever is expressed.
      /// </summary>
      public Outage(double afterSeconds, double forSeconds)
      {
         AfterSeconds = Math.Max(0, afterSeconds);
         ForSeconds = Math.Max(0, forSeconds);
      }

      public double AfterSeconds { get; }

      public double ForSeconds { get; }

      /// <summary>
      /// NaN until Arm is called, which makes Armed false and IsOn false.
      /// </summary>
      public double From { get; private set; } = double.NaN;

      public bool Forever => double.IsPositiveInfinity(ForSeconds);

      /// <summary>
      /// NaN while unarmed, and positive infinity for a Forever outage.
      /// </summary>
      public double Until => From + ForSeconds;

      public bool Armed => !double.IsNaN(From);

      /// <summary>
      /// Only the first call fixes the start, so arming again never moves the outage. With
      /// AfterSeconds 3, Arm(5) sets From to 8.
      /// </summary>
      public void Arm(double now)
      {
         if (!Armed)
            From = now + AfterSeconds;
      }

      /// <summary>
      /// The outage covers the half-open span [From, Until). With From 8 and ForSeconds 2 it is on
      /// at 8 and at 9.9, and off at 10.
      /// </summary>
      public bool IsOn(double now) => Armed && now >= From && now < Until;

      /// <summary>
      /// Reads "after:for" in seconds, where "for" may be "forever".
      /// </summary>
      public static bool TryParse(string text, out Outage outage)
      {
         outage = null;
         if (string.IsNullOrWhiteSpace(text))
            return false;

         // The text must split into exactly two parts. "5:10" waits 5 s and then breaks the line
         // for 10 s; "5" and "1:2:3" are rejected.
         string[] parts = text.Trim().Split(':');
         // The start may be anywhere from 0 to 86400 s, both ends included.
         if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double after)
            || after < 0 || after > 86400)
            return false;

         double duration;
         // "forever" is matched without regard to case. Any other duration must be greater than 0
         // and at most 86400, so "5:0" fails to parse.
         if (parts[1].Trim().Equals("forever", StringComparison.OrdinalIgnoreCase))
            duration = double.PositiveInfinity;
         else if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out duration)
            || duration <= 0 || duration > 86400)
            return false;

         outage = new Outage(after, duration);
         return true;
      }

      /// <summary>
      /// "3:forever" reads as "line broken 3 s after the first teammate, for good". Numbers are
      /// shown to one decimal place, so "2.5:10" ends in "for 10 s".
      /// </summary>
      public override string ToString()
         => FormattableString.Invariant($"line broken {AfterSeconds:0.#} s after the first teammate, ")
            + (Forever ? "for good" : FormattableString.Invariant($"for {ForSeconds:0.#} s"));
   }

   /// <summary>
   /// Wraps a transport and makes it behave like a worse link: delay, jitter, loss
   /// and outages.
   /// </summary>
   public sealed class LagSimulator : ITransport, IDisposable
   {
      /// <summary>
      /// Each queued item carries one of these kinds, so connect and disconnect events wait in the
      /// same ordered queue as messages.
      /// </summary>
      private const int KindMessage = 0;
      private const int KindConnected = 1;
      private const int KindDisconnected = 2;

      /// <summary>
      /// All-zero settings add no delay and no loss. Items scheduled with them still respect the
      /// per-peer floors, which keeps them behind anything queued earlier for that peer.
      /// </summary>
      private static readonly LagSettings Off = new LagSettings();

      private readonly ITransport _inner;
      private readonly Func<double> _clock;
      private readonly Random _random;
      private readonly Capture _capture;
      private long _order;
      /// <summary>
      /// Both queues stay sorted by due time. Items with equal due times keep the order in which
      /// they were scheduled.
      /// </summary>
      private readonly List<Item> _outgoing = new List<Item>();
      private readonly List<Item> _incoming = new List<Item>();
      /// <summary>
      /// A separate per-peer record of the latest due times for each direction, used as floors when
      /// scheduling.
      /// </summary>
      private readonly Dictionary<PeerId, PeerTimes> _outTimes = new Dictionary<PeerId, PeerTimes>();
      private readonly Dictionary<PeerId, PeerTimes> _inTimes = new Dictionary<PeerId, PeerTimes>();

      /// <summary>
      /// The fixed default seed makes loss and jitter repeat for the same sequence of calls.
      /// Without a clock, time is counted in seconds from construction by a stopwatch. A supplied
      /// clock must also count in seconds, because delays are divided by 1000 before being added to
      /// it.
      /// </summary>
      public LagSimulator(ITransport inner, LagSettings settings, int seed = 1, Func<double> clock = null)
      {
         _inner = inner ?? throw new ArgumentNullException(nameof(inner));
         Settings = settings ?? new LagSettings();
         _random = new Random(seed);
         if (clock == null)
         {
            Stopwatch watch = Stopwatch.StartNew();
            clock = () => watch.Elapsed.TotalSeconds;
         }
         _clock = clock;
         _capture = new Capture(this);
      }

      /// <summary>
      /// Read once at the start of each Send or incoming event. A change applies only to later
      /// traffic; items already queued keep their due times.
      /// </summary>
      public LagSettings Settings { get; set; }

      public ITransport Inner => _inner;

      public PeerId Self => _inner.Self;

      /// <summary>
      /// Counts unreliable messages removed by LossPercent. Messages lost to an outage are counted
      /// in LostToOutage instead.
      /// </summary>
      public long Dropped { get; private set; }

      public long SimulatedResends { get; private set; }

      public int Waiting => _outgoing.Count + _incoming.Count;

      /// <summary>
      /// Null means no outage. This class only checks it and never arms it, and an unarmed outage
      /// is never on.
      /// </summary>
      public Outage Outage { get; set; }

      public long LostToOutage { get; private set; }

      /// <summary>
      /// Returns false when the message is lost to an active outage. A reliable message during a
      /// finite outage passes with notBefore set to the outage's end; for example, one sent at 9
      /// during an outage from 8 to 10 waits until 10. In every other case notBefore stays 0.
      /// </summary>
      private bool ThroughOutage(double now, Delivery delivery, out double notBefore)
      {
         notBefore = 0;
         Outage outage = this.Outage;
         if (outage == null || !outage.IsOn(now))
            return true;

         if (delivery != Delivery.Reliable || outage.Forever)
         {
            LostToOutage++;
            return false;
         }

         notBefore = outage.Until;
         return true;
      }

      public void Send(PeerId to, ArraySegment<byte> message, Delivery delivery)
      {
         double now = _clock();
         LagSettings settings = Settings;
         if (!ThroughOutage(now, delivery, out double notBefore))
            return;

         // A held reliable message gets no further delay or loss. It only waits for the outage to
         // end and for anything already queued for the peer.
         if (notBefore > 0)
         {
            Schedule(_outgoing, Times(_outTimes, to), Off, now, to, message, delivery, KindMessage, null, notBefore);
            return;
         }

         // The direct path is taken only when nothing is queued. Otherwise a zero-delay message
         // would overtake earlier ones, so it goes through the queue even with no lag configured.
         if (settings.IsOff && _outgoing.Count == 0)
         {
            _inner.Send(to, message, delivery);
            return;
         }

         // Schedule returns false when the message is dropped. Otherwise due items are released
         // right away, which can include this one when its delay comes to zero.
         if (Schedule(_outgoing, Times(_outTimes, to), settings, now, to, message, delivery, KindMessage, null))
            Release(_outgoing, now, null);
      }

      /// <summary>
      /// Due outgoing items are released first. The inner transport then delivers into Capture,
      /// which routes each event through Incoming, and due incoming items are released last. Outer
      /// must be set before the inner Poll, because the direct path in Incoming hands events to it.
      /// </summary>
      public void Poll(ITransportListener listener)
      {
         Release(_outgoing, _clock(), null);
         _capture.Outer = listener;
         _inner.Poll(_capture);
         Release(_incoming, _clock(), listener);
      }

      /// <summary>
      /// Queued messages for this peer are sent at once, whatever their due times, so they leave
      /// before the disconnect. If an outage is on at that moment they are counted as lost instead.
      /// The peer's floor times are kept.
      /// </summary>
      public void Disconnect(PeerId peer, string reason)
      {
         bool down = this.Outage?.IsOn(_clock()) ?? false;
         for (int i = 0; i < _outgoing.Count; i++)
         {
            Item item = _outgoing[i];
            if (item.Peer != peer)
               continue;

            // Decrementing i after the removal makes the next pass look at the item that slid into
            // this index.
            _outgoing.RemoveAt(i--);
            if (down)
               LostToOutage++;
            else
               _inner.Send(peer, new ArraySegment<byte>(item.Bytes), item.Delivery);
         }
         _inner.Disconnect(peer, reason);
      }

      /// <summary>
      /// Adds the configured delay once, or twice when incoming traffic is delayed too, because
      /// ping is a round trip. For example, an inner 40 ms with DelayMs 100 and Incoming set gives
      /// 240 ms. Jitter and simulated resends are not reflected, and loss comes from the inner
      /// transport.
      /// </summary>
      public ConnectionQuality QualityOf(PeerId peer)
      {
         ConnectionQuality quality = _inner.QualityOf(peer);
         if (quality.PingMs < 0)
            return quality;

         LagSettings settings = Settings;
         return new ConnectionQuality(
            (float)(quality.PingMs + settings.DelayMs * (settings.Incoming ? 2 : 1)),
            quality.LossPercent);
      }

      /// <summary>
      /// Queued items are discarded rather than sent.
      /// </summary>
      public void Dispose()
      {
         _outgoing.Clear();
         _incoming.Clear();
         _inner.Dispose();
      }

      /// <summary>
      /// Only messages are checked against an outage; connect and disconnect events pass through
      /// one. When incoming delay is off and nothing is waiting, the event goes straight to the
      /// outer listener. Otherwise it is queued with zero settings so that it cannot overtake
      /// events already waiting.
      /// </summary>
      private void Incoming(PeerId peer, ArraySegment<byte> message, Delivery delivery, int kind, string reason)
      {
         LagSettings settings = Settings;
         if (kind == KindMessage)
         {
            double now = _clock();
            if (!ThroughOutage(now, delivery, out double notBefore))
               return;

            if (notBefore > 0)
            {
               Schedule(_incoming, Times(_inTimes, peer), Off, now, peer, message, delivery, kind, reason, notBefore);
               return;
            }
         }

         if (!settings.Incoming && _incoming.Count == 0)
         {
            Hand(_capture.Outer, peer, message, delivery, kind, reason);
            return;
         }

         Schedule(_incoming, Times(_inTimes, peer), settings.Incoming ? settings : Off, _clock(), peer, message, delivery, kind, reason);
      }

      /// <summary>
      /// Creates a peer's record on first use. Records are never removed.
      /// </summary>
      private static PeerTimes Times(Dictionary<PeerId, PeerTimes> all, PeerId peer)
      {
         if (!all.TryGetValue(peer, out PeerTimes times))
            all[peer] = times = new PeerTimes();
         return times;
      }

      /// <summary>
      /// Connect and disconnect events are due no earlier than any item already scheduled for the
      /// peer. For messages, delay plus jitter is clamped at 0 and converted from ms to seconds.
      /// Reliable messages then gain simulated resends and wait for the previous reliable message;
      /// unreliable ones wait for the previous unreliable message unless reordering is on.
      /// </summary>
      private bool Schedule(List<Item> queue, PeerTimes times, LagSettings settings, double now, PeerId peer,
         ArraySegment<byte> message, Delivery delivery, int kind, string reason, double notBefore = 0)
      {
         double due;
         if (kind != KindMessage)
         {
            due = Math.Max(now, times.Any);
         }
         else
         {
            bool reliable = delivery == Delivery.Reliable;
            if (!reliable && settings.LossPercent > 0 && _random.NextDouble() * 100 < settings.LossPercent)
            {
               Dropped++;
               return false;
            }

            // For example, at now 5.0 with DelayMs 100 and jitter -30, due is 5.07. If jitter is
            // more negative than the delay, the sum clamps to 0 and the message is due at once.
            due = Math.Max(notBefore, now + Math.Max(0.0, settings.DelayMs + Jitter(settings)) / 1000);
            if (reliable)
            {
               if (settings.SimulateResends && settings.LossPercent > 0)
               {
                  // Each pass loses the message again with LossPercent odds, up to 20 times. With
                  // DelayMs 100 and no ResendDelayMs, each resend adds 250 ms, so two losses in a
                  // row add 0.5 s.
                  double resendMs = settings.ResendDelayMs > 0 ? settings.ResendDelayMs : 2 * settings.DelayMs + 50;
                  for (int i = 0; i < 20 && _random.NextDouble() * 100 < settings.LossPercent; i++)
                  {
                     due += resendMs / 1000;
                     SimulatedResends++;
                  }
               }
               // Raising to the last reliable due time keeps reliable messages to one peer in send
               // order, even when jitter would swap them.
               due = Math.Max(due, times.Reliable);
               times.Reliable = due;
            }
            else if (!settings.ReorderUnreliable)
            {
               due = Math.Max(due, times.Unreliable);
               times.Unreliable = due;
            }
         }
         // Events that are not messages use this value as their floor.
         times.Any = Math.Max(times.Any, due);

         // Message bytes are copied, so the queued item does not depend on the caller's array
         // after Send returns. Other events carry no bytes.
         byte[] bytes = null;
         if (kind == KindMessage)
         {
            bytes = new byte[message.Count];
            Buffer.BlockCopy(message.Array, message.Offset, bytes, 0, message.Count);
         }

         var item = new Item
         {
            Due = due,
            Order = _order++,
            Peer = peer,
            Bytes = bytes,
            Delivery = delivery,
            Kind = kind,
            Reason = reason,
         };

         // This binary search finds the first item due strictly later and inserts before it, so
         // equal due times keep their arrival order.
         int low = 0;
         int high = queue.Count;
         while (low < high)
         {
            int mid = (low + high) / 2;
            if (queue[mid].Due <= due)
               low = mid + 1;
            else
               high = mid;
         }
         queue.Insert(low, item);
         return true;
      }

      /// <summary>
      /// Uniform jitter is spread evenly over [-J, J). The other shape adds three uniform draws and
      /// rescales them to [-1, 1), which puts most values near 0, and then multiplies by J.
      /// </summary>
      private double Jitter(LagSettings settings)
      {
         if (settings.JitterMs <= 0)
            return 0;

         if (settings.Shape == LagJitter.Uniform)
            return (_random.NextDouble() * 2 - 1) * settings.JitterMs;

         return ((_random.NextDouble() + _random.NextDouble() + _random.NextDouble()) / 1.5 - 1) * settings.JitterMs;
      }

      /// <summary>
      /// The queue is sorted, so the due items form a prefix. They are removed before any of them
      /// is handed on, so callbacks that add to the queue do not disturb this loop. A null listener
      /// marks the outgoing queue, whose items go to the inner transport.
      /// </summary>
      private void Release(List<Item> queue, double now, ITransportListener listener)
      {
         int ready = 0;
         while (ready < queue.Count && queue[ready].Due <= now)
            ready++;
         if (ready == 0)
            return;

         List<Item> items = queue.GetRange(0, ready);
         queue.RemoveRange(0, ready);
         foreach (Item item in items)
         {
            if (listener == null)
            {
               _inner.Send(item.Peer, new ArraySegment<byte>(item.Bytes), item.Delivery);
            }
            else
            {
               ArraySegment<byte> message = item.Bytes != null
                  ? new ArraySegment<byte>(item.Bytes)
                  : default(ArraySegment<byte>);
               Hand(listener, item.Peer, message, item.Delivery, item.Kind, item.Reason);
            }
         }
      }

      /// <summary>
      /// Connect and disconnect events become their matching listener calls, and everything else is
      /// delivered as a message.
      /// </summary>
      private static void Hand(ITransportListener listener, PeerId peer, ArraySegment<byte> message, Delivery delivery, int kind, string reason)
      {
         switch (kind)
         {
            case KindConnected:
               listener.OnConnected(peer);
               return;
            case KindDisconnected:
               listener.OnDisconnected(peer, reason);
               return;
            default:
               listener.OnMessage(peer, message, delivery);
               return;
         }
      }

      /// <summary>
      /// Bytes is null for connect and disconnect items, and Reason is set only for disconnects.
      /// </summary>
      private sealed class Item
      {
         public double Due;
         public long Order;
         public PeerId Peer;
         public byte[] Bytes;
         public Delivery Delivery;
         public int Kind;
         public string Reason;
      }

      /// <summary>
      /// The latest due times given so far for one peer in one direction. New items are never due
      /// earlier than the floors that apply to them.
      /// </summary>
      private sealed class PeerTimes
      {
         public double Reliable;
         public double Unreliable;
         public double Any;
      }

      /// <summary>
      /// Given to the inner transport as its listener, so every incoming event passes through
      /// Incoming before the outer listener sees it.
      /// </summary>
      private sealed class Capture : ITransportListener
      {
         private readonly LagSimulator _owner;
         public ITransportListener Outer;

         public Capture(LagSimulator owner) => _owner = owner;

         public void OnConnected(PeerId peer)
            => _owner.Incoming(peer, default(ArraySegment<byte>), Delivery.Reliable, KindConnected, null);

         public void OnDisconnected(PeerId peer, string reason)
            => _owner.Incoming(peer, default(ArraySegment<byte>), Delivery.Reliable, KindDisconnected, reason);

         public void OnMessage(PeerId from, ArraySegment<byte> message, Delivery delivery)
            => _owner.Incoming(from, message, delivery, KindMessage, null);
      }
   }

   /// <summary>
   /// A transport that connects endpoints within one process through a shared hub.
   /// </summary>
   public sealed class LoopbackTransport : ITransport, IDisposable
   {
      private readonly Hub _hub;
      private bool _disposed;
      /// <summary>
      /// The inbox: other endpoints and the hub enqueue into it, and this endpoint's Poll drains
      /// it.
      /// </summary>
      private readonly Queue<Event> _events = new Queue<Event>();
      /// <summary>
      /// Ids this endpoint is connected to. Send drops messages to any peer not listed here.
      /// </summary>
      private readonly HashSet<PeerId> _peers = new HashSet<PeerId>();

      /// <summary>
      /// Private, so endpoints come only from Hub.Join. Each one registers itself in the hub under
      /// its own id.
      /// </summary>
      private LoopbackTransport(Hub hub, PeerId self)
      {
         _hub = hub;
         Self = self;
         hub.Members[self] = this;
      }

      public PeerId Self { get; }

      /// <summary>
      /// The message is silently dropped if this endpoint is disposed, the peer is not connected or
      /// the target has left the hub. Otherwise the bytes are copied into the target's inbox and
      /// arrive on its next Poll, with no loss or delay whatever the Delivery.
      /// </summary>
      public void Send(PeerId to, ArraySegment<byte> message, Delivery delivery)
      {
         if (_disposed || !_peers.Contains(to) || !_hub.Members.TryGetValue(to, out LoopbackTransport target))
            return;

         byte[] bytes = new byte[message.Count];
         Buffer.BlockCopy(message.Array, message.Offset, bytes, 0, message.Count);
         target._events.Enqueue(new Event(EventKind.Message, Self, bytes, delivery, null));
      }

      public void Poll(ITransportListener listener)
      {
         // Only the events present when Poll starts are handled. Anything enqueued during the
         // callbacks waits for the next Poll.
         for (int left = _events.Count; left > 0; left--)
         {
            Event e = _events.Dequeue();
            switch (e.Kind)
            {
               case EventKind.Connected:
                  listener.OnConnected(e.Peer);
                  break;
               case EventKind.Disconnected:
                  listener.OnDisconnected(e.Peer, e.Reason);
                  break;
               default:
                  listener.OnMessage(e.Peer, new ArraySegment<byte>(e.Bytes), e.Delivery);
                  break;
            }
         }
      }

      /// <summary>
      /// Does nothing unless the peer is connected. Both sides then get a Disconnected event with
      /// the same reason, and removing this endpoint from the other side's set stops it from
      /// reporting the disconnect a second time.
      /// </summary>
      public void Disconnect(PeerId peer, string reason)
      {
         if (!_peers.Remove(peer))
            return;

         _events.Enqueue(new Event(EventKind.Disconnected, peer, null, Delivery.Reliable, reason));
         if (_hub.Members.TryGetValue(peer, out LoopbackTransport other) && other._peers.Remove(Self))
            other._events.Enqueue(new Event(EventKind.Disconnected, Self, null, Delivery.Reliable, reason));
      }

      public ConnectionQuality QualityOf(PeerId peer) => ConnectionQuality.Unknown;

      /// <summary>
      /// Iterates over a copy, because Disconnect removes entries from _peers. Leaving the hub
      /// makes later sends to this id drop, and repeated calls do nothing.
      /// </summary>
      public void Dispose()
      {
         if (_disposed)
            return;

         foreach (PeerId peer in new List<PeerId>(_peers))
            Disconnect(peer, "closed");

         _hub.Members.Remove(Self);
         _disposed = true;
      }

      /// <summary>
      /// Ids start at 1, so no endpoint ever gets PeerId.None.
      /// </summary>
      public sealed class Hub
      {
         internal readonly Dictionary<PeerId, LoopbackTransport> Members = new Dictionary<PeerId, LoopbackTransport>();
         private ulong _next = 1;

         public LoopbackTransport Join() => new LoopbackTransport(this, new PeerId(_next++));

         /// <summary>
         /// Each side gets a Connected event on its next Poll and can send to the other at once.
         /// Calling this twice for the same pair queues a second Connected event on each side.
         /// </summary>
         public void Connect(LoopbackTransport a, LoopbackTransport b)
         {
            a._events.Enqueue(new Event(EventKind.Connected, b.Self, null, Delivery.Reliable, null));
            b._events.Enqueue(new Event(EventKind.Connected, a.Self, null, Delivery.Reliable, null));
            a._peers.Add(b.Self);
            b._peers.Add(a.Self);
         }
      }

      private readonly struct Event
      {
         public readonly EventKind Kind;
         public readonly PeerId Peer;
         public readonly byte[] Bytes;
         public readonly Delivery Delivery;
         public readonly string Reason;

         public Event(EventKind kind, PeerId peer, byte[] bytes, Delivery delivery, string reason)
         {
            Kind = kind;
            Peer = peer;
            Bytes = bytes;
            Delivery = delivery;
            Reason = reason;
         }
      }

      private enum EventKind
      {
         Connected,
         Disconnected,
         Message,
      }
   }

   /// <summary>
   /// Estimates round-trip time, jitter and the offset of the other side's clock
   /// from a window of ping samples.
   /// </summary>
   public sealed class NetClock
   {
      public const int DefaultWindow = 16;
      /// <summary>
      /// The smoothed Rtt moves one eighth of the way toward each new sample. For example, 0.100
      /// with a sample of 0.180 becomes 0.110.
      /// </summary>
      public const double Smoothing = 0.125;

      /// <summary>
      /// Ring buffers of the last window samples. _order holds their indices sorted by round-trip
      /// time and is rebuilt on every sample.
      /// </summary>
      private readonly double[] _rtt;
      private readonly double[] _offset;
      private readonly int[] _order;
      /// <summary>
      /// _count grows up to the window size. _next is the slot written next, which is the oldest
      /// sample once the buffer is full.
      /// </summary>
      private int _count;
      private int _next;

      public NetClock(int window = DefaultWindow)
      {
         if (window < 1)
            throw new ArgumentOutOfRangeException(nameof(window), window, "at least one sample");

         _rtt = new double[window];
         _offset = new double[window];
         _order = new int[window];
      }

      public int SampleCount => _count;

      public bool HasSamples => _count > 0;

      public double Rtt { get; private set; }

      public double RttMs => Rtt * 1000;

      public double LastRtt { get; private set; }

      public double MinRtt { get; private set; }

      /// <summary>
      /// The mean absolute deviation of the windowed round trips from their mean, not from the
      /// smoothed Rtt.
      /// </summary>
      public double Jitter { get; private set; }

      public double JitterMs => Jitter * 1000;

      /// <summary>
      /// Remote time minus local time, in the units of the samples.
      /// </summary>
      public double Offset { get; private set; }

      /// <summary>
      /// With Offset 2.5, a remote time of 12.5 maps to local 10.
      /// </summary>
      public double RemoteToLocal(double remoteTime) => remoteTime - Offset;

      public double LocalToRemote(double localTime) => localTime + Offset;

      /// <summary>
      /// Rejects a negative or non-finite round trip and a non-finite remote time, returning false
      /// and leaving every estimate unchanged. The offset assumes the remote stamp was taken
      /// halfway through the round trip: sent at 10.0 and received at 10.2 with remote 15.1 gives
      /// an offset of 5.0. The first sample sets Rtt directly, and later ones are smoothed.
      /// </summary>
      public bool AddSample(double localSend, double remoteTime, double localReceive)
      {
         double rtt = localReceive - localSend;
         if (double.IsNaN(rtt) || double.IsInfinity(rtt) || rtt < 0
            || double.IsNaN(remoteTime) || double.IsInfinity(remoteTime))
            return false;

         _rtt[_next] = rtt;
         _offset[_next] = remoteTime - (localSend + localReceive) * 0.5;
         _next = (_next + 1) % _rtt.Length;
         if (_count < _rtt.Length)
            _count++;

         LastRtt = rtt;
         Rtt = _count == 1 ? rtt : Rtt + (rtt - Rtt) * Smoothing;
         Recompute();
         return true;
      }

      /// <summary>
      /// The arrays are not cleared. Because _count and _next restart at 0, only newly written
      /// slots are read afterwards.
      /// </summary>
      public void Reset()
      {
         _count = _next = 0;
         Rtt = LastRtt = MinRtt = Jitter = Offset = 0;
      }

      /// <summary>
      /// An insertion sort over the sample indices ranks them by round trip, with ties keeping the
      /// lower index first. The offset is then averaged over the fastest quarter of the samples,
      /// rounded up and at least one: 16 samples use 4, 5 use 2 and 1 uses 1.
      /// </summary>
      private void Recompute()
      {
         double sum = 0;
         for (int i = 0; i < _count; i++)
         {
            sum += _rtt[i];
            int j = i;
            for (; j > 0 && _rtt[_order[j - 1]] > _rtt[i]; j--)
               _order[j] = _order[j - 1];
            _order[j] = i;
         }
         MinRtt = _rtt[_order[0]];

         double mean = sum / _count;
         double deviation = 0;
         for (int i = 0; i < _count; i++)
            deviation += Math.Abs(_rtt[i] - mean);
         Jitter = deviation / _count;

         int best = Math.Max(1, (_count + 3) / 4);
         double offsets = 0;
         for (int i = 0; i < best; i++)
            offsets += _offset[_order[i]];
         Offset = offsets / best;
      }
   }

   /// <summary>
   /// Reads a little-endian message, failing with <see cref="NetReadException"/> on
   /// anything short or malformed.
   /// </summary>
   public sealed class NetReader : Sync.IStateReader
   {
      /// <summary>
      /// Default caps for strings and blobs, counted in encoded bytes rather than characters.
      /// </summary>
      public const int DefaultMaxStringBytes = 4096;
      public const int DefaultMaxBlobBytes = 1048576;

      /// <summary>
      /// No byte-order mark is expected, and invalid bytes throw. ReadString turns that exception
      /// into a NetReadException.
      /// </summary>
      private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

      /// <summary>
      /// Indices are absolute within _buffer. Position and Length are reported relative to _start.
      /// </summary>
      private int _start;
      private int _position;
      private int _end;
      private byte[] _buffer = Array.Empty<byte>();

      public NetReader()
      {
      }

      public NetReader(ArraySegment<byte> data) => Reset(data);

      public NetReader(byte[] data) => Reset(new ArraySegment<byte>(data));

      /// <summary>
      /// A default segment with a null array becomes an empty reader. The reader can be reused for
      /// message after message.
      /// </summary>
      public void Reset(ArraySegment<byte> data)
      {
         _buffer = data.Array ?? Array.Empty<byte>();
         _start = _position = data.Array == null ? 0 : data.Offset;
         _end = _start + (data.Array == null ? 0 : data.Count);
      }

      public int Position => _position - _start;

      public int Length => _end - _start;

      public int Remaining => _end - _position;

      public bool IsAtEnd => _position >= _end;

      /// <summary>
      /// Throws when fewer than count bytes remain, naming what was being read and the offset
      /// relative to the segment's start.
      /// </summary>
      private void Need(int count, string what)
      {
         if (count > _end - _position)
            throw new NetReadException(FormattableString.Invariant(
               $"message too short: {what} needs {count} bytes at offset {Position}, {Remaining} left"));
      }

      public byte ReadByte()
      {
         Need(1, "a byte");
         return _buffer[_position++];
      }

      public sbyte ReadSByte() => (sbyte)ReadByte();

      /// <summary>
      /// Only 0 and 1 are accepted; any other byte is reported as malformed.
      /// </summary>
      public bool ReadBool()
      {
         byte value = ReadByte();
         if (value > 1)
            throw new NetReadException(FormattableString.Invariant($"invalid bool {value} at offset {Position - 1}"));
         return value == 1;
      }

      public short ReadInt16() => (short)ReadUInt16();

      public ushort ReadUInt16()
      {
         Need(2, "a 16-bit number");
         // Little-endian: the bytes 0x34 0x12 read as 0x1234.
         ushort value = (ushort)(_buffer[_position] | _buffer[_position + 1] << 8);
         _position += 2;
         return value;
      }

      public int ReadInt32() => (int)ReadUInt32();

      public uint ReadUInt32()
      {
         Need(4, "a 32-bit number");
         // Shifting the top byte by 24 can set the int's sign bit. The cast to uint restores the
         // unsigned value.
         int value = _buffer[_position]
            | _buffer[_position + 1] << 8
            | _buffer[_position + 2] << 16
            | _buffer[_position + 3] << 24;
         _position += 4;
         return (uint)value;
      }

      public long ReadInt64() => (long)ReadUInt64();

      public ulong ReadUInt64()
      {
         Need(8, "a 64-bit number");
         ulong value = 0;
         for (int i = 0; i < 8; i++)
            value |= (ulong)_buffer[_position + i] << (8 * i);
         _position += 8;
         return value;
      }

      /// <summary>
      /// Seven bits per byte, lowest group first, and a set high bit means another byte follows.
      /// For example, 0xAC 0x02 decodes as 0x2C plus 2 shifted by 7, which is 300. The tenth byte
      /// may hold only 0 or 1, so the value fits in 64 bits.
      /// </summary>
      public ulong ReadVarUInt()
      {
         ulong value = 0;
         for (int shift = 0; shift < 70; shift += 7)
         {
            if (_position >= _end)
               Need(1, "a varint");

            byte b = _buffer[_position++];
            if (shift == 63 && b > 1)
               throw new NetReadException(FormattableString.Invariant($"varint over 64 bits at offset {Position - 1}"));

            value |= (ulong)(b & 0x7F) << shift;
            if (b < 0x80)
               return value;
         }
         throw new NetReadException(FormattableString.Invariant($"varint longer than 10 bytes at offset {Position - 1}"));
      }

      public long ReadVarInt()
      {
         ulong raw = ReadVarUInt();
         // Zigzag decoding maps 0, 1, 2 and 3 to 0, -1, 1 and -2, so small negative numbers stay
         // short.
         return (long)(raw >> 1) ^ -(long)(raw & 1);
      }

      public uint ReadVarUInt32()
      {
         // The starting offset is captured first so that an error points at where the varint
         // began.
         int at = Position;
         ulong value = ReadVarUInt();
         if (value > uint.MaxValue)
            throw new NetReadException(FormattableString.Invariant($"varint {value} at offset {at} is over 32 bits"));
         return (uint)value;
      }

      public int ReadVarInt32()
      {
         int at = Position;
         long value = ReadVarInt();
         if (value < int.MinValue || value > int.MaxValue)
            throw new NetReadException(FormattableString.Invariant($"varint {value} at offset {at} is over 32 bits"));
         return (int)value;
      }

      public float ReadFloat()
      {
         var bits = default(NetWriter.FloatBits);
         bits.Bits = ReadUInt32();
         return bits.Float;
      }

      public double ReadDouble() => BitConverter.Int64BitsToDouble((long)ReadUInt64());

      /// <summary>
      /// Tuple elements are evaluated left to right, so the first float read is the first element.
      /// </summary>
      public (float, float) ReadVector2() => (ReadFloat(), ReadFloat());

      /// <summary>
      /// A varint byte length comes first, and zero means an empty string. The limit is checked
      /// before Need, so an oversized declared length fails with the limit message. Position
      /// advances only after the text decodes.
      /// </summary>
      public string ReadString(int maxBytes = DefaultMaxStringBytes)
      {
         int at = Position;
         uint length = ReadVarUInt32();
         if (length == 0)
            return "";

         if (length > maxBytes)
            throw new NetReadException(FormattableString.Invariant(
               $"string of {length} bytes at offset {at} is over the limit of {maxBytes}"));

         Need((int)length, "a string");
         string text;
         try
         {
            text = Utf8.GetString(_buffer, _position, (int)length);
         }
         catch (DecoderFallbackException)
         {
            throw new NetReadException(FormattableString.Invariant($"invalid UTF-8 in the string at offset {at}"));
         }
         _position += (int)length;
         return text;
      }

      /// <summary>
      /// The returned segment points into the reader's own array without copying, so it holds only
      /// as long as that array's contents do.
      /// </summary>
      public ArraySegment<byte> ReadBytes(int count)
      {
         if (count < 0)
            throw new NetReadException(FormattableString.Invariant($"negative byte count {count}"));

         Need(count, "bytes");
         var bytes = new ArraySegment<byte>(_buffer, _position, count);
         _position += count;
         return bytes;
      }

      /// <summary>
      /// A varint length prefix followed by that many raw bytes, checked against maxBytes before
      /// the bytes are read.
      /// </summary>
      public ArraySegment<byte> ReadBlob(int maxBytes = DefaultMaxBlobBytes)
      {
         int at = Position;
         uint length = ReadVarUInt32();
         if (length > maxBytes)
            throw new NetReadException(FormattableString.Invariant(
               $"blob of {length} bytes at offset {at} is over the limit of {maxBytes}"));
         return ReadBytes((int)length);
      }

      public ArraySegment<byte> ReadRest() => ReadBytes(Remaining);

      /// <summary>
      /// Reads ceil(bits/8) bytes as a little-endian step. A step above what NetWriter.MaxStep
      /// allows for that width is rejected before the position moves, and a valid step is handed to
      /// NetWriter.Dequantize to map it back into the min to max range. With 10 bits, 2 bytes are
      /// read.
      /// </summary>
      public float ReadQuantized(float min, float max, int bits = 16)
      {
         uint maxStep = NetWriter.MaxStep(bits);
         int size = (bits + 7) >> 3;
         Need(size, "a quantized value");

         uint step = 0;
         for (int i = 0; i < size; i++)
            step |= (uint)_buffer[_position + i] << (8 * i);

         if (step > maxStep)
            throw new NetReadException(FormattableString.Invariant(
               $"quantized value {step} at offset {Position} is over {bits} bits"));

         _position += size;
         return NetWriter.Dequantize(step, min, max, bits);
      }
   }

   /// <summary>
   /// Thrown by NetReader's checks, with a message giving the offset and what was expected there.
   /// </summary>
   public sealed class NetReadException : Exception
   {
      public NetReadException(string message)
         : base(message)
      {
      }
   }
}
