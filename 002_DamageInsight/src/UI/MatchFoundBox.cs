/*
 * Shows a top-centered overlay card while the matchmaking client has a match in the proposed or
 * accepted state, and lets the player accept or decline by clicking, by Enter or Backspace, or by
 * a controller's action buttons. Update polls the client every frame: it hides the canvas when
 * there is nothing to show, rebuilds it when the language version changes, and redraws the text at
 * most every 0.2 seconds, or at once when the state changes. Build leaves the canvas hidden, so
 * Update's reveal step plays the select sound and forces a first draw. The accept and decline
 * handlers forward to the client and zero the redraw timer, so the new state is drawn on the next
 * frame.
 */
using System;
using System.Linq;
using DamageInsight.Coop;
using DamageInsight.Coop.Match;
using DamageInsight.Coop.Social;
using DamageInsight.Lang;
using DamageInsight.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    public sealed class MatchFoundBox : MonoBehaviour
    {
        private const float Width = 600f;
        private const float Height = 236f;

        private static readonly Color Back = new Color32(20, 17, 39, 247);
        private static readonly Color Frame = new Color32(61, 220, 151, 255);
        private static readonly Color Ink = new Color32(236, 234, 247, 255);
        private static readonly Color Dim = new Color32(156, 151, 196, 255);
        private static readonly Color Green = new Color32(61, 220, 151, 255);
        private static readonly Color Red = new Color32(229, 98, 106, 255);
        private static readonly Color Amber = new Color32(255, 200, 90, 255);

        private Canvas _canvas;
        /// <summary>
        /// Loc.Version the canvas was built with; labels are localized only in Build, so a mismatch
        /// triggers a rebuild.
        /// </summary>
        private int _language = -1;
        private TextMeshProUGUI _partner;
        private TextMeshProUGUI _details;
        private TextMeshProUGUI _countdown;
        private UiKit.Chip _accept;
        private UiKit.Chip _decline;
        /// <summary>
        /// Unscaled time of the next periodic redraw; setting it to 0 makes the next Update redraw.
        /// </summary>
        private float _nextDraw;
        /// <summary>
        /// State shown by the last Draw; if the client's state differs, the redraw happens
        /// regardless of the 0.2 s throttle.
        /// </summary>
        private MatchState _shownState;

        private void Update()
        {
            Guard.Run("Match found box", () =>
            {
                MatchClient client = CoopRuntime.Instance?.Matchmaking?.Client;
                bool show = client != null
                         && (client.State == MatchState.Proposed || client.State == MatchState.Accepted)
                         && client.Match != null;

                if (!show)
                {
                    if (_canvas != null && _canvas.gameObject.activeSelf)
                        _canvas.gameObject.SetActive(false);
                    return;
                }

                // A destroyed canvas is rebuilt just below, so a language change shows up as a
                // fresh, hidden canvas that is then revealed with a sound.
                if (_canvas != null && _language != Loc.Version)
                {
                    Destroy(_canvas.gameObject);
                    _canvas = null;
                }

                if (_canvas == null)
                    Build();

                if (!_canvas.gameObject.activeSelf)
                {
                    _canvas.gameObject.SetActive(true);
                    MenuSounds.Play(MenuSounds.Kind.Select);
                    _nextDraw = 0f;
                }

                // Example: a draw at t=10.0 sets the next one for 10.2, but a switch from Proposed
                // to Accepted at 10.05 redraws immediately.
                if (Time.unscaledTime >= _nextDraw || _shownState != client.State)
                {
                    _nextDraw = Time.unscaledTime + 0.2f;
                    Draw(client);
                }

                // Accepting by key or pad works only while Proposed; the return keeps the same
                // frame from also testing the decline keys.
                if (client.State == MatchState.Proposed
                    && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Pad(1)))
                {
                    OnAccept();
                    return;
                }

                // Declining is allowed in both states, so the player can still back out while
                // waiting for the partner.
                if (Input.GetKeyDown(KeyCode.Backspace) || Pad(2))
                    OnDecline();
            });
        }

        /// <summary>
        /// True when the active controller's first (button 1) or second action
        /// button was pressed this frame.
        /// </summary>
        private static bool Pad(int button)
        {
            // Any exception from the controller library counts as no press.
            try
            {
                var d = InControl.InputManager.ActiveDevice;
                return d != null && (button == 1 ? d.Action1.WasPressed : d.Action2.WasPressed);
            }
            catch (Exception) { return false; }
        }

        private void Build()
        {
            _language = Loc.Version;

            _canvas = UiKit.OverlayCanvas("DamageInsight_MatchFound", 2160);
            // The raycaster lets the chips on this canvas receive pointer clicks.
            _canvas.gameObject.AddComponent<GraphicRaycaster>();
            ModEventSystem.Ensure();

            Image box = UiKit.Image("Box", _canvas.transform, Back);
            RectTransform rt = box.rectTransform;
            // Anchor and pivot at the top center, so the box hangs 90 units below the top edge.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -90f);
            rt.sizeDelta = new Vector2(Width, Height);

            Outline outline = box.gameObject.AddComponent<Outline>();
            outline.effectColor = Frame;
            outline.effectDistance = new Vector2(2.5f, -2.5f);

            // Rows sit at y 14, 60, 94 and 124 inside the box; the width 552 leaves a 24-unit
            // margin on each side of the 600-wide box.
            UiKit.Place(Text(rt, Loc.T("Match found"), 30f, Green).rectTransform, 24f, 14f, 552f, 40f);
            _partner = Text(rt, "", 22f, Ink);
            _partner.richText = true;
            UiKit.Place(_partner.rectTransform, 24f, 60f, 552f, 30f);
            _details = Text(rt, "", 17f, Dim);
            UiKit.Place(_details.rectTransform, 24f, 94f, 552f, 26f);
            _countdown = Text(rt, "", 17f, Amber);
            UiKit.Place(_countdown.rectTransform, 24f, 124f, 552f, 26f);

            const float buttonHeight = 44f;
            string accept = Loc.T("Accept");
            string decline = Loc.T("Decline");
            // Each chip is its label width plus 40 padding; the decline chip starts 12 after the
            // accept chip, e.g. acceptWidth 120 puts it at x = 24 + 120 + 12 = 156.
            float acceptWidth = UiKit.ChipWidth(accept) + 40f;
            float declineWidth = UiKit.ChipWidth(decline) + 40f;
            _accept = new UiKit.Chip(rt, accept, 24f, 172f, acceptWidth, OnAccept, Green);
            _accept.Background.rectTransform.sizeDelta = new Vector2(acceptWidth, buttonHeight);
            _decline = new UiKit.Chip(rt, decline, 24f + acceptWidth + 12f, 172f, declineWidth, OnDecline, Red);
            _decline.Background.rectTransform.sizeDelta = new Vector2(declineWidth, buttonHeight);

            _canvas.gameObject.SetActive(false);
        }

        private void Draw(MatchClient client)
        {
            _shownState = client.State;
            MatchInfo match = client.Match;

            CoopMatchmaking matchmaking = CoopRuntime.Instance?.Matchmaking;
            // Hearts are added only when matchmaking exists, the hearts setting is not off and the
            // SteamId parses as a ulong; otherwise the tag-stripped name alone is shown.
            string partners = string.Join(", ", match.Partners.Select(p =>
            {
                if (matchmaking == null || Plugin.CoopHearts?.Value == false || !ulong.TryParse(p.SteamId, out ulong id))
                    return SocialRules.NoTags(p.Name);

                matchmaking.WantHearts(new[] { id });
                int hearts = matchmaking.HeartsOf(id);
                string name = SocialRules.NoTags(p.Name);
                // A count of zero or less shows just the name.
                return hearts > 0 ? name + "  <color=#E5626A>" + Loc.P("{0} heart", "{0} hearts", hearts) + "</color>" : name;
            }));
            _partner.text = Loc.F("Partner: {0}", partners);

            // The checked ping wins when it is non-negative; if both are negative, the ping part
            // is left out and only the mode text remains.
            int ping = client.CheckedPing >= 0 ? client.CheckedPing : match.EstimatedPing;
            string detail = ModeText(match.Mode, match.Level);
            _details.text = ping >= 0 ? Loc.F("Estimated ping: {0} ms", ping) + "   ·   " + detail : detail;

            bool accepted = client.State == MatchState.Accepted;
            _countdown.text = accepted ? Loc.T("Waiting for your partner...") : Loc.F("Accept within {0} s.", client.ProposalSecondsLeft);

            // Once accepted, the accept chip is hidden and only decline stays active.
            _accept.Background.gameObject.SetActive(!accepted);
            _accept.SetOn(!accepted);
            _decline.SetOn(true);
        }

        internal static string ModeText(string mode, int level)
        {
            switch (mode)
            {
                // A negative level gives the unnumbered label; any mode other than these two reads
                // as Normal.
                case "darkmirror": return level >= 0 ? Loc.F("Dark Mirror {0}", level) : Loc.T("Dark Mirror");
                case "any": return Loc.T("Any");
                default: return Loc.T("Normal");
            }
        }

        private void OnAccept()
        {
            CoopRuntime.Instance?.Matchmaking?.Client.Accept();
            _nextDraw = 0f;
        }

        private void OnDecline()
        {
            CoopRuntime.Instance?.Matchmaking?.Client.Decline("player");
            _nextDraw = 0f;
        }

        private static TextMeshProUGUI Text(Transform parent, string text, float size, Color color)
        {
            return UiKit.Text("Text", parent, text, size, TextAlignmentOptions.TopLeft, color);
        }

        private void OnDestroy()
        {
            // The canvas is its own GameObject, so it is destroyed together with this component.
            if (_canvas != null) Destroy(_canvas.gameObject);
        }
    }
}
