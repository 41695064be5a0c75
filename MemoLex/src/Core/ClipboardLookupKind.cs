/*
 * Four ways to treat clipboard text; Ignore is zero, so it is the default.
 */
namespace MemoLex.Core;

public enum ClipboardLookupKind
{
    Ignore,
    Word,
    Chinese,
    Paragraph,
}
