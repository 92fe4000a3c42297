// Stand-in for the game's gear catalogue (what GearResource lists, with the texts of its keys): not the real game.
// A few skulls (the starting one with its skill), items and quintessences, each a prefab kept out of play with the
// parts the descriptions read: a skull's attack damage and blow, an item's stat bonus and hit, a quintessence's hit;
// and the inscriptions' settings (steps, texts, a prefab whose last step strikes). Each prefab is listed in the addressable assets under its name (an
// inscription's under a GUID), where a reference's load finds it.
using Characters;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using Characters.Operations;
using GameResources;
using UnityEngine;

namespace StandIn
{
    public static class Catalogue
    {
        public static void Fill(GearResource resource)
        {
            GameObject prefabs = new GameObject("Gear prefabs");
            prefabs.SetActive(false);
            Object.DontDestroyOnLoad(prefabs);
            resource.weapons.Add(Skull(prefabs, "Skull", Rarity.Common, 10, 12, 1f, "A plain skull."));
            resource.weapons.Add(Skull(prefabs, "Swordsman", Rarity.Rare, 14, 16, 1.5f, "Cuts twice as it swings."));
            resource.weapons.Add(Skull(prefabs, "Mage", Rarity.Legendary, 20, 24, 2f, "Burns what it strikes."));
            resource.items.Add(Item(prefabs, "Whetstone", Rarity.Common, 0.2, 30, Inscription.Key.FairyTale, Inscription.Key.Landfall, Title.None));
            resource.items.Add(Item(prefabs, "BoneRing", Rarity.Rare, 0.3, 40, Inscription.Key.FairyTale, Inscription.Key.ThreeBrave, Title.None));
            resource.items.Add(Item(prefabs, "OldCrown", Rarity.Legendary, 0.5, 60, Inscription.Key.FairyTale, Inscription.Key.WarlockLv3, Title.None));
            resource.items.Add(Item(prefabs, "GodsHorn", Rarity.Unique, 0.4, 50, Inscription.Key.FairyTale, Inscription.Key.Landfall, Title.MythologyPack));
            resource.essences.Add(Essence(prefabs, "Wisp", Rarity.Common, 25));
            resource.essences.Add(Essence(prefabs, "Golem", Rarity.Rare, 45));
            Synergy = ScriptableObject.CreateInstance<SynergySettings>();
            foreach (Inscription.Key key in Inscription.keys)
                if (key != Inscription.Key.None) Synergy.settings[key] = Settings(prefabs, key);
        }

        /// <summary>The inscriptions' settings that the player's synergy is made from.</summary>
        public static SynergySettings Synergy;

        /// <summary>An inscription's settings: the item counts of its steps (two items reach Fairy Tale's last), a text for
        /// each step, and its prefab, whose last step strikes.</summary>
        private static InscriptionSettings Settings(GameObject prefabs, Inscription.Key key)
        {
            string[] steps = key == Inscription.Key.FairyTale ? new[] { "0", "1", "2" } : new[] { "0", "2", "4" };
            GameObject body = new GameObject(key.ToString());
            body.transform.SetParent(prefabs.transform, false);
            GameObject last = new GameObject("Step " + (steps.Length - 1));
            last.transform.SetParent(body.transform, false);
            FixedHit hit = last.AddComponent<FixedHit>();
            hit._attribute = Damage.Attribute.Magic;
            hit._fixedDamage = 35;
            // Listed under a GUID of its key, as the game's references name their assets.
            string guid = "00000000-0000-0000-0000-" + ((int)key).ToString("D12");
            UnityEngine.AddressableAssets.Addressables.Catalogue[guid] = body;
            for (int i = 1; i < steps.Length; i++)
                Localization._strings["synergy/key/" + key + "/desc/" + i] = "Count " + steps[i] + ": "
                    + (i < steps.Length - 1 ? "a blessing." : "a spirit strikes for " + hit._fixedDamage + " magic damage.");
            return new InscriptionSettings { reference = new UnityEngine.AddressableAssets.AssetReference(guid), steps = steps };
        }

        private static WeaponReference Skull(GameObject prefabs, string name, Rarity rarity, float min, float max, float multiplier, string text)
        {
            Weapon skull = Prefab<Weapon>(prefabs, name, "skull", rarity, text);
            skull.type = Characters.Gear.Gear.Type.Weapon;
            AttackDamage damage = skull.gameObject.AddComponent<AttackDamage>();
            damage.minAttackDamage = min;
            damage.maxAttackDamage = max;
            // Its basic attack, the equipping player's action, whose blow deals a share of the skull's attack damage.
            GameBoot.Act(null, skull.transform, Characters.Actions.Action.Type.BasicAttack, typeof(Characters.Operations.Attack.InstantAttack))
                .gameObject.AddComponent<Strike>()._damageMultiplier = multiplier;
            if (name == "Skull") Skill(skull);
            return Reference(new WeaponReference(), skull, "skull");
        }

        /// <summary>The starting skull's skill, on the skill key with a 5 s cooldown: a shot that poisons what it hits, its
        /// blow the skull's attack damage, and a summon.</summary>
        private static void Skill(Weapon skull)
        {
            Characters.Actions.Motion skill = GameBoot.Act(null, skull.transform, Characters.Actions.Action.Type.Skill,
                typeof(FireProjectile), typeof(Characters.Operations.Summon.SummonCharacter));
            skill.action.cooldown = new Characters.Cooldowns.CooldownSerializer { type = Characters.Cooldowns.CooldownSerializer.Type.Skill, _cooldownTime = 5f };
            skill.gameObject.AddComponent<Strike>();
            SkillInfo info = skill.gameObject.AddComponent<SkillInfo>();
            info.key = "PoisonShot";
            info._description = "A shot that poisons what it hits, and a summon that fights for 8 s.";
            info.action = skill.action;
            skull.skills.Add(info);
            skull.currentSkills.Add(info);
        }

        private static ItemReference Item(GameObject prefabs, string name, Rarity rarity, double physical, float hit, Inscription.Key keyword1, Inscription.Key keyword2, Title dlc)
        {
            Item item = Prefab<Item>(prefabs, name, "item", rarity, "Physical attack +" + physical * 100 + "%; strikes for " + hit + " physical damage.");
            item.type = Characters.Gear.Gear.Type.Item;
            item.keyword1 = keyword1;
            item.keyword2 = keyword2;
            item.gameObject.AddComponent<StatBonus>()._stat = new Stat.Values(new Stat.Value(Stat.Category.Constant, Stat.Kind.PhysicalAttackDamage, physical));
            Part<FixedHit>(item, "Effect")._fixedDamage = hit;
            ItemReference reference = Reference(new ItemReference(), item, "item");
            reference.prefabKeyword1 = keyword1;
            reference.prefabKeyword2 = keyword2;
            reference.dlcTitle = dlc;
            return reference;
        }

        private static EssenceReference Essence(GameObject prefabs, string name, Rarity rarity, float hit)
        {
            Quintessence essence = Prefab<Quintessence>(prefabs, name, "quintessence", rarity, "A spirit bound to its holder.");
            essence._activeDescription = "Calls a spirit that strikes for " + hit + " magic damage.";
            essence.type = Characters.Gear.Gear.Type.Quintessence;
            FixedHit active = Part<FixedHit>(essence, "Active");
            active._attribute = Damage.Attribute.Magic;
            active._fixedDamage = hit;
            return Reference(new EssenceReference(), essence, "quintessence");
        }

        private static T Prefab<T>(GameObject prefabs, string name, string kind, Rarity rarity, string text) where T : Characters.Gear.Gear
        {
            GameObject body = new GameObject(name);
            body.transform.SetParent(prefabs.transform, false);
            T gear = body.AddComponent<T>();
            // On the ground the gear is taken through its dropped part.
            gear.dropped = gear is Weapon ? body.AddComponent<Level.DroppedWeapon>() : gear is Item ? body.AddComponent<Level.DroppedItem>() : body.AddComponent<Level.DroppedGear>();
            gear.dropped._collider = body.AddComponent<BoxCollider2D>();
            gear.rarity = rarity;
            gear._keyBase = kind + "/" + name;
            gear._description = text;
            Localization._strings[kind + "/" + name + "/desc"] = text;
            UnityEngine.AddressableAssets.Addressables.Catalogue[name] = body;
            return gear;
        }

        private static T Part<T>(Characters.Gear.Gear gear, string name) where T : Component
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(gear.transform, false);
            return part.AddComponent<T>();
        }

        private static T Reference<T>(T reference, Characters.Gear.Gear gear, string kind) where T : GearReference
        {
            reference.name = gear.name;
            reference.type = gear.type;
            reference.rarity = gear.rarity;
            reference.displayNameKey = kind + "/" + gear.name + "/name";
            reference.asset = gear;
            return reference;
        }
    }
}

namespace Characters.Operations
{
    /// <summary>A blow of a skull: a share of the skull's attack damage.</summary>
    public partial class Strike : CharacterOperation
    {
        public Damage.Attribute _attribute;
        public float _damageMultiplier = 1f;
    }

    /// <summary>A hit of fixed damage (an item's effect, a quintessence's active).</summary>
    public partial class FixedHit : CharacterOperation
    {
        public Damage.Attribute _attribute;
        public float _fixedDamage;
    }
}

namespace Characters.Gear.Items
{
    /// <summary>An item's stat bonus: on its owner's stats while the item is equipped.</summary>
    public partial class StatBonus : MonoBehaviour
    {
        public Stat.Values _stat;
        [System.NonSerialized]
        public Stat _attached;

        /// <summary>Follows the item: on the owner's stats from the frame it is equipped, off once it is not.</summary>
        public void Update()
        {
            Characters.Gear.Gear gear = GetComponent<Characters.Gear.Gear>();
            Stat owner = gear != null && gear.state == Characters.Gear.Gear.State.Equipped && gear.owner != null ? gear.owner.stat : null;
            if (owner == _attached) return;
            OnDestroy();
            if (owner != null) owner.AttachValues(_stat);
            _attached = owner;
        }

        public void OnDestroy()
        {
            _attached?.DetachValues(_stat);
            _attached = null;
        }
    }
}
