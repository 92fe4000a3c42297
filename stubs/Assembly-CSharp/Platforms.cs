// Stand-in for the game's code (Assembly-CSharp), namespace Platforms: not the real game, only the members this project calls.
// The save file model lives in memory; SaveDataToFile writes it through the platform's save system, to the game's
// .dat file in its persistent data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Singletons;
using UnityEngine;

namespace Platforms
{
    /// <summary>The game's achievements.</summary>
    public partial class Achievement
    {
        public enum Type
        {
            TheLegendBegins,
            RookieWelcome,
            NewBeginning,
            SavedElderEnt,
            TheendofGoldManeKnights,
            FakeGoddessGone,
            LeoniasFall,
            FirstHeroLastBattle,
            TheWarBegins,
            TruePeace,
            TrueSalvation,
            GoHome,
            HeroSlayer,
            Darkheart,
            AnotherHarmonia,
            BoneSpecialist,
            WitchsHelp,
            HiddenExistence,
        }

        public const int BoneSpecialistCount = 100;
        public const int WitchsHelpCount = 10;
    }

    /// <summary>One key and value of the save file.</summary>
    [Serializable]
    public partial class SaveItem<T>
    {
        public string Key { get; set; }
        public T Value { get; set; }
    }

    /// <summary>The save file: lists of keyed values.</summary>
    [Serializable]
    public partial class SaveFileModel
    {
        public List<SaveItem<string>> StringData { get; set; } = new List<SaveItem<string>>();
        public List<SaveItem<int>> IntData { get; set; } = new List<SaveItem<int>>();
        public List<SaveItem<float>> FloatData { get; set; } = new List<SaveItem<float>>();
        public List<SaveItem<bool>> BoolData { get; set; } = new List<SaveItem<bool>>();
        public List<SaveItem<ulong>> UlongData { get; set; } = new List<SaveItem<ulong>>();

        public static SaveFileModel FromJson(ref string json)
        {
            if (string.IsNullOrEmpty(json)) return new SaveFileModel();
            return JsonSerializer.Deserialize<SaveFileModel>(json) ?? new SaveFileModel();
        }

        public string ToJson() => JsonSerializer.Serialize(this);

        public void SetBool(string key, bool value) => Set(BoolData, key, value);

        public void SetInt(string key, int value) => Set(IntData, key, value);

        public void SetString(string key, string value) => Set(StringData, key, value);

        public int GetInt(string key, int defaultValue)
        {
            SaveItem<int> item = IntData.FirstOrDefault(i => i.Key == key);
            return item != null ? item.Value : defaultValue;
        }

        public bool GetBool(string key) => BoolData.FirstOrDefault(i => i.Key == key)?.Value ?? false;

        public string GetString(string key) => StringData.FirstOrDefault(i => i.Key == key)?.Value;

        private static void Set<T>(List<SaveItem<T>> list, string key, T value)
        {
            SaveItem<T> item = list.FirstOrDefault(i => i.Key == key);
            if (item == null) list.Add(new SaveItem<T> { Key = key, Value = value });
            else item.Value = value;
        }
    }

    /// <summary>A DLC and whether the user owns it.</summary>
    public partial class Dlc
    {
        public bool owned;
    }

    public partial class DlcManager
    {
        public Dlc mythologyPack = new Dlc();
    }

    /// <summary>The platform the game runs on (Steam): the user, the DLCs, the save.</summary>
    public partial class Platform
    {
        public string userName = Steamworks.SteamFriends.GetPersonaName();
        public DlcManager dlcManager = new DlcManager();
        public SaveFileModel data = new SaveFileModel();
        public Steam.SteamSaveSystem saveSystem;
    }

    /// <summary>Reaches the platform: the save, the achievements.</summary>
    public partial class PlatformManager : PersistentSingleton<PlatformManager>
    {
        public Platform platform = new Platform();
        public readonly List<Achievement.Type> _achievements = new List<Achievement.Type>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAchievement(Achievement.Type achievementType)
        {
            if (!_achievements.Contains(achievementType)) _achievements.Add(achievementType);
            Steamworks.SteamUserStats.SetAchievement(achievementType.ToString());
        }

        public void SaveDataToFile()
        {
            platform.saveSystem?.Save(platform.data);
        }
    }

    /// <summary>Pauses the game while the platform's overlay is open.</summary>
    public partial class PlatformPauseHandler : MonoBehaviour
    {
    }
}

namespace Platforms.Steam
{
    /// <summary>Reads and writes the save file in the game's persistent data folder.</summary>
    public partial class SteamSaveSystem
    {
        public string _saveFilePath;
        public string _tempFilePath;
        public string _backupFilePath;

        public SteamSaveSystem()
        {
            _saveFilePath = Path.Combine(Application.persistentDataPath, "SaveData.dat");
            _tempFilePath = _saveFilePath + ".tmp";
            _backupFilePath = _saveFilePath + ".bak";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SaveFileModel Load()
        {
            if (!File.Exists(_saveFilePath)) return new SaveFileModel();
            string json = File.ReadAllText(_saveFilePath);
            return SaveFileModel.FromJson(ref json);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save(SaveFileModel data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_saveFilePath));
            File.WriteAllText(_tempFilePath, data.ToJson());
            if (File.Exists(_saveFilePath)) File.Copy(_saveFilePath, _backupFilePath, true);
            File.Copy(_tempFilePath, _saveFilePath, true);
            File.Delete(_tempFilePath);
        }
    }
}
