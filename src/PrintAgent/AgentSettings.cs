/*
 * Holds the agent's configuration as mutable properties with defaults; the worker receives a fresh
 * instance through its loader delegate on each pass. Printer settings come in two parallel groups:
 * Asset-prefixed properties for asset-tag labels and unprefixed ones for defect labels. Each group
 * has a printer name, network IP, profile key, format, label and page sizes in millimetres,
 * margins, sensor mode and rotation. The worker treats the agent as ready only when AgentEnabled
 * is true, SessionToken is non-blank and at least one of the two printer names is set.
 */
using System;

namespace Lorvimex.PrintAgent;

/// <summary>
/// Configuração do agente. O login usa a mesma senha do sistema web (sem novo cadastro)
/// e fica salvo neste computador para o agente reconectar sozinho ao abrir o Windows.
/// </summary>
public sealed class AgentSettings
{
    public string PortalUrl { get; set; } = "https://equipment-portal.example";
    /// <summary>
    /// Evaluated once, when the object is created.
    /// </summary>
    public string StationName { get; set; } = Environment.MachineName;
    public string Username { get; set; } = "";
    public bool RememberPassword { get; set; } = true;
    public string ProtectedPassword { get; set; } = "";
    public string ProtectedSessionToken { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>
    /// AgentWorker reads this plain token, not ProtectedSessionToken. A blank value keeps the loop
    /// idle with a sign-in prompt.
    /// </summary>
    public string SessionToken { get; set; } = "";
    public string UserFullName { get; set; } = "";

    public string AssetPrinterName { get; set; } = "";
    /// <summary>
    /// The defect printer; the worker's status line labels it "caixa".
    /// </summary>
    public string PrinterName { get; set; } = "";
    public string AssetNetworkPrinterIp { get; set; } = "";
    public string NetworkPrinterIp { get; set; } = "";
    public string AssetPrinterProfileKey { get; set; } = "elgin_l42";
    public string PrinterProfileKey { get; set; } = "elgin_l42";
    public string AssetFormat { get; set; } = "compact";
    /// <summary>
    /// With the defaults, three 34 mm columns after a 1.7 mm left margin take 1.7 + 3 × 34 = 103.7
    /// mm of the 105 mm page width, with no horizontal gap.
    /// </summary>
    public double AssetLabelWidthMm { get; set; } = 34;
    public double AssetLabelHeightMm { get; set; } = 21.5;
    public double AssetPageWidthMm { get; set; } = 105;
    public double AssetPageHeightMm { get; set; } = 25;
    public double AssetMarginLeftMm { get; set; } = 1.7;
    public int AssetColumns { get; set; } = 3;
    public double AssetFontScale { get; set; } = 1.0;
    /// <summary>
    /// The asset printer defaults to "Gap" and the defect printer to "BlackMark", each with a 3 mm
    /// GapOrMark value.
    /// </summary>
    public string AssetSensorMode { get; set; } = "Gap";
    public double AssetGapOrMarkMm { get; set; } = 3;
    public double AssetMarginTopMm { get; set; } = 0;
    public double AssetHorizontalGapMm { get; set; } = 0;
    public double AssetSensorOffsetMm { get; set; } = 0;
    public bool AssetRotate180 { get; set; } = false;

    public string DefectFormat { get; set; } = "100x150";
    public double DefectLabelWidthMm { get; set; } = 100;
    public double DefectLabelHeightMm { get; set; } = 150;
    /// <summary>
    /// With the defaults, 1.25 mm of margin on each side of the 100 mm label gives exactly the
    /// 102.5 mm page width.
    /// </summary>
    public double DefectPageWidthMm { get; set; } = 102.5;
    public double DefectPageHeightMm { get; set; } = 150;
    public double DefectMarginLeftMm { get; set; } = 1.25;
    public double DefectMarginTopMm { get; set; } = 0;
    public string SensorMode { get; set; } = "BlackMark";
    public double GapOrMarkMm { get; set; } = 3;
    public double SensorOffsetMm { get; set; } = 0;
    public bool Rotate180 { get; set; } = false;
    public bool NetworkRotationCorrectionV2 { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public bool AgentEnabled { get; set; } = true;
    /// <summary>
    /// The only flag here that defaults to false.
    /// </summary>
    public bool PrinterSelectionConfigured { get; set; }
}
