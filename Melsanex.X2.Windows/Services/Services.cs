/*
 * Keeps the app's per-user files in one folder under local application data, with shared helpers
 * for Windows Hello prompts, picture resizing and a text log. The settings and keys are one JSON
 * object, encrypted with DPAPI for the current user, then written and read whole by Save and Load.
 * Log writes into the same root folder, so Forget clears the state, backups and vault but leaves
 * the log.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Security.Credentials.UI;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using WinRT.Interop;

namespace Melsanex.X2.Windows.Services;

// ============================================================  local store  ============================================================

public static class LocalStore
{
    /// <summary>
    /// Every path here and in Log is built from this folder, so moving it moves all stored data.
    /// </summary>
    public static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melsanex", "X2");
    public static string Backups { get; } = Path.Combine(Root, "backups");

    /// <summary>
    /// Computed on each access from Root, so it always follows Root.
    /// </summary>
    static string StateFile => Path.Combine(Root, "state.bin");

    // DPAPI with the current user's scope can't leave the machine or be read by another user
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Melsanex X2 for Windows, state v1");

    /// <summary>
    /// The JSON names are fixed by the attributes, so renaming a C# property does not change the
    /// stored file; a field missing from older JSON keeps the initializer default shown here.
    /// </summary>
    public sealed class State
    {
        [JsonPropertyName("backupKey")]    public string? BackupKey { get; set; }
        [JsonPropertyName("refreshToken")] public string? RefreshToken { get; set; }
        [JsonPropertyName("email")]        public string? Email { get; set; }
        [JsonPropertyName("backupFile")]   public string? BackupFile { get; set; }
        [JsonPropertyName("driveFileId")]  public string? DriveFileId { get; set; }
        [JsonPropertyName("backupTime")]   public DateTimeOffset? BackupTime { get; set; }
        [JsonPropertyName("deviceId")]     public string? DeviceId { get; set; }
        [JsonPropertyName("localKey")]     public string? LocalKey { get; set; }
        [JsonPropertyName("useHello")]     public bool UseHello { get; set; } = true;
        [JsonPropertyName("theme")]        public string Theme { get; set; } = "paper";
        [JsonPropertyName("lockMinutes")]  public int LockMinutes { get; set; } = 5;
        [JsonPropertyName("secretsHello")] public bool SecretsHello { get; set; } = true;
        [JsonPropertyName("spellcheck")]   public bool Spellcheck { get; set; } = false;

        /// <summary>The saved window placement; null until one has been saved.</summary>
        [JsonPropertyName("window")]       public int[]? Window { get; set; }

        /// <summary>
        /// The text is decoded anew on every read, so a malformed BackupKey throws FormatException
        /// here rather than when the state is loaded.
        /// </summary>
        [JsonIgnore] public byte[]? Key => BackupKey is null ? null : Convert.FromBase64String(BackupKey);
        [JsonIgnore] public byte[]? LocalVaultKey => LocalKey is null ? null : Convert.FromBase64String(LocalKey);
    }

    /// <summary>
    /// Any failure, whether a missing file, a DPAPI unprotect error or bad JSON, gives a fresh
    /// default State, so callers never see an exception.
    /// </summary>
    public static State Load()
    {
        try
        {
            if (!File.Exists(StateFile)) return new State();
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(StateFile), Entropy,
                                                DataProtectionScope.CurrentUser);
            // A stored literal null deserializes to null, which also falls back to defaults.
            return JsonSerializer.Deserialize<State>(plain) ?? new State();
        }
        catch { return new State(); }   // corrupted or written by another user: start fresh
    }

    /// <summary>
    /// Unlike Load, errors propagate to the caller here.
    /// </summary>
    public static void Save(State s)
    {
        Directory.CreateDirectory(Root);
        var plain = JsonSerializer.SerializeToUtf8Bytes(s);
        var protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // Writing to a side file and then moving it over the real one means a crash mid-write
        // leaves the previous state file whole.
        var tmp = StateFile + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);
        File.Move(tmp, StateFile, overwrite: true);
    }

    /// <summary>
    /// Each deletion has its own try, so a locked backups folder does not stop the vault from being
    /// removed.
    /// </summary>
    public static void Forget()
    {
        try { File.Delete(StateFile); } catch { }
        try { if (Directory.Exists(Backups)) Directory.Delete(Backups, recursive: true); } catch { }
        try
        {
            var vault = Path.Combine(Root, "vault");
            if (Directory.Exists(vault)) Directory.Delete(vault, recursive: true);
        }
        catch { }
    }

    /// <summary>Remove every backup file except keep.</summary>
    public static void TidyBackups(string keep)
    {
        // Both paths are made full and compared ignoring case, so a relative or differently cased
        // keep still matches; if keep is not in the folder, every file is deleted.
        if (!Directory.Exists(Backups)) return;
        foreach (var f in Directory.GetFiles(Backups))
            if (!string.Equals(Path.GetFullPath(f), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                try { File.Delete(f); } catch { }
    }
}

// ============================================================  Windows Hello  ============================================================

public static class Hello
{
    /// <summary>Whether this PC can ask for Hello right now: a PIN, a face, a fingerprint.</summary>
    public static async Task<bool> IsAvailableAsync()
    {
        // An exception counts as unavailable, so VerifyAsync then lets the caller through.
        try { return await UserConsentVerifier.CheckAvailabilityAsync() == UserConsentVerifierAvailability.Available; }
        catch { return false; }
    }

    /// <summary>Ask for Hello, attached to X2's own window. True when this PC has no Hello to ask for.</summary>
    public static async Task<bool> VerifyAsync(string why)
    {
        // With no Hello set up, verification passes rather than blocking the user.
        if (!await IsAvailableAsync()) return true;
        try
        {
            // The prompt is parented to the main window through its handle; a cancel, failure or
            // any exception yields false.
            var hwnd = WindowNative.GetWindowHandle(App.Window!);
            var result = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(hwnd, why);
            return result == UserConsentVerificationResult.Verified;
        }
        catch { return false; }
    }
}

// ============================================================  pictures  ============================================================

public static class Pictures
{
    /// <summary>
    /// Longest allowed side in pixels after resizing.
    /// </summary>
    public const int MaxSide = 2048;

    /// <summary>Decode a picture, shrink it to fit MaxSide on its longest side, and re-encode it as PNG,
    /// or as JPEG at 90% quality.</summary>
    public static async Task<byte[]> SizeForNoteAsync(byte[] source, bool png)
    {
        // The source bytes are copied into a stream and rewound, because the decoder reads from
        // the current position.
        using var input = new InMemoryRandomAccessStream();
        await input.WriteAsync(source.AsBuffer());
        input.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(input);

        // JPEG has no alpha, so its pixels ignore it.
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            png ? BitmapAlphaMode.Premultiplied : BitmapAlphaMode.Ignore,
            new BitmapTransform(),
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);

        // PNG gets the default encoder; JPEG is given an ImageQuality of 0.9.
        using var output = new InMemoryRandomAccessStream();
        BitmapEncoder encoder = png
            ? await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output)
            : await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output, new BitmapPropertySet
            {
                ["ImageQuality"] = new BitmapTypedValue(0.9, global::Windows.Foundation.PropertyType.Single)
            });

        encoder.SetSoftwareBitmap(bitmap);
        // A 4000×3000 picture gives k = 2048/4000 = 0.512, so it becomes 2048×1536; pictures at or
        // under 2048 keep their size but are still re-encoded.
        var longest = Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
        if (longest > MaxSide)
        {
            var k = (double)MaxSide / longest;
            // The floor of 1 stops an extreme strip collapsing to zero: 10000×2 scales the 2 to
            // 0.41, which rounds to 0 and becomes 1.
            encoder.BitmapTransform.ScaledWidth = (uint)Math.Max(1, Math.Round(bitmap.PixelWidth * k));
            encoder.BitmapTransform.ScaledHeight = (uint)Math.Max(1, Math.Round(bitmap.PixelHeight * k));
            // Fant interpolation is applied only when shrinking.
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        }
        // The encoded bytes exist in output only after the flush, so this must come before
        // reading.
        await encoder.FlushAsync();

        using var ms = new MemoryStream();
        // Reading starts at position 0 of output regardless of where the encoder left its
        // position.
        using (var stream = output.GetInputStreamAt(0).AsStreamForRead())
            await stream.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Matching is on the lowercased extension; no extension or an unknown one gives
    /// application/octet-stream.
    /// </summary>
    public static string Mime(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream",
        };
    }
}

// ============================================================  log  ============================================================

/// <summary>
/// One small log file, started over once it grows past 512 KB. One writer at a time.
/// </summary>
public static class Log
{
    /// <summary>
    /// Serializes writers within this process, so the size check and the append happen together.
    /// </summary>
    static readonly object Gate = new();

    public static string File => Path.Combine(LocalStore.Root, "x2.log");

    /// <summary>Stamp a line. Never throws: a log that can't write is the log's problem, not X2's.</summary>
    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LocalStore.Root);
                var old = new FileInfo(File);
                // Past 524,288 bytes the whole file is deleted, so the log restarts with the line
                // being written.
                if (old.Exists && old.Length > 512 * 1024) old.Delete();
                // Timestamps use local time, with no time zone recorded.
                System.IO.File.AppendAllText(File, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>Name where something failed, and the error it failed with: type and message only.</summary>
    public static void Error(string where, Exception e) => Write($"{where} failed: {e.GetType().Name}: {e.Message}");
}
