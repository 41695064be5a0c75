/*
 * Three sort orders for stubborn items; Review is zero, so it is the default.
 */
using System.Diagnostics.CodeAnalysis;

namespace MemoLex.Services;

internal enum StubbornSortMode
{
    Review,
    Alphabetical,
    Random,
}
