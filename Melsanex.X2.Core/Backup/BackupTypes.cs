/*
 * Holds the backup header, which is read from and written to a JSON object with short keys, and
 * plain records for books and notes. Parse reads each field loosely: a missing or wrongly typed
 * string becomes null, and a missing number falls back to a default. Malformed JSON or a missing
 * fileWrap raises BackupException, and ToJson writes the same keys back.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Melsanex.X2.Core.Backup;

public sealed record BackupHeader(int Version, string KeyId, int Iterations, string PasswordSalt,
    string PasswordWrap, string RecoverySalt, string RecoveryWrap, string FileWrap)
{
    /// <summary>
    /// For example, {"fileWrap":"x"} gives Version 0, KeyId "", Iterations 210000, and null salts
    /// and wraps.
    /// </summary>
    public static BackupHeader Parse(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            static string Name(string k, JsonElement r)
            { return r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : null!; }
            static int Int(string k, int d, JsonElement r)
            { return r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : d; }
            return new BackupHeader(
                Int("v", 0, r), Name("id", r) ?? "", Int("iter", 210000, r),
                Name("pwSalt", r), Name("pwWrap", r), Name("recSalt", r), Name("recWrap", r),
                Name("fileWrap", r) ?? throw new BackupException("This backup file is damaged."));
        }
        catch (JsonException) { throw new BackupException("This backup file is damaged."); }
    }

    /// <summary>
    /// The keys match the ones Parse reads, so a header round-trips; null fields are written as
    /// JSON null, which Parse reads back as null.
    /// </summary>
    public string ToJson() => Encoding.UTF8.GetString(JsonSerializer.SerializeToUtf8Bytes(
        new Dictionary<string, object?>
        {
            ["v"] = this.Version, ["id"] = this.KeyId, ["iter"] = this.Iterations,
            ["pwSalt"] = this.PasswordSalt, ["pwWrap"] = this.PasswordWrap,
            ["recSalt"] = this.RecoverySalt, ["recWrap"] = this.RecoveryWrap,
            ["fileWrap"] = this.FileWrap,
        }));
}

public sealed record Book(long Id, string Name, string Icon, long? ParentId, bool Locked, bool Hidden,
    int SortOrder, long CreatedAt, long UpdatedAt, string Banner, int? Color, long? DeletedAt);

public sealed record Note(long Id, long BookId, string Title, string Content, string Plain,
    long CreatedAt, long UpdatedAt, string Cover, int? PageColor, int SortOrder, long? DeletedAt);
