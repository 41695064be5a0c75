/*
 * Immutable records model words, memory notes, interpretations, example phrases and cloud
 * notepads, plus the results of adding or removing a word. Records compare by value, but list
 * members such as Tags and Words compare by reference, so two notepads with equal contents in
 * separate lists are unequal.
 */
using System.Collections.Generic;

namespace MemoLex.Services;

/// <summary>
/// 单词
/// </summary>
public sealed record Vocabulary(string Id, string Spelling);

/// <summary>
/// 记忆法
/// </summary>
public sealed record MemoNote(
    string Id,
    string NoteType,
    string Text,
    string Status);

/// <summary>
/// 释义
/// </summary>
public sealed record MemoInterpretation(
    string Id,
    string Text,
    IReadOnlyList<string> Tags,
    string Status);

/// <summary>
/// 例句
/// </summary>
public sealed record MemoPhrase(
    string Id,
    string Text,
    string Interpretation,
    string Origin,
    string Status,
    IReadOnlyList<string>? Tags = null);

/// <summary>
/// 单词本
/// </summary>
public sealed record CloudNotepad(
    string Id,
    string Title,
    string Brief,
    IReadOnlyList<string> Tags,
    string Status,
    string Content,
    string Type,
    IReadOnlyList<string> Words,
    bool HasContent = true)
{
    /// <summary>
    /// Replaces the record's generated member listing, so turning a notepad into text gives only
    /// its title.
    /// </summary>
    public override string ToString() => Title;
}

/// <summary>
/// 加词操作结果
/// </summary>
public sealed record AddWordResult(CloudNotepad Notepad, bool AlreadyExisted);

/// <summary>
/// 移除词的操作结果
/// </summary>
public sealed record RemoveWordResult(CloudNotepad Notepad, bool AlreadyAbsent);
