/*
 * Drives the quick-test screen's state. It resets and reapplies per-device test state for the
 * keyboard, pointer, USB, CPU and telemetry, and records each check in a results dictionary keyed
 * by test id. InitializeResults seeds pending entries according to whether the machine is an
 * all-in-one, a desktop or a laptop. SetAutomaticResult, SetPhysicalResult and SetInspectionResult
 * then overwrite entries, and each one calls UpdateFooterStatus. Keyboard methods share
 * _expectedKeys, _testedKeys and _fnConfirmed, and background telemetry and portal work apply their
 * control updates through SafeUi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed partial class QuickTestForm : Form
{
/// <summary>
/// Switching to any mode other than touchpad stops a running touchpad surface test. Travel resets
/// to zero so the count covers only movement made in the new mode.
/// </summary>
void SelectPointerMode(PointerMode mode)
    {
        if (mode != PointerMode.Touchpad && _touchpadSurface.Running)
            _touchpadSurface.StopTest(false);
        _pointerMode = mode;
        _pointerTravel = 0;
        _pointerStatus.Text = $"Modo {(mode == PointerMode.Touchpad ? "TOUCHPAD" : "TRACKPOINT")} · use somente este dispositivo agora";
        _pointerStatus.ForeColor = mode == PointerMode.Touchpad ? Theme.Cyan : Theme.Purple;
    }

/// <summary>
/// The update is wrapped in SafeUi, like the other paths here that touch controls after background
/// work. The evidence string is kept in the Fn key's Tag.
/// </summary>
void ConfirmFn(string evidence)
    {
        SafeUi(() =>
        {
            _fnConfirmed = true;
            _fnKey.BackColor = Theme.Purple;
            _fnKey.ForeColor = Theme.Background;
            _fnKey.BorderColor = Theme.Purple;
            _fnKey.Text = "Fn ✓";
            _fnKey.Invalidate();
            _fnKey.Tag = evidence;
            UpdateKeyboardStatus();
        });
    }

    void UpdateKeyboardStatus()
    {
        // Counts only expected scan codes that have been pressed; keys outside the layout are
        // tallied separately from _unmappedPressed. For example, 80 expected with 78 pressed reads
        // "78 / 80" and stays cyan.
        var verified = _expectedKeys.Count(_testedKeys.Contains);
        _keyboardStatus.Text = $"{verified} / {_expectedKeys.Count} esperadas · {_unmappedPressed.Count} extras · {(_abnt2 ? "ABNT2" : "US")} · Fn {(_fnConfirmed ? "OK" : "use Fn+F1…F12")}";
        // Green needs every expected key and a non-empty set, so a profile with zero expected keys
        // never shows as complete.
        _keyboardStatus.ForeColor = verified == _expectedKeys.Count && _expectedKeys.Count > 0 ? Theme.Green : Theme.Cyan;
    }

    /// <summary>
    /// Lists the scan codes that a compact profile drops from the expected set, given as single
    /// values and two contiguous ranges.
    /// </summary>
    static bool IsCompactOptional(int scanCode) => scanCode is 0x46 or 0x137 or 0x15C or 0x15D or 0x245 || scanCode is >= 0x147 and <= 0x153 || scanCode is >= 0x47 and <= 0x53 || scanCode is 0x37 or 0x45 or 0x4A or 0x4E or 0x11C or 0x135;

    /// <summary>
    /// Order matters: the flags and _expectedKeys are rebuilt first because ResetKeyboard colours
    /// each label by whether it belongs to _expectedKeys.
    /// </summary>
    void ApplyKeyboardProfile(KeyboardProfile profile)
    {
        _abnt2 = profile.Abnt2;
        _compactKeyboard = profile.Compact;
        _expectedKeys.Clear();
        foreach (var key in KeyboardLayout.RowsFor(_abnt2).SelectMany(row => row))
        {
            // Keys with a negative scan code are skipped and never become expected.
            if (key.ScanCode < 0) continue;
            // On a full-size profile every key is expected; on a compact one, codes matched by
            // IsCompactOptional are left out.
            if (!_compactKeyboard || !IsCompactOptional(key.ScanCode)) _expectedKeys.Add(key.ScanCode);
        }
        ResetKeyboard();
        RebuildKeyboardRows();
        // Switching the Windows input layout is attempted, and any failure is swallowed so the
        // profile still applies. A zero handle skips activation.
        try { var layout = LoadKeyboardLayout(profile.WindowsLayout, 0x00000001); if (layout != IntPtr.Zero) ActivateKeyboardLayout(layout, 0); }
        catch { }
        _keyboardStatus.Text = $"Perfil: {profile.Name} · pressione todas as teclas";
        _keyboardStatus.ForeColor = Theme.Cyan;
        UpdateKeyboardStatus();
    }

    /// <summary>
    /// Clears the pressed, held and unmapped key sets and the Fn confirmation, but leaves
    /// _expectedKeys alone, so call it only after the expected set is final.
    /// </summary>
    void ResetKeyboard()
    {
        _testedKeys.Clear();
        _keysDown.Clear();
        _unmappedPressed.Clear();
        _fnConfirmed = false;
        _fnKey.BackColor = Theme.KeyPending;
        _fnKey.ForeColor = Theme.Purple;
        _fnKey.BorderColor = Theme.Border;
        _fnKey.Text = "Fn";
        _fnKey.Invalidate();
        foreach (var item in _keyLabels.Values)
        {
            var key = item.Tag as KeyDefinition;
            var scanCode = key?.ScanCode ?? -1;
            // Expected keys get the pending colour. Other keys are dimmed with alpha 55: negative
            // or compact-optional codes, and labels without a KeyDefinition, which map to -1.
            item.BackColor = _expectedKeys.Contains(scanCode) ? Theme.KeyPending : Color.FromArgb(55, Theme.KeyPending);
            item.ForeColor = _expectedKeys.Contains(scanCode) ? Theme.Text : Theme.Muted;
            item.BorderColor = Theme.Border;
            item.Invalidate();
        }
        _keyboardStatus.Text = $"0 / {_expectedKeys.Count} esperadas · layout {(_abnt2 ? "ABNT2" : "US")} · Fn por combinação/confirmar";
        _keyboardStatus.ForeColor = Theme.Muted;
        _lastKeyDisplay.Text = "ÚLTIMA TECLA · pressione qualquer tecla, inclusive as que não aparecem no desenho";
        _lastKeyDisplay.BackColor = Theme.Background;
        _lastKeyDisplay.ForeColor = Theme.Cyan;
        _lastKeyDisplay.BorderColor = Theme.Border;
        _lastKeyDisplay.Invalidate();
    }

    void ShowWifiDialog(WifiNetwork? preferred = null)
    {
        // The preview flag reaches the dialog only when the form is in preview and the environment
        // variable equals "1".
        var preview = _preview && Environment.GetEnvironmentVariable("LORVIMEX_QUICKTEST_VISUAL_PREVIEW") == "1";
        using var form = new WifiConnectForm(preferred, preview);
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            // After OK, the monitor refreshes at once, while the Wi-Fi list refresh runs without
            // being awaited.
            _networkMonitor.Refresh();
            _ = RefreshWifiNetworksAsync();
        }
    }

    /// <summary>
    /// Rebuilds the result list first and then resets each test surface. Camera and microphone
    /// restart only when the machine is not identified as a desktop, and audio stops in every case.
    /// Pointer mode is set directly rather than through SelectPointerMode.
    /// </summary>
    void ResetAllTests()
    {
        InitializeResults();
        _touchpadSurface.StopTest(false);
        ResetKeyboard();
        ResetUsb();
        // Both touchpad and TrackPoint indicators have their Tag cleared along with their colours,
        // so no earlier state stored there carries over.
        foreach (var indicator in _touchpadIndicators.Values.Concat(_trackPointIndicators.Values))
        {
            indicator.Tag = null;
            indicator.BackColor = Theme.KeyPending;
            indicator.ForeColor = Theme.Text;
            indicator.BorderColor = Theme.Border;
            indicator.Invalidate();
        }
        _pointerTravel = 0;
        _pointerMode = PointerMode.Touchpad;
        _pointerStatus.Text = "Modo TOUCHPAD · use somente o touchpad agora";
        _pointerStatus.ForeColor = Theme.Cyan;
        if (!_identity.IsDesktop)
        {
            _cameraFrames = 0; _bestOpenCvSignal = 0;
            _cameraService.Start();
            _microphoneService.Start();
        }
        _audioService.Stop();
        UpdateAudioButtons();
        _networkMonitor.Refresh();
    }

    void InitializeResults()
    {
        _results.Clear();
        // The all-in-one check comes before the desktop check, so an identity flagged as both gets
        // the all-in-one list. Laptops, which match neither, are the only machines given keyboard,
        // CPU, cooler and battery entries.
        if (_identity.IsAllInOne)
        {
            AddPending("screen", "Teste de imagem");
            AddPending("webcam", "Webcam");
            AddPending("microphone", "Microfone");
            AddPending("usb", "Portas USB");
            AddPending("speakers", "Alto-falantes");
            AddPending("power_button", "Botão Power");
            AddPending("hdmi", "HDMI");
            AddPending("displayport", "DisplayPort");
            AddPending("vga", "VGA");
            AddPending("wireless", "Wi-Fi");
            AddPending("ethernet", "Rede cabeada");
        }
        else if (_identity.IsDesktop)
        {
            AddPending("usb", "Portas USB");
            AddPending("power_button", "Botão Power");
            AddPending("hdmi", "HDMI");
            AddPending("displayport", "DisplayPort");
            AddPending("vga", "VGA");
            // Among desktops, only an EquipmentType of exactly "Mini PC" adds a Wi-Fi entry.
            if (_identity.EquipmentType == "Mini PC")
                AddPending("wireless", "Wi-Fi");
            AddPending("ethernet", "Rede cabeada");
        }
        else
        {
            AddPending("keyboard", "Teclado");
            AddPending("touchpad_buttons", "Botões do touchpad");
            AddPending("cpu", "CPU Stress");
            AddPending("cooler", "Cooler");
            AddPending("battery", "Bateria");
            AddPending("screen", "Teste de imagem");
            AddPending("webcam", "Webcam");
            AddPending("microphone", "Microfone");
            AddPending("usb", "Portas USB");
            AddPending("speakers", "Alto-falantes");
            AddPending("wireless", "Wi-Fi");
            AddPending("ethernet", "Rede cabeada");
        }
        UpdateFooterStatus();
    }

    void AddPending(string id, string name)
        => _results[id] = new TestResult(id, name, DiagnosticState.Pending, "", "Funcional");

    /// <summary>
    /// Automatic results never override a rejection: once an id is Rejected, later automatic passes
    /// are ignored. An unknown id gets a fresh entry whose name is the id itself. For example,
    /// repeated cooler RPM readings keep re-approving the cooler, but a rejected cooler stays
    /// rejected.
    /// </summary>
    void SetAutomaticResult(string id, bool approved, string detail)
    {
        if (!_results.TryGetValue(id, out var result)) result = new TestResult(id, id, DiagnosticState.Pending, "", "Funcional");
        if (result.State == DiagnosticState.Rejected) return;
        // The with expression copies the record, keeping Name and the evidence field while
        // replacing State and Detail.
        _results[id] = result with
        {
            State = approved ? DiagnosticState.Approved : DiagnosticState.Rejected,
            Detail = detail
        };
        UpdateFooterStatus();
    }

    /// <summary>
    /// Unlike SetAutomaticResult, a technician's answer always overwrites, including turning a
    /// rejection into an approval.
    /// </summary>
    void SetPhysicalResult(string id, bool approved, string detail = "Confirmado pelo técnico")
    {
        if (!_results.TryGetValue(id, out var result)) result = new TestResult(id, id, DiagnosticState.Pending, "", "Funcional");
        _results[id] = result with
        {
            State = approved ? DiagnosticState.Approved : DiagnosticState.Rejected,
            Detail = detail
        };
        UpdateFooterStatus();
    }

    void SetInspectionResult(string id, string name, bool hasDefect, string evidenceType)
    {
        // Builds a fresh result, so the given name and evidence type replace what was seeded. Ids
        // that InitializeResults never seeded, such as bios_password, are added and raise the
        // footer's total.
        _results[id] = new TestResult(
            id,
            name,
            hasDefect ? DiagnosticState.Rejected : DiagnosticState.Approved,
            hasDefect ? "Defeito confirmado pelo técnico" : "Sem defeito",
            evidenceType);
        UpdateFooterStatus();
    }

    void UpdateFooterStatus()
    {
        // Returns once the footer label is disposed, so calls that arrive after the form closes do
        // nothing.
        if (_footerStatus.IsDisposed) return;
        int approved = _results.Values.Count(result => result.State == DiagnosticState.Approved);
        int rejected = _results.Values.Count(result => result.State == DiagnosticState.Rejected);
        // Pending is whatever is neither approved nor rejected. For example, 12 tests with 9
        // approved and 1 rejected gives 2 pending and red text; red takes precedence whenever
        // anything is rejected.
        int pending = _results.Count - approved - rejected;
        var pendingSync = _portal.PendingCount;
        _footerStatus.Text = $"{_results.Count} testes · {approved} aprovados · {rejected} reprovados · {pending} pendentes" + (pendingSync > 0 ? $"  ·  {pendingSync} aguardando sincronização" : "");
        _footerStatus.ForeColor = rejected > 0 ? Theme.Red : pending == 0 ? Theme.Green : Theme.Text;
    }

    async Task SyncPortalAsync()
    {
        // Preview mode skips syncing, and _syncing makes overlapping calls return at once.
        if (_preview || _syncing) return;
        _syncing = true;
        try
        {
            var snapshot = await _portal.CheckAndFlushAsync(_settings);
            SafeUi(() =>
            {
                _connectionIndicator.ForeColor = snapshot.Online ? Theme.Green : Theme.Red;
                _connectionIndicator.AccessibleDescription = snapshot.Message;
                _accountLabel.ForeColor = snapshot.Online ? Theme.Text : Theme.Muted;
                UpdateFooterStatus();
            });
        }
        finally
        {
            _syncing = false;
        }
    }

    void LogoutAccount()
    {
        // Any answer other than Yes leaves the session untouched. Logout runs before
        // Application.Restart so that the restarted process shows the login screen again.
        if (MessageBox.Show(this, "Sair da conta deste técnico? A tela de login será exibida novamente.", "Sair da Conta", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        QuickTestSettingsStore.Logout();
        Application.Restart();
    }

    /// <summary>
    /// Acts as a toggle. Stopping a running stress approves cpu through SetAutomaticResult, so it
    /// cannot override an earlier rejection. Starting only updates the label and the button.
    /// </summary>
    void ToggleCpuStress()
    {
        if (_cpuStress.Running)
        {
            _cpuStress.Stop();
            SetAutomaticResult("cpu", true, "Stress encerrado pelo técnico");
            _cpuLoadValue.Text = "CPU STRESS INTERROMPIDO";
            _cpuLoadValue.ForeColor = Theme.Yellow;
            _cpuStressButton.Text = "INICIAR";
            StyleCpuStressButton(false);
            return;
        }
        _cpuStress.Start();
        _cpuLoadValue.Text = "CPU 100%";
        _cpuLoadValue.ForeColor = Theme.Cyan;
        _cpuStressButton.Text = "PARAR";
        StyleCpuStressButton(true);
    }

    /// <summary>
    /// A running stress shows a solid green button; an idle one shows a cyan outline on the
    /// background colour.
    /// </summary>
    void StyleCpuStressButton(bool running)
    {
        _cpuStressButton.BackColor = running ? Theme.Green : Theme.Background;
        _cpuStressButton.ForeColor = running ? Theme.Background : Theme.Cyan;
        _cpuStressButton.FlatAppearance.BorderColor = running ? Theme.Green : Theme.Cyan;
    }

    void RefreshTelemetry()
    {
        // The CPU label refreshes on every call, even while a sensor read is still pending.
        _cpuLoadValue.Text = _cpuStress.Running ? "CPU 100%" : _cpuStress.Completed ? "CPU STRESS TESTADO" : "CPU PRONTO";
        _cpuLoadValue.ForeColor = _cpuStress.Completed ? Theme.Green : Theme.Cyan;
        // _telemetryReading allows at most one read in flight. The continuation clears it inside
        // SafeUi before checking for failure, so a faulted read does not block later ones.
        if (_telemetryReading) return;
        _telemetryReading = true;
        Task.Run(_telemetry.Read).ContinueWith(task => SafeUi(() =>
        {
            _telemetryReading = false;
            if (!task.IsCompletedSuccessfully) return;
            var snapshot = task.Result;
            _cpuTemperatureValue.Text = snapshot.CpuTemperatureC is { } temperature ? $"TEMPERATURA CPU: {temperature:0} °C" : "TEMPERATURA CPU:\nNÃO DISPONÍVEL";
            _cpuTemperatureValue.AutoEllipsis = false;
            _fanRpmValue.Text = snapshot.FanRpm is int rpm ? $"{rpm:N0} RPM" : "RPM INDISPONÍVEL";
            // The scale is the smaller of width/1366 and height/768, clamped to 0.82–1.35. At
            // 1920×1080 both ratios are about 1.41, which clamps to 1.35, so a live RPM value uses
            // 13.5 × 1.35 ≈ 18.2 pt.
            var visualScale = Math.Clamp(Math.Min(ClientSize.Width / 1366f, ClientSize.Height / 768f), .82f, 1.35f);
            // Below 1120×650 fixed sizes apply and the scale is ignored. The smaller pair is used
            // whenever no positive RPM is read.
            _fanRpmValue.Font = Theme.Font(snapshot.FanRpm is > 0 ? (ClientSize.Height >= 650 && ClientSize.Width >= 1120 ? 13.5f * visualScale : 9.4f) : (ClientSize.Height >= 650 && ClientSize.Width >= 1120 ? 7.2f * visualScale : 5.4f), FontStyle.Bold);
            _fanRpmValue.AutoEllipsis = false;
            _fanRpmValue.ForeColor = snapshot.FanRpm is > 0 ? Theme.Green : Theme.Cyan;
            _coolerStatusValue.Text = snapshot.FanRpm is > 0 ? "COOLER EM FUNCIONAMENTO" : "SENSOR DE RPM INDISPONÍVEL";
            _coolerStatusValue.ForeColor = snapshot.FanRpm is > 0 ? Theme.Green : Theme.Yellow;
            _cpuLoadBar.Value = _cpuStress.Running ? 100 : _cpuStress.Completed ? 100 : 0;
            _fanGauge.Rpm = snapshot.FanRpm;
            _fanGauge.Active = snapshot.FanRpm is > 0;
            // Only a positive RPM approves the cooler; a missing or zero reading leaves its result
            // unchanged rather than rejecting it.
            if (snapshot.FanRpm is > 0) SetAutomaticResult("cooler", true, $"{snapshot.FanRpm:N0} RPM");
            var battery = snapshot.Battery;
            // When no battery is reported, the battery result stays as it was. Any detected
            // battery is approved, whatever its health percentage.
            if (battery is null)
            {
                _batteryChargeValue.Text = "BATERIA NÃO\nDETECTADA";
                _batteryChargeValue.ForeColor = Theme.Muted;
                _batteryHealthValue.Text = "SAÚDE\n—";
                _batteryDetailValue.Text = "Este equipamento pode não possuir bateria.";
                _batteryVisual.Charge = null;
                _batteryVisual.Charging = false;
                _batteryHealthRing.Value = null;
                _batteryDetails.SetBattery(null);
            }
            else
            {
                _batteryChargeValue.Text = $"{battery.ChargePercent?.ToString() ?? "—"}% CARGA\n{(battery.Charging ? "CARREGANDO" : battery.State.ToUpperInvariant())}";
                _batteryChargeValue.ForeColor = battery.Charging ? Theme.Green : Theme.Cyan;
                _batteryHealthValue.Text = $"SAÚDE\n{battery.HealthPercent?.ToString() ?? "—"}%";
                // Health of 80 or more is green, 60 or more is yellow, lower is red, and unknown
                // is muted. Comparisons with null are false, so a null value falls through to the
                // last branch.
                _batteryHealthValue.ForeColor = battery.HealthPercent >= 80 ? Theme.Green : battery.HealthPercent >= 60 ? Theme.Yellow : battery.HealthPercent is not null ? Theme.Red : Theme.Muted;
                // The rate format always shows a sign, such as +12.5 or -7.3, and shows 0.0 for
                // zero.
                _batteryDetailValue.Text = $"Atual {battery.CurrentCapacityWh:0.0} Wh · completa {battery.FullChargeCapacityWh:0.0} Wh · projeto {battery.DesignCapacityWh:0.0} Wh\nTaxa {battery.RateWatts:+0.0;-0.0;0.0} W · {battery.VoltageVolts:0.0} V · ciclos {battery.CycleCount?.ToString() ?? "—"}";
                _batteryVisual.Charge = battery.ChargePercent;
                _batteryVisual.Charging = battery.Charging;
                _batteryHealthRing.Value = battery.HealthPercent;
                _batteryDetails.SetBattery(battery);
                SetAutomaticResult("battery", true, battery.Charging ? "Bateria detectada e recebendo carga" : "Bateria detectada");
            }
        }), TaskScheduler.Default);
    }

    void ShowImageTest()
    {
        using var dialog = new ImageTestForm();
        var result = dialog.ShowDialog(this);
        // Only Yes or No records a result; closing the dialog any other way leaves the screen test
        // as it was.
        if (result is DialogResult.Yes or DialogResult.No)
            SetPhysicalResult("screen", result == DialogResult.Yes, "Ciclo de cores concluído");
    }

    void ShowOtherDefects()
    {
        // On OK every listed id is written, so each unchecked item becomes Approved with "Sem
        // defeito". This overwrites earlier results for shared ids such as hdmi and power_button.
        var defects = new (string Id, string Title)[]
        {
            ("hdmi", "HDMI com defeito"),
            ("vga", "VGA com defeito"),
            ("displayport", "DisplayPort com defeito"),
            ("bios_password", "Senha configurada na BIOS"),
            ("ssd_cable_missing", "Falta flat do HD / SSD"),
            ("touchpad_cable_missing", "Falta flat do touchpad"),
            ("touchpad", "Touchpad não funciona"),
            ("power_button", "Botão Power com defeito"),
            ("usb_c", "USB-C com defeito"),
            ("wireless_unstable", "Wi-Fi instável")
        };
        using var dialog = new ToggleInspectionForm("Outros · defeitos lógicos", defects);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        foreach (var defect in defects) SetInspectionResult(defect.Id, defect.Title, dialog.Values[defect.Id], "Funcional");
    }

    void ShowVisualInspection()
    {
        // Maps each area id to the name stored with its result; the dialog supplies only the
        // defect flag for each id.
        var areas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["lid"] = "Tampa", ["bezel"] = "Moldura · somente trincada", ["screen_mark"] = "Tela · somente marca de teclado",
            ["palmrest"] = "Palmrest", ["base"] = "Base inferior", ["hinges"] = "Dobradiças"
        };
        using var dialog = new VisualInspectionForm();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        foreach (var area in areas) SetInspectionResult(area.Key, area.Value, dialog.Values[area.Key], "Visual");
    }

    /// <summary>
    /// A known location reuses its row. A new location takes the next of the four placeholders, and
    /// from the fifth location on a new row is appended. Colours cycle by Sequence: sequence 6
    /// gives (6 − 1) % 5 = 0, which is green again.
    /// </summary>
    void RegisterUsb(UsbInsertion insertion)
    {
        _usbInsertions++;
        var colors = new[] { Theme.Green, Theme.Cyan, Theme.Purple, Theme.Yellow, Theme.Red };
        var color = colors[(insertion.Sequence - 1) % colors.Length];
        if (!_usbLocations.TryGetValue(insertion.Device.Location, out var row))
        {
            var nextSlot = _usbLocations.Count;
            if (nextSlot < _usbPlaceholders.Count) row = _usbPlaceholders[nextSlot];
            else { row = CreateUsbRow(nextSlot + 1); _usbCards.Controls.Add(row); }
            _usbLocations[insertion.Device.Location] = row;
        }
        if (row is GlowCardPanel glowRow) glowRow.AccentStart = color;
        if (row.Controls["UsbName"] is Label name)
        {
            name.ForeColor = color;
            // The displayed number is the row's position among the values of _usbLocations,
            // counted from 1.
            name.Text = $"⇄  USB {_usbLocations.Values.ToList().IndexOf(row) + 1} · {ShortLocation(insertion.Device.Location)}";
        }
        if (row.Controls["UsbState"] is Label state)
        {
            state.ForeColor = color;
            // Reconnecting at an already-seen location shows REPETIDA, yet _usbInsertions still
            // counts it.
            state.Text = insertion.RepeatedLocation ? "REPETIDA" : "TESTADA  ✓";
        }
        row.Invalidate();
        _usbStatus.Text = $"{_usbInsertions} conexão(ões) registrada(s) · {insertion.Device.Name}";
        _usbStatus.ForeColor = Theme.Green;
    }

    void ResetUsb()
    {
        _usbInsertions = 0;
        _usbLocations.Clear();
        // Old rows are removed and disposed before the placeholders are rebuilt, so stale rows
        // never sit beside new ones.
        var oldRows = _usbCards.Controls.Cast<Control>().ToArray();
        _usbCards.Controls.Clear();
        foreach (var oldRow in oldRows) oldRow.Dispose();
        InitializeUsbPlaceholders();
        _usbMonitor.Reset();
        _usbStatus.Text = "Mapa zerado · remova e conecte o pendrive em cada porta";
        _usbStatus.ForeColor = Theme.Yellow;
    }

    /// <summary>
    /// Always creates four placeholders. _usbLocations must be empty here, because RegisterUsb
    /// picks a placeholder by the current location count.
    /// </summary>
    void InitializeUsbPlaceholders()
    {
        _usbPlaceholders.Clear();
        for (var index = 1; index <= 4; index++)
        {
            var row = CreateUsbRow(index);
            _usbPlaceholders.Add(row);
            _usbCards.Controls.Add(row);
        }
    }

    /// <summary>
    /// Width follows the container minus 2 px, but never goes below 180. RegisterUsb finds the
    /// labels by the names UsbName and UsbState.
    /// </summary>
    Panel CreateUsbRow(int number)
    {
        var row = new GlowCardPanel
        {
            Size = new Size(Math.Max(180, _usbCards.ClientSize.Width - 2), 18),
            BackColor = Theme.SurfaceAlt,
            Margin = new Padding(0, 1, 0, 0),
            AccentStart = Color.FromArgb(70, Theme.Border),
            AccentEnd = Color.FromArgb(45, Theme.Purple),
            Radius = 6
        };
        // The right padding of 120 keeps this fill label's text clear of the 112-wide state label
        // docked on the right.
        row.Controls.Add(new Label { Name = "UsbName", Dock = DockStyle.Fill, Text = $"⇄  USB · aguardando conexão", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(9, 0, 120, 0), Font = Theme.Font(7f, FontStyle.Bold), ForeColor = Theme.Muted });
        row.Controls.Add(new Label { Name = "UsbState", Dock = DockStyle.Right, Width = 112, Text = "AGUARDANDO", TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(2, 0, 8, 0), Font = Theme.Font(6.6f, FontStyle.Bold), ForeColor = Theme.Muted });
        return row;
    }
}
