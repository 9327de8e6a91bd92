/*
 * Prepares Windows PE for the tests before the main window opens: loads every driver .inf of the
 * Drivers folder beside the executable with drvload, then starts the network with
 * `wpeutil InitializeNetwork`, reporting each step through the progress. A step that fails is
 * noted and the next one still runs; the result holds the failures, or null. Outside WinPE
 * nothing runs.
 */
using System.ComponentModel;
using Microsoft.Win32;

namespace Lorvimex.EquipmentTest.WinPE.Services;

/// <summary>
/// Error holds what failed during the bootstrap, one step a line, or null when everything worked
/// (or nothing had to run).
/// </summary>
internal sealed record BootstrapResult(string? Error);

internal static class WinPeBootstrap
{
    /// <summary>
    /// Windows PE marks itself with the MiniNT key under HKLM\SYSTEM\CurrentControlSet\Control.
    /// Read once; a registry that can't be read counts as a regular Windows.
    /// </summary>
    public static bool IsWinPe { get; } = HasMiniNtKey();

    private static bool HasMiniNtKey()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT");
            return key is not null;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<BootstrapResult> InitializeAsync(IProgress<string> progress)
    {
        if (!IsWinPe) return new BootstrapResult(null);
        var failures = new List<string>();
        var driversDirectory = Path.Combine(PortablePaths.ExecutableDirectory, "Drivers");
        // Driver packages usually sit in a folder each, so the subfolders are searched too.
        var drivers = Directory.Exists(driversDirectory)
            ? Directory.GetFiles(driversDirectory, "*.inf", SearchOption.AllDirectories)
            : Array.Empty<string>();
        for (var i = 0; i < drivers.Length; i++)
        {
            var name = Path.GetFileName(drivers[i]);
            progress.Report($"Carregando driver {i + 1} de {drivers.Length} · {name}");
            if (await RunStepAsync("drvload", $"\"{drivers[i]}\"") is { } failure) failures.Add($"{name}: {failure}");
        }
        progress.Report("Iniciando a rede (wpeutil InitializeNetwork)...");
        if (await RunStepAsync("wpeutil", "InitializeNetwork") is { } networkFailure) failures.Add($"Rede: {networkFailure}");
        progress.Report(failures.Count == 0 ? "Ambiente WinPE pronto." : $"{failures.Count} etapa(s) falharam · seguindo para o diagnóstico");
        return new BootstrapResult(failures.Count == 0 ? null : string.Join(Environment.NewLine, failures));
    }

    /// <summary>
    /// Null when the tool ran and exited with 0; otherwise its message.
    /// </summary>
    private static async Task<string?> RunStepAsync(string tool, string arguments)
    {
        try
        {
            var (exitCode, output) = await ConsoleCommand.RunAsync(tool, arguments);
            return exitCode == 0 ? null : output.Length > 0 ? output : $"código {exitCode}";
        }
        catch (Win32Exception error)
        {
            return $"{tool} não encontrado ({error.Message})";
        }
    }
}
