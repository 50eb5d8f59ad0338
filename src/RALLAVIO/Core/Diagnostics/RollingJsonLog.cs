/*
 * Appends one JSON object per line to a per-component file inside a directory, dropping properties
 * whose keys look sensitive. Before each write, a file that has reached the size limit is shifted
 * into numbered backups and a fresh file begins. A semaphore serializes writing and rotation
 * within one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RALLAVIO.Core.Diagnostics;

public sealed class RollingJsonLog
{
    private readonly string _directory;
    private readonly string _component;
    private readonly long _maximumBytes;
    private readonly int _retainedFiles;
    /// <summary>
    /// Capacity one lets only one write or rotation run at a time, but only for this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RollingJsonLog(string directory, string component, long maximumBytes = 5 * 1024 * 1024, int retainedFiles = 5)
    {
        _directory = directory;
        _component = component;
        _maximumBytes = maximumBytes;
        _retainedFiles = retainedFiles;
    }

    public async ValueTask WriteAsync(string level, string eventName, IReadOnlyDictionary<string, object?>? properties, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_directory);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string path = Path.Combine(_directory, $"{_component}.jsonl");
            // The size is checked before appending, so the file can exceed the limit by up to one
            // record.
            if (File.Exists(path) && new FileInfo(path).Length >= _maximumBytes) Rotate(path);
            // Null properties become an empty dictionary, so the record always carries a
            // properties object.
            var sanitized = properties?
                .Where(pair => !Sensitive(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)
                ?? [];
            var record = new
            {
                timestamp = DateTimeOffset.UtcNow,
                level,
                component = _component,
                eventName,
                properties = sanitized
            };
            string line = JsonSerializer.Serialize(record) + Environment.NewLine;
            await File.AppendAllTextAsync(path, line, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private void Rotate(string path)
    {
        // With five retained files, .5 is deleted, then .4→.5 down to .1→.2, then the live
        // file→.1. Descending order moves each backup before its slot is reused.
        string oldest = path + "." + _retainedFiles;
        if (File.Exists(oldest)) File.Delete(oldest);
        for (int index = _retainedFiles - 1; index >= 1; index--)
        {
            string source = path + "." + index;
            string target = path + "." + (index + 1);
            if (File.Exists(source)) File.Move(source, target, true);
        }
        File.Move(path, path + ".1", true);
    }

    /// <summary>
    /// This is a case-insensitive substring match, so keys such as "FrameCount" or "AccessToken"
    /// are dropped too.
    /// </summary>
    private static bool Sensitive(string key) =>
        key.Contains("text", System.StringComparison.OrdinalIgnoreCase) ||
        key.Contains("clipboard", System.StringComparison.OrdinalIgnoreCase) ||
        key.Contains("password", System.StringComparison.OrdinalIgnoreCase) ||
        key.Contains("token", System.StringComparison.OrdinalIgnoreCase) ||
        key.Contains("frame", System.StringComparison.OrdinalIgnoreCase) ||
        key.Contains("payload", System.StringComparison.OrdinalIgnoreCase);
}
