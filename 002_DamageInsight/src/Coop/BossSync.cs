/*
 * Keeps a boss fight the same on the host and on the client's puppet copy. Host-side Harmony
 * prefixes report Behaviour starts, side picks, phase changes and boss calls to EnemySync, and the
 * Calls, Picks and Phases tables say how the receiving side repeats each one. Random choices in
 * the patched routines are drawn from a seed built from the room, the boss's trace id, a per-boss
 * call sequence number, a key and a use count, so both sides get the same numbers when their
 * sequence numbers agree. NextSeq advances and SetSeq overwrites that sequence number, and
 * ForgetCalls clears it. A puppet's AI main loop, sacrifice logic, intro and combat director are
 * replaced with empty or waiting routines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Characters;
using Characters.AI;
using DamageInsight.Patches;
using HarmonyLib;
using Singletons;
using UI;
using UnityEngine;
using AI = Characters.AI;
using Behaviour = Characters.AI.Behaviours.Behaviour;
using Behaviours = Characters.AI.Behaviours;
using Scene = Scenes.Scene<Scenes.GameBase>;

namespace DamageInsight.Coop
{
    // Keeps boss fights in step between the host and the puppet copy on the client: the host's
    // calls and picks are relayed, random picks are drawn from a seed both sides share, and a
    // puppet's own AI main loop does not run.
    internal static class BossSync
    {
        internal const string BehaviourKey = "@";

        // Behaviours whose start the host announces.
        internal static readonly Type[] Replayed =
        {
            typeof(Behaviours.Yggdrasill.Sweeping),
            typeof(Behaviours.Yggdrasill.PlayAnimations),
            typeof(Behaviours.Yggdrasill.Awakening)
        };

        /// <summary>
        /// Set on the first EnsureApplied call, so later calls do not patch the main loops again.
        /// </summary>
        private static bool _applied;

        // Picks the host makes when a Behaviour starts, and how the client is made to take the same one.
        private static readonly Dictionary<Type, (Func<Behaviour, byte> pick,
            Action<Behaviour, byte> force)> Picks =
            new Dictionary<Type, (Func<Behaviour, byte>, Action<Behaviour, byte>)>
        {
            // The pick returns 1 for the left hand, 2 for the right, or 0 when there is no hand;
            // the force applies that byte on the other side.
            [typeof(Behaviours.Yggdrasill.Sweeping)] = (Yggdrasil.PickSweepSide, Yggdrasil.ForceSweepSide)
        };

        // How a boss enters a phase the host announced.
        private static readonly Dictionary<Type, Action<AIController, byte>> Phases =
            new Dictionary<Type, Action<AIController, byte>>
        {
            [typeof(AI.YggdrasillElderEnt.YggdrasillElderEntAI)] = Yggdrasil.EnterPhase
        };

        // AI classes whose main loop still runs on a puppet.
        private static readonly HashSet<Type> MainLoopAllowed = new HashSet<Type>
        {
            typeof(Characters.AI.Chimera.Chimera)
        };

        /// <summary>
        /// Host calls that can be repeated on the other side, keyed by the same strings the senders
        /// use. The keys are either "DeclaringType.Method" from DarkSister.KeyOf or the literal
        /// Chimera keys. Each call carries a byte argument and a float value. In the entries shown,
        /// each one fills either Routine or Instant, but not both.
        /// </summary>
        internal static readonly Dictionary<string, CallInfo> Calls
            = new Dictionary<string, CallInfo>
        {
            ["DarkRush.CRun"] = new CallInfo
            {
                Ai = typeof(AI.TwinSister.DarkAideAI),
                Routine = (ai, _, _) => ((AI.TwinSister.DarkAideAI)ai)._darkRush
                    .CRun((AI.TwinSister.DarkAideAI)ai),
                Helper = ai => ((AI.TwinSister.DarkAideAI)ai)._darkRush
            },
            ["ThunderAttack.CRun"] = new CallInfo
            {
                Ai = typeof(AI.TwinSister.DarkAideAI),
                Routine = (ai, _, _) => ((AI.TwinSister.DarkAideAI)ai)._thunderAttack.CRun(ai),
                Helper = ai => ((AI.TwinSister.DarkAideAI)ai)._thunderAttack
            },
            ["RangeAttack.CRun"] = new CallInfo
            {
                Ai = typeof(AI.TwinSister.DarkAideAI),
                Routine = (ai, _, _) => ((AI.TwinSister.DarkAideAI)ai)._rangeAttack.CRun(ai),
                Helper = ai => ((AI.TwinSister.DarkAideAI)ai)._rangeAttack
            },
            ["Chimera.RunPattern"] = new CallInfo
            {
                Ai = typeof(Characters.AI.Chimera.Chimera),
                Routine = (ai, arg, _) => ((Characters.AI.Chimera.Chimera)ai)
                    .RunPattern((Characters.AI.Chimera.Pattern)arg)
            },
            ["Chimera.SetAnimationSpeed"] = new CallInfo
            {
                Ai = typeof(Characters.AI.Chimera.Chimera),
                Instant = (ai, _, value) => ((Characters.AI.Chimera.Chimera)ai)
                    .SetAnimationSpeed(value)
            }
        };

        // Helper Behaviours whose start the host announces and whose routine is seeded.
        internal static readonly HashSet<Type> HelperBehaviours = new HashSet<Type>
        {
            typeof(Behaviours.Pope.Baptism),
            typeof(Behaviours.Pope.Choice),
            typeof(Behaviours.Pope.Consecration),
            typeof(Behaviours.Pope.DivineCross),
            typeof(Behaviours.Pope.DivineImpact),
            typeof(Behaviours.Pope.DivineLight),
            typeof(Behaviours.Pope.Embrace),
            typeof(Behaviours.Pope.Grace),
            typeof(Behaviours.Pope.Nervousness),
            typeof(Behaviours.Pope.Parade),
            typeof(Behaviours.Pope.PriestSummon),
            typeof(Behaviours.Pope.Purification),
            typeof(Behaviours.Pope.Sacrament),
            typeof(Behaviours.Pope.SoulChase),
            typeof(Behaviours.Pope.SummonEscort),
            typeof(Behaviours.Pope.SuperBaptism),
            typeof(Behaviours.Pope.TentacleSummon),
            typeof(Behaviours.Pope.Worship)
        };

        /// <summary>
        /// How one relayed call is repeated: the AI class it targets, and either a routine to start
        /// or an immediate action. Some entries also name the helper component the call runs
        /// through.
        /// </summary>
        internal sealed class CallInfo
        {
            /// <summary>
            /// The AI class whose instance the call runs on; the lambdas below cast to it without
            /// checking.
            /// </summary>
            public Type Ai;
            /// <summary>
            /// Builds the coroutine for the call from the AI, the byte argument (the Chimera
            /// pattern, for example) and the float value.
            /// </summary>
            public Func<AIController, byte, float, IEnumerator> Routine;
            /// <summary>
            /// Runs the call at once, without a coroutine; the Chimera speed entry uses only the
            /// float.
            /// </summary>
            public Action<AIController, byte, float> Instant;
            /// <summary>
            /// The helper component the call runs through, which ActionsOf can scan for the Actions
            /// it may start.
            /// </summary>
            public Func<AIController, Component> Helper;
        }

        /// <summary>
        /// The last call sequence number seen for each boss. Seed reads it, so two seeds only agree
        /// when both sides hold the same number here.
        /// </summary>
        private static readonly Dictionary<Character, int> CallSeq = new Dictionary<Character, int>();

        // How many seeded picks each call point and each helper Behaviour have each made within the
        // call they belong to. A pattern that calls the same attack twice, or starts the same Behaviour
        // twice, is told apart by its position in that sequence.
        private static readonly Dictionary<(Character boss, string method), (int seq, int count)> SeedUses
            = new Dictionary<(Character, string), (int, int)>();

        /// <summary>
        /// A Behaviour type with no pick entry returns 0, which ForceOnClient takes to mean that
        /// nothing was picked.
        /// </summary>
        public static byte PickOnHost(Behaviour behaviour)
        {
            if (!Picks.TryGetValue(behaviour.GetType(), out var entry)) { return 0; }
            return entry.pick(behaviour);
        }

        public static void ForceOnClient(Behaviour behaviour, byte extra)
        {
            // An extra of 0 means there was no pick, or no hand to pick with, so nothing is
            // forced.
            if (extra != 0 && Picks.TryGetValue(behaviour.GetType(), out var entry))
            {
                entry.force(behaviour, extra);
            }
        }

        /// <summary>
        /// Returns false when the AI is null or its class has no phase handler, and true once the
        /// handler has run.
        /// </summary>
        public static bool EnterPhase(AIController ai, byte phase)
        {
            if (ai == null || !Phases.TryGetValue(ai.GetType(), out Action<AIController, byte> enter))
            {
                return false;
            }
            enter(ai, phase);
            return true;
        }

        public static string PathOf(Behaviour behaviour, Transform root)
        {
            // Several Behaviours of one type can sit on the same object, so the path adds this
            // one's index among them. For example, the second Sweeping on a node ends in "@1".
            Component[] same = behaviour.GetComponents(behaviour.GetType());
            return RemoteAvatar.PathOf(behaviour.transform, root) + "@" + Array.IndexOf(same, behaviour);
        }

        public static void ForgetCalls()
        {
            // Both the per-boss sequence numbers and the seed use tallies are reset, so seeds
            // start again from count 0.
            CallSeq.Clear();
            SeedUses.Clear();
        }

        /// <summary>
        /// A boss with no entry starts at 0, so its first call gets 1. The number wraps at 16 bits,
        /// so 65535 is followed by 0.
        /// </summary>
        public static ushort NextSeq(Character boss)
        {
            CallSeq.TryGetValue(boss, out int s);
            s = (s + 1) & 0xFFFF;
            CallSeq[boss] = s;
            return (ushort)s;
        }

        /// <summary>
        /// Adopts a sequence number chosen elsewhere; unlike NextSeq, it does not advance it.
        /// </summary>
        public static void SetSeq(Character boss, ushort seq)
        {
            CallSeq[boss] = seq;
        }

        /// <summary>
        /// Derives a 32-bit seed for one boss and key. The use count restarts whenever the boss's
        /// sequence number changes. For example, in sequence 5 a key's first use gets count 0 and
        /// its second gets 1; after the sequence moves to 6, the first use gets 0 again.
        /// </summary>
        private static int Seed(Character boss, string method)
        {
            CallSeq.TryGetValue(boss, out int seq);
            (Character boss, string method) use = (boss, method);
            SeedUses.TryGetValue(use, out var tally);
            int count = tally.seq == seq ? tally.count : 0;
            SeedUses[use] = (seq, count + 1);

            uint h = 2166136261;
            string s = $"{EnemySync.TraceRoom:x8}/{EnemySync.TraceIdOf(boss)}/{seq}/{method}/{count}";
            // FNV-1a over the UTF-16 chars of the key string; both sides get the same seed only if
            // every part of the string matches, including the hex room value.
            foreach (char c in s) { h = (h ^ c) * 16777619; }
            return (int)h;
        }

        /// <summary>
        /// Returns null, which makes every caller fall back to the unseeded original, when there is
        /// no EnemySync, the co-op world is not active, the component has no character, or that
        /// character has a negative trace id.
        /// </summary>
        private static Character SeededBoss(Component component)
        {
            if (EnemySync.Current == null || CoopWorld.Current?.Active != true) { return null; }
            Character boss = CoopTargeting.CharacterOf(component);
            return boss != null && EnemySync.TraceIdOf(boss) >= 0 ? boss : null;
        }

        // The actions a pick helper can start: every action held in a field of it and of every
        // Behaviour it holds, to three levels.
        internal static HashSet<Characters.Actions.Action> ActionsOf(Component helper)
        {
            var found = new HashSet<Characters.Actions.Action>();
            // The helper is read at depth 3 and each nested Behaviour one level lower. The seen
            // set stops a Behaviour from being read twice, even if fields refer to each other in a
            // loop.
            Collect(helper, found, new HashSet<object>(), 3);
            return found;
        }

        private static void Collect(Component component, HashSet<Characters.Actions.Action> found,
            HashSet<object> seen, int depth)
        {
            // Stops on a null component, on passing depth 0, or on a component already visited.
            if (component == null || depth < 0 || !seen.Add(component)) { return; }
            // Walks up the class chain, stopping before MonoBehaviour. DeclaredOnly reads each
            // field once, on the class that declares it, and this still picks up private fields of
            // base classes.
            for (Type t = component.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    object value;
                    // A field that cannot be read is skipped, not treated as an error.
                    try { value = field.GetValue(component); }
                    catch (Exception) { continue; }
                    // An Action is recorded and not searched further; only Behaviour fields lead
                    // to a deeper level.
                    if (value is Characters.Actions.Action action && action != null) { found.Add(action); continue; }
                    if (value is Behaviour child && child != null) { Collect(child, found, seen, depth - 1); }
                }
            }
        }

        // Runs a routine on a random state seeded the same on both sides, and leaves the global
        // state as it was, so what draws outside the routine is not moved by it.
        internal static IEnumerator Seeded(IEnumerator routine, Character boss, string key)
        {
            // The global state is saved, seeded, copied into the run, and put back. The routine
            // starts from the seeded state, and code outside it keeps drawing as if nothing had
            // happened.
            UnityEngine.Random.State hold = UnityEngine.Random.state;
            UnityEngine.Random.InitState(Seed(boss, key));
            var shared = new Steps.Shared { Random = UnityEngine.Random.state };
            UnityEngine.Random.state = hold;
            return new Steps(routine, shared);
        }

        public static void EnsureApplied()
        {
            // Only the first call applies the patch.
            if (_applied) { return; }
            _applied = true;

            // Applies only NoPuppetMainLoop, under a Harmony id of its own; PatchedMethods is
            // reported as the number of AI classes patched.
            PatchRegistry.Result result =
                PatchRegistry.Apply(new Harmony(MyPluginInfo.PLUGIN_GUID + ".coop"),
                    typeof(NoPuppetMainLoop));
            if (result.Ok)
            {
                Plugin.Log.LogInfo($"[Coop] puppet AI main loops blocked " +
                                   $"({result.PatchedMethods} AI classes)");
            }
            else
            {
                Plugin.Log.LogWarning("[Coop] puppet AI main loops NOT blocked: " +
                                      (result.Error?.Message ?? "no AI class found"));
            }
        }

        [HarmonyPatch]
        public static class HostBehaviourStart
        {
            /// <summary>
            /// Targets the CRun of each Replayed type; AccessTools.Method also finds a CRun that
            /// the type inherits.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() =>
                Replayed.Select(t => AccessTools.Method(t, "CRun"));

            /// <summary>
            /// Runs before the routine is built, so EnemySync can announce the start before any of
            /// its steps run.
            /// </summary>
            static void Prefix(Behaviour __instance, AIController controller) =>
                EnemySync.Current?.OnHostBehaviour(__instance, controller);
        }

        // ---- No AI loop on a puppet

        [HarmonyPatch]
        public static class NoPuppetMainLoop
        {
            /// <summary>
            /// Covers every concrete AIController class in that assembly that declares its own
            /// non-abstract CProcess. A class that only inherits CProcess yields null and is
            /// dropped.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() =>
                typeof(AIController).Assembly.GetTypes()
                    .Where(t => typeof(AIController).IsAssignableFrom(t) && !t.IsAbstract)
                    .Select(t => t.GetMethod("CProcess", BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    .Where(m => m != null && !m.IsAbstract)
                    .Cast<MethodBase>();

            /// <summary>
            /// For a puppet, CProcess is swapped for a routine that ends at once, so the AI never
            /// decides anything by itself. Non-puppets, and classes in MainLoopAllowed, run as
            /// usual.
            /// </summary>
            static bool Prefix(AIController __instance, ref IEnumerator __result)
            {
                if (!EnemySync.IsPuppetAi(__instance) ||
                    MainLoopAllowed.Contains(__instance.GetType())) { return true; }
                __result = Nothing();
                return false;
            }

            private static IEnumerator Nothing() { yield break; }
        }

        // ---- Seeded spot choices ----

        [HarmonyPatch]
        public static class SeededSpots
        {
            /// <summary>
            /// Each target picks spots at random, so its draws are moved onto a shared seed while
            /// the prefix is in effect.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Behaviours.Chimera.VenomFall), "SetPoints");
                yield return AccessTools.Method(typeof(Behaviours.Chimera.SubjectDrop), "SetPoints");
                yield return AccessTools.Method(typeof(Characters.Operations.SequentialActivateObject),
                    "SetParent");
            }

            static void Prefix(Component __instance, MethodBase __originalMethod,
                out UnityEngine.Random.State? __state)
            {
                // A null state tells Postfix that nothing was seeded, so the global state is left
                // alone.
                __state = null;
                Character boss = SeededBoss(__instance);
                if (boss == null) { return; }
                __state = UnityEngine.Random.state;
                // The key is "DeclaringType.Method", for example "VenomFall.SetPoints", so each
                // target keeps its own use tally.
                UnityEngine.Random.InitState(Seed(boss,
                    __originalMethod.DeclaringType.Name + "." + __originalMethod.Name));
            }

            static void Postfix(UnityEngine.Random.State? __state)
            {
                // Puts back the state saved before the call, so draws made inside the method do
                // not move later global draws.
                if (__state.HasValue) { UnityEngine.Random.state = __state.Value; }
            }
        }

        // What a seeded run carries: the routine's own random state, drawn from in place of the
        // global one, and whether it replays a host call. Nested routines are wrapped too.
        internal sealed class Steps : IEnumerator
        {
            /// <summary>
            /// The routine that is driven one step at a time.
            /// </summary>
            private readonly IEnumerator _inner;
            /// <summary>
            /// How many seeded MoveNext calls are running right now. It is above 0 only while a
            /// seeded step is on the stack, and SeededShuffles reads it to decide which shuffle to
            /// use.
            /// </summary>
            public static int SeededDepth { get; private set; }

            // A separate allocation, so a nested level reads the state the level above it left, the
            // way it reads whatever it did itself.
            internal sealed class Shared
            {
                /// <summary>
                /// The run's own random state. Null means the run draws from the global state and
                /// MoveNext does not swap anything.
                /// </summary>
                public UnityEngine.Random.State? Random;
                /// <summary>
                /// When true, each step runs inside an EnemySync replay enter and exit pair.
                /// </summary>
                public bool Replaying;
            }

            private readonly Shared _shared;
            /// <summary>
            /// Called once the routine has no more steps; Seeded passes none.
            /// </summary>
            private readonly Action _done;

            public Steps(IEnumerator inner, Shared shared, Action done = null)
            {
                _inner = inner;
                _shared = shared;
                _done = done;
            }

            public object Current { get; private set; }

            public bool MoveNext()
            {
                // Each step swaps the run's state in, advances the routine, then stores the
                // advanced state and puts the global state back. This holds even when the step
                // throws, because the restore is in the finally block.
                UnityEngine.Random.State held = default;
                bool drew = _shared.Random.HasValue;
                if (drew)
                {
                    held = UnityEngine.Random.state;
                    UnityEngine.Random.state = _shared.Random.Value;
                    SeededDepth++;
                }
                // The enter result is handed to ExitReplay, so a step only undoes what it entered.
                bool entered = _shared.Replaying && EnemySync.EnterReplay();
                try
                {
                    if (!_inner.MoveNext())
                    {
                        Current = null;
                        _done?.Invoke();
                        return false;
                    }
                    object y = _inner.Current;
                    // A nested routine is wrapped with the same Shared object, so it continues
                    // from the state its parent left, and the parent continues from where the
                    // child stopped. Yield instructions are passed through unwrapped.
                    Current = y is IEnumerator nested and not YieldInstruction
                        ? new Steps(nested, _shared)
                        : y;
                    return true;
                }
                finally
                {
                    if (_shared.Replaying) { EnemySync.ExitReplay(entered); }
                    if (drew)
                    {
                        SeededDepth--;
                        // Saving the advanced state back is what lets the next step, or a nested
                        // level, continue the same sequence and not repeat it.
                        _shared.Random = UnityEngine.Random.state;
                        UnityEngine.Random.state = held;
                    }
                }
            }

            /// <summary>
            /// A seeded run cannot be rewound.
            /// </summary>
            public void Reset() => throw new NotSupportedException();
        }

        // ---- Seeded platform shuffles ----
        //
        // While a seeded run is drawing, the platform containers' shuffles draw from its state too.

        [HarmonyPatch]
        public static class SeededShuffles
        {
            /// <summary>
            /// Both container methods shuffle platforms, and these shuffles happen inside seeded
            /// boss routines.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Level.Chapter4.PlatformContainer), "RandomTakeTo");
                yield return AccessTools.Method(typeof(Level.Chapter4.PlatformContainer), "NoTentacleTakeTo");
            }

            // Sends the containers' Shuffle calls to the Shuffle below.
            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                // A call is rewritten only when it is a generic method named Shuffle on a class
                // named ExtensionMethods. Its type arguments are kept, so Shuffle<T> is redirected
                // to SeededShuffles.Shuffle<T>.
                foreach (CodeInstruction instruction in instructions)
                {
                    if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                        && instruction.operand is MethodInfo m && m.IsGenericMethod
                        && m.Name == "Shuffle"
                        && m.DeclaringType?.Name == "ExtensionMethods")
                    {
                        instruction.operand = AccessTools.Method(typeof(SeededShuffles), "Shuffle")
                            .MakeGenericMethod(m.GetGenericArguments());
                    }
                    yield return instruction;
                }
            }

            /// <summary>
            /// Outside a seeded step it calls the original extension. Inside one it does a
            /// Fisher–Yates shuffle using UnityEngine.Random, which Steps has pointed at the run's
            /// own state.
            /// </summary>
            public static void Shuffle<T>(IList<T> list)
            {
                if (Steps.SeededDepth == 0) { list.Shuffle(); return; }
                for (int i = list.Count - 1; i > 0; i--)
                {
                    // Range with int arguments excludes its upper bound, so j falls between 0 and
                    // i. For a list of 3, i=2 draws from {0,1,2} and i=1 draws from {0,1}.
                    int j = UnityEngine.Random.Range(0, i + 1);
                    (list[i], list[j]) = (list[j], list[i]);
                }
            }
        }

        [HarmonyPatch]
        public static class HelperBehaviourStart
        {
            /// <summary>
            /// DeclaredMethod skips a type that only inherits CRun, and any type without one is
            /// dropped.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods() =>
                HelperBehaviours
                    .Select(t => AccessTools.DeclaredMethod(t, "CRun"))
                    .Where(m => m != null);

            /// <summary>
            /// EnemySync is told about the start before the routine is created.
            /// </summary>
            static void Prefix(Behaviour __instance, AIController controller) =>
                EnemySync.Current?.OnHostHelperBehaviour(__instance, controller);

            /// <summary>
            /// Wraps the routine in a seeded run keyed "@" plus the type name. A Behaviour started
            /// twice within one call sequence therefore gets count 0 and then count 1.
            /// </summary>
            static void Postfix(Behaviour __instance,
                ref IEnumerator __result)
            {
                Character boss = SeededBoss(__instance);
                if (boss != null && __result != null)
                {
                    __result = Seeded(__result, boss, BehaviourKey + __instance.GetType().Name);
                }
            }
        }

        // ---- Dark Sister ----

        internal static class DarkSister
        {
            /// <summary>
            /// Gives keys such as "DarkRush.CRun", which match the entries in Calls.
            /// </summary>
            internal static string KeyOf(MethodBase method) =>
                method.DeclaringType.Name + "." + method.Name;

            /// <summary>
            /// Sets each SequentialActivateObject under the boss's Enemy root, or under the boss
            /// itself when there is none, to the end of its index list. Inactive objects are
            /// included.
            /// </summary>
            private static void RepickSigns(Character boss)
            {
                Enemy enemy = boss.GetComponentInParent<Enemy>();
                GameObject root = enemy != null ? enemy.gameObject : boss.gameObject;
                foreach (Characters.Operations.SequentialActivateObject sign in
                    root.GetComponentsInChildren<Characters.Operations.SequentialActivateObject>(true))
                {
                    if (sign != null && sign._indics != null)
                    {
                        sign._currentIndex = sign._indics.Length;
                    }
                }
            }

            [HarmonyPatch]
            public static class Helpers
            {
                private static IEnumerable<MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(AI.TwinSister.DarkRush), "CRun");
                    yield return AccessTools.Method(typeof(AI.TwinSister.ThunderAttack), "CRun");
                    yield return AccessTools.Method(typeof(AI.TwinSister.RangeAttack), "CRun");
                }

                /// <summary>
                /// Relays the call with the first argument as the AI when it is one, and null
                /// otherwise; these calls carry no byte or float.
                /// </summary>
                static void Prefix(object[] __args, MethodBase __originalMethod) =>
                    EnemySync.Current?.OnHostCall(__args.Length != 0 ? __args[0] as AIController : null,
                        KeyOf(__originalMethod), 0, 0f);

                /// <summary>
                /// On DarkRush the signs are reset before the routine is wrapped. The routine is
                /// then seeded with the same key that was relayed.
                /// </summary>
                static void Postfix(Component __instance, MethodBase __originalMethod,
                    ref IEnumerator __result)
                {
                    Character boss = SeededBoss(__instance);
                    if (boss == null || __result == null) { return; }
                    if (__instance is AI.TwinSister.DarkRush) { RepickSigns(boss); }
                    __result = Seeded(__result, boss, KeyOf(__originalMethod));
                }
            }

            [HarmonyPatch(typeof(Characters.Operations.SequentialActivateObject), "SetOrder")]
            public static class SeededSignOrder
            {
                /// <summary>
                /// Only the Random order is replaced, and only when a seeded boss and an index
                /// array exist. Returning false skips the original SetOrder.
                /// </summary>
                static bool Prefix(Characters.Operations.SequentialActivateObject __instance)
                {
                    if (__instance._order != Characters.Operations.SequentialActivateObject.Order.Random)
                    {
                        return true;
                    }
                    Character boss = SeededBoss(__instance);
                    int[] indices = __instance._indics;
                    if (boss == null || indices == null) { return true; }
                    // The indices are rebuilt as 0..n-1 first, so the shuffle's result depends
                    // only on the seed and not on the previous order. For n=3, [0,1,2] is shuffled
                    // by drawing from 0..2 and then from 0..1.
                    for (int i = 0; i < indices.Length; i++) { indices[i] = i; }
                    var random = new System.Random(Seed(boss, "SequentialActivateObject.SetOrder"));
                    for (int i = indices.Length - 1; i > 0; i--)
                    {
                        int j = random.Next(i + 1);
                        (indices[i], indices[j]) = (indices[j], indices[i]);
                    }
                    return false;
                }
            }
        }

        [HarmonyPatch]
        public static class NoPuppetSacrifice
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(AI.SacrificeCharacter), "Update");
                yield return AccessTools.Method(typeof(AI.SacrificeCharacter), "Run");
            }

            /// <summary>
            /// Update and Run are skipped when the controller is a puppet or the character is run
            /// by the host; otherwise they run.
            /// </summary>
            static bool Prefix(AI.SacrificeCharacter __instance) =>
                !EnemySync.IsPuppetAi(__instance._aiController) &&
                !EnemySync.IsRunByHost(__instance._character);
        }

        // ---- The Two Sisters ----

        internal static class Leiana
        {
            /// <summary>
            /// The fight counts as a puppet fight if either golden aide's AI is a puppet.
            /// </summary>
            private static bool IsPuppetFight(AI.TwinSister.Chapter2Script script) =>
                script != null && (EnemySync.IsPuppetAi(script._shortHair) ||
                                   EnemySync.IsPuppetAi(script._longHair));

            [HarmonyPatch(typeof(AI.TwinSister.GoldenAideAI), nameof(AI.TwinSister.GoldenAideAI.CIntro))]
            public static class LandingFromHost
            {
                /// <summary>
                /// A puppet skips its own landing intro and only waits for it to finish.
                /// </summary>
                static bool Prefix(AI.TwinSister.GoldenAideAI __instance, ref IEnumerator __result)
                {
                    if (!EnemySync.IsPuppetAi(__instance)) { return true; }
                    __result = WaitForLanding(__instance);
                    return false;
                }

                /// <summary>
                /// Each wait is capped at 5 seconds of unscaled time, so a landing that never
                /// starts or never ends cannot hold the routine forever. The single yield between
                /// the two loops gives the landing one frame to begin.
                /// </summary>
                private static IEnumerator WaitForLanding(AI.TwinSister.GoldenAideAI aide)
                {
                    Character character = aide.character;
                    float waited = 0f;
                    while (character != null && !character.gameObject.activeInHierarchy && waited < 5f)
                    {
                        waited += UnityEngine.Time.unscaledDeltaTime;
                        yield return null;
                    }
                    yield return null;
                    waited = 0f;
                    while (character != null && aide._introLanding != null && aide._introLanding.running
                        && !character.health.dead && waited < 5f)
                    {
                        waited += UnityEngine.Time.unscaledDeltaTime;
                        yield return null;
                    }
                }
            }

            [HarmonyPatch(typeof(AI.TwinSister.Chapter2Script), nameof(AI.TwinSister.Chapter2Script.Combat))]
            public static class DirectorOnHost
            {
                static bool Prefix(AI.TwinSister.Chapter2Script __instance, ref IEnumerator __result)
                {
                    if (!IsPuppetFight(__instance)) { return true; }
                    CoopTrace.Write("leiana-client", EnemySync.TraceRoom, -1, null,
                        "fight directed by the host");
                    __result = ClientFight(__instance);
                    return false;
                }
            }

            /// <summary>
            /// The client's version of the director. It waits for the dark aide to appear, stopping
            /// the music once after the first golden aide dies. It then sets up the outro, hides
            /// the golden aides, and brings in the awakening music and the boss health bar.
            /// </summary>
            private static IEnumerator ClientFight(AI.TwinSister.Chapter2Script script)
            {
                AI.TwinSister.DarkAideAI aide = script.darkAide;
                bool musicStopped = false;
                while (script != null && aide != null && aide.character != null &&
                    !aide.character.gameObject.activeInHierarchy)
                {
                    if (!musicStopped && script.twinSisterMasterAI != null &&
                        script.twinSisterMasterAI.goldenAideDiedCount > 0)
                    {
                        musicStopped = true;
                        PersistentSingleton<SoundManager>.Instance.StopBackGroundMusic();
                    }
                    yield return null;
                }
                // If the script, the aide or its character is gone, the routine ends without any
                // of the set-up below.
                if (script == null || aide == null || aide.character == null) { yield break; }
                script.twinSisterMasterAI?.RemovePlayerHitReaction();
                // The outro starts when the dark aide dies on this side.
                aide.character.health.onDiedTryCatch += script._outro.StartOutro;
                foreach (AI.TwinSister.GoldenAideAI g in new[] { script._shortHair, script._longHair })
                {
                    // Only golden aides that are still alive are hidden.
                    if (g != null && g.character != null && !g.character.health.dead)
                    {
                        g.Hide();
                    }
                }
                script._leftGoldenAide?.Hide();
                script._rightGoldenAide?.Hide();
                CoopTrace.Write("leiana-awakened", EnemySync.TraceRoom,
                    EnemySync.TraceIdOf(aide.character), CoopTrace.NameOf(aide.character));
                PersistentSingleton<SoundManager>.Instance.PlayBackgroundMusic(
                    script._awakenMusicInfo);
                // Any missing link in the UI chain leaves the bar null, and the calls below are
                // then skipped.
                BossHealthbarController healthBar = Scene.instance?.uiManager?.headupDisplay?.bossHealthBar;
                healthBar?.CloseAll();
                // The bar is opened one second later on the global chronometer, and only if the
                // aide still exists.
                yield return Chronometer.global.WaitForSeconds(1f);
                if (aide != null && aide.character != null)
                {
                    healthBar?.Open(BossHealthbarController.Type.SpinEnemy, aide.character);
                }
            }
        }

        // ---- Yggdrasill ----

        internal static class Yggdrasil
        {
            /// <summary>
            /// Runs on the host: the hand picks its side for real, and is then marked so that its
            /// next Select keeps that side. Returns 1 for left, 2 for right, or 0 when there is no
            /// hand.
            /// </summary>
            public static byte PickSweepSide(Behaviour behaviour)
            {
                AI.YggdrasillElderEnt.SweepHandController picker =
                    ((Behaviours.Yggdrasill.Sweeping)behaviour)._sweepHandcontroller;
                if (picker == null) { return 0; }
                picker.Select();
                KeepSide.Add(picker);
                return picker.left ? (byte)1 : (byte)2;
            }

            /// <summary>
            /// Runs on the client: the hand's side is set directly from the host's byte, with 1
            /// meaning left and any other non-zero byte meaning right. The hand is then marked so
            /// that its next Select does not pick again.
            /// </summary>
            public static void ForceSweepSide(Behaviour behaviour, byte side)
            {
                AI.YggdrasillElderEnt.SweepHandController picker =
                    ((Behaviours.Yggdrasill.Sweeping)behaviour)._sweepHandcontroller;
                if (picker == null) { return; }
                picker.left = side == 1;
                picker._current = picker.left ? picker._left : picker._right;
                KeepSide.Add(picker);
            }

            // ---- The phase change ----

            public static void EnterPhase(AIController ai, byte phase)
            {
                // Unhooks the health handler so this side does not start the phase again, runs the
                // phase-two operations, and clears all status effects. The phase byte is not read.
                var entity = (AI.YggdrasillElderEnt.YggdrasillElderEntAI)ai;
                Character character = entity.character;
                character.health.onChanged -= entity.HanldeOnHealthChanged;
                entity._onPhase2?.Run();
                character.status.RemoveAllStatus();
            }

            // Hands whose side was already picked, so their next Select is skipped.
            private static readonly HashSet<AI.YggdrasillElderEnt.SweepHandController> KeepSide =
                new HashSet<AI.YggdrasillElderEnt.SweepHandController>();

            [HarmonyPatch(typeof(AI.YggdrasillElderEnt.SweepHandController),
                nameof(AI.YggdrasillElderEnt.SweepHandController.Select))]
            public static class KeepPickedSide
            {
                /// <summary>
                /// Remove returns true only if the hand was marked, so exactly one Select is
                /// skipped after each pick or force.
                /// </summary>
                static bool Prefix(AI.YggdrasillElderEnt.SweepHandController __instance) =>
                    !KeepSide.Remove(__instance);
            }

            [HarmonyPatch(typeof(AI.YggdrasillElderEnt.YggdrasillElderEntAI),
                nameof(AI.YggdrasillElderEnt.YggdrasillElderEntAI.OnDie))]
            public static class PhaseTwo
            {
                /// <summary>
                /// The puppet does not run OnDie itself.
                /// </summary>
                static bool Prefix(AI.YggdrasillElderEnt.YggdrasillElderEntAI __instance) =>
                    !EnemySync.IsPuppetAi(__instance);

                /// <summary>
                /// Harmony runs a postfix even when the prefix skipped the original, so EnemySync
                /// is told of phase 2 on either side.
                /// </summary>
                static void Postfix(AI.YggdrasillElderEnt.YggdrasillElderEntAI __instance)
                {
                    EnemySync.Current?.OnHostPhase(__instance.character, 2);
                }
            }
        }

        // ---- Chimera: the attacks of the Chapter 4 boss ----

        internal static class Chimera
        {
            [HarmonyPatch(typeof(Characters.AI.Chimera.Chimera),
                nameof(Characters.AI.Chimera.Chimera.RunPattern))]
            public static class SendPattern
            {
                /// <summary>
                /// The pattern is sent as a byte, and the "Chimera.RunPattern" entry in Calls casts
                /// it back.
                /// </summary>
                static void Prefix(Characters.AI.Chimera.Chimera __instance, Characters.AI.Chimera.Pattern pattern)
                {
                    EnemySync.Current?.OnHostCall(__instance, "Chimera.RunPattern", (byte)pattern, 0f);
                }
            }

            [HarmonyPatch(typeof(Characters.AI.Chimera.Chimera),
                nameof(Characters.AI.Chimera.Chimera.SetAnimationSpeed))]
            public static class SendSpeed
            {
                /// <summary>
                /// The speed travels as the float value; the byte is unused.
                /// </summary>
                static void Prefix(Characters.AI.Chimera.Chimera __instance, float speed)
                {
                    EnemySync.Current?.OnHostCall(__instance, "Chimera.SetAnimationSpeed", 0, speed);
                }
            }

            // A puppet's combat loop does not run; the host's patterns are relayed instead.
            [HarmonyPatch(typeof(Characters.AI.Chimera.ChimeraCombat),
                nameof(Characters.AI.Chimera.ChimeraCombat.Combat))]
            public static class NoPuppetFight
            {
                /// <summary>
                /// A puppet's combat routine waits one frame and ends, so no pattern is chosen
                /// locally.
                /// </summary>
                static bool Prefix(Characters.AI.Chimera.ChimeraCombat __instance, ref IEnumerator __result)
                {
                    if (__instance._chimera == null || !EnemySync.IsPuppetAi(__instance._chimera))
                    {
                        return true;
                    }
                    __result = OneFrame();
                    return false;
                }

                private static IEnumerator OneFrame()
                {
                    yield return null;
                }
            }

            // The order the fire operations run in is drawn from a seed both sides share.
            [HarmonyPatch(typeof(Behaviours.Chimera.SubjectDrop), nameof(Behaviours.Chimera.SubjectDrop.CRun))]
            public static class SeededDropOrder
            {
                /// <summary>
                /// The original runs unchanged when there is no seeded boss or no controller.
                /// </summary>
                static bool Prefix(Behaviours.Chimera.SubjectDrop __instance, AIController controller,
                    ref IEnumerator __result)
                {
                    Character boss = SeededBoss(__instance);
                    if (boss == null || controller == null) { return true; }
                    __result = Run(__instance, controller, boss);
                    return false;
                }

                /// <summary>
                /// Does what SubjectDrop does with a seeded fire order. It marks the Behaviour as
                /// running, starts its cooldown, places the points, and fires each operation half a
                /// second apart before marking it done.
                /// </summary>
                private static IEnumerator Run(Behaviours.Chimera.SubjectDrop drop, AIController controller,
                    Character boss)
                {
                    drop.result = Behaviour.Result.Doing;
                    drop._coolDown = drop.StartCoroutine(drop.CoolDown(controller.character.chronometer.animation));
                    // SetPoints is itself seeded by SeededSpots under its own key.
                    drop.SetPoints();
                    // The array is shuffled in place, so it keeps this run's order, and the next
                    // run shuffles from there.
                    Characters.Operations.OperationInfos[] fires = drop._fireOperationInfos;
                    // A key separate from "SubjectDrop.SetPoints", so its use count is kept apart.
                    var random = new System.Random(Seed(boss, "SubjectDrop.FireOrder"));
                    for (int i = fires.Length - 1; i > 0; i--)
                    {
                        int j = random.Next(i + 1);
                        (fires[i], fires[j]) = (fires[j], fires[i]);
                    }
                    for (int i = 0; i < fires.Length; i++)
                    {
                        fires[i].gameObject.SetActive(true);
                        fires[i].Run(controller.character);
                        yield return Chronometer.global.WaitForSeconds(0.5f);
                    }
                    drop.result = Behaviour.Result.Done;
                }
            }

            // The order of the four venom points is drawn from a seed both sides share.
            [HarmonyPatch(typeof(Behaviours.Chimera.VenomFall), nameof(Behaviours.Chimera.VenomFall.ShuffleOrder))]
            public static class SeededVenomOrder
            {
                /// <summary>
                /// The four indices are shuffled with the shared seed and queued, then the points
                /// are set. Returning false skips the original ShuffleOrder.
                /// </summary>
                static bool Prefix(Behaviours.Chimera.VenomFall __instance)
                {
                    Character boss = SeededBoss(__instance);
                    if (boss == null) { return true; }
                    var random = new System.Random(Seed(boss, "VenomFall.ShuffleOrder"));
                    int[] indices = { 0, 1, 2, 3 };
                    for (int i = indices.Length - 1; i > 0; i--)
                    {
                        int j = random.Next(i + 1);
                        (indices[i], indices[j]) = (indices[j], indices[i]);
                    }
                    __instance._order = new Queue<int>(indices);
                    // This SetPoints call is also seeded by SeededSpots, under the key
                    // "VenomFall.SetPoints".
                    __instance.SetPoints();
                    return false;
                }
            }
        }
    }
}
