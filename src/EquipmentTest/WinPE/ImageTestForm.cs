/*
 * Runs a full-screen display test that fills the whole form with black, white, red, green and blue
 * in turn, each for five seconds, and then asks the technician to approve or reject the image. The
 * timer re-checks a wall-clock deadline on every tick and advances once it passes. The arrow keys
 * skip forward or back while colours are showing. After the last colour the form shows the
 * decision panel, and the chosen button closes the form with Yes or No.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed class ImageTestForm : Form
{
    /// <summary>
    /// Test order. The index walks through this array, and reaching its length ends the test.
    /// </summary>
    private static readonly (string Name, Color Color)[] Sequence =
    {
        ("PRETO", Color.Black),
        ("BRANCO", Color.White),
        ("VERMELHO", Color.Red),
        ("VERDE", Color.Lime),
        ("AZUL", Color.Blue)
    };

    private int _index;
    /// <summary>
    /// Absolute UTC end time for the current colour, so a late or skipped tick never adds to the
    /// five seconds.
    /// </summary>
    private DateTime _deadline;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
    private readonly Label _countdown = new();
    private readonly Panel _decision = new();

    public ImageTestForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        _countdown.AutoSize = false;
        _countdown.Dock = DockStyle.Top;
        _countdown.Height = 28;
        _countdown.TextAlign = ContentAlignment.MiddleCenter;
        _countdown.Font = Theme.Font(8.5f, FontStyle.Bold);
        _countdown.BackColor = Color.Transparent;
        Controls.Add(_countdown);
        BuildDecision();
        Cursor.Hide();
        _timer.Tick += (_, _) => UpdateCountdown();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The window is maximized by the time it is shown, so the client size is final and the
        // panel can be centred here; the Resize handler keeps it centred later.
        _decision.Location = new Point((ClientSize.Width - _decision.Width) / 2, (ClientSize.Height - _decision.Height) / 2);
        _index = 0;
        ShowCurrentColor();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the form at any stage without setting a result.
        if ((keyData & Keys.KeyCode) == Keys.Escape)
        {
            Close();
            return true;
        }

        // The arrow keys work only while colours are showing; once the decision panel is up they
        // are ignored.
        if (!_decision.Visible && (keyData & Keys.KeyCode) == Keys.Right)
        {
            Advance();
            return true;
        }

        if (!_decision.Visible && (keyData & Keys.KeyCode) == Keys.Left)
        {
            Previous();
            return true;
        }

        // Every other key is reported as handled, so it never reaches child controls.
        return true;
    }

    private void ShowCurrentColor()
    {
        BackColor = Sequence[_index].Color;
        // HSL brightness picks the text colour. White is 1.0, so it gets translucent black text;
        // black is 0 and red, lime and blue are 0.5, so they get translucent white.
        _countdown.ForeColor = Sequence[_index].Color.GetBrightness() > 0.65f
            ? Color.FromArgb(105, 0, 0, 0)
            : Color.FromArgb(115, 255, 255, 255);
        _deadline = DateTime.UtcNow.AddSeconds(5);
        UpdateCountdown();
        _timer.Start();
    }

    private void UpdateCountdown()
    {
        // Example: 3.26 s after the colour appears, 1.74 s remain, and the label shows "1.7s".
        var remaining = _deadline - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            Advance();
            return;
        }
        _countdown.Text = $"{Sequence[_index].Name}  ·  {remaining.TotalSeconds:0.0}s  ·  ← ANTERIOR   PRÓXIMA →";
        _countdown.BringToFront();
    }

    private void Advance()
    {
        _timer.Stop();
        // After blue the index becomes 5, equal to the length, so the test finishes instead of
        // showing another colour.
        _index++;
        if (_index >= Sequence.Length)
        {
            BackColor = Theme.Background;
            Cursor.Show();
            _countdown.Text = "TESTE DE IMAGEM CONCLUÍDO";
            _countdown.ForeColor = Theme.Cyan;
            _countdown.Height = 52;
            _decision.Visible = true;
            _decision.BringToFront();
            return;
        }
        ShowCurrentColor();
    }

    private void Previous()
    {
        _timer.Stop();
        // On the first colour this stays at 0 and only restarts its five seconds.
        _index = Math.Max(0, _index - 1);
        ShowCurrentColor();
    }

    private void BuildDecision()
    {
        _decision.Visible = false;
        _decision.Size = new Size(560, 190);
        _decision.BackColor = Theme.Surface;
        _decision.Anchor = AnchorStyles.None;
        _decision.Paint += (_, e) =>
        {
            using var border = new Pen(Theme.Cyan, 2);
            e.Graphics.DrawRoundedRectangle(border, new Rectangle(1, 1, _decision.Width - 3, _decision.Height - 3), 14);
        };
        _decision.Controls.Add(new Label
        {
            Dock = DockStyle.Top, Height = 90,
            Text = "A imagem foi exibida corretamente?",
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Text, Font = Theme.Font(15, FontStyle.Bold)
        });
        var row = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 82, ColumnCount = 2, Padding = new Padding(18, 8, 18, 18), BackColor = Theme.Surface };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var reject = Theme.Button("REPROVAR", (_, _) => Complete(DialogResult.No), Theme.Red, false);
        var approve = Theme.Button("APROVAR", (_, _) => Complete(DialogResult.Yes), Theme.Green);
        reject.Dock = DockStyle.Fill; approve.Dock = DockStyle.Fill;
        row.Controls.Add(reject, 0, 0); row.Controls.Add(approve, 1, 0);
        _decision.Controls.Add(row);
        Controls.Add(_decision);
        // Keeps the panel centred whenever the form size changes. The Anchor of None alone does
        // not place it in the middle.
        Resize += (_, _) => _decision.Location = new Point((ClientSize.Width - _decision.Width) / 2, (ClientSize.Height - _decision.Height) / 2);
    }

    private void Complete(DialogResult result)
    {
        DialogResult = result;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            // Restores the cursor when the test was left early with Escape; a finished test has
            // shown it already.
            if (_index < Sequence.Length) Cursor.Show();
        }
        base.Dispose(disposing);
    }
}
