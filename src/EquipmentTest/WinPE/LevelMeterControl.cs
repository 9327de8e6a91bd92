/*
 * Draws a 20-segment horizontal level meter. Value is clamped to 0–100 and each assignment
 * repaints. The number of lit segments is proportional to Value, lit segments from index 16 up
 * turn yellow, and unlit ones stay dark.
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

internal sealed class LevelMeterControl : Control
{
    private int _value;

    public int Value
    {
        get => _value;
        set { _value = Math.Clamp(value, 0, 100); Invalidate(); }
    }

    public LevelMeterControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        const int bars = 20;
        const int gap = 3;
        // The 19 gaps of 3px are removed first. For example, a width of 200 gives (200 - 57) / 20
        // = 7px per bar.
        int barWidth = Math.Max(2, (ClientSize.Width - gap * (bars - 1)) / bars);
        // Lit bars are Value / 5, rounded. For example, 47 gives 9.4, so 9 bars are lit.
        int active = (int)Math.Round((_value / 100F) * bars);
        for (int i = 0; i < bars; i++)
        {
            // The yellow zone needs more than 16 lit bars. Value 83 gives 16.6, rounded to 17, so
            // bar 16 turns yellow; Value 82 gives 16.4, rounded to 16, so all lit bars stay green.
            bool on = i < active;
            using SolidBrush brush = new(on ? (i >= 16 ? Theme.Yellow : Theme.Green) : Color.FromArgb(45, 57, 68));
            e.Graphics.FillRectangle(brush, i * (barWidth + gap), 3, barWidth, Math.Max(2, Height - 6));
        }
    }
}
