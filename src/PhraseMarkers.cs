/*
 * Holds a file's phrase boundaries for WaveformControl: the detected phrases plus the A and B
 * markers that the user set. In time order, an A followed by a B with no other A between makes a
 * phrase; every other marker is unpaired. Moving a boundary moves every boundary within 0.02 s of
 * it; deleting one breaks the phrase it closed, leaving its other end as an unpaired marker. For
 * example A at 2 s, A at 3 s, B at 5 s gives the phrase 3–5 s and an unpaired A at 2 s.
 */
namespace PhraseLooper;

public sealed class PhraseMarkers
{
    private const double Tolerance = 0.02;

    public List<TimeRange> Detected { get; set; } = new();
    public List<double> AMarkers { get; } = new();
    public List<double> BMarkers { get; } = new();

    public void Add(ManualMarkerType type, double seconds)
        => (type == ManualMarkerType.A ? AMarkers : BMarkers).Add(seconds);

    /// <summary>
    /// Pairs the markers: returns the manual phrases and the unpaired A and B times.
    /// </summary>
    public (List<TimeRange> Phrases, List<double> UnpairedA, List<double> UnpairedB) Pair()
    {
        var all = AMarkers.Select(t => (Time: t, IsA: true))
            .Concat(BMarkers.Select(t => (Time: t, IsA: false)))
            .OrderBy(m => m.Time).ToList();
        var phrases = new List<TimeRange>();
        var unpairedA = new List<double>();
        var unpairedB = new List<double>();
        double? openA = null;
        foreach (var m in all)
        {
            if (m.IsA)
            {
                if (openA.HasValue)
                    unpairedA.Add(openA.Value);
                openA = m.Time;
            }
            else if (openA.HasValue && m.Time > openA.Value)
            {
                phrases.Add(new TimeRange(openA.Value, m.Time));
                openA = null;
            }
            else
            {
                unpairedB.Add(m.Time);
            }
        }
        if (openA.HasValue)
            unpairedA.Add(openA.Value);
        return (phrases, unpairedA, unpairedB);
    }

    /// <summary>
    /// The detected phrases and the paired manual ones, in time order.
    /// </summary>
    public List<TimeRange> AllPhrases() => Detected.Concat(Pair().Phrases).OrderBy(p => p.Start).ToList();

    public void Move(double from, double to)
    {
        Detected = Detected.Select(p => new TimeRange(Shift(p.Start, from, to), Shift(p.End, from, to))).ToList();
        for (int i = 0; i < AMarkers.Count; i++)
            AMarkers[i] = Shift(AMarkers[i], from, to);
        for (int i = 0; i < BMarkers.Count; i++)
            BMarkers[i] = Shift(BMarkers[i], from, to);
    }

    public static double Shift(double seconds, double from, double to)
        => Math.Abs(seconds - from) < Tolerance ? to : seconds;

    /// <summary>
    /// Removes the A (phrase start) or B (phrase end) boundary at the time; a detected phrase that
    /// it closed leaves its other end as a marker of the other kind.
    /// </summary>
    public void Delete(ManualMarkerType type, double seconds)
    {
        bool isA = type == ManualMarkerType.A;
        foreach (var p in Detected.Where(p => Math.Abs((isA ? p.Start : p.End) - seconds) < Tolerance).ToList())
        {
            Detected.Remove(p);
            (isA ? BMarkers : AMarkers).Add(isA ? p.End : p.Start);
        }
        (isA ? AMarkers : BMarkers).RemoveAll(t => Math.Abs(t - seconds) < Tolerance);
    }
}
