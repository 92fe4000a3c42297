using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AchievementTrackers;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using DamageInsight.Coop.Sync;
using HarmonyLib;
using Level;
using Characters;
using Characters.Actions;
using Characters.Controllers;
using Characters.Gear.Weapons;
using Characters.Movements;
using Characters.Player;
using Data;
using Runs;
using Scenes;
using UnityEngine;
using Services;
using Singletons;
using Action = Characters.Actions.Action;
using Motion = Characters.Actions.Motion;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The teammates on this machine — a copy of the player prefab per teammate, posed from a
    /// stream and following the teammate's own loadout and moves. Gone from every copy: no
    /// input, no player tracking, no death handling.
    /// </summary>
    internal sealed class RemoteAvatar
    {
        private static readonly object Key = new object();

        /// <summary>
        /// Everything on a player copy that belongs to a living hero: the keyboard input, the
        /// camera, the death handling, the run tracking.
        /// </summary>
        private static readonly Type[] Stripped =
        {
            typeof(PlayerInput),          // keyboard -- a copy walks where the host leads
            typeof(HandlePlayerDeath),     // player death flow
            typeof(PlayerCameraController), // would follow a character that is not ours
            typeof(PlayerCriticalEffect),
            typeof(PlayerAchievementTracker),
            typeof(PlayerGameResultDataTracker),
            typeof(PlayerKillCounter),
            typeof(PlayerEasyModeBuff),
            typeof(StuckResolver),
            typeof(CharacterInteraction),
        };

        /// <summary>
        /// The action behind a path is asked for more than once, every frame of every attack.
        /// One map per character, so a swapped-out loadout's entries go with it instead of piling
        /// up. Cleared when it grows too large.
        /// </summary>
        private static readonly Dictionary<Character, Dictionary<string, Action>> FoundActions =
            new Dictionary<Character, Dictionary<string, Action>>();

        public readonly int Slot;

        /// <summary>
        /// Hands a live player's non-blocking motions to the co-op runtime; the copies are skipped.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.DoActionNonBlock))]
        public static class NonblockMoves
        {
            static void Postfix(Character __instance, Motion motion)
            {
                // Copies are skipped, so motions that Play starts on a copy with nonblock set are
                // not reported again.
                if (__instance != null && __instance.type == Character.Type.Player
                    && !CoopCopies.IsCopy(__instance))
                    CoopRuntime.Instance?.OnNonblockMotion(__instance, motion);
            }
        }

        public Character Character { get; private set; }
        public bool Alive { get { return Character != null; } }
        private bool _shown = true;
        private static bool _componentsLogged;
        private float _health = -1f;
        private float _maxHealth = -1f;
        private Loadout _wanted;
        private Loadout _applied;
        private bool _applying;

        public bool Shown { get { return Alive && _shown; } }

        private RemoteAvatar(int slot, Character character)
        {
            Slot = slot;
            Character = character;
        }

        public static string PathOf(Transform transform, Transform root)
        {
            List<string> names = new List<string>();
            // Collects names from the transform up to, but not including, root, each one passed
            // through GearName. The transform being root itself gives "", and a root that is not
            // an ancestor gives the path up to the scene root.
            for (Transform t = transform; t != null && t != root; t = t.parent)
                names.Add(Loadout.GearName(t.name));
            names.Reverse();
            return string.Join("/", names);
        }

        /// <summary>
        /// Plays a move on this teammate's copy, if it has one.
        /// </summary>
        public void PlayMotion(string actionPath, int motionIndex, float speed,
            bool nonblock = false)
        {
            if (!Alive || !_shown)
                return;
            // The swap runs first so the action to be played belongs to the weapon in hand.
            SwapFirst(actionPath);
            // A missing path is logged once, and again only after a different path has gone
            // missing in between.
            if (!Play(Character, actionPath, motionIndex, speed, nonblock) && _missingLogged != actionPath)
            {
                _missingLogged = actionPath;
                Plugin.Log.LogInfo("[Coop] teammate move not found on the copy: " + actionPath);
            }
        }

        /// <summary>
        /// When the action about to play belongs to a weapon the copy does not have out, the
        /// loadout swaps to that weapon first. No-op once the weapon is already out.
        /// </summary>
        private void SwapFirst(string actionPath)
        {
            try
            {
                WeaponInventory inv = Character.playerComponents?.inventory?.weapon;
                Action action = inv != null ? FindAction(Character, actionPath) : null;
                if (action == null)
                    return;
                Weapon owner = null;
                // Walks up from the action to the first Weapon above it; an action with none above
                // it causes no swap.
                for (Transform t = action.transform; t != null && owner == null; t = t.parent)
                    owner = t.GetComponent<Weapon>();
                if (owner == null || owner == inv.current)
                    return;
                int slot = Array.IndexOf(inv.weapons, owner);
                if (slot < 0)
                    return;
                inv.ChangeWeapon(slot);
                CoopTrace.Write("teammate-swap-early", CoopWorld.CurrentRoom(),
                    -1, null, actionPath);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] teammate swap not applied early: " + e.Message);
            }
        }

        private string _missingLogged = "";

        /// <summary>
        /// Starts one motion on <paramref name="character"/>: finds it by the path between its
        /// transform and the character's, and runs it at its own speed times the caller's. False
        /// when the action is not there.
        /// </summary>
        public static bool Play(Character character, string actionPath, int motionIndex,
            float speed, bool nonblock = false)
        {
            Action action = FindAction(character, actionPath);
            if (action == null)
                return false;
            Motion[] motions = action.motions;
            if (motions == null || motionIndex >= motions.Length || motions[motionIndex] == null)
                return true; // the action is here; a missing motion is nothing to chase up
            Motion motion = motions[motionIndex];
            // The motion is tied to the action it was found under before it plays.
            motion.action = action;
            if (nonblock)
                character.DoActionNonBlock(motion);
            else
                character.DoAction(motion,
                    motion.speed > 0f ? speed / motion.speed : 1f);
            return true;
        }

        /// <summary>
        /// The action behind a path on the character. Remembered, because it is asked for on
        /// every frame of the move it plays. The map is per character, and a remembered action
        /// the character no longer has is just looked up again.
        /// </summary>
        public static Action FindAction(Character character, string actionPath)
        {
            Dictionary<string, Action> found;
            if (!FoundActions.TryGetValue(character, out found))
            {
                // More than 300 characters mapped: the whole cache is dropped rather than trimmed.
                if (FoundActions.Count > 300)
                    FoundActions.Clear();
                FoundActions[character] = found = new Dictionary<string, Action>(
                    StringComparer.Ordinal);
            }
            Action cached;
            // A remembered action is reused only while the character still lists it; otherwise the
            // scan below runs again.
            if (found.TryGetValue(actionPath, out cached) && cached != null
                && character.actions.Contains(cached))
                return cached;
            foreach (Action action in character.actions)
            {
                if (action == null)
                    continue;
                if (PathOf(action.transform, character.transform) == actionPath)
                {
                    found[actionPath] = action;
                    return action;
                }
            }
            return null; // not remembered: the next frame of the move looks again
        }

        public static RemoteAvatar Create(int slot, string name)
        {
            Character source = GameResources.CommonResource.instance?.player;
            GameBase scene = Scene<GameBase>.instance;
            if (source == null || scene == null)
                return null;

            // Built under an inactive holder and only then moved into the scene.
            GameObject holder = new GameObject("SkulInsightCoop_Holder");
            // The holder is inactive, so the clone starts inactive and the stripped components are
            // removed before any of them is enabled.
            holder.SetActive(false);
            holder.transform.SetParent(scene.transform, false);

            Character copy = null;
            try
            {
                copy = UnityEngine.Object.Instantiate(source, holder.transform);
                LogComponents(copy.gameObject);
                Strip(copy.gameObject);
                copy.name = "SkulInsightCoop_P" + (slot + 1);
                // The copy is moved out, keeping its world position, before the holder is
                // destroyed; otherwise it would be destroyed along with the holder.
                copy.transform.SetParent(scene.transform, true);
            }
            finally
            {
                UnityEngine.Object.Destroy(holder);
            }
            // The copy is attached under this class's private key.
            copy.cinematic.Attach(Key);
            if (copy.movement != null)
                copy.movement.enabled = false;
            CoopCopies.Register(copy);
            WeaponInventory copyWeapons = copy.playerComponents?.inventory?.weapon;
            foreach (Weapon w in copyWeapons?.weapons ?? Array.Empty<Characters.Gear.Weapons.Weapon>())
                CoopCopies.Disown(w);

            Plugin.Log.LogInfo("[Coop] teammate " + name + " (slot " + slot + ") drawn as "
                + copy.name);
            return new RemoteAvatar(slot, copy);
        }

        /// <summary>
        /// Removes <see cref="Stripped"/> from every object in the copy. Only ever called on a
        /// copy under construction.
        /// </summary>
        private static void Strip(GameObject root)
        {
            foreach (Type type in Stripped)
                foreach (Component c in root.GetComponentsInChildren(type, true))
                {
                    try
                    {
                        // Immediate removal, so none of these components is still attached when
                        // the copy is activated.
                        UnityEngine.Object.DestroyImmediate(c);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("[Coop] could not remove " + type.Name
                            + " from the teammate copy: " + e.Message);
                    }
                }
        }

        /// <summary>
        /// Writes the cloned player's runtime component types to the player log, once per game
        /// session.
        /// </summary>
        private static void LogComponents(GameObject root)
        {
            if (_componentsLogged)
                return;
            // Set before the listing runs, so a listing that fails is not tried again. Repeated
            // types show as "Name x3".
            _componentsLogged = true;
            try
            {
                string list = string.Join(", ", root.GetComponentsInChildren<Component>(true)
                    .Where(c => c != null).Select(c => c.GetType().FullName).GroupBy(s => s)
                    .OrderBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => g.Count() > 1 ? g.Key + " x" + g.Count() : g.Key));
                Plugin.Log.LogInfo("[Coop] player prefab components: " + list);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Coop] could not list the player prefab's components: "
                    + e.Message);
            }
        }

        /// <summary>Re-enabling restores a copy's pose without rebuilding it.</summary>
        public void Show(bool show)
        {
            // Hiding deactivates the whole copy, and PlayMotion ignores a hidden copy.
            if (!Alive || show == _shown)
                return;
            _shown = show;
            Character.gameObject.SetActive(show);
        }

        /// <summary>
        /// Asks for <paramref name="loadout"/> on the copy; the work runs on
        /// <paramref name="host"/> unless an apply is already under way.
        /// </summary>
        public void ApplyLoadout(Loadout loadout, MonoBehaviour host)
        {
            // The newest loadout is always recorded. A running apply picks it up at its next loop
            // check, so a second coroutine is never started.
            _wanted = loadout;
            if (!_applying && Alive && host != null && !loadout.Equals(_applied))
                host.StartCoroutine(CApplyLoadout());
        }

        /// <summary>
        /// Follows the sender's loadout: a weapon the copy does not have is loaded and equipped
        /// in its slot, the skills are set, and the current weapon is switched to. Two slots,
        /// like the game. Serialised; applying again if another arrived meanwhile.
        /// </summary>
        private IEnumerator CApplyLoadout()
        {
            _applying = true;
            try
            {
                // Loops until the last loadout asked for is applied; an apply that arrives during
                // a load is handled in the next pass.
                while (Alive && _wanted != null && !_wanted.Equals(_applied))
                {
                    Loadout loadout = _wanted;
                    WeaponInventory inv = Character.playerComponents?.inventory?.weapon;
                    if (inv == null)
                        break;

                    for (int slot = 0; slot < 2 && slot < inv.weapons.Length; slot++)
                    {
                        string wanted = loadout.Weapons[slot] ?? "";
                        Weapon current = inv.weapons[slot];
                        // An empty name leaves the slot as it is, and so does a weapon that is
                        // already right.
                        if (wanted.Length == 0
                            || (current != null && Loadout.GearName(current.name) == wanted))
                            continue;

                        GameResources.WeaponReference asset = GameResources.GearResource.instance
                            ?.weapons?.FirstOrDefault(r => r != null && r.name == wanted);
                        if (asset == null)
                        {
                            Plugin.Log.LogWarning("[Coop] teammate skull " + wanted
                                + " not found in this game (DLC?)");
                            continue;
                        }
                        var request = asset.LoadAsync();
                        while (!request.isDone)
                            yield return null;
                        // The copy may have been destroyed during the load.
                        if (!Alive)
                            yield break;
                        Weapon loaded = Singleton<Service>.Instance?.levelManager?.DropWeapon(
                            request,
                            Character.transform.position);
                        if (loaded == null)
                            continue;
                        // Both the new weapon and the one it replaces are disowned.
                        CoopCopies.Disown(loaded);
                        if (inv.weapons[slot] != null)
                            CoopCopies.Disown(inv.weapons[slot]);
                        inv.ForceEquipAt(loaded, slot);
                        request = default; // do not release the instance that is now in use
                    }

                    // The skills after the weapons: the move set rides on what is in the hands.
                    for (int slot = 0; slot < 2 && slot < inv.weapons.Length; slot++)
                    {
                        Weapon weapon = inv.weapons[slot];
                        string[] want = loadout.Skills[slot];
                        if (weapon == null || want == null || want.Length == 0)
                            continue;
                        // Skills are compared by key and in order.
                        if (weapon.currentSkills.Select(k => k?.key).SequenceEqual(want))
                            continue; // same set: SetSkills would reload them for no change
                        weapon.SetSkills(want, false);
                    }

                    // Switches only to an index inside the inventory that holds a weapon.
                    if (loadout.Current != inv.currentIndex
                        && loadout.Current < inv.weapons.Length
                        && inv.weapons[loadout.Current] != null)
                        inv.ChangeWeapon(loadout.Current);

                    // Marked as applied even when a skull was not found or failed to drop, so the
                    // same loadout is not tried again.
                    _applied = loadout;
                }
            }
            finally
            {
                // Cleared on every exit, including break, yield break and exceptions, so a later
                // ApplyLoadout can start again.
                _applying = false;
            }
        }

        public void Apply(in PlayerState s, Vector2 mapOrigin)
        {
            if (!Alive)
                return;
            Show(true);
            // Cleared on every state, before the animation parameters are written.
            DropDeadAnimations(Character);

            Transform copy = Character.transform;
            Vector3 pos = copy.position;
            // x and y are relative to the map origin; z keeps the copy's own value.
            pos.x = mapOrigin.x + s.Position.X;
            pos.y = mapOrigin.y + s.Position.Y;
            copy.position = pos;
            Character.LookingDirection facing = s.FacingRight
                ? Character.LookingDirection.Right
                : Character.LookingDirection.Left;
            if (Character.lookingDirection != facing)
                Character.lookingDirection = facing;
            StandingGround.Update(Character, s.Grounded);
            CharacterAnimationController.Parameter p = Character.animationController.parameter;
            p.grounded = s.Grounded;
            float ground = Math.Abs(s.Velocity.X);
            p.walk = s.Grounded && ground > 0.1f;
            // Animation speed is a quarter of ground speed: 8 units/s gives 2. Walking needs more
            // than 0.1.
            p.movementSpeed = ground * 0.25f;
            p.ySpeed = s.Grounded ? 0f : s.Velocity.Y;

            // A missing max health skips the health update only; the pose above is already
            // applied.
            if (s.MaxHealth <= 0f)
                return;
            // Only when it has moved.
            if (s.Health != _health || s.MaxHealth != _maxHealth)
            {
                _health = s.Health;
                _maxHealth = s.MaxHealth;
                // Health is held at 1 or more, so the copy shows 1 for a teammate at 0.
                Character.health.SetHealth(Math.Max(1f, s.Health), s.MaxHealth);
            }
        }

        /// <summary>
        /// Removes the animations from the character's list that are gone or have no animator.
        /// </summary>
        internal static void DropDeadAnimations(Character character)
        {
            List<CharacterAnimation> animations = character != null
                && character.animationController != null
                ? character.animationController.animations
                : null;
            if (animations == null)
                return;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = animations.Count - 1; i >= 0; i--)
            {
                CharacterAnimation animation = animations[i];
                if (animation == null || animation._animator == null)
                    animations.RemoveAt(i);
            }
        }

        public void Destroy()
        {
            if (Character != null)
            {
                // Unregistered now, since Unity's Destroy only takes effect at the end of the
                // frame.
                CoopCopies.Unregister(Character);
                UnityEngine.Object.Destroy(Character.gameObject);
            }
            // Alive turns false at once, which ends a running loadout apply at its next check.
            Character = null;
        }
    }

    public struct ReviveMessage
    {
        public ReviveMessageKind Kind;
        public ReviveEventKind Event;
        public int Slot;
        public int BySlot;
        public float HealthFraction;
        public bool CanBeRevived;
        public float Progress;
        public float HoldSeconds;
        public int HoldId;

        /// <summary>The hold ended before it filled.</summary>
        public bool HoldEndedEarly { get { return Kind == ReviveMessageKind.Hold && Progress < 0f; } }

        public static ReviveMessage Down()
        {
            return new ReviveMessage { Kind = ReviveMessageKind.Down, Slot = -1, BySlot = -1 };
        }

        public static ReviveMessage Final()
        {
            return new ReviveMessage { Kind = ReviveMessageKind.Final, Slot = -1, BySlot = -1 };
        }

        public static ReviveMessage Request(int target)
        {
            return new ReviveMessage { Kind = ReviveMessageKind.Request, Slot = target, BySlot = -1 };
        }

        public static ReviveMessage Hold(int target, int by, int hold, float progress,
            float holdSeconds)
        {
            return new ReviveMessage
            {
                Kind = ReviveMessageKind.Hold, Slot = target, BySlot = by,
                HoldId = hold & 255, Progress = progress, HoldSeconds = holdSeconds
            };
        }

        /// <summary>
        /// 0..<see cref="ProgressSteps"/> is the fraction, 255 means the hold ended.
        /// </summary>
        private const int ProgressSteps = 250;
        private const int HoldEnded = 255;

        internal static byte PackProgress(float progress)
        {
            if (progress < 0f || float.IsNaN(progress))
                return HoldEnded;
            // Progress travels as one byte: 0.5 packs to 125 and 1.7 clamps to 250; a negative or
            // NaN progress packs to 255, the hold-ended marker.
            return (byte)Math.Min(ProgressSteps,
                (int)Math.Round(Math.Min(1f, progress) * ProgressSteps));
        }

        internal static float UnpackProgress(byte packed)
        {
            // Any byte above 250, not only 255, reads back as -1, which HoldEndedEarly treats as
            // an early end. 125 reads back as 0.5.
            return packed <= ProgressSteps ? packed / (float)ProgressSteps : -1f;
        }

        internal static byte PackSeconds(float seconds)
        {
            // tenths of a second, never zero, capped at one byte
            if (float.IsNaN(seconds))
                return 1;
            // Tenths of a second, kept within 1..255: 1.5 s packs to 15, 0 s packs to 1 (read back
            // as 0.1 s), and anything from 25.5 s up packs to 255.
            return (byte)Math.Min(byte.MaxValue, Math.Max(1, (int)Math.Round(seconds * 10f)));
        }

        public static ReviveMessage Of(in ReviveEvent e)
        {
            return new ReviveMessage
            {
                Kind = ReviveMessageKind.Event, Event = e.Kind, Slot = e.Slot, BySlot = e.BySlot,
                HealthFraction = e.HealthFraction, CanBeRevived = e.CanBeRevived
            };
        }
    }

    /// <summary>
    /// Writes and reads <see cref="ReviveMessage"/>s: down, final-down, request, event and hold.
    /// </summary>
    public static class ReviveMessages
    {
        public static void Write(NetWriter w, in ReviveMessage m)
        {
            // The field order here must match TryRead case by case; a change on one side alone
            // shifts every later field of the message.
            w.WriteByte((byte)m.Kind);
            if (m.Kind == ReviveMessageKind.Down || m.Kind == ReviveMessageKind.Final)
                return;
            // Slots go out as signed bytes, so -1 (no slot) round-trips and only -128..127
            // survive.
            w.WriteSByte((sbyte)m.Slot);
            if (m.Kind == ReviveMessageKind.Hold)
            {
                w.WriteSByte((sbyte)m.BySlot);
                w.WriteByte((byte)m.HoldId);
                w.WriteByte(ReviveMessage.PackProgress(m.Progress));
                w.WriteByte(ReviveMessage.PackSeconds(m.HoldSeconds));
                return;
            }
            if (m.Kind != ReviveMessageKind.Event)
                return;
            w.WriteByte((byte)m.Event);
            w.WriteSByte((sbyte)m.BySlot);
            w.WriteFloat(m.HealthFraction);
            w.WriteBool(m.CanBeRevived);
        }

        public static bool TryRead(NetReader r, out ReviveMessage m)
        {
            // Down and Final read back with both slots at -1, as their factory methods build them.
            m = new ReviveMessage { Kind = (ReviveMessageKind)r.ReadByte(), Slot = -1, BySlot = -1 };
            switch (m.Kind)
            {
                case ReviveMessageKind.Down:
                case ReviveMessageKind.Final:
                    return true;
                case ReviveMessageKind.Request:
                    m.Slot = r.ReadSByte();
                    return true;
                case ReviveMessageKind.Event:
                    m.Slot = r.ReadSByte();
                    m.Event = (ReviveEventKind)r.ReadByte();
                    m.BySlot = r.ReadSByte();
                    m.HealthFraction = r.ReadFloat();
                    m.CanBeRevived = r.ReadBool();
                    // Only event values 0..3 are accepted; all of the event's fields have been
                    // read by this point either way.
                    return (byte)m.Event <= 3;
                case ReviveMessageKind.Hold:
                    m.Slot = r.ReadSByte();
                    m.BySlot = r.ReadSByte();
                    m.HoldId = r.ReadByte();
                    m.Progress = ReviveMessage.UnpackProgress(r.ReadByte());
                    m.HoldSeconds = r.ReadByte() / 10f;
                    return true;
                default:
                    // For an unknown kind only the kind byte has been read.
                    return false;
            }
        }
    }
}
