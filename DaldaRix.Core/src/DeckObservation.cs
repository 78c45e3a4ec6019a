/*
 * Pairs a catalog track with an array of clock values for one deck.
 */
namespace DaldaRix.Core;

public sealed record DeckObservation(CatalogTrack Track, double[] Clocks);
