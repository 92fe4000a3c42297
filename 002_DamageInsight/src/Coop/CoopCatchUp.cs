namespace DamageInsight.Coop
{
    /// <summary>Where a player is. A room, not a zone, because teleporting does not change the zone.</summary>
    public readonly struct RunSpot
    {
        public readonly bool Castle;
        /// <summary>Which run this is. Zero before the host says which run this is, or in a castle.</summary>
        public readonly int Seed;
        public readonly int Chapter;
        public readonly int Stage;
        public readonly int Path;
        public readonly int Node;

        public RunSpot(bool castle, int seed, int chapter, int stage, int path, int node)
        {
            Castle = castle;
            Seed = seed;
            Chapter = chapter;
            Stage = stage;
            Path = path;
            Node = node;
        }

        /// <summary>Castles are the same place for everyone, so only the chapter is kept.</summary>
        public static RunSpot InCastle(int chapter)
        {
            return new RunSpot(true, 0, chapter, 0, 0, 0);
        }

        public bool SameRoom(RunSpot other)
        {
            // Two run spots match only when every field matches. A run spot and a castle never
            // match.
            if (!Castle && !other.Castle)
            {
                return Seed == other.Seed && Chapter == other.Chapter && Stage == other.Stage && Path == other.Path && Node == other.Node;
            }
            // Two castles match whatever their chapters, as long as both or neither is the Dark
            // Mirror castle. Chapters 2 and 5 match, but 5 and 8 do not.
            return Castle && other.Castle && Dark == other.Dark;
        }

        /// <summary>The Dark Mirror castle. The same castle with a different curse, so it is not the same place as the plain castle.</summary>
        public bool Dark
        {
            get { return Chapter >= DarkMirrorCastle; }
        }

        /// <summary>The castle level that means the Dark Mirror castle.</summary>
        public const int DarkMirrorCastle = 8;

        public bool SameChapter(RunSpot other)
        {
            return !Castle && !other.Castle && Seed == other.Seed && Chapter == other.Chapter;
        }

        public override string ToString()
        {
            if (!Castle) return string.Format("chapter {0} stage {1} room {2} node {3} (seed {4})", Chapter, Stage, Path, Node, Seed);
            return Dark ? "Dark Mirror castle" : "castle";
        }
    }

    /// <summary>Decides what a guest does when the host is somewhere else.</summary>
    /// <remarks>
    /// The guest waits, and then goes where the host went, and if that does not get it
    /// there it tries a few more times and gives up.
    /// 
    /// Kept apart from Unity so it can be tested on a plain .NET install.
    /// </remarks>
    public sealed class CatchUp
    {
        public double Grace = 3.0;
        public double CastleGrace = 0.5;
        public int MaxJumps = 3;

        private double _outSince = -1;
        private RunSpot? _jumpedTo;
        private int _jumps;
        private int? _openRun;
        private int? _inRun;

        /// <summary>The host bought its way into a run. Only that run's seed is open to a guest.</summary>
        public void RunStarted(int seed)
        {
            _openRun = seed;
        }

        /// <summary>
        /// A host of null means no host is known, and that counts as being in step.
        /// </summary>
        public CatchUpStep Decide(RunSpot? host, RunSpot own, bool busy, bool doorFromHere, double now)
        {
            // Remember the run this player is in; once back in a castle, that run is no longer open.
            if (!own.Castle) _inRun = own.Seed;
            else if (_inRun != null)
            {
                // The open run is cleared only when it is the run just left, so a seed from
                // RunStarted for the next run survives the return to the castle.
                if (_openRun == _inRun) _openRun = null;
                _inRun = null;
            }
            // A run that is not open to this player cannot be followed into from a castle.
            if (host.HasValue && !host.Value.Castle && own.Castle && _openRun != host.Value.Seed)
            {
                _outSince = -1;
                return CatchUpStep.WaitInCastle;
            }

            if (!host.HasValue || host.Value.SameRoom(own))
            {
                _outSince = -1;
                _jumpedTo = null;
                _jumps = 0;
                return CatchUpStep.InStep;
            }

            if (busy || doorFromHere)
            {
                _outSince = -1;
                return CatchUpStep.Wait;
            }

            // The grace starts on the first call that finds the host elsewhere, and every reset to
            // -1 restarts it. With a Grace of 3.0 and the host gone at now 10, the result is Wait
            // until now 13 and Jump from then on.
            if (_outSince < 0) _outSince = now;
            if (now - _outSince < (host.Value.Castle && own.Castle ? CastleGrace : Grace))
                return CatchUpStep.Wait;

            // Giving up needs MaxJumps jumps to the room the host is still in. If the host moves
            // on, the jumps go on.
            if (_jumpedTo != null && _jumpedTo.Value.SameRoom(host.Value) && _jumps >= MaxJumps)
                return CatchUpStep.GiveUp;

            return CatchUpStep.Jump;
        }

        public void Jumped(RunSpot spot)
        {
            // Repeat jumps to the same room count up, and a jump to another room starts again at
            // 1. With MaxJumps 3, three jumps to one room lead to GiveUp.
            _jumps = _jumpedTo != null && _jumpedTo.Value.SameRoom(spot) ? _jumps + 1 : 1;
            _jumpedTo = spot;
            _outSince = -1;
        }
    }
}
