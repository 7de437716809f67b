using System.Drawing;
using System.Windows.Forms;

namespace NetDetect.UI;

/// <summary>
/// Paints the menu strip and its drop-downs in the form's dark palette.
/// </summary>
public class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    private static readonly Color StripBackground = Color.FromArgb(18, 22, 28);
    private static readonly Color DropDownBackground = Color.FromArgb(24, 29, 38);
    private static readonly Color Selected = Color.FromArgb(30, 41, 59);
    private static readonly Color Border = Color.FromArgb(45, 55, 72);
    private static readonly Color Text = Color.FromArgb(226, 232, 240);

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using (var brush = new SolidBrush(e.ToolStrip is ToolStripDropDown ? DropDownBackground : StripBackground))
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDown)
            using (var pen = new Pen(Border))
                e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        using (var brush = new SolidBrush(DropDownBackground))
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // A drop-down does not take its owner's renderer on every platform, so it is handed on here.
        if (e.Item is ToolStripMenuItem item && item.HasDropDownItems && item.DropDown.Renderer != this)
            item.DropDown.Renderer = this;

        if (e.Item.Selected || e.Item.Pressed)
            using (var brush = new SolidBrush(Selected))
                e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using (var pen = new Pen(Border))
            e.Graphics.DrawLine(pen, 4, e.Item.Height / 2, e.Item.Width - 4, e.Item.Height / 2);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextColor = Text;
        base.OnRenderItemText(e);
    }
}
