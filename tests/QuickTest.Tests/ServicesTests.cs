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

        Assert.Equal(["USB(3) 1 False", "USB(3) 2 True", "USB(2) 3 False", "USB(3) 1 False"], insertions);
        Assert.Equal([2, 1, 2, 1, 2, 3, 1, 2], counts);
    }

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
        using var form = new WifiConnectForm(new WifiNetwork("LORVIMEX-LAB", 92, true), preview: false);
        await form.ConnectAsync();

        var status = FormHarness.Get<Label>(form, "_status");
        Assert.Equal("Informe a senha de LORVIMEX-LAB.", status.Text);
        Assert.Equal(Theme.Yellow, status.ForeColor);
        Assert.Equal(DialogResult.None, form.DialogResult);
    }
}
