/*
 * Splits a loudness envelope (AudioAnalysis bars, 40 a second, 0–1000) into phrases using the
 * AppState phrase parameters. Cut candidates are quiet bars (local minima); a cut scores
 * PrimaryScoreWeight × its quietness plus SecondaryScoreWeight × the quietness of the 0.25 s on
 * each side, and cuts under ScoreThreshold are dropped. A dynamic programme then picks the split
 * of the whole file into phrases of MinPhraseLength to MaxPhraseLength seconds that maximises the
 * sum of cut scores, minus BoundaryPenalty per phrase, plus WeightOfMaxLengthPhrase × (length /
 * MaxPhraseLength)² per phrase, so longer phrases are favoured. For example 10 s of two 4 s bursts
 * with a pause between gives two phrases cut in the pause.
 */
namespace PhraseLooper;

public static class PhraseDetector
{
    private const int SurroundBars = 10;

    public static List<TimeRange> Detect(int[] bars, AppState state)
    {
        double total = bars.Length * AudioAnalysis.StepSeconds;
        if (total < state.MinPhraseLength || bars.Length < 3)
            return new List<TimeRange> { new(0, total) };

        var cuts = FindCuts(bars, state, useThreshold: true);
        var phrases = BestSplit(bars.Length, cuts, state)
            // No split of the usable cuts fits the length limits: any bar may then be cut.
            ?? BestSplit(bars.Length, FindCuts(bars, state, useThreshold: false), state);
        return phrases ?? new List<TimeRange> { new(0, total) };
    }

    /// <summary>
    /// Returns (bar index, score) pairs in order, always starting with 0 and ending with the bar
    /// count, which are the file's two ends and score nothing.
    /// </summary>
    private static List<(int Index, double Score)> FindCuts(int[] bars, AppState state, bool useThreshold)
    {
        var cuts = new List<(int, double)> { (0, 0) };
        for (int i = 1; i < bars.Length - 1; i++)
        {
            bool minimum = bars[i] <= bars[i - 1] && bars[i] <= bars[i + 1];
            if (useThreshold && !minimum)
                continue;
            int from = Math.Max(0, i - SurroundBars), to = Math.Min(bars.Length - 1, i + SurroundBars);
            double sum = 0;
            for (int k = from; k <= to; k++)
                sum += bars[k];
            double score = state.PrimaryScoreWeight * (1 - bars[i] / 1000.0)
                + state.SecondaryScoreWeight * (1 - sum / (to - from + 1) / 1000.0);
            if (!useThreshold || score >= state.ScoreThreshold)
                cuts.Add((i, score));
        }
        cuts.Add((bars.Length, 0));
        return cuts;
    }

    private static List<TimeRange>? BestSplit(int barCount, List<(int Index, double Score)> cuts, AppState state)
    {
        double[] best = new double[cuts.Count];
        int[] previous = new int[cuts.Count];
        for (int j = 1; j < cuts.Count; j++)
        {
            best[j] = double.NegativeInfinity;
            previous[j] = -1;
            double end = cuts[j].Index * AudioAnalysis.StepSeconds;
            for (int i = j - 1; i >= 0; i--)
            {
                double length = end - cuts[i].Index * AudioAnalysis.StepSeconds;
                if (length > state.MaxPhraseLength)
                    break;
                if (length < state.MinPhraseLength || double.IsNegativeInfinity(best[i]))
                    continue;
                double ratio = length / state.MaxPhraseLength;
                double value = best[i] + cuts[j].Score - state.BoundaryPenalty + state.WeightOfMaxLengthPhrase * ratio * ratio;
                if (value > best[j])
                {
                    best[j] = value;
                    previous[j] = i;
                }
            }
        }

        int last = cuts.Count - 1;
        if (previous[last] < 0)
            return null;
        var phrases = new List<TimeRange>();
        for (int j = last; j > 0; j = previous[j])
            phrases.Insert(0, new TimeRange(cuts[previous[j]].Index * AudioAnalysis.StepSeconds, cuts[j].Index * AudioAnalysis.StepSeconds));
        return phrases;
    }
}
