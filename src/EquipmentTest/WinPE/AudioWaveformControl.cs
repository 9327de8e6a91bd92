/*
 * Draws a fixed synthetic waveform over a centre line. Its shape comes only from each point's
 * pixel index and the control height, so every paint shows the same curve. A wide translucent pen
 * under a thin one gives a glow effect.
 */
using NAudio.Wave;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed class AudioWaveformControl : Control
{
    public AudioWaveformControl()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var line = new Pen(Color.FromArgb(70, Theme.Cyan), 1);
        e.Graphics.DrawLine(line, 3, Height / 2, Math.Max(3, Width - 3), Height / 2);
        if (Width < 8 || Height < 8) return;
        var points = new PointF[Math.Max(2, Width - 8)];
        for (var i = 0; i < points.Length; i++)
        {
            var t = i + 4;
            // Three sines with weights 0.58, 0.28 and 0.14 sum to at most 1, so the peak offset is
            // 38% of the height.
            var wave = Math.Sin(i * 0.34) * .58 + Math.Sin(i * 0.11) * .28 + Math.Sin(i * 0.77) * .14;
            // The envelope stays between 0.28 and 1, so the curve never flattens out completely.
            var envelope = .28 + .72 * Math.Abs(Math.Sin(i * 0.043));
            points[i] = new PointF(t, Height / 2f + (float)(wave * envelope * (Height * .38)));
        }
        using var glow = new Pen(Color.FromArgb(55, Theme.Cyan), 4);
        using var main = new Pen(Theme.Cyan, 1.35f);
        e.Graphics.DrawLines(glow, points);
        e.Graphics.DrawLines(main, points);
    }
}
