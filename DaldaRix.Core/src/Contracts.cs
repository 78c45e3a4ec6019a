/*
 * Validates pairing files and describes per-deck screen calibration for several DJ programs.
 * Pairing.TryParse checks a JSON pairing document against limits on size, depth, version, URL,
 * token and expiry, and returns a rebuilt app URL. SoftwareProfiles maps each DJSoftware value to
 * an id and display name, matches executable names against a chosen program, and builds
 * calibration key strings from the profile id, application id and deck count. WindowIdentity and
 * Calibration decide whether a saved window or saved deck rectangles still apply.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;

namespace DaldaRix.Core;

public sealed record Pairing(int Version, Uri AppUrl, string EventId, string EventName, string Token, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Every failure returns false with the same generic message; error is cleared only on success.
    /// </summary>
    public static bool TryParse(string json, DateTimeOffset now, out Pairing? pairing, out string error) {
        pairing = null; error = "Fichier d’association invalide ou expiré.";
        // The size cap is checked before any parsing is done.
        if (json.Length > 16_384) return false;
        try {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out var version) || !version.TryGetInt32(out var versionValue) || versionValue is not 1) return false;
            // A missing property throws KeyNotFoundException, and a non-string value makes
            // GetString throw InvalidOperationException; the filter below catches both and returns
            // false.
            var appUrl = root.GetProperty("appUrl").GetString();
            var eventId = root.GetProperty("eventId").GetString();
            var eventName = root.GetProperty("eventName").GetString();
            var token = root.GetProperty("token").GetString();
            var expires = root.GetProperty("expiresAt").GetString();
            // The URL must be absolute, with no user info or fragment, and its path must be
            // exactly /live-copilot; plain http is allowed only for loopback hosts. The token must
            // be 64 lowercase hex characters. Expiry must be strictly after now and at most 12h02
            // ahead: with now at 10:00, only times after 10:00 up to 22:02 pass.
            if (appUrl is null || appUrl.Length > 4096 || !Uri.TryCreate(appUrl, UriKind.Absolute, out var url) || url.UserInfo.Length is not 0 || url.Fragment.Length is not 0 || url.Host.Length is 0 || url.AbsolutePath is not "/live-copilot" || !(url.Scheme is "https" || (url.Scheme is "http" && IsLoopback(url))) || string.IsNullOrWhiteSpace(eventId) || eventId.Length > 100 || string.IsNullOrWhiteSpace(eventName) || eventName.Length > 200 || token is null || !Regex.IsMatch(token, "\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant) || !DateTimeOffset.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var exp) || exp <= now || exp > now.AddHours(12).AddMinutes(2)) return false;
            // Any query in the file is replaced, so the app URL always carries compact=1&bridge=1.
            var app = new UriBuilder(url) { Query = "compact=1&bridge=1", Fragment = "" }.Uri;
            pairing = new Pairing(1, app, eventId, eventName, token, exp); error = ""; return true;
        } catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException) { return false; }
    }
    /// <summary>
    /// Brackets are trimmed so an IPv6 host such as [::1] parses as ::1.
    /// </summary>
    private static bool IsLoopback(Uri url) => string.Equals(url.IdnHost, "localhost", StringComparison.OrdinalIgnoreCase) || (System.Net.IPAddress.TryParse(url.IdnHost.Trim('[', ']'), out var address) && System.Net.IPAddress.IsLoopback(address));
}

public enum DJSoftware { Rekordbox, Serato, VirtualDJ, Traktor, Djay, Mixxx, Djuced, Other }
public sealed record SoftwareProfile(DJSoftware Software, string Id, string Name);
public static class SoftwareProfiles
{
    /// <summary>
    /// Get relies on each enum value having an entry here, since First throws when none matches.
    /// </summary>
    public static IReadOnlyList<SoftwareProfile> All { get; } = Array.AsReadOnly(new[] { new SoftwareProfile(DJSoftware.Rekordbox, "rekordbox", "Rekordbox"), new(DJSoftware.Serato, "serato", "Serato DJ Pro / Lite"), new(DJSoftware.VirtualDJ, "virtualdj", "VirtualDJ"), new(DJSoftware.Traktor, "traktor", "Traktor Pro"), new(DJSoftware.Djay, "djay", "djay"), new(DJSoftware.Mixxx, "mixxx", "Mixxx"), new(DJSoftware.Djuced, "djuced", "DJUCED"), new(DJSoftware.Other, "other", "Autre logiciel") });
    public static SoftwareProfile Get(DJSoftware software) => All.First(profile => profile.Software == software);
    /// <summary>
    /// The .exe suffix is dropped and spaces are removed, then each program is matched by prefix or
    /// exact name, for example "Serato DJ Pro.exe" against the seratodjpro prefix.
    /// </summary>
    public static bool Accepts(DJSoftware software, string applicationName) { if (software == DJSoftware.Other) return true; var name = Matching.Normalize(applicationName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? applicationName[..^4] : applicationName).Replace(" ", "", StringComparison.Ordinal); return software switch { DJSoftware.Rekordbox => name.StartsWith("rekordbox", StringComparison.Ordinal), DJSoftware.Serato => name.StartsWith("seratodjpro", StringComparison.Ordinal) || name.StartsWith("seratodjlite", StringComparison.Ordinal) || name is "seratodj", DJSoftware.VirtualDJ => name.StartsWith("virtualdj", StringComparison.Ordinal), DJSoftware.Traktor => name.StartsWith("traktorpro", StringComparison.Ordinal) || name is "traktor", DJSoftware.Djay => name is "djay" || name.StartsWith("djaypro", StringComparison.Ordinal), DJSoftware.Mixxx => name is "mixxx", DJSoftware.Djuced => name.StartsWith("djuced", StringComparison.Ordinal), _ => false }; }
    /// <summary>
    /// Counts outside 1 to 4 yield an empty array; 3 yields [1, 2, 3].
    /// </summary>
    public static int[] AvailableDecks(int count) => count is >= 1 and <= 4 ? Enumerable.Range(1, count).ToArray() : Array.Empty<int>();
    /// <summary>
    /// The application id is lowercased, so ids differing only in case share a key.
    /// </summary>
    public static string CalibrationKey(DJSoftware software, string applicationId, int deckCount) => $"velrerix.dj.calibration.windows.v1.{Get(software).Id}.{applicationId.ToLowerInvariant()}.{deckCount}";
}

public sealed record WindowIdentity(long Handle, int ProcessId, string ApplicationId, long StartedAtTicks)
{
    /// <summary>
    /// A reused handle and process id still fail to match when the process start time differs.
    /// </summary>
    public bool Matches(long handle, int processId, string applicationId, long startedAtTicks) => Handle == handle && ProcessId == processId && StartedAtTicks == startedAtTicks && string.Equals(ApplicationId, applicationId, StringComparison.OrdinalIgnoreCase);
}

public sealed record Calibration([property: System.Text.Json.Serialization.JsonPropertyName("rectangles")] double[][] Rectangles, [property: System.Text.Json.Serialization.JsonPropertyName("aspect")] double Aspect)
{
    /// <summary>
    /// Each rectangle is x, y, width and height as fractions of the window; the 0.001 slack lets x
    /// 0.5 with width 0.501 pass.
    /// </summary>
    public bool ValidFor(int count) => count is >= 1 and <= 4 && double.IsFinite(Aspect) && Aspect > 0 && Rectangles is not null && Rectangles.Length == count && Rectangles.All(values => values is { Length: 4 } && values.All(double.IsFinite) && values[0] >= 0 && values[1] >= 0 && values[2] > 0 && values[3] > 0 && values[0] + values[2] <= 1.001 && values[1] + values[3] <= 1.001);
    /// <summary>
    /// With a saved aspect of 1.78, 1.9 passes (difference 0.12) and 1.6 fails (difference 0.18).
    /// </summary>
    public bool FitsAspect(double actualAspect) => double.IsFinite(actualAspect) && actualAspect > 0 && double.IsFinite(Aspect) && Math.Abs(actualAspect - Aspect) < 0.13;
}
