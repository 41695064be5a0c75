namespace MemoLex.Core;

/// <summary>
/// One displayable fragment of a recognized sentence.
/// Value equality so callers and tests can verify the exported structure directly.
/// </summary>
/// <param name="Text">The literal text. For punctuation/whitespace this carries the symbol itself.</param>
/// <param name="LookupWord">The matched word when this fragment is a queryable word; null otherwise.</param>
public sealed record SentencePart(string Text, string? LookupWord)
{
    /// <summary>
    /// True only for queryable words. Punctuation and whitespace parts carry a null LookupWord.
    /// </summary>
    public bool IsWord => LookupWord is not null;
}
