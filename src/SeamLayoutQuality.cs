namespace CynoVel;

/// <summary>Shape distortion of a seam layout. Higher means more change.</summary>
internal readonly record struct SeamLayoutQuality(double MedianChange, double P95Change, double AreaChange, double SeamChange)
{
    /// <summary>Candidates without a finite score, or with a score above one, need review.</summary>
    internal static bool RequiresReview(AutoSeamCandidate? candidate)
    {
        var quality = candidate?.Shape;
        // A null candidate or a candidate without a shape needs review.
        return quality is not { Score: var score } || !double.IsFinite(score) || score > 1;
    }
    /// <summary>
    /// Each metric is divided by its limit, so 1 means a metric has reached its limit. Example: a
    /// P95 of .50 gives 1.25 and wins over a median of .09, which gives .5.
    /// </summary>
    internal double Score => Math.Max(Math.Max(MedianChange / .18, P95Change / .40), Math.Max(AreaChange / .15, SeamChange / .15));

    /// <summary>Up to three candidates, each close to the smallest remaining score, preferring fewer pieces and shorter seams.</summary>
    internal static AutoSeamCandidate[] Rank(IEnumerable<AutoSeamCandidate> candidates)
    {
        // Missing or non-finite scores rank as infinity. If every score is infinite, all
        // candidates qualify and only count and seam length decide.
        var pool = candidates.Select(c => (c, error: Error(c))).ToList();
        var kept = new List<AutoSeamCandidate>(3);
        while (pool.Count is not 0 && kept.Count < 3)
        {
            var best = pool.Min(p => p.error);
            // When best > 1, only ties with best qualify. Otherwise the band is best + .08,
            // clamped to [.5, 1]: best .30 gives .5, best .95 gives 1.
            var limit = best > 1
                ? best
                : Math.Min(1, Math.Max(0.50, best + .08));
            var pick = pool
                .Where(p => p.error <= limit)
                .OrderBy(p => p.c.Count)
                .ThenBy(p => p.c.SeamLength)
                .ThenBy(p => p.error)
                .First();
            kept.Add(pick.c);
            // Later rounds rank only what remains, so the same candidate is never picked twice.
            pool.Remove(pick);
        }
        return [.. kept];
    }

    private static double Error(AutoSeamCandidate candidate) => candidate.Shape is { Score: var score } && double.IsFinite(score) ? score : double.PositiveInfinity;
}
