/*
 * Defines the records used for portal login, sync status, device identity and memory and disk
 * inventory, plus a host that runs the embedded print agent. EmbeddedPrintAgentHost wraps an
 * AgentWorker, re-raises its status events, and gives it a settings factory. That factory reloads
 * saved QuickTest settings and the installed printer list each time it runs. It matches saved
 * printer names against installed printers, falling back to a printer chosen by model substring or
 * else the first installed one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QRCoder;
using Lorvimex.PrintAgent;
using LibreHardwareMonitor.Hardware;
using OpenCvSharp;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPoint = System.Windows.Point;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed record LoginResult(bool Ok, PortalUser? User, string? SessionToken, string? Error = null);

internal sealed record PortalUser(int Id, string Username, string FullName, string Role);

internal sealed record SyncSnapshot(bool Online, int Pending, string Message);

internal sealed record EquipmentIdentity(string Manufacturer, string Model, string SerialNumber, string EquipmentType)
{
    /// <summary>
    /// JsonIgnore keeps these derived flags out of JSON; only the four constructor values are
    /// written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDesktop => EquipmentType is "Desktop" or "Mini PC";
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsAllInOne => EquipmentType == "All in One";
    /// <summary>
    /// The webcam's name for the camera status, or the picker's "Câmera integrada" when none is
    /// named.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Webcam { get; init; } = "Câmera integrada";
}

internal sealed class EmbeddedPrintAgentHost : IDisposable
{
    private readonly AgentWorker _worker;

    public event Action<string, bool>? StatusChanged;

    public EmbeddedPrintAgentHost()
    {
        // BuildSettings goes in as a delegate, so the worker gets settings by calling it rather
        // than holding one fixed object.
        _worker = new AgentWorker(BuildSettings);
        // Forwards the worker's message and online flag unchanged, so callers subscribe to this
        // host rather than to the worker.
        _worker.StatusChanged += (message, online) => StatusChanged?.Invoke(message, online);
    }

    public void Start() => _worker.Start();

    public void Dispose() => _worker.Dispose();

    private static AgentSettings BuildSettings()
    {
        var settings = QuickTestSettingsStore.Load();
        var installed = PrinterEngine.GetInstalledPrinters();
        var detected = PrinterEngine.DetectConnectedSupportedPrinter();
        // Example: with installed printers "Microsoft Print to PDF" and "ZDesigner ZD421-203dpi",
        // the fallback is the ZD421 one. With no substring match it is the first installed
        // printer, and with none installed it is an empty string.
        var fallback = installed.FirstOrDefault(name => name.Contains("L42", StringComparison.OrdinalIgnoreCase)
                                                       || name.Contains("ZD421", StringComparison.OrdinalIgnoreCase)
                                                       || name.Contains("OS-214", StringComparison.OrdinalIgnoreCase)
                                                       || name.Contains("TE200", StringComparison.OrdinalIgnoreCase))
                       ?? installed.FirstOrDefault() ?? "";
        var assetPrinter = ResolvePrinter(settings.AssetPrinterName, installed, fallback);
        var defectPrinter = ResolvePrinter(settings.DefectPrinterName, installed, fallback);
        // This detected or default key is used only when the matching saved profile key is blank
        // or whitespace.
        var profileKey = detected?.ProfileKey ?? "elgin_l42";
        return new AgentSettings
        {
            PortalUrl = settings.PortalBaseUrl,
            StationName = "QuickTest · " + Environment.MachineName,
            Username = settings.TechnicianUsername,
            SessionToken = settings.PortalSessionToken,
            UserFullName = settings.TechnicianFullName,
            AssetPrinterName = assetPrinter,
            PrinterName = defectPrinter,
            PrinterSelectionConfigured = !string.IsNullOrWhiteSpace(assetPrinter) || !string.IsNullOrWhiteSpace(defectPrinter),
            AssetPrinterProfileKey = string.IsNullOrWhiteSpace(settings.AssetPrinterProfileKey) ? profileKey : settings.AssetPrinterProfileKey,
            PrinterProfileKey = string.IsNullOrWhiteSpace(settings.DefectPrinterProfileKey) ? profileKey : settings.DefectPrinterProfileKey,
            AgentEnabled = settings.EmbeddedPrintAgentEnabled,
            StartWithWindows = false
        };
    }

    private static string ResolvePrinter(string configured, IReadOnlyList<string> installed, string fallback)
    {
        if (configured.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase)) return configured;
        return installed.FirstOrDefault(name => name.Equals(configured, StringComparison.OrdinalIgnoreCase))
               ?? fallback;
    }
}

internal sealed record MemorySlot(string Locator, ulong SizeBytes, int SpeedMhz, string Manufacturer, string PartNumber);

internal sealed record PhysicalDisk(int Number, string Model, string Bus, long SizeBytes);
