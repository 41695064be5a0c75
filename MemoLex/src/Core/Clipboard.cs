/*
 * Two plain enumerations whose members number from zero in declaration order.
 */
namespace MemoLex.Core;

public enum ClipboardLookupKind
{
    Ignore,
    Word,
    Chinese,
    Paragraph
}

public enum FlashcardAnswer
{
    Known,
    Vague,
    Forgotten
}
