/*
 * Shared validation rules for tracks, catalogs, timestamp freshness and URI origins, used by the
 * audible-signal and calibration checks.
 */
namespace DaldaRix.Core;

public static class Protocol
{
    public const int CaptureTtlMilliseconds = 6000;

    public static bool ValidateTrack(CatalogTrack track) =>
        !string.IsNullOrWhiteSpace(track.Id) && track.Id.Length <= 100 &&
        !string.IsNullOrWhiteSpace(track.Title) && track.Title.Length <= 120 &&
        !string.IsNullOrWhiteSpace(track.Artist) && track.Artist.Length <= 100;

    /// <summary>
    /// Track ids must be unique under ordinal comparison, so ids differing only by case count as
    /// distinct.
    /// </summary>
    public static bool ValidateTracks(IReadOnlyList<CatalogTrack> tracks) =>
        tracks.Count <= 500 && tracks.All(track => track != null && ValidateTrack(track)) &&
        tracks.Select(track => track.Id).Distinct(StringComparer.Ordinal).Count() == tracks.Count;

    public static bool ValidateCatalog(string eventId, string catalogKey, IReadOnlyList<CatalogTrack> tracks) =>
        !string.IsNullOrWhiteSpace(eventId) && eventId.Length <= 100 &&
        !string.IsNullOrWhiteSpace(catalogKey) && catalogKey.Length <= 160 &&
        ValidateTracks(tracks);

    /// <summary>
    /// Times are in milliseconds. A time in the past is fresh for up to 6000 ms and one in the
    /// future for up to 2000 ms; for example, with now at 10000, 3999 is stale and 12000 is fresh.
    /// </summary>
    public static bool IsFresh(long observedAt, long now) =>
        observedAt >= 0 && now >= 0 &&
        (observedAt <= now ? now - observedAt <= CaptureTtlMilliseconds : observedAt - now <= 2000);

    /// <summary>
    /// Path and query are ignored. Host names are compared in their IDN (punycode) form, and a
    /// candidate carrying user info is always rejected.
    /// </summary>
    public static bool SameOrigin(Uri candidate, Uri expected) =>
        candidate.IsAbsoluteUri && expected.IsAbsoluteUri &&
        candidate.UserInfo.Length == 0 &&
        string.Equals(candidate.Scheme, expected.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(candidate.IdnHost, expected.IdnHost, StringComparison.OrdinalIgnoreCase) &&
        candidate.Port == expected.Port;
}
