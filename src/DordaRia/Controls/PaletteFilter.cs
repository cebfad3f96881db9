namespace DordaRia.Controls;

/// <summary>One command in the Ctrl+K palette.</summary>
public sealed record PaletteEntry(string Title, string Hint, string Glyph, Action Run);

public static class PaletteFilter
{
    /// <summary>Every entry for an empty query; otherwise the entries whose title or hint match, best first:
    /// title prefix, then a word of the title, then anywhere in the title, then the hint, then the letters in order.</summary>
    public static List<PaletteEntry> Filter(IEnumerable<PaletteEntry> entries, string? query)
    {
        var q = (query ?? "").Trim();
        if (q.Length == 0) return entries.ToList();
        return entries
            .Select((e, i) => (e, i, rank: Rank(e, q)))
            .Where(x => x.rank < 5)
            .OrderBy(x => x.rank).ThenBy(x => x.i)
            .Select(x => x.e)
            .ToList();
    }

    static int Rank(PaletteEntry e, string q)
    {
        var title = Words(e.Title);
        var cmp = StringComparison.OrdinalIgnoreCase;
        if (title.StartsWith(q, cmp)) return 0;
        if (title.Split(' ').Any(w => w.StartsWith(q, cmp))) return 1;
        if (title.IndexOf(q, cmp) >= 0) return 2;
        if (e.Hint.IndexOf(q, cmp) >= 0) return 3;
        int k = 0;
        foreach (char c in title)
            if (k < q.Length && char.ToLowerInvariant(c) == char.ToLowerInvariant(q[k])) k++;
        return k == q.Length ? 4 : 5;
    }

    /// <summary>The title without its leading glyph.</summary>
    static string Words(string title) =>
        new string(title.SkipWhile(c => !char.IsLetterOrDigit(c)).ToArray());
}
