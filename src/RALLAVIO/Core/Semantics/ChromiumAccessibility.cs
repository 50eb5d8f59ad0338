using System.Runtime.InteropServices;

namespace RALLAVIO.Core.Semantics;

/// <summary>
/// Chromium builds its accessibility tree only once a client asks for it, so a UI Automation scan
/// of a Chromium window sees little more than the frame until its render widgets are asked.
/// </summary>
public sealed class ChromiumAccessibility {
    private const uint WmGetObject = 0x003D;
    private const int ObjidClient = -4;
    private const uint SmtoAbortIfHung = 0x0002;
    // A render widget answers at once when healthy; a hung one must not hold up the scan.
    private const uint RequestTimeoutMilliseconds = 100;
    private const string RenderWidgetClass = "Chrome_RenderWidgetHostHWND";

    private readonly HashSet<nint> _enabled = [];
    private readonly Lock _gate = new();

    /// <summary>
    /// Sends WM_GETOBJECT (OBJID_CLIENT) to every Chrome_RenderWidgetHostHWND below
    /// <paramref name="windowHandle"/>. A window is remembered once a render widget was asked, so
    /// later scans skip it; a window without one yet (not Chromium, or still loading) is checked
    /// again on the next scan.
    /// </summary>
    public void Enable(nint windowHandle) {
        lock (_gate) {
            if (_enabled.Contains(windowHandle)) return;
        }
        var asked = 0;
        EnumChildWindows(windowHandle, (child, _) => {
            if (WindowTracker.ClassNameOf(child) == RenderWidgetClass) {
                SendMessageTimeout(child, WmGetObject, 0, ObjidClient, SmtoAbortIfHung, RequestTimeoutMilliseconds, out _);
                asked++;
            }
            return true;
        }, 0);
        if (asked == 0) return;
        lock (_gate) {
            // Closed windows are forgotten, so the set stays small and a reused handle is asked again.
            _enabled.RemoveWhere(handle => !IsWindow(handle));
            _enabled.Add(windowHandle);
        }
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    // EnumChildWindows walks all descendants, not only direct children.
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SendMessageTimeout(nint window, uint message, nint wParam, nint lParam, uint flags, uint timeoutMilliseconds, out nint result);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint window);
}
