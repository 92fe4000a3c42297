// Stand-in for the game's code (Assembly-CSharp), namespace Hardmode (the Dark Mirror): not the real game, only the members this project calls.
using Data;
using Singletons;

namespace Hardmode
{
    /// <summary>The Dark Mirror mode: whether it is on and its levels.</summary>
    public partial class HardmodeManager : Singleton<HardmodeManager>
    {
        public bool hardmode;

        public bool emperorCleared => GameData.HardmodeProgress.instance.demonCastleDefense.emperorCleared;
        public int currentLevel => GameData.HardmodeProgress.hardmodeLevel;
        public int maxLevel => GameData.HardmodeProgress.maxLevel;
        public int clearedLevel => GameData.HardmodeProgress.clearedLevel;
    }
}

namespace Hardmode.Darktech
{
    /// <summary>A dark technology of the Dark Mirror's castle.</summary>
    public partial class DarktechData
    {
        public enum Type
        {
            HealthAuxiliaryEquipment,
            SkullManufacturingMachine,
            ItemRotationEquipment,
            OmenAmplifier,
        }
    }
}

namespace Hardmode.DCDefense
{
    /// <summary>The clues to the demon castle's hidden boss.</summary>
    public partial class HiddenBossClues
    {
        public enum Type
        {
            First,
            Second,
            Third,
        }
    }
}
