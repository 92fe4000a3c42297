using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Characters;
using Characters.Abilities.Darks;
using Characters.Gear;
using DamageInsight.Describe;
using DamageInsight.Recording;
using DamageInsight.SaveSlots;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Codex
{
    /// <summary>What the player has met of one Codex page, in this save slot.</summary>
    public sealed class EntryProgress
    {
        /// <summary>How many times it was met: an enemy met in a fight, a piece of gear on the map,
        /// an inscription collected in a run.</summary>
        public int Seen;
        /// <summary>Defeats (enemies, bosses, dark enemies with this ability).</summary>
        public int Kills;
        /// <summary>Pick-ups (gear); for an inscription, the runs it was completed in.</summary>
        public int PickedUp;
        /// <summary>The highest inscription step reached.</summary>
        public int MaxStep;
        /// <summary>The pages of the enemies a dark ability was seen on, comma separated.</summary>
        public string SummonedBy = "";
        /// <summary>The skills a run was won with on this skull, comma separated.</summary>
        public string WonSkills = "";

        public bool WonSkill(string key) => !string.IsNullOrEmpty(key) && WonSkills.Split(',').Contains(key);

        internal static bool AddTo(ref string list, string value)
        {
            if (string.IsNullOrEmpty(value) || list.Split(',').Contains(value)) return false;
            list = list.Length == 0 ? value : list + "," + value;
            return true;
        }
    }

    /// <summary>The progress of every page of one save slot, kept in its Codex folder as progress.json.</summary>
    public sealed class CodexProgress
    {
        public const string FileName = "progress.json";
        private readonly Dictionary<string, EntryProgress> _pages = new Dictionary<string, EntryProgress>();

        /// <summary>The page's progress; null when nothing of it has been met.</summary>
        public EntryProgress Peek(string id) => id != null && _pages.TryGetValue(id, out EntryProgress p) ? p : null;

        internal EntryProgress Get(string id)
        {
            if (!_pages.TryGetValue(id, out EntryProgress p)) _pages[id] = p = new EntryProgress();
            return p;
        }

        internal int Count => _pages.Count;

        internal string ToJson()
        {
            var sb = new StringBuilder("{\"version\":1,\"pages\":{");
            bool first = true;
            foreach (KeyValuePair<string, EntryProgress> page in _pages.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                EntryProgress p = page.Value;
                sb.Append(first ? "" : ",").Append('\n').Append(LogJson.Quote(page.Key)).Append(":{")
                  .Append("\"seen\":").Append(p.Seen.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"kills\":").Append(p.Kills.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"picked\":").Append(p.PickedUp.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"maxStep\":").Append(p.MaxStep.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"summonedBy\":").Append(LogJson.Quote(p.SummonedBy))
                  .Append(",\"wonSkills\":").Append(LogJson.Quote(p.WonSkills)).Append('}');
                first = false;
            }
            return sb.Append("\n}}\n").ToString();
        }

        internal static CodexProgress FromJson(string json)
        {
            var progress = new CodexProgress();
            Node pages = GearDoc.ParseNode(json).Child("pages");
            foreach ((string id, object raw) in pages.Fields())
            {
                if (!(raw is Dictionary<string, object> fields)) continue;
                var n = new Node(fields);
                progress._pages[id] = new EntryProgress
                {
                    Seen = (int)n.Num("seen"),
                    Kills = (int)n.Num("kills"),
                    PickedUp = (int)n.Num("picked"),
                    MaxStep = (int)n.Num("maxStep"),
                    SummonedBy = n.Str("summonedBy") ?? "",
                    WonSkills = n.Str("wonSkills") ?? "",
                };
            }
            return progress;
        }
    }

    /// <summary>
    /// What the player has met: enemies and bosses seen and defeated (from the hits), dark enemies'
    /// abilities, gear seen on the map and picked up, inscriptions collected and completed, dark
    /// abilities taken. Kept per save slot in <see cref="Folder"/> (the slot switch moves that
    /// folder), written a few seconds after a change and read again at the next start.
    /// </summary>
    public static class CodexTracker
    {
        /// <summary>The live Codex folder of the slot being played.</summary>
        public static string Folder;

        /// <summary>Called with each enemy whose defeat the Codex has counted (the co-op trace listens).</summary>
        public static Action<Character> KillCounted;

        /// <summary>Nothing is recorded while a room is being restarted or a save slot switched.</summary>
        public static bool Paused => RoomRestart.Restarting || SlotSwitcher.Busy;

        private static CodexProgress _progress;
        private static bool _dirty;

        /// <summary>Counts up at every change, so a page on screen knows to be drawn again.</summary>
        internal static int Version { get; private set; }
        private static float _nextSave;
        private static float _nextLook;
        private static bool _quitHooked;
        private static int _playerId;

        // Each character, piece of gear and inscription counts once: by instance, and for
        // inscriptions once a run (a run is one player character).
        private static readonly HashSet<int> SeenIds = new HashSet<int>();
        private static readonly HashSet<int> CountedKills = new HashSet<int>();
        private static readonly HashSet<int> PickedIds = new HashSet<int>();
        private static readonly HashSet<string> ThisRun = new HashSet<string>();

        /// <summary>This slot's progress, read from its folder on first use.</summary>
        public static CodexProgress Progress => _progress ?? (_progress = Load());

        public static EntryProgress Page(string id) => Progress.Peek(id);

        private static string FilePath => string.IsNullOrEmpty(Folder) ? null : Path.Combine(Folder, CodexProgress.FileName);

        private static CodexProgress Load()
        {
            string path = FilePath;
            CodexMigrations.Run();
            try
            {
                if (path != null && File.Exists(path)) return CodexProgress.FromJson(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Codex: the progress could not be read (" + e.Message + "); it starts anew and the old file is kept as .bad");
                try { File.Copy(path, path + ".bad", true); } catch (Exception) { }
            }
            return new CodexProgress();
        }

        /// <summary>Writes the progress when it changed: at once when forced, else at most every few seconds.</summary>
        public static void SaveIfNeeded(bool force)
        {
            if (!_dirty || _progress == null || FilePath == null) return;
            if (!force && Time.unscaledTime < _nextSave) return;
            _nextSave = Time.unscaledTime + 5f;
            try
            {
                Directory.CreateDirectory(Folder);
                string temp = FilePath + ".tmp";
                File.WriteAllText(temp, _progress.ToJson(), new UTF8Encoding(false));
                if (File.Exists(FilePath)) File.Delete(FilePath);
                File.Move(temp, FilePath);
                _dirty = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Codex: the progress could not be written: " + e.Message);
            }
        }

        /// <summary>The save slot changed: what was read for the old one is dropped; the next read takes the new folder's.</summary>
        public static void ForgetSlot()
        {
            _progress = null;
            Version++;
            _dirty = false;
            SeenIds.Clear();
            CountedKills.Clear();
            PickedIds.Clear();
            ThisRun.Clear();
        }

        /// <summary>The Bestiary page of a character and its tab; null for a character without one.</summary>
        public static (string id, CodexCategory category)? EntryOf(Character character)
        {
            if (character == null) return null;
            var place = CodexGroups.ForEnemy((int)character.key);
            if (place == null) return null;
            return ("enemy:" + character.key, place.Value.category);
        }

        /// <summary>A hit on anyone: an enemy that hits the player or is hit by the player's side is
        /// met, and defeated when the hit killed it.</summary>
        public static void OnHit(Character target, in Damage damage, double dealt)
        {
            if (Paused || target == null) return;
            Character attacker = damage.attacker.character;
            if (FilmClutter.IsPlayerSide(target))
            {
                if (attacker != null && !FilmClutter.IsPlayerSide(attacker)) Meet(attacker);
                return;
            }
            if (attacker == null || !FilmClutter.IsPlayerSide(attacker)) return;
            Meet(target);
            if (target.health != null && target.health.dead) CountKill(target);
        }

        /// <summary>A co-op kill a player was behind (counted once, whichever way it comes).</summary>
        public static void OnTeamKill(Character enemy)
        {
            if (Paused || enemy == null) return;
            Meet(enemy);
            CountKill(enemy);
        }

        private static void Meet(Character character)
        {
            if (!SeenIds.Add(character.GetInstanceID())) return;
            if (SeenIds.Count > 5000) SeenIds.Clear();
            var entry = EntryOf(character);
            if (entry != null) Change(entry.Value.id, p => p.Seen++);
            foreach (DarkAbility dark in DarksOf(character))
            {
                Change(CodexElites.Id(dark.name), p =>
                {
                    p.Seen++;
                    if (entry != null) EntryProgress.AddTo(ref p.SummonedBy, entry.Value.id);
                });
            }
        }

        private static void CountKill(Character character)
        {
            if (!CountedKills.Add(character.GetInstanceID())) return;
            if (CountedKills.Count > 5000) CountedKills.Clear();
            var entry = EntryOf(character);
            if (entry != null) Change(entry.Value.id, p => p.Kills++);
            foreach (DarkAbility dark in DarksOf(character)) Change(CodexElites.Id(dark.name), p => p.Kills++);
            if (character.type == Character.Type.Boss) Guard.Run("Codex (skills won with)", NoteWonSkills);
            KillCounted?.Invoke(character);
        }

        private static IEnumerable<DarkAbility> DarksOf(Character character) =>
            character.GetComponentsInChildren<DarkAbility>(true).Where(d => d != null && !string.IsNullOrEmpty(d.name))
                .GroupBy(d => CodexCatalog.CleanName(d.name)).Select(g => g.First());

        /// <summary>A boss of chapter 5 or later falls: every skill on the player's skulls is one a run was won with.</summary>
        private static void NoteWonSkills()
        {
            Level.LevelManager levels = Singleton<Service>.Instance?.levelManager;
            var chapter = levels?.currentChapter?.type ?? Level.Chapter.Type.Castle;
            bool late = chapter == Level.Chapter.Type.Chapter5 || chapter >= Level.Chapter.Type.HardmodeChapter5;
            var weapons = levels?.player?.playerComponents?.inventory?.weapon?.weapons;
            if (!late || weapons == null) return;
            foreach (var skull in weapons)
            {
                if (skull == null || skull.currentSkills == null) continue;
                string id = CodexCatalog.GearId(skull.type, CodexCatalog.CleanName(skull.name));
                foreach (var skill in skull.currentSkills)
                    if (skill != null) Change(id, p => EntryProgress.AddTo(ref p.WonSkills, skill.key));
            }
        }

        /// <summary>
        /// Looks at the run twice a second: the gear of the run (seen), the player's skulls, items,
        /// quintessences and dark abilities (picked up), and the inscriptions (collected, steps,
        /// completed); then writes what changed. The Codex window calls it every frame.
        /// </summary>
        internal static void Tick()
        {
            if (!_quitHooked)
            {
                _quitHooked = true;
                Application.quitting += () => SaveIfNeeded(true);
            }
            if (Time.unscaledTime < _nextLook) return;
            _nextLook = Time.unscaledTime + 0.5f;
            if (!Paused)
            {
                Service service = Singleton<Service>.Instance;
                LookAtGear(service?.gearManager, service?.levelManager?.player);
            }
            SaveIfNeeded(false);
        }

        private static void LookAtGear(GearManager gear, Character player)
        {
            if (gear != null)
                foreach (Gear g in gear._weapons.Cast<Gear>().Concat(gear._items).Concat(gear._essences))
                    if (g != null && SeenIds.Add(g.GetInstanceID())) Change(IdOf(g), p => p.Seen++);
            var inventory = player?.playerComponents?.inventory;
            if (inventory == null) return;
            if (player.GetInstanceID() != _playerId)
            {
                _playerId = player.GetInstanceID();
                ThisRun.Clear();
            }
            var held = new List<Gear>();
            if (inventory.weapon?.weapons != null) held.AddRange(inventory.weapon.weapons);
            if (inventory.item?.items != null) held.AddRange(inventory.item.items);
            if (inventory.quintessence?.items != null) held.AddRange(inventory.quintessence.items);
            foreach (Gear g in held)
            {
                if (g == null || !PickedIds.Add(g.GetInstanceID())) continue;
                string id = IdOf(g);
                bool seen = SeenIds.Add(g.GetInstanceID());
                Change(id, p => { p.PickedUp++; if (seen) p.Seen++; });
            }
            foreach (var upgrade in inventory.upgrade?.upgrades ?? new List<Characters.Gear.Upgrades.UpgradeObject>())
            {
                if (upgrade?.reference == null || !PickedIds.Add(upgrade.GetInstanceID())) continue;
                Change(CodexCatalog.DarkId(upgrade.reference.name), p => { p.Seen++; p.PickedUp++; });
            }
            var inscriptions = inventory.synergy?.inscriptions;
            if (inscriptions == null) return;
            foreach (var inscription in inscriptions)
            {
                if (inscription == null || inscription.count <= 0) continue;
                string id = CodexCatalog.InscriptionId(inscription.key);
                if (ThisRun.Add(id)) Change(id, p => p.Seen++);
                if (Progress.Peek(id) is EntryProgress known && known.MaxStep < inscription.step) Change(id, p => p.MaxStep = inscription.step);
                if (inscription.isMaxStep && ThisRun.Add(id + "#max")) Change(id, p => p.PickedUp++);
            }
        }

        private static string IdOf(Gear gear) => CodexCatalog.GearId(gear.type, CodexCatalog.CleanName(gear.name));

        private static void Change(string id, Action<EntryProgress> change)
        {
            if (string.IsNullOrEmpty(id)) return;
            change(Progress.Get(id));
            _dirty = true;
            Version++;
        }
    }
}
