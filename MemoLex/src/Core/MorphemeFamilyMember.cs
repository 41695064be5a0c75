namespace MemoLex.Core;

// A word in the morpheme database that shares a morpheme (root, prefix, or suffix).
public sealed record MorphemeFamilyMember(string Word, string Meaning);
