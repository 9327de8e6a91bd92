/*
 * Draws an outline icon picked by Kind: a memory module for "RAM", a labelled box for "SSD", a
 * four-node network for "NET", and a chip with pins on all sides for any other value. Each shape
 * is captured once as a delegate that takes a pen and is then run twice, first with a wide
 * translucent pen and then with the thin accent pen. This gives the same geometry both a halo and
 * a crisp line. Most shapes work inside an 8px inset rectangle, but the network shape uses the
 * full control size.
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
using System.Windows.Forms;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed class HardwareGlyphControl : Control
{
    /// <summary>
    /// Matching is exact and case-sensitive. Any value other than "RAM", "SSD" or "NET" falls to
    /// the chip drawing.
    /// </summary>
    public string Kind { get; init; } = "CPU";

    public Color Accent { get; set; } = Theme.Cyan;

    public HardwareGlyphControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using Pen glow = new(Color.FromArgb(48, Accent), 5);
        using Pen pen = new(Accent, 1.7F);
        // The 8px margin leaves room for the chip pins, which reach 4px outside this rectangle,
        // and for half of the 5px glow pen.
        RectangleF rectangle = new(8, 8, Math.Max(12, Width - 16), Math.Max(12, Height - 16));

        // Each branch closes over e, rectangle and Accent. Only the pen changes between the two
        // calls below.
        Action<Pen> draw = Kind switch
        {
            "RAM" => current =>
            {
                // The module is 1px wider on each side and 7px shorter at the top and bottom,
                // which leaves space underneath for the contact lines.
                RectangleF module = new(rectangle.Left - 1, rectangle.Top + 7, rectangle.Width + 2, rectangle.Height - 14);
                e.Graphics.DrawRectangle(current, module.X, module.Y, module.Width, module.Height);
                for (int i = 0; i < 5; i++)
                {
                    // The five chips are spread over the module width less 4px margins. For
                    // example, with Width 64 the module is 50 wide, so the chips start 8.4px
                    // apart.
                    float x = module.Left + 4 + i * (module.Width - 8) / 5;
                    e.Graphics.DrawRectangle(current, x, module.Top + 4, 4, Math.Max(4, module.Height - 9));
                }

                // The seven contact lines hang 4px below the module's bottom edge.
                for (int i = 0; i < 7; i++)
                {
                    float x = module.Left + 3 + i * (module.Width - 6) / 7;
                    e.Graphics.DrawLine(current, x, module.Bottom, x, module.Bottom + 4);
                }
            },
            "SSD" => current =>
            {
                // The label text is drawn in both passes in the accent color. Only the outline and
                // the underline use the pen.
                e.Graphics.DrawRoundedRectangle(current, rectangle, 4);
                using Font font = Theme.Font(6.5F, FontStyle.Bold);
                TextRenderer.DrawText(
                    e.Graphics,
                    "SSD",
                    font,
                    Rectangle.Round(rectangle),
                    Accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                e.Graphics.DrawLine(current, rectangle.Left + 5, rectangle.Bottom - 5, rectangle.Right - 5, rectangle.Bottom - 5);
            },
            "NET" => current =>
            {
                // The nodes are 8x8 at fixed offsets from the control edges: one at the top centre
                // and three along the bottom, 14px up from the edge.
                RectangleF top = new(Width / 2F - 4, 5, 8, 8);
                RectangleF left = new(6, Height - 14, 8, 8);
                RectangleF center = new(Width / 2F - 4, Height - 14, 8, 8);
                RectangleF right = new(Width - 14, Height - 14, 8, 8);
                e.Graphics.DrawRectangle(current, top.X, top.Y, top.Width, top.Height);
                e.Graphics.DrawRectangle(current, left.X, left.Y, left.Width, left.Height);
                e.Graphics.DrawRectangle(current, center.X, center.Y, center.Width, center.Height);
                e.Graphics.DrawRectangle(current, right.X, right.Y, right.Width, right.Height);
                // A horizontal bus at mid-height joins a stem from the top node to a drop into
                // each bottom node. Each drop sits 4px in, at the node's centre.
                float busY = Height / 2F;
                e.Graphics.DrawLine(current, Width / 2F, top.Bottom, Width / 2F, busY);
                e.Graphics.DrawLine(current, left.Left + 4, busY, right.Right - 4, busY);
                e.Graphics.DrawLine(current, left.Left + 4, busY, left.Left + 4, left.Top);
                e.Graphics.DrawLine(current, Width / 2F, busY, Width / 2F, center.Top);
                e.Graphics.DrawLine(current, right.Left + 4, busY, right.Left + 4, right.Top);
            },
            _ => current =>
            {
                e.Graphics.DrawRectangle(current, rectangle.X + 4, rectangle.Y + 4, rectangle.Width - 8, rectangle.Height - 8);
                e.Graphics.DrawRectangle(current, rectangle.X + 9, rectangle.Y + 9, rectangle.Width - 18, rectangle.Height - 18);
                for (int i = 0; i < 4; i++)
                {
                    // The pin offset steps by a third of the inner span and is at least 3. For
                    // example, Width 64 gives a rectangle width of 48, a step of (48 - 14) / 3 =
                    // 11, and offsets of 7, 18, 29 and 40. The same offsets are used on all four
                    // sides.
                    int offset = 7 + i * Math.Max(3, (int)(rectangle.Width - 14) / 3);
                    e.Graphics.DrawLine(current, rectangle.Left + offset, rectangle.Top - 4, rectangle.Left + offset, rectangle.Top + 3);
                    e.Graphics.DrawLine(current, rectangle.Left + offset, rectangle.Bottom - 3, rectangle.Left + offset, rectangle.Bottom + 4);
                    e.Graphics.DrawLine(current, rectangle.Left - 4, rectangle.Top + offset, rectangle.Left + 3, rectangle.Top + offset);
                    e.Graphics.DrawLine(current, rectangle.Right - 3, rectangle.Top + offset, rectangle.Right + 4, rectangle.Top + offset);
                }
            }
        };

        // The glow pass runs first so the thin accent line ends up on top.
        draw(glow);
        draw(pen);
    }
}
