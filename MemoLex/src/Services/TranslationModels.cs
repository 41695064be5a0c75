namespace MemoLex.Services;

/// <summary>
/// One translated text and the provider that produced it ("DeepL" or "MyMemory").
/// </summary>
public sealed record TranslationResult(string Text, string Provider);

/// <summary>
/// Texts are in the order of the request, one per input text.
/// </summary>
public sealed record TranslationBatchResult(IReadOnlyList<string> Texts, string Provider);

/// <summary>
/// A translation failure whose message can be shown to the user as it is.
/// </summary>
public sealed class TranslationException : Exception
{
    public TranslationException(string message) : base(message) { }
}

/// <summary>
/// The DeepL key built into a release. No key ships with this build, so Get gives null and
/// TranslationClient uses MyMemory.
/// </summary>
internal static class BundledTranslationKey
{
    internal static string? Get() => null;
}
