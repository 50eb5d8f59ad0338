namespace RALLAVIO.Core.Transport;

/// <summary>
/// Pure pause/resume state machine for a reliable file channel. The senders
/// own DataChannel.BufferedAmount; this object only pauses writes between
/// the high and low watermarks.
/// </summary>
public sealed class FileBackpressure
{
    private readonly int _high;
    private readonly int _low;
    private readonly SemaphoreSlim _resumed = new(0, 1);
    private int _paused;

    public FileBackpressure(int highWatermarkBytes = 4 * 1024 * 1024, int lowWatermarkBytes = 1024 * 1024)
    {
        _high = highWatermarkBytes;
        _low = lowWatermarkBytes;
    }

    /// <summary>
    /// Pauses at or above the high watermark and resumes only at or below the low one. In between
    /// the state is left as it is, which stops a buffer near one limit from flapping.
    /// </summary>
    public void Update(long bufferedAmount)
    {
        if (bufferedAmount >= _high)
        {
            // A release left by a resume that no writer waited for is taken back, so the new pause
            // holds.
            if (Interlocked.Exchange(ref _paused, 1) == 0) _resumed.Wait(0);
            return;
        }
        // Release runs only on the 1-to-0 transition and while the count is zero, so the semaphore
        // never goes past its maximum of 1.
        if (bufferedAmount <= _low && Interlocked.Exchange(ref _paused, 0) == 1 &&
            _resumed.CurrentCount == 0)
            _resumed.Release();
    }

    public async ValueTask WaitAsync(CancellationToken cancellationToken)
    {
        // Not paused means returning at once without touching the semaphore. A waiter that was
        // already inside takes the single release, so other waiters stay blocked until a later
        // resume.
        if (Volatile.Read(ref _paused) == 0) return;
        await _resumed.WaitAsync(cancellationToken).ConfigureAwait(false);
    }
}
