using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Compact vector lock drawn from an arc, a rectangle and a keyhole dot.
/// </summary>
public sealed class LockIcon : Control
{
    public LockIcon()
    {
        // The arc, body and keyhole below are laid out for this 15x18 box.
        Size = new Size(15, 18);
        ForeColor = Color.FromArgb(240, 190, 70);
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(ForeColor, 1.8f))
        using (var brush = new SolidBrush(ForeColor))
        {
            // The upper half-ellipse forms the shackle, and its ends at y 8 meet the body's top edge.
            e.Graphics.DrawArc(pen, 3, 0, 9, 16, 180, 180);
            // The body spans 1..14 by 8..17, so its right and bottom edges fall on the last pixel.
            e.Graphics.DrawRectangle(pen, 1, 8, 13, 9);
            e.Graphics.FillEllipse(brush, 6, 11, 3, 3);
        }
    }
}

public sealed class SessionDisconnectedException : Exception
{
    public SessionDisconnectedException() : base("Clash of Clans connection lost.") { }
}
