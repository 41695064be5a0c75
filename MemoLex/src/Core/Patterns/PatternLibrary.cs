using System.Text.RegularExpressions;

namespace MemoLex.Core.Patterns;

public partial class PatternLibrary
{
    /// <summary>
    /// Extracts Chinese meanings from dictionary entry text. Supports both full-width
    /// parentheses and `word(meaning)` spans, as well as a meaning after whitespace or a colon.
    /// </summary>
    [GeneratedRegex(
        @"^(?<form>-?(?:[a-z]+(?:\([a-z]+(?:→[a-z]+)?\))?|\([a-z]+(?:→[a-z]+)?\)[a-z])[a-z]*-?)" +
        @"(?:\s*(?:（(?<meaning>[^。！？\r\n]+)）|\((?<meaning>[^。！？\r\n]+)\))" +
        @"(?:\s*(?:(?:的?词干)?(?:变为|变成|缩为|扩为|改为|改作)\s*[a-z-]+|的词干\s+[a-z-]+|变\s*[a-z]+\s*为\s*[a-z]+|[，,]\s*(?:历史拼写中|接后缀时|去掉|合并)[^＋+→=。！？\r\n]{2,18})\s*[，,]?)?" +
        @"|(?:\s+|\s*[：:]\s*)(?<meaning>[\p{IsCJKUnifiedIdeographs}][^。！？\r\n]*))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex DictionaryEntryRegex();
}
