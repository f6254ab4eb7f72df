/*
 * Reads a subtitle file into a list of timed text entries, choosing the WebVTT reader when the
 * extension is ".vtt" in any letter case and the SRT reader otherwise. Both readers split the file
 * into blocks separated by blank lines, find the first line in each block containing "-->", and
 * parse the times on either side of it. A block is kept only when its start is zero or more and
 * its end is later than its start. Lines after the timing line become the entry text joined with
 * newlines, lines before it are dropped, and entries come back in file order, unsorted.
 */
using System.Globalization;
using System.Text;
using System.IO;

namespace PhraseLooper;

public static class SrtParser
{
    /// <summary>
    /// One cue: times in seconds from the start of the media, and its text lines joined by
    /// newlines.
    /// </summary>
    public sealed class Entry
    {
        public double Start;
        public double End;
        public string Text = "";
    }

    public static List<Entry> Parse(string path)
    {
        if (Path.GetExtension(path).ToLowerInvariant() == ".vtt") return ParseVtt(path);
        return ParseSrt(path);
    }

    /// <summary>
    /// Accepts only the fixed layout HH:MM:SS,mmm or HH:MM:SS.mmm and reads just its first 12
    /// characters, so anything after them is ignored. For example "00:01:02,500" gives 62.5. Any
    /// malformed input gives -1, which the callers treat as a rejected cue.
    /// </summary>
    private static double ParseTime(string time)
    {
        if (time.Length < 12) return -1;
        // && binds tighter than ||, so the third test fails only when position 8 is neither '.'
        // nor ','.
        if (time[2] != ':' || time[5] != ':' || time[8] != '.' && time[8] != ',') return -1;
        try
        {
            int h = int.Parse(time.Substring(0, 2), NumberStyles.Integer, CultureInfo.InvariantCulture);
            int m = int.Parse(time.Substring(3, 2), NumberStyles.Integer, CultureInfo.InvariantCulture);
            int s = int.Parse(time.Substring(6, 2), NumberStyles.Integer, CultureInfo.InvariantCulture);
            int ms = int.Parse(time.Substring(9, 3), NumberStyles.Integer, CultureInfo.InvariantCulture);
            return h * 3600 + m * 60 + s + ms / 1000.0;
        }
        catch
        {
            return -1;
        }
    }

    private static List<Entry> ParseSrt(string path)
    {
        var result = new List<Entry>();
        using var sr = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
        var block = new List<string>();

        // Turns the gathered block into an entry if it has a valid timing line, then always
        // empties the block so the next cue starts fresh.
        void FlushBlock()
        {
            if (block.Count == 0) return;
            int tline = -1;
            for (int i = 0; i < block.Count; i++)
                if (block[i].Contains("-->")) { tline = i; break; }
            if (tline < 0) { block.Clear(); return; }
            // RemoveEmptyEntries keeps a timing line that ends in "-->" from producing an empty
            // second part, so it has fewer than two parts and is skipped.
            string[] parts = block[tline].Split(new[] { "-->" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                double start = ParseTime(parts[0].Trim());
                double end = ParseTime(parts[1].Trim());
                if (start >= 0 && end > start)
                {
                    var sb = new StringBuilder();
                    for (int i = tline + 1; i < block.Count; i++)
                    {
                        if (sb.Length > 0) sb.AppendLine();
                        sb.Append(block[i]);
                    }
                    result.Add(new Entry { Start = start, End = end, Text = sb.ToString() });
                }
            }
            block.Clear();
        }

        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // A whitespace-only line also ends a cue, so text lines inside a cue can never be
            // blank.
            if (string.IsNullOrWhiteSpace(line))
                FlushBlock();
            else
                block.Add(line);
        }
        // Flushes the last cue when the file does not end with a blank line.
        FlushBlock();
        return result;
    }

    private static List<Entry> ParseVtt(string path)
    {
        var result = new List<Entry>();
        using var sr = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
        var block = new List<string>();

        void FlushBlock()
        {
            if (block.Count == 0) return;
            int tline = -1;
            for (int i = 0; i < block.Count; i++)
                if (block[i].Contains("-->")) { tline = i; break; }
            if (tline < 0) { block.Clear(); return; }
            string[] parts = block[tline].Split(new[] { "-->" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                double start = ParseVttTime(parts[0].Trim());
                double end = ParseVttTime(parts[1].Trim());
                if (start >= 0 && end > start)
                {
                    var sb = new StringBuilder();
                    for (int i = tline + 1; i < block.Count; i++)
                    {
                        if (sb.Length > 0) sb.AppendLine();
                        sb.Append(block[i]);
                    }
                    result.Add(new Entry { Start = start, End = end, Text = sb.ToString() });
                }
            }
            block.Clear();
        }

        bool headerSkipped = false;
        string? line;
        // Until the first blank line, lines starting with WEBVTT are dropped, and that first blank
        // line is consumed as the end of the header instead of flushing a block.
        while ((line = sr.ReadLine()) != null)
        {
            if (!headerSkipped)
            {
                if (line.Trim().StartsWith("WEBVTT", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.IsNullOrWhiteSpace(line))
                {
                    headerSkipped = true;
                    continue;
                }
            }
            if (string.IsNullOrWhiteSpace(line))
                FlushBlock();
            else
                block.Add(line);
        }
        FlushBlock();
        return result;
    }

    /// <summary>
    /// Accepts mm:ss.ttt (two parts) or hh:mm:ss.ttt (three or more, only the first three used);
    /// for example "01:02.500" gives 62.5. Anything after the first space, such as the cue settings
    /// in "01:02.500 align:start", is ignored. Fewer than two parts, or a part that is not a
    /// number, gives -1, which the callers treat as a rejected cue.
    /// </summary>
    private static double ParseVttTime(string time)
    {
        string[] parts = time.Trim().Split(' ', '\t')[0].Split(':');
        if (parts.Length < 2) return -1;
        int h = 0, m;
        double seconds;
        try
        {
            if (parts.Length == 2)
            {
                m = int.Parse(parts[0], CultureInfo.InvariantCulture);
                seconds = ParseSeconds(parts[1]);
            }
            else
            {
                h = int.Parse(parts[0], CultureInfo.InvariantCulture);
                m = int.Parse(parts[1], CultureInfo.InvariantCulture);
                seconds = ParseSeconds(parts[2]);
            }
        }
        catch
        {
            return -1;
        }
        return h * 3600 + m * 60 + seconds;
    }

    /// <summary>
    /// Pads the fraction to three digits and drops any further digits: "05.5" gives 5.5 and
    /// "05.12345" gives 5.123. Without a '.', the whole value is parsed as a double.
    /// </summary>
    private static double ParseSeconds(string value)
    {
        if (value.Contains('.'))
        {
            string[] split = value.Split('.');
            int wholeSeconds = int.Parse(split[0], CultureInfo.InvariantCulture);
            int milliseconds = int.Parse(split[1].PadRight(3, '0').Substring(0, 3), CultureInfo.InvariantCulture);
            return wholeSeconds + milliseconds / 1000.0;
        }
        return double.Parse(value, CultureInfo.InvariantCulture);
    }
}
