/*
 * Shows the test build's line at the bottom of the screen and polls a date server to fill
 * TestBuild.ServerDate. Each Update first advances the web request. Then, at most once a second,
 * it builds the canvas if needed and rewrites the line, adding whether co-op has ended or still
 * waits for a server date.
 */
using DamageInsight.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace DamageInsight.Coop
{
    // The test build's line at the bottom of the screen, on its own canvas so it stays up while the game is being played.
    internal sealed class TestBuildMark : MonoBehaviour
    {
        private Canvas _canvas;
        private TextMeshProUGUI _text;
        /// <summary>
        /// _next paces the text to once a second. _nextAsk starts at 0, so the first Update sends a
        /// request at once.
        /// </summary>
        private float _next, _nextAsk;
        private UnityWebRequest _ask;

        private void Update()
        {
            AskDate();
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            if (_canvas == null)
            {
                _canvas = UiKit.OverlayCanvas("SkulInsight_TestBuild", 2200);
                _text = UiKit.Text("Line", _canvas.transform, "", 15f, TextAlignmentOptions.Bottom, new Color(1f, 1f, 1f, 0.75f));
                _text.raycastTarget = false;
                _text.enableWordWrapping = false;
                var r = _text.rectTransform;
                r.anchorMin = new Vector2(0f, 0f);
                r.anchorMax = new Vector2(1f, 0f);
                r.pivot = new Vector2(0.5f, 0f);
                r.anchoredPosition = new Vector2(0f, 4f);
                r.sizeDelta = new Vector2(0f, 24f);
            }
            _text.text = TestBuild.Expired ? TestBuild.Line + "  ·  ENDED: co-op is off" : TestBuild.ServerDate is null ? TestBuild.Line + "  ·  co-op waits for the internet" : TestBuild.Line;
        }

        // Asks the daily server for its date: every minute until it answers, then every half hour.
        private void AskDate()
        {
            // A pending request blocks any new one. A failed or unparsable answer keeps the
            // previous ServerDate, and the request is always disposed before the next time is set.
            if (_ask != null)
            {
                if (!_ask.isDone) return;
                if (_ask.result == UnityWebRequest.Result.Success && TestBuild.TryParseServerDate(_ask.downloadHandler.text, out var date)) TestBuild.ServerDate = date;
                _ask.Dispose();
                _ask = null;
                _nextAsk = Time.unscaledTime + (TestBuild.ServerDate.HasValue ? 1800f : 60f);
                return;
            }
            if (Time.unscaledTime < _nextAsk) return;
            _ask = UnityWebRequest.Get(TestBuild.DateUrl);
            // A hung request ends after 20 seconds, so the retry schedule goes on.
            _ask.timeout = 20;
            _ask.SetRequestHeader("User-Agent", "SkulInsight/" + MyPluginInfo.PLUGIN_VERSION);
            _ask.SendWebRequest();
        }
    }
}
