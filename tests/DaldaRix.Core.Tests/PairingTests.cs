/*
 * Feeds Pairing.TryParse JSON pairing files, checked against a fixed Now of 10:00 UTC. An accepted
 * file gives the bridge URL, event and token with an empty error. A refused file gives a null
 * pairing and one French error message, and never throws.
 */
using DaldaRix.Core;

namespace DaldaRix.Core.Tests;

public class PairingTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-08-01T10:00:00Z");
    static readonly string Token = new('a', 64);

    /// <summary>
    /// The defaults form a file that is valid at Now: version 1, an https URL on the expected path,
    /// an expiry 12 hours later and a token of 64 lowercase a's.
    /// </summary>
    static string File(string appUrl = "https://app.example/live-copilot?x=1", string expiresAt = "2026-08-01T22:00:00Z", string? token = null, int version = 1) =>
        $$"""{"version":{{version}},"appUrl":"{{appUrl}}","eventId":"evt-1","eventName":"Soirée","token":"{{token ?? Token}}","expiresAt":"{{expiresAt}}"}""";

    [Fact]
    public void AcceptedFileOpensTheBridgePageWithItsToken()
    {
        Assert.True(Pairing.TryParse(File(), Now, out var pairing, out var error));
        Assert.Equal("", error);
        // The file's own query x=1 is replaced outright by compact=1&bridge=1.
        Assert.Equal("https://app.example/live-copilot?compact=1&bridge=1", pairing!.AppUrl.AbsoluteUri);
        Assert.Equal(("evt-1", "Soirée", Token), (pairing.EventId, pairing.EventName, pairing.Token));
    }

    [Theory]
    [InlineData("https://app.example/live-copilot", "2026-08-01T22:02:00Z", true)]
    [InlineData("https://app.example/live-copilot", "2026-08-01T22:03:00Z", false)]
    [InlineData("https://app.example/live-copilot", "2026-08-01T10:00:00Z", false)]
    [InlineData("http://127.0.0.1:5080/live-copilot", "2026-08-01T12:00:00Z", true)]
    [InlineData("http://[::1]:5080/live-copilot", "2026-08-01T12:00:00Z", true)]
    [InlineData("http://localhost/live-copilot", "2026-08-01T12:00:00Z", true)]
    [InlineData("http://app.example/live-copilot", "2026-08-01T12:00:00Z", false)]
    [InlineData("https://user@app.example/live-copilot", "2026-08-01T12:00:00Z", false)]
    [InlineData("https://app.example/other", "2026-08-01T12:00:00Z", false)]
    [InlineData("https://app.example/live-copilot#top", "2026-08-01T12:00:00Z", false)]
    public void ExpiryWindowSchemeAndPathDecide(string appUrl, string expiresAt, bool accepted)
    {
        Assert.Equal(accepted, Pairing.TryParse(File(appUrl, expiresAt), Now, out var pairing, out var error));
        Assert.Equal(accepted, pairing is not null);
        if (!accepted) Assert.Equal("Fichier d’association invalide ou expiré.", error);
    }

    [Fact]
    public void MalformedFilesAreRefusedWithoutThrowing()
    {
        // Refused in turn are a 64-character uppercase token, a 3-character token, version 2, a
        // JSON array, truncated JSON, a file with missing fields, and a valid file padded with
        // 16,384 spaces.
        foreach (var json in new[] { File(token: new string('A', 64)), File(token: "abc"), File(version: 2), "[]", "{", """{"version":1}""", File() + new string(' ', 16_384) })
            Assert.False(Pairing.TryParse(json, Now, out _, out _), json[..Math.Min(60, json.Length)]);
    }
}
