using System.Collections;
using DamageInsight.Coop;
using DamageInsight.Coop.Testing;
using DamageInsight.Describe;
using DamageInsight.Lang;
using DamageInsight.Mods;
using DamageInsight.Patches;
using Singletons;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DamageInsight.UI;

/// <summary>
/// One quiet ask, once: when Thunderstore has a newer SkulInsight release, a little panel
/// asks the player to update — because matchmaking only brings together players on the same
/// version.
/// </summary>
public sealed class UpdateNotice : MonoBehaviour
{
    public const string ApiUrl = "https://thunderstore.io/api/experimental/package/MideTro/SkulInsight_QoL/";

    /// <summary>The latest released version asked from Thunderstore; null = not asked or failed — then we stay quiet.</summary>
    public static string Latest { get; private set; }

    /// <summary>Whether the release on Thunderstore is newer than this build — the only state worth a panel.</summary>
    public static bool Outdated => Latest != null && ThunderstoreCatalog.IsNewer(Latest, InGameHud.Version);

    /// <summary>Is the panel on screen right now? — the HUD's hide-H check asks.</summary>
    public static bool IsOpen { get; private set; }

    private Canvas _canvas;
    private bool _shown;
    private float _castleSince = -1f;
    private static UpdateNotice _instance;

    private void Awake() => _instance = this;

    /// <summary>DEBUG: show the notice on demand with a canned release in the [ ] menu.</summary>
    internal static void TestShow(string latest)
    {
        // No instance yet, or a panel already up, means nothing to do; this keeps a second test
        // call from stacking canvases.
        if (_instance == null || _instance._canvas != null) return;
        Latest = latest;
        _instance._shown = true;          // suppress the castle-dwell trigger so it stays put
        Guard.Run("Update notice (test)", _instance.Show);
    }

    /// <summary>DEBUG: close the notice without clicking.</summary>
    internal static void TestClose()
    {
        if (_instance != null && _instance._canvas != null) _instance.Close();
    }

    /// <summary>Pulls the latest release's version number out of a Thunderstore package payload; null when it can't be read.</summary>
    public static string LatestIn(string json)
    {
        try
        {
            var latest = GearDoc.ParseNode(json).Child("latest").Str("version_number") ?? "";
            // Only a value System.Version can parse is kept: "1.4.2" passes, while a missing field
            // ("") or "v1.4" gives null, which keeps the notice quiet.
            return System.Version.TryParse(latest, out _) ? latest : null;
        }
        catch (System.Exception) { return null; }    // malformed payload → quiet
    }

    private void Start()
    {
        // A missing config entry counts as enabled. Nothing is asked when launched with
        // FromLauncher set, so Latest stays null.
        if ((Plugin.UpdateNoticeEnabled?.Value ?? true) && !CoopLaunch.Current.FromLauncher) StartCoroutine(Ask());
    }

    private static IEnumerator Ask()
    {
        using var web = UnityWebRequest.Get(ApiUrl);
        // Timeout in seconds; after it, the request fails and Latest stays null.
        web.timeout = 20;
        web.SetRequestHeader("User-Agent", $"SkulInsight/{InGameHud.Version}");
        yield return web.SendWebRequest();

        // Any failed request leaves Latest null, so Outdated stays false and Update never shows
        // the panel.
        Latest = web.result == UnityWebRequest.Result.Success ? LatestIn(web.downloadHandler.text) : null;
        Plugin.Log.LogInfo(Latest == null ? $"Update notice: Thunderstore didn't answer ({web.error})"
                          : Outdated ? $"Update notice: {Latest} is out, this is {InGameHud.Version}"
                          : $"Update notice: {InGameHud.Version} is up to date (Thunderstore: {Latest})");
    }

    private void Update()
    {
        // The setting is read every frame, so turning it off during the dwell stops the notice.
        if (_shown || _canvas != null || !Outdated || !(Plugin.UpdateNoticeEnabled?.Value ?? true)) return;

        // The gate: the town, not mid-run, and no dialogue or other overlay open.
        var level = Singleton<Services.Service>.Instance?.levelManager;
        bool inTown = level?.player != null && level.currentChapter != null
            && level.currentChapter.type is Level.Chapter.Type.Castle or Level.Chapter.Type.HardmodeCastle;
        if (!inTown || global::UI.Dialogue.anyDialogueOpened || WhatsNew.IsOpen || SettingsPage.IsOpen || CoopWindow.IsOpen)
        {
            // Leaving town or opening any overlay restarts the 4-second dwell from zero.
            _castleSince = -1f;                                 // back out soon = still not seen
            return;
        }
        // Unscaled time, so pause or slowed game time doesn't stretch the wait; the panel shows
        // after 4 real seconds of unbroken dwell in town.
        if (_castleSince < 0f) _castleSince = Time.unscaledTime;
        if (Time.unscaledTime - _castleSince < 4f) return;

        // Set before Show runs, so even if Show fails, Update returns early and doesn't retry
        // every frame.
        _shown = true;
        Guard.Run("Update notice", Show);
    }

    private void Show()
    {
        _canvas = UiKit.OverlayCanvas("SkulInsight Update notice", order: 2200);
        // Without a raycaster on this canvas, the "Got it" chip gets no clicks.
        _canvas.gameObject.AddComponent<GraphicRaycaster>();
        ModEventSystem.Ensure();
        // The HUD's hide check reads this until Close clears it.
        IsOpen = true;

        var panel = UiKit.Image("Panel", _canvas.transform, new Color32(27, 18, 36, 242), sprite: null);
        var rt = panel.rectTransform;
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(760f, 300f);
        var frame = panel.gameObject.AddComponent<Outline>();
        frame.effectColor = new Color32(242, 169, 59, 255);
        frame.effectDistance = new Vector2(2f, -2f);

        UiKit.Place(UiKit.Text("Title", rt, Loc.T("Update available"), 30f,
                TextAlignmentOptions.Top, new Color32(242, 215, 139, 255)).rectTransform, 30f, 22f, 700f, 44f);

        var body = Loc.F("SkulInsight QoL {0} is out. Your version is outdated: {1}. Please update SkulInsight QoL (r2modman or Thunderstore).", Latest, InGameHud.Version)
                 + $"\n\n<color=#A89F94>{Loc.T("Co-op and matchmaking only bring players with the same version together.")}</color>";
        var text = UiKit.Text("Body", rt, body, 20f, TextAlignmentOptions.Center);
        UiKit.Place(text.rectTransform, 40f, 80f, 680f, 140f);
        text.enableAutoSizing = true; text.fontSizeMin = 14; text.fontSizeMax = 20;

        var ok = new UiKit.Chip(rt, Loc.T("Got it"), 0f, 0f, 160f, Close, UiKit.ChipOn);
        ok.SetOn(true); ok.ClickSound = false;
        var bt = ok.Background.rectTransform;
        bt.pivot = new Vector2(0.5f, 0f); bt.anchorMin = bt.anchorMax = new Vector2(0.5f, 0f);
        bt.anchoredPosition = new Vector2(0f, 22f); bt.sizeDelta = new Vector2(160f, 36f);

        Plugin.Log.LogInfo($"Update notice shown: {Latest} is out, this is {InGameHud.Version}");
    }

    // ESC and Enter are the same "not now".
    private void LateUpdate()
    {
        // Only while the panel is up; either key closes it like the button.
        if (_canvas != null && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return))) Close();
    }

    private void Close()
    {
        MenuSounds.Play(MenuSounds.Kind.Close);
        if (_canvas != null) Destroy(_canvas.gameObject);
        _canvas = null; IsOpen = false;
    }
}
