/*
 * Drives DetectionEngine.Update with deck clock samples and timestamps, and checks the status it
 * reports. A deck reaches playing only after three samples whose clock advances one second per
 * second of time. Jumps, gaps and bad input leave it paused or unavailable, and a track that is
 * missing or blank gives reading.
 */
using DaldaRix.Core;

namespace DaldaRix.Core.Tests;

public class DetectionTests
{
    static readonly CatalogTrack Lady = new("1", "Lady", "Modjo");

    static DeckObservation Deck(double clock, CatalogTrack? track = null) => new(track ?? Lady, [clock]);

    [Fact]
    public void PlayingNeedsThreeSequentialMovingSamples()
    {
        var engine = new DetectionEngine();
        Assert.Equal("paused", engine.Update([Deck(30), Deck(65)], 1, 0).Status);
        Assert.Equal("paused", engine.Update([Deck(31), Deck(65)], 1, 1).Status);
        var playing = engine.Update([Deck(32), Deck(65)], 1, 2, "Mixxx");
        Assert.Equal(("playing", "1", 1), (playing.Status, playing.TrackId, playing.Deck));
        Assert.Equal("Mixxx · platine 1 en lecture · choix DJ.", playing.Note);
        // Passing 2 instead of 1, with the same advancing clocks, turns the playing status back to
        // paused straight away.
        Assert.Equal("paused", engine.Update([Deck(33), Deck(65)], 2, 3).Status);
    }

    [Fact]
    public void JumpsGapsAndStillClocksDoNotCount()
    {
        var engine = new DetectionEngine();
        // Each clock here moves 3 s while only 1 s of time passes, so no pair of samples counts as
        // sequential.
        foreach (var (clock, at) in new[] { (30.0, 0.0), (33, 1), (36, 2), (39, 3) }) Assert.Equal("paused", engine.Update([Deck(clock)], 1, at).Status);
        engine.Reset();
        // After Reset, the 6 s gap between times 1 and 7 breaks the run, which leaves only two
        // sequential samples (32 and 33), one short of playing.
        foreach (var (clock, at) in new[] { (30.0, 0.0), (31, 1), (32, 7), (33, 8) }) Assert.Equal("paused", engine.Update([Deck(clock)], 1, at).Status);
    }

    [Fact]
    public void BadInputDropsHistoryAndUnreadTrackIsReading()
    {
        var engine = new DetectionEngine();
        engine.Update([Deck(30)], 1, 0);
        engine.Update([Deck(31)], 1, 1);
        // This call returns unavailable and clears the history. Otherwise 30@0, 31@1 and 32@2
        // would be three sequential samples, and the next call would report playing.
        Assert.Equal("unavailable", engine.Update([Deck(31.5)], 2, 1.5).Status);
        Assert.Equal("paused", engine.Update([Deck(32)], 1, 2).Status);
        // A null track, or a title that is only a space, gives reading even though the clock keeps
        // moving.
        Assert.Equal("reading", engine.Update([new DeckObservation(null!, [33])], 1, 3).Status);
        Assert.Equal("reading", engine.Update([Deck(34, Lady with { Title = " " })], 1, 4).Status);
    }
}
