/*
 * One notepad display row: a word, its meaning, and a flag marking chapter rows.
 */
namespace MemoLex.Core;

public sealed record NotepadDisplayRow(string Word, string Meaning, bool IsChapter = false);
