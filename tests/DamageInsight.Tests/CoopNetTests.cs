/*
 * Checks the co-op layer from its wire up to two running copies of the game. The session tests
 * drive real UDP sockets with a simulated clock: each step advances the shared time and updates
 * every session in a list, and a peer is made to go silent by taking it out of that list.
 * Lower-level tests exercise single pieces with in-memory or direct inputs: name cleaning, a
 * reliable channel, snapshot sampling, render delay, host rules, revives and door votes. The
 * launch test starts two game processes against a local matchmaking server, feeds them frames
 * through standard input, and checks their logs for a full match, a connection and a goodbye.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DamageInsight.Coop;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using DamageInsight.Coop.Sync;
using DamageInsight.Coop.Testing;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>Co-op's wire layer (a session over UDP) and the rules it and the runtime rest on.</summary>
    public class CoopNetTests
    {
        /// <summary>
        /// Timeouts of one second and a ping every 0.1 s let a silent peer be noticed within about
        /// a hundred 10 ms steps of Run. Every test session builds its mod list hash from the same
        /// single entry, so the hashes always match.
        /// </summary>
        static SessionOptions Options(string name, ulong id)
        {
            // As the runtime fills them, with short timeouts.
            return new SessionOptions
            {
                PlayerName = name,
                PlayerId = id,
                ModVersion = MyPluginInfo.PLUGIN_VERSION,
                ModListHash = Protocol.HashModList(new[] { MyPluginInfo.PLUGIN_GUID + "@" + MyPluginInfo.PLUGIN_VERSION }),
                TimeoutSeconds = 1,
                HandshakeTimeoutSeconds = 1,
                RejoinWindowSeconds = 5,
                PingIntervalSeconds = 0.1,
            };
        }

        /// <summary>
        /// Handlers read the payload back with ReadString, so the chat text must be written by the
        /// same NetWriter encoding.
        /// </summary>
        static ArraySegment<byte> Text(string text)
        {
            var w = new NetWriter();
            w.WriteString(text);
            return w.ToSegment();
        }

        [Fact]
        public void TwoEndpointsMeetOverUdpTalkAndSeeAGoodbyeAndADrop()
        {
            // The UDP transports read this value through clock, and the sessions receive it
            // through Update. Both layers therefore see the same simulated time while datagrams
            // still travel over real sockets.
            double now = 0;
            Func<double> clock = () => now;
            var sessions = new List<CoopSession>();
            // Each step adds 10 ms, updates every listed session and then checks done. The limit
            // of 3000 steps is 30 simulated seconds, and returning false makes the calling Assert
            // fail instead of hanging. Sleep(1) gives real datagrams time to arrive between steps.
            bool Run(Func<bool> done)
            {
                for (var i = 0; i < 3000; i++)
                {
                    now += 0.01;
                    foreach (var s in sessions)
                        s.Update(now);
                    if (done())
                        return true;
                    Thread.Sleep(1);
                }
                return false;
            }

            // Port 0 lets the system pick a free port, and joiners find it through BoundPort.
            using var hostUdp = UdpTransport.Host(new UdpTransportOptions { Port = 0, Clock = clock });
            var host = CoopSession.Host(hostUdp, Options("Host", 1), now);
            var hostHeard = new List<string>();
            var hostSaw = new List<(string, LeaveReason)>();
            host.RegisterHandler(MessageType.ChatLine, (m, r) => hostHeard.Add(m.FromSlot + ":" + r.ReadString()));
            host.PlayerLeft += (p, why) => hostSaw.Add((p.Name, why));
            sessions.Add(host);

            using var annUdp = UdpTransport.Join(new UdpTransportOptions { Port = hostUdp.BoundPort, Clock = clock });
            // The padded name with a control character is cleaned by the host, which later reports
            // it as "Ann".
            var ann = CoopSession.Join(annUdp, UdpTransport.HostPeer, Options(" Ann\u0007 ", 2), now);
            var annHeard = new List<string>();
            var annSaw = new List<(string, LeaveReason)>();
            ann.RegisterHandler(MessageType.ChatLine, (m, r) => annHeard.Add(m.FromSlot + ":" + r.ReadString()));
            ann.PlayerLeft += (p, why) => annSaw.Add((p.Name, why));
            sessions.Add(ann);

            // Hello and welcome: Ann sits in slot 1 under her cleaned name, and both see the same roster.
            Assert.True(Run(() => ann.State == SessionState.Active && host.Roster.Count == 2));
            // The host holds slot 0, so the first joiner gets slot 1.
            Assert.Equal(1, ann.LocalSlot);
            Assert.Equal("Ann", host.PlayerAt(1).Name);
            Assert.Equal("Host", ann.PlayerAt(0).Name);

            // A message each way.
            Assert.True(host.Send(1, MessageType.ChatLine, Text("hi Ann"), Delivery.Reliable));
            // Both sends are only queued here; delivery happens inside the Update calls of the
            // next Run.
            Assert.True(ann.Send(0, MessageType.ChatLine, Text("hi host"), Delivery.Reliable));
            Assert.True(Run(() => hostHeard.Count > 0 && annHeard.Count > 0));
            // Each handler prefixes FromSlot, so these strings also check that the receiver
            // records the sender's slot.
            Assert.Equal(new[] { "1:hi host" }, hostHeard);
            Assert.Equal(new[] { "0:hi Ann" }, annHeard);

            // Bob joins, then goes silent: the host takes it for a drop and keeps his seat for a rejoin; Ann hears why.
            using var bobUdp = UdpTransport.Join(new UdpTransportOptions { Port = hostUdp.BoundPort, Clock = clock });
            var bob = CoopSession.Join(bobUdp, UdpTransport.HostPeer, Options("Bob", 3), now);
            sessions.Add(bob);
            Assert.True(Run(() => bob.State == SessionState.Active && ann.Roster.Count == 3));
            Assert.Equal(2, bob.LocalSlot);
            // Bob's transport stays open, but he is no longer updated, so he stops pinging. The
            // host then passes its one-second timeout and reports him as a Timeout to itself and
            // to Ann.
            sessions.Remove(bob);
            Assert.True(Run(() => hostSaw.Count > 0 && annSaw.Count > 0));
            Assert.Equal(("Bob", LeaveReason.Timeout), hostSaw[0]);
            Assert.Equal(("Bob", LeaveReason.Timeout), annSaw[0]);
            Assert.True(LeaveReasons.IsDrop(hostSaw[0].Item2));
            // The seat is checked right after the drop, well inside the five-second rejoin window.
            Assert.True(host.IsReserved(2));

            // Ann says goodbye: the host sees it as a leave, not a drop, and keeps no seat.
            ann.Leave();
            // Leave sets the local end reason at once, without any Update.
            Assert.Equal(LeaveReason.LocalLeave, ann.EndReason);
            Assert.True(Run(() => hostSaw.Count > 1));
            Assert.Equal(("Ann", LeaveReason.Goodbye), hostSaw[1]);
            // A goodbye frees the slot, unlike the timeout above.
            Assert.False(host.IsReserved(1));
            // Bob's reserved seat is not a roster entry, so only the host remains.
            Assert.Single(host.Roster);
            host.Leave();
        }

        [Fact]
        public void AHostAndAGuestOnAnIPv6AddressMeetOverUdp()
        {
            // Only the transports are used, with no session. Both are polled through one listener,
            // up to 500 times with 2 ms pauses, until the guest reports Connected on the IPv6
            // loopback.
            using var host = UdpTransport.Host(new UdpTransportOptions { Address = "::1", Port = 0 });
            using var guest = UdpTransport.Join(new UdpTransportOptions { Address = "::1", Port = host.BoundPort });
            var heard = new Heard();
            for (var i = 0; i < 500 && guest.State != UdpState.Connected; i++)
            {
                host.Poll(heard);
                guest.Poll(heard);
                Thread.Sleep(2);
            }
            Assert.Equal(UdpState.Connected, guest.State);
        }

        // ---- What these rest on ----

        sealed class Heard : ITransportListener
        {
            /// <summary>
            /// Each message is copied out with ToArray, so the list holds its own bytes rather than
            /// a segment over another array.
            /// </summary>
            public readonly List<byte[]> Messages = new List<byte[]>();

            public void OnConnected(PeerId peer)
            {
            }

            public void OnDisconnected(PeerId peer, string reason)
            {
            }

            public void OnMessage(PeerId from, ArraySegment<byte> message, Delivery delivery) => Messages.Add(message.ToArray());
        }

        [Fact]
        public void AHelloOfAnotherWireVersionIsRefusedBeforeTheRestIsRead()
        {
            // The hub links in-memory transports, and Connect joins the two ends. The host only
            // reads what arrived when it is updated.
            var hub = new LoopbackTransport.Hub();
            var hostSide = hub.Join();
            var stranger = hub.Join();
            hub.Connect(hostSide, stranger);
            var host = CoopSession.Host(hostSide, Options("Host", 1), 0);

            // Only the version: a layout of another wire version can't be read past it.
            var hello = new NetWriter();
            // Only the type byte and a version one above the current one are written. A refusal
            // therefore shows that the host decides from the version alone, before reading any
            // other field.
            hello.WriteByte((byte)MessageType.Hello);
            hello.WriteUInt16((ushort)(Protocol.WireVersion + 1));
            stranger.Send(hostSide.Self, hello.ToSegment(), Delivery.Reliable);
            host.Update(0.1);

            var heard = new Heard();
            stranger.Poll(heard);
            var reject = Assert.Single(heard.Messages);
            // The reject carries its type in byte 0 and the reason in byte 1.
            Assert.Equal((byte)MessageType.Reject, reject[0]);
            Assert.Equal((byte)RejectReason.VersionMismatch, reject[1]);
            // The stranger never gets a seat.
            Assert.Single(host.Roster);
        }

        /// <summary>
        /// Control characters and outer whitespace are removed. A name left empty falls back to a
        /// number one above the slot, so slot 2 becomes "Player 3". In the last case 31 ASCII
        /// characters come before an emoji, which takes two UTF-16 chars. The length limit falls
        /// inside the emoji, so it is dropped whole along with the "z" after it.
        /// </summary>
        [Theory]
        [InlineData(" Ann\u0007\u0001 ", 1, "Ann")]
        [InlineData(" \t", 2, "Player 3")]
        [InlineData("abcdefghijklmnopqrstuvwxyz01234\U0001F600z", 0, "abcdefghijklmnopqrstuvwxyz01234")]
        public void ANameIsCleanedAndCutWithoutHalfACharacter(string sent, int slot, string shown)
        {
            Assert.Equal(shown, Protocol.CleanName(sent, slot));
        }

        [Fact]
        public void AReliableMessageLostOnTheWayIsSentAgainAndComesBeforeTheOneThatOvertookIt()
        {
            // Both channels share now. The sender records each outgoing datagram, and the
            // receiver's outgoing acknowledgements are thrown away, so the sender never learns
            // that anything arrived.
            double now = 0;
            var wire = new List<byte[]>();
            var got = new List<string>();
            var sender = new ReliableChannel(() => now, d => wire.Add(d.ToArray()), (m, d) => { });
            var receiver = new ReliableChannel(() => now, d => { }, (m, d) => got.Add(Encoding.UTF8.GetString(m.Array, m.Offset, m.Count)));

            sender.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes("one")), Delivery.Reliable);
            // Flushing after each send puts each message in its own datagram, which gives exactly
            // two on the wire.
            sender.Flush();
            sender.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes("two")), Delivery.Reliable);
            sender.Flush();
            Assert.Equal(2, wire.Count);

            // The first datagram is lost; the second is held back, not handed on out of order.
            receiver.Receive(new ArraySegment<byte>(wire[1]));
            // "two" is buffered because "one" has not arrived.
            Assert.Empty(got);

            // Past the retransmission timeout the unacknowledged pieces go again.
            now += 0.3;
            // After 0.3 s the unacknowledged data is past its retransmission timeout, and Update
            // sends one more datagram holding at least the lost "one".
            sender.Update();
            Assert.Equal(3, wire.Count);
            Assert.True(sender.Resends >= 1);
            // Receiving the resent piece releases "one" and then the buffered "two", in send
            // order.
            receiver.Receive(new ArraySegment<byte>(wire[2]));
            Assert.Equal(new[] { "one", "two" }, got);
        }

        [Fact]
        public void ASnapshotBufferWaitsBlendsCarriesOnHoldsAndSeesASnap()
        {
            // The buffer holds up to eight snapshots, and sampling an empty buffer gives None.
            var buffer = new SnapshotBuffer<PlayerState>(8);
            Assert.Equal(SampleKind.None, buffer.Sample(0, out _));
            // Two snapshots one second apart, moving from 0 to 2 at a velocity of 2 per second.
            buffer.Add(1.0, new PlayerState { Position = new Vec2(0, 0), Velocity = new Vec2(2, 0) });
            buffer.Add(2.0, new PlayerState { Position = new Vec2(2, 0), Velocity = new Vec2(2, 0) });

            // Times before the first snapshot give Waiting.
            Assert.Equal(SampleKind.Waiting, buffer.Sample(0.5, out _));
            // 1.5 is halfway between the two snapshots: 0 + (2 − 0) × 0.5 = 1.
            Assert.Equal(SampleKind.Interpolated, buffer.Sample(1.5, out var between));
            Assert.Equal(1f, between.Position.X, 3);
            // 0.1 s past the last snapshot the position is carried on by its velocity: 2 + 2 × 0.1
            // = 2.2.
            Assert.Equal(SampleKind.Extrapolated, buffer.Sample(2.1, out var ahead));
            Assert.Equal(2.2f, ahead.Position.X, 3);
            // Carried on for MaxExtrapolation at most, then held there.
            Assert.Equal(SampleKind.Held, buffer.Sample(3.0, out var held));
            Assert.Equal(2f + 2f * (float)SnapshotBuffer<PlayerState>.MaxExtrapolation, held.Position.X, 3);
            Assert.False(buffer.Snapped);

            // A jump from about 2 to 40 with no velocity is seen as a snap when the next sample
            // crosses it.
            buffer.Add(3.5, new PlayerState { Position = new Vec2(40, 0) });
            buffer.Sample(3.5, out _);
            Assert.True(buffer.Snapped);
        }

        [Fact]
        public void TheRenderDelayFollowsTheTransitsSlowlyAndJumpsOnlyAFarTarget()
        {
            // Snapshots every 50 ms: at least 75 ms behind the quickest transit.
            var delay = AdaptiveDelay.ForInternet(0.05f);
            // With no transit seen there is no render time yet, so Advance gives negative
            // infinity.
            Assert.False(delay.HasData);
            Assert.Equal(double.NegativeInfinity, delay.Advance(10));

            // Sent at 9.9 and received at 10.0 is a transit of 0.1. The render time is 10.0 − 0.1
            // − 0.075 = 9.825.
            delay.OnReceive(9.9, 10.0);
            Assert.Equal(0.075, delay.Delay, 3);
            Assert.Equal(10.0 - 0.175, delay.Advance(10.0), 3);

            // A slower transit widens the spread: the target is 0.1 + 0.075 + 0.2; the lag moves 0.1 s a second.
            delay.OnReceive(10.0, 10.3);
            // The transits 0.1 and 0.3 give a spread of 0.2, so the target lag is 0.375. After one
            // second at 0.1 s per second, the lag has only moved from 0.175 to 0.275.
            Assert.Equal(11.0 - 0.275, delay.Advance(11.0), 3);

            // The sender's clock moved by a second: a target far away is taken at once.
            delay.OnReceive(12.0, 11.0);
            // Sent at 12.0 and received at 11.0 is a transit of −1.0. The lag jumps straight to
            // −0.425 rather than moving at 0.1 s per second.
            Assert.Equal(11.0 + 0.425, delay.Advance(11.0), 3);
        }

        [Fact]
        public void TheHostsRulesTravelAndApplyAndAnUnknownModeFallsBackToFlat()
        {
            // Balance and revive settings travel as one message. ReviveHealth is set above 1 to
            // check how the receiver clamps it.
            var sent = HostRules.From(new BalanceSettings { Mode = "steep", Blind = true },
                new ReviveSettings { HoldSeconds = 2.5f, Reach = 3f, ReviveHealth = 1.7f, RoomClearHealth = 0.25f, RevivesPerRoom = 2 });
            var w = new NetWriter();
            // The message is written, then read back from the same bytes.
            HostRulesMessages.Write(w, sent);

            Assert.True(HostRulesMessages.TryRead(new NetReader(w.ToArray()), out var read));
            var balance = new BalanceSettings();
            var revive = new ReviveSettings();
            Assert.True(read.ApplyTo(balance, revive));
            Assert.Equal("steep", balance.Mode);
            Assert.True(balance.Blind);
            Assert.Equal(2.5f, revive.HoldSeconds, 3);
            Assert.Equal(1f, revive.ReviveHealth, 3);      // a share over 1 arrives as all of it
            Assert.Equal(0.25f, revive.RoomClearHealth, 3);
            Assert.Equal(2, revive.RevivesPerRoom);

            // An unknown mode is replaced by "flat" when the rules are applied.
            read.Mode = "a mode of a later version";
            read.ApplyTo(balance, revive);
            Assert.Equal("flat", balance.Mode);

            // A message cut inside the fixed fields is refused whole.
            var balanceOnly = new NetWriter();
            // Writing the balance string alone gives its encoded length. Two more bytes end the
            // buffer inside the fixed fields, and TryRead refuses the whole message.
            balanceOnly.WriteString(sent.Balance, 4096);
            Assert.False(HostRulesMessages.TryRead(new NetReader(new ArraySegment<byte>(w.ToArray(), 0, balanceOnly.Length + 2)), out _));
        }

        [Fact]
        public void ARevivePerRoomTheRestComeBackAtTheClearAndTheRunEndsWhenNobodyStands()
        {
            // Slots 0 and 1 are active, with one revive allowed per room. Room 3 starts with
            // enemies at time 0.
            var party = new PartyState();
            party.Join(0);
            party.Join(1);
            var rules = new ReviveRules(party, new ReviveSettings { RevivesPerRoom = 1 });
            rules.OnRoomStarted(3, hasEnemies: true, now: 0);

            // The arguments are the downed slot and the time.
            rules.OnDowned(1, 1);
            // The arguments are reviver, target and time. A downed player cannot revive.
            Assert.Equal(ReviveResponse.ReviverCannot, rules.TryRevive(1, 1, 2));
            Assert.Equal(ReviveResponse.Revived, rules.TryRevive(0, 1, 2));
            // After the revive, the target is no longer down.
            Assert.Equal(ReviveResponse.NotDown, rules.TryRevive(0, 1, 2));
            rules.OnDowned(1, 3);
            // The room's single revive is used, so a second downing in the same room can't be
            // undone.
            Assert.Equal(ReviveResponse.LimitReached, rules.TryRevive(0, 1, 4));
            // Clearing the room brings back whoever is still down.
            rules.OnRoomCleared(5);
            Assert.True(party.IsActive(1));

            rules.OnRoomStarted(4, hasEnemies: true, now: 6);
            rules.OnDowned(0, 7);
            Assert.False(rules.IsRunOver);
            rules.OnDowned(1, 7);
            // With both slots down nobody stands, and the run ends.
            Assert.True(rules.IsRunOver);
            Assert.Equal(ReviveResponse.RunOver, rules.TryRevive(0, 1, 8));

            var events = new List<ReviveEvent>();
            // The events are taken in the order they happened. The clear adds ReturnedAtClear, and
            // the last downing is followed by RunOver.
            rules.TakeEvents(events);
            Assert.Equal(new[]
            {
                ReviveEventKind.Downed, ReviveEventKind.Revived, ReviveEventKind.Downed, ReviveEventKind.ReturnedAtClear,
                ReviveEventKind.Downed, ReviveEventKind.Downed, ReviveEventKind.RunOver,
            }, events.Select(e => e.Kind));
        }

        /// <summary>
        /// A fixed draw makes the weighted choice repeatable.
        /// </summary>
        sealed class Draw : ICoopRandom
        {
            public double Value;

            public double NextDouble() => Value;
        }

        [Fact]
        public void ASplitDoorVoteIsAWeightedDrawAndAVoteLeftOpenEndsOnItsDeadline()
        {
            var party = new PartyState();
            party.Join(0);
            party.Join(1);
            party.Join(2);
            var settings = new DoorVoteSettings { VoteSeconds = 10 };

            // Everyone voted: resolved at once. Two for door 0, one for door 1; a draw of 0.7 of 3 votes lands on door 1.
            var vote = new DoorVote(7, 2, party, settings, new Draw { Value = 0.7 }, gate: null);
            Assert.Equal(VoteResponse.Accepted, vote.Vote(0, 0, 1));
            // Door 2 does not exist in a two-door vote. The rejected ballot does not count, and
            // slot 1 votes again below.
            Assert.Equal(VoteResponse.InvalidDoor, vote.Vote(1, 2, 1));
            Assert.Equal(VoteResponse.Accepted, vote.Vote(1, 0, 2));
            Assert.False(vote.IsResolved);
            // The last of three voters resolves the vote. The draw is 0.7 × 3 = 2.1: door 0's two
            // votes cover 0 up to 2, so 2.1 lands on door 1.
            Assert.Equal(VoteResponse.Accepted, vote.Vote(2, 1, 3));
            Assert.True(vote.IsResolved);
            Assert.True(vote.Result.CoinFlip);
            Assert.False(vote.Result.TimedOut);
            Assert.Equal(1, vote.Result.Door);
            // Door 0 had two of the three votes, a chance of 2/3.
            Assert.Equal(2 / 3.0, vote.Result.ChanceOf(0), 3);
            Assert.Equal(VoteResponse.AlreadyResolved, vote.Vote(2, 0, 4));

            // One of three voted: the vote runs its time from that first ballot, then takes that door without a draw.
            var open = new DoorVote(8, 3, party, settings, new Draw { Value = 0.7 }, gate: null);
            open.Vote(2, 2, 20);
            // Update returns true once the vote is resolved.
            Assert.False(open.Update(29.9));
            Assert.True(open.Update(30));
            Assert.True(open.Result.TimedOut);
            Assert.False(open.Result.CoinFlip);
            Assert.Equal(2, open.Result.Door);
        }
    }

    /// <summary>Two copies of the game in their own processes, started with the launcher's co-op start options and the
    /// local servers. In the program's collection, so that their load does not run beside its timed frames.</summary>
    [Collection("Program")]
    public class CoopLaunchTests
    {
        /// <summary>A copy of the game started with the launcher's co-op start options, its frames fed from the test.</summary>
        sealed class Copy : IDisposable
        {
            /// <summary>
            /// Both output streams are appended under a lock because their handlers run on other
            /// threads.
            /// </summary>
            readonly Process _process;
            readonly StringBuilder _out = new StringBuilder();

            public Copy(string root, int instance, string role, int port, string matchServer)
            {
                var host = StartedProgram.HostDll();

                // The dotnet host named by DOTNET_HOST_PATH is used when set, else "dotnet" from
                // the path. Standard input is redirected, since each newline is one frame and
                // closing it quits the game.
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WorkingDirectory = root,
                };
                // The host program takes its own game folder per instance, then four co-op
                // options, each name carrying CoopLaunch.Prefix.
                start.ArgumentList.Add(host);
                start.ArgumentList.Add("--game");
                start.ArgumentList.Add(Path.Combine(root, "game" + instance));
                foreach (var (option, value) in new[] { ("instance", instance.ToString()), ("coop", role), ("port", port.ToString()), ("matchmaking", matchServer) })
                {
                    start.ArgumentList.Add(CoopLaunch.Prefix + option);
                    start.ArgumentList.Add(value);
                }
                // Its Steam user stays in the test's folder; the fixed addresses of the code lead nowhere.
                start.Environment["STEAM_STANDIN_DIR"] = Path.Combine(root, "steam");
                start.Environment["UNITY_STANDIN_URLS"] = "https://=http://127.0.0.1:9/";
                _process = Process.Start(start);
                _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
                _process.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
                // Reading both outputs asynchronously keeps their pipes drained while the test
                // only writes frames.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();
            }

            public string Out
            {
                get { lock (_out) return _out.ToString(); }
            }

            /// <summary>
            /// Each check searches the whole log collected so far.
            /// </summary>
            public bool Has(string text) => Out.Contains(text);

            /// <summary>Feeds frames (one empty input line each).</summary>
            public void Frames(int count)
            {
                // The process can still exit between the HasExited check and the write, which then
                // throws IOException.
                try
                {
                    if (!_process.HasExited)
                    {
                        _process.StandardInput.Write(new string('\n', count));
                        _process.StandardInput.Flush();
                    }
                }
                catch (IOException)
                {
                    // it has just quit
                }
            }

            /// <summary>The end of its input: the game quits, as the player closing it.</summary>
            public bool Quit()
            {
                // Closing input is the quit signal. The result is false if the process has not
                // exited within 15 seconds.
                _process.StandardInput.Close();
                return _process.WaitForExit(15000);
            }

            public void Dispose()
            {
                // Kills a copy that is still running, so none outlives a failed test.
                if (!_process.HasExited)
                    _process.Kill();
                _process.Dispose();
            }
        }

        /// <summary>
        /// Feeds ten frames to every copy each round, pausing 10 ms between rounds. It gives up
        /// after 25 seconds of real time.
        /// </summary>
        static bool Until(Func<bool> done, params Copy[] copies)
        {
            var deadline = DateTime.UtcNow.AddSeconds(25);
            while (DateTime.UtcNow < deadline)
            {
                foreach (var copy in copies)
                    copy.Frames(10);
                if (done())
                    return true;
                Thread.Sleep(10);
            }
            return false;
        }

        [Fact]
        public void TwoCopiesStartedForCoopAreMatchedConnectOverUdpAndSeeTheOtherLeave()
        {
            // A listener on port 0 finds a free TCP port for the matchmaking server, then frees it
            // so the server can bind it.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var server = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            int port;
            // A UDP socket on port 0 picks the game port in the same way and is closed at once.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            // The local matchmaking server listens under the base address, with a trailing slash.
            var listener = Servers.Server.Start(server + "/");
            // A unique folder per run holds both game folders and the user folder.
            var root = Path.Combine(Path.GetTempPath(), "di-coopnet-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Copy first = null, second = null;
            try
            {
                // Copies 2 and 3: a normal copy (1) would find the real save's lock taken by the tests' own program.
                first = new Copy(root, 2, "host", port, server);
                second = new Copy(root, 3, "join", port, server);

                // Both queue, both see the proposal, both accept; the server picks one host; they meet over UDP.
                Assert.True(Until(() => second.Has("session started: slot 1 of 2 (client)") && first.Has("joined in slot 1"), first, second),
                    first.Out + "\n=====\n" + second.Out);
                // Each copy is proposed the other, named by its instance number.
                Assert.Contains("match-proposed: Copy3", first.Out);
                Assert.Contains("match-proposed: Copy2", second.Out);
                // Each copy is confirmed once: a second confirmation would open its session again.
                Assert.Single(Regex.Matches(first.Out, "match-confirmed: host"));
                Assert.Single(Regex.Matches(second.Out, "match-confirmed: client"));

                // The joined copy quits: the host sees it leave, with its reason.
                Assert.True(second.Quit());
                // The host logs the joined copy's slot and the Goodbye reason, as a leave rather
                // than a drop.
                Assert.True(Until(() => first.Has("Copy 3 (slot 1) left: Goodbye"), first), first.Out);
                Assert.True(first.Quit());
            }
            finally
            {
                // Disposing first kills any copy still running, so its files are released before
                // the folder is deleted.
                first?.Dispose();
                second?.Dispose();
                listener.Stop();
                listener.Close();
                try
                {
                    // A file still held makes this throw IOException, which is caught.
                    Directory.Delete(root, true);
                }
                catch (IOException)
                {
                    // a file still held: the temp folder keeps it
                }
            }
        }
    }
}
