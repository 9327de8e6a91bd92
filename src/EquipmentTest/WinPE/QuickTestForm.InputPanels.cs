/*
 * Builds the quick-test form's keyboard map and its row of system-test cards (CPU stress, battery,
 * image test) out of nested TableLayoutPanels, and wires them to shared fields and handlers of the
 * partial class. BuildKeyboardPanel creates the card, the profile picker and the last-key display,
 * then calls RebuildKeyboardRows to draw the keys. RebuildKeyboardRows throws away every key label
 * and recreates it from KeyboardLayout.RowsFor(_abnt2). It colours each label from the sets
 * _expectedKeys, _keysDown and _testedKeys, so a full rebuild is how key state and layout changes
 * reach the screen. BuildSystemTestsPanel places the three cards side by side. Each card styles
 * long-lived fields such as _cpuLoadValue or _batteryChargeValue, which other methods keep
 * updating after the build.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed partial class QuickTestForm : Form
{
    /// <summary>
    /// Returns an outer padded shell that holds the card, not the card itself. The profile picker
    /// is stored in _keyboardProfilePicker and given its first selection before the key rows are
    /// built.
    /// </summary>
    Control BuildKeyboardPanel()
    {
        var shell = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(3),
            Margin = Padding.Empty
        };

        var card = Card("TECLADO", "•  PRESSIONE TODAS · DIREITO = TECLA AUSENTE", false);
        card.Dock = DockStyle.Fill;
        shell.Controls.Add(card);

        // Flows right to left, so the first control added sits at the right edge. On screen, from
        // left to right, this gives the profile picker, then TESTADA, PRESSIONADA and PENDENTE.
        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 34,
            Padding = new Padding(4, 1, 4, 1),
            BackColor = Theme.Surface,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };

        var profiles = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Theme.Background,
            ForeColor = Theme.Muted,
            FlatStyle = FlatStyle.Flat,
            Font = Theme.Font(7.4f, FontStyle.Bold),
            Width = 178,
            Height = 27,
            Margin = new Padding(4, 3, 8, 2),
            TabStop = false
        };
        // Profiles are added as objects, so the handler below can pattern-match SelectedItem back
        // to a KeyboardProfile.
        foreach (var profile in KeyboardProfiles)
        {
            profiles.Items.Add(profile);
        }

        profiles.SelectedIndexChanged += (_, _) =>
        {
            if (profiles.SelectedItem is KeyboardProfile profile)
            {
                ApplyKeyboardProfile(profile);
            }
        };
        // The field is stored before SelectedIndex is set. Setting SelectedIndex = 0 raises
        // SelectedIndexChanged, which applies the first profile at build time. KeyboardProfiles
        // must not be empty, because ComboBox throws ArgumentOutOfRangeException when index 0 does
        // not exist.
        _keyboardProfilePicker = profiles;
        profiles.SelectedIndex = 0;

        header.Controls.Add(Legend("PENDENTE", Theme.KeyPending, Theme.Border));
        header.Controls.Add(Legend("PRESSIONADA", Color.FromArgb(80, Theme.Yellow), Theme.Yellow));
        header.Controls.Add(Legend("TESTADA", Color.FromArgb(45, Theme.Green), Theme.Green));
        header.Controls.Add(profiles);
        card.Controls.Add(header);

        var keyboard = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(5, 35, 5, 5),
            BackColor = Theme.Surface
        };
        _keyboardArea = keyboard;
        // Four stacked rows: a fixed 30 px last-key strip, all remaining height for the key rows,
        // 31 px for the touchpad buttons and 25 px for the approve and reject buttons.
        keyboard.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        keyboard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        keyboard.RowStyles.Add(new RowStyle(SizeType.Absolute, 31));
        keyboard.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));

        // _lastKeyDisplay is an existing field that is only styled and placed here. Other code
        // changes its text as keys arrive.
        _lastKeyDisplay.Dock = DockStyle.Fill;
        _lastKeyDisplay.Text = "ÚLTIMA TECLA · pressione qualquer tecla, inclusive as que não aparecem no desenho";
        _lastKeyDisplay.TextAlign = ContentAlignment.MiddleCenter;
        _lastKeyDisplay.BackColor = Theme.Background;
        _lastKeyDisplay.ForeColor = Theme.Cyan;
        _lastKeyDisplay.BorderColor = Theme.Border;
        _lastKeyDisplay.Font = Theme.Font(7.6f, FontStyle.Bold);
        _lastKeyDisplay.Margin = new Padding(1, 1, 1, 2);
        _lastKeyDisplay.Radius = 5;
        _lastKeyDisplay.AutoEllipsis = true;
        keyboard.Controls.Add(_lastKeyDisplay, 0, 0);

        // The host must exist before RebuildKeyboardRows runs, because that method returns without
        // doing anything while _keyboardRowsHost is null.
        _keyboardRowsHost = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            BackColor = Theme.Surface,
            Margin = Padding.Empty
        };
        RebuildKeyboardRows();
        keyboard.Controls.Add(_keyboardRowsHost, 0, 1);
        keyboard.Controls.Add(BuildTouchpadButtons(), 0, 2);

        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            BackColor = Theme.Surface
        };
        // The outer 32% columns stay empty as spacers, so the two buttons placed in columns 1 and
        // 2 sit centred at 18% each.
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        // Records the technician's verdict under the "keyboard" key. Rejecting and approving use
        // the same key, so the later click wins.
        actions.Controls.Add(
            CompactButton("REPROVAR TECLADO", (_, _) => SetPhysicalResult("keyboard", false, "Confirmado pelo técnico"), Theme.Red),
            1,
            0);
        actions.Controls.Add(
            CompactButton("APROVAR TECLADO", (_, _) => SetPhysicalResult("keyboard", true, "Confirmado pelo técnico"), Theme.Green),
            2,
            0);
        keyboard.Controls.Add(actions, 0, 3);

        card.Controls.Add(keyboard);

        return shell;
    }

    /// <summary>
    /// Recreates the whole key map. Clearing _keyLabels first makes the dictionary refer only to
    /// the labels built in this pass. SuspendLayout and ResumeLayout(true) hold back layout while
    /// dozens of controls are added, then run one layout pass at the end.
    /// </summary>
    void RebuildKeyboardRows()
    {
        if (_keyboardRowsHost is null)
        {
            return;
        }

        _keyboardRowsHost.SuspendLayout();
        // The old rows are disposed once the new ones stand, when the reused Fn label has left
        // them.
        var oldRows = _keyboardRowsHost.Controls.Cast<Control>().ToArray();
        _keyboardRowsHost.Controls.Clear();
        _keyboardRowsHost.RowStyles.Clear();
        _keyLabels.Clear();

        // The _abnt2 flag picks the row set here and, further down, which of the two legends each
        // key shows.
        var rows = KeyboardLayout.RowsFor(_abnt2);
        _keyboardRowsHost.RowCount = rows.Count;
        for (var r = 0; r < rows.Count; r++)
        {
            // Every row gets an equal share of the height. For example, 6 rows get 16.67% each.
            _keyboardRowsHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows.Count));
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = rows[r].Count,
                BackColor = Theme.Surface,
                Margin = new Padding(0, 1, 0, 1)
            };
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Column widths are each key's share of the row's total width. For example, keys of
            // width 1, 1 and 2 sum to 4, which gives 25%, 25% and 50%.
            var total = rows[r].Sum(key => key.Width);
            foreach (var key in rows[r])
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, key.Width / total * 100));
                // A scan code of -2 marks a gap. A disabled blank panel fills that column so the
                // keys after it keep their horizontal position.
                if (key.ScanCode == -2)
                {
                    grid.Controls.Add(new Panel
                    {
                        Dock = DockStyle.Fill,
                        BackColor = Theme.Surface,
                        Margin = Padding.Empty,
                        Enabled = false
                    });
                    continue;
                }

                // A scan code of -1 is the Fn key. The same _fnKey instance is reused on every
                // rebuild, so its colours and click handler carry over.
                var label = key.ScanCode == -1 ? _fnKey : new RoundedKeyLabel();
                label.Dock = DockStyle.Fill;
                label.Text = _abnt2 ? key.Abnt2 : key.Us;
                label.TextAlign = ContentAlignment.MiddleCenter;
                label.BackColor = Theme.KeyPending;
                label.ForeColor = Theme.Text;
                label.BorderColor = Theme.Border;
                // The font size depends on the longer of the two legends, so a key keeps the same
                // size when the layout switches. Keys wider than 1.7 always get 7.4. Narrower keys
                // get 5.3 for 8 or more characters, 5.8 for 6–7, 6.7 for 4–5 and 8.5 otherwise.
                var textLength = Math.Max(key.Abnt2.Length, key.Us.Length);
                label.Font = Theme.Font(
                    key.Width > 1.7f
                        ? 7.4f
                        : textLength >= 8 ? 5.3f
                        : textLength >= 6 ? 5.8f
                        : textLength >= 4 ? 6.7f : 8.5f,
                    FontStyle.Bold);
                label.Margin = new Padding(1);
                label.AutoEllipsis = true;
                // The KeyboardLayout entry is kept in Tag so other code can reach the key's data
                // from its label.
                label.Tag = key;
                label.Radius = 4;
                // The Fn label is not added to _keyLabels and has no right-click toggle. It can
                // only be confirmed by clicking it, which calls ConfirmFn.
                if (key.ScanCode == -1)
                {
                    label.ForeColor = Theme.Cyan;
                    label.Cursor = Cursors.Hand;
                    // The same Fn label comes back on every rebuild, so the handler is removed
                    // before it is added again. This keeps exactly one subscription, however many
                    // times the map is redrawn.
                    label.Click -= FnKeyClicked;
                    label.Click += FnKeyClicked;
                    grid.Controls.Add(label);
                    continue;
                }

                // If a scan code appears twice in a layout, TryAdd keeps the first label. The
                // later one is drawn but not tracked in _keyLabels.
                _keyLabels.TryAdd(key.ScanCode, label);
                // Keys outside _expectedKeys are drawn dimmed with alpha 55 to show them as
                // absent. A held or tested colour set below still replaces the dimmed background.
                if (!_expectedKeys.Contains(key.ScanCode))
                {
                    label.BackColor = Color.FromArgb(55, Theme.KeyPending);
                    label.ForeColor = Theme.Muted;
                    label.BorderColor = Theme.Border;
                }
                // A right click toggles the key's membership in _expectedKeys: Add returns false
                // when the key is already present, and the key is then removed. The whole map is
                // then rebuilt and the status recounted. Each lambda captures its own foreach
                // variable, so every label toggles its own key.
                label.MouseUp += (_, e) =>
                {
                    if (e.Button != MouseButtons.Right)
                    {
                        return;
                    }
                    if (!_expectedKeys.Add(key.ScanCode))
                    {
                        _expectedKeys.Remove(key.ScanCode);
                    }
                    RebuildKeyboardRows();
                    UpdateKeyboardStatus();
                };
                // Colours come from the state sets, not from the old labels, so progress survives
                // a rebuild. A key still held (yellow) takes precedence over one already tested
                // (green).
                if (_keysDown.Contains(key.ScanCode))
                {
                    label.BackColor = Theme.Yellow;
                    label.ForeColor = Theme.Background;
                    label.BorderColor = Theme.Yellow;
                }
                else if (_testedKeys.Contains(key.ScanCode))
                {
                    label.BackColor = Theme.GreenDark;
                    label.BorderColor = Theme.Green;
                }
                grid.Controls.Add(label);
            }
            _keyboardRowsHost.Controls.Add(grid, 0, r);
        }
        _keyboardRowsHost.ResumeLayout(true);
        foreach (var oldRow in oldRows) oldRow.Dispose();

        if (_fontBaselineCaptured)
        {
            // Fontes criadas depois da medição inicial também devem responder
            // imediatamente ao tamanho real do notebook.
            CaptureFontBaselines(_keyboardRowsHost);
            ApplyResponsiveTypography();
        }
    }

    /// <summary>
    /// This is a named method rather than a lambda so that the -= above can detach it.
    /// </summary>
    void FnKeyClicked(object? sender, EventArgs e)
    {
        ConfirmFn("confirmada manualmente no mapa do teclado");
    }

    /// <summary>
    /// Builds two indicators in the centre columns, using 33/17/17/33 centring, close to the
    /// keyboard action row's 32/18/18/32. They are stored in _touchpadIndicators under "left" and
    /// "right", so lookups must use those exact strings, and a second call replaces the entries.
    /// </summary>
    Control BuildTouchpadButtons()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            BackColor = Theme.Surface,
            Margin = Padding.Empty
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 17));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));

        foreach (var (slot, side, text) in new[] { (1, "left", "ESQUERDO"), (2, "right", "DIREITO") })
        {
            var label = new RoundedKeyLabel
            {
                Dock = DockStyle.Fill,
                Text = text,
                BackColor = Theme.KeyPending,
                ForeColor = Theme.Text,
                BorderColor = Theme.Border,
                Font = Theme.Font(7.2f, FontStyle.Bold),
                Margin = new Padding(2, 1, 2, 1),
                Radius = 3
            };
            _touchpadIndicators[side] = label;
            panel.Controls.Add(label, slot, 0);
        }

        return panel;
    }

    /// <summary>
    /// Three columns in a 35/45/20 split hold the CPU, battery and image-and-inspection cards.
    /// </summary>
    Control BuildSystemTestsPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Theme.Background,
            Padding = new Padding(0, 0, 0, 4),
            Margin = Padding.Empty
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));

        panel.Controls.Add(BuildCpuStressPanel(), 0, 0);
        panel.Controls.Add(BuildBatteryPanel(), 1, 0);
        panel.Controls.Add(BuildImageAndInspectionPanel(), 2, 0);
        return panel;
    }

    /// <summary>
    /// Clicking the load percentage and clicking the button both call ToggleCpuStress, so either
    /// one starts or stops the test. The button starts with the text INICIAR.
    /// </summary>
    Control BuildCpuStressPanel()
    {
        var card = Card("CPU STRESS", "", false);
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(3);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 1,
            ColumnCount = 2,
            Padding = new Padding(14, 34, 10, 9),
            BackColor = Theme.Surface
        };
        _cpuPanelLayout = content;
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 49));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 51));

        var metrics = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 5,
            ColumnCount = 1,
            BackColor = Theme.Surface,
            Margin = Padding.Empty
        };
        _cpuMetrics = metrics;
        // Four percentage rows for the load text, the load bar, the temperature and the cooler
        // status, plus a fixed 24 px row that keeps the start button at a usable height.
        metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 14));
        metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
        metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        metrics.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));

        _cpuLoadValue.Font = Theme.Font(13, FontStyle.Bold);
        _cpuLoadValue.Dock = DockStyle.Fill;
        _cpuLoadValue.ForeColor = Theme.Cyan;
        _cpuLoadValue.Cursor = Cursors.Hand;
        _cpuLoadValue.Click += (_, _) => ToggleCpuStress();
        _cpuLoadBar.Dock = DockStyle.Fill;
        _cpuLoadBar.Margin = new Padding(0, 4, 8, 6);
        _cpuTemperatureValue.ForeColor = Theme.Muted;
        _cpuTemperatureValue.Dock = DockStyle.Fill;
        _cpuTemperatureValue.Font = Theme.Font(7.1f, FontStyle.Bold);
        _coolerStatusValue.ForeColor = Theme.Cyan;
        _coolerStatusValue.Dock = DockStyle.Fill;
        _coolerStatusValue.Font = Theme.Font(5.8f, FontStyle.Bold);
        metrics.Controls.Add(_cpuLoadValue, 0, 0);
        metrics.Controls.Add(_cpuLoadBar, 0, 1);
        metrics.Controls.Add(_cpuTemperatureValue, 0, 2);
        metrics.Controls.Add(_coolerStatusValue, 0, 3);

        _cpuStressButton.Dock = DockStyle.Fill;
        _cpuStressButton.Text = "INICIAR";
        _cpuStressButton.BackColor = Theme.Background;
        _cpuStressButton.ForeColor = Theme.Cyan;
        _cpuStressButton.FlatStyle = FlatStyle.Flat;
        _cpuStressButton.FlatAppearance.BorderColor = Theme.Cyan;
        _cpuStressButton.Font = Theme.Font(6.5f, FontStyle.Bold);
        _cpuStressButton.Margin = new Padding(0, 1, 8, 0);
        _cpuStressButton.Cursor = Cursors.Hand;
        _cpuStressButton.TabStop = false;
        _cpuStressButton.Click += (_, _) => ToggleCpuStress();
        metrics.Controls.Add(_cpuStressButton, 0, 4);

        // The fan side gives 87% of its height to the gauge and 13% to the RPM readout beneath it.
        var fan = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            BackColor = Theme.Surface,
            Margin = Padding.Empty
        };
        _fanStack = fan;
        fan.RowStyles.Add(new RowStyle(SizeType.Percent, 87));
        fan.RowStyles.Add(new RowStyle(SizeType.Percent, 13));
        _fanGauge.Dock = DockStyle.Fill;
        _fanGauge.Margin = Padding.Empty;
        _fanRpmValue.ForeColor = Theme.Cyan;
        _fanRpmValue.Dock = DockStyle.Fill;
        _fanRpmValue.Font = Theme.Font(13.5f, FontStyle.Bold);
        _fanRpmValue.TextAlign = ContentAlignment.MiddleCenter;
        fan.Controls.Add(_fanGauge, 0, 0);
        fan.Controls.Add(_fanRpmValue, 0, 1);

        content.Controls.Add(metrics, 0, 0);
        content.Controls.Add(fan, 1, 0);
        card.Controls.Add(content);
        return card;
    }

    /// <summary>
    /// Three columns in a 23/32/45 split: the battery graphic, then charge and health, then the
    /// details panel.
    /// </summary>
    Control BuildBatteryPanel()
    {
        var card = Card("BATERIA", "", false);
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(3);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 1,
            ColumnCount = 3,
            Padding = new Padding(10, 34, 10, 8),
            BackColor = Theme.Surface
        };
        _batteryPanelLayout = content;
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));

        _batteryVisual.Dock = DockStyle.Fill;
        _batteryVisual.Margin = Padding.Empty;

        _batterySummary = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 2,
            BackColor = Theme.Surface,
            Margin = Padding.Empty
        };
        _batterySummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
        _batterySummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
        _batterySummary.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        _batterySummary.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        _batteryChargeValue.Font = Theme.Font(11, FontStyle.Bold);
        _batteryChargeValue.Dock = DockStyle.Fill;
        _batteryChargeValue.ForeColor = Theme.Green;
        _batteryChargeValue.TextAlign = ContentAlignment.TopLeft;
        _batteryChargeValue.Padding = new Padding(12, 0, 0, 0);
        _batteryHealthValue.Font = Theme.Font(9.5f, FontStyle.Bold);
        _batteryHealthValue.Dock = DockStyle.Fill;
        _batteryHealthValue.ForeColor = Theme.Green;
        _batteryHealthValue.TextAlign = ContentAlignment.MiddleCenter;
        _batteryHealthRing.Dock = DockStyle.Fill;
        _batteryHealthRing.Margin = new Padding(0, 2, 0, 2);
        _batteryChargeValue.AutoSize = false;
        _batteryChargeValue.AutoEllipsis = false;
        _batteryHealthValue.AutoSize = false;
        _batteryDetails.Dock = DockStyle.Fill;
        _batteryDetails.Margin = new Padding(8, 0, 0, 0);

        // These 48/52 column styles replace the 54/46 ones added above, so they are the ones in
        // effect.
        _batterySummary.ColumnStyles.Clear();
        _batterySummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        _batterySummary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));

        // Charge spans both columns of the first row. The second row puts the health percentage
        // text beside its ring.
        _batterySummary.Controls.Add(_batteryChargeValue, 0, 0);
        _batterySummary.SetColumnSpan(_batteryChargeValue, 2);
        _batterySummary.Controls.Add(_batteryHealthValue, 0, 1);
        _batterySummary.Controls.Add(_batteryHealthRing, 1, 1);
        content.Controls.Add(_batteryVisual, 0, 0);
        content.Controls.Add(_batterySummary, 1, 0);
        content.Controls.Add(_batteryDetails, 2, 0);
        card.Controls.Add(content);
        return card;
    }

    /// <summary>
    /// The card contains a single rounded label that works as a button and opens the full-screen
    /// test through ShowImageTest.
    /// </summary>
    Control BuildImageTestPanel()
    {
        var card = Card("TESTE DE IMAGEM", "", false);
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(3);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 1,
            Padding = new Padding(10, 35, 10, 8),
            BackColor = Theme.Surface
        };
        _imageTestLayout = content;
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var fullScreen = new RoundedKeyLabel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(2, 1, 2, 2),
            Text = "⛶  INICIAR TELA",
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Theme.Background,
            ForeColor = Theme.Cyan,
            BorderColor = Theme.Purple,
            Font = Theme.Font(8.2f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Radius = 7
        };
        fullScreen.Click += (_, _) => ShowImageTest();

        content.Controls.Add(fullScreen, 0, 0);
        card.Controls.Add(content);
        return card;
    }

    /// <summary>
    /// Stacks the image-test card (62% of the height) above the inspection actions (38%), and keeps
    /// the layout in _imageInspectionLayout.
    /// </summary>
    Control BuildImageAndInspectionPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Theme.Background,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        _imageInspectionLayout = panel;
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        panel.Controls.Add(BuildImageTestPanel(), 0, 0);
        panel.Controls.Add(BuildInspectionActionsPanel(), 0, 1);
        return panel;
    }
}
