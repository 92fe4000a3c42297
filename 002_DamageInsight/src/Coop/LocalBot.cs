/*
 * Drives the local player's character during a co-op test each time Tick is called. Tick reads the
 * player and lets Kit load and equip skulls; then, in order of priority, it finishes a flight,
 * runs the cannon test, runs the full sweep, or plays the free fight loop against the prey that
 * Prey picks. Reach and Cannon set _flyTo, and Fly consumes it on later ticks. Kit, PickSkulls,
 * FullSweep and EndTurn share _kitState, _playlist and _playIndex, so setting _kitState back to 0
 * makes the next Kit call load the next pair. The static Active flag, set by the constructor and
 * cleared by Stop, decides whether the Harmony postfix shortens NPC conversation waits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Characters;
using DamageInsight.Coop.Testing;
using GameResources;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Plays the local player's character for a co-op test. It walks, jumps, dashes, attacks and uses
    /// skills against the nearest enemy in the map, gives that enemy statuses, equips the skulls it was
    /// asked for, can sweep through the game's skull list pair by pair, flies to prey it cannot reach
    /// and, while it is active, lets NPC conversations go on without a key press.
    /// </summary>
    internal sealed class LocalBot
    {
        /// <summary>
        /// Seeded only from the constructor's seed, so the bot's movement and attack timings repeat
        /// for the same seed.
        /// </summary>
        private readonly System.Random _random;
        /// <summary>
        /// Each of these holds an unscaled-time moment, in seconds, before which that kind of
        /// decision is not made again.
        /// </summary>
        private float _nextTurn;
        private float _nextJump;
        private float _nextMove;
        private float _nextLook;
        /// <summary>
        /// The current target, cached by Prey until _nextLook or until it dies or disappears.
        /// </summary>
        private Character _prey;

        /// <summary>
        /// The skulls to carry: comma-separated skull names, "random", or a "sweep"/"sweepall" list
        /// with an optional half and starting pair ("sweep:1:4").
        /// </summary>
        private readonly string _skulls;
        /// <summary>
        /// Pending asset loads for the chosen skulls; Kit fills this in state 0 and empties it
        /// after equipping in state 1.
        /// </summary>
        private readonly List<GameResources.WeaponRequest> _kitRequests = new List<GameResources.WeaponRequest>();
        /// <summary>
        /// State 2 is where the plain sweep and the full sweep do their work; either one sets the
        /// state back to 0 to load the next pair.
        /// </summary>
        private int _kitState; // 0 ask, 1 asking, 2 changed
        private float _nextSwap;
        private float _nextGauge;
        private float _nextStatus;
        private int _statusIndex;

        /// <summary>
        /// Pair time comes from summing frame deltas capped at 0.1 s, so a long hitch adds at most
        /// 0.1 s instead of its full length.
        /// </summary>
        private float _pairTime;
        private float _nextSkills;
        private bool _sweepDone;
        /// <summary>
        /// The plain sweep gives each pair this many seconds of accumulated pair time before it
        /// moves on.
        /// </summary>
        public const float PairSeconds = 70f;

        /// <summary>
        /// Seeded with the seed and Environment.TickCount, so "random" skull picks differ from run
        /// to run even with the same seed.
        /// </summary>
        private readonly System.Random _kitRandom;

        /// <summary>The skulls of a sweep in order, taken two at a time from _playIndex.</summary>
        private List<string> _playlist;
        /// <summary>
        /// Index in _playlist of the first skull of the current pair; the logs show it as pair
        /// _playIndex / 2 + 1.
        /// </summary>
        private int _playIndex;

        /// <summary>The full sweep's plan, or null.</summary>
        private readonly FullSweepPlan _full;

        /// <summary>
        /// FlySpeed is in world units per unscaled second; after FlySeconds, Fly stops moving and
        /// teleports to the target.
        /// </summary>
        private const float FlySpeed = 18f, FlySeconds = 10f;
        /// <summary>
        /// True when the prey is an inactive boss taken as a fallback, so the cache is kept even
        /// though its object is not active.
        /// </summary>
        private bool _preyHidden;
        /// <summary>
        /// A value here means a flight is in progress, and Fly takes over the whole tick until the
        /// flight ends.
        /// </summary>
        private Vector2? _flyTo;
        private Character _flyPrey;
        private float _flySince;
        /// <summary>
        /// +1 walks right, -1 walks left.
        /// </summary>
        private int _direction = 1;

        /// <summary>
        /// The statuses are handed out in this order, wrapping around; Wound appears twice, so it
        /// comes up twice in every six statuses.
        /// </summary>
        private static readonly CharacterStatus.Kind[] StatusRound =
        {
            CharacterStatus.Kind.Burn, CharacterStatus.Kind.Poison, CharacterStatus.Kind.Wound,
            CharacterStatus.Kind.Wound, CharacterStatus.Kind.Stun, CharacterStatus.Kind.Freeze,
        };

        /// <summary>
        /// While the bot is active, an NPC conversation's wait for input ends by itself after 1.5 s.
        /// </summary>
        [HarmonyPatch(typeof(global::UI.NpcConversation), "CWaitInput")]
        public static class BotTalks
        {
            /// <summary>
            /// Replaces the coroutine that CWaitInput returned with Wait when the bot is active, so
            /// the original wait for input never runs.
            /// </summary>
            private static void Postfix(ref IEnumerator __result)
            {
                if (Active) __result = Wait();
            }

            private static IEnumerator Wait()
            {
                // Unscaled time keeps the 1.5 s wait going even while the game's time scale is
                // zero.
                float until = Time.unscaledTime + 1.5f;
                while (Time.unscaledTime < until) yield return null;
            }
        }
        /// <summary>
        /// Platforms already visited, kept across maps, so Cannon sends the bot to each platform
        /// only once for the bot's lifetime.
        /// </summary>
        private readonly HashSet<Level.Traps.PlatformInvoker> _cannonsUsed = new HashSet<Level.Traps.PlatformInvoker>();
        /// <summary>
        /// The map whose platforms are being visited and the moment it was first seen; Cannon waits
        /// four seconds after a map change.
        /// </summary>
        private Level.Map _cannonMap;
        private float _cannonMapSince;
        private float _nextCannonLook;
        /// <summary>
        /// Read once when the type is first used; only the exact value "1" turns the cannon test
        /// on.
        /// </summary>
        private static readonly bool CannonTest = Environment.GetEnvironmentVariable("SKULINSIGHT_TEST_CANNON") == "1";

        public LocalBot(int seed, string skulls = null)
        {
            _random = new System.Random(seed);
            // Unlike _random, this mixes in Environment.TickCount, so only skull picks vary
            // between runs.
            _kitRandom = new System.Random(seed * 7919 + Environment.TickCount);
            _skulls = skulls;
            _full = FullSweepPlan.Parse(skulls);
            // An even seed starts the status round at Burn and an odd seed starts it at index 3,
            // Wound, so bots whose seeds differ in parity begin on different statuses.
            _statusIndex = (seed & 1) * 3;
            // Active is static, so it covers every instance; the conversation patch reads it.
            Active = true;
        }

        /// <summary>Ends the bot: NPC conversations wait for a key again and revives need the key.</summary>
        public void Stop() => Active = false;

        /// <summary>
        /// Does nothing when there is no player or movement, or while player input is blocked. Kit
        /// runs before Fly, so loading and equipping keep going during a flight.
        /// </summary>
        public void Tick()
        {
            Character player = Singleton<Service>.Instance?.levelManager?.player;
            if (player == null || player.movement == null || Characters.Controllers.PlayerInput.blocked.value) return;
            float now = Time.unscaledTime;
            Kit(player, now);
            if (Fly(player, now)) return;
            // Cannon starts a flight that Fly carries out on later ticks; once the flight ends,
            // Holding keeps the bot idle until _holdUntil.
            if (Cannon(now) || Holding(now)) return;
            // The full sweep runs its own scripted turn instead of the random fight loop below.
            if (_full != null)
            {
                FullSweep(player, now);
                return;
            }

            Character prey = Prey(player, now);
            // Reach may set _flyTo here; Fly acts on it at the start of the next tick.
            Reach(player, prey, now);
            bool close = false;
            bool walk = true;
            if (prey != null)
            {
                // Beyond 1.2 units horizontally the bot walks toward the prey; within that it
                // stands and faces it. Under 3 units counts as close. For example, dx = 2 walks
                // right and also counts as close.
                float dx = prey.transform.position.x - player.transform.position.x;
                close = Mathf.Abs(dx) < 3f;
                if (Mathf.Abs(dx) > 1.2f)
                {
                    _direction = dx > 0f ? 1 : -1;
                }
                else
                {
                    walk = false;
                    player.ForceToLookAt(dx >= 0f ? Character.LookingDirection.Right : Character.LookingDirection.Left);
                }
            }
            else if (now >= _nextTurn)
            {
                // With no prey, the bot patrols by reversing direction every 1.5 to 3.5 s.
                _direction = -_direction;
                _nextTurn = now + Between(1.5f, 3.5f);
            }

            if (walk) player.movement.MoveHorizontal(_direction > 0 ? Vector2.right : Vector2.left);

            if (now >= _nextJump)
            {
                _nextJump = now + Between(1f, 2.5f);
                // Jumps when there is no prey, when the prey is more than 1.5 units higher, or
                // otherwise on a 30% roll.
                if (prey == null || prey.transform.position.y > player.transform.position.y + 1.5f || _random.NextDouble() < 0.3)
                    Try(player, Characters.Actions.Action.Type.Jump);
            }

            if (now >= _nextMove)
            {
                // Close in, the bot acts every 0.25 to 0.6 s and picks a basic attack on 80% of
                // rolls or a skill otherwise. Farther out, it acts every 0.6 to 1.4 s and splits
                // 60% basic attack, 20% dash, 20% skill; for example, roll 0.7 is a dash.
                _nextMove = now + (close ? Between(0.25f, 0.6f) : Between(0.6f, 1.4f));
                double roll = _random.NextDouble();
                if (close)
                    Try(player, roll < 0.8 ? Characters.Actions.Action.Type.BasicAttack : Characters.Actions.Action.Type.Skill);
                else
                    Try(player, roll < 0.6 ? Characters.Actions.Action.Type.BasicAttack
                        : roll < 0.8 ? Characters.Actions.Action.Type.Dash : Characters.Actions.Action.Type.Skill);
            }

            // Statuses are given only at close range, at most once every 2.5 to 4 s.
            if (close && now >= _nextStatus)
            {
                _nextStatus = now + Between(2.5f, 4f);
                GiveStatus(player, prey);
            }
        }

        private void GiveStatus(Character player, Character prey)
        {
            // An enemy in a cinematic or invulnerable is skipped before _statusIndex moves, so the
            // next status in the round waits for a target that can take it.
            if (prey == null || prey.status == null || prey.cinematic.value || prey.invulnerable.value) return;
            CharacterStatus.Kind kind = StatusRound[_statusIndex++ % StatusRound.Length];
            // The trace records whether GiveStatus accepted the status or refused it.
            CoopTrace.Write(player.GiveStatus(prey, new CharacterStatus.ApplyInfo(kind)) ? "bot-status" : "bot-status-refused",
                EnemySync.TraceRoom, EnemySync.TraceIdOf(prey), CoopTrace.NameOf(prey), kind.ToString());
        }

        /// <summary>
        /// The nearest living enemy in the map, looked up twice a second. An enemy in a cinematic, or a
        /// boss that is not yet shown, is taken only when no ordinary enemy is in range.
        /// </summary>
        private Character Prey(Character player, float now)
        {
            // The cache stays valid while the prey is alive and either active or a hidden-boss
            // fallback, and only until _nextLook; otherwise a new search runs.
            if (_prey != null && _prey.health != null && !_prey.health.dead
                && (_preyHidden || _prey.gameObject.activeInHierarchy) && now < _nextLook)
                return _prey;

            _preyHidden = false;
            _nextLook = now + 0.5f;
            _prey = null;
            Level.Map map = Level.Map.Instance;
            if (map == null) return null;

            Vector2 at = player.transform.position;
            float best = float.MaxValue;
            Character fallback = null;
            double fallbackWeight = -1d;
            bool fallbackHidden = false;
            foreach (Character character in map.GetComponentsInChildren<Character>(true))
            {
                if (character.health == null || character.health.dead) continue;
                if (character.type != Character.Type.TrashMob && character.type != Character.Type.Named
                    && character.type != Character.Type.Adventurer && character.type != Character.Type.Boss) continue;

                Vector2 position = character.transform.position;
                // Vertical distance counts twice. For example, an enemy 10 units to the side and 5
                // units up scores 10 + 2 × 5 = 20, well inside the 60 range.
                float distance = Mathf.Abs(position.x - at.x) + 2f * Mathf.Abs(position.y - at.y);
                bool boss = character.type == Character.Type.Boss;
                // An inactive boss becomes the fallback only while no cinematic candidate has been
                // found (weight still -1), and any later cinematic candidate replaces it.
                if (!character.gameObject.activeInHierarchy)
                {
                    if (boss && fallbackWeight < 0d)
                    {
                        fallback = character;
                        fallbackHidden = true;
                    }
                }
                else if (character.cinematic.value)
                {
                    // A boss in a cinematic gets 1e9 added, so it outweighs any non-boss; among
                    // equals, higher maximum health wins. Non-boss cinematic enemies count only
                    // within range 60.
                    double weight = (boss ? 1e9 : 0d) + character.health.maximumHealth;
                    if ((boss || distance <= 60f) && weight > fallbackWeight)
                    {
                        fallbackWeight = weight;
                        fallback = character;
                        fallbackHidden = false;
                    }
                }
                else if (distance <= 60f && distance < best)
                {
                    best = distance;
                    _prey = character;
                }
            }

            // An ordinary in-range enemy always wins; the fallback is used only when there is
            // none.
            if (_prey == null)
            {
                _prey = fallback;
                _preyHidden = fallback != null && fallbackHidden;
            }
            return _prey;
        }

        /// <summary>
        /// Picks the skulls, loads them and equips them; then, between pairs of a sweep, runs the
        /// skills and moves on to the next pair, and now and then swaps skulls and fills the gauge.
        /// </summary>
        private void Kit(Character player, float now)
        {
            Characters.Player.WeaponInventory inventory = player.playerComponents?.inventory?.weapon;
            // A bot created without skulls never touches the inventory.
            if (_skulls == null || inventory == null) return;

            if (_kitState == 0)
            {
                Level.LevelManager levels = Singleton<Service>.Instance?.levelManager;
                GearResource resource = GearResource.instance;
                // Waits until a chapter other than the Castle is loaded, a map exists and the gear
                // list is available.
                if (levels?.currentChapter == null || levels.currentChapter.type == Level.Chapter.Type.Castle
                    || Level.Map.Instance == null || resource?.weapons == null) return;
                // Moves to state 1 before the requests are issued, so this block runs once per
                // pair even if some names fail.
                _kitState = 1;
                foreach (string name in PickSkulls(resource))
                {
                    // Names are matched exactly. An unknown name is logged and skipped, so fewer
                    // than two skulls may be loaded.
                    WeaponReference reference = resource.weapons.FirstOrDefault(r => r != null && r.name == name);
                    if (reference == null)
                        Plugin.Log.LogWarning("[CoopTest] bot: no skull named " + name + " in this game");
                    else
                        _kitRequests.Add(reference.LoadAsync());
                }
                return;
            }

            if (_kitState == 1)
            {
                // Waits until every load request has finished.
                if (_kitRequests.Any(r => !r.isDone)) return;
                _kitState = 2;
                List<string> names = new List<string>();
                // Request i goes into inventory slot i, up to the number of slots. A null weapon
                // from the level manager leaves that slot as it was.
                for (int i = 0; i < _kitRequests.Count && i < inventory.weapons.Length; i++)
                {
                    Characters.Gear.Weapons.Weapon weapon = Singleton<Service>.Instance.levelManager.DropWeapon(_kitRequests[i], player.transform.position);
                    if (weapon == null) continue;
                    inventory.ForceEquipAt(weapon, i);
                    names.Add(Loadout.GearName(weapon.name));
                }
                _kitRequests.Clear();
                // New skulls reset the swap and gauge timers, the pair clock and the skill
                // rotation, which is keyed by weapon and would otherwise point at the old skulls.
                _nextSwap = now + Between(6f, 10f);
                _nextGauge = now + Between(8f, 12f);
                _pairTime = 0f;
                _nextSkills = now + 2f;
                _skillRounds.Clear();
                _skillsToUse.Clear();
                Plugin.Log.LogInfo("[CoopTest] bot skulls: " + string.Join(", ", names)
                    + (_playlist != null ? string.Format(" (sweep: pair {0} of {1})", _playIndex / 2 + 1, (_playlist.Count + 1) / 2) : ""));
                CoopTrace.Write("bot-skulls", EnemySync.TraceRoom, -1, null, string.Join(",", names), _playlist != null ? _playIndex / 2 : 0);
                return;
            }

            // The full sweep does its own skills, swaps and gauge work inside its turn, so Kit
            // stops here for it.
            if (_full != null) return;

            if (_playlist != null)
            {
                Skills(player, inventory, now);
                _pairTime += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                // Moves on only when another pair starts after this one and never during the
                // Castle chapter. Setting _kitState to 0 makes the next Kit call load the pair.
                // For example, with 5 skulls at index 2, 4 < 5 moves to index 4, a pair of one
                // skull.
                if (_pairTime >= PairSeconds && _playIndex + 2 < _playlist.Count && Level.Map.Instance != null)
                {
                    Service service = Singleton<Service>.Instance;
                    if (service == null || service.levelManager?.currentChapter?.type != Level.Chapter.Type.Castle)
                    {
                        _playIndex += 2;
                        _pairTime = 0f;
                        // Ends any polymorph and cancels the running action before the inventory
                        // is replaced.
                        if (inventory.polymorphWeapon != null) inventory.Unpolymorph();
                        player.CancelAction();
                        _kitState = 0;
                        return;
                    }
                }
                // The done message is written once, guarded by _sweepDone; the bot keeps playing
                // the current pair afterwards.
                if (_pairTime >= PairSeconds && !_sweepDone)
                {
                    _sweepDone = true;
                    Plugin.Log.LogInfo("[CoopTest] bot: the skull sweep is through its list");
                    CoopTrace.Write("bot-sweep-done", EnemySync.TraceRoom, -1, null, null, _playlist.Count);
                }
            }

            if (now >= _nextSwap)
            {
                _nextSwap = now + Between(9f, 16f);
                // Swaps only when at least two slots hold a weapon.
                if (inventory.weapons.Count(w => w != null) > 1 && inventory.NextWeapon(false))
                    CoopTrace.Write("bot-swap", EnemySync.TraceRoom, -1, null, Loadout.GearName(inventory.current.name));
            }

            if (now >= _nextGauge)
            {
                _nextGauge = now + Between(12f, 20f);
                Characters.Gear.Weapons.Weapon weapon = inventory.polymorphOrCurrent;
                // Fills only a ValueGauge that is not already full.
                if (weapon != null && weapon.gauge is Characters.Gear.Weapons.Gauges.ValueGauge gauge && !gauge.isMax())
                {
                    gauge.FillUp();
                    CoopTrace.Write("bot-gauge", EnemySync.TraceRoom, -1, null, Loadout.GearName(weapon.name));
                }
            }
        }

        /// <summary>
        /// Starts the current skills one by one; every five seconds, once they are used, sets the next
        /// round of the weapon's skills so that all of them come up in turn.
        /// </summary>
        private void Skills(Character player, Characters.Player.WeaponInventory inventory, float now)
        {
            Characters.Gear.Weapons.Weapon weapon = inventory.current;
            // Does nothing while a polymorph is active, because its skills are not the weapon's.
            if (weapon == null || inventory.polymorphWeapon != null || weapon.skills == null || weapon.currentSkills == null) return;

            // Walks backwards so RemoveAt does not shift entries not yet visited. Skills no longer
            // equipped are dropped, and at most one skill starts per call.
            for (int i = _skillsToUse.Count - 1; i >= 0; i--)
            {
                Characters.Gear.Weapons.SkillInfo skill = _skillsToUse[i];
                if (skill == null || !weapon.currentSkills.Contains(skill))
                {
                    _skillsToUse.RemoveAt(i);
                }
                else if (skill.action != null && skill.action.gameObject.activeInHierarchy && skill.action.TryStart())
                {
                    _skillsToUse.RemoveAt(i);
                    CoopTrace.Write("bot-skill", EnemySync.TraceRoom, -1, Loadout.GearName(weapon.name), skill.key);
                    return;
                }
            }

            // A new round comes at most every 5 s. While skills are still queued, it waits up to 6
            // s more, then replaces them anyway.
            if (now < _nextSkills || (_skillsToUse.Count > 0 && now < _nextSkills + 6f)) return;
            _nextSkills = now + 5f;

            List<Characters.Gear.Weapons.SkillInfo> pool = weapon.skills.Where(k => k != null && !k.hasAlways).ToList();
            int slots = weapon.currentSkills.Count(k => k != null && !k.hasAlways);
            if (pool.Count == 0 || slots == 0) return;

            // Each weapon keeps its own round counter, starting at 0.
            _skillRounds.TryGetValue(weapon, out int round);
            _skillRounds[weapon] = round + 1;
            string[] keys = new string[slots];
            // Rotates through the pool. For example, with 5 skills and 2 slots: round 0 gives 0,1;
            // round 1 gives 2,3; round 2 gives 4,0. So every skill comes up within three rounds.
            for (int i = 0; i < slots; i++) keys[i] = pool[(round * slots + i) % pool.Count].key;
            // Skills are rewritten only when the pool is larger than the slots; otherwise the
            // equipped skills already are the whole pool.
            if (pool.Count > slots)
            {
                weapon.UnapplyAllSkillChanges();
                weapon.SetSkills(keys, false);
                weapon.ApplyAllSkillChanges();
            }
            _skillsToUse.Clear();
            // The queue holds all equipped skills, including always-on ones, for the loop above to
            // start.
            _skillsToUse.AddRange(weapon.currentSkills.Where(k => k != null));
        }

        private List<string> PickSkulls(GearResource resource)
        {
            if (_full != null)
            {
                // The full-sweep playlist is built once; later calls only take the next pair from
                // it.
                if (_playlist == null)
                {
                    List<string> all = SweepNames(resource, true);
                    _playlist = _full.Playlist(all);
                    // Clamps the starting pair to the end of the list. For example, 9 skulls with
                    // FirstPair 10 gives min(20, 7) = 7, so the sweep starts on the last skull
                    // alone.
                    _playIndex = Math.Min(_full.FirstPair * 2, Math.Max(0, _playlist.Count - 2));
                    Plugin.Log.LogInfo(string.Format("[CoopTest] bot: full skull sweep, half {0}: {1} of {2} skulls, ", _full.Half, _playlist.Count, all.Count)
                        + string.Format("from pair {0}, turns of {1:0} s", _playIndex / 2 + 1, _full.SlotSeconds));
                    CoopTrace.Write("bot-fullsweep", EnemySync.TraceRoom, -1, null, string.Join(",", _playlist), _playIndex / 2);
                }
                // Returns the two skulls at _playIndex, or one at an odd end.
                return _playlist.Skip(_playIndex).Take(2).ToList();
            }

            // Splits on commas, trims each name and drops empty entries.
            List<string> names = _skulls.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
            if (names.Count > 0 && names[0].StartsWith("sweep", StringComparison.OrdinalIgnoreCase))
            {
                if (_playlist == null)
                {
                    string[] parts = names[0].Split(':');
                    // For example, "sweep:1:4" takes half 1, the skulls at odd indexes, and pair
                    // 4, so the sweep starts at playlist index 8, shown as pair 5.
                    int half = parts.Length > 1 && int.TryParse(parts[1], out int parity) ? parity & 1 : 0;
                    int firstPair = parts.Length > 2 && int.TryParse(parts[2], out int pair) ? Math.Max(0, pair) : 0;
                    // Only the exact first part "sweepall" adds the numbered forms; any other text
                    // starting with "sweep" uses base skulls only.
                    List<string> all = SweepNames(resource, parts[0].Equals("sweepall", StringComparison.OrdinalIgnoreCase));
                    // Keeps every other skull, so two bots given halves 0 and 1 cover the list
                    // between them.
                    _playlist = all.Where((n, i) => i % 2 == half).ToList();
                    _playIndex = Math.Min(firstPair * 2, Math.Max(0, _playlist.Count - 2));
                    Plugin.Log.LogInfo(string.Format("[CoopTest] bot: skull sweep, half {0}: {1} of {2} skulls, from pair {3}",
                        half, _playlist.Count, all.Count, _playIndex / 2 + 1));
                    CoopTrace.Write("bot-sweep", EnemySync.TraceRoom, -1, null, string.Join(",", _playlist), _playIndex / 2);
                }
                return _playlist.Skip(_playIndex).Take(2).ToList();
            }

            // Explicit names: the first two are used and the rest are ignored.
            if (names.Count > 0 && !names[0].Equals("random", StringComparison.OrdinalIgnoreCase))
                return names.Take(2).ToList();

            // "random", or an empty list, picks two different entries from the obtainable skulls
            // using _kitRandom.
            List<string> pool = resource.weapons
                .Where(r => r != null && r.obtainable && !string.IsNullOrEmpty(r.name))
                .Select(r => r.name)
                .ToList();
            names.Clear();
            while (names.Count < 2 && pool.Count > 0)
            {
                int pick = _kitRandom.Next(pool.Count);
                names.Add(pool[pick]);
                pool.RemoveAt(pick);
            }
            return names;
        }

        /// <summary>
        /// The obtainable skulls in ordinal order; with forms, also each "_2".."_4" form of one of them.
        /// </summary>
        private static List<string> SweepNames(GearResource resource, bool forms)
        {
            // Base names come only from obtainable skulls with a non-empty name, each name once.
            List<string> bases = resource.weapons
                .Where(r => r != null && r.obtainable && !string.IsNullOrEmpty(r.name))
                .Select(r => r.name)
                .Distinct()
                .ToList();
            List<string> names = bases.ToList();
            if (forms)
            {
                // A name qualifies as a form when it ends in "_2", "_3" or "_4" and the part
                // before that is a known base; for example "X_3" qualifies only if "X" does. The
                // form itself need not be obtainable.
                HashSet<string> known = new HashSet<string>(bases, StringComparer.Ordinal);
                names.AddRange(resource.weapons.Where(r =>
                {
                    if (r == null || string.IsNullOrEmpty(r.name) || r.name.Length <= 2 || r.name[r.name.Length - 2] != '_') return false;
                    char form = r.name[r.name.Length - 1];
                    return form >= '2' && form <= '4' && known.Contains(r.name.Substring(0, r.name.Length - 2));
                }).Select(r => r.name));
            }
            // Ordinal sorting gives the same order on every machine with the same skull list,
            // which the half split and pair indexes depend on.
            return names.Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Once the prey has been out of reach for six seconds, sets the bot to fly to a spot beside it.
        /// </summary>
        private void Reach(Character player, Character prey, float now)
        {
            // _farSince is -1 while the prey is reachable or absent; otherwise it is the moment
            // the prey went out of reach.
            if (prey == null)
            {
                _farSince = -1f;
                return;
            }

            Vector2 gap = (Vector2)prey.transform.position - (Vector2)player.transform.position;
            // Reachable means less than 4 units vertically and less than 30 horizontally.
            if (Mathf.Abs(gap.y) < 4f && Mathf.Abs(gap.x) < 30f)
            {
                _farSince = -1f;
                return;
            }

            if (_farSince < 0f)
            {
                _farSince = now;
                return;
            }

            // Six seconds out of reach before flying; the timer resets, so another flight needs
            // six more seconds.
            if (now - _farSince < 6f) return;
            _farSince = -1f;
            if (player.movement?.controller == null) return;
            // Aims 1.5 units short of the prey on the side the bot is walking from, and 1 unit
            // above it.
            _flyTo = (Vector2)prey.transform.position + new Vector2(_direction > 0 ? -1.5f : 1.5f, 1f);
            _flyPrey = prey;
            _flySince = now;
        }

        /// <summary>
        /// With the cannon test on, sends the bot to each CannonJump platform of the map that it has not
        /// used yet, and reports whether it did so this tick.
        /// </summary>
        private bool Cannon(float now)
        {
            // Looks for platforms at most twice a second, and only when the cannon test is on.
            if (!CannonTest || now < _nextCannonLook || Level.Map.Instance == null) return false;
            _nextCannonLook = now + 0.5f;
            if (Level.Map.Instance != _cannonMap)
            {
                _cannonMap = Level.Map.Instance;
                _cannonMapSince = now;
            }
            // Gives a newly entered map four seconds before any platform is used.
            if (now - _cannonMapSince < 4f) return false;
            foreach (Level.Traps.PlatformInvoker platform in _cannonMap.GetComponentsInChildren<Level.Traps.PlatformInvoker>())
            {
                Transform pillar = platform != null ? platform.transform.parent : null;
                // Takes platforms whose parent's name starts with "CannonJump", that have not been
                // used and have a platform collider.
                if (pillar == null || !pillar.name.StartsWith("CannonJump") || _cannonsUsed.Contains(platform) || platform._platformCollider == null) continue;
                _cannonsUsed.Add(platform);
                Bounds plat = platform._platformCollider.bounds;
                float stand = plat.center.x;
                // A guest stands beside the platform, inside its Range trigger, where there is room.
                Collider2D trigger = pillar.Find("Range")?.GetComponent<Collider2D>();
                // On a guest, the bot stands beside the platform inside its Range trigger when
                // there is room. For example, a platform starting at x 10 and a trigger starting
                // at x 8 give 9.6 > 8.3, so stand = max(8.3, 9) = 9. With room on neither side, it
                // stands on the platform.
                bool remote = CoopWorld.Current?.IsHost == false && trigger != null;
                if (remote)
                {
                    Bounds trig = trigger.bounds;
                    if (plat.min.x - 0.4f > trig.min.x + 0.3f)
                        stand = Mathf.Max(trig.min.x + 0.3f, plat.min.x - 1f);
                    else if (plat.max.x + 0.4f < trig.max.x - 0.3f)
                        stand = Mathf.Min(trig.max.x - 0.3f, plat.max.x + 1f);
                    else
                        remote = false;
                }
                // Targets half a unit above the platform's top.
                _flyTo = new Vector2(stand, plat.max.y + 0.5f);
                _flyPrey = null;
                _flySince = now;
                // Holds for the longest possible flight plus 4 s, so the bot stays put on the
                // platform after landing.
                _holdUntil = now + FlySeconds + 4f;
                CoopTrace.Write("bot-cannon", CoopWorld.CurrentRoom(), -1, pillar.name,
                    _cannonMap.name + (remote ? ", beside the platform" : ", on the platform"));
                return true;
            }
            return false;
        }

        private float _holdUntil;

        private bool Holding(float now)
        {
            // Holds only once the flight has ended, so Fly still runs during it.
            return CannonTest && now < _holdUntil && !_flyTo.HasValue;
        }

        /// <summary>
        /// Moves the bot toward _flyTo, vertically first, and once it arrives or the time is up puts it
        /// down there by teleport. Returns whether it is still flying.
        /// </summary>
        private bool Fly(Character player, float now)
        {
            if (!_flyTo.HasValue) return false;
            Characters.Movements.CharacterController2D controller = player.movement?.controller;
            Vector2 at = player.transform.position;
            Vector2 to = _flyTo.Value;
            // Counts as arrived within 0.1 units (squared distance under 0.01).
            bool arrived = (to - at).sqrMagnitude < 0.01f;
            if (controller == null || arrived || now - _flySince > FlySeconds)
            {
                _flyTo = null;
                // Tries TeleportUponGround with 8 first, then Teleport. Reaching the spot counts
                // as success even if both teleports fail.
                bool teleported = controller != null
                    ? (controller.TeleportUponGround(to, 8f) || controller.Teleport(to)) || arrived
                    : false;
                // Clears vertical speed so the bot does not keep a fall or jump speed after
                // landing.
                player.movement.verticalVelocity = 0f;
                CoopTrace.Write(teleported ? "bot-reach" : "bot-reach-failed",
                    EnemySync.TraceRoom, EnemySync.TraceIdOf(_flyPrey), CoopTrace.NameOf(_flyPrey));
                _flyPrey = null;
                return false;
            }

            const float Speed = FlySpeed;
            // The step uses a delta capped at 0.05 s, so the bot moves at most 18 × 0.05 = 0.9
            // units per tick. It moves vertically until within 0.01, then horizontally with y held
            // at the target.
            float step = Speed * Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            Vector2 next = Mathf.Abs(to.y - at.y) > 0.01f
                ? new Vector2(at.x, Mathf.MoveTowards(at.y, to.y, step))
                : new Vector2(Mathf.MoveTowards(at.x, to.x, step), to.y);
            // Sets the position directly and zeroes vertical velocity, so gravity does not build
            // up during the flight.
            player.transform.position = new Vector3(next.x, next.y, player.transform.position.z);
            player.movement.verticalVelocity = 0f;
            return true;
        }
        private float _farSince = -1f;
        private readonly List<Characters.Gear.Weapons.SkillInfo> _skillsToUse = new List<Characters.Gear.Weapons.SkillInfo>();
        /// <summary>
        /// Round counters keyed by weapon instance; Kit clears them when skulls change.
        /// </summary>
        private readonly Dictionary<Characters.Gear.Weapons.Weapon, int> _skillRounds = new Dictionary<Characters.Gear.Weapons.Weapon, int>();
        /// <summary>
        /// Static, so the conversation patch can read it without an instance.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>
        /// Starts the first active action of the given type that accepts. For skills, only actions
        /// belonging to the current or polymorph weapon's equipped skills count; with no inventory,
        /// any active skill action is tried.
        /// </summary>
        private static void Try(Character player, Characters.Actions.Action.Type type)
        {
            List<Characters.Gear.Weapons.SkillInfo> skills = type == Characters.Actions.Action.Type.Skill
                ? player.playerComponents?.inventory?.weapon?.polymorphOrCurrent?.currentSkills
                : null;
            foreach (Characters.Actions.Action action in player.actions)
            {
                if (action == null || action.type != type || !action.gameObject.activeInHierarchy) continue;
                if (skills != null && !skills.Exists(s => s != null && s.action == action)) continue;
                if (action.TryStart()) return;
            }
        }

        private float Between(float low, float high)
        {
            // Returns a value uniformly from low up to high, using _random.
            return low + (float)_random.NextDouble() * (high - low);
        }

        // --- The full sweep ------------------------------------------------
        private IEnumerator _turn;

        /// <summary>The session clock as last read by the full sweep.</summary>
        private double _clock;
        /// <summary>
        /// Turn timing is measured on the session clock; _turnEnd is the clock value after which
        /// the current turn is cut off.
        /// </summary>
        private double _turnEnd;
        private bool _fullDone;
        /// <summary>
        /// Starts at long.MinValue so the first slot always differs; one turn starts per slot.
        /// </summary>
        private long _lastTurnSlot = long.MinValue;
        /// <summary>
        /// The skull whose turn is being played, written into every sweep-act trace.
        /// </summary>
        private string _actSkull = "";

        private void FullSweep(Character player, float now)
        {
            Characters.Player.WeaponInventory inventory = player.playerComponents?.inventory?.weapon;
            double? clock = CoopRuntime.SessionClock;
            // Runs only with a session clock, a playlist, the kit loaded (state 2) and the sweep
            // not finished.
            if (inventory == null || clock == null || _playlist == null || _kitState != 2 || _fullDone) return;
            _clock = clock.Value;
            if (_turn == null)
            {
                // An empty playlist finishes the sweep at once.
                if (_playlist.Count == 0)
                {
                    FinishSweep();
                    return;
                }
                long slot = _full.Slot(_clock);
                Level.Chapter chapter = Singleton<Service>.Instance?.levelManager?.currentChapter;
                // A new turn needs a new slot, the plan's permission to begin, a map, a non-Castle
                // chapter and an equipped weapon.
                if (slot == _lastTurnSlot || !_full.CanBegin(_clock) || Level.Map.Instance == null
                    || chapter == null || chapter.type == Level.Chapter.Type.Castle || inventory.current == null) return;
                _lastTurnSlot = slot;
                _turnEnd = _full.TurnEnd(slot);
                _actSkull = Loadout.GearName(inventory.current.name);
                // Traces every skull carried at the start of the turn, along with the pair number.
                CoopTrace.Write("sweep-turn", EnemySync.TraceRoom, -1, null,
                    string.Join(",", Array.ConvertAll(inventory.weapons.Where(w => w != null).ToArray(), w => Loadout.GearName(w.name))),
                    _playIndex / 2);
                _turn = Turn(player, inventory);
            }

            // A turn still running after its end time is cut and the next pair begins.
            if (_clock > _turnEnd)
            {
                Act("cut");
                EndTurn(player, inventory);
                return;
            }
            // Keep stepping toward whatever prey the bot can see.
            Approach(player, now);
            // A throw out of the turn ends only the turn.
            bool moved;
            // Each tick advances the turn by one beat; an exception from the turn ends only that
            // turn.
            try { moved = _turn.MoveNext(); }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("[CoopTest] bot: the full sweep's turn with " + _actSkull + " failed: "
                    + error.GetType().Name + ": " + error.Message);
                Act("failed");
                moved = false;
            }
            if (!moved) EndTurn(player, inventory);
        }

        /// <summary>Walks toward the prey, or faces it once close, while no motion is running.</summary>
        private void Approach(Character player, float now)
        {
            // Moving during a running motion would interfere with the action, so it waits.
            if (player.runningMotion != null) return;
            Character prey = Prey(player, now);
            if (prey == null) return;
            float dx = prey.transform.position.x - player.transform.position.x;
            // Walks toward the prey until within 2.5 units, then faces it.
            if (Mathf.Abs(dx) > 2.5f) player.movement.MoveHorizontal(dx > 0f ? Vector2.right : Vector2.left);
            else player.ForceToLookAt(dx >= 0f ? Character.LookingDirection.Right : Character.LookingDirection.Left);
        }

        /// <summary>Ends the current turn and moves on to the next pair of skulls, or finishes the sweep.</summary>
        private void EndTurn(Character player, Characters.Player.WeaponInventory inventory)
        {
            // Clearing _turn makes the next FullSweep call wait for a new slot.
            _turn = null;
            Act("end");
            if (inventory.polymorphWeapon != null) inventory.Unpolymorph();
            player.CancelAction();
            // Moves to the next pair, or finishes the sweep when the index runs past the end of
            // the list.
            _playIndex += 2;
            if (_playIndex >= _playlist.Count)
            {
                FinishSweep();
                return;
            }
            // Back to state 0, so Kit loads the next pair; FullSweep waits until it reaches state
            // 2 again.
            _kitState = 0;
        }

        private void FinishSweep()
        {
            // Guarded, so the done message is written once even if the sweep ends from both an
            // empty list and a last turn.
            if (_fullDone) return;
            _fullDone = true;
            Plugin.Log.LogInfo(string.Format("[CoopTest] bot: the full skull sweep is through its list ({0} skulls)", _playlist.Count));
            CoopTrace.Write("bot-sweep-done", EnemySync.TraceRoom, -1, null, null, _playlist.Count);
        }

        /// <summary>Traces one step of the current skull's turn.</summary>
        private void Act(string what)
        {
            CoopTrace.Write("sweep-act", EnemySync.TraceRoom, -1, null, _actSkull + "|" + what);
        }

        /// <summary>
        /// One turn: plays each carried skull in turn, swapping between them, and swaps back to the
        /// first one at the end.
        /// </summary>
        private IEnumerator Turn(Character player, Characters.Player.WeaponInventory inventory)
        {
            Characters.Gear.Weapons.Weapon first = inventory.current;
            // Counts filled slots. After a swap, landing back on the first skull stops the turn
            // early, so no skull is played twice.
            int count = inventory.weapons.Count(w => w != null);
            for (int n = 0; n < count; n++)
            {
                if (n > 0)
                {
                    foreach (object beat in Swap(player, inventory)) yield return beat;
                    if (inventory.current == first) yield break;
                }
                foreach (object beat in OneSkull(player, inventory)) yield return beat;
            }
            // Swaps back at the end, so the next turn starts from the same first skull.
            if (count > 1 && inventory.current != first)
                foreach (object beat in Swap(player, inventory)) yield return beat;
        }

        /// <summary>Swaps to the next skull, ending any polymorph first.</summary>
        private IEnumerable<object> Swap(Character player, Characters.Player.WeaponInventory inventory)
        {
            // Ends any polymorph first, then lets the current motion finish before swapping.
            if (inventory.polymorphWeapon != null) inventory.Unpolymorph();
            foreach (object beat in Settle(player, 3f, 0.3f)) yield return beat;
            string from = _actSkull;
            // NextWeapon(true) may refuse; in that case the turn goes on with the same skull and
            // only the refusal is traced.
            if (!inventory.NextWeapon(true))
            {
                Act("swap-refused");
            }
            else
            {
                _actSkull = Loadout.GearName(inventory.current.name);
                Act("swap");
                CoopTrace.Write("bot-swap", EnemySync.TraceRoom, -1, from, _actSkull);
                foreach (object beat in Settle(player, 3f, 1.5f)) yield return beat;
            }
        }

        /// <summary>
        /// Plays one skull: the basic attack, a jump-attack, a dash, every one of its skills (set round
        /// by round when there are more than its slots), and the gauge filled up and used.
        /// </summary>
        private IEnumerable<object> OneSkull(Character player, Characters.Player.WeaponInventory inventory)
        {
            Characters.Gear.Weapons.Weapon weapon = inventory.current;
            if (weapon == null) yield break;
            _actSkull = Loadout.GearName(weapon.name);
            Act("attack");
            // Presses basic attack every 0.25 s for 3.5 s, about 14 presses, then waits for the
            // motion to finish.
            foreach (object beat in Press(player, Characters.Actions.Action.Type.BasicAttack, 3.5f, 0.25f)) yield return beat;
            foreach (object beat in Settle(player, 2f, 1f)) yield return beat;

            // The jump attack is tried only if a jump started, 0.2 s into the air.
            if (Began(player, Characters.Actions.Action.Type.Jump))
            {
                foreach (object beat in Hold(0.2f)) yield return beat;
                Act("jump-attack");
                foreach (object beat in Press(player, Characters.Actions.Action.Type.JumpAttack, 1.2f, 0.25f)) yield return beat;
                foreach (object beat in Settle(player, 2f, 1.2f)) yield return beat;
            }

            if (Began(player, Characters.Actions.Action.Type.Dash))
            {
                Act("dash");
                foreach (object beat in Settle(player, 2f, 1.2f)) yield return beat;
            }

            // Keys already used this turn, so a skill brought back by the rotation is not played
            // twice.
            HashSet<string> used = new HashSet<string>();
            if (weapon.skills != null && weapon.currentSkills != null)
            {
                List<Characters.Gear.Weapons.SkillInfo> pool = weapon.skills.Where(k => k != null && !k.hasAlways).ToList();
                int slots = weapon.currentSkills.Count(k => k != null && !k.hasAlways);
                // Rounds are the ceiling of pool size over slot count when the pool is larger. For
                // example, 5 skills and 2 slots give 3 rounds, whose keys are 0,1 then 2,3 then
                // 4,0, with 0 skipped in the last round.
                int rounds = slots > 0 && pool.Count > slots ? (pool.Count + slots - 1) / slots : 1;
                for (int round = 0; round < rounds; round++)
                {
                    // Stops rotating if the weapon changed or a polymorph started.
                    if (inventory.current != weapon || inventory.polymorphWeapon != null) break;
                    if (rounds > 1)
                    {
                        string[] keys = new string[slots];
                        for (int i = 0; i < slots; i++) keys[i] = pool[(round * slots + i) % pool.Count].key;
                        weapon.UnapplyAllSkillChanges();
                        weapon.SetSkills(keys, false);
                        weapon.ApplyAllSkillChanges();
                        foreach (object beat in Hold(0.3f)) yield return beat;
                    }
                    foreach (Characters.Gear.Weapons.SkillInfo skill in weapon.currentSkills.Where(k => k != null).ToList())
                    {
                        if (!used.Add(skill.key)) continue;
                        bool started = false;
                        float until = Time.unscaledTime + 3f;
                        // Retries each tick for up to 3 s, until no motion is running and the
                        // skill's action accepts.
                        while (!started && Time.unscaledTime < until)
                        {
                            if (skill.action != null && skill.action.gameObject.activeInHierarchy
                                && player.runningMotion == null && skill.action.TryStart())
                                started = true;
                            else
                                yield return null;
                        }
                        Act((started ? "skill:" : "skill-refused:") + skill.key);
                        if (!started) continue;
                        CoopTrace.Write("bot-skill", EnemySync.TraceRoom, -1, _actSkull, skill.key);
                        foreach (object beat in Settle(player, 5f, 1.5f)) yield return beat;
                    }
                }
            }

            // The gauge is used only when the same weapon is still held and its ValueGauge is not
            // full.
            if (inventory.current == weapon && weapon.gauge is Characters.Gear.Weapons.Gauges.ValueGauge gauge && !gauge.isMax())
            {
                gauge.FillUp();
                Act("gauge");
                CoopTrace.Write("bot-gauge", EnemySync.TraceRoom, -1, null, _actSkull);
                bool stamped = false;
                float gaugeUntil = Time.unscaledTime + 6f;
                int presses = 0;
                // Presses for 6 s. While a polymorph is active, it keeps pressing up to 8 s
                // longer.
                while (Time.unscaledTime < gaugeUntil
                    || (inventory.polymorphWeapon != null && Time.unscaledTime < gaugeUntil + 8f))
                {
                    if (!stamped && inventory.polymorphWeapon != null) { stamped = true; Act("transform"); }
                    // Presses go attack, attack, skill, repeating every 0.4 s.
                    Try(player, presses++ % 3 == 2 ? Characters.Actions.Action.Type.Skill : Characters.Actions.Action.Type.BasicAttack);
                    foreach (object beat in Hold(0.4f)) yield return beat;
                }
                // Ends the polymorph so the next skull or the swap starts from the normal weapon.
                if (inventory.polymorphWeapon != null) inventory.Unpolymorph();
                foreach (object beat in Settle(player, 3f, 1f)) yield return beat;
            }
        }

        private static IEnumerable<object> Press(Character player, Characters.Actions.Action.Type type, float seconds, float every)
        {
            float until = Time.unscaledTime + seconds;
            // Presses the action of that type, then waits about `every` seconds before the next
            // press, until `seconds` have passed.
            while (Time.unscaledTime < until)
            {
                Try(player, type);
                float next = Time.unscaledTime + every;
                while (Time.unscaledTime < next) yield return null;
            }
        }

        /// <summary>Waits, at most <paramref name="most"/> seconds, for the running motion to end, then holds for <paramref name="gap"/>.</summary>
        private static IEnumerable<object> Settle(Character player, float most, float gap)
        {
            // The wait for the motion is capped at `most`, so a motion that never ends cannot
            // stall the turn.
            float until = Time.unscaledTime + most;
            while (player.runningMotion != null && Time.unscaledTime < until) yield return null;
            foreach (object beat in Hold(gap)) yield return beat;
        }

        private static IEnumerable<object> Hold(float seconds)
        {
            // Yields once per tick until the time is up, so the caller's beat count depends on the
            // frame rate.
            float until = Time.unscaledTime + seconds;
            while (Time.unscaledTime < until) yield return null;
        }

        /// <summary>
        /// Starts the first active action of the given type that accepts, and reports whether one
        /// did.
        /// </summary>
        private static bool Began(Character player, Characters.Actions.Action.Type type)
        {
            foreach (Characters.Actions.Action action in player.actions)
            {
                if (action != null && action.type == type && action.gameObject.activeInHierarchy && action.TryStart())
                    return true;
            }
            return false;
        }
    }
}
