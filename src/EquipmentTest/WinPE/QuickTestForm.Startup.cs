/*
 * Holds the main window's sizing, key and close guards, startup sequence, layout building and
 * Wi‑Fi list rendering. OnShown is the entry point once the window appears: it starts hardware
 * reading on a worker thread, then the USB and network monitors, camera and microphone, the
 * speaker test, the clock and telemetry, and a Wi‑Fi scan, each gated by the screenshot, preview
 * and equipment-identity flags. BuildUi chooses one of three layouts from the identity flags and
 * keeps the table panels in fields for later resizing. Wi‑Fi results flow from
 * RefreshWifiNetworksAsync through SafeUi into RenderWifiNetworks, which rebuilds the rows in
 * _networkCards. In preview mode a one-shot timer overwrites the live widgets with fixed sample
 * values.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using Timer = System.Windows.Forms.Timer;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed partial class QuickTestForm : Form
{
    /// <summary>
    /// Fits a 1366×768 reference into the client area using the smaller ratio, so both dimensions
    /// fit, then applies the user percentage. Example: an 800×600 client gives min(0.585, 0.781) =
    /// 0.585. At 1920×1080 with 120%, 1.405 × 1.2 = 1.686 is clamped to 1.50.
    /// </summary>
    private float GetInterfaceScale()
    {
        float fitScale = Math.Min(ClientSize.Width / 1366f,
                                  ClientSize.Height / 768f);
        // A zero or negative percentage is treated as 100%.
        float userScale = _settings.InterfaceScalePercent <= 0 ? 1f : _settings.InterfaceScalePercent / 100f;
        // The clamp keeps the scale between 52% and 150% whatever the window size or setting.
        return Math.Clamp(fitScale * userScale, 0.52f, 1.50f);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes started by the user are cancelled in kiosk mode; other close reasons, such
        // as Windows shutdown or Application.Exit, still reach the base handler.
        if (_kiosk && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Masking with KeyCode drops the modifier bits, so Shift+Enter or Ctrl+Esc are handled the
        // same as the bare key.
        Keys key = keyData & Keys.KeyCode;
        if (key == Keys.Enter)
        {
            // Enter must never close the technical audit accidentally.
            return true;
        }

        // Escape is always consumed, so it never reaches controls or closes the form. It only ends
        // the touchpad capture when that test is running.
        if (key == Keys.Escape)
        {
            if (_touchpadSurface.Running)
            {
                _touchpadSurface.StopTest(false);
                _pointerStatus.Text = "TOUCHPAD liberado pelo Esc · o programa continua aberto";
                _pointerStatus.ForeColor = Theme.Cyan;
            }
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Task.Run puts ReadHardware on a thread-pool thread and discards the task, so OnShown
        // does not wait for it and an exception inside it is not observed here.
        _ = Task.Run(ReadHardware);
        _usbMonitor.Start();
        _networkMonitor.Start();
        // Camera and microphone stay off in screenshot mode and on desktop units.
        if (!_screenshot && !_identity.IsDesktop)
        {
            _cameraService.Start();
            _microphoneService.Start();
        }

        // The status text is set even when the speaker test is not started, so preview and
        // screenshot still show the starting message.
        _audioStatus.Text = "Iniciando teste estéreo automático...";
        _audioStatus.ForeColor = Theme.Cyan;
        // Preview/screenshot remain controlled and silent.
        if (!_preview && !_screenshot)
        {
            _audioService.Mode = SpeakerMode.Automatic;
            _audioService.Start();
            UpdateAudioButtons();
        }
        // The portal sync and the print agent run outside preview; the sync shows the portal's
        // state on the connection indicator.
        _ = SyncPortalAsync();
        if (!_preview && !_screenshot)
            _printAgent.Start();
        _clock.Start();
        _telemetryTimer.Start();
        // Calling RefreshTelemetry once directly fills the values right away instead of waiting
        // for the first timer tick.
        RefreshTelemetry();
        // This is an exact, case-sensitive string comparison on EquipmentType, separate from the
        // IsDesktop flag used above.
        if (_identity.EquipmentType != "Desktop")
        {
            _ = RefreshWifiNetworksAsync();
        }
        // BeginInvoke posts the switch to the message queue, so full screen is applied after
        // OnShown has finished.
        if (!_screenshot && _settings.FullScreen) BeginInvoke(() => SetFullScreen(true));

        // Only the controlled preview mutates the interface on a timer, and
        // only when explicitly requested.
        if (_preview && Environment.GetEnvironmentVariable("LORVIMEX_QUICKTEST_VISUAL_PREVIEW") == "1")
        {
            // A one-shot timer: the first tick, about two seconds later, stops it, applies the
            // sample state and disposes it, so it never fires twice.
            Timer visualTimer = new() { Interval = 2000 };
            visualTimer.Tick += (_, _) =>
            {
                visualTimer.Stop();
                ApplyVisualPreviewState();
                visualTimer.Dispose();
            };
            visualTimer.Start();
        }
    }

    private void ApplyVisualPreviewState()
    {
        // Telemetry is stopped first so its periodic refresh cannot overwrite the sample values
        // set below.
        _telemetryTimer.Stop();
        if (Environment.GetEnvironmentVariable("LORVIMEX_QUICKTEST_PREVIEW_PROFILE") == "US" &&
            _keyboardProfilePicker is not null)
        {
            // Selects the last keyboard profile when the profile variable is "US". The picker may
            // be null, in which case it is skipped.
            _keyboardProfilePicker.SelectedIndex = KeyboardProfiles.Count - 1;
        }

        // Controlled visual preview: tested keys show the same button colors
        // used during real operation.
        foreach (int scanCode in new[] { 0x01, 0x3B, 0x3C, 0x3D, 0x3E, 0x43, 0x44, 0x57, 0x58,
                                         0x0F, 0x10, 0x11, 0x12, 0x13, 0x1E, 0x1F, 0x20, 0x21,
                                         0x2A, 0x36, 0x1D, 0x15B, 0x38, 0x138, 0x15C, 0x11D })
        {
            // Scan codes that have no label in _keyLabels are skipped silently.
            if (!_keyLabels.TryGetValue(scanCode, out RoundedKeyLabel? key)) continue;
            key.BackColor = Theme.GreenDark;
            key.ForeColor = Theme.Text;
            key.BorderColor = Theme.Green;
            key.Invalidate();
        }

        // Keys shown in yellow.
        foreach (int scanCode in new[] { 0x05, 0x27, 0x4C })
        {
            if (!_keyLabels.TryGetValue(scanCode, out RoundedKeyLabel? key)) continue;
            key.BackColor = Color.FromArgb(119, 81, 5);
            key.ForeColor = Theme.Text;
            key.BorderColor = Theme.Yellow;
            key.Invalidate();
        }

        _microphoneMeter.Value = 88;
        _cameraStatus.Text = "Câmera integrada pronta";
        _cameraStatus.ForeColor = Theme.Cyan;
        _microphoneStatus.Text = "Entrada de áudio detectada";
        _microphoneStatus.ForeColor = Theme.Green;
        _cpuLoadValue.Text = "CPU PRONTO";
        _cpuTemperatureValue.Text = "TEMPERATURA CPU: 72 °C";
        _coolerStatusValue.Text = "COOLER EM FUNCIONAMENTO";
        _coolerStatusValue.ForeColor = Theme.Cyan;
        _fanRpmValue.Text = "2.850 RPM";
        _fanRpmValue.ForeColor = Theme.Cyan;
        // The CPU bar stays at zero and the stress button shows its idle style, matching a stress
        // test that has not started.
        _cpuLoadBar.Value = 0;
        _fanGauge.Rpm = 2850;
        _fanGauge.Active = true;
        _cpuStressButton.Text = "INICIAR";
        StyleCpuStressButton(false);
        _batteryChargeValue.Text = "76% CARGA\nCARREGANDO";
        _batteryChargeValue.ForeColor = Theme.Green;
        _batteryHealthValue.Text = "SAÚDE\n87%";
        _batteryHealthValue.ForeColor = Theme.Green;
        _batteryDetailValue.Text = "Capacidade atual             38,2 Wh\nCarga completa               43,7 Wh\nCapacidade de projeto     50,2 Wh\n\nTaxa de carga                 +18,6 W\nTensão                              12,4 V\nCiclos                                326";
        _batteryVisual.Charge = 76;
        _batteryVisual.Charging = true;
        _batteryHealthRing.Value = 87;
        // The details widget receives the same figures as the labels above, so both views agree.
        _batteryDetails.SetBattery(new BatteryTelemetry(76, 87, true, "CARREGANDO",
            38.2, 43.7, 50.2, 18.6, 12.4, 326));

        // Accents cycle by index modulo four: cell 0 is cyan, 1 green, 2 yellow, 3 purple, and
        // cell 4 is cyan again.
        Color[] accents = [Theme.Cyan, Theme.Green, Theme.Yellow, Theme.Purple];
        for (int i = 0; i < _usbPlaceholders.Count; i++)
        {
            Control cell = _usbPlaceholders[i];
            Color accent = accents[i % accents.Length];
            if (cell is GlowCardPanel glow) glow.AccentStart = accent;
            // Child labels are found by control name. A cell without them still gets its accent if
            // it is a GlowCardPanel.
            if (cell.Controls["UsbName"] is Label name)
            {
                name.ForeColor = accent;
                name.Text = $"⇄  USB {i + 1}";
            }
            if (cell.Controls["UsbState"] is Label state)
            {
                state.ForeColor = accent;
                state.Text = "DETECTADO  2×";
            }
            cell.Invalidate();
        }
        // The counter is set to 8 to match the status text shown next.
        _usbInsertions = 8;
        _usbStatus.Text = "8 conexões testadas em posições diferentes";
        _usbStatus.ForeColor = Theme.Green;

        // The connected SSID equals the first entry, so that row is drawn as connected.
        RenderWifiNetworks(new[] {
            new WifiNetwork("LORVIMEX-TEST", 92, true),
            new WifiNetwork("LORVIMEX-GUEST", 74, true),
            new WifiNetwork("LORVIMEX-OFFICE", 58, true)
        }, "LORVIMEX-TEST");
        _networkStatus.Text = "Cabo detectado\n1,0 Gbps";
        _networkStatus.ForeColor = Theme.Green;
        // Layout is recomputed because the texts and values above changed.
        ApplyResponsiveLayout();
    }

    private void AddWifiNetworkRow(WifiNetwork network, bool connected)
    {
        // Compact mode applies when the height is under 650 or the width is under 1120. It shrinks
        // rows from 22 to 14 px and the font from 7.2 to 5.4.
        bool compact = ClientSize.Height < 650 || ClientSize.Width < 1120;
        Label row = new()
        {
            AutoSize = false,
            Width = Math.Max(160, _networkCards.ClientSize.Width - 2),
            Height = compact ? 14 : 22,
            Text = $"{(connected ? "●" : "○")}  {network.Ssid}     {(network.Secured ? "🔒" : "ABERTA")}     {network.Signal}%",
            ForeColor = connected ? Theme.Green : Theme.Text,
            BackColor = connected ? Color.FromArgb(24, 67, 36) : Theme.SurfaceAlt,
            Font = Theme.Font(compact ? 5.4f : 7.2f, FontStyle.Bold),
            Padding = compact ? new Padding(4, 1, 2, 0) : new Padding(7, 3, 3, 1),
            Margin = new Padding(0, 1, 0, 1),
            AutoEllipsis = true,
            Cursor = Cursors.Hand
        };
        // The closure captures this row's network, so each row opens the dialog for its own entry.
        row.Click += (_, _) => ShowWifiDialog(network);
        _networkCards.Controls.Add(row);
    }

    private void RenderWifiNetworks(IReadOnlyList<WifiNetwork> networks, string? connectedSsid = null)
    {
        // Existing rows are removed and disposed before rebuilding, and at most four networks are
        // shown.
        var oldRows = _networkCards.Controls.Cast<Control>().ToArray();
        _networkCards.Controls.Clear();
        foreach (var oldRow in oldRows) oldRow.Dispose();
        foreach (WifiNetwork network in networks.Take(4))
            AddWifiNetworkRow(network, network.Ssid.Equals(connectedSsid, StringComparison.OrdinalIgnoreCase));
        // With an empty list, the placeholder is the only child after Clear, so Controls[0] is
        // that label. Clicking it starts a new scan.
        if (networks.Count == 0)
        {
            _networkCards.Controls.Add(new Label
            {
                AutoSize = false,
                Width = Math.Max(160, _networkCards.ClientSize.Width - 2),
                Height = 28,
                Text = "Nenhuma rede encontrada · clique para procurar",
                ForeColor = Theme.Yellow,
                BackColor = Theme.SurfaceAlt,
                Font = Theme.Font(7f, FontStyle.Bold),
                Padding = new Padding(7, 5, 3, 1),
                Cursor = Cursors.Hand
            });
            _networkCards.Controls[0].Click += async (_, _) => await RefreshWifiNetworksAsync();
        }
    }

    /// <summary>
    /// Both queries start before any await, so they run at the same time. After WhenAll, awaiting
    /// each task only unwraps a finished result. A failure in either query propagates from WhenAll,
    /// and the discarding caller in OnShown does not observe it.
    /// </summary>
    private async Task RefreshWifiNetworksAsync()
    {
        Task<WifiScanResult> scanTask = WifiService.ScanAsync();
        Task<string?> connectedTask = WifiService.GetConnectedSsidAsync();
        await Task.WhenAll(scanTask, connectedTask);
        WifiScanResult result = await scanTask;
        string? connected = await connectedTask;
        SafeUi(() => RenderWifiNetworks(result.Networks, connected));
    }

    /// <summary>
    /// The root rows split the height 7.7 / 12.2 / 71.6 / 8.5 percent, totalling 100, for header,
    /// hardware strip, tests and footer. The all-in-one check comes first, so it wins if both flags
    /// are set. Each early return adds the footer itself. _contentLayout and _rightLayout are only
    /// assigned on the remaining path.
    /// </summary>
    private void BuildUi()
    {
        TableLayoutPanel root = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background,
            Padding = new Padding(20, 8, 23, 8),
            ColumnCount = 1,
            RowCount = 4
        };
        _rootLayout = root;
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 7.7f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 12.2f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 71.6f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 8.5f));
        Controls.Add(root);

        root.Controls.Add(BuildHeader(), 0, 0);
        root.Controls.Add(BuildHardwareStrip(), 0, 1);
        if (_identity.IsAllInOne)
        {
            root.Controls.Add(BuildAllInOneTestsPanel(), 0, 2);
            root.Controls.Add(BuildFooter(), 0, 3);
            return;
        }
        if (_identity.IsDesktop)
        {
            root.Controls.Add(BuildDesktopTestsPanel(), 0, 2);
            root.Controls.Add(BuildFooter(), 0, 3);
            return;
        }
        TableLayoutPanel content = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(0, 1, 0, 0),
            Margin = Padding.Empty
        };
        _contentLayout = content;
        // The laptop layout splits the width 67.5% for the input panel and 32.5% for the
        // right-hand stack.
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 67.5f));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32.5f));
        root.Controls.Add(content, 0, 2);
        content.Controls.Add(BuildInputPanel(), 0, 0);

        TableLayoutPanel right = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Theme.Background,
            Margin = Padding.Empty
        };
        _rightLayout = right;
        // The right-hand stack of camera, USB, audio and network rows uses 28 / 26.5 / 19.5 / 26
        // percent, totalling 100.
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 28f));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 26.5f));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 19.5f));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 26f));
        right.Margin = new Padding(7, 0, 0, 0);
        content.Controls.Add(right, 1, 0);

        right.Controls.Add(BuildCameraPanel(), 0, 0);
        right.Controls.Add(BuildUsbPanel(), 0, 1);
        right.Controls.Add(BuildAudioPanel(), 0, 2);
        right.Controls.Add(BuildNetworkPanel(), 0, 3);
        root.Controls.Add(BuildFooter(), 0, 3);
    }

    private Control BuildHardwareStrip()
    {
        TableLayoutPanel strip = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background,
            ColumnCount = 4,
            RowCount = 1,
            Padding = new Padding(0, 2, 0, 2)
        };
        // The columns alternate 23% and 27%. Only the disk card receives a badge label.
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23f));
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27f));
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23f));
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 27f));
        strip.Controls.Add(HardwareCard("PROCESSADOR", _processorValue), 0, 0);
        strip.Controls.Add(HardwareCard("MEMÓRIA", _memoryValue), 1, 0);
        strip.Controls.Add(HardwareCard("DISCO", _diskValue, _diskHealthValue), 2, 0);
        strip.Controls.Add(HardwareCard("REDE", _networkValue), 3, 0);
        return strip;
    }

    /// <summary>
    /// The title picks the glyph and accent, and any unmatched title falls to NET and yellow, so a
    /// new title needs its own case. Card sizes come from Resize handlers; until the first resize
    /// the value keeps width 390 and the badge stays at x = 210. On resize, the value fills the
    /// width minus 56 (a 49 px left offset plus 7 px), with a minimum of 100. Its height runs to 5
    /// px above the bottom, with a minimum of 22. Example: a 300×70 panel gives a value of 244×41.
    /// An 80 px badge is placed at 211, and it is never placed left of 130.
    /// </summary>
    private static Control HardwareCard(string title, Label value, Label? badge = null)
    {
        (string glyph, Color accent) = title switch
        {
            "PROCESSADOR" => ("CPU", Theme.Cyan),
            "MEMÓRIA" => ("RAM", Theme.Green),
            "DISCO" => ("SSD", Theme.Purple),
            _ => ("NET", Theme.Yellow)
        };
        GlowCardPanel panel = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Surface,
            Margin = new Padding(3, 1, 3, 1),
            AccentStart = Color.FromArgb(125, accent),
            AccentEnd = Color.FromArgb(92, Theme.Purple),
            Radius = 10
        };
        panel.Controls.Add(new HardwareGlyphControl
        {
            Size = new Size(42, 42),
            Location = new Point(5, 8),
            Kind = glyph,
            Accent = accent
        });
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            Text = title,
            Font = Theme.Font(7.7f, FontStyle.Bold),
            ForeColor = Theme.Text,
            Location = new Point(49, 8)
        });
        if (badge is not null)
        {
            badge.AutoSize = true;
            badge.Text = "VIDA ÚTIL —";
            badge.Font = Theme.Font(7.1f, FontStyle.Bold);
            badge.ForeColor = Theme.Muted;
            badge.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            badge.Location = new Point(210, 8);
            panel.Controls.Add(badge);
            panel.Resize += (_, _) => badge.Left = Math.Max(130, panel.ClientSize.Width - badge.PreferredWidth - 9);
        }
        value.Location = new Point(49, 24);
        value.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        value.Width = 390;
        panel.Controls.Add(value);
        panel.Resize += (_, _) =>
        {
            value.Width = Math.Max(100, panel.ClientSize.Width - 56);
            value.Height = Math.Max(22, panel.ClientSize.Height - value.Top - 5);
        };
        return panel;
    }

    private static Label HardwareLabel()
    {
        // AutoSize is off so the card's Resize handler controls the size. The placeholder text
        // remains until hardware reading replaces it.
        return new Label
        {
            AutoSize = false,
            Height = 48,
            Text = "Lendo hardware...",
            Font = Theme.Font(7.1f, FontStyle.Bold),
            ForeColor = Theme.Text,
            AutoEllipsis = false
        };
    }
}
