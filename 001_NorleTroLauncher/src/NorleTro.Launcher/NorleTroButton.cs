/*
 * Draws an owner-painted button with a rounded outline, a vertical gradient and colors chosen by
 * its tone. The mouse handlers keep hover and pressed flags and invalidate, so each state change
 * leads to OnPaint. OnPaint asks ResolvePalette for colors and RoundedRectangle for the outline.
 * Disabled takes priority over pressed, and pressed over hover.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NorleTro.Launcher;

internal sealed class NorleTroButton : Button
{
    private NorleTroButtonTone _tone = NorleTroButtonTone.Secondary;
    private bool _mouseOver;
    private bool _pressed;

    public NorleTroButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
        Cursor = Cursors.Hand;
        // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint, and double buffering
        // avoids flicker during the repaints caused by hover changes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public NorleTroButtonTone Tone
    {
        get => _tone;
        set
        {
            _tone = value;
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _mouseOver = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _mouseOver = false;
        // Leaving also clears the pressed flag, so dragging off with the button held does not
        // leave it drawn pressed.
        _pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left button shows the pressed look; a right or middle press clears it.
        _pressed = e.Button == MouseButtons.Left;
        Invalidate();
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // One pixel is taken off each size so the 1-pixel border stays inside the client area;
        // Math.Max keeps the rectangle at least 1x1 when the control is collapsed.
        var bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        using var path = RoundedRectangle(bounds, 5);
        var (top, bottom, border, text) = ResolvePalette();
        using var brush = new LinearGradientBrush(bounds, top, bottom, LinearGradientMode.Vertical);
        using var pen = new Pen(border, 1);

        e.Graphics.FillPath(brush, path);
        e.Graphics.DrawPath(pen, path);
        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            ClientRectangle,
            text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

        if (Focused && ShowFocusCues)
        {
            // The focus rectangle sits 4 pixels inside the edge and uses the text color, and it is
            // drawn only when the control has focus and focus cues are showing.
            var focusBounds = Rectangle.Inflate(ClientRectangle, -4, -4);
            ControlPaint.DrawFocusRectangle(e.Graphics, focusBounds, text, Color.Transparent);
        }
    }

    private (Color Top, Color Bottom, Color Border, Color Text) ResolvePalette()
    {
        // A disabled button gets one grey palette whatever its tone, hover or press state.
        if (!Enabled)
        {
            return (
                Color.FromArgb(45, 51, 60),
                Color.FromArgb(35, 40, 48),
                Color.FromArgb(72, 79, 89),
                Color.FromArgb(116, 124, 136));
        }

        (Color Top, Color Bottom, Color Border, Color Text) palette = Tone switch
        {
            NorleTroButtonTone.Primary => (
                Color.FromArgb(207, 164, 73),
                Color.FromArgb(142, 99, 35),
                Color.FromArgb(242, 207, 128),
                Color.FromArgb(18, 22, 29)),
            NorleTroButtonTone.Danger => (
                Color.FromArgb(92, 48, 50),
                Color.FromArgb(57, 31, 35),
                Color.FromArgb(159, 82, 82),
                Color.FromArgb(242, 222, 216)),
            NorleTroButtonTone.Quiet => (
                Color.FromArgb(46, 55, 68),
                Color.FromArgb(31, 38, 49),
                Color.FromArgb(84, 96, 112),
                Color.FromArgb(220, 228, 237)),
            _ => (
                Color.FromArgb(38, 75, 83),
                Color.FromArgb(25, 50, 59),
                Color.FromArgb(79, 128, 132),
                Color.FromArgb(230, 238, 239))
        };

        // In the switch above, the discard arm covers Secondary and any other tone value. A press
        // flattens the gradient to the darker bottom color.
        if (_pressed)
        {
            return (palette.Bottom, palette.Bottom, palette.Border, palette.Text);
        }

        if (_mouseOver)
        {
            // Hover lightens the top, bottom and border by factors .12, .08 and .18, and keeps the
            // text color.
            return (ControlPaint.Light(palette.Top, .12F), ControlPaint.Light(palette.Bottom, .08F), ControlPaint.Light(palette.Border, .18F), palette.Text);
        }

        return palette;
    }

    private static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
    {
        // Each corner is a 90-degree arc in a square twice the radius wide, starting top-left at
        // 180 degrees and going clockwise. Consecutive arcs are joined by straight edges, and
        // CloseFigure adds the left edge. With radius 5 each corner square is 10 by 10. The caller
        // disposes the returned path.
        var diameter = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
