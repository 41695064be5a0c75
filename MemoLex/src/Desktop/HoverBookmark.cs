namespace MemoLex.Desktop;

/// <summary>
/// Where the hover window's bookmark button would save a word: the account generation it was read
/// under, the cloud notepad's id and title (or, without a notepad, the reason shown instead), and
/// whether the word is already in it or on its way.
/// </summary>
internal readonly record struct HoverBookmark(int Account, string Book, string Title, bool Saved, bool Pending)
{
    /// <summary>False without a notepad to save into (Book empty): the title is then a hint.</summary>
    internal bool Available => !string.IsNullOrEmpty(Book);
}
