/*
 * Provides two custom-painted Windows Forms controls. One is a panel whose background is a linear
 * gradient, with optional one-pixel lines along its top and bottom edges. The other is a
 * horizontal slider drawn as a rounded track, a filled part up to the current value and a circular
 * thumb. The slider keeps Minimum at or below Maximum and the value clamped between them, and
 * raises ValueChanged only when the stored value changes. Mouse presses and drags map to values
 * through SetValueFromX, and the hover and drag flags only change the thumb's size and halo on
 * repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PhraseLooper
{
    internal sealed class GradientPanel : Panel
    {
        public Color StartColor { get; set; } = Color.FromArgb(20, 24, 34);

        public Color EndColor { get; set; } = Color.FromArgb(12, 16, 24);

        public float GradientAngle { get; set; } = 90f;

        public Color BorderTopColor { get; set; } = Color.Transparent;

        public Color BorderBottomColor { get; set; } = Color.Transparent;

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The gradient brush cannot be built from an empty rectangle, so a collapsed panel
            // paints nothing.
            if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0)
            {
                return;
            }
            using LinearGradientBrush brush = new LinearGradientBrush(ClientRectangle, StartColor, EndColor, GradientAngle);
            e.Graphics.FillRectangle(brush, ClientRectangle);
            // A line is drawn only when its colour has nonzero alpha, so the Transparent defaults
            // draw no border.
            if (BorderTopColor.A > 0)
            {
                using Pen pen = new Pen(BorderTopColor, 1f);
                e.Graphics.DrawLine(pen, 0, 0, Width, 0);
            }
            if (BorderBottomColor.A > 0)
            {
                using Pen bottomPen = new Pen(BorderBottomColor, 1f);
                // Height - 1 keeps the bottom line inside the client area.
                e.Graphics.DrawLine(bottomPen, 0, Height - 1, Width, Height - 1);
            }
        }
    }

    internal sealed class ModernSlider : Control
    {
        private int _minimum;

        private int _maximum = 100;

        private int _value;

        private bool _dragging;

        private bool _hovering;

        public event EventHandler? ValueChanged;

        public int Minimum
        {
            get
            {
                return _minimum;
            }
            set
            {
                _minimum = value;
                // Raising Minimum above Maximum pulls Maximum up to match, and the value is then
                // re-clamped, which can raise ValueChanged.
                if (_maximum < _minimum)
                {
                    _maximum = _minimum;
                }
                Value = Math.Clamp(_value, _minimum, _maximum);
                Invalidate();
            }
        }

        public int Maximum
        {
            get
            {
                return _maximum;
            }
            set
            {
                // Maximum cannot drop below Minimum; a lower value collapses the range to the
                // single value Minimum.
                _maximum = Math.Max(value, _minimum);
                Value = Math.Clamp(_value, _minimum, _maximum);
                Invalidate();
            }
        }

        public int Value
        {
            get
            {
                return _value;
            }
            set
            {
                // With range 0–100, setting 150 stores 100, and setting 100 again afterwards
                // raises no event.
                int clamped = Math.Clamp(value, _minimum, _maximum);
                if (_value != clamped)
                {
                    _value = clamped;
                    Invalidate();
                    this.ValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public ModernSlider()
        {
            // UserPaint with double buffering lets OnPaint draw the whole control without flicker,
            // and SupportsTransparentBackColor allows the Transparent BackColor set next.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, value: true);
            BackColor = Color.Transparent;
            ForeColor = Color.FromArgb(89, 181, 255);
            Height = 26;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The track is inset 10 pixels on each side and is 6 pixels tall, centred vertically.
            // SetValueFromX uses the same inset, so a click lands at the drawn position.
            int inset = 10;
            int trackHeight = 6;
            int trackTop = (Height - trackHeight) / 2;
            // Both bounds are kept at least one pixel apart, so a very narrow control still yields
            // a valid rectangle.
            int trackRight = Math.Max(inset + 1, Width - inset);
            int trackWidth = Math.Max(1, trackRight - inset);
            using (GraphicsPath trackPath = CreateRoundRect(new Rectangle(inset, trackTop, trackWidth, trackHeight), trackHeight / 2f))
            {
                using SolidBrush trackBrush = new SolidBrush(Color.FromArgb(76, 95, 124));
                e.Graphics.FillPath(trackBrush, trackPath);
            }
            // For example, with range 0–100, a value of 25 and a width of 200, the track is 180
            // wide, the fill is 45 and the thumb centre is at x = 55.
            float fraction = _maximum == _minimum ? 0f : (float)(_value - _minimum) / (_maximum - _minimum);
            // The fill is at least one pixel, so a sliver shows even at Minimum, and it never
            // exceeds the track width.
            int fillWidth = Math.Max(1, (int)Math.Round(trackWidth * fraction));
            Rectangle fillRect = new Rectangle(inset, trackTop, Math.Min(trackWidth, fillWidth), trackHeight);
            using (GraphicsPath fillPath = CreateRoundRect(fillRect, trackHeight / 2f))
            {
                using LinearGradientBrush fillBrush = new LinearGradientBrush(fillRect, Color.FromArgb(86, 178, 255), Color.FromArgb(54, 145, 236), 0f);
                e.Graphics.FillPath(fillBrush, fillPath);
            }
            int thumbCenter = inset + Math.Min(trackWidth, fillWidth);
            // The thumb is 14 pixels across, 15 when hovered and 16 when dragged. Its halo extends
            // 4 pixels further on each side and is more opaque during a drag.
            int thumbSize = _dragging ? 16 : (_hovering ? 15 : 14);
            Rectangle thumbRect = new Rectangle(thumbCenter - thumbSize / 2, (Height - thumbSize) / 2, thumbSize, thumbSize);
            Rectangle haloRect = Rectangle.Inflate(thumbRect, 4, 4);
            using (SolidBrush haloBrush = new SolidBrush(Color.FromArgb(_dragging ? 72 : 44, 108, 192, 255)))
            {
                e.Graphics.FillEllipse(haloBrush, haloRect);
            }
            using LinearGradientBrush thumbBrush = new LinearGradientBrush(thumbRect, Color.FromArgb(95, 188, 255), Color.FromArgb(52, 142, 234), 90f);
            using Pen pen = new Pen(Color.FromArgb(220, 238, 255), 1f);
            e.Graphics.FillEllipse(thumbBrush, thumbRect);
            e.Graphics.DrawEllipse(pen, thumbRect);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                _dragging = true;
                // Capturing the mouse keeps move and release events coming to this control while
                // the pointer is dragged outside it.
                Capture = true;
                SetValueFromX(e.X);
                Invalidate();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                SetValueFromX(e.X);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                _dragging = false;
                Capture = false;
                Invalidate();
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hovering = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hovering = false;
            Invalidate();
        }

        private void SetValueFromX(int x)
        {
            int inset = 10;
            int trackRight = Math.Max(inset + 1, Width - inset);
            // The click position is clamped to the track, so clicks left of it give Minimum and
            // clicks right of it give Maximum. For example, with a width of 200 and x = 100, the
            // fraction is (100 - 10) / 180 = 0.5, giving 50 on a 0–100 range.
            float fraction = (float)(Math.Clamp(x, inset, trackRight) - inset) / (trackRight - inset);
            Value = (int)Math.Round(_minimum + fraction * (_maximum - _minimum), MidpointRounding.AwayFromZero);
        }

        private static GraphicsPath CreateRoundRect(Rectangle rect, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            // An empty rectangle yields an empty path, which fills nothing.
            if (rect.Width <= 0 || rect.Height <= 0)
            {
                return path;
            }
            // The corner diameter is twice the radius, capped at the shorter side and at
            // least 1. The 6-pixel track with radius 3 gets fully rounded ends.
            float diameter = Math.Max(1f, Math.Min(radius * 2f, Math.Min(rect.Width, rect.Height)));
            path.AddArc(rect.X, rect.Y, diameter, diameter, 180f, 90f);
            path.AddArc(rect.Right - diameter, rect.Y, diameter, diameter, 270f, 90f);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(rect.X, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
