/*
 * Reads a small JSON report of which deck is audible and accepts that deck number only when every
 * part of the report matches the scope the caller expects. It also lays out default screen regions
 * for up to four decks and picks which decks are ready. Read first checks the file extension and
 * size, then deserializes with camelCase names and calls ValidatedDeck, which leans on Protocol
 * for freshness and track checks.
 */
using System.Text.Json;

namespace DaldaRix.Core;

public sealed record AudibleScope(
    string Source,
    string EventId,
    string CatalogKey,
    string WindowId,
    int ProcessId,
    string ApplicationId,
    string ProcessStarted,
    int DeckCount);

public sealed record AudibleSignal(
    int Version,
    AudibleScope Scope,
    int? AudibleDeck,
    long ObservedAt)
{
    /// <summary>
    /// Scope is a record, so == compares all eight scope fields by value. The deck is returned only
    /// if it is between 1 and DeckCount; for example, DeckCount 2 with AudibleDeck 3 yields null.
    /// </summary>
    public int? ValidatedDeck(AudibleScope expected, long now) =>
        Version == 1 && Scope == expected && expected.DeckCount is >= 1 and <= 4 &&
        !string.IsNullOrWhiteSpace(expected.EventId) && expected.EventId.Length <= 100 &&
        !string.IsNullOrWhiteSpace(expected.CatalogKey) && expected.CatalogKey.Length <= 160 &&
        SoftwareProfiles.All.Any(profile => profile.Id == expected.Source) &&
        Protocol.IsFresh(ObservedAt, now) && AudibleDeck is >= 1 and <= 4 &&
        AudibleDeck <= expected.DeckCount ? AudibleDeck : null;

    public static int? Read(string json, string filename, AudibleScope scope, long now)
    {
        // The 16 KB limit counts UTF-8 bytes, not characters, so multibyte text reaches it sooner.
        if (!string.Equals(Path.GetExtension(filename), ".pemlive", StringComparison.OrdinalIgnoreCase) ||
            System.Text.Encoding.UTF8.GetByteCount(json) > 16_384) return null;
        try
        {
            // A JSON literal null deserializes to null, and ?. then returns null without
            // validating.
            return JsonSerializer.Deserialize<AudibleSignal>(json, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                MaxDepth = 8
            })?.ValidatedDeck(scope, now);
        }
        catch (JsonException) { return null; }
    }
}

public static class CalibrationAudit
{
    /// <summary>
    /// Each region is {x, y, width, height} as fractions. For count 3 there are 2 columns and 2
    /// rows; index 2 is placed at x 0.012 and y 0.04 + 1 * 0.7 / 2 = 0.39, with size 0.476 by 0.33.
    /// </summary>
    public static double[][] Presets(int count)
    {
        if (count is < 1 or > 4) return [];
        int columns = count <= 2 ? count : 2;
        int rows = count <= 2 ? 1 : 2;
        return Enumerable.Range(0, count).Select(index =>
            new[] { (double)(index % columns) / columns + 0.012, 0.04 + index / columns * 0.7 / rows, 1.0 / columns - 0.024, 0.7 / rows - 0.02 }).ToArray();
    }

    public static HashSet<int> ReadyDecks(IReadOnlyList<DeckObservation> observations, double[][] regions)
    {
        HashSet<int> ready = [];
        if (!new Calibration(regions, 1).ValidFor(observations.Count)) return ready;
        for (int index = 0; index < observations.Count; index++)
        {
            // Two regions overlap when their shared area exceeds 35% of the smaller region's area.
            bool overlap = Enumerable.Range(0, regions.Length).Any(other =>
            {
                if (other == index) return false;
                double[] one = regions[index], two = regions[other];
                double width = Math.Max(0, Math.Min(one[0] + one[2], two[0] + two[2]) - Math.Max(one[0], two[0]));
                double height = Math.Max(0, Math.Min(one[1] + one[3], two[1] + two[3]) - Math.Max(one[1], two[1]));
                return width * height > 0.35 * Math.Min(one[2] * one[3], two[2] * two[3]);
            });
            DeckObservation observation = observations[index];
            // Decks are added as 1-based numbers, and every clock value must be finite.
            if (!overlap && observation.Track is { } track && Protocol.ValidateTrack(track) &&
                observation.Clocks.Length > 0 && observation.Clocks.All(double.IsFinite)) ready.Add(index + 1);
        }
        return ready;
    }
}
