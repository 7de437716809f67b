using System.Drawing;
using System.Windows.Forms;

namespace NetDetect.UI;

/// <summary>
/// Dashboard card: a title, a large value in ValueColor and a subtitle in SubtitleColor, repainted
/// whenever one of them changes. Child controls (such as a copy button) sit on top of it.
/// </summary>
public class InfoCard : Panel
{
    private static readonly Font TitleFont = new Font("Segoe UI", 9f, FontStyle.Bold);
    private static readonly Font ValueFont = new Font("Segoe UI", 15f, FontStyle.Bold);
    private static readonly Font SubtitleFont = new Font("Segoe UI", 8.5f, FontStyle.Regular);

    private string _title = string.Empty;
    private string _valueText = string.Empty;
    private string _subtitle = string.Empty;
    private Color _valueColor = Color.White;
    private Color _subtitleColor = Color.FromArgb(148, 163, 184);

    public string Title { get => _title; set { _title = value; Invalidate(); } }
    public string ValueText { get => _valueText; set { _valueText = value; Invalidate(); } }
    public string Subtitle { get => _subtitle; set { _subtitle = value; Invalidate(); } }
    public Color ValueColor { get => _valueColor; set { _valueColor = value; Invalidate(); } }
    public Color SubtitleColor { get => _subtitleColor; set { _subtitleColor = value; Invalidate(); } }

    public InfoCard()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(24, 29, 38);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using (var pen = new Pen(Color.FromArgb(45, 55, 72), 1f))
            g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

        const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        int width = Width - 28;
        TextRenderer.DrawText(g, _title, TitleFont, new Rectangle(14, 8, width, 20), Color.FromArgb(148, 163, 184), flags);
        TextRenderer.DrawText(g, _valueText, ValueFont, new Rectangle(14, 28, width, Height - 56), _valueColor, flags);
        TextRenderer.DrawText(g, _subtitle, SubtitleFont, new Rectangle(14, Height - 26, width, 18), _subtitleColor, flags);
    }
}
