using System.Collections;
using System.IO;
using DamageInsight.UI;
using Services;
using UnityEngine;

namespace DamageInsight.Coop.Testing
{
    /// <summary>
    /// Shows the conflict warning over a live run, with the mod pretended away (no DLL needed), then takes a
    /// picture of what the player actually sees - the coordinates in the repro folder only prove where the
    /// text sits, not that it's readable and inside the window.
    /// </summary>
    public sealed class ConflictNoticeTest : MonoBehaviour
    {
        private bool _started;
        private float _since = -1;

        private void Update()
        {
            // Runs only once, and only once a player exists.
            if (_started || Service.Instance?.levelManager?.player == null) return;
            // The wait starts at the first frame that has a player.
            if (_since < 0) _since = Time.unscaledTime;
            if (Time.unscaledTime - _since < 6f) return;   // let the player come up first
            _started = true;
            StartCoroutine(CRun());
        }

        private IEnumerator CRun()
        {
            // Makes the conflict check behave as if this mod were installed, so the notice opens
            // without its DLL.
            CoopConflicts.PretendFound(new[] { "OnlineCoopBeta (DuelManTeam)" });
            Plugin.Log.LogInfo("[ConflictTest] blocker: " + (CoopConflicts.Blocker ?? "(none)"));
            CoopConflictNotice.ShowNow();
            Plugin.Log.LogInfo("[ConflictTest] notice open: " + CoopConflictNotice.IsOpen);
            yield return new WaitForSecondsRealtime(1.5f);   // the screen has to have drawn it
            var dir = Path.Combine(ModData.Root, "Repro");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "conflict-notice.png");
            ScreenCapture.CaptureScreenshot(file);
            yield return new WaitForSecondsRealtime(1.5f);   // written asynchronously
            // The log shows whether the file existed after the wait, which is how a missing
            // picture shows up.
            Plugin.Log.LogInfo("[ConflictTest] picture: " + file + " (" + File.Exists(file) + ")");
            // The game quits after the picture, whether or not the file was written.
            Application.Quit();
        }
    }
}
