using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Characters;
using HarmonyLib;
using Level;
using Level.Traps;
using Runnables;
using Runnables.Triggers;
using Services;
using Singletons;
using UnityEngine;
using UnityEngine.Events;

namespace DamageInsight.Coop
{
    /// <summary>
    /// A player-only enter zone that a teammate's copy sets off while this game's player is not in it is refused, when everything the zone
    /// runs makes no enemies and controls no iron doors. Any other zone keeps the game's own answer.
    /// </summary>
    [HarmonyPatch(typeof(EnterZone), "Check")]
    internal static class OwnZoneTriggers
    {
        /// <summary>Level-wide sweeps of the map's zones, and the runnables each trigger invokes.</summary>
        private static PhysicsUtils.NonAllocOverlapper _lapper;
        private static Map _map;
        private static Dictionary<Trigger, List<Runnable>> _runsOf;

        private static void Postfix(EnterZone __instance, ref bool __result)
        {
            // Only a yes from the game is ever turned into a no; a no is never turned into a yes.
            if (!__result || CoopCopies.Count == 0 || CoopWorld.Current?.Active != true)
            {
                return;
            }

            try
            {
                // Only zones that check for the Player character type are touched.
                if (!__instance._checkCharacterType || __instance._characterType != Character.Type.Player)
                {
                    return;
                }

                // The cached harmlessness test runs first, and the physics overlap only when it
                // passes.
                if (!IsOwnOnly(__instance) || OwnPlayerInside(__instance))
                {
                    return;
                }

                // Setting the result to false means this check does not set the zone off.
                __result = false;
                if (Traced.Add(__instance))
                {
                    CoopTrace.Write("zone-own-only", CoopWorld.CurrentRoom(), -1, __instance.name, "a teammate's copy is in it, this game's player isn't; " + ZoneWhere(__instance));
                }
            }
            catch (Exception e)
            {
                // A zone whose check threw is cached as not own-only, so later checks return early
                // with the game's answer until the map changes.
                OwnOnly[__instance] = false;
                Plugin.Log.LogWarning("[Coop] zone check failed (" + e.Message + "); the game's own answer is used");
            }
        }

        /// <summary>
        /// Whether this game's player overlaps the zone's collider on the zone's layers.
        /// </summary>
        private static bool OwnPlayerInside(EnterZone zone)
        {
            var character = Singleton<Service>.Instance?.levelManager?.player;
            if (character == null || zone._collider == null)
            {
                return false;
            }

            _lapper ??= new(15);
            // The mask is set on every call because the overlapper is shared between zones with
            // different layers.
            _lapper.contactFilter.SetLayerMask(zone._layer);
            foreach (var hit in _lapper.OverlapCollider(zone._collider).results)
            {
                var target = hit != null ? hit.GetComponent<Target>() : null;
                if (target != null && target.character == character)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether every runnable the zone invokes is harmless: none is missing, makes enemies or controls an iron door. A zone that invokes nothing is not.
        /// The answer is cached per map.
        /// </summary>
        private static bool IsOwnOnly(EnterZone zone)
        {
            var map = Map.Instance;
            // A new map clears both caches, so zones from the earlier map don't stay keyed.
            if (map != _map || _runsOf == null)
            {
                _map = map;
                OwnOnly.Clear();
                Traced.Clear();
                // Without a map, only the zone's own hierarchy is indexed.
                _runsOf = IndexInvokers(map != null ? map.transform : zone.transform.root);
            }

            if (OwnOnly.TryGetValue(zone, out var ownOnly))
            {
                return ownOnly;
            }

            var yes = false;
            // A zone with no indexed invokers stays false, so the game's answer is kept.
            if (_runsOf.TryGetValue(zone, out var runs) && runs.Count > 0)
            {
                yes = true;
                foreach (var run in runs)
                {
                    // A missing runnable counts as harmful, because what it does cannot be
                    // checked.
                    if (run == null || MakesEnemies(run) || ControlsIronDoors(run))
                    {
                        yes = false;
                    }
                }
            }

            OwnOnly[zone] = yes;
            return yes;
        }

        /// <summary>
        /// The zone's map, path and invokers, for the trace.
        /// </summary>
        private static string ZoneWhere(EnterZone zone)
        {
            try
            {
                var map = Map.Instance;
                var path = map != null ? RemoteAvatar.PathOf(zone.transform, map.transform) : zone.name;
                var invokers = _runsOf != null && _runsOf.TryGetValue(zone, out var runs)
                    ? string.Join(", ", runs.Where(r => r != null).Select(r => r.GetType().Name + " '" + r.name + "'"))
                    : "-";
                return "map " + (map != null ? map.name : "-") + ", zone " + path + ", runs " + invokers;
            }
            catch (Exception e)
            {
                return "where: " + e.GetType().Name;
            }
        }

        /// <summary>Every component under the root with a trigger field and a runnable field, grouped by trigger.</summary>
        private static Dictionary<Trigger, List<Runnable>> IndexInvokers(Transform root)
        {
            var index = new Dictionary<Trigger, List<Runnable>>();
            foreach (var part in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (part == null)
                {
                    continue;
                }

                var type = part.GetType();
                // Field lookups are cached per type. Types without the pair cache default, with
                // null fields, and are skipped.
                if (!InvokerFields.TryGetValue(type, out var fields))
                {
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    var trigger = type.GetField("_trigger", flags);
                    var execute = type.GetField("_execute", flags);
                    // Both fields must exist, and each must have the right type.
                    fields = trigger != null && execute != null && typeof(Trigger).IsAssignableFrom(trigger.FieldType) && typeof(Runnable).IsAssignableFrom(execute.FieldType)
                        ? (trigger, execute)
                        : default;
                    InvokerFields[type] = fields;
                }

                if (fields.Trigger == null)
                {
                    continue;
                }

                // Unity's == treats a destroyed trigger as null, so such a trigger is skipped too.
                if (!(fields.Trigger.GetValue(part) is Trigger owner) || owner == null)
                {
                    continue;
                }

                if (!index.TryGetValue(owner, out var runs))
                {
                    index[owner] = runs = new List<Runnable>();
                }

                // A null runnable is kept in the list, so IsOwnOnly sees it and answers false.
                runs.Add(fields.Execute.GetValue(part) as Runnable);
            }

            return index;
        }

        /// <summary>Whether any trap control under the runnable works an iron door.</summary>
        private static bool ControlsIronDoors(Runnable run)
        {
            foreach (var control in run.GetComponentsInChildren<ControlTrap>(true))
            {
                if (control != null && control._trap is IronDoor)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether any component under the runnable, or any object its Unity events call, is an enemy-making type.</summary>
        private static bool MakesEnemies(Runnable run)
        {
            foreach (var part in run.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (part == null)
                {
                    continue;
                }

                if (IsEnemyThing(part.GetType()))
                {
                    return true;
                }

                foreach (var unityEvent in EventsOf(part))
                {
                    // Only persistent listeners, the ones set on the object itself, can be looked
                    // at here.
                    for (var i = 0; i < unityEvent.GetPersistentEventCount(); i++)
                    {
                        var target = unityEvent.GetPersistentTarget(i);
                        var component = target as Component;
                        var gameObject = component is object ? component.gameObject : target as GameObject;
                        if (gameObject == null)
                        {
                            continue;
                        }

                        foreach (var other in gameObject.GetComponents<MonoBehaviour>())
                        {
                            if (other != null && IsEnemyThing(other.GetType()))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>Whether the type's name holds one of the enemy words.</summary>
        private static bool IsEnemyThing(Type type)
        {
            var name = type.Name;
            foreach (var word in EnemyWords)
            {
                // This is a plain substring match, so a type like "BossHealthBar" counts too. A
                // false match only keeps the game's answer for that zone.
                if (name.IndexOf(word, StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The component's Unity events that are set.</summary>
        private static IEnumerable<UnityEventBase> EventsOf(MonoBehaviour part)
        {
            var type = part.GetType();
            if (!EventFields.TryGetValue(type, out var fields))
            {
                var found = new List<FieldInfo>();
                // Walking up to MonoBehaviour finds private event fields declared on base classes,
                // which DeclaredOnly would otherwise miss.
                for (var at = type; at != null && at != typeof(MonoBehaviour); at = at.BaseType)
                {
                    foreach (var field in at.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (typeof(UnityEventBase).IsAssignableFrom(field.FieldType))
                        {
                            found.Add(field);
                        }
                    }
                }

                // Types with no events cache an empty array.
                EventFields[type] = fields = found.ToArray();
            }

            foreach (var field in fields)
            {
                if (field.GetValue(part) is UnityEventBase unityEvent)
                {
                    yield return unityEvent;
                }
            }
        }

        private static readonly Dictionary<EnterZone, bool> OwnOnly = new();

        /// <summary>Traced, once.</summary>
        private static readonly HashSet<EnterZone> Traced = new();

        /// <summary>Each invoker type's trigger and runnable fields, or none.</summary>
        private static readonly Dictionary<Type, (FieldInfo Trigger, FieldInfo Execute)> InvokerFields = new();

        /// <summary>Words in a type's name that mark it as making enemies.</summary>
        private static readonly string[] EnemyWords = { "Wave", "Summon", "Enemy", "Boss", "Adventurer" };

        /// <summary>The fields on a component's type, or a class in between, that are Unity events.</summary>
        private static readonly Dictionary<Type, FieldInfo[]> EventFields = new();
    }
}
