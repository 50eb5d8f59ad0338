using System.Runtime.InteropServices;
using RALLAVIO.Protocol;
using Vortice.DXGI;

namespace RALLAVIO.Core.Capture;

/// <summary>
/// One monitor attached to the desktop. Rect is in virtual-screen pixels; Scale is the effective
/// DPI over 96; Monitor is the HMONITOR that capture uses to find it.
/// </summary>
public sealed record DisplayInfo(int Index, string Name, RectPx Rect, bool Primary, double Scale, bool Hdr, nint Monitor);

public static class DisplayGeometry
{
    const int MdtEffectiveDpi = 0;

    [DllImport("shcore.dll", ExactSpelling = true)]
    static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    /// <summary>
    /// The monitors attached to the desktop, primary first, then by device name, so an index names
    /// the same monitor on every call while the layout is unchanged.
    /// </summary>
    public static IReadOnlyList<DisplayInfo> All()
    {
        var found = new List<(string Name, RectPx Rect, bool Primary, double Scale, bool Hdr, nint Monitor)>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Enumeration ends at DXGI_ERROR_NOT_FOUND; any other failure is raised.
        for (uint a = 0; Found(factory.EnumAdapters1(a, out IDXGIAdapter1 adapter)); a++)
        {
            using (adapter)
            {
                for (uint o = 0; Found(adapter.EnumOutputs(o, out IDXGIOutput output)); o++)
                {
                    using (output)
                    {
                        var desc = output.Description;
                        if (!desc.AttachedToDesktop) continue;
                        var bounds = desc.DesktopCoordinates;
                        var rect = new RectPx(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top);
                        // Windows places the primary monitor's top-left corner at the virtual-screen origin.
                        found.Add((desc.DeviceName, rect, rect.X == 0 && rect.Y == 0, ScaleOf(desc.Monitor), IsHdr(output), desc.Monitor));
                    }
                }
            }
        }
        // A monitor reached through two adapters is listed once.
        return found.DistinctBy(item => item.Monitor)
            .OrderByDescending(item => item.Primary)
            .ThenBy(item => item.Name.Length).ThenBy(item => item.Name, StringComparer.Ordinal)
            .Select((item, index) => new DisplayInfo(index, item.Name, item.Rect, item.Primary, item.Scale, item.Hdr, item.Monitor))
            .ToArray();
    }

    static bool Found(SharpGen.Runtime.Result result)
    {
        if (result == ResultCode.NotFound) return false;
        result.CheckError();
        return true;
    }

    static double ScaleOf(nint monitor)
    {
        Marshal.ThrowExceptionForHR(GetDpiForMonitor(monitor, MdtEffectiveDpi, out uint dpiX, out _));
        return dpiX / 96.0;
    }

    /// <summary>
    /// HDR is on when the output runs in the BT.2020 PQ (ST 2084) colour space; outputs older than
    /// IDXGIOutput6 cannot report it and count as SDR.
    /// </summary>
    static bool IsHdr(IDXGIOutput output)
    {
        using var output6 = output.QueryInterfaceOrNull<IDXGIOutput6>();
        return output6 is not null && output6.Description1.ColorSpace == ColorSpaceType.RgbFullG2084NoneP2020;
    }
}
