/*
 * Defines the exception for MaiMemo API errors, which can carry an optional HTTP status, and a
 * subtype that holds the notepad whose last word a removal would take out.
 */
using System;
using System.Net;

namespace MemoLex.Services;

/// <summary>
/// 墨墨API相关异常
/// </summary>
public class MaiMemoException : Exception
{
    /// <summary>
    /// Null unless a status was passed to the constructor.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }

    public MaiMemoException(string message, HttpStatusCode? statusCode = null)
        : base(message)
    {
        StatusCode = statusCode;
    }
}

/// <summary>
/// 单词本为空
/// </summary>
public sealed partial class EmptyNotepadException : MaiMemoException
{
    public CloudNotepad Notepad { get; }

    public EmptyNotepadException(CloudNotepad notepad)
        : base("这是云词本中的最后一个单词，移除后词本将为空。")
    {
        Notepad = notepad;
    }
}
