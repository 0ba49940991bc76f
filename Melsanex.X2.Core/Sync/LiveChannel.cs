/*
 * Keeps a background WebSocket open to the relay's live endpoint and turns each "changed" message
 * from another device into a Changed event carrying its sequence number. Start launches the single
 * reconnect loop, and DisposeAsync cancels the shared token and waits for that loop to end.
 * Connection fires only when IsConnected actually flips, and both events are raised from the
 * loop's thread-pool task. While a connection is open, a companion task sends "ping" every 25
 * seconds.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melsanex.X2.Core.Sync;

/// The PC's WebSocket to its vault's relay room. Push-only: while the socket is open it gets
/// `{type:"changed"}` the moment another device's push commits, so a watcher pulls on
/// demand.
public sealed class LiveChannel : IAsyncDisposable
{
    public event Action<long>? Changed;
    public event Action<bool>? Connection;
    public bool IsConnected { get; private set; }

    private readonly CancellationTokenSource _stop = new();
    private readonly SyncKeys _keys;
    private readonly string _device, _deviceName;
    private readonly Uri _url;
    private Task? _loop;

    public LiveChannel(SyncKeys keys, string device, string deviceName, string? baseUrl = null)
    {
        _keys = keys; _device = device; _deviceName = deviceName;
        var baseUri = (baseUrl ?? HttpSyncServer.DefaultUrl).TrimEnd('/');
        var ws = baseUri.StartsWith("https://") ? "wss://" + baseUri[8..]
            : baseUri.StartsWith("http://") ? "ws://" + baseUri[7..] : baseUri;
        _url = new Uri(ws + "/v1/live");
    }

    public void Start()
    {
        // Only the first call starts a loop, and later calls return without doing anything.
        if (_loop is not null) return;
        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var wait = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            // A new socket is built on each attempt because a ClientWebSocket cannot connect again
            // after it closes or fails.
            using var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", "Bearer " + _keys.Token);
            ws.Options.SetRequestHeader("X-X2-Vault", _keys.Vault);
            ws.Options.SetRequestHeader("X-X2-Device", _device);
            ws.Options.SetRequestHeader("X-X2-Device-Name", _deviceName);
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            try
            {
                await ws.ConnectAsync(_url, ct);
                // A successful connect resets the backoff, so the next outage starts again at 1
                // second.
                wait = TimeSpan.FromSeconds(1);
                SetConnected(true);
                // The ping task's token is linked to the stop token, so it ends on dispose or when
                // this connection ends.
                using var pinger = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _ = PingAsync(ws, pinger.Token);
                var buf = new byte[4096];
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    var sb = new StringBuilder();
                    WebSocketReceiveResult res;
                    // A message can span several 4096-byte reads, so the chunks are joined until
                    // EndOfMessage.
                    do
                    {
                        res = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                        if (res.MessageType == WebSocketMessageType.Close) break;
                        sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                    } while (!res.EndOfMessage);
                    if (res.MessageType == WebSocketMessageType.Close) break;
                    Handle(sb.ToString());
                }
                pinger.Cancel();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { /* reconnect below */ }
            SetConnected(false);
            // The delay takes the stop token, so dispose does not wait out the backoff.
            try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { break; }
            // The wait doubles and is capped at 30 seconds: 1, 2, 4, 8, 16, 30, 30 and so on.
            wait = TimeSpan.FromSeconds(Math.Min(30, wait.TotalSeconds * 2));
        }
    }

    private static async Task PingAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var ping = Encoding.ASCII.GetBytes("ping");
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                await Task.Delay(TimeSpan.FromSeconds(25), ct);
                await ws.SendAsync(new ArraySegment<byte>(ping), WebSocketMessageType.Text, true, ct);
            }
        }
        catch { /* the receive loop owns the socket's fate */ }
    }

    private void Handle(string text)
    {
        if (text == "pong") return;
        try
        {
            // A "type" that is not a string makes GetValue throw, and the catch below ignores it.
            if (JsonNode.Parse(text) is not JsonObject o || o["type"]?.GetValue<string>() != "changed") return;
            if (o["from"]?.GetValue<string>() == _device) return; // echo of our own push
            // A missing or non-numeric seq is reported as 0.
            Changed?.Invoke(SyncRecord.Number(o["seq"]) ?? 0);
        }
        catch { /* malformed - ignore */ }
    }

    private void SetConnected(bool on)
    {
        if (IsConnected == on) return;
        IsConnected = on;
        Connection?.Invoke(on);
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // The token is disposed only after the loop that uses it has finished.
        if (_loop is not null) { try { await _loop; } catch { } }
        _stop.Dispose();
    }
}
