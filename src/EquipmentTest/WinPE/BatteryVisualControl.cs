/*
 * Three battery widgets, each repainting when its data changes. The first is a vertical battery
 * outline filled from the bottom by the charge, with a bolt drawn on top while charging. The
 * second is a ring whose arc and centre text show a percentage. The third is a two-column table of
 * telemetry values, or a placeholder line when no telemetry is set.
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

internal sealed class BatteryVisualControl : Control
{
    private int? _charge;
    private bool _charging;

    public int? Charge
    {
        get => _charge;
        set { _charge = value; Invalidate(); }
    }

    public bool Charging
    {
        get => _charging;
        set { _charging = value; Invalidate(); }
    }

    public BatteryVisualControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The body is at most 62x145 and centred. y is at least 11 so the 7px terminal cap drawn
        // above the body stays inside the control.
        int width = Math.Min(62, Width - 20);
        int height = Math.Min(145, Height - 24);
        int x = (Width - width) / 2;
        int y = Math.Max(11, (Height - height) / 2);
        Rectangle body = new(x, y, width, height);
        using Pen glow = new(Color.FromArgb(35, Theme.Green), 8);
        using Pen outline = new(Color.FromArgb(169, 188, 199), 2);
        using GraphicsPath path = GlowCardPanel.CreateRoundedRectangle(body, 7);
        e.Graphics.DrawPath(glow, path);
        using SolidBrush fill = new(Color.FromArgb(10, 20, 27));
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(outline, path);
        // The terminal cap spans the middle third of the body width.
        e.Graphics.FillRectangle(Brushes.Gray, x + width / 3, y - 7, width / 3, 7);

        // A null charge is drawn as an empty battery.
        int charge = Math.Clamp(_charge ?? 0, 0, 100);
        Rectangle inner = Rectangle.Inflate(body, -8, -10);
        // For example, a 145px body gives a 125px inner area, so a charge of 40 fills 50px up from
        // the bottom.
        int filledHeight = (int)(inner.Height * charge / 100F);
        Rectangle level = new(inner.Left, inner.Bottom - filledHeight, inner.Width, filledHeight);
        using LinearGradientBrush levelBrush = new(inner, Color.FromArgb(202, 244, 93), Color.FromArgb(56, 161, 31), LinearGradientMode.Horizontal);
        // The fill is skipped when the charge rounds down to zero height.
        if (level.Height > 0) e.Graphics.FillRectangle(levelBrush, level);

        if (Charging)
        {
            // The bolt points are fractions of the body size, so the bolt scales with the body.
            PointF[] bolt =
            {
                new(x + width * .58F, y + height * .28F),
                new(x + width * .38F, y + height * .55F),
                new(x + width * .52F, y + height * .55F),
                new(x + width * .39F, y + height * .78F),
                new(x + width * .67F, y + height * .48F),
                new(x + width * .53F, y + height * .48F)
            };
            using SolidBrush boltBrush = new(Color.FromArgb(211, 255, 110));
            e.Graphics.FillPolygon(boltBrush, bolt);
        }
    }
}

internal sealed class HealthRingControl : Control
{
    private int? _value;

    public int? Value
    {
        get => _value;
        set { _value = value; Invalidate(); }
    }

    public HealthRingControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Surface;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The 9px margin leaves room for the 5px pens. The diameter is at least 20.
        int diameter = Math.Max(20, Math.Min(Width, Height) - 9);
        Rectangle rect = new((Width - diameter) / 2, (Height - diameter) / 2, diameter, diameter);
        using Pen track = new(Color.FromArgb(30, 76, 57), 5);
        using Pen active = new(Theme.Green, 5) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        e.Graphics.DrawEllipse(track, rect);
        // Each percent adds 3.6°, so 75 gives 270° clockwise from 12 o'clock and 100 closes the
        // circle. A null value draws only the track, and the text then shows a dash.
        if (_value is { } value) e.Graphics.DrawArc(active, rect, -90, Math.Clamp(value, 0, 100) * 3.6F);
        using Font font = Theme.Font(8.4F, FontStyle.Bold);
        TextRenderer.DrawText(
            e.Graphics,
            _value is { } shown ? $"{shown}%" : "—",
            font,
            rect,
            Theme.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}

internal sealed class BatteryDetailsControl : Control
{
    private BatteryTelemetry? _battery;
    private bool _available;

    public BatteryDetailsControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Surface;
    }

    /// <summary>
    /// Passing null switches the control to the placeholder text on the next paint.
    /// </summary>
    public void SetBattery(BatteryTelemetry? battery)
    {
        _battery = battery;
        _available = battery is not null;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!_available || _battery is null)
        {
            using Font placeholder = Theme.Font(Math.Max(5.4F, Math.Min(8F, Height / 15F)), FontStyle.Regular);
            TextRenderer.DrawText(
                e.Graphics,
                "Telemetria indisponível",
                placeholder,
                ClientRectangle,
                Theme.Muted,
                TextFormatFlags.NoPadding);
            return;
        }

        // Below 205px the labels switch to short forms. The labels and values arrays are matched
        // by index, one row each.
        bool compact = Width < 205;
        string[] labels =
        {
            compact ? "Atual" : "Capacidade atual",
            compact ? "Completa" : "Carga completa",
            compact ? "Projeto" : "Capacidade de projeto",
            compact ? "Taxa" : "Taxa de carga",
            compact ? "Tensão" : "Tensão",
            compact ? "Ciclos" : "Ciclos"
        };
        // The rate uses separate sections for positive, negative and zero values, so 12.34 shows
        // as "+12.3", -5 as "-5.0" and 0 as "0.0". A null cycle count shows a dash.
        string[] values =
        {
            $"{_battery.CurrentCapacityWh:0.0} Wh",
            $"{_battery.FullChargeCapacityWh:0.0} Wh",
            $"{_battery.DesignCapacityWh:0.0} Wh",
            $"{_battery.RateWatts:+0.0;-0.0;0.0} W",
            $"{_battery.VoltageVolts:0.0} V",
            _battery.CycleCount?.ToString() ?? "—"
        };
        // Height is split into seven row slots for six rows, plus a 2×gap break. For example,
        // Height 140 gives a gap of 3 and rows of (140 - 6) / 7 = 19. The font then gets 19 × 0.54
        // ≈ 10.3, which is capped at 8.2.
        int gap = Math.Max(1, Height / 36);
        int rowHeight = Math.Max(10, (Height - gap * 2) / 7);
        Font font = Theme.Font(Math.Max(5.4F, Math.Min(8.2F, rowHeight * 0.54F)), FontStyle.Regular);
        try
        {
            // The label column takes 62% of the width, or 52% when compact. The value column takes
            // the rest less 2px and is right-aligned.
            int labelWidth = compact ? (int)(Width * 0.52F) : (int)(Width * 0.62F);
            for (int i = 0; i < labels.Length; i++)
            {
                // Rows from index 3 on are pushed down by 2×gap, which separates the three
                // capacity rows from the rate, voltage and cycle rows.
                int top = i * rowHeight + (i >= 3 ? gap * 2 : 0);
                Rectangle labelRect = new(0, top, Math.Max(1, labelWidth), rowHeight);
                Rectangle valueRect = new(labelWidth, top, Math.Max(1, Width - labelWidth - 2), rowHeight);
                TextRenderer.DrawText(
                    e.Graphics,
                    labels[i],
                    font,
                    labelRect,
                    Theme.Muted,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(
                    e.Graphics,
                    values[i],
                    font,
                    valueRect,
                    Theme.Cyan,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }
        finally
        {
            // The font is released in finally so it is disposed even if drawing throws.
            font.Dispose();
        }
    }
}
