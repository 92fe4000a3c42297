/*
 * Mirrors a fairy-tale Oberon summon across players. On the sender, the Spawn postfix matches the
 * spawned reference against the inscription's Oberon fields, and Set sends "FairyTale/" plus that
 * field's name; the Release postfix sends an empty name instead. On a receiver, each Keep call
 * with a copy and its latest name advances a Held record stored in Copies. The first call only
 * marks the record as loading, and later calls let Finish wait for the inscription prefab, start
 * the Oberon's load, then instantiate it and attach it to the copy. Failures are logged once per
 * name and reason.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Characters;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Synergy.Inscriptions.FairyTaleSummon;
using Services;
using Singletons;

namespace DamageInsight.Coop
{
    // --- What this is ---
    // The local player's fairy-tale inscription summons an Oberon. When it does,
    // the field its reference came from is sent to the teammates; when it is
    // released, an empty name is sent. Each teammate loads that Oberon and
    // attaches it to the sender's copy.
    internal static class TeammateFollowers
    {
        /// <summary>
        /// The last name Set sent. Because it starts empty, a release before any summon sends
        /// nothing.
        /// </summary>
        internal static string Local = "";
        private static readonly Dictionary<Character, Held> Copies = new Dictionary<Character, Held>();
        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);
        private static AsyncOperationHandle<GameObject> _fairyTale;
        /// <summary>
        /// Set once the inscription prefab's load has started, so the load starts only once. It is
        /// reset when the reference is not found, so the next call tries again.
        /// </summary>
        private static bool _fairyTaleAsked;

        private static void Set(string follower)
        {
            // Repeated spawns or releases that give the same name send nothing new.
            if (Local == follower) return;
            Local = follower;
            TeammateProjectiles.Send?.Invoke(TeammateEvent.ForFollower(follower));
            CoopTrace.Write("follower-sent", CoopWorld.CurrentRoom(), -1, null, follower.Length > 0 ? follower : "none");
        }

        internal static void Keep(Character copy, string name)
        {
            if (copy == null) return;
            name ??= "";
            // held stays null when the copy has no record, so a first call falls through and
            // creates one.
            if (Copies.TryGetValue(copy, out var held) && held.Name == name)
            {
                // With the same name, nothing is reloaded while a follower exists, a load is under
                // way or the load has failed. A loading record is instead moved on by Finish, one
                // step per call. If the follower has been destroyed and none of these holds, the
                // record is dropped and loaded again.
                if ((name.Length == 0 || held.Follower != null || held.Loading || held.Failed))
                { if (held.Loading) Finish(copy, held); return; }
            }
            // A new name, or the same name with its follower gone, destroys the old follower and
            // slot before anything new is made.
            if (held != null) { Drop(held); Copies.Remove(copy); }
            Prune();
            if (name.Length == 0) return;
            Copies[copy] = held = new Held { Name = name };
            // Begin only marks the record as loading. The load itself starts on the next Keep call
            // for this copy.
            Begin(held);
        }

        private static void Prune()
        {
            // Sweeping waits until more than four copies are held. Keys that now compare equal to
            // null are then removed along with their follower and slot.
            if (Copies.Count <= 4) return;
            var dead = new List<Character>();
            foreach (var entry in Copies) if (entry.Key == null) { Drop(entry.Value); dead.Add(entry.Key); }
            foreach (var character in dead) Copies.Remove(character);
        }

        private static void Drop(Held held)
        {
            if (held.Follower != null) UnityEngine.Object.Destroy(held.Follower);
            if (held.Slot != null) UnityEngine.Object.Destroy(held.Slot.gameObject);
            held.Follower = null; held.Slot = null;
        }

        // --- Loading the prefab ---
        // The inscription's own prefab is loaded once through Addressables; its
        // Oberon reference fields name what each teammate sends. Each follower
        // is then loaded from the field that was sent.

        private static FairyTale FairyTalePrefab()
        {
            if (!_fairyTaleAsked)
            {
                _fairyTaleAsked = true;
                // Walks from the service singleton to the player's synergy settings. Any missing
                // link leaves the reference null.
                var settings = Singleton<Service>.Instance?.levelManager?.player?.playerComponents?.inventory?.synergy?._synergySettings?.settings;
                var reference = settings?[Inscription.Key.FairyTale]?.reference;
                if (reference != null && reference.RuntimeKeyIsValid())
                    _fairyTale = Addressables.LoadAssetAsync<GameObject>(reference.RuntimeKey);
                else
                    _fairyTaleAsked = false;
            }
            // Returns null until the load has finished successfully, so callers must try again on
            // a later call.
            if (!_fairyTale.IsValid() || !_fairyTale.IsDone || _fairyTale.Status != AsyncOperationStatus.Succeeded ||
                _fairyTale.Result == null)
                return null;
            return _fairyTale.Result.GetComponent<FairyTale>();
        }

        private static void Begin(Held held)
        {
            held.Loading = true;
        }

        private static void Finish(Character copy, Held held)
        {
            try
            {
                // An invalid handle means the Oberon's load has not started. This first phase
                // finds the prefab, resolves the field and starts the load, and later calls go on
                // to the second phase below.
                if (!held.Handle.IsValid())
                {
                    var prefab = FairyTalePrefab();
                    // The inscription prefab is still loading. Loading stays true, so the next
                    // Keep call tries again.
                    if (prefab == null) return;
                    if (!held.Name.StartsWith(FairyTalePrefix, StringComparison.Ordinal))
                    { Fail(held, "unknown follower " + held.Name); return; }
                    // The rest of the name is the field: "FairyTale/_darkOberonReference" gives
                    // "_darkOberonReference", which is read by reflection from the prefab.
                    var field = held.Name.Substring(FairyTalePrefix.Length);
                    var reference = AccessTools.Field(typeof(FairyTale), field)?.GetValue(prefab) as AssetReference;
                    if (reference == null || !reference.RuntimeKeyIsValid())
                    { Fail(held, "no reference " + field); return; }
                    held.Handle = Addressables.LoadAssetAsync<GameObject>(reference.RuntimeKey);
                    var slot = new GameObject("SkulInsight teammate Oberon slot").transform;
                    slot.SetParent(copy.transform, false);
                    var oberonSlot = prefab._oberonSlot;
                    // The slot takes the position of the prefab's Oberon slot in the prefab's own
                    // local space, so it sits the same way beside the copy. Without that slot,
                    // (-1, 1.5, 0) is used.
                    slot.localPosition = oberonSlot != null
                        ? prefab.transform.InverseTransformPoint(oberonSlot.position)
                        : new Vector3(-1f, 1.5f, 0f);
                    held.Slot = slot;
                    return;
                }
                if (!held.Handle.IsDone) return;
                // From here the record is no longer loading, so whatever the outcome, Keep will
                // not call Finish for it again.
                held.Loading = false;
                if (held.Handle.Status != AsyncOperationStatus.Succeeded || held.Handle.Result == null)
                { Fail(held, "not loaded"); return; }
                var follower = UnityEngine.Object.Instantiate(held.Handle.Result);
                var oberon = follower.GetComponent<Oberon>();
                if (oberon == null)
                {
                    UnityEngine.Object.Destroy(follower);
                    Fail(held, "no Oberon on the prefab");
                    return;
                }
                oberon.Initialize(copy, held.Slot);
                held.Follower = follower;
                CoopTrace.Write("follower-shown", CoopWorld.CurrentRoom(), -1, null, held.Name);
            }
            catch (Exception e) { Fail(held, e.Message); }
        }

        private static void Fail(Held held, string why)
        {
            held.Loading = false;
            held.Failed = true;
            // Logged is keyed on name plus reason, so each distinct failure warns once, while the
            // trace records every failure.
            if (Logged.Add(held.Name + why))
                Plugin.Log.LogWarning("[Coop] teammate follower " + held.Name + " not shown: " + why);
            CoopTrace.Write("follower-missing", CoopWorld.CurrentRoom(), -1, why, held.Name);
        }

        private static readonly string[] OberonFields =
        {
            "_oberonReference", "_darkOberonReference",
            "_superLightOberonReference", "_superDarkOberonReference",
        };
        private const string FairyTalePrefix = "FairyTale/";

        // --- The sender: the key the player chose ---

        [HarmonyPatch(typeof(FairyTale), nameof(FairyTale.Spawn))]
        public static class Spawned
        {
            private static void Postfix(FairyTale __instance, AssetReference reference)
            {
                try
                {
                    if (__instance.character == null || __instance.character != TeammateProjectiles.Local) return;
                    // The first field whose value is the same reference object passed to Spawn
                    // decides the name sent. If no field matches, nothing is sent.
                    foreach (var key in OberonFields)
                        if (AccessTools.Field(typeof(FairyTale), key)?.GetValue(__instance) == reference)
                        { Set(FairyTalePrefix + key); return; }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Coop] Oberon not sent: " + e.Message); }
            }
        }

        // --- The sender: the summon released ---

        [HarmonyPatch(typeof(FairyTale), nameof(FairyTale.Release))]
        public static class Released
        {
            private static void Postfix(FairyTale __instance)
            {
                if (__instance.character != null && __instance.character == TeammateProjectiles.Local)
                    Set("");
            }
        }

        private sealed class Held
        {
            public string Name = "";
            public GameObject Follower;
            public Transform Slot;                    // where the copy's Oberon sits
            public AsyncOperationHandle<GameObject> Handle;
            /// <summary>
            /// True from Begin until the load finishes or fails.
            /// </summary>
            public bool Loading;
            /// <summary>
            /// Stays set, so Keep does not retry this name for this copy.
            /// </summary>
            public bool Failed;
        }
    }
}
