/*
 * Draws a progress strip that shows an activity text, a clamped percentage and a timing text.
 * UpdateProgress stores these three values and invalidates the control, and OnPaint redraws the
 * whole strip from them: a light track, a filled bar for the percentage, the activity text on the
 * left, the percentage with timing on the right, and a border.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Timeserver.App;

/// <summary>Fortschrittsleiste für Prüfläufe mit Tätigkeit, Prozentwert und Zeitangaben.</summary>
internal sealed class ProgressStrip : Control
{
    public ProgressStrip()
    {
        // OnPaint fills the entire client area itself, so user painting with double buffering lets
        // it redraw without background erasing and flicker.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Height = 30;
        Font = new Font("Segoe UI", 9f, FontStyle.Bold);
    }

    private int _value;
    private string _activity = "Bereit";
    private string _timing = "ETA wird ermittelt · Ende wird ermittelt";
    public void UpdateProgress(string activity, int value, string timing)
    {
        _activity = activity;
        // Clamping keeps the bar inside the track, so 130 paints as 100 and -5 paints as 0.
        _value = Math.Clamp(value, 0, 100);
        _timing = timing;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Rectangle area = ClientRectangle;
        using var track = new SolidBrush(Color.FromArgb(225, 232, 238));
        // The bar turns green only when the value is exactly 100.
        using var bar = new SolidBrush(_value == 100 ? Color.FromArgb(31, 153, 104) : Color.FromArgb(26, 126, 164));
        e.Graphics.FillRectangle(track, area);
        // The width scales with the value, so a 300 px wide strip at 45 gets a 135 px bar.
        e.Graphics.FillRectangle(bar, new Rectangle(0, 0, (int)(area.Width * _value / 100.0), area.Height));
        string progress = $"{_value}% · {_timing}";
        Size measured = TextRenderer.MeasureText(progress, Font);
        // The activity column gets whatever the right-hand text leaves over, less a 20 px gap; at
        // 400 px width with 180 px of text that is 200 px, and never less than 20.
        int progressWidth = Math.Max(20, area.Width - measured.Width - 20);

        TextRenderer.DrawText(e.Graphics, _activity, Font, new Rectangle(8, 0, progressWidth, area.Height), Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        // The right column starts 8 px after the activity column and ends 6 px before the edge,
        // with right alignment and an ellipsis when space runs short.
        TextRenderer.DrawText(e.Graphics, progress, Font, new Rectangle(progressWidth + 8, 0, area.Width - progressWidth - 14, area.Height), Color.White, TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        ControlPaint.DrawBorder(e.Graphics, area, Color.FromArgb(160, 173, 183), ButtonBorderStyle.Solid);
    }
}
