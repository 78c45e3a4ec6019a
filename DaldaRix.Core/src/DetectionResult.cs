/*
 * Carries a status string, optional track id and deck number, and a note.
 */
namespace DaldaRix.Core;

public sealed record DetectionResult(string Status, string? TrackId, int? Deck, string Note);
