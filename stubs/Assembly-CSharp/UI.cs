// Stand-in for the game's code (Assembly-CSharp), namespace UI: not the real game, only the members this project calls.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UI
{
    /// <summary>Holds the game's UI parts.</summary>
    public partial class UIManager : MonoBehaviour
    {
        public global::UI.Inventory.Panel inventory;
        public global::UI.GearPopup.GearPopupCanvas gearPopupCanvas;
        public global::UI.GearPopup.ItemSelect itemSelect;
        public GameResult gameResult;
        public global::UI.Pause.Panel _pause;
        public LetterBox letterBox;
        public global::UI.Hud.HeadupDisplay headupDisplay;
        public NpcConversation npcConversation;
        public Narration narration;
        public EndingCredit endingCredit;
        public UpgradeShop upgradeShop;
        public UnlockNotice unlockNotice;
        public SystemDialogue systemDialogue;
        public Confirm confirm;

        public void ShowPausePopup()
        {
            if (_pause != null) _pause.Open();
        }
    }

    /// <summary>A window of the game's UI; while one is open the player's input is held.</summary>
    public partial class Dialogue : MonoBehaviour
    {
        public static readonly List<Dialogue> opened = new List<Dialogue>();

        public static bool anyDialogueOpened => opened.Count > 0;

        public virtual void OnEnable()
        {
            if (!opened.Contains(this)) opened.Add(this);
        }

        public virtual void OnDisable()
        {
            opened.Remove(this);
        }

        public void Open()
        {
            gameObject.SetActive(true);
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }
    }

    public partial class LetterBox : MonoBehaviour
    {
        public bool visible;

        public void Disappear(float duration)
        {
            visible = false;
        }
    }

    public partial class NpcConversation : Dialogue
    {
        public bool visible;

        /// <summary>Waits until the player presses the interaction key.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CWaitInput()
        {
            while (!UserInput.KeyMapper.Map.Interaction.WasPressed) yield return null;
        }
    }

    public partial class Narration : MonoBehaviour
    {
        public bool textVisible;
        public bool sceneVisible;
    }

    public partial class EndingCredit : MonoBehaviour
    {
    }

    public partial class UpgradeShop : Dialogue
    {
    }

    public partial class UnlockNotice : Dialogue
    {
    }

    public partial class SystemDialogue : Dialogue
    {
    }

    public partial class Confirm : Dialogue
    {
    }
}

namespace UI
{
    /// <summary>The run's result screen (death or ending).</summary>
    public partial class GameResult : Dialogue
    {
        public GameObject _container;
        public AnimationCurve _curve;
        public UnityEngine.UI.Image _panel;
        public Sprite _emperor10Panel;
        public Sprite _hardmodePanel;
        public Sprite _normalmodePanel;
        public UnityEngine.UI.Image _yourEnemy;
        public Sprite _yourEnemyInHard;
        public Sprite _yourEnemyInNormal;
        public TMPro.TMP_Text _title;
        public TMPro.TMP_Text _subTitle;
        public TMPro.TMP_Text _stageName;
        public TMPro.TMP_Text _playTime;
        public TMPro.TMP_Text _deaths;
        public TMPro.TMP_Text _kills;
        public TMPro.TMP_Text _darkQuartz;
        public TMPro.TMP_Text _gold;
        public TMPro.TMP_Text _bone;
        public TMPro.TMP_Text _totalDamage;
        public TMPro.TMP_Text _totalTakingDamage;
        public TMPro.TMP_Text _bestDamage;
        public TMPro.TMP_Text _totalHeal;
        public TMPro.TMP_Text _encounterWeapon;
        public TMPro.TMP_Text _encounterItem;
        public TMPro.TMP_Text _encounterEssence;
        public GameObject _endingPortrait;
        public UnityEngine.UI.RawImage _deathCam;
        public Transform _gearListContainer;
        public Transform _upgradeListListContainer;
        public GearImageContainer _gearContainerPrefab;
        public GearImageContainer _upgradeContainerPrefab;

        /// <summary>The result of a run that ended in death.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            Open("Game over");
        }

        /// <summary>The result of a run that reached its ending.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowEndingResult()
        {
            Open("Ending");
        }

        private int _openedFrame = -1;

        private void Open(string title)
        {
            _openedFrame = Time.frameCount;
            _title.text = title;
            _stageName.text = Singletons.Singleton<Services.Service>.Instance.levelManager.currentChapter.stageName;
            Open();
        }

        /// <summary>The interaction key closes the result: the player is back in the castle (after the frame's input, which
        /// the open result held; not the press that opened it, as at the boss room's exit).</summary>
        public void LateUpdate()
        {
            if (!UserInput.KeyMapper.Map.Interaction.WasPressed || Time.frameCount == _openedFrame) return;
            Close();
            Singletons.Singleton<Services.Service>.Instance.levelManager.ResetGame(Level.Chapter.Type.Castle);
        }
    }

    /// <summary>One gear icon of the result screen.</summary>
    public partial class GearImageContainer : MonoBehaviour
    {
        public UnityEngine.UI.Image image;
    }

    /// <summary>Puts the localized text of a key into a text component.</summary>
    public partial class TextLocalizer : MonoBehaviour
    {
    }

    public partial class TextLocalizerByMode : MonoBehaviour
    {
    }

    /// <summary>An icon of the HUD with its cooldown.</summary>
    public partial class IconWithCooldown : MonoBehaviour
    {
        public UnityEngine.UI.Image _cooldownMask;
        public TMPro.TMP_Text _remainStreaks;
        public Characters.Cooldowns.CooldownSerializer cooldown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }
    }

    /// <summary>A skill icon of the HUD.</summary>
    public partial class ActionIcon : IconWithCooldown
    {
    }
}

namespace UI
{
    /// <summary>One boss health bar of the HUD.</summary>
    public partial class BossHealthbar : MonoBehaviour
    {
        public Characters.Character character;
    }

    /// <summary>The boss health bars of the HUD, one per kind of boss.</summary>
    public partial class BossHealthbarController : MonoBehaviour
    {
        public enum Type
        {
            Chapter1,
            Chapter2,
            SpinEnemy,
            Chapter3,
            Chapter4,
            Chapter5,
        }

        public Characters.Gear.Synergy.EnumArray<Type, BossHealthbar> _healthbars = new Characters.Gear.Synergy.EnumArray<Type, BossHealthbar>();

        public void Open(Type type, Characters.Character character)
        {
            BossHealthbar bar = _healthbars[type];
            if (bar == null) return;
            bar.character = character;
            bar.gameObject.SetActive(true);
        }

        public void CloseAll()
        {
            foreach (BossHealthbar bar in _healthbars.Array) if (bar != null) bar.gameObject.SetActive(false);
        }
    }
}
