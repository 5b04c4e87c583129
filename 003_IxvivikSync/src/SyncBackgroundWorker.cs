/*
 * Runs SyncService.RunOnceAsync over and over on a background task, pausing for the interval
 * between passes unless TriggerNow wakes it early. Start launches the loop once, and DisposeAsync
 * cancels the shared token and waits for the loop to end.
 */
namespace Ixvivik.Sync;

public sealed class SyncBackgroundWorker : IAsyncDisposable
{
    private readonly SyncService _sync;
    private readonly TimeSpan _interval;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _wake = new(0);
    private Task? _loop;
    private volatile bool _disposed;

    public SyncBackgroundWorker(SyncService sync, TimeSpan interval)
    {
        _sync = sync;
        _interval = interval;
    }

    public void Start()
    {
        _loop ??= Task.Run(LoopAsync);
    }

    public void TriggerNow()
    {
        // Releasing only when the count is zero folds repeated triggers into one early pass.
        if (!_disposed && _wake.CurrentCount == 0) _wake.Release();
    }

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                await _sync.RunOnceAsync(_cts.Token);
                // The wait ends on timeout or on a trigger, and the loop repeats either way.
                // Cancellation throws here and ends the loop.
                await _wake.WaitAsync(_interval, _cts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        if (_loop is not null)
            try { await _loop; }
            catch (OperationCanceledException) { }
        // These are disposed only after the loop has finished, so the loop never touches them once
        // they are disposed.
        _cts.Dispose();
        _wake.Dispose();
    }
}
