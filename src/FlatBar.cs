/*
 * Paints a rounded progress bar: a full-width track, then an accent fill covering Value percent of
 * the width, repainting only when the clamped value changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// The companion app's setup bar, reproduced for Windows Forms.
internal sealed class FlatBar : Control
{
    private int value;

    public int Value
    {
        get { return value; }
        set
        {
            // Out-of-range input is clamped, so 150 stores 100 and -5 stores 0.
            int clamped = Math.Max(0, Math.Min(100, value));
            if (clamped != this.value) { this.value = clamped; Invalidate(); }
        }
    }

    public FlatBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(Parent == null ? Palette.Bg0 : Parent.BackColor);
        using (var brush = new SolidBrush(Palette.Bg2)) Fill(e.Graphics, brush, Width);
        // Width 200 at Value 25 gives 50 pixels; the fill is then widened to at least Height so
        // its two end caps never overlap.
        int filled = (int)(Width * value / 100.0);
        if (filled > 0)
            using (var brush = new SolidBrush(Palette.Accent)) Fill(e.Graphics, brush, Math.Max(filled, Height));
    }

    private void Fill(Graphics g, Brush b, int w)
    {
        int d = Height;
        using (var path = new GraphicsPath())
        {
            // The left cap spans x 0 to d and the right cap w - d to w, so the closed shape is
            // exactly w wide, with straight top and bottom edges joining the arcs.
            path.AddArc(0, 0, d, d, 90, 180);
            path.AddArc(w - d, 0, d, d, 270, 180);
            path.CloseFigure();
            g.FillPath(b, path);
        }
    }
}
