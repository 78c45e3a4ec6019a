/*
 * Tests that reading an audible-deck signal yields a deck only when the payload is well-formed,
 * fresh and of the same scope. The file name, deck range, source, process and size must all check
 * out. It also confirms an exported template with no deck round-trips its scope.
 */
using System.Text.Json;
using DaldaRix.Core;

namespace DaldaRix.Core.Tests;

public class SignalTests
{
    static readonly AudibleScope Scope = new("mixxx", "evt-1", "cat-1", "4242", 77, "/usr/bin/mixxx", "638000000000000000", 2);
    static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Uses camel-case property names so the JSON matches what Read parses.
    /// </summary>
    static string Signal(AudibleScope scope, int? deck, long observedAt) => JsonSerializer.Serialize(new AudibleSignal(1, scope, deck, observedAt), Camel);

    /// <summary>
    /// Observed at 10000 and read at 12000 falls inside the window, and the ".PEMLIVE" extension
    /// matches regardless of case.
    /// </summary>
    [Fact]
    public void FreshSignalOfTheSameScopeGivesTheAudibleDeck() => Assert.Equal(2, AudibleSignal.Read(Signal(Scope, 2, 10_000), "deck.PEMLIVE", Scope, 12_000));

    [Fact]
    public void StaleForeignOrMalformedSignalsGiveNoDeck()
    {
        // 16001 is 6001 ms after the observation, just past the six-second limit.
        Assert.Null(AudibleSignal.Read(Signal(Scope, 2, 10_000), "deck.pemlive", Scope, 16_001));
        Assert.Null(AudibleSignal.Read(Signal(Scope with { ProcessId = 78 }, 2, 10_000), "deck.pemlive", Scope, 12_000));
        Assert.Null(AudibleSignal.Read(Signal(Scope, 2, 10_000), "deck.json", Scope, 12_000));
        // Deck 3 is refused for this scope even though everything else matches.
        Assert.Null(AudibleSignal.Read(Signal(Scope, 3, 10_000), "deck.pemlive", Scope, 12_000));
        // An unrecognised source fails even when signal and scope agree.
        Assert.Null(AudibleSignal.Read(Signal(Scope with { Source = "winamp" }, 1, 10_000), "deck.pemlive", Scope with { Source = "winamp" }, 12_000));
        Assert.Null(AudibleSignal.Read("null", "deck.pemlive", Scope, 12_000));
        Assert.Null(AudibleSignal.Read("{\"version\":", "deck.pemlive", Scope, 12_000));
        // Trailing padding pushes the text past a size limit, so even an otherwise valid signal is
        // refused.
        Assert.Null(AudibleSignal.Read(Signal(Scope, 2, 10_000) + new string(' ', 16_384), "deck.pemlive", Scope, 12_000));
    }

    [Fact]
    public void ExportedTemplateRoundTripsWithoutADeck()
    {
        var template = JsonSerializer.Deserialize<AudibleSignal>(Signal(Scope, null, 0), Camel)!;
        Assert.Equal(Scope, template.Scope);
        // A template carries no deck, so validation yields null rather than a default deck.
        Assert.Null(template.ValidatedDeck(Scope, 0));
    }
}
