/*
 * Runs one room's door vote: active players each back a door, a timer starts with the first
 * ballot, and the vote resolves once every active player has voted or the timer runs out. Votes
 * wait on an optional reward gate, which Vote updates and IsOpen reads. When the votes fall on
 * more than one door, the injected random source draws a winner weighted by vote count. The
 * outcome is frozen into a DoorVoteResult, and after that every call that would change the vote
 * has no effect.
 */
using System;

namespace DamageInsight.Coop.Rules
{
    /// <summary>
    /// One room's vote.  Callers decide which slots are participating
    /// (active and alive); eliminated/spectating players are ignored here.
    /// </summary>
    public sealed class DoorVote
    {
        public const int MaxDoors = 8;

        private readonly PartyState _party;
        private readonly DoorVoteSettings _settings;
        private readonly ICoopRandom _random;
        private readonly RoomRewardGate _gate;
        private readonly int[] _votes = new int[PartyState.MaxPlayers];
        private double _deadline = -1.0;

        public DoorVote(int roomIndex, int doorCount,
                        PartyState party, DoorVoteSettings settings,
                        ICoopRandom random, RoomRewardGate gate)
        {
            // Anything outside 1..MaxDoors throws, so a room always has at least one door to pick.
            if (doorCount < 1 || doorCount > MaxDoors)
                throw new ArgumentOutOfRangeException("doorCount", doorCount, "1-8 doors");

            RoomIndex = roomIndex;
            DoorCount = doorCount;
            _party = party ?? throw new ArgumentNullException("party");
            _settings = settings ?? throw new ArgumentNullException("settings");
            _random = random ?? throw new ArgumentNullException("random");
            _gate = gate;
            // The shared settings object is clamped here, which changes its values for every other
            // reader of it too.
            _settings.Clamp();
            // Every slot starts with no vote, marked -1.
            for (int i = 0; i < _votes.Length; i++) _votes[i] = -1;
        }

        public int RoomIndex { get; }
        public int DoorCount { get; }
        public DoorVoteResult Result { get; private set; }
        public bool IsResolved { get { return Result != null; } }
        /// <summary>Whether the room's reward gate has released, or there is no gate to wait for.</summary>
        public bool IsOpen { get { return _gate == null || _gate.IsReleased; } }

        // -1 means the slot has not voted.
        public int VoteOf(int slot)
        {
            return PartyState.IsSlot(slot) ? _votes[slot] : -1;
        }

        public VoteResponse Vote(int slot, int door, double now)
        {
            // The checks run in a fixed order, so a call to a resolved vote reports that before
            // any problem with its door or slot.
            if (IsResolved) return VoteResponse.AlreadyResolved;
            if (door < 0 || door >= DoorCount) return VoteResponse.InvalidDoor;
            if (!_party.IsActive(slot)) return VoteResponse.NotAllowed;
            // Votes are taken only once the room's reward gate has released.
            if (_gate != null) _gate.Update(now);
            if (!IsOpen) return VoteResponse.NotOpenYet;
            // A repeated ballot for the same door returns early and never tries to resolve the
            // vote.
            if (_votes[slot] == door) return VoteResponse.Unchanged;

            _votes[slot] = door;
            // Start on the first vote only; later changes never buy more time.
            if (_deadline < 0) _deadline = now + _settings.VoteSeconds;
            // This can resolve the vote at once, for example when this ballot is the last one
            // missing.
            Update(now);
            return VoteResponse.Accepted;
        }

        public void Withdraw(int slot, double now)
        {
            if (IsResolved || !PartyState.IsSlot(slot)) return;
            // Update then stops the timer if no active player has a vote left.
            _votes[slot] = -1;
            Update(now);
        }

        public double SecondsLeft(double now)
        {
            // -1 means there is no countdown to show, either because the vote is over or because
            // nobody has voted yet.
            return IsResolved || _deadline < 0 ? -1.0 : Math.Max(0.0, _deadline - now);
        }

        public bool Update(double now)
        {
            if (IsResolved || !IsOpen) return false;

            int active = 0;
            int answered = 0;
            for (int p = 0; p < PartyState.MaxPlayers; p++)
            {
                // Inactive slots count neither as voters nor as missing votes, even if they hold a
                // stale ballot.
                if (!_party.IsActive(p)) continue;
                active++;
                if (_votes[p] >= 0) answered++;
            }

            // Nothing to resolve until someone has voted; the timer stops.
            if (answered == 0) { _deadline = -1.0; return false; }

            // The timer restarts from now when votes are present but no countdown is running.
            if (_deadline < 0) _deadline = now + _settings.VoteSeconds;

            // Resolve once every active player has voted, or on the deadline.
            bool everyoneVoted = answered == active;
            // Only checked when someone is still missing, so a complete vote is never reported as
            // timed out.
            bool timedOut = !everyoneVoted && _deadline >= 0 && now >= _deadline;
            if (!everyoneVoted && !timedOut) return false;

            Resolve(now, timedOut);
            return true;
        }

        private void Resolve(double now, bool timedOut)
        {
            int[] votes = new int[PartyState.MaxPlayers];
            int[] perDoor = new int[DoorCount];
            int total = 0, votedDoors = 0, firstVotedDoor = -1;

            for (int p = 0; p < PartyState.MaxPlayers; p++)
            {
                // Ballots from slots that are no longer active are left out of the tally and of
                // the stored votes.
                int vote = _party.IsActive(p) ? _votes[p] : -1;
                votes[p] = vote;
                if (vote >= 0)
                {
                    if (perDoor[vote]++ == 0)
                    {
                        votedDoors++;
                        // Holds the last door first seen in slot order; this is used only when a
                        // single door got votes.
                        firstVotedDoor = vote;
                    }
                    total++;
                }
            }

            int selected = firstVotedDoor;
            bool coinFlip = votedDoors > 1;
            if (coinFlip)
            {
                // Weighted by the recorded votes.  Ordered scan keeps replays
                // deterministic; the final bucket covers floating-point roundoff.
                double point = _random.NextDouble() * total;
                // Start from the last door, so floating-point roundoff that leaves point unused
                // still picks a door with votes.
                selected = DoorCount - 1;
                for (int d = 0; d < DoorCount; d++)
                {
                    if (perDoor[d] == 0) continue;
                    selected = d;
                    // With perDoor {2,0,1}, total 3 and point 2.4: door 0 fails (2.4 ≥ 2), point
                    // becomes 0.4, door 1 is skipped, and door 2 wins (0.4 < 1).
                    if (point < perDoor[d]) break;
                    point -= perDoor[d];
                }
            }

            Result = new DoorVoteResult(RoomIndex, selected, coinFlip, timedOut,
                                        now, votes, perDoor, total);
        }
    }

    /// <summary>
    /// An immutable snapshot of how a room's vote ended.
    /// </summary>
    public sealed class DoorVoteResult
    {
        private readonly int[] _votes;
        private readonly int[] _perDoor;
        private readonly int _total;

        internal DoorVoteResult(int roomIndex, int door, bool coinFlip,
                                bool timedOut, double resolvedAt,
                                int[] votes, int[] perDoor, int total)
        {
            RoomIndex = roomIndex;
            Door = door;
            CoinFlip = coinFlip;
            TimedOut = timedOut;
            ResolvedAt = resolvedAt;
            // These arrays are the ones Resolve just built, and nothing else refers to them
            // afterwards.
            _votes = votes;
            _perDoor = perDoor;
            _total = total;
        }

        public int RoomIndex { get; }
        public int Door { get; }
        public bool CoinFlip { get; }
        public bool TimedOut { get; }
        public double ResolvedAt { get; }
        /// <summary>
        /// Returns a copy, so callers cannot change the stored ballots.
        /// </summary>
        public int[] Votes { get { return (int[])_votes.Clone(); } }

        public int VoteOf(int slot)
        {
            return PartyState.IsSlot(slot) ? _votes[slot] : -1;
        }

        public int VotesFor(int door)
        {
            // A door outside the room's range counts as zero votes.
            return door < 0 || door >= _perDoor.Length ? 0 : _perDoor[door];
        }

        public double ChanceOf(int door)
        {
            // The door's share of the counted votes, so 2 of 3 gives about 0.667; when CoinFlip is
            // set, this is the chance the weighted draw had of picking that door.
            return _total == 0 ? 0.0 : VotesFor(door) / (double)_total;
        }
    }

}
