/*
 * Checks Matching on OCR lines. Text is normalized by dropping accents, lowering case and folding
 * separators. One catalog track is picked from the lines, and anything ambiguous or unsure gives
 * null. Signed, fractional clock times are read in row order.
 */
using DaldaRix.Core;

namespace DaldaRix.Core.Tests;

public class MatchingTests
{
    static readonly CatalogTrack Lady = new("1", "Lady (Hear Me Tonight)", "Modjo");
    static readonly CatalogTrack Around = new("2", "Around the World", "Daft Punk");

    static OcrLine Line(string text, double y = 0.1, float confidence = 0.9f, double x = 0) => new(text, confidence, x, y, 0.2, 0.05);

    [Theory]
    [InlineData(" Café-Noir! ", "cafe noir")]
    [InlineData("BEYONCÉ & JAY-Z", "beyonce jay z")]
    [InlineData("", "")]
    public void NormalizeDropsMarksLowersAndFoldsSeparators(string text, string expected) => Assert.Equal(expected, Matching.Normalize(text));

    [Fact]
    public void NormalizeCountsALoneSurrogateAsEmpty() => Assert.Equal("", Matching.Normalize("a" + (char)0xD800 + "b"));

    [Fact]
    public void MatchFindsTitleAndArtistAlsoWhenWrapped()
    {
        Assert.Same(Lady, Matching.Match([Line("LADY (HEAR ME TONIGHT)"), Line("Modjo")], [Lady, Around]));
        Assert.Same(Around, Matching.Match([Line("Around the"), Line("World Daft Punk")], [Lady, Around]));
        // Lowering only the title line's confidence from the default 0.9 to 0.5 is enough to make
        // the match fail.
        Assert.Null(Matching.Match([Line("Lady (Hear Me Tonight)", confidence: 0.5f), Line("Modjo")], [Lady, Around]));
    }

    [Fact]
    public void MatchRefusesAmbiguityAndInvalidCatalogues()
    {
        var twin = Lady with { Id = "3" };
        // Two entries with the same title and artist give null, whether they are distinct ids or
        // the same object listed twice.
        Assert.Null(Matching.Match([Line("Lady (Hear Me Tonight)"), Line("Modjo")], [Lady, twin]));
        Assert.Null(Matching.Match([Line("Lady (Hear Me Tonight)"), Line("Modjo")], [Lady, Lady]));
    }

    [Fact]
    public void ClocksReadRowsLeftToRightWithSignAndFraction()
    {
        // 12:30,25 gives 12·60+30.25 = 750.25 and -3:07.5 gives -187.5. The line at y 0.1 comes
        // first, and x 0.2 comes before x 0.5. A time that follows text, as in "Lady 01:05",
        // yields nothing.
        Assert.Equal([65, -187.5, 750.25], Matching.Clocks([Line("12:30,25", 0.42, x: 0.5), Line("-3:07.5 /", 0.41, x: 0.2), Line("01:05", 0.1), Line("Lady 01:05", 0.8)]));
        // 75 seconds is refused, and so is a confidence of 1.5, above 1, even when the time itself
        // is well formed.
        Assert.Empty(Matching.Clocks([Line("1:75"), Line("01:05", confidence: 1.5f)]));
    }
}
