/*
 * Provides the yes/no controls for the checklist and visual inspection dialogs. Each YesNoSelector
 * holds one boolean, highlights the active button, and raises ValueChanged whenever a button sets
 * it. ToggleInspectionForm builds one selector per option and returns their answers by key.
 * VisualInspectionForm does the same for a fixed set of body areas and links each selector to an
 * EquipmentDrawing in both directions. Clicking a region on the drawing flips that area's
 * selector, and the selector's change event then updates the drawing's highlight.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

/// <summary>
/// Bundles a manufacturer, a model, and memory and disk lists into one immutable value.
/// </summary>
internal sealed record CompletionSelection(
    string Manufacturer,
    string Model,
    IReadOnlyList<MemorySlot> Memory,
    IReadOnlyList<PhysicalDisk> Disks);

internal sealed class YesNoSelector : UserControl
{
    private readonly Button _yes;
    private readonly Button _no;
    private bool _value;

    /// <summary>
    /// Raised on every assignment to Value, even when the value does not change. It is not raised
    /// for the initial value given to the constructor.
    /// </summary>
    public event Action<bool>? ValueChanged;

    public bool Value
    {
        get => _value;
        set
        {
            _value = value;
            UpdateVisual();
            ValueChanged?.Invoke(value);
        }
    }

    public YesNoSelector(string label, bool initialValue = false, int height = 48)
    {
        Height = height;
        BackColor = Theme.SurfaceAlt;
        Margin = new Padding(2, 3, 2, 3);
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Theme.SurfaceAlt,
            Padding = new Padding(7, 5, 7, 5)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
        var caption = new Label
        {
            Text = label,
            Dock = DockStyle.Fill,
            ForeColor = Theme.Text,
            Font = Theme.Font(8.6f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        };
        _yes = Choice("SIM", Theme.Green, (_, _) => Value = true);
        _no = Choice("NÃO", Theme.Red, (_, _) => Value = false);
        table.Controls.Add(caption, 0, 0);
        table.Controls.Add(_yes, 1, 0);
        table.Controls.Add(_no, 2, 0);
        Controls.Add(table);
        // Sets the field directly so that no ValueChanged fires while the owner is still wiring up
        // handlers.
        _value = initialValue;
        UpdateVisual();
    }

    private static Button Choice(string text, Color color, EventHandler click)
    {
        var button = new Button
        {
            Text = text,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Surface,
            ForeColor = Theme.Muted,
            Font = Theme.Font(8, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(4, 0, 0, 0)
        };
        button.FlatAppearance.BorderColor = Theme.Border;
        button.Click += click;
        button.Tag = color;
        return button;
    }

    /// <summary>
    /// Exactly one button is always highlighted: Yes when the value is true, No when it is false.
    /// </summary>
    private void UpdateVisual()
    {
        Style(_yes, _value, Theme.Green);
        Style(_no, !_value, Theme.Red);
    }

    private static void Style(Button button, bool selected, Color color)
    {
        // The selected background is the accent colour at a quarter of each channel; for example,
        // (200, 80, 40) becomes (50, 20, 10), a dark tint of the same hue.
        button.BackColor = selected ? Color.FromArgb(color.R / 4, color.G / 4, color.B / 4) : Theme.Surface;
        button.ForeColor = selected ? color : Theme.Muted;
        button.FlatAppearance.BorderColor = selected ? color : Theme.Border;
    }
}

internal sealed class ToggleInspectionForm : Form
{
    /// <summary>
    /// Keys are compared without regard to case. An option whose key repeats an earlier one, even
    /// in another case, replaces it here, although both selectors stay in the list.
    /// </summary>
    private readonly Dictionary<string, YesNoSelector> _items = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Builds a new snapshot of the current answers on each read; later clicks do not change a
    /// dictionary that was already returned.
    /// </summary>
    public IReadOnlyDictionary<string, bool> Values => _items.ToDictionary(pair => pair.Key, pair => pair.Value.Value);

    public ToggleInspectionForm(string title, IReadOnlyList<(string Key, string Label)> options)
    {
        Text = title;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(680, 650);
        ShowInTaskbar = false;
        var frame = new GlowCardPanel { Dock = DockStyle.Fill, Padding = new Padding(24), AccentStart = Theme.Cyan, AccentEnd = Theme.Purple, Radius = 16 };
        Controls.Add(frame);
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Theme.Surface, Padding = new Padding(16) };
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        frame.Controls.Add(shell);
        shell.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = title.ToUpperInvariant() + "\nMarque somente quando o defeito estiver presente.",
            ForeColor = Theme.Cyan,
            Font = Theme.Font(13, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Surface };
        // Every selector starts at No, so an option the technician never touches counts as no
        // defect.
        foreach (var option in options)
        {
            var selector = new YesNoSelector(option.Label) { Width = 590 };
            _items[option.Key] = selector;
            list.Controls.Add(selector);
        }
        shell.Controls.Add(list, 0, 1);
        // Saving is the only way this borderless dialog shows to close it, and it returns OK.
        var save = Theme.Button("SALVAR INSPEÇÃO", (_, _) => { DialogResult = DialogResult.OK; Close(); }, Theme.Cyan);
        save.Dock = DockStyle.Fill;
        shell.Controls.Add(save, 0, 2);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Clips the window to a rounded rectangle with radius 16 that matches the card's corners.
        // This runs on show, when Width and Height are final.
        using var path = GlowCardPanel.CreateRoundedRectangle(new Rectangle(0, 0, Width, Height), 16);
        Region = new Region(path);
    }
}

internal sealed class VisualInspectionForm : Form
{
    private readonly Dictionary<string, YesNoSelector> _areas = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, bool> Values => _areas.ToDictionary(pair => pair.Key, pair => pair.Value.Value);

    public VisualInspectionForm()
    {
        Text = "Inspeção visual";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Font(10);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(860, 640);
        ShowInTaskbar = false;
        var frame = new GlowCardPanel { Dock = DockStyle.Fill, Padding = new Padding(24), AccentStart = Theme.Cyan, AccentEnd = Theme.Purple, Radius = 16 };
        Controls.Add(frame);
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, BackColor = Theme.Surface, Padding = new Padding(16) };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        frame.Controls.Add(shell);
        var header = new Label
        {
            Dock = DockStyle.Fill,
            Text = "INSPEÇÃO VISUAL\nClique na região do equipamento que possui avaria.",
            ForeColor = Theme.Cyan,
            Font = Theme.Font(13, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        shell.Controls.Add(header, 0, 0);
        shell.SetColumnSpan(header, 2);
        var drawing = new EquipmentDrawing { Dock = DockStyle.Fill, Margin = new Padding(4, 8, 18, 8) };
        shell.Controls.Add(drawing, 0, 1);
        var list = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Surface };
        AddArea(list, drawing, "lid", "Tampa", "Avaria na tampa");
        AddArea(list, drawing, "bezel", "Moldura", "Somente trincada");
        AddArea(list, drawing, "screen_mark", "Tela", "Somente marca de teclado");
        AddArea(list, drawing, "palmrest", "Palmrest", "Avaria no palmrest");
        AddArea(list, drawing, "base", "Base inferior", "Avaria na base");
        AddArea(list, drawing, "hinges", "Dobradiças", "Avaria nas dobradiças");
        shell.Controls.Add(list, 1, 1);
        // A click on the drawing flips the matching selector. Keys that have no selector are
        // ignored.
        drawing.AreaClicked += key => { if (_areas.TryGetValue(key, out var selector)) selector.Value = !selector.Value; };
        var save = Theme.Button("SALVAR INSPEÇÃO VISUAL", (_, _) => { DialogResult = DialogResult.OK; Close(); }, Theme.Cyan);
        save.Dock = DockStyle.Fill;
        shell.Controls.Add(save, 0, 2);
        shell.SetColumnSpan(save, 2);
    }

    private void AddArea(FlowLayoutPanel list, EquipmentDrawing drawing, string key, string title, string detail)
    {
        // A height of 62 leaves room for the longer "area · detail" labels that sit in the 45%
        // column.
        var selector = new YesNoSelector(title + " · " + detail, false, 62) { Width = 330 };
        // Every Value change, whether from the list or the drawing, mirrors the area's selected
        // state onto the drawing.
        selector.ValueChanged += value => drawing.SetSelected(key, value);
        _areas[key] = selector;
        list.Controls.Add(selector);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        using var path = GlowCardPanel.CreateRoundedRectangle(new Rectangle(0, 0, Width, Height), 16);
        Region = new Region(path);
    }
}
