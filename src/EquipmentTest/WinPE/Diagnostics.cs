/*
 * Runs a ten-second touchpad test on a custom control. StartTest resets all counters, confines and
 * hides the real cursor, and starts a stopwatch and a 50 ms timer. Feed then turns each relative
 * stroke into movement of a virtual point, marks cells in a 10×5 grid and flags pauses or jumps as
 * anomalies. The timer ends the test at ten seconds through StopTest, which restores the cursor.
 * Updated fires with a fresh TouchpadDiagnosticResult after each change, and OnPaint draws the
 * grid, covered cells, the red-marked trace and a countdown.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed record TouchpadDiagnosticResult(
    int Events,
    int CoveragePercent,
    int MaxGapMs,
    int Anomalies,
    bool Completed);

internal sealed class TouchpadDiagnosticSurface : Control
{
    /// <summary>
    /// The 10×5 grid has 50 cells, so each covered cell adds 2 percent to coverage.
    /// </summary>
    private const int Columns = 10;
    private const int Rows = 5;
    private readonly bool[,] _coverage = new bool[Columns, Rows];
    private readonly List<(Point Point, bool Anomaly)> _trace = [];
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so the tick handler shares the fields
    /// with Feed and OnPaint without locking.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    private Point _point;
    /// <summary>
    /// Zero means no stroke has been seen yet, so Feed reports no gap for the first stroke.
    /// </summary>
    private long _lastEventMs;
    private int _previousMagnitude;
    private int _events;
    private int _maxGapMs;
    private int _anomalies;
    private bool _cursorWasHidden;

    public TouchpadDiagnosticSurface()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Background;
        Cursor = Cursors.Cross;
        _timer.Tick += (_, _) =>
        {
            if (!_clock.IsRunning) return;
            // The test ends at ten seconds even if no strokes arrive.
            if (_clock.ElapsedMilliseconds >= 10_000)
            {
                StopTest(completed: true);
                return;
            }
            Updated?.Invoke(CurrentResult(completed: false));
            Invalidate();
        };
    }

    public bool Running => _clock.IsRunning;
    public event Action<TouchpadDiagnosticResult>? Updated;
    public event Action<TouchpadDiagnosticResult>? Completed;

    public void StartTest()
    {
        // Screen mapping needs a window handle, and a surface under 20 px is ignored without any
        // message.
        if (!IsHandleCreated || ClientSize.Width < 20 || ClientSize.Height < 20) return;
        Array.Clear(_coverage);
        _trace.Clear();
        _events = 0;
        _maxGapMs = 0;
        _anomalies = 0;
        _previousMagnitude = 0;
        _lastEventMs = 0;
        _point = new Point(ClientSize.Width / 2, ClientSize.Height / 2);
        _trace.Add((_point, false));
        _clock.Restart();
        _timer.Start();
        // The clip is inset by 2 px so the real pointer stays inside this control while the test
        // runs.
        Cursor.Clip = RectangleToScreen(new Rectangle(2, 2, Math.Max(1, Width - 4), Math.Max(1, Height - 4)));
        Cursor.Position = PointToScreen(_point);
        _cursorWasHidden = true;
        // The flag makes StopTest call Show only once for this Hide, so the hide count stays
        // balanced.
        System.Windows.Forms.Cursor.Hide();
        Updated?.Invoke(CurrentResult(completed: false));
        Invalidate();
        Focus();
    }

    public void Feed(PointerStroke stroke)
    {
        if (!Running || !stroke.Moved) return;
        var now = _clock.ElapsedMilliseconds;
        var gap = _lastEventMs == 0 ? 0 : (int)Math.Min(int.MaxValue, now - _lastEventMs);
        var magnitude = Math.Abs(stroke.DeltaX) + Math.Abs(stroke.DeltaY);
        // A pause of 180–850 ms between two real moves is flagged. For example, a previous
        // magnitude of 3, a 300 ms gap and a magnitude of 4 is flagged, while a 900 ms gap is not.
        var timingAnomaly = gap is >= 180 and <= 850 && _previousMagnitude >= 2 && magnitude >= 2;
        // Threshold example: after a magnitude-20 stroke it is 140; after magnitude 5, or on the
        // first stroke, it is 90.
        var jump = magnitude >= Math.Max(90, _previousMagnitude * 7);
        var anomaly = timingAnomaly || jump;
        if (gap > 0) _maxGapMs = Math.Max(_maxGapMs, gap);
        if (anomaly) _anomalies++;
        var next = new Point(
            Math.Clamp(_point.X + stroke.DeltaX, 4, Math.Max(4, ClientSize.Width - 5)),
            Math.Clamp(_point.Y + stroke.DeltaY, 4, Math.Max(4, ClientSize.Height - 5)));
        _point = next;
        _trace.Add((next, anomaly));
        // Past 900 points the oldest 150 are dropped, so between 750 and 900 points are drawn.
        if (_trace.Count > 900) _trace.RemoveRange(0, 150);
        // Example: x = 250 on a 500 px surface gives column 250·10/500 = 5; the clamp keeps x at
        // the right edge in column 9.
        var column = Math.Clamp(next.X * Columns / Math.Max(1, ClientSize.Width), 0, Columns - 1);
        var row = Math.Clamp(next.Y * Rows / Math.Max(1, ClientSize.Height), 0, Rows - 1);
        _coverage[column, row] = true;
        _events++;
        _lastEventMs = now;
        _previousMagnitude = magnitude;
        // The clamp can push the point into this 6 px border. When that happens, both the virtual
        // point and the real cursor return to the centre so the stroke can go on. The return
        // segment is added as a non-anomaly.
        if (next.X <= 5 || next.Y <= 5 || next.X >= ClientSize.Width - 6 || next.Y >= ClientSize.Height - 6)
        {
            _point = new Point(ClientSize.Width / 2, ClientSize.Height / 2);
            _trace.Add((_point, false));
            Cursor.Position = PointToScreen(_point);
        }
        Updated?.Invoke(CurrentResult(completed: false));
        Invalidate();
    }

    /// <summary>
    /// This does nothing when not running, so later calls from OnHandleDestroyed or Dispose have no
    /// effect.
    /// </summary>
    public void StopTest(bool completed = false)
    {
        if (!Running) return;
        _clock.Stop();
        _timer.Stop();
        // An empty rectangle releases the cursor clip set in StartTest.
        Cursor.Clip = Rectangle.Empty;
        if (_cursorWasHidden)
        {
            System.Windows.Forms.Cursor.Show();
            _cursorWasHidden = false;
        }
        var result = CurrentResult(completed);
        Updated?.Invoke(result);
        // Both events get the same final result; Completed is the only one whose Completed flag
        // can be true.
        Completed?.Invoke(result);
        Invalidate();
    }

    private TouchpadDiagnosticResult CurrentResult(bool completed)
    {
        var covered = 0;
        foreach (var cell in _coverage)
            if (cell) covered++;
        // Integer division rounds down, so 37 of 50 cells gives 74 percent.
        return new TouchpadDiagnosticResult(_events, covered * 100 / (Columns * Rows), _maxGapMs, _anomalies, completed);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var outline = new Pen(Running ? Theme.Cyan : Theme.Border, Running ? 2 : 1.2f);
        // The 1.5 px offset keeps a 2 px pen fully inside the client area.
        e.Graphics.DrawRoundedRectangle(outline, new RectangleF(1.5f, 1.5f, Width - 3f, Height - 3f), 9);
        using var grid = new Pen(Color.FromArgb(34, Theme.Border), 1);
        for (var i = 1; i < Columns; i++)
            e.Graphics.DrawLine(grid, i * Width / Columns, 3, i * Width / Columns, Height - 3);
        for (var i = 1; i < Rows; i++)
            e.Graphics.DrawLine(grid, 3, i * Height / Rows, Width - 3, i * Height / Rows);
        using var covered = new SolidBrush(Color.FromArgb(24, Theme.Green));
        for (var column = 0; column < Columns; column++)
        for (var row = 0; row < Rows; row++)
            if (_coverage[column, row])
                e.Graphics.FillRectangle(covered, column * Width / Columns + 2, row * Height / Rows + 2,
                    Math.Max(1, Width / Columns - 4), Math.Max(1, Height / Rows - 4));
        if (_trace.Count > 1)
            for (var i = 1; i < _trace.Count; i++)
            {
                using var trace = new Pen(_trace[i].Anomaly ? Theme.Red : Theme.Green, _trace[i].Anomaly ? 2.6f : 1.6f);
                e.Graphics.DrawLine(trace, _trace[i - 1].Point, _trace[i].Point);
            }
        using var cursor = new SolidBrush(Running ? Theme.Yellow : Theme.Cyan);
        e.Graphics.FillEllipse(cursor, _point.X - 5, _point.Y - 5, 10, 10);
        // Example: 3400 ms elapsed gives 10 − 3 = 7 seconds left.
        var seconds = Running ? Math.Max(0, 10 - (int)(_clock.ElapsedMilliseconds / 1000)) : 10;
        var hint = Running ? $"MOVA SEM LEVANTAR O DEDO · {seconds}s · Esc libera" :
            "Clique aqui para iniciar o teste contínuo de 10s";
        using var font = Theme.Font(7.5f, FontStyle.Bold);
        TextRenderer.DrawText(e.Graphics, hint, font,
            new Rectangle(8, 6, Math.Max(1, Width - 16), 18), Running ? Theme.Text : Theme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Stopping here releases the cursor clip and shows the cursor before the handle used for
        // screen mapping goes away.
        StopTest();
        base.OnHandleDestroyed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopTest();
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}

internal static class GraphicsExtensions
{
    /// <summary>
    /// Draws four corner arcs clockwise from the top-left, and CloseFigure adds the last edge. The
    /// radius should be no more than half of each side.
    /// </summary>
    public static void DrawRoundedRectangle(this Graphics graphics, Pen pen, RectangleF rectangle, float radius)
    {
        var diameter = radius * 2;
        using var path = new GraphicsPath();
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        graphics.DrawPath(pen, path);
    }
}
