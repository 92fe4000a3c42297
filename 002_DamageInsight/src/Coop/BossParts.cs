/*
 * Relays a boss's animation choices and operation-list runs and stops from host to client. On the
 * host, Harmony patches raise the static counters _startScope, _animationScope and _runDepth
 * around the boss's own start points, and only calls made inside those scopes are passed to
 * EnemySync with a key: AnimationKey with a tag byte, or a prefix followed by a path. On the
 * client, Play turns that key back into an animation call, a run or a stop. PathBelow and Find
 * must agree on the path format. Each counter is decremented in a Finalizer, so it is restored
 * even when the patched method throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BehaviorDesigner.Runtime.Tasks;
using BehaviorDesigner.Runtime.Tasks.Spine;
using Characters;
using Characters.AI;
using Characters.AI.Emperor;
using Characters.Operations;
using HarmonyLib;
using UnityEngine;

namespace DamageInsight.Coop;

/// <summary>
/// Relays the boss's animation choices and its operation runs and stops from the host, and replays them on a client's puppet.
/// </summary>
internal static class BossParts
{
    /// <summary>
    /// Matched exactly; the byte argument carries the EmperorAnimation.Tag.
    /// </summary>
    internal const string AnimationKey = "Emperor.Anim";
    /// <summary>Prefix of a relayed run; the operations' path below the map follows.</summary>
    internal const string OperationsKey = "ops:";
    /// <summary>Prefix of a relayed stop; the operations' path below the map follows.</summary>
    internal const string StopKey = "ops-stop:";

    /// <summary>
    /// The operation keys are matched only by prefix, so any path may follow them.
    /// </summary>
    internal static bool Handles(string key) => key == AnimationKey || key.StartsWith(OperationsKey, StringComparison.Ordinal) || key.StartsWith(StopKey, StringComparison.Ordinal);

    /// <summary>
    /// Depth of start-scope methods in progress; SendRun relays only while it is positive.
    /// </summary>
    private static int _startScope;
    private static int _animationScope;
    /// <summary>
    /// Nesting depth of OperationInfos.Run calls; only a call entered at depth 0 is announced, so
    /// runs started by another run are not sent separately.
    /// </summary>
    private static int _runDepth;
    /// <summary>
    /// The list whose CRun coroutine is stepping right now, or null.
    /// </summary>
    private static OperationInfos _inOwnRun;
    /// <summary>
    /// The map for which the Initialized set is valid.
    /// </summary>
    private static Transform _initializedMap;
    /// <summary>
    /// Lists whose run was announced and not yet relayed as stopped; stops are sent only for these.
    /// </summary>
    private static readonly HashSet<OperationInfos> SentRunning = new();

    /// <summary>
    /// Walks up to root, which is excluded, or to the top of the hierarchy if root is not an
    /// ancestor. Under a parent with children A, B, A, the second A becomes "A~1".
    /// </summary>
    internal static string PathBelow(Transform transform, Transform root)
    {
        var segments = new List<string>();
        for (var node = transform; node != null && node != root; node = node.parent)
        {
            int ordinal = 0;
            if (node.parent != null)
            {
                // Counts only the earlier siblings with the same name, so the first one keeps its
                // bare name.
                for (int i = 0, index = node.GetSiblingIndex(); i < index; i++) if (node.parent.GetChild(i).name == node.name) ordinal++;
            }

            segments.Add(ordinal > 0 ? node.name + "~" + ordinal : node.name);
        }

        segments.Reverse();
        return string.Join("/", segments);
    }

    /// <summary>
    /// Inverse of PathBelow. "Hand~2" picks the third child named Hand. A suffix is parsed only
    /// when '~' is not the first character and the rest is an integer; otherwise the whole segment
    /// is the name.
    /// </summary>
    internal static Transform Find(Transform root, string path)
    {
        var current = root;
        foreach (var raw in path.Split('/'))
        {
            var name = raw;
            int ordinal = 0;
            int mark = raw.LastIndexOf('~');
            if (mark > 0 && int.TryParse(raw.Substring(mark + 1), out var parsed)) { name = raw.Substring(0, mark); ordinal = parsed; }
            Transform next = null;
            for (int i = 0; i < current.childCount; i++)
            {
                var child = current.GetChild(i);
                // ordinal drops on each name match, so the child taken is the one matched when it
                // had reached zero.
                if (child.name == name && ordinal-- == 0) { next = child; break; }
            }

            // Any segment without a match makes the whole lookup null.
            if (next == null) return null;
            current = next;
        }

        return current;
    }

    /// <summary>
    /// Client side: returns null on success or a short reason on failure. arg is used only for the
    /// animation key.
    /// </summary>
    internal static string Play(Character enemy, string key, byte arg, Transform map)
    {
        if (key == AnimationKey)
        {
            // Searches every loaded controller for the one owned by this enemy.
            var controller = UnityEngine.Object.FindObjectsOfType<EmperorAnimationController>().FirstOrDefault(c => c._owner == enemy);
            if (controller == null) return "no animation controller";
            controller.PlayAnimation((EmperorAnimation.Tag)arg);
            return null;
        }

        bool stopping = key.StartsWith(StopKey, StringComparison.Ordinal);
        // A null map or an unresolved path both end in "no such operations".
        var root = map != null ? Find(map, key.Substring((stopping ? StopKey : OperationsKey).Length)) : null;
        var list = root != null ? root.GetComponent<OperationInfos>() : null;
        if (list == null) return "no such operations";

        if (stopping)
        {
            // Only a list that is still running gets stopped.
            if (list._running) list.Stop();
            return null;
        }

        // On a new map the Initialized set is emptied, so each list there is initialized afresh.
        if (map != _initializedMap)
        {
            _initializedMap = map;
            Initialized.Clear();
        }

        // Add is true only the first time, so Initialize runs once per list per map.
        if (Initialized.Add(list)) list.Initialize();
        list.gameObject.SetActive(true);
        list.Run(enemy);
        return null;
    }

    private static readonly HashSet<OperationInfos> Initialized = new();

    /// <summary>The animation event receiver's public parameterless void methods.</summary>
    private static IEnumerable<MethodBase> ReceiverEvents() =>
        typeof(EmperorAnimationEventRecevier)
            .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(m => m.ReturnType == typeof(void) && m.GetParameters().Length == 0);

    /// <summary>Opens the scope in which runs are relayed; on a puppet these starts are skipped altogether.</summary>
    [HarmonyPatch]
    public static class StartScope
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(RunOperations), "OnStart");
            yield return AccessTools.Method(typeof(EmperorHandController), "ReleaseHand");
            foreach (var method in ReceiverEvents()) yield return method;
        }

        /// <summary>
        /// __state records whether the scope was entered, so the Finalizer (which also runs when
        /// the original is skipped) decrements only what was incremented. RunOperations.OnStart is
        /// never skipped here.
        /// </summary>
        private static bool Prefix(object __instance, out bool __state)
        {
            __state = false;
            if (__instance is EmperorAnimationEventRecevier receiver && EnemySync.IsPuppet(receiver._body)) return false;
            if (__instance is EmperorHandController hand && EnemySync.IsPuppet(hand._owner)) return false;

            __state = true;
            _startScope++;
            return true;
        }

        private static void Finalizer(bool __state)
        {
            if (__state) _startScope--;
        }
    }

    /// <summary>A puppet's hands do not move on their own.</summary>
    [HarmonyPatch(typeof(EmperorHandController), "Move")]
    public static class NoPuppetGlide
    {
        /// <summary>
        /// Returning false skips Move for a puppet's hands.
        /// </summary>
        private static bool Prefix(EmperorHandController __instance) => !EnemySync.IsPuppet(__instance._owner);
    }

    /// <summary>Host side: announces the outermost run started inside a start scope.</summary>
    [HarmonyPatch(typeof(OperationInfos), "Run", new[] { typeof(Character), typeof(float) })]
    public static class SendRun
    {
        private static void Prefix(OperationInfos __instance, Character owner)
        {
            // _runDepth is incremented before any test, so the Finalizer's unconditional decrement
            // always balances it. SentRunning gets the list only when OnHostOperations returns
            // true.
            if (_runDepth++ != 0 || _startScope <= 0 || EnemySync.Current?.OnHostOperations(__instance, owner, OperationsKey) != true) return;

            // Past 200 entries, lists whose objects were destroyed are pruned.
            if (SentRunning.Count > 200) SentRunning.RemoveWhere(list => list == null);
            SentRunning.Add(__instance);
        }

        private static void Finalizer()
        {
            _runDepth--;
        }
    }

    [HarmonyPatch]
    public static class AnimationScope
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayEmperorAnimation), "OnStart");
            yield return AccessTools.Method(typeof(PlayEmperorAnimationForStunOrFreeze), "OnStart");
        }

        private static void Prefix()
        {
            _animationScope++;
        }

        private static void Finalizer()
        {
            _animationScope--;
        }
    }

    [HarmonyPatch(typeof(EmperorAnimationController), "PlayAnimation")]
    public static class SendAnimation
    {
        private static void Prefix(EmperorAnimationController __instance, EmperorAnimation.Tag tag)
        {
            // Only PlayAnimation calls from inside the two animation tasks are relayed.
            if (_animationScope > 0) EnemySync.Current?.OnHostPartCall(__instance._owner, AnimationKey, (byte)tag);
        }
    }

    /// <summary>Tracks which list's own run coroutine is currently stepping.</summary>
    [HarmonyPatch]
    public static class OwnRun
    {
        private static FieldInfo _thisField;

        private static MethodBase TargetMethod()
        {
            // Patches the MoveNext of CRun's enumerator; the enumerator's "<>4__this" field holds
            // the OperationInfos it steps.
            var moveNext = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(OperationInfos), "CRun"));
            _thisField = AccessTools.Field(moveNext.DeclaringType, "<>4__this");
            return moveNext;
        }

        /// <summary>
        /// The previous value is kept in __state and restored by the Finalizer, so one list's step
        /// nested in another's unwinds correctly. A missing field leaves _inOwnRun null.
        /// </summary>
        private static void Prefix(object __instance, out OperationInfos __state)
        {
            __state = _inOwnRun;
            _inOwnRun = _thisField?.GetValue(__instance) as OperationInfos;
        }

        private static void Finalizer(OperationInfos __state)
        {
            _inOwnRun = __state;
        }
    }

    /// <summary>A stop from outside the list's own run is relayed for a run that was announced.</summary>
    [HarmonyPatch(typeof(OperationInfos), "Stop")]
    public static class SendStop
    {
        private static void Prefix(OperationInfos __instance)
        {
            // Remove comes first, so each announced run is relayed as stopped at most once. A list
            // stopping itself from inside its own CRun is not relayed.
            if (SentRunning.Remove(__instance) && __instance._running && _inOwnRun != __instance)
                EnemySync.Current?.OnHostOperations(__instance, __instance._owner, StopKey);
        }
    }

    /// <summary>An announced run cut short by disabling its list is relayed as a stop.</summary>
    [HarmonyPatch(typeof(OperationInfos), "OnDisable")]
    public static class SendCut
    {
        private static void Prefix(OperationInfos __instance)
        {
            // Unlike Stop, a disable is relayed even from inside the list's own run.
            if (SentRunning.Remove(__instance) && __instance._running)
                EnemySync.Current?.OnHostOperations(__instance, __instance._owner, StopKey);
        }
    }
}
