/*
 * Drives daily runs end to end in the started program against local servers. It covers fetching
 * the day, playing it in the daily slot with the day's seed, sending a result to the board,
 * opening other players' runs, and the refusals and retries around these steps. The nested Online
 * class starts the servers on a free loopback port and points the plugin's daily settings at them,
 * and Dispose puts both settings back. Until polls with real frames because the requests finish on
 * their own time. Tests that need another day move Servers.Server.DailyClock back and return
 * through BackToToday, and each test removes the tries it added, so the saved daily state stays as
 * the other tests expect. The theory rows and the last facts check the pure rules: board keys, the
 * state file, result numbers and refusals.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Characters;
using DamageInsight.Daily;
using DamageInsight.History;
using DamageInsight.Rewards;
using DamageInsight.SaveSlots;
using UnityEngine;
using Xunit;

namespace DamageInsight.Tests
{
    /// <summary>Daily runs: the day from the local server, the run in the daily slot, the board, the winners' names.</summary>
    [Collection("Program")]
    public class DailyTests
    {
        /// <summary>
        /// The started program is shared by the Program collection; each test here restores the
        /// slot, chapter, settings and server clock it changes.
        /// </summary>
        readonly StartedProgram _program;

        public DailyTests(StartedProgram program)
        {
            _program = program;
        }

        /// <summary>The local servers on a free port of 127.0.0.1, with the plugin pointed at them until disposed.</summary>
        internal sealed class Online : IDisposable
        {
            public readonly string Url;
            readonly HttpListener _listener;
            /// <summary>
            /// These initializers run before the constructor body changes the settings, so they
            /// capture the values that were in force before the test and that Dispose puts back.
            /// </summary>
            readonly string _server = Plugin.DailyServer.Value;
            readonly bool _enabled = Plugin.DailyEnabled.Value;

            public Online()
            {
                // Binding to port 0 lets the system choose a free port; the probe is stopped at
                // once so the servers can listen on that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                _listener = Servers.Server.Start(Url);
                Plugin.DailyServer.Value = Url;
                Plugin.DailyEnabled.Value = true;
            }

            /// <summary>
            /// Blocks on .Result until the reply arrives, so the calling test reads the body
            /// synchronously.
            /// </summary>
            public string Get(string path)
            {
                using (var client = new HttpClient())
                    return client.GetStringAsync(Url + path).Result;
            }

            public string Post(string path, string json)
            {
                // Unlike Get, Post returns the body whatever the status code, so a refused request
                // still returns the server's answer instead of throwing.
                using (var client = new HttpClient())
                    return client.PostAsync(Url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            }

            public void Dispose()
            {
                // The settings are restored before the listener closes, so the plugin stops
                // pointing at the servers before they go away.
                Plugin.DailyEnabled.Value = _enabled;
                Plugin.DailyServer.Value = _server;
                _listener.Close();
            }
        }

        /// <summary>Runs frames until the condition holds (the requests take real time); false after ten seconds.</summary>
        internal static bool Until(StartedProgram program, Func<bool> condition)
        {
            // The condition is checked before any frame runs, so a condition that already holds
            // returns at once. Otherwise each pass runs one frame and sleeps 5 ms, and the loop
            // gives up once more than 10,000 ms have passed.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > 10000) return false;
                program.Frames(1);
                System.Threading.Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>An enemy of the stand-in game that the player kills with one hit.</summary>
        internal static void Kill(Key key)
        {
            // A bare character with 10 health is built under the given key and hit once by the
            // player. The assert shows that the hit killed it, and the object is then destroyed so
            // no body is left in the level.
            var body = new GameObject(key.ToString());
            var enemy = body.AddComponent<Character>();
            enemy.key = key;
            enemy.health = body.AddComponent<Health>();
            enemy.health.owner = enemy;
            enemy.health.maximumHealth = enemy.health.currentHealth = 10;
            var damage = new Damage(Levels.player, 10, Vector2.zero, Damage.Attribute.Physical, Damage.AttackType.Melee, Damage.MotionType.Basic,
                1, 0f, 0, 1, 1, false, false, 0, 0, 0, null, 1);
            enemy.health.TakeDamage(ref damage, out _);
            Assert.True(enemy.health.dead);
            UnityEngine.Object.Destroy(body);
        }

        /// <summary>
        /// The level manager of the game's service singleton, used to load chapters and reach the
        /// player.
        /// </summary>
        internal static Level.LevelManager Levels => Singletons.Singleton<Services.Service>.Instance.levelManager;

        void StartFromTitle() => PlayTests.StartFromTitle(_program);

        /// <summary>The daily run of so many days ago (today's is the other tests'), begun from the Codex's page: the
        /// daily slot's castle, with the day's seed.</summary>
        void PlayTheRunOfDaysAgo(int days, Func<DateTime> clock)
        {
            // The server's clock is moved back by the given number of days. The wait compares the
            // date with the clock passed in, which callers capture before any change, so it
            // targets the shifted day.
            Servers.Server.DailyClock = () => DateTime.UtcNow.AddDays(-days);
            DailyService.RefreshNow();
            Assert.True(Until(_program, () => DailyService.Today?.Date == clock().AddDays(-days).ToString("yyyy-MM-dd")));
            DailyPage();
            _program.Frames(1, "click Play today's run");
            StartFromTitle();
            // The run counts as begun only once the saved random seed equals the seed the server
            // gave for that day.
            Assert.True(Until(_program, () => Data.GameData.Save.instance.randomSeed == DailyService.Today.Seed));
        }

        /// <summary>Today's day again on the server, the try of the other day forgotten, and the player back in its own slot's
        /// castle.</summary>
        void BackToToday(Func<DateTime> clock, DailyTry t)
        {
            // Runs in this order: close the Codex, restore the clock, forget the try and save the
            // state, make sure a player exists, load the castle, leave the daily slot, then fetch
            // today again. The try is null when the test failed before picking it up.
            DamageInsight.Codex.CodexWindow.TestClose();
            Servers.Server.DailyClock = clock;
            if (t != null) DailyService.State.Tries.Remove(t.Key);
            DailyService.SaveState();
            if (Levels.player == null) Scenes.Scene<Scenes.Main>.instance?.StartGame();
            Levels.Load(Level.Chapter.Type.Castle);
            // Leave(null) is tried only while in the daily slot; when it returns null, the game is
            // started from the title instead.
            if (DailyRun.InDailySlot && DailyRun.Leave(null) == null) StartFromTitle();
            DailyService.RefreshNow();
            // The result of this wait is ignored, so cleanup never fails a test on its own.
            Until(_program, () => DailyService.Today?.Date == clock().ToString("yyyy-MM-dd"));
        }

        /// <summary>The Codex's Daily tab, drawn again for what has come in since.</summary>
        string DailyPage()
        {
            // K toggles the Codex, so it is pressed only while the Codex is closed; the Daily tab
            // is then clicked so the page is drawn from the latest data.
            if (!DamageInsight.Codex.CodexWindow.IsOpen) _program.Frames(1, "K");
            return _program.Frames(2, "click Daily");
        }

        [Fact]
        public void TheDailyRunIsPlayedInItsSlotWithTheDaysSeedSentToTheBoardOnceAndLeftForTheOwnSlot()
        {
            // Both reward settings, the name and the active slot are kept so that the finally
            // block can restore them.
            var rewards = (Plugin.RewardsEnabled.Value, Plugin.RewardsQuests.Value);
            var name = Plugin.DailyName.Value;
            int own = SlotStore.Active;
            using (var online = new Online())
            {
                try
                {
                    // The page shows today's run from the server.
                    DailyService.RefreshNow();
                    // The normal board is the one selected by default here, so the page below
                    // shows its entry for the day.
                    Assert.True(Until(_program, () => DailyService.Today?.Board == "normal"));
                    var day = DailyService.Today;
                    var screen = DailyPage();
                    Assert.Contains("<b>" + day.Date + "</b>  ·  Normal", screen);
                    Assert.Contains("Not played yet.", screen);

                    // Play: the daily slot, and in its castle the day's seed.
                    _program.Frames(1, "click Play today's run");
                    StartFromTitle();
                    // Playing the daily run switches to slot 9, the daily slot; the own slot saved
                    // above must come back later.
                    Assert.Equal(9, SlotStore.Active);
                    Assert.True(Until(_program, () => Data.GameData.Save.instance.randomSeed == day.Seed));

                    // The run: rewards on, yet a kill there counts toward no quest.
                    Plugin.RewardsEnabled.Value = true;
                    Plugin.RewardsQuests.Value = true;
                    Levels.Load(Level.Chapter.Type.Chapter1);
                    Assert.True(Until(_program, () => DailyRun.TodaysTry?.State == "started"));
                    // The quest's kill count is read before and after the kill; equal counts show
                    // that a kill in the daily run counts toward no quest even with quests on.
                    int kills = RewardStore.Quest("enemy:10002").Kills;
                    Kill((Key)10002);
                    Assert.Equal(kills, RewardStore.Quest("enemy:10002").Kills);

                    // The run ends; its result is sent and stands on the server's board and on the page.
                    Scenes.Scene<Scenes.GameBase>.instance.uiManager.gameResult.Show();
                    Assert.True(Until(_program, () => DailyRun.Ended != null));
                    // With no name set, the board's name is the player's Steam name (STEAM_STANDIN_NAME).
                    Plugin.DailyName.Value = DailyService.State.Name = "";
                    DailyPage();
                    // With the name blank, the send button is labelled with the account name, so
                    // the click text is built from StartedProgram.SteamName.
                    _program.Frames(1, "click Send as " + StartedProgram.SteamName);
                    Assert.True(Until(_program, () => DailyService.DayBoard?.You != null));
                    // The server's board for this player must show the account name with a death
                    // result, confirming what reached it.
                    Assert.Contains("\"name\":\"" + StartedProgram.SteamName + "\",\"result\":\"death\"", online.Get("api/board?player=" + DailyService.State.PlayerId));
                    Levels.Load(Level.Chapter.Type.Castle);
                    screen = DailyPage();
                    // Only the points and the first place are fixed; the number of runs on the
                    // board is left unchecked.
                    Assert.Contains("On the board: 0 points, place 1 of ", screen);
                    Assert.Contains(".<pos=8%><link=\"drun:", screen);
                    Assert.Contains("<u>" + StartedProgram.SteamName + "</u></color></link><pos=50%>", screen);

                    // Back to the own slot, where a second try the same day is refused.
                    _program.Frames(1, "click Back to my game");
                    StartFromTitle();
                    Assert.Equal(own, SlotStore.Active);
                    DailyPage();
                    // The refusal is read from the screen after the click, and the active slot
                    // stays the player's own.
                    Assert.Contains("You played today's run. The next one comes at midnight (UTC).", _program.Frames(2, "click Play today's run"));
                    Assert.Equal(own, SlotStore.Active);
                }
                finally
                {
                    // Cleanup restores the rewards and the name, and returns to a player in the
                    // castle before leaving the daily slot.
                    DamageInsight.Codex.CodexWindow.TestClose();
                    (Plugin.RewardsEnabled.Value, Plugin.RewardsQuests.Value) = rewards;
                    Plugin.DailyName.Value = name;
                    if (Levels.player == null) Scenes.Scene<Scenes.Main>.instance?.StartGame();
                    Levels.Load(Level.Chapter.Type.Castle);
                    // Had it stopped halfway, the daily slot is left all the same.
                    if (DailyRun.InDailySlot)
                    {
                        // An ended result that was never sent is skipped first, then the slot is
                        // left.
                        if (DailyRun.Ended != null) DailyRun.Skip(DailyRun.Ended);
                        if (DailyRun.Leave(null) == null) StartFromTitle();
                    }
                }
            }
        }

        [Fact]
        public void ADailyRunLeftForTheTitleIsNotContinuedButEndsAsAbandoned()
        {
            // The server clock is captured before any change, so BackToToday can return to it.
            var clock = Servers.Server.DailyClock;
            DailyTry t = null;
            using (var online = new Online())
            {
                try
                {
                    // Yesterday's run (today's is the other test's): begun from the page, into its first room.
                    PlayTheRunOfDaysAgo(1, clock);
                    Assert.Equal(9, SlotStore.Active);
                    // F uses what stands in front of the player in the castle, taking the run into
                    // its first room.
                    _program.Frames(2, "F", "");
                    t = DailyRun.TodaysTry;
                    Assert.True(Until(_program, () => t.State == "started"));
                    Assert.True(Data.GameData.Save.instance.hasSave);

                    // F5 twice goes back to the title, whose start would continue the saved run: it is refused.
                    _program.Frames(1, "F5");
                    _program.Frames(1, "F5");
                    // The wait lasts until the room restart has finished and a player exists
                    // again.
                    Assert.True(Until(_program, () => !RoomRestart.Restarting && Levels.player != null));
                    // The try is marked ended and abandoned, and the save's hasSave flag is
                    // cleared, so the title cannot continue the run.
                    Assert.Equal(("ended", "abandoned"), (t.State, t.Result));
                    Assert.Equal(Level.Chapter.Type.Castle, Levels.currentChapter.type);
                    Assert.False(Data.GameData.Save.instance.hasSave);
                    Assert.Contains("Your daily run ended: it was left during the run", _program.Frames(1));
                }
                finally
                {
                    BackToToday(clock, t);
                }
            }
        }

        [Fact]
        public void TheCastlesGrailGivesTheDailyRunTheDaysBlessing()
        {
            var clock = Servers.Server.DailyClock;
            DailyTry t = null;
            using (var online = new Online())
            {
                try
                {
                    // The run of two days ago (today's and yesterday's are the other tests'), armed in the daily slot's castle.
                    PlayTheRunOfDaysAgo(2, clock);
                    t = DailyRun.TodaysTry;

                    // The grail, a step to the left: the day's blessing instead of the random draw.
                    int before = _program.Log.Split("Daily run: the blessing from the day's seed").Length;
                    _program.Frames(2, "LeftArrow", "F");
                    Assert.Equal(before + 1, _program.Log.Split("Daily run: the blessing from the day's seed").Length);
                }
                finally
                {
                    BackToToday(clock, t);
                }
            }
        }

        [Fact]
        public void ARunOnTheBoardOpensItsDetailsAndPointsTakesAThumbAndTheDaysOtherBoardsCanBeChosen()
        {
            using (var online = new Online())
            {
                try
                {
                    // Someone else's run of today stands on the normal board, with its record sent from a game in Korean.
                    var today = DailyInfo.ListFromJson(online.Get("api/dailies")).First(d => d.Board == "normal");
                    // A fresh player id keeps this run from clashing with runs posted by earlier
                    // test sessions.
                    var player = "other-" + Guid.NewGuid().ToString("N");
                    var run = new RunRecord { Id = "other-run", Killer = "병사", Result = RunResult.Death };
                    // The other player's run is started and then finished through the server's
                    // API, with the day's seed and a death result.
                    online.Post("api/runs/start", "{\"date\":\"" + today.Date + "\",\"board\":\"normal\",\"player\":\"" + player + "\"}");
                    online.Post("api/runs/finish", "{\"date\":\"" + today.Date + "\",\"board\":\"normal\",\"player\":\"" + player
                        + "\",\"name\":\"Ottilie\",\"seed\":" + today.Seed + ",\"numbers\":{\"result\":\"death\"},\"run\":" + run.ToJson() + "}");

                    // Opening the page asks for the board; the run's name opens its details.
                    Assert.Contains("Ottilie", StartedProgram.WaitFor(() => DailyPage(), s => s.Contains("<u>Ottilie</u>")));
                    _program.Frames(1, "click Ottilie");
                    var screen = StartedProgram.WaitFor(() => _program.Frames(1), s => s.Contains("How it went"));
                    // It reads in the viewer's language, through the game's string table.
                    Assert.Contains("Killed by Soldier", screen);
                    Assert.Contains("How points are counted", _program.Frames(1, "click Points"));

                    // The thumb reaches the server.
                    _program.Frames(1, "click Thumbs up (0)");
                    // The server's board is polled until it reports one like, and only then is the
                    // redrawn button checked.
                    StartedProgram.WaitFor(() => online.Get("api/board?player=" + DailyService.State.PlayerId), s => s.Contains("\"likes\":1"));
                    Assert.Contains("Thumbs up (1)", _program.Frames(1));

                    // Back on the day's page, another board of the day is chosen and asked for.
                    var other = DailyService.Days.First(d => d.Board != "normal");
                    // Escape leaves the run's details and returns to the day's page, where the
                    // other board's name can be clicked.
                    _program.Frames(2, "Escape", "click " + DailyPages.BoardName(other));
                    Assert.Equal(other.Board, DailyService.State.Board);
                    Assert.True(Until(_program, () => DailyService.DayBoard?.Name == other.Board));
                }
                finally
                {
                    // The normal board is selected again so that later tests find the default.
                    DailyService.SelectBoard("normal");
                    DamageInsight.Codex.CodexWindow.TestClose();
                }
            }
        }

        [Fact]
        public void TheCoinsRoomsAdventurerCarriesTheNameOfYesterdaysWinnerAndIsRecordedInTheRunWhenKilled()
        {
            var clock = Servers.Server.DailyClock;
            using (var online = new Online())
            {
                try
                {
                    // Yesterday, someone else won the normal board.
                    Servers.Server.DailyClock = () => DateTime.UtcNow.AddDays(-1);
                    var yesterday = DailyInfo.ListFromJson(online.Get("api/dailies")).First(d => d.Board == "normal");
                    var player = "winner-" + Guid.NewGuid().ToString("N");
                    online.Post("api/runs/start", "{\"date\":\"" + yesterday.Date + "\",\"board\":\"normal\",\"player\":\"" + player + "\"}");
                    online.Post("api/runs/finish", "{\"date\":\"" + yesterday.Date + "\",\"board\":\"normal\",\"player\":\"" + player
                        + "\",\"name\":\"Rowena\",\"seed\":" + yesterday.Seed + ",\"numbers\":{\"result\":\"win\"}}");
                    Servers.Server.DailyClock = clock;
                    DailyService.RefreshNow();
                    // The winner's name must appear among the champions fetched after the refresh.
                    Assert.True(Until(_program, () => DailyService.Champions.Any(c => c.Name == "Rowena")));

                    // Through the first room's coins door (x 28): the adventurer at the far end wears the winner's name.
                    PlayTests.ClearFirstRoom(_program);
                    // Two steps to the left and F take the player through the coins door.
                    var screen = _program.Frames(3, "LeftArrow", "LeftArrow", "F");
                    // Carriage returns are removed first, so the check holds with either line
                    // ending.
                    Assert.Contains("--- NamePlate\nRowena", screen.Replace("\r", ""));

                    // Killed, it is recorded in the run.
                    _program.Play(StartedProgram.Repeat(9, "RightArrow"));
                    Assert.True(Until(_program, () =>
                    {
                        _program.Frames(3, "X");
                        return RunJournal.Current.Events.Any(e => e.Kind == "adventurer");
                    }));
                    // The kill is counted once in the run's adventurerKills number.
                    Assert.Equal(1, RunJournal.Current.Number("adventurerKills"));
                }
                finally
                {
                    Servers.Server.DailyClock = clock;
                    // BackToCastle runs even after a failure, so the next test starts in the
                    // castle.
                    PlayTests.BackToCastle(_program);
                }
            }
        }

        /// <summary>
        /// The rows show that the normal board keeps the bare date as its key. A null board also
        /// keys to the bare date but is not a board. Other boards append a bar and the board name.
        /// Case matters, since DM is not a board, and an unknown mix such as dm+dlc+dlc is not a
        /// board either. DateOf must give back the bare date in every row.
        /// </summary>
        [Theory]
        [InlineData("normal", "2026-01-02", true)]
        [InlineData(null, "2026-01-02", false)]
        [InlineData("dm10", "2026-01-02|dm10", true)]
        [InlineData("normal+dlc", "2026-01-02|normal+dlc", true)]
        [InlineData("dm+dlc+dlc", "2026-01-02|dm+dlc+dlc", false)]
        [InlineData("DM", "2026-01-02|DM", false)]
        public void TheNormalBoardKeepsTheBareDateAsItsKeyAndOnlyTheSixBoardsAreBoards(string board, string key, bool isBoard)
        {
            Assert.Equal(key, DailyBoards.Key("2026-01-02", board));
            Assert.Equal("2026-01-02", DailyBoards.DateOf(key));
            Assert.Equal(isBoard, DailyBoards.IsBoard(board));
        }

        [Fact]
        public void TheStateKeepsATryPerBoardReadsAFileFromBeforeBoardsAsNormalAndKeepsSixtyDays()
        {
            var state = new DailyState { PlayerId = "p-123456789" };
            state.Ensure("2026-03-01", "dm+dlc").State = "finished";
            // Ensure with no board name gives the normal board, whose key is the bare date.
            state.Ensure("2026-03-01").Achievements.Add("chapter:2");
            state.Ensure("2025-12-31", "dm").State = "finished";
            state.Ensure("2025-12-30", "dm").State = "finished";
            // The state is written to JSON and read back, so every check below reads the
            // round-tripped copy.
            var read = DailyState.FromJson(state.ToJson());
            Assert.Equal(new[] { "2025-12-30|dm", "2025-12-31|dm", "2026-03-01", "2026-03-01|dm+dlc" }, read.Tries.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("finished", read.TryOf("2026-03-01", "dm+dlc").State);
            Assert.Equal(new[] { "chapter:2" }, read.TryOf("2026-03-01", "normal").Achievements);
            // Trimming against the newest date drops the try 61 days before it and keeps the one
            // 60 days before, so a try exactly sixty days old stays.
            read.Trim("2026-03-01");
            Assert.Equal(new[] { "2025-12-31|dm", "2026-03-01", "2026-03-01|dm+dlc" }, read.Tries.Keys.OrderBy(k => k, StringComparer.Ordinal));

            // An old file has tries without a board, and one try has an unknown board value. Both
            // are read under their bare date and as the normal board.
            var old = DailyState.FromJson("{\"player\":\"p-123456789\",\"tries\":[{\"date\":\"2025-10-10\",\"state\":\"finished\"},{\"date\":\"2025-10-11\",\"board\":\"weekly\"}]}");
            Assert.Equal(new[] { "2025-10-10", "2025-10-11" }, old.Tries.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal("normal", old.TryOf("2025-10-11").Board);
        }

        [Theory]
        [InlineData(RunResult.Death, "\"result\":\"death\"", "\"flawlessChapters\":[1]")]
        [InlineData(RunResult.Ending, "\"result\":\"win\"", "\"flawlessChapters\":[1,3]")]
        public void AResultCountsTheFlawlessChaptersTheLastOnlyInAWinAndEachBossWithItsRoom(RunResult result, string word, string chapters)
        {
            // A date far in the past keeps this try apart from any real day's; the finally block
            // removes it and saves the state.
            var t = DailyService.State.Ensure("2000-01-01", "dm");
            try
            {
                t.State = "started";
                var run = new RunRecord { Id = "r", Daily = t.Key, Result = result };
                // Both boss events fall inside the second Chapter2 map, which starts at T 100, and
                // the Chapter3 map, which starts at T 200. So the bosses take those rooms' lost
                // and seconds: 0 and 0, then 0 and 42. Chapter2 is never flawless because one of
                // its maps lost 4.5.
                run.Maps.Add(new RunMap { T = 0, Chapter = "Castle", Tracked = true, Lost = 9 });
                run.Maps.Add(new RunMap { T = 10, Chapter = "Chapter1", Tracked = true, Kills = 3 });
                run.Maps.Add(new RunMap { T = 100, Chapter = "Chapter2", Tracked = true, Kills = 3 });
                run.Maps.Add(new RunMap { T = 150, Chapter = "Chapter2", Tracked = true, Lost = 4.5 });
                run.Maps.Add(new RunMap { T = 200, Chapter = "Chapter3", Tracked = true, Seconds = 42 });
                run.Events.Add(new RunEvent { T = 120, Kind = "boss", Id = "enemy:2001" });
                run.Events.Add(new RunEvent { T = 230, Kind = "boss", Id = "enemy:2002" });
                // Ending the run fills the try's numbers, which the asserts then search as text.
                DailyRun.OnRunEnded(run);
                Assert.Equal("ended", t.State);
                Assert.Contains(word, t.Numbers);
                Assert.Contains(chapters, t.Numbers);
                Assert.Contains("\"flawlessRooms\":2", t.Numbers);
                Assert.Contains("\"bossRooms\":[{\"id\":\"enemy:2001\",\"lost\":0,\"seconds\":0,\"tracked\":true},{\"id\":\"enemy:2002\",\"lost\":0,\"seconds\":42,\"tracked\":true}]", t.Numbers);
            }
            finally
            {
                DailyService.State.Tries.Remove(t.Key);
                DailyService.SaveState();
            }
        }

        [Fact]
        public void TodaysRunIsRefusedWhenDailyRunsAreOffOnADlcBoardWithoutTheDlcAndOutsideTheCastle()
        {
            var board = DailyService.State.Board;
            using (var online = new Online())
            {
                try
                {
                    DailyService.RefreshNow();
                    // The wait lasts until all six boards of the day are known, so each board can
                    // be selected.
                    Assert.True(Until(_program, () => DailyService.Days.Count == 6));
                    DailyService.SelectBoard("dm");
                    // CannotPlay returns null when the run may be played, and otherwise the reason
                    // shown to the player.
                    Assert.Null(DailyRun.CannotPlay());

                    Plugin.DailyEnabled.Value = false;
                    Assert.Equal("Turn on daily runs first.", DailyRun.CannotPlay());
                    Plugin.DailyEnabled.Value = true;

                    DailyService.SelectBoard("dm+dlc");
                    // The dm+dlc board is refused, so the test expects the DLC not to be present
                    // in the program.
                    Assert.StartsWith("This board is played with the game's DLC", DailyRun.CannotPlay());

                    DailyService.SelectBoard("dm");
                    Levels.Load(Level.Chapter.Type.Chapter1);
                    // The board is valid again here, so leaving the castle is the only reason for
                    // the refusal.
                    Assert.Equal("Go to the castle first.", DailyRun.CannotPlay());
                }
                finally
                {
                    Levels.Load(Level.Chapter.Type.Castle);
                    DailyService.SelectBoard(board);
                }
            }
        }

        [Fact]
        public void AResultWaitsWhileTheServerIsOutOfReachAndIsDroppedWhenTheServerRefusesIt()
        {
            var name = Plugin.DailyName.Value;
            DailyTry t = null;
            using (var online = new Online())
            {
                try
                {
                    DailyService.RefreshNow();
                    Assert.True(Until(_program, () => DailyService.Today != null));
                    // A try on a DLC board is marked as ended, so that it is ready to be sent.
                    t = DailyService.State.Ensure(DailyService.Today.Date, "dm10+dlc");
                    t.State = "ended";
                    // The seed is one off from the server's seed for that board, so once reachable
                    // the server refuses the result.
                    t.Seed = DailyService.InfoOf("dm10+dlc").Seed + 1;

                    // The server address points at a loopback port where the test runs no server,
                    // so the first send cannot connect and the result waits.
                    Plugin.DailyServer.Value = "http://127.0.0.1:9/";
                    DailyRun.Send(t, "Tester");
                    Assert.True(Until(_program, () => DailyService.Problem == "offline"));
                    Assert.Equal("Waiting to be sent (no connection yet).", DailyPages.Status(t, false));

                    Plugin.DailyServer.Value = online.Url;
                    DailyRun.Send(t, "Tester");
                    // After the refusal the try's rank is set to -1, which the page shows as not
                    // taken.
                    Assert.True(Until(_program, () => t.Rank == -1));
                    Assert.Equal("The server didn't take this run.", DailyPages.Status(t, false));
                }
                finally
                {
                    if (t != null) DailyService.State.Tries.Remove(t.Key);
                    DailyService.SaveState();
                    Plugin.DailyName.Value = name;
                }
            }
        }
    }
}
