using System.Diagnostics.CodeAnalysis;

namespace RALLAVIO.Core.Semantics;

/// <summary>
/// Maps scene element identifiers back to the live elements they were scanned from, so a client
/// can act on an element it saw. Scans register and activations resolve from different threads.
/// </summary>
public sealed class ElementResolver {
    /// <summary>
    /// Five seconds covers a client seeing a scene and tapping an element (network round trips
    /// included) across several scans, each of which registers its elements again; beyond that the
    /// control may have moved, closed or changed, so an old handle should not be acted on.
    /// </summary>
    public static readonly TimeSpan ElementLifetime = TimeSpan.FromSeconds(5);

    private readonly TimeProvider _time;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();
    private long _lastSweptSequence = long.MinValue;

    public ElementResolver(TimeProvider? timeProvider = null) {
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Makes <paramref name="id"/> resolve to <paramref name="handle"/> for <paramref name="lifetime"/>,
    /// replacing any earlier registration of the same id.
    /// </summary>
    public void Register(string id, IResolvedElement handle, long sceneSequence, TimeSpan lifetime) {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(handle);
        var now = _time.GetUtcNow();
        lock (_gate) {
            // The first registration of each scene sweeps out expired entries, so identifiers that
            // no later scan repeats do not pile up.
            if (sceneSequence != _lastSweptSequence) {
                _lastSweptSequence = sceneSequence;
                foreach (var stale in _entries.Where(item => item.Value.ExpiresAt <= now).Select(item => item.Key).ToArray()) _entries.Remove(stale);
            }
            _entries[id] = new Entry(handle, now + lifetime);
        }
    }

    /// <summary>
    /// Finds the element registered under <paramref name="id"/> while its lifetime lasts; an
    /// expired entry is dropped and not found.
    /// </summary>
    public bool TryResolve(string id, [MaybeNullWhen(false)] out IResolvedElement handle) {
        var now = _time.GetUtcNow();
        lock (_gate) {
            if (_entries.TryGetValue(id, out var entry)) {
                if (entry.ExpiresAt > now) {
                    handle = entry.Handle;
                    return true;
                }
                _entries.Remove(id);
            }
        }
        handle = null;
        return false;
    }

    private readonly record struct Entry(IResolvedElement Handle, DateTimeOffset ExpiresAt);
}
