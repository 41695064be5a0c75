namespace MemoLex;

/// <summary>
/// What ContextSentenceEditor hands to its save callback: the form's checked values, trimmed,
/// with a blank source already replaced by the default and the tags parsed.
/// </summary>
internal sealed record ContextSentenceDraft(string Word, string Sentence, string Translation, string Source, IReadOnlyList<string> Tags);
