/*
 * Draws a fixed status ring: a dim full circle with a cyan arc of 275° on top, laid over a wider
 * translucent copy of that arc for a glow. The ring has no value input, so the sweep is always the
 * same.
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

internal sealed class StatusRingControl : Control
{
    public StatusRingControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Background;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // A 12px margin leaves room for half of the 10px glow pen on each side. For example, an
        // 80x60 control gets a 48px circle at (16, 6).
        int diameter = Math.Max(10, Math.Min(Width, Height) - 12);
        Rectangle rect = new((Width - diameter) / 2, (Height - diameter) / 2, diameter, diameter);
        using Pen track = new(Color.FromArgb(28, 72, 91), 5);
        using Pen glow = new(Color.FromArgb(55, Theme.Cyan), 10);
        using Pen pen = new(Theme.Cyan, 5) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        e.Graphics.DrawEllipse(track, rect);
        // In GDI+, 0° points to 3 o'clock and angles grow clockwise, so -90 starts at 12 o'clock.
        // The 275° sweep ends just past 9 o'clock.
        e.Graphics.DrawArc(glow, rect, -90, 275);
        e.Graphics.DrawArc(pen, rect, -90, 275);
    }
}
