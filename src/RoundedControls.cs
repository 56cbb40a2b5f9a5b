using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Owner-drawn dark combo box; subclasses may draw their own items.
/// </summary>
public class RoundedComboBox : ComboBox
{
    public RoundedComboBox()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        BackColor = Color.FromArgb(29, 32, 37);
        ForeColor = Color.FromArgb(238, 241, 245);
        ItemHeight = 24;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Bounds.Width <= 0) return;
        string text = e.Index >= 0 ? GetItemText(Items[e.Index]) : Text;
        using (var brush = new SolidBrush((e.State & DrawItemState.Selected) == 0 ? BackColor : Color.FromArgb(65, 58, 35)))
            e.Graphics.FillRectangle(brush, e.Bounds);
        TextRenderer.DrawText(e.Graphics, text, Font, e.Bounds, ForeColor, TextFormatFlags.VerticalCenter);
    }
}

/// <summary>
/// Flat button with rounded corners. With HoverEffects off, hovering and pressing keep the
/// button's own colour.
/// </summary>
public class RoundedButton : Button
{
    private bool hoverEffects = true;
    public bool HoverEffects { get { return hoverEffects; } set { hoverEffects = value; OnBackColorChanged(EventArgs.Empty); } }

    public RoundedButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.FromArgb(240, 190, 70);
        ForeColor = Color.FromArgb(22, 24, 28);
        Cursor = Cursors.Hand;
    }

    protected override void OnBackColorChanged(EventArgs e)
    {
        base.OnBackColorChanged(e);
        FlatAppearance.MouseOverBackColor = hoverEffects ? ControlPaint.Light(BackColor, 0.2f) : BackColor;
        FlatAppearance.MouseDownBackColor = hoverEffects ? ControlPaint.Dark(BackColor, 0.1f) : BackColor;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        RoundedInputRegion.Apply(this);
    }
}

public static class RoundedInputRegion
{
    /// <summary>
    /// Clips a text box or button to the same rounded shape that RoundedPanel draws.
    /// </summary>
    public static void Apply(Control box)
    {
        if (box.Width <= 0 || box.Height <= 0) return;
        using (var path = RoundedPanel.Shape(box.Width, box.Height, 6)) { var old = box.Region; box.Region = new Region(path); if (old != null) old.Dispose(); }
    }
}
