/*
 * A span of media time in seconds, from Start to End. It is a value type so that an unset field
 * is already the empty range: a range counts as empty when it does not run forward, for example
 * default, Empty() or (3, 3).
 */
namespace PhraseLooper;

public readonly struct TimeRange
{
    public double Start { get; }
    public double End { get; }

    public TimeRange(double start, double end)
    {
        Start = start;
        End = end;
    }

    public bool IsEmpty() => End <= Start;

    public static TimeRange Empty() => default;
}
