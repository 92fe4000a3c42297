// Stand-in for the game's code (Assembly-CSharp): not the real game. Game methods that read the player
// (Singleton<Service>.Instance.levelManager.player), one of each kind that the preloader's PlayerReadRules sorts them
// into, so that the preloader has reads to find, classify and rewrite. Plain bodies, no game logic.
using Characters;
using Scenes;
using Services;
using Singletons;
using UnityEngine;

namespace Characters.AI
{
    public partial class AIController
    {
        /// <summary>An enemy choosing its target: a Target read (namespace Characters.AI).</summary>
        public Character ChooseTarget()
        {
            return Singleton<Service>.Instance.levelManager.player;
        }
    }
}

namespace Characters.Gear
{
    public partial class Gear
    {
        /// <summary>Gear acting for its owner: an Owner read (namespace Characters.Gear).</summary>
        public Character OwnerOfGear()
        {
            return Singleton<Service>.Instance.levelManager.player;
        }
    }
}

namespace UI.Hud
{
    public partial class HeadupDisplay
    {
        /// <summary>The HUD shows this game's player: a Local read (namespace UI).</summary>
        public Character ShownCharacter()
        {
            return Singleton<Service>.Instance.levelManager.player;
        }
    }
}

namespace Level
{
    public partial class Map
    {
        /// <summary>A map script at the player's position: a World read (namespace Level).</summary>
        public Vector3 PlayerPosition()
        {
            return Singleton<Service>.Instance.levelManager.player.transform.position;
        }

        /// <summary>The camera follows the player: Local by the camera pattern, whatever the namespace says.</summary>
        public void TrackPlayer()
        {
            Scene<GameBase>.instance.cameraController.StartTrack(Singleton<Service>.Instance.levelManager.player.transform);
        }
    }
}

namespace Scenes
{
    public partial class GameBase
    {
        /// <summary>A read in a namespace that no rule names: undecided, left as it is.</summary>
        public Character PlayerOfScene()
        {
            return Singleton<Service>.Instance.levelManager.player;
        }
    }
}
