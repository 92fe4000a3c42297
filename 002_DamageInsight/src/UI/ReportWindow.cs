using System;
using System.Collections;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using DamageInsight.Coop;
using DamageInsight.Crash;
using DamageInsight.Lang;
using DamageInsight.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using Characters.Controllers;

namespace DamageInsight.UI
{
    /// <summary>
    /// The window that replaces the browser trip on GitHub: a title, a text, and the logs stay in
    /// the game and go to the developer. Nothing appears until it is open — the browser flow stays
    /// as the fallback the window points at when the server cannot be reached.
    /// </summary>
    public sealed class ReportWindow : MonoBehaviour
    {
        /// <summary>
        /// Editing is the only stage in which the fields and Send work. Sending lasts until the
        /// answer is handled, even while the window is closed. Done lasts until the next Show
        /// clears the form.
        /// </summary>
        private enum Stage { Editing, Sending, Done }

        private static ReportWindow _instance;

        private const float Width = 900f;
        private const float Height = 740f;

        private static readonly Color Back = new Color32(20, 17, 39, 247);
        private static readonly Color Frame = new Color32(90, 80, 200, 255);
        private static readonly Color FieldBack = new Color32(15, 12, 34, 255);
        private static readonly Color Ink = new Color32(236, 234, 247, 255);
        private static readonly Color Dim = new Color32(156, 151, 196, 255);
        private static readonly Color Green = new Color32(61, 220, 151, 255);
        private static readonly Color Red = new Color32(229, 98, 106, 255);
        private static readonly Color Blue = new Color32(74, 85, 200, 255);
        private static readonly Color Orange = new Color32(242, 169, 59, 255);

        private Canvas _canvas;
        private RectTransform _window;
        private TMP_InputField _title;
        private TMP_InputField _text;
        private TMP_InputField _contact;
        private TextMeshProUGUI _textLabel;
        private TextMeshProUGUI _count;
        private TextMeshProUGUI _status;
        private UiKit.Chip _bug;
        private UiKit.Chip _idea;
        private UiKit.Chip _logs;
        private UiKit.Chip _send;
        private UiKit.Chip _cancel;
        private UiKit.Chip _openIssue;

        private ReportKind _kind;
        private bool _attach = true;
        private bool _logsTouched;
        private string _issueUrl = "";
        private Stage _stage;
        private bool _paused;
        private bool _blocked;
        private int _language = -1;

        /// <summary>
        /// True only when the canvas exists and is active, so a built but hidden window counts as
        /// closed.
        /// </summary>
        public static bool IsOpen { get { return _instance != null && _instance._canvas != null && _instance._canvas.gameObject.activeSelf; } }

        /// <summary>
        /// More than one menu reads Esc at a time, so the report window tells the others it is
        /// around: while it is open, and for one frame after it closes, so the same Esc does not
        /// also reach a menu behind it.
        /// </summary>
        public static bool Busy { get { return IsOpen || _closedFrame == Time.frameCount; } }

        /// <summary>
        /// The frame in which Close ran. Busy compares it with the current frame, so the Esc that
        /// closed the window is not read again in that frame.
        /// </summary>
        private static int _closedFrame = -1;

        private void Awake() { _instance = this; }

        /// <summary>
        /// Opens the window; builds it the first time.
        /// </summary>
        public static void Open()
        {
            // Without an instance (Awake has not run yet) Open does nothing.
            if (_instance == null) return;
            Guard.Run("Report window", _instance.Show);
        }

        /// <summary>Closes the window and resumes the game; for the self-test, which runs without a click.</summary>
        internal static void TestClose() { if (_instance != null) _instance.Close(); }

        /// <summary>Whether an Esc belongs to this window; the self-test asks it.</summary>
        internal static bool HandleBack() { return Busy; }

        /// <summary>Opens the window with a draft; the self-test uses it to reach the send button.</summary>
        internal static void TestShow()
        {
            Open();
            // The draft is written only if the window really opened, since the fields exist only
            // after Build.
            if (!IsOpen) return;
            _instance._title.text = "Teammate fell through the floor after a dash";
            _instance._text.text = "In the second room of chapter 3, right after a dash through the gate.\nThe host saw it too.";
            _instance._contact.text = "Tester#1234";
        }

        private void Show()
        {
            // The window remembers what you typed until you send. But it is built in the language
            // that was set then: after a switch it is rebuilt in the new one, and what was typed is gone.
            if (_canvas != null && _language != Loc.Version)
            {
                Destroy(_canvas.gameObject);
                _canvas = null;
            }
            if (_canvas == null) Build();
            // A report that is still in flight keeps its stage and its locked fields. Reopening
            // the window then only shows the progress.
            if (_stage != Stage.Sending)
            {
                // After a finished report, reopening starts from an empty form. The contact is
                // filled again from the config.
                if (_stage == Stage.Done) Clear();
                _stage = Stage.Editing;
                Refresh();
            }
            _canvas.gameObject.SetActive(true);
            Hold(true);
            // No field is focused at open, so the first Esc closes the window instead of only
            // leaving a field.
            EventSystem.current?.SetSelectedGameObject(null);
            MenuSounds.Play(MenuSounds.Kind.Select);
        }

        private void Close()
        {
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            // Recorded before Hold(false) so that Busy covers the rest of this frame.
            _closedFrame = Time.frameCount;
            Hold(false);
            EventSystem.current?.SetSelectedGameObject(null);
            MenuSounds.Play(MenuSounds.Kind.Close);
        }

        /// <summary>
        /// Offline, the game behind the window stops and the player's input is blocked while they
        /// type. On a co-op server the world is shared — the clock cannot stop.
        /// </summary>
        private void Hold(bool on)
        {
            try
            {
                // The flags make Attach and Detach happen once each, however often Hold is called
                // with the same value.
                if (on && !_blocked) { PlayerInput.blocked.Attach(this); _blocked = true; }
                else if (!on && _blocked) { PlayerInput.blocked.Detach(this); _blocked = false; }

                // A missing co-op world counts as offline, so the game pauses.
                if (on && !_paused && CoopWorld.Current?.Active != true)
                {
                    Chronometer.global.AttachTimeScale(this, 0.0f);
                    _paused = true;
                }
                else if (!on && _paused)
                {
                    Chronometer.global.DetachTimeScale(this);
                    _paused = false;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Report window: could not hold the game: " + e.Message); }
        }

        /// <summary>
        /// Releases the input block and the time scale if the object is destroyed while the window
        /// is open.
        /// </summary>
        private void OnDestroy() { Hold(false); }

        private void Update()
        {
            if (!IsOpen) return;
            Guard.Run("Report window", () =>
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    // Two steps: the first Esc leaves the text field, the second closes the window.
                    if (Focused() != null) EventSystem.current?.SetSelectedGameObject(null);
                    else Close();
                }
                else if (Input.GetKeyDown(KeyCode.Tab))
                {
                    var focused = Focused();
                    if (focused != null)
                    {
                        // Tab cycles title, then text, then contact, then title. From the text
                        // field Tab does not move the focus.
                        TMP_InputField next = focused == _title ? _text : focused == _text ? _contact : _title;
                        if (focused != _text) next.ActivateInputField();
                    }
                }
                // 4000 matches the character limit given to the text field in Build.
                _count.text = _text.text.Length + " / " + ReportPayload.TextMax;
            });
        }

        private TMP_InputField Focused()
        {
            if (_title.isFocused) return _title;
            if (_text.isFocused) return _text;
            if (_contact.isFocused) return _contact;
            return null;
        }

        private void Build()
        {
            _language = Loc.Version;
            _canvas = UiKit.OverlayCanvas("SkulInsight Report window", 5300);
            _canvas.gameObject.AddComponent<GraphicRaycaster>();
            ModEventSystem.Ensure();

            var shade = UiKit.Image("Shade", _canvas.transform, new Color(0, 0, 0, 0.6f));
            UiKit.Fill(shade.rectTransform);

            var window = UiKit.Image("Window", _canvas.transform, Back);
            _window = window.rectTransform;
            _window.pivot = _window.anchorMin = _window.anchorMax = new Vector2(0.5f, 0.5f);
            _window.sizeDelta = new Vector2(Width, Height);
            // The distance is used as (d, -d), so the outline is drawn to the right and below.
            Outline(window, Frame, 2.5f);

            UiKit.Place(Text(_window, Loc.T("Report a bug or idea"), 30, Ink).rectTransform, 28f, 16f, 760f, 44f);
            var close = new UiKit.Chip(_window, "X", 820f, 20f, 56f, Close, Red);
            close.Background.rectTransform.sizeDelta = new Vector2(56f, 36f);
            close.ClickSound = false;
            // The X chip is always lit, so it does not look switched off.
            close.SetOn(true);

            // The two buttons show their own label (like the settings' modes): size to it,
            // not to a guess (a guessed width cut labels off).
            float bugWidth = UiKit.ChipWidth(Loc.T("Bug")) + 40f;
            // Each kind button is its label width plus 40. If "Bug" measures 60, the Bug chip is
            // 100 wide and the idea chip starts at 28 + 100 + 10 = 138.
            float ideaWidth = UiKit.ChipWidth(Loc.T("Idea or wish")) + 40f;
            _bug = new UiKit.Chip(_window, Loc.T("Bug"), 28f, 70f, bugWidth, () => SetKind(ReportKind.Bug), Red);
            _idea = new UiKit.Chip(_window, Loc.T("Idea or wish"), 28f + bugWidth + 10f, 70f, ideaWidth, () => SetKind(ReportKind.Idea), Green);
            foreach (var chip in new[] { _bug, _idea })
                chip.Background.rectTransform.sizeDelta = new Vector2(chip.Background.rectTransform.sizeDelta.x, 34f);

            UiKit.Place(Text(_window, Loc.T("Title"), 16, Dim).rectTransform, 28f, 116f, 400f, 22f);
            _title = Field(_window, 28f, 140f, 844f, 40f, ReportPayload.TitleMax, false);

            _textLabel = Text(_window, "", 16, Dim);
            UiKit.Place(_textLabel.rectTransform, 28f, 192f, 844f, 22f);
            _text = Field(_window, 28f, 216f, 844f, 236f, ReportPayload.TextMax, true);
            _count = Text(_window, "", 14, Dim, TextAlignmentOptions.TopRight);
            UiKit.Place(_count.rectTransform, 672f, 456f, 200f, 20f);

            // The logs toggle, and beside it the text that says what gets sent besides the finding.
            // Width by the language: a fixed width cut the English label off.
            float logsWidth = Math.Max(UiKit.ChipWidth(Loc.T("Logs: attached")), UiKit.ChipWidth(Loc.T("Logs: not attached"))) + 30f;
            _logs = new UiKit.Chip(_window, "", 28f, 476f, logsWidth, ToggleLogs, Blue);
            _logs.Background.rectTransform.sizeDelta = new Vector2(logsWidth, 34f);
            // The note starts 14px right of the toggle and ends at 872, the right edge of the
            // fields. With logsWidth 200 it sits at x 242 and is 630 wide.
            UiKit.Place(Text(_window, Loc.T("This game's logs and settings; Steam ids and your account name are hidden. Only the developer sees them."), 15, Dim).rectTransform, 28f + logsWidth + 14f, 474f, 844f - logsWidth - 14f, 40f);

            UiKit.Place(Text(_window, Loc.T("Contact (optional): e.g. your Discord name, if the developer may ask you something"), 16, Dim).rectTransform, 28f, 526f, 844f, 22f);
            _contact = Field(_window, 28f, 550f, 460f, 38f, ReportPayload.ContactMax, false);

            UiKit.Place(Text(_window, Loc.T("Your title and text become a public GitHub issue. Your logs (if attached) only go to the developer."), 15, Dim).rectTransform, 28f, 600f, 844f, 40f);
            _status = Text(_window, "", 16, Ink);
            // Message and issue link in a 514px-wide box left of the buttons: it holds 4 lines and
            // shrinks its font only below 16.
            UiKit.Place(_status.rectTransform, 28f, 640f, 514f, 92f);
            // From 16 the font shrinks down to 12 at the least when the message does not fit the
            // 92px box.
            _status.enableAutoSizing = true;
            _status.fontSizeMin = 12f;
            _status.fontSizeMax = 16f;

            // Send and cancel as chips (the client uses one button style everywhere); the issue button
            // appears once a report is out and points at it.
            _send = new UiKit.Chip(_window, Loc.T("Send"), 722f, 678f, 150f, () => Guard.Run("Report (send)", Send), Orange);
            _cancel = new UiKit.Chip(_window, Loc.T("Cancel"), 560f, 678f, 150f, Close, Blue);
            float issueWidth = UiKit.ChipWidth(Loc.T("Open the issue")) + 30f;
            _openIssue = new UiKit.Chip(_window, Loc.T("Open the issue"), 710f - issueWidth, 678f, issueWidth, () => { if (_issueUrl.Length > 0) Application.OpenURL(_issueUrl); }, Green);
            foreach (var chip in new[] { _send, _cancel, _openIssue })
                chip.Background.rectTransform.sizeDelta = new Vector2(chip.Background.rectTransform.sizeDelta.x, 38f);
            _send.SetOn(true);
            _cancel.SetOn(true);
            _openIssue.SetOn(true);

            Clear();
            // The window is built hidden. Show turns it on.
            _canvas.gameObject.SetActive(false);
        }

        /// <summary>An input is a box with a viewport that hides what is past its edge.</summary>
        private TMP_InputField Field(RectTransform parent, float x, float y, float w, float h, int limit, bool multiLine)
        {
            var back = UiKit.Image("Field", parent, FieldBack);
            UiKit.Place(back.rectTransform, x, y, w, h);
            Outline(back, Frame, 1.5f);

            var area = UiKit.Fill(UiKit.Rect("Text Area", back.transform), 8f);
            // RectMask2D clips text that runs past the padded area.
            area.gameObject.AddComponent<RectMask2D>();

            var text = UiKit.Text("Text", area, "", 18, multiLine ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left, Ink);
            UiKit.Fill(text.rectTransform);
            text.enableWordWrapping = multiLine;
            // Rich text is off both here and on the field, so tags a player types show as plain
            // text.
            text.richText = false;

            var field = back.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = text;
            field.fontAsset = text.font;
            field.pointSize = 18;
            field.richText = false;
            field.characterLimit = limit;
            field.lineType = multiLine ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
            // Esc is handled in Update, so the field keeps what was typed rather than restoring
            // the old text.
            field.restoreOriginalTextOnEscape = false;
            field.onFocusSelectAll = false;
            // With no navigation, arrow keys move inside the text and do not jump to other
            // controls.
            field.navigation = new Navigation { mode = Navigation.Mode.None };
            field.caretColor = Ink;
            field.selectionColor = new Color(0.35f, 0.30f, 0.80f, 0.5f);
            return field;
        }

        private static TextMeshProUGUI Text(Transform parent, string text, float size, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft)
        {
            return UiKit.Text("Text", parent, text, size, alignment, color);
        }

        private static void Outline(Image image, Color color, float distance)
        {
            var outline = image.gameObject.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(distance, -distance);
        }

        private void Clear()
        {
            _title.text = "";
            _text.text = "";
            _contact.text = Plugin.ReportContact?.Value ?? "";
            // Resetting this before SetKind lets the logs default be worked out again for the new
            // report.
            _logsTouched = false;
            _issueUrl = "";
            _status.text = "";
            SetKind(ReportKind.Bug);
        }

        private void SetKind(ReportKind kind)
        {
            _kind = kind;
            // Only bugs attach logs by default, and only when the setting is not off. A missing
            // setting counts as on. Once the player toggles the logs, switching the kind keeps
            // their choice.
            if (!_logsTouched) _attach = kind == ReportKind.Bug && (Plugin.ReportLogs?.Value != false);
            _textLabel.text = kind == ReportKind.Bug
                ? Loc.T("What happened? What did you expect? Where (chapter, room, skull)?")
                : Loc.T("Your idea or wish: what should the mod do?");
            Refresh();
        }

        private void ToggleLogs()
        {
            _attach = !_attach;
            _logsTouched = true;
            Refresh();
        }

        private void Refresh()
        {
            // Refresh can run from SetKind before the canvas exists, for example when Clear is
            // called during Build.
            if (_canvas == null) return;
            _bug.SetOn(_kind == ReportKind.Bug);
            _idea.SetOn(_kind == ReportKind.Idea);
            _logs.Label.text = _attach ? Loc.T("Logs: attached") : Loc.T("Logs: not attached");
            _logs.SetOn(_attach);
            bool editing = _stage == Stage.Editing;
            // Send disappears outside Editing, which together with the stage check in Send blocks
            // a second send.
            _send.Background.gameObject.SetActive(editing);
            _openIssue.Background.gameObject.SetActive(_stage == Stage.Done && _issueUrl.Length > 0);
            _title.interactable = _text.interactable = _contact.interactable = editing;
            _cancel.Label.text = _stage == Stage.Done ? Loc.T("Close") : Loc.T("Cancel");
        }

        private ReportForm Form()
        {
            return new ReportForm { Kind = _kind, Title = _title.text, Text = _text.text, Contact = _contact.text, AttachLogs = _attach };
        }

        private void Send()
        {
            // Ignores clicks while a report is in flight or already done.
            if (_stage != Stage.Editing) return;
            var form = Form();
            var problem = ReportPayload.Check(form);
            if (problem != ReportPayload.Problem.None)
            {
                Say(problem == ReportPayload.Problem.TitleShort ? Loc.T("Please write a title (at least 3 characters).") : Loc.F("The server did not take the report ({0}).", problem), Red);
                return;
            }
            // The contact is remembered for the next report (the config stores one line).
            if (Plugin.ReportContact != null) Plugin.ReportContact.Value = ReportPayload.Clean(form.Contact, false);
            // Only an explicit false skips the server. A missing setting sends.
            if (Plugin.ReportsToServer?.Value == false) { Fallback(form, Loc.T("Sending to the server is off (settings).")); return; }
            _stage = Stage.Sending;
            Refresh();
            Say(Loc.T("Sending…"), Ink);
            StartCoroutine(CSend(form));
        }

        private void Answered(ReportForm form, long code, string text)
        {
            // A 200 whose body cannot be parsed is not taken as success. It falls through to the
            // fallback below.
            var answer = code == 200 ? ReportPayload.ParseAnswer(text) : null;
            if (answer != null)
            {
                _stage = Stage.Done;
                _issueUrl = answer.Issue;
                string message = Loc.F("Thank you! Your report is ticket {0}.", answer.Ticket);
                if (answer.Issue.Length > 0) message += " " + Loc.F("It is public on GitHub as issue #{0}.", answer.IssueNumber);
                if (answer.LogsRefused.Length > 0) message += " " + Loc.T("The server was full: your logs were not sent.");
                Say(message, Green);
                Plugin.Log.LogInfo("report: ticket " + answer.Ticket + (answer.Issue.Length > 0 ? ", issue " + answer.Issue : ""));
                Refresh();
            }
            else if (code == 429)
            {
                _stage = Stage.Editing;
                Refresh();
                Say(Loc.T("You sent several reports in a short time. Please try again in an hour."), Red);
            }
            else if (code == 400)
            {
                _stage = Stage.Editing;
                Refresh();
                Say(Loc.F("The server did not take the report ({0}).", ReportPayload.RefusedField(text)), Red);
            }
            else Fallback(form, Loc.T("The server could not be reached."));
        }

        /// <summary>
        /// The server could not be reached: the text goes into the clipboard, and GitHub's issue
        /// form opens (with the logs as a zip, if attached).
        /// </summary>
        private void Fallback(ReportForm form, string why)
        {
            // Title, a blank line, then the text.
            GUIUtility.systemCopyBuffer = ReportPayload.Clean(form.Title, false) + "\n\n" + ReportPayload.Clean(form.Text, true);
            string message = why + " " + Loc.T("GitHub's page opened with your report (it needs a GitHub account); your text is also in the clipboard (Ctrl+V).");
            if (form.AttachLogs)
            {
                string issue;
                // The folder hint is added only if the bundle was made.
                if (BugReport.MakeAndOpen(true, out issue, form) != null)
                    message += " " + Loc.T("The logs are in the folder that opened: drag the zip into the GitHub page.");
            }
            else Application.OpenURL(BugReport.IssueUrl(null, form));
            _stage = Stage.Done;
            // Cleared so that the issue button stays hidden after a fallback.
            _issueUrl = "";
            Refresh();
            Say(message, Orange);
        }

        private void Say(string text, Color color)
        {
            _status.text = text;
            _status.color = color;
        }

        /// <summary>The report goes as a POST to /api/reports on the configured server, which stores it for the developer and opens a GitHub issue.</summary>
        private IEnumerator CSend(ReportForm form)
        {
            string source = "Thunderstore";
            string json = ReportPayload.Json(form, MyPluginInfo.PLUGIN_VERSION,
                Application.version, source, Loc.Current, CoopWorld.Current?.Active ?? false);
            byte[] body = Encoding.UTF8.GetBytes(json);
            string mime = "application/json";

            if (form.AttachLogs)
            {
                Task<byte[]> packing = null;
                try
                {
                    // The JSON goes into the zip as report.json, so the zipped body carries the
                    // same fields.
                    var parts = BugReport.Parts(new[] { new ZipPart { Name = "report.json", Data = body } });
                    string user = Environment.UserName;
                    DateTime now = DateTime.Now;
                    // Zipping the logs runs off the game's thread, so it does not drop a frame.
                    packing = BackgroundWork.Track(Task.Run(() => ReportZip.Build(parts, 8323072L, user, now)));
                }
                catch (Exception e) { Plugin.Log.LogWarning("report: the logs could not be gathered: " + e.Message); }
                while (packing != null && !packing.IsCompleted) yield return null;
                // If packing failed or gave null, the body stays the plain JSON and the report
                // goes without logs.
                if (packing != null && packing.Status == TaskStatus.RanToCompletion && packing.Result != null)
                {
                    body = packing.Result;
                    mime = "application/zip";
                }
                else if (packing?.Exception != null)
                    Plugin.Log.LogWarning("report: the logs could not be packed: " + packing.Exception.InnerException?.Message);
            }

            // Trailing slashes are removed so the path joins with one slash.
            string url = (Plugin.DailyServer?.Value ?? "").TrimEnd('/') + "/api/reports";
            using var request = new UnityWebRequest(url, "POST")
            {
                uploadHandler = new UploadHandlerRaw(body),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 120,
            };
            request.SetRequestHeader("Content-Type", mime);
            request.SetRequestHeader("User-Agent", "SkulInsight/" + MyPluginInfo.PLUGIN_VERSION);
            yield return request.SendWebRequest();
            // A protocol error still has an HTTP status, which Answered needs for 429 and 400.
            // Connection errors give code 0.
            bool answered = request.result == UnityWebRequest.Result.Success || request.result == UnityWebRequest.Result.ProtocolError;
            long code = answered ? request.responseCode : 0;
            string text = request.downloadHandler?.text ?? "";
            // Integer KB, so a 1500-byte body logs as 1.
            Plugin.Log.LogInfo("report: sent " + (body.Length / 1024) + " KB (" + mime + "), answer " + code);
            // Guarded so that an exception while handling the answer does not escape the
            // coroutine.
            Guard.Run("Report (answer)", () => Answered(form, code, text));
        }
    }
}
