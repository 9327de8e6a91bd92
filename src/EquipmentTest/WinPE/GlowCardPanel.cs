/*
 * Paints a panel as a rounded card with a filled body, a wide faint halo and a thin left-to-right
 * gradient border, and clips the control to the same rounded outline so the corners outside the
 * curve are not shown. The static rounded-rectangle builder is shared, and the battery widget uses
 * it for its body outline.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed class GlowCardPanel : Panel
{
    public Color AccentStart { get; set; } = Theme.Cyan;
    public Color AccentEnd { get; set; } = Theme.Purple;
    public int Radius { get; set; } = 10;

    public GlowCardPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Inset by 1px, and 3px narrower than the client area, so the halo and border strokes stay
        // inside the visible area. Math.Max keeps the rectangle at least 1px wide, because a
        // LinearGradientBrush cannot be built on an empty rectangle.
        Rectangle rect = new(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        using GraphicsPath path = CreateRoundedRectangle(rect, Radius);
        using SolidBrush fill = new(Theme.Surface);
        using LinearGradientBrush border = new(rect, AccentStart, AccentEnd, 0F);
        using Pen pen = new(border, 1.15F);
        using Pen glow = new(Color.FromArgb(22, AccentStart), 5F);
        e.Graphics.FillPath(fill, path);
        // The halo goes down before the thin border so the border is drawn on top of it.
        e.Graphics.DrawPath(glow, path);
        e.Graphics.DrawPath(pen, path);
    }

    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        // Below 2px the path would collapse, so the previous region is kept.
        if (Width < 2 || Height < 2) return;
        using GraphicsPath path = CreateRoundedRectangle(new Rectangle(0, 0, Width, Height), Radius);
        Region = new Region(path);
    }

    internal static GraphicsPath CreateRoundedRectangle(Rectangle rectangle, int radius)
    {
        // The diameter is capped at the shorter side and kept at least 2. For example, Radius 10
        // on a 200x30 rectangle gives 20, and on a 200x12 rectangle it gives 12.
        int diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(rectangle.Width, rectangle.Height)));
        GraphicsPath path = new();
        // The four corner arcs go clockwise, starting at the top-left corner (180° to 270°).
        // CloseFigure then joins them into the straight edges.
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
