using System.Runtime.InteropServices;

namespace RALLAVIO.Core.Media;

/// <summary>
/// The COM ICodecAPI interface (strmif.h) an encoder MFT exposes, declared in vtable order up to
/// SetValue, the last method CodecApi calls. Methods return their HRESULT instead of throwing, so
/// an encoder that ignores an option is an ordinary outcome; VARIANT arguments marshal as objects.
/// </summary>
[ComImport]
[Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecApiNative
{
    [PreserveSig]
    int IsSupported(in Guid api);

    [PreserveSig]
    int IsModifiable(in Guid api);

    [PreserveSig]
    int GetParameterRange(in Guid api, [MarshalAs(UnmanagedType.Struct)] out object valueMin,
        [MarshalAs(UnmanagedType.Struct)] out object valueMax, [MarshalAs(UnmanagedType.Struct)] out object steppingDelta);

    /// <summary>Values points to an array of VARIANTs the caller frees with CoTaskMemFree.</summary>
    [PreserveSig]
    int GetParameterValues(in Guid api, out nint values, out uint valuesCount);

    [PreserveSig]
    int GetDefaultValue(in Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);

    [PreserveSig]
    int GetValue(in Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);

    [PreserveSig]
    int SetValue(in Guid api, [MarshalAs(UnmanagedType.Struct)] in object value);
}
