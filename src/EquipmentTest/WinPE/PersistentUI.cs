/*
 * Shows a borderless startup window with a logo, title, changing status text and a marquee bar
 * while WinPeBootstrap.InitializeAsync runs, then stores its result and closes with OK. Progress
 * messages from the initializer are written into the status label. Theme holds a static dark or
 * light mode that every color property reads on each access, so controls built after SetMode get
 * the new palette. Screens that are already open are recolored by ApplyTo, which walks the control
 * tree and swaps each color matching a palette entry for the same entry in the other palette.
 * Theme also builds fonts and flat buttons that cannot take focus.
 */
using System.Windows.Forms;
namespace Lorvimex.EquipmentTest.WinPE;
internal sealed class SplashForm : Form
{
    /// <summary>
    /// Set on the first OnShown so the initializer runs at most once for this form instance.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Kept as a field because the progress callback in OnShown rewrites its text after the
    /// constructor has finished.
    /// </summary>
    private readonly Label _status = new();

    /// <summary>
    /// Holds a BootstrapResult built with null until the initializer finishes, so callers should
    /// read it only after the dialog returns OK.
    /// </summary>
    public BootstrapResult Result { get; private set; } = new(null);

    public SplashForm()
    {
        // INFO: Render persistente inmediato para WinPE; no depende de la terminal ni
        // del toolkit WPF durante bootstrap. El PNG se carga desde Assets.
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        FormBorderStyle = FormBorderStyle.None;
        // In WinPE the form is maximized and kept on top; elsewhere it is a 760 by 430 window
        // centered on screen.
        WindowState = WinPeBootstrap.IsWinPe ? FormWindowState.Maximized : FormWindowState.Normal;
        ClientSize = new(760, 430);
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = WinPeBootstrap.IsWinPe;
        ShowInTaskbar = false;
        UseWaitCursor = true;

        // Content sits in the 40 percent middle column, and the two percent rows share whatever
        // height the fixed rows leave. For example, at a height of 430 the fixed rows take
        // 145+48+44+22 = 259, so 171 remain: about 46 go above the logo and about 125 go below the
        // bar.
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, BackColor = Theme.Background, ColumnCount = 3, RowCount = 6 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 27));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 145));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 73));
        Controls.Add(layout);

        // Theme.ApplyControl matches this name and keeps the box on LogoBackground instead of
        // translating its color.
        PictureBox logo = new() { Name = "PersistentDarkLogo", Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Theme.LogoBackground, Margin = new Padding(32, 4, 32, 4) };
        string logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "logo-lorvimex-white.png");
        // If the PNG is missing, the box stays empty on its dark backing and startup still
        // continues.
        if (File.Exists(logoPath))
        {
            logo.Image = Image.FromFile(logoPath);
        }
        layout.Controls.Add(logo, 1, 1);
        layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "EQUIPMENT-TEST", TextAlign = ContentAlignment.MiddleCenter, Font = Theme.Font(17, FontStyle.Bold), ForeColor = Theme.Cyan }, 1, 2);
        _status.Dock = DockStyle.Fill;
        _status.Text = "Iniciando diagnóstico...";
        _status.TextAlign = ContentAlignment.MiddleCenter;
        _status.Font = Theme.Font(10.5F, FontStyle.Bold);
        _status.ForeColor = Theme.Muted;
        layout.Controls.Add(_status, 1, 3);
        layout.Controls.Add(new ProgressBar { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 28, Margin = new Padding(35, 4, 35, 4) }, 1, 4);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_started) return;
        _started = true;
        // Created on the UI thread, Progress posts each report back through that thread's
        // synchronization context, so the label is only touched on the UI thread.
        var progress = new Progress<string>(message => _status.Text = message);
        Result = await WinPeBootstrap.InitializeAsync(progress);
        // Setting DialogResult before Close makes ShowDialog return OK.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Reports every key as already handled, so shortcuts, dialog keys and Alt+F4 never reach the
    /// form or its children.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) => true;
    protected override void Dispose(bool disposing)
    {
        // Visits the descendants of each direct child, which includes the logo inside the layout
        // panel. Loaded images are released before the base class disposes the controls.
        if (disposing) foreach (var picture in Controls.OfType<Control>().SelectMany(Descendants).OfType<PictureBox>())
            picture.Image?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Yields depth-first and pre-order: each child comes before its own children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control control)
    {
        foreach (Control child in control.Controls)
        {
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }
}
internal static class Theme
{
    /// <summary>
    /// SetMode stores only the values "Light" or "Dark".
    /// </summary>
    public static string Mode { get; private set; } = "Dark";

    /// <summary>
    /// The order of these fields is the order in which Translate pairs old and new colors. Hover
    /// and Pressed have no public property and are used only by Button and Translate.
    /// </summary>
    private sealed record Palette(Color Background, Color Surface, Color SurfaceAlt,
        Color KeyPending,
        Color Border, Color Text, Color Muted, Color Green, Color GreenDark, Color Cyan,
        Color Yellow, Color Red, Color Purple, Color Blue, Color Hover, Color Pressed);

    private static readonly Palette Dark = new(
        Color.FromArgb(1, 8, 17), Color.FromArgb(3, 18, 30), Color.FromArgb(11, 28, 40),
        Color.FromArgb(20, 37, 50),
        Color.FromArgb(22, 53, 70), Color.FromArgb(243, 247, 250), Color.FromArgb(139, 158, 171),
        Color.FromArgb(82, 222, 55), Color.FromArgb(25, 92, 37), Color.FromArgb(24, 215, 239),
        Color.FromArgb(244, 171, 25), Color.FromArgb(242, 78, 90), Color.FromArgb(146, 91, 230),
        Color.FromArgb(17, 54, 225), Color.FromArgb(37, 59, 75), Color.FromArgb(18, 39, 56));

    private static readonly Palette Light = new(
        Color.FromArgb(238, 243, 247), Color.FromArgb(255, 255, 255), Color.FromArgb(225, 234, 241),
        Color.FromArgb(211, 224, 233),
        Color.FromArgb(151, 176, 193), Color.FromArgb(16, 35, 49), Color.FromArgb(82, 106, 122),
        Color.FromArgb(22, 138, 50), Color.FromArgb(205, 239, 212), Color.FromArgb(0, 124, 145),
        Color.FromArgb(181, 109, 0), Color.FromArgb(198, 40, 61), Color.FromArgb(107, 66, 193),
        Color.FromArgb(29, 78, 216), Color.FromArgb(210, 225, 234), Color.FromArgb(192, 212, 224));

    /// <summary>
    /// Evaluated on every read, so all color properties follow the latest SetMode call.
    /// </summary>
    private static Palette Current => IsLight ? Light : Dark;
    public static bool IsLight => string.Equals(Mode, "Light", StringComparison.OrdinalIgnoreCase);
    public static Color Background => Current.Background;
    public static Color Surface => Current.Surface;
    public static Color SurfaceAlt => Current.SurfaceAlt;
    public static Color KeyPending => Current.KeyPending;
    public static Color Border => Current.Border;
    public static Color Text => Current.Text;
    public static Color Muted => Current.Muted;
    public static Color Green => Current.Green;
    public static Color GreenDark => Current.GreenDark;
    public static Color Cyan => Current.Cyan;
    public static Color Yellow => Current.Yellow;
    public static Color Red => Current.Red;
    public static Color Purple => Current.Purple;
    public static Color Blue => Current.Blue;
    /// <summary>
    /// The same in both modes, so the white logo always keeps its dark backing.
    /// </summary>
    public static readonly Color LogoBackground = Color.FromArgb(1, 8, 17);

    /// <summary>
    /// Any value other than "Light" in any letter case, including null, selects Dark.
    /// </summary>
    public static void SetMode(string mode) =>
        Mode = string.Equals(mode, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";

    /// <summary>
    /// The caller must capture Mode before calling SetMode and pass it here as previousMode.
    /// Passing the current mode maps every color to itself and changes nothing.
    /// </summary>
    public static void ApplyTo(Control root, string previousMode)
    {
        var previous = string.Equals(previousMode, "Light", StringComparison.OrdinalIgnoreCase) ? Light : Dark;
        ApplyControl(root, previous, Current);
        // Invalidating with children included repaints nested controls whose colors changed.
        // PerformLayout then refreshes the layout.
        root.Invalidate(true);
        root.PerformLayout();
    }

    private static void ApplyControl(Control control, Palette previous, Palette current)
    {
        var previousBack = control.BackColor;
        // This logo's backing color equals the Dark Background color, so without this check it
        // would be translated to the Light Background.
        if (control.Name == "PersistentDarkLogo")
            control.BackColor = LogoBackground;
        else
            control.BackColor = Translate(control.BackColor, previous, current);
        control.ForeColor = Translate(control.ForeColor, previous, current);
        if (control is Button button)
        {
            button.FlatAppearance.BorderColor = Translate(button.FlatAppearance.BorderColor, previous, current);
            button.FlatAppearance.CheckedBackColor = Translate(button.FlatAppearance.CheckedBackColor, previous, current);
            // A filled button's hover and press shades come from its accent, not from the palette,
            // so they are made again from the translated accent.
            bool filled = button.FlatAppearance.MouseOverBackColor.ToArgb() == ControlPaint.Light(previousBack, 0.08F).ToArgb();
            button.FlatAppearance.MouseOverBackColor = filled ? ControlPaint.Light(button.BackColor, 0.08F) : Translate(button.FlatAppearance.MouseOverBackColor, previous, current);
            button.FlatAppearance.MouseDownBackColor = filled ? ControlPaint.Dark(button.BackColor, 0.08F) : Translate(button.FlatAppearance.MouseDownBackColor, previous, current);
        }
        if (control is LinkLabel link)
        {
            link.LinkColor = Translate(link.LinkColor, previous, current);
            link.ActiveLinkColor = Translate(link.ActiveLinkColor, previous, current);
            link.VisitedLinkColor = Translate(link.VisitedLinkColor, previous, current);
        }
        if (control is RoundedKeyLabel key)
            key.BorderColor = Translate(key.BorderColor, previous, current);
        if (control is GlowCardPanel card)
        {
            card.AccentStart = Translate(card.AccentStart, previous, current);
            card.AccentEnd = Translate(card.AccentEnd, previous, current);
        }
        if (control is HardwareGlyphControl glyph)
            glyph.Accent = Translate(glyph.Accent, previous, current);
        foreach (Control child in control.Controls)
            ApplyControl(child, previous, current);
    }

    /// <summary>
    /// Builds two parallel arrays of the 16 palette colors and maps a match at index i to index i
    /// of the other palette. For example, going from Dark to Light, (1,8,17) is found at index 0
    /// and becomes (238,243,247). Colors found in neither palette are returned unchanged.
    /// </summary>
    private static Color Translate(Color source, Palette previous, Palette current)
    {
        Color[] from =
        {
            previous.Background, previous.Surface, previous.SurfaceAlt, previous.KeyPending, previous.Border,
            previous.Text, previous.Muted, previous.Green, previous.GreenDark, previous.Cyan, previous.Yellow,
            previous.Red, previous.Purple, previous.Blue, previous.Hover, previous.Pressed
        };
        Color[] to =
        {
            current.Background, current.Surface, current.SurfaceAlt, current.KeyPending, current.Border,
            current.Text, current.Muted, current.Green, current.GreenDark, current.Cyan, current.Yellow,
            current.Red, current.Purple, current.Blue, current.Hover, current.Pressed
        };
        for (int i = 0; i < from.Length; i++)
        {
            // Only RGB is compared, and the original alpha is reapplied to the new color. If two
            // entries share an RGB value, the earlier index wins.
            if (source.R == from[i].R && source.G == from[i].G && source.B == from[i].B)
                return Color.FromArgb(source.A, to[i]);
        }
        return source;
    }

    public static Font Font(float size, FontStyle style = FontStyle.Regular) =>
        new("Segoe UI", size, style);

    /// <summary>
    /// An outlined button uses the accent color, or Cyan if none is given, for its text and border
    /// on Background. A filled button swaps these roles. Because the colors come from the palette,
    /// ApplyTo can later translate them, and it makes a filled button's shades again.
    /// </summary>
    public static Button Button(string text, EventHandler onClick, Color? accent = null, bool filled = false)
    {
        var color = accent ?? Cyan;
        var button = new NoFocusButton
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = filled ? color : Theme.Background,
            ForeColor = filled ? Theme.Background : color,
            FlatStyle = FlatStyle.Flat, Font = Font(9.5F, FontStyle.Bold),
            Padding = new Padding(12, 5, 12, 5),
            Margin = new Padding(4, 3, 4, 3),
            Text = text, Cursor = Cursors.Hand, TabStop = false
        };
        button.FlatAppearance.BorderColor = color;
        button.FlatAppearance.BorderSize = 1;
        // Filled buttons lighten or darken their own accent by 0.08 on hover and press. Outlined
        // buttons use the palette's Hover and Pressed colors.
        button.FlatAppearance.MouseOverBackColor = filled ? ControlPaint.Light(color, 0.08F) : Current.Hover;
        button.FlatAppearance.MouseDownBackColor = filled ? ControlPaint.Dark(color, 0.08F) : Current.Pressed;
        button.Click += onClick;
        return button;
    }
}

internal sealed class NoFocusButton : Button
{
    /// <summary>
    /// Turning off the Selectable style keeps the button from taking focus on click, so no focus
    /// rectangle appears and keyboard focus stays where it was.
    /// </summary>
    public NoFocusButton() { SetStyle(ControlStyles.Selectable, false); TabStop = false; }
    protected override bool ShowFocusCues => false;
}
