using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using DamageInsight.Coop;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Testing;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>
    /// The co-op runtime as two players meet: two hosts started with the launcher's co-op start options on 127.0.0.1.
    /// </summary>
    [Collection("CoopPairs")]
    public class CoopRuntimeTests
    {
        private readonly CoopPairs _pairs;

        public CoopRuntimeTests(CoopPairs pairs)
        {
            _pairs = pairs;
        }

        [Fact]
        public void BothGamesEnterTheSameRooms()
        {
            var pair = _pairs.Autorun;
            Assert.Contains("[Coop] hosting as Copy 2", pair.HostLog);
            Assert.Contains("[Coop] joined the host", pair.GuestLog);
            var hostRooms = pair.HostTrace.Where(l => l.Kind == "barrier-released").Select(l => l.Room).ToList();
            var guestRooms = pair.GuestTrace.Where(l => l.Kind == "barrier-released").Select(l => l.Room).ToList();
            // The run's first room and the one behind its door, the same on both.
            Assert.True(hostRooms.Count >= 2 && guestRooms.Count >= 2, pair.HostLog + pair.GuestLog);
            Assert.Equal(hostRooms.Take(2), guestRooms.Take(2));
            Assert.Contains(pair.GuestTrace, l => l.Kind == "door-followed" && l.Room == hostRooms[0]);
        }

        [Fact]
        public void EachGameDrawsTheOtherWhereTheOtherStands()
        {
            var pair = _pairs.Autorun;
            Assert.Contains("[Coop] teammate Copy 3 (slot 1) drawn as", pair.HostLog);
            Assert.Contains("[Coop] teammate Copy 2 (slot 0) drawn as", pair.GuestLog);
            // In the rooms the bots fly to the enemies: the last spot each wrote of itself in a room is where the
            // other draws its copy (within a step of its flight, which a room's quick end may cut short).
            var rooms = pair.HostTrace.Where(l => l.Kind == "barrier-released").Select(l => l.Room).Distinct().ToList();
            foreach (var (own, other) in new[] { (pair.GuestTrace, pair.HostTrace), (pair.HostTrace, pair.GuestTrace) })
            {
                var seen = new List<string>();
                foreach (var room in rooms.Where(r => own.Any(l => l.Kind == "pos" && l.Room == r && l.Name == "this player")))
                {
                    var stands = Spot(own.Last(l => l.Kind == "pos" && l.Room == room && l.Name == "this player"));
                    var drawn = other.Where(l => l.Kind == "pos" && l.Room == room && l.Name == "copy").Select(Spot).ToList();
                    if (stands != "x 0 y 0" && drawn.Any(d => Near(d, stands))) seen.Add(room);
                }
                Assert.NotEmpty(seen);
            }
        }

        [Fact]
        public void TheDoorVotePassesWhenBothVote()
        {
            var pair = _pairs.Autorun;
            var result = pair.HostTrace.First(l => l.Kind == "vote-result");
            Assert.Equal("agreed", result.What);
            var votes = pair.HostTrace.Where(l => l.Kind == "vote" && l.Room == result.Room && l.What == "Accepted").Select(l => l.Slot);
            Assert.Equal(new[] { 0, 1 }, votes.OrderBy(s => s));
            Assert.Contains("[Coop] door vote: the party takes door " + (result.Id + 1), pair.HostLog);
            Assert.Contains(pair.GuestTrace, l => l.Kind == "vote-press" && l.Room == result.Room && l.Slot == 1);
            Assert.Contains(pair.GuestTrace, l => l.Kind == "vote-result-got" && l.Room == result.Room && l.What == "agreed");
            Assert.Contains(pair.GuestTrace, l => l.Kind == "door-followed" && l.Room == result.Room && l.Id == result.Id);
        }

        [Fact]
        public void APlayerAtZeroHealthIsDownAndTheOtherRevivesThemHoldingTheKey()
        {
            var pair = _pairs.Autorun;
            // The guest's player is killed by the test's down option; the host's bot holds the revive key.
            Assert.Contains("[CoopTest] revive: this copy's player is killed", pair.GuestLog);
            var down = pair.GuestTrace.FindIndex(l => l.Kind == "down" && l.Slot == 1);
            var up = pair.GuestTrace.FindIndex(l => l.Kind == "back-up" && l.Slot == 1);
            Assert.True(down >= 0 && up > down, pair.GuestLog);
            Assert.Equal("revived by Copy 2", pair.GuestTrace[up].Detail);
            Assert.Contains(pair.HostTrace, l => l.Kind == "downed" && l.Slot == 1 && l.Detail == "can be revived");
            Assert.Contains(pair.HostTrace, l => l.Kind == "revive-hold" && l.Slot == 0 && l.Detail == "for slot 1");
            Assert.Contains(pair.HostTrace, l => l.Kind == "revived" && l.Slot == 1 && l.Detail == "by slot 0");
        }

        [Fact]
        public void AnEnemyTheGuestHitsLosesTheHealthOnTheHostAndOnTheGuest()
        {
            var pair = _pairs.Autorun;
            // The guest's bot hits the host's enemy in its game: the hit is sent, the host takes it off the enemy's
            // health, and the guest's copy of the enemy goes down with it.
            var sent = pair.GuestTrace.Where(l => l.Kind == "hit-sent").ToList();
            Assert.NotEmpty(sent);
            Assert.Contains(pair.HostTrace, l => l.Kind == "hit-applied" && l.Slot == 1 && l.After < l.Before);
            Assert.Contains(sent.GroupBy(l => (l.Room, l.Id)), hits => hits.Last().After < hits.First().After);
        }

        [Fact]
        public void TheRoomsEnemyIsTheHostsOnTheGuestAndItsHealthFollowsTheParty()
        {
            var pair = _pairs.Window;
            Assert.Contains("1 enemies + 0 traps/dummies (client: puppets of the host's)", pair.GuestLog);
            // The window test steps the balance up on the host: the room's enemy (100 health) takes the party's new
            // multiplier, on the host and on the guest.
            var steps = Regex.Matches(pair.HostLog, @"\[Coop\] enemy health now x([0-9.]+) \(party of 2\): 1 enemies changed");
            Assert.NotEmpty(steps);
            var health = Math.Round(100 * double.Parse(steps[steps.Count - 1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
            foreach (var game in new[] { pair.Host, pair.Guest })
                Assert.Contains(health, EnemyHealths(game));
        }

        /// <summary>The health of each enemy in each of the game's probe lines.</summary>
        private static IEnumerable<double> EnemyHealths(string game) =>
            Probes(game, "en").Select(p => p.items).SelectMany(e => e.EnumerateArray()).Select(e => Math.Round(e[4].GetDouble()));

        /// <summary>The game's probe lines that have <paramref name="list"/>, with their room.</summary>
        private static IEnumerable<(string room, JsonElement items)> Probes(string game, string list)
        {
            var file = Directory.GetFiles(game, "*.probe.jsonl", SearchOption.AllDirectories).Single();
            foreach (var line in File.ReadAllLines(file).Where(l => l.Length > 0))
                using (var doc = JsonDocument.Parse(line))
                    if (doc.RootElement.TryGetProperty(list, out var items))
                        yield return (doc.RootElement.GetProperty("room").GetString(), items.Clone());
        }

        [Fact]
        public void AnEnemysGoldAndPotionDroppedOnTheHostAreTheGuestsAsTheSharedLootSays()
        {
            var pair = _pairs.Autorun;
            // The host sends the first room's enemy's gold and healing orb; the guest swallows its own copy's gold and
            // orb, takes the host's gold into its wallet and has the host's orb laid in its room.
            Assert.Contains(pair.HostTrace, l => l.Kind == "loot-sent" && l.What == "Gold of Soldier (Soldier)");
            Assert.Contains(pair.HostTrace, l => l.Kind == "loot-sent" && l.What == "healing orb 0 of Soldier (Soldier)");
            Assert.Contains(pair.GuestTrace, l => l.Kind == "loot-got" && l.What == "Gold");
            Assert.Contains(pair.GuestTrace, l => l.Kind == "loot-got" && l.What == "healing orb 0");
            Assert.Contains(pair.GuestTrace, l => l.Kind == "loot-skipped" && l.What == "Gold of Soldier (Soldier)");
            Assert.Contains(pair.GuestTrace, l => l.Kind == "loot-skipped" && l.What == "a healing orb of Soldier (Soldier)");
            Assert.Contains(pair.GuestTrace, l => l.Kind == "wallet" && !l.What.StartsWith("gold 0,", StringComparison.Ordinal));
            // The guest's player presses F by the orb: what the enemy took of its health in that room comes back, seen
            // between two of its hits (the enemy's copy on the guest may strike once more after the orb) or as it enters
            // the next room (its own player, slot 1, in its probe lines).
            var rooms = pair.GuestTrace.Where(l => l.Kind == "barrier-released").Select(l => l.Room).ToList();
            var hits = pair.GuestTrace.Where(l => l.Kind == "player-hit" && l.Room == rooms[0]).ToList();
            Assert.NotEmpty(hits);
            var players = Probes(pair.Guest, "pl").First(p => p.room == rooms[1]).items.EnumerateArray();
            Assert.True(hits.Zip(hits.Skip(1), (a, b) => b.After > a.After).Any(up => up)
                || players.Single(p => p[0].GetInt32() == 1)[4].GetDouble() > hits.Min(l => l.After), pair.GuestLog);
        }

        [Fact]
        public void AQuietRoomsWavesEndOnTheHostAndTheGuestGetsItsRewardToo()
        {
            var pair = _pairs.Autorun;
            // The room after the first has no enemies: its waves end at once on the host, which tells the guest; the
            // guest's reward is then given as the host's is, and their wallets agree.
            var quiet = pair.GuestTrace.Where(l => l.Kind == "barrier-released").Select(l => l.Room).ToList()[1];
            Assert.Contains(pair.HostTrace, l => l.Kind == "room-cleared" && l.Room == quiet);
            Assert.Contains(pair.GuestTrace, l => l.Kind == "room-cleared-received" && l.Room == quiet);
            Assert.Equal(pair.HostTrace.Last(l => l.Kind == "wallet").What, pair.GuestTrace.Last(l => l.Kind == "wallet").What);
        }

        [Fact]
        public void TheBossRoomsExitAsksThePartysVoteAndBothRunsKeepTheBoss()
        {
            var pair = _pairs.Autorun;
            // The guest's F by the boss room's exit, once the boss is dead, is its vote for the way out, which the host takes.
            var boss = pair.GuestTrace.Last(l => l.Kind == "barrier-released").Room;
            Assert.Contains(pair.GuestTrace, l => l.Kind == "exit-press" && l.Room == boss && l.Slot == 1);
            Assert.Contains(pair.HostTrace, l => (l.Kind == "vote-early" || l.Kind == "vote") && l.Room == boss && l.Id == 0 && l.Slot == 1);
            // Each player's run keeps the boss, killed in that room.
            foreach (var game in new[] { pair.Host, pair.Guest })
            {
                var runs = Directory.GetFiles(game, "2*.json", SearchOption.AllDirectories).Where(f => Path.GetFileName(Path.GetDirectoryName(f)) == "Runs");
                var run = DamageInsight.History.RunRecord.FromJson(File.ReadAllText(runs.Single()));
                Assert.Equal("enemy:Yggdrasil", run.LastBossId);
                Assert.Equal(("Chapter2", 1), (run.Maps.Last().Chapter, run.Maps.Last().Kills));
            }
        }

        [Fact]
        public void AStickerPickedWithItsKeyHeldReachesTheOther()
        {
            var pair = _pairs.Autorun;
            Assert.Contains("[Coop] stickers: sent go", pair.HostLog);
            Assert.Contains("[Coop] stickers: got go from slot 0", pair.GuestLog);
        }

        private static string Spot(TraceLine line) => Regex.Match(line.What, @"^x \S+ y \S+").Value;

        private static bool Near(string a, string b)
        {
            double[] Of(string spot) => spot.Split(' ').Where((_, i) => i % 2 == 1).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var (p, q) = (Of(a), Of(b));
            return Math.Abs(p[0] - q[0]) <= 4 && Math.Abs(p[1] - q[1]) <= 4;
        }
    }

    /// <summary>The rules the co-op runtime rests on, in this process.</summary>
    public class CoopRuntimeRuleTests
    {
        [Fact]
        public void TheDoorVoteWireKeepsTheResultAndRefusesWhatNoRoomHas()
        {
            var decided = new DoorVoteMessage
            {
                Kind = DoorVoteMessageKind.State, Room = 0x2e277707u, Door = 1, Votes = new[] { 0, 1, -1, -1 },
                Resolved = true, CoinFlip = true, Chance = 0.456f, SecondsLeft = -1, GateSeconds = -1, ReadyMask = 0b11,
            };
            Assert.True(DoorVoteMessages.TryRead(new NetReader(Bytes(decided)), out var read));
            Assert.Equal((decided.Room, 1, 0, 1, true, true, 0.46f), (read.Room, read.Door, read.VoteOf(0), read.VoteOf(1), read.Resolved, read.CoinFlip, read.Chance));
            // A door past the eighth, and a decided vote without a door, are refused.
            Assert.False(DoorVoteMessages.TryRead(new NetReader(Bytes(DoorVoteMessage.Press(1, 8))), out _));
            decided.Door = -1;
            Assert.False(DoorVoteMessages.TryRead(new NetReader(Bytes(decided)), out _));
        }

        private static byte[] Bytes(DoorVoteMessage m)
        {
            var writer = new NetWriter();
            DoorVoteMessages.Write(writer, in m);
            return writer.ToArray();
        }
    }

    /// <summary>One line of a co-op trace (CoopTrace/*.jsonl).</summary>
    public sealed class TraceLine
    {
        public string Kind, Room, Name, What, Detail;
        public int Slot = -1, Id = -1;
        public double Before = double.NaN, After = double.NaN;

        public static TraceLine Parse(string json)
        {
            using (var doc = JsonDocument.Parse(json))
            {
                var e = doc.RootElement;
                string Text(string name) => e.TryGetProperty(name, out var v) ? v.ToString() : null;
                int Number(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : -1;
                double Value(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;
                return new TraceLine { Kind = Text("kind"), Room = Text("room"), Name = Text("name"), What = Text("what"), Detail = Text("detail"), Slot = Number("slot"), Id = Number("id"),
                    Before = Value("before"), After = Value("after") };
            }
        }
    }

    /// <summary>
    /// Two hosts started as the launcher starts a co-op test pair: test copy 2 hosts and test copy 3 joins over UDP on
    /// 127.0.0.1, each in its own game folder with its own Steam user folder (copy 1 would be the player's own, which
    /// only one process may be at a time, and this test process is one). Their frames are fed on standard input at a
    /// steady pace, so that the game's seconds and the network's seconds keep step.
    /// </summary>
    public sealed class CoopPair
    {
        public string Dir, Host, Guest, HostLog, GuestLog;
        public List<TraceLine> HostTrace, GuestTrace;
        public readonly List<int> Processes = new List<int>();

        public const int FramesPerSecond = 1000;

        /// <summary>Runs the pair; <paramref name="hostLines"/>, the host player's own input lines, come halfway, each
        /// one of its frames; <paramref name="guestLines"/>, the guest player's, take the place of its next frames once
        /// its log shows <paramref name="guestCue"/>.</summary>
        public static CoopPair Run(string tag, int frames, string hostOptions, string guestOptions, Action<CoopPair> before = null,
            string[] hostLines = null, string guestCue = null, params string[] guestLines)
        {
            var pair = new CoopPair { Dir = Path.Combine(Path.GetTempPath(), "di-coop-" + tag + "-" + Guid.NewGuid().ToString("N")) };
            pair.Host = Path.Combine(pair.Dir, "host");
            pair.Guest = Path.Combine(pair.Dir, "guest");
            before?.Invoke(pair);
            var port = FreePort();
            var output = new StringBuilder();
            var host = Start(pair, pair.Host, frames, output, Options("{P}instance 2 {P}coop host {P}transport udp {P}port " + port + " " + hostOptions));
            var guest = Start(pair, pair.Guest, frames, output, Options("{P}instance 3 {P}coop join {P}transport udp {P}port " + port + " " + guestOptions));
            pair.Processes.AddRange(new[] { host.Id, guest.Id });
            var cued = false;
            var guestLog = Path.Combine(pair.Guest, "BepInEx", "LogOutput.log");
            var guestLeft = new Queue<string>(guestLines);
            // The frames begin once both have loaded the plugin, so that neither starts behind the other's input.
            var loaded = new CountdownEvent(2);
            foreach (var process in new[] { host, guest })
                process.OutputDataReceived += (s, e) => { if (e.Data?.Contains("plugins loaded") == true && !loaded.IsSet) loaded.Signal(); };
            try
            {
                loaded.Wait(60000);
                var clock = Stopwatch.StartNew();
                for (var sent = 0; sent < frames; Thread.Sleep(10))
                {
                    var due = Math.Min(frames, (int)(clock.Elapsed.TotalSeconds * FramesPerSecond)) - sent;
                    // The cue is read from the guest's log file here, not from its output's events, which a busy test
                    // process may hand on late.
                    cued = cued || guestCue != null && File.Exists(guestLog) && StartedProgram.Read(guestLog).Contains(guestCue);
                    if (sent < frames / 2 && sent + due >= frames / 2)
                        Feed(host, string.Concat((hostLines ?? Array.Empty<string>()).Select(l => l + "\n")));
                    Feed(host, new string('\n', due));
                    Feed(guest, string.Concat(Enumerable.Range(0, due).Select(_ => (cued && guestLeft.Count > 0 ? guestLeft.Dequeue() : "") + "\n")));
                    sent += due;
                }
                foreach (var process in new[] { host, guest })
                {
                    process.StandardInput.Close();
                    Assert.True(process.WaitForExit(30000), "a host did not end: " + output);
                    Assert.True(process.ExitCode == 0, output.ToString());
                }
            }
            finally
            {
                foreach (var process in new[] { host, guest })
                    if (!process.HasExited)
                        process.Kill();
            }
            pair.HostLog = File.ReadAllText(Path.Combine(pair.Host, "BepInEx", "LogOutput.log"));
            pair.GuestLog = File.ReadAllText(guestLog);
            pair.HostTrace = Trace(pair.Host, "*_host.jsonl");
            pair.GuestTrace = Trace(pair.Guest, "*_client.jsonl");
            return pair;
        }

        /// <summary>The launcher's start options, {P} standing for the mod's prefix: a value is the next argument.</summary>
        private static IEnumerable<string> Options(string line)
        {
            return line.Replace("{P}", CoopLaunch.Prefix).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        private static Process Start(CoopPair pair, string game, int frames, StringBuilder output, IEnumerable<string> options)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { StartedProgram.HostDll(), "--game", game, "--frames", frames.ToString() }.Concat(options))
                start.ArgumentList.Add(arg);
            start.Environment["STEAM_STANDIN_DIR"] = Path.Combine(pair.Dir, "steam");
            start.Environment["UNITY_STANDIN_URLS"] = "https://=http://127.0.0.1:9/";
            // The same draws in each pair's games each time, so the run's seed (drawn in the castle), its rooms and the
            // bots' door picks are too: from this one, both bots vote for the same door in the first room, and the boss
            // dies with seconds to spare.
            start.Environment["UNITY_STANDIN_SEED"] = "6";
            var process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static void Feed(Process process, string lines)
        {
            try
            {
                process.StandardInput.Write(lines);
                process.StandardInput.Flush();
            }
            catch (IOException)
            {
                // It has ended; its exit code says why.
            }
        }

        private static List<TraceLine> Trace(string game, string pattern)
        {
            var file = Directory.GetFiles(game, pattern, SearchOption.AllDirectories).Single(f => !f.EndsWith(".probe.jsonl"));
            return File.ReadAllLines(file).Where(l => l.Length > 0).Select(TraceLine.Parse).ToList();
        }

        private static string FreePort()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)udp.Client.LocalEndPoint).Port.ToString();
        }
    }

    /// <summary>
    /// The two pairs the co-op tests read, run once: an autorun with the bots (the guest is downed in
    /// the first room) and the window test.
    /// </summary>
    public sealed class CoopPairs : IDisposable
    {
        public readonly CoopPair Autorun, Window;

        /// <summary>The player's own save, laid in each game folder before the start.</summary>
        public static readonly string PlayerSave = new Platforms.SaveFileModel().ToJson();

        public CoopPairs()
        {
            // One pair after the other: four games starting at once would crowd the other tests' processes.
            // Halfway, the host's player holds the sticker key (T) and picks the third sticker with it held. From its
            // first room on, the guest's player presses F (KeyMap.Interaction) every other frame: its bot flies it to the
            // enemy (at 40), where the orbs fall, before the room's doors (at 24 and 28) open; in the boss room it stands
            // by the exit (at 4).
            Autorun = CoopPair.Run("autorun", 14000, "{P}autorun {P}bot", "{P}autorun {P}bot {P}autorun-down 1", pair =>
            {
                foreach (var game in new[] { pair.Host, pair.Guest })
                {
                    Directory.CreateDirectory(Path.Combine(game, "PersistentData"));
                    File.WriteAllText(Path.Combine(game, "PersistentData", "SaveData.dat"), PlayerSave);
                }
            }, new[] { "T", "T Alpha3", "" }, "[Coop] room ",
                Enumerable.Repeat(new[] { "F", "" }, 7000).SelectMany(l => l).ToArray());
            Window = CoopPair.Run("window", 10000, "{P}autorun {P}window-test", "{P}autorun {P}window-test");
        }

        public void Dispose()
        {
            foreach (var pair in new[] { Autorun, Window })
            {
                try
                {
                    Directory.Delete(pair.Dir, true);
                    // A test copy leaves a marker named after its process in the temp folder.
                    foreach (var id in pair.Processes)
                        foreach (var marker in Directory.GetFiles(Path.GetTempPath(), "*-released-" + id))
                            File.Delete(marker);
                }
                catch (IOException) { }
            }
        }
    }

    [CollectionDefinition("CoopPairs")]
    public sealed class CoopPairsCollection : ICollectionFixture<CoopPairs>
    {
    }
}
