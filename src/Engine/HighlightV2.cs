namespace DordaRia.Engine;

/// <summary>
/// Highlight Reel v2 — "an enthusiastic witness to a story". Upgrades the v1
/// rule-based highlights with person and face awareness, budget-aware clip
/// picking and transitions.
///
/// Pipeline:
///   highlight score
///     + person/face salience (who's in the moment)
///   -> budget-aware clip picking + transition decisions
/// </summary>
public static class HighlightV2
{
    /// <summary>Combine the base highlight score with person/face signals, both 0..1.</summary>
    public static double Rescore(double baseScore, double personBoost, double faceBoost = 0)
        => Math.Clamp(baseScore * 0.55 + Math.Clamp(personBoost, 0, 1) * 0.30 +
                      Math.Clamp(faceBoost, 0, 1) * 0.15, 0, 1);

    /// <summary>
    /// Pick shots with budget control: take top shots by rescored value, skip shots
    /// that would exceed the reel length budget or overlap a kept shot, and stop
    /// at maxShots. Returns kept shots in time order.
    /// </summary>
    public static List<(DordaRia.Sections.AiShot Shot, double score)> PickBudgeted(
        List<(DordaRia.Sections.AiShot shot, double personBoost, double faceBoost)> scored,
        double budgetSec, int maxShots = 12)
    {
        // The weights 0.55 + 0.30 + 0.15 sum to 1, so the result stays in 0..1. Base 0.8, person
        // 0.5 and face 0 give 0.44 + 0.15 = 0.59.
        var ranked = scored
            .Select(t => (t.shot, score: Rescore(t.shot.Score, t.personBoost, t.faceBoost)))
            .OrderByDescending(t => t.score).ToList();

        var kept = new List<(DordaRia.Sections.AiShot Shot, double Score)>();
        double used = 0;
        foreach (var cand in ranked)
        {
            // maxShots caps the count even when budget is left over.
            if (kept.Count >= maxShots) break;
            // An over-budget shot is skipped, not treated as the end. A shorter, lower-ranked shot
            // can still fill the remainder.
            if (used + cand.shot.DurationSec > budgetSec) continue;
            // skip if it overlaps an already-kept shot
            bool overlap = kept.Any(p => cand.shot.StartSec < p.Shot.EndSec &&
                                         cand.shot.EndSec > p.Shot.StartSec);
            // The overlap test uses strict comparisons, so shots that only touch end-to-start are
            // both kept.
            if (overlap) continue;
            kept.Add(cand);
            used += cand.shot.DurationSec;
        }
        // Selection runs by score but rendering needs chronological order, hence the final sort.
        return kept.OrderBy(p => p.Shot.StartSec).ToList();
    }

    /// <summary>
    /// Transition kinds between consecutive shots, cycling fade / fadeblack /
    /// smoothleft. Pure.
    /// </summary>
    public static List<string> PlanTransitions(int shotCount)
    {
        var kinds = new[] { "fade", "fadeblack", "smoothleft" };
        // There is one transition per gap between shots, so 0 or 1 shots give an empty list. Four
        // shots give fade, fadeblack, smoothleft.
        return Enumerable.Range(0, Math.Max(0, shotCount - 1))
            .Select(i => kinds[i % kinds.Length]).ToList();
    }

    /// <summary>Total reel duration of kept shots minus fade overlaps (for duration estimate).</summary>
    public static double ReelDuration(List<DordaRia.Sections.AiShot> shots, double transitionSec = 0.6)
        => shots.Count == 0 ? 0 : shots.Sum(s => s.DurationSec) - transitionSec * (shots.Count - 1);
}
