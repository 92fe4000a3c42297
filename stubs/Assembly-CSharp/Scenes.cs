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

    /// <summary>The title scene: once its logos have played, a key starts the game.</summary>
    public partial class Main : Scene<Main>
    {
        public int _titleFrame = -1;

        public void Start()
        {
            LogoAnimationsCompleted();
        }

        /// <summary>The title is up and takes a key.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogoAnimationsCompleted()
        {
            _titleFrame = Time.frameCount;
            GameObject title = new GameObject("Title");
            title.transform.SetParent(transform, false);
            title.AddComponent<Canvas>();
            TMPro.TextMeshProUGUI press = new GameObject("Press").AddComponent<TMPro.TextMeshProUGUI>();
            press.transform.SetParent(title.transform, false);
            press.text = "Press any key";
        }

        public void Update()
        {
            if (_titleFrame >= 0 && Time.frameCount > _titleFrame && Input.anyKeyDown) StartGame();
        }

        /// <summary>Leaves the title for the game: the play scene and a player in the castle.</summary>
        public void StartGame()
        {
            StandIn.GameBoot.StartGame();
            Destroy(gameObject);
        }
    }
}
