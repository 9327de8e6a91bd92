/*
 * Entry point that picks one of four start modes from the command line: a console self-test, a
 * settings preview, a timed screenshot of the main window, or the normal test window. The GUI
 * modes first load saved settings, apply the pt-BR culture and the theme, and then run one form on
 * the message loop. Exceptions from Run, and those raised through the Forms and AppDomain
 * handlers, go to ReportStartupFailure, which writes a log file and shows a message box.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;

namespace Lorvimex.EquipmentTest.WinPE;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // CatchException routes UI-thread exceptions to ThreadException instead of ending the
        // process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ReportStartupFailure(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            ReportStartupFailure(e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
        try { Run(args); }
        catch (Exception exception) { ReportStartupFailure(exception); }
    }

    private static void Run(string[] args)
    {
        // The self-test returns before culture, settings and visual styles are set, and its result
        // becomes the process exit code.
        if (args.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
        {
            Environment.ExitCode = SelfTest.Run();
            return;
        }
        var culture = CultureInfo.GetCultureInfo("pt-BR");
        // Default cultures apply to threads started afterwards, such as timer and pool threads,
        // not just the current one.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        var initialSettings = QuickTestSettingsStore.Load();
        Theme.SetMode(initialSettings.ColorTheme);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Separate visual-inspection path; this never runs a technical test.
        if (args.Contains("--settings-preview", StringComparer.OrdinalIgnoreCase))
        {
            Application.Run(new SettingsForm(initialSettings, preview: true));
            return;
        }

        // With "--screenshot out.png" the next argument becomes a full output path; with no
        // following argument, or another flag next, the image goes next to the app's base
        // directory.
        int shotArg = Array.FindIndex(args, argument => argument.Equals("--screenshot", StringComparison.OrdinalIgnoreCase));
        if (shotArg >= 0)
        {
            // Set for this process before the form is built.
            Environment.SetEnvironmentVariable("LORVIMEX_QUICKTEST_VISUAL_PREVIEW", "1");
            string screenshotPath = shotArg + 1 < args.Length && !args[shotArg + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(args[shotArg + 1])
                : Path.Combine(AppContext.BaseDirectory, "LORVIMEX-QuickTest-preview.png");
            Directory.CreateDirectory(Path.GetDirectoryName(screenshotPath)!);
            using var form = new QuickTestForm(true, kiosk: false, startFullScreen: false,
                screenshot: true);
            if (ParseScreenshotSize(args) is { } requestedSize)
                form.ClientSize = requestedSize;
            // After the form is shown it waits 2.2 s and captures the client area into the PNG. A
            // failure writes the exception text to a .error.txt file beside the target, and
            // closing the form in every case ends Application.Run.
            form.Shown += async (_, _) =>
            {
                await Task.Delay(2200);
                try
                {
                    // CopyFromScreen copies whatever is on screen, so the form is raised and
                    // repainted first to keep other windows out of the capture.
                    form.TopMost = true;
                    form.Activate();
                    form.BringToFront();
                    form.Refresh();
                    Application.DoEvents();
                    // The window may be created before desktop compositing has the first
                    // client pixels ready. One explicit repaint makes the visual proof
                    // match the gradient/glass design instead of an empty first frame.
                    await Task.Delay(180);
                    // Max(1, …) keeps a zero-size client area from producing an invalid bitmap
                    // size.
                    using var bitmap = new Bitmap(Math.Max(1, form.ClientSize.Width), Math.Max(1, form.ClientSize.Height));
                    using var graphics = Graphics.FromImage(bitmap);
                    graphics.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, bitmap.Size);
                    bitmap.Save(screenshotPath, ImageFormat.Png);
                }
                catch (Exception exception) { File.WriteAllText(screenshotPath + ".error.txt", exception.ToString()); }
                finally { form.Close(); }
            };
            Application.Run(form);
        }
        else
        {
            bool preview = args.Contains("--preview", StringComparer.OrdinalIgnoreCase);
            // The normal start runs the WinPE bootstrap behind the splash, then asks for a login
            // when no session is saved; closing the login keeps the portable mode.
            if (!preview)
            {
                using (var splash = new SplashForm()) splash.ShowDialog();
                if (!initialSettings.HasPersistentSession)
                    using (var login = new LoginForm(initialSettings)) login.ShowDialog();
            }
            // Kiosk mode applies only under WinPE and never in preview mode.
            bool kiosk = WinPeBootstrap.IsWinPe && !preview;
            string processName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
            // Explicit flags win over the executable name, with --aio checked before --notebook.
            // An executable named with MiniPC maps to "Mini PC", and no match leaves the equipment
            // type to the form.
            string? forcedEquipmentType = args.Contains("--aio", StringComparer.OrdinalIgnoreCase)
                ? "All in One" : args.Contains("--notebook", StringComparer.OrdinalIgnoreCase)
                ? "Notebook" : processName.Contains("MiniPC", StringComparison.OrdinalIgnoreCase)
                ? "Mini PC" : processName.Contains("Desktop", StringComparison.OrdinalIgnoreCase)
                ? "Desktop" : null;
            Application.Run(new QuickTestForm(preview, kiosk, initialSettings.FullScreen,
                forcedEquipmentType: forcedEquipmentType));
        }
    }

    /// <summary>
    /// Some modern scripting/WinPE/PE environments can fail while constructing a
    /// complex GUI before the normal Forms message loop is visible.
    /// </summary>
    private static void ReportStartupFailure(Exception exception)
    {
        string fullReport = exception.ToString();
        string? reportPath = null;
        try
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string logDir = Path.Combine(localAppData, "Lorvimex", "QuickTest", "Logs");
            Directory.CreateDirectory(logDir);
            // The same file name is reused, so each failure overwrites the previous report.
            reportPath = Path.Combine(logDir, "startup-error.txt");
            File.WriteAllText(reportPath,
                $"LORVIMEX QuickTest {Application.ProductVersion}\r\n" +
                $"Windows: {Environment.OSVersion}\r\n" +
                $"64 bits: {Environment.Is64BitOperatingSystem}\r\n" +
                $"Data: {DateTimeOffset.Now:O}\r\n\r\n{fullReport}");
        }
        catch { /* Never mask the original startup failure. */ }
        try
        {
            // reportPath is still null if writing the log failed, and the message then leaves out
            // the path line.
            MessageBox.Show(
                $"O LORVIMEX QuickTest não conseguiu iniciar.\r\n\r\n{exception.Message}" +
                (reportPath is null ? "" : $"\r\n\r\nRelatório salvo em:\r\n{reportPath}"),
                "LORVIMEX QuickTest · Erro de inicialização",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch { }
    }

    private static Size? ParseScreenshotSize(string[] args)
    {
        int index = Array.FindIndex(args,
            argument => argument.Equals("--size", StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= args.Length) return null;
        var parts = args[index + 1].Split(['x', 'X']);
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], out int width) ||
            !int.TryParse(parts[1], out int height))
            return null;
        // "--size 1280x720" gives 1280×720, while "--size 640x400" is raised to the 800×450
        // minimum; a missing or malformed value returns null and keeps the form's own size.
        return new Size(Math.Max(800, width), Math.Max(450, height));
    }
}

sealed record KeyboardProfile(string Name, bool Abnt2, string WindowsLayout, bool Compact)
{
    /// <summary>
    /// Returning Name means anything that formats the profile with ToString, such as a list
    /// control, shows just its name.
    /// </summary>
    public override string ToString() => Name;
}
