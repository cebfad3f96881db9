using DordaRia.Controls;

namespace DordaRia.Tests;

public class PaletteFilterTests
{
    [Fact]
    public void TitlePrefixRanksFirst()
    {
        var e = new[] { new PaletteEntry("▶  Player", "about library", "▶", () => { }), new PaletteEntry("🗂  Library", "x", "🗂", () => { }) };
        Assert.Equal("🗂  Library", PaletteFilter.Filter(e, "lib")[0].Title);
    }
}
