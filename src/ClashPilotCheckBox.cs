/*
 * Draws a check box entirely itself: a rounded 18-pixel square that is filled gold when checked
 * and enabled, a dark tick when checked, and the label from TextOffset rightward, with grey tones
 * when disabled. Changes to the checked or enabled state invalidate the control so the custom
 * paint follows them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public class ClashPilotCheckBox : CheckBox
{
    /// <summary>
    /// Left edge of the label rectangle in pixels, leaving room for the box drawn from x 1 to 19.
    /// </summary>
    public int TextOffset = 29;
    public ClashPilotCheckBox()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
        // UserPaint with double buffering makes OnPaint do all the drawing, and ResizeRedraw
        // repaints on size changes.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = 28; Cursor = Cursors.Hand;
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Clears only when BackColor has some opacity, so a transparent BackColor leaves the
        // background that is already painted.
        if (BackColor.A > 0) e.Graphics.Clear(BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        int box = 18, top = (Height - box) / 2;
        Color border = Enabled ? Color.FromArgb(180, 166, 125) : Color.FromArgb(95, 98, 104);
        Color fill = Checked && Enabled ? Color.FromArgb(240, 190, 70) : Color.FromArgb(29, 32, 37);
        using (var path = new GraphicsPath())
        {
            // Four 6-pixel corner arcs trace a rounded square 18 pixels high, centred vertically
            // by top.
            path.AddArc(1, top, 6, 6, 180, 90); path.AddArc(box - 5, top, 6, 6, 270, 90);
            path.AddArc(box - 5, top + box - 6, 6, 6, 0, 90); path.AddArc(1, top + box - 6, 6, 6, 90, 90);
            path.CloseFigure();
            using (var brush = new SolidBrush(fill)) e.Graphics.FillPath(brush, path);
            using (var pen = new Pen(Checked && Enabled ? Color.FromArgb(240, 190, 70) : border, 1.5F))
                e.Graphics.DrawPath(pen, path);
        }
        if (Checked)
            using (var pen = new Pen(Enabled ? Color.FromArgb(22, 24, 28) : border, 2.3F))
            {
                pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                // The tick falls from the box's left side to a low point and rises to the right,
                // staying inside the box.
                e.Graphics.DrawLines(pen, new Point[] { new Point(5, top + 9), new Point(8, top + 12), new Point(15, top + 5) });
            }
        var textRect = new Rectangle(TextOffset, 0, Math.Max(0, Width - TextOffset), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, textRect,
            Enabled ? ForeColor : SystemColors.GrayText,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        // The focus rectangle surrounds only the label, and it is drawn only when keyboard focus
        // cues are shown.
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, textRect);
    }
    /// <summary>
    /// Invalidate repaints the control so the box reflects the new checked or enabled state.
    /// </summary>
    protected override void OnCheckedChanged(System.EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
    protected override void OnEnabledChanged(System.EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
}
