/*
 * Exercises the services layer: how UsbMonitor numbers insertions across Apply and Reset, how
 * WifiService reads netsh scan and interface text in English and in Portuguese with mis-decoded
 * accents, how WifiConnectForm refuses to connect without a password, and how WinPeBootstrap loads
 * drivers and then starts the network. The bootstrap test changes process-wide state: a static
 * IsWinPe backing field, PATH, and a Drivers folder beside the test host. It puts all three back
 * in its finally block, so a failed assertion leaves nothing behind.
 */
using System.Diagnostics;
using System.Reflection;

namespace Lorvimex.QuickTest.Tests;

public class ServicesTests
{
    [Fact]
    public void UsbMonitor_NumbersInsertionsAndRepeatedLocationsSinceReset()
    {
        var hub = new UsbDevice(@"USB\VID_05E3&PID_0610\5&1", "Hub USB genérico", @"PCIROOT(0)#PCI(1400)#USBROOT(0)#USB(1)");
        UsbDevice Stick(string serial, int port) => new($@"USB\VID_0781&PID_5567\{serial}", "Pendrive", $"PCIROOT(0)#PCI(1400)#USBROOT(0)#USB({port})");
        using var monitor = new UsbMonitor();
        var insertions = new List<string>();
        var counts = new List<int>();
        // Each insertion is recorded as the last location segment, its sequence number and its
        // repeated-location flag, so one string captures all three values.
        monitor.Inserted += insertion => insertions.Add($"{insertion.Device.Location.Split('#').Last()} {insertion.Sequence} {insertion.RepeatedLocation}");
        monitor.PresentCountChanged += counts.Add;

        monitor.Apply([hub, Stick("A", 2)]);   // the baseline: nothing inserted
        monitor.Apply([hub]);
        monitor.Apply([hub, Stick("A", 3)]);
        monitor.Apply([hub]);
        monitor.Apply([hub, Stick("B", 3)]);   // another device at a location already seen
        monitor.Apply([hub, Stick("B", 3), Stick("A", 2)]);
        monitor.Reset();
        monitor.Apply([hub, Stick("B", 3), Stick("A", 2)]);   // present at the Reset: not inserted
        monitor.Apply([hub]);
        monitor.Apply([hub, Stick("A", 3)]);

        // Tracing the calls: A at USB(3) is first (1, new location); B at USB(3) is second and
        // repeats that location. A at USB(2) is third and not a repeat, because the baseline's
        // locations were never counted as seen. After Reset, numbering and seen locations start
        // over, so A at USB(3) is again 1 and not a repeat.
        Assert.Equal(["USB(3) 1 False", "USB(3) 2 True", "USB(2) 3 False", "USB(3) 1 False"], insertions);
        // The hub counts as present, and the event fires only when the count changes: the Apply
        // after Reset finds 3 devices, as before, and adds nothing.
        Assert.Equal([2, 1, 2, 1, 2, 3, 1, 2], counts);
    }

    /// <summary>
    /// Each row holds netsh scan output, interface output, the expected networks as "Ssid Signal
    /// Secured" strongest first, and the connected SSID. A colon inside an SSID stays part of the
    /// name. A network with several BSSIDs takes its best signal, an empty SSID is dropped, and
    /// Open or Aberta means unsecured. An interface that is only associating gives no connected
    /// SSID.
    /// </summary>
    public static TheoryData<string, string, string, string?> NetshOutputs => new()
    {
        {
            "\r\nInterface name : Wi-Fi\r\nThere are 3 networks currently visible.\r\n\r\n" +
            "SSID 1 : Oficina: 5G\r\n    Network type            : Infrastructure\r\n    Authentication          : Open\r\n    Encryption              : None\r\n" +
            "    BSSID 1                 : 02:aa:bb:cc:dd:01\r\n         Signal             : 41%\r\n         Channel            : 36\r\n\r\n" +
            "SSID 2 : LORVIMEX-LAB\r\n    Network type            : Infrastructure\r\n    Authentication          : WPA2-Personal\r\n    Encryption              : CCMP\r\n" +
            "    BSSID 1                 : 02:aa:bb:cc:dd:02\r\n         Signal             : 58%\r\n" +
            "    BSSID 2                 : 02:aa:bb:cc:dd:03\r\n         Signal             : 92%\r\n\r\n" +
            "SSID 3 : \r\n    Network type            : Infrastructure\r\n    Authentication          : WPA2-Personal\r\n" +
            "    BSSID 1                 : 02:aa:bb:cc:dd:04\r\n         Signal             : 70%\r\n",
            "\r\nThere is 1 interface on the system:\r\n\r\n    Name                   : Wi-Fi\r\n    Physical address       : 02:00:00:00:00:01\r\n" +
            "    State                  : connected\r\n    SSID                   : LORVIMEX-LAB\r\n    BSSID                  : 02:aa:bb:cc:dd:03\r\n    Signal                 : 92%\r\n",
            "LORVIMEX-LAB 92 True|Oficina: 5G 41 False",
            "LORVIMEX-LAB"
        },
        {
            // pt-BR, with the accented letters as cp850 bytes read in another code page.
            "\r\nNome da interface : Wi-Fi\r\nH  2 redes vis¡veis no momento.\r\n\r\n" +
            "SSID 1 : Visitantes\r\n    Tipo de rede            : Infraestrutura\r\n    Autentica‡Æo            : Aberta\r\n    Criptografia            : Nenhuma\r\n" +
            "    BSSID 1                 : 02:aa:bb:cc:dd:05\r\n         Sinal              : 64%\r\n\r\n" +
            "SSID 2 : LORVIMEX-LAB\r\n    Tipo de rede            : Infraestrutura\r\n    Autentica‡Æo            : WPA2-Pessoal\r\n    Criptografia            : CCMP\r\n" +
            "    BSSID 1                 : 02:aa:bb:cc:dd:02\r\n         Sinal              : 88%\r\n",
            "\r\nH  1 interface no sistema:\r\n\r\n    Nome                   : Wi-Fi\r\n    Estado                 : conectado\r\n" +
            "    SSID                   : Visitantes\r\n    BSSID                  : 02:aa:bb:cc:dd:05\r\n",
            "LORVIMEX-LAB 88 True|Visitantes 64 False",
            "Visitantes"
        },
        {
            "There is no wireless interface on the system.\r\n",
            "\r\n    Name                   : Wi-Fi\r\n    State                  : associating\r\n    SSID                   : LORVIMEX-LAB\r\n",
            "",
            null
        }
    };

    [Theory]
    [MemberData(nameof(NetshOutputs))]
    public void WifiService_ReadsNetshInEnglishAndPortuguese(string scan, string interfaces, string networks, string? connected)
    {
        Assert.Equal(networks, string.Join("|", WifiService.ParseNetworks(scan).Select(network => $"{network.Ssid} {network.Signal} {network.Secured}")));
        Assert.Equal(connected, WifiService.ParseConnectedSsid(interfaces));
    }

    [Fact]
    public async Task WifiConnectForm_RefusesEmptyPasswordOnSecuredNetwork()
    {
        // With preview: false the dialog isn't shown, so ConnectAsync can be awaited directly and
        // must stop at the empty password.
        using var form = new WifiConnectForm(new WifiNetwork("LORVIMEX-LAB", 92, true), preview: false);
        await form.ConnectAsync();

        var status = FormHarness.Get<Label>(form, "_status");
        Assert.Equal("Informe a senha de LORVIMEX-LAB.", status.Text);
        Assert.Equal(Theme.Yellow, status.ForeColor);
        // DialogResult None keeps the dialog open so the technician can type the password.
        Assert.Equal(DialogResult.None, form.DialogResult);
    }

    // The WinPE bootstrap, through the drvload and wpeutil stand-ins that test.sh puts first on PATH.

    private sealed class ProgressLines : List<string>, IProgress<string>
    {
        /// <summary>
        /// Collects the reported lines in order so the whole progress sequence can be compared.
        /// </summary>
        public void Report(string value) => Add(value);
    }

    [Fact]
    public async Task WinPeBootstrap_LoadsEachDriverStartsTheNetworkAndRecordsTheFailures()
    {
        // IsWinPe is read once from the registry; the Drivers folder lies beside the test host.
        var isWinPe = typeof(WinPeBootstrap).GetField("<IsWinPe>k__BackingField", BindingFlags.Static | BindingFlags.NonPublic)!;
        // The original flag and PATH are saved first, so the finally block can restore them
        // whatever fails.
        var saved = ((bool)isWinPe.GetValue(null), Environment.GetEnvironmentVariable("PATH"));
        var drivers = Path.Combine(PortablePaths.ExecutableDirectory, "Drivers");
        // A unique temporary folder will hold the reduced PATH's only tool.
        var tools = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "winpe-" + Guid.NewGuid().ToString("N"))).FullName;
        isWinPe.SetValue(null, true);
        try
        {
            Directory.CreateDirectory(Path.Combine(drivers, "net"));
            // The first INF has the Net class and loads. The one-section storage.inf is the file
            // whose DrvLoad failure is expected below.
            File.WriteAllText(Path.Combine(drivers, "net", "e1000.inf"), "[Version]\r\nSignature=\"$Windows NT$\"\r\nClass=Net\r\n");
            File.WriteAllText(Path.Combine(drivers, "storage.inf"), "[Manufacturer]\r\n");
            // A PATH with drvload alone: wpeutil is not found.
            var stubs = saved.Item2!.Split(':').First(folder => File.Exists(Path.Combine(folder, "wpeutil")));
            Process.Start("ln", $"-s \"{Path.Combine(stubs, "drvload")}\" \"{tools}\"")!.WaitForExit();
            // PATH is split on ':' here, and the stubs folder is left out so that wpeutil can't be
            // found.
            Environment.SetEnvironmentVariable("PATH", string.Join(":", saved.Item2.Split(':').Where(folder => folder != stubs).Prepend(tools)));
            var progress = new ProgressLines();
            var result = await WinPeBootstrap.InitializeAsync(progress);

            // Driver load order isn't fixed, so only the numbered prefixes are compared in order
            // and the file names are compared after sorting.
            Assert.Equal(["Carregando driver 1 de 2 · ", "Carregando driver 2 de 2 · "], progress.Take(2).Select(line => line.Substring(0, line.IndexOf('·') + 2)));
            Assert.Equal(["e1000.inf", "storage.inf"], progress.Take(2).Select(line => line.Split('·')[1].Trim()).OrderBy(name => name));
            // The network step still runs after a driver failure, and the summary counts every
            // failed step.
            Assert.Equal(["Iniciando a rede (wpeutil InitializeNetwork)...", "2 etapa(s) falharam · seguindo para o diagnóstico"], progress.Skip(2));
            // Error joins one line per failed step with Environment.NewLine, the driver failure
            // before the network failure.
            var failures = result.Error!.Split([Environment.NewLine], StringSplitOptions.None);
            Assert.Equal(2, failures.Length);
            Assert.StartsWith($"storage.inf: DrvLoad: Unable to load {Path.Combine(drivers, "storage.inf")}", failures[0]);
            Assert.StartsWith("Rede: wpeutil não encontrado", failures[1]);

            // Removing the bad INF and restoring the full PATH makes every step succeed, so Error
            // is null and the run ends with the ready line.
            File.Delete(Path.Combine(drivers, "storage.inf"));
            Environment.SetEnvironmentVariable("PATH", saved.Item2);
            progress.Clear();
            result = await WinPeBootstrap.InitializeAsync(progress);

            Assert.Null(result.Error);
            Assert.Equal(["Carregando driver 1 de 1 · e1000.inf", "Iniciando a rede (wpeutil InitializeNetwork)...", "Ambiente WinPE pronto."], progress);
        }
        finally
        {
            isWinPe.SetValue(null, saved.Item1);
            Environment.SetEnvironmentVariable("PATH", saved.Item2);
            // Deleting the whole Drivers folder also removes the net subfolder and the INF files
            // the test created.
            Directory.Delete(drivers, true);
            Directory.Delete(tools, true);
        }
    }
}
