/*
 * Encodes captured video frames to H.264 through a Media Foundation encoder transform.
 * ConfigureAsync starts Media Foundation and tries a hardware encoder first, then a software one.
 * For the chosen transform it sets the NV12 input type, the H.264 output type and the codec
 * properties. EncodeAsync turns each frame into an NV12 sample, either on the GPU through
 * GpuNv12Converter or by CPU readback through BgraToNv12. It feeds that one sample in and pulls at
 * most one encoded output. A single semaphore serializes configuration, encoding, bitrate changes
 * and disposal, and ConfigureAsync must succeed before EncodeAsync or SetBitrateAsync can be used.
 */
using System.Runtime.InteropServices;
using RALLAVIO.Core.Capture;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using static Vortice.MediaFoundation.MediaFactory;

namespace RALLAVIO.Core.Media;

/// <summary>
/// Media Foundation H.264 MFT backend. Hardware H.264 is preferred; the
/// software MFT is used when hardware is unavailable or cannot be configured. The
/// backend owns Media Foundation startup/shutdown, the optional DXGI manager and the
/// transforms it creates.
/// </summary>
public sealed class MediaFoundationH264EncoderBackend : IMediaFoundationEncoderBackend, IAsyncDisposable
{
	/// <summary>
	/// Enumeration flags for MFTEnumEx; ActivateEncoder combines either the hardware flag or the
	/// sync flag with the sort-and-filter flag.
	/// </summary>
	private const uint MftEnumFlagSync = 0x00000001;
	private const uint MftEnumFlagHardware = 0x00000004;
	private const uint MftEnumFlagSortAndFilter = 0x00000040;
	// MF_E_TRANSFORM_NEED_MORE_INPUT
	private const int MfTransformNeedMoreInput = unchecked((int)0xc00d6d72);
	/// <summary>
	/// Null when built with the parameterless constructor. TryConfigure then never attaches a DXGI
	/// manager, so even a hardware transform receives system-memory samples.
	/// </summary>
	private readonly D3D11DeviceResources? _graphics;
	private IMFTransform? _transform;
	private IMFDXGIDeviceManager? _dxgiManager;
	/// <summary>
	/// Created only when a hardware transform is configured over _graphics; its presence selects
	/// the GPU path in CreateInputSample.
	/// </summary>
	private GpuNv12Converter? _gpuConverter;
	/// <summary>
	/// Admits one caller at a time to ConfigureAsync, EncodeAsync, SetBitrateAsync and
	/// DisposeAsync, because the transform and its helpers are replaced or used without further
	/// locking.
	/// </summary>
	private readonly SemaphoreSlim _encodeGate = new(1, 1);
	private VideoEncoderSettings? _settings;
	/// <summary>
	/// Set to true as soon as a hardware transform is activated, before TryConfigure runs, because
	/// TryConfigure reads it to decide whether to attach the DXGI manager.
	/// </summary>
	private bool _hardware;
	/// <summary>
	/// Tracks whether MFStartup succeeded, so ResetTransform calls MFShutdown exactly once per
	/// successful startup.
	/// </summary>
	private bool _mediaFoundationStarted;
	private int _bitrateKbps;
	private string _transformName = "Media Foundation H.264 (unconfigured)";

	/// <summary>Creates a software/configuration-only backend.</summary>
	public MediaFoundationH264EncoderBackend() { }

	/// <summary>Creates a D3D11/hardware-capable backend over the given device.</summary>
	public MediaFoundationH264EncoderBackend(D3D11DeviceResources graphics) =>
		_graphics = graphics ?? throw new ArgumentNullException(nameof(graphics));

	/// <inheritdoc />
	public string TransformName => _transformName;

	/// <inheritdoc />
	public bool IsHardwareAccelerated => _hardware;
	/// <summary>
	/// Holds the one-line message from the latest TryConfigure failure; a later successful
	/// configure does not clear it.
	/// </summary>
	public string? LastConfigurationError { get; private set; }

	/// <summary>
	/// Returns true only for H.264.
	/// </summary>
	public bool Supports(VideoCodec codec) => codec == VideoCodec.H264;

	/// <inheritdoc />
	public async ValueTask ConfigureAsync(VideoEncoderSettings settings, CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		if (settings.Codec != VideoCodec.H264) throw new NotSupportedException("This backend implements H.264 only.");
		// Odd sizes are rejected because NV12 stores one chroma pair per 2x2 block of pixels, so
		// both dimensions must be even.
		if ((settings.Width & 1) != 0 || (settings.Height & 1) != 0) throw new ArgumentException("H.264 NV12 dimensions must be even.");
		await _encodeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// Tears down any earlier transform and shuts Media Foundation down before starting it
			// again, so repeated configure calls keep startup and shutdown balanced.
			ResetTransform();
			MFStartup(false).CheckError();
			_mediaFoundationStarted = true;
			var input = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.NV12 };
			var output = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };
			_transform = ActivateEncoder(input, output, hardware: true, out string? selectedName);
			_hardware = _transform is not null;
			// A hardware transform that activates but fails configuration is reported through
			// HardwareConfigurationFailed and released before the software fallback runs.
			if (_transform is not null && !TryConfigure(_transform, settings))
			{
				HardwareConfigurationFailed?.Invoke((selectedName ?? "hardware H.264 MFT") + ": " + LastConfigurationError);
				ReleaseTransformOnly(); _hardware = false;
				// The transform is already released at this point, while Media Foundation stays
				// started until the next ResetTransform.
				if (settings.HardwareRequired) throw new PlatformNotSupportedException("The hardware H.264 MFT could not be configured for synchronous encoding and hardware was required.");
				_transform = null;
			}
			if (_transform is null)
			{
				_transform = ActivateEncoder(input, output, hardware: false, out selectedName);
				// The software attempt runs with _hardware false, so TryConfigure skips the DXGI
				// manager and the GPU converter.
				if (_transform is not null && !TryConfigure(_transform, settings)) { ReleaseTransformOnly(); _transform = null; }
			}
			if (_transform is null) throw new PlatformNotSupportedException("No usable Media Foundation H.264 encoder MFT is installed. Last configuration error: " + (LastConfigurationError ?? "none") + ".");
			if (settings.HardwareRequired && !_hardware) throw new PlatformNotSupportedException("A hardware H.264 MFT was required but only software encoding is available.");
			_transformName = selectedName ?? (_hardware ? "Media Foundation hardware H.264" : "Media Foundation software H.264");
			// Settings are stored only on success; EncodeAsync relies on _settings being set
			// whenever _transform is.
			_settings = settings; _bitrateKbps = settings.BitrateKbps;
		}
		finally { _encodeGate.Release(); }
	}


	/// <summary>
	/// Raised synchronously inside ConfigureAsync while the gate is held, with the encoder name and
	/// the failure message.
	/// </summary>
	public event Action<string>? HardwareConfigurationFailed;
	private bool TryConfigure(IMFTransform transform, VideoEncoderSettings settings)
	{
		try
		{
			// The DXGI manager lets the MFT take D3D11 textures. It is attached before media types
			// are set, so the transform can negotiate types with the device known.
			if (_hardware && _graphics is not null)
			{
				_dxgiManager = MFCreateDXGIDeviceManager();
				_dxgiManager.ResetDevice(_graphics.Device).CheckError();
				transform.ProcessMessage(TMessageType.MessageSetD3DManager, (nuint)_dxgiManager.NativePointer);
				_gpuConverter = new GpuNv12Converter(_graphics);
			}
			ConfigureMediaTypes(transform, settings);
			ConfigureCodecApi(transform, settings);
			// The streaming notifications are sent only after both types and the codec properties
			// are in place.
			transform.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
			transform.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);
			return true;
		}
		catch (Exception ex) when (ex is SharpGenException or NotSupportedException or OutOfMemoryException
			or COMException or InvalidOperationException)
		{
			LastConfigurationError = ex.Message.ReplaceLineEndings(" ").Trim();
			return false;
		}
	}

	/// <summary>
	/// Releases just the per-transform objects and leaves Media Foundation started, so
	/// ConfigureAsync can try the next candidate.
	/// </summary>
	private void ReleaseTransformOnly()
	{
		_gpuConverter?.Dispose(); _gpuConverter = null;
		_dxgiManager?.Dispose(); _dxgiManager = null;
		_transform?.Dispose(); _transform = null;
	}

	/// <summary>
	/// Walks the sorted candidates and returns the first one that activates. The name comes from
	/// the returned candidate, because it is overwritten on each pass; when no candidate activates,
	/// both the transform and the name are null.
	/// </summary>
	private static IMFTransform? ActivateEncoder(RegisterTypeInfo input, RegisterTypeInfo output, bool hardware, out string? name)
	{
		uint flags = (hardware ? MftEnumFlagHardware : MftEnumFlagSync) | MftEnumFlagSortAndFilter;
		using IMFActivateCollection activates = MFTEnumEx(TransformCategoryGuids.VideoEncoder, flags, input, output);
		foreach (var activate in activates)
		{
			name = TryGetString(activate, TransformAttributeKeys.MftFriendlyNameAttribute);
			Result result = activate.ActivateObject<IMFTransform>(out var transform);
			if (result.Success && transform is not null) return transform;
		}
		name = null; return null;
	}
	private static string? TryGetString(IMFAttributes attributes, Guid key)
	{
		// A missing or unreadable friendly name yields null, and ConfigureAsync then substitutes a
		// generic name.
		try { return attributes.GetString(key); } catch (SharpGenException) { return null; }
	}

	/// <summary>
	/// The output type is set before the input type; encoder MFTs generally expect that order.
	/// </summary>
	private static void ConfigureMediaTypes(IMFTransform transform, VideoEncoderSettings settings)
	{
		using var output = CreateVideoType(VideoFormatGuids.H264, settings, compressed: true);
		// The bitrate is stored in bits per second, so 5000 kbps becomes 5,000,000.
		output.Set(MediaTypeAttributeKeys.AvgBitrate, checked((uint)settings.BitrateKbps * 1000u)).CheckError();
		output.Set(MediaTypeAttributeKeys.Mpeg2Profile, 66u).CheckError();
		transform.SetOutputType(0, output, 0);
		using var input = CreateVideoType(VideoFormatGuids.NV12, settings, compressed: false);
		// The NV12 frame size is Width*Height*3/2. For example, 1920x1080 gives 2,073,600 luma
		// bytes plus 1,036,800 chroma bytes, which is 3,110,400 in total.
		input.Set(MediaTypeAttributeKeys.SampleSize, checked((uint)(settings.Width * settings.Height * 3 / 2))).CheckError();
		input.Set(MediaTypeAttributeKeys.FixedSizeSamples, true).CheckError();
		input.Set(MediaTypeAttributeKeys.AllSamplesIndependent, true).CheckError();
		transform.SetInputType(0, input, 0);
	}

	/// <summary>
	/// Builds the attributes shared by both types: frame size, frame rate over 1, square pixels and
	/// progressive scan. Only the subtype and the compressed flag differ.
	/// </summary>
	private static IMFMediaType CreateVideoType(Guid subtype, VideoEncoderSettings settings, bool compressed)
	{
		IMFMediaType type = MFCreateMediaType();
		type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
		type.Set(MediaTypeAttributeKeys.Subtype, subtype).CheckError();
		checked(MFSetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, (uint)settings.Width, (uint)settings.Height)).CheckError();
		MFSetAttributeRatio(type, MediaTypeAttributeKeys.FrameRate, checked((uint)settings.FramesPerSecond), 1u).CheckError();
		MFSetAttributeRatio(type, MediaTypeAttributeKeys.PixelAspectRatio, 1u, 1u).CheckError();
		type.Set(MediaTypeAttributeKeys.InterlaceMode, 2u /* progressive */).CheckError();
		type.Set(MediaTypeAttributeKeys.Compressed, compressed).CheckError();
		return type;
	}

	/// <summary>
	/// These properties are optional. If the codec API interface is missing, or a TrySet fails,
	/// configuration still succeeds.
	/// </summary>
	private static void ConfigureCodecApi(IMFTransform transform, VideoEncoderSettings settings)
	{
		using var codec = CodecApi.TryCreate(transform);
		if (codec is null) return;
		_ = codec.TrySet(CodecApi.LowLatencyMode, true);
		_ = codec.TrySet(CodecApi.MeanBitRate, checked((uint)(settings.BitrateKbps * 1000)));
		_ = codec.TrySet(CodecApi.BPictureCount, 0u);
	}

	/// <inheritdoc />
	public async ValueTask<EncodedVideoFrame?> EncodeAsync(CapturedFrame frame, bool forceKeyFrame, CancellationToken cancellationToken)
	{
		await _encodeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			var transform = _transform ?? throw new InvalidOperationException("The H.264 encoder is not configured.");
			var settings = _settings!;
			using IMFSample input = CreateInputSample(frame, settings);
			// The key-frame request is set before ProcessInput, so it precedes this frame's input.
			if (forceKeyFrame)
			{
				using var codec = CodecApi.TryCreate(transform);
				_ = codec?.TrySet(CodecApi.ForceKeyFrame, 1u);
			}
			transform.ProcessInput(0, input, 0);
			// Null means the transform has buffered the input and has no output yet. The caller
			// gets null for that frame, and no frame is dropped by the transform.
			byte[]? encoded = PullOutput(transform, settings);
			if (encoded is null) return null;
			// The frame counts as a key frame when the Annex B output contains a NAL unit of type
			// 5, an IDR slice.
			bool isKeyFrame = H264AnnexB.ContainsNalType(encoded, 5);
			// The duration is 90000 divided by the frame rate, so 30 fps gives 3000 ticks.
			return new EncodedVideoFrame(frame.Sequence, frame.CapturedAt, VideoCodec.H264, encoded, checked((uint)(90000 / settings.FramesPerSecond)), isKeyFrame);
		}
		finally { _encodeGate.Release(); }
	}

	private IMFSample CreateInputSample(CapturedFrame frame, VideoEncoderSettings settings)
	{
		// The GPU path needs both a hardware transform and a converter, which exists only when a
		// device was supplied. It also requires the capture surface to be a D3D11 texture.
		if (_hardware && _gpuConverter is not null)
		{
			if (frame.NativeSurface is not D3D11VideoSurface gpu) throw new InvalidDataException("Hardware H.264 encoding requires a D3D11 capture surface.");
			using var nv12 = _gpuConverter.Convert(gpu, settings.Width, settings.Height);
			using IMFMediaBuffer buffer = MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, nv12, 0, false);
			IMFSample sample = MFCreateSample();
			sample.AddBuffer(buffer);
			SetSampleTiming(sample, frame.Sequence, settings);
			return sample;
		}
		// Frames already in NV12 are copied as they are; any other frame is read back from its
		// D3D11 surface and converted to NV12 at the configured size.
		byte[] nv12Bytes = frame.PixelFormat == PixelFormat.Nv12 && !frame.Data.IsEmpty
			? frame.Data.ToArray()
			: BgraToNv12.ReadAndConvert(frame, settings.Width, settings.Height);
		IMFMediaBuffer memoryBuffer = MFCreateMemoryBuffer(nv12Bytes.Length);
		memoryBuffer.Lock(out IntPtr destination, out _, out _);
		try
		{
			Marshal.Copy(nv12Bytes, 0, destination, nv12Bytes.Length);
			// CurrentLength must be set, or the buffer reports no valid data to the encoder.
			memoryBuffer.CurrentLength = nv12Bytes.Length;
		}
		finally { memoryBuffer.Unlock(); }
		IMFSample memorySample = MFCreateSample();
		memorySample.AddBuffer(memoryBuffer);
		// The sample keeps its own reference after AddBuffer, so the local wrapper can be released
		// here.
		memoryBuffer.Dispose();
		SetSampleTiming(memorySample, frame.Sequence, settings);
		return memorySample;
	}

	private static void SetSampleTiming(IMFSample sample, long sequence, VideoEncoderSettings settings)
	{
		// Media Foundation times are in 100-nanosecond units. At 30 fps this gives 333,333 per
		// frame, so sequence 1 starts at 0 and sequence 3 at 666,666; sequences below 1 are
		// clamped to time 0.
		long frameNanoseconds = 10_000_000L / settings.FramesPerSecond;
		sample.SampleTime = Math.Max(0, sequence - 1) * frameNanoseconds;
		sample.SampleDuration = frameNanoseconds;
	}

	private static byte[]? PullOutput(IMFTransform transform, VideoEncoderSettings settings)
	{
		OutputStreamInfo info = transform.GetOutputStreamInfo(0);
		// If the MFT allocates its own output samples, no sample is supplied. Otherwise a buffer
		// is supplied of at least info.Size, 1 MiB and Width*Height bytes; 1920x1080 yields
		// 2,073,600.
		bool providesSamples = (info.Flags & (int)OutputStreamInfoFlags.OutputStreamProvidesSamples) != 0;
		IMFSample? supplied = null;
		if (!providesSamples)
		{
			supplied = MFCreateSample();
			using IMFMediaBuffer buffer = MFCreateMemoryBuffer(Math.Max(info.Size, Math.Max(1024 * 1024, settings.Width * settings.Height)));
			supplied.AddBuffer(buffer);
		}
		var output = new OutputDataBuffer { StreamID = 0, Sample = supplied };
		Result result = transform.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);
		// The transform may attach an event collection to the output; it is released whatever the
		// result.
		output.Events?.Dispose();
		if (result.Code == MfTransformNeedMoreInput)
		{
			// When more input is needed, the supplied sample is released once, with any alias
			// detached first so it is not released twice.
			DetachAlias(output.Sample, supplied);
			supplied?.Dispose();
			return null;
		}
		// Any other failure releases the caller-supplied sample before it is thrown.
		if (result.Failure) { DetachAlias(output.Sample, supplied); supplied?.Dispose(); }
		result.CheckError();
		// A supplied sample holds the encoded data; otherwise the MFT-allocated sample in
		// output.Sample does. In either case this method disposes it.
		IMFSample sample = supplied ?? output.Sample ?? throw new InvalidOperationException("The H.264 MFT returned no sample.");
		DetachAlias(output.Sample, supplied);
		try
		{
			using IMFMediaBuffer buffer = sample.ConvertToContiguousBuffer();
			buffer.Lock(out IntPtr data, out _, out int length);
			try
			{
				byte[] encoded = new byte[length];
				Marshal.Copy(data, encoded, 0, length);
				// The bytes are copied out of the locked buffer before unlocking and are then
				// passed to H264AnnexB.Normalize.
				return H264AnnexB.Normalize(encoded);
			}
			finally { buffer.Unlock(); }
		}
		finally { sample.Dispose(); }
	}

	// Some MFT implementations can return the same managed RCW instance from multiple
	// [Out] marshalling parameters. When we both pass a preallocated sample and receive
	// that same pointer back, SharpGen releases the same raw pointer twice and later
	// aborts with SEHException. Detach any alias to its throwaway marshaled wrapper so
	// exactly one Dispose per returned COM reference is executed.
	private static void DetachAlias(IMFSample? marshaled, IMFSample? supplied)
	{
		// An alias is a separate wrapper over the same native pointer; zeroing its pointer leaves
		// the supplied wrapper as the only one that releases it.
		if (marshaled is not null && supplied is not null && !ReferenceEquals(marshaled, supplied) &&
			marshaled.NativePointer == supplied.NativePointer)
			marshaled.NativePointer = IntPtr.Zero;
	}

	/// <inheritdoc />
	public async ValueTask SetBitrateAsync(int bitrateKbps, CancellationToken cancellationToken)
	{
		// Zero or negative rates are rejected before the gate is taken.
		if (bitrateKbps <= 0) throw new ArgumentOutOfRangeException(nameof(bitrateKbps));
		await _encodeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			using var codec = CodecApi.TryCreate(_transform ?? throw new InvalidOperationException("The H.264 encoder is not configured."));
			// If the codec interface is missing or the update is refused, NotSupportedException is
			// thrown and _bitrateKbps keeps its old value.
			if (codec is null || !codec.TrySet(CodecApi.MeanBitRate, checked((uint)(bitrateKbps * 1000))))
				throw new NotSupportedException(_transformName + " does not support dynamic bitrate updates.");
			_bitrateKbps = bitrateKbps;
		}
		finally { _encodeGate.Release(); }
	}

	/// <inheritdoc />
	public async ValueTask DisposeAsync()
	{
		// No cancellation token is used, so disposal waits for any encode in progress. Once the
		// semaphore is disposed, any later call that waits on it throws ObjectDisposedException.
		await _encodeGate.WaitAsync().ConfigureAwait(false);
		try { ResetTransform(); }
		finally { _encodeGate.Release(); _encodeGate.Dispose(); }
	}

	private void ResetTransform()
	{
		if (_transform is not null)
		{
			// End-of-stream messages are sent on a best-effort basis; SharpGen failures are
			// ignored so that teardown always reaches Dispose and MFShutdown.
			try { _transform.ProcessMessage(TMessageType.MessageNotifyEndOfStream, 0); _transform.ProcessMessage(TMessageType.MessageNotifyEndStreaming, 0); }
			catch (SharpGenException) { }
			_transform.Dispose(); _transform = null;
		}
		_gpuConverter?.Dispose(); _gpuConverter = null;
		_dxgiManager?.Dispose(); _dxgiManager = null;
		if (_mediaFoundationStarted)
		{
			MFShutdown().CheckError();
			_mediaFoundationStarted = false;
		}
		// Clearing the settings and the hardware flag returns the backend to its unconfigured
		// state. EncodeAsync then throws because _transform is null.
		_settings = null; _hardware = false;
	}
}

/// <summary>
/// Scales and converts a D3D11 capture texture to an NV12 texture on the GPU through the D3D11
/// video processor. It works on the same device that the encoder's DXGI manager uses.
/// </summary>
internal sealed class GpuNv12Converter : IDisposable
{
	private readonly D3D11DeviceResources _graphics;
	private readonly ID3D11VideoDevice _videoDevice;
	private readonly ID3D11VideoContext _videoContext;

	public GpuNv12Converter(D3D11DeviceResources graphics)
	{
		_graphics = graphics;
		// The video interfaces are queried from the shared device and context; Dispose releases
		// only these, not _graphics.
		_videoDevice = graphics.Device.QueryInterface<ID3D11VideoDevice>();
		_videoContext = graphics.Context.QueryInterface<ID3D11VideoContext>();
	}

	/// <summary>
	/// Builds a new enumerator and processor on each call and returns a new NV12 texture that the
	/// caller owns and must dispose.
	/// </summary>
	public ID3D11Texture2D Convert(D3D11VideoSurface source, int outputWidth, int outputHeight)
	{
		// The check compares instances, not device pointers, so the capture side and the encoder
		// must be given the same D3D11DeviceResources object.
		if (!ReferenceEquals(source.DeviceResources, _graphics)) throw new InvalidOperationException("WGC and Media Foundation must share the same D3D11 device.");
		Texture2DDescription sourceDescription = source.Texture.Description;
		var desc = new VideoProcessorContentDescription
		{
			InputFrameFormat = VideoFrameFormat.Progressive,
			InputFrameRate = new Vortice.DXGI.Rational(60, 1),
			InputWidth = sourceDescription.Width,
			InputHeight = sourceDescription.Height,
			OutputFrameRate = new Vortice.DXGI.Rational(60, 1),
			OutputWidth = checked((uint)outputWidth),
			OutputHeight = checked((uint)outputHeight),
			Usage = VideoUsage.OptimalSpeed
		};
		using ID3D11VideoProcessorEnumerator enumerator = _videoDevice.CreateVideoProcessorEnumerator(desc);
		using ID3D11VideoProcessor processor = _videoDevice.CreateVideoProcessor(enumerator, 0);
		// The NV12 texture is bound as a render target so that the video processor output view can
		// write into it.
		var outputDesc = checked(new Texture2DDescription(Vortice.DXGI.Format.NV12, (uint)outputWidth, (uint)outputHeight, 1, 1, BindFlags.RenderTarget,
			ResourceUsage.Default, CpuAccessFlags.None, 1, 0, ResourceOptionFlags.None));
		ID3D11Texture2D texture = _graphics.Device.CreateTexture2D(outputDesc);
		try
		{
			using ID3D11VideoProcessorInputView input = _videoDevice.CreateVideoProcessorInputView(source.Texture, enumerator,
				new VideoProcessorInputViewDescription { ViewDimension = VideoProcessorInputViewDimension.Texture2D, Texture2D = new Texture2DVideoProcessorInputView { MipSlice = 0, ArraySlice = 0 } });
			using ID3D11VideoProcessorOutputView output = _videoDevice.CreateVideoProcessorOutputView(texture, enumerator,
				new VideoProcessorOutputViewDescription { ViewDimension = VideoProcessorOutputViewDimension.Texture2D, Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 } });
			var sourceRect = checked(new Vortice.RawRect(0, 0, (int)sourceDescription.Width, (int)sourceDescription.Height));
			var destinationRect = new Vortice.RawRect(0, 0, outputWidth, outputHeight);
			// The whole source rectangle maps onto the whole output rectangle, so a size mismatch
			// is resolved by scaling, not cropping.
			_videoContext.VideoProcessorSetOutputTargetRect(processor, true, destinationRect);
			_videoContext.VideoProcessorSetStreamFrameFormat(processor, 0, VideoFrameFormat.Progressive);
			_videoContext.VideoProcessorSetStreamSourceRect(processor, 0, true, sourceRect);
			_videoContext.VideoProcessorSetStreamDestRect(processor, 0, true, destinationRect);
			_videoContext.VideoProcessorBlt(processor, output, 0, new[] { new VideoProcessorStream { Enable = true, InputSurface = input } }).CheckError();
			return texture;
		}
		catch
		{
			// The texture is released only on failure; on success ownership passes to the caller.
			texture.Dispose();
			throw;
		}
	}

	public void Dispose() { _videoContext.Dispose(); _videoDevice.Dispose(); }
}

/// <summary>
/// CPU fallback that reads a BGRA texture back to memory and converts it to NV12 at the requested
/// size.
/// </summary>
internal static class BgraToNv12
{
	public static byte[] ReadAndConvert(CapturedFrame frame, int outputWidth, int outputHeight)
	{
		if (frame.NativeSurface is not D3D11VideoSurface surface) throw new InvalidDataException("A BGRA frame must contain a D3D11 native surface.");
		var gpuTexture = surface.Texture;
		var description = gpuTexture.Description;
		// A copy of the texture description with CPU-read staging usage and no bind flags, so it
		// can be mapped after CopyResource.
		description.BindFlags = BindFlags.None; description.Usage = ResourceUsage.Staging;
		description.CPUAccessFlags = CpuAccessFlags.Read; description.MiscFlags = ResourceOptionFlags.None;
		using ID3D11Texture2D staging = surface.DeviceResources.Device.CreateTexture2D(description);
		surface.DeviceResources.Context.CopyResource(staging, gpuTexture);
		surface.DeviceResources.Context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None, out MappedSubresource mapped).CheckError();
		// RowPitch is passed as the stride because mapped rows can be longer than Width*4 bytes.
		try { return Convert(mapped.DataPointer, checked((int)mapped.RowPitch), frame.Width, frame.Height, outputWidth, outputHeight); }
		finally { surface.DeviceResources.Context.Unmap(staging, 0); }
	}

	/// <summary>
	/// Scales by nearest neighbour and reads each pixel as four bytes in blue, green, red order.
	/// </summary>
	private static unsafe byte[] Convert(IntPtr source, int sourceStride, int sourceWidth, int sourceHeight, int outputWidth, int outputHeight)
	{
		byte[] output = new byte[checked(outputWidth * outputHeight * 3) / 2];
		byte* data = (byte*)source;
		for (int y = 0; y < outputHeight; y++)
		{
			// Each output row samples the source row y*sourceHeight/outputHeight, clamped to the
			// last row. For example, from 1440 rows down to 720, output row 5 reads source row 10.
			int sourceY = Math.Min(sourceHeight - 1, y * sourceHeight / outputHeight);
			for (int x = 0; x < outputWidth; x++)
			{
				int sourceX = Math.Min(sourceWidth - 1, x * sourceWidth / outputWidth);
				byte* pixel = data + sourceY * sourceStride + sourceX * 4;
				output[y * outputWidth + x] = Luma(pixel[2], pixel[1], pixel[0]);
			}
		}
		int uvOffset = outputWidth * outputHeight;
		// Each 2x2 output block averages four sampled source pixels into one U,V pair.
		for (int y = 0; y < outputHeight; y += 2)
			for (int x = 0; x < outputWidth; x += 2)
			{
				int red = 0, green = 0, blue = 0;
				for (int yy = 0; yy < 2; yy++)
				{
					int sourceY = Math.Min(sourceHeight - 1, (y + yy) * sourceHeight / outputHeight);
					for (int xx = 0; xx < 2; xx++)
					{
						int sourceX = Math.Min(sourceWidth - 1, (x + xx) * sourceWidth / outputWidth);
						byte* pixel = data + sourceY * sourceStride + sourceX * 4;
						red += pixel[2]; green += pixel[1]; blue += pixel[0];
					}
				}
				red /= 4; green /= 4; blue /= 4;
				// The chroma plane starts after the luma plane, with one row of interleaved U,V
				// bytes per two output rows. For 1280x720, the block at y=4, x=6 lands at
				// 921600+2*1280+6, which is 924166.
				int offset = uvOffset + (y / 2) * outputWidth + x;
				output[offset] = ChromaU(red, green, blue);
				output[offset + 1] = ChromaV(red, green, blue);
			}
		return output;
	}
	/// <summary>
	/// Integer fixed-point conversion with rounding (+128, then &gt;&gt;8) and clamping. White
	/// (255,255,255) gives luma 219+16=235, U 127 and V 128.
	/// </summary>
	private static byte Luma(int red, int green, int blue) => Clamp(((47 * red + 157 * green + 16 * blue + 128) >> 8) + 16);
	private static byte ChromaU(int red, int green, int blue) => Clamp(((-26 * red - 87 * green + 112 * blue + 128) >> 8) + 128);
	private static byte ChromaV(int red, int green, int blue) => Clamp(((112 * red - 102 * green - 10 * blue + 128) >> 8) + 128);
	private static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
}
