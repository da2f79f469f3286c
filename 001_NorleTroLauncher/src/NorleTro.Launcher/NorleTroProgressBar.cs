/*
 * Draws a custom progress bar with a dark track, a gradient fill whose width follows Value within
 * Minimum..Maximum, and a centered percentage. The setters keep Minimum below Maximum and Value
 * inside the range, and each change repaints.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NorleTro.Launcher;

internal sealed class NorleTroProgressBar : Control
{
    private int _minimum;
    private int _maximum = 100;
    private int _value;
    private NorleTroProgressTone _tone;

    public NorleTroProgressBar()
    {
        Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold);
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public int Minimum
    {
        get => _minimum;
        set
        {
            // Minimum is capped at Maximum - 1, so the range is never empty and OnPaint never
            // divides by zero; with Maximum 100, setting 200 gives 99. Reassigning Value re-clamps
            // it into the new range.
            _minimum = Math.Min(value, _maximum - 1);
            Value = _value;
        }
    }

    public int Maximum
    {
        get => _maximum;
        set
        {
            // The same rule applies from the other side: with Minimum 0 and Value 80, setting
            // Maximum 50 keeps 50 and pulls Value down to 50.
            _maximum = Math.Max(value, _minimum + 1);
            Value = _value;
        }
    }

    public int Value
    {
        get => _value;
        set
        {
            // Math.Clamp throws when its minimum exceeds its maximum, and the Minimum and Maximum
            // setters keep that from happening.
            _value = Math.Clamp(value, _minimum, _maximum);
            Invalidate();
        }
    }

    public NorleTroProgressTone Tone
    {
        get => _tone;
        set
        {
            _tone = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        using var track = new SolidBrush(Color.FromArgb(19, 24, 32));
        using var border = new Pen(Color.FromArgb(78, 90, 105));

        e.Graphics.FillRectangle(track, bounds);
        e.Graphics.DrawRectangle(border, bounds);

        var percentDecimal = (double)(Value - Minimum) / (Maximum - Minimum);
        // The fill spans Width - 4, which leaves a 2-pixel inset on each side: at Width 204 and
        // Value 25 of 0..100 it is 50 pixels wide, and at the minimum it is 0, so nothing is
        // drawn.
        var fillWidth = (int)Math.Round(Math.Max(0, Width - 4) * percentDecimal);

        if (fillWidth > 0)
        {
            var fillBounds = new Rectangle(2, 2, fillWidth, Math.Max(1, Height - 4));
            var (top, bottom) = Tone switch
            {
                NorleTroProgressTone.Ready => (Color.FromArgb(86, 167, 123), Color.FromArgb(45, 105, 76)),
                NorleTroProgressTone.Error => (Color.FromArgb(177, 83, 79), Color.FromArgb(105, 47, 49)),
                _ => (Color.FromArgb(217, 178, 91), Color.FromArgb(141, 101, 42))
            };

            using var fill = new LinearGradientBrush(fillBounds, top, bottom, LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(fill, fillBounds);
        }

        // The label rounds, so Value 1 on a 0..3 range shows 33%.
        var percent = (int)Math.Round(percentDecimal * 100);
        TextRenderer.DrawText(
            e.Graphics,
            $"{percent}%",
            Font,
            ClientRectangle,
            Color.FromArgb(235, 239, 242),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
