using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Windows.Forms;
using NetDetect.Models;

namespace NetDetect.Services;

public class EvidenceResult
{
    public bool Success { get; set; }
    public string ImagePath { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Saves evidence into one folder under the user's documents: a PNG of the window per capture and
/// a CSV inventory (';'-separated, UTF-8 with BOM so a spreadsheet reads the accents).
/// </summary>
public static class EvidenceService
{
    private const char Separator = ';';

    private static readonly string[] CsvHeader =
    {
        "Data/Hora", "Etiqueta", "Evento", "Placa de Rede", "MAC", "Carrier", "Velocidade Link", "IP", "Máscara",
        "Gateway", "DHCP", "DNS", "Ping", "Servidor de Teste", "Duração (s)", "Threads", "Vazão Média",
        "Pico Máx", "Pico Mín", "Status do Teste"
    };

    public static string GetEvidenceFolder()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NetDetect_Evidencias");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string GetCsvPath() => Path.Combine(GetEvidenceFolder(), "Inventario_NetDetect.csv");

    public static EvidenceResult CaptureEvidence(Form form, NetworkInfoSnapshot snapshot, string label, string pingStatus)
    {
        try
        {
            string name = string.IsNullOrWhiteSpace(label) ? "Sem_Etiqueta" : label.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            string imagePath = Path.Combine(GetEvidenceFolder(), $"{name}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.png");

            using (var bitmap = new Bitmap(form.Width, form.Height))
            {
                // A print of the screen area the window covers, as the user sees it.
                using (var g = Graphics.FromImage(bitmap))
                    g.CopyFromScreen(form.Bounds.Location, Point.Empty, form.Size);
                bitmap.Save(imagePath, ImageFormat.Png);
                AppendRowToCsv(snapshot, label, pingStatus, "Captura_Evidencia");
                try { Clipboard.SetImage(bitmap); } catch { } // the clipboard may be held by another program
            }

            SoundService.PlayShutter();
            return new EvidenceResult { Success = true, ImagePath = imagePath, Message = "Evidência salva em " + imagePath };
        }
        catch (Exception ex)
        {
            return new EvidenceResult { Success = false, Message = "Falha ao salvar a evidência: " + ex.Message };
        }
    }

    public static void AppendRowToCsv(NetworkInfoSnapshot snapshot, string label, string pingStatus, string eventType)
    {
        string path = GetCsvPath();
        var text = new StringBuilder();
        if (!File.Exists(path)) text.AppendLine(ToCsvLine(CsvHeader));

        text.AppendLine(ToCsvLine(new[]
        {
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), label, eventType, snapshot.AdapterName, snapshot.MacAddress,
            snapshot.CarrierDescription, snapshot.SpeedFormatted, snapshot.IpAddressString, snapshot.SubnetMaskFormatted,
            snapshot.GatewayFormatted, snapshot.DhcpServerFormatted, snapshot.DnsServersFormatted, pingStatus,
            snapshot.IPerfServer, snapshot.SpeedDuration.ToString(), snapshot.SpeedThreads.ToString(),
            snapshot.IPerfBandwidthFormatted, snapshot.IPerfMaxFormatted, snapshot.IPerfMinFormatted, snapshot.IPerfStatus
        }));
        File.AppendAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    private static string ToCsvLine(IEnumerable<string> fields) =>
        string.Join(Separator.ToString(), fields.Select(field =>
            field.IndexOfAny(new[] { Separator, '"', '\r', '\n' }) >= 0 ? "\"" + field.Replace("\"", "\"\"") + "\"" : field));
}
