namespace DordaRia.Engine;

/// <summary>
/// AI: one sentence -> a finished reel. Parses the request ("make a 60 second clip
/// of my best stream moments") into a target duration and keywords, scores the
/// imported footage against those keywords (via SemanticSearchEngine.Cosine), and
/// picks the top matches that fit the target duration.
/// </summary>
public sealed record ReelRequest(double TargetSec, List<string> Keywords, string Raw);

/// <summary>
/// All members are static and do no I/O, so the parsing and planning rules below can be tested on
/// plain values.
/// </summary>
public static class AiReelBuilder
{
    // seconds: "60 second" / "60s" / "60 sec" / "1 minute" / "1:30"
    public static ReelRequest Parse(string text)
    {
        // A null request is treated as empty. With no duration in the text the target stays at 60
        // seconds.
        text = (text ?? "").Trim();
        double sec = 60;
        // Units are tried in a fixed order: seconds, then minutes, then m:ss. The first form found
        // wins, so "30 seconds of a 2 minute song" gives 30.
        var m = System.Text.RegularExpressions.Regex.Match(text,
            @"(\d+)\s*(?:seconds?|secs?|s)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (m.Success) sec = double.Parse(m.Groups[1].Value);
        else
        {
            m = System.Text.RegularExpressions.Regex.Match(text,
                @"(\d+)\s*(?:minutes?|mins?|m)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (m.Success) sec = double.Parse(m.Groups[1].Value) * 60;
            else
            {
                m = System.Text.RegularExpressions.Regex.Match(text, @"\b(\d+):(\d{2})\b");
                // The m:ss form counts minutes and seconds, so "1:30" gives 1*60 + 30 = 90
                // seconds.
                if (m.Success) sec = int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value);
            }
        }
        // Targets are held to 10..600 seconds, so "5 seconds" becomes 10 and "20 minutes" becomes
        // 600.
        sec = Math.Clamp(sec, 10, 600);

        // keywords: everything that isn't a stopword / the duration / command verbs
        string kwText = System.Text.RegularExpressions.Regex.Replace(text,
            @"(\d+)\s*(?:seconds?|secs?|s|minutes?|mins?|m)\b", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The m:ss text is removed as well. Otherwise "1:30" (four characters) would pass the
        // length filter and become a keyword.
        kwText = System.Text.RegularExpressions.Regex.Replace(kwText, @"\b(\d+):(\d{2})\b", "");
        var filler = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "make","a","an","the","create","build","cut","of","reel","video","movie","clip",
            "montage","highlight","highlights","with","from","my","footage","please","me"
        };
        // Words are lowercased and deduplicated, keeping first-seen order. Words of two letters or
        // fewer are dropped, so "make a 45 second sunset beach reel" gives [sunset, beach].
        var keywords = kwText.Split(new[] { ' ', ',', '.', '!', '?' }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(w => w.Trim().ToLowerInvariant())
                              .Where(w => w.Length > 2 && !filler.Contains(w))
                              .Distinct().ToList();
        return new ReelRequest(sec, keywords, text);
    }

    /// <summary>
    /// Average cosine similarity of a clip embedding to each keyword embedding.
    /// Returns 0.5 when there are no keywords.
    /// </summary>
    public static double ScoreClip(float[] clipEmbedding, float[][] keywordEmbeddings)
    {
        // Every clip gets the same 0.5 here, so with no keywords the ranking falls back to input
        // order.
        if (keywordEmbeddings.Length == 0) return 0.5;       // no keywords -> neutral
        double sum = 0;
        foreach (var k in keywordEmbeddings) sum += SemanticSearchEngine.Cosine(clipEmbedding, k);
        // Plain mean with equal weight per keyword. Cosines 0.8 and 0.4 give 0.6.
        return sum / keywordEmbeddings.Length;
    }

    /// <summary>
    /// Takes clips best score first, each contributing up to perClipSec (and no more
    /// than its own length), until the target duration is reached. Pieces shorter
    /// than 1.5s are skipped. Pure planning — the caller renders the chosen segments.
    /// Returns (path, score, dur) segments.
    /// </summary>
    public static List<(string Path, double Score, double Dur)> PlanStoryboard(
        List<(string path, double score, double maxLen)> ranked,
        double targetSec, double perClipSec = 6.0)
    {
        var chosen = new List<(string, double, double)>();
        double used = 0;
        foreach (var r in ranked.OrderByDescending(r => r.score))
        {
            // The loop stops only once the target is met. A clip too short to use is skipped and
            // the next one is still tried.
            if (used >= targetSec) break;
            // Each piece is capped by perClipSec, the clip's own length and the time left. With
            // target 20 and 18 used, the piece is 2s; with 19 used it would be 1s and is skipped.
            double take = Math.Min(perClipSec, Math.Min(r.maxLen, targetSec - used));
            // Once less than 1.5s remains, every later clip is skipped too. The plan can then end
            // up to 1.5s under the target.
            if (take < 1.5) continue;
            chosen.Add((r.path, r.score, take));
            used += take;
        }
        return chosen;
    }

    /// <summary>Auto title from the request's keywords, e.g. "best moments" -> "Best Moments Reel".</summary>
    public static string SuggestTitle(ReelRequest req)
    {
        if (req.Keywords.Count == 0) return "My Reel";
        // Only the first three keywords are used, in request order: [sunset, beach, drone, night]
        // gives "Sunset Beach Drone Reel".
        return string.Join(" ", req.Keywords.Take(3).Select(Cap)) + " Reel";
    }
    /// <summary>
    /// Guards the empty string, where w[0] would throw.
    /// </summary>
    private static string Cap(string w) => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..];
}
