/*
 * Makes the room's enemies puppets of the host's and keeps them in step with it. MakePuppet
 * switches off a puppet's AIs, behaviour trees and movement; life-only puppets keep them.
 * ShareLife keeps every puppet alive and forwards the local player's hits. OnSnapshot fills a
 * buffer per network id with the host's states, and OnEvent queues the host's events. Draw samples
 * those buffers at a delayed render time to place puppets and copy their health, holds and
 * statuses, then plays due events and held motions through Apply. The _applying and _replaying
 * flags let other code tell the host's playback from a puppet's own actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using Characters;
using Characters.Abilities;
using Characters.Actions;
using Characters.AI;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Sync;
using Level;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Makes the room's enemies the same enemies on every screen. The host
    /// runs them. The other players see what the host's enemies do, a
    /// little delayed. Their own hits are sent to the host.
    /// </summary>
    internal sealed partial class EnemySync
    {
        // A client asks for a status on one of the host's enemies. The host
        // applies it with the client's avatar as the source.
        private void OnStatus(GameMessage message, NetReader payload)
        {
            EnemyMessages.ReadStatus(payload, out uint room, out ushort netId, out byte kind);
            // Only the host acts on a request, and only for the room it is in now; anything else
            // returns before the trace, so it leaves no record at all.
            if (!IsHost || room != _room) return;
            var enemy = EnemyOf(netId);
            var avatar = _avatarOf(message.FromSlot);
            // The byte is cast without a check; the condition below admits only kinds whose value
            // is no greater than Poison's.
            var status = (CharacterStatus.Kind)kind;
            // The verdict changes only to kept or applied. A missing, dead or inactive enemy, a
            // missing avatar, a kind out of range, or an Apply that returns false or throws is
            // traced as refused.
            string verdict = "status-refused";
            if (enemy != null && enemy.status != null && enemy.health != null
                && !enemy.health.dead && enemy.gameObject.activeInHierarchy
                && avatar != null && kind <= (byte)CharacterStatus.Kind.Poison)
            {
                // A Burn or Poison that this screen already runs as its own
                // is kept as it is.
                if ((status == CharacterStatus.Kind.Burn || status == CharacterStatus.Kind.Poison)
                    && Has(enemy.status, status) && IsOwn(Running(enemy.status, status)))
                {
                    verdict = "status-kept";
                }
                else
                {
                    try
                    {
                        if (enemy.status.Apply(avatar, new CharacterStatus.ApplyInfo(status)))
                        {
                            verdict = "status-applied";
                        }
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and then swallowed, so the trace below still
                        // records this request.
                        StatusFailed("giving a client's " + status + " to the host's enemy", e);
                    }
                }
            }
            // Written for every request in the current room, with a null enemy name where the id
            // was not found.
            CoopTrace.Write(verdict, room, netId, CoopTrace.NameOf(enemy),
                status.ToString(), double.NaN, double.NaN, double.NaN, message.FromSlot);
        }

        // Logged once per thing that failed, so that a failure that repeats
        // every frame does not flood the log.
        private static void StatusFailed(string what, Exception e)
        {
            // StatusFailures is a set of descriptions, and Add returns false for one it already
            // holds. The status name is part of the text, so a failing Burn and a failing Poison
            // are each logged once, as two separate keys.
            if (StatusFailures.Add(what))
            {
                Plugin.Log.LogWarning(
                    $"[Coop] {what} failed (logged once): {e}");
            }
        }

        /// <summary>
        /// Scans slots in order from 0 and returns the first avatar found, or null when no slot has
        /// one. The result only serves as a borrowed source for statuses shown on puppets.
        /// </summary>
        private Character AnyCopy()
        {
            for (int slot = 0; slot < Protocol.MaxPlayers; slot++)
            {
                var copy = _avatarOf(slot);
                if (copy != null) return copy;
            }
            return null;
        }

        /// <summary>
        /// Used for Burn, Poison and Wound. It returns when the host's flag and the puppet's state
        /// already agree, so work is done only when they differ.
        /// </summary>
        private void SyncShown(ushort id, Character enemy, CharacterStatus.Kind kind,
            bool onHost, double now)
        {
            var source = enemy.status;
            if (source == null || onHost == Has(source, kind)) return;

            // A status of our own that was just sent to the host: its
            // snapshot answers shortly, so it is left alone for a second.
            var key = (id, kind);
            // A recent own-status entry stops syncing of this kind in both directions. Once the
            // entry is older than ShownGrace, it is removed, so the lookup is not made again.
            if (_ownStatusAt.TryGetValue(key, out double at))
            {
                if (now - at < ShownGrace) return;
                _ownStatusAt.Remove(key);
            }

            if (onHost)
            {
                // An invulnerable puppet is not given the status. A failed attempt is retried only
                // after 0.5 s: tried at 10.0, skipped at 10.3, tried again at 10.6.
                if (enemy.invulnerable.value
                    || _shownTriedAt.TryGetValue(key, out double tried) && now - tried < 0.5)
                {
                    return;
                }
                // The stamp is set before the copy lookup and before Apply, so a missing copy, a
                // false result or a throw all wait out the same 0.5 s.
                _shownTriedAt[key] = now;
                var borrowed = AnyCopy();
                if (borrowed == null) return;
                bool shown = false;
                // The status is applied with a player's copy as its source, not the host's enemy.
                try { shown = source.Apply(borrowed, new CharacterStatus.ApplyInfo(kind)); }
                catch (Exception e) { StatusFailed("showing the host's " + kind + " on a puppet", e); }
                CoopTrace.Write(shown ? "status-shown" : "status-not-shown", _room, id,
                    CoopTrace.NameOf(enemy), kind.ToString(), double.NaN, double.NaN, double.NaN);
                return;
            }

            // The host no longer has it. A status this screen runs as its
            // own stays, except for Wound, which always ends here.
            var running = Running(source, kind);
            if (kind != CharacterStatus.Kind.Wound && IsOwn(running)) return;
            source.Remove(kind);
            // running was fetched before Remove, so its remaining time is zeroed on that same
            // instance afterwards.
            if (running is IAbilityInstance instance && instance.remainTime > 0f)
            {
                instance.remainTime = 0f;
            }
            CoopTrace.Write("status-ended", _room, id, CoopTrace.NameOf(enemy),
                kind.ToString(), double.NaN, double.NaN, double.NaN);
        }

        // Stun and Freeze: the puppet is locked while the host's enemy is,
        // and released when the host's enemy is.
        private void SyncLock(ushort id, Character enemy, CharacterStatus.Kind kind,
            bool onHost, double now)
        {
            var source = enemy.status;
            if (source == null) return;
            // Stun reads stuned and any other kind reads freezed; only Stun and Freeze are passed
            // in here.
            bool locked = kind == CharacterStatus.Kind.Stun ? source.stuned : source.freezed;
            var key = (id, kind);
            if (onHost == locked)
            {
                // Once the states agree, the own-lock timer is dropped, so a later disagreement
                // starts a fresh grace period.
                _lockOwnSince.Remove(key);
                return;
            }

            if (onHost)
            {
                _lockOwnSince.Remove(key);
                // Unstoppable or invulnerable puppets are not locked. Attempts are spaced by
                // LockRetry, stamped before Apply, whatever its result.
                if (source.unstoppable.value || enemy.invulnerable.value
                    || _lockTriedAt.TryGetValue(key, out double tried) && now - tried < LockRetry)
                {
                    return;
                }
                _lockTriedAt[key] = now;
                var borrowed = AnyCopy();
                if (borrowed == null) return;
                bool applied = source.Apply(borrowed, new CharacterStatus.ApplyInfo(kind));
                CoopTrace.Write(applied ? "status-shown" : "status-not-shown", _room, id,
                    CoopTrace.NameOf(enemy), kind.ToString(), double.NaN, double.NaN, double.NaN);
                return;
            }

            // A lock this screen applied itself is kept for a second before
            // the host's state ends it.
            if (IsOwn(Running(source, kind)))
            {
                // The first frame that sees the host unlocked while an own lock runs only records
                // the time. Later frames return until LockGrace has passed since then. Recorded at
                // 5.0, the lock ends on the first frame where now − 5.0 ≥ LockGrace.
                if (!_lockOwnSince.TryGetValue(key, out double since))
                {
                    _lockOwnSince[key] = now;
                    return;
                }
                if (now - since < LockGrace) return;
            }
            // A lock that is not this screen's own ends on the first frame the host's enemy is
            // free.
            _lockOwnSince.Remove(key);
            source.Remove(kind);
            CoopTrace.Write("status-ended", _room, id, CoopTrace.NameOf(enemy),
                kind.ToString(), double.NaN, double.NaN, double.NaN);
        }

        /// <summary>
        /// The same HostHold key is attached or detached each call, so the host's hold is a single
        /// entry on the list next to any other entries it has.
        /// </summary>
        private static void Hold(TrueOnlyLogicalSumList list, bool on)
        {
            if (on) list.Attach(HostHold);
            else list.Detach(HostHold);
        }

        private void MakePuppet(Character enemy, ushort id)
        {
            // Added before the life-only check, so life-only enemies also count as puppets:
            // IsPuppet is true for them, while IsRunByHost is false.
            _puppets.Add(enemy);
            LedgerPuppets.Add(enemy);
            if (_lifeOnly.Contains(enemy))
            {
                // Left running: only its life is shared.
                ShareLife(enemy, id);
                return;
            }

            // The enemy is everything under its Enemy parent, where there is
            // one; the AIs above the character are taken as well.
            var boss = enemy.GetComponentInParent<Enemy>();
            GameObject holder = boss != null ? boss.gameObject : enemy.gameObject;
            // A set, so an AI found both under the holder and among the character's parents is
            // handled once.
            var ais = new HashSet<AIController>(
                holder.GetComponentsInChildren<AIController>(includeInactive: true));
            foreach (var ai in enemy.GetComponentsInParent<AIController>(includeInactive: true))
            {
                ais.Add(ai);
            }
            foreach (var ai in ais)
            {
                // Each AI is disabled with its coroutines stopped, recorded in both sets, and
                // listed per enemy in _aisOf.
                ai.enabled = false;
                ai.StopAllCoroutines();
                _puppetAis.Add(ai);
                LedgerAis.Add(ai);
            }
            _aisOf[enemy] = new List<AIController>(ais);

            // Behaviour trees under the holder, and those the Enemy lists
            // itself, are paused and switched off.
            var trees = new HashSet<Behavior>(
                holder.GetComponentsInChildren<Behavior>(includeInactive: true));
            if (boss?.behaviors != null)
            {
                trees.UnionWith(boss.behaviors);
            }
            foreach (var tree in trees)
            {
                _puppetTrees.Add(tree);
                LedgerTrees.Add(tree);
                // DisableBehavior(true) pauses the tree. A throw there is ignored, so enabled =
                // false below still runs for that tree and the loop goes on.
                try { tree.DisableBehavior(true); }
                catch (Exception) { }
                tree.enabled = false;
            }
            if (enemy.movement != null)
            {
                enemy.movement.enabled = false;
            }
            // Both the full puppet path and the life-only path end in ShareLife.
            ShareLife(enemy, id);
        }

        private void ShareLife(Character enemy, ushort id)
        {
            // Only the host's enemy can truly die; the puppet is kept alive
            // until the host says it died.
            enemy.health.undying.Attach(Key);
            // Checked once, at puppeting time: turning tracing on later adds no motion handler to
            // puppets that already exist.
            if (CoopTrace.On)
            {
                void OnOwn(Characters.Actions.Motion motion, float runSpeed) => TraceOwnMotion(id, enemy);
                enemy.onStartMotion += OnOwn;
                // Each subscription pushes its matching removal onto _unsubscribe, using the same
                // local handler, so the pair can be undone later.
                _unsubscribe.Add(() => enemy.onStartMotion -= OnOwn);
            }

            // Hits taken here are forwarded to the host.
            void OnHit(in Damage original, in Damage taken, double dealt) => OnPuppetHit(id, in original, in taken);
            enemy.health.onTookDamage += OnHit;
            _unsubscribe.Add(() => enemy.health.onTookDamage -= OnHit);
        }

        public static bool IsPuppet(Character character) =>
            Current != null && character != null && Current._puppets.Contains(character);

        public static bool IsPuppetAi(AIController ai) =>
            Current != null && ai != null && Current._puppetAis.Contains(ai);

        /// <summary>
        /// Whether the host's game drives this puppet entirely, and not only
        /// its life.
        /// </summary>
        public static bool IsRunByHost(Character character) =>
            IsPuppet(character) && !Current._lifeOnly.Contains(character);

        // The network id bound to this enemy, or -1 where there is none.
        internal static int TraceIdOf(Character enemy)
        {
            return Current != null && enemy != null
                && Current._ids.TryGetValue(enemy, out var id) ? id : -1;
        }

        // A motion the puppet started by itself, outside any host event or replay being played:
        // only the host's game should move it, so each such start is traced.
        private void TraceOwnMotion(ushort id, Character enemy)
        {
            // Starts that happen while a host event or replay is being played are not traced. Only
            // moves the puppet's own game begins are logged.
            if (_replaying || _applying) return;
            CoopTrace.Write("motion-self", _room, id, CoopTrace.NameOf(enemy), MotionName(enemy, enemy.runningMotion));
        }

        /// <summary>
        /// Returns -1 when there is no current sync or the slot lookup gives no value.
        /// </summary>
        internal static int TraceSlotOf(Character character) =>
            Current?._slotOf(character) ?? -1;

        // The current room's id; zero where there is none.
        internal static uint TraceRoom => Current?._room ?? 0;

        /// <summary>
        /// NaN until this is a client with a map, the delay buffer has data, and a finite render
        /// time has been recorded; an infinite _lastRender counts as none yet.
        /// </summary>
        internal double RenderTime =>
            IsClient && _map != null && _delay.HasData && !double.IsInfinity(_lastRender)
                ? _lastRender : double.NaN;

        internal bool IsBound(Character character) => _ids.ContainsKey(character);

        // The bound enemies, with whether only their life is shared.
        internal void ForProbe(List<(ushort Id, Character Enemy, bool Life)> into)
        {
            // Appends to the caller's list without clearing it first.
            foreach (var entry in _ids)
            {
                into.Add((entry.Value, entry.Key, _lifeOnly.Contains(entry.Key)));
            }
        }

        private void OnPuppetHit(ushort id, in Damage original, in Damage took)
        {
            var attacker = took.attacker.character;
            // Only a local player's own strike is sent to the host.
            if (attacker == null || CoopCopies.BelongsToCopy(attacker)
                || !CoopCopies.IsPlayerSide(attacker))
            {
                return;
            }

            // Amount, critical and the rest come from the original damage, before this screen
            // changed it.
            var hit = new EnemyHit
            {
                NetId = id,
                Amount = original.amount,
                Critical = original.critical,
                AttackType = (byte)original.attackType,
                MotionType = (byte)original.motionType,
                Attribute = (byte)original.attribute,
                StoppingPower = original.stoppingPower,
            };
            // One shared writer is reset before each message.
            _writer.Reset();
            EnemyMessages.WriteHit(_writer, _room, in hit);
            _session.Send(0, MessageType.EnemyHit, _writer, Delivery.Reliable);
            HitsSent++;
            // The locally taken damage, not the original, is what NoteOwnHit records.
            NoteOwnHit(id, attacker, in took);

            var enemy = EnemyOf(id);
            // The health traced is the puppet's after this hit has landed here.
            CoopTrace.Write("hit-sent", _room, id, CoopTrace.NameOf(enemy),
                original.critical ? "crit" : null, original.amount,
                double.NaN, enemy != null ? enemy.health.currentHealth : double.NaN);
        }

        private void OnSnapshot(GameMessage message, NetReader payload)
        {
            // The snapshot is read before the checks, into the reused _states list.
            EnemyMessages.ReadSnapshot(payload, out uint room, out double hostTime, _states);
            if (!IsClient || room != _room || _map == null) return;

            // Each accepted snapshot feeds the delay estimate with the host's clock and the local
            // one.
            _delay.OnReceive(hostTime, Now);
            foreach (var state in _states)
            {
                // A state sent no later than the host's death of the same id
                // is ignored; one sent after it brings the enemy back.
                if (_hostDead.TryGetValue(state.NetId, out double deadAt))
                {
                    // deadAt is the render time at which the Died event was played. A state up to
                    // 0.05 s later still counts as sent before the death: with deadAt 20.00, a
                    // state at 20.04 is dropped and one at 20.06 revives the entry.
                    if (hostTime <= deadAt + 0.05) continue;
                    _hostDead.Remove(state.NetId);
                    _deadRefusedTraced.Remove(state.NetId);
                    CoopTrace.Write("alive-again", _room, state.NetId,
                        CoopTrace.NameOf(EnemyOf(state.NetId)),
                        "the host shows it after its death", double.NaN, double.NaN, double.NaN);
                }
                if (!_buffers.TryGetValue(state.NetId, out var buffer))
                {
                    // Buffers are made per id on first use, with a capacity of 16.
                    _buffers[state.NetId] = buffer = new SnapshotBuffer<EnemyState>(16);
                }
                buffer.Add(hostTime, state);
            }
            SnapshotsReceived++;
        }

        private void OnEvent(GameMessage message, NetReader payload)
        {
            var ev = EnemyMessages.ReadEvent(payload, out uint room, out double hostTime);
            if (ev == null || !IsClient) return;

            // A cleared room is recorded before the room check, so a clear for any room is kept.
            if (ev.Kind == EnemyEventKind.RoomCleared)
            {
                HostCleared.Add(room);
                CoopTrace.Write("room-cleared-received", room, -1, null, null,
                    double.NaN, double.NaN, double.NaN);
                return;
            }

            if (room != _room)
            {
                // An event for a room this screen has not begun yet is held
                // for later; only a few rooms' worth is kept.
                if (room == 0) return;
                // Room 0 is dropped. Once three rooms are held, a fourth clears all of them, not
                // just the oldest.
                if (!_early.TryGetValue(room, out var held))
                {
                    if (_early.Count >= 3) _early.Clear();
                    _early[room] = held = new List<(double, EnemyEvent)>();
                }
                // Past 1024 events for a room, further ones are dropped but still traced as early.
                if (held.Count < 1024) held.Add((hostTime, ev));
                CoopTrace.Write("event-early", room, ev.NetId, null,
                    ev.Kind.ToString(), double.NaN, double.NaN, double.NaN);
                return;
            }

            // A wave spawn is applied at once rather than waiting in the
            // delay buffer.
            if (ev.Kind == EnemyEventKind.WaveSpawn)
            {
                Apply(ev);
                return;
            }

            // Other events wait by host time until Draw's render time reaches them.
            _events.Add(hostTime, ev);
        }

        private void Draw(double now)
        {
            // Nothing has arrived yet: the enemies keep their pose.
            if (!_delay.HasData) return;

            // target is the render time on the host's clock that snapshots and events are matched
            // against.
            double target = _delay.Advance(now);
            // The render time went backwards: the buffered positions are
            // dropped.
            if (target < _lastRender - 0.001)
            {
                // If the render time falls more than 0.001 back, every buffer is emptied: from
                // 12.500 to 12.4995 they are kept, and to 12.498 they are cleared.
                foreach (var stale in _buffers.Values) stale.Clear();
            }
            _lastRender = target;
            // Snapshot positions are relative to the map, so the map's position is added back.
            var offset = (Vector2)_map.transform.position;

            foreach (var pair in _buffers)
            {
                var enemy = EnemyOf(pair.Key);
                if (enemy == null || enemy.health == null || enemy.health.dead) continue;
                var wake = pair.Value.Sample(target, out var pose);
                // An inactive enemy with a state to show is woken up as the
                // host's was.
                if (!enemy.gameObject.activeInHierarchy
                    && wake != SampleKind.None && wake != SampleKind.Waiting
                    && !ActivateLikeHost(pair.Key, enemy, false, now))
                {
                    continue;
                }
                if (wake == SampleKind.None || wake == SampleKind.Waiting) continue;

                if (_lifeOnly.Contains(enemy))
                {
                    // Its own game moves it; only its health follows the host.
                    SyncHealth(pair.Key, enemy, pose.Health, now);
                    continue;
                }

                var transform = enemy.transform;
                var at = transform.position;
                at.x = offset.x + pose.Position.X;
                // Only x and y are set; the enemy's own z is kept.
                at.y = offset.y + pose.Position.Y;
                transform.position = at;

                var facing = pose.FacingRight
                    ? Character.LookingDirection.Right : Character.LookingDirection.Left;
                // Set only on a change, so an unchanged facing is never reassigned.
                if (enemy.lookingDirection != facing) enemy.lookingDirection = facing;

                bool grounded = (pose.Flags & EnemyFlags.Grounded) != 0;
                StandingGround.Update(enemy, grounded);

                var animator = enemy.animationController?.parameter;
                if (animator != null)
                {
                    // Horizontal speed drives the animation: a velocity x of −6 gives 1.5, and
                    // walking at 0.4 is raised to 1, giving 0.25.
                    float speed = Math.Abs(pose.Velocity.X);
                    animator.grounded = grounded;
                    animator.walk = (pose.Flags & EnemyFlags.Walking) != 0;
                    // Animation speed is a quarter of ground speed, as for a teammate's copy (RemoteAvatar).
                    animator.movementSpeed =
                        Math.Max(speed, animator.walk ? 1f : 0f) * 0.25f;
                    // Vertical speed is zero on the ground and the host's y velocity in the air.
                    animator.ySpeed = grounded ? 0f : pose.Velocity.Y;
                }

                SyncHealth(pair.Key, enemy, pose.Health, now);

                // Holds and statuses mirrored off the host's enemy.
                Hold(enemy.cinematic, (pose.Flags & EnemyFlags.Cinematic) != 0);
                Hold(enemy.invulnerable, (pose.Flags & EnemyFlags.Invulnerable) != 0);
                SyncLock(pair.Key, enemy, CharacterStatus.Kind.Stun,
                    (pose.Flags & EnemyFlags.Stunned) != 0, now);
                SyncLock(pair.Key, enemy, CharacterStatus.Kind.Freeze,
                    (pose.Flags & EnemyFlags.Frozen) != 0, now);
                SyncShown(pair.Key, enemy, CharacterStatus.Kind.Burn,
                    (pose.Flags & EnemyFlags.Burning) != 0, now);
                SyncShown(pair.Key, enemy, CharacterStatus.Kind.Poison,
                    (pose.Flags & EnemyFlags.Poisoned) != 0, now);
                SyncShown(pair.Key, enemy, CharacterStatus.Kind.Wound,
                    (pose.Flags & EnemyFlags.Wounded) != 0, now);
            }

            // Discrete events, at their time.
            while (_events.TryTakeDue(target, out var due))
            {
                Apply(due.Item);
            }

            // Motions held back until the running motion has finished.
            for (int i = 0; i < _held.Count; i++)
            {
                if (_held[i].Item1 > Now) continue;
                var ev = _held[i].Item2;
                _held.RemoveAt(i--);
                Apply(ev);
                // Cleared only after Apply, so a motion taken from the hold cannot be held a
                // second time.
                _wasHeld.Remove(ev);
            }
        }

        // Lays the host's health on the puppet. A higher maximum is taken
        // over, a lower health at once (never below 1), and a higher health
        // only once it has stayed higher for a second.
        private void SyncHealth(ushort id, Character enemy, float hostHealth, double now)
        {
            var health = enemy.health;
            double own = health.maximumHealth;
            // A 0.5 tolerance ignores small gaps. With an own maximum of 100 and a host value of
            // 150, the maximum becomes 150, traced only the first time for that id.
            if (hostHealth > own + 0.5)
            {
                health.SetMaximumHealth(hostHealth);
                if (_maxRaised.Add(id))
                {
                    CoopTrace.Write("max-raised", _room, id, CoopTrace.NameOf(enemy),
                        string.Format("{0:0} -> {1:0}", own, hostHealth),
                        double.NaN, double.NaN, double.NaN);
                }
            }
            double current = health.currentHealth;
            if (hostHealth < current - 0.5)
            {
                // A lower host value applies at once but never below 1: current 80 and host 40
                // gives 40, and host 0.3 gives 1. Ending the life is left to the Died event.
                health.SetCurrentHealth(Math.Max(1f, hostHealth));
                _higherSince.Remove(id);
            }
            else if (hostHealth > current + 0.5)
            {
                // A higher host value is first only recorded. It applies on a later frame once
                // more than 1.0 s has passed, and any frame where it is not higher resets the
                // timer.
                if (!_higherSince.TryGetValue(id, out var since))
                {
                    _higherSince[id] = now;
                }
                else if (now - since > 1.0)
                {
                    health.SetCurrentHealth(hostHealth);
                    _higherSince.Remove(id);
                }
            }
            else
            {
                _higherSince.Remove(id);
            }
        }

        // Plays one of the host's events on this screen.
        private void Apply(EnemyEvent ev)
        {
            // Set for the whole event and cleared in finally, so ApplyingHost and TraceOwnMotion
            // see it even when the event throws.
            _applying = true;
            try
            {
                switch (ev.Kind)
                {
                    case EnemyEventKind.WaveSpawn:
                    {
                        var waves = _map?.waveContainer?.enemyWaves;
                        // A wave index past the map's waves, or a null wave, is traced as missing,
                        // with no exception thrown.
                        if (waves != null && ev.Wave < waves.Length && waves[ev.Wave] != null)
                        {
                            CoopTrace.Write("wave-applied", _room, ev.Wave, null,
                                waves[ev.Wave].state.ToString(), double.NaN, double.NaN, double.NaN);
                            waves[ev.Wave].Spawn(true);
                        }
                        else
                        {
                            CoopTrace.Write("wave-missing", _room, ev.Wave, null, null,
                                double.NaN, double.NaN, double.NaN);
                        }
                        break;
                    }
                    case EnemyEventKind.Motion:
                    {
                        var enemy = EnemyOf(ev.NetId);
                        if (enemy != null && !enemy.health.dead && !enemy.gameObject.activeInHierarchy)
                        {
                            // An inactive but living enemy is woken first, so the motion can still
                            // play if waking succeeds.
                            ActivateLikeHost(ev.NetId, enemy, true, 0d);
                        }
                        if (enemy == null || !enemy.gameObject.activeInHierarchy || enemy.health.dead)
                        {
                            CoopTrace.Write("motion-skipped", _room, ev.NetId, CoopTrace.NameOf(enemy),
                                enemy == null ? WhyMissing(ev.NetId) : enemy.health.dead ? "dead" : "not active",
                                double.NaN, double.NaN, double.NaN);
                            break;
                        }

                        // A target slot of 255 leaves the current target unchanged.
                        if (ev.TargetSlot != 255)
                        {
                            CoopTargeting.SetTarget(enemy, _playerOf(ev.TargetSlot));
                        }
                        var action = RemoteAvatar.FindAction(enemy, ev.ActionPath);
                        string label = ev.ActionPath + "#" + ev.MotionIndex;

                        // A move this screen has just started itself.
                        if (action != null && _ownMoves.TryGetValue(enemy, out var own)
                            && Now < own.Item2 && own.Item1.Contains(action))
                        {
                            CoopTrace.Write("motion-own", _room, ev.NetId, CoopTrace.NameOf(enemy),
                                label, double.NaN, double.NaN, double.NaN);
                            break;
                        }

                        // The next motion of the running action is already playing.
                        var running = enemy.runningMotion;
                        // Skipped when the running motion is already this event's motion, at an
                        // index above 0, of the same action.
                        if (action != null && running != null && ev.MotionIndex > 0
                            && running.action == action && ev.MotionIndex < action.motions.Length
                            && action.motions[ev.MotionIndex] == running)
                        {
                            CoopTrace.Write("motion-chained", _room, ev.NetId, CoopTrace.NameOf(enemy),
                                label, double.NaN, double.NaN, double.NaN);
                            break;
                        }

                        // Another motion is about to finish: this one waits for it.
                        if (running != null && !_wasHeld.Contains(ev) && action != null
                            && (ev.MotionIndex >= action.motions.Length
                                || action.motions[ev.MotionIndex] != running))
                        {
                            float left = running.length - running.time;
                            if (left > 0f && left < FinishWindow)
                            {
                                _held.Add((Now + left + 0.02, ev));
                                _wasHeld.Add(ev);
                                CoopTrace.Write("motion-held", _room, ev.NetId, CoopTrace.NameOf(enemy),
                                    label, left, double.NaN, double.NaN);
                                break;
                            }
                        }

                        // Life-only puppets keep their own position, while full puppets snap to
                        // the host's spot for the motion.
                        if (_map != null && !_lifeOnly.Contains(enemy))
                        {
                            var transform = enemy.transform;
                            transform.position = new Vector3(
                                _map.transform.position.x + ev.X,
                                _map.transform.position.y + ev.Y,
                                transform.position.z);
                        }
                        if (_map != null && ev.Markers != null)
                        {
                            int placed = BossMarkers.Apply(enemy, ev.Markers, (Vector2)_map.transform.position);
                            CoopTrace.Write("markers-applied", _room, ev.NetId, CoopTrace.NameOf(enemy),
                                label, placed, double.NaN, double.NaN);
                        }
                        PuppetAim.Before(enemy, action, CoopTargeting.TargetOf(enemy));
                        bool played;
                        // Cleared to false afterwards, not restored to an earlier value as
                        // ExitReplay does.
                        _replaying = true;
                        try
                        {
                            played = RemoteAvatar.Play(enemy, ev.ActionPath, ev.MotionIndex, ev.Speed, false);
                        }
                        finally
                        {
                            _replaying = false;
                        }
                        // The trace gives the target slot, or -1 when the event had none.
                        CoopTrace.Write(played ? "motion-played" : "motion-not-found", _room, ev.NetId,
                            CoopTrace.NameOf(enemy), label, double.NaN, double.NaN, double.NaN,
                            ev.TargetSlot != 255 ? ev.TargetSlot : -1);
                        break;
                    }
                    case EnemyEventKind.Behaviour:
                        PlayBehaviour(ev);
                        break;
                    case EnemyEventKind.Phase:
                        EnterPhase(ev);
                        break;
                    case EnemyEventKind.Call:
                        PlayCall(ev);
                        break;
                    case EnemyEventKind.Target:
                    {
                        var targeted = EnemyOf(ev.NetId);
                        if (targeted != null && !targeted.health.dead && ev.TargetSlot != 255)
                        {
                            CoopTargeting.SetTarget(targeted, _playerOf(ev.TargetSlot));
                            CoopTrace.Write("target-applied", _room, ev.NetId, CoopTrace.NameOf(targeted),
                                null, double.NaN, double.NaN, double.NaN, ev.TargetSlot);
                        }
                        break;
                    }
                    case EnemyEventKind.Summon:
                        PlaySummon(ev);
                        break;
                    case EnemyEventKind.DarkElite:
                        PlayDarkElite(ev);
                        break;
                    case EnemyEventKind.Trap:
                        PlayTrap(ev);
                        break;
                    case EnemyEventKind.Died:
                    {
                        // This render time becomes the cutoff that OnSnapshot measures later
                        // states against.
                        _hostDead[ev.NetId] = _lastRender;
                        _diedHereAt[ev.NetId] = Now;
                        // Its buffer is dropped so Draw stops moving it, and a later snapshot
                        // makes a new one.
                        _buffers.Remove(ev.NetId);
                        _shownSince.Remove(ev.NetId);
                        var dead = EnemyOf(ev.NetId);
                        if (dead != null && !dead.health.dead)
                        {
                            dead.health.Kill();
                            Deaths++;
                            CoopTrace.Write("died-applied", _room, ev.NetId, CoopTrace.NameOf(dead),
                                dead.gameObject.activeInHierarchy ? "active" : "inactive",
                                double.NaN, double.NaN, double.NaN);
                        }
                        else
                        {
                            // Summon waits for this id, and their held motions, are removed only
                            // when the enemy is not found.
                            if (dead == null)
                            {
                                // Nothing more will come for an enemy that is
                                // not here: what waits on it is dropped.
                                foreach (var waiting in _summonWaits.Keys
                                    .Where(w => w.NetId == ev.NetId).ToList())
                                {
                                    _summonWaits.Remove(waiting);
                                    _held.RemoveAll(held => held.Item2 == waiting);
                                }
                            }
                            CoopTrace.Write("died-skipped", _room, ev.NetId, CoopTrace.NameOf(dead),
                                dead == null ? "no such enemy" : "already dead",
                                double.NaN, double.NaN, double.NaN);
                        }
                        if (dead != null)
                        {
                            // The kill is credited whenever the enemy exists, even if it was
                            // already dead here.
                            CreditKill(dead, ev.NetId, ev.TargetSlot);
                        }
                        break;
                    }
                }
                // Counted only when the event ran without throwing; a throw is logged with its
                // message on every occurrence.
                EventsPlayed++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[Coop] enemy event {ev.Kind} #{ev.NetId}: {e.Message}");
            }
            finally
            {
                _applying = false;
            }
        }

        // Whether a host event is being applied right now.
        public static bool ApplyingHost => Current?._applying ?? false;

        internal static bool EnterReplay()
        {
            // Returns the flag's earlier value, which the caller hands back to ExitReplay, so
            // nested replays restore the outer state. With no current sync it returns false and
            // sets nothing.
            var sync = Current;
            if (sync == null) return false;
            var before = sync._replaying;
            sync._replaying = true;
            return before;
        }

        internal static void ExitReplay(bool before)
        {
            if (Current != null) Current._replaying = before;
        }

        // Whether the map's waves have begun: true where it has none, where
        // it is the map begun last, or where no wave is still waiting.
        internal static bool RoomBegun(Level.Map map)
        {
            var waves = map != null && map.waveContainer != null
                ? map.waveContainer.enemyWaves : null;
            // A null map, a map with no waves, or the map recorded in _begunMap counts as begun.
            // Otherwise the map has begun once no wave is still Ready.
            if (waves == null || waves.Length == 0 || ReferenceEquals(_begunMap, map)) return true;
            foreach (var wave in waves)
            {
                if (wave != null && wave.state == Wave.State.Ready) return false;
            }
            return true;
        }
    }
}
