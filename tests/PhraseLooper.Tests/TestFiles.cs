/*
 * Shared test set-up: points the application-data folder at a fresh temporary folder, so that no
 * test reads or writes the user's own state.json or cache, and gives each test its own folder.
 */
namespace PhraseLooper.Tests;

internal static class TestFiles
{
    static TestFiles()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
    }

    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "phraselooper-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Makes a media file with ffmpeg from a lavfi graph, for example "sine=frequency=440:duration=2".
    /// </summary>
    public static string MakeMedia(string folder, string name, string graph)
    {
        string path = Path.Combine(folder, name);
        var psi = new System.Diagnostics.ProcessStartInfo("ffmpeg", $"-nostdin -v error -y -f lavfi -i \"{graph}\" \"{path}\"") { UseShellExecute = false };
        using var ffmpeg = System.Diagnostics.Process.Start(psi)!;
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }
}
