using System;
using System.Collections.Generic;
using BehaviorDesigner.Runtime;
using Characters;
using Characters.AI;
using Characters.Projectiles;
using Characters.Operations.Decorator;
using DamageInsight.Coop.Rules;
using HarmonyLib;
using Level;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// While a co-op world is active, decides which player body an enemy's reads of
    /// the player answer with: the enemy's own pick when it is up, otherwise the
    /// nearest standing body among the player and its copies.
    /// </summary>
    public static class CoopTargeting
    {
        /// <summary>The room the active traces answered for.</summary>
        private static uint _tracedRoom;

        /// <summary>The name of the behaviour tree variable that holds an enemy's target.</summary>
        private const string TreeTargetName = "Target";

        /// <summary>The owner of the decorator currently running.</summary>
        [ThreadStatic]
        internal static Character RunningOwner;

        /// <summary>Reading sites already traced as having no owner, by type and site.</summary>
        private static readonly HashSet<(Type, int)> TracedMisses = new HashSet<(Type, int)>();

        /// <summary>The last traced answer per enemy and site, so only changes are traced.</summary>
        private static readonly Dictionary<(Character, int), int> TracedAnswers = new Dictionary<(Character, int), int>();

        /// <summary>The reads already reported broken, so one that faults is said once.</summary>
        private static readonly HashSet<int> FailedSites = new HashSet<int>();

        /// <summary>Whether a co-op world is active.</summary>
        private static bool Active => CoopWorld.Current?.Active ?? false;

        /// <summary>
        /// The player an owner's read should see: a copy's leader on the copy side, an
        /// enemy's pick or the nearest standing body for enemies, and the game's player
        /// otherwise.
        /// </summary>
        public static Character ResolveOwner(LevelManager manager, object self, int siteId)
        {
            Character human = manager.player;
            if (!Active || self == null)
                return human;
            try
            {
                // The running decorator's owner is the fallback for objects that lead to no
                // character, such as those reached only while ByPositionX.Run is on the stack.
                Character owner = CharacterOf(self) ?? RunningOwner;
                if (owner == null)
                    return Traced("Owner", self, null, siteId, human, false);
                // Copies are checked before the enemy test, so reads on the copy side see the
                // copy's leader.
                if (CoopCopies.BelongsToCopy(owner))
                    return LeaderOf(owner);
                if (!IsEnemy(owner))
                    return human;
                var target = TargetOf(owner);
                return Traced("Owner", self, owner, siteId, target ?? Standing(owner, human), target == null);
            }
            catch (Exception e)
            {
                Failed(siteId, e);
                // Any fault falls back to the game's player, so a broken read never stops the
                // game's code.
                return human;
            }
        }

        /// <summary>
        /// The body an enemy's target read should see: its pick or the nearest standing
        /// body. Everything else passes straight through to the game.
        /// </summary>
        public static Character ResolveTarget(LevelManager manager, object self, int siteId)
        {
            Character human = manager.player;
            if (!Active || self == null)
                return human;
            try
            {
                Character owner = CharacterOf(self) ?? RunningOwner;
                if (owner == null)
                    return Traced(TreeTargetName, self, null, siteId, human, false);
                // Copies get no leader here, unlike ResolveOwner; a non-enemy owner sees the
                // game's player.
                if (!IsEnemy(owner))
                    return human;
                var target = TargetOf(owner);
                return Traced(TreeTargetName, self, owner, siteId, target ?? Standing(owner, human), target == null);
            }
            catch (Exception e)
            {
                Failed(siteId, e);
                return human;
            }
        }

        /// <summary>Traces an answer when tracing is on - once per miss, and on each change per enemy and site.</summary>
        private static Character Traced(string kind, object self, Character enemy, int siteId, Character answer, bool noTarget)
        {
            if (!CoopTrace.On) return answer;
            uint room = EnemySync.TraceRoom;
            // Entering another room clears the per-enemy answers, so the first answer in each room
            // is traced again.
            if (room != _tracedRoom) { _tracedRoom = room; TracedAnswers.Clear(); }
            if (enemy == null)
            {
                // Misses are keyed by type and site and never cleared, so each is traced once per
                // session.
                if (TracedMisses.Add((self.GetType(), siteId)))
                    CoopTrace.Write("resolve-miss", room, -1, null,
                        $"{kind} #{siteId} {self.GetType().FullName}");
                return answer;
            }
            var standing = EnemySync.TraceSlotOf(answer);
            if (!TracedAnswers.TryGetValue((enemy, siteId), out var before) || before != standing)
            {
                TracedAnswers[(enemy, siteId)] = standing;
                CoopTrace.Write("resolve", room, EnemySync.TraceIdOf(enemy), CoopTrace.NameOf(enemy),
                    $"{kind} #{siteId} {self.GetType().Name}" + (noTarget ? " no target" : ""), standing: standing);
            }
            return answer;
        }

        /// <summary>Warns once per site that its resolver failed.</summary>
        private static void Failed(int siteId, Exception e)
        {
            // Add is false for a site already seen, so each site warns once.
            if (FailedSites.Add(siteId))
                Plugin.Log.LogWarning($"[Coop] player read #{siteId}: the resolver failed ({e.Message}); this game's player is used there");
        }

        /// <summary>Whether the character is of an enemy type.</summary>
        private static bool IsEnemy(Character c) =>
            c.type == Character.Type.Boss || c.type == Character.Type.TrashMob || c.type == Character.Type.Named || c.type == Character.Type.Adventurer || c.type == Character.Type.Summoned || c.type == Character.Type.Trap;

        private static Character LeaderOf(Character c)
        {
            // A copy is its own leader. Otherwise a minion answers with its leader's player, and
            // anything else with itself.
            if (CoopCopies.IsCopy(c)) return c;
            return c.GetComponent<Minion>()?.leader?.player ?? c;
        }

        /// <summary>
        /// Finds where an enemy's target lives - its AI controller, or a behaviour tree
        /// holding the target variable - and caches it; the cache is cleared past 2000 entries.
        /// </summary>
        private static TargetSource SourceOf(Character enemy)
        {
            if (Sources.TryGetValue(enemy, out var source)) return source;
            // The cache is emptied whole rather than trimmed; later lookups rebuild their entries.
            if (Sources.Count > 2000) Sources.Clear();
            source = new TargetSource
            {
                Ai = enemy.GetComponentInChildren<AIController>(true) ?? enemy.GetComponentInParent<AIController>()
            };
            // The enemy host is searched only when no controller sits above or below the enemy.
            var host = source.Ai == null ? enemy.GetComponentInParent<Enemy>() : null;
            if (host != null)
            {
                AIController lone = null;
                int count = 0;
                foreach (var ai in host.GetComponentsInChildren<AIController>(true))
                {
                    if (ai == null) continue;
                    // A controller bound to this very enemy wins at once.
                    if (ai.character == enemy) { source.Ai = ai; break; }
                    lone = ai; count++;
                }
                // An unbound controller is adopted only when it is the host's single controller.
                // With two or more, the match is ambiguous and none is taken.
                if (source.Ai == null && count == 1 && lone.character == null)
                    source.Ai = lone;
            }
            if (source.Ai == null)
            {
                var trees = enemy.GetComponentsInChildren<Behavior>(true);
                // Trees are looked for below the enemy, then above it, then in the host's own
                // behaviours list.
                if (trees.Length == 0) trees = enemy.GetComponentsInParent<Behavior>(true);
                if (trees.Length == 0 && host?.behaviors != null)
                {
                    trees = new Behavior[host.behaviors.Count];
                    host.behaviors.CopyTo(trees, 0);
                }
                foreach (var tree in trees)
                {
                    // Only a tree whose target variable holds a SharedCharacter counts.
                    if (tree != null && tree.GetVariable(TreeTargetName) is SharedCharacter) { source.Tree = tree; break; }
                }
            }
            // The source is cached even when neither a controller nor a tree was found, so the
            // search is not repeated and RawTargetOf answers null for this enemy.
            Sources[enemy] = source;
            return source;
        }

        /// <summary>Whose body an enemy would be handed now - nobody while its pick is down.</summary>
        public static Character TargetOf(Character enemy)
        {
            var pick = RawTargetOf(enemy);
            // A downed or dead pick yields null, which makes callers fall back to Standing.
            return Up(pick) ? pick : null;
        }

        /// <summary>The pick the game's own code would use, down or not.</summary>
        public static Character RawTargetOf(Character enemy)
        {
            var source = SourceOf(enemy);
            // A controller wins over a tree; with neither, the pick is null.
            return source.Ai != null ? source.Ai.target : source.TreeTarget?.Value;
        }

        /// <summary>Whether targeting could offer this body: filled, alive, and not downed.</summary>
        public static bool Up(Character c)
            => c != null && c.health != null && !c.health.dead && !IsDown(c);

        /// <summary>Whether a body is downed; answers false until replaced.</summary>
        public static Func<Character, bool> IsDown = _ => false;

        /// <summary>
        /// The body an enemy with no pick of its own is handed: the player when there
        /// are no copies, otherwise the choice among the player and every active copy
        /// by distance from the enemy, taking the enemy's last answer into account.
        /// </summary>
        internal static Character Standing(Character enemy, Character player)
        {
            // With no copies the player is returned as is, even when down.
            if (player == null || CoopCopies.Count == 0) return player;
            // With no enemy, distances are measured from the player, so the player is at 0.
            var at = enemy != null ? (Vector2)enemy.transform.position : (Vector2)player.transform.position;
            StandingCandidates.Clear();
            StandingDistances.Clear();
            AddCandidate(player, at);
            foreach (var copy in CoopCopies.All)
                if (copy != null && copy.gameObject.activeInHierarchy) AddCandidate(copy, at);
            // IndexOf gives -1 when the kept body is no longer a candidate, for example a copy
            // that has gone inactive.
            int last = enemy != null && LastStanding.TryGetValue(enemy, out var kept)
                ? StandingCandidates.IndexOf(kept) : -1;
            int chosen = NoTargetPick.Pick(StandingDistances, last);
            // A negative pick means no body was chosen, and the game's player is used.
            if (chosen < 0) return player;
            var answer = StandingCandidates[chosen];
            if (enemy != null)
            {
                // Emptied whole past 500 entries; an enemy then starts again with no last answer.
                if (LastStanding.Count > 500) LastStanding.Clear();
                LastStanding[enemy] = answer;
            }
            return answer;
        }

        private static void AddCandidate(Character c, Vector2 at)
        {
            StandingCandidates.Add(c);
            // -1 marks a body that is not up, since a real distance is never negative.
            StandingDistances.Add(Up(c) ? Vector2.Distance(at, (Vector2)c.transform.position) : -1f);
        }

        public static void SetTarget(Character enemy, Character target)
        {
            var source = SourceOf(enemy);
            // Writes go to the same place reads come from. An enemy with neither a controller nor
            // a tree is left unchanged.
            if (source.Ai != null) source.Ai.target = target;
            else if (source.TreeTarget != null) source.TreeTarget.Value = target;
        }

        /// <summary>Where an actor's target lives, read once per actor.</summary>
        private sealed class TargetSource
        {
            public AIController Ai;
            public Behavior Tree;
            /// <summary>
            /// The variable is looked up on every access, not kept.
            /// </summary>
            public SharedCharacter TreeTarget
                => Tree != null ? Tree.GetVariable(TreeTargetName) as SharedCharacter : null;
        }

        private static readonly Dictionary<Character, TargetSource> Sources = new Dictionary<Character, TargetSource>();

        /// <summary>The candidates of the current <see cref="Standing"/> call.</summary>
        private static readonly List<Character> StandingCandidates = new List<Character>();

        /// <summary>The distances to <see cref="StandingCandidates"/>, index for
        /// index; -1 for a body that is not up.</summary>
        private static readonly List<float> StandingDistances = new List<float>();

        /// <summary>Which body each enemy was last handed for want of its own pick.</summary>
        private static readonly Dictionary<Character, Character> LastStanding = new Dictionary<Character, Character>();

        /// <summary>
        /// How to step from an object of a type to the object that owns it, found once
        /// by reflection and kept.
        /// </summary>
        private static readonly Dictionary<Type, Func<object, object>> Steps = new Dictionary<Type, Func<object, object>>();

        private static readonly Dictionary<Component, Character> Owners = new Dictionary<Component, Character>();

        /// <summary>
        /// The AI's search for a player's body: while co-op is active, the nearest
        /// living, not downed body carrying a <see cref="Target"/> inside the collider.
        /// </summary>
        [HarmonyPatch(typeof(AIController), nameof(AIController.FindClosestPlayerBody), typeof(Collider2D))]
        public static class ClosestPlayer
        {
            private static bool Prefix(AIController __instance, Collider2D collider, ref Character __result)
            {
                // Outside co-op the game's own search runs unchanged.
                if (!Active) return true;
                var overlapper = AIController._playerOverlapper;
                collider.enabled = true;
                var targets = overlapper.OverlapCollider(collider).GetComponents<Target>(true);
                collider.enabled = false;
                Character chosen = null;
                // Starting at MaxValue lets the first body that is up win; a later body replaces
                // it only when strictly closer.
                float closest = float.MaxValue;
                foreach (var target in targets)
                {
                    var character = target?.character;
                    // A dead or downed body is no target.
                    if (character == null || character.health == null || character.health.dead || CoopTargeting.IsDown(character)) continue;
                    var distance = Physics2D.Distance(character.collider, __instance.character.collider).distance;
                    if (distance < closest)
                    {
                        chosen = character;
                        closest = distance;
                    }
                }
                __result = chosen;
                // The original method is skipped; __result is null when no body in range is up.
                return false;
            }
        }

        /// <summary>
        /// Sets <see cref="RunningOwner"/> to the owner while the decorator runs and
        /// restores it afterwards.
        /// </summary>
        [HarmonyPatch(typeof(ByPositionX), nameof(ByPositionX.Run), typeof(Character))]
        internal static class ByPositionXOwner
        {
            private static void Prefix(Character owner, out Character __state)
            {
                // The previous owner is saved rather than cleared so that nested decorator runs
                // restore the outer owner. The Finalizer runs even when Run throws, so
                // RunningOwner is never left pointing at a finished decorator's owner.
                __state = RunningOwner;
                RunningOwner = owner;
            }

            private static void Finalizer(Character __state) => RunningOwner = __state;
        }

        /// <summary>
        /// The character an object belongs to: itself, a projectile's owner, a
        /// component's owner, or one reached through up to four owner fields.
        /// </summary>
        public static Character CharacterOf(object self)
        {
            // The walk is capped at four steps so that a cycle of owner fields ends; past the cap
            // the answer is null.
            for (int i = 0; self != null && i < 4; i++)
            {
                var direct = self as Character;
                if (direct != null) return direct;
                var projectile = self as IProjectile;
                if (projectile != null) return projectile.owner;
                var component = self as Component;
                if (component != null) return OwnerOf(component);
                var type = self.GetType();
                // A null step is cached too, so a type with no owner member is reflected only
                // once.
                if (!Steps.TryGetValue(type, out var step)) Steps[type] = step = StepFor(type);
                if (step == null) return null;
                self = step(self);
            }
            return null;
        }

        /// <summary>
        /// A component's owner, found once and kept; the cache is cleared past 4000 entries.
        /// </summary>
        private static Character OwnerOf(Component component)
        {
            // Only non-null owners are ever stored, so a component with no owner is searched again
            // on every call.
            if (Owners.TryGetValue(component, out var known) && known != null) return known;
            // Emptied whole past 4000 entries.
            if (Owners.Count > 4000) Owners.Clear();
            var owner = FindOwner(component);
            if (owner != null) Owners[component] = owner;
            return owner;
        }

        private static Character FindOwner(Component component)
        {
            // Owner order: a Character above, then an AI controller's character, then the host's
            // first non-null body, then a projectile's owner.
            var character = component.GetComponentInParent<Character>();
            if (character != null) return character;
            var ai = component.GetComponentInParent<AIController>();
            if (ai != null && ai.character != null) return ai.character;
            // An enemy host answers with its first character.
            var host = component.GetComponentInParent<Enemy>();
            if (host?.characters != null)
                foreach (var body in host.characters)
                    if (body != null) return body;
            var projectile = component.GetComponentInParent<IProjectile>();
            return projectile?.owner;
        }

        private static Func<object, object> StepFor(Type type)
        {
            // Names are tried in this order, and for each name the field is checked before the
            // property. "<>4__this" is taken whatever its type. Other fields count only when typed
            // Character or IProjectile.
            foreach (var name in new[] { "<>4__this", "owner", "_owner", "character", "_character", "_projectile", "projectile" })
            {
                var field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (field != null && (name == "<>4__this" || typeof(Character).IsAssignableFrom(field.FieldType) || typeof(IProjectile).IsAssignableFrom(field.FieldType)))
                    return field.GetValue;
                var property = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Properties count only when typed Character and not indexed.
                if (property != null && property.GetIndexParameters().Length == 0 && typeof(Character).IsAssignableFrom(property.PropertyType))
                    return o => property.GetValue(o);
            }
            return null;
        }
    }
}
