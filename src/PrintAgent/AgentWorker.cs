/*
 * Runs a background loop that reloads settings each pass, polls the portal for a job, prints it on
 * an STA thread and reports the outcome back to the portal. Progress is raised through
 * StatusChanged as text plus an online flag. The error text of a failed pass is kept in lastError
 * and sent with the next poll. Start is ignored while a loop is running and not stopped. Stop and
 * Dispose cancel the loop without waiting for it to finish.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Lorvimex.PrintAgent;

/// <summary>
/// Loop do agente. Faz polling no portal e imprime os trabalhos de patrimônio e defeito
/// na impressora de cada tipo.
/// </summary>
public sealed class AgentWorker : IDisposable
{
    /// <summary>
    /// Called at the start of every pass, so settings edited while the agent runs take effect on
    /// the next poll.
    /// </summary>
    private readonly Func<AgentSettings> _loadSettings;
    private readonly PortalClient _portal = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public event Action<string, bool>? StatusChanged;

    public AgentWorker(Func<AgentSettings> loadSettings) => _loadSettings = loadSettings;

    public void Start()
    {
        // A running loop is left alone. Once the loop has ended or been stopped, Start creates a new
        // token source and a new loop; a stopped loop still finishing ends on its own token.
        if (_loop is { IsCompleted: false } && _cts is { IsCancellationRequested: false }) return;
        _cts = new CancellationTokenSource();
        _loop = RunAsync(_cts.Token);
    }

    public void Stop() => _cts?.Cancel();

    private async Task RunAsync(CancellationToken ct)
    {
        // Makes Start return at once instead of running the first pass synchronously on the
        // caller's thread.
        await Task.Yield();
        string? lastError = null;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var settings = _loadSettings();
                // Waits idle until the agent is enabled and signed in, with at least one printer
                // named. For example, a defect printer set with no asset printer still passes.
                if (!settings.AgentEnabled || string.IsNullOrWhiteSpace(settings.SessionToken) ||
                    (string.IsNullOrWhiteSpace(settings.AssetPrinterName) && string.IsNullOrWhiteSpace(settings.PrinterName)))
                {
                    StatusChanged?.Invoke("Entre com usuário e senha e configure ao menos uma impressora", false);
                    await Task.Delay(3000, ct);
                    continue;
                }

                var printers = PrinterEngine.GetInstalledPrinters();
                var result = await _portal.PollAsync(settings, printers, lastError, ct);
                // The poll that carried the previous error succeeded, so that error is not sent
                // again.
                lastError = null;

                if (result.Job == null)
                {
                    StatusChanged?.Invoke($"Online · patrimônio: {settings.AssetPrinterName} · caixa: {settings.PrinterName}", true);
                    await Task.Delay(3000, ct);
                    continue;
                }

                StatusChanged?.Invoke($"Imprimindo #{result.Job.Id} · {result.Job.Label.EquipmentId}", true);

                try
                {
                    // The success report runs only after Print has returned without throwing.
                    await PrintOnStaAsync(settings, result.Job);
                    await _portal.ReportAsync(settings, result.Job.Id, true, null, ct);
                    StatusChanged?.Invoke($"Concluído #{result.Job.Id}", true);
                }
                catch (Exception printEx)
                {
                    // Kept so the next poll also carries this print error to the portal.
                    lastError = printEx.Message;
                    AgentLog.Write($"Falha ao imprimir o trabalho #{result.Job.Id}.", printEx);
                    await _portal.ReportAsync(settings, result.Job.Id, false, printEx.Message, ct);
                    StatusChanged?.Invoke("Falha: " + printEx.Message, false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Logs only when the message changes, so a portal that stays unreachable writes
                // one entry rather than one every five seconds. The status is still raised on
                // every failure.
                var firstFailure = !string.Equals(lastError, ex.Message, StringComparison.Ordinal);
                lastError = ex.Message;
                if (firstFailure) AgentLog.Write("Falha na comunicação do agente.", ex);
                StatusChanged?.Invoke("Offline: " + ex.Message, false);
                // This catch sits outside the try, so cancellation during the delay is handled
                // here and ends the loop.
                try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    private static async Task PrintOnStaAsync(AgentSettings settings, AgentPrintJob job)
    {
        // With a WPF application running, Print runs on its dispatcher thread, and awaiting
        // InvokeAsync surfaces any exception from Print.
        var dispatcher = Application.Current?.Dispatcher;

        if (dispatcher != null)
        {
            await dispatcher.InvokeAsync(() => PrinterEngine.Print(settings, job));
            return;
        }

        // Without a dispatcher, a dedicated background STA thread runs Print.
        // RunContinuationsAsynchronously keeps the awaiting loop from resuming on that thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                PrinterEngine.Print(settings, job);
                completion.SetResult();
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "LORVIMEX QuickTest · Impressão"
        };

        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        await completion.Task;
    }

    public void Dispose()
    {
        Stop();
        // The loop task is not awaited before the token source is disposed. Dropping it makes a
        // second Dispose, as Mono's Application.Exit gives a closed form, a no-op.
        _cts?.Dispose();
        _cts = null;
    }
}
