/*
 * Watches a directory for .yaml changes and runs a reload callback once events stop for 250 ms.
 * Every create, change, delete or rename restarts a one-shot timer, so a burst of writes triggers
 * one reload on a timer thread. Exceptions from the callback go to the optional handler so they do
 * not escape the timer.
 */
namespace RALLAVIO.Core.Profiles;

public sealed class ProfileHotReload : IDisposable
{
    private readonly FileSystemWatcher _watcher; private readonly Timer _debounce; private readonly Action _reload;
    private readonly Action<Exception>? _onReloadFailed;
    public ProfileHotReload(string directory, Action reload, Action<Exception>? onReloadFailed = null)
    {
        // The watcher needs an existing directory, so it is created first.
        Directory.CreateDirectory(directory); _reload = reload;
        _onReloadFailed = onReloadFailed;
        // Starts disarmed and fires only when an event arms it.
        _debounce = new Timer(_ => SafeReload(), null, Timeout.Infinite, Timeout.Infinite);
        _watcher = new FileSystemWatcher(directory, "*.yaml") {NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime };
        _watcher.Changed += Changed; _watcher.Created += Changed; _watcher.Deleted += Changed; _watcher.Renamed += Renamed; _watcher.EnableRaisingEvents = true;
    }
    private void SafeReload()
    {
        try
        {
            _reload();
        }
        catch (Exception exception)
        {
            _onReloadFailed?.Invoke(exception);
        }
    }
    /// <summary>
    /// Passing an infinite period makes each firing one-shot.
    /// </summary>
    private void Changed(object sender, FileSystemEventArgs args) => _debounce.Change(TimeSpan.FromMilliseconds(250), Timeout.InfiniteTimeSpan);
    private void Renamed(object sender, RenamedEventArgs args) => _debounce.Change(TimeSpan.FromMilliseconds(250), Timeout.InfiniteTimeSpan);
    public void Dispose() { _watcher.Dispose(); _debounce.Dispose(); }
}
