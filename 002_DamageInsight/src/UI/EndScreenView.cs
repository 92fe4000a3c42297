/*
 * Rebuilds the game's end-of-run result screen for a recorded run. It clones the game's hidden
 * result panel onto a separate overlay canvas, fills its texts, picture and gear lists from the
 * record, then strips the game's scripts so the clone only displays. Open builds the view and
 * stores it in a static field; Close destroys it together with its loaded photo. Opening again
 * first closes the previous view. While open, Update slides the panel into place and closes it on
 * a key or mouse press.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Scenes;
using UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DamageInsight.UI
{
    /// <summary>A copy of the game's end-of-run screen, filled from a recorded run.</summary>
    public sealed class EndScreenView : MonoBehaviour
    {
        /// <summary>
        /// The single open view; Close clears it before destroying anything, so a second Close does
        /// nothing.
        /// </summary>
        private static EndScreenView _open;
        /// <summary>
        /// The photo texture loaded from disk; Close destroys it separately because it is not part
        /// of the view's game object.
        /// </summary>
        private Texture2D _photo;
        private Transform _container;
        /// <summary>
        /// The panel's resting position; the slide starts 200 units above it.
        /// </summary>
        private Vector3 _target;
        private AnimationCurve _curve;
        private float _time;
        /// <summary>
        /// Unscaled time at opening, used to ignore input for the first 0.3 seconds.
        /// </summary>
        private float _openedAt;

        public static bool IsOpen => _open != null;

        public static bool Open(History.RunRecord run, Sprite portrait = null)
        {
            Close();
            global::UI.GameResult source = Scene<GameBase>.instance?.uiManager?.gameResult;
            // The game's panel must exist and be inactive: the clone is made from it, and an
            // active panel means the game is showing its own result.
            if (source == null || source.gameObject.activeSelf)
            {
                return false;
            }

            Canvas canvas = null;
            try
            {
                canvas = UiKit.OverlayCanvas("DamageInsight_EndScreen", 5300);
                // Lets this canvas's graphics receive pointer events from the event system.
                canvas.gameObject.AddComponent<GraphicRaycaster>();
                // Scaling is matched before the clone is built, so the clone is laid out with the
                // game's scaling.
                MatchGameCanvas(source, canvas);

                RectTransform dim = UiKit.Image("Dim", canvas.transform, new Color(0, 0, 0, 0.8f), null).rectTransform;
                UiKit.Fill(dim, 0);

                EndScreenView view = canvas.gameObject.AddComponent<EndScreenView>();
                view.Build(source, canvas.transform, run, portrait);
                _open = view;
                MenuSounds.Play(MenuSounds.Kind.Select);
                return true;
            }
            catch (Exception e)
            {
                // A failure part-way through destroys the half-built canvas and returns false,
                // leaving no view open.
                Plugin.Log.LogWarning($"End screen view failed: {e}");
                if (canvas != null) UnityEngine.Object.Destroy(canvas.gameObject);
                _open = null;
                return false;
            }
        }

        public static void Close()
        {
            if (_open == null)
            {
                return;
            }
            EndScreenView view = _open;
            _open = null;
            if (view._photo != null) UnityEngine.Object.Destroy(view._photo);
            UnityEngine.Object.Destroy(view.gameObject);
        }

        /// <summary>
        /// The copy must have the same coordinates as the game's own canvas:
        /// the last canvas above the result panel.
        /// </summary>
        private static void MatchGameCanvas(global::UI.GameResult source, Canvas canvas)
        {
            // Parent canvases come back from the panel upward, so the last entry is the outermost
            // canvas, whose scaler sets the game's UI coordinates.
            Canvas[] above = source.GetComponentsInParent<Canvas>(true);
            Canvas game = above.Length > 0 ? above[above.Length - 1] : null;
            CanvasScaler gameScaler = game != null ? game.GetComponent<CanvasScaler>() : null;
            CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
            if (gameScaler == null || scaler == null)
            {
                return;
            }
            // Copying every scaler setting gives the copy the same units per pixel, so positions
            // and sizes cloned from the game's panel land in the same screen places.
            scaler.uiScaleMode = gameScaler.uiScaleMode;
            scaler.referenceResolution = gameScaler.referenceResolution;
            scaler.screenMatchMode = gameScaler.screenMatchMode;
            scaler.matchWidthOrHeight = gameScaler.matchWidthOrHeight;
            scaler.referencePixelsPerUnit = gameScaler.referencePixelsPerUnit;
            canvas.referencePixelsPerUnit = gameScaler.referencePixelsPerUnit;
            Plugin.Log.LogInfo($"End screen view: game canvas {gameScaler.uiScaleMode} {gameScaler.referenceResolution} "
                + $"{gameScaler.referencePixelsPerUnit} px/unit");
        }

        private void Build(global::UI.GameResult source, Transform parent, History.RunRecord run, Sprite portrait)
        {
            // Rounds a recorded number to the nearest whole value with invariant digits: 1234.6
            // gives "1235", and a tie goes to the even neighbour, so 2.5 gives "2".
            string N(string key) => ((long)Math.Round(run.Number(key))).ToString(CultureInfo.InvariantCulture);

            // The source is inactive, so the clone starts inactive too, and none of its scripts
            // wake before the unwanted ones are removed below.
            GameObject replica = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            replica.name = "Run end screen";
            global::UI.GameResult result = replica.GetComponent<global::UI.GameResult>();

            _container = result._container.transform;
            _curve = result._curve;

            History.RunPages.ResultScreen screen = History.RunPages.Screen(run);
            // The panel key "emperor10" picks that panel, "hardmode" the hard one, and anything
            // else the normal one; the emperor10 case gets no enemy sprite.
            result._panel.sprite = screen.Panel == "emperor10" ? result._emperor10Panel
                : screen.Panel == "hardmode" ? result._hardmodePanel : result._normalmodePanel;
            result._yourEnemy.gameObject.SetActive(screen.YourEnemy);
            if (screen.YourEnemy)
            {
                result._yourEnemy.sprite = screen.Panel == "emperor10" ? null
                    : screen.Panel == "hardmode" ? result._yourEnemyInHard : result._yourEnemyInNormal;
            }

            result._title.text = GameText(screen.Title, run.Level);
            result._subTitle.text = GameText(screen.Subtitle, run.Level);
            // An empty stage key falls back to the stage name saved with the run.
            result._stageName.text = screen.Stage.Length > 0 ? GameText(screen.Stage, run.Level) : run.EndStageName;

            // A recorded "playTime" number takes precedence over the run's own seconds; 3725
            // seconds shows as 01:02:05.
            int seconds = run.Numbers.ContainsKey("playTime") ? (int)run.Number("playTime") : run.PlaySeconds;
            result._playTime.text = TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
            result._deaths.text = N("deaths");
            result._kills.text = N("kills");
            result._darkQuartz.text = N("darkQuartz");
            result._gold.text = N("gold");
            result._bone.text = N("bones");
            result._totalDamage.text = N("totalDamage");
            result._totalTakingDamage.text = N("damageTaken");
            result._bestDamage.text = N("bestDamage");
            result._totalHeal.text = N("healed");

            (int weapon, int item, int essence) = History.RunPages.Obtained(run);
            result._encounterWeapon.text = weapon.ToString(CultureInfo.InvariantCulture);
            result._encounterItem.text = item.ToString(CultureInfo.InvariantCulture);
            result._encounterEssence.text = essence.ToString(CultureInfo.InvariantCulture);

            // The clone always shows the death-camera frame, never the ending portrait.
            result._endingPortrait.SetActive(false);
            result._deathCam.gameObject.SetActive(true);
            _photo = LoadPhoto(run);
            if (_photo != null)
            {
                result._deathCam.texture = _photo;
                result._deathCam.uvRect = new Rect(0, 0, 1, 1);
                result._deathCam.color = Color.white;
            }
            else
            {
                // Without a photo, the frame becomes a dark translucent box, with the portrait
                // placed inside it when one is given.
                result._deathCam.texture = null;
                result._deathCam.color = new Color(0, 0, 0, 0.6f);
                if (portrait != null)
                {
                    Image slain = UiKit.Image("Portrait", result._deathCam.transform, Color.white, portrait);
                    slain.preserveAspect = true;
                    UiKit.Fill(slain.rectTransform, 24);
                }
            }

            // The clone carries over the game's last gear lists, so they are emptied before the
            // run's own icons are added.
            Clear(result._gearListContainer);
            Clear(result._upgradeListListContainer);
            (List<History.RunGear> gear, List<History.RunGear> items) = History.RunPages.Gear(run);
            // Order: skulls, essences, items, then fragments.
            foreach (History.RunGear g in gear.Where(g => g.Kind == "skull")
                .Concat(gear.Where(g => g.Kind == "essence")).Concat(items).Concat(gear.Where(g => g.Kind == "fragment")))
            {
                AddIcon(result._gearContainerPrefab, result._gearListContainer, InventoryIcon(g));
            }
            // Dark upgrades are listed only for runs recorded with the dark mirror.
            if (run.DarkMirror)
            {
                foreach (History.RunGear g in gear.Where(g => g.Kind == "dark"))
                {
                    AddIcon(result._upgradeContainerPrefab, result._upgradeListListContainer, InventoryIcon(g));
                }
            }

            // The result script is removed immediately, not at frame end: the clone is activated
            // below, and a deferred destroy would let game scripts run on the copy.
            UnityEngine.Object.DestroyImmediate(result);
            // Null entries are missing scripts. A component that cannot be removed stays in place
            // instead of stopping the build.
            foreach (MonoBehaviour behaviour in replica.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null || Keep(behaviour))
                {
                    continue;
                }
                try { UnityEngine.Object.DestroyImmediate(behaviour); } catch (Exception) { }
            }

            // Activation comes only after stripping, so only Unity, TextMeshPro, localizer and
            // gear-container components wake.
            replica.SetActive(true);
            _target = _container.position;
            // Starts the panel 200 units above its resting place; Update slides it down.
            _container.position = _target + new Vector3(0, 200, 0);
            _openedAt = Time.unscaledTime;
        }

        private static bool Keep(MonoBehaviour behaviour)
        {
            // A component without a namespace gets an empty name, so it is kept only if it is one
            // of the three listed game types.
            string name = behaviour.GetType().Namespace ?? "";
            return name.StartsWith("UnityEngine", StringComparison.Ordinal)
                || name.StartsWith("TMPro", StringComparison.Ordinal)
                || behaviour is TextLocalizer
                || behaviour is TextLocalizerByMode
                || behaviour is GearImageContainer;
        }

        /// <summary>Game text, through the catalogue, with the run's level filled in.</summary>
        private static string GameText(string key, int level)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }
            // The localized template may hold {0} for the level; a template that string.Format
            // rejects is shown unchanged.
            string template = Codex.CodexCatalog.Localize(key);
            try
            {
                return string.Format(template, level);
            }
            catch (FormatException)
            {
                return template;
            }
        }

        private static void Clear(Transform container)
        {
            if (container == null)
            {
                return;
            }
            // The loop runs backwards because each immediate destroy removes the child from the
            // list at once, which shifts the later indices down.
            for (int i = container.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(container.GetChild(i).gameObject);
            }
        }

        private static void AddIcon(GearImageContainer prefab, Transform container, Sprite sprite)
        {
            // A missing prefab, container or sprite skips the entry, so gear without a found icon
            // leaves no empty slot.
            if (prefab == null || container == null || sprite == null)
            {
                return;
            }
            GearImageContainer icon = UnityEngine.Object.Instantiate(prefab, container);
            icon.image.sprite = sprite;
            // Sizes the image to the sprite's own pixel size.
            icon.image.SetNativeSize();
        }

        /// <summary>The icon of a recorded piece of gear, from the game's own assets.</summary>
        private static Sprite InventoryIcon(History.RunGear g)
        {
            try
            {
                // Fragments are looked up by id directly. Other kinds go through their catalogue
                // entry, preferring the icon and falling back to the thumbnail.
                if (g.Kind == "fragment")
                {
                    return Codex.CodexCatalog.FragmentIcon(g.Id);
                }
                Codex.CodexEntry entry = Codex.CodexPages.Entry(g.Id);
                if (entry == null)
                {
                    return null;
                }
                if (g.Kind == "dark")
                {
                    Characters.Gear.Upgrades.UpgradeResource.Reference upgrade = Codex.CodexCatalog.DarkOf(entry);
                    return upgrade?.icon ?? upgrade?.thumbnail;
                }
                global::GameResources.GearReference gear = Codex.CodexCatalog.GearOf(entry);
                return gear?.icon ?? gear?.thumbnail;
            }
            catch (Exception)
            {
                // Any lookup failure yields no icon, which AddIcon then skips.
                return null;
            }
        }

        private static Texture2D LoadPhoto(History.RunRecord run)
        {
            try
            {
                string path = History.RunJournal.PathOf(run.Id, ".jpg");
                // A run marked as having no picture, or whose file is gone, is shown without a
                // photo.
                if (!run.Picture || !File.Exists(path))
                {
                    return null;
                }
                // The 2×2 size is only a starting size; LoadImage resizes the texture to the
                // decoded image.
                var texture = new Texture2D(2, 2, TextureFormat.RGB24, mipChain: false);
                if (texture.LoadImage(File.ReadAllBytes(path)))
                {
                    return texture;
                }
                // A file that does not decode frees its texture here and returns no photo.
                UnityEngine.Object.Destroy(texture);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("End screen view: picture not loaded: " + e.Message);
            }
            return null;
        }

        private void Update()
        {
            if (_container != null && _time < 1f)
            {
                // The slide lasts one second of unscaled time, so it runs even when game time is
                // stopped. The game's curve shapes it; without a curve the motion is linear.
                _time = Mathf.Min(1f, _time + Time.unscaledDeltaTime);
                float t = _curve != null ? _curve.Evaluate(_time) : _time;
                // The lerp is unclamped, so a curve that overshoots 1 carries the panel past its
                // target and back.
                _container.position = Vector3.LerpUnclamped(_target + new Vector3(0, 200, 0), _target, t);
            }

            // The key that closes the death prompt keeps reaching the screen behind it.
            if (Time.unscaledTime - _openedAt < 0.3f)
            {
                return;
            }
            // Escape, Enter, Backspace and the left or right mouse button each close the view.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Backspace)
                || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
            {
                MenuSounds.Play(MenuSounds.Kind.Close);
                Close();
            }
        }
    }
}
