/*
 * SrtParser's SRT and WebVTT rules, and the cue MainForm shows at a time with the offset.
 */
namespace PhraseLooper.Tests;

public class SubtitleTests
{
    [Fact]
    public void TheCueShowsAtItsTimeShiftedByTheOffset()
    {
        var cues = new List<SrtParser.Entry> { new() { Start = 2, End = 4, Text = "one" }, new() { Start = 5, End = 6, Text = "two" } };
        // The cue is looked up at time minus offset: 2.2 - 0.5 = 1.7 is before "one", 4.2 - 0.5 =
        // 3.7 is inside it, 4.6 - 0.5 = 4.1 is past its end, and 4.6 + 0.5 = 5.1 falls in "two". A
        // positive offset delays the cues, and no cue gives an empty string.
        Assert.Equal("", MainForm.CueTextAt(cues, 2.2, 0.5));
        Assert.Equal("one", MainForm.CueTextAt(cues, 4.2, 0.5));
        Assert.Equal("", MainForm.CueTextAt(cues, 4.6, 0.5));
        Assert.Equal("two", MainForm.CueTextAt(cues, 4.6, -0.5));
    }

    [Fact]
    public void SrtKeepsValidCuesInFileOrder()
    {
        string path = Path.Combine(TestFiles.NewFolder(), "subs.srt");
        // Cue 2 ends before it starts, 3 has no timing line and 4 has a one-digit seconds field,
        // so all three are dropped; cue 5 shows a dot is accepted for the milliseconds and text
        // after the end time is ignored.
        File.WriteAllText(path, string.Join("\n",
            "1", "00:00:05,000 --> 00:00:06,500", "first line", "second line", "",
            "2", "00:00:04,000 --> 00:00:03,000", "ends before it starts", "",
            "3", "no timing line", "",
            "4", "00:00:1,000 --> 00:00:02,000", "malformed", "",
            "5", "00:00:01.000 --> 00:00:02.250 position:10%", "dot and trailing text"));

        var cues = SrtParser.Parse(path);
        // Lines of one cue are joined with Environment.NewLine, and cues stay in file order even
        // though 5.0 comes before 1.0.
        Assert.Equal(new[] { (5.0, 6.5, "first line" + Environment.NewLine + "second line"), (1.0, 2.25, "dot and trailing text") },
            cues.Select(c => (c.Start, c.End, c.Text)));
    }

    [Fact]
    public void VttSkipsItsHeaderAndReadsBothTimeForms()
    {
        string path = Path.Combine(TestFiles.NewFolder(), "subs.VTT");
        // The WEBVTT header and the "intro" identifier line must not become cues; "01:02.5" is
        // minutes and seconds with one fraction digit, which gives 62.5.
        File.WriteAllText(path, string.Join("\n",
            "WEBVTT", "",
            "intro", "01:02.5 --> 01:04.000", "short form", "",
            "00:00:10.000 --> 00:00:09.000", "ends before it starts", "",
            "0x:11.000 --> 00:12.000", "not a number", "",
            "00:13.000 --> 00:14.500 align:start line:0", "cue settings", "",
            "01:00:00.000 --> 01:00:01.12345", "long form"));

        // The last end has five fraction digits, so it is compared after rounding to three places,
        // which gives 3601.123.
        Assert.Equal(new[] { (62.5, 64.0, "short form"), (13.0, 14.5, "cue settings"), (3600.0, 3601.123, "long form") },
            SrtParser.Parse(path).Select(c => (c.Start, Math.Round(c.End, 3), c.Text)));
    }
}
