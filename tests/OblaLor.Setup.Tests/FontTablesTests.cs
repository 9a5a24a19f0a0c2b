/*
 * Checks that metrics are read from the fonts embedded as resources: units per em, per-character
 * advances and a negative kerning pair, for both the medium and the bold cut.
 */
namespace OblaLor.Setup.Tests;

public class FontTablesTests
{
    [Theory]
    [InlineData("OblaLor.Setup.Satoshi-Medium.ttf", 1366, 1933, 455)]
    [InlineData("OblaLor.Setup.Satoshi-Bold.ttf", 1585, 2259, 702)]
    public void ReadsTheEmbeddedFontsAdvancesAndKerning(string font, int a, int w, int i)
    {
        var tables = new FontTables(Desktop.Resource(font));

        Assert.Equal(2048, tables.UnitsPerEm);
        Assert.Equal(a, tables.Advance('A'));
        Assert.Equal(w, tables.Advance('W'));
        Assert.Equal(i, tables.Advance('i'));
        Assert.True(tables.Kern('A', 'V') < 0);
        // A control character and a noncharacter must measure alike, whatever glyph each of them
        // falls back to.
        Assert.Equal(tables.Advance('\u0001'), tables.Advance('\uFFFE'));
    }
}
