namespace Melsanex.X2.Core.Notes;

/// <summary>A text run's inline format.</summary>
public sealed record Fmt(
  InlineStyle? Inline = default,
  long? NoteId = default,
  int? Color = default,
  int? Mark = default,
  int? Size = default,
  int? SecretColor = default,
  bool Quick = default,
  bool Partial = default);
