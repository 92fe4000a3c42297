// Stand-in for the game's code (Assembly-CSharp), namespace Data: not the real game, only the members this project calls.
// The save data is read from and written to the platform's save file model (PlatformManager.platform.data), under
// keys such as "Save/hasSave"; the platform's save system writes the model to disk.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Data
{
    /// <summary>One value of the save data.</summary>
    public abstract partial class Data<T>
    {
        public T value;

        /// <summary>The key of the save file model it is written under.</summary>
        public string key;

        public virtual void Save()
        {
        }

        public virtual void Reset()
        {
            value = default;
        }
    }

    public partial class BoolData : Data<bool>
    {
    }

    public partial class IntData : Data<int>
    {
        public override void Save()
        {
            if (key != null) GameData.model.SetInt(key, value);
        }
    }

    /// <summary>A flag per member of an enum.</summary>
    public partial class BoolDataEnumArray<T> : IEnumerable<KeyValuePair<T, BoolData>> where T : struct, Enum
    {
        public readonly Dictionary<T, BoolData> _data = new Dictionary<T, BoolData>();

        public BoolDataEnumArray()
        {
            foreach (T key in Enum.GetValues(typeof(T))) _data[key] = new BoolData();
        }

        public bool GetData(T key) => _data[key].value;

        public void SetData(T key, bool value) => _data[key].value = value;

        public IEnumerator<KeyValuePair<T, BoolData>> GetEnumerator() => _data.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A sum of values held by keys (for multipliers).</summary>
    public partial class SumDouble
    {
        public readonly Dictionary<object, double> _values = new Dictionary<object, double>();

        public double total
        {
            get
            {
                double sum = 0;
                foreach (double v in _values.Values) sum += v;
                return sum;
            }
        }

        public void AddOrUpdate(object key, double value) => _values[key] = value;

        public bool Remove(object key) => _values.Remove(key);
    }

    /// <summary>The game's save data.</summary>
    public static partial class GameData
    {
        /// <summary>The save file model the data is read from and written to.</summary>
        public static Platforms.SaveFileModel model => Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.platform.data;

        /// <summary>Reads the data from the save file model.</summary>
        public static void Initialize()
        {
            Save.instance = new Save();
            Save.instance.Load();
            Progress.instance = new Progress();
            Progress.deaths = model.GetInt("Progress/deaths", 0);
            HardmodeProgress.instance = new HardmodeProgress();
            Currency.Initialize();
            foreach (Currency currency in Currency.currencies.Values)
            {
                currency.balance = model.GetInt(currency.key, 0);
                currency.income = model.GetInt(currency.incomeKey, 0);
            }
            Settings.language = model.GetString("Settings/language") ?? "English";
        }

        /// <summary>The run in progress: where it is and the gear held (by name).</summary>
        public partial class Save
        {
            public static Save instance = new Save();

            public IntData _randomSeed = new IntData { key = "Save/randomSeed" };
            public bool hasSave;
            public int chapterIndex;
            public int stageIndex;
            public int pathIndex;
            public int nodeIndex;
            public int weaponIndex;
            public string[] weapons = new string[2];
            public string[] items = new string[9];
            public string[] essences = new string[1];

            public int randomSeed
            {
                get => _randomSeed.value;
                set => _randomSeed.value = value;
            }

            public void Load()
            {
                Platforms.SaveFileModel data = model;
                hasSave = data.GetBool("Save/hasSave");
                _randomSeed.value = data.GetInt(_randomSeed.key, 0);
                chapterIndex = data.GetInt("Save/chapterIndex", 0);
                stageIndex = data.GetInt("Save/stageIndex", 0);
                pathIndex = data.GetInt("Save/pathIndex", 0);
                nodeIndex = data.GetInt("Save/nodeIndex", 0);
                weaponIndex = data.GetInt("Save/weaponIndex", 0);
                foreach (var (key, names) in Gear())
                    for (int i = 0; i < names.Length; i++) names[i] = data.GetString(key + i);
                foreach (FieldInfo count in Progress.runCounts) count.SetValue(null, data.GetInt("Progress/" + count.Name, 0));
            }

            public void SaveAll()
            {
                Platforms.SaveFileModel data = model;
                data.SetBool("Save/hasSave", hasSave);
                _randomSeed.Save();
                data.SetInt("Save/chapterIndex", chapterIndex);
                data.SetInt("Save/stageIndex", stageIndex);
                data.SetInt("Save/pathIndex", pathIndex);
                data.SetInt("Save/nodeIndex", nodeIndex);
                data.SetInt("Save/weaponIndex", weaponIndex);
                foreach (var (key, names) in Gear())
                    for (int i = 0; i < names.Length; i++) data.SetString(key + i, names[i] ?? "");
                foreach (FieldInfo count in Progress.runCounts) data.SetInt("Progress/" + count.Name, (int)count.GetValue(null));
                foreach (Currency currency in Currency.currencies.Values)
                {
                    data.SetInt(currency.key, currency.balance);
                    data.SetInt(currency.incomeKey, currency.income);
                }
                data.SetString("Settings/language", Settings.language);
            }

            private (string, string[])[] Gear() => new[] { ("Save/weapon", weapons), ("Save/item", items), ("Save/essence", essences) };

            /// <summary>The game reset for a new run: no saved run, and the run's new seed.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void ResetAll()
            {
                hasSave = false;
                _randomSeed.value = UnityEngine.Random.Range(0, int.MaxValue);
                SaveAll();
            }
        }

        public partial class Progress
        {
            public static Progress instance = new Progress();

            public static int playTime;
            public static int revive;
            public static int deaths;
            public static int kills;
            public static int eliteKills;
            public static int bossKills;
            public static int totalAdventurerKills;
            public static int totalDamage;
            public static int totalTakingDamage;
            public static int bestDamage;
            public static int totalHeal;
            public static int lostHealth;
            public static int encounterWeaponCount;
            public static int encounterItemCount;
            public static int encounterEssenceCount;

            /// <summary>The run's counts: begun again with each new run, and kept in the save with the run (under
            /// "Progress/" and the name), as the run's income is.</summary>
            public static readonly FieldInfo[] runCounts = Array.ConvertAll(new[] { nameof(playTime), nameof(kills), nameof(eliteKills), nameof(bossKills),
                nameof(totalDamage), nameof(totalTakingDamage), nameof(bestDamage), nameof(totalHeal), nameof(encounterWeaponCount),
                nameof(encounterItemCount), nameof(encounterEssenceCount) }, typeof(Progress).GetField);

            public static BoolDataEnumArray<CutScenes.Key> cutscene = new BoolDataEnumArray<CutScenes.Key>();
            public static BoolDataEnumArray<Level.SpecialMap.Type> specialMapEncountered = new BoolDataEnumArray<Level.SpecialMap.Type>();
            public static BoolDataEnumArray<Level.Npc.FieldNpcs.NpcType> fieldNpcEncountered = new BoolDataEnumArray<Level.Npc.FieldNpcs.NpcType>();

            public BoolData _foxRescued = new BoolData();
            public BoolData _ogreRescued = new BoolData();
            public BoolData _druidRescued = new BoolData();
            public BoolData _deathknightRescued = new BoolData();
            public BoolData _arachneTutorial = new BoolData();

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void SaveAll()
            {
                model.SetInt("Progress/deaths", deaths);
            }
        }

        public partial class HardmodeProgress
        {
            public static HardmodeProgress instance = new HardmodeProgress();

            public static int hardmodeLevel;
            public static int maxLevel;
            public static int clearedLevel = -1;

            public static BoolDataEnumArray<Hardmode.Darktech.DarktechData.Type> unlocked = new BoolDataEnumArray<Hardmode.Darktech.DarktechData.Type>();
            public static BoolDataEnumArray<Hardmode.Darktech.DarktechData.Type> activated = new BoolDataEnumArray<Hardmode.Darktech.DarktechData.Type>();

            public DemonCastleDefense demonCastleDefense = new DemonCastleDefense();

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void SaveAll()
            {
            }

            /// <summary>The defence of the demon castle (the Dark Mirror's last part).</summary>
            public partial class DemonCastleDefense
            {
                public bool emperorCleared;
                public int hiddenBossClearedLevel = -1;
                public int fragmentGainCount;
                public int _superInscriptionsGained;

                public readonly System.Collections.Generic.HashSet<Hardmode.DCDefense.HiddenBossClues.Type> _clues = new System.Collections.Generic.HashSet<Hardmode.DCDefense.HiddenBossClues.Type>();

                public int CountOfGainedSuperInscription() => _superInscriptionsGained;

                public bool GetHiddenBossClues(Hardmode.DCDefense.HiddenBossClues.Type type) => _clues.Contains(type);
            }
        }

        public partial class Currency
        {
            public enum Type
            {
                Gold,
                DarkQuartz,
                Bone,
                HeartQuartz,
            }

            public static Currency gold;
            public static Currency darkQuartz;
            public static Currency bone;
            public static Currency heartQuartz;
            public static Dictionary<Type, Currency> currencies;

            public readonly Type type;
            public string key => "Currency/" + char.ToLowerInvariant(type.ToString()[0]) + type.ToString().Substring(1) + "/balance";
            public string incomeKey => key.Replace("/balance", "/income");
            public int balance;
            public int income;
            public int totalIncome;
            public SumDouble multiplier = new SumDouble();

            public Currency(Type type)
            {
                this.type = type;
            }

            static Currency()
            {
                Initialize();
            }

            public static void Initialize()
            {
                gold = new Currency(Type.Gold);
                darkQuartz = new Currency(Type.DarkQuartz);
                bone = new Currency(Type.Bone);
                heartQuartz = new Currency(Type.HeartQuartz);
                currencies = new Dictionary<Type, Currency>
                {
                    { Type.Gold, gold },
                    { Type.DarkQuartz, darkQuartz },
                    { Type.Bone, bone },
                    { Type.HeartQuartz, heartQuartz },
                };
            }

            public void Earn(int amount)
            {
                balance += amount;
                income += amount;
                totalIncome += amount;
            }
        }

        /// <summary>The game's settings, kept in its save ("Settings/language": the language of its texts, English until set).</summary>
        public static partial class Settings
        {
            public static bool easyMode;
            public static string language = "English";
        }

        public static partial class Generic
        {
            public static Tutorial tutorial = new Tutorial();
        }

        /// <summary>The tutorial in progress.</summary>
        public partial class Tutorial
        {
            public bool running;

            public void Stop()
            {
                running = false;
            }
        }
    }
}
