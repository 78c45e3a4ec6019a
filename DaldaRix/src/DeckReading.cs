/*
 * Captures a still image of a chosen desktop window and reads deck text from operator-chosen zones
 * of it. DJWindow records a window's process identity, which WindowCapture.Take checks before and
 * after grabbing a frame. Native builds the Windows Graphics Capture item and the Direct3D device
 * through raw COM and WinRT interop. Take copies the first captured frame into a GDI+ Bitmap.
 * DeckOcr crops each normalized zone from that Bitmap, enlarges it and inverts it when dark, runs
 * Tesseract, and passes the text lines to Matching. SavedCalibration checks stored zones through
 * Calibration.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Tesseract;
using DaldaRix.Core;
namespace DaldaRix;

// Enregistrement privé d’une fenêtre choisie et une vérification de son identité.
internal sealed record DJWindow(nint Handle, int Pid, long Started, string Path, string Title)
{
    public override string ToString() => System.IO.Path.GetFileNameWithoutExtension(Path) + " · " + Title;

    // Vérifie le numéro, la date réelle de démarrage et le nom du fichier, pour éviter qu’un numéro recyclé soit pris pour la même fenêtre.
    public bool Valid()
    {
        try
        {
            // Minimized or hidden windows count as invalid. Any exception also yields false, for
            // example when the process has exited or its main module cannot be read.
            if (!Native.IsWindow(Handle) || !Native.IsWindowVisible(Handle) || Native.IsIconic(Handle)) return false;
            Native.GetWindowThreadProcessId(Handle, out uint processId);
            using Process current = Process.GetProcessById(Pid);
            // Started was stored by List with the same UTC tick conversion, so an exact equality
            // check is meaningful here.
            return processId == (uint)Pid && current.StartTime.ToUniversalTime().Ticks == Started && string.Equals(current.MainModule?.FileName, Path, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // Parcourt les fenêtres visibles ayant un titre, sauf celles de ce programme, et retourne le chemin du logiciel et le titre.
    public static List<DJWindow> List()
    {
        var result = new List<DJWindow>();
        // The callback returns true in every path so enumeration continues. The data argument is
        // unused.
        Native.EnumWindows((h, _) =>
        {
            try
            {
                if (!Native.IsWindowVisible(h) || Native.GetWindowTextLength(h) == 0) return true;
                Native.GetWindowThreadProcessId(h, out uint pid);
                // Skips this program's own windows so it can never capture itself.
                if (pid == Environment.ProcessId) return true;
                using Process p = Process.GetProcessById((int)pid);
                string? path = p.MainModule?.FileName;
                if (string.IsNullOrEmpty(path)) return true;
                // Titles longer than the 511 characters this buffer holds are cut short.
                var text = new System.Text.StringBuilder(512);
                Native.GetWindowText(h, text, text.Capacity);
                result.Add(new DJWindow(h, (int)pid, p.StartTime.ToUniversalTime().Ticks, path, text.ToString()));
            }
            catch { }
            return true;
        }, 0);
        return result;
    }
}

internal static class Native
{
    [DllImport("user32.dll", EntryPoint = "EnumWindows")] internal static extern bool EnumWindows(WindowEnum callback, nint data);
    [DllImport("user32.dll", EntryPoint = "IsWindow")] internal static extern bool IsWindow(nint h);
    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")] internal static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll", EntryPoint = "IsIconic")] internal static extern bool IsIconic(nint h);
    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] internal static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll", EntryPoint = "GetWindowText", CharSet = CharSet.Unicode)]
    internal static extern int GetWindowText(nint h, System.Text.StringBuilder text, int count);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextLength", CharSet = CharSet.Unicode)]
    internal static extern int GetWindowTextLength(nint h);
    /// <summary>
    /// Matches the first method after the three IUnknown methods of the interop interface obtained
    /// below. self is the factory pointer itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int CreateForWindow(nint self, nint hwnd, ref Guid iid, out nint item);
    [DllImport("combase.dll", EntryPoint = "WindowsCreateString", CharSet = CharSet.Unicode)]
    static extern int WindowsCreateString(string text, int length, out nint hstring);
    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString")]
    static extern int WindowsDeleteString(nint hstring);
    [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory")]
    static extern int RoGetActivationFactory(nint hstring, ref Guid iid, out nint factory);
    [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice")]
    static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint levels, uint count, uint sdk, out nint device, out int level, out nint context);
    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice")]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgi, out nint device);
    // Crée l’élément Windows Graphics Capture pour la fenêtre choisie par activation directe de sa fabrique.
    internal static GraphicsCaptureItem Item(nint hwnd)
    {
        // The handles start at zero so the finally block releases only what was actually obtained.
        nint text = 0, factory = 0, value = 0;
        var captureIid = new Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
        var interopIid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
        try
        {
            Marshal.ThrowExceptionForHR(WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem", "Windows.Graphics.Capture.GraphicsCaptureItem".Length, out text));
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(text, ref captureIid, out factory));
            // The first word of a COM object points to its vtable. Slot 3 is the first method
            // after QueryInterface, AddRef and Release.
            nint vtable = Marshal.ReadIntPtr(factory);
            var create = Marshal.GetDelegateForFunctionPointer<CreateForWindow>(Marshal.ReadIntPtr(vtable, 3 * IntPtr.Size));
            Marshal.ThrowExceptionForHR(create(factory, hwnd, ref interopIid, out value));
            return WinRT.MarshalInterface<GraphicsCaptureItem>.FromAbi(value);
        }
        finally
        {
            // Runs on success and failure alike, releasing this method's raw references after
            // FromAbi has produced the managed wrapper.
            if (value != 0) Marshal.Release(value);
            if (factory != 0) Marshal.Release(factory);
            if (text != 0) WindowsDeleteString(text);
        }
    }
    // Préfère un périphérique matériel/BGRA, mais peut reculer vers le pilote logiciel WARP.
    internal static IDirect3DDevice Device()
    {
        nint d3d = 0, context = 0, dxgi = 0, winrt = 0;
        Guid iid = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
        try
        {
            // A negative HRESULT means failure. The second call is the software fallback, and its
            // failure is thrown.
            int hr = D3D11CreateDevice(0, 1, 0, 0x20, 0, 0, 7, out d3d, out _, out context);
            if (hr < 0) Marshal.ThrowExceptionForHR(D3D11CreateDevice(0, 5, 0, 0x20, 0, 0, 7, out d3d, out _, out context));
            // CreateDirect3D11DeviceFromDXGIDevice expects the DXGI interface of the device, not
            // the D3D11 pointer.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(d3d, ref iid, out dxgi));
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out winrt));
            return WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(winrt);
        }
        finally
        {
            if (winrt != 0) Marshal.Release(winrt);
            if (dxgi != 0) Marshal.Release(dxgi);
            if (context != 0) Marshal.Release(context);
            if (d3d != 0) Marshal.Release(d3d);
        }
    }
    internal delegate bool WindowEnum(nint h, nint data);
}

internal static class WindowCapture
{
    // Prend une image arrière, vérifie que la fenêtre n’a pas changé, puis copie les pixels dans Bitmap.
    internal static async Task<Bitmap> Take(DJWindow window)
    {
        if (!window.Valid()) throw new InvalidOperationException("Fenêtre fermée ou minimisée. Choisissez à nouveau votre fenêtre DJ.");
        if (!GraphicsCaptureSession.IsSupported()) throw new InvalidOperationException("La capture Windows n’est pas disponible sur cet ordinateur.");
        using var device = Native.Device();
        var item = Native.Item(window.Handle);
        var size = item.Size;
        // The long cast keeps the product from overflowing. For example, 4000×4000 = 16,000,000 is
        // accepted, while 4001×4000 is rejected.
        if (size.Width < 50 || size.Height < 50 || (long)size.Width * size.Height > 16_000_000) throw new InvalidOperationException("Dimensions de fenêtre non prises en charge.");
        // One buffered frame is enough for a single shot. A free-threaded pool raises FrameArrived
        // on a worker thread, so no UI dispatcher is needed.
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, size);
        using var session = pool.CreateCaptureSession(item);
        session.IsCursorCaptureEnabled = false; // Image pure de la fenêtre préservée.
        // Asynchronous continuations keep the awaiting caller from resuming inside the event
        // handler.
        var completion = new TaskCompletionSource<Bitmap>(TaskCreationOptions.RunContinuationsAsynchronously);
        int started = 0;
        pool.FrameArrived += async (sender, _) =>
        {
            // Only the first frame is processed. Any later frame returns here at once.
            if (Interlocked.Exchange(ref started, 1) != 0) return;
            try
            {
                using var frame = sender.TryGetNextFrame() ?? throw new InvalidOperationException("Aucune image reçue.");
                // A frame size that differs from the item size means the window was resized
                // between the two reads.
                if (frame.ContentSize.Width != size.Width || frame.ContentSize.Height != size.Height) throw new InvalidOperationException("La fenêtre a changé de taille. Relancez la calibration.");
                using var image = await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface, BitmapAlphaMode.Ignore);
                // Four bytes per BGRA pixel, with rows packed tightly, so row y starts at y ×
                // width × 4.
                var buffer = new Windows.Storage.Streams.Buffer(checked((uint)(size.Width * size.Height * 4)));
                image.CopyToBuffer(buffer);
                byte[] data = new byte[buffer.Length];
                using (var pixels = DataReader.FromBuffer(buffer)) pixels.ReadBytes(data);
                // Checks again after the copy, so a window that closed during capture is not
                // returned.
                if (!window.Valid()) throw new InvalidOperationException("La fenêtre DJ n’est plus disponible.");
                var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
                var bits = bitmap.LockBits(new Rectangle(0, 0, size.Width, size.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // Copies row by row because the Bitmap stride can differ from width × 4. The BGRA
                // byte order matches the memory layout of Format32bppArgb.
                try { for (int y = 0; y < size.Height; y++) Marshal.Copy(data, y * size.Width * 4, bits.Scan0 + y * bits.Stride, size.Width * 4); }
                finally { bitmap.UnlockBits(bits); }
                // If the wait already timed out or was cancelled, nobody will receive this Bitmap,
                // so it is disposed here.
                if (!completion.TrySetResult(bitmap)) bitmap.Dispose();
            }
            catch (Exception ex) { completion.TrySetException(ex); }
        };
        session.StartCapture();
        // Gives up after four seconds. Cancelling the source makes a late frame dispose its
        // Bitmap, and the using declarations stop the session and pool on exit.
        try { return await completion.Task.WaitAsync(TimeSpan.FromSeconds(4)); }
        catch { completion.TrySetCanceled(); throw; }
    }
}
internal sealed class DeckOcr : IDisposable
{
    private readonly TesseractEngine engine;
    internal DeckOcr()
    {
        // Loads the English and French models from a tessdata folder beside the executable, using
        // only the LSTM engine.
        engine = new TesseractEngine(System.IO.Path.Combine(AppContext.BaseDirectory, "tessdata"), "eng+fra", EngineMode.LstmOnly);
        engine.SetVariable("user_defined_dpi", "200");
    }
    internal DeckObservation Read(Bitmap source, double[] region, IReadOnlyList<CatalogTrack> catalog)
    {
        // region holds x, y, width and height as fractions of the image. For example, {0.1, 0.2,
        // 0.3, 0.05} on 1920×1080 gives (192, 216, 576, 54), and width and height are at least 1.
        var crop = new Rectangle((int)(region[0] * source.Width), (int)(region[1] * source.Height), Math.Max(1, (int)(region[2] * source.Width)), Math.Max(1, (int)(region[3] * source.Height)));
        crop = Rectangle.Intersect(crop, new Rectangle(0, 0, source.Width, source.Height));
        using var work = source.Clone(crop, PixelFormat.Format32bppArgb);
        // Enlarges by at most 2×, and the longer side never exceeds 3500. A 576-wide crop gets
        // min(2, 6.07) = 2. A 2000-wide crop gets 1.75.
        double scale = Math.Min(2, 3500d / Math.Max(work.Width, work.Height));
        using var upscaled = new Bitmap(Math.Max(1,(int)(work.Width*scale)), Math.Max(1,(int)(work.Height*scale)));
        // Mesure de luminosité moyenne pour inversion conditionnelle.
        double total=0; int count=0; for(int y=0;y<work.Height;y+=Math.Max(1,work.Height/30)) for(int x=0;x<work.Width;x+=Math.Max(1,work.Width/30)){total+=work.GetPixel(x,y).GetBrightness();count++;}
        using (var graphics = Graphics.FromImage(upscaled))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            using var attributes = new ImageAttributes();
            // The average comes from about a 30×30 grid of samples. Below 0.5 the zone is mostly
            // dark, so this matrix maps each colour channel c to 1 − c and keeps alpha, turning
            // light-on-dark text into dark-on-light.
            if (total/Math.Max(1,count)<.5) attributes.SetColorMatrix(new ColorMatrix([[-1f,0,0,0,0],[0,-1f,0,0,0],[0,0,-1f,0,0],[0,0,0,1f,0],[1f,1f,1f,0,1f]]));
            graphics.DrawImage(work,new Rectangle(0,0,upscaled.Width,upscaled.Height),0,0,work.Width,work.Height,GraphicsUnit.Pixel,attributes);
        }
        using var memory = new MemoryStream();
        // Saving to PNG is how the GDI+ image reaches Tesseract's Pix loader.
        upscaled.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
        using var pix = Pix.LoadFromMemory(memory.ToArray());
        // Sparse-text mode finds scattered lines without assuming a paragraph layout.
        using var page = engine.Process(pix, PageSegMode.SparseText);
        using var iterator = page.GetIterator();
        iterator.Begin();
        var lines = new List<OcrLine>();
        do
        {
            string? text = iterator.GetText(PageIteratorLevel.TextLine)?.Trim();
            // In a do-while loop, continue still evaluates the Next condition, so blank lines are
            // skipped without ending the loop.
            if (string.IsNullOrEmpty(text)) continue;
            // Boxes are divided by the enlarged size, so the scale cancels out and coordinates
            // become fractions of the crop. Confidence goes from 0–100 to 0–1.
            if (iterator.TryGetBoundingBox(PageIteratorLevel.TextLine, out var r))
                lines.Add(new OcrLine(text, iterator.GetConfidence(PageIteratorLevel.TextLine) / 100f, r.X1 / (double)upscaled.Width, r.Y1 / (double)upscaled.Height, r.Width / (double)upscaled.Width, r.Height / (double)upscaled.Height));
        }
        while (iterator.Next(PageIteratorLevel.TextLine));
        // The same line list feeds both track matching against the catalog and clock extraction.
        return new DeckObservation(Matching.Match(lines, catalog), Matching.Clocks(lines));
    }
    /// <summary>
    /// The Tesseract engine holds native resources, so each DeckOcr must be disposed after use.
    /// </summary>
    public void Dispose() => engine.Dispose();
}
// Mémoire des zones choisies par l’opérateur et du rapport largeur/hauteur de la fenêtre.
internal sealed record SavedCalibration(double[][] Regions, double Aspect)
{
    /// <summary>
    /// Rebuilds a Calibration from the stored values and lets it decide whether they fit the
    /// expected number of zones.
    /// </summary>
    internal bool Valid(int count) => new Calibration(Regions, Aspect).ValidFor(count);
}
