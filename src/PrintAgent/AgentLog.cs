/*
 * Appends timestamped lines to agent.log under the user's local application data folder and swaps
 * it to agent.previous.log once it passes 2 MiB, so at most two log files exist. Every failure
 * inside is swallowed, so callers can log from any path without guarding against I/O errors.
 */
using System;
using System.IO;

namespace Lorvimex.PrintAgent;

/// <summary>
/// Registro local sem impressão visual. O agente roda sem janela e, em uma falha,
/// precisa deixar rastreável o motivo para o operador ou para o TI da unidade.
/// </summary>
public static class AgentLog
{
    /// <summary>
    /// Serializes rotation and appends from concurrent callers within this process.
    /// </summary>
    private static readonly object Sync = new();

    public static string FolderPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "PrintAgent");

    public static void Write(string message, Exception? exception = null)
    {
        try
        {
            Directory.CreateDirectory(FolderPath);
            var path = Path.Combine(FolderPath, "agent.log");

            // Uses local time. A passed exception is written in full on the following lines.
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}" +
                       (exception is null ? "" : Environment.NewLine + exception) +
                       Environment.NewLine;

            lock (Sync)
            {
                // The limit is strictly greater than 2 * 1024 * 1024 = 2,097,152 bytes. Any older
                // previous log is deleted first because File.Move fails when the target already
                // exists. Under the lock, so two writers never swap the log twice.
                if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024)
                {
                    var previous = Path.Combine(FolderPath, "agent.previous.log");
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(path, previous);
                }

                File.AppendAllText(path, line);
            }
        }
        catch
        {
            // Logging must never break printing or the agent loop.
        }
    }
}
