/*
 * Owner-draws combo entries, showing any entry that starts with an em dash as a greyed heading.
 */
using System.Drawing;
using System.Windows.Forms;

public class UpgradeChoiceBox : RoundedComboBox
{
    public static bool Heading(string value) { return value.StartsWith("—"); }
    /// <summary>
    /// Index -1 draws the edit text; headings never get the selected fill, and zero-width bounds
    /// skip drawing.
    /// </summary>
    protected override void OnDrawItem(DrawItemEventArgs e) { if (e.Bounds.Width <= 0) return; string text = e.Index >= 0 ? GetItemText(Items[e.Index]) : Text; bool heading = Heading(text); using (var backBrush = new SolidBrush(heading || (e.State & DrawItemState.Selected) == 0 ? BackColor : Color.FromArgb(65, 58, 35))) e.Graphics.FillRectangle(backBrush, e.Bounds); TextRenderer.DrawText(e.Graphics, text, Font, e.Bounds, heading || !Enabled ? Color.FromArgb(160, 168, 180) : Color.FromArgb(238, 241, 245), TextFormatFlags.VerticalCenter); }
}
