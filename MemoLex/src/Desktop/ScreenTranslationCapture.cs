/*
 * Lets the user drag a rectangle over a frozen screenshot of the whole virtual desktop and returns
 * that region as a new bitmap, or null on cancel. Select changes the thread's DPI awareness
 * context, captures every monitor, and shows SelectionForm modally over the same bounds. The form
 * tracks the drag through its mouse handlers and repaints a dimmed copy with the selection left
 * undimmed. On release it maps client coordinates to screenshot pixels through MapSelection.
 * Select then crops that rectangle, and its finally block restores the earlier DPI context.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MemoLex.Desktop;

internal static class ScreenTranslationCapture
{
    /// <summary>
    /// Returns the previous context, or zero on failure, which is why Select restores only non-zero
    /// values.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    internal static Bitmap? Select()
    {
        var previousContext = SetThreadDpiAwarenessContext(new nint(-4));
        try
        {
            var bounds = SystemInformation.VirtualScreen;
            // The product is computed as long so very large virtual screens cannot overflow int
            // before the 100 million pixel limit applies.
            if ((long)bounds.Width * bounds.Height > 100_000_000L) throw new InvalidOperationException("屏幕范围过大，暂时无法截图。");
            using var screen = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(screen))
                graphics.CopyFromScreen(bounds.Location, Point.Empty, screen.Size);
            using var form = new SelectionForm(screen, bounds);
            return form.ShowDialog() == DialogResult.OK
                ? screen.Clone(form.RegionPixels, PixelFormat.Format24bppRgb)
                : null;
        }
        finally
        {
            if (previousContext != nint.Zero) SetThreadDpiAwarenessContext(previousContext);
        }
    }

    /// <summary>
    /// Corners are ordered so the drag may go in any direction, clamped to the client area, then
    /// scaled to image pixels. Left and top round down, right and bottom round up, so partly
    /// covered pixels are kept. For example, with client width 3 and image width 4, client x 1 to 2
    /// maps to pixels 1 to 3.
    /// </summary>
    internal static Rectangle MapSelection(Point start, Point end, Size client, Size image)
    {
        // Prevents division by zero; the empty result then fails the minimum size check in
        // OnMouseUp.
        if (client.Width <= 0 || client.Height <= 0) return Rectangle.Empty;
        var left = Math.Clamp(Math.Min(start.X, end.X), 0, client.Width);
        var top = Math.Clamp(Math.Min(start.Y, end.Y), 0, client.Height);
        var right = Math.Clamp(Math.Max(start.X, end.X), 0, client.Width);
        var bottom = Math.Clamp(Math.Max(start.Y, end.Y), 0, client.Height);
        var x = (int)Math.Floor(left * (double)image.Width / client.Width);
        var y = (int)Math.Floor(top * (double)image.Height / client.Height);
        return Rectangle.FromLTRB(
            x,
            y,
            (int)Math.Ceiling(right * (double)image.Width / client.Width),
            (int)Math.Ceiling(bottom * (double)image.Height / client.Height));
    }

    private sealed class SelectionForm : Form
    {
        private readonly Bitmap _screen;
        private Point _start, _end;
        private bool _dragging;
        /// <summary>
        /// In screenshot pixel coordinates; it is meaningful only when the dialog closes with OK.
        /// </summary>
        internal Rectangle RegionPixels { get; private set; }

        internal SelectionForm(Bitmap screen, Rectangle bounds)
        {
            _screen = screen;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            // Needed so Escape reaches OnKeyDown.
            KeyPreview = true;
            Cursor = Cursors.Cross;
            Text = "截图翻译 · 拖动框选英文区域";
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            base.OnKeyDown(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Right-click cancels at any time, even in the middle of a drag.
            if (e.Button == MouseButtons.Right) { DialogResult = DialogResult.Cancel; Close(); return; }
            if (e.Button != MouseButtons.Left) return;
            _start = _end = e.Location;
            _dragging = true;
            // Keeps move and release events coming to the form while the button is held.
            Capture = true;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!_dragging) return;
            _end = e.Location;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!_dragging || e.Button != MouseButtons.Left) return;
            _end = e.Location;
            _dragging = false;
            Capture = false;
            RegionPixels = MapSelection(_start, _end, ClientSize, _screen.Size);
            // Selections under 12x8 image pixels keep the form open so the user can drag again.
            if (RegionPixels.Width < 12 || RegionPixels.Height < 8)
            {
                Invalidate();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.DrawImage(_screen, ClientRectangle);
            using var dim = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
            graphics.FillRectangle(dim, ClientRectangle);
            if (_dragging)
            {
                var selected = Rectangle.FromLTRB(
                    Math.Min(_start.X, _end.X), Math.Min(_start.Y, _end.Y),
                    Math.Max(_start.X, _end.X), Math.Max(_start.Y, _end.Y));
                if (selected.Width > 0 && selected.Height > 0)
                {
                    // The highlight is drawn from the same mapped pixels that Select will crop, so
                    // what is shown matches the result.
                    var imageRect = MapSelection(_start, _end, ClientSize, _screen.Size);
                    graphics.DrawImage(_screen, selected, imageRect, GraphicsUnit.Pixel);
                    using var pen = new Pen(Color.FromArgb(48, 184, 244), 2);
                    graphics.DrawRectangle(pen, selected);
                }
            }
            // The hint is centred near the top of the monitor under the cursor and kept at least 8
            // pixels from the client's top-left edge.
            var active = Screen.FromPoint(Cursor.Position).Bounds;
            var hintLocation = PointToClient(new Point(active.Left + active.Width / 2, active.Top + 30));
            var hint = new Rectangle(Math.Max(8, hintLocation.X - 235), Math.Max(8, hintLocation.Y), 470, 38);
            using var backdrop = new SolidBrush(Color.FromArgb(240, 28, 48, 64));
            graphics.FillRectangle(backdrop, hint);
            TextRenderer.DrawText(graphics, "拖动框选英文区域 · 松开后翻译 · Esc / 右键取消", Font, hint,
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
