// Stand-in for the game's code (Assembly-CSharp), namespace UI.Pause: not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using FX;
using InControl;
using Scenes;
using UserInput;
using UnityEngine;

namespace UI.Pause
{
    /// <summary>The pause window; its first page is the <see cref="Menu"/>.</summary>
    public partial class Panel : Dialogue
    {
        public SoundInfo _closeSound;
        public SoundInfo _selectSound;

        /// <summary>Going back closes the pause window.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Return()
        {
            Close();
        }
    }

    /// <summary>The pause window's menu page (resume, settings, controls, quit).</summary>
    public partial class Menu : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
        }
    }

    /// <summary>The controls page: shows the keys of the last used input device.</summary>
    public partial class Controls : MonoBehaviour
    {
        /// <summary>Follows the last input type; subscribes without ever unsubscribing, as the game does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            KeyMap map = KeyMapper.Map;
            if (map != null) map.OnSimplifiedLastInputTypeChanged += OnSimplifiedLastInputTypeChanged;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable()
        {
        }

        public void OnSimplifiedLastInputTypeChanged(BindingSourceType type)
        {
        }
    }

    /// <summary>Opens the pause window when the pause key is pressed, unless the key is the swap menu's.</summary>
    public partial class PauseEventSystem : MonoBehaviour
    {
        public void Update()
        {
            GearPopup.ItemSelect swap = Scene<GameBase>.instance != null ? Scene<GameBase>.instance.uiManager.itemSelect : null;
            if (Input.GetKeyDown(KeyCode.Escape) && (swap == null || (!swap.gameObject.activeSelf && swap._leftFrame != Time.frameCount))) Run();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run()
        {
            UIManager ui = Scene<GameBase>.instance != null ? Scene<GameBase>.instance.uiManager : null;
            if (ui == null || ui._pause == null) return;
            if (ui._pause.gameObject.activeSelf) ui._pause.Return();
            else ui.ShowPausePopup();
        }
    }
}
