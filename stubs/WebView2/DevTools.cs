// Part of the stand-in for WebView2: a Chrome DevTools protocol connection (JSON over a web socket)
// to the headless Chromium that renders the page.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Web.WebView2.Core;

internal sealed class DevTools : IDisposable
{
    private static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly ClientWebSocket socket = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private readonly SemaphoreSlim sending = new(1, 1);
    private int next;

    /// <summary>
    /// Raised on the receiving thread with the method, its parameters and the session id (null for
    /// the browser's own events).
    /// </summary>
    internal event Action<string, JsonElement, string?>? Event;

    internal static async Task<DevTools> Connect(Uri address)
    {
        var tools = new DevTools();
        await tools.socket.ConnectAsync(address, CancellationToken.None);
        _ = Task.Run(tools.Receive);
        return tools;
    }

    internal async Task<JsonElement> Send(string method, object? parameters = null, string? session = null)
    {
        var id = Interlocked.Increment(ref next);
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = answer;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { }, sessionId = session }, Options);
        await sending.WaitAsync();
        try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception exception) { pending.TryRemove(id, out _); answer.TrySetException(exception); }
        finally { sending.Release(); }
        return await answer.Task;
    }

    private async Task Receive()
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage) continue;
                using (var document = JsonDocument.Parse(message.ToArray())) Dispatch(document.RootElement);
                message.SetLength(0);
            }
        }
        catch (Exception) { }
        foreach (var waiting in pending.Values) waiting.TrySetException(new InvalidOperationException("Chromium closed the DevTools connection."));
    }

    private void Dispatch(JsonElement root)
    {
        if (root.TryGetProperty("id", out var id))
        {
            if (!pending.TryRemove(id.GetInt32(), out var answer)) return;
            if (root.TryGetProperty("error", out var error)) answer.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
            else answer.TrySetResult(root.GetProperty("result").Clone());
        }
        else if (root.TryGetProperty("method", out var method))
        {
            var session = root.TryGetProperty("sessionId", out var value) ? value.GetString() : null;
            Event?.Invoke(method.GetString()!, root.TryGetProperty("params", out var parameters) ? parameters.Clone() : default, session);
        }
    }

    public void Dispose()
    {
        try { socket.Abort(); } catch (Exception) { }
        socket.Dispose();
    }
}
