/*
 * Saved mnemonic note; Origin defaults to "local", CloudId and AccountKey to null.
 */
namespace MemoLex.Core;

public sealed record StoredMnemonic(
    string Id,
    string NoteType,
    string Text,
    string? CloudId = null,
    string Origin = "local",
    string? AccountKey = null);
