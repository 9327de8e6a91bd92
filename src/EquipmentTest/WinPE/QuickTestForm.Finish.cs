/*
 * Ends a quick test session and keeps the tool's local settings. On finish, the form reuses the
 * hardware it already read, or reads it again, and has the technician confirm it in a completion
 * dialog. It then sets the overall verdict from the per-test results and writes the report as
 * indented JSON to the first report folder that accepts it. The settings record and its static
 * store keep the portal session, protected password, printers and display options in a JSON file
 * next to the executable, and copy the startup flag into the current user's Run registry key.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using Lorvimex.EquipmentTest.Core;

namespace Lorvimex.EquipmentTest.WinPE;

internal sealed partial class QuickTestForm : Form
{
    /// <summary>
    /// One static list of five keyboard profiles shared by every instance. Each entry passes a
    /// display label, the ABNT2 flag, the Windows layout code and the compact flag, in that order.
    /// </summary>
    private static readonly IReadOnlyList<KeyboardProfile> KeyboardProfiles =
    [
        new("Notebook compacto · ABNT2", true, "00000416", true),
        new("Notebook completo · ABNT2", true, "00000416", false),
        new("Notebook compacto · US", false, "00000409", true),
        new("Notebook completo · US", false, "00000409", false),
        new("US Internacional", false, "00020409", true),
    ];

    /// <summary>
    /// Releases the owned services only on managed disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _clock.Dispose();
            _usbMonitor.Dispose();
            _cameraService.Dispose();
            _microphoneService.Dispose();
            _audioService.Dispose();
            _networkMonitor.Dispose();
            _telemetryTimer.Dispose();
            _portal.Dispose();
            _printAgent.Dispose();
            _cpuStress.Dispose();
            _telemetry.Dispose();
            // The frame is detached from the picture box before it is disposed, so the control
            // never paints a bitmap that has already been freed.
            var currentImage = _cameraPicture.Image;
            _cameraPicture.Image = null;
            currentImage?.Dispose();
            _bestCameraFrame?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Collects the number from every "USB(n)" segment and joins them with dots, so
    /// "PciRoot(0)#USB(1)#USB(3)" becomes "caminho 1.3". With no match it returns the fixed
    /// fallback text.
    /// </summary>
    private static string ShortLocation(string location)
    {
        var numbers = System.Text.RegularExpressions.Regex
            .Matches(location, "USB\\((\\d+)\\)")
            .Select(match => match.Groups[1].Value)
            .ToArray();

        return numbers.Length > 0
            ? "caminho " + string.Join(".", numbers)
            : "caminho detectado";
    }

    /// <summary>
    /// Drops the action once the form is disposed or before its handle exists. From another thread
    /// the action is queued without waiting, and any exception raised while the handle is being
    /// torn down is swallowed. On the UI thread it runs at once.
    /// </summary>
    private void SafeUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        if (InvokeRequired)
        {
            try { BeginInvoke(action); }
            catch { }
        }
        else action();
    }

    /// <summary>
    /// In preview mode the form only closes and no report is written.
    /// </summary>
    private async void FinishApplication()
    {
        if (_preview)
        {
            Close();
            return;
        }

        HardwareSummary hardware;
        try
        {
            // Uses the cached hardware if present, otherwise reads it on the thread pool so the UI
            // keeps responding. A failed read leaves the form open.
            hardware = _hardware ?? await Task.Run(HardwareProbe.Read);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Não foi possível reler o hardware: " + exception.Message,
                "Finalização", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        using var form = new CompletionForm(hardware);
        // If the technician cancels or gives no selection, the method returns with the form still
        // open and nothing saved.
        if (form.ShowDialog(this) != DialogResult.OK || form.Selection is not { } selection)
        {
            return;
        }

        // A blank serial is replaced by one built from the machine name and the local time to the
        // second.
        var serial = string.IsNullOrWhiteSpace(hardware.Identity.SerialNumber)
            ? $"SEM-SN-{Environment.MachineName}-{DateTime.Now:yyyyMMddHHmmss}"
            : hardware.Identity.SerialNumber;
        // Uppercases the serial, turns every character outside A-Z, 0-9, "_" and "-" into a
        // hyphen, and caps the result at 60 characters for the file name. For example, "ab 12/x"
        // becomes "AB-12-X". The raw serial is still stored next to it.
        var normalized = System.Text.RegularExpressions.Regex.Replace(serial.ToUpperInvariant(), "[^A-Z0-9_-]", "-");
        var safeSerial = normalized.Length > 60 ? normalized[..60] : normalized;
        // An empty confirmation list gives a fixed "not confirmed" text instead of an empty field.
        var memoryText = selection.Memory.Count == 0
            ? "Não confirmado pelo técnico"
            : string.Join(" | ", selection.Memory.Select(slot =>
                $"{HardwareProbe.Bytes(slot.SizeBytes)} {slot.SpeedMhz} MHz {slot.Manufacturer} {slot.PartNumber}".Trim()));
        var diskText = selection.Disks.Count == 0
            ? "Não confirmado pelo técnico"
            : string.Join(" | ", selection.Disks.Select(disk =>
                $"{disk.Model} · {HardwareProbe.Bytes((ulong)Math.Max(0, disk.SizeBytes))} · {disk.Bus}"));
        // Any Rejected result wins. Otherwise any Pending or Warning result gives INCOMPLETO, and
        // only then Aprovado. An empty result set counts as Aprovado.
        var hasRejected = _results.Values.Any(result => result.State == DiagnosticState.Rejected);
        var hasIncomplete = _results.Values.Any(result =>
            result.State is DiagnosticState.Pending or DiagnosticState.Warning);
        var overallResult = hasRejected ? "Reprovado" : hasIncomplete ? "INCOMPLETO" : "Aprovado";
        // Each report gets a new Guid. The start time comes from the session field and the end
        // time is the moment of saving.
        var reportData = new PortableDiagnostic(
            Guid.NewGuid(), safeSerial, serial,
            selection.Manufacturer, selection.Model, _identity.EquipmentType,
            hardware.Processor, memoryText, diskText, 0, "Técnico local",
            _diagnosticStartedAt, DateTime.Now, overallResult, _results.Values.ToArray(), false);

        try
        {
            var json = JsonSerializer.Serialize(reportData, new JsonSerializerOptions { WriteIndented = true });
            string? savedPath = null;
            Exception? lastError = null;
            // Tries the Reports folder beside the executable first, then a per-user folder under
            // local application data. Only IO and access errors move on to the next folder; any
            // other exception goes straight to the outer catch.
            foreach (var folder in new[]
                     {
                         Path.Combine(PortablePaths.ExecutableDirectory, "Reports"),
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORVIMEX", "QuickTest", "Reports"),
                     })
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    savedPath = Path.Combine(folder, $"{safeSerial}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                    File.WriteAllText(savedPath, json);
                    break;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    savedPath = null;
                    lastError = exception;
                }
            }
            // Rethrows the last folder's error so the outer message shows why saving failed.
            if (savedPath is null) throw lastError ?? new IOException("Nenhuma pasta de relatório disponível.");
            // The outbox copy is what the next portal sync sends.
            await _portal.QueueFirstAsync(reportData);
            MessageBox.Show(this, "Teste salvo em:\n" + savedPath, "Finalização", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "O teste não pôde ser salvo localmente: " + exception.Message,
                "Finalização", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The form closes only after the report is written, so a failed save leaves it open for
        // another try.
        Close();
    }

    /// <summary>
    /// Shows the image in the picture box inside the container and, when asked, disposes the image
    /// it replaces.
    /// </summary>
    private static void ReplacePictureImage(Control container, Image image, bool disposePrevious)
    {
        var picture = container.Controls.OfType<PictureBox>().First();
        var previous = picture.Image;
        picture.Image = image;
        if (disposePrevious && previous is not null && !ReferenceEquals(previous, image)) previous.Dispose();
    }

    /// <summary>
    /// Approves the webcam once a real image has arrived: the best frame's mean gray level is above
    /// BlackFrameLevel. A black frame, such as a covered or dead sensor gives, sets nothing, as the
    /// microphone sets nothing below its threshold.
    /// </summary>
    private void ContinueCameraEvaluation()
    {
        if (_bestOpenCvSignal > BlackFrameLevel)
            SetAutomaticResult("webcam", true, $"Imagem recebida · OpenCV {_bestOpenCvSignal:0.0} · {_cameraFrames} frames");
    }

    private const double BlackFrameLevel = 12;

    /// <summary>
    /// Draws a camera icon centred in the client area, and only while no frame is shown. Each shape
    /// is drawn twice, first with a wide translucent pen and then with a thin solid one, to give a
    /// glow.
    /// </summary>
    private void DrawCameraPlaceholder(object? sender, PaintEventArgs e)
    {
        if (_cameraPicture.Image is not null) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var center = new Point(_cameraPicture.ClientSize.Width / 2, _cameraPicture.ClientSize.Height / 2);
        using var glow = new Pen(Color.FromArgb(48, Theme.Cyan), 8);
        using var pen = new Pen(Theme.Cyan, 2);
        var rectangle = new Rectangle(center.X - 18, center.Y - 12, 36, 25);
        e.Graphics.DrawRoundedRectangle(glow, rectangle, 4);
        e.Graphics.DrawRoundedRectangle(pen, rectangle, 4);
        e.Graphics.DrawEllipse(glow, center.X - 7, center.Y - 7, 14, 14);
        e.Graphics.DrawEllipse(pen, center.X - 7, center.Y - 7, 14, 14);
        e.Graphics.DrawLine(pen, center.X - 9, center.Y - 16, center.X + 3, center.Y - 16);
    }

    /// <summary>
    /// Each timer tick simply refreshes the telemetry on the timer's thread.
    /// </summary>
    private void OnTelemetryTick(object? sender, EventArgs e) => RefreshTelemetry();
}

/// <summary>
/// Immutable settings, changed through with-expressions. Properties missing from the JSON take
/// these parameter defaults on deserialization.
/// </summary>
internal sealed record QuickTestSettings(
    bool StartWithWindows,
    bool FullScreen,
    string PortalBaseUrl = "https://equipment-portal.example",
    string PortalSessionToken = "",
    bool RememberPassword = false,
    string ProtectedPassword = "",
    int TechnicianUserId = 0,
    string TechnicianUsername = "",
    string TechnicianFullName = "",
    string TechnicianRole = "",
    DateTime? LoggedInAt = null,
    bool EmbeddedPrintAgentEnabled = true,
    string AssetPrinterName = "",
    string DefectPrinterName = "",
    string AssetPrinterProfileKey = "elgin_l42",
    string DefectPrinterProfileKey = "elgin_l42",
    int InterfaceScalePercent = 0,
    string ColorTheme = "Dark")
{
    /// <summary>
    /// True only when all three values are present. For example, a token with user id 0 gives
    /// false.
    /// </summary>
    public bool HasPersistentSession => TechnicianUserId > 0
        && !string.IsNullOrWhiteSpace(TechnicianUsername)
        && !string.IsNullOrWhiteSpace(PortalSessionToken);
}

/// <summary>
/// Reads and writes the settings file and keeps the startup registry value in step with it.
/// </summary>
internal static class QuickTestSettingsStore
{
    private const string RunValueName = "LORVIMEX-QuickTest";

    /// <summary>
    /// Kept beside the executable, so the settings travel with a portable copy.
    /// </summary>
    internal static string DataDirectory =>
        Path.Combine(PortablePaths.ExecutableDirectory, "Data");

    private static string SettingsPath => Path.Combine(DataDirectory, "quicktest-settings.json");

    /// <summary>
    /// Never throws. A missing file, a file holding JSON null, or any read or parse error returns
    /// defaults with startup and full screen off.
    /// </summary>
    public static QuickTestSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new QuickTestSettings(
                    false,
                    false,
                    "https://equipment-portal.example");
            }

            return JsonSerializer.Deserialize<QuickTestSettings>(File.ReadAllText(SettingsPath))
                ?? new QuickTestSettings(
                    false,
                    false,
                    "https://equipment-portal.example");
        }
        catch
        {
            return new QuickTestSettings(
                false,
                false,
                "https://equipment-portal.example");
        }
    }

    /// <summary>
    /// Overwrites the whole file, then updates the Run key. If the registry step throws, the file
    /// has already been written.
    /// </summary>
    public static void Save(QuickTestSettings settings)
    {
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(
            SettingsPath,
            JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        SetWindowsStartup(settings.StartWithWindows);
    }

    /// <summary>
    /// Reloads from disk instead of using an in-memory copy, and clears only the session and
    /// technician fields. The password, printers and portal address stay, and the Run value is
    /// rewritten through Save.
    /// </summary>
    public static void Logout()
    {
        var settings = Load();
        Save(settings with
        {
            PortalSessionToken = "",
            TechnicianUserId = 0,
            TechnicianUsername = "",
            TechnicianFullName = "",
            TechnicianRole = "",
            LoggedInAt = null,
        });
    }

    /// <summary>
    /// Returns empty when the password is not remembered or not stored, when the text is not valid
    /// base64, or when unprotecting fails. Because of the CurrentUser scope, a different Windows
    /// user cannot recover the password.
    /// </summary>
    public static string ReadSavedPassword(QuickTestSettings settings)
    {
        try
        {
            if (!settings.RememberPassword || string.IsNullOrWhiteSpace(settings.ProtectedPassword))
            {
                return "";
            }

            var protectedBytes = Convert.FromBase64String(settings.ProtectedPassword);
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                protectedBytes,
                null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Round-trips with ReadSavedPassword: UTF-8 bytes are protected for the current user, then
    /// base64-encoded to fit in JSON. Empty input stays empty.
    /// </summary>
    public static string ProtectPassword(string password)
    {
        if (string.IsNullOrEmpty(password))
        {
            return "";
        }

        var bytes = System.Text.Encoding.UTF8.GetBytes(password);
        var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
            bytes,
            null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// CreateSubKey opens the Run key, or creates it if absent. Passing false to DeleteValue means
    /// disabling does not fail when the value is already gone.
    /// </summary>
    private static void SetWindowsStartup(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            writable: true) ?? throw new InvalidOperationException("Não foi possível abrir a inicialização do Windows.");

        if (!enabled)
        {
            key.DeleteValue(RunValueName, false);
            return;
        }

        // When the process path is unknown, the expected executable name beside the binaries is
        // used. The path is quoted so spaces survive at startup.
        var executablePath = Environment.ProcessPath ?? Path.Combine(PortablePaths.ExecutableDirectory, "LORVIMEX-QuickTest.exe");
        key.SetValue(RunValueName, $"\"{executablePath}\"", Microsoft.Win32.RegistryValueKind.String);
    }
}
