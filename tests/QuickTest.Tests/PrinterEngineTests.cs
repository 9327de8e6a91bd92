using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lorvimex.QuickTest.Tests;

public class PrinterEngineTests
{
    /// <summary>
    /// One label serves every test; its defect line should appear only on defect labels.
    /// </summary>
    private static readonly AgentLabel Label = new("EQ-0042", "SN-77X", "Dell", "Latitude 5490", new[] { new DefectItem("Teclado", "Tecla A falha") });

    /// <summary>
    /// Prints the job to a tcp:// printer on a loopback listener and returns the EPL it received.
    /// </summary>
    private static string PrintToListener(string kind, Func<string, AgentSettings> settingsFor)
    {
        // Port 0 lets the system pick a free port, which is read back for the printer address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var printer = $"tcp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            var accepting = listener.AcceptTcpClientAsync();
            var printing = Task.Run(() => PrinterEngine.Print(settingsFor(printer), new AgentPrintJob(1, kind, Label)));
            // WaitAny returns 0 once the engine has connected; otherwise a print that already
            // failed rethrows its exception here, instead of the test blocking on an accept that
            // will never come.
            if (Task.WaitAny(new Task[] { accepting, printing }, 10000) != 0) printing.GetAwaiter().GetResult();
            using var client = accepting.Result;
            using var received = new MemoryStream();
            // CopyTo returns only when the engine closes its side, so the whole job is in hand
            // before the print task is joined.
            client.GetStream().CopyTo(received);
            printing.GetAwaiter().GetResult();
            // Code page 1252 turns each received byte into one character.
            return Encoding.GetEncoding(1252).GetString(received.ToArray());
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void AssetLabelReachesTcpPrinterAsEplWithJobValuesAndGeometry()
    {
        var epl = PrintToListener("asset", printer => new AgentSettings
        {
            AssetPrinterName = printer, AssetColumns = 2, AssetMarginLeftMm = 2, AssetPageWidthMm = 72, AssetLabelHeightMm = 30, AssetFontScale = 3
        });
        var lines = epl.Split('\n');

        // At 8 dots per mm, which the 24-dot offset of 3 mm below bears out, the 72 mm page gives
        // q576 and the 30 mm label gives Q240.
        Assert.Contains("q576", lines);
        Assert.Contains("Q240,24", lines);
        Assert.Contains("ZT", lines);
        Assert.Equal("P1", lines.Last(line => line.Length > 0));
        // One QR code of the id per column: 2 mm margin plus 1 mm padding, then one 34 mm label on.
        Assert.Equal(new[] { "b24,8,Q,m2,s4,eM,iA,\"EQ-0042\"", "b296,8,Q,m2,s4,eM,iA,\"EQ-0042\"" }, lines.Where(line => line.StartsWith("b")));
        // Font scale 3: the id's 20 dots become font 4 (24 dots) doubled.
        Assert.Contains(lines, line => line.EndsWith(",0,4,2,2,N,\"EQ-0042\""));
        Assert.Contains(lines, line => line.EndsWith("\"S/N: SN-77X\""));
        Assert.Contains(lines, line => line.EndsWith("\"Dell\""));
        Assert.Contains(lines, line => line.EndsWith("\"Latitude 5490\""));
        Assert.DoesNotContain("Teclado", epl);
    }

    /// <summary>
    /// The printer of the other group isn't installed and its rotation and sensor are the opposite
    /// ones, so these lines can only come from the settings of the group being printed.
    /// </summary>
    [Theory]
    [InlineData("asset", true, "BlackMark", "q840", "Q172,B24,+0", "ZB")]
    [InlineData("defect", false, "Gap", "q820", "Q1200,24", "ZT")]
    public void EachGroupPrintsOnItsOwnPrinterWithItsOwnGeometry(string kind, bool rotate, string sensor, string width, string length, string direction)
    {
        // The other group gets a printer that isn't installed and the opposite rotation and sensor.
        var other = sensor == "Gap" ? "BlackMark" : "Gap";
        var epl = PrintToListener(kind, printer => kind == "asset"
            ? new AgentSettings { AssetPrinterName = printer, AssetRotate180 = rotate, AssetSensorMode = sensor, PrinterName = "Impressora inexistente", Rotate180 = !rotate, SensorMode = other }
            : new AgentSettings { PrinterName = printer, Rotate180 = rotate, SensorMode = sensor, AssetPrinterName = "Impressora inexistente", AssetRotate180 = !rotate, AssetSensorMode = other });
        var lines = epl.Split('\n');

        Assert.Contains(width, lines);
        Assert.Contains(length, lines);
        Assert.Contains(direction, lines);
        // Only the defect label lists the defects.
        Assert.Equal(kind == "defect", lines.Any(line => line.EndsWith("\"- Teclado: Tecla A falha\"")));
    }

    /// <summary>
    /// One case has no asset printer; in the other, the defect printer's profile is refused before
    /// anything is sent.
    /// </summary>
    [Theory]
    [InlineData("asset", "", "elgin_l42", "Nenhuma impressora configurada para a etiqueta de patrimônio")]
    [InlineData("defect", "tcp://127.0.0.1:9", "generic", "não aceita EPL")]
    public void PrintFailsWithClearMessage(string kind, string printer, string profile, string message)
    {
        var settings = kind == "asset"
            ? new AgentSettings { AssetPrinterName = printer, AssetPrinterProfileKey = profile, PrinterName = "tcp://127.0.0.1:9" }
            : new AgentSettings { PrinterName = printer, PrinterProfileKey = profile, AssetPrinterName = "tcp://127.0.0.1:9" };

        var error = Assert.Throws<InvalidOperationException>(() => PrinterEngine.Print(settings, new AgentPrintJob(1, kind, Label)));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void AgentLog_SwapsToThePreviousLogPastTwoMebibytes()
    {
        // The user's local application data, which Mono takes from XDG_DATA_HOME, points at a
        // folder of the test's own while it runs.
        var saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agentlog-" + Guid.NewGuid().ToString("N"))).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            // The folder is checked before anything is written, so the real log folder stays
            // untouched.
            Assert.StartsWith(data, AgentLog.FolderPath);
            var (log, previous) = (Path.Combine(AgentLog.FolderPath, "agent.log"), Path.Combine(AgentLog.FolderPath, "agent.previous.log"));
            Directory.CreateDirectory(AgentLog.FolderPath);
            File.WriteAllText(previous, "mais antigo");
            // One byte over 2 MiB, that is 2,097,153 bytes, which must trigger the swap on the
            // next write.
            File.WriteAllText(log, new string('x', 2 * 1024 * 1024 + 1));

            AgentLog.Write("Falha ao imprimir.", new InvalidOperationException("sem papel"));

            // The previous log now has the old log's exact length, so the earlier previous log was
            // replaced and the new log starts over with a timestamped entry.
            Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(previous).Length);
            var text = File.ReadAllText(log);
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] Falha ao imprimir\.", text);
            Assert.Contains("System.InvalidOperationException: sem papel", text);
        }
        finally
        {
            // The variable is process-wide, so it is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            Directory.Delete(data, true);
        }
    }
}
