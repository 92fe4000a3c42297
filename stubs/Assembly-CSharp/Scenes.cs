// Stand-in for the game's code (Assembly-CSharp), namespace Scenes: not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using UI;
using UnityEngine;

namespace Scenes
{
    /// <summary>A scene's root behaviour; the running one is reachable through <see cref="instance"/>.</summary>
    public partial class Scene<T> : MonoBehaviour where T : Scene<T>
    {
        public static T instance;

        public virtual void Awake()
        {
            instance = (T)this;
        }

        public virtual void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    /// <summary>The scene of play: the UI, the cameras.</summary>
    public partial class GameBase : Scene<GameBase>
    {
        public UIManager uiManager;
        public CameraController cameraController;
        public CameraController minimapCameraController;
        public Camera camera;
    }

    /// <summary>The title scene.</summary>
    public partial class Main : Scene<Main>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogoAnimationsCompleted()
        {
        }

        /// <summary>Leaves the title for the game: the play scene and a player in the castle.</summary>
        public void StartGame()
        {
            StandIn.GameBoot.StartGame();
            Destroy(gameObject);
        }
    }
}
