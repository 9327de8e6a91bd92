/*
 * Runs a CPU stress load with one busy worker per logical processor until it is stopped. Start
 * launches a background task that spawns the workers, all sharing one cancellation token. Stop
 * cancels that token and marks the run completed. The background task clears the running flag once
 * every worker has ended, and all flags are read and written under one lock.
 */
namespace Lorvimex.EquipmentTest.WinPE;

internal sealed class CpuStressRunner : IDisposable
{
    private readonly object _gate = new();
    private CancellationTokenSource? _cancellation;
    private bool _running;
    private bool _completed;

    public bool Running { get { lock (_gate) return _running; } }
    public bool Completed { get { lock (_gate) return _completed; } }

    public void Start()
    {
        lock (_gate)
        {
            // A Start while already running does nothing; otherwise the previous token source is
            // disposed and replaced, so each run gets its own token.
            if (_running) return;
            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();
            _running = true;
            _completed = false;
            var cancellation = _cancellation;
            var token = cancellation.Token;
            _ = Task.Run(async () =>
            {
                // At least one worker is started even if the processor count reports less.
                var workers = Enumerable.Range(0, Math.Max(1, Environment.ProcessorCount))
                    .Select(_ => Task.Run(() => Burn(token), token))
                    .ToArray();
                try
                {
                    try { await Task.WhenAll(workers); } catch (OperationCanceledException) { }
                }
                finally
                {
                    // Only this run's own token and flag: a Stop followed quickly by Start has
                    // already handed both to the next run.
                    try { cancellation.Cancel(); } catch { }
                    try { await Task.WhenAll(workers); } catch { }
                    lock (_gate) if (_cancellation == cancellation) _running = false;
                }
            });
        }
    }

    /// <summary>
    /// Busy square-root loop. The token is checked once per 100000 iterations, so cancellation
    /// takes effect after the current batch finishes.
    /// </summary>
    private static void Burn(CancellationToken token)
    {
        double value = 0.123456789;
        while (!token.IsCancellationRequested)
        {
            for (var index = 0; index < 100000; index++) value = Math.Sqrt(value * value + index + 1);
            if (double.IsNaN(value)) value = 0.123456789;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            try { _cancellation?.Cancel(); } catch { }
            // Completed becomes true only if a run was in progress when Stop was called.
            if (_running) _completed = true;
            _running = false;
        }
    }

    public void Dispose()
    {
        Stop();
        lock (_gate) { _cancellation?.Dispose(); _cancellation = null; }
    }
}
