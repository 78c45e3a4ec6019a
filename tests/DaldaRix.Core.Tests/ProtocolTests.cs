/*
 * Tests for the protocol helpers: catalogue validation with its limits and uniqueness rule, the
 * freshness window for observation times, and the same-origin check used to compare URIs.
 */
using DaldaRix.Core;

namespace DaldaRix.Core.Tests;

public class ProtocolTests
{
    [Fact]
    public void CatalogueNeedsIdsKeysAndUniqueValidTracks()
    {
        var lady = new CatalogTrack("1", "Lady", "Modjo");
        // Tracks are unique by Id, so an identical track under a new Id passes and an empty
        // catalogue is valid.
        Assert.True(Protocol.ValidateCatalog("evt-1", "cat-1", [lady, lady with { Id = "L" }]));
        Assert.True(Protocol.ValidateCatalog("evt-1", "cat-1", []));
        Assert.False(Protocol.ValidateCatalog("evt-1", "cat-1", [lady, lady]));
        // Rejected at each limit: a blank event id, a 161-character key, a 121-character title and
        // 501 tracks.
        Assert.False(Protocol.ValidateCatalog(" ", "cat-1", [lady]));
        Assert.False(Protocol.ValidateCatalog("evt-1", new string('k', 161), [lady]));
        Assert.False(Protocol.ValidateCatalog("evt-1", "cat-1", [lady with { Title = new string('t', 121) }]));
        Assert.False(Protocol.ValidateCatalog("evt-1", "cat-1", Enumerable.Range(0, 501).Select(i => lady with { Id = $"{i}" }).ToArray()));
    }

    /// <summary>
    /// With now = 10000 ms, times from 4000 to 12000 inclusive are fresh. A negative time is always
    /// rejected.
    /// </summary>
    [Theory]
    [InlineData(4000, 10000, true)]
    [InlineData(3999, 10000, false)]
    [InlineData(12000, 10000, true)]
    [InlineData(12001, 10000, false)]
    [InlineData(-1, 10000, false)]
    public void FreshnessAllowsSixSecondsBackAndTwoAhead(long observedAt, long now, bool fresh) => Assert.Equal(fresh, Protocol.IsFresh(observedAt, now));

    /// <summary>
    /// Path and query are ignored, and scheme and host compare case-insensitively. An explicit :443
    /// equals the https default, but user info makes the origin different.
    /// </summary>
    [Theory]
    [InlineData("https://app.example/live-copilot?demo=1", true)]
    [InlineData("HTTPS://APP.example:443/other", true)]
    [InlineData("http://app.example/live-copilot", false)]
    [InlineData("https://app.example:8443/live-copilot", false)]
    [InlineData("https://evil.example/live-copilot", false)]
    [InlineData("https://user@app.example/live-copilot", false)]
    public void SameOriginComparesSchemeHostAndPort(string candidate, bool same) =>
        Assert.Equal(same, Protocol.SameOrigin(new Uri(candidate), new Uri("https://app.example/live-copilot?demo=1&compact=1")));
}
