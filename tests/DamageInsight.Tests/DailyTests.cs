using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Characters;
using DamageInsight.Daily;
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
            readonly string _server = Plugin.DailyServer.Value;
            readonly bool _enabled = Plugin.DailyEnabled.Value;

            public Online()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = "http://127.0.0.1:" + port + "/";
                _listener = Servers.Server.Start(Url);
                Plugin.DailyServer.Value = Url;
                Plugin.DailyEnabled.Value = true;
            }

            public string Get(string path)
            {
                using (var client = new HttpClient())
                    return client.GetStringAsync(Url + path).Result;
            }

            public string Post(string path, string json)
            {
                using (var client = new HttpClient())
                    return client.PostAsync(Url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
            }

            public void Dispose()
            {
                Plugin.DailyEnabled.Value = _enabled;
                Plugin.DailyServer.Value = _server;
                _listener.Close();
            }
        }

        /// <summary>Runs frames until the condition holds (the requests take real time); false after ten seconds.</summary>
        internal static bool Until(StartedProgram program, Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > 10000) return false;
                program.Frames(1);
                System.Threading.Thread.Sleep(5);
            }
            return true;
        }

        static Level.LevelManager Levels => Singletons.Singleton<Services.Service>.Instance.levelManager;

        /// <summary>Back at the title after a slot switch, the player starts the game: the castle again.</summary>
        void StartFromTitle()
        {
            Assert.True(Until(_program, () => Scenes.Scene<Scenes.Main>.instance != null));
            Scenes.Scene<Scenes.Main>.instance.StartGame();
            _program.Frames(2);
        }

        /// <summary>The Codex's Daily tab, drawn again for what has come in since.</summary>
        string DailyPage()
        {
            if (!DamageInsight.Codex.CodexWindow.IsOpen) _program.Frames(1, "K");
            Assert.True(CodexTests.Click("Codex", "Daily"));
            return _program.Frames(1);
        }

        [Fact]
        public void TheDailyRunIsPlayedInItsSlotWithTheDaysSeedSentToTheBoardOnceAndLeftForTheOwnSlot()
        {
            var rewards = (Plugin.RewardsEnabled.Value, Plugin.RewardsQuests.Value);
            int own = SlotStore.Active;
            using (var online = new Online())
            {
                try
                {
                    // The page shows today's run from the server.
                    DailyService.RefreshNow();
                    Assert.True(Until(_program, () => DailyService.Today?.Board == "normal"));
                    var day = DailyService.Today;
                    var screen = DailyPage();
                    Assert.Contains("<b>" + day.Date + "</b>  ·  Normal", screen);
                    Assert.Contains("Not played yet.", screen);

                    // Play: the daily slot, and in its castle the day's seed.
                    Assert.True(CodexTests.Click("Codex", "Play today's run"));
                    StartFromTitle();
                    Assert.Equal(9, SlotStore.Active);
                    Assert.True(Until(_program, () => Data.GameData.Save.instance.randomSeed == day.Seed));

                    // The run: rewards on, yet a kill there counts toward no quest.
                    Plugin.RewardsEnabled.Value = true;
                    Plugin.RewardsQuests.Value = true;
                    Levels.Load(Level.Chapter.Type.Chapter1);
                    Assert.True(Until(_program, () => DailyRun.TodaysTry?.State == "started"));
                    int kills = RewardStore.Quest("enemy:10002").Kills;
                    var enemy = CodexTests.Enemy((Key)10002, Character.Type.TrashMob, 10);
                    CodexTests.Hit(Levels.player, enemy, 10);
                    Assert.True(enemy.health.dead);
                    Assert.Equal(kills, RewardStore.Quest("enemy:10002").Kills);
                    UnityEngine.Object.Destroy(enemy.gameObject);

                    // The run ends; its result is sent and stands on the server's board and on the page.
                    Scenes.Scene<Scenes.GameBase>.instance.uiManager.gameResult.Show();
                    Assert.True(Until(_program, () => DailyRun.Ended != null));
                    DailyRun.Send(DailyRun.Ended, "Tester");
                    Assert.True(Until(_program, () => DailyService.DayBoard?.You != null));
                    Assert.Contains("\"name\":\"Tester\",\"result\":\"death\"", online.Get("api/board?player=" + DailyService.State.PlayerId));
                    Levels.Load(Level.Chapter.Type.Castle);
                    screen = DailyPage();
                    Assert.Contains("On the board: 0 points, place 1 of ", screen);
                    Assert.Contains(".<pos=8%>Tester<pos=50%>", screen);

                    // Back to the own slot, where a second try the same day is refused.
                    Assert.True(CodexTests.Click("Codex", "Leave the daily slot"));
                    StartFromTitle();
                    Assert.Equal(own, SlotStore.Active);
                    DailyPage();
                    Assert.True(CodexTests.Click("Codex", "Play today's run"));
                    Assert.Contains("You played today's run. The next one comes at midnight (UTC).", _program.Frames(1));
                    Assert.Equal(own, SlotStore.Active);
                }
                finally
                {
                    DamageInsight.Codex.CodexWindow.TestClose();
                    (Plugin.RewardsEnabled.Value, Plugin.RewardsQuests.Value) = rewards;
                    if (Levels.player != null) Levels.Load(Level.Chapter.Type.Castle);
                }
            }
        }

        [Fact]
        public void AdventurersCarryTheNameOfYesterdaysWinner()
        {
            var clock = Servers.Server.DailyClock;
            var pool = new GameObject("Adventurer name");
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
                    Assert.True(Until(_program, () => DailyService.Champions.Any(c => c.Name == "Rowena")));
                    pool.SetActive(false);
                    var names = pool.AddComponent<global::UI.Adventurer.AdventurerNamePool>();
                    names._text = pool.AddComponent<TMPro.TextMeshProUGUI>();
                    pool.SetActive(true);
                    Assert.Equal("Rowena", names._text.text);
                }
                finally
                {
                    Servers.Server.DailyClock = clock;
                    UnityEngine.Object.Destroy(pool);
                }
            }
        }
    }
}
