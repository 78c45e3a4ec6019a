/*
 * Tests for the DJ-software profiles. Each program accepts only its own executable names, and deck
 * choices and calibration keys depend on the scope. Other checks cover window identity,
 * calibration rectangle and aspect checks, the per-deck-count presets, and which decks count as
 * ready.
 */
using DaldaRix.Core;

namespace DaldaRix.Core.Tests;

public class ProfileTests
{
    /// <summary>
    /// Matching is looser than exact names: ".exe" may be absent and trailing words such as "Pro 3"
    /// are allowed. Lookalikes such as "Serato Studio" and "mixxx-beta" are rejected, and Other
    /// accepts anything.
    /// </summary>
    [Theory]
    [InlineData(DJSoftware.Rekordbox, "rekordbox.exe", true)]
    [InlineData(DJSoftware.Serato, "Serato DJ Pro.exe", true)]
    [InlineData(DJSoftware.Serato, "Serato DJ Lite", true)]
    [InlineData(DJSoftware.Serato, "Serato Studio", false)]
    [InlineData(DJSoftware.VirtualDJ, "virtualdj8.exe", true)]
    [InlineData(DJSoftware.Traktor, "Traktor.exe", true)]
    [InlineData(DJSoftware.Traktor, "Traktor Pro 3.exe", true)]
    [InlineData(DJSoftware.Djay, "djay Pro.exe", true)]
    [InlineData(DJSoftware.Mixxx, "mixxx", true)]
    [InlineData(DJSoftware.Mixxx, "mixxx-beta", false)]
    [InlineData(DJSoftware.Djuced, "DJUCED.exe", true)]
    [InlineData(DJSoftware.Rekordbox, "xterm", false)]
    [InlineData(DJSoftware.Other, "xterm", true)]
    public void ProfilesAcceptTheirExecutables(DJSoftware software, string executable, bool accepted) =>
        Assert.Equal(accepted, SoftwareProfiles.Accepts(software, executable));

    [Fact]
    public void DeckChoicesAndCalibrationKeyFollowTheScope()
    {
        // Deck choices run from 1 up to the count, and an unsupported count of 5 yields none.
        Assert.Equal([1, 2, 3], SoftwareProfiles.AvailableDecks(3));
        Assert.Empty(SoftwareProfiles.AvailableDecks(5));
        // The executable is lowercased in the key, so "MIXXX.exe" and "mixxx.exe" share one
        // calibration, while the deck count keeps separate layouts apart.
        Assert.Equal("velrerix.dj.calibration.windows.v1.mixxx.mixxx.exe.2", SoftwareProfiles.CalibrationKey(DJSoftware.Mixxx, "MIXXX.exe", 2));
        Assert.Equal("Serato DJ Pro / Lite", SoftwareProfiles.Get(DJSoftware.Serato).Name);
    }

    [Fact]
    public void WindowIdentityNeedsTheSameStartTime()
    {
        // Path comparison ignores case, but the start time must match exactly, so a reused window
        // or process id is not mistaken for the old one.
        var identity = new WindowIdentity(42, 7, @"C:\DJ\Mixxx.exe", 1000);
        Assert.True(identity.Matches(42, 7, @"c:\dj\mixxx.exe", 1000));
        Assert.False(identity.Matches(42, 7, @"C:\DJ\Mixxx.exe", 1001));
    }

    /// <summary>
    /// The right edge may pass 1 only slightly (0.5 + 0.5005 fits, 0.5 + 0.502 does not), and the
    /// rectangle count must equal the deck count. Negative or NaN coordinates fail.
    /// </summary>
    [Theory]
    [InlineData(0.5, 0.5005, 1, true)]
    [InlineData(0.5, 0.502, 1, false)]
    [InlineData(0, 0.5, 2, false)]
    [InlineData(-0.1, 0.5, 1, false)]
    [InlineData(0, double.NaN, 1, false)]
    public void CalibrationRectanglesMustFitTheWindow(double x, double width, int count, bool valid) =>
        Assert.Equal(valid, new Calibration([[x, 0.1, width, 0.3]], 1.78).ValidFor(count));

    /// <summary>
    /// Against a stored 1.78, an aspect of 1.66 is tolerated but 1.60 is not, and a non-finite
    /// aspect never fits.
    /// </summary>
    [Theory]
    [InlineData(1.66, true)]
    [InlineData(1.60, false)]
    [InlineData(double.PositiveInfinity, false)]
    public void CalibrationAspectTolerance(double actual, bool fits) => Assert.Equal(fits, new Calibration([[0, 0, 1, 1]], 1.78).FitsAspect(actual));

    [Fact]
    public void PresetsAreValidAndLaidOutPerDeckCount()
    {
        for (var count = 1; count <= 4; count++) Assert.True(new Calibration(CalibrationAudit.Presets(count), 1.5).ValidFor(count));
        // The values are rounded to three decimals so that floating-point layout arithmetic
        // compares exactly.
        Assert.Equal([0.512, 0.39, 0.476, 0.33], CalibrationAudit.Presets(4)[3].Select(value => Math.Round(value, 3)));
        Assert.Empty(CalibrationAudit.Presets(5));
    }

    [Fact]
    public void ReadyDecksNeedTrackClockAndNoOverlap()
    {
        var track = new CatalogTrack("1", "Lady", "Modjo");
        var found = new DeckObservation(track, [65]);
        // Ready decks are numbered from 1. A deck needs a track and at least one clock reading.
        Assert.Equal([1, 2], CalibrationAudit.ReadyDecks([found, found], CalibrationAudit.Presets(2)));
        Assert.Equal([2], CalibrationAudit.ReadyDecks([new DeckObservation(track, []), found], CalibrationAudit.Presets(2)));
        // These two rectangles overlap, so no deck is ready even though both observations are
        // complete.
        Assert.Empty(CalibrationAudit.ReadyDecks([found, found], [[0, 0, 0.5, 0.5], [0.1, 0.1, 0.5, 0.5]]));
        // One observation against two rectangles is a mismatch and yields no ready decks.
        Assert.Empty(CalibrationAudit.ReadyDecks([found], CalibrationAudit.Presets(2)));
    }
}
