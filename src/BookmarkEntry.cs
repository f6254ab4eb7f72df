/*
 * One saved playback position with the span of its phrase and an optional note, turned into a
 * single list line.
 */
namespace PhraseLooper;

public sealed class BookmarkEntry
{
    public double TimeSeconds { get; set; }
    public double PhraseStartSeconds { get; set; }
    public double PhraseEndSeconds { get; set; }
    public string Note { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    public string ToDisplayText()
    {
        // Times 12.5, 11 and 14.25 give "12.50s (11.00s - 14.25s)"; a blank or whitespace-only
        // note is left off.
        string phrase = $"{TimeSeconds:F2}s ({PhraseStartSeconds:F2}s - {PhraseEndSeconds:F2}s)";
        if (string.IsNullOrWhiteSpace(Note))
            return phrase;

        return phrase + "  " + Note;
    }
}
