/*
 * The main window: joins the player, the waveform, phrases, subtitles, bookmarks and the licence.
 * Opening a file reads its bars from the cache or decodes them off the UI thread, detects phrases
 * and plays the video through LibVLC into the video panel. A timer moves the waveform cursor,
 * loops the current phrase and shows the subtitle cue at the playback time. Every setting change
 * is written to state.json at once, and again when the window closes.
 */
using LibVLCSharp.Shared;

namespace PhraseLooper;

/// <summary>
/// The main window and the owner of all shared state: _state is read once when the window is built
/// and written back by SaveState after every change, while _markers, _subtitles and _currentPath
/// describe the open file and are read by the timer, the waveform handlers and the bookmark and
/// licence commands.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// What File > Open offers and what Previous/Next step through.
    /// </summary>
    private static readonly string[] MediaExtensions =
        { ".mp4", ".mkv", ".avi", ".mov", ".webm", ".wmv", ".m4v", ".mp3", ".wav", ".m4a", ".flac", ".ogg" };

    private readonly AppState _state = AppStateStore.Load();
    private readonly LibVLC _libVLC;
    private readonly MediaPlayer _player;
    private readonly Panel _videoPanel = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    private readonly Label _subtitleLabel = new()
    {
        Dock = DockStyle.Bottom, Height = 56, TextAlign = ContentAlignment.MiddleCenter,
        BackColor = Color.FromArgb(20, 24, 34), ForeColor = Color.White, Font = new Font(FontFamily.GenericSansSerif, 13f)
    };
    private readonly WaveformControl _waveform = new() { Dock = DockStyle.Bottom, Height = 150, BorderStyle = BorderStyle.FixedSingle };
    private readonly ToolStripStatusLabel _statusLabel = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _licenseLabel = new();
    private readonly Button _playButton = new() { Text = "Play", Width = 70 };
    private readonly ModernSlider _volumeSlider = new() { Minimum = 0, Maximum = 100, Width = 110 };
    private readonly ModernSlider _speedSlider = new() { Minimum = 50, Maximum = 200, Width = 110 };
    // Tenths of a zoom step: 10–80 stands for ZoomLevel 1–8, so a Ctrl+wheel notch of 0.1 is one unit.
    private readonly ModernSlider _zoomSlider = new() { Minimum = 10, Maximum = 80, Width = 110 };
    /// <summary>
    /// The offset is in seconds, from -600 to 600 in steps of 0.1. The stored value is clamped into
    /// this range before it is assigned, because a NumericUpDown rejects a Value outside its
    /// limits.
    /// </summary>
    private readonly NumericUpDown _offsetBox = new() { Minimum = -600, Maximum = 600, DecimalPlaces = 1, Increment = 0.1m, Width = 60 };
    private readonly ToolStripMenuItem _showSubtitlesItem = new("Show Subtitles") { CheckOnClick = true };
    /// <summary>
    /// The timer ticks every 50 ms, about 20 times a second. It starts once a file begins playing
    /// and stops when the window closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    /// <summary>
    /// Manual markers are cleared and detected phrases are recomputed each time a file opens, so
    /// markers are never carried from one file to the next.
    /// </summary>
    private readonly PhraseMarkers _markers = new();
    /// <summary>
    /// Subtitles are not cleared when another media file opens; they stay until a different
    /// subtitle file is read successfully.
    /// </summary>
    private List<SrtParser.Entry> _subtitles = new();
    /// <summary>
    /// This stays null until a file has opened successfully, and the commands that need a file
    /// return early while it is null.
    /// </summary>
    private string? _currentPath;

    public MainForm()
    {
        Text = "PhraseLooper";
        Width = 1000;
        Height = 720;

        // LibVLCSharp needs Core.Initialize to load the native library before any LibVLC object is
        // created.
        Core.Initialize();
        _libVLC = new LibVLC();
        // The Playing handler below can run off the UI thread, so BeginInvoke moves
        // ApplyPlayerSettings back onto it.
        _player = new MediaPlayer(_libVLC);
        // Volume and rate only take hold once playback runs, so they are applied again then.
        _player.Playing += (_, _) => BeginInvoke(new Action(ApplyPlayerSettings));

        // WinForms docks the last-added control first. The menu therefore takes the top edge, the
        // status strip the bottom, and the control bar, waveform and subtitle label stack above
        // the status strip, while the video panel fills what is left.
        Controls.Add(_videoPanel);
        Controls.Add(_subtitleLabel);
        Controls.Add(_waveform);
        Controls.Add(BuildControlBar());
        Controls.Add(new StatusStrip { Items = { _statusLabel, _licenseLabel } });
        Controls.Add(BuildMenu());

        // A click on the waveform seeks there and makes the phrase under that time the one that
        // loops.
        _waveform.SeekRequested += (_, seconds) =>
        {
            Seek(seconds);
            _waveform.CurrentPhrase = _waveform.FindPhraseAt(seconds);
        };
        // A zoom change made on the waveform is copied into the slider. The slider's ValueChanged
        // handler then stores the zoom and saves it.
        _waveform.ZoomLevelChanged += (_, zoom) => _zoomSlider.Value = (int)Math.Round(zoom * 10);
        _waveform.ManualMarkerCreateRequested += (_, e) => { _markers.Add(e.MarkerType, e.Seconds); ShowPhrases(); };
        _waveform.ManualMarkerDeleteRequested += (_, e) => { _markers.Delete(e.MarkerType, e.Seconds); ShowPhrases(); };
        // When a dragged boundary was an end of the looping phrase, that end moves with it within
        // the 0.02 s tolerance. This keeps the phrase matching an entry in ShowPhrases, which
        // would otherwise clear it.
        _waveform.ManualMarkerMoved += (_, e) =>
        {
            _markers.Move(e.FromSeconds, e.ToSeconds);
            var current = _waveform.CurrentPhrase;
            if (!current.IsEmpty())
                _waveform.CurrentPhrase = new TimeRange(PhraseMarkers.Shift(current.Start, e.FromSeconds, e.ToSeconds), PhraseMarkers.Shift(current.End, e.FromSeconds, e.ToSeconds));
            ShowPhrases();
        };

        // The stored values are put into the controls before the ValueChanged handlers are
        // attached, so restoring them neither saves the state nor touches the player. For example,
        // a speed of 1.25 sets the slider to 125.
        _volumeSlider.Value = (int)Math.Round(_state.VolumePercent);
        _speedSlider.Value = (int)Math.Round(_state.PlaybackSpeed * 100);
        _zoomSlider.Value = (int)Math.Round(_state.ZoomLevel * 10);
        _waveform.ZoomLevel = _state.ZoomLevel;
        _offsetBox.Value = Math.Clamp((decimal)_state.SubsOffsetSeconds, _offsetBox.Minimum, _offsetBox.Maximum);
        _showSubtitlesItem.Checked = _subtitleLabel.Visible = _state.SubtitlePanelEnabled;
        _volumeSlider.ValueChanged += (_, _) => { _state.VolumePercent = _volumeSlider.Value; ApplyPlayerSettings(); SaveState(); };
        _speedSlider.ValueChanged += (_, _) => { _state.PlaybackSpeed = _speedSlider.Value / 100.0; ApplyPlayerSettings(); SaveState(); };
        // A zoom slider value of 25 becomes ZoomLevel 2.5, for both the waveform and the stored
        // state.
        _zoomSlider.ValueChanged += (_, _) => { _state.ZoomLevel = _waveform.ZoomLevel = _zoomSlider.Value / 10.0; SaveState(); };
        _offsetBox.ValueChanged += (_, _) => { _state.SubsOffsetSeconds = (double)_offsetBox.Value; SaveState(); };
        _showSubtitlesItem.CheckedChanged += (_, _) => { _subtitleLabel.Visible = _state.SubtitlePanelEnabled = _showSubtitlesItem.Checked; SaveState(); };

        _timer.Tick += (_, _) => OnTimerTick();
        UpdateLicenseLabel();
        // The last video opens before its subtitles are read, and the licence is checked last.
        // File.Exists returns false for a null path, so any path that was never set is skipped.
        Shown += async (_, _) =>
        {
            if (File.Exists(_state.LastVideoPath))
                await OpenMediaAsync(_state.LastVideoPath!);
            if (File.Exists(_state.LastSubtitlePath))
                OpenSubtitles(_state.LastSubtitlePath!);
            await ValidateLicenseAtStartAsync();
        };
        // The timer stops first so that no tick touches the player after it has stopped, and the
        // state is saved before playback ends.
        FormClosing += (_, _) =>
        {
            _timer.Stop();
            SaveState();
            _player.Stop();
        };
    }

    private MenuStrip BuildMenu()
    {
        var file = new ToolStripMenuItem("File");
        file.DropDownItems.Add("Open...", null, (_, _) => ChooseMedia());
        file.DropDownItems.Add("Open Subtitles...", null, (_, _) => ChooseSubtitles());
        file.DropDownItems.Add(_showSubtitlesItem);
        file.DropDownItems.Add("Exit", null, (_, _) => Close());
        var bookmarks = new ToolStripMenuItem("Bookmarks");
        // Ctrl+B adds a bookmark without opening the menu.
        bookmarks.DropDownItems.Add(new ToolStripMenuItem("Add Bookmark", null, (_, _) => AddBookmark()) { ShortcutKeys = Keys.Control | Keys.B });
        bookmarks.DropDownItems.Add("Bookmarks...", null, (_, _) => ShowBookmarks());
        var license = new ToolStripMenuItem("Licence");
        license.DropDownItems.Add("Activate...", null, async (_, _) => await ActivateFromDialogAsync());
        license.DropDownItems.Add("Deactivate", null, async (_, _) => await DeactivateFromMenuAsync());
        var menu = new MenuStrip();
        menu.Items.AddRange(new ToolStripItem[] { file, bookmarks, license });
        MainMenuStrip = menu;
        return menu;
    }

    private Control BuildControlBar()
    {
        var bar = new GradientPanel { Dock = DockStyle.Bottom, Height = 44, BorderTopColor = Color.FromArgb(60, 70, 90) };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(6, 8, 6, 0) };
        var previous = new Button { Text = "Previous", Width = 80 };
        var next = new Button { Text = "Next", Width = 80 };
        _playButton.Click += (_, _) => TogglePlay();
        previous.Click += async (_, _) => await OpenNeighbourAsync(-1);
        next.Click += async (_, _) => await OpenNeighbourAsync(1);
        flow.Controls.AddRange(new Control[]
        {
            previous, _playButton, next,
            BarLabel("Volume"), _volumeSlider, BarLabel("Speed"), _speedSlider,
            BarLabel("Zoom"), _zoomSlider, BarLabel("Subs offset (s)"), _offsetBox
        });
        foreach (var button in new[] { previous, _playButton, next })
            button.BackColor = Color.Gainsboro;
        bar.Controls.Add(flow);
        return bar;
    }

    private static Label BarLabel(string text)
        => new() { Text = text, AutoSize = true, ForeColor = Color.Gainsboro, Padding = new Padding(6, 5, 0, 0) };

    /// <summary>
    /// A failed save is shown in the status bar rather than thrown, because the event handlers that
    /// call this method do not catch exceptions.
    /// </summary>
    private void SaveState()
    {
        try
        {
            AppStateStore.Save(_state);
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Settings not saved: " + ex.Message;
        }
    }

    /// <summary>
    /// The player reports its time in milliseconds; 1500 becomes 1.5 s.
    /// </summary>
    private double PositionSeconds => _player.Time / 1000.0;

    /// <summary>
    /// The time is truncated to whole milliseconds: 2.3456 s seeks to 2345 ms.
    /// </summary>
    private void Seek(double seconds) => _player.Time = (long)(seconds * 1000);

    /// <summary>
    /// The volume is truncated to an integer, so 72.6 % plays at 72.
    /// </summary>
    private void ApplyPlayerSettings()
    {
        _player.Volume = (int)_state.VolumePercent;
        _player.SetRate((float)_state.PlaybackSpeed);
    }

    private void TogglePlay()
    {
        if (_currentPath == null)
            return;
        // The state is read before toggling, so the button then names the action now available: it
        // shows "Play" after a pause.
        bool playing = _player.IsPlaying;
        if (playing)
            _player.Pause();
        else
            _player.Play();
        _playButton.Text = playing ? "Play" : "Pause";
    }

    /// <summary>
    /// Loops the current phrase: playback that reaches its end jumps back to its start.
    /// </summary>
    private void OnTimerTick()
    {
        double t = PositionSeconds;
        var phrase = _waveform.CurrentPhrase;
        // The loop fires when playback passes the phrase end or reaches the end of the file. For
        // example, with the phrase 3–5 s and t at 5.02 s, playback jumps to 3 s. With no phrase
        // selected, playback simply runs on.
        if (!phrase.IsEmpty() && (t >= phrase.End || _player.State == VLCState.Ended))
        {
            // A player that has reached the end is stopped and started again before the seek.
            if (_player.State == VLCState.Ended)
                _player.Stop();
            if (!_player.IsPlaying)
                _player.Play();
            Seek(phrase.Start);
            // Using the phrase start instead of the stale position keeps the cursor and the
            // subtitle in step with the jump on this same tick.
            t = phrase.Start;
        }
        _waveform.CurrentPositionSeconds = t;
        _waveform.EnsureVisible(t);
        string text = CueTextAt(_subtitles, t, _state.SubsOffsetSeconds);
        // The label is assigned only when the text changes, so it is not redrawn every 50 ms.
        if (_subtitleLabel.Text != text)
            _subtitleLabel.Text = text;
    }

    private void ChooseMedia()
    {
        // The filter becomes "Media files|*.mp4;*.mkv;…" followed by an "All files" entry.
        using var dialog = new OpenFileDialog
        {
            Filter = "Media files|" + string.Join(";", MediaExtensions.Select(e => "*" + e)) + "|All files|*.*"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _ = OpenMediaAsync(dialog.FileName);
    }

    /// <summary>
    /// The bars come from the cache when it still matches the file, else from decoding, which is
    /// then cached; for example a second open of the same unchanged file decodes nothing.
    /// </summary>
    internal static AudioAnalysis LoadAnalysis(string path, IProgress<double>? progress)
    {
        // This runs on a worker thread when it is called from OpenMediaAsync, so the file is
        // decoded without blocking the window.
        string cachePath = AppStateStore.GetCachePathForVideo(path);
        var analysis = AudioAnalysis.LoadCache(cachePath, path);
        if (analysis != null)
            return analysis;
        analysis = AudioAnalysis.Create(path, progress);
        analysis.SaveCache(cachePath, path);
        return analysis;
    }

    private async Task OpenMediaAsync(string path)
    {
        AudioAnalysis analysis;
        try
        {
            _statusLabel.Text = "Analysing audio...";
            // The Progress object is created on the UI thread, so its callback updates the label
            // there. A progress of 0.42 shows as 42 percent.
            var progress = new Progress<double>(p => _statusLabel.Text = $"Analysing audio... {p:P0}");
            analysis = await Task.Run(() => LoadAnalysis(path, progress));
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Could not open " + Path.GetFileName(path);
            MessageBox.Show(this, ex.Message, "Cannot open file", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Nothing about the current file changes until the analysis succeeds, so a failed open
        // leaves the previous file loaded and playing.
        _currentPath = path;
        _waveform.Bars = analysis.Bars;
        _waveform.DurationSeconds = analysis.Duration.TotalSeconds;
        _waveform.CurrentPhrase = TimeRange.Empty();
        _markers.AMarkers.Clear();
        _markers.BMarkers.Clear();
        // Phrases are detected again on every open using the current phrase settings in the state.
        _markers.Detected = PhraseDetector.Detect(analysis.Bars, _state);
        ShowPhrases();
        _state.LastVideoPath = path;
        SaveState();

        // The player draws into the panel's X window on Unix and into its Windows handle
        // elsewhere, and it must be attached before Play.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            _player.XWindow = (uint)_videoPanel.Handle.ToInt64();
        else
            _player.Hwnd = _videoPanel.Handle;
        using (var media = new Media(_libVLC, path, FromType.FromPath))
            _player.Play(media);
        _playButton.Text = "Pause";
        _timer.Start();
        Text = "PhraseLooper - " + Path.GetFileName(path);
        // The duration is formatted as hours:minutes:seconds, for example 01:02:03.
        _statusLabel.Text = $"{Path.GetFileName(path)}: {analysis.Duration:hh\\:mm\\:ss}, {_markers.Detected.Count} phrases";
    }

    private void ShowPhrases()
    {
        // Only the unpaired markers are kept from Pair here, because AllPhrases already includes
        // the paired phrases.
        var (_, unpairedA, unpairedB) = _markers.Pair();
        var phrases = _markers.AllPhrases();
        var current = _waveform.CurrentPhrase;
        // A phrase that a delete broke apart stops looping.
        if (!phrases.Any(p => Math.Abs(p.Start - current.Start) < 0.02 && Math.Abs(p.End - current.End) < 0.02))
            _waveform.CurrentPhrase = TimeRange.Empty();
        _waveform.Phrases = phrases;
        _waveform.UnpairedAMarkers = unpairedA;
        _waveform.UnpairedBMarkers = unpairedB;
    }

    /// <summary>
    /// The media file before (step -1) or after (step 1) the given one in its folder, in natural
    /// order: clip1, clip2, clip10. Null at either end.
    /// </summary>
    internal static string? NeighbourFile(string path, int step)
    {
        // Both the listing and the lookup use full paths so that the file can be found in the
        // list. If the file's extension is not listed, or the file is missing, IndexOf gives -1
        // and the result is null. For example, in [a, b, c], b with step 1 gives c, and c with
        // step 1 gives null.
        var files = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(path))!)
            .Where(f => MediaExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, NaturalFileNameComparer.Instance)
            .ToList();
        int current = files.IndexOf(Path.GetFullPath(path));
        int index = current + step;
        return current >= 0 && index >= 0 && index < files.Count ? files[index] : null;
    }

    private async Task OpenNeighbourAsync(int step)
    {
        if (_currentPath != null && NeighbourFile(_currentPath, step) is string neighbour)
            await OpenMediaAsync(neighbour);
    }

    private void ChooseSubtitles()
    {
        using var dialog = new OpenFileDialog { Filter = "Subtitles|*.srt;*.vtt|All files|*.*" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            OpenSubtitles(dialog.FileName);
    }

    private void OpenSubtitles(string path)
    {
        try
        {
            // The cue list is replaced only when parsing succeeds; on failure the earlier
            // subtitles stay in use.
            _subtitles = SrtParser.Parse(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Cannot read subtitles", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _state.LastSubtitlePath = path;
        SaveState();
        _statusLabel.Text = $"{Path.GetFileName(path)}: {_subtitles.Count} cues";
    }

    /// <summary>
    /// The text of the cue showing at the time, each cue shifted by the offset: a 2.0–4.0 s cue
    /// with an offset of 0.5 s shows from 2.5 s until 4.5 s. Empty between cues.
    /// </summary>
    internal static string CueTextAt(List<SrtParser.Entry> cues, double seconds, double offsetSeconds)
        => cues.FirstOrDefault(c => seconds >= c.Start + offsetSeconds && seconds < c.End + offsetSeconds)?.Text ?? "";

    /// <summary>
    /// A missing list is created and stored before it is returned, so entries added by the caller
    /// end up in the state. Lists are keyed by the exact path string.
    /// </summary>
    internal static List<BookmarkEntry> BookmarksFor(AppState state, string videoPath)
    {
        if (!state.BookmarksByVideo.TryGetValue(videoPath, out var list))
            state.BookmarksByVideo[videoPath] = list = new List<BookmarkEntry>();
        return list;
    }

    private void AddBookmark()
    {
        if (_currentPath == null)
        {
            MessageBox.Show(this, "Open a video first.", "Bookmarks");
            return;
        }
        double t = PositionSeconds;
        // The bookmark takes the looping phrase, or otherwise the phrase under the position. With
        // no phrase at all, it records a zero-length range at t.
        var phrase = _waveform.CurrentPhrase.IsEmpty() ? _waveform.FindPhraseAt(t) : _waveform.CurrentPhrase;
        BookmarksFor(_state, _currentPath).Add(new BookmarkEntry
        {
            TimeSeconds = t,
            PhraseStartSeconds = phrase.IsEmpty() ? t : phrase.Start,
            PhraseEndSeconds = phrase.IsEmpty() ? t : phrase.End,
            Note = _subtitleLabel.Visible ? _subtitleLabel.Text : CueTextAt(_subtitles, t, _state.SubsOffsetSeconds)
        });
        SaveState();
        _statusLabel.Text = $"Bookmark added at {t:F2}s";
    }

    private void ShowBookmarks()
    {
        if (_currentPath == null)
        {
            MessageBox.Show(this, "Open a video first.", "Bookmarks");
            return;
        }
        using var dialog = new BookmarkListForm(BookmarksFor(_state, _currentPath));
        var result = dialog.ShowDialog(this);
        // The state is saved only when the dialog reports deletions.
        if (dialog.Deleted)
            SaveState();
        if (result == DialogResult.OK && dialog.SelectedBookmark is BookmarkEntry bookmark)
        {
            Seek(bookmark.TimeSeconds);
            // Choosing a bookmark also makes its phrase the one that loops.
            _waveform.CurrentPhrase = new TimeRange(bookmark.PhraseStartSeconds, bookmark.PhraseEndSeconds);
        }
    }

    /// <summary>
    /// Activates the key with the server named in the state; only a success is stored.
    /// </summary>
    internal static async Task<LicenseApiResult<ActivateResponse>> ActivateAsync(AppState state, string key)
    {
        string fingerprint = LicenseClient.GetDeviceFingerprint();
        var result = await new LicenseClient(state.ServerUrl).ActivateAsync(key, fingerprint);
        // The key and token are stored only on success. This method does not save them;
        // ShowLicenseOutcome saves the state afterwards.
        if (result.Success && result.Value is ActivateResponse response)
        {
            state.LicenseKey = key;
            StoreLicense(state, response.token, response.license_type, response.expires_at, fingerprint);
        }
        return result;
    }

    private static void StoreLicense(AppState state, string token, string type, DateTime? expiresAtUtc, string fingerprint)
    {
        state.LicenseToken = token;
        state.LicenseType = type;
        state.LicenseExpiresAtUtc = expiresAtUtc;
        // The time of the last successful server answer is recorded in UTC.
        state.LastValidatedUtc = DateTime.UtcNow;
        state.DeviceFingerprint = fingerprint;
    }

    private async Task ActivateFromDialogAsync()
    {
        string? key = PromptForKey();
        // Null means the dialog was cancelled. A blank key is refused before any request is sent,
        // and surrounding spaces are trimmed from the key.
        if (key == null)
            return;
        if (string.IsNullOrWhiteSpace(key))
        {
            MessageBox.Show(this, "Enter a licence key.", "Activate");
            return;
        }
        _statusLabel.Text = "Activating...";
        var result = await ActivateAsync(_state, key.Trim());
        ShowLicenseOutcome("Activation", result.Success, result.Message, result.StatusCode);
    }

    private async Task ValidateLicenseAtStartAsync()
    {
        // Without a stored token there is nothing to validate, so no request is made.
        if (string.IsNullOrEmpty(_state.LicenseToken))
            return;
        string fingerprint = LicenseClient.GetDeviceFingerprint();
        var result = await new LicenseClient(_state.ServerUrl).ValidateAsync(_state.LicenseToken!, fingerprint);
        if (result.Success && result.Value is ValidateResponse response)
        {
            StoreLicense(_state, response.token, response.license_type, response.expires_at, fingerprint);
            SaveState();
            UpdateLicenseLabel();
        }
        else
        {
            // A failed validation only reports the failure; the stored token and licence details
            // are left as they were.
            _statusLabel.Text = $"Licence validation failed (status {result.StatusCode}): {result.Message}";
        }
    }

    private async Task DeactivateFromMenuAsync()
    {
        if (string.IsNullOrEmpty(_state.LicenseToken))
        {
            MessageBox.Show(this, "There is no licence to deactivate.", "Deactivate");
            return;
        }
        var result = await new LicenseClient(_state.ServerUrl).DeactivateAsync(_state.LicenseToken!, LicenseClient.GetDeviceFingerprint());
        if (result.Success)
        {
            // A successful deactivation clears the token, type and expiry, but keeps the key and
            // fingerprint.
            _state.LicenseToken = _state.LicenseType = null;
            _state.LicenseExpiresAtUtc = null;
        }
        ShowLicenseOutcome("Deactivation", result.Success, result.Message, result.StatusCode);
    }

    private void ShowLicenseOutcome(string action, bool success, string message, int statusCode)
    {
        // Only a success changes the state, so only a success is saved; the label is refreshed in
        // both cases.
        if (success)
            SaveState();
        UpdateLicenseLabel();
        _statusLabel.Text = success ? action + " succeeded." : $"{action} failed (status {statusCode}).";
        if (!success)
            MessageBox.Show(this, $"{action} failed (status {statusCode}):\n{message}", "Licence", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void UpdateLicenseLabel()
    {
        // A stored token shows its licence type, followed by the expiry date in year-month-day
        // form when one is known.
        _licenseLabel.Text = string.IsNullOrEmpty(_state.LicenseToken)
            ? "Unlicensed"
            : $"Licence: {_state.LicenseType}" + (_state.LicenseExpiresAtUtc is DateTime expires ? $" until {expires:yyyy-MM-dd}" : "");
    }

    /// <summary>
    /// Null when the dialog is cancelled.
    /// </summary>
    private string? PromptForKey()
    {
        using var dialog = new Form { Text = "Activate", Width = 400, Height = 140, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent };
        var box = new TextBox { Left = 12, Top = 12, Width = 360 };
        var ok = new Button { Text = "Activate", Left = 212, Top = 48, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 297, Top = 48, DialogResult = DialogResult.Cancel };
        dialog.Controls.AddRange(new Control[] { box, ok, cancel });
        // Enter presses Activate and Escape presses Cancel. Closing the dialog any other way also
        // returns null.
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        return dialog.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }
}
