/*
 * Decides for each captured frame whether to send it, throttling to the active rate while the
 * screen has changed recently and to the idle rate otherwise.
 */
namespace RALLAVIO.Core.Capture;

public sealed class FrameRateGovernor
{
    readonly TimeSpan _activeInterval, _idleInterval;
    DateTimeOffset _lastSent, _lastDirty;
    public FrameRateGovernor(int activeFps = 60, int idleFps = 3)
    {
        _activeInterval = TimeSpan.FromSeconds(1d / activeFps);
        _idleInterval = TimeSpan.FromSeconds(1d / idleFps);
        _lastSent = DateTimeOffset.MinValue;
        _lastDirty = DateTimeOffset.MinValue;
    }
    public bool ShouldSend(CapturedFrame frame)
    {
        if (frame.DirtyRegions.Count > 0) _lastDirty = frame.CapturedAt;
        // With the defaults, 60 fps gives about 16.7 ms and 3 fps about 333 ms. Until a dirty
        // frame arrives, _lastDirty stays at MinValue, so the idle rate applies.
        var interval = frame.CapturedAt - _lastDirty > TimeSpan.FromMilliseconds(750) ? _idleInterval : _activeInterval;
        if (frame.CapturedAt - _lastSent < interval) return false;
        // Only frames that are actually sent move the reference time.
        _lastSent = frame.CapturedAt;
        return true;
    }
}
