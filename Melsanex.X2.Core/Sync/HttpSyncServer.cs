using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melsanex.X2.Core.Sync;

/// <summary>
/// x2-sync. Every request carries <c>Authorization: Bearer</c> (the
/// token), <c>X-X2-Vault</c> (the vault name), <c>X-X2-Device</c> (this
/// device's id) and <c>X-X2-Device-Name</c>. Nothing about the vault
/// <b>key</b> is sent: only the token and the identifiers go out.
/// </summary>
public sealed class HttpSyncServer : ISyncServer
{
    public const string DefaultUrl = "https://x2-sync.example";

    private readonly HttpClient _http;
    private readonly string _base;
    private readonly SyncKeys _keys;
    private readonly string _device;
    private readonly string _deviceName;

    /// <param name="keys">
    /// Vault name + access token, used for the <c>X-X2-Vault</c> and
    /// <c>Authorization</c> headers.
    /// </param>
    /// <param name="device">This device's id, sent as <c>X-X2-Device</c>.</param>
    /// <param name="deviceName">
    /// The display name of this device, sent on every request as
    /// <c>X-X2-Device-Name</c>.
    /// </param>
    public HttpSyncServer(SyncKeys keys, string device, string deviceName, string? baseUrl = null, HttpClient? http = null)
    {
        _keys = keys;
        _device = device;
        _deviceName = deviceName;
        _base = (baseUrl ?? DefaultUrl).TrimEnd('/');
        // The ten-minute timeout applies only to a client created here. A passed-in HttpClient
        // keeps its own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// The Google token for this account, if it has one. When set, it is
    /// sent on every request as <c>X-X2-Google</c>.
    /// </summary>
    public string? GoogleToken { get; set; }

    private HttpRequestMessage Req(HttpMethod m, string path)
    {
        var r = new HttpRequestMessage(m, _base + path);
        if (GoogleToken != null) r.Headers.Add("X-X2-Google", GoogleToken);
        r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _keys.Token);
        r.Headers.Add("X-X2-Vault", _keys.Vault);
        r.Headers.Add("X-X2-Device", _device);
        r.Headers.Add("X-X2-Device-Name", _deviceName);
        return r;
    }

    private async Task<JsonObject> SendJson(HttpRequestMessage req, CancellationToken ct)
    {
        using var res = await _http.SendAsync(req, ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        JsonObject? o = null;
        // A body that isn't a JSON object leaves o null instead of throwing, so an error reply
        // still turns into a SyncException built from the status code alone.
        try { o = JsonNode.Parse(body) as JsonObject; } catch (JsonException) { }
        if (!res.IsSuccessStatusCode)
        {
            var code = o?["error"]?.GetValue<string>();
            var msg = o?["message"]?.GetValue<string>() ?? $"The sync server answered {(int)res.StatusCode}.";
            throw new SyncException(msg, (int)res.StatusCode, code);
        }
        // Status 0 marks a success reply whose body wasn't a JSON object, which keeps it apart
        // from real HTTP status codes.
        return o ?? throw new SyncException("The sync server sent something X2 couldn't read.", 0, null);
    }

    public async Task<long> ClaimAsync(CancellationToken ct)
    {
        var o = await SendJson(Req(HttpMethod.Post, "/v1/claim"), ct);
        return o["seq"]?.GetValue<long>() ?? 0;
    }

    public async Task<(IReadOnlyList<RemoteItem> Items, bool Full, long Cursor)> PullAsync(long since,
        CancellationToken ct)
    {
        // The server returns at most 500 items per call. The caller keeps pulling while "more" is
        // true, passing in the returned seq as the next since.
        var o = await SendJson(Req(HttpMethod.Get, $"/v1/pull?since={since}&limit=500"), ct);
        var list = new List<RemoteItem>();
        var arr = o["items"]?.AsArray() ?? new JsonArray();
        foreach (var n in arr)
        {
            if (n is not JsonObject io) continue;
            var b64 = io["body"]?.GetValue<string>();
            list.Add(new RemoteItem(
                io["id"]!.GetValue<string>(),
                io["seq"]!.GetValue<long>(),
                io["deleted"]?.GetValue<bool>() ?? false,
                b64 is null ? null : Convert.FromBase64String(b64),
                io["updatedAt"]?.GetValue<long>() ?? 0));
        }
        // A reply without a seq yields 0, the same as ClaimAsync.
        return (list, o["more"]?.GetValue<bool>() ?? false, o["seq"]?.GetValue<long>() ?? 0);
    }

    public async Task<IReadOnlyList<PushResult>> PushAsync(IReadOnlyList<PushItem> items, CancellationToken ct)
    {
        var arr = new JsonArray();
        foreach (var it in items)
        {
            var o = new JsonObject { ["id"] = it.Id, ["base"] = it.Base };
            // Body is only read for edits, so a deletion never sends one.
            if (it.Deleted) o["deleted"] = true;
            else o["body"] = Convert.ToBase64String(it.Body);
            arr.Add(o);
        }
        var req = Req(HttpMethod.Post, "/v1/push");
        req.Content = new StringContent(new JsonObject { ["items"] = arr }.ToJsonString(), Encoding.UTF8, "application/json");
        var s = await SendJson(req, ct);
        var list = new List<PushResult>();
        var res = s["results"]?.AsArray() ?? new JsonArray();
        foreach (var n in res)
        {
            if (n is not JsonObject io) continue;
            list.Add(new PushResult(
                io["id"]?.GetValue<string>() ?? "",
                io["ok"]?.GetValue<bool>() ?? false,
                io["seq"]?.GetValue<long>() ?? 0,
                io["conflict"]?.GetValue<bool>() ?? false,
                io["error"]?.GetValue<string>()));
        }
        return list;
    }

    public async Task<bool> HasBlobAsync(string id, CancellationToken ct)
    {
        // HEAD returns no body, so this checks the status directly instead of going through
        // SendJson.
        using var r = await _http.SendAsync(Req(HttpMethod.Head, $"/v1/blob/{id}"), ct);
        // 404 means the blob is absent, which is a normal answer. Every other non-success status
        // throws.
        if (r.StatusCode == System.Net.HttpStatusCode.NotFound) return false;
        if (!r.IsSuccessStatusCode)
            throw new SyncException($"The sync server answered {(int)r.StatusCode}.", (int)r.StatusCode, null);
        return true;
    }

    public async Task PutBlobAsync(string id, Stream sealedBlob, CancellationToken ct)
    {
        var req = Req(HttpMethod.Put, $"/v1/blob/{id}");
        req.Content = new StreamContent(sealedBlob);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // Content-Length is computed from the remaining bytes, not the
        // whole stream — a seekable stream may already be positioned
        // past zero, and only the rest of it is sent.
        if (sealedBlob.CanSeek) req.Content.Headers.ContentLength = sealedBlob.Length - sealedBlob.Position;
        await SendJson(req, ct);
    }

    public async Task<Stream?> GetBlobAsync(string id, CancellationToken ct)
    {
        // ResponseHeadersRead lets the status be checked before the body is read, so a 404 or
        // error never downloads a blob.
        var res = await _http.SendAsync(Req(HttpMethod.Get, $"/v1/blob/{id}"), HttpCompletionOption.ResponseHeadersRead, ct);
        // A missing blob gives null, not an exception. Each early return disposes the response
        // first.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) { res.Dispose(); return null; }
        if (!res.IsSuccessStatusCode)
        {
            var code = (int)res.StatusCode;
            res.Dispose();
            throw new SyncException($"The sync server answered {code}.", code, null);
        }
        // Disposing the HttpResponseMessage would cut the response
        // stream off, so copy it to a memory stream first, which also
        // lets the caller seek.
        var ms = new MemoryStream();
        try
        {
            var rs = await res.Content.ReadAsStreamAsync(ct);
            await rs.CopyToAsync(ms, ct);
        }
        finally { res.Dispose(); }
        // The copy leaves the position at the end, so it is rewound for the caller to read from
        // the start.
        ms.Position = 0;
        return ms;
    }
}
