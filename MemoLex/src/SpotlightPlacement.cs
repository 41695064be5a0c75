/*
 * Two sides for spotlight placement; Right is zero, so it is the default.
 */
namespace MemoLex;

internal enum SpotlightPlacement
{
    Right,
    Left,
}
