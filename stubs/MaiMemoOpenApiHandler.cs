// Stand-in for the MaiMemo open API (open.maimemo.com/open/api/v1), which tests cannot reach.
// An HttpMessageHandler handed to MaiMemoClient through its internal constructor. It keeps
// vocabulary, notes, interpretations, phrases, notepads and study records in memory, accepts one
// bearer token, and answers every endpoint the client calls with the shapes the client reads:
// an unknown token gets 401, a missing word, phrase or notepad 404, and RateLimited makes every
// request answer 429 (RefuseNext answers 401 to the next few requests).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace MemoLex.Stubs;

internal sealed class MaiMemoOpenApiHandler(string token) : HttpMessageHandler
{
    internal sealed record Note(string Id, string VocId, string Type, string Text, string Status = "PUBLISHED");
    internal sealed record Phrase(string Id, string VocId, string Text, string Interpretation, string Origin, string[] Tags, string Status = "PUBLISHED");
    internal sealed record Notepad(string Id, string Title, string Brief, string[] Tags, string Status, string Content, string Type = "NOTEPAD");
    internal sealed record Record(string VocId, int StudyCount, string LastResponse, string[] Tags, DateTimeOffset? NextStudyDate);
    internal sealed record TodayItem(string VocId, bool IsNew, bool IsFinished, string FirstResponse = "");

    private readonly Dictionary<string, string> _words = new(StringComparer.OrdinalIgnoreCase);
    private int _next;

    internal string Token { get; set; } = token;
    internal bool RateLimited { get; set; }
    /// <summary>
    /// The next this-many requests answer 401 whatever their token, as a service does that
    /// briefly refuses a good token.
    /// </summary>
    internal int RefuseNext { get; set; }
    internal List<string> Requests { get; } = new();
    internal List<Note> Notes { get; } = new();
    internal List<(string Id, string VocId, string Text, string[] Tags)> Interpretations { get; } = new();
    internal List<Phrase> Phrases { get; } = new();
    internal List<Notepad> Notepads { get; } = new();
    internal Dictionary<string, Record> Records { get; } = new();
    internal List<TodayItem> Today { get; } = new();

    internal string NewId(string prefix) => prefix + (++_next);

    /// <summary>
    /// Adds a word to the vocabulary and gives its id; an existing word keeps its id.
    /// </summary>
    internal string Word(string spelling)
    {
        if (!_words.TryGetValue(spelling, out var id)) _words[spelling] = id = NewId("voc");
        return id;
    }

    internal string SpellingOf(string vocId) => _words.First(pair => pair.Value == vocId).Key;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath["/open/api/v1/".Length..];
        var query = System.Web.HttpUtility.ParseQueryString(request.RequestUri.Query);
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken));
        lock (Requests) Requests.Add(request.Method + " " + path);
        if (RateLimited) return Answer(HttpStatusCode.TooManyRequests, new JsonObject { ["success"] = false, ["errors"] = "RATE_LIMIT" });
        if (request.Headers.Authorization is not { Scheme: "Bearer" } auth || auth.Parameter != Token || RefuseNext-- > 0)
            return Answer(HttpStatusCode.Unauthorized, new JsonObject { ["success"] = false, ["errors"] = "UNAUTHORIZED" });
        lock (_words)
        {
            var parts = path.Split('/');
            var data = (request.Method.Method, parts[0], parts.Length > 1 ? parts[1] : null) switch
            {
                ("GET", "vocabulary", _) => _words.TryGetValue(query["spelling"] ?? "", out var id)
                    ? new JsonObject { ["voc"] = Voc(id) } : null,
                ("GET", "notes", _) => List("notes", Notes.Where(n => n.VocId == query["voc_id"]).Select(NoteJson)),
                ("POST", "notes", var id) => SaveNote(id, body!["note"]!),
                ("GET", "interpretations", _) => List("interpretations", Interpretations.Where(i => i.VocId == query["voc_id"])
                    .Select(i => new JsonObject { ["id"] = i.Id, ["interpretation"] = i.Text, ["tags"] = Strings(i.Tags), ["status"] = "PUBLISHED" })),
                ("GET", "phrases", _) => List("phrases", Phrases.Where(p => p.VocId == query["voc_id"]).Select(PhraseJson)),
                ("POST", "phrases", var id) => SavePhrase(id, body!["phrase"]!),
                ("DELETE", "phrases", var id) => Delete(Phrases, p => p.Id == id && p.Status != "DELETED", p => p with { Status = "DELETED" }, "phrase", PhraseJson),
                ("GET", "notepads", null) => List("notepads", Notepads.Skip(int.Parse(query["offset"] ?? "0")).Take(int.Parse(query["limit"] ?? "10")).Select(ListedNotepad)),
                ("GET", "notepads", var id) => Notepads.FirstOrDefault(p => p.Id == id && p.Status != "DELETED") is { } pad
                    ? new JsonObject { ["notepad"] = NotepadJson(pad) } : null,
                ("POST", "notepads", var id) => SaveNotepad(id, body!["notepad"]!),
                ("DELETE", "notepads", var id) => Delete(Notepads, p => p.Id == id && p.Status != "DELETED", p => p with { Status = "DELETED" }, "notepad", NotepadJson),
                ("POST", "memo", _) => Study(path, body),
                _ => null
            };
            return data is null
                ? Answer(HttpStatusCode.NotFound, new JsonObject { ["success"] = false, ["errors"] = "NOT_FOUND" })
                : Answer(HttpStatusCode.OK, new JsonObject { ["success"] = true, ["data"] = data });
        }
    }

    private JsonObject? SaveNote(string? id, JsonNode note)
    {
        var existing = Notes.FindIndex(n => n.Id == id);
        if (id is not null && existing < 0) return null;
        var saved = id is null
            ? new Note(NewId("note"), (string)note["voc_id"]!, (string)note["note_type"]!, (string)note["note"]!)
            : Notes[existing] with { Type = (string)note["note_type"]!, Text = (string)note["note"]! };
        if (id is null) Notes.Add(saved); else Notes[existing] = saved;
        return new JsonObject { ["note"] = NoteJson(saved) };
    }

    private JsonObject? SavePhrase(string? id, JsonNode phrase)
    {
        var existing = Phrases.FindIndex(p => p.Id == id && p.Status != "DELETED");
        if (id is not null && existing < 0) return null;
        var tags = phrase["tags"]!.AsArray().Select(tag => (string)tag!).ToArray();
        var saved = id is null
            ? new Phrase(NewId("phrase"), (string)phrase["voc_id"]!, (string)phrase["phrase"]!, (string)phrase["interpretation"]!, (string)phrase["origin"]!, tags)
            : Phrases[existing] with { Text = (string)phrase["phrase"]!, Interpretation = (string)phrase["interpretation"]!, Origin = (string)phrase["origin"]!, Tags = tags };
        if (id is null) Phrases.Add(saved); else Phrases[existing] = saved;
        return new JsonObject { ["phrase"] = PhraseJson(saved) };
    }

    private JsonObject? SaveNotepad(string? id, JsonNode pad)
    {
        var existing = Notepads.FindIndex(p => p.Id == id && p.Status != "DELETED");
        if (id is not null && existing < 0) return null;
        var saved = new Notepad(id ?? NewId("pad"), (string)pad["title"]!, (string)pad["brief"]!,
            pad["tags"]!.AsArray().Select(tag => (string)tag!).ToArray(), (string)pad["status"]!, (string)pad["content"]!);
        if (id is null) Notepads.Add(saved); else Notepads[existing] = saved;
        return new JsonObject { ["notepad"] = NotepadJson(saved) };
    }

    private static JsonObject? Delete<T>(List<T> items, Func<T, bool> match, Func<T, T> deleted, string name, Func<T, JsonObject> json)
    {
        var index = items.FindIndex(item => match(item));
        if (index < 0) return null;
        items[index] = deleted(items[index]);
        return new JsonObject { [name] = json(items[index]) };
    }

    private JsonObject? Study(string path, JsonNode? body)
    {
        switch (path)
        {
            case "memo/study/get_study_progress":
                return new JsonObject { ["progress"] = new JsonObject { ["finished"] = Today.Count(t => t.IsFinished), ["total"] = Today.Count } };
            case "memo/study/get_today_items":
                var ids = body?["voc_ids"]?.AsArray().Select(id => (string)id!).ToHashSet();
                var count = (int?)body?["count"] ?? ids?.Count ?? 1000;
                return List("today_items", Today.Select((t, order) => (t, order)).Where(x => ids is null || ids.Contains(x.t.VocId)).Take(count)
                    .Select(x => new JsonObject { ["voc_id"] = x.t.VocId, ["voc_spelling"] = SpellingOf(x.t.VocId), ["is_new"] = x.t.IsNew,
                        ["is_finished"] = x.t.IsFinished, ["first_response"] = x.t.FirstResponse, ["order"] = x.order }));
            case "memo/study/add_words":
                var added = 0;
                foreach (var word in body!["words"]!.AsArray().Select(w => (string)w!["voc_id"]!))
                {
                    if (Today.Any(t => t.VocId == word) || Records.ContainsKey(word)) continue;
                    Today.Add(new TodayItem(word, true, false));
                    Records[word] = new Record(word, 0, "", [], null);
                    added++;
                }
                return new JsonObject { ["added_count"] = added };
            case "memo/vocabulary/query":
                return List("voc", body!["spellings"]!.AsArray().Select(s => (string)s!).Where(_words.ContainsKey).Select(s => Voc(_words[s])));
            case "memo/study/query_study_records" when body!["voc_ids"] is JsonArray vocIds:
                return List("records", vocIds.Select(id => (string)id!).Where(Records.ContainsKey).Select(id => Records[id]).Select(r => new JsonObject
                    { ["voc_id"] = r.VocId, ["study_count"] = r.StudyCount, ["last_response"] = r.LastResponse, ["tags"] = Strings(r.Tags) }));
            case "memo/study/query_study_records":
                var range = body["next_study_date"];
                var start = range?["start"] is { } s ? DateTimeOffset.Parse((string)s!) : (DateTimeOffset?)null;
                var end = range?["end"] is { } e ? DateTimeOffset.Parse((string)e!) : (DateTimeOffset?)null;
                var sticking = Records.Values.Where(r => r.Tags.Contains((string)body["tags"]!)
                        && (start is null || r.NextStudyDate >= start) && (end is null || r.NextStudyDate <= end))
                    .OrderBy(r => r.NextStudyDate).ToList();
                if ((bool)body["as_count"]!) return new JsonObject { ["count"] = sticking.Count };
                return List("records", sticking.Take((int)body["limit"]!).Select(r => new JsonObject
                {
                    ["voc_id"] = r.VocId, ["voc_spelling"] = SpellingOf(r.VocId), ["tags"] = Strings(r.Tags),
                    ["next_study_date"] = r.NextStudyDate?.ToString("O")
                }));
            default:
                return null;
        }
    }

    private JsonObject Voc(string id) => new() { ["id"] = id, ["spelling"] = SpellingOf(id) };

    private static JsonObject NoteJson(Note n) => new() { ["id"] = n.Id, ["note_type"] = n.Type, ["note"] = n.Text, ["status"] = n.Status };

    private static JsonObject PhraseJson(Phrase p) => new()
        { ["id"] = p.Id, ["phrase"] = p.Text, ["interpretation"] = p.Interpretation, ["origin"] = p.Origin, ["tags"] = Strings(p.Tags), ["status"] = p.Status };

    private static JsonObject NotepadJson(Notepad p) => new()
    {
        ["id"] = p.Id, ["title"] = p.Title, ["brief"] = p.Brief, ["tags"] = Strings(p.Tags),
        ["status"] = p.Status, ["content"] = p.Content, ["type"] = p.Type
    };

    /// <summary>
    /// The list endpoint gives typed rows instead of the raw content.
    /// </summary>
    private static JsonObject ListedNotepad(Notepad p) => new()
    {
        ["id"] = p.Id, ["title"] = p.Title, ["brief"] = p.Brief, ["tags"] = Strings(p.Tags), ["status"] = p.Status, ["type"] = p.Type,
        ["list"] = new JsonArray(p.Content.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .Select(line => (JsonNode)new JsonObject { ["type"] = "WORD", ["data"] = new JsonObject { ["word"] = line } }).ToArray())
    };

    private static JsonObject List(string name, IEnumerable<JsonObject> items) => new() { [name] = new JsonArray(items.ToArray<JsonNode>()) };

    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(value => (JsonNode)value).ToArray());

    private static HttpResponseMessage Answer(HttpStatusCode status, JsonObject body) => new(status)
    {
        Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
    };
}
