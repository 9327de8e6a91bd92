/*
 * A borderless dialog that joins a Wi-Fi network. It lists the networks of a fresh scan, with the
 * preferred one selected, asks for the password of a secured network, and connects through
 * WifiService when CONECTAR is pressed. A secured network with an empty password is refused before
 * anything runs; a failure shows netsh's message and keeps the dialog open; success closes it with
 * OK. In preview the scan still fills the list, but CONECTAR runs nothing and closes with OK.
 */
namespace Lorvimex.EquipmentTest.WinPE.Services;

internal sealed class WifiConnectForm : Form
{
    /// <summary>
    /// ToString is what the list box shows: the name, open or locked, and the signal.
    /// </summary>
    private sealed record NetworkChoice(WifiNetwork Network)
    {
        public override string ToString() => $"{Network.Ssid}     {(Network.Secured ? "🔒" : "ABERTA")}     {Network.Signal}%";
    }

    private readonly ListBox _networks = new();
    private readonly TextBox _password = new();
    private readonly Label _status = new();
    private readonly Button _connect;
    private readonly WifiNetwork? _preferred;
    private readonly bool _preview;

    public WifiConnectForm(WifiNetwork? preferred, bool preview)
    {
        _preferred = preferred;
        _preview = preview;
        Text = "Wi-Fi · LORVIMEX Equipment-Test";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(480, 470);
        ShowInTaskbar = false;

        var card = new GlowCardPanel
        {
            Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(24),
            AccentStart = Theme.Cyan, AccentEnd = Theme.Purple, Radius = 14
        };
        Controls.Add(card);
        // Title, network list (takes the spare height), password label and box, status, buttons.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Theme.Surface, Padding = new Padding(8)
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        card.Controls.Add(layout);

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Text = "CONECTAR AO WI-FI", ForeColor = Theme.Cyan,
            Font = Theme.Font(15, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        _networks.Dock = DockStyle.Fill;
        _networks.BackColor = Theme.SurfaceAlt;
        _networks.ForeColor = Theme.Text;
        _networks.BorderStyle = BorderStyle.None;
        _networks.Font = Theme.Font(10, FontStyle.Bold);
        _networks.IntegralHeight = false;
        _networks.SelectedIndexChanged += (_, _) => _password.Enabled = SelectedNetwork?.Secured ?? false;
        layout.Controls.Add(_networks, 0, 1);
        // Until the scan answers, the list holds the network the caller chose.
        ShowNetworks(preferred is null ? Array.Empty<WifiNetwork>() : new[] { preferred });

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Text = "SENHA DA REDE", ForeColor = Theme.Muted,
            Font = Theme.Font(7.5f, FontStyle.Bold), TextAlign = ContentAlignment.BottomLeft
        }, 0, 2);
        _password.Dock = DockStyle.Fill;
        _password.BackColor = Theme.SurfaceAlt;
        _password.ForeColor = Theme.Text;
        _password.BorderStyle = BorderStyle.FixedSingle;
        _password.Font = Theme.Font(12, FontStyle.Bold);
        _password.UseSystemPasswordChar = true;
        _password.Enabled = preferred?.Secured ?? false;
        layout.Controls.Add(_password, 0, 3);

        _status.Dock = DockStyle.Fill;
        _status.TextAlign = ContentAlignment.MiddleLeft;
        _status.AutoEllipsis = true;
        SetStatus(preview ? "Prévia segura: nenhuma conexão será feita." : "Procurando redes...", preview ? Theme.Yellow : Theme.Muted);
        layout.Controls.Add(_status, 0, 4);

        var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Surface };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var cancel = Theme.Button("CANCELAR", (_, _) => Close(), Theme.Muted);
        cancel.Dock = DockStyle.Fill;
        buttons.Controls.Add(cancel, 0, 0);
        _connect = Theme.Button("CONECTAR", async (_, _) => await ConnectAsync(), Theme.Cyan, true);
        _connect.Dock = DockStyle.Fill;
        buttons.Controls.Add(_connect, 1, 0);
        layout.Controls.Add(buttons, 0, 5);
    }

    private WifiNetwork? SelectedNetwork => (_networks.SelectedItem as NetworkChoice)?.Network;

    /// <summary>
    /// Refills the list and selects, by name, the network selected so far (at first the preferred
    /// one), or else the first one.
    /// </summary>
    private void ShowNetworks(IReadOnlyList<WifiNetwork> networks)
    {
        var selected = SelectedNetwork?.Ssid ?? _preferred?.Ssid;
        _networks.Items.Clear();
        foreach (var network in networks) _networks.Items.Add(new NetworkChoice(network));
        var preferred = networks.FirstOrDefault(network => network.Ssid == selected) ?? networks.FirstOrDefault();
        if (preferred is not null) _networks.SelectedIndex = networks.ToList().IndexOf(preferred);
    }

    /// <summary>
    /// What CONECTAR runs. The checks come first, so a refused request starts no netsh at all.
    /// </summary>
    internal async Task ConnectAsync()
    {
        var network = SelectedNetwork;
        if (network is null)
        {
            SetStatus("Escolha uma rede na lista.", Theme.Yellow);
            return;
        }
        if (network.Secured && _password.Text.Length == 0)
        {
            SetStatus($"Informe a senha de {network.Ssid}.", Theme.Yellow);
            _password.Focus();
            return;
        }
        if (!_preview)
        {
            // Disabled while netsh runs, and enabled again only on failure, since success closes.
            _connect.Enabled = false;
            SetStatus($"Conectando a {network.Ssid}...", Theme.Cyan);
            try
            {
                await WifiService.ConnectAsync(network, _password.Text);
            }
            catch (Exception error)
            {
                SetStatus(error.Message, Theme.Red);
                _connect.Enabled = true;
                return;
            }
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Clipped to the card's 14-pixel rounded shape, as SettingsForm does.
        using var path = GlowCardPanel.CreateRoundedRectangle(new Rectangle(0, 0, Width, Height), 14);
        Region = new Region(path);
        var result = await WifiService.ScanAsync();
        // The dialog may have been closed while netsh ran.
        if (IsDisposed) return;
        // An empty scan keeps the preferred network, so the caller's choice can still be tried.
        if (result.Networks.Count > 0) ShowNetworks(result.Networks);
        if (!_preview)
            SetStatus(result.Networks.Count == 0 ? "Nenhuma rede encontrada." : $"{result.Networks.Count} rede(s) encontrada(s).",
                result.Networks.Count == 0 ? Theme.Yellow : Theme.Muted);
    }
}
