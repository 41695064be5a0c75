/*
 * One online lookup result; SourceUrl decides both the label wording and whether a license
 * attribution line with the source link is produced.
 */
using System.Net.Http;
using System.Text.Json;

namespace MemoLex.Services;

internal sealed record OnlineDefinition(
    string Meaning, string? SourceUrl, string Provider, string? DictionarySource = null)
{
    public string SourceLabel =>
        (SourceUrl is null ? "联网翻译" : "维基词典译文")
        + " · " + Provider + (DictionarySource is null ? "" : " · " + DictionarySource);

    public string? SourceAttribution => SourceUrl is null
        ? null
        : "维基词典（CC BY-SA 4.0）\n" + SourceUrl;
}
