/*
 * Builds a borderless confirmation dialog from a HardwareSummary, with editable brand and model
 * fields and one yes/no selector for each memory slot with a nonzero size and for each disk. The
 * selectors are kept in dictionaries keyed by the slot or disk they show, so saving reads the
 * answers straight from those maps. Save checks that both text fields hold text, stores a
 * CompletionSelection with the trimmed names and the components answered yes, sets DialogResult to
 * OK and closes. Back closes without setting a selection.
 */
using System.Drawing.Drawing2D;

namespace Lorvimex.EquipmentTest.WinPE;

/// <summary>Confirma o equipamento: marca/modelo, RAM e discos detectados.</summary>
internal sealed class CompletionForm : Form {
  /// <summary>
  /// Stays null unless Complete passes its check, so a caller can tell a confirmed close from any
  /// other close.
  /// </summary>
  public CompletionSelection? Selection { get; private set; }
  private readonly TextBox _manufacturer = new();
  private readonly TextBox _model = new();
  /// <summary>
  /// Each detected component mapped to the selector that shows it; filled while the constructor
  /// builds the lists and read only in Complete.
  /// </summary>
  private readonly Dictionary<MemorySlot, YesNoSelector> _memory = [];
  private readonly Dictionary<PhysicalDisk, YesNoSelector> _disks = [];
  private readonly Label _status = new();
  public CompletionForm(HardwareSummary hardware) {
    Text = "Finalizar diagnóstico";
    BackColor = Theme.Background;
    ForeColor = Theme.Text;
    Font = Theme.Font(10, FontStyle.Regular);
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.CenterParent;
    ClientSize = new(820, 700);
    ShowInTaskbar = false;

    var panel = new GlowCardPanel { Dock = DockStyle.Fill, Padding = new(24), AccentStart = Theme.Cyan, AccentEnd = Theme.Purple, Radius = 16 };
    Controls.Add(panel);

    // Six stacked rows: heading, identity fields, the two component cards sharing the leftover
    // height equally, the status line and the buttons.
    var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Theme.Surface, Padding = new(18) };
    root.RowStyles.Add(new(SizeType.Absolute, 70));
    root.RowStyles.Add(new(SizeType.Absolute, 82));
    root.RowStyles.Add(new(SizeType.Percent, 50));
    root.RowStyles.Add(new(SizeType.Percent, 50));
    root.RowStyles.Add(new(SizeType.Absolute, 32));
    root.RowStyles.Add(new(SizeType.Absolute, 58));
    panel.Controls.Add(root);
    root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "CONFIRMAR EQUIPAMENTO\nOs componentes marcados pertencem a esta máquina.", ForeColor = Theme.Cyan, Font = Theme.Font(13, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
    var identity = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Theme.Surface };
    identity.ColumnStyles.Add(new(SizeType.Percent, 50));
    identity.ColumnStyles.Add(new(SizeType.Percent, 50));
    ConfigureIdentity(_manufacturer, hardware.Identity.Manufacturer, "MARCA");
    ConfigureIdentity(_model, hardware.Identity.Model, "MODELO");
    identity.Controls.Add(_manufacturer, 0, 0);
    identity.Controls.Add(_model, 1, 0);
    identity.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "MARCA", ForeColor = Theme.Muted, Font = Theme.Font(7, FontStyle.Bold) }, 0, 1);
    identity.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "MODELO", ForeColor = Theme.Muted, Font = Theme.Font(7, FontStyle.Bold) }, 1, 1);
    root.Controls.Add(identity, 0, 1);
    // Slots of size zero are filtered out here, so they get no selector and can never be part of
    // the selection.
    root.Controls.Add(ComponentList("MEMÓRIAS RAM", hardware.Slots.Where(slot => slot.SizeBytes > 0), _memory,
      slot => $"{slot.Locator} · {HardwareProbe.Bytes(slot.SizeBytes)} · {slot.SpeedMhz} MHz · {slot.Manufacturer} {slot.PartNumber}"), 0, 2);
    // A negative disk size is clamped to zero before the unsigned cast, which would otherwise wrap
    // it to a huge value.
    root.Controls.Add(ComponentList("DISCOS / SSD", hardware.Disks, _disks,
      disk => $"Disco {disk.Number} · {disk.Model} · {HardwareProbe.Bytes((ulong)Math.Max(0, disk.SizeBytes))} · {disk.Bus}"), 0, 3);
    _status.Dock = DockStyle.Fill;
    _status.ForeColor = Theme.Yellow;
    _status.TextAlign = ContentAlignment.MiddleLeft;
    root.Controls.Add(_status, 0, 4);
    var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Theme.Surface };
    buttons.ColumnStyles.Add(new(SizeType.Percent, 38));
    buttons.ColumnStyles.Add(new(SizeType.Percent, 62));
    var back = Theme.Button("VOLTAR", (_, _) => Close(), Theme.Muted, false);
    var save = Theme.Button("SALVAR E DESLIGAR", (_, _) => Complete(), Theme.Blue, true);
    back.Dock = DockStyle.Fill;
    save.Dock = DockStyle.Fill;
    buttons.Controls.Add(back, 0, 0);
    buttons.Controls.Add(save, 1, 0);
    root.Controls.Add(buttons, 0, 5);
  }
  private static void ConfigureIdentity(TextBox input, string value, string accessibleName) {
    input.Dock = DockStyle.Fill;
    input.Text = value;
    input.BackColor = Theme.SurfaceAlt;
    input.ForeColor = Theme.Text;
    input.Font = Theme.Font(10, FontStyle.Bold);
    input.Margin = new(2, 6, 6, 6);
    // The caption only goes to AccessibleName; the visible captions are the separate labels placed
    // under the fields.
    input.AccessibleName = accessibleName;
  }
  private static Control ComponentList<T>(string title, IEnumerable<T> values, Dictionary<T, YesNoSelector> selections, Func<T, string> describe) {
    var card = new GlowCardPanel { Dock = DockStyle.Fill, Padding = new(10, 32, 10, 8), Margin = new(2, 5, 2, 5), AccentStart = Theme.Cyan, AccentEnd = Theme.Purple, Radius = 9 };
    card.Controls.Add(new Label { Dock = DockStyle.Top, Height = 28, Text = title, ForeColor = Theme.Text, Font = Theme.Font(9, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
    var list = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Surface };
    foreach (var value in values) {
      var selector = new YesNoSelector(describe(value), true, 42) { Width = 710 };
      // The dictionary entry is the only link Complete uses to turn a selector's answer back into
      // its component.
      selections[value] = selector;
      list.Controls.Add(selector);
    }
    // With nothing detected the card shows a note instead of an empty list; the dictionary stays
    // empty, so that part of the selection becomes an empty array.
    if (selections.Count == 0) list.Controls.Add(new Label { AutoSize = true, Text = "Nenhum componente detectado.", ForeColor = Theme.Muted, Font = Theme.Font(8, FontStyle.Regular) });
    card.Controls.Add(list);
    // Docking follows reverse z-order, so bringing the fill-docked list to the front makes it take
    // only the space left under the top-docked title.
    list.BringToFront();
    return card;
  }
  private void Complete() {
    // Whitespace-only text counts as missing; the warning turns the status row red and the dialog
    // stays open.
    if (string.IsNullOrWhiteSpace(_manufacturer.Text) || string.IsNullOrWhiteSpace(_model.Text)) {
      _status.Text = "Qual a Marca e o Modelo do equipamento? Os dois campos são obrigatórios.";
      _status.ForeColor = Theme.Red;
      return;
    }
    // Only pairs whose selector reads yes are kept, and both names are trimmed before being
    // stored.
    Selection = new(_manufacturer.Text.Trim(), _model.Text.Trim(), _memory.Where(pair => pair.Value.Value).Select(pair => pair.Key).ToArray(),
      _disks.Where(pair => pair.Value.Value).Select(pair => pair.Key).ToArray());
    DialogResult = DialogResult.OK;
    Close();
  }
  protected override void OnShown(EventArgs e) {
    base.OnShown(e);
    // Clips the window to a rounded outline with the same 16-pixel radius as the panel, using the
    // size the form has when first shown.
    using var path = GlowCardPanel.CreateRoundedRectangle(new(0, 0, Width, Height), 16);
    Region = new Region(path);
  }
}
