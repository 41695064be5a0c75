/*
 * Records that group easily confused words, each with a memory hook and an optional highlighted
 * part, under one shared anchor.
 */
namespace MemoLex.Core;

public sealed record ConfusionWordHook(
    string Word,
    string Hook,
    string? HighlightPart = null);

public sealed record ConfusionGroup(string SharedAnchor, ConfusionWordHook[] Members);
