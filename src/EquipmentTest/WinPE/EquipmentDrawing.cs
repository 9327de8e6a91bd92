/*
 * Draws a laptop outline as six rounded, colour-coded areas that scale with the control, and turns
 * a mouse click into one of those area keys. A click only raises AreaClicked; the owner reports
 * the marking back through SetSelected, which repaints that area in red.
 */
using System.Drawing.Drawing2D;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed class EquipmentDrawing : Control {
  /// <summary>
  /// Keys currently painted as marked, matched without regard to case; adding a key twice or
  /// removing one that is absent changes nothing.
  /// </summary>
  private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
  public event Action<string>? AreaClicked;
  public EquipmentDrawing() {
    DoubleBuffered = true;
    Cursor = Cursors.Hand;
    BackColor = Theme.Surface;
  }
  public void SetSelected(string key, bool selected) {
    if (selected) _selected.Add(key);
    else _selected.Remove(key);
    Invalidate();
  }
  protected override void OnMouseClick(MouseEventArgs e) {
    base.OnMouseClick(e);
    // Maps the click to horizontal bands of the height, with the side strips of the second band
    // counted as bezel: in a 500×400 control, a click at (40, 100) is past 60 and under 208, and
    // 40 is below 70, so it yields "bezel".
    var key = e.Y < Height * .15 ? "lid" : e.Y < Height * .52 ? (e.X < Width * .14 || e.X > Width * .86 ? "bezel" : "screen_mark") :
      e.Y < Height * .72 ? "hinges" : e.Y < Height * .91 ? "palmrest" : "base";
    AreaClicked?.Invoke(key);
  }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    int w = ClientSize.Width, h = ClientSize.Height;
    var lid = new Rectangle((int)(w * .12), (int)(h * .12), (int)(w * .76), (int)(h * .43));
    var palm = new Rectangle((int)(w * .07), (int)(h * .61), (int)(w * .86), (int)(h * .28));
    // Areas are painted in order, so later ones cover earlier ones: lid is the lid rectangle grown
    // 8 pixels a side, bezel the rectangle itself, and the screen mark sits 12 pixels inside it.
    DrawArea(e.Graphics, "lid", new(lid.X - 8, lid.Y - 8, lid.Width + 16, lid.Height + 16), Theme.Purple, 12);
    DrawArea(e.Graphics, "bezel", lid, Theme.Cyan, 9);
    DrawArea(e.Graphics, "screen_mark", Rectangle.Inflate(lid, -12, -12), Color.FromArgb(7, 23, 39), 6);
    DrawArea(e.Graphics, "hinges", new((int)(w * .23), (int)(h * .56), (int)(w * .54), (int)(h * .07)), Theme.Yellow, 5);
    DrawArea(e.Graphics, "palmrest", palm, Theme.Cyan, 14);
    DrawArea(e.Graphics, "base", new(palm.X + 18, (int)(h * .88), palm.Width - 36, (int)(h * .06)), Theme.Purple, 6);
    using var muted = new SolidBrush(Theme.Muted);
    using var font = Theme.Font(8, FontStyle.Bold);
    e.Graphics.DrawString("TELA / MOLDURA", font, muted, lid.X + 15, lid.Y + 15);
    e.Graphics.DrawString("PALMREST", font, muted, palm.X + 20, palm.Y + 20);
  }
  private void DrawArea(Graphics graphics, string key, Rectangle bounds, Color accent, int radius) {
    bool selected = _selected.Contains(key);
    using var path = GlowCardPanel.CreateRoundedRectangle(bounds, radius);
    // Marked areas get a translucent red fill and a thicker red outline; the rest get a faint fill
    // of their own accent.
    using var fill = new SolidBrush(selected ? Color.FromArgb(105, Theme.Red) : Color.FromArgb(42, accent));
    using var pen = new Pen(selected ? Theme.Red : accent, selected ? 3.0f : 2.0f);
    graphics.FillPath(fill, path);
    graphics.DrawPath(pen, path);
  }
}
