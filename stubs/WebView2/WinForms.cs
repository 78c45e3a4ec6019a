// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2: a control that shows the headless
// Chromium page as its latest screenshot, keeps the page's viewport at the control's size and
// passes mouse clicks on to the page.
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Process? browser;
    private DevTools? tools;
    private Image? screenshot;
    private bool capturing, again;

    public WebView2() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true); }

    public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;
    public Uri? Source => CoreWebView2?.Source;

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 != null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        (browser, tools) = await environment.Launch();
        CoreWebView2 = await CoreWebView2.Attach(this, tools, Path.Combine(environment.UserDataFolder, "Downloads"));
        await Resized();
    }

    /// <summary>
    /// Takes a new screenshot; a request while one is under way takes one more after it. Chromium may
    /// never answer a capture sent while a document is being replaced, so one is waited for briefly
    /// and then taken again.
    /// </summary>
    internal async void Repaint()
    {
        if (capturing) { again = true; return; }
        capturing = true;
        try
        {
            do
            {
                again = false;
                var capture = CoreWebView2.Send("Page.captureScreenshot", new { format = "png" });
                if (await Task.WhenAny(capture, Task.Delay(3000)) != capture) { again = true; continue; }
                var answer = await capture;
                // Mono's libgdiplus draws an image still read from its stream as nothing, so a plain
                // bitmap copy is kept.
                Image image;
                using (var png = Image.FromStream(new MemoryStream(Convert.FromBase64String(answer.GetProperty("data").GetString()!)))) image = new Bitmap(png);
                screenshot?.Dispose(); screenshot = image; Invalidate();
            }
            while (again && !IsDisposed);
        }
        catch (Exception) { }
        finally { capturing = false; }
    }

    private async Task Resized()
    {
        if (CoreWebView2 == null || Width < 1 || Height < 1) return;
        try { await CoreWebView2.Send("Emulation.setDeviceMetricsOverride", new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false }); }
        catch (InvalidOperationException) { return; }
        Repaint();
    }

    protected override async void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); await Resized(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (screenshot != null) e.Graphics.DrawImage(screenshot, new Rectangle(0, 0, screenshot.Width, screenshot.Height));
    }

    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Mouse("mousePressed", e); }

    protected override async void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Mouse("mouseReleased", e);
        // The page's answer to a click (a fetch, a download) comes a moment later.
        await Task.Delay(400);
        if (!IsDisposed) Repaint();
    }

    private void Mouse(string type, MouseEventArgs e)
    {
        if (CoreWebView2 == null || e.Button != MouseButtons.Left) return;
        _ = CoreWebView2.Send("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = "left", clickCount = 1 });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            tools?.Dispose();
            try { if (browser is { HasExited: false }) browser.Kill(); } catch (Exception) { }
            browser?.Dispose(); screenshot?.Dispose();
        }
        base.Dispose(disposing);
    }
}
