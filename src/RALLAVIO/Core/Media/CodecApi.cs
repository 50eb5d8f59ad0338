/*
 * Wraps an optional encoder-configuration COM interface taken from a Media Foundation transform,
 * so callers can set encoder properties named by the static keys. TryCreate yields null when the
 * transform lacks that interface.
 */
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace RALLAVIO.Core.Media;

internal sealed class CodecApi : IDisposable
{
    internal static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    internal static readonly Guid ForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");
    internal static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    internal static readonly Guid BPictureCount = new("8d390aac-dc5c-4200-b57f-814d04b8db29");
    private static readonly Guid InterfaceId = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    private readonly ICodecApiNative _native;

    private CodecApi(ICodecApiNative native) => _native = native;

    public static CodecApi? TryCreate(IMFTransform transform)
    {
        // A negative HRESULT means the transform does not expose the interface.
        if (Marshal.QueryInterface(transform.NativePointer, in InterfaceId, out nint pointer) < 0)
        {
            return null;
        }

        try
        {
            return new CodecApi((ICodecApiNative)Marshal.GetObjectForIUnknown(pointer));
        }
        finally
        {
            // Balances the reference QueryInterface added; the runtime wrapper holds its own.
            Marshal.Release(pointer);
        }
    }

    /// <summary>
    /// SetValue is attempted only when IsSupported succeeds for the key.
    /// </summary>
    public bool TrySet(Guid key, object value) => _native.IsSupported(key) >= 0 && _native.SetValue(key, value) >= 0;

    public void Dispose()
    {
        if (Marshal.IsComObject(_native))
        {
            Marshal.ReleaseComObject(_native);
        }
    }
}
