// Stand-in for Microsoft.Web.WebView2.Core: the members BridgeForm calls, handing on to Debian's
// headless Chromium over the DevTools protocol. Chromium loads the pages and runs their scripts;
// this side turns its events into WebView2's, raised on the UI thread.
using System.Diagnostics;
using System.Text.Json;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public sealed class WebView2RuntimeNotFoundException(string message) : Exception(message);

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string browser, string userDataFolder) { Browser = browser; UserDataFolder = userDataFolder; }
    internal string Browser { get; }
    internal string UserDataFolder { get; }

    /// <summary>
    /// Chromium is looked for in the given folder, else on the PATH.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        var folders = browserExecutableFolder is null ? (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator) : [browserExecutableFolder];
        var browser = folders.Where(folder => folder.Length > 0).Select(folder => Path.Combine(folder, "chromium")).FirstOrDefault(File.Exists)
            ?? throw new WebView2RuntimeNotFoundException("Chromium was not found.");
        // When userDataFolder is null, this stub uses a WebView2 folder under the temp directory,
        // whereas WebView2 creates its default folder beside the host executable.
        return Task.FromResult(new CoreWebView2Environment(browser, Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"))));
    }

    /// <summary>
    /// Starts headless Chromium on this folder and opens the DevTools connection that the port
    /// file it writes names.
    /// </summary>
    internal async Task<(Process, DevTools)> Launch()
    {
        Directory.CreateDirectory(UserDataFolder);
        // Chromium allows one browser per folder, and one left by a host that was killed would
        // take over this start; WebView2's browser ends with its host, so that one is ended.
        foreach (var left in Process.GetProcessesByName("chromium"))
            try { if (File.ReadAllText($"/proc/{left.Id}/cmdline").Contains("--user-data-dir=" + UserDataFolder + "\0")) { left.Kill(); left.WaitForExit(5000); } } catch (Exception) { }
        var portFile = Path.Combine(UserDataFolder, "DevToolsActivePort");
        File.Delete(portFile);
        var process = Process.Start(new ProcessStartInfo(Browser, "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
            $"--disable-component-update --disable-sync --remote-debugging-port=0 \"--user-data-dir={UserDataFolder}\" about:blank")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Chromium's log lines are read and dropped so that a full pipe never stalls it.
        process.OutputDataReceived += (_, _) => { }; process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        for (var waited = 0; ; waited += 100)
        {
            string[] lines = File.Exists(portFile) ? File.ReadAllLines(portFile) : [];
            if (lines.Length >= 2) return (process, await DevTools.Connect(new Uri($"ws://127.0.0.1:{lines[0].Trim()}{lines[1].Trim()}")));
            if (process.HasExited || waited > 30_000) throw new WebView2RuntimeNotFoundException("Chromium did not start.");
            await Task.Delay(100);
        }
    }
}

/// <summary>
/// Nothing in this stub reads these settings, so changing them has no effect, whereas WebView2
/// applies them to the page.
/// </summary>
public sealed class CoreWebView2Settings
{
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; } = true;
}

public enum CoreWebView2PermissionState { Default, Allow, Deny }

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string source, string json) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = json;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    public CoreWebView2PermissionState State { get; set; }
}

public sealed class CoreWebView2DownloadOperation(string uri)
{
    public string Uri { get; } = uri;
}

public sealed class CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath) : EventArgs
{
    public CoreWebView2DownloadOperation DownloadOperation { get; } = operation;
    public string ResultFilePath { get; set; } = resultFilePath;
    public bool Cancel { get; set; }
    /// <summary>
    /// This stub never reads Handled, whereas in WebView2 setting it hides the default download
    /// dialog.
    /// </summary>
    public bool Handled { get; set; }
}

public sealed class CoreWebView2
{
    // window.chrome.webview.postMessage goes through this DevTools binding, so the posting
    // document is known from its execution context rather than from anything the page says.
    private const string Binding = "__webview2Post";
    private const string Bridge = "window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: value => window." + Binding + "(JSON.stringify(value)) };";
    private readonly WebView2Control control;
    private readonly DevTools tools;
    private readonly string target, session, downloads;
    private readonly Dictionary<string, string> frames = new();
    private readonly Dictionary<int, string> contexts = new();
    private readonly Dictionary<string, (CoreWebView2DownloadStartingEventArgs? Args, bool Done)> downloading = new();
    private bool failed;

    private CoreWebView2(WebView2Control control, DevTools tools, string target, string session, string downloads)
    {
        this.control = control; this.tools = tools; this.target = target; this.session = session; this.downloads = downloads;
    }

    public CoreWebView2Settings Settings { get; } = new();
    internal Uri? Source { get; private set; }
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    /// <summary>
    /// Headless Chromium denies every permission prompt itself and the DevTools protocol reports
    /// none, so this is never raised.
    /// </summary>
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested { add { } remove { } }
    public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;

    internal static async Task<CoreWebView2> Attach(WebView2Control control, DevTools tools, string downloads)
    {
        var target = (await tools.Send("Target.createTarget", new { url = "about:blank" })).GetProperty("targetId").GetString()!;
        var session = (await tools.Send("Target.attachToTarget", new { targetId = target, flatten = true })).GetProperty("sessionId").GetString()!;
        var core = new CoreWebView2(control, tools, target, session, downloads);
        tools.Event += core.Receive;
        await core.Send("Page.enable");
        await core.Send("Runtime.enable");
        await core.Send("Runtime.addBinding", new { name = Binding });
        await core.Send("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge });
        // Document requests are paused until NavigationStarting has had its say.
        await core.Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "*", resourceType = "Document", requestStage = "Request" } } });
        var color = control.DefaultBackgroundColor;
        await core.Send("Emulation.setDefaultBackgroundColorOverride", new { color = new { r = color.R, g = color.G, b = color.B, a = color.A / 255d } });
        await tools.Send("Target.setDiscoverTargets", new { discover = true });
        await tools.Send("Browser.setDownloadBehavior", new { behavior = "allowAndName", downloadPath = core.downloads, eventsEnabled = true });
        return core;
    }

    public void Navigate(string uri) => _ = Send("Page.navigate", new { url = uri });

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) =>
        (await Send("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript })).GetProperty("identifier").GetString()!;

    public void RemoveScriptToExecuteOnDocumentCreated(string id) => _ = Send("Page.removeScriptToEvaluateOnNewDocument", new { identifier = id });

    /// <summary>
    /// The script's value as JSON, "null" when it has none or throws.
    /// </summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var answer = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
        control.Repaint();
        return !answer.TryGetProperty("exceptionDetails", out _) && answer.GetProperty("result").TryGetProperty("value", out var value) ? value.GetRawText() : "null";
    }

    internal Task<JsonElement> Send(string method, object? parameters = null) => tools.Send(method, parameters, session);

    private void Receive(string method, JsonElement values, string? from)
    {
        if (from != null && from != session) return;
        try { control.BeginInvoke(new Action(() => Handle(method, values))); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Runs on the UI thread, in the order Chromium sent the events.
    /// </summary>
    private void Handle(string method, JsonElement values)
    {
        switch (method)
        {
            case "Fetch.requestPaused":
                var starting = new CoreWebView2NavigationStartingEventArgs(values.GetProperty("request").GetProperty("url").GetString()!);
                (values.GetProperty("frameId").GetString() == target ? NavigationStarting : FrameNavigationStarting)?.Invoke(this, starting);
                // Aborted leaves the current document in place, as a cancelled WebView2 navigation does.
                var request = values.GetProperty("requestId").GetString();
                _ = starting.Cancel ? Send("Fetch.failRequest", new { requestId = request, errorReason = "Aborted" }) : Send("Fetch.continueRequest", new { requestId = request });
                break;
            case "Page.frameNavigated":
                var frame = values.GetProperty("frame");
                var url = frame.GetProperty("url").GetString()!;
                frames[frame.GetProperty("id").GetString()!] = url;
                if (frame.TryGetProperty("parentId", out _)) break;
                failed = url.StartsWith("chrome-error:", StringComparison.Ordinal);
                Source = new Uri(frame.TryGetProperty("unreachableUrl", out var unreachable) ? unreachable.GetString()! : url);
                break;
            case "Page.navigatedWithinDocument":
                frames[values.GetProperty("frameId").GetString()!] = values.GetProperty("url").GetString()!;
                if (values.GetProperty("frameId").GetString() == target) Source = new Uri(values.GetProperty("url").GetString()!);
                break;
            case "Page.loadEventFired":
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(!failed));
                control.Repaint();
                break;
            case "Runtime.executionContextCreated":
                var context = values.GetProperty("context");
                if (context.GetProperty("auxData").TryGetProperty("frameId", out var owner)) contexts[context.GetProperty("id").GetInt32()] = owner.GetString()!;
                break;
            case "Runtime.bindingCalled" when values.GetProperty("name").GetString() == Binding:
                if (contexts.TryGetValue(values.GetProperty("executionContextId").GetInt32(), out var posting) && frames.TryGetValue(posting, out var document))
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(document, values.GetProperty("payload").GetString()!));
                control.Repaint();
                break;
            case "Target.targetCreated":
                var created = values.GetProperty("targetInfo");
                // Chromium has already opened the popup by the time this runs, so Handled only
                // closes it afterwards, whereas WebView2 raises NewWindowRequested before any
                // window opens.
                if (!created.TryGetProperty("openerId", out var opener) || opener.GetString() != target) break;
                var window = new CoreWebView2NewWindowRequestedEventArgs(created.GetProperty("url").GetString()!);
                NewWindowRequested?.Invoke(this, window);
                if (window.Handled) _ = tools.Send("Target.closeTarget", new { targetId = created.GetProperty("targetId").GetString() });
                break;
            case "Browser.downloadWillBegin":
                Download(values.GetProperty("guid").GetString()!, values);
                break;
            case "Browser.downloadProgress" when values.GetProperty("state").GetString() is "completed" or "canceled":
                Download(values.GetProperty("guid").GetString()!, null);
                break;
        }
    }

    /// <summary>
    /// Chromium saves the file under its guid while DownloadStarting is answered (a dialog may be
    /// open then); it is moved to ResultFilePath once both are done, else deleted or cancelled.
    /// </summary>
    private void Download(string guid, JsonElement? begin)
    {
        (CoreWebView2DownloadStartingEventArgs? Args, bool Done) state;
        if (begin is { } values)
        {
            var suggested = Path.GetFileName(values.GetProperty("suggestedFilename").GetString()!);
            var args = new CoreWebView2DownloadStartingEventArgs(new CoreWebView2DownloadOperation(values.GetProperty("url").GetString()!),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", suggested));
            DownloadStarting?.Invoke(this, args);
            downloading.TryGetValue(guid, out state);
            state.Args = args;
            if (args.Cancel && !state.Done) _ = tools.Send("Browser.cancelDownload", new { guid });
        }
        else { downloading.TryGetValue(guid, out state); state.Done = true; }
        downloading[guid] = state;
        if (state.Args is null || !state.Done) return;
        downloading.Remove(guid);
        var saved = Path.Combine(downloads, guid);
        if (!File.Exists(saved)) return;
        if (!state.Args.Cancel)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(state.Args.ResultFilePath)!);
            File.Copy(saved, state.Args.ResultFilePath, true);
        }
        File.Delete(saved);
    }
}
