/*
 * Checks, in the files and logs that the shared co-op pairs leave behind, that the harness ran as
 * scripted, and checks in this process the start-option parsing and save seeding that the harness
 * relies on. The window and autorun tests look up where each expected step first appears in the
 * host's log. They require every step to be present and in ascending order, and a failure prints
 * the whole log. The save test runs over host and guest as instances 2 and 3. For each it checks
 * the redirection line, the test save's contents, and that the player's save is unchanged and has
 * nothing beside it.
 */
using System;
using System.IO;
using System.Linq;
using DamageInsight.Coop.Testing;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>
    /// The co-op test harness, started by the launcher's start options: the window test, the autorun with the bot, and
    /// the test copy's own save.
    /// </summary>
    [Collection("CoopPairs")]
    public class CoopHarnessTests
    {
        /// <summary>
        /// Supplied through the CoopPairs collection, so the pairs are shared by every test here,
        /// which only read their logs, traces and files.
        /// </summary>
        private readonly CoopPairs _pairs;

        public CoopHarnessTests(CoopPairs pairs)
        {
            _pairs = pairs;
        }

        [Fact]
        public void TheWindowTestRunsToItsEndAndLogsEachStep()
        {
            var pair = _pairs.Window;
            // The host's steps of the script, in order, each logged with the players' notes.
            var steps = new[] { "the Co-op window is open", "shot 1-request:", "up:", "notice:", "report:", "balance:", "survey:",
                "close:", "open:", "chat-send:", "chat-lines:", "wheel:", "sticker:", "strip:", "strip-off:" };
            // IndexOf gives -1 for a step that is missing, and otherwise the position of its first
            // occurrence, so a step logged again later does not disturb the order check.
            var at = steps.Select(s => pair.HostLog.IndexOf("[CoopTest] window test: " + s, StringComparison.Ordinal)).ToList();
            Assert.True(at.All(i => i >= 0), pair.HostLog);
            // Comparing the positions with a sorted copy fails when any step comes before the one
            // listed ahead of it: positions 10, 40, 25 sort to 10, 25, 40 and differ.
            Assert.Equal(at.OrderBy(i => i), at);
            Assert.Contains("[CoopTest] window test: chat line sent", pair.HostLog);
            // The guest's last step is the last of the script.
            Assert.Contains("[CoopTest] window test: blocklist-off: host value", pair.GuestLog);
        }

        [Fact]
        public void TheAutorunWalksThroughARoomWithTheBotAndLogsItsSteps()
        {
            var pair = _pairs.Autorun;
            var steps = new[] { "the host leaves the castle", "the host's bot votes for the door to" };
            var at = steps.Select(s => pair.HostLog.IndexOf("[CoopTest] autorun: " + s, StringComparison.Ordinal)).ToList();
            Assert.True(at.All(i => i >= 0), pair.HostLog);
            Assert.Equal(at.OrderBy(i => i), at);
            Assert.Contains("[CoopTest] autorun: this copy's bot votes for the door to", pair.GuestLog);
            // Each bot went after the rooms' enemies.
            Assert.Contains(pair.HostTrace, l => l.Kind == "bot-reach");
            Assert.Contains(pair.GuestTrace, l => l.Kind == "bot-reach");
        }

        [Fact]
        public void EachTestCopyKeepsItsSaveUnderItsOwnCoopTestFolder()
        {
            var pair = _pairs.Autorun;
            // Each game folder is paired with its own log and instance number, so the same three
            // checks run for the host as instance 2 and the guest as instance 3.
            foreach (var (game, log, instance) in new[] { (pair.Host, pair.HostLog, 2), (pair.Guest, pair.GuestLog, 3) })
            {
                var playerSave = Path.Combine(game, "PersistentData", "SaveData.dat");
                // The test save lies under CoopTest/instanceN/save and is named after the
                // instance, for example instance3/save/instance3.dat for the guest.
                var ownSave = Path.Combine(game, "BepInEx", "DamageInsight", "CoopTest", "instance" + instance, "save", "instance" + instance + ".dat");
                Assert.Contains("[CoopTest] Save redirected: " + playerSave + " -> " + ownSave, log);
                // The game saves its run into its own save; the player's stays as it was, with no copy beside it.
                Assert.Contains("\"Save/hasSave\"", File.ReadAllText(ownSave));
                Assert.Equal(CoopPairs.PlayerSave, File.ReadAllText(playerSave));
                // The wildcard also matches any SaveData.dat-prefixed copy beside the player's
                // save, so finding only the one file shows that nothing was written next to it.
                Assert.Equal(new[] { playerSave }, Directory.GetFiles(Path.GetDirectoryName(playerSave), "SaveData.dat*"));
            }
        }
    }

    /// <summary>The rules the harness rests on, in this process.</summary>
    public class CoopHarnessRuleTests
    {
        /// <summary>
        /// The rows mix the two forms of a value. The second row expects an instance of 9 to come
        /// out as instance 1, and expects port 0 and bot 0 to leave no port and no bot in the
        /// summary. The third row expects bot-items followed directly by another option to leave
        /// BotItems null.
        /// </summary>
        [Theory]
        [InlineData("{P}instance 2 {P}coop join {P}transport=udp {P}port 28000 {P}bot {P}bot-items sweep:half", "instance 2, join, udp :28000, bot", "sweep:half")]
        [InlineData("{P}instance=9 {P}port 0 {P}bot 0 {P}bot-items=essences", "instance 1, bot", "essences")]
        [InlineData("{P}bot-items {P}autorun=3 Host", "instance 1, autorun", null)]
        public void StartOptionsTakeTheirValueAfterAnEqualsSignOrAsTheNextArgument(string line, string launch, string botItems)
        {
            // The {P} marker is swapped for CoopLaunch.Prefix before the line is split on spaces,
            // so the rows stay readable whatever the prefix is.
            var parsed = CoopLaunch.Parse(line.Replace("{P}", CoopLaunch.Prefix).Split(' '));
            Assert.Equal(launch, parsed.ToString());
            Assert.Equal(botItems, parsed.BotItems);
            Assert.True(parsed.FromLauncher);
        }

        [Fact]
        public void ATestSaveIsMadeOnceFromTheRealOneAndNeverOntoIt()
        {
            // A folder name with a fresh GUID keeps parallel or repeated runs from sharing files.
            var root = Path.Combine(Path.GetTempPath(), "di-coopsave-" + Guid.NewGuid().ToString("N"));
            try
            {
                var real = Path.Combine(root, "real", "save.json");
                var own = SaveIsolation.SavePathFor(Path.Combine(root, "CoopTest", "instance3"), 3);
                Assert.Equal(Path.Combine(root, "CoopTest", "instance3", "save", "instance3.dat"), own);
                // No real save exists yet, so seeding must report false and create nothing.
                Assert.False(SaveIsolation.SeedFrom(real, own));
                Directory.CreateDirectory(Path.GetDirectoryName(real));
                File.WriteAllText(real, "first");
                Assert.True(SaveIsolation.SeedFrom(real, own));
                File.WriteAllText(real, "second");
                // An existing test save is never overwritten.
                Assert.False(SaveIsolation.SeedFrom(real, own));
                Assert.Equal("first", File.ReadAllText(own));
            }
            finally
            {
                // An IOException during cleanup is swallowed, so a file that is still locked
                // cannot fail a test whose assertions have already passed.
                try { Directory.Delete(root, true); }
                catch (IOException) { }
            }
        }
    }
}
