/*
 * Two English accent choices; British is zero, so it is the default.
 */
namespace MemoLex.Services;

internal enum EnglishAccent
{
    British,
    American,
}
