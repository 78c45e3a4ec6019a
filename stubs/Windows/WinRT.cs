// Stand-in for the WinRT projection of Windows Graphics Capture, Direct3D, SoftwareBitmap and
// Windows.Storage.Streams that the bridge app's WindowCapture uses: only the members it calls.
// A capture is the window's pixels read from the X display by libwindows-stub.so.
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Graphics
{
    public struct SizeInt32
    {
        public int Width;
        public int Height;
    }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable { }

    public interface IDirect3DSurface : IDisposable { }

    internal sealed class Direct3DDevice : IDirect3DDevice
    {
        public void Dispose() { }
    }

    /// <summary>
    /// The pixels of one frame, tightly packed BGRA.
    /// </summary>
    internal sealed class Surface(SizeInt32 size, byte[] pixels) : IDirect3DSurface
    {
        internal SizeInt32 Size { get; } = size;
        internal byte[] Pixels { get; } = pixels;
        public void Dispose() { }
    }
}

namespace Windows.Graphics.Capture
{
    public sealed class GraphicsCaptureItem
    {
        internal GraphicsCaptureItem(nint window, SizeInt32 size) { Window = window; Size = size; }
        internal nint Window { get; }
        public SizeInt32 Size { get; }
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        private readonly Direct3D11CaptureFramePool pool;
        private readonly GraphicsCaptureItem item;
        internal GraphicsCaptureSession(Direct3D11CaptureFramePool pool, GraphicsCaptureItem item) { this.pool = pool; this.item = item; }
        public static bool IsSupported() => X.stub_display_available();
        /// <summary>
        /// Nothing in this stub reads this flag, whereas Windows includes or leaves out the cursor
        /// according to it.
        /// </summary>
        public bool IsCursorCaptureEnabled { get; set; } = true;

        /// <summary>
        /// The frame is the window as it is when the worker thread reads it.
        /// </summary>
        public void StartCapture() => Task.Run(() => pool.Arrive(item.Window));
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<Direct3D11CaptureFrame> frames = new();
        private readonly int capacity;
        private Direct3D11CaptureFramePool(int capacity) { this.capacity = capacity; }
        public event Windows.Foundation.TypedEventHandler<Direct3D11CaptureFramePool, object?>? FrameArrived;

        /// <summary>
        /// The device, format and size are ignored here. Every frame has the window's own size in
        /// BGRA, while Windows sizes its buffers from the size passed in.
        /// </summary>
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format, int numberOfBuffers, SizeInt32 size) => new(numberOfBuffers);
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => new(this, item);
        public Direct3D11CaptureFrame? TryGetNextFrame() => frames.TryDequeue(out var frame) ? frame : null;
        public void Dispose() { while (frames.TryDequeue(out _)) { } }

        internal void Arrive(nint window)
        {
            if (!X.stub_window_size(window, out var width, out var height)) return;
            var pixels = new byte[checked(width * height * 4)];
            if (!X.stub_window_pixels(window, width, height, pixels) || frames.Count >= capacity) return;
            frames.Enqueue(new Direct3D11CaptureFrame(new Surface(new SizeInt32 { Width = width, Height = height }, pixels)));
            FrameArrived?.Invoke(this, null);
        }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        internal Direct3D11CaptureFrame(Surface surface) { Surface = surface; }
        public IDirect3DSurface Surface { get; }
        public SizeInt32 ContentSize => ((Surface)Surface).Size;
        public void Dispose() { }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }

    public sealed class SoftwareBitmap : IDisposable
    {
        private readonly byte[] pixels;
        private SoftwareBitmap(byte[] pixels) { this.pixels = pixels; }

        /// <summary>
        /// The stand-in's frames are always opaque, so every alpha mode gives the same bytes.
        /// </summary>
        public static Task<SoftwareBitmap> CreateCopyFromSurfaceAsync(IDirect3DSurface surface, BitmapAlphaMode alpha) =>
            Task.FromResult(new SoftwareBitmap((byte[])((Surface)surface).Pixels.Clone()));

        public void CopyToBuffer(Windows.Storage.Streams.Buffer buffer)
        {
            if (pixels.Length > buffer.Capacity) throw new ArgumentException("The buffer is too small for the bitmap.", nameof(buffer));
            Array.Copy(pixels, buffer.Bytes, pixels.Length);
            buffer.Length = (uint)pixels.Length;
        }
        public void Dispose() { }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class Buffer(uint capacity)
    {
        internal byte[] Bytes { get; } = new byte[capacity];
        public uint Capacity => (uint)Bytes.Length;
        public uint Length { get; set; }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly Buffer buffer;
        private int position;
        private DataReader(Buffer buffer) { this.buffer = buffer; }
        public static DataReader FromBuffer(Buffer buffer) => new(buffer);

        public void ReadBytes(byte[] value)
        {
            if (position + value.Length > buffer.Length) throw new InvalidOperationException("Not enough data in the buffer.");
            Array.Copy(buffer.Bytes, position, value, 0, value.Length);
            position += value.Length;
        }
        public void Dispose() { }
    }
}

namespace WinRT
{
    /// <summary>
    /// Builds the managed object from the COM-shaped one; the caller still releases its reference.
    /// </summary>
    public static class MarshalInterface<T>
    {
        public static T FromAbi(nint pointer)
        {
            if (pointer == 0) throw new ArgumentNullException(nameof(pointer));
            if (typeof(T) == typeof(GraphicsCaptureItem))
            {
                var window = X.stub_item_window(pointer, out var width, out var height);
                return (T)(object)new GraphicsCaptureItem(window, new SizeInt32 { Width = width, Height = height });
            }
            if (typeof(T) == typeof(IDirect3DDevice)) return (T)(object)new Direct3DDevice();
            throw new NotSupportedException(typeof(T).FullName);
        }
    }
}

internal static class X
{
    private const string Library = "libwindows-stub.so";
    [DllImport(Library)] internal static extern bool stub_display_available();
    [DllImport(Library)] internal static extern bool stub_window_size(nint window, out int width, out int height);
    [DllImport(Library)] internal static extern bool stub_window_pixels(nint window, int width, int height, [Out] byte[] bgra);
    [DllImport(Library)] internal static extern nint stub_item_window(nint item, out int width, out int height);
}
