// Stand-in for the game's code (Assembly-CSharp, namespaces Characters.Gear.*): not the real game, only the members this project calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Characters.Cooldowns;
using Characters.Gear.Synergy.Inscriptions;
using UnityEngine;

namespace Characters.Gear
{
    public partial class Gear : MonoBehaviour
    {
        /// <summary>
        /// Gear types mostly hold fields that read back as set. Discard raises onDiscard before
        /// clearing the owner and destroying the object. Weapon.SetSkills rebuilds currentSkills
        /// from the matching keys in the given order and skips unknown ones. ValueGauge counts as
        /// full once currentValue reaches maxValue, and Quintessence.Use runs its active delegate,
        /// then onUse. CooldownSerializer builds its running Time lazily from _cooldownTime, so
        /// remainPercent is remainTime over cooldownTime, or 0 when that is zero or less; for
        /// example, 3 of 12 seconds gives 0.25.
        /// </summary>
        public enum Type
        {
            Weapon,
            Item,
            Quintessence,
            Upgrade,
        }

        public enum State
        {
            Dropped,
            Equipped,
        }

        [Flags]
        public enum Tag
        {
            None = 0,
            Roguelike = 1 << 0,
            Omen = 1 << 1,
            Skul = 1 << 2,
        }

        public Type type;
        public State state;
        public Rarity rarity;
        public Tag gearTag;
        public bool destructible = true;
        public bool lootable = true;
        public Character owner;
        public Level.DroppedGear dropped;
        /// <summary>Where its texts are keyed ("skull/Mage"); its name is the game's text of "/name" after it.</summary>
        public string _keyBase;
        public string displayName => GameResources.Localization.TryGetLocalizedString(_keyBase + "/name", out string text) ? text : name;
        public Sprite icon;
        public Sprite thumbnail;
        public string _description;

        public event Action<Gear> onDiscard;

        public string description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _description; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
        }

        /// <summary>Throws the gear away: raises onDiscard while it is still equipped, as the game does, then
        /// destroys it.</summary>
        public void Discard()
        {
            onDiscard?.Invoke(this);
            state = State.Dropped;
            owner = null;
            Destroy(gameObject);
        }
    }
}

namespace Characters.Gear.Items
{
    public partial class Item : Characters.Gear.Gear
    {
        public Inscription.Key keyword1;
        public Inscription.Key keyword2;
    }
}

namespace Characters.Gear.Weapons
{
    public partial class Weapon : Characters.Gear.Gear
    {
        public enum Category
        {
            Balance,
            Power,
            Speed,
            Ranged,
            Magic,
        }

        public Category category;
        public bool upgradable;
        public GameResources.WeaponReference nextLevelReference;
        public int _skillSlots = 2;
        public List<SkillInfo> skills = new List<SkillInfo>();
        public List<SkillInfo> currentSkills = new List<SkillInfo>();
        public Characters.Gear.Weapons.Gauges.Gauge gauge;
        public GameObject equipped;
        public string _activeDescription;

        public string activeDescription
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _activeDescription; }
        }

        /// <summary>Picks the current skills by key from the weapon's skills.</summary>
        public void SetSkills(string[] keys, bool applyChanges)
        {
            currentSkills = new List<SkillInfo>();
            foreach (var key in keys)
            {
                var skill = skills.Find(s => s != null && s.key == key);
                if (skill != null)
                {
                    currentSkills.Add(skill);
                }
            }
        }

        public void UnapplyAllSkillChanges()
        {
        }

        public void ApplyAllSkillChanges()
        {
        }
    }

    public partial class SkillInfo : MonoBehaviour
    {
        public string key;
        public string displayName => GameResources.Localization.TryGetLocalizedString("skill/" + key + "/name", out string text) ? text : key;
        public bool hasAlways;
        public Characters.Actions.Action action;
        public string _description;

        public string description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _description; }
        }
    }

    /// <summary>The skull's idle wait.</summary>
    public partial class SkulWait : MonoBehaviour
    {
        public Weapon _weapon;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public System.Collections.IEnumerator CCheckWait()
        {
            yield return null;
        }
    }
}

namespace Characters.Gear.Weapons.Gauges
{
    public partial class Gauge : MonoBehaviour
    {
    }

    public partial class ValueGauge : Gauge
    {
        public float currentValue;
        public float maxValue;

        public bool isMax()
        {
            return currentValue >= maxValue;
        }

        public void FillUp()
        {
            currentValue = maxValue;
        }
    }
}

namespace Characters.Gear.Quintessences
{
    public partial class Quintessence : Characters.Gear.Gear
    {
        public CooldownSerializer cooldown = new CooldownSerializer();
        public Action<Quintessence> _active;
        public string _activeDescription;

        public event Action onUse;

        public string activeDescription
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _activeDescription; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Use()
        {
            _active?.Invoke(this);
            onUse?.Invoke();
        }
    }
}

namespace Characters.Gear.Quintessences.Effects
{
    public partial class QuintessenceEffect : MonoBehaviour
    {
        public partial class Subcomponents
        {
            public QuintessenceEffect[] components = new QuintessenceEffect[0];

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Invoke(Quintessence quintessence)
            {
            }
        }
    }
}

namespace Characters.Gear.Upgrades
{
    public partial class UpgradeObject : MonoBehaviour
    {
        public enum Type
        {
            Normal,
            Cursed,
        }

        public UpgradeResource.Reference reference;
        public string displayName;
        public int level;
    }

    public partial class UpgradeResource : ScriptableObject
    {
        public partial class Reference
        {
            public static string curseText = "";

            public string name;
            public string displayNameKey;
            public int maxLevel;
            public bool needUnlock;
            public UpgradeObject.Type type;
            public int[] prices = new int[0];
            public Sprite icon;
            public Sprite thumbnail;
            public int currentLevel;

            public int GetCurrentLevel()
            {
                return currentLevel;
            }

            public string GetDescription(int level, string prefix, string suffix)
            {
                return prefix + displayNameKey + suffix;
            }
        }

        public static UpgradeResource instance;

        public List<Reference> upgradeReferences = new List<Reference>();
    }
}

namespace Characters.Cooldowns
{
    [System.Serializable]
    public partial class CooldownSerializer
    {
        public enum Type
        {
            None,
            Time,
            Skill,
        }

        [System.Serializable]
        public partial class Time
        {
            public float remainTime;
            public float cooldownTime;
            public float cooldownSpeed = 1f;

            public float GetCooldownSpeed()
            {
                return cooldownSpeed;
            }
        }

        public Type type;
        /// <summary>The cooldown's seconds, as the gear's settings hold them.</summary>
        public float _cooldownTime;
        public int stacks;
        [System.NonSerialized]
        private Time _running;

        /// <summary>The cooldown as it runs, made from the settings' seconds when first asked for.</summary>
        public Time time => _running ?? (_running = new Time { cooldownTime = _cooldownTime });

        public double remainPercent => time.cooldownTime <= 0 ? 0.0 : time.remainTime / time.cooldownTime;
    }
}
