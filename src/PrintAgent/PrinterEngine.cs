/*
 * Lists the spooler's printers, recognises the supported label printer models and prints a job's
 * label. The job's kind picks its group of settings (asset: the Asset* settings; defect: the
 * unprefixed ones), which names the printer and gives the geometry. The label is laid out once,
 * in printer dots at 203 dpi, and then either sent as raw EPL2 over TCP (a printer named
 * tcp://host:port, or the group's network IP on port 9100) or drawn with System.Drawing through
 * the spooler for an installed printer.
 */
using System.Collections;
using System.Drawing;
using System.Drawing.Printing;
using System.Net.Sockets;
using System.Text;
using QRCoder;

namespace Lorvimex.PrintAgent;

/// <summary>
/// Impressão das etiquetas de patrimônio e de caixa/defeitos.
/// </summary>
public static class PrinterEngine
{
    public sealed record SupportedPrinter(string Name, string ProfileKey);

    /// <summary>
    /// The supported models, matched by substring in the printer name, with their profile keys.
    /// All of them take EPL2 (natively or through their EPL emulation); any other profile key
    /// prints through the spooler only.
    /// </summary>
    private static readonly (string Model, string ProfileKey)[] Models =
    {
        ("L42", "elgin_l42"), ("ZD421", "zebra_zd421"), ("OS-214", "argox_os214"), ("TE200", "tsc_te200")
    };

    /// <summary>
    /// 203 dpi is 8 dots per millimetre.
    /// </summary>
    private const double DotsPerMm = 8;

    /// <summary>
    /// Heights in dots of EPL2's fonts 1 to 4 at 203 dpi; their widths are 8, 10, 12 and 14 dots.
    /// </summary>
    private static readonly int[] FontHeights = { 12, 16, 20, 24 };

    public static IReadOnlyList<string> GetInstalledPrinters()
    {
        try
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }
        catch (Exception ex)
        {
            // Under WinPE the spooler service usually isn't running and the list throws; that
            // means no installed printer, and tcp:// printers still work.
            AgentLog.Write("Falha ao listar as impressoras instaladas.", ex);
            return Array.Empty<string>();
        }
    }

    public static SupportedPrinter? DetectConnectedSupportedPrinter() =>
        GetInstalledPrinters()
            .SelectMany(name => Models.Where(m => name.Contains(m.Model, StringComparison.OrdinalIgnoreCase))
                                      .Select(m => new SupportedPrinter(name, m.ProfileKey)))
            .FirstOrDefault();

    public static bool SupportsRawEpl(string profileKey) =>
        Models.Any(m => string.Equals(m.ProfileKey, (profileKey ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prints the job on the calling thread and throws with a message for the portal on failure.
    /// A printer name wins over the network IP; with neither, the group has no printer.
    /// </summary>
    public static void Print(AgentSettings settings, AgentPrintJob job)
    {
        var group = GroupOf(settings, job);
        var printer = (group.Printer ?? "").Trim();
        var ip = (group.NetworkIp ?? "").Trim();
        if (printer.Length == 0 && ip.Length == 0)
            throw new InvalidOperationException($"Nenhuma impressora configurada para a etiqueta de {group.Name}.");

        if (printer.Length == 0 || printer.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
        {
            var uri = printer.Length == 0 ? null : new Uri(printer);
            var host = uri?.DnsSafeHost ?? ip;
            var port = uri is { Port: > 0 } ? uri.Port : 9100;
            if (!SupportsRawEpl(group.ProfileKey))
                throw new InvalidOperationException($"O perfil \"{group.ProfileKey}\" da impressora de {group.Name} não aceita EPL; para a impressora em {host}:{port} escolha um perfil EPL ou use uma impressora instalada no Windows.");
            SendRaw(host, port, Encoding.GetEncoding(1252).GetBytes(Epl(group, Layout(group, job))));
            return;
        }

        PrintToSpooler(group, printer, Layout(group, job));
    }

    private sealed record Group(
        string Name, string Printer, string NetworkIp, string ProfileKey,
        double LabelWidthMm, double LabelHeightMm, double PageWidthMm, double PageHeightMm,
        double MarginLeftMm, double MarginTopMm, int Columns, double HorizontalGapMm, double FontScale,
        string SensorMode, double GapOrMarkMm, double SensorOffsetMm, bool Rotate180)
    {
        public bool BlackMark => string.Equals(SensorMode, "BlackMark", StringComparison.OrdinalIgnoreCase);
    }

    private static Group GroupOf(AgentSettings s, AgentPrintJob job) => job.IsAsset
        ? new("patrimônio", s.AssetPrinterName, s.AssetNetworkPrinterIp, s.AssetPrinterProfileKey,
            s.AssetLabelWidthMm, s.AssetLabelHeightMm, s.AssetPageWidthMm, s.AssetPageHeightMm,
            s.AssetMarginLeftMm, s.AssetMarginTopMm, Math.Max(1, s.AssetColumns), s.AssetHorizontalGapMm, s.AssetFontScale,
            s.AssetSensorMode, s.AssetGapOrMarkMm, s.AssetSensorOffsetMm, s.AssetRotate180)
        : new("caixa / defeitos", s.PrinterName, s.NetworkPrinterIp, s.PrinterProfileKey,
            s.DefectLabelWidthMm, s.DefectLabelHeightMm, s.DefectPageWidthMm, s.DefectPageHeightMm,
            s.DefectMarginLeftMm, s.DefectMarginTopMm, 1, 0, 1.0,
            s.SensorMode, s.GapOrMarkMm, s.SensorOffsetMm, s.Rotate180);

    private abstract record Item(int X, int Y);
    private sealed record TextItem(int X, int Y, int Font, int Mult, string Value) : Item(X, Y);
    private sealed record QrItem(int X, int Y, int Module, string Value) : Item(X, Y);

    private static int Dots(double mm) => (int)Math.Round(mm * DotsPerMm);

    /// <summary>
    /// Lays the label out in dots: the QR code of the equipment id on the left, the id, serial
    /// number, manufacturer and model beside it and, on a defect label, the defects below. An
    /// asset row holds Columns labels side by side and each gets the same tag, so none of the row
    /// is fed out blank.
    /// </summary>
    private static List<Item> Layout(Group g, AgentPrintJob job)
    {
        var items = new List<Item>();
        var label = job.Label;
        var pad = job.IsAsset ? 8 : 16;
        var module = job.IsAsset ? 4 : 6;
        var qrSize = (QrMatrix(label.EquipmentId).Count - 8) * module;
        var bottom = Dots(g.MarginTopMm) + Dots(g.LabelHeightMm);
        int y = 0;

        for (var column = 0; column < g.Columns; column++)
        {
            var x = Dots(g.MarginLeftMm) + column * (Dots(g.LabelWidthMm) + Dots(g.HorizontalGapMm));
            var top = Dots(g.MarginTopMm) + pad;
            items.Add(new QrItem(x + pad, top, module, label.EquipmentId));
            y = top;
            var textX = x + 2 * pad + qrSize;
            Text(textX, job.IsAsset ? 20 : 48, label.EquipmentId);
            Text(textX, job.IsAsset ? 12 : 24, "S/N: " + label.SerialNumber);
            Text(textX, job.IsAsset ? 12 : 24, label.Manufacturer);
            Text(textX, job.IsAsset ? 12 : 24, label.Model);
            y = Math.Max(y, top + qrSize);
        }

        if (!job.IsAsset)
        {
            var x = Dots(g.MarginLeftMm) + pad;
            y += pad;
            Text(x, 24, "DEFEITOS");
            var (_, mult, _, width) = Font(16);
            var perLine = Math.Max(10, (Dots(g.LabelWidthMm) - 2 * pad) / (width * mult));
            foreach (var defect in label.Defects ?? Array.Empty<DefectItem>())
                foreach (var line in Wrap("- " + defect.Name + (string.IsNullOrWhiteSpace(defect.Detail) ? "" : ": " + defect.Detail), perLine))
                    if (y + Font(16).Height <= bottom - pad) Text(x, 16, line);
        }

        return items;

        void Text(int x, int height, string value)
        {
            var (font, mult, h, _) = Font(height);
            items.Add(new TextItem(x, y, font, mult, value ?? ""));
            y += h + h / 4;
        }

        // The largest EPL font, times a whole multiplier, that fits the height scaled by the
        // group's font scale.
        (int Font, int Mult, int Height, int Width) Font(int height)
        {
            var target = height * (g.FontScale > 0 ? g.FontScale : 1);
            var mult = Math.Max(1, (int)(target / FontHeights[3]));
            var index = Array.FindLastIndex(FontHeights, h => h * mult <= target);
            if (index < 0) index = 0;
            return (index + 1, mult, FontHeights[index] * mult, (8 + 2 * index) * mult);
        }
    }

    private static IEnumerable<string> Wrap(string text, int width)
    {
        var line = "";
        foreach (var word in text.Split(' '))
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                yield return line;
                line = "";
            }
            line = line.Length == 0 ? word : line + " " + word;
        }
        if (line.Length > 0) yield return line;
    }

    /// <summary>
    /// QRCoder's module matrix, with its four-module quiet zone on each side.
    /// </summary>
    private static List<BitArray> QrMatrix(string value)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(value ?? "", QRCodeGenerator.ECCLevel.M);
        return data.ModuleMatrix.ToList();
    }

    /// <summary>
    /// EPL2: character set Windows-1252, page width (q), label length with its gap or black mark
    /// (Q), print direction (ZT, or ZB for 180°), then the image (N clears it) and one copy (P1).
    /// </summary>
    private static string Epl(Group g, List<Item> items)
    {
        var offset = Dots(g.SensorOffsetMm);
        var sensor = g.BlackMark
            ? $",B{Dots(g.GapOrMarkMm)},{(offset < 0 ? "-" : "+")}{Math.Abs(offset)}"
            : $",{Dots(g.GapOrMarkMm)}" + (offset == 0 ? "" : $",{(offset < 0 ? "-" : "+")}{Math.Abs(offset)}");
        var epl = new StringBuilder("\nI8,A,001\n")
            .Append($"q{Dots(g.PageWidthMm)}\n")
            .Append($"Q{Dots(g.LabelHeightMm)}{sensor}\n")
            .Append(g.Rotate180 ? "ZB\n" : "ZT\n")
            .Append("N\n");
        foreach (var item in items)
            epl.Append(item switch
            {
                TextItem t => $"A{t.X},{t.Y},0,{t.Font},{t.Mult},{t.Mult},N,\"{Escape(t.Value)}\"\n",
                QrItem q => $"b{q.X},{q.Y},Q,m2,s{q.Module},eM,iA,\"{Escape(q.Value)}\"\n",
                _ => ""
            });
        return epl.Append("P1\n").ToString();

        static string Escape(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
    }

    private static void SendRaw(string host, int port, byte[] data)
    {
        try
        {
            using var client = new TcpClient();
            var connecting = client.BeginConnect(host, port, null, null);
            if (!connecting.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
                throw new IOException($"A impressora em {host}:{port} não respondeu.");
            client.EndConnect(connecting);
            using var stream = client.GetStream();
            stream.Write(data, 0, data.Length);
        }
        catch (SocketException ex)
        {
            throw new IOException($"Não foi possível enviar a etiqueta para {host}:{port}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Draws the same layout through the spooler: onto a bitmap at the printer's 203 dpi, one
    /// pixel per dot, turned half a turn when the group prints rotated, and laid on the page in
    /// millimetres.
    /// </summary>
    private static void PrintToSpooler(Group g, string printer, List<Item> items)
    {
        using var document = new PrintDocument { DocumentName = "LORVIMEX · etiqueta de " + g.Name };
        document.PrinterSettings.PrinterName = printer;
        if (!document.PrinterSettings.IsValid)
            throw new InvalidOperationException($"A impressora \"{printer}\" não está instalada neste computador.");

        using var image = new Bitmap(Math.Max(1, Dots(g.PageWidthMm)), Math.Max(1, Dots(g.PageHeightMm)));
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.Clear(Color.White);
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            foreach (var item in items)
            {
                if (item is TextItem t)
                {
                    using var font = new Font(FontFamily.GenericSansSerif, FontHeights[t.Font - 1] * t.Mult * 0.8f, GraphicsUnit.Pixel);
                    graphics.DrawString(t.Value, font, Brushes.Black, t.X, t.Y);
                }
                else if (item is QrItem q)
                {
                    var matrix = QrMatrix(q.Value);
                    for (var row = 4; row < matrix.Count - 4; row++)
                        for (var column = 4; column < matrix.Count - 4; column++)
                            if (matrix[row][column])
                                graphics.FillRectangle(Brushes.Black, q.X + (column - 4) * q.Module, q.Y + (row - 4) * q.Module, q.Module, q.Module);
                }
            }
        }
        if (g.Rotate180) image.RotateFlip(RotateFlipType.Rotate180FlipNone);

        // PaperSize takes hundredths of an inch.
        document.DefaultPageSettings.PaperSize = new PaperSize("Etiqueta", Hundredths(g.PageWidthMm), Hundredths(g.PageHeightMm));
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.PrintPage += (_, e) =>
        {
            e.Graphics!.PageUnit = GraphicsUnit.Millimeter;
            e.Graphics.DrawImage(image, 0, 0, (float)g.PageWidthMm, (float)g.PageHeightMm);
        };
        document.Print();

        static int Hundredths(double mm) => (int)Math.Round(mm / 25.4 * 100);
    }
}
