/*
 * Draws an animated fan dial with fixed decorative arcs, a gradient hub, and seven curved blades
 * rotated by the current angle. While Active is true, a Windows Forms timer ticks every 45ms. Each
 * tick advances the angle by a step derived from Rpm and repaints the control. Setting Active
 * starts or stops the timer, and disposing the control disposes the timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed class FanGaugeControl : Control
{
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so the tick handler can change _angle
    /// and call Invalidate directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _animation = new() { Interval = 45 };
    private float _angle;
    /// <summary>
    /// Null means no reading. The tick handler then uses 450 in its place.
    /// </summary>
    private int? _rpm;
    private bool _active;

    public int? Rpm
    {
        get => _rpm;
        set { _rpm = value; Invalidate(); }
    }

    public bool Active
    {
        get => _active;
        set
        {
            _active = value;
            if (value) _animation.Start();
            else _animation.Stop();
            Invalidate();
        }
    }

    public FanGaugeControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Surface;
        _animation.Tick += (_, _) =>
        {
            // The step in degrees per tick is rpm / 145, clamped to 2.5–24. For example, 1450 rpm
            // gives 10° per tick, or about 222° per second at 45ms. A null reading gives 3.1°,
            // anything under 362.5 rpm gives 2.5°, and anything over 3480 rpm gives 24°.
            float speed = Math.Clamp((_rpm ?? 450) / 145F, 2.5F, 24F);
            // The modulo keeps the angle within [0, 360).
            _angle = (_angle + speed) % 360F;
            Invalidate();
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The size never drops below 40, so on a very small control the drawing extends past the
        // client area.
        int size = Math.Max(40, Math.Min(Width - 12, Height - 12));
        RectangleF rect = new((Width - size) / 2F, (Height - size) / 2F, size, size);
        Color activeColor = Active ? Theme.Cyan : Color.FromArgb(69, 105, 124);
        using Pen glow = new(Color.FromArgb(42, activeColor), Math.Max(8F, size * .07F));
        using Pen progress = new(activeColor, Math.Max(2F, size * .025F)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using Pen purpleGlow = new(Theme.Purple, Math.Max(2F, size * .02F)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using Pen hubPen = new(Color.FromArgb(135, 172, 194), Math.Max(2F, size * .035F));
        // The three arcs have fixed sweeps that do not depend on Rpm. Only their color changes
        // with Active.
        e.Graphics.DrawArc(glow, rect, -80, 300);
        e.Graphics.DrawArc(progress, rect, -82, 245);
        e.Graphics.DrawArc(purpleGlow, rect, 171, 82);

        // The hub is inset by 11% of the size on each side. For example, a size of 100 gives a
        // 78px hub.
        RectangleF hub = RectangleF.Inflate(rect, -size * 0.11F, -size * 0.11F);
        using LinearGradientBrush hubBrush = new(hub, Color.FromArgb(91, 104, 119), Color.FromArgb(5, 12, 21), 45F);
        e.Graphics.FillEllipse(hubBrush, hub);
        e.Graphics.DrawEllipse(hubPen, hub);

        // Saving the state before moving the origin to the dial centre lets Restore at the end
        // undo the translate and the rotations in one step.
        GraphicsState state = e.Graphics.Save();
        e.Graphics.TranslateTransform(rect.Left + rect.Width / 2F, rect.Top + rect.Height / 2F);
        e.Graphics.RotateTransform(_angle);
        float bladeLength = size * .31F;
        for (int i = 0; i < 7; i++)
        {
            using GraphicsPath propeller = new();
            // Two cubic Béziers form a leaf-shaped blade. The first runs from just above the
            // centre out to the tip at (0.77L, -0.07L), and the second returns to just below the
            // centre, where L is 31% of the size.
            propeller.AddBezier(0, -size * 0.05F, bladeLength * 0.32F, -bladeLength * 0.65F,
                bladeLength * 0.92F, -bladeLength * 0.46F, bladeLength * 0.77F, -bladeLength * 0.07F);
            propeller.AddBezier(bladeLength * 0.77F, -bladeLength * 0.07F, bladeLength * 0.48F, bladeLength * 0.09F,
                bladeLength * 0.15F, bladeLength * 0.11F, 0, size * .06F);
            propeller.CloseFigure();
            using LinearGradientBrush bladeFill = new(
                propeller.GetBounds(),
                Color.FromArgb(204, 218, 229),
                Color.FromArgb(26, 35, 48),
                30F);
            e.Graphics.FillPath(bladeFill, propeller);
            // The rotations add up around the centre, so each blade is drawn 360/7 degrees past
            // the previous one, which spaces the seven evenly.
            e.Graphics.RotateTransform(360F / 7F);
        }

        RectangleF center = new(-size * .1F, -size * .1F, size * .2F, size * .2F);
        using LinearGradientBrush centerBrush = new(
            center,
            Color.FromArgb(214, 224, 231),
            Color.FromArgb(39, 48, 61),
            45F);
        e.Graphics.FillEllipse(centerBrush, center);
        using Pen centerRim = new(Color.FromArgb(189, 209, 220), 1.2F);
        e.Graphics.DrawEllipse(centerRim, center);
        e.Graphics.Restore(state);
    }

    /// <summary>
    /// Disposing the timer stops further ticks from invalidating a disposed control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _animation.Dispose();
        base.Dispose(disposing);
    }
}
