/*
 * Waits 3 s, then scans the foreground window's UI tree six times, 750 ms apart, and writes one
 * JSON line per attempt to standard output, with the prompt on standard error. A failed scan
 * writes an error line instead. The return value is 1 when no scan succeeded and 0 otherwise.
 */
using System.Diagnostics;
using System.Text.Json;
using RALLAVIO.Core.Semantics;

namespace RALLAVIO.SessionHost;

internal static class WindowsSceneProbe
{
    public static async Task<int> RunAsync()
    {
        Console.Error.WriteLine("Switch to the target window within 3 seconds. Recording 6 foreground scans; no input is sent.");
        await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        using var scanner = new FlaUiaSceneSource(new ElementResolver());
        var observed = 0;
        for (var sequence = 1; sequence <= 6; sequence++)
        {
            // Without a foreground window that attempt writes nothing but still waits.
            if (WindowTracker.TryGetForeground(out var window))
            {
                // elapsedMs is read before the element counting, so it covers mainly the scan.
                var timer = Stopwatch.StartNew();
                try
                {
                    // Each scan is limited to 350 ms and a depth of 64, and the loop index is passed
                    // as the scan's sequence number.
                    var elements = scanner.Scan(window.Handle, sequence, TimeSpan.FromMilliseconds(350), 64);
                    // interactive counts elements that have any action or a control role.
                    Console.WriteLine(JsonSerializer.Serialize(new {
                        sequence,
                        process = window.Process,
                        title = window.Title,
                        elapsedMs = timer.ElapsedMilliseconds,
                        diagnostics = scanner.LastTraversal,
                        interactive = elements.Count(item => item.Actions.Count > 0 || SceneElementPolicy.IsControl(item.Role)),
                        elements,
                    }));
                    observed++;
                }
                catch (Exception error)
                {
                    // Error lines carry no elements, and a failed scan does not count toward the
                    // exit code.
                    Console.WriteLine(JsonSerializer.Serialize(new {
                        sequence,
                        process = window.Process,
                        error = error.GetType().Name,
                        message = error.Message,
                    }));
                }
            }
            await Task.Delay(TimeSpan.FromMilliseconds(750)).ConfigureAwait(false);
        }
        return observed == 0 ? 1 : 0;
    }
}
