/*
 * Finds which catalog track some OCR text names, and reads signed clock times from OCR lines. Both
 * paths first drop lines that fail Confident. Match reduces each line to lowercase
 * letter-and-digit words and adds each pair of adjacent lines as a feature. It accepts a track
 * only if that track is the single one whose title and artist both appear, either separately or
 * joined in either order. Clocks reads lines top to bottom in bands, then left to right, and takes
 * times only from lines holding nothing but clock patterns and separators.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldaRix.Core;

public static partial class Matching
{
    /// <summary>
    /// Lines with a confidence below this, or above 1, are ignored.
    /// </summary>
    public const float MinimumConfidence = 0.65f;

    public static string Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        string normalized;
        // Invalid UTF-16 such as a lone surrogate throws here; such text then counts as empty. Mono's
        // Normalize lets it through, so the strict encoder checks it on every runtime.
        try { normalized = value.Normalize(NormalizationForm.FormD); new UTF8Encoding(false, true).GetByteCount(value); }
        catch (ArgumentException) { return ""; }
        var result = new StringBuilder();
        // Starts true so that leading separators add no space, and each run of non-alphanumerics
        // collapses to one space; "Café — Live!" becomes "cafe live".
        var lastSpace = true;
        foreach (var rune in normalized.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            // FormD splits accented letters into a base letter plus combining marks, and dropping
            // the marks keeps only the base letter.
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark) continue;
            if (Rune.IsLetterOrDigit(rune)) { result.Append(Rune.ToLowerInvariant(rune).ToString()); lastSpace = false; }
            else if (!lastSpace) { result.Append(' '); lastSpace = true; }
        }
        // Removes the single space left by a trailing separator.
        return result.ToString().TrimEnd();
    }

    public static CatalogTrack? Match(IEnumerable<OcrLine> lines, IReadOnlyList<CatalogTrack> catalog)
    {
        if (!Protocol.ValidateTracks(catalog)) return null;
        // Blank results are dropped so they never form features or pairs.
        var normalized = lines.Where(Confident).Select(line => Normalize(line.Text)).Where(value => value.Length > 0).ToArray();
        var features = new HashSet<string>(normalized, StringComparer.Ordinal);
        // Joins consecutive lines, so a title on one line and its artist on the next match as
        // "title artist".
        for (var index = 0; index + 1 < normalized.Length; index++) features.Add($"{normalized[index]} {normalized[index + 1]}");
        CatalogTrack? match = null;
        foreach (var track in catalog)
        {
            var title = Normalize(track.Title);
            var artist = Normalize(track.Artist);
            if (title.Length == 0 || artist.Length == 0 || !((features.Contains(title) && features.Contains(artist)) ||
                features.Contains($"{title} {artist}") || features.Contains($"{artist} {title}"))) continue;
            // A second matching track makes the answer ambiguous, so the result is null rather
            // than the first match.
            if (match is not null) return null;
            match = track;
        }
        return match;
    }

    public static double[] Clocks(IEnumerable<OcrLine> lines)
    {
        // Rounds the vertical centre to steps of 0.05 so near-level lines share a row, then orders
        // by X: centres 0.12 and 0.13 give 2 and 3. The later keys fix the order when these tie.
        var ordered = lines.Where(Confident).OrderBy(line => Math.Round((line.Y + line.Height / 2) / 0.05, MidpointRounding.AwayFromZero))
            .ThenBy(line => line.X).ThenBy(line => line.Y + line.Height / 2).ThenBy(line => line.Text, StringComparer.Ordinal);
        var values = new List<double>();
        foreach (var line in ordered)
        {
            // Any text left after removing every clock and the separators means the line is not
            // purely clocks, and the whole line is skipped.
            var cleaned = ClockPattern().Replace(line.Text, "").Trim(' ', '\t', '\r', '\n', '/', '|');
            if (cleaned.Length != 0) continue;
            foreach (Match match in ClockPattern().Matches(line.Text))
            {
                var minutes = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                var seconds = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                var fractionText = match.Groups[3].Value;
                // Scales by the digit count: "5" gives 0.5, "05" gives 0.05.
                var fraction = fractionText.Length == 0 ? 0 : double.Parse(fractionText, CultureInfo.InvariantCulture) / Math.Pow(10, fractionText.Length);
                var sign = match.Value.StartsWith('-') || match.Value.StartsWith('−') ? -1 : 1;
                // "-3:25.5" gives -(180 + 25 + 0.5) = -205.5.
                values.Add(sign * (minutes * 60 + seconds + fraction));
            }
        }
        return values.ToArray();
    }

    /// <summary>
    /// Allows 1–3 minute digits, seconds 00–59, and an optional 1–3 digit fraction after '.', ','
    /// or ':'.
    /// </summary>
    [GeneratedRegex(@"[-−]?([0-9]{1,3}):([0-5][0-9])(?:[.,:]([0-9]{1,3}))?", RegexOptions.CultureInvariant)]
    private static partial Regex ClockPattern();
    private static bool Confident(OcrLine line) => !string.IsNullOrEmpty(line.Text) &&
        float.IsFinite(line.Confidence) && line.Confidence >= MinimumConfidence && line.Confidence <= 1 &&
        double.IsFinite(line.X) && double.IsFinite(line.Y) && double.IsFinite(line.Width) && double.IsFinite(line.Height);
}
