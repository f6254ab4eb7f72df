/*
 * Phrase detection on a loudness envelope, and the A/B marker rules: pairing, moving and deleting.
 */
namespace PhraseLooper.Tests;

public class PhraseTests
{
    // Three 3 s bursts at 800 with 0.5 s of silence between: 400 bars, 10 s.
    private static int[] Bursts()
    {
        var bars = Enumerable.Repeat(800, 400).ToArray();
        for (int i = 120; i < 140; i++) bars[i] = bars[i + 140] = 0;
        return bars;
    }

    [Fact]
    public void DetectionCutsAtTheSilencesWithinTheLengthLimits()
    {
        var state = new AppState();
        var phrases = PhraseDetector.Detect(Bursts(), state);

        Assert.Equal(3, phrases.Count);
        Assert.Equal((0.0, 10.0), (phrases[0].Start, phrases[2].End));
        Assert.All(phrases, p => Assert.InRange(p.End - p.Start, state.MinPhraseLength, state.MaxPhraseLength));
        Assert.InRange(phrases[0].End, 3.0, 3.5);
        Assert.InRange(phrases[1].End, 6.5, 7.0);

        // A dearer boundary makes fewer, longer phrases.
        Assert.Equal(2, PhraseDetector.Detect(Bursts(), new AppState { BoundaryPenalty = 1.0 }).Count);
        // Audio shorter than MinPhraseLength is one phrase.
        var single = Assert.Single(PhraseDetector.Detect(new int[40], state));
        Assert.Equal((0.0, 1.0), (single.Start, single.End));
    }

    [Fact]
    public void MarkersPairMoveAndDelete()
    {
        var markers = new PhraseMarkers();
        markers.Add(ManualMarkerType.A, 2);
        markers.Add(ManualMarkerType.B, 5);
        markers.Add(ManualMarkerType.A, 3);
        var (phrases, unpairedA, unpairedB) = markers.Pair();
        Assert.Equal((3.0, 5.0), (Assert.Single(phrases).Start, phrases[0].End));
        Assert.Equal(new[] { 2.0 }, unpairedA);
        Assert.Empty(unpairedB);

        markers.Move(5.01, 6);
        Assert.Equal(6.0, Assert.Single(markers.Pair().Phrases).End);
        markers.Delete(ManualMarkerType.B, 6);
        Assert.Empty(markers.Pair().Phrases);
        Assert.Equal(new[] { 2.0, 3.0 }, markers.Pair().UnpairedA);

        // Detected phrases share a boundary: moving it moves both, deleting it breaks the one it closed.
        var detected = new PhraseMarkers { Detected = { new TimeRange(0, 4), new TimeRange(4, 8) } };
        detected.Move(4, 4.5);
        Assert.Equal(new[] { (0.0, 4.5), (4.5, 8.0) }, detected.AllPhrases().Select(p => (p.Start, p.End)));
        detected.Delete(ManualMarkerType.B, 4.5);
        Assert.Equal((4.5, 8.0), (Assert.Single(detected.AllPhrases()).Start, detected.AllPhrases()[0].End));
        Assert.Equal(new[] { 0.0 }, detected.Pair().UnpairedA);
    }
}
