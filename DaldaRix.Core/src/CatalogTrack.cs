/*
 * A catalog entry whose id, title and artist serialize as lowercase JSON names.
 */
using System.Text.Json.Serialization;

namespace DaldaRix.Core;

public sealed record CatalogTrack([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("title")] string Title, [property: JsonPropertyName("artist")] string Artist);
