using System;
using System.Collections.Generic;
using System.Linq;
using DamageInsight.Coop.Net;

namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// Who an enemy fights, when several players are involved.
    ///
    /// Every enemy has one <i>target</i> - a player slot, or nobody. A target is
    /// kept while it can be, and held for a lock time after each switch; once the
    /// lock runs out, a player who hit the enemy, or one standing much closer, may
    /// take it over.
    /// </summary>
    public sealed class EnemyTargeting
    {
        /// <summary>The slot to fight, or -1 for nobody, as the lineup given last
        /// to <see cref="Update"/> has it.</summary>
        public int Target { get; private set; } = -1;

        /// <summary>Clock until which <see cref="Target"/> is not second-guessed.</summary>
        public double LockedUntil { get; private set; } = double.MinValue;

        /// <summary>Which class of enemy this drives; it decides the lock time
        /// (see <see cref="TargetingSettings"/>).</summary>
        public EnemyCategory Category { get; }

        /// <summary>Times a target has been chosen.</summary>
        public int Switches { get; private set; }

        /// <param name="settings">Null is a programming error.</param>
        public EnemyTargeting(EnemyCategory category, TargetingSettings settings)
        {
            Category = category;
            // Null throws here, before any other field is set.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Clamp runs once, at construction. Later changes to the same settings object are not
            // clamped again by this class.
            _settings.Clamp();
        }

        private readonly TargetingSettings _settings;

        /// <summary>Who last hit the enemy and is not the target; consumed by a
        /// switch. -1 for nobody.</summary>
        private int _attacker = -1;

        /// <param name="slot">Only valid player slots.</param>
        /// <remarks>Outside the range is ignored rather than thrown - the caller
        /// should be asking about a player it knows, and spoiling the timings over
        /// one call that should not have been made helps nobody.</remarks>
        public void OnDamagedBy(int slot, double now)
        {
            // A hit from the current target is ignored. The latest other attacker replaces any
            // earlier one.
            if (!PartyState.IsSlot(slot) || slot == Target) return;
            _attacker = slot;
        }

        /// <param name="now">Monotonic seconds.</param>
        /// <param name="players">The candidates; each names its own slot.</param>
        /// <returns>The chosen target's slot, or -1 for nobody.</returns>
        public int Update(double now, IReadOnlyList<TargetCandidate> players)
        {
            int targetIndex = TargetCandidate.Find(players, Target);
            if (Target >= 0
                && (targetIndex < 0 || !players[targetIndex].CanKeep))
            {
                // The lock is not cleared, but the choosing path below never reads it, so a new
                // target can be picked in this same call.
                Target = -1;   // gone or no longer keepable - re-decided below
            }

            // An attacker only has to be keepable, not noticed this tick.
            int pending = TargetCandidate.Find(players, _attacker);

            // An attacker that cannot be kept is forgotten.
            if (pending >= 0 && !players[pending].CanKeep) { _attacker = -1; pending = -1; }

            if (Target >= 0)
            {
                // During the lock, a pending attacker is held rather than consumed, so it can take
                // over once the lock ends.
                if (now < LockedUntil) return Target;   // the chase waits - see LockedUntil

                if (pending >= 0)
                {
                    // An attacker wins over distance and over the closer-player rule.
                    SwitchTo(_attacker, now);
                    return Target;
                }

                // Nobody is swinging, but someone standing much closer may take
                // over. Off unless the ratio is above 0.
                float ratio = _settings.CloserRatio;
                // Written as a negation so that a NaN ratio also turns the rule off.
                if (!(ratio > 0f)) return Target;
                float targetDistance = players[targetIndex].Distance;
                // Example: with the target at 10 and a ratio of 0.5, a rival must be nearer than
                // 5. The gate then tightens to each rival found, so the nearest one under it wins.
                float gate = targetDistance * ratio;
                int closest = -1;
                for (int i = 0; i < players.Count; i++)
                {
                    if (i == targetIndex || !players[i].CanNotice || players[i].Distance >= gate) continue;
                    gate = players[i].Distance;
                    closest = players[i].Slot;
                }
                if (closest >= 0) SwitchTo(closest, now);

                return Target;
            }

            // Nothing chosen: an attacker comes first, then the nearest noticed player.
            if (pending >= 0) { SwitchTo(_attacker, now); return Target; }

            // Ties go to the earlier entry, because an equal distance is skipped.
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                // Only someone noticed is chosen.
                if (!players[i].CanNotice || players[i].Distance >= bestDistance) continue;
                bestDistance = players[i].Distance;
                best = players[i].Slot;
            }
            if (best >= 0) SwitchTo(best, now);

            return Target;
        }

        /// <summary>
        /// Takes the nearest player that can be kept, as when a downed player's
        /// enemies let go of them. Being noticed this tick is not required.
        /// </summary>
        /// <param name="now">Monotonic seconds, as for <see cref="Update"/>.</param>
        /// <param name="players">As for <see cref="Update"/>.</param>
        /// <returns>The chosen target's slot now, or -1 for nobody.</returns>
        public int TakeOverFromDown(double now, IReadOnlyList<TargetCandidate> players)
        {
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < players.Count; i++)
            {
                // CanKeep is used instead of CanNotice, so a player not seen this tick can still
                // be taken.
                if (!players[i].CanKeep || players[i].Distance >= bestDistance) continue;
                bestDistance = players[i].Distance;
                best = players[i].Slot;
            }
            // It switches even if best is already the target, which restarts the lock and counts a
            // switch. When nobody qualifies, the target and lock are left as they were.
            if (best >= 0) SwitchTo(best, now);
            return best;
        }

        /// <summary>Forget the target, the attacker and the lock.</summary>
        public void Reset()
        {
            // Switches is not reset.
            Target = _attacker = -1;
            LockedUntil = double.MinValue;
        }

        private void SwitchTo(int slot, double now)
        {
            Target = slot;
            _attacker = -1;
            // The lock time depends on the enemy's category.
            LockedUntil = now + _settings.LockSeconds(Category);
            Switches++;
        }
    }

    /// <summary>
    /// A player's note as sent to the party: how far they have got, their health
    /// request, whether they are fine with the host's value, and which host value
    /// the note was written against.
    /// </summary>
    public struct PlayerNote
    {
        /// <summary>Progress not known yet.</summary>
        public const int UnknownProgress = -2;

        /// <summary>How far the player has got, up to 10;
        /// <see cref="UnknownProgress"/> when not known.</summary>
        public int ClearedLevel;

        /// <summary>Read back from a packet, so nothing trusts the other end to have
        /// written a valid value.</summary>
        public HealthRequest Request;

        public bool Ok;

        /// <summary>The host's value in force when this note was written, in
        /// hundredths. A note that names another value is not in force.</summary>
        public int VotedOn;

        public void Write(NetWriter w)
        {
            // Progress is clamped to -2..10 so it fits in a signed byte.
            w.WriteSByte((sbyte)Math.Max(UnknownProgress, Math.Min(10, ClearedLevel)));
            w.WriteSByte((sbyte)Request);
            w.WriteBool(Ok);
            // Clamped to 0..65535: 70000 is sent as 65535, and then it no longer matches a host
            // value of 70000.
            w.WriteUInt16((ushort)Math.Max(0, Math.Min(ushort.MaxValue, VotedOn)));
        }

        public static bool TryRead(NetReader r, out PlayerNote note)
        {
            note = default;
            try
            {
                // The same ranges are enforced on read. The request is clamped to -1..1 whatever
                // arrived.
                note.ClearedLevel = Math.Max(UnknownProgress, Math.Min(10, (int)r.ReadSByte()));
                note.Request = (HealthRequest)Math.Max(-1, Math.Min(1, (int)r.ReadSByte()));
                // Any nonzero byte reads as true.
                note.Ok = r.ReadByte() != 0;
                // The read order must match the write order: level, request, ok, value.
                note.VotedOn = r.ReadUInt16();
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// One player's own note plus what came in for the others, plus the value
    /// the host has set for the room.
    ///
    /// Notes count only against the VALUE they were written for, so the instant
    /// the host changes it the old votes stop counting.
    /// </summary>
    public sealed class PartyNotes
    {
        public PlayerNote Own => _own;
        public int HostValue { get; private set; }
        private readonly Dictionary<int, PlayerNote> _others = new Dictionary<int, PlayerNote>();
        /// <summary>
        /// Starts with progress unknown. VotedOn and HostValue both start at 0, so the empty note
        /// counts as current.
        /// </summary>
        private PlayerNote _own = new PlayerNote { ClearedLevel = PlayerNote.UnknownProgress };

        public bool SetHostValue(int hundredths)
        {
            HostValue = hundredths;
            // The return value is true only when the own note actually changed.
            if (_own.VotedOn == hundredths) return false;   // the votes still stand
            // Cast against the value in force, and invalidating them is the same act.
            _own.VotedOn = hundredths;
            _own.Request = HealthRequest.None;
            _own.Ok = false;
            return true;
        }

        public bool SetProgress(int clearedLevel)
        {
            if (_own.ClearedLevel == clearedLevel) return false;
            _own.ClearedLevel = clearedLevel;
            return true;
        }

        public void Ask(HealthRequest request)
        {
            // Asking for the same request again withdraws it.
            _own.Request = _own.Request == request ? HealthRequest.None : request;
            if (_own.Request != HealthRequest.None) _own.Ok = false;   // only one answer at a time
            // Any answer is stamped with the value in force, which makes it count again after a
            // host change.
            _own.VotedOn = HostValue;
        }

        public void ToggleOk()
        {
            _own.Ok = !_own.Ok;
            if (_own.Ok) _own.Request = HealthRequest.None;
            _own.VotedOn = HostValue;
        }

        /// <summary>
        /// Others' notes are stored exactly as received. They count only while their VotedOn
        /// matches HostValue.
        /// </summary>
        public void Heard(int slot, PlayerNote note) => _others[slot] = note;
        public void Forget(int slot) => _others.Remove(slot);

        public PlayerNote? NoteOf(int slot, int localSlot)
            => slot == localSlot ? _own : _others.TryGetValue(slot, out PlayerNote n) ? n : (PlayerNote?)null;

        /// <summary>The request someone has <i>current</i> - one that predates the
        /// host's last value is no request at all.</summary>
        public HealthRequest RequestOf(int slot, int localSlot)
        {
            PlayerNote? n = NoteOf(slot, localSlot);
            return n is PlayerNote v && v.VotedOn == HostValue ? v.Request : HealthRequest.None;
        }

        public bool IsOk(int slot, int localSlot)
        {
            PlayerNote? n = NoteOf(slot, localSlot);
            return n is PlayerNote v && v.VotedOn == HostValue && v.Ok;
        }

        /// <summary>Who is furthest behind, by their own account - only when there
        /// is actually somebody to look at: one player, or everyone on
        /// the same level, naming nobody is truer than naming them all -
        /// and a -2 (unknown) player excluded.</summary>
        public List<int> LeastProgress(IEnumerable<int> slots, int localSlot)
        {
            // Only players whose progress is known.
            var counts = new List<(int Slot, int Level)>();
            // Progress is used whatever value the note was written against. Only the request and
            // Ok depend on VotedOn.
            foreach (int s in slots)
                if (NoteOf(s, localSlot) is PlayerNote n && n.ClearedLevel != PlayerNote.UnknownProgress)
                    counts.Add((s, n.ClearedLevel));
            // Fewer than two known players gives an empty list.
            if (counts.Count < 2) return new List<int>();

            int least = counts.Min(k => k.Level), most = counts.Max(k => k.Level);
            // Levels 3, 5, 3 give the two slots at 3. Levels 4, 4 give an empty list.
            return least == most
                ? new List<int>()
                : counts.Where(k => k.Level == least).Select(k => k.Slot).ToList();
        }
    }
}
