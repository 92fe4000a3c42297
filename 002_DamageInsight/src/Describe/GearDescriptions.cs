using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Characters;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Upgrades;
using Characters.Gear.Weapons;
using GameResources;
using Services;
using Singletons;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DamageInsight.Describe
{
    /// <summary>
    /// The numbers engine behind the descriptions and the Codex: a gear's prefab is written out
    /// (ObjectGraphWriter), read (GearDoc) and analysed (GearAnalyzer) into a Breakdown once,
    /// and laid out (DescriptionLayout) with the player's stats each time it is shown.
    /// Tooltip texts (For…) are empty unless the numbers are on and shown (the hold key);
    /// Has… says whether there would be numbers, for the hint.
    /// </summary>
    public static class GearDescriptions
    {
        private static readonly Dictionary<string, Breakdown> Analyses = new Dictionary<string, Breakdown>();
        private static readonly Dictionary<Breakdown, List<(string, Breakdown)>> Summons = new Dictionary<Breakdown, List<(string, Breakdown)>>();
        private static readonly Dictionary<Breakdown, List<(bool, Breakdown)>> Bodies = new Dictionary<Breakdown, List<(bool, Breakdown)>>();
        private static List<(string, string)> _upgrades;
        private static StatSnapshot _stats;
        private static int _statsFrame = -1;

        // --- tooltips ---------------------------------------------------------------------

        /// <summary>Numbers go into tooltips while the setting is on and they are shown (hold key or always).</summary>
        private static bool Showing => (Plugin.DescriptionNumbers?.Value ?? true) && ExtraInfo.Shown;

        private static string Block(string text) => text.Length > 0 ? "\n\n" + text : "";

        public static string ForWeapon(Weapon weapon) => Showing ? Block(WeaponText(weapon)) : "";
        public static string ForItem(Item item) => Showing ? Block(ItemText(item)) : "";
        public static string ForSwap(Weapon weapon) => Showing ? Block(SwapText(weapon)) : "";
        public static string ForQuintessence(Quintessence essence) => Showing ? Block(EssenceText(essence)) : "";
        public static string ForSkill(SkillInfo skill) => Showing ? Block(SkillText(skill)) : "";

        public static bool HasSwapNumbers(Weapon weapon) => SwapText(weapon).Length > 0;
        public static bool HasSkillNumbers(SkillInfo skill) => SkillText(skill).Length > 0;

        public static bool HasNumbers(Gear gear)
        {
            switch (gear)
            {
                case Weapon weapon: return WeaponText(weapon).Length > 0;
                case Item item: return ItemText(item).Length > 0;
                case Quintessence essence: return EssenceText(essence).Length > 0;
                default: return false;
            }
        }

        /// <summary>
        /// The numbers of one step of an inscription. Given stats (the Codex) the numbers are
        /// always written; without (a tooltip) only while shown.
        /// </summary>
        public static string ForInscription(Inscription inscription, int step, StatSnapshot stats = null)
        {
            if (inscription == null || (stats == null && !Showing)) return "";
            string text = DescriptionLayout.Join(DescriptionLayout.InscriptionParts(AnalyzeInscription(inscription), step, stats ?? CurrentStats(false)).ToArray());
            return text.Length == 0 ? "" : (stats == null ? "\n\n" : "\n") + text;
        }

        /// <summary>The numbers of an inscription's tuned form.</summary>
        public static string ForInscriptionSuper(Inscription inscription, StatSnapshot stats = null) =>
            ForInscription(inscription, Section.SuperStep, stats);

        /// <summary>The first step whose text gets numbers (where the hint goes); -1 when none does.</summary>
        public static int FirstNumberStep(Inscription inscription)
        {
            Breakdown b = AnalyzeInscription(inscription);
            List<int> steps = b?.Sections.Where(s => s.Kind == "Inscription" && s.Step != Section.SuperStep && s.HasHits).Select(s => s.Step).ToList();
            return steps != null && steps.Count > 0 ? steps.Min() : -1;
        }

        private static string WeaponText(Weapon weapon)
        {
            Breakdown b = Analyze(weapon);
            return b == null ? "" : DescriptionLayout.Weapon(b, SummonsOf(b), BodiesOf(b), StatsFor(weapon, b));
        }

        private static string SwapText(Weapon weapon)
        {
            Breakdown b = Analyze(weapon);
            return b == null ? "" : DescriptionLayout.Swap(b, StatsFor(weapon, b));
        }

        private static string SkillText(SkillInfo skill)
        {
            if (skill == null || string.IsNullOrEmpty(skill.key)) return "";
            Weapon weapon = WeaponOf(skill);
            Breakdown b = Analyze(weapon);
            return b == null ? "" : DescriptionLayout.Skill(b, skill.key, StatsFor(weapon, b));
        }

        private static string ItemText(Item item)
        {
            Breakdown b = Analyze(item);
            return b == null ? "" : DescriptionLayout.Item(b, AnalyzeItemByName, ItemName, SummonsOf(b), CurrentStats(false));
        }

        private static string EssenceText(Quintessence essence)
        {
            Breakdown b = Analyze(essence);
            return b == null ? "" : DescriptionLayout.Essence(b, SummonsOf(b), CurrentStats(false));
        }

        /// <summary>An item's name as the game's list gives it (the prefab name) made readable.</summary>
        private static string ItemName(string name) => WeaponRefiner.Humanize(name);

        private static Weapon WeaponOf(SkillInfo skill)
        {
            for (Transform t = skill.transform; t != null; t = t.parent)
            {
                Weapon weapon = t.GetComponent<Weapon>();
                if (weapon != null) return weapon;
            }
            return null;
        }

        // --- parts for the Codex ----------------------------------------------------------

        /// <summary>One kind of section (one skill with a key), titled; with the current stats when none are given.</summary>
        public static string Part(Breakdown b, string kind, string title = null, string key = null, StatSnapshot stats = null) =>
            b == null ? "" : DescriptionLayout.Part(b, kind, title, key, stats ?? CurrentStats(false));

        public static string SummonParts(Breakdown b, StatSnapshot stats) =>
            b == null ? "" : DescriptionLayout.Summons(SummonsOf(b), stats ?? CurrentStats(false));

        public static string TransformParts(Breakdown b, StatSnapshot stats) =>
            b == null ? "" : DescriptionLayout.Transforms(BodiesOf(b), stats ?? CurrentStats(false));

        private static List<(string, Breakdown)> SummonsOf(Breakdown b) =>
            Summons.TryGetValue(b, out List<(string, Breakdown)> list) ? list : new List<(string, Breakdown)>();

        private static List<(bool, Breakdown)> BodiesOf(Breakdown b) =>
            Bodies.TryGetValue(b, out List<(bool, Breakdown)> list) ? list : new List<(bool, Breakdown)>();

        // --- stats ------------------------------------------------------------------------

        /// <summary>
        /// The player's damage multipliers and the skull's damage now: as if the previewed item were
        /// taken while a pick-up preview is on. Kept for the frame unless refresh is asked for or
        /// a preview is on; callers copy it before changing it. Outside a run it is neutral.
        /// </summary>
        public static StatSnapshot CurrentStats(bool refresh)
        {
            if (!refresh && !PickupPreview.Active && _stats != null && _statsFrame == Time.frameCount) return _stats;
            var s = StatSnapshot.Neutral.Copy();
            Character player = Singleton<Service>.Instance?.levelManager?.player;
            if (player != null && player.stat != null)
            {
                Stat stat = player.stat;
                if (PickupPreview.Active) AsIfTaken(stat, () => Read(stat, s));
                else Read(stat, s);
                AttackDamage damage = player.playerComponents?.inventory?.weapon?.current?.GetComponent<AttackDamage>();
                if (damage != null)
                {
                    s.SkullMin = damage.minAttackDamage;
                    s.SkullMax = damage.maxAttackDamage;
                }
            }
            if (PickupPreview.Active) return s;
            _stats = s;
            _statsFrame = Time.frameCount;
            return s;
        }

        private static void Read(Stat stat, StatSnapshot s)
        {
            double Get(Stat.Kind kind, double fallback)
            {
                try { double v = stat.GetFinal(kind); return v > 0 ? v : fallback; }
                catch (Exception) { return fallback; }
            }
            s.Physical = Get(Stat.Kind.PhysicalAttackDamage, 1);
            s.Magic = Get(Stat.Kind.MagicAttackDamage, 1);
            s.Projectile = Get(Stat.Kind.ProjectileAttackDamage, 1);
            s.Basic = Get(Stat.Kind.BasicAttackDamage, 1);
            s.Skill = Get(Stat.Kind.SkillAttackDamage, 1);
            s.AttackDamage = Get(Stat.Kind.AttackDamage, 1);
            s.EmberDamage = Get(Stat.Kind.EmberDamage, 1);
            s.BleedDamage = Get(Stat.Kind.BleedDamage, 1);
            s.CritDamage = Get(Stat.Kind.CriticalDamage, 1.5);
        }

        /// <summary>
        /// Reads the stats with the previewed item's stat bonuses on the player and the replaced
        /// item's off, then puts the player's stats back as they were.
        /// </summary>
        private static void AsIfTaken(Stat stat, Action read)
        {
            List<Stat.Values> add = StatValuesOf(PickupPreview.Item).Where(v => !stat.Contains(v)).ToList();
            List<Stat.Values> remove = StatValuesOf(PickupPreview.Replaced).Where(v => stat.Contains(v)).ToList();
            try
            {
                foreach (Stat.Values v in add) stat.AttachValues(v);
                foreach (Stat.Values v in remove) stat.DetachValues(v);
                stat.SetNeedUpdate();
                read();
            }
            finally
            {
                foreach (Stat.Values v in add) stat.DetachValues(v);
                foreach (Stat.Values v in remove) stat.AttachValues(v);
                stat.SetNeedUpdate();
            }
        }

        /// <summary>The stat bonuses an item's components hold.</summary>
        private static IEnumerable<Stat.Values> StatValuesOf(Item item)
        {
            if (item == null) yield break;
            foreach (Component component in item.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                for (Type t = component.GetType(); t != null && t.Assembly != typeof(UnityEngine.Object).Assembly; t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.FieldType == typeof(Stat.Values) && field.GetValue(component) is Stat.Values values)
                            yield return values;
            }
        }

        /// <summary>The stats with the skull's own damage: the weapon described, not the one in hand.</summary>
        private static StatSnapshot StatsFor(Weapon weapon, Breakdown b)
        {
            StatSnapshot s = CurrentStats(false).Copy();
            AttackDamage damage = weapon != null ? weapon.GetComponent<AttackDamage>() : null;
            if (damage != null) { s.SkullMin = damage.minAttackDamage; s.SkullMax = damage.maxAttackDamage; }
            else if (b.BaseMax > 0) { s.SkullMin = b.BaseMin; s.SkullMax = b.BaseMax; }
            return s;
        }

        // --- analysis ---------------------------------------------------------------------

        private static string Clean(string name) => (name ?? "").Replace("(Clone)", "").Trim();

        private static Breakdown Analyze(Gear gear)
        {
            if (gear == null) return null;
            string category = gear is Weapon ? "weapons" : gear is Item ? "items" : gear is Quintessence ? "essences" : "gear";
            return AnalyzeObject(gear.gameObject, category, Clean(gear.name));
        }

        /// <summary>The Codex's entry: the gear's prefab loaded and analysed; null when it cannot be loaded.</summary>
        public static Breakdown AnalyzeReference(GearReference reference)
        {
            if (reference == null) return null;
            string category = reference is WeaponReference ? "weapons" : reference is ItemReference ? "items" : reference is EssenceReference ? "essences" : "gear";
            if (Analyses.TryGetValue(category + ":" + reference.name, out Breakdown known)) return known;
            Breakdown result = null;
            Load(reference, prefab => result = AnalyzeObject(prefab, category, reference.name));
            return result;
        }

        public static Breakdown AnalyzeItemByName(string name)
        {
            ItemReference reference = GearResource.instance?.items?.FirstOrDefault(r => r != null && r.name == name);
            return reference != null ? AnalyzeReference(reference) : null;
        }

        /// <summary>A dark ability: its own prefab when it refers to one, else its fields.</summary>
        public static Breakdown AnalyzeUpgrade(UpgradeResource.Reference upgrade)
        {
            if (upgrade == null) return null;
            string key = "upgrades:" + upgrade.displayNameKey;
            if (Analyses.TryGetValue(key, out Breakdown known)) return known;
            Breakdown result = null;
            AssetReference asset = AssetOf(upgrade);
            if (asset != null && asset.RuntimeKeyIsValid())
            {
                AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(asset.RuntimeKey);
                try
                {
                    GameObject prefab = handle.WaitForCompletion();
                    if (prefab != null) result = AnalyzeObject(prefab, "upgrades", upgrade.displayNameKey);
                }
                finally { Addressables.Release(handle); }
            }
            if (result == null)
            {
                var writer = new ObjectGraphWriter();
                writer.WriteObject(upgrade, new Dictionary<string, string> { ["category"] = "upgrades", ["name"] = upgrade.displayNameKey ?? "" });
                result = GearAnalyzer.Analyze(GearDoc.Parse(writer.Result));
            }
            Analyses[key] = result;
            return result;
        }

        /// <summary>The first asset reference an object holds in its fields or properties.</summary>
        private static AssetReference AssetOf(object holder)
        {
            foreach (FieldInfo field in holder.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (typeof(AssetReference).IsAssignableFrom(field.FieldType) && field.GetValue(holder) is AssetReference a) return a;
            return null;
        }

        /// <summary>An inscription's effect prefab (from its settings) analysed by steps; cached per key.</summary>
        private static Breakdown AnalyzeInscription(Inscription inscription)
        {
            if (inscription == null) return null;
            string key = "inscriptions:" + inscription.key;
            if (Analyses.TryGetValue(key, out Breakdown known)) return known;
            Breakdown result = null;
            AssetReference reference = inscription.settings?.reference;
            if (reference != null && reference.RuntimeKeyIsValid())
            {
                AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(reference.RuntimeKey);
                try
                {
                    GameObject prefab = handle.WaitForCompletion();
                    if (prefab != null) result = AnalyzeObject(prefab, "inscriptions", inscription.key.ToString());
                }
                finally { Addressables.Release(handle); }
            }
            // A miss is kept too, so a missing prefab is not loaded again at every tooltip.
            Analyses[key] = result;
            return result;
        }

        /// <summary>
        /// Analyses a prefab once per category and name, with its summons (characters it refers to
        /// that deal damage) and the skulls it turns into.
        /// </summary>
        private static Breakdown AnalyzeObject(GameObject prefab, string category, string name)
        {
            string key = category + ":" + name;
            if (Analyses.TryGetValue(key, out Breakdown known)) return known;
            if (prefab == null) return null;
            var writer = new ObjectGraphWriter();
            writer.WriteRoot(prefab, new Dictionary<string, string> { ["category"] = category, ["name"] = name });
            Breakdown b = GearAnalyzer.Analyze(GearDoc.Parse(writer.Result));
            // Kept before the summons are analysed, so a summon that refers back finds it.
            Analyses[key] = b;
            if (category == "characters") return b;

            var summons = new List<(string, Breakdown)>();
            // Only the player's minions: a live gear also refers to its owner and, at times, to enemies.
            foreach (Character summon in writer.ReferencedCharacters.Where(c => c != null && c.type == Character.Type.PlayerMinion).Distinct())
            {
                string summonName = Clean(summon.gameObject.name);
                Breakdown theirs = AnalyzeObject(summon.gameObject, "characters", summonName);
                if (theirs != null && theirs.Sections.Any(s => s.HasHits))
                {
                    string readable = SummonNames.For(summonName);
                    summons.Add((readable.Length > 0 ? readable : WeaponRefiner.Humanize(summonName), theirs));
                }
            }
            Summons[b] = summons;

            var bodies = new List<(bool, Breakdown)>();
            foreach ((GameObject body, string path) in writer.ReferencedWeapons)
            {
                Breakdown theirs = AnalyzeObject(body, "weapons", Clean(body.name));
                if (theirs != null && theirs != b && theirs.Sections.Any(s => s.HasHits))
                    bodies.Add((path.IndexOf("swap", StringComparison.OrdinalIgnoreCase) >= 0, theirs));
            }
            Bodies[b] = bodies;
            return b;
        }

        /// <summary>Loads a skull's prefab, hands it over and lets it go again.</summary>
        public static void WithGearPrefab(WeaponReference reference, Action<GameObject> use) => Load(reference, use);

        private static void Load(GearReference reference, Action<GameObject> use)
        {
            AsyncOperationHandle<GameObject> handle;
            switch (reference)
            {
                case WeaponReference weapon: handle = weapon.LoadAsync().handle; break;
                case ItemReference item: handle = item.LoadAsync().handle; break;
                case EssenceReference essence: handle = essence.LoadAsync().handle; break;
                default: return;
            }
            try
            {
                GameObject prefab = handle.WaitForCompletion();
                if (prefab != null) use(prefab);
            }
            finally
            {
                if (handle.IsValid()) Addressables.Release(handle);
            }
        }

        /// <summary>
        /// Every item upgrade the game has, as (item, what it becomes). Every item is analysed
        /// the first time this is read.
        /// </summary>
        public static IEnumerable<(string, string)> KnownUpgrades
        {
            get
            {
                if (_upgrades != null) return _upgrades;
                var found = new List<(string, string)>();
                foreach (ItemReference reference in GearResource.instance?.items ?? Enumerable.Empty<ItemReference>())
                {
                    if (reference == null) continue;
                    Breakdown b;
                    try { b = AnalyzeReference(reference); }
                    catch (Exception e) { Guard.Report("Item upgrades", e); continue; }
                    if (b != null) found.AddRange(b.Upgrades.Select(u => (reference.name, u.TargetName)));
                }
                _upgrades = found;
                return found;
            }
        }
    }
}
