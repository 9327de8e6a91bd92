/*
 * Draws a 16-segment horizontal load bar with Value clamped to 0–100 and a repaint on each
 * assignment. Lit segments are cyan and the others dark.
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

internal sealed class CpuLoadBarControl : Control
{
    private int _value;

    public int Value
    {
        get => _value;
        set { _value = Math.Clamp(value, 0, 100); Invalidate(); }
    }

    public CpuLoadBarControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        const int bars = 16;
        // The 45px subtracted here is the fifteen 3px gaps between sixteen bars. For example,
        // Width 205 gives 10px bars, and the last bar ends at 15 × 13 + 10 = 205.
        int barWidth = Math.Max(2, (Width - 45) / bars);
        // Lit bars are Value × 16 / 100, rounded. For example, Value 50 lights 8 bars and Value 30
        // gives 4.8, which lights 5.
        int active = (int)Math.Round((_value / 100F) * bars);
        for (int i = 0; i < bars; i++)
        {
            using SolidBrush brush = new(i < active ? Theme.Cyan : Color.FromArgb(22, 61, 78));
            e.Graphics.FillRectangle(brush, i * (barWidth + 3), 3, barWidth, Math.Max(3, Height - 6));
        }
    }
}
