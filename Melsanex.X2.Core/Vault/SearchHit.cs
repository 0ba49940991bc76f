using Melsanex.X2.Core.Backup;

namespace Melsanex.X2.Core.Vault;

/// <summary>
/// One match from <see cref="VaultIndex.Search"/> – the note, where the match
/// lives, and a snippet around it.
/// </summary>
public sealed record SearchHit(
    Note Note,
    IReadOnlyList<Book> Path,
    string Where,                // label: "Title", "Locked", "Hidden password", "Note" or "In <book>"
    string Snippet,
    int MatchStart,
    int MatchLength);
