/*
 * Opening media (the bars and their cache, as MainForm loads them), the settings that persist,
 * and Previous/Next through the folder in natural order.
 */
namespace PhraseLooper.Tests;

public class MediaTests
{
    [Fact]
    public void OpeningAnalysesTheAudioThenReadsTheCache()
    {
        string dir = TestFiles.NewFolder();
        // Two seconds of tone, then two of silence: 160 bars, loud then quiet.
        string clip = TestFiles.MakeMedia(dir, "tone.mp4", "sine=frequency=440:duration=2,apad=whole_dur=4");

        // Four seconds of audio giving about 160 bars means about 40 bars a second.
        var first = MainForm.LoadAnalysis(clip, null);
        // A couple of bars of slack allow for the encoded clip being slightly longer or shorter
        // than four seconds.
        Assert.InRange(first.Bars.Length, 158, 162);
        // Bars 0 to 69 lie inside the tone and bars 90 to 149 inside the silence; the bars around
        // the change at bar 80 are left out because they may mix both.
        Assert.True(first.Bars.Take(70).Average() > 500);
        Assert.True(first.Bars.Skip(90).Take(60).Max() < 50);

        // The first load must have written the cache at the path derived from the video's path.
        string cachePath = AppStateStore.GetCachePathForVideo(clip);
        Assert.True(File.Exists(cachePath));
        Assert.Equal(first.Bars, MainForm.LoadAnalysis(clip, null).Bars);

        // A changed source no longer matches its cache.
        File.SetLastWriteTimeUtc(clip, DateTime.UtcNow.AddMinutes(-5));
        // Only the write time changed, not the content, so the cache check must compare the
        // source's timestamp.
        Assert.Null(AudioAnalysis.LoadCache(cachePath, clip));
        // A cache read back under another source's path is refused too.
        Assert.Null(AudioAnalysis.LoadCache(cachePath, clip + ".copy"));
    }

    [Fact]
    public void AFileWithoutAudioFailsToOpen()
    {
        // A text file with a media extension gets past the extension and fails in decoding, which
        // surfaces as InvalidDataException.
        string notes = Path.Combine(TestFiles.NewFolder(), "notes.mp4");
        File.WriteAllText(notes, "not media");
        Assert.Throws<InvalidDataException>(() => MainForm.LoadAnalysis(notes, null));
    }

    [Fact]
    public void SettingsAndBookmarksAreSavedAndLoadedBack()
    {
        // The call is for its side effect: touching TestFiles runs its static constructor, which
        // points XDG_CONFIG_HOME at a fresh folder before AppStateStore is used.
        TestFiles.NewFolder();
        var state = new AppState { VolumePercent = 35, PlaybackSpeed = 0.75, ZoomLevel = 3.5, SubtitlePanelEnabled = false, SubsOffsetSeconds = -0.5 };
        MainForm.BookmarksFor(state, "/videos/a.mp4").Add(new BookmarkEntry { TimeSeconds = 12.5, Note = "hello" });
        AppStateStore.Save(state);

        var loaded = AppStateStore.Load();
        Assert.Equal((35.0, 0.75, 3.5, false, -0.5), (loaded.VolumePercent, loaded.PlaybackSpeed, loaded.ZoomLevel, loaded.SubtitlePanelEnabled, loaded.SubsOffsetSeconds));
        Assert.Equal("hello", Assert.Single(MainForm.BookmarksFor(loaded, "/videos/a.mp4")).Note);
        Assert.Empty(MainForm.BookmarksFor(loaded, "/videos/b.mp4"));

        // A state file that is not valid JSON makes Load fall back to defaults, where volume is
        // 100.
        File.WriteAllText(AppStateStore.GetStatePath(), "{ not json");
        Assert.Equal(100.0, AppStateStore.Load().VolumePercent);
    }

    [Fact]
    public void NextAndPreviousFollowNaturalOrder()
    {
        string dir = TestFiles.NewFolder();
        // The names mix case and digits, and notes.txt is not media.
        foreach (string name in new[] { "clip10.mp4", "clip2.mp4", "Clip1.mp4", "notes.txt" })
            File.WriteAllText(Path.Combine(dir, name), "");
        string clip1 = Path.Combine(dir, "Clip1.mp4");

        // Natural order compares the digits as numbers and ignores case, giving Clip1, clip2,
        // clip10, where plain ordinal order would put clip10 before clip2.
        string? second = MainForm.NeighbourFile(clip1, 1);
        Assert.Equal(Path.Combine(dir, "clip2.mp4"), second);
        Assert.Equal(Path.Combine(dir, "clip10.mp4"), MainForm.NeighbourFile(second!, 1));
        // Null at the last clip shows notes.txt is skipped, since it sorts after clip10, and that
        // there is no wrap-around.
        Assert.Null(MainForm.NeighbourFile(Path.Combine(dir, "clip10.mp4"), 1));
        Assert.Null(MainForm.NeighbourFile(clip1, -1));
    }
}
