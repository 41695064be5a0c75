/*
 * Draws a DPI-scaled checkbox with a rounded box and a stroked check mark instead of the system
 * glyph. Every size is a 96-DPI value multiplied by DpiX/96, so at 144 DPI the scale is 1.5, the
 * box is 27 pixels and the text gutter is ceil(39) = 39. GetPreferredSize and OnPaint use the same
 * 26-unit gutter, so the measured width matches where the text is drawn. The state overrides
 * repaint the control whenever a value that OnPaint reads changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MemoLex.Packaging
{
    internal sealed class RoundedCheckBox : CheckBox
    {
        internal RoundedCheckBox()
        {
            // With UserPaint set, the base class draws nothing, so OnPaint must cover the whole
            // client area. ResizeRedraw repaints after a resize because the box is centred on the
            // current height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.CheckButton;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            float scale = DeviceScale();
            Size text = TextRenderer.MeasureText(Text, Font);
            // Width is the gutter plus the unwrapped text width. Height is the larger of the
            // gutter and the text height, so a short font still gets the full gutter height.
            return new Size((int)Math.Ceiling(26 * scale) + text.Width, Math.Max((int)Math.Ceiling(26 * scale), text.Height));
        }

        private float DeviceScale()
        {
            using (Graphics graphics = CreateGraphics()) { return graphics.DpiX / 96f; }
        }
        protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            float scale = e.Graphics.DpiX / 96f;
            // The box is 18 units square, inset one unit from the left and centred vertically. For
            // example, a height of 30 at scale 1 gives top = 6.
            float size = 18 * scale, left = scale, top = (ClientSize.Height - size) / 2f;
            RectangleF box = new RectangleF(left, top, size, size);
            e.Graphics.Clear(BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Unchecked boxes get a white fill and a grey border. When the control is disabled,
            // fixed greys replace both colours.
            Color accent = Checked ? Color.FromArgb(47, 140, 255) : Color.White;
            Color border = Checked ? accent : Color.FromArgb(199, 213, 226);
            using (GraphicsPath path = new GraphicsPath())
            using (SolidBrush brush = new SolidBrush(Enabled ? accent : Color.FromArgb(236, 240, 244)))
            using (Pen pen = new Pen(Enabled ? border : Color.FromArgb(213, 222, 231), scale))
            {
                // AddArc takes the bounding size of the ellipse, so 9 units gives a corner radius
                // of 4.5 units.
                float radius = 9 * scale;
                path.AddArc(box.Left, box.Top, radius, radius, 180, 90);
                path.AddArc(box.Right - radius, box.Top, radius, radius, 270, 90);
                path.AddArc(box.Right - radius, box.Bottom - radius, radius, radius, 0, 90);
                path.AddArc(box.Left, box.Bottom - radius, radius, radius, 90, 90);
                path.CloseFigure();
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }
            if (Checked)
            using (Pen check = new Pen(Enabled ? Color.White : Color.FromArgb(150, 170, 188), 1.8f * scale))
            {
                check.StartCap = check.EndCap = LineCap.Round;
                check.LineJoin = LineJoin.Round;
                // The three points are offsets inside the 18-unit box, scaled the same way as the
                // box itself.
                e.Graphics.DrawLines(check, new[]
                {
                    new PointF(box.Left + 3.5f * scale, box.Top + 8f * scale),
                    new PointF(box.Left + 7.2f * scale, box.Top + 11.5f * scale),
                    new PointF(box.Left + 14.3f * scale, box.Top + 4f * scale)
                });
            }
            int gap = (int)Math.Ceiling(26 * scale);
            // The width is clamped at zero when the control is narrower than the gutter.
            // EndEllipsis truncates text that does not fit.
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(gap, 0, Math.Max(0, ClientSize.Width - gap), ClientSize.Height),
                Enabled ? ForeColor : SystemColors.GrayText, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(0, 0, (int)Math.Ceiling(size + 2 * scale), ClientSize.Height));
        }
    }
}
