/*
 * Paints a label as a key cap: a rounded fill in BackColor, an extra translucent halo only when
 * the border matches the theme's green, yellow or cyan, the border, and then the text centred on
 * one line. Because UserPaint is set and base.OnPaint is not called, this method draws all of the
 * label's visible content, text included.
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

internal sealed class RoundedKeyLabel : Label
{
    public Color BorderColor { get; set; } = Theme.Border;
    public int Radius { get; set; } = 4;

    public RoundedKeyLabel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle rect = new(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
        // The radius is capped at half the shorter side so opposite arcs cannot overlap. For
        // example, Radius 4 on a 40x8 label gives a 5px-high inset rectangle, 5 / 2 = 2, so the
        // radius becomes 2.
        int radius = Math.Min(Radius, Math.Min(rect.Width, rect.Height) / 2);
        using GraphicsPath path = RoundedRectangle(rect, radius);
        using SolidBrush fill = new(BackColor);
        using Pen border = new(BorderColor, 1.2F);
        e.Graphics.FillPath(fill, path);
        // ToArgb compares only the channel values. Color equality also compares names, so a named
        // color and an equal ARGB color would not match.
        if (BorderColor.ToArgb() == Theme.Green.ToArgb()
            || BorderColor.ToArgb() == Theme.Yellow.ToArgb()
            || BorderColor.ToArgb() == Theme.Cyan.ToArgb())
        {
            using Pen halo = new(Color.FromArgb(48, BorderColor), 4F);
            e.Graphics.DrawPath(halo, path);
        }

        e.Graphics.DrawPath(border, path);
        using SolidBrush textBrush = new(ForeColor);
        using StringFormat format = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };
        // The text is drawn into the inset rectangle. NoWrap with EllipsisCharacter keeps it on
        // one line and cuts long text with "…".
        e.Graphics.DrawString(Text, Font, textBrush, rect, format);
    }

    private static GraphicsPath RoundedRectangle(Rectangle rectangle, int radius)
    {
        // Unlike GlowCardPanel's builder, this one does not clamp to the rectangle. It relies on
        // OnPaint having already capped the radius.
        int diameter = Math.Max(2, radius * 2);
        GraphicsPath path = new();
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
