/*
 * Decides, for each place where game code reads "the player", which player that read should mean:
 * this game's own player, the owner of the running character or gear, an enemy's target, or a
 * world read left to the plugin. Classify checks its rules in a fixed order: method overrides, two
 * bytecode patterns, type overrides, then the Namespaces table. Why turns a rule string back into
 * its reason. The helpers walk from compiler-built closure and coroutine types back to the written
 * class and method, so lookups use the names from the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace DamageInsight.Preloader
{
    public static class PlayerReadRules
    {
        /// <summary>
        /// One-letter aliases keep the Namespaces and Overrides tables short. L is also the kind
        /// Classify returns when no rule matches.
        /// </summary>
        const PlayerReadKind L = PlayerReadKind.Local, O = PlayerReadKind.Owner, T = PlayerReadKind.Target, W = PlayerReadKind.World;

        // Decides which player a read means: an override for the method, then
        // the camera and cinematic patterns, then an override for the type,
        // then the longest matching namespace.
        public static bool Classify(PlayerReadSite site, out PlayerReadKind kind, out string rule)
        {
            // ClassType has already climbed out of closure and coroutine types. A lambda in
            // Level.LevelManager is therefore looked up as "Level.LevelManager". A hand-written
            // nested class keeps its own "/"-joined name, such as
            // "Characters.AI.Chapter3Script/Intro".
            var type = site.ClassType;
            var name = type.FullName;
            (PlayerReadKind Kind, string Why) hit;
            // Method overrides come first, so "Level.LevelManager::DropGold" gives W even though
            // the type override "Level.LevelManager" gives L. The rule string embeds the exact
            // dictionary key so Why can look it up again.
            if (Overrides.TryGetValue(name + "::" + site.SourceMethod, out hit))
                return Done(hit.Kind, "override " + name + "::" + site.SourceMethod, out kind, out rule);
            // The two patterns rank above type overrides and namespaces. For example, a camera
            // hand-off inside Characters.Gear code still stays local instead of taking the
            // namespace's O.
            if (FeedsCamera(site.Instruction))
                return Done(L, "pattern: camera follows the player", out kind, out rule);
            if (FeedsField(site.Instruction, "cinematic"))
                return Done(L, "pattern: cinematic lock of the player", out kind, out rule);
            if (Overrides.TryGetValue(name, out hit))
                return Done(hit.Kind, "override " + name, out kind, out rule);

            // The namespace comes from the outermost declaring type, so a nested class is matched
            // by the namespace of the class that contains it.
            var ns = TopLevel(type).Namespace;
            // A prefix counts only up to a dot. "Characters.Gear.Upgrades.X" matches "Characters",
            // "Characters.Gear" and "Characters.Gear.Upgrades", and the longest one wins, giving
            // L. "UIFoo" does not match "UI".
            var match = Namespaces
                .Where(n => ns == n.Ns || ns.StartsWith(n.Ns + ".", StringComparison.Ordinal))
                .OrderByDescending(n => n.Ns.Length)
                .FirstOrDefault();
            // FirstOrDefault on the tuple array yields a default tuple whose Ns is null when
            // nothing matches, so Ns is the test for a hit.
            if (match.Ns != null)
                return Done(match.Kind, "namespace " + match.Ns, out kind, out rule);

            // An unmatched read still gets a kind, Local, and a null rule. Callers treat it as
            // unclassified, and Why reports "no rule".
            kind = L;
            rule = null;
            return false;
        }

        /// <summary>
        /// Sets both out values and returns true, so each rule in Classify can return in one line.
        /// </summary>
        static bool Done(PlayerReadKind k, string r, out PlayerReadKind kind, out string rule)
        {
            kind = k;
            rule = r;
            return true;
        }

        /// <summary>
        /// Recovers the reason text from a rule string Classify produced. Pattern rules, and any
        /// override key not in the dictionary, give an empty string.
        /// </summary>
        public static string Why(string rule)
        {
            if (rule == null)
                return "no rule";
            // Cuts the 9-character "override " prefix, leaving the exact dictionary key, whether
            // that key is "Type" or "Type::Method".
            if (rule.StartsWith("override "))
            {
                (PlayerReadKind Kind, string Why) hit;
                return Overrides.TryGetValue(rule.Substring(9), out hit) ? hit.Why : "";
            }
            // Cuts the 10-character "namespace " prefix. With no match, the default tuple's Why is
            // null, which becomes "".
            if (rule.StartsWith("namespace "))
                return Namespaces.FirstOrDefault(n => n.Ns == rule.Substring(10)).Why ?? "";
            return "";
        }

        // player.transform handed straight to a camera's StartTrack.
        static bool FeedsCamera(Instruction ins)
        {
            // Only operands are checked, not opcodes. The read must be followed directly by a call
            // named get_transform and then by one named StartTrack. If the chain is shorter, the
            // null-conditional reads end in false.
            var next = ins.Next;
            var getter = next?.Operand as MethodReference;
            if (getter == null || getter.Name != "get_transform")
                return false;
            // next is known to be non-null here because the getter was found on it.
            var call = next.Next?.Operand as MethodReference;
            return call != null && call.Name == "StartTrack";
        }

        /// <summary>
        /// True when the read is followed directly by a load of an instance field with the given
        /// name, as in player.cinematic. A next instruction that is missing or is a different
        /// opcode gives false.
        /// </summary>
        static bool FeedsField(Instruction ins, string field)
        {
            // ins.Next?.OpCode compares against null when there is no next instruction, so it
            // returns false without throwing.
            if (ins.Next?.OpCode != OpCodes.Ldfld)
                return false;
            var f = ins.Next.Operand as FieldReference;
            return f != null && f.Name == field;
        }

        /// <summary>
        /// Names such as "&lt;Start&gt;d__5" or "&lt;&gt;c", or the attribute matched by its short
        /// name, mark types the C# compiler generated for lambdas, local functions and iterators.
        /// </summary>
        public static bool IsCompilerGenerated(TypeDefinition type)
        {
            return type.Name.StartsWith("<")
                || type.CustomAttributes.Any(a => a.AttributeType.Name == "CompilerGeneratedAttribute");
        }

        // The class the source was written in: out of closures and coroutines.
        public static TypeDefinition ClassType(TypeDefinition type)
        {
            // The climb stops at the first hand-written type, so nested user classes like
            // Chapter2Script/Outro keep their own identity and their own overrides.
            while (type.DeclaringType != null && IsCompilerGenerated(type))
                type = type.DeclaringType;
            return type;
        }

        /// <summary>
        /// Climbs every level, generated or not, to reach the type that carries the namespace.
        /// </summary>
        public static TypeDefinition TopLevel(TypeDefinition type)
        {
            while (type.DeclaringType != null)
                type = type.DeclaringType;
            return type;
        }

        // The method the source was written in: a lambda's, local function's or
        // coroutine's outer method.
        public static string SourceMethod(MethodDefinition method)
        {
            // A lambda or local function named "<Start>b__3_0" gives "Start" straight from its own
            // name.
            var inner = Inner(method.Name);
            if (inner != null)
                return inner;
            // A coroutine body is named MoveNext inside a type like "<CProcess>d__12", so the
            // outer method comes from the generated type names as they are climbed. Reaching a
            // hand-written type ends the search.
            for (var t = method.DeclaringType; t != null && IsCompilerGenerated(t); t = t.DeclaringType)
            {
                var outer = Inner(t.Name);
                if (outer != null)
                    return outer;
            }
            // An ordinary method, or a generated one whose names yield nothing, is reported under
            // its own name.
            return method.Name;
        }

        /// <summary>
        /// Labels how the reading code runs later than its source method: by its name markers
        /// first, then by any enclosing iterator type. An empty string means a plain method.
        /// </summary>
        public static string Deferred(MethodDefinition method)
        {
            if (method.Name.Contains(">g__"))
                return "local function";
            if (method.Name.Contains(">b__"))
                return "lambda";
            for (var t = method.DeclaringType; t != null && IsCompilerGenerated(t); t = t.DeclaringType)
            {
                if (t.Name.Contains(">d__"))
                    return "coroutine";
            }
            return "";
        }

        /// <summary>
        /// Returns the text between a leading '&lt;' and the first '&gt;'. "&lt;&gt;c" has '&gt;'
        /// at index 1, so it returns null, and the caller keeps climbing instead of accepting an
        /// empty name.
        /// </summary>
        static string Inner(string name)
        {
            var end = name.IndexOf('>');
            if (!name.StartsWith("<") || end <= 1)
                return null;
            return name.Substring(1, end - 1);
        }

        // By namespace; the longest match wins.
        public static readonly (string Ns, PlayerReadKind Kind, string Why)[] Namespaces = new[]
        {
            ("UI",                  L, "HUD, menus and popups of this game"),
            ("AchievementTrackers", L, "this game's achievements"),
            ("Tutorial",            L, "tutorial of this game"),
            ("Tutorials",           L, "tutorial of this game"),
            ("Services",            L, "this game's services (gear pools filter what you own, QTE input)"),
            ("Hardmode.Darktech",   L, "Dark Mirror machines: private services and sounds on each game"),
            ("Level.BlackMarket",   L, "private shop (each player their own)"),
            ("Level.Npc.FieldNpcs", L, "private NPC services (never block the others)"),
            ("Level.Altars",        L, "altars buff whoever uses them on that game"),
            ("Characters.Gear.Upgrades", L, "the upgrade shop (private)"),

            // Enemy AI and behaviour trees: the enemy's target. Mercenaries
            // fight for their owner.
            ("Characters.AI",               T, "enemy and boss AI: that enemy's target"),
            ("Characters.AI.Mercenarys", O, "allied summons (mercenaries, soulmate) follow their owner"),
            ("BT",                          T, "enemy behaviour trees"),
            ("BehaviorDesigner.Runtime.Tasks", T, "enemy behaviour trees (BehaviorDesigner)"),

            // Character and gear code shared by players and enemies: the
            // running character, the gear's owner, the projectile's owner.
            ("Characters",                  O, "character code shared by players and enemies: the running character (an enemy: its target)"),
            ("Characters.Abilities",        O, "abilities: their owner"),
            ("Characters.Gear",             O, "gear (items, skulls, quintessences, inscriptions): their owner"),
            ("Characters.Operations",        O, "operations shared by gear and enemies: the running character (an enemy: its target)"),
            // Boss operations aim at the boss's target.
            ("Characters.Operations.Customs.Emperor", T, "the Emperor boss's operations"),
            ("Characters.Operations.Customs.DarkHero", T, "the dark hero's operations"),
            ("Characters.Projectiles",      O, "projectiles: their owner (an enemy's: its target)"),
            ("Characters.Movements",        O, "movements: the running character"),
            ("DCDefense",                   O, "defense mode objects that act for the player who uses them"),

            ("FX",                     L, "effects and sounds heard by this game's player"),

            // Maps, triggers and cutscenes: the plugin decides.
            ("Level",                  W, "level and map scripts: the plugin decides"),
            ("Runnables",              W, "runnable map scripts and triggers: the plugin decides"),
            ("CutScenes",              W, "cutscene glue: each game runs it for its own player unless the plugin decides otherwise"),
        };

        // By type ("Namespace.Type") or by method ("Namespace.Type::Method");
        // these come before the namespaces.
        public static readonly Dictionary<string, (PlayerReadKind Kind, string Why)> Overrides =
            new Dictionary<string, (PlayerReadKind, string)>
            {
                // Keys must equal Cecil full names exactly, with case and nested "/" separators.
                // Keys without a dot only match types in the global namespace. A type override
                // covers the written class and its closures, but not its hand-written nested
                // classes.
                ["CastleCameraController"] = (L, "camera"),
                ["SynergyDisplay"] = (L, "HUD"),
                ["CharacterNeverDie"] = (L, "test helper on the local player"),
                ["FollowGameObejct"] = (L, "effect that follows this game's player"),
                ["CloseToPlayer"] = (L, "effect that follows this game's player"),
                ["StickPlayerPosition"] = (L, "effect that follows this game's player"),
                ["SpriteLaser"] = (O, "a laser run for its owner"),
                // The level manager serves this game's player; its drops land
                // where a player stands, and the plugin decides whose.
                ["Level.LevelManager"] = (L, "this game's player: spawn, save, load, reset"),
                ["Level.LevelManager::DropGold"] = (W, "drops at a player's position: the plugin decides whose"),
                ["Level.LevelManager::DropBone"] = (W, "drops at a player's position: the plugin decides whose"),
                ["Level.LevelManager::DropDarkQuartz"] = (W, "drops at a player's position: the plugin decides whose"),
                ["Level.LevelManager::DropPotion"] = (W, "drops at a player's position: the plugin decides whose"),
                ["Level.Chapter"] = (L, "map change: input block, start position of this game's player"),
                // Pickups and rewards are each player's own.
                ["Level.Potion"] = (L, "per-player pickup"),
                ["Level.DroppedCentauros"] = (L, "per-player pickup"),
                ["Level.DroppedManatechPart"] = (L, "per-player pickup"),
                ["Level.DroppedSuperManatechPart"] = (L, "per-player pickup"),
                ["Level.DroppedSkulHead"] = (L, "per-player pickup"),
                ["Level.DroppedRandomInscriptionItemBox"] = (L, "per-player pickup"),
                ["Level.AdventurerGearReward"] = (L, "per-player reward"),
                ["Level.HardmodeChest"] = (L, "per-player reward"),
                ["Level.RewardLight"] = (L, "reward effect for this game's player"),
                ["Level.MagicMirrorEffect"] = (L, "effect for this game's player"),
                ["Characters.Gear.Upgrades.RebornRecovery"] = (O, "an upgrade's effect on its owner"),
                ["Characters.Gear.Items.Item::OnDestroy"] = (L, "a destroyed gear checks this game's player"),
                ["Characters.Gear.Weapons.Weapon::OnDestroy"] = (L, "a destroyed gear checks this game's player"),
                ["Characters.Gear.Quintessences.Quintessence::OnDestroy"] = (L, "a destroyed gear checks this game's player"),
                ["FX.ThunderLineEffect"] = (O, "the effect runs on its owner's clock"),
                ["Runnables.Triggers.InteractionInput"] = (L, "input of this game"),
                ["Level.Adventurer.AdventurerCameraZone"] = (L, "camera"),
                // Boss intros, outros and cleanups act on this game's player.
                ["Characters.AI.Chapter3Script/Intro"] = (L, "a boss intro moves this game's player"),
                ["Characters.AI.Chapter3Script::OnDestroy"] = (L, "a boss script's cleanup undoes its locks on this game's player"),
                ["Characters.AI.Chimera.Chimera::OnDestroy"] = (L, "a boss script's cleanup undoes its locks on this game's player"),
                ["Characters.AI.Chimera.DarkAlchemist::OnDestroy"] = (L, "a boss script's cleanup undoes its locks on this game's player"),
                ["Characters.AI.Chimera.EAHero::OnDestroy"] = (L, "a boss script's cleanup undoes its locks on this game's player"),
                ["Characters.AI.TwinSister.Chapter2Script::OnDestroy"] = (L, "a boss script's cleanup undoes its locks on this game's player"),
                ["Characters.AI.TwinSister.Chapter2Script/Intro"] = (L, "a boss intro moves this game's player"),
                ["Characters.AI.TwinSister.Chapter2Script/Outro"] = (L, "a boss outro makes this game's player invulnerable"),
                ["Characters.AI.YggdrasillElderEnt.Chapter1Script::OnDestroy"] = (L, "a boss script's cleanup undoes its locks on this game's player"),
                // The subscribe and the unsubscribe must find the same player.
                ["Characters.AI.TwinSister.TwinSisterMasterAI::Start"] = (L, "subscribes to the player's hits; the unsubscribe must find the same player"),
                ["Characters.AI.TwinSister.TwinSisterMasterAI::RemovePlayerHitReaction"] = (L, "subscribes to the player's hits; the unsubscribe must find the same player"),
                ["Characters.AI.Pope.DarkCrystal::CProcess"] = (L, "a boss cinematic on this game's player"),
                // Enemy code outside the AI namespaces: the enemy's target.
                ["Characters.EnemyCharacterBehaviorOption"] = (T, "an enemy's behaviour tree target"),
                ["Characters.Movements.AttachToPlayer"] = (T, "an enemy grabs its target"),
                ["Characters.Projectiles.Operations.SpawnRandomEnemy"] = (T, "spawned enemies get the spawner's target"),
                ["Characters.Operations.KnockbackPlayer"] = (T, "enemy operation"),
                ["Characters.Operations.ShiftToPlayer"] = (T, "enemy operation"),
                ["Characters.Operations.TakeAimContinuously"] = (T, "enemy operation"),
                ["Characters.Operations.TakeAimObject"] = (T, "enemy operation"),
                ["Characters.Operations.SpawnCharacter"] = (T, "spawned enemies get the spawner's target"),
                ["Characters.Operations.SpawnRandomCharacter"] = (T, "spawned enemies get the spawner's target"),
                ["Characters.Operations.Customs.AimPlayer"] = (T, "enemy operation"),
                ["Characters.Operations.Customs.BuryPlayer"] = (T, "enemy operation"),
                ["Characters.Operations.Customs.FlipByPlayerPosition"] = (T, "enemy operation"),
                ["Characters.Operations.Customs.MultidimensionalPrism"] = (T, "enemy operation"),
                ["Characters.Operations.Attack.BreakPlayerShield"] = (T, "enemy attack"),
                ["Characters.Operations.Attack.PlayerAttack"] = (T, "enemy attack straight on its target (a client: only the local player)"),
            };
    }
}
