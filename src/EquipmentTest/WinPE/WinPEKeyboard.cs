/*
 * Describes the keyboard layout for a key test screen and provides the technician login window.
 * KeyboardLayout holds one ABNT2 grid of rows. RowsFor derives the US grid from it, and ByScanCode
 * maps scan codes back to key definitions. LoginForm reads saved settings and the stored password,
 * sends the credentials to the portal through PortalSyncService, and saves the updated settings.
 * The caller then reads them from AuthenticatedSettings after the dialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

/// <summary>
/// One key event as a scan code paired with a Windows virtual-key code.
/// </summary>
internal readonly record struct KeyboardStroke(int ScanCode, int VirtualKey)
{
    /// <summary>
    /// Both bounds are inclusive, so codes 166 and 179 count as Fn combinations and 165 or 180 do
    /// not.
    /// </summary>
    public bool IsFnCombination => VirtualKey is >= 166 and <= 179;
}

/// <summary>
/// Width is measured in standard key units, where 1 is a normal letter key. A ScanCode of -2 marks
/// a spacer with empty labels that only pushes the following keys to the right. The Fn key uses -1
/// and so stays a real key.
/// </summary>
internal sealed record KeyDefinition(int ScanCode, string Abnt2, string Us, float Width = 1f);

internal static class KeyboardLayout
{
    /// <summary>
    /// Six rows from the function row down to the bottom row, laid out in ABNT2 order. Each row
    /// mixes keys with S spacers so the navigation block and numeric pad line up across rows. Row
    /// index 4 is the shift row, and RowsFor depends on that position.
    /// </summary>
    public static readonly IReadOnlyList<IReadOnlyList<KeyDefinition>> Rows =
    [
        [
            K(1, "Esc"), S(0.38f), K(59, "F1"), K(60, "F2"), K(61, "F3"), K(62, "F4"), S(0.22f), K(63, "F5"), K(64, "F6"),
            K(65, "F7"), K(66, "F8"), S(0.22f), K(67, "F9"), K(68, "F10"), K(87, "F11"), K(88, "F12"), S(0.28f),
            K(311, "Print"), K(70, "Scroll"), K(581, "Pause")
        ],
        [
            K(41, "' \"", "` ~"), K(2, "1 !"), K(3, "2 @"), K(4, "3 #"),
            K(5, "4 $"), K(6, "5 %"), K(7, "6 ¨"), K(8, "7 &"), K(9, "8 *"),
            K(10, "9 ("), K(11, "0 )"), K(12, "- _"), K(13, "= +"),
            K(14, "Backspace", "Backspace", 2f), S(0.24f), K(338, "Insert"), K(327, "Home"), K(329, "PgUp"), S(0.9f),
            K(69, "Num Lock", "Num Lock", 1.35f), K(309, "/"), K(55, "*"), K(74, "-")
        ],
        [
            K(15, "Tab", "Tab", 1.5f), K(16, "Q"), K(17, "W"), K(18, "E"), K(19, "R"),
            K(20, "T"), K(21, "Y"), K(22, "U"), K(23, "I"), K(24, "O"), K(25, "P"),
            K(26, "´ `", "[ {"), K(27, "[ {", "] }"), K(43, "] }", @"\ |"), S(0.24f), K(339, "Delete"),
            K(335, "End"), K(337, "PgDn"), S(0.9f), K(71, "7"), K(72, "8"), K(73, "9"), K(78, "+")
        ],
        [
            K(58, "Caps", "Caps", 1.8f), K(30, "A"), K(31, "S"), K(32, "D"), K(33, "F"), K(34, "G"), K(35, "H"), K(36, "J"), K(37, "K"), K(38, "L"),
            K(39, "Ç", "; :"), K(40, "~ ^", "' \""), K(28, "Enter", "Enter", 2.3f), S(0.9f), K(75, "4"), K(76, "5"), K(77, "6")
        ],
        [
            K(42, "Shift E", "Shift L", 2.2f), K(86, @"\ |", @"\ |"), K(44, "Z"), K(45, "X"), K(46, "C"), K(47, "V"), K(48, "B"), K(49, "N"),
            K(50, "M"), K(51, ", <"), K(52, ". >"), K(53, "; :", @"/ ?"), K(54, "Shift D", "Shift R", 2.2f),
            K(328, "↑"), S(0.9f), K(79, "1"), K(80, "2"), K(81, "3")
        ],
        [
            K(29, "Ctrl E", "Ctrl L", 1.5f), K(-1, "Fn"), K(347, "Win E", "Win L", 1.4f), K(56, "Alt E", "Alt L", 1.4f), K(57, "Espaço", "Space", 6f),
            K(312, "AltGr", "Alt R", 1.4f), K(348, "Win D", "Win R", 1.4f), K(349, "Menu"), K(285, "Ctrl D", "Ctrl R", 1.5f),
            K(331, "←"), K(336, "↓"), K(333, "→"), S(0.9f), K(82, "0", "0", 1.8f), K(83, ","), K(284, "Enter", "Enter", 1.5f)
        ]
    ];

    /// <summary>
    /// Built from the ABNT2 rows with spacers removed, so scan code 86 resolves here even when the
    /// US rows hide that key. If two entries share a code, the first in row order wins, because
    /// each group keeps only its first key. The Fn entry is keyed under -1.
    /// </summary>
    public static IReadOnlyDictionary<int, KeyDefinition> ByScanCode { get; } = Rows
        .SelectMany(row => row)
        .Where(key => key.ScanCode != -2)
        .GroupBy(key => key.ScanCode)
        .ToDictionary(group => group.Key, group => group.First());

    /// <summary>
    /// Returns the shared ABNT2 list itself for ABNT2 and builds new arrays for US, so callers must
    /// not cast and modify the result.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<KeyDefinition>> RowsFor(bool abnt2)
    {
        if (abnt2) return Rows;
        // On the US shift row the extra key 86 is removed and left Shift grows from 2.2 to 3.2.
        // That is 2.2 plus the 1 unit freed, so the row's total width matches the ABNT2 row.
        return Rows
            .Select((row, rowIndex) => rowIndex == 4
                ? row.Where(key => key.ScanCode != 86)
                    .Select(key => key.ScanCode == 42 ? key with { Width = 3.2f } : key)
                    .ToArray()
                : row)
            .ToArray();
    }

    /// <summary>
    /// Two-label overload. Calls like K(1, "Esc") bind here and use the same text for both layouts.
    /// A second string argument selects the next overload, because a string cannot convert to the
    /// float width.
    /// </summary>
    private static KeyDefinition K(int scan, string both, float width = 1f) => new(scan, both, both, width);
    private static KeyDefinition K(int scan, string abnt2, string us, float width = 1f) => new(scan, abnt2, us, width);
    /// <summary>
    /// Spacers always carry the -2 code that ByScanCode and the grid treat as "not a key".
    /// </summary>
    private static KeyDefinition S(float width) => new(-2, "", "", width);
}

/// <summary>
/// Borderless modal login dialog. The caller shows it and, on DialogResult.OK, replaces its
/// settings with AuthenticatedSettings.
/// </summary>
internal sealed class LoginForm : System.Windows.Forms.Form
{
    private readonly QuickTestSettings _settings;
    /// <summary>
    /// The form owns this service and releases it in Dispose.
    /// </summary>
    private readonly PortalSyncService _portal = new();
    private readonly System.Windows.Forms.TextBox _username = new();
    private readonly System.Windows.Forms.TextBox _password = new();
    private readonly System.Windows.Forms.Label _status = new();
    private readonly System.Windows.Forms.Button _login = new();
    private readonly System.Windows.Forms.CheckBox _remember = new();
    private readonly System.Windows.Forms.LinkLabel _forgot = new();

    /// <summary>
    /// Starts as the settings passed in, so a cancelled or closed dialog hands back the unchanged
    /// settings.
    /// </summary>
    public QuickTestSettings AuthenticatedSettings { get; private set; }

    public LoginForm(QuickTestSettings settings)
    {
        _settings = settings;
        AuthenticatedSettings = settings;
        Text = "Entrar · LORVIMEX Teste Rápido";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(540, 600);
        ShowInTaskbar = true;
        // ProcessPath can be null, so the executable path from Application is used instead.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);

        var content = new GlowCardPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            Margin = System.Windows.Forms.Padding.Empty,
            Padding = new System.Windows.Forms.Padding(34),
            AccentStart = Theme.Cyan,
            AccentEnd = Theme.Purple,
            Radius = 18
        };
        Controls.Add(content);

        // Nine rows: logo, username label and box, password label and box, options, status,
        // button, footer. Only the status row is percent-sized, so it alone absorbs any spare
        // height.
        var panel = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = Theme.Surface,
            ColumnCount = 1,
            RowCount = 9,
            Padding = new System.Windows.Forms.Padding(24)
        };
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 105));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 66));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 66));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 42));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28));
        content.Controls.Add(panel);

        var logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo-lorvimex-white.png");
        var logoFrame = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = Theme.LogoBackground };
        // If the logo file is missing, a plain text label takes its place so the header row is
        // never empty.
        if (File.Exists(logoPath))
        {
            logoFrame.Controls.Add(new System.Windows.Forms.PictureBox
            {
                Name = "PersistentDarkLogo",
                Dock = System.Windows.Forms.DockStyle.Fill,
                Image = Image.FromFile(logoPath),
                SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
                Padding = new System.Windows.Forms.Padding(95, 8, 95, 10),
                BackColor = Theme.LogoBackground
            });
        }
        else
        {
            logoFrame.Controls.Add(new System.Windows.Forms.Label
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Text = "lorvimex",
                ForeColor = Theme.Text,
                Font = Theme.Font(28, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            });
        }

        panel.Controls.Add(logoFrame, 0, 0);
        panel.Controls.Add(FieldLabel("NOME DE USUÁRIO"), 0, 1);
        ConfigureInput(_username, false);
        _username.Text = settings.TechnicianUsername;
        panel.Controls.Add(_username, 0, 2);
        panel.Controls.Add(FieldLabel("SENHA"), 0, 3);
        ConfigureInput(_password, true);
        // Fills in the saved password, if any, so a remembered user can sign in with Enter.
        _password.Text = QuickTestSettingsStore.ReadSavedPassword(settings);
        panel.Controls.Add(_password, 0, 4);

        var options = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Theme.Surface
        };
        options.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60));
        options.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40));
        _remember.Text = "Salvar senha";
        // Starts checked only when remembering is enabled and a saved password was actually read.
        // A flag left on with no stored password therefore shows unchecked.
        _remember.Checked = settings.RememberPassword && !string.IsNullOrWhiteSpace(_password.Text);
        _remember.ForeColor = Theme.Text;
        _remember.Font = Theme.Font(8.2f, FontStyle.Bold);
        _remember.Dock = System.Windows.Forms.DockStyle.Fill;
        _forgot.Text = "Esqueci minha senha";
        _forgot.LinkColor = Theme.Cyan;
        _forgot.ActiveLinkColor = Theme.Green;
        _forgot.VisitedLinkColor = Theme.Cyan;
        _forgot.TextAlign = ContentAlignment.MiddleRight;
        _forgot.Dock = System.Windows.Forms.DockStyle.Fill;
        _forgot.Font = Theme.Font(8.2f, FontStyle.Bold);
        // Async lambda event handler. Exceptions are caught inside RequestPasswordResetAsync, so
        // none escape to the UI thread from here.
        _forgot.LinkClicked += async (_, _) => await RequestPasswordResetAsync();
        options.Controls.Add(_remember, 0, 0);
        options.Controls.Add(_forgot, 1, 0);
        panel.Controls.Add(options, 0, 5);

        _status.Dock = System.Windows.Forms.DockStyle.Fill;
        _status.ForeColor = Theme.Muted;
        _status.Text = "Use a mesma conta cadastrada no Test-equipament.";
        _status.TextAlign = ContentAlignment.MiddleCenter;
        _status.Font = Theme.Font(8.5f);
        panel.Controls.Add(_status, 0, 6);

        _login.Text = "ENTRAR";
        _login.Dock = System.Windows.Forms.DockStyle.Fill;
        _login.BackColor = Theme.Blue;
        _login.ForeColor = Color.White;
        _login.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        _login.FlatAppearance.BorderColor = Theme.Cyan;
        _login.Font = Theme.Font(10, FontStyle.Bold);
        _login.Cursor = System.Windows.Forms.Cursors.Hand;
        _login.Click += async (_, _) => await AuthenticateAsync();
        panel.Controls.Add(_login, 0, 7);
        panel.Controls.Add(new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            Text = "Sessão persistente · dados locais quando offline",
            ForeColor = Theme.Muted,
            Font = Theme.Font(7.2f),
            TextAlign = ContentAlignment.BottomCenter
        }, 0, 8);

        // Pressing Enter in either text box runs the same AuthenticateAsync path as clicking the
        // button.
        AcceptButton = _login;
        // Puts the caret where typing is still needed: the password box when the username is
        // already filled in, otherwise the username box.
        Shown += (_, _) => (_username.TextLength > 0 ? _password : _username).Focus();
    }

    /// <summary>
    /// Validates the input, calls the portal, and on success stores the session and the technician
    /// identity, then closes with OK. Every failure, whether from the server or from the checks
    /// below, ends in the catch block with the message shown in red.
    /// </summary>
    private async Task AuthenticateAsync()
    {
        // The username may not be blank, but a password made only of spaces is sent as typed,
        // because only empty is rejected.
        if (string.IsNullOrWhiteSpace(_username.Text) || string.IsNullOrEmpty(_password.Text))
        {
            SetStatus("Informe usuário e senha.", Theme.Yellow);
            return;
        }

        // Disabled while the request runs so repeated clicks or Enter presses cannot start
        // parallel logins. It is re-enabled only on failure, because success closes the form.
        _login.Enabled = false;
        SetStatus("Conectando ao Test-equipament...", Theme.Cyan);
        try
        {
            var result = await _portal.LoginAsync(_settings, _username.Text, _password.Text);
            // If the server returns no token, the existing session token from the settings is
            // kept. Login then fails only when neither source has one.
            var token = string.IsNullOrWhiteSpace(result.SessionToken) ? _settings.PortalSessionToken : result.SessionToken;
            if (!result.Ok || result.User is null || string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException(result.Error ?? "O servidor não iniciou a sessão do usuário.");

            AuthenticatedSettings = _settings with
            {
                PortalSessionToken = token,
                RememberPassword = _remember.Checked,
                ProtectedPassword = _remember.Checked ? QuickTestSettingsStore.ProtectPassword(_password.Text) : "",
                TechnicianUserId = result.User.Id,
                TechnicianUsername = result.User.Username,
                TechnicianFullName = result.User.FullName,
                TechnicianRole = result.User.Role,
                LoggedInAt = DateTime.Now
            };
            // Saved before closing so the new session persists even if the caller ignores the
            // result.
            QuickTestSettingsStore.Save(AuthenticatedSettings);
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, Theme.Red);
            _login.Enabled = true;
            // Selecting the old password lets the user retype it right away.
            _password.SelectAll();
            _password.Focus();
        }
    }

    /// <summary>
    /// Requires a username or e-mail, then shows the portal's reply text in green or the exception
    /// message in red.
    /// </summary>
    private async Task RequestPasswordResetAsync()
    {
        if (string.IsNullOrWhiteSpace(_username.Text))
        {
            SetStatus("Informe o usuário ou e-mail acima.", Theme.Yellow);
            _username.Focus();
            return;
        }

        _forgot.Enabled = false;
        SetStatus("Solicitando link de redefinição...", Theme.Cyan);
        try
        {
            SetStatus(await _portal.RequestPasswordResetAsync(_settings, _username.Text), Theme.Green);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, Theme.Red);
        }
        finally
        {
            // In finally, so the link becomes clickable again whether the request succeeded or
            // threw.
            _forgot.Enabled = true;
        }
    }

    /// <summary>
    /// The single point that updates the status line. Every message also sets its color so that
    /// state is readable at a glance.
    /// </summary>
    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    private static System.Windows.Forms.Label FieldLabel(string text) => new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        Text = text,
        ForeColor = Theme.Muted,
        Font = Theme.Font(7.5f, FontStyle.Bold),
        TextAlign = ContentAlignment.BottomLeft
    };

    private static void ConfigureInput(System.Windows.Forms.TextBox input, bool password)
    {
        input.Dock = System.Windows.Forms.DockStyle.Fill;
        input.BackColor = Theme.SurfaceAlt;
        input.ForeColor = Theme.Text;
        input.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        input.Font = Theme.Font(12, FontStyle.Bold);
        input.Margin = new System.Windows.Forms.Padding(0, 4, 0, 12);
        // The same setup serves both boxes. Only the password box masks its characters.
        input.UseSystemPasswordChar = password;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Because the border is None, the window is clipped to the same 18-pixel rounded shape as
        // the card panel, using the form's full size at the time it is first shown.
        using var path = GlowCardPanel.CreateRoundedRectangle(new Rectangle(0, 0, Width, Height), 18);
        Region = new Region(path);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _portal.Dispose();
        // The logo was loaded from its file; releasing the image frees the file too.
        if (disposing) foreach (var logo in Controls.Find("PersistentDarkLogo", true).OfType<PictureBox>()) logo.Image?.Dispose();
        base.Dispose(disposing);
    }
}
