// Stand-in for Vortice.MediaFoundation (bindings for Windows Media Foundation), which is not served
// here. Only the functions, constants and interface members that MediaFoundationH264EncoderBackend
// and CodecApi use. MFStartup and MFShutdown call mfplat.dll; where it cannot be loaded they answer
// with the loader's failure as a failed Result, so the backend stops with its own error there.
// Nothing past a failed startup is reachable, and every other member throws
// PlatformNotSupportedException instead of pretending to work.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    // MF_VERSION: MF_SDK_VERSION (0x0002) in the high word, MF_API_VERSION (0x0070) in the low word.
    private const uint MfVersion = 0x0002_0070;
    /// <summary>
    /// MFStartup below always passes this flag and ignores its useLightVersion argument, whereas
    /// Vortice passes the lite startup flag when that argument is true.
    /// </summary>
    private const uint MfStartupFull = 0;

    [DllImport("mfplat.dll", EntryPoint = "MFStartup", ExactSpelling = true)]
    private static extern int NativeStartup(uint version, uint flags);

    [DllImport("mfplat.dll", EntryPoint = "MFShutdown", ExactSpelling = true)]
    private static extern int NativeShutdown();

    /// <summary>
    /// The full startup, the one the backend asks for.
    /// </summary>
    public static Result MFStartup(bool useLightVersion = false) => CallPlatform(() => NativeStartup(MfVersion, MfStartupFull));

    public static Result MFShutdown() => CallPlatform(NativeShutdown);

    // A missing Media Foundation library becomes a failed Result carrying the loader's HRESULT.
    private static Result CallPlatform(Func<int> call)
    {
        // Vortice lets a DllNotFoundException or EntryPointNotFoundException escape to its caller;
        // here the exception's HResult is wrapped in a Result instead, so on a machine without
        // mfplat.dll MFStartup and MFShutdown report failure rather than throw.
        try { return new Result(call()); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return new Result(ex.HResult); }
    }

    /// <summary>
    /// In Vortice each of these factories calls the Media Foundation function of the same name and
    /// returns a wrapped COM object or its HRESULT; here each throws before any native call,
    /// whatever its arguments, and the interface members below do the same.
    /// </summary>
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw Unbound();
    public static IMFActivateCollection MFTEnumEx(Guid guidCategory, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType) => throw Unbound();
    public static IMFMediaType MFCreateMediaType() => throw Unbound();
    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid guidKey, uint width, uint height) => throw Unbound();
    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid guidKey, uint numerator, uint denominator) => throw Unbound();
    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, IUnknown surface, uint subresourceIndex, RawBool bottomUpWhenLinear) => throw Unbound();
    public static IMFSample MFCreateSample() => throw Unbound();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unbound();

    internal static PlatformNotSupportedException Unbound() =>
        new("Media Foundation is not available: this stand-in binds only MFStartup and MFShutdown.");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class TransformAttributeKeys
{
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid SampleSize = new("dad3ab78-1990-408b-bce2-eba673dacc10");
    public static readonly Guid FixedSizeSamples = new("b8ebefaf-b718-4e04-b0a9-116775e3321b");
    public static readonly Guid AllSamplesIndependent = new("c9173739-5e56-461c-b713-46fb995cb95f");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid Compressed = new("3afd0cee-18f2-4ba5-a110-8bea502e1f92");
}

/// <summary>MFT_MESSAGE_TYPE values the backend sends.</summary>
public enum TMessageType
{
    MessageSetD3DManager = 0x00000002,
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndStreaming = 0x10000001,
    MessageNotifyEndOfStream = 0x10000002,
    MessageNotifyStartOfStream = 0x10000003,
}

[Flags]
public enum OutputStreamInfoFlags { OutputStreamProvidesSamples = 0x100 }

[Flags]
public enum ProcessOutputFlags { None = 0 }

/// <summary>Only the type: the backend discards the status ProcessOutput reports.</summary>
public enum ProcessOutputStatus { }

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public IMFCollection? Events;
}

public class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    public string GetString(Guid guidKey) => throw MediaFactory.Unbound();
    public Result Set(Guid guidKey, Guid value) => throw MediaFactory.Unbound();
    public Result Set(Guid guidKey, uint value) => throw MediaFactory.Unbound();
    public Result Set(Guid guidKey, bool value) => throw MediaFactory.Unbound();
}

public class IMFActivate(nint nativePtr) : IMFAttributes(nativePtr)
{
    public Result ActivateObject<T>(out T? @object) where T : ComObject => throw MediaFactory.Unbound();
}

/// <summary>The activation objects MFTEnumEx returns; disposing the collection releases them all.</summary>
public class IMFActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private IMFActivateCollection() { }
    public IEnumerator<IMFActivate> GetEnumerator() => throw MediaFactory.Unbound();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() => throw MediaFactory.Unbound();
}

public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

public class IMFCollection(nint nativePtr) : ComObject(nativePtr);

public class IMFSample(nint nativePtr) : IMFAttributes(nativePtr)
{
    public long SampleTime { get => throw MediaFactory.Unbound(); set => throw MediaFactory.Unbound(); }
    public long SampleDuration { get => throw MediaFactory.Unbound(); set => throw MediaFactory.Unbound(); }
    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.Unbound();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw MediaFactory.Unbound();
}

public class IMFMediaBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public int CurrentLength { get => throw MediaFactory.Unbound(); set => throw MediaFactory.Unbound(); }
    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw MediaFactory.Unbound();
    public void Unlock() => throw MediaFactory.Unbound();
}

public class IMFDXGIDeviceManager(nint nativePtr) : ComObject(nativePtr)
{
    public Result ResetDevice(ComObject direct3D11Device) => throw MediaFactory.Unbound();
}

public class IMFTransform(nint nativePtr) : ComObject(nativePtr)
{
    public void ProcessMessage(TMessageType message, nuint param) => throw MediaFactory.Unbound();
    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) => throw MediaFactory.Unbound();
    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) => throw MediaFactory.Unbound();
    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw MediaFactory.Unbound();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId) => throw MediaFactory.Unbound();
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out ProcessOutputStatus status) => throw MediaFactory.Unbound();
}
