/*
 * Runs the full-screen quick test for a laptop or all-in-one, and keeps its controls readable on
 * small or low-resolution screens. The constructor works out the equipment identity and builds the
 * controls. It then records each control's starting font size and applies the first scaling pass
 * before it starts the services and the result table. Every resize reshapes the borderless window
 * and recomputes the fonts and the layout from those recorded sizes. WndProc lets the borderless
 * window be resized from its edges while windowed. It also passes window messages to the keyboard
 * reader and treats media-key commands as proof that the Fn key works.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed partial class QuickTestForm : Form
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadKeyboardLayout(string pwszKLID, uint flags);
    [DllImport("user32.dll")]
    private static extern nint ActivateKeyboardLayout(nint hkl, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetKeyNameText(int lParam, StringBuilder text, int size);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);

    private enum HitTest
    {
        HTCLIENT = 1,
        HTLEFT = 10,
        HTRIGHT = 11,
        HTTOP = 12,
        HTTOPLEFT = 13,
        HTTOPRIGHT = 14,
        HTBOTTOM = 15,
        HTBOTTOMLEFT = 16,
        HTBOTTOMRIGHT = 17
    }

    private readonly bool _preview;
    private readonly bool _kiosk;
    private readonly bool _screenshot;
    private readonly PortalSyncService _portal = new();
    private readonly EmbeddedPrintAgentHost _printAgent = new();
    /// <summary>
    /// Test results keyed by name; lookups ignore case, so keys that differ only in case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, TestResult> _results = new(StringComparer.OrdinalIgnoreCase);
    private readonly DateTime _diagnosticStartedAt = DateTime.Now;
    private readonly EquipmentIdentity _identity;
    private readonly Label _connectionIndicator = new();
    private readonly Label _accountLabel = new();
    private readonly Label _footerStatus = new();
    /// <summary>
    /// Null until ReadHardware has read the real hardware summary.
    /// </summary>
    private HardwareSummary? _hardware;
    private bool _syncing;
    private bool _fullScreen;
    private QuickTestSettings _settings;
    /// <summary>
    /// Each control's unscaled font size, recorded once after the controls are built. Every
    /// typography pass scales from these sizes, not from the current font, so repeated resizes
    /// never compound the scaling.
    /// </summary>
    private readonly Dictionary<Control, float> _baseFontSizes = new();
    /// <summary>
    /// Stays false until the sizes have been recorded, so resize events raised while the
    /// constructor is still running leave fonts and layout alone.
    /// </summary>
    private bool _fontBaselineCaptured;
    private readonly Dictionary<int, RoundedKeyLabel> _keyLabels = new();
    private readonly HashSet<int> _testedKeys = new();
    private readonly HashSet<int> _keysDown = new();
    private readonly HashSet<int> _unmappedPressed = new();
    private readonly HashSet<int> _expectedKeys = new();
    private readonly Dictionary<string, RoundedKeyLabel> _touchpadIndicators = new();
    private readonly Dictionary<string, RoundedKeyLabel> _trackPointIndicators = new();
    private TableLayoutPanel _keyboardRowsHost;
    private TableLayoutPanel _keyboardArea;
    private ComboBox _keyboardProfilePicker;
    private readonly FlowLayoutPanel _usbCards = new();
    /// <summary>
    /// Keyed by USB location text, ignoring case, so the same port reported in a different case
    /// maps to the same card.
    /// </summary>
    private readonly Dictionary<string, Panel> _usbLocations = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Panel> _usbPlaceholders = new();
    private readonly Label _keyboardStatus = StatusLabel("Aguardando teclas");
    private readonly RoundedKeyLabel _lastKeyDisplay = new();
    private readonly RoundedKeyLabel _fnKey = new();
    private readonly Label _pointerStatus = StatusLabel("Modo TOUCHPAD · mova e pressione os botões");
    private readonly Label _cameraStatus = StatusLabel("Abrindo webcam...");
    /// <summary>
    /// Frames and best OpenCV reading since the camera last started, and a copy of the best frame.
    /// </summary>
    private int _cameraFrames;
    private double _bestOpenCvSignal;
    private Bitmap? _bestCameraFrame;
    private readonly Label _microphoneStatus = StatusLabel("Abrindo microfone...");
    private readonly Label _usbStatus = StatusLabel("Remova e conecte o pendrive em cada porta");
    private readonly Label _audioStatus = StatusLabel("Iniciando som contínuo...");
    private readonly Label _networkStatus = StatusLabel("Inicializando rede...");
    private readonly FlowLayoutPanel _networkCards = new();
    private readonly TouchpadDiagnosticSurface _touchpadSurface = new();
    private readonly Label _processorValue = HardwareLabel();
    private readonly Label _memoryValue = HardwareLabel();
    private readonly Label _diskValue = HardwareLabel();
    private readonly Label _diskHealthValue = new();
    private readonly Label _networkValue = HardwareLabel();
    private readonly PictureBox _cameraPicture = new();
    private readonly LevelMeterControl _microphoneMeter = new();
    private readonly System.Windows.Forms.Timer _clock = new();
    private readonly Label _clockLabel = new();
    private readonly UsbMonitor _usbMonitor = new();
    private readonly CameraService _cameraService = new();
    private readonly MicrophoneService _microphoneService = new();
    private readonly AudioLoopService _audioService = new();
    private readonly Dictionary<SpeakerMode, Button> _audioButtons = new();
    private readonly Dictionary<SpeakerMode, string> _audioButtonLabels = new();
    private Label _audioHeaderStatus;
    private readonly NetworkMonitor _networkMonitor = new();
    private KeyboardInput _keyboardInput;
    private bool _abnt2 = true;
    private bool _compactKeyboard = true;
    private bool _fnConfirmed;
    private int _usbInsertions;
    private PointerMode _pointerMode;
    private int _pointerTravel;
    private bool _telemetryReading;
    private readonly HardwareTelemetry _telemetry = new();
    private readonly CpuStressRunner _cpuStress = new();
    /// <summary>
    /// Ticks every 1.5 seconds; the constructor hooks each tick to RefreshTelemetry.
    /// </summary>
    private readonly System.Windows.Forms.Timer _telemetryTimer = new() { Interval = 1500 };
    private readonly Label _cpuLoadValue = StatusLabel("AGUARDANDO");
    private readonly Label _cpuTemperatureValue = StatusLabel("Temperatura: lendo...");
    private readonly Label _fanRpmValue = StatusLabel("RPM: lendo...");
    private readonly Label _coolerStatusValue = StatusLabel("COOLER: lendo...");
    private readonly CpuLoadBarControl _cpuLoadBar = new();
    private readonly FanGaugeControl _fanGauge = new();
    private readonly NoFocusButton _cpuStressButton = new();
    private readonly Label _batteryChargeValue = StatusLabel("Bateria: lendo...");
    private readonly Label _batteryHealthValue = StatusLabel("Saúde: lendo...");
    private readonly Label _batteryDetailValue = StatusLabel("Capacidade e ciclos: lendo...");
    private readonly BatteryVisualControl _batteryVisual = new();
    private readonly HealthRingControl _batteryHealthRing = new();
    private readonly BatteryDetailsControl _batteryDetails = new();
    private TableLayoutPanel _cameraLayout;
    private TableLayoutPanel _cameraControls;
    private TableLayoutPanel _usbLayout;
    private TableLayoutPanel _audioLayout;
    private TableLayoutPanel _networkLayout;
    private TableLayoutPanel _fanStack;
    private TableLayoutPanel _cpuMetrics;
    private TableLayoutPanel _cpuPanelLayout;
    private TableLayoutPanel _batteryPanelLayout;
    private TableLayoutPanel _imageInspectionLayout;
    private TableLayoutPanel _imageTestLayout;
    private TableLayoutPanel _inspectionButtonsLayout;
    private TableLayoutPanel _footerLayout;
    private TableLayoutPanel _contentLayout;
    private TableLayoutPanel _rightLayout;
    private TableLayoutPanel _inputStack;
    private TableLayoutPanel _batterySummary;
    private TableLayoutPanel _rootLayout;
    private TableLayoutPanel _cameraPreview;
    private Button _microphoneTestButton;
    private Button _wifiRefreshButton;

    public QuickTestForm(bool preview, bool kiosk = false, bool startFullScreen = false, bool screenshot = false, string forcedEquipmentType = null)
    {
        _preview = preview;
        _kiosk = kiosk;
        _screenshot = screenshot;
        // The full-screen choice always comes from the constructor argument and overrides whatever
        // value the stored settings held.
        _settings = QuickTestSettingsStore.Load() with { FullScreen = startFullScreen };
        // Preview mode uses a fixed identity instead of probing hardware; the chassis type comes
        // from an environment variable and falls back to "Notebook" when that variable is unset or
        // empty.
        if (preview)
        {
            string previewChassis = Environment.GetEnvironmentVariable("LORVIMEX_QUICKTEST_PREVIEW_CHASSIS");
            _identity = new("Dell", "Latitude 5420", "LORVIMEX-PREVIA", string.IsNullOrEmpty(previewChassis) ? "Notebook" : previewChassis);
        }
        else
            _identity = HardwareProbe.ReadIdentity();
        // A forced type always wins. Without one, a real run keeps "All in One" and reports every
        // other chassis as "Notebook"; preview keeps its own chassis value.
        if (forcedEquipmentType is not null)
            _identity = _identity with { EquipmentType = forcedEquipmentType };
        else if (!preview && _identity.EquipmentType != "All in One")
            _identity = _identity with { EquipmentType = "Notebook" };
        Text = "LORVIMEX Equipment-Test · Teste rápido portátil";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10, FontStyle.Regular);
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(800, 450);
        WindowState = screenshot ? FormWindowState.Normal : FormWindowState.Maximized;
        // The window has no system border; WndProc and UpdateWindowShape supply resizing and
        // rounded corners in its place.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        if (preview) ClientSize = new Size(1366, 768);
        // The controls must exist before their fonts can be recorded. The flag is set only after
        // recording, so the two Apply calls here are the first to take effect.
        BuildUi();
        CaptureFontBaselines(this);
        _fontBaselineCaptured = true;
        ApplyResponsiveTypography();
        ApplyResponsiveLayout();
        ResetKeyboard();
        // Services are wired after the layout is ready, so their status updates land on controls
        // that already exist.
        WireServices();
        _telemetryTimer.Tick += (_, _) => RefreshTelemetry();
        InitializeResults();
    }

    /// <summary>
    /// The raw keyboard reader needs the window handle, so it is created here rather than in the
    /// constructor. If it fails to start, the message is shown in red in the keyboard status and
    /// the form stays open. _keyboardInput then stays null, and WndProc skips it.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            _keyboardInput = new KeyboardInput(Handle);
            _keyboardInput.Pressed += KeyboardPressed;
            _keyboardInput.Released += KeyboardReleased;
            _keyboardInput.PointerChanged += PointerChanged;
        }
        catch (Exception ex)
        {
            _keyboardStatus.Text = ex.Message;
            _keyboardStatus.ForeColor = Theme.Red;
        }
    }

    protected override void WndProc(ref Message m)
    {
        // 0x84 is WM_NCHITTEST. It is handled only while the window is in the Normal state and not
        // in full-screen mode, because only then can a borderless window be resized.
        if (m.Msg == 0x84 && WindowState == FormWindowState.Normal && !_fullScreen)
        {
            base.WndProc(ref m);
            // Only a result of 1 (HTCLIENT) is reworked, so any other area Windows has already
            // resolved keeps its result.
            if ((int)m.Result == (int)HitTest.HTCLIENT)
            {
                long lParam = m.LParam.ToInt64();
                // The cursor position arrives in screen coordinates, packed into lParam. The short
                // casts keep negative values, which occur on monitors placed left of or above the
                // primary one.
                var screenPoint = new Point((short)lParam, (short)(lParam >> 16));
                var point = PointToClient(screenPoint);
                // A 7-pixel band along each edge counts as a border. For example, in an 800×450
                // client area, point (795, 3) is both right (795 ≥ 793) and top (3 ≤ 7), so it
                // returns HTTOPRIGHT. Corners are tested before single edges so they take
                // priority.
                bool left = point.X <= 7;
                bool right = point.X >= ClientSize.Width - 7;
                bool top = point.Y <= 7;
                bool bottom = point.Y >= ClientSize.Height - 7;
                m.Result = (nint)(top && left ? HitTest.HTTOPLEFT
                           : top && right ? HitTest.HTTOPRIGHT
                           : bottom && left ? HitTest.HTBOTTOMLEFT
                           : bottom && right ? HitTest.HTBOTTOMRIGHT
                           : left ? HitTest.HTLEFT
                           : right ? HitTest.HTRIGHT
                           : top ? HitTest.HTTOP
                           : bottom ? HitTest.HTBOTTOM
                           : HitTest.HTCLIENT);
            }
            // Returning here keeps these hit-test messages away from the keyboard reader and
            // avoids calling the base handler a second time.
            return;
        }
        // Every other message goes to the raw keyboard reader before the base handler sees it.
        _keyboardInput?.ProcessMessage(ref m);
        // 0x0319 is WM_APPCOMMAND. Bits 16 to 27 of lParam hold the command code. Any code from 1
        // to 52 is taken as a media shortcut sent through Fn, and that code is passed on in the
        // confirmation text.
        if (m.Msg == 0x0319)
        {
            int action = (int)((m.LParam.ToInt64() >> 16) & 0xFFF);
            if (action is >= 1 and <= 52)
                ConfirmFn($"atalho multimídia {action}");
        }
        base.WndProc(ref m);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The region depends on the window size and state, so it is rebuilt on every resize before
        // the fonts and layout are recomputed.
        UpdateWindowShape();
        ApplyResponsiveTypography();
        ApplyResponsiveLayout();
    }

    private void UpdateWindowShape()
    {
        // Returns early before the handle exists, and for sizes below 2 pixels, where a rounded
        // path cannot be built.
        if (!IsHandleCreated || Width < 2 || Height < 2) return;
        if (WindowState == FormWindowState.Maximized || _fullScreen)
        {
            // A null region brings back the plain rectangle, so a maximized or full-screen window
            // has no clipped corners.
            Region = null;
            return;
        }
        // While windowed, the window is clipped to a rectangle with 14-pixel rounded corners,
        // matching the look of the cards.
        using var path = GlowCardPanel.CreateRoundedRectangle(new Rectangle(0, 0, Width, Height), 14);
        Region = new Region(path);
    }

    private void CaptureFontBaselines(Control root)
    {
        // TryAdd keeps the first size recorded for a control, so calling this again cannot replace
        // a base size with one that was already scaled. Controls created after this call have no
        // entry and are never rescaled.
        if (root.Font is not null)
            _baseFontSizes.TryAdd(root, root.Font.Size);
        foreach (Control child in root.Controls)
            CaptureFontBaselines(child);
    }

    private void ApplyResponsiveTypography()
    {
        if (!_fontBaselineCaptured || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        float scale = GetInterfaceScale();
        // The loop walks a snapshot of the dictionary. Disposed controls are skipped but keep
        // their entries.
        foreach (var pair in _baseFontSizes.ToArray())
        {
            if (pair.Key.IsDisposed) continue;
            // Scales from the recorded base size, with a floor of 4.6 points. For example, a
            // 10-point base at scale 0.5 becomes 5 points, while at scale 0.4 it would be 4 and is
            // raised to 4.6.
            float target = Math.Max(4.6f, pair.Value * scale);
            // Differences under 0.1 point are skipped, so a resize that barely changes the scale
            // does not create new fonts for every control.
            if (Math.Abs(pair.Key.Font.Size - target) < 0.1f) continue;
            pair.Key.Font = Theme.Font(target, pair.Key.Font.Style);
        }
    }

    private void ApplyResponsiveLayout()
    {
        if (!_fontBaselineCaptured || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
        float scale = GetInterfaceScale();
        // "Compact" applies below 1120×650 or at a scale under 0.82, and "ultra-compact" below
        // 900×540 or under 0.68. For example, a 1024×768 client area is compact because its width
        // is under 1120, but not ultra-compact unless the scale drops below 0.68. Every
        // ultra-compact case is also compact.
        bool compact = ClientSize.Height < 650 || ClientSize.Width < 1120
            || scale < 0.82f;
        bool ultraCompact = ClientSize.Height < 540 || ClientSize.Width < 900
            || scale < 0.68f;
        if (_rootLayout is not null)
        {
            _rootLayout.Padding = ultraCompact ? new Padding(4, 3, 4, 3)
                : compact ? new Padding(8, 4, 8, 4)
                : new Padding(20, 8, 23, 8);
            if (_rootLayout.RowStyles.Count >= 4)
            {
                // Each set of four root row heights adds up to 100, so only the header and footer
                // share changes while the content row stays near 72.
                float[] rows = ultraCompact ? [8f, 13f, 72f, 7f]
                    : compact ? [8f, 12f, 72f, 8f]
                    : [7.7f, 12.2f, 71.6f, 8.5f];
                for (int i = 0; i < rows.Length; i++) _rootLayout.RowStyles[i].Height = rows[i];
            }
        }
        if (_keyboardProfilePicker is not null)
            _keyboardProfilePicker.Width = (int)Math.Round(178 * scale);
        if (_keyboardArea is { RowStyles.Count: >= 4 })
        {
            // The last-key, touchpad-button and verdict rows scale with the interface but are
            // clamped. For example, at scale 0.5, 30 × 0.5 = 15 is raised to the 20-pixel minimum.
            // Row 1 is not set here.
            _keyboardArea.RowStyles[0].Height = Math.Clamp((float)Math.Round(30 * scale), 20f, 40f);
            _keyboardArea.RowStyles[2].Height = Math.Clamp((float)Math.Round(31 * scale), 20f, 44f);
            _keyboardArea.RowStyles[3].Height = Math.Clamp((float)Math.Round(25 * scale), 18f, 36f);
        }
        // Legends are found by control name anywhere in the form. The "PRESSIONADA" legend gets an
        // 82-pixel base width instead of 62, so its longer text fits.
        foreach (var legend in Controls.Find("KeyboardLegend", true).OfType<RoundedKeyLabel>())
        {
            int baseWidth = legend.Text == "PRESSIONADA" ? 82 : 62;
            legend.Width = (int)Math.Round(baseWidth * scale);
        }
        if (_footerLayout is { ColumnStyles.Count: >= 4 })
        {
            _footerLayout.ColumnStyles[2].Width = (float)Math.Round(224 * scale);
            _footerLayout.ColumnStyles[3].Width = (float)Math.Round(233 * scale);
        }
        if (_contentLayout is { ColumnStyles.Count: >= 2 })
        {
            _contentLayout.ColumnStyles[0].Width = compact ? 67f : 67.5f;
            _contentLayout.ColumnStyles[1].Width = compact ? 33f : 32.5f;
        }
        if (_inputStack is { RowStyles.Count: >= 2 })
        {
            _inputStack.RowStyles[0].Height = compact ? 68.5f : 63.5f;
            _inputStack.RowStyles[1].Height = compact ? 31.5f : 36.5f;
        }
        if (_rightLayout is { RowStyles.Count: >= 4 })
        {
            // Both sets of four right-column row heights add up to 100. Compact mode gives the top
            // row more room and takes it from the other rows.
            float[] rows = compact ? [34f, 22f, 17f, 27f] : [28f, 26.5f, 19.5f, 26f];
            for (int i = 0; i < rows.Length; i++) _rightLayout.RowStyles[i].Height = rows[i];
        }
        if (_fanStack is not null)
        {
            _fanStack.RowStyles[0].Height = compact ? 82 : 87;
            _fanStack.RowStyles[1].Height = compact ? 18 : 13;
        }
        if (_cpuPanelLayout is not null)
            _cpuPanelLayout.Padding = ultraCompact ? new Padding(5, 21, 4, 3)
                : compact ? new Padding(8, 25, 6, 4) : new Padding(14, 34, 10, 9);
        if (_batteryPanelLayout is not null)
            _batteryPanelLayout.Padding = ultraCompact ? new Padding(4, 21, 4, 3)
                : compact ? new Padding(6, 25, 6, 4) : new Padding(10, 34, 10, 8);
        if (_imageInspectionLayout is { RowStyles.Count: >= 2 })
        {
            _imageInspectionLayout.RowStyles[0].Height = compact ? 56 : 62;
            _imageInspectionLayout.RowStyles[1].Height = compact ? 44 : 38;
        }
        if (_imageTestLayout is not null)
            _imageTestLayout.Padding = ultraCompact ? new Padding(4, 21, 4, 3)
                : compact ? new Padding(6, 25, 6, 4) : new Padding(10, 35, 10, 8);
        if (_inspectionButtonsLayout is not null)
            _inspectionButtonsLayout.Padding = ultraCompact ? new Padding(3, 18, 3, 2)
                : compact ? new Padding(5, 22, 5, 3) : new Padding(8, 30, 8, 7);
        _batteryDetails.Margin = compact ? new Padding(2, 0, 0, 0) : new Padding(8, 0, 0, 0);
        _batteryChargeValue.Padding = compact ? Padding.Empty : new Padding(12, 0, 0, 0);
        // These labels are set to fixed size, and their fonts are set directly below. That
        // replaces whatever the typography pass chose for them, because this method runs after it.
        _cpuLoadValue.AutoSize = false;
        _coolerStatusValue.AutoSize = false;
        _fanRpmValue.AutoSize = false;
        // In compact mode these fonts get fixed small sizes. Otherwise they scale with the
        // interface and, unlike the typography pass, have no 4.6 floor; only the cooler status has
        // a 5.8 floor of its own.
        _cpuLoadValue.Font = Theme.Font(compact ? 8.6f : 13f * scale, FontStyle.Bold);
        _coolerStatusValue.Font = Theme.Font(compact ? 5.4f : Math.Max(5.8f, 5.8f * scale), FontStyle.Bold);
        // The RPM font depends on the label's current text: an unavailable reading uses a smaller
        // font so the longer text fits. A later change of text only changes the size on the next
        // layout pass.
        bool unavailable = _fanRpmValue.Text.Contains("INDISPONÍVEL", StringComparison.OrdinalIgnoreCase);
        _fanRpmValue.Font = Theme.Font(unavailable ? (compact ? 5.4f : 7.2f * scale) : (compact ? 9.4f : 13.5f * scale), FontStyle.Bold);
        _cpuStressButton.Font = Theme.Font(compact ? 5.6f : 6.5f * scale, FontStyle.Bold);
        _cpuStressButton.Margin = new Padding(0, 1, 8, 0);
        if (_cpuMetrics is { RowStyles.Count: >= 5 })
            _cpuMetrics.RowStyles[4].Height = Math.Clamp((float)Math.Round(24 * scale), 20f, 34f);
        _batteryChargeValue.Font = Theme.Font(compact ? 6.5f : 9.5f * scale, FontStyle.Bold);
        _batteryHealthValue.Font = Theme.Font(compact ? 6.4f : 9.5f * scale, FontStyle.Bold);
        if (_batterySummary is { ColumnStyles.Count: >= 2 })
        {
            // Both column pairs add up to 100. Compact mode gives the battery's left column the
            // larger share.
            _batterySummary.ColumnStyles[0].Width = compact ? 58f : 48f;
            _batterySummary.ColumnStyles[1].Width = compact ? 42f : 52f;
        }
        if (_cameraLayout is not null)
        {
            _cameraLayout.Padding = compact ? new Padding(5, 20, 5, 2) : new Padding(7, 34, 7, 5);
            if (_cameraLayout.ColumnStyles.Count >= 2)
            {
                _cameraLayout.ColumnStyles[0].Width = compact ? 42f : 47f;
                _cameraLayout.ColumnStyles[1].Width = compact ? 58f : 53f;
            }
        }
        if (_cameraPreview is not null)
        {
            _cameraPreview.Margin = compact ? new Padding(2, 0, 8, 0) : new Padding(7, 0, 28, 0);
            if (_cameraPreview.RowStyles.Count >= 2)
                _cameraPreview.RowStyles[1].Height = compact ? 10 : 18;
        }
        if (_cameraControls is { RowStyles.Count: >= 4 })
        {
            _cameraControls.RowStyles[0].Height = compact ? 24 : 28;
            _cameraControls.RowStyles[2].Height = compact ? 24 : 30;
            _cameraControls.RowStyles[3].Height = compact ? 10 : 18;
        }
        if (_usbLayout is not null)
        {
            _usbLayout.Padding = compact ? new Padding(5, 19, 5, 1) : new Padding(7, 33, 7, 3);
            // Row 1 is a fixed 10 in compact mode. Otherwise it scales from 16 and is clamped to
            // 16–24, so it never shrinks below 16 outside compact mode.
            _usbLayout.RowStyles[1].Height = compact ? 10 : Math.Clamp((float)Math.Round(16 * scale), 16f, 24f);
            if (_usbLayout.RowStyles.Count >= 3)
                _usbLayout.RowStyles[2].Height = Math.Clamp((float)Math.Round(25 * scale), 21f, 36f);
        }
        // The placeholder height is reset on every pass, so placeholders added later also pick up
        // the current mode at the next resize.
        foreach (var placeholder in _usbPlaceholders) placeholder.Height = compact ? 13 : 18;
        if (_audioLayout is not null)
        {
            _audioLayout.Padding = compact ? new Padding(5, 22, 5, 2) : new Padding(7, 32, 7, 3);
            _audioLayout.RowStyles[1].Height = compact ? 24 : 35;
        }
        if (_networkLayout is not null)
        {
            _networkLayout.Padding = compact ? new Padding(5, 14, 5, 2) : new Padding(7, 33, 7, 4);
            if (_networkLayout.ColumnStyles.Count >= 3)
            {
                _networkLayout.ColumnStyles[0].Width = compact ? 48 : 70;
                _networkLayout.ColumnStyles[2].Width = compact ? 104 : 145;
            }
            // The panel holding the network cards is found by what it contains rather than by a
            // field, and its second row drops to zero height in compact mode. The Wi-Fi refresh
            // button is hidden at the same time.
            var cardArea = _networkLayout.Controls.OfType<TableLayoutPanel>()
                .FirstOrDefault(panel => panel.Controls.Contains(_networkCards));
            if (cardArea is { RowStyles.Count: >= 2 })
                cardArea.RowStyles[1].Height = compact ? 0 : 27;
            if (_wifiRefreshButton is not null) _wifiRefreshButton.Visible = !compact;
            // The status panel is found the same way by the status label it contains, and its top
            // row shrinks in compact mode.
            var statusArea = _networkLayout.Controls.OfType<TableLayoutPanel>()
                .FirstOrDefault(panel => panel.Controls.Contains(_networkStatus));
            if (statusArea is { RowStyles.Count: >= 2 })
                statusArea.RowStyles[0].Height = compact ? 23 : 34;
        }
        // Only the network cards present right now are resized; a card added later keeps its own
        // height until the next resize.
        foreach (var card in _networkCards.Controls.OfType<Label>()) card.Height = compact ? 14 : 22;
        if (_microphoneTestButton is not null)
            _microphoneTestButton.Text = compact ? "OUVIR MIC." : "OUVIR MICROF.";
    }
}
