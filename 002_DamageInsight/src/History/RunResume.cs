using System.Collections.Generic;
using System.Linq;

namespace DamageInsight.History;

public static class RunResume
{
    // The newest open run that was started on this seed. The other open runs are to be sealed.
    public static (RunRecord? Take, List<RunRecord> Seal) Decide(IEnumerable<RunRecord> open, int seed)
    {
        RunRecord? take = null;
        var seal = new List<RunRecord>();
        // Newest first, so the first open run on this seed is taken. Older runs on the same seed
        // and runs on other seeds are sealed. Finished runs are neither taken nor sealed.
        foreach (var r in open.Where(r => r.Result == RunResult.InProgress).OrderByDescending(r => r.Started))
            if (take is null && r.Seed == seed) take = r;
            else seal.Add(r);
        return (take, seal);
    }
}
