/*
 * Draws an audio waveform over a window of time that can be zoomed and scrolled, shades phrase
 * regions, draws A and B boundary markers and a play cursor, and turns mouse actions into events.
 * Each paint clamps the view, draws the bars, fills then outlines phrases, and rebuilds the list
 * of marker labels that the mouse handlers hit-test, so hits always refer to the last paint. A
 * left press on a label becomes a marker drag only after 100 ms; during it the dragged time is
 * drawn in place of the original and reported on release. The control does not change the marker
 * or phrase lists itself; right-click menus raise create and delete requests for the host to
 * apply.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace PhraseLooper;

/// <summary>
/// A markers get their label at the top right of the line, B markers at the bottom left.
/// </summary>
public enum ManualMarkerType
{
    A,
    B
}

/// <summary>
/// Carries the marker kind and a time in seconds; used both for "set here" requests and for
/// deleting the marker whose label was clicked.
/// </summary>
public sealed class ManualMarkerEventArgs : EventArgs
{
    public ManualMarkerType MarkerType { get; }
    public double Seconds { get; }
    public ManualMarkerEventArgs(ManualMarkerType markerType, double seconds)
    {
        MarkerType = markerType;
        Seconds = seconds;
    }
}

/// <summary>
/// FromSeconds is the marker time when the press began and ToSeconds the time at release, clamped
/// to the media length.
/// </summary>
public sealed class ManualMarkerMovedEventArgs : EventArgs
{
    public ManualMarkerType MarkerType { get; }
    public double FromSeconds { get; }
    public double ToSeconds { get; }
    public ManualMarkerMovedEventArgs(ManualMarkerType markerType, double fromSeconds, double toSeconds)
    {
        MarkerType = markerType;
        FromSeconds = fromSeconds;
        ToSeconds = toSeconds;
    }
}

public sealed class WaveformControl : Control
{
    /// <summary>
    /// One value per 25 ms of audio (40 per second), where 1000 draws a line Height - 8 pixels
    /// tall.
    /// </summary>
    private int[]? _bars;
    private double _durationSeconds;
    private TimeRange _phrase;
    private double _positionSeconds;
    private BorderStyle _borderStyle;
    private List<TimeRange> _phrases = new();
    private List<TimeRange> _manualPhrases = new();
    private List<double> _pendingAMarkers = new();
    private List<double> _manualBMarkers = new();
    private List<double> _unpairedAMarkers = new();
    private List<double> _unpairedBMarkers = new();
    private double _zoomLevel = 1.0;
    /// <summary>
    /// Time at the left edge of the view; every paint clamps it so the view never runs past the end
    /// of the media.
    /// </summary>
    private double _viewStartSeconds;

    private enum DragMode
    {
        None,
        DragStart,
        DragEnd
    }

    private DragMode _dragMode = DragMode.None;
    private const int EdgeGrabPixels = 6;
    private const int MarkerLineWidth = 3;
    private const int MarkerLabelWidth = 18;
    private const int MarkerLabelHeight = 14;
    /// <summary>
    /// Set by a left press on a marker label; it becomes a drag only once the mouse moves at least
    /// 100 ms after the press.
    /// </summary>
    private bool _markerMouseDownPending;
    private DateTime _markerMouseDownAtUtc = DateTime.MinValue;
    private bool _markerDragging;
    private ManualMarkerType _activeMarkerType;
    private int _activeMarkerIndex = -1;
    /// <summary>
    /// Time of the pressed marker; DragAdjust swaps any boundary within 0.02 s of it for the drag
    /// time.
    /// </summary>
    private double _activeMarkerOriginalSeconds;
    private double _dragSeconds;
    /// <summary>
    /// Kept so the previous menu can be disposed before a new one is built.
    /// </summary>
    private ContextMenuStrip? _waveContextMenu;

    private sealed class DisplayMarker
    {
        public ManualMarkerType MarkerType { get; init; }
        public double Seconds { get; init; }
        public Rectangle LabelRect { get; init; }
        public bool Deletable { get; init; }
    }
    /// <summary>
    /// Labels drawn in the last paint, in draw order; hit tests read this list, so a marker outside
    /// the view cannot be clicked.
    /// </summary>
    private readonly List<DisplayMarker> _displayMarkers = new();

    /// <summary>
    /// Raised with the time under a left click that did not land on a marker label.
    /// </summary>
    public event EventHandler<double>? SeekRequested;
    public event EventHandler<TimeRange>? PhraseAdjusted;
    public event EventHandler<double>? ZoomLevelChanged;
    public event EventHandler<ManualMarkerEventArgs>? ManualMarkerCreateRequested;
    public event EventHandler<ManualMarkerEventArgs>? ManualMarkerDeleteRequested;
    public event EventHandler<ManualMarkerMovedEventArgs>? ManualMarkerMoved;

    public WaveformControl()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
        ForeColor = Color.DodgerBlue;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    [Browsable(false)]
    public int[]? Bars
    {
        get => _bars;
        set { _bars = value; Invalidate(); }
    }

    public BorderStyle BorderStyle
    {
        get => _borderStyle;
        set { _borderStyle = value; Invalidate(); }
    }

    [Browsable(false)]
    public double DurationSeconds
    {
        get => _durationSeconds;
        set { _durationSeconds = value; Invalidate(); }
    }

    [Browsable(false)]
    public TimeRange CurrentPhrase
    {
        get => _phrase;
        set { _phrase = value; Invalidate(); }
    }

    [Browsable(false)]
    public List<TimeRange> Phrases
    {
        get => _phrases;
        set { _phrases = value ?? new List<TimeRange>(); Invalidate(); }
    }

    [Browsable(false)]
    public List<TimeRange> ManualPhrases
    {
        get => _manualPhrases;
        set { _manualPhrases = value ?? new List<TimeRange>(); Invalidate(); }
    }

    [Browsable(false)]
    public List<double> PendingAMarkers
    {
        get => _pendingAMarkers;
        set { _pendingAMarkers = value ?? new List<double>(); Invalidate(); }
    }

    [Browsable(false)]
    public List<double> ManualBMarkers
    {
        get => _manualBMarkers;
        set { _manualBMarkers = value ?? new List<double>(); Invalidate(); }
    }

    [Browsable(false)]
    public List<double> UnpairedAMarkers
    {
        get => _unpairedAMarkers;
        set { _unpairedAMarkers = value ?? new List<double>(); Invalidate(); }
    }

    [Browsable(false)]
    public List<double> UnpairedBMarkers
    {
        get => _unpairedBMarkers;
        set { _unpairedBMarkers = value ?? new List<double>(); Invalidate(); }
    }

    [Browsable(false)]
    public double CurrentPositionSeconds
    {
        get => _positionSeconds;
        set { _positionSeconds = value; Invalidate(); }
    }

    [DefaultValue(1.0)]
    public double ZoomLevel
    {
        get => _zoomLevel;
        // Values are clamped to 1 through 8; a change under 0.0001 is ignored, raising no event
        // and causing no redraw.
        set
        {
            double clamped = Math.Clamp(value, 1.0, 8.0);
            if (Math.Abs(_zoomLevel - clamped) < 0.0001) return;
            _zoomLevel = clamped;
            Invalidate();
            ZoomLevelChanged?.Invoke(this, _zoomLevel);
        }
    }

    /// <summary>
    /// Scrolls only when the time is outside the view: a time before it is placed 10% in from the
    /// left edge, one after it 90% across, without scrolling past the end. With a 10 s view
    /// starting at 0, seeking to 12 s moves the start to 3 s.
    /// </summary>
    public void EnsureVisible(double seconds)
    {
        double viewDuration = GetViewDuration();
        if (seconds < _viewStartSeconds)
        {
            _viewStartSeconds = Math.Max(0, seconds - viewDuration * 0.1);
            Invalidate();
            return;
        }

        if (seconds > _viewStartSeconds + viewDuration)
        {
            _viewStartSeconds = Math.Min(Math.Max(0, _durationSeconds - viewDuration), seconds - viewDuration * 0.9);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // Emptied before the early return below, so with no waveform data no marker can be hit.
        _displayMarkers.Clear();
        g.Clear(BackColor);
        if (_borderStyle == BorderStyle.FixedSingle)
        {
            using var border = new Pen(Color.DarkGray, 1);
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        if (_bars == null || _bars.Length == 0 || _durationSeconds <= 0)
        {
            using var brush = new SolidBrush(Color.Gray);
            string text = "Waveform (no data)";
            SizeF size = g.MeasureString(text, Font);
            g.DrawString(text, Font, brush, (Width - size.Width) / 2, (Height - size.Height) / 2);
            return;
        }

        double viewDuration = GetViewDuration();
        // Clamped here because resizing or changing the duration or zoom can leave the old start
        // past the last full view.
        _viewStartSeconds = Math.Clamp(_viewStartSeconds, 0, Math.Max(0, _durationSeconds - viewDuration));

        int centerY = Height / 2;
        // One bar per 25 ms: a 10 s view on an 800-pixel control shows 400 bars, each 2 pixels
        // apart.
        float barWidth = Width / (float)(viewDuration / AudioAnalysis.StepSeconds);

        using var wavePen = new Pen(ForeColor, 1);
        {
            // Bars are indexed by time at 40 per second, so a view starting at 3 s begins at bar
            // 120.
            int firstBar = (int)(_viewStartSeconds * 40.0);
            int lastBar = Math.Min(_bars.Length, firstBar + (int)(viewDuration * 40.0));
            for (int i = firstBar; i < lastBar; i++)
            {
                int intensity = (int)((_bars[i] / 1000.0) * (Height - 8));
                int top = centerY - intensity / 2;
                int bottom = centerY + intensity / 2;
                float x = (i - firstBar) * barWidth;
                g.DrawLine(wavePen, x, top, x, bottom);
            }
        }

        // All fills are drawn before any boundary line so later shading never covers a marker; a
        // phrase counts as selected when both ends are within 0.02 s of the current phrase.
        foreach (var phrase in _phrases)
        {
            double start = DragAdjust(phrase.Start);
            double end = DragAdjust(phrase.End);
            if (end < _viewStartSeconds || start > _viewStartSeconds + viewDuration)
            {
                continue;
            }

            int left = TimeToX(Math.Max(start, _viewStartSeconds), viewDuration);
            int right = TimeToX(Math.Min(end, _viewStartSeconds + viewDuration), viewDuration);
            bool selected = !_phrase.IsEmpty() && Math.Abs(_phrase.Start - phrase.Start) < 0.02 && Math.Abs(_phrase.End - phrase.End) < 0.02;
            using var brush = new SolidBrush(selected ? Color.FromArgb(70, 255, 140, 40) : Color.FromArgb(70, 120, 120, 120));
            g.FillRectangle(brush, left, 0, Math.Max(1, right - left), Height);
        }

        // Boundaries use the drag-adjusted times, so the marker under the mouse moves while
        // dragging.
        foreach (var phrase in _phrases)
        {
            double startAdj = DragAdjust(phrase.Start);
            double endAdj = DragAdjust(phrase.End);
            if (endAdj < _viewStartSeconds || startAdj > _viewStartSeconds + viewDuration)
            {
                continue;
            }

            DrawBoundary(g, startAdj, ManualMarkerType.A, GetBoundaryColor(phrase), viewDuration);
            DrawBoundary(g, endAdj, ManualMarkerType.B, GetBoundaryColor(phrase), viewDuration);
        }
        // Drawn after the phrase boundaries, so at the same spot a phrase boundary wins the hit
        // test.
        foreach (var t in _unpairedAMarkers)
        {
            DrawBoundary(g, DragAdjust(t), ManualMarkerType.A, Color.DimGray, viewDuration);
        }
        foreach (var t in _unpairedBMarkers)
        {
            DrawBoundary(g, DragAdjust(t), ManualMarkerType.B, Color.DimGray, viewDuration);
        }

        // Drawn last so it stays on top; a position outside the view gives an x off the control.
        int cursorX = TimeToX(_positionSeconds, viewDuration);
        using var cursorPen = new Pen(Color.Black, 1);
        g.DrawLine(cursorPen, cursorX, 0, cursorX, Height);
    }

    /// <summary>
    /// Right-click opens a delete menu on a marker label, or a set A/B menu elsewhere. Left-click
    /// on a label starts a possible drag and captures the mouse; elsewhere it requests a seek.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (_durationSeconds <= 0) return;
        if (e.Button == MouseButtons.Right)
        {
            if (TryHitManualMarker(e.Location, out ManualMarkerType hitType, out int hitIndex, out double hitSeconds))
            {
                ShowMarkerDeleteMenu(e.Location, hitType, hitSeconds);
                return;
            }
            ShowWaveContextMenu(e.Location);
            return;
        }
        if (e.Button == MouseButtons.Left && TryHitManualMarker(e.Location, out ManualMarkerType markerType, out int markerIndex, out double markerSeconds))
        {
            _activeMarkerType = markerType;
            _activeMarkerIndex = markerIndex;
            _activeMarkerOriginalSeconds = markerSeconds;
            _markerMouseDownPending = true;
            _markerMouseDownAtUtc = DateTime.UtcNow;
            _markerDragging = false;
            Capture = true;
            return;
        }
        if (e.Button == MouseButtons.Left)
        {
            double t = XToTime(e.X);
            SeekRequested?.Invoke(this, t);
        }
    }

    /// <summary>
    /// A press on a label that was released before any drag began clears the press state without
    /// raising any event or seek.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_markerMouseDownPending || _markerDragging)
        {
            if (_markerDragging)
            {
                // Read before the flags are reset, because GetMarkerSeconds returns the drag time
                // only while dragging is still set.
                var finalSeconds = GetMarkerSeconds(_activeMarkerType, _activeMarkerIndex);
                if (finalSeconds.HasValue)
                {
                    ManualMarkerMoved?.Invoke(this, new ManualMarkerMovedEventArgs(_activeMarkerType, _activeMarkerOriginalSeconds, finalSeconds.Value));
                }
            }
            _markerMouseDownPending = false;
            _markerDragging = false;
            _activeMarkerIndex = -1;
            _activeMarkerOriginalSeconds = 0;
            Capture = false;
            Cursor = Cursors.Default;
            return;
        }
        if (_dragMode != DragMode.None)
        {
            Capture = false;
            _dragMode = DragMode.None;
            PhraseAdjusted?.Invoke(this, _phrase);
            Cursor = Cursors.Default;
            return;
        }
    }

    /// <summary>
    /// While a label is held, moves within 100 ms of the press are ignored so a click with slight
    /// jitter does not move a marker. After that every move updates the drag time and repaints.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_markerMouseDownPending || _markerDragging)
        {
            if (!_markerDragging)
            {
                var elapsed = DateTime.UtcNow - _markerMouseDownAtUtc;
                if (elapsed.TotalMilliseconds < 100)
                {
                    return;
                }
                _markerDragging = true;
                Cursor = Cursors.SizeWE;
            }

            // Clamped so a marker dragged past either end stops at 0 or at the media length.
            double targetSeconds = Math.Clamp(XToTime(e.X), 0, _durationSeconds);
            SetMarkerSeconds(_activeMarkerType, _activeMarkerIndex, targetSeconds);
            Invalidate();
            return;
        }
        if (_dragMode != DragMode.None)
        {
            double targetSeconds = XToTime(e.X);
            double minLen = 0.1;
            if (_dragMode == DragMode.DragStart)
            {
                double newStart = Math.Clamp(targetSeconds, 0, _phrase.End - minLen);
                _phrase = new TimeRange(newStart, _phrase.End);
            }
            else if (_dragMode == DragMode.DragEnd)
            {
                double newEnd = Math.Clamp(targetSeconds, _phrase.Start + minLen, _durationSeconds);
                _phrase = new TimeRange(_phrase.Start, newEnd);
            }
            Invalidate();
            return;
        }

        // Shows the resize cursor over a marker label from the last paint, as a hint that it can
        // be dragged.
        if (TryHitManualMarker(e.Location, out _, out _, out _))
        {
            Cursor = Cursors.SizeWE;
        }
        else
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>
    /// Ctrl+wheel zooms by 0.1 a notch, keeping the time under the mouse fixed; plain wheel scrolls
    /// by 12% of the view (at least 0.05 s), earlier for wheel up.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_durationSeconds <= 0)
        {
            return;
        }
        if ((ModifierKeys & Keys.Control) == Keys.Control)
        {
            double oldView = GetViewDuration();
            double mousePosRatio = e.X / (double)Math.Max(1, Width);
            // For a 60 s clip at zoom 1, the mouse halfway across an 800-pixel control anchors 30
            // s; at zoom 1.1 the view is about 55.98 s, so the start becomes about 2.01 s.
            double anchorSeconds = _viewStartSeconds + oldView * mousePosRatio;
            double delta = e.Delta > 0 ? 0.1 : -0.1;
            ZoomLevel = Math.Clamp(ZoomLevel + delta, 1.0, 8.0);
            double newView = GetViewDuration();
            _viewStartSeconds = Math.Clamp(anchorSeconds - newView * mousePosRatio, 0, Math.Max(0, _durationSeconds - newView));
        }
        else
        {
            double viewDuration = GetViewDuration();
            double step = Math.Max(0.05, viewDuration * 0.12);
            double dir = e.Delta > 0 ? -1 : 1;
            _viewStartSeconds = Math.Clamp(_viewStartSeconds + dir * step, 0, Math.Max(0, _durationSeconds - viewDuration));
        }
        Invalidate();
    }

    /// <summary>
    /// The view halves for each whole zoom step and is never below 0.5 s: a 60 s clip shows 60 s at
    /// zoom 1, 15 s at zoom 3 and about 0.47 s at zoom 8, which becomes 0.5 s.
    /// </summary>
    private double GetViewDuration()
    {
        double factor = Math.Pow(2.0, _zoomLevel - 1.0);
        return Math.Max(0.5, _durationSeconds / factor);
    }

    /// <summary>
    /// Times outside the view map beyond 0 or Width, so callers check visibility first.
    /// </summary>
    private int TimeToX(double seconds, double viewDuration)
    {
        return (int)((seconds - _viewStartSeconds) / viewDuration * Width);
    }

    /// <summary>
    /// Math.Max keeps a zero-width control from dividing by zero.
    /// </summary>
    private double XToTime(int x)
    {
        double viewDuration = GetViewDuration();
        return _viewStartSeconds + x / (double)Math.Max(1, Width) * viewDuration;
    }

    /// <summary>
    /// Returns the first phrase in list order whose range contains the time, ends included, or an
    /// empty range if none does.
    /// </summary>
    public TimeRange FindPhraseAt(double seconds)
    {
        foreach (var phrase in _phrases)
        {
            if (seconds >= phrase.Start && seconds <= phrase.End)
            {
                return phrase;
            }
        }
        return TimeRange.Empty();
    }

    private bool IsNearPhraseEdge(int x)
    {
        return NearStartEdge(x) || NearEndEdge(x);
    }

    private bool NearStartEdge(int x)
    {
        double viewDuration = GetViewDuration();
        int sx = TimeToX(_phrase.Start, viewDuration);
        return Math.Abs(x - sx) <= EdgeGrabPixels;
    }

    private bool NearEndEdge(int x)
    {
        double viewDuration = GetViewDuration();
        int ex = TimeToX(_phrase.End, viewDuration);
        return Math.Abs(x - ex) <= EdgeGrabPixels;
    }

    /// <summary>
    /// Draws a 3-pixel line with a lettered label and records the label for hit testing; a time
    /// outside the view draws and records nothing.
    /// </summary>
    private void DrawBoundary(Graphics g, double seconds, ManualMarkerType markerType, Color color, double viewDuration)
    {
        if (seconds < _viewStartSeconds || seconds > _viewStartSeconds + viewDuration)
        {
            return;
        }

        int x = TimeToX(seconds, viewDuration);
        int labelY = markerType == ManualMarkerType.A ? 0 : Height - MarkerLabelHeight;
        int labelX = markerType == ManualMarkerType.A ? x : x - MarkerLabelWidth;
        var labelRect = new Rectangle(labelX, labelY, MarkerLabelWidth, MarkerLabelHeight);
        using var pen = new Pen(color, MarkerLineWidth);
        g.DrawLine(pen, x, 0, x, Height);
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, labelRect);
        string markerText = markerType == ManualMarkerType.A ? "A" : "B";
        TextRenderer.DrawText(g, markerText, Font, labelRect, Color.WhiteSmoke, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        _displayMarkers.Add(new DisplayMarker
        {
            MarkerType = markerType,
            Seconds = seconds,
            LabelRect = labelRect,
            Deletable = true
        });
    }

    private static bool HasTime(List<double> values, double seconds)
    {
        return values.Any(x => Math.Abs(x - seconds) < 0.02);
    }

    private static bool ContainsPhrase(List<TimeRange> list, TimeRange phrase)
    {
        return list.Any(x => Math.Abs(x.Start - phrase.Start) < 0.02 && Math.Abs(x.End - phrase.End) < 0.02);
    }

    /// <summary>
    /// The current phrase's boundaries get one colour and all other phrases another, using the same
    /// 0.02 s match as the fill.
    /// </summary>
    private Color GetBoundaryColor(TimeRange phrase)
    {
        if (!_phrase.IsEmpty() && Math.Abs(_phrase.Start - phrase.Start) < 0.02 && Math.Abs(_phrase.End - phrase.End) < 0.02)
        {
            return Color.FromArgb(255, 64, 106);
        }
        return Color.FromArgb(205, 133, 63);
    }

    /// <summary>
    /// Returns the first recorded label containing the point, in draw order; the index points into
    /// the list of drawn labels, not into any marker list.
    /// </summary>
    private bool TryHitManualMarker(Point location, out ManualMarkerType markerType, out int index, out double seconds)
    {
        for (int i = 0; i < _displayMarkers.Count; i++)
        {
            var marker = _displayMarkers[i];
            if (!marker.Deletable || !marker.LabelRect.Contains(location))
            {
                continue;
            }
            markerType = marker.MarkerType;
            index = i;
            seconds = marker.Seconds;
            return true;
        }
        markerType = ManualMarkerType.A;
        index = -1;
        seconds = 0;
        return false;
    }

    private void ShowWaveContextMenu(Point location)
    {
        _waveContextMenu?.Dispose();
        _waveContextMenu = new ContextMenuStrip();
        // The time is fixed when the menu opens, so moving the mouse before choosing an item does
        // not change it.
        double seconds = Math.Clamp(XToTime(location.X), 0, _durationSeconds);
        _waveContextMenu.Items.Add("Set A Here", null, (_, _) => ManualMarkerCreateRequested?.Invoke(this, new ManualMarkerEventArgs(ManualMarkerType.A, seconds)));
        _waveContextMenu.Items.Add("Set B Here", null, (_, _) => ManualMarkerCreateRequested?.Invoke(this, new ManualMarkerEventArgs(ManualMarkerType.B, seconds)));
        _waveContextMenu.Show(this, location);
    }

    /// <summary>
    /// The event carries the drawn time of the clicked label; the host has to match it to its own
    /// marker.
    /// </summary>
    private void ShowMarkerDeleteMenu(Point location, ManualMarkerType markerType, double seconds)
    {
        _waveContextMenu?.Dispose();
        _waveContextMenu = new ContextMenuStrip();
        string action = markerType == ManualMarkerType.A ? "Delete A" : "Delete B";
        _waveContextMenu.Items.Add(action, null, (_, _) => ManualMarkerDeleteRequested?.Invoke(this, new ManualMarkerEventArgs(markerType, seconds)));
        _waveContextMenu.Show(this, location);
    }

    /// <summary>
    /// While dragging this returns the drag time whatever the arguments; otherwise it reads the
    /// drawn label at the index, or null if the index is out of range or the kind differs.
    /// </summary>
    private double? GetMarkerSeconds(ManualMarkerType markerType, int index)
    {
        if (_markerDragging)
        {
            return _dragSeconds;
        }
        if (index < 0 || index >= _displayMarkers.Count)
        {
            return null;
        }
        var marker = _displayMarkers[index];
        if (marker.MarkerType != markerType)
        {
            return null;
        }
        return marker.Seconds;
    }

    /// <summary>
    /// Only the single drag time is stored; the type and index are not used.
    /// </summary>
    private void SetMarkerSeconds(ManualMarkerType markerType, int index, double seconds)
    {
        _dragSeconds = seconds;
    }

    /// <summary>
    /// During a drag, every boundary within 0.02 s of the original time is drawn at the drag time,
    /// so coinciding boundaries move together.
    /// </summary>
    private double DragAdjust(double seconds)
    {
        if (_markerDragging && Math.Abs(seconds - _activeMarkerOriginalSeconds) < 0.02)
        {
            return _dragSeconds;
        }
        return seconds;
    }
}
