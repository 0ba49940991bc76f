// Stand-in for the x2-sync server, which can't be had here: a small working replacement written
// from what HttpSyncServer and LiveChannel send and read. It keeps every vault in memory, in one
// process. Bodies and blobs arrive sealed end-to-end; it stores them as they come.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Melsanex.X2.Stubs;

public static class SyncServer
{
    private sealed record Item(string Id, long Seq, bool Deleted, byte[]? Body, long UpdatedAt);

    private sealed class Vault(string token)
    {
        public readonly string Token = token;
        public readonly object Gate = new();
        public long Seq;
        public readonly Dictionary<string, Item> Items = new();
        public readonly Dictionary<string, byte[]> Blobs = new();
        public readonly List<(WebSocket Socket, SemaphoreSlim Sending)> Live = new();
    }

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var vaults = new Dictionary<string, Vault>();
        app.UseWebSockets();

        // Who is asking, and for which vault. A call for a vault never claimed is 404 no_vault; a
        // vault claimed by another token is refused.
        IResult? Check(HttpRequest req, bool claiming, out Vault vault, out string device)
        {
            vault = null!;
            var auth = req.Headers.Authorization.ToString();
            var name = req.Headers["X-X2-Vault"].ToString();
            device = req.Headers["X-X2-Device"].ToString();
            if (!auth.StartsWith("Bearer ") || auth.Length == 7 || name.Length == 0 || device.Length == 0
                || req.Headers["X-X2-Device-Name"].Count == 0)
                return Error(401, "unauthorized", "Sign in again.");
            var token = auth[7..];
            lock (vaults)
            {
                if (!vaults.TryGetValue(name, out var found))
                {
                    if (!claiming) return Error(404, "no_vault", "This vault isn't on the sync server. Turn on Sync with your PC in X2 on your phone.");
                    vaults[name] = found = new Vault(token);
                }
                if (found.Token != token) return Error(403, "forbidden", "This vault belongs to someone else.");
                vault = found;
            }
            return null;
        }

        static IResult Error(int status, string code, string message) =>
            Results.Json(new JsonObject { ["error"] = code, ["message"] = message }, statusCode: status);

        app.MapPost("/v1/claim", (HttpRequest req) =>
        {
            if (Check(req, true, out var v, out _) is { } refused) return refused;
            lock (v.Gate) return Results.Json(new JsonObject { ["seq"] = v.Seq });
        });

        app.MapGet("/v1/pull", (HttpRequest req, long since, int? limit) =>
        {
            if (Check(req, false, out var v, out _) is { } refused) return refused;
            lock (v.Gate)
            {
                var newer = v.Items.Values.Where(i => i.Seq > since).OrderBy(i => i.Seq).ToList();
                var page = newer.Take(Math.Clamp(limit ?? 500, 1, 500)).ToList();
                var items = new JsonArray();
                foreach (var i in page)
                    items.Add(new JsonObject
                    {
                        ["id"] = i.Id, ["seq"] = i.Seq, ["deleted"] = i.Deleted,
                        ["body"] = i.Body is null ? null : Convert.ToBase64String(i.Body), ["updatedAt"] = i.UpdatedAt,
                    });
                var more = newer.Count > page.Count;
                return Results.Json(new JsonObject { ["items"] = items, ["more"] = more, ["seq"] = more ? page[^1].Seq : v.Seq });
            }
        });

        app.MapPost("/v1/push", async (HttpRequest req) =>
        {
            if (Check(req, false, out var v, out var device) is { } refused) return refused;
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject { } body || body["items"] is not JsonArray items)
                return Error(400, "bad_request", "The push couldn't be read.");
            var results = new JsonArray();
            var taken = false;
            long seq;
            lock (v.Gate)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                foreach (var node in items)
                {
                    var id = node?["id"]?.GetValue<string>();
                    if (id is null) continue;
                    var held = v.Items.TryGetValue(id, out var current) ? current.Seq : 0;
                    if ((node!["base"]?.GetValue<long>() ?? 0) != held)
                    {
                        results.Add(new JsonObject { ["id"] = id, ["ok"] = false, ["seq"] = held, ["conflict"] = true, ["error"] = "conflict" });
                        continue;
                    }
                    var deleted = node["deleted"]?.GetValue<bool>() ?? false;
                    var b64 = node["body"]?.GetValue<string>();
                    if (!deleted && b64 is null)
                    {
                        results.Add(new JsonObject { ["id"] = id, ["ok"] = false, ["seq"] = held, ["conflict"] = false, ["error"] = "no_body" });
                        continue;
                    }
                    v.Items[id] = new Item(id, ++v.Seq, deleted, deleted ? null : Convert.FromBase64String(b64!), now);
                    results.Add(new JsonObject { ["id"] = id, ["ok"] = true, ["seq"] = v.Seq, ["conflict"] = false });
                    taken = true;
                }
                seq = v.Seq;
            }
            if (taken) await TellAsync(v, new JsonObject { ["type"] = "changed", ["from"] = device, ["seq"] = seq }.ToJsonString());
            return Results.Json(new JsonObject { ["results"] = results });
        });

        app.MapMethods("/v1/blob/{id}", ["HEAD", "GET"], (HttpRequest req, string id) =>
        {
            if (Check(req, false, out var v, out _) is { } refused) return refused;
            byte[]? blob;
            lock (v.Gate) blob = v.Blobs.GetValueOrDefault(id);
            if (blob is null) return Results.NotFound();
            return HttpMethods.IsHead(req.Method) ? Results.Ok() : Results.Bytes(blob, "application/octet-stream");
        });

        app.MapPut("/v1/blob/{id}", async (HttpRequest req, string id) =>
        {
            if (Check(req, false, out var v, out _) is { } refused) return refused;
            var copy = new MemoryStream();
            await req.Body.CopyToAsync(copy);
            lock (v.Gate) v.Blobs[id] = copy.ToArray();
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        app.Map("/v1/live", async (HttpContext ctx) =>
        {
            if (Check(ctx.Request, false, out var v, out _) is { } refused) { await refused.ExecuteAsync(ctx); return; }
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var entry = (ws, new SemaphoreSlim(1, 1));
            lock (v.Gate) v.Live.Add(entry);
            try
            {
                var buf = new byte[1024];
                while (ws.State == WebSocketState.Open)
                {
                    var got = await ws.ReceiveAsync(buf, ctx.RequestAborted);
                    if (got.MessageType == WebSocketMessageType.Close) break;
                    if (got.MessageType == WebSocketMessageType.Text && Encoding.UTF8.GetString(buf, 0, got.Count) == "ping")
                        await SendAsync(entry, "pong");
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { lock (v.Gate) v.Live.Remove(entry); }
        });

        return app;
    }

    private static async Task TellAsync(Vault v, string message)
    {
        List<(WebSocket, SemaphoreSlim)> sockets;
        lock (v.Gate) sockets = v.Live.ToList();
        foreach (var s in sockets)
            try { await SendAsync(s, message); } catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
    }

    private static async Task SendAsync((WebSocket Socket, SemaphoreSlim Sending) s, string text)
    {
        await s.Sending.WaitAsync();
        try { await s.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { s.Sending.Release(); }
    }
}
