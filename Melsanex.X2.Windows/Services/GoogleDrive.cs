using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Melsanex.X2.Windows.Services;

/// <summary>
/// The Google account the phone backs up to: sign-in in the user's browser (Google's flow for
/// installed programs, a loopback redirect and PKCE), then the X2 backups in the account's Drive
/// app folder, newest first, and downloading one.
///
/// The OAuth client is read from the settings X2_GOOGLE_CLIENT_ID and X2_GOOGLE_CLIENT_SECRET
/// (environment variables). None is shipped; without one the Google buttons stay hidden.
/// </summary>
public sealed class GoogleDrive
{
    private const string AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    private const string TokenUrl = "https://oauth2.googleapis.com/token";
    private const string FilesUrl = "https://www.googleapis.com/drive/v3/files";
    private const string Scopes = "openid email https://www.googleapis.com/auth/drive.appdata";

    private static string? ClientId => Environment.GetEnvironmentVariable("X2_GOOGLE_CLIENT_ID") is { Length: > 0 } id ? id : null;
    private static string? ClientSecret => Environment.GetEnvironmentVariable("X2_GOOGLE_CLIENT_SECRET");

    /// <summary>Whether an OAuth client id is set.</summary>
    public static bool IsConfigured => ClientId is not null;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };
    private string? _access;
    private DateTimeOffset _accessUntil;

    public GoogleDrive(string? refreshToken, string? email)
    {
        RefreshToken = refreshToken;
        Email = email;
    }

    public string? RefreshToken { get; private set; }
    public string? Email { get; private set; }

    /// <summary>The browser has come back to X2 with Google's answer. May be raised off the UI thread.</summary>
    public event Action? BrowserDone;

    /// <summary>An error Google answered with; the message is Google's, or one the user can read.</summary>
    public sealed class DriveException(string message) : Exception(message);

    /// <summary>One X2 backup on Drive.</summary>
    public sealed record BackupItem(string Id, string Name, DateTimeOffset Modified, long Size);

    /// <summary>Signs in in the browser; afterwards <see cref="RefreshToken"/> and <see cref="Email"/> are set.</summary>
    public async Task SignInAsync(CancellationToken ct)
    {
        var clientId = ClientId ?? throw new DriveException("Google sign-in isn't set up in this copy of X2.");
        var verifier = B64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = B64Url(RandomNumberGenerator.GetBytes(16));

        // A free loopback port: Google sends the browser back there with the code.
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        var redirect = $"http://127.0.0.1:{port}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect);
        listener.Start();

        var url = AuthUrl + "?" + Form(("client_id", clientId), ("redirect_uri", redirect), ("response_type", "code"),
            ("scope", Scopes), ("code_challenge", challenge), ("code_challenge_method", "S256"), ("state", state),
            ("access_type", "offline"), ("prompt", "consent"));
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        HttpListenerContext ctx;
        using (ct.Register(listener.Stop))
        {
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
        }
        var query = ctx.Request.QueryString;
        var page = Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><title>X2</title>"
            + "<p style=\"font:16px sans-serif;margin:40px\">You can close this tab and go back to X2.</p>");
        ctx.Response.ContentType = "text/html; charset=utf-8";
        await ctx.Response.OutputStream.WriteAsync(page, ct);
        ctx.Response.Close();
        BrowserDone?.Invoke();

        if (query["error"] is { } error) throw new DriveException(error == "access_denied" ? "Sign-in was cancelled." : "Google said: " + error);
        if (query["state"] != state || query["code"] is not { } code) throw new DriveException("Google's answer didn't match this sign-in. Try again.");

        var token = await TokenAsync(ct, ("code", code), ("code_verifier", verifier), ("grant_type", "authorization_code"),
            ("redirect_uri", redirect));
        RefreshToken = token["refresh_token"]?.GetValue<string>() ?? throw new DriveException("Google didn't give X2 lasting access. Try again.");
        Email = EmailOf(token["id_token"]?.GetValue<string>()) ?? Email;
    }

    /// <summary>The account's X2 backups, newest first.</summary>
    public async Task<IReadOnlyList<BackupItem>> ListBackupsAsync(CancellationToken ct = default)
    {
        var items = new List<BackupItem>();
        string? pageToken = null;
        do
        {
            var url = FilesUrl + "?" + Form(("spaces", "appDataFolder"), ("q", "trashed = false"),
                ("orderBy", "modifiedTime desc"), ("fields", "nextPageToken,files(id,name,size,modifiedTime)"), ("pageSize", "100"))
                + (pageToken is null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using var res = await SendAsync(new HttpRequestMessage(HttpMethod.Get, url), ct);
            var o = await ReadAsync(res, ct);
            // Drive's `name contains` matches only the start of words, so the ending is checked here.
            foreach (var f in o["files"] as JsonArray ?? [])
                if (f?["id"]?.GetValue<string>() is { } id && f["name"]?.GetValue<string>() is { } name
                    && name.EndsWith(".x2backup", StringComparison.OrdinalIgnoreCase))
                    items.Add(new BackupItem(id, name,
                        DateTimeOffset.TryParse(f["modifiedTime"]?.GetValue<string>(), out var at) ? at : DateTimeOffset.MinValue,
                        long.TryParse(f["size"]?.GetValue<string>(), out var size) ? size : 0));
            pageToken = o["nextPageToken"]?.GetValue<string>();
        } while (pageToken is not null);
        return items.OrderByDescending(i => i.Modified).ToList();
    }

    /// <summary>Downloads a backup into LocalStore.Backups and returns its path.</summary>
    public async Task<string> DownloadAsync(BackupItem item, IProgress<double>? progress = null, CancellationToken ct = default,
        IProgress<(long received, long expected)>? bytes = null)
    {
        using var res = await SendAsync(new HttpRequestMessage(HttpMethod.Get, $"{FilesUrl}/{Uri.EscapeDataString(item.Id)}?alt=media"), ct,
            HttpCompletionOption.ResponseHeadersRead);
        if (!res.IsSuccessStatusCode) await ReadAsync(res, ct);
        var expected = res.Content.Headers.ContentLength ?? item.Size;
        Directory.CreateDirectory(LocalStore.Backups);
        var path = Path.Combine(LocalStore.Backups, "drive-" + item.Modified.UtcDateTime.ToString("yyyyMMddHHmmss") + ".x2backup");
        var tmp = path + ".part";
        await using (var from = await res.Content.ReadAsStreamAsync(ct))
        await using (var to = File.Create(tmp))
        {
            var buf = new byte[81920];
            long received = 0;
            int n;
            while ((n = await from.ReadAsync(buf, ct)) > 0)
            {
                await to.WriteAsync(buf.AsMemory(0, n), ct);
                received += n;
                if (expected > 0) progress?.Report(Math.Min(1, (double)received / expected));
                bytes?.Report((received, expected));
            }
        }
        File.Move(tmp, path, overwrite: true);
        return path;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct,
        HttpCompletionOption how = HttpCompletionOption.ResponseContentRead)
    {
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessTokenAsync(ct));
        return await Http.SendAsync(req, how, ct);
    }

    private async Task<string> AccessTokenAsync(CancellationToken ct)
    {
        if (_access is not null && DateTimeOffset.Now < _accessUntil) return _access;
        if (RefreshToken is null) throw new DriveException("Sign in to Google again.");
        var token = await TokenAsync(ct, ("refresh_token", RefreshToken), ("grant_type", "refresh_token"));
        _access = token["access_token"]?.GetValue<string>() ?? throw new DriveException("Google didn't let X2 in. Sign in again.");
        // A minute early, so a token never runs out in the middle of a call.
        _accessUntil = DateTimeOffset.Now.AddSeconds((token["expires_in"]?.GetValue<int>() ?? 3600) - 60);
        if (token["id_token"]?.GetValue<string>() is { } id) Email = EmailOf(id) ?? Email;
        return _access;
    }

    private static async Task<JsonObject> TokenAsync(CancellationToken ct, params (string, string)[] fields)
    {
        var all = fields.Append(("client_id", ClientId ?? "")).ToList();
        if (ClientSecret is { Length: > 0 } secret) all.Add(("client_secret", secret));
        using var res = await Http.PostAsync(TokenUrl, new FormUrlEncodedContent(all.Select(f => KeyValuePair.Create(f.Item1, f.Item2))), ct);
        const string failed = "Google sign-in failed. Sign in again.";
        var o = await ReadAsync(res, ct, failed);
        return o["access_token"] is not null ? o : throw new DriveException(failed);
    }

    /// <summary>
    /// The answer as JSON; an error answer becomes a DriveException with Google's message: Drive's
    /// error.message, or the sign-in's error_description, else the fallback.
    /// </summary>
    private static async Task<JsonObject> ReadAsync(HttpResponseMessage res, CancellationToken ct, string? fallback = null)
    {
        JsonObject? o = null;
        try { o = JsonNode.Parse(await res.Content.ReadAsStringAsync(ct)) as JsonObject; } catch (System.Text.Json.JsonException) { }
        if (res.IsSuccessStatusCode) return o ?? new JsonObject();
        var message = o?["error"] is JsonObject e ? e["message"]?.GetValue<string>() : o?["error_description"]?.GetValue<string>();
        throw new DriveException(message ?? fallback ?? $"Google Drive answered {(int)res.StatusCode}.");
    }

    /// <summary>The email in the id token Google just handed over.</summary>
    private static string? EmailOf(string? idToken)
    {
        var parts = idToken?.Split('.');
        if (parts is not { Length: 3 }) return null;
        var b64 = parts[1].Replace('-', '+').Replace('_', '/');
        try { return JsonNode.Parse(Convert.FromBase64String(b64.PadRight((b64.Length + 3) / 4 * 4, '=')))?["email"]?.GetValue<string>(); }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or InvalidOperationException) { return null; }
    }

    private static string Form(params (string Key, string Value)[] fields) =>
        string.Join("&", fields.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value)));

    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
