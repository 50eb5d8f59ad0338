using System.Runtime.InteropServices;
using RALLAVIO.Protocol;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace RALLAVIO.Core.Capture;

/// <summary>
/// Windows Graphics Capture of one monitor on the shared D3D11 device. A free-threaded frame pool
/// raises each frame as BGRA whose image stays on the GPU; the frame goes back to the pool once the
/// handler returns. Frames that arrive while one is still being handled are dropped, so capture
/// never queues behind the encoder.
/// </summary>
public sealed class WgcNativeCaptureBackend : INativeCaptureBackend
{
    const DirectXPixelFormat Format = DirectXPixelFormat.B8G8R8A8UIntNormalized;
    const int BufferCount = 2;
    static readonly Guid GraphicsCaptureItemInteropId = new("3628e81b-3cac-4c60-b7f4-23ce0e0c3356");
    static readonly Guid GraphicsCaptureItemId = new("79c3f95b-31f7-4ec2-a464-632ef5d30760");
    static readonly Guid DxgiInterfaceAccessId = new("a9b3d012-3df2-4ee3-b8d1-8695f457d3c1");

    readonly D3D11DeviceResources _graphics;
    readonly Lock _gate = new();
    IDirect3DDevice? _device;
    GraphicsCaptureItem? _item;
    Direct3D11CaptureFramePool? _pool;
    GraphicsCaptureSession? _session;
    SizeInt32 _size;
    Task _inFlight = Task.CompletedTask;
    // _handling is 1 while a frame is out to the handler; _stopping is 1 from StopAsync until the next start.
    int _handling, _stopping, _monitorIndex;
    long _sequence;

    public WgcNativeCaptureBackend(D3D11DeviceResources graphics) =>
        _graphics = graphics ?? throw new ArgumentNullException(nameof(graphics));

    public event Func<CapturedFrame, ValueTask>? FrameReady;

    /// <summary>Raised when a frame cannot be handled or the captured monitor goes away.</summary>
    public event EventHandler<Exception>? CaptureFailed;

    public ValueTask StartAsync(CaptureOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_pool is not null) throw new InvalidOperationException("Capture is already running.");
            var display = DisplayGeometry.All().SingleOrDefault(item => item.Index == options.MonitorIndex)
                ?? throw new InvalidDataException($"Monitor {options.MonitorIndex} is unavailable.");
            if (!GraphicsCaptureSession.IsSupported()) throw new PlatformNotSupportedException("Windows Graphics Capture is not supported here.");
            try
            {
                _device = CreateDirect3DDevice(_graphics.Device);
                _item = CreateItemForMonitor(display.Monitor);
                _size = _item.Size;
                // The pool is BGRA8, so Windows converts an HDR monitor to SDR and frames are never HDR.
                _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, Format, BufferCount, _size);
                _session = _pool.CreateCaptureSession(_item);
                _monitorIndex = options.MonitorIndex;
                _sequence = 0;
                Volatile.Write(ref _stopping, 0);
                _item.Closed += OnItemClosed;
                _pool.FrameArrived += OnFrameArrived;
                _session.StartCapture();
            }
            catch
            {
                EndSession();
                ReleasePool();
                throw;
            }
        }
        return ValueTask.CompletedTask;
    }

    void OnFrameArrived(Direct3D11CaptureFramePool pool, object args)
    {
        try
        {
            var frame = pool.TryGetNextFrame();
            if (frame is null) return;
            var device = _device;
            var size = frame.ContentSize;
            if (device is null || size.Width != _size.Width || size.Height != _size.Height)
            {
                // A changed monitor mode rebuilds the pool at the new size; this frame still has
                // the old size and is dropped.
                frame.Dispose();
                if (device is null) return;
                _size = size;
                pool.Recreate(device, Format, BufferCount, size);
                return;
            }
            if (Interlocked.CompareExchange(ref _handling, 1, 0) != 0)
            {
                frame.Dispose();
                return;
            }
            // Checked after taking the flag, so StopAsync either sees the flag or this sees the stop.
            if (Volatile.Read(ref _stopping) != 0)
            {
                frame.Dispose();
                Volatile.Write(ref _handling, 0);
                return;
            }
            _inFlight = HandleFrameAsync(frame);
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
    }

    async Task HandleFrameAsync(Direct3D11CaptureFrame frame)
    {
        try
        {
            using (frame)
            using (var texture = TextureOf(frame.Surface))
            {
                var description = texture.Description;
                int width = checked((int)description.Width), height = checked((int)description.Height);
                // WGC on this SDK reports no dirty rectangles, so the whole frame counts as changed.
                var captured = new CapturedFrame(Interlocked.Increment(ref _sequence), DateTimeOffset.UtcNow, width, height,
                    PixelFormat.Bgra32, ReadOnlyMemory<byte>.Empty, [new RectPx(0, 0, width, height)], IsHdr: false, _monitorIndex,
                    new D3D11VideoSurface(texture, _graphics));
                var handler = FrameReady;
                if (handler is not null) await handler(captured).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The pipeline cancels its handler when it shuts down; that is not a capture failure.
        }
        catch (Exception ex)
        {
            ReportFailure(ex);
        }
        finally
        {
            Volatile.Write(ref _handling, 0);
        }
    }

    void OnItemClosed(GraphicsCaptureItem sender, object args) =>
        ReportFailure(new InvalidOperationException("The captured monitor was closed."));

    void ReportFailure(Exception error)
    {
        // Errors raised by the teardown itself are expected and not reported.
        if (Volatile.Read(ref _stopping) == 0) CaptureFailed?.Invoke(this, error);
    }

    public async ValueTask StopAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (_pool is null) return;
            Interlocked.Exchange(ref _stopping, 1);
            EndSession();
        }
        // The pool owns the buffer of the frame still being handled, so it closes after that frame.
        try
        {
            while (Volatile.Read(ref _handling) != 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.WhenAny(Volatile.Read(ref _inFlight), Task.Delay(5, CancellationToken.None)).ConfigureAwait(false);
            }
        }
        finally
        {
            lock (_gate) ReleasePool();
        }
    }

    void EndSession()
    {
        // The handlers are attached only once a session exists.
        if (_session is null) return;
        if (_pool is not null) _pool.FrameArrived -= OnFrameArrived;
        if (_item is not null) _item.Closed -= OnItemClosed;
        _session?.Dispose();
        _session = null;
    }

    void ReleasePool()
    {
        _pool?.Dispose();
        _pool = null;
        _item = null;
        _device?.Dispose();
        _device = null;
        _inFlight = Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => StopAsync(CancellationToken.None);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>Wraps the shared D3D11 device as the WinRT IDirect3DDevice the frame pool needs.</summary>
    static IDirect3DDevice CreateDirect3DDevice(ID3D11Device device)
    {
        using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out nint inspectable));
        try { return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable); }
        finally { Marshal.Release(inspectable); }
    }

    /// <summary>
    /// IGraphicsCaptureItemInterop on the GraphicsCaptureItem activation factory: CreateForWindow
    /// and CreateForMonitor follow IUnknown's three methods, so CreateForMonitor is slot 4.
    /// </summary>
    static unsafe GraphicsCaptureItem CreateItemForMonitor(nint monitor)
    {
        using var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        using var interop = factory.As(GraphicsCaptureItemInteropId);
        nint self = interop.ThisPtr, item;
        Guid iid = GraphicsCaptureItemId;
        var createForMonitor = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(void***)self)[4];
        Marshal.ThrowExceptionForHR(createForMonitor(self, monitor, &iid, &item));
        try { return GraphicsCaptureItem.FromAbi(item); }
        finally { Marshal.Release(item); }
    }

    /// <summary>
    /// The D3D11 texture behind a WGC surface, through IDirect3DDxgiInterfaceAccess::GetInterface
    /// (slot 3). The caller owns the returned reference.
    /// </summary>
    static unsafe ID3D11Texture2D TextureOf(IDirect3DSurface surface)
    {
        using var access = ((IWinRTObject)surface).NativeObject.As(DxgiInterfaceAccessId);
        nint self = access.ThisPtr, texture;
        Guid iid = typeof(ID3D11Texture2D).GUID;
        var getInterface = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(void***)self)[3];
        Marshal.ThrowExceptionForHR(getInterface(self, &iid, &texture));
        return new ID3D11Texture2D(texture);
    }
}
