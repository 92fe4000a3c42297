using System;
using System.Collections.Generic;
using System.Linq;
using Characters.Gear;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Upgrades;
using DamageInsight.Patches;
using GameResources;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Codex
{
    /// <summary>
    /// Every page of the Codex, read from the game's own resources: the characters by key
    /// (Bestiary), the dark enemies' abilities, and the skulls, items, quintessences, inscriptions
    /// and dark abilities of the gear catalogue (Arsenal). Page ids are "enemy:", "elite:",
    /// "skull:", "item:", "essence:", "inscription:" and "dark:" followed by the game's own name.
    /// The list is built once the game's resources are there, and again after a language change.
    /// </summary>
    public static class CodexCatalog
    {
        private static List<CodexEntry> _entries;
        /// <summary>The list before a language change: the dark enemies' pages are listed only once, so they are taken over.</summary>
        private static List<CodexEntry> _before;
        private static bool _listening;
        private static readonly Dictionary<string, (string, string)> Texts = new Dictionary<string, (string, string)>();
        private static readonly Dictionary<string, (string, string)> Actives = new Dictionary<string, (string, string)>();

        public static IEnumerable<CodexEntry> Entries
        {
            get
            {
                if (_entries == null)
                {
                    if (!_listening)
                    {
                        _listening = true;
                        // Names are the game's texts in the current language.
                        Lang.Loc.Changed += () => { _before = _entries ?? _before; _entries = null; Texts.Clear(); Actives.Clear(); };
                    }
                    List<CodexEntry> built = Build();
                    // A list read before the game's catalogue exists is not kept, so the next read tries again
                    // (its dark enemies' pages are taken over then).
                    if (GearResource.instance == null) return _before = built;
                    _entries = built;
                }
                return _entries;
            }
        }

        private static List<CodexEntry> Build()
        {
            var list = new List<CodexEntry>();
            Guard.Run("Codex catalogue (characters)", () =>
            {
                foreach (Characters.Key key in Enum.GetValues(typeof(Characters.Key)))
                {
                    var place = CodexGroups.ForEnemy((int)key);
                    if (place == null) continue;
                    list.Add(new CodexEntry
                    {
                        Id = "enemy:" + key,
                        Category = place.Value.category,
                        Group = place.Value.group,
                        Order = (int)key,
                        Key = key.ToString(),
                        Name = EnemyName(key),
                    });
                }
            });
            Guard.Run("Codex catalogue (dark enemies)", () =>
            {
                CodexElites.AddTo(list);
                if (!list.Any(e => e.Category == CodexCategory.Elites) && _before != null)
                    list.AddRange(_before.Where(e => e.Category == CodexCategory.Elites));
            });
            Guard.Run("Codex catalogue (gear)", () =>
            {
                GearResource gear = GearResource.instance;
                if (gear == null) return;
                AddGear(list, gear.weapons, CodexCategory.Skulls, Gear.Type.Weapon);
                AddGear(list, gear.items, CodexCategory.Items, Gear.Type.Item);
                AddGear(list, gear.essences, CodexCategory.Essences, Gear.Type.Quintessence);
            });
            Guard.Run("Codex catalogue (inscriptions)", () =>
            {
                int order = 0;
                foreach (Inscription.Key key in Inscription.keys)
                {
                    if (key == default(Inscription.Key)) continue;
                    list.Add(new CodexEntry
                    {
                        Id = InscriptionId(key),
                        Category = CodexCategory.Inscriptions,
                        Group = Lang.Loc.N("Inscription"),
                        Order = order++,
                        Key = key.ToString(),
                        Name = Inscription.GetName(key),
                    });
                }
            });
            Guard.Run("Codex catalogue (dark abilities)", () =>
            {
                int order = 0;
                foreach (UpgradeResource.Reference r in UpgradeResource.instance?.upgradeReferences ?? new List<UpgradeResource.Reference>())
                {
                    if (r == null || string.IsNullOrEmpty(r.name)) continue;
                    string name = Localize(r.displayNameKey);
                    list.Add(new CodexEntry
                    {
                        Id = DarkId(r.name),
                        Category = CodexCategory.DarkAbilities,
                        Group = r.type == UpgradeObject.Type.Cursed ? Lang.Loc.N("Cursed") : Lang.Loc.N("Dark ability"),
                        Order = order++,
                        Key = r.name,
                        Name = name.Length > 0 ? name : OwnerNames.Humanize(r.name),
                    });
                }
            });
            return list;
        }

        private static void AddGear<T>(List<CodexEntry> list, List<T> references, CodexCategory category, Gear.Type type) where T : GearReference
        {
            int order = 0;
            // The same gear listed twice gets one page.
            var ids = new HashSet<string>();
            foreach (T r in references ?? new List<T>())
            {
                if (r == null || string.IsNullOrEmpty(r.name) || !ids.Add(GearId(type, r.name))) continue;
                string name = Localize(r.displayNameKey);
                list.Add(new CodexEntry
                {
                    Id = GearId(type, r.name),
                    Category = category,
                    // The rarity's English name: "Legendary" is what the pages and achievements look for.
                    Group = r.rarity.ToString(),
                    Order = order++,
                    Key = r.name,
                    Name = name.Length > 0 ? name : OwnerNames.Humanize(r.name),
                });
            }
        }

        /// <summary>The page id of a piece of gear: "skull:" for a skull, "essence:" for a quintessence,
        /// "dark:" for a dark ability and "item:" for every kind of item.</summary>
        public static string GearId(Gear.Type type, string name)
        {
            switch (type)
            {
                case Gear.Type.Weapon: return "skull:" + name;
                case Gear.Type.Quintessence: return "essence:" + name;
                case Gear.Type.Upgrade: return DarkId(name);
                default: return "item:" + name;
            }
        }

        public static string InscriptionId(Inscription.Key key) => "inscription:" + key;

        public static string DarkId(string name) => "dark:" + name;

        /// <summary>A Unity object's name as the catalogue writes it: without "(Clone)".</summary>
        public static string CleanName(string name) => (name ?? "").Replace("(Clone)", "").Trim();

        /// <summary>The game's text for a key in the current language; "" when it has none.</summary>
        public static string Localize(string key)
        {
            try
            {
                return !string.IsNullOrEmpty(key) && Localization.TryGetLocalizedString(key, out string text) && text != null ? text : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>The game's name of a character, or its key spaced out.</summary>
        public static string EnemyName(Characters.Key key)
        {
            string name = Localize("enemy/" + key + "/name");
            return name.Length > 0 ? name : OwnerNames.Humanize(key.ToString());
        }

        /// <summary>The gear behind a skull, item or quintessence page; null for any other page.</summary>
        public static GearReference GearOf(CodexEntry entry)
        {
            GearResource gear = GearResource.instance;
            if (entry == null || gear == null) return null;
            switch (entry.Category)
            {
                case CodexCategory.Skulls: return gear.weapons.FirstOrDefault(r => r != null && r.name == entry.Key);
                case CodexCategory.Items: return gear.items.FirstOrDefault(r => r != null && r.name == entry.Key);
                case CodexCategory.Essences: return gear.essences.FirstOrDefault(r => r != null && r.name == entry.Key);
                default: return null;
            }
        }

        /// <summary>The dark ability behind a page; null for any other page.</summary>
        public static UpgradeResource.Reference DarkOf(CodexEntry entry)
        {
            if (entry == null || entry.Category != CodexCategory.DarkAbilities) return null;
            return UpgradeResource.instance?.upgradeReferences?.FirstOrDefault(r => r != null && r.name == entry.Key);
        }

        /// <summary>A gear page's effect and its story, from the game's texts; the effect falls back to
        /// the gear's own description. Empty for a page without gear.</summary>
        public static (string effect, string flavor) GearTexts(CodexEntry entry)
        {
            if (entry == null) return ("", "");
            if (Texts.TryGetValue(entry.Id, out var known)) return known;
            string key = GearOf(entry)?.displayNameKey ?? DarkOf(entry)?.displayNameKey ?? "";
            string effect = key.Length > 0 ? Localize(key.Replace("/name", "/desc")) : "";
            string flavor = key.Length > 0 ? Localize(key.Replace("/name", "/flavor")) : "";
            if (effect.Length == 0)
                WithPrefab(GearOf(entry), prefab =>
                {
                    Gear gear = prefab.GetComponent<Gear>();
                    if (gear != null) effect = DescriptionPatches.PlainText(() => gear.description) ?? "";
                });
            var texts = (effect, flavor);
            Texts[entry.Id] = texts;
            return texts;
        }

        /// <summary>A quintessence's active skill: its name and what it does; empty for other pages.</summary>
        public static (string name, string desc) ActiveTexts(CodexEntry entry)
        {
            if (entry == null || entry.Category != CodexCategory.Essences) return ("", "");
            if (Actives.TryGetValue(entry.Id, out var known)) return known;
            GearReference reference = GearOf(entry);
            string key = reference?.displayNameKey ?? "";
            string name = key.Length > 0 ? Localize(key.Replace("/name", "/active/name")) : "";
            string desc = key.Length > 0 ? Localize(key.Replace("/name", "/active/desc")) : "";
            if (desc.Length == 0)
                WithPrefab(reference, prefab =>
                {
                    Quintessence essence = prefab.GetComponent<Quintessence>();
                    if (essence != null) desc = essence.activeDescription ?? "";
                });
            var texts = (name, desc);
            Actives[entry.Id] = texts;
            return texts;
        }

        /// <summary>The picture of a fragment ("fragment:&lt;name&gt;") the player carries; null when none.</summary>
        public static Sprite FragmentIcon(string id)
        {
            string name = id != null && id.StartsWith("fragment:", StringComparison.Ordinal) ? id.Substring("fragment:".Length) : id;
            var fragments = Singleton<Service>.Instance?.levelManager?.player?.playerComponents?.inventory?.fragment?.fragments;
            Gear fragment = fragments?.FirstOrDefault(f => f != null && CleanName(f.name) == name);
            return fragment != null ? fragment.icon ?? fragment.thumbnail : null;
        }

        /// <summary>
        /// The page a boss's body part or phase is counted on: the end bosses' parts and phases go to
        /// their first page; any other page is its own.
        /// </summary>
        public static string BossPageOf(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return "";
            if (entryId.IndexOf("Leiana", StringComparison.Ordinal) >= 0) return "enemy:LeianaShortHair";
            return History.RunPages.EndBossOf(entryId) ?? entryId;
        }

        /// <summary>Loads a gear's prefab for a moment, as the descriptions do.</summary>
        private static void WithPrefab(GearReference reference, Action<GameObject> use)
        {
            if (reference == null) return;
            try
            {
                var handle = reference is WeaponReference w ? w.LoadAsync().handle
                    : reference is ItemReference i ? i.LoadAsync().handle
                    : reference is EssenceReference e ? e.LoadAsync().handle
                    : reference.LoadAsync().handle;
                try
                {
                    GameObject prefab = handle.WaitForCompletion();
                    if (prefab != null) use(prefab);
                }
                finally
                {
                    if (handle.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(handle);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Codex: " + reference.name + " could not be read: " + ex.Message);
            }
        }
    }
}
