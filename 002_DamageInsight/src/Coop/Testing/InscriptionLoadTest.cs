using System.Collections;
using Characters;
using Characters.Gear.Synergy;
using Services;
using Singletons;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Key = Characters.Gear.Synergy.Inscriptions.Inscription.Key;

namespace DamageInsight.Coop.Testing
{
    /// <summary>
    /// Once the player is in, picks an inscription whose asset reference is not
    /// loaded and checks, with the live-load guard off and on, whether a fresh
    /// inscription still loads its effect after an earlier one unloaded while
    /// another handle held the same asset. Logs the result and quits.
    /// </summary>
    public sealed class InscriptionLoadTest : MonoBehaviour
    {
        /// <summary>
        /// Stays negative until a player with a synergy first appears.
        /// </summary>
        private float _since = -1f;
        private bool _started;

        private void Update()
        {
            var player = Singleton<Service>.Instance?.levelManager?.player;
            if (_started || player?.playerComponents?.inventory?.synergy == null)
            {
                return;
            }
            if (_since < 0)
            {
                _since = Time.unscaledTime;
            }
            // The test starts 3 unscaled seconds after that moment.
            if (Time.unscaledTime - _since < 3f)
            {
                return;
            }
            // Set before starting, so the test runs only once.
            _started = true;
            StartCoroutine(CRun(player));
        }

        private IEnumerator CRun(Character player)
        {
            Synergy synergy = player.playerComponents.inventory.synergy;
            var key = Key.None;
            foreach (var candidate in synergy.inscriptions)
            {
                if (candidate == null || candidate.key == Key.None)
                {
                    continue;
                }
                var reference = candidate.settings?.reference;
                // Needs a usable runtime key with no live load on the reference, so the first load
                // of the asset comes from this test.
                if (reference != null && reference.RuntimeKeyIsValid() && !reference.IsValid())
                {
                    key = candidate.key;
                    break;
                }
            }
            if (key == Key.None)
            {
                Plugin.Log.LogWarning("[InscriptionTest] no inscription with a free reference found");
                yield break;
            }

            // With the guard off the fresh load is expected to come back empty,
            // with the guard on to succeed.
            int passed = 0;
            // The guard is tested off first, then on. Each pass counts only when the result
            // matches the expectation for that setting.
            foreach (var guard in new[] { false, true })
            {
                InscriptionLiveLoad.Enabled = guard;
                var settings = synergy.inscriptions[key].settings;
                var ours = new Characters.Gear.Synergy.Inscriptions.Inscription();
                ours.Initialize(key, settings, player);
                ours.LoadReference();
                ours._handle.WaitForCompletion();

                // A second handle on the same asset, held while ours unloads.
                var theirs = Addressables.LoadAssetAsync<GameObject>(settings.reference.RuntimeKey);
                theirs.WaitForCompletion();
                ours.UnloadReference();
                // Gives the unload a frame before the fresh load.
                yield return null;

                var fresh = new Characters.Gear.Synergy.Inscriptions.Inscription();
                fresh.Initialize(key, settings, player);
                fresh.LoadReference();
                // An invalid handle counts as not loaded.
                bool loaded = fresh._handle.IsValid() ? fresh._handle.WaitForCompletion() != null : false;
                bool asExpected = loaded == guard;
                if (asExpected) passed++;
                Plugin.Log.LogInfo($"[InscriptionTest] {key}, guard {(guard ? "on" : "off")}: " +
                    (loaded ? "effect prefab loaded" : "empty handle (the players' error)") +
                    (asExpected ? " - as expected" : " - NOT as expected"));
                if (fresh._handle.IsValid())
                {
                    fresh.UnloadReference();
                }
                if (theirs.IsValid())
                {
                    Addressables.Release(theirs);
                }
                yield return null;
                Plugin.Log.LogInfo($"[InscriptionTest] after cleanup the reference holds a load: {settings.reference.IsValid()}");
            }
            // Whatever the outcome, the guard is left on.
            InscriptionLiveLoad.Enabled = true;
            Plugin.Log.LogInfo($"[InscriptionTest] RESULT {(passed == 2 ? "PASS" : "FAIL")} ({passed}/2)");
            yield return new WaitForSecondsRealtime(1f);
            // The game quits once the result is logged.
            Application.Quit();
        }
    }
}
