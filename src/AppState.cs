/*
 * Keeps the user's settings, licence fields and per-video bookmarks in one object that is saved as
 * JSON under the roaming application-data folder, and maps each media path to a cache file name.
 * Load falls back to a fresh default state when the file is missing, unreadable or malformed, so
 * callers always receive an object. Save rewrites the whole file. The directory getters create
 * their folder on every call, so any path they return is ready to write to.
 */
using System.Text.Json;

namespace PhraseLooper;

public sealed class AppState
{
    public string? LastVideoPath { get; set; }
    public string? LastSubtitlePath { get; set; }
    public double ZoomLevel { get; set; } = 1.0;
    public double VolumePercent { get; set; } = 100.0;
    public double PlaybackSpeed { get; set; } = 1.0;
    public bool SubtitlePanelEnabled { get; set; } = true;
    public double SubsOffsetSeconds { get; set; } = 0.0;
    public double WeightOfMaxLengthPhrase { get; set; } = 0.5;
    public double MinPhraseLength { get; set; } = 1.5;
    public double MaxPhraseLength { get; set; } = 7.0;
    public double PrimaryScoreWeight { get; set; } = 0.4;
    public double SecondaryScoreWeight { get; set; } = 0.2;
    public double ScoreThreshold { get; set; } = 0.05;
    public double BoundaryPenalty { get; set; } = 0.15;

    public string? LicenseKey { get; set; }
    public string? LicenseToken { get; set; }
    public string? LicenseType { get; set; }
    public DateTime? LicenseExpiresAtUtc { get; set; }
    public DateTime? LastValidatedUtc { get; set; }
    public string? DeviceFingerprint { get; set; }
    public string ServerUrl { get; set; } = "https://license.example";
    /// <summary>
    /// Keys are video path strings compared case-sensitively by the default comparer, so the same
    /// file reached through a differently cased path gets its own list.
    /// </summary>
    public Dictionary<string, List<BookmarkEntry>> BookmarksByVideo { get; set; } = new();
}

public static class AppStateStore
{
    private const string AppFolderName = "PhraseLooper";
    private const string StateFileName = "state.json";
    private const string CacheFolderName = "cache";

    public static string GetAppDataDir()
    {
        // Gives the PhraseLooper folder under ApplicationData; CreateDirectory does nothing when
        // the folder exists.
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) ?? Environment.CurrentDirectory,
            AppFolderName);

        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string GetCacheDir()
    {
        string dir = Path.Combine(GetAppDataDir(), CacheFolderName);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string GetStatePath()
        => Path.Combine(GetAppDataDir(), StateFileName);

    public static AppState Load()
    {
        string path = GetStatePath();
        if (!File.Exists(path))
            return new AppState();

        try
        {
            string json = File.ReadAllText(path);
            // A JSON literal null deserializes to null, hence the fallback; any read or parse
            // failure also yields defaults rather than an exception.
            return JsonSerializer.Deserialize<AppState>(json) ?? new AppState();
        }
        catch
        {
            return new AppState();
        }
    }

    public static void Save(AppState state)
    {
        string json = JsonSerializer.Serialize(state, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        // Any I/O exception here propagates to the caller.
        File.WriteAllText(GetStatePath(), json, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// The same path string always maps to the same .bars file, while another spelling of the same
    /// file maps to a different one.
    /// </summary>
    public static string GetCachePathForVideo(string videoPath)
    {
        string hash = HashPath(videoPath);
        return Path.Combine(GetCacheDir(), hash + ".bars");
    }

    /// <summary>
    /// The SHA-1 of the path's UTF-8 bytes is rendered as 40 lowercase hex characters (20 bytes ×
    /// 2) and used only as a file name.
    /// </summary>
    private static string HashPath(string path)
    {
        using var sha1 = System.Security.Cryptography.SHA1.Create();
        byte[] bytes = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path));
        var sb = new System.Text.StringBuilder(bytes.Length * 2);
        foreach (byte b in bytes)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
