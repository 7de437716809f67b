using System;
using System.Drawing;
using System.Windows.Forms;
using NetDetect.Models;

namespace NetDetect.UI;

/// <summary>
/// Wide banner with the physical link state, coloured by state, and the link uptime.
/// </summary>
public class CarrierBanner : Control
{
    private static readonly Font StateFont = new Font("Segoe UI", 16f, FontStyle.Bold);
    private static readonly Font DetailFont = new Font("Segoe UI", 10f, FontStyle.Bold);

    private CarrierState _carrier = CarrierState.NoCarrier;
    private TimeSpan _linkUptime = TimeSpan.Zero;

    public CarrierState Carrier { get => _carrier; set { _carrier = value; Invalidate(); } }
    public TimeSpan LinkUptime { get => _linkUptime; set { _linkUptime = value; Invalidate(); } }

    public CarrierBanner()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(18, 22, 28);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var (back, fore, state, detail) = _carrier switch
        {
            CarrierState.CarrierUp => (Color.FromArgb(6, 95, 70), Color.FromArgb(52, 211, 153), "🟢 CARRIER DETECTADO (CONECTADO)",
                $"Link ativo há {(int)_linkUptime.TotalHours:00}:{_linkUptime.Minutes:00}:{_linkUptime.Seconds:00}"),
            CarrierState.Negotiating => (Color.FromArgb(113, 63, 18), Color.FromArgb(250, 204, 21), "🟡 NEGOCIANDO LINK...",
                "Aguardando a porta do switch"),
            _ => (Color.FromArgb(127, 29, 29), Color.FromArgb(248, 113, 113), "🔴 NO CARRIER (DESCONECTADO)",
                "Conecte o cabo de rede à porta do switch")
        };

        var g = e.Graphics;
        var rect = new Rectangle(4, 4, Width - 9, Height - 9);
        using (var path = RoundedButton.CreateRoundedPath(rect, 6))
        {
            using (var brush = new SolidBrush(back)) g.FillPath(brush, path);
            using (var pen = new Pen(fore, 1.5f)) g.DrawPath(pen, path);
        }

        var inner = Rectangle.Inflate(rect, -18, 0);
        TextRenderer.DrawText(g, state, StateFont, inner, fore, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, detail, DetailFont, inner, Color.FromArgb(226, 232, 240), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
    }
}
