/*
 * Builds the quick-test window's chrome and test grids: a header with logo, title, boot-mode
 * badges, account line and window buttons, a footer with status text and the reset and finish
 * actions, and the desktop, all-in-one and input panels. The header is laid out once with fixed
 * sizes, then its Resize handler re-centres and rescales every part to the current header height.
 * Dragging, maximizing, full screen and the settings dialog all read and write the shared
 * _fullScreen flag. After the settings dialog returns OK, the theme is applied first, then full
 * screen, then typography and layout are recomputed.
 */
using System.Drawing.Drawing2D;
using Lorvimex.EquipmentTest.WinPE.Services;
using QRCoder;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed partial class QuickTestForm : Form
{
    /// <summary>
    /// The header holds an optional logo, separator and title on the left and one right-docked
    /// container with badges, window buttons and the account line; the Resize handler near the end
    /// is what gives these controls their final sizes.
    /// </summary>
    private Control BuildHeader()
    {
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        // The logo is optional and is looked up under the application's base directory; when the
        // file is missing, no PictureBox is added and the Resize handler leaves the separator and
        // title at their starting X positions (126 and 139).
        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo-lorvimex-white.png");
        if (File.Exists(logoPath))
        {
            var pictureBox = new PictureBox
            {
                Name = "PersistentDarkLogo",
                Image = Image.FromFile(logoPath),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Theme.LogoBackground,
                Location = new Point(0, 7),
                Size = new Size(112, 48)
            };
            header.Controls.Add(pictureBox);
        }

        var title = new Label
        {
            AutoSize = true,
            Text = "TESTE RÁPIDO  ·  WINDOWS 10/11",
            Font = Theme.Font(8.8f, FontStyle.Bold),
            ForeColor = Theme.Cyan,
            Location = new Point(139, 27)
        };
        var separator = new Panel { BackColor = Theme.Border, Location = new Point(126, 20), Size = new Size(1, 30) };
        header.Controls.Add(title);
        header.Controls.Add(separator);

        // The container's 610 pixels are split among badges (150), window controls (166) and the
        // account panel, which takes whatever width is left over.
        var accountContainer = new Panel { Dock = DockStyle.Right, Width = 610, BackColor = Theme.Background };

        var windowControls = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 166,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = Padding.Empty,
            BackColor = Theme.Background
        };
        // Four buttons go here, settings, minimize, maximize and close, and the Resize handler
        // divides the panel width by four on the basis of that count.
        windowControls.Controls.Add(SettingsTitleBarButton((_, _) => OpenSettings()));
        windowControls.Controls.Add(TitleBarButton("—", (_, _) => WindowState = FormWindowState.Minimized, Theme.Muted, 36));
        windowControls.Controls.Add(TitleBarButton("▢", (_, _) => ToggleMaximized(), Theme.Text, 36));
        windowControls.Controls.Add(TitleBarButton("×", (_, _) => Close(), Theme.Red, 36));

        var badges = new FlowLayoutPanel
        {
            AutoSize = false,
            Dock = DockStyle.Right,
            Width = 150,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = Padding.Empty,
            BackColor = Theme.Background
        };
        // The badge colours are fixed in this method: LEGACY gets full cyan text and border, while
        // UEFI is drawn with alpha 55 so it looks inactive.
        badges.Controls.Add(new RoundedKeyLabel
        {
            Text = "LEGACY",
            AutoSize = false,
            Size = new Size(76, 31),
            BackColor = Theme.Background,
            ForeColor = Theme.Cyan,
            BorderColor = Theme.Cyan,
            Font = Theme.Font(7.4f, FontStyle.Bold),
            Margin = new Padding(3)
        });
        badges.Controls.Add(new RoundedKeyLabel
        {
            Text = "UEFI",
            AutoSize = false,
            Size = new Size(64, 31),
            BackColor = Theme.Background,
            ForeColor = Color.FromArgb(55, Theme.Muted),
            BorderColor = Color.FromArgb(55, Theme.Border),
            Font = Theme.Font(7.4f, FontStyle.Bold),
            Margin = new Padding(3)
        });

        var account = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(2, 0, 4, 0) };
        // _connectionIndicator and _accountLabel are fields, so other form code can change them
        // after the header is built; they start as a green dot and a label that depends on
        // _preview.
        _connectionIndicator.AutoSize = false;
        _connectionIndicator.Size = new Size(18, 31);
        _connectionIndicator.Text = "●";
        _connectionIndicator.TextAlign = ContentAlignment.MiddleCenter;
        _connectionIndicator.ForeColor = Theme.Green;
        _connectionIndicator.Font = Theme.Font(10f, FontStyle.Bold);
        _connectionIndicator.Dock = DockStyle.Left;
        _connectionIndicator.AccessibleName = "Modo portátil local";
        _accountLabel.AutoSize = false;
        _accountLabel.Dock = DockStyle.Fill;
        _accountLabel.Text = _preview ? "TÉCNICO DE PRÉVIA" : _settings.HasPersistentSession ? _settings.TechnicianFullName.ToUpperInvariant() : "PORTÁTIL · SEM LOGIN";
        // A click on the signed-in technician's name offers to log out.
        _accountLabel.Click += (_, _) => { if (_settings.HasPersistentSession) LogoutAccount(); };
        _accountLabel.ForeColor = Theme.Text;
        _accountLabel.Font = Theme.Font(7.2f, FontStyle.Bold);
        _accountLabel.TextAlign = ContentAlignment.MiddleLeft;
        _accountLabel.AutoEllipsis = true;
        // The exit button is always created but is only added when not in preview mode, so preview
        // sessions show no SAIR button.
        var exitButton = TitleBarButton("SAIR", (_, _) => Close(), Theme.Muted, 52);
        exitButton.Dock = DockStyle.Right;
        account.Controls.Add(_accountLabel);
        account.Controls.Add(_connectionIndicator);
        if (!_preview)
            account.Controls.Add(exitButton);

        accountContainer.Controls.Add(badges);
        accountContainer.Controls.Add(windowControls);
        accountContainer.Controls.Add(account);
        header.Controls.Add(accountContainer);

        // Permite arrastar a janela pela barra superior quando ela está em
        // modo janela. Todos os espaços vazios funcionam como barra de título,
        // inclusive logo/título, para manter o comportamento familiar do topo.
        header.MouseDown += DragWindow;
        // A double-click anywhere on the empty header toggles maximized state, as a native title
        // bar does.
        header.DoubleClick += (_, _) => ToggleMaximized();
        title.MouseDown += DragWindow;
        separator.MouseDown += DragWindow;
        // The logo is found by type because the pictureBox variable only exists inside the
        // File.Exists branch; when there is no logo, this loop does nothing.
        foreach (PictureBox logoControl in header.Controls.OfType<PictureBox>())
            logoControl.MouseDown += DragWindow;

        // Ajusta a altura e posição da logomarca conforme a altura do cabeçalho.
        header.Resize += (_, _) =>
        {
            var logoControl = header.Controls.OfType<PictureBox>().FirstOrDefault();
            // Example: for a header height of 70, logoHeight is clamp(62, 34, 60) = 60, the logo
            // becomes round(60 × 2.33) = 140 wide at top max(2, 5) = 5, the separator moves to 152
            // and the title to 165.
            var logoHeight = Math.Clamp(header.ClientSize.Height - 8, 34, 60);
            if (logoControl is not null)
            {
                logoControl.Size = new Size((int)Math.Round(logoHeight * 2.33), logoHeight);
                logoControl.Location = new Point(0, Math.Max(2, (header.ClientSize.Height - logoHeight) / 2));
                separator.Left = logoControl.Right + 12;
                title.Left = separator.Right + 12;
            }
            // The separator is at most 34 tall and is centred vertically; at height 70 it gets
            // height 34 and top max(4, 18) = 18.
            separator.Top = Math.Max(4, (header.ClientSize.Height - Math.Min(34, header.ClientSize.Height - 8)) / 2);
            separator.Height = Math.Min(34, header.ClientSize.Height - 8);
            title.Top = Math.Max(2, (header.ClientSize.Height - title.Height) / 2);

            // Example: at header height 40, buttons are clamp(32, 22, 31) = 31 tall and each panel
            // gets top padding (40 − 31) / 2 = 4, which centres the buttons, badges and account
            // line on one row.
            var buttonHeight = Math.Clamp(header.ClientSize.Height - 8, 22, 31);
            var verticalPadding = Math.Max(0, (header.ClientSize.Height - buttonHeight) / 2);
            windowControls.Padding = new Padding(4, verticalPadding, 0, 0);
            badges.Padding = new Padding(8, verticalPadding, 0, 0);
            account.Padding = new Padding(2, verticalPadding, 4, 0);
            _connectionIndicator.Height = buttonHeight;
            // The width is split evenly over the four buttons with a floor of 30; for the 166-wide
            // panel with 4 left padding that is 162 / 4 = 40. The font scales with height, 31 ×
            // 0.31 = 9.61, kept between 8 and 10.2.
            var windowButtonWidth = Math.Max(30, (windowControls.ClientSize.Width - windowControls.Padding.Horizontal) / 4);
            foreach (Button button in windowControls.Controls.OfType<Button>())
            {
                button.Size = new Size(windowButtonWidth, buttonHeight);
                button.Margin = Padding.Empty;
                button.Padding = Padding.Empty;
                button.Font = Theme.Font(Math.Clamp(buttonHeight * 0.31f, 8f, 10.2f), FontStyle.Bold);
                button.TextAlign = ContentAlignment.MiddleCenter;
            }
            // Only the badge heights follow the header; their widths stay at 76 and 64.
            foreach (RoundedKeyLabel badge in badges.Controls.OfType<RoundedKeyLabel>())
            {
                badge.Height = buttonHeight;
                badge.Margin = new Padding(3, 0, 3, 0);
            }
        };
        return header;
    }

    /// <summary>
    /// Shared factory for header buttons; TabStop is false, so keyboard focus never lands on the
    /// chrome. The hover and pressed colours are fixed RGB values, not Theme colours.
    /// </summary>
    private static Button TitleBarButton(string text, EventHandler click, Color color, int width)
    {
        var button = new NoFocusButton
        {
            Text = text,
            Size = new Size(width, 31),
            Margin = Padding.Empty,
            BackColor = Theme.Background,
            ForeColor = color,
            FlatStyle = FlatStyle.Flat,
            Font = Theme.Font(11.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            TabStop = false,
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(26, 49, 63), MouseDownBackColor = Color.FromArgb(36, 64, 80) }
        };
        button.Click += click;
        return button;
    }

    private static Button SettingsTitleBarButton(EventHandler click)
    {
        // The button text is empty because the icon is painted by hand: three horizontal lines at
        // −6, 0 and +6 pixels from the centre, each with a small dot at a fraction of the line
        // width. Example: at 40×31, the line width is clamp(18.4, 13, 19) = 18.4, the dots sit at
        // −3.68, +4.6 and −0.92 from the centre, and the pen is 31 / 18 ≈ 1.72 thick.
        var button = TitleBarButton("", click, Theme.Cyan, 38);
        button.AccessibleName = "Configurações";
        button.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var centerX = button.ClientSize.Width / 2f;
            var centerY = button.ClientSize.Height / 2f;
            var width = Math.Clamp(button.ClientSize.Width * 0.46f, 13f, 19f);
            using var pen = new Pen(Theme.Cyan, Math.Clamp(button.ClientSize.Height / 18f, 1.2f, 2f));
            using var brush = new SolidBrush(Theme.Cyan);
            var knobs = new[] { (Offset: -6f, X: -0.20f), (Offset: 0f, X: 0.25f), (Offset: 6f, X: -0.05f) };
            foreach (var knob in knobs)
            {
                var y = centerY + knob.Offset;
                e.Graphics.DrawLine(pen, centerX - width / 2f, y, centerX + width / 2f, y);
                var knobX = centerX + width * knob.X;
                e.Graphics.FillEllipse(brush, knobX - 2.2f, y - 2.2f, 4.4f, 4.4f);
            }
        };
        return button;
    }

    /// <summary>
    /// Only a left-button press starts a drag, and none starts in full screen, so a full-screen
    /// window stays on its screen bounds.
    /// </summary>
    private void DragWindow(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || _fullScreen) return;
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 2, IntPtr.Zero);
    }

    /// <summary>
    /// In full screen this only leaves full screen (SetFullScreen(false) maximizes), so the Normal
    /// branch below is skipped. Otherwise it flips between Maximized and Normal. A window restored
    /// to Normal gets at most 1366×768, kept 40 pixels inside the working area; for example, a
    /// 1280×984 working area gives 1240×768, centred.
    /// </summary>
    private void ToggleMaximized()
    {
        if (_fullScreen) SetFullScreen(false);
        else WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        if (WindowState == FormWindowState.Normal)
        {
            Size = new Size(Math.Min(1366, Screen.FromControl(this).WorkingArea.Width - 40), Math.Min(768, Screen.FromControl(this).WorkingArea.Height - 40));
            CenterToScreen();
        }
        UpdateWindowShape();
    }

    /// <summary>
    /// The dialog gets a copy of the settings whose FullScreen is true if the window is in full
    /// screen now, even when the stored setting is false. _settings only changes on OK, so Cancel
    /// leaves everything as it was.
    /// </summary>
    private void OpenSettings()
    {
        var current = _settings with { FullScreen = _fullScreen || _settings.FullScreen };
        using var dialog = new SettingsForm(current, _preview);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The old mode is captured before SetMode so ApplyTo receives the mode being left. Full
        // screen is applied before the typography and layout passes, so those passes size things
        // for the new window bounds.
        var previousMode = Theme.Mode;
        _settings = dialog.SelectedSettings;
        Theme.SetMode(_settings.ColorTheme);
        Theme.ApplyTo(this, previousMode);
        SetFullScreen(_settings.FullScreen);
        ApplyResponsiveTypography();
        ApplyResponsiveLayout();
    }

    /// <summary>
    /// Turning full screen on sets Normal state first and then uses the whole screen bounds, not
    /// the working area. It forces TopMost and clears Region so no window shape clips the edges.
    /// Turning it off restores TopMost to the _kiosk value, maximizes the window and reapplies the
    /// shape.
    /// </summary>
    private void SetFullScreen(bool enabled)
    {
        _fullScreen = enabled;
        if (enabled)
        {
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
            TopMost = true;
            Region = null;
            return;
        }
        TopMost = _kiosk;
        WindowState = FormWindowState.Maximized;
        UpdateWindowShape();
    }

    /// <summary>
    /// Four columns: a 58-pixel status ring, a status label that takes the remaining width, then
    /// the reset (224) and finish (233) buttons; the table is kept in _footerLayout.
    /// </summary>
    private Control BuildFooter()
    {
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background,
            ColumnCount = 4,
            RowCount = 1,
            Padding = new Padding(4, 8, 4, 4),
            Margin = new Padding(0, 3, 0, 0)
        };
        _footerLayout = footer;
        // Each repaint draws a one-pixel Theme.Border line along the top edge as the footer's
        // divider.
        footer.Paint += (_, e) => { using var divider = new Pen(Theme.Border); e.Graphics.DrawLine(divider, 0, 0, footer.Width, 0); };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 224));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 233));
        footer.Controls.Add(new StatusRingControl { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        _footerStatus.Dock = DockStyle.Fill;
        _footerStatus.Text = "Preparando diagnóstico...";
        _footerStatus.Font = Theme.Font(9.2f, FontStyle.Bold);
        _footerStatus.ForeColor = Theme.Text;
        _footerStatus.TextAlign = ContentAlignment.MiddleLeft;
        _footerStatus.AutoEllipsis = true;
        footer.Controls.Add(_footerStatus, 1, 0);
        var reset = Theme.Button("↻  REINICIAR TESTES", (_, _) => ResetAllTests(), Theme.Text);
        reset.Dock = DockStyle.Fill;
        footer.Controls.Add(reset, 2, 0);
        var finish = Theme.Button("FINALIZAR", (_, _) => FinishApplication(), Theme.Blue, true);
        finish.Dock = DockStyle.Fill;
        finish.TabStop = false;
        finish.BackColor = Theme.Blue;
        finish.FlatAppearance.BorderColor = Color.FromArgb(28, 79, 255);
        footer.Controls.Add(finish, 3, 0);
        return footer;
    }

    /// <summary>
    /// Desktop layout is a 2×2 grid of equal cells: USB and the power button on top, video outputs
    /// and network below.
    /// </summary>
    private Control BuildDesktopTestsPanel()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Theme.Background,
            Padding = new Padding(0, 4, 0, 4),
            Margin = Padding.Empty
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        root.Controls.Add(BuildUsbPanel(), 0, 0);
        // Each tuple's Kind is the key passed to SetPhysicalResult, and its Label is only the text
        // shown on the row.
        root.Controls.Add(BuildDesktopBinaryCard("BOTÃO POWER", [("power_button", "BOTÃO POWER")]), 1, 0);
        root.Controls.Add(BuildDesktopBinaryCard("SAÍDAS DE VÍDEO", [("hdmi", "HDMI"), ("displayport", "DISPLAYPORT"), ("vga", "VGA")]), 0, 1);
        root.Controls.Add(BuildNetworkPanel(), 1, 1);
        return root;
    }

    /// <summary>
    /// All-in-one layout is a 3×2 grid with an extra image/inspection panel, camera and audio;
    /// power and the three video outputs share one card.
    /// </summary>
    private Control BuildAllInOneTestsPanel()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 2,
            BackColor = Theme.Background,
            Padding = new Padding(0, 4, 0, 4),
            Margin = Padding.Empty
        };
        for (var i = 0; i < 3; i++)
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        root.Controls.Add(BuildImageAndInspectionPanel(), 0, 0);
        root.Controls.Add(BuildCameraPanel(), 1, 0);
        root.Controls.Add(BuildUsbPanel(), 2, 0);
        root.Controls.Add(BuildDesktopBinaryCard("POWER E VÍDEO", [("power_button", "POWER"), ("hdmi", "HDMI"), ("displayport", "DISPLAYPORT"), ("vga", "VGA")]), 0, 1);
        root.Controls.Add(BuildAudioPanel(), 1, 1);
        root.Controls.Add(BuildNetworkPanel(), 2, 1);
        return root;
    }

    /// <summary>
    /// Wraps a card in a cell with 3 pixels of padding, which makes the gap between grid cells. It
    /// adds one row per test, each with its own approve and reject buttons. The card subtitle shows
    /// the detected equipment type from _identity.
    /// </summary>
    private Control BuildDesktopBinaryCard(string title, IReadOnlyList<(string Kind, string Label)> tests)
    {
        var cell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(3), Margin = Padding.Empty };
        var card = Card(title, $"{_identity.EquipmentType} detectado", true);
        card.Dock = DockStyle.Fill;
        cell.Controls.Add(card);

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = tests.Count,
            Padding = new Padding(14, 42, 14, 14),
            BackColor = Theme.Surface
        };
        foreach (var test in tests)
        {
            // Rows share the height equally; with four tests, each gets 25 percent.
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / tests.Count));
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Theme.Surface, Margin = new Padding(0, 4, 0, 4) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26));
            row.Controls.Add(new Label { Dock = DockStyle.Fill, Text = test.Label, ForeColor = Theme.Cyan, Font = Theme.Font(11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            // Each foreach iteration has its own test variable, so each button's lambda keeps its
            // own Kind. Both buttons report the same note and differ only in the pass flag.
            var fail = Theme.Button("REPROVAR", (_, _) => SetPhysicalResult(test.Kind, false, "Confirmado pelo técnico"), Theme.Red);
            var pass = Theme.Button("APROVAR", (_, _) => SetPhysicalResult(test.Kind, true, "Confirmado pelo técnico"), Theme.Green, true);
            fail.Font = Theme.Font(7f, FontStyle.Bold);
            pass.Font = Theme.Font(7f, FontStyle.Bold);
            row.Controls.Add(fail, 1, 0);
            row.Controls.Add(pass, 2, 0);
            // Rows are added without a cell position, so they fill the single-column table in list
            // order.
            table.Controls.Add(row);
        }
        card.Controls.Add(table);
        return cell;
    }

    private Control BuildInputPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Background,
            ColumnCount = 1,
            RowCount = 2,
            Padding = Padding.Empty,
            Margin = Padding.Empty
        };
        // The panel is kept in _inputStack. The keyboard panel takes 63.5 percent of the height
        // and the system tests panel below it takes the other 36.5 percent.
        _inputStack = panel;
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 63.5f));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 36.5f));
        panel.Controls.Add(BuildKeyboardPanel(), 0, 0);
        panel.Controls.Add(BuildSystemTestsPanel(), 0, 1);
        return panel;
    }
}
