using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Level;
using Characters.Actions;
using UI;
using UnityEngine;
using Scenes;
using Services;
using Singletons;

namespace DamageInsight.Coop.Testing
{
    /// <summary>
    /// Drives a co-op test run without anyone at the keyboard: leaves the castle,
    /// takes the loot, votes for doors or loads them, draws bosses down and reports
    /// when the run is over.
    /// </summary>
    internal sealed class CoopAutoRun
    {
        private readonly MonoBehaviour _host;
        private readonly int _startChapter;
        private readonly int _maxRooms;
        private readonly int _fromRoom;
        private readonly int _dmLevel;
        private readonly int _players;
        private bool _waitLogged;
        private readonly bool _skipStages;
        private readonly bool _darkMirror;
        private readonly bool _bossRoute;
        private readonly bool _byHand;
        private readonly bool _fullSweep;
        private readonly float _doorSeconds;

        // The player made invulnerable for the run.
        private Characters.Character _guarded;

        // The bot's extra attack damage, when its attack percent is above 100.
        private readonly Characters.Stat.Values _attack;

        private float _nextDoor;
        private bool _starting;
        private bool _done;
        private int _doorsTaken;
        private int _skips;
        private int _runs;
        public const float SecondRunSeconds = 15f;

        // The menu the bot opens once per battle room.
        private Map _menuMap;
        private float _menuSince;
        private bool _menuDone;
        private bool _menuOpen;
        private bool _unstuckDone;

        // The room this copy has voted in, and when.
        private Map _votedIn;

        // The room this copy itself is seen to be in, and since when.
        private Map _clientRoom;
        private float _votedAt;
        private float _clientRoomSince;

        private const float StuckSeconds = 120f;

        // The most gear this copy takes.
        private const int MaxGear = 8;

        // What this copy has seen and tried to take in this room.
        private Map _lootRoom;
        private float _nextLoot;
        private float _doorAfter;
        private int _gearTaken;

        // The room this copy is in, and since when.
        private Map _room;
        private Map _leaving;
        private float _roomSince;
        private Map _rewardRoom;
        private int _rooms;
        private bool _sawEnemies;
        public const float FirstRoomSeconds = 8f;
        public const float StageEntrySeconds = 4f;
        public const float KillAllSeconds = 75f;
        public const float AfterFightSeconds = 12f;
        public const float RoomCapSeconds = 300f;

        private bool _killedAll;
        private bool _hasBoss;
        private bool _reportTried;
        private Map _roomWithBoss;
        private Map _bosslessRoom;
        private float _bosslessSince;

        // The timings of a boss fight. A timed bomb is killed shortly after it appears;
        // the environment setting SKULINSIGHT_TEST_BOMB=explode leaves it alone.
        public const float BossMinSeconds = 20f;
        public const float BossQuietSeconds = 25f;
        public const float BossMaxSeconds = 90f;
        public const float BossRoomSeconds = 480f;
        public const float BossWaitSeconds = 10f;
        public const float BossGuardSeconds = 120f;
        public const float BombSeconds = 5f;
        public const int MaxBossesPerRoom = 3;

        private Map _bossMap;
        private float _bossSince;
        private float _bossRoomSince;
        private float _bossLastNew;
        private float _bossBlockedSince;
        private int _bossStep;
        private int _bossesDone;
        private bool _bossBegan;
        private Characters.Character _boss;
        private Characters.Character.OnStartMotionDelegate _bossWatch;

        // When the host came into the castle.
        private float _castleSince = -1f;

        /// <summary>
        /// _seen holds the things noted in this room; _tried holds those taken or ruled out.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        private readonly HashSet<int> _tried = new HashSet<int>();
        private float _quietSince = -1f;
        private float _fightOverAt = -1f;
        private readonly HashSet<string> _bossMoves = new HashSet<string>();
        private readonly List<(Characters.Character, Characters.Character.OnStartMotionDelegate)> _bossParts =
            new List<(Characters.Character, Characters.Character.OnStartMotionDelegate)>();

        private static readonly object Key = new object();

        // The share of its maximum health a boss is cut to, step by step; a 0 sets
        // its health to zero, which ends a phase.
        private static readonly float[] BossHealthSteps = { 0.7f, 0.4f, 0.15f, 0f, 0.5f, 0.15f, 0f };

        public CoopAutoRun(MonoBehaviour host, CoopLaunch launch)
        {
            _host = host;
            _darkMirror = launch.AutoRunDarkMirror;
            _dmLevel = launch.AutoRunDarkMirrorLevel;
            // The clamp keeps that offset within five chapters, or six for the dark mirror.
            _startChapter = Mathf.Clamp(launch.AutoRunChapter, 1, _darkMirror ? 6 : 5);
            _skipStages = launch.AutoRunSkip;
            _bossRoute = launch.AutoRunBoss;
            _byHand = !launch.Bot;
            _doorSeconds = launch.AutoRunDoorSeconds;
            _maxRooms = launch.AutoRunRooms;
            _players = launch.AutoRunPlayers;
            _fromRoom = launch.AutoRunFrom;
            _fullSweep = launch.Bot && FullSweepPlan.Parse(launch.BotSkulls) != null;
            if (launch.BotAttackPercent > 100f)
            {
                // Example: an attack percent of 150 gives 0.5, added as a percent point to both
                // physical and magic attack damage. A percent of 100 or less adds nothing.
                double extra = (launch.BotAttackPercent - 100f) / 100d;
                _attack = new Characters.Stat.Values(
                    new Characters.Stat.Value(Characters.Stat.Category.PercentPoint,
                        Characters.Stat.Kind.PhysicalAttackDamage, extra),
                    new Characters.Stat.Value(Characters.Stat.Category.PercentPoint,
                        Characters.Stat.Kind.MagicAttackDamage, extra));
            }
        }

        public void Tick(CoopWorld world)
        {
            LevelManager levels = Singleton<Service>.Instance?.levelManager;
            Characters.Character player = levels?.player;
            // The test player does not die during an unsupervised run.
            if (player != null && player != _guarded)
            {
                _guarded = player;
                // One shared key, attached once per player object, so a new player object after a
                // load is guarded again.
                player.invulnerable.Attach(Key);
                if (_attack != null)
                {
                    player.stat.AttachValues(_attack);
                    Plugin.Log.LogInfo("[CoopTest] this copy's player attacks with the test's attack bonus");
                }
            }
            float now = Time.unscaledTime;
            if (world != null && player != null && world.RoomLoaded && !world.Busy && !_fullSweep)
            {
                Loot(now, player);
            }
            // Only clients vote here; the host votes from the door logic in Tick.
            if (world != null && player != null && world.IsClient && !_bossRoute && world.RoomLoaded
                && !world.Busy && !_fullSweep)
            {
                ClientVote(now, player);
            }
            // A bot copy opens a menu once per battle room.
            if (world != null && player != null && world.Active && !_byHand && !_bossRoute
                && world.RoomLoaded && !world.Busy && !_fullSweep)
            {
                BotMenu(now);
            }
            // Everything below is the host's work. Loot, votes and menus above run on every copy
            // that has a player.
            if (world == null || !world.IsHost || player == null || levels.currentChapter == null || _starting) return;

            Chapter.Type type = levels.currentChapter.type;
            // In the castle: wait for the players, then leave for the chosen chapter.
            if (type == Chapter.Type.Castle || type == Chapter.Type.HardmodeCastle)
            {
                if (_castleSince < 0f) _castleSince = now;
                // The run waits up to two minutes for all players.
                int there = CoopRuntime.Instance?.Session?.Roster.Count ?? 1;
                // With fewer players than asked for, the castle waits up to 120 s from the host's
                // arrival. The warning is written only once.
                if (there < _players && now - _castleSince < 120f) return;
                if (there < _players && !_waitLogged)
                {
                    _waitLogged = true;
                    Plugin.Log.LogWarning("[CoopTest] autorun: only " + there + " of " + _players
                        + " players after 120 s in the castle; the run starts anyway");
                }
                // The castle is left 6 s after arrival, and never once the run is done.
                if (now - _castleSince > 6f && !_done)
                {
                    Chapter.Type into = (type == Chapter.Type.HardmodeCastle || _darkMirror)
                        ? Chapter.Type.HardmodeChapter1 : Chapter.Type.Chapter1;
                    // Adds the chosen chapter's offset to the first chapter type, so the chapter
                    // types must follow each other in the enum. Example: chapter 3 gives
                    // Chapter1 plus 2.
                    _host.StartCoroutine(CLeaveCastle(levels, (Chapter.Type)((int)into + (_startChapter - 1))));
                }
                return;
            }
            // Outside the castle the wait is reset, so a return to the castle waits again.
            _castleSince = -1f;

            // The run ends at game over.
            if (!_done && CoopRevive.RunIsOver)
            {
                Done("the run is over (game over)");
                return;
            }
            TrackRoom(now, world);
            BossStep(now);
            if (_done || Map.Instance == null || world.Busy || !world.RoomLoaded) return;
            // Once the castle has been left a second time, the only work left is to end the run 15
            // s into that run's first room.
            if (_runs > 1)
            {
                // A second run ends once its first room has stood for a while.
                if (_room != null && Map.Instance == _room && now - _roomSince > SecondRunSeconds)
                {
                    Done("a second run began after the ending");
                }
                return;
            }
            if (_fullSweep) return;
            if (LastRoomOver(now, levels))
            {
                if (!_sawEnemies && !NothingToFight(Map.Instance))
                {
                    // The last room had enemies, but none of them was seen alive.
                    CoopTrace.Write("boss-room-no-fight", CoopWorld.CurrentRoom(), -1, null,
                        type.ToString());
                }
                Done("the last room of " + type + " is over");
                return;
            }
            if (_bossRoute)
            {
                BossRoute(now, levels);
                return;
            }
            if (_byHand && world.Active) return;
            if (_nextDoor <= 0f) _nextDoor = now + _doorSeconds;

            EnemyWaveContainer container = Map.Instance.waveContainer;
            // Every wave killed, nothing lying around, and the room quiet for a while.
            bool cleared = (container == null || container.state == EnemyWaveContainer.State.Cleared)
                           && RoomQuiet(now, 4f) && now - _lastLoot > 4f && now - _roomSince > 8f;
            // Wait after the last door, and for the room to clear (two minutes at most).
            if (now < _doorAfter || (!cleared && now - _roomSince < StuckSeconds)) return;

            Gate gate = Map.Instance.GetComponentsInChildren<Gate>()
                .FirstOrDefault(g => g.isActiveAndEnabled && g._collider != null && g._collider.enabled);
            if (gate == null) return;
            // A vote that has not moved the party on for too long: the host loads the door itself.
            bool wasVoted = _votedIn == Map.Instance;
            // Example with the default settings: 60 + 10 + 15 = 85 s after the host's vote before
            // the host loads the door itself.
            if (wasVoted && now - _votedAt < VoteStuckSeconds) return;
            if (wasVoted)
            {
                Plugin.Log.LogWarning("[CoopTest] autorun: the door vote did not move the party on in "
                    + VoteStuckSeconds.ToString("0") + " s; the host loads the door itself");
                CoopTrace.Write("vote-stuck", CoopWorld.CurrentRoom(), -1);
            }
            else
            {
                // A room limit of 0 or less means no limit. _rooms counts the first room too.
                if (_maxRooms > 0 && _rooms >= _maxRooms) { Done(_rooms + " rooms"); return; }
                // While the bot plays, a door that is not activated yet is waited for until the
                // room is 120 s old.
                if (world.Active && !gate.activated && now - _roomSince < StuckSeconds) return;
                _nextDoor = now + _doorSeconds;
                // The next door waits at least 6 s after this one.
                _doorAfter = now + 6f;
                _doorsTaken++;
                // At most two skips, on the second and fourth door taken. A skip loads the next
                // stage instead of the door.
                if (_skipStages && _skips < 2 && _doorsTaken % 2 == 0)
                {
                    _skips++;
                    Plugin.Log.LogInfo("[CoopTest] autorun: the host skips to the next stage (like the dev menu)");
                    levels.LoadNextStage();
                    return;
                }
                if (world.Active && gate.activated)
                {
                    // The host's bot votes for a door like a player instead of loading it.
                    _votedIn = Map.Instance;
                    _votedAt = now;
                    // The gate found above is the fallback.
                    Gate door = BotDoor(CoopWorld.CurrentRoom(), host: true) ?? gate;
                    Plugin.Log.LogInfo("[CoopTest] autorun: the host's bot votes for the door to " + door._nodeIndex);
                    door.InteractWith(player);
                    return;
                }
            }
            // Reached when a vote is stuck or when the host does not vote; the door is loaded
            // without a vote.
            Plugin.Log.LogInfo("[CoopTest] autorun: through the door to " + gate._nodeIndex);
            levels.LoadNextMap(gate._nodeIndex);
        }

        /// <summary>
        /// A few seconds into a battle room the bot opens a menu (the host the pause
        /// menu, a client the inventory), holds it for a few seconds and closes it.
        /// A client in a shut room first asks to be set free.
        /// </summary>
        private void BotMenu(float now)
        {
            Map map = Map.Instance;
            if (map == null || _menuOpen) return;
            if (map != _menuMap)
            {
                _menuMap = map;
                _menuSince = now;
                _menuDone = _unstuckDone = false;
            }
            // BotMenu returns early while the menu is open, so this check waits until the menu has
            // closed.
            if (!_unstuckDone && now - _menuSince >= 9f)
            {
                uint room = CoopWorld.CurrentRoom();
                // A client in a shut room: open the path back.
                if ((CoopWorld.Current?.IsClient ?? false) && (room >> 6 & 0x3u) == 2u)
                {
                    _unstuckDone = true;
                    string why = CoopUnstuck.ForTest();
                    if (why != null) CoopTrace.Write("unstuck-refused", room, -1, null, why);
                }
            }
            if (_menuDone || now - _menuSince < 6f) return;
            // Marked done before the room check, so a room that is no battle room never gets the
            // menu later.
            _menuDone = true;
            uint currentRoom = CoopWorld.CurrentRoom();
            if ((currentRoom >> 4 & 0x3u) != 1u) return;       // a battle room only
            _host.StartCoroutine(CMenu(currentRoom, CoopWorld.Current?.IsHost ?? false));
        }

        private IEnumerator CMenu(uint room, bool host)
        {
            global::UI.UIManager ui = Scenes.Scene<Scenes.GameBase>.instance?.uiManager;
            // With no UI or with another dialogue open, the menu is skipped and _menuOpen stays
            // false.
            if (ui == null || global::UI.Dialogue.anyDialogueOpened) yield break;
            _menuOpen = true;
            string name = host ? "pause" : "inventory";
            global::UI.Dialogue menu = null;
            try
            {
                if (host)
                {
                    ui.ShowPausePopup();
                    menu = Object.FindObjectOfType<global::UI.Pause.Panel>();
                }
                else
                {
                    ui.inventory.Open();
                    menu = ui.inventory;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[CoopTest] autorun: opening the " + name + " failed: " + e.Message); }
            CoopTrace.Write("bot-menu", room, -1, null, name + " open");
            yield return new WaitForSecondsRealtime(1.5f);
            // Records the global time scale midway through the open menu.
            CoopTrace.Write("bot-menu-time", room, -1, null, name, Chronometer.global.timeScale);
            yield return new WaitForSecondsRealtime(1.5f);
            try { if (menu != null && menu.gameObject.activeSelf) menu.Close(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[CoopTest] autorun: closing the " + name + " failed: " + e.Message); }
            CoopTrace.Write("bot-menu", room, -1, null, name + " closed");
            _menuOpen = false;
        }

        /// <summary>
        /// How long a door vote may take before the host loads the door itself: the
        /// reward wait, the vote's own seconds and a margin.
        /// </summary>
        private static float VoteStuckSeconds =>
            (Plugin.CoopRewardWaitSeconds?.Value ?? 60f)
            + (Plugin.CoopDoorVoteSeconds?.Value ?? Rules.DoorVoteSettings.DefaultVoteSeconds)
            + SecondRunSeconds;

        /// <summary>
        /// The open door this bot votes for: one bit of the room, a different one for
        /// the host and a client, picks among the open doors in node order.
        /// </summary>
        private static Gate BotDoor(uint room, bool host)
        {
            List<Gate> open = Map.Instance.GetComponentsInChildren<Gate>()
                .Where(g => g.isActiveAndEnabled && g._collider != null && g._collider.enabled
                            && g.activated)
                .OrderBy(g => g._nodeIndex).ToList();
            if (open.Count == 0) return null;
            // The host uses bit 0 of the room value, a client bit 1. Example with two open doors
            // and room value 6: the host takes the first and the client the second. With one open
            // door, both take it.
            return open[(int)((host ? room : room >> 1) & 1u) % open.Count];
        }

        private void ClientVote(float now, Characters.Character player)
        {
            // Votes only 11 s into a room and 7 s after the last thing taken, and only once per
            // room.
            Map map = Map.Instance;
            if (map != _clientRoom)
            {
                _clientRoom = map;
                _clientRoomSince = now;
            }
            // No door vote before the room has been up a moment;
            if (map == null || _votedIn == map
                || now - _clientRoomSince < 11f || now - _lastLoot < 7f) return;
            uint room = CoopWorld.CurrentRoom();
            Gate gate = BotDoor(room, host: false);
            if (gate == null) return;
            // Set before the no-vote check, so the bot does not vote later in a room where it held
            // back.
            _votedIn = map;
            // In some rooms the client leaves the vote's time to run out.
            if (((room >> 2) & 0x3u) == 0)
            {
                Plugin.Log.LogInfo("[CoopTest] autorun: this copy's bot does not vote in this room (the vote's time must run out)");
                CoopTrace.Write("bot-no-vote", room, -1);
                return;
            }

            Plugin.Log.LogInfo("[CoopTest] autorun: this copy's bot votes for the door to " + gate._nodeIndex);
            gate.InteractWith(player);
        }

        /// <summary>
        /// Static, so it is shared by every instance and never cleared.
        /// </summary>
        public static bool Finished { get; private set; }

        private void Done(string why)
        {
            _done = true;
            Finished = true;
            Plugin.Log.LogInfo("[CoopTest] autorun: done (" + why + ")");
            CoopTrace.Write("autorun-done", CoopWorld.CurrentRoom(), -1, null, why);
        }

        /// <summary>
        /// Counts only living, active characters of the fighting types, summons included.
        /// NothingToFight leaves summons out and counts dead and inactive characters too.
        /// </summary>
        private static bool Enemies(Map map) =>
            map.GetComponentsInChildren<Characters.Character>().Any(c =>
                c.health != null && !c.health.dead && (c.@base == null || c.@base.gameObject.activeInHierarchy)
                && c.type is Characters.Character.Type.TrashMob or Characters.Character.Type.Named
                    or Characters.Character.Type.Adventurer or Characters.Character.Type.Boss
                    or Characters.Character.Type.Summoned);

        private static bool Gear(InteractiveObject thing) =>
            thing is DroppedGear || thing is DroppedItem || thing is DroppedWeapon;

        private static bool Lootable(InteractiveObject thing) =>
            Gear(thing) || thing is Chest || thing is HardmodeChest || thing is Grave
            || thing is GoldReward || thing is BossChest || thing is AdventurerGearReward
            || thing is DroppedPurchasableReward || thing is CurrencyBag;

        private float _lastLoot = -100f;
        private float _gearAt = -100f;

        // Takes what lies in a cleared room, one thing a second.
        private void Loot(float now, Characters.Character player)
        {
            Map map = Map.Instance;
            if (map == null || now < _nextLoot) return;
            // At most one thing a second, the reward walk included.
            _nextLoot = now + 1f;
            if (map != _lootRoom)
            {
                _lootRoom = map;
                _seen.Clear();
                _tried.Clear();
                _fightOverAt = -1f;
            }
            // Nothing is taken while waves or living enemies remain, or before EnemySync reports
            // that the room has begun.
            if ((map.waveContainer != null && map.waveContainer.state != EnemyWaveContainer.State.Cleared)
                || Enemies(map) || !EnemySync.RoomBegun(map)) return;
            if (_fightOverAt < 0f) _fightOverAt = now;
            // Once per room, outside manual play, the bot is moved to the reward's activating
            // range in rooms that have waves. The z position is kept. Setting _lastLoot holds back
            // the door and the vote.
            if (!_byHand && _rewardRoom != map && map.mapReward != null && !map.mapReward.activated
                && map._mapRewardActivatingRange != null && map.waveContainer != null
                && map.waveContainer.enemyWaves.Length > 0)
            {
                _rewardRoom = map;
                Vector3 c = map._mapRewardActivatingRange.bounds.center;
                player.transform.position = new Vector3(c.x, c.y, player.transform.position.z);
                _lastLoot = now;
                CoopTrace.Write("bot-to-reward", CoopWorld.CurrentRoom(), -1, null, map.mapReward.type.ToString());
                return;
            }
            InteractiveObject[] targets = map.GetComponentsInChildren<InteractiveObject>()
                .Where(t => t.isActiveAndEnabled && Lootable(t)).ToArray();
            foreach (InteractiveObject thing in targets)
            {
                // Each thing is noted once per room. Gear first seen within 2 s of a gear pickup
                // is marked tried, so it is never taken in this room.
                if (!_seen.Add(thing.GetInstanceID())) continue;
                if (Gear(thing) && now - _gearAt < 2f)
                    _tried.Add(thing.GetInstanceID());
            }
            foreach (InteractiveObject thing in targets)
            {
                if (!thing.activated) continue;
                // A full inventory is left behind for the other players.
                if (Gear(thing) && (_gearTaken >= MaxGear || BotItems.Active)) continue;
                // Each thing is tried once per room, whether the interaction worked or not. Gear
                // skipped for a full inventory stays untried.
                if (!_tried.Add(thing.GetInstanceID())) continue;
                if (Gear(thing)) { _gearAt = now; _gearTaken++; }
                _lastLoot = now;
                Plugin.Log.LogInfo("[CoopTest] autorun: takes " + thing.GetType().Name + " '" + thing.name + "'");
                CoopTrace.Write("autorun-loot", CoopWorld.CurrentRoom(), -1, null,
                    thing.GetType().Name + " " + thing.name);
                try { thing.InteractWith(player); }
                catch (System.Exception e) { Plugin.Log.LogWarning("[CoopTest] autorun: taking " + thing.name + " failed: " + e.Message); }
                return;   // one at a time
            }
        }

        /// <summary>
        /// Counts and times the room this copy has really entered, once it is loaded;
        /// the room being left does not count again.
        /// </summary>
        private void TrackRoom(float now, CoopWorld world)
        {
            Map map = Map.Instance;
            if (map == _room) return;
            // A room left through Leave is not counted again while it is still the loaded map. The
            // next map counts only once it is loaded and the world is not busy.
            if (map == null || map == _leaving || !world.RoomLoaded || world.Busy) return;
            _leaving = null;
            _room = map;
            _roomSince = now;
            _quietSince = -1f;
            _sawEnemies = false;
            _rooms++;
            _nextDoor = now + _doorSeconds;
        }

        /// <summary>True when no enemy has been alive in the room for <paramref name="seconds"/>.</summary>
        private bool RoomQuiet(float now, float seconds)
        {
            Map map = Map.Instance;
            if (map == null || map != _room) return false;
            // This also sets _sawEnemies, which LastRoomOver and BossRoute read. The flag changes
            // only when this is called for the current room.
            if (map.GetComponentsInChildren<Characters.Character>().Any(c => c.health != null
                    && !c.health.dead && (c.@base == null || c.@base.gameObject.activeInHierarchy)
                    && c.type is Characters.Character.Type.TrashMob or Characters.Character.Type.Named
                        or Characters.Character.Type.Adventurer or Characters.Character.Type.Boss
                        or Characters.Character.Type.Summoned))
            {
                _sawEnemies = true;
                _quietSince = -1f;
                return false;
            }
            if (_quietSince < 0) _quietSince = now;
            return now - _quietSince >= seconds;
        }

        // -----------------------------------------------------------------------
        // The chapter boss route.
        // -----------------------------------------------------------------------

        private static bool HasMap(PathNode node) => node?.reference?.reference != null
            && !node.reference.empty;

        /// <summary>The index of the last room with a map, the boss room of its chapter.</summary>
        private static int LastRoom(IStageInfo stage)
        {
            switch (stage)
            {
                case StageInfo s:
                    if (s._path == null) break;
                    // Each path entry holds two nodes, and the entry counts when either one has a
                    // map. -1 means no room has a map.
                    for (int i = s._path.Length - 1; i >= 0; i--)
                        if (HasMap(s._path[i].Item1) || HasMap(s._path[i].Item2)) return i;
                    return -1;
                case CustomStageInfo custom:
                    if (custom._maps?.values == null) break;
                    for (int i = custom._maps.values.Length - 1; i >= 0; i--)
                        if (HasMap(custom._maps.values[i])) return i;
                    return -1;
                case SequentialStageInfo _:
                    return stage.maps != null ? stage.maps.Length - 1 : -1;
            }
            return -1;
        }

        /// <summary>Custom and sequential stages lay every room in every game.</summary>
        private static bool FixedRooms(IStageInfo stage) => stage != null && !(stage is StageInfo);

        /// <summary>
        /// The last room of the chapter's last stage is over when it has been quiet for
        /// the boss's minimum seconds after a fight (or the room stood long enough
        /// without one), or when its time cap has run out.
        /// </summary>
        private bool LastRoomOver(float now, LevelManager levels)
        {
            Chapter chapter = levels.currentChapter;
            IStageInfo stage = chapter.currentStage;
            // Only the last room of the chapter's last stage, and only while this copy is in the
            // room TrackRoom recorded.
            if (stage == null || _room == null || Map.Instance != _room
                || chapter.stages == null || chapter.stageIndex != chapter.stages.Length - 1
                || stage.pathIndex != LastRoom(stage)) return false;
            // This reads as (quiet for 20 s and (enemies were seen, or the room stood 15 s with
            // nothing to fight, otherwise 90 s)) or the time cap has run out.
            return RoomQuiet(now, BossMinSeconds)
                && (_sawEnemies || now - _roomSince > (NothingToFight(Map.Instance) ? SecondRunSeconds : BossMaxSeconds))
                || now - CapSince > RoomCap;
        }

        /// <summary>Five minutes for an ordinary room, and the boss's nine minutes.</summary>
        private float RoomCap => _hasBoss || _boss != null ? 540 : RoomCapSeconds;

        /// <summary>The boss's room and its enemies each get their own five minutes.</summary>
        private float CapSince => Mathf.Max(_roomSince, _bossRoomSince);

        private void BossRoute(float now, LevelManager levels)
        {
            Chapter chapter = levels.currentChapter;
            IStageInfo stage = chapter.currentStage;
            int last = LastRoom(stage);
            if (stage == null || last < 0 || _room == null || Map.Instance != _room) return;

            float age = now - _roomSince;
            if (_roomWithBoss != _room)
            {
                _roomWithBoss = _room;
                // Also in custom or sequential stage rooms.
                _hasBoss = Map.Instance.GetComponentsInChildren<Characters.Character>(true)
                    .Any(c => c.type == Characters.Character.Type.Boss);
            }

            // An "Out track" room with no living boss ends the run after a while.
            if (Map.Instance.name.Contains("Out track"))
            {
                if (!Map.Instance.GetComponentsInChildren<Characters.Character>().Any(c =>
                        c.type == Characters.Character.Type.Boss && c.health != null && !c.health.dead))
                {
                    // The first boss-less tick only starts the clock. The run ends after 75 s
                    // without a living boss.
                    if (_bosslessRoom != _room) { _bosslessRoom = _room; _bosslessSince = now; return; }
                    if (now - _bosslessSince > KillAllSeconds)
                        Done("the out-of-track chain is over (" + Map.Instance.name + ")");
                    return;
                }
            }
            _bosslessRoom = null;

            // Custom and sequential stages are walked one room after another. A random stage jumps
            // straight to its last room.
            int target = FixedRooms(stage) ? Mathf.Min(stage.pathIndex + 1, last) : last;
            // The first room of a run may jump to a chosen room instead.
            if (_fromRoom > 0 && _rooms <= 1 && chapter.stageIndex == 0 && stage.pathIndex < _fromRoom)
                target = Mathf.Min(_fromRoom, last);
            if (stage.pathIndex != last && !_hasBoss)
            {
                // Rooms before the last one, without a boss, are left after 8 s in the run's first
                // room and after 4 s otherwise.
                if (age < (_rooms <= 1 ? FirstRoomSeconds : StageEntrySeconds)) return;
                if (!_reportTried
                    && System.Environment.GetEnvironmentVariable("SKULINSIGHT_TEST_REPORT") == "1")
                {
                    _reportTried = true;
                    DamageInsight.Crash.BugReport.MakeForTest();
                }
                Plugin.Log.LogInfo("[CoopTest] autorun: to room " + target + " of " + chapter.type
                    + " stage " + chapter.stageIndex + " (its last: " + last + ")");
                CoopTrace.Write("autorun-room", CoopWorld.CurrentRoom(), -1, null,
                    "to room " + target + " of stage " + chapter.stageIndex + " (last " + last + ")");
                _killedAll = false;
                // Leave comes before Enter so that TrackRoom does not count the room being left a
                // second time.
                Leave();
                chapter.Enter(chapter.stageIndex, target);
                return;
            }
            // After 75 s in a room without a boss, the remaining ordinary enemies are killed once.
            // Bosses are left alone.
            if (!_killedAll && !_hasBoss && age > KillAllSeconds)
            {
                _killedAll = true;
                int killed = 0;
                foreach (Characters.Character c in Map.Instance.GetComponentsInChildren<Characters.Character>())
                {
                    if (c.health != null && !c.health.dead && c.type is Characters.Character.Type.TrashMob
                        or Characters.Character.Type.Named or Characters.Character.Type.Adventurer
                        or Characters.Character.Type.Summoned)
                    { c.health.Kill(); killed++; }
                }
                if (killed > 0) Plugin.Log.LogInfo("[CoopTest] autorun: " + killed + " enemies of the room killed");
            }

            // The room is left after 20 s of quiet with a boss, or 12 s without one. If no enemy
            // was seen, it is also kept until it has stood 15 s (nothing to fight) or 60 s. The
            // time cap leaves regardless.
            if (!RoomQuiet(now, _hasBoss ? BossMinSeconds : AfterFightSeconds)
                || (!_sawEnemies && age <= (NothingToFight(Map.Instance) ? SecondRunSeconds : 60f)))
            {
                if (now - CapSince < RoomCap) return;
            }
            if (stage.pathIndex != last)
            {
                Plugin.Log.LogInfo("[CoopTest] autorun: the boss room is over, to room " + target + " of "
                    + chapter.type + " stage " + chapter.stageIndex + " (its last: " + last + ")");
                CoopTrace.Write("autorun-room", CoopWorld.CurrentRoom(), -1, null,
                    "boss room over, to room " + target + " of stage " + chapter.stageIndex + " (last " + last + ")");
                _killedAll = false;
                Leave();
                chapter.Enter(chapter.stageIndex, target);
                return;
            }
            // The last room of the last stage is ended in Tick by LastRoomOver, not here.
            if (chapter.stageIndex + 1 >= chapter.stages.Length) return;   // the run's end
            Plugin.Log.LogInfo("[CoopTest] autorun: on to " + chapter.type + " stage " + (chapter.stageIndex + 1));
            CoopTrace.Write("autorun-room", CoopWorld.CurrentRoom(), -1, null,
                "on to stage " + (chapter.stageIndex + 1));
            Leave();
            chapter.Enter(chapter.stageIndex + 1, 0);
        }

        /// <summary>
        /// True when the map has nothing at all to fight: no enemy character, living or
        /// dead, active or not.
        /// </summary>
        private static bool NothingToFight(Map map) => map != null && !map
            .GetComponentsInChildren<Characters.Character>(true)
            .Any(c => c.type is Characters.Character.Type.TrashMob or Characters.Character.Type.Boss
                or Characters.Character.Type.Named or Characters.Character.Type.Adventurer);

        private void Leave()
        {
            _leaving = Map.Instance;
            _room = null;
        }

        // -----------------------------------------------------------------------
        // The final boss fight.
        // -----------------------------------------------------------------------

        /// <summary>
        /// Watches the boss of the room: once its introduction is over and it has fought
        /// for a while without showing new moves, its health is cut step by step; a
        /// guarded boss is waited for, and after too long its guards are killed. After
        /// the last step, or when the room's time is up, the boss is killed. A timed
        /// bomb is killed shortly after it appears.
        /// </summary>
        private void BossStep(float now)
        {
            Map map = Map.Instance;
            if (map != _bossMap)
            {
                _bossMap = map;
                _bossSince = now;
                _bossRoomSince = -1f;
                _bossStep = 0;
                _bossesDone = 0;
                WatchBoss(null);
            }
            if (map == null || _bossesDone >= MaxBossesPerRoom) return;
            // The current boss is kept while it is alive and active. Otherwise the first living,
            // active boss of the room is taken.
            Characters.Character boss = _boss != null && !_boss.health.dead && _boss.gameObject.activeInHierarchy
                ? _boss
                : map.GetComponentsInChildren<Characters.Character>().FirstOrDefault(c =>
                    c.type == Characters.Character.Type.Boss && c.health != null && !c.health.dead
                    && (c.@base == null || c.@base.gameObject.activeInHierarchy));
            if (boss == null) { _bossSince = now; return; }
            // A new boss counts the one before as done and starts its own timers. After three in
            // one room, the rest are left alone.
            if (boss != _boss)
            {
                if (_boss != null) _bossesDone++;
                WatchBoss(boss);
                _bossStep = 0;
                _bossBegan = false;
                _bossSince = _bossLastNew = now;
                _bossBlockedSince = -1f;
                _bossRoomSince = now;
                if (_bossesDone >= MaxBossesPerRoom) return;
            }
            if (_bossRoomSince < 0f) _bossRoomSince = now;
            // A step past the end marks a boss already killed. Nothing more is done until it falls
            // or another boss takes its place.
            if (_bossStep > BossHealthSteps.Length) return;     // killed, waiting for it to fall
            // A timed boss is killed shortly after it appears.
            if (boss.name.IndexOf("Bomb", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (System.Environment.GetEnvironmentVariable("SKULINSIGHT_TEST_BOMB") == "explode")
                    return;
                // Five seconds after the bomb appears, its guards are killed and then the bomb.
                if (now - _bossRoomSince < BombSeconds) return;
                _bossStep = BossHealthSteps.Length + 1;
                KillGuards(map, boss, CoopWorld.CurrentRoom(), CoopTrace.NameOf(boss));
                CoopTrace.Write("autorun-boss", CoopWorld.CurrentRoom(), -1, CoopTrace.NameOf(boss),
                    "killed (a timed bomb)");
                boss.health.Kill();
                return;
            }
            bool forced = now - _bossRoomSince > BossRoomSeconds;
            if (!_bossBegan)
            {
                // The fight begins once the letterbox is down and the boss, or another
                // enemy of the room, has left its cinematic.
                bool letter = Scenes.Scene<Scenes.GameBase>.instance?.uiManager?.letterBox is { } lb && lb.visible;
                _bossBegan = !letter && (!boss.cinematic.value
                    || map.GetComponentsInChildren<Characters.Character>().Any(c =>
                        c != boss && c.health != null && !c.health.dead && !c.cinematic.value
                        && c.type is Characters.Character.Type.TrashMob or Characters.Character.Type.Named
                            or Characters.Character.Type.Adventurer or Characters.Character.Type.Boss));
                // Until the fight begins, the fight timers restart each tick. Only the 480 s room
                // limit moves past a fight that never begins.
                if (!_bossBegan)
                {
                    _bossSince = _bossLastNew = now;
                    if (!forced) return;    // the room's own 480 s ends it regardless
                }
                else
                    CoopTrace.Write("autorun-boss", CoopWorld.CurrentRoom(), -1, CoopTrace.NameOf(boss), "fight began");
            }
            double fight = now - _bossSince;
            double quiet = now - Mathf.Max(_bossLastNew, _bossSince);
            // A step needs at least 20 s of fight, then either 25 s without a new move or 90 s of
            // fight. Example: if the last new move came at 5 s, the step comes at 30 s; if new
            // moves keep coming every 10 s, it waits until 90 s.
            if (!forced && (fight < BossMinSeconds
                || (quiet < BossQuietSeconds && fight < BossMaxSeconds))) return;
            uint room = CoopWorld.CurrentRoom();
            string name = CoopTrace.NameOf(boss);
            if (forced || _bossStep == BossHealthSteps.Length)
            {
                _bossStep = BossHealthSteps.Length + 1;
                Plugin.Log.LogInfo("[CoopTest] autorun: boss " + boss.name + " killed ("
                    + _bossMoves.Count + " different moves seen)");
                CoopTrace.Write("autorun-boss", room, -1, name,
                    forced ? "killed (the room's time is up)" : "killed", _bossMoves.Count);
                boss.health.Kill();
                return;
            }
            // Example with a maximum health of 1000: the steps cut it to 700, 400 and 150, then 0
            // to end the phase, then 500, 150 and 0 again, and the tick after the last step kills
            // it. A step whose target is above the current health only moves the index on.
            double limit = boss.health.maximumHealth * BossHealthSteps[_bossStep];
            bool blocked = boss.cinematic.value || boss.invulnerable.value;
            if (BossHealthSteps[_bossStep] > 0f)
            {
                // A guarded boss keeps its step index, and its fight timer restarts each tick.
                // After 120 s of being guarded its guards are killed, and the same step is tried
                // again.
                if (blocked)
                {
                    if (_bossBlockedSince < 0) _bossBlockedSince = now;
                    _bossSince = now;       // the seconds of a guarded phase do not add up
                    if (now - _bossBlockedSince < BossGuardSeconds) return;
                    _bossBlockedSince = -1f;
                    KillGuards(map, boss, room, name);
                    return;
                }
                _bossBlockedSince = -1f;
                _bossStep++;
                _bossSince = now;
                if (boss.health.currentHealth > limit)    // never heals back up
                {
                    boss.health.SetCurrentHealth(limit);
                    Plugin.Log.LogInfo("[CoopTest] autorun: boss " + boss.name + " health to "
                        + (BossHealthSteps[_bossStep - 1] * 100).ToString("0") + " % ("
                        + _bossMoves.Count + " different moves seen)");
                    CoopTrace.Write("autorun-boss", room, -1, name,
                        "health to " + (BossHealthSteps[_bossStep - 1] * 100).ToString("0") + " %",
                        _bossMoves.Count);
                }
                return;
            }
            // A step of 0 ends the phase; a guarded boss is waited for a little first.
            if (blocked)
            {
                if (_bossBlockedSince < 0) _bossBlockedSince = now;
                if (now - _bossBlockedSince < BossWaitSeconds) return;
            }
            _bossBlockedSince = -1f;
            _bossStep++;
            _bossSince = now;
            // Once the 10 s wait is over, the zero step counts as done even if the boss is still
            // guarded, so the next tick goes on to the following step.
            if (blocked)
            {
                // Still guarded: its guards go instead.
                KillGuards(map, boss, room, name);
                return;
            }
            Plugin.Log.LogInfo("[CoopTest] autorun: boss " + boss.name + " health to 0 (next phase; "
                + _bossMoves.Count + " different moves seen)");
            CoopTrace.Write("autorun-boss", room, -1, name, "health to 0", _bossMoves.Count);
            boss.health.SetCurrentHealth(0);
        }

        /// <summary>
        /// Kills every other living character of the room that is no trap, player,
        /// player's minion or part of a boss: the boss can't be hit, so its guards go.
        /// </summary>
        private void KillGuards(Map map, Characters.Character boss, uint room, string name)
        {
            int guards = 0;
            // Other bosses that are not parts of a boss are killed too.
            foreach (Characters.Character c in map.GetComponentsInChildren<Characters.Character>())
                if (c != boss && c.health != null && !c.health.dead
                    && c.type is not (Characters.Character.Type.Player
                        or Characters.Character.Type.PlayerMinion or Characters.Character.Type.Trap)
                    && !EnemySync.IsBossPart(c))   // another boss's own parts are not guards
                { c.health.Kill(); guards++; }
            Plugin.Log.LogInfo("[CoopTest] autorun: boss " + boss.name + " can't be hit, " + guards
                + " others of the room killed (next phase; " + _bossMoves.Count + " different moves seen)");
            CoopTrace.Write("autorun-boss", room, -1, name, "guards killed", guards);
        }

        private void WatchBoss(Characters.Character boss)
        {
            // The same delegate instances must be removed before their references are dropped.
            // Otherwise the old boss and its parts would still write into _bossMoves.
            if (_boss != null && _bossWatch != null) _boss.onStartMotion -= _bossWatch;
            foreach ((Characters.Character c, Characters.Character.OnStartMotionDelegate watch) in _bossParts)
                if (c != null) c.onStartMotion -= watch;
            _bossParts.Clear();
            _boss = boss;
            _bossWatch = null;
            _bossMoves.Clear();
            if (boss == null) return;
            _bossWatch = (motion, speed) =>
            {
                if (motion?.action != null)
                {
                    string path = RemoteAvatar.PathOf(motion.action.transform, boss.transform);
                    if (_bossMoves.Add(path)) _bossLastNew = Time.unscaledTime;
                }
            };
            boss.onStartMotion += _bossWatch;
            // Other characters of the room with a boss type count as parts of the boss;
            // their moves are watched too.
            Map map = Map.Instance;
            if (map != null)
                foreach (Characters.Character other in map.GetComponentsInChildren<Characters.Character>(true))
                    if (other != boss && other.type == Characters.Character.Type.Boss)
                    {
                        Characters.Character part = other;
                        Characters.Character.OnStartMotionDelegate watch = (motion, speed) =>
                        {
                            if (motion?.action != null
                                && _bossMoves.Add(part.name + ":" + RemoteAvatar.PathOf(
                                    motion.action.transform, part.transform)))
                                _bossLastNew = Time.unscaledTime;
                        };
                        other.onStartMotion += watch;
                        _bossParts.Add((other, watch));
                    }

            // The boss's known attacks, once per fight.
            WriteKnownAttacks(boss);
        }

        /// <summary>
        /// Traces the boss's known attacks, once per fight: each attack with the
        /// distinct paths of its steps' action objects below the boss.
        /// </summary>
        private static void WriteKnownAttacks(Characters.Character boss)
        {
            // Runs only when tracing is on. A failure to read the attack list is logged, not
            // thrown.
            if (!CoopTrace.On) return;
            try
            {
                DamageInsight.Codex.AttackGraph graph = DamageInsight.Codex.BossAttacks.Of(boss);
                uint room = CoopWorld.CurrentRoom();
                string name = CoopTrace.NameOf(boss);
                foreach (DamageInsight.Codex.AttackGraph.Attack attack
                         in DamageInsight.Codex.BossAttacks.Shown(graph))
                {
                    List<string> paths = attack.Steps.OfType<Characters.Actions.Action>()
                        .Select(a => RemoteAvatar.PathOf(a.transform, boss.transform))
                        .Distinct().ToList();
                    // Attacks with no action steps are not written.
                    if (paths.Count > 0)
                        CoopTrace.Write("boss-attack", room, -1, name,
                            attack.Label + "=" + string.Join("|", paths));
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[CoopTest] autorun: the attack list of " + boss.name
                    + " could not be read: " + e.Message);
            }
        }

        private IEnumerator CLeaveCastle(LevelManager levels, Chapter.Type chapter)
        {
            // _starting makes Tick skip the host's work during the fade, so this coroutine is
            // started only once.
            _starting = true;
            _runs++;
            Plugin.Log.LogInfo("[CoopTest] autorun: the host leaves the castle"
                + (_runs > 1 ? " again (run " + _runs + ")" : ""));
            // A second run gets its own line in the trace.
            if (_runs > 1)
                CoopTrace.Write("autorun-room", CoopWorld.CurrentRoom(), -1, null,
                    "back in the castle, run " + _runs + " starts");
            yield return Singleton<Service>.Instance.fadeInOut.CFadeOut();
            // The dark mirror chapters start at the chosen level.
            if (_dmLevel >= 0 && (int)chapter >= (int)Chapter.Type.HardmodeChapter1
                && (int)chapter <= (int)Chapter.Type.HardmodeTrueEnding)
            {
                // Set before the load, only for the dark chapters and only when a level of 0 or
                // more was chosen.
                Data.GameData.HardmodeProgress.hardmodeLevel = _dmLevel;
                CoopTrace.Write("autorun-dm-level", 0, -1, null, _dmLevel.ToString());
            }
            levels.Load(chapter);
            _starting = false;
            _castleSince = -1f;
        }
    }
}
