namespace DaldaRix.Core;

/// <summary>
/// Keeps per-deck history between calls; playing is confirmed only after consecutive samples of one
/// track show clocks moving.
/// </summary>
public sealed class DetectionEngine
{
    private readonly Dictionary<int, Previous> previous = new();

    public void Reset() => previous.Clear();

    public DetectionResult Update(IReadOnlyList<DeckObservation> observations, int selectedDeck, double now, string softwareName = "Logiciel DJ")
    {
        // Invalid input drops all history, so motion must be re-earned from scratch.
        if (observations.Count is < 1 or > 4 || selectedDeck is < 1 or > 4 || selectedDeck > observations.Count || !double.IsFinite(now))
        {
            Reset();
            return new DetectionResult("unavailable", null, null, "La zone de cette platine n’est pas disponible.");
        }
        // Keys are copied first because removing entries while enumerating the dictionary throws.
        foreach (int key in previous.Keys.Where(deck => deck > observations.Count).ToArray())
        {
            previous.Remove(key);
        }
        bool[] motion = new bool[observations.Count];
        for (int index = 0; index < observations.Count; index++)
        {
            int deck = index + 1;
            DeckObservation observation = observations[index];
            CatalogTrack? track = observation.Track;
            if (track is null || !Protocol.ValidateTrack(track) || observation.Clocks.Any(value => !double.IsFinite(value)))
            {
                previous.Remove(deck);
                continue;
            }
            previous.TryGetValue(deck, out Previous? before);
            bool same = before?.Id == track.Id;
            double elapsed = before is null ? double.PositiveInfinity : now - before.At;
            bool sequential = elapsed is > 0 and <= 4;
            bool comparable = same && sequential && before!.Clocks.Length == observation.Clocks.Length;
            int[] direction = new int[observation.Clocks.Length];
            int[] streak = new int[observation.Clocks.Length];
            for (int clock = 0; clock < observation.Clocks.Length; clock++)
            {
                double delta = comparable ? observation.Clocks[clock] - before!.Clocks[clock] : 0;
                // A change counts only between 0.1 and min(5, elapsed + 1.5); after 1 s, a 3 s
                // jump gives direction 0 and resets that streak.
                direction[clock] = Math.Abs(delta) >= 0.1 && Math.Abs(delta) <= Math.Min(5, elapsed + 1.5) ? Math.Sign(delta) : 0;
                streak[clock] = direction[clock] == 0 ? 0 : comparable && before!.Direction[clock] == direction[clock] ? before.Streak[clock] + 1 : 1;
            }
            // Stamped when a clock moved the same way twice running; otherwise kept only while the
            // same track stays sequential.
            double movement = streak.Any(value => value >= 2) ? now : same && sequential ? before!.MotionAt : double.NegativeInfinity;
            int stable = same && sequential ? before!.Stable + 1 : 1;
            previous[deck] = new Previous(track.Id, observation.Clocks.ToArray(), now, movement, stable, direction, streak);
            // Example: samples at 0, 1 and 2 s with a clock rising 1 s each reach streak 2 and
            // stable 3 at t=2, the earliest motion.
            motion[index] = stable >= 3 && now - movement <= 2.5;
        }
        DeckObservation selected = observations[selectedDeck - 1];
        if (selected.Track is null || !Protocol.ValidateTrack(selected.Track))
        {
            return new DetectionResult("reading", null, selectedDeck, "Titre/artiste non confirmés. Importez le titre ou recalibrez la zone.");
        }
        if (!motion[selectedDeck - 1])
        {
            return new DetectionResult("paused", null, selectedDeck, $"Platine {selectedDeck} : lecture non confirmée ou en pause.");
        }
        return new DetectionResult("playing", selected.Track.Id, selectedDeck, $"{softwareName} · platine {selectedDeck} en lecture · choix DJ.");
    }

    // Previous motion decisions must be immutable snapshots. A caller that passes a mutable
    // clock/passage array and later edits it must not improve movement without a fresh comparison.
    // Defensive copies, validated identity, finite values and the 4-second cadence fix that risk.
    private sealed record Previous(string Id, double[] Clocks, double At, double MotionAt, int Stable, int[] Direction, int[] Streak);
}
