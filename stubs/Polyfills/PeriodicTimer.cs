// Stand-in for System.Threading.PeriodicTimer, which .NET Framework 4.8 lacks: the members the
// guard's apply loop calls, a tick every period until cancelled or disposed.
namespace System.Threading;

internal sealed class PeriodicTimer : IDisposable
{
    private readonly TimeSpan _period;
    private readonly CancellationTokenSource _disposed = new();

    public PeriodicTimer(TimeSpan period)
    {
        _period = period;
    }

    /// <summary>
    /// True after each period; false once the timer is disposed. Cancellation throws, as on .NET.
    /// </summary>
    public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
        try
        {
            await Task.Delay(_period, linked.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _disposed.Cancel();
    }
}
