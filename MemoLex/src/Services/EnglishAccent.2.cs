/*
 * Two-value enumeration of English accents, British zero and American one.
 */
using System.Net.Http;

namespace MemoLex.Services;

internal enum EnglishAccent
{
    British,
    American
}
