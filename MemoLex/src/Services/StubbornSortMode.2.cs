/*
 * Three sort orders, Review, Alphabetical and Random, numbered zero to two.
 */
namespace MemoLex.Services;

internal enum StubbornSortMode
{
    Review,
    Alphabetical,
    Random
}
