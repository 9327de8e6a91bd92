/*
 * A borderless dialog that edits a copy of the current QuickTestSettings. The constructor builds a
 * twelve-row table inside a rounded glow card and seeds every control from the current settings.
 * OnShown clips the window to the rounded shape and starts filling both printer lists in the
 * background. SelectedSettings folds the control state back onto a copy of the original record.
 * SaveAndClose persists that copy unless in preview mode, and on failure reports the error in the
 * status label without closing.
 */
using System.Drawing.Drawing2D;
using Lorvimex.PrintAgent;

namespace Lorvimex.EquipmentTest.WinPE;

/// <summary>
/// ToString returns Label so the combo box shows it; Percent 0 stands for the automatic scale.
/// </summary>
internal sealed record ScaleChoice(string Label, int Percent)
{
    public override string ToString() => Label;
}

/// <summary>
/// Label is what the combo shows, while Value is the name written to the settings ("Dark" or
/// "Light").
/// </summary>
internal sealed record ThemeChoice(string Label, string Value)
{
    public override string ToString() => Label;
}

internal sealed class SettingsForm : Form
{
    private readonly CheckBox _startWithWindows = new();
    private readonly CheckBox _fullScreen = new();
    private readonly ComboBox _interfaceScale = new();
    private readonly ComboBox _colorTheme = new();
    private readonly CheckBox _embeddedPrintAgent = new();
    private readonly ComboBox _assetPrinter = new();
    private readonly ComboBox _defectPrinter = new();
    private readonly Label _status = new();
    /// <summary>
    /// When true, saving skips the settings store entirely but still closes with OK, and the status
    /// line says Windows will not be changed.
    /// </summary>
    private readonly bool _preview;
    /// <summary>
    /// Kept so SelectedSettings can carry over fields this dialog never edits, such as
    /// TechnicianFullName.
    /// </summary>
    private readonly QuickTestSettings _current;

    public SettingsForm(QuickTestSettings current, bool preview)
    {
        _preview = preview;
        _current = current;
        Text = "Configurações · LORVIMEX Equipment-Test";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 600);
        MaximumSize = new Size(760, 700);
        ShowInTaskbar = false;

        var card = new GlowCardPanel
        {
            Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(24),
            AccentStart = Theme.Cyan, AccentEnd = Theme.Purple, Radius = 14
        };
        Controls.Add(card);
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 12, BackColor = Theme.Surface, Padding = new Padding(8)
        };
        // Heights in row order are: title, three toggle rows, a label and combo pair for each
        // printer, the info block, a filler row taking the leftover height, then status and
        // buttons. The row indices passed to Controls.Add below must match this order.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        card.Controls.Add(layout);

        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill, Text = "CONFIGURAÇÕES", ForeColor = Theme.Cyan,
            Font = Theme.Font(15, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        ConfigureCheckBox(_startWithWindows, "Iniciar com o Windows", "Abre o LORVIMEX Equipment-Test automaticamente após o logon.",
            current.StartWithWindows);
        // Disabled under WinPE, but its checked state is still copied into SelectedSettings.
        _startWithWindows.Enabled = !WinPeBootstrap.IsWinPe;
        layout.Controls.Add(_startWithWindows, 0, 1);

        var screenRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Theme.Surface, Margin = Padding.Empty
        };
        // The three percentages sum to 100 and split the row between the full-screen toggle, the
        // scale combo and the theme combo.
        screenRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        screenRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29));
        screenRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));

        ConfigureCheckBox(_fullScreen, "Tela cheia real ao iniciar", "Ocupa todo o monitor e esconde também a barra de tarefas.",
            current.FullScreen);
        _fullScreen.Margin = new Padding(0, 0, 5, 0);
        screenRow.Controls.Add(_fullScreen, 0, 0);
        ConfigureScaleCombo(current.InterfaceScalePercent);
        screenRow.Controls.Add(_interfaceScale, 1, 0);
        ConfigureThemeCombo(current.ColorTheme);
        screenRow.Controls.Add(_colorTheme, 2, 0);

        layout.Controls.Add(screenRow, 0, 2);
        ConfigureCheckBox(_embeddedPrintAgent, "Impressão integrada ao QuickTest",
            "Recebe e imprime as etiquetas do portal sem abrir outro programa.", current.EmbeddedPrintAgentEnabled);
        layout.Controls.Add(_embeddedPrintAgent, 0, 3);

        layout.Controls.Add(PrinterLabel("IMPRESSORA DE PATRIMÔNIO"), 0, 4);
        ConfigurePrinterCombo(_assetPrinter, current.AssetPrinterName);
        layout.Controls.Add(_assetPrinter, 0, 5);
        layout.Controls.Add(PrinterLabel("IMPRESSORA DE CAIXA / DEFEITOS"), 0, 6);
        ConfigurePrinterCombo(_defectPrinter, current.DefectPrinterName);
        layout.Controls.Add(_defectPrinter, 0, 7);
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "CONTA  ·  " + (string.IsNullOrWhiteSpace(current.TechnicianFullName) ? "não autenticada" : current.TechnicianFullName) +
                   "\nIMPRESSÃO  ·  serviço executado dentro do QuickTest, usando a mesma sessão do usuário" +
                   "\nDADOS PORTÁTEIS  ·  " + QuickTestSettingsStore.DataDirectory,
            ForeColor = Theme.Cyan, Font = Theme.Font(8.2f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        }, 0, 8);
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "A escala Automática adapta a interface à resolução e ao DPI do monitor. Se textos ou botões ainda parecerem grandes ou pequenos, escolha uma escala manual e salve.",
            ForeColor = Theme.Muted, Font = Theme.Font(9), TextAlign = ContentAlignment.TopLeft
        }, 0, 9);
        _status.Dock = DockStyle.Fill;
        _status.ForeColor = preview ? Theme.Yellow : Theme.Muted;
        _status.Text = preview ? "Prévia segura: o Windows não será alterado." : "";
        _status.TextAlign = ContentAlignment.MiddleLeft;
        layout.Controls.Add(_status, 0, 10);

        var buttons = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Surface
        };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var cancel = Theme.Button("CANCELAR", (_, _) => Close(), Theme.Muted);
        cancel.Dock = DockStyle.Fill;
        buttons.Controls.Add(cancel, 0, 0);
        var save = Theme.Button("SALVAR", (_, _) => SaveAndClose(), Theme.Cyan, true);
        save.Dock = DockStyle.Fill;
        buttons.Controls.Add(save, 1, 0);
        layout.Controls.Add(buttons, 0, 11);
    }

    private static Label PrinterLabel(string text) => new()
    {
        Dock = DockStyle.Fill, Text = text, ForeColor = Theme.Cyan,
        Font = Theme.Font(8.2f, FontStyle.Bold), TextAlign = ContentAlignment.BottomLeft
    };

    private static void ConfigurePrinterCombo(ComboBox combo, string selected)
    {
        combo.Dock = DockStyle.Fill;
        combo.DropDownStyle = ComboBoxStyle.DropDown;
        combo.BackColor = Theme.SurfaceAlt;
        combo.ForeColor = Theme.Text;
        combo.FlatStyle = FlatStyle.Flat;
        combo.Font = Theme.Font(9);
        combo.Text = selected;
    }

    private static void ConfigureCheckBox(CheckBox checkBox, string title, string description, bool value)
    {
        checkBox.Dock = DockStyle.Fill;
        checkBox.Appearance = Appearance.Button;
        checkBox.FlatStyle = FlatStyle.Flat;
        checkBox.FlatAppearance.BorderColor = Theme.Border;
        checkBox.FlatAppearance.CheckedBackColor = Theme.GreenDark;
        checkBox.BackColor = Theme.SurfaceAlt;
        checkBox.ForeColor = Theme.Text;
        checkBox.Font = Theme.Font(9.5f, FontStyle.Bold);
        // Title and description go on two lines, each indented by two spaces, inside a checkbox
        // drawn as a button whose checked color is GreenDark.
        checkBox.Text = "  " + title + "\n  " + description;
        checkBox.TextAlign = ContentAlignment.MiddleLeft;
        checkBox.Checked = value;
        checkBox.Cursor = Cursors.Hand;
    }

    private void ConfigureScaleCombo(int selectedPercent)
    {
        _interfaceScale.Dock = DockStyle.Fill;
        _interfaceScale.DropDownStyle = ComboBoxStyle.DropDownList;
        _interfaceScale.BackColor = Theme.SurfaceAlt;
        _interfaceScale.ForeColor = Theme.Text;
        _interfaceScale.FlatStyle = FlatStyle.Flat;
        _interfaceScale.Font = Theme.Font(8.4f, FontStyle.Bold);
        _interfaceScale.Margin = Padding.Empty;
        _interfaceScale.Items.AddRange(new object[]
        {
            new ScaleChoice("ESCALA · AUTOMÁTICA", 0), new ScaleChoice("ESCALA · 70%", 70), new ScaleChoice("ESCALA · 80%", 80),
            new ScaleChoice("ESCALA · 90%", 90), new ScaleChoice("ESCALA · 100%", 100), new ScaleChoice("ESCALA · 110%", 110),
            new ScaleChoice("ESCALA · 125%", 125)
        });
        // A stored percent that is not offered, for example 150, matches nothing and falls back to
        // the first item, the automatic scale.
        _interfaceScale.SelectedItem = _interfaceScale.Items.Cast<ScaleChoice>()
            .FirstOrDefault(choice => choice.Percent == selectedPercent) ?? _interfaceScale.Items[0];
    }

    private void ConfigureThemeCombo(string selectedTheme)
    {
        _colorTheme.Dock = DockStyle.Fill;
        _colorTheme.DropDownStyle = ComboBoxStyle.DropDownList;
        _colorTheme.BackColor = Theme.SurfaceAlt;
        _colorTheme.ForeColor = Theme.Text;
        _colorTheme.FlatStyle = FlatStyle.Flat;
        _colorTheme.Font = Theme.Font(8.4f, FontStyle.Bold);
        _colorTheme.Margin = new Padding(5, 0, 0, 0);
        _colorTheme.Items.AddRange(new object[] { new ThemeChoice("TEMA · ESCURO", "Dark"), new ThemeChoice("TEMA · CLARO", "Light") });
        // Matching ignores case, so "light" selects the light theme; an unknown or null value
        // falls back to the first item, dark.
        _colorTheme.SelectedItem = _colorTheme.Items.Cast<ThemeChoice>()
            .FirstOrDefault(choice => string.Equals(choice.Value, selectedTheme, StringComparison.OrdinalIgnoreCase)) ?? _colorTheme.Items[0];
    }

    public QuickTestSettings SelectedSettings
    {
        get
        {
            // The with expression produces a new record, so the settings passed in are not altered
            // by reading this property.
            return _current with
            {
                StartWithWindows = _startWithWindows.Checked,
                FullScreen = _fullScreen.Checked,
                // The fallbacks, 0 and "Dark", are the same defaults the combos use when the stored
                // value is not recognized.
                InterfaceScalePercent = _interfaceScale.SelectedItem is ScaleChoice scale ? scale.Percent : 0,
                ColorTheme = _colorTheme.SelectedItem is ThemeChoice theme ? theme.Value : "Dark",
                EmbeddedPrintAgentEnabled = _embeddedPrintAgent.Checked,
                // Printer names are trimmed, so a name typed with surrounding spaces is stored without
                // them.
                AssetPrinterName = _assetPrinter.Text.Trim(),
                DefectPrinterName = _defectPrinter.Text.Trim()
            };
        }
    }

    private void SaveAndClose()
    {
        if (!_preview)
        {
            // If the store throws, the dialog stays open with the message in red and DialogResult
            // stays unset.
            try { QuickTestSettingsStore.Save(SelectedSettings); }
            catch (Exception error)
            {
                _status.Text = "Não foi possível salvar: " + error.Message;
                _status.ForeColor = Theme.Red;
                return;
            }
        }
        // In preview mode this is reached without writing anything, so the caller still gets OK
        // and can read SelectedSettings.
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The region is built once from the shown size, with radius 14 to match the card's
        // corners.
        using var path = GlowCardPanel.CreateRoundedRectangle(new Rectangle(0, 0, Width, Height), 14);
        Region = new Region(path);
        // Fire-and-forget: LoadPrintersAsync catches its own exceptions and reports them in the
        // status label.
        _ = LoadPrintersAsync();
    }

    private async Task LoadPrintersAsync()
    {
        try
        {
            // The printer query runs on a pool thread so the window stays responsive. The await
            // then resumes on the UI thread before any control is touched.
            var printers = await Task.Run(PrinterEngine.GetInstalledPrinters);
            // The dialog may have been closed while the query ran, and its controls must not be
            // updated after disposal.
            if (IsDisposed) return;
            // The current texts, typed while the query ran included, are captured before the lists
            // are rebuilt and written back afterwards. This keeps a saved or typed name even when
            // it is not among the installed printers.
            var assetText = _assetPrinter.Text;
            var defectText = _defectPrinter.Text;
            foreach (var combo in new[] { _assetPrinter, _defectPrinter })
            {
                // BeginUpdate and EndUpdate suspend redrawing while a list is refilled; EndUpdate
                // sits in finally so redrawing resumes even if the refill throws.
                combo.BeginUpdate();
                try
                {
                    combo.Items.Clear();
                    foreach (var printer in printers) combo.Items.Add(printer);
                }
                finally
                {
                    combo.EndUpdate();
                }
            }
            _assetPrinter.Text = assetText;
            _defectPrinter.Text = defectText;
            // With no printers found, a yellow hint suggests typing a network address; otherwise
            // the count is shown in green.
            _status.Text = printers.Count == 0
                ? "Nenhuma impressora instalada foi detectada. Também é possível informar tcp://IP:9100."
                : $"{printers.Count} impressora(s) detectada(s).";
            _status.ForeColor = printers.Count == 0 ? Theme.Yellow : Theme.Green;
        }
        catch (Exception error)
        {
            // A listing failure after the form closed is dropped silently; otherwise it is shown
            // in yellow, and the combos keep whatever text they had.
            if (IsDisposed) return;
            _status.Text = "Não foi possível listar as impressoras: " + error.Message;
            _status.ForeColor = Theme.Yellow;
        }
    }
}
