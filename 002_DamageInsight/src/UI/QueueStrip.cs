/*
 * Shows an overlay strip at the top centre of the screen while matchmaking is searching or waiting
 * to requeue, with a clock, a count of players looking, and a chip that cancels the search. Update
 * polls the matchmaking state four times a second. It hides the canvas when the strip is switched
 * off, the coop window is open or nothing is pending. Otherwise it builds the canvas on demand and
 * rewrites the text. The canvas is rebuilt when the localisation version changes and destroyed
 * along with the component.
 */
using System.Globalization;
using DamageInsight.Coop;
using DamageInsight.Coop.Match;
using DamageInsight.Lang;
using DamageInsight.Patches;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI;

// A quiet strip at the top of the screen while DamageInsight is looking for a match.
public sealed class QueueStrip : MonoBehaviour
{
    private const float Width = 640f;
    private const float Height = 46f;
    private static readonly Color Back = new Color32(20, 17, 39, 232);
    private static readonly Color Amber = new Color32(255, 200, 90, 255);

    private Canvas _canvas;
    private TMPro.TextMeshProUGUI _text;
    private UiKit.Chip _stop;
    private float _nextDraw;
    /// <summary>
    /// Localisation version the current canvas was built with, compared on each draw to detect a
    /// language switch.
    /// </summary>
    private int _language = -1;

    /// <summary>
    /// Forces the searching layout even when no search is running.
    /// </summary>
    internal static bool TestShown;

    private void Build()
    {
        _language = Loc.Version;
        _canvas = UiKit.OverlayCanvas("DamageInsight_QueueStrip", 2140);
        _canvas.gameObject.AddComponent<GraphicRaycaster>();

        var strip = UiKit.Image("Strip", _canvas.transform, Back);
        var rt = strip.rectTransform;
        // The anchor and pivot sit at top centre, so the strip hangs 10 units below the top edge.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, -10f);
        rt.sizeDelta = new Vector2(Width, Height);
        var edge = strip.gameObject.AddComponent<Outline>();
        edge.effectColor = new Color32(90, 80, 200, 255);
        edge.effectDistance = new Vector2(1.5f, -1.5f);

        var label = Loc.T("Stop searching");
        var chipWidth = UiKit.ChipWidth(label) + 24f;
        // The chip is right-aligned with an 8-unit margin: a 150-wide chip starts at x = 640 - 150
        // - 8 = 482.
        _stop = new UiKit.Chip(rt, label, Width - chipWidth - 8f, 6f, chipWidth, OnStop,
            new Color32(229, 98, 106, 255));
        _stop.Background.rectTransform.sizeDelta = new Vector2(chipWidth, 34f);
        _stop.SetOn(true);

        _text = UiKit.Text("Text", rt, "", 17f, TMPro.TextAlignmentOptions.MidlineLeft, Amber);
        // The text stops 16 units short of the chip, so a 150-wide chip leaves 640 - 14 - 150 - 16
        // = 460 units of text.
        UiKit.Place(_text.rectTransform, 14f, 0f, Width - 14f - chipWidth - 16f, Height);
        _text.enableWordWrapping = false;
        _text.overflowMode = TMPro.TextOverflowModes.Ellipsis;

        // The canvas is built hidden, and Update makes sure an event system exists before showing
        // it.
        _canvas.gameObject.SetActive(false);
    }

    // Leaves the line.
    private static void OnStop()
    {
        var match = CoopRuntime.Instance?.Matchmaking;
        // With no runtime or matchmaking, nothing is cancelled, but the stop is still logged.
        match?.Cancel();
        Plugin.Log.LogInfo("[Coop] matchmaking: stopped from the search strip");
    }

    private void Update() => Guard.Run("Search strip", () =>
    {
        // The clock only changes every second, so the strip is written a few times a
        // second rather than every frame.
        if (Time.unscaledTime < _nextDraw)
        {
            return;
        }
        _nextDraw = Time.unscaledTime + 0.25f;

        var match = CoopRuntime.Instance?.Matchmaking;
        var client = match?.Client;
        var searching = client?.Searching == true;
        var settling = match?.RequeueReason != null;
        // A missing config entry counts as enabled.
        if (!(Plugin.CoopQueueStrip?.Value ?? true) || CoopWindow.IsOpen || !(searching || settling || TestShown))
        {
            if (_canvas != null && _canvas.gameObject.activeSelf)
            {
                _canvas.gameObject.SetActive(false);
            }

            return;
        }

        // Rebuilding the canvas on a language change lets the chip label and its computed width
        // follow the new language.
        if (_canvas != null && _language != Loc.Version)
        {
            Destroy(_canvas.gameObject);
            _canvas = null;
        }

        if (_canvas == null)
        {
            Build();
        }

        if (!_canvas.gameObject.activeSelf)
        {
            ModEventSystem.Ensure();
            _canvas.gameObject.SetActive(true);
        }

        if (searching || TestShown)
        {
            var seconds = client?.SearchSeconds ?? 42;
            // Formats the clock as minutes:seconds, so 125 becomes "2:05".
            var clock = (seconds / 60).ToString(CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
            _text.text = Loc.F("Searching for {0}. Players looking: {1}", clock,
                client?.Last?.Looking ?? 0);
            _stop.Background.gameObject.SetActive(true);
        }
        else
        {
            // This branch is reached only while a requeue reason is set.
            _text.text = Loc.T("The match fell through. Searching again in a moment...");
            _stop.Background.gameObject.SetActive(true);
        }
    });

    private void OnDestroy()
    {
        if (_canvas != null)
        {
            Destroy(_canvas.gameObject);
        }
    }
}
