/*
 * Three flashcard answer grades; Known is zero, so it is the default.
 */
namespace MemoLex.Core;

public enum FlashcardAnswer
{
    Known,
    Vague,
    Forgotten
}
