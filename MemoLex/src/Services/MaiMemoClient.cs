/*
 * Wraps the service's HTTP API for notes, example phrases, interpretations, cloud notepads and
 * daily study data, turning JSON replies into the app's record types. Every public call opens an
 * account scope that pins the current credential in an AsyncLocal. Every request goes through
 * SendAsync, which holds one request gate, spaces requests by a minimum interval, applies a
 * per-request timeout and a 16 MiB body cap, and maps HTTP and in-body failures to user-facing
 * MaiMemoException messages. Writes also take a separate write gate, so a read-then-write sequence
 * such as appending a word to a notepad does not interleave with another write from this client. A
 * 401 triggers a one-off token check whose result is published through AuthenticationResult, and a
 * confirmed token lets the first attempt of a retry-safe request be sent again.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MemoLex.Services;

public sealed partial class MaiMemoClient : IDisposable
{
    /// <summary>
    /// The trailing slash matters: HttpClient resolves relative paths such as "notes" under this
    /// base path only when it ends in '/'.
    /// </summary>
    private const string ApiBase = "https://open.maimemo.com/open/api/v1/";
    /// <summary>
    /// Source of the current token and its CredentialKey. It is read again on every check, so an
    /// account switch made there is noticed in the middle of an operation.
    /// </summary>
    private readonly TokenStore _tokens;
    private readonly HttpClient _http;
    /// <summary>
    /// Minimum gap between the starts of two requests. SendAsync and VerifyCredentialAsync both
    /// wait out whatever remains of it, measured from _lastRequest.
    /// </summary>
    private readonly TimeSpan _minimumRequestInterval;
    /// <summary>
    /// Credential key captured by the outermost public call. Nested calls in the same async flow
    /// reuse it, so a whole operation stays bound to one account.
    /// </summary>
    private readonly AsyncLocal<string?> _operationCredential = new();
    /// <summary>
    /// Serializes every HTTP exchange made through SendAsync, so request spacing and _lastRequest
    /// are handled by one sender at a time.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    /// <summary>
    /// Held across a whole write operation, from the read through the write. SemaphoreSlim is not
    /// reentrant, so calling another write-gated method while holding it would wait forever; the
    /// gated methods here call only ungated helpers inside it.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Stopwatch timestamp of the last send. Zero means nothing has been sent yet, which skips the
    /// first wait.
    /// </summary>
    private long _lastRequest;
    private bool _disposed;

    /// <summary>
    /// When set, operations are refused unless the token store's key also equals this value,
    /// pinning the client to one expected account.
    /// </summary>
    internal string? ExpectedCredentialKey { get; set; }

    /// <summary>
    /// Largest row count per study query page, and largest number of words per study batch or per
    /// vocabulary query chunk.
    /// </summary>
    internal const int StudyBatchLimit = 1000;

    /// <summary>
    /// Binds the current call to an account. An outer call records the store's current key; a
    /// nested call keeps the outer key and checks that the store still holds it. The method is not
    /// async, so its write to the AsyncLocal stays in the caller's context and flows into the calls
    /// the caller awaits. Disposing the returned scope restores the prior value, which is null for
    /// the outermost call.
    /// </summary>
    private IDisposable BeginAccountOperation()
    {
        var prior = _operationCredential.Value;
        var current = _tokens.CredentialKey
            ?? throw new MaiMemoException("请在设置中登录墨墨账号。");
        // For a nested call, prior is the outer operation's key, so a login switch between the
        // outer call and the inner one throws AccountChangedException here.
        ValidateAccount(prior ?? current);
        _operationCredential.Value = prior ?? current;
        return new AccountOperation(() => _operationCredential.Value = prior);
    }

    /// <summary>
    /// Throws AccountChangedException unless credential is still the store's key and also matches
    /// ExpectedCredentialKey when that is set. After a login to another account the store's key
    /// changes, so every later check in the old operation fails.
    /// </summary>
    private void ValidateAccount(string credential)
    {
        if (credential == _tokens.CredentialKey &&
            (ExpectedCredentialKey is null || credential == ExpectedCredentialKey))
        {
            return;
        }
        throw new AccountChangedException();
    }

    /// <summary>
    /// Scope object returned by BeginAccountOperation; Dispose runs the restore action captured
    /// there.
    /// </summary>
    private sealed class AccountOperation(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }

    private async Task RecheckAuthenticationAsync(
        string token, string credential,
        CancellationToken cancellation, bool retryRead)
    {
        // Verification returns true, false or null (undetermined). A false result already throws
        // 401 inside RecheckCredentialAsync, so reaching the last throw means the state could not
        // be determined.
        if (await RecheckCredentialAsync(token, credential, cancellation) is true)
        {
            // Returning lets SendAsync continue its loop and resend the same request. This happens
            // only on the first attempt of a retry-safe request, so a second 401, or a 401 on any
            // other request, ends with the still-logged-in message.
            if (retryRead) return;
            throw new MaiMemoException("登录仍然有效，此次操作暂未完成，请稍后重试。");
        }

        throw new MaiMemoException("暂时无法确认墨墨登录状态，请检查网络后重试。");
    }

    /// <summary>
    /// Runs the probe, then checks the account again before acting on the answer, so a result that
    /// belongs to an old account is never reported. A definite answer is published through
    /// AuthenticationResult, a refusal becomes the 401 login-expired error, and true or null is
    /// returned for the caller to act on.
    /// </summary>
    private async Task<bool?> RecheckCredentialAsync(
        string token, string credential, CancellationToken cancellation)
    {
        var valid = await VerifyCredentialAsync(token, credential, cancellation);
        ValidateAccount(credential);
        if (valid is bool accepted)
            ReportAuthentication(token, accepted);
        if (valid is false)
            throw SafeHttpError(HttpStatusCode.Unauthorized);
        return valid;
    }

    /// <summary>
    /// Asks the service once whether the token is still accepted: true when it is, false when it
    /// is refused, null when the answer is unknown (network failure, timeout, 429 or a server
    /// error). It runs while SendAsync holds the request gate, so it sends directly instead of
    /// through SendAsync, keeping only the request spacing.
    /// </summary>
    private async Task<bool?> VerifyCredentialAsync(
        string token, string credential, CancellationToken cancellation)
    {
        // Returns unknown when the token does not produce the credential it is supposed to belong
        // to.
        if (TokenStore.Fingerprint(token) != credential) return null;
        // Waits out the rest of the minimum interval itself, because the caller already holds the
        // request gate.
        var delay = _minimumRequestInterval - Stopwatch.GetElapsedTime(_lastRequest);
        if (_lastRequest != 0 && delay > TimeSpan.Zero)
            await Task.Delay(delay, cancellation);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // A shorter limit than SendAsync's 25 seconds; running out of time yields null rather than
        // an error.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var request = new HttpRequestMessage(HttpMethod.Get, "vocabulary?spelling=hello");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            // Stamped before sending, so the next request is spaced from this probe too.
            _lastRequest = Stopwatch.GetTimestamp();
            using var response = await _http.SendAsync(request, timeout.Token);
            // A word the service does not know still means the token got past authentication.
            if (response.StatusCode == HttpStatusCode.Unauthorized) return false;
            if (response.StatusCode == HttpStatusCode.NotFound) return true;
            if (!response.IsSuccessStatusCode) return null;
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
            var root = document.RootElement;
            // A 200 answer with success false is judged by the same categories as SendAsync.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("success", out var success)
                && success.ValueKind == JsonValueKind.False)
                return SafeApiError(root).StatusCode switch
                {
                    HttpStatusCode.Unauthorized => false,
                    HttpStatusCode.NotFound => true,
                    _ => null
                };
            // Any successful reply that does not carry success false counts as accepted, whatever
            // its data.
            return true;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return null; }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException) { return null; }
    }

    /// <summary>
    /// Raised with the token's fingerprint, not the token itself, together with true or false
    /// whenever the service's answer about the token is definite. SendAsync also raises true on
    /// each successful reply.
    /// </summary>
    internal event Action<string, bool>? AuthenticationResult;

    private void ReportAuthentication(string token, bool accepted)
    {
        AuthenticationResult?.Invoke(TokenStore.Fingerprint(token), accepted);
    }

    /// <summary>
    /// Uses a handler with automatic redirects turned off and a default spacing of 1650 ms between
    /// requests.
    /// </summary>
    public MaiMemoClient(TokenStore tokens)
        : this(tokens, new HttpClientHandler { AllowAutoRedirect = false },
            TimeSpan.FromMilliseconds(1650))
    {
    }

    /// <summary>
    /// Lets a caller supply the message handler and the spacing; the HttpClient built from the
    /// handler disposes it along with itself.
    /// </summary>
    internal MaiMemoClient(
        TokenStore tokens, HttpMessageHandler handler, TimeSpan minimumRequestInterval)
    {
        _tokens = tokens;
        _minimumRequestInterval = minimumRequestInterval;
        // The client-wide timeout is infinite because each request gets its own linked
        // cancellation timeout instead.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(ApiBase),
            Timeout = Timeout.InfiniteTimeSpan
        };
        // The version falls back to a fixed string when the assembly has none; ToString(3) keeps
        // the major, minor and build parts.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"MemoLex/{typeof(MaiMemoClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.3"}");
        _http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Looks up one spelling and returns its ID and spelling, or null when the service does not
    /// know it. A 404 status and a not-found failure inside the body both arrive as
    /// MaiMemoException with NotFound and become null. A missing or null voc, or an empty id, also
    /// gives null. When voc is an array only its first element is used; an empty array yields a
    /// default element whose lookups return fallbacks, so the id is empty and null comes back.
    /// </summary>
    public async Task<Vocabulary?> ResolveWordAsync(
        string spelling, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        spelling = CleanWord(spelling);
        JsonElement data;
        try
        {
            data = await SendAsync(
                HttpMethod.Get, "vocabulary?spelling=" + Uri.EscapeDataString(spelling),
                null, cancellationToken);
        }
        catch (MaiMemoException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        if (!data.TryGetProperty("voc", out var voc)
            || voc.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        if (voc.ValueKind == JsonValueKind.Array) voc = voc.EnumerateArray().FirstOrDefault();
        // A numeric id such as 42 comes back from Text as the string "42".
        var id = Text(voc, "id", "");
        // The spelling falls back to the cleaned input when the reply lacks one.
        return id.Length == 0 ? null : new Vocabulary(id, Text(voc, "spelling", spelling));
    }

    /// <summary>
    /// Reads the word's notes, passes each note type through MnemonicTypes.Normalize, and drops
    /// rows whose status is DELETED.
    /// </summary>
    public async Task<IReadOnlyList<MemoNote>> GetNotesAsync(
        string vocId, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        return Array(await SendAsync(
            HttpMethod.Get, "notes?voc_id=" + Uri.EscapeDataString(vocId),
            null, cancellationToken), "notes")
            .Select(note => new MemoNote(
                Text(note, "id"), MemoLex.Core.MnemonicTypes.Normalize(Text(note, "note_type")),
                Text(note, "note"), Text(note, "status")))
            .Where(note => note.Status != "DELETED")
            .ToList();
    }

    /// <summary>
    /// Creates a note when noteId is blank, otherwise updates that note, and returns the saved note
    /// built from the service's echo. Inputs are trimmed and validated before the write gate is
    /// taken, so invalid input never waits on other writes.
    /// </summary>
    public async Task<MemoNote> SaveNoteAsync(
        string vocId, string? noteId, string noteType, string text,
        CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        text = text.Trim();
        noteType = noteType.Trim();
        noteId = string.IsNullOrWhiteSpace(noteId) ? null : noteId;

        // Limits: 1 to 20000 characters after trimming, a note type that MnemonicTypes.IsAllowed
        // accepts, and a non-blank word ID.
        if (text.Length is < 1 or > 20000 ||
            !MemoLex.Core.MnemonicTypes.IsAllowed(noteType) ||
            string.IsNullOrWhiteSpace(vocId))
            throw new ArgumentException("请选择有效的助记分类并填写内容。");

        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            // A create sends voc_id and posts to notes; an update leaves voc_id out and posts to
            // notes/{id}.
            object payload = noteId is null
                ? new { note = new { voc_id = vocId, note_type = noteType, note = text } }
                : new { note = new { note_type = noteType, note = text } };
            var data = await SendAsync(HttpMethod.Post,
                noteId is null ? "notes" : "notes/" + Uri.EscapeDataString(noteId),
                payload, cancellationToken);

            // The echo must carry a non-empty id, and for an update the same id. Anything else
            // leaves the outcome unknown rather than failed, so the message asks the user to look
            // the word up again.
            if (!data.TryGetProperty("note", out var note)
                || Text(note, "id") is not { Length: > 0 } savedId
                || (noteId is not null && savedId != noteId))
                throw new MaiMemoException("暂时无法确认助记是否保存成功，请重新查词查看。");
            if (Text(note, "status") == "DELETED")
                throw new MaiMemoException("这条云端助记已删除，请重新查词后操作。");
            // Fields absent from the echo fall back to what was sent, and the status falls back to
            // PUBLISHED.
            return new MemoNote(
                savedId,
                MemoLex.Core.MnemonicTypes.Normalize(Text(note, "note_type", noteType)),
                Text(note, "note", text),
                Text(note, "status", "PUBLISHED"));
        }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Reads a word's interpretations, keeping only the string entries of tags and dropping DELETED
    /// rows.
    /// </summary>
    public async Task<IReadOnlyList<MemoInterpretation>> GetInterpretationsAsync(
        string vocId, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        return Array(await SendAsync(
                HttpMethod.Get, "interpretations?voc_id=" + Uri.EscapeDataString(vocId),
                null, cancellationToken), "interpretations")
            .Select(item => new MemoInterpretation(
                Text(item, "id"), Text(item, "interpretation"), Strings(item, "tags"),
                Text(item, "status")))
            .Where(item => item.Status != "DELETED")
            .ToList();
    }

    /// <summary>
    /// Reads a word's example phrases; DELETED rows are filtered out, as with notes and
    /// interpretations.
    /// </summary>
    public async Task<IReadOnlyList<MemoPhrase>> GetPhrasesAsync(
        string vocId, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        return Array(await SendAsync(
                HttpMethod.Get, "phrases?voc_id=" + Uri.EscapeDataString(vocId),
                null, cancellationToken), "phrases")
            .Select(item => new MemoPhrase(
                Text(item, "id"), Text(item, "phrase"), Text(item, "interpretation"),
                Text(item, "origin"), Text(item, "status"), Strings(item, "tags")))
            .Where(item => item.Status != "DELETED")
            .ToList();
    }

    /// <summary>
    /// Lists the account's notepads by offset paging, ten at a time, leaving out DELETED and
    /// FAVORITE entries. Every new ID counts as progress, including skipped ones, so paging
    /// continues through pages made up only of hidden notepads. For 25 notepads the pages hold 10,
    /// 10 and 5 rows, and the short third page ends the loop. If the service ignored offset, the
    /// second page would add no new IDs and the loop would return what it has.
    /// </summary>
    public async Task<IReadOnlyList<CloudNotepad>> ListNotepadsAsync(
        CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        var output = new List<CloudNotepad>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        const int limit = 10;
        const int maximumPages = 10_000;
        var offset = 0;
        for (var page = 0; page < maximumPages; page++)
        {
            var data = await SendAsync(
                HttpMethod.Get, $"notepads?limit={limit}&offset={offset}", null, cancellationToken);
            var rows = Array(data, "notepads").Select(ParseNotepad).ToList();
            var accepted = 0;
            foreach (var row in rows)
            {
                // Rows with an empty ID are ignored entirely and do not count as progress.
                if (row.Id.Length > 0 && seen.Add(row.Id))
                {
                    accepted++;
                    if (row.Status != "DELETED" && row.Type != "FAVORITE") output.Add(row);
                }
                // Repeated IDs mean a non-advancing pagination implementation.
            }
            if (rows.Count < limit || accepted == 0) return output;
            offset += limit;
        }
        // Reached only after 10,000 full pages that each added new IDs.
        throw new MaiMemoException("云词本数量过多，请稍后重试。");
    }

    /// <summary>
    /// Loads one notepad and requires every field to be present, because the edit paths write
    /// title, brief, tags and status back from it. Otherwise ParseNotepad would fill the gaps with
    /// defaults such as the placeholder title or PUBLISHED, and a save built from those would
    /// overwrite the real values.
    /// </summary>
    public async Task<CloudNotepad> GetNotepadAsync(
        string id, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        var data = await SendAsync(
            HttpMethod.Get, "notepads/" + Uri.EscapeDataString(id), null, cancellationToken);
        if (!data.TryGetProperty("notepad", out var item)) throw new MaiMemoException("未能加载完整词本，请刷新后重试。");
        // Guards against the service answering with a different notepad from the one requested.
        if (Text(item, "id") != id)
            throw new MaiMemoException("返回的云词本与所选词本不一致，请刷新后重试。");
        if (item.ValueKind != JsonValueKind.Object ||
            !item.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String ||
            !item.TryGetProperty("title", out var title) || title.ValueKind != JsonValueKind.String ||
            !item.TryGetProperty("brief", out var brief) || brief.ValueKind != JsonValueKind.String ||
            !item.TryGetProperty("tags", out var tags) || tags.ValueKind != JsonValueKind.Array ||
            !item.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.String)
            throw new MaiMemoException("词本未加载完整，已停止修改。请刷新后重试。");
        return ParseNotepad(item);
    }

    /// <summary>
    /// Appends a word to a notepad under the write gate, after reading a fresh copy, so two adds
    /// from this client cannot overwrite each other. A word already present on its own line returns
    /// the unchanged notepad with the flag set, and nothing is written.
    /// </summary>
    public async Task<AddWordResult> AddToNotepadAsync(
        string id, string word, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        word = CleanWord(word);
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            var current = await GetNotepadAsync(id, cancellationToken);
            if (current.Type == "FAVORITE") throw new MaiMemoException("请先选择一个普通云词本。");
            if (current.Status == "DELETED") throw new MaiMemoException("这个云词本已被删除，请重新选择。");
            if (ContainsWord(current, word)) return new AddWordResult(current, true);
            var content = current.Content;
            // Adds a line break only when one is needed: "apple" becomes "apple\npear", content
            // that already ends in a newline just gets "pear" appended, and empty content becomes
            // "pear".
            if (content.Length > 0 && !content.EndsWith('\n') && !content.EndsWith('\r')) content += "\n";
            content += word;
            return new AddWordResult(
                await SaveNotepadAsync(current, current.Title, current.Brief, content, cancellationToken), false);
        }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Convenience overload that creates an empty notepad without an initial word.
    /// </summary>
    public Task<CloudNotepad> CreateNotepadAsync(string title, CancellationToken cancellationToken)
        => CreateNotepadAsync(title, null, cancellationToken);

    /// <summary>
    /// Removes a word's own line from a fresh copy of the notepad. If the word is absent, the
    /// current notepad is returned with the flag set and nothing is written.
    /// </summary>
    public async Task<RemoveWordResult> RemoveFromNotepadAsync(
        string id, string word, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        word = CleanWord(word);
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            var current = await GetNotepadAsync(id, cancellationToken);
            EnsureEditable(current);
            if (!ContainsWord(current, word)) return new RemoveWordResult(current, true);

            var updated = MemoLex.Core.NotepadContent.RemoveWords(current.Content, [word]);
            // ContainsWord found a matching line, but RemoveWords returned the content unchanged,
            // so there would be nothing to save; the message points the user to editing the list
            // by hand.
            if (updated == current.Content)
                throw new MaiMemoException("这个单词位于词组或说明中，请在「单词与释义」中编辑词表后移除。");
            // A save that would leave the notepad with no words is refused here, and
            // EmptyNotepadException carries the current notepad back to the caller.
            if (MemoLex.Core.NotepadContent.Words(updated).Count == 0)
                throw new EmptyNotepadException(current);

            return new RemoveWordResult(
                await SaveNotepadAsync(
                    current, current.Title, current.Brief, updated, cancellationToken),
                false);
        }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Saves an edited title, brief and content only if the notepad on the service still equals
    /// original in title, brief, content, status and tags; any difference means it changed
    /// elsewhere, and the save is refused. Lengths are checked before the write gate is taken: a
    /// title of 1–100 characters after trimming, a brief of up to 2000 and content of up to
    /// 300,000.
    /// </summary>
    public async Task<CloudNotepad> UpdateNotepadAsync(
        CloudNotepad original, string title, string brief, string content,
        CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        title = title.Trim();
        if (title.Length is < 1 or > 100)
            throw new ArgumentException("云词本名称需为 1–100 个字符。");
        if (brief.Length > 2000 || content.Length > 300_000)
            throw new ArgumentException("简介或词本内容过长，请缩短后保存。");
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            var current = await GetNotepadAsync(original.Id, cancellationToken);
            EnsureEditable(current);
            if (current.Title != original.Title || current.Brief != original.Brief ||
                current.Content != original.Content || current.Status != original.Status ||
                !current.Tags.SequenceEqual(original.Tags))
                throw new MaiMemoException(
                    "词本已在其他设备上更新。请先复制当前修改，再重新加载词本并合并保存。");
            // Nothing changed, so no request is sent and the fresh copy is returned.
            if (current.Title == title && current.Brief == brief && current.Content == content)
                return current;
            if (MemoLex.Core.NotepadContent.Words(content).Count == 0)
                throw new EmptyNotepadException(current);
            return await SaveNotepadAsync(current, title, brief, content, cancellationToken);
        }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Deletes a whole notepad. The service must echo it back as DELETED, or the result is
    /// reported as unconfirmed.
    /// </summary>
    public async Task DeleteNotepadAsync(
        CloudNotepad notepad, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        ArgumentNullException.ThrowIfNull(notepad);
        // Checks the caller's copy rather than a fresh one, so a favorites entry or a notepad
        // already marked deleted is refused without any request.
        EnsureEditable(notepad);
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            var data = await SendAsync(
                HttpMethod.Delete, "notepads/" + Uri.EscapeDataString(notepad.Id), null, cancellationToken);
            // The reply must echo the same ID with status DELETED.
            if (!AcceptDeleted(data, notepad))
                throw new MaiMemoException("暂时无法确认云词本是否已删除，请刷新列表查看。");
        }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Creates a phrase (example sentence) for the word, or updates phraseId. Missing fields in
    /// the echo fall back to what was sent.
    /// </summary>
    public async Task<MemoPhrase> SavePhraseAsync(
        string vocId, string? phraseId, string sentence, string? translation,
        IReadOnlyList<string>? tags, string? source, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        sentence = (sentence ?? "").Trim();
        translation = (translation ?? "").Trim();
        source = (source ?? "").Trim();
        phraseId = string.IsNullOrWhiteSpace(phraseId) ? null : phraseId;
        // Tags are trimmed, blank ones are dropped and exact duplicates are removed, so [" a",
        // "a", " "] becomes ["a"].
        var tagList = (tags ?? []).Select(tag => tag.Trim()).Where(tag => tag.Length > 0)
            .Distinct(StringComparer.Ordinal).ToArray();
        // Limits: a sentence of 1–2000 characters, a translation of up to 2000, a source of up to
        // 100, and a non-blank word ID; one message covers every case.
        if (sentence.Length is < 1 or > 2000 || translation.Length > 2000 || source.Length > 100
            || string.IsNullOrWhiteSpace(vocId))
            throw new ArgumentException("请填写有效的例句（1–2000 个字符）。");
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            // As with notes, a create carries voc_id and an update addresses the phrase in the path.
            object payload = phraseId is null
                ? new { phrase = new { voc_id = vocId, phrase = sentence, interpretation = translation, tags = tagList, origin = source } }
                : new { phrase = new { phrase = sentence, interpretation = translation, tags = tagList, origin = source } };
            var data = await SendAsync(HttpMethod.Post,
                phraseId is null ? "phrases" : "phrases/" + Uri.EscapeDataString(phraseId),
                payload, cancellationToken);
            // Same rule as for notes: without a matching non-empty id the outcome is unknown.
            if (!data.TryGetProperty("phrase", out var phrase)
                || Text(phrase, "id") is not { Length: > 0 } savedId
                || (phraseId is not null && savedId != phraseId))
                throw new MaiMemoException("暂时无法确认例句是否保存成功，请重新查词查看。");
            if (Text(phrase, "status") == "DELETED")
                throw new MaiMemoException("这条云端例句已删除，请重新查词后操作。");
            return new MemoPhrase(savedId, Text(phrase, "phrase", sentence),
                Text(phrase, "interpretation", translation), Text(phrase, "origin", source),
                Text(phrase, "status", "PUBLISHED"),
                phrase.TryGetProperty("tags", out _) ? Strings(phrase, "tags") : tagList);
        }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Deletes a phrase. When the service does not echo it as DELETED and the word is known, the
    /// word's phrases are read back and the phrase counts as deleted once it is gone.
    /// </summary>
    public async Task DeletePhraseAsync(
        string phraseId, string? vocId, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        if (string.IsNullOrWhiteSpace(phraseId))
            throw new ArgumentException("无效的云端例句 ID。");
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            var data = await SendAsync(
                HttpMethod.Delete, "phrases/" + Uri.EscapeDataString(phraseId), null, cancellationToken);
            if (data.TryGetProperty("phrase", out var phrase) && Text(phrase, "id") == phraseId
                && Text(phrase, "status") == "DELETED")
                return;
            // Without a word ID nothing can be read back, so an unconfirmed reply always ends in
            // the uncertain error.
            if (vocId is not null && (await GetPhrasesAsync(vocId, cancellationToken)).All(item => item.Id != phraseId))
                return;
            throw new MaiMemoException("暂时无法确认云端例句是否已删除，请重新查词查看。");
        }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Favorites and deleted notepads cannot be edited.
    /// </summary>
    private static void EnsureEditable(CloudNotepad pad)
    {
        if (pad.Type == "FAVORITE" || pad.Status == "DELETED")
            throw new MaiMemoException("这个词本暂时不能编辑，请重新选择普通云词本。");
    }

    /// <summary>
    /// True only when the delete reply is an object whose notepad has the original ID and status
    /// DELETED.
    /// </summary>
    private static bool AcceptDeleted(JsonElement response, CloudNotepad original)
        => response.ValueKind == JsonValueKind.Object
            && response.TryGetProperty("notepad", out var notepad)
            && Text(notepad, "id") == original.Id
            && Text(notepad, "status") == "DELETED";

    /// <summary>
    /// Writes title, brief and content, carries tags and status over from current, then checks the
    /// echo; callers hold the write gate, so this method takes none. Content is compared with line
    /// endings normalized, so "a\r\nb" sent and "a\nb" echoed count as equal. Status is compared
    /// only when the echo has one, because ParseNotepad reports PUBLISHED for a missing status and
    /// would misjudge an unpublished notepad. The returned notepad is current with the sent values,
    /// not the echo.
    /// </summary>
    private async Task<CloudNotepad> SaveNotepadAsync(
        CloudNotepad current, string title, string brief, string content,
        CancellationToken cancellationToken)
    {
        var data = await SendAsync(
            HttpMethod.Post, "notepads/" + Uri.EscapeDataString(current.Id),
            new { notepad = new { title, brief, content, tags = current.Tags, status = current.Status } },
            cancellationToken);
        if (!data.TryGetProperty("notepad", out var saved))
            throw new MaiMemoException("墨墨未返回保存结果，请重新加载词本确认后再操作。");
        if (Text(saved, "id") != current.Id)
            throw new MaiMemoException("暂时无法确认词本是否保存成功，请重新加载后查看。");
        var returned = ParseNotepad(saved);
        if (returned.HasContent && returned.Content.Replace("\r\n", "\n") != content.Replace("\r\n", "\n"))
            throw new MaiMemoException("词本的保存结果与预期不符，请重新加载后查看。");
        if (saved.TryGetProperty("status", out _) && returned.Status != current.Status)
            throw new MaiMemoException("词本的公开状态与预期不符，请重新加载后查看。");
        return current with
        {
            Title = title,
            Brief = brief,
            Content = content,
            Words = MemoLex.Core.NotepadContent.Words(content),
            HasContent = true
        };
    }

    /// <summary>
    /// Creates an unpublished notepad with the trimmed title, a fixed brief, no tags and,
    /// optionally, one cleaned word as content. It takes no write gate. An echo without a notepad
    /// or without an ID leaves the outcome unknown, so the messages ask for a list refresh rather
    /// than a retry.
    /// </summary>
    public async Task<CloudNotepad> CreateNotepadAsync(
        string title, string? initialWord = null,
        CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        title = (title ?? "").Trim();
        if (title.Length is < 1 or > 100)
            throw new ArgumentException("云词本名称需为 1–100 个字符。", nameof(title));
        // A blank initialWord gives empty content; otherwise CleanWord validates the word and may
        // throw before any request is made.
        var content = string.IsNullOrWhiteSpace(initialWord) ? "" : CleanWord(initialWord!);
        var payload = new
        {
            notepad = new
            {
                title,
                brief = "\u4ece MemoLex \u684c\u9762\u67e5\u8bcd\u5de5\u5177\u6536\u85cf\u7684\u5355\u8bcd",
                content,
                tags = System.Array.Empty<string>(),
                status = "UNPUBLISHED"
            }
        };
        var data = await SendAsync(
            HttpMethod.Post, "notepads", payload, cancellationToken);
        if (!data.TryGetProperty("notepad", out var created))
            throw new MaiMemoException("墨墨未返回新建结果，请刷新列表确认。");
        var pad = ParseNotepad(created);
        if (pad.Id.Length == 0)
            throw new MaiMemoException("墨墨未返回新词本 ID，请刷新列表确认。");
        // Preserve the exact name and any initial content MemoLex sent even
        // if the service echoes slightly different values.
        return pad with
        {
            Title = title,
            Content = content,
            Words = MemoLex.Core.NotepadContent.Words(content),
            HasContent = true
        };
    }

    /// <summary>
    /// Case-insensitive exact membership test for one content line.
    /// Notes/phrases that merely contain the word must not match.
    /// </summary>
    public static bool ContainsWord(CloudNotepad notepad, string word)
    {
        // Notepads read from a list instead of from content text carry only their Words, so
        // membership is checked there.
        if (!notepad.HasContent)
            return notepad.Words.Any(value => string.Equals(
                value.Trim(), word.Trim(), StringComparison.OrdinalIgnoreCase));
        // Lines that start with '#' after leading spaces are skipped: in "# apple\nApple" the word
        // "apple" matches the second line only, and a line such as "apple pie" never matches.
        return notepad.Content
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Any(value => !value.TrimStart().StartsWith('#')
                && string.Equals(value.Trim(), word.Trim(),
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sends one API request and returns the reply's data object, or the whole root when there is
    /// no data, as a cloned element that outlives the parsed document. The account is checked
    /// before waiting on the gate, right before sending, and after both the response and the parse,
    /// so a reply that arrives after an account switch is discarded as AccountChangedException.
    /// Failures become MaiMemoException with a message suited to the kind of call, or
    /// StudyAddUncertainException for add_words when the server may have applied the change.
    /// </summary>
    private async Task<JsonElement> SendAsync(
        HttpMethod method, string relativePath, object? body, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A leading '/' would resolve against the host root and drop the base path, and an
        // absolute URI would leave the base address altogether, so both are rejected.
        if (relativePath.StartsWith('/') || !Uri.TryCreate(relativePath, UriKind.Relative, out _))
            throw new ArgumentException("无效接口路径。", nameof(relativePath));
        // Calls under memo/study/ get study-specific failure messages; add_words is singled out
        // because its effect may already have happened when a failure is seen.
        var studyReadLike = relativePath.StartsWith(
            "memo/study/", StringComparison.Ordinal);
        var addToToday = relativePath == "memo/study/add_words";
        // Marks requests that may be resent once after a 401: every GET, plus three study POST
        // paths.
        var retrySafe = method == HttpMethod.Get
            || relativePath is "memo/study/get_study_progress"
                or "memo/study/get_today_items"
                or "memo/study/query_study_records";
        // The token is read once, so a resend after a 401 uses the same token.
        var token = _tokens.GetToken();
        if (string.IsNullOrWhiteSpace(token))
            throw new MaiMemoException("请在设置中登录墨墨账号。");
        var credential = TokenStore.Fingerprint(token);
        // Inside an account operation this compares the operation's key with the store's key;
        // outside one it checks the token's own fingerprint.
        ValidateAccount(_operationCredential.Value ?? credential);
        await _requestGate.WaitAsync(cancellationToken);
        try
        {
            // The loop repeats only through the 401 path, and that path resends only on the first
            // attempt, so one call sends the request at most twice.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                // With 1650 ms spacing and 400 ms since the last send, the loop first waits 1250
                // ms.
                var delay = _minimumRequestInterval -
                    Stopwatch.GetElapsedTime(_lastRequest);
                if (_lastRequest != 0 && delay > TimeSpan.Zero)
                    await Task.Delay(delay, cancellationToken);
                using var timeout =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The timeout covers sending, reading the headers and body, and parsing; when it
                // expires, OperationCanceledException surfaces while the caller's token is still
                // uncanceled.
                timeout.CancelAfter(TimeSpan.FromSeconds(25));
                using var request = new HttpRequestMessage(method, relativePath);
                try
                {
                    // Checked again because the account may have changed during the spacing delay.
                    ValidateAccount(credential);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (body is not null)
                        request.Content = new StringContent(
                            JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                    _lastRequest = Stopwatch.GetTimestamp();
                    // ResponseHeadersRead returns once the headers arrive, so the size checks
                    // below apply before the body is buffered.
                    using var response = await _http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                    ValidateAccount(credential);
                    if (!response.IsSuccessStatusCode)
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            await RecheckAuthenticationAsync(
                                token, credential, cancellationToken,
                                attempt == 0 && retrySafe);
                            continue;
                        }
                        else if (studyReadLike && !addToToday &&
                            response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            // A 403 on a study read may also come from an expired token, so the
                            // token is checked. A refused token raises the 401 error from there;
                            // otherwise the 403 error is thrown below.
                            await RecheckCredentialAsync(token, credential, cancellationToken);
                        }
                        // A 5xx on add_words may still have added the word, so the result is
                        // reported as uncertain for the caller to verify.
                        if (addToToday && (int)response.StatusCode >= 500)
                            throw new StudyAddUncertainException(
                                "墨墨暂未确认添加结果，请核对今日新学。");
                        throw SafeHttpError(response.StatusCode);
                    }
                    // A declared length above 16 MiB is rejected up front; replies without a
                    // length are capped by counting bytes while reading.
                    if (response.Content.Headers.ContentLength is > 16 * 1024 * 1024)
                        throw new MaiMemoException("墨墨返回的数据过大，请使用较小的云词本。");

                    await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                    using var bodyStream = new MemoryStream();
                    var buffer = new byte[16 * 1024];
                    while (true)
                    {
                        var read = await stream.ReadAsync(buffer, timeout.Token);
                        if (read == 0) break;
                        // With 16,770,000 bytes already buffered, a further 16 KiB read would pass
                        // 16,777,216 and stops the call.
                        if (bodyStream.Length + read > 16 * 1024 * 1024)
                            throw new MaiMemoException("墨墨返回的数据过大，请使用较小的云词本。");
                        bodyStream.Write(buffer, 0, read);
                    }
                    // Rewound so the parser reads the buffered body from its start.
                    bodyStream.Position = 0;
                    using var document = await JsonDocument.ParseAsync(
                        bodyStream, cancellationToken: timeout.Token);
                    ValidateAccount(credential);
                    var root = document.RootElement;
                    // A root that is not an object cannot carry success or data.
                    if (root.ValueKind != JsonValueKind.Object)
                        throw addToToday
                            ? new StudyAddUncertainException(
                                "墨墨没有返回有效的添加结果，请核对今日新学。")
                            : new MaiMemoException("墨墨返回的数据格式有变化，请稍后重试。");
                    // A body with success false is classified like an HTTP error: login failures
                    // go through the same recheck and resend path, and permission failures on
                    // study reads recheck the token.
                    if (root.TryGetProperty("success", out var success) &&
                        success.ValueKind == JsonValueKind.False)
                    {
                        var failure = SafeApiError(root);
                        if (failure.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            await RecheckAuthenticationAsync(
                                token, credential, cancellationToken,
                                attempt == 0 && retrySafe);
                            continue;
                        }
                        else if (studyReadLike && !addToToday &&
                            failure.StatusCode == HttpStatusCode.Forbidden)
                            await RecheckCredentialAsync(token, credential, cancellationToken);
                        throw failure;
                    }
                    // When data is present it must be an object; when it is absent, the payload is
                    // the root itself.
                    if (root.TryGetProperty("data", out var data))
                    {
                        if (data.ValueKind != JsonValueKind.Object)
                            throw addToToday
                                ? new StudyAddUncertainException(
                                    "墨墨没有返回有效的添加结果，请核对今日新学。")
                                : new MaiMemoException("墨墨没有返回可用数据，请刷新后重试。");
                        ReportAuthentication(token, accepted: true);
                        // Cloned because the JsonDocument is disposed when this block ends, which
                        // would invalidate an element that was not cloned.
                        return data.Clone();
                    }
                    ReportAuthentication(token, accepted: true);
                    return root.Clone();
                }
                catch (AccountChangedException) { throw; }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Only the internal timeout reaches this handler, since caller cancellation
                    // propagates unchanged and AccountChangedException is rethrown untouched
                    // above. For POST and DELETE the message says the outcome is unconfirmed,
                    // because the server may already have acted.
                    if (addToToday)
                        throw new StudyAddUncertainException(
                            "添加请求超时，结果尚未确认，请核对今日新学。");
                    if (studyReadLike)
                        throw new MaiMemoException(
                            "读取学习数据超时，请确认墨墨 App 已开启自动同步后重试。");
                    throw new MaiMemoException(method == HttpMethod.Delete
                        ? "请求超时，删除结果尚未确认。请重新加载云词本检查后再操作。"
                        : (method == HttpMethod.Post
                            ? "请求超时，保存结果尚未确认。请刷新云词本检查后再操作。"
                            : "连接墨墨超时，请检查网络后重试。"));
                }
                catch (HttpRequestException)
                {
                    // A dropped connection is handled like a timeout: add_words becomes uncertain,
                    // study reads get a sync hint, and writes warn that the outcome is
                    // unconfirmed.
                    if (addToToday)
                        throw new StudyAddUncertainException(
                            "添加时连接中断，结果尚未确认，请核对今日新学。");
                    if (studyReadLike)
                        throw new MaiMemoException(
                            "暂时无法读取学习数据，请检查网络及墨墨 App 的自动同步。");
                    throw new MaiMemoException(method == HttpMethod.Delete
                        ? "连接中断，删除结果尚未确认。请重新加载云词本检查后再操作。"
                        : (method == HttpMethod.Post
                            ? "网络连接中断，保存结果尚未确认。请刷新云词本检查后再操作。"
                            : "暂时无法连接墨墨，请检查网络后重试。"));
                }
                catch (JsonException)
                {
                    // Unparseable JSON, including a body cut short, gets the same split by kind of
                    // call.
                    if (addToToday)
                        throw new StudyAddUncertainException(
                            "添加结果无法读取，请核对今日新学。");
                    if (studyReadLike)
                        throw new MaiMemoException(
                            "墨墨的学习数据格式有变化，请稍后重试。");
                    throw new MaiMemoException(method == HttpMethod.Delete
                        ? "删除结果无法读取，请重新加载云词本确认。"
                        : (method == HttpMethod.Post
                            ? "墨墨的保存结果无法读取。请先刷新云词本确认结果，再决定是否重试。"
                            : "墨墨返回的数据格式有变化，请稍后重试。"));
                }
            }
        }
        finally { _requestGate.Release(); }
        throw new MaiMemoException("请求过于频繁，请稍等一分钟后重试。");
    }

    /// <summary>
    /// Maps an HTTP status to a fixed user message that keeps the status: 400 and 422 share one
    /// message, any 5xx shares another, and every other status gets a generic one.
    /// </summary>
    private static MaiMemoException SafeHttpError(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized => new MaiMemoException("墨墨登录已失效，请在设置中重新登录。", status),
        HttpStatusCode.Forbidden => new MaiMemoException("当前账号没有此接口的访问权限，请检查墨墨开放 API 的授权。", status),
        HttpStatusCode.NotFound => new MaiMemoException("墨墨中未找到此单词或云词本。", status),
        HttpStatusCode.TooManyRequests => new MaiMemoException("请求过于频繁，请稍等一分钟后重试。", status),
        HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity =>
            new MaiMemoException("墨墨未接受此次操作，请检查单词或云词本内容后重试。", status),
        _ when (int)status >= 500 => new MaiMemoException("墨墨服务暂时不可用，请稍后重试。", status),
        _ => new MaiMemoException("墨墨请求失败，请刷新后重试。", status)
    };

    /// <summary>
    /// Classifies a body with success false into coarse categories. The values of errors, error,
    /// code and message, each turned into text, are joined with spaces, upper-cased and tested in
    /// order: rate limiting, login failure, permission, not found. The first hit decides, so
    /// "TOKEN_EXPIRED RATE_LIMIT" counts as rate limiting. Anything else gets a generic message
    /// built without a status.
    /// </summary>
    private static MaiMemoException SafeApiError(JsonElement root)
    {
        // Keep service diagnostics out of the UI. Only coarse category labels
        // are inspected, never the original property names or values.
        var diagnostic = string.Join(" ", new[] { "errors", "error", "code", "message" }
            .Where(key => root.TryGetProperty(key, out _))
            .Select(key => root.GetProperty(key).ToString()))
            .ToUpperInvariant();
        // The lookarounds require whole tokens: "RATE_LIMIT" matches, but "OPERATE" does not,
        // because the 'E' before "RATE" is a letter.
        if (Regex.IsMatch(diagnostic,
            @"(?<![A-Z0-9])(?:RATE(?:[ _-]LIMIT)?|TOO_MANY(?:_REQUESTS)?|QUOTA(?:_EXCEEDED)?|LIMIT_EXCEEDED)(?![A-Z0-9])",
            RegexOptions.CultureInvariant))
            return new MaiMemoException("请求过于频繁，请稍等一分钟后重试。", HttpStatusCode.TooManyRequests);
        // The second pattern catches phrasing such as "TOKEN HAS EXPIRED", where TOKEN and EXPIRED
        // are separate words at most 40 characters apart on one line.
        if (Regex.IsMatch(diagnostic,
            @"(?<![A-Z0-9])(?:UNAUTHORIZED|UNAUTHENTICATED|AUTHENTICATION_FAILED|INVALID_(?:API_)?TOKEN|(?:API_)?TOKEN_(?:INVALID|EXPIRED|REVOKED|MISSING|NOT_FOUND)|EXPIRED_TOKEN|INVALID_CREDENTIALS?|INVALID_SESSION|SESSION_(?:EXPIRED|REVOKED|REPLACED)|LOGIN_EXPIRED)(?![A-Z0-9])",
            RegexOptions.CultureInvariant)
            || Regex.IsMatch(diagnostic,
                @"\b(?:TOKEN|AUTHENTICATION)\b[^\r\n]{0,40}\b(?:INVALID|EXPIRED|REVOKED)\b",
                RegexOptions.CultureInvariant))
            return new MaiMemoException("墨墨登录已失效，请在设置中重新登录。", HttpStatusCode.Unauthorized);
        // These are plain substring tests, so "SCOPE" inside any longer word also counts as a
        // permission failure.
        if (diagnostic.Contains("FORBIDDEN") || diagnostic.Contains("PERMISSION")
            || diagnostic.Contains("SCOPE") || diagnostic.Contains("ACCESS_DENIED"))
            return new MaiMemoException("当前账号没有此接口的访问权限，请检查墨墨开放 API 的授权。", HttpStatusCode.Forbidden);
        // Both the underscore form and the spaced form of not found count.
        if (diagnostic.Contains("NOT_FOUND") || diagnostic.Contains("NOT FOUND"))
            return new MaiMemoException("墨墨中未找到此单词或云词本。", HttpStatusCode.NotFound);
        return new MaiMemoException("墨墨未接受此次操作，请检查账户权限后重试。");
    }
    /// <summary>
    /// Trims and validates a word: 1–200 characters, no control characters, and no leading '#',
    /// which ContainsWord would treat as a comment line. " pear " becomes "pear", while "#pear" or
    /// text containing a tab throws ArgumentException.
    /// </summary>
    private static string CleanWord(string word)
    {
        word = (word ?? "").Trim();
        if (word.Length is < 1 or > 200 || word.Any(char.IsControl) || word.StartsWith('#'))
            throw new ArgumentException("请输入有效单词或短语。", nameof(word));
        return word;
    }

    /// <summary>
    /// Builds a CloudNotepad from either shape the service returns. With content text, the words
    /// come from NotepadContent.Words; without it, they are collected from list rows of type WORD,
    /// and HasContent is false so later code knows Content is empty rather than real. Missing
    /// fields take defaults: a placeholder title, PUBLISHED status and NOTEPAD type.
    /// </summary>
    private static CloudNotepad ParseNotepad(JsonElement item)
    {
        var hasContent = item.TryGetProperty("content", out var contentElement)
            && contentElement.ValueKind == JsonValueKind.String;
        var rows = new List<string>();
        if (!hasContent)
        {
            foreach (var row in Array(item, "list"))
            {
                if (Text(row, "type") != "WORD" ||
                    !row.TryGetProperty("data", out var data)) continue;
                var spelling = Text(data, "word");
                if (spelling.Length > 0) rows.Add(spelling);
            }
        }
        var content = Text(item, "content");
        return new CloudNotepad(Text(item, "id"), Text(item, "title", "未命名云词本"),
            Text(item, "brief"), Strings(item, "tags"), Text(item, "status", "PUBLISHED"),
            content, Text(item, "type", "NOTEPAD"),
            hasContent ? MemoLex.Core.NotepadContent.Words(content) : rows,
            hasContent);
    }

    /// <summary>
    /// Returns the array's elements copied out, or an empty sequence when source is not an object
    /// or the key is missing or not an array, so callers can enumerate without checks.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement source, string key)
    => source.ValueKind == JsonValueKind.Object && source.TryGetProperty(key, out var value)
        && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().ToArray() : System.Array.Empty<JsonElement>();
    /// <summary>
    /// Keeps only string entries, so ["a", 1, null] gives ["a"].
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement source, string key)
    => Array(source, key).Where(value => value.ValueKind == JsonValueKind.String)
        .Select(value => value.GetString() ?? "").ToArray();
    /// <summary>
    /// Reads a property as text: strings as they are, numbers as their raw JSON text (42 gives
    /// "42"), and fallback for anything else, including null, booleans and a missing key.
    /// </summary>
    private static string Text(JsonElement source, string key, string fallback = "")
    => source.ValueKind == JsonValueKind.Object && source.TryGetProperty(key, out var value)
        ? value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? fallback,
            JsonValueKind.Number => value.GetRawText(),
            _ => fallback
        }
        : fallback;

    /// <summary>
    /// Disposes the HttpClient once; any later SendAsync throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _http.Dispose();
    }

    /// <summary>
    /// Collects every record tagged STICKING and reports progress as it goes. It asks for the total
    /// count first, then pages by next review date, since the query offers only a date range and a
    /// 1000-row limit. Records are keyed by ID, so overlapping pages merge without duplicates.
    /// Paging stops after 128 pages, once the total is reached, on a short page, or when the date
    /// cursor cannot advance; the result is flagged incomplete when rows may have been missed.
    /// </summary>
    public async Task<StubbornWordList> GetStubbornWordsAsync(
        IProgress<StubbornLoadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        var words = new Dictionary<string, StubbornWord>(StringComparer.Ordinal);
        var total = await QueryCountAsync(null, null, cancellationToken);
        progress?.Report(new StubbornLoadProgress(0, total));
        if (total == 0)
            return new StubbornWordList([], 0, Complete: true);
        DateTimeOffset? start = null;
        var complete = true;
        // A total of 2500, for example, takes at least three pages of up to 1000 rows each, plus
        // any boundary queries.
        for (var page = 0; page < 128 && words.Count < total; page++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var records = await QueryStickingRecordsAsync(start, null, cancellationToken);
            foreach (var word in records) words[word.Id] = word;
            progress?.Report(new StubbornLoadProgress(words.Count, total));
            // A page of fewer than 1000 rows means the date range is exhausted.
            if (records.Count < StudyBatchLimit || words.Count >= total) break;

            // The service returns rows ordered by the next review date, but it
            // has no offset or ID cursor. Using a full page's latest value as
            // the next lower bound can skip rows sharing that boundary date.
            var boundary = records
                .Where(word => word.NextStudyDate is { } value)
                .Select(word => word.NextStudyDate!.Value)
                .DefaultIfEmpty()
                .Max();
            // A full page with no dates leaves nothing to move the cursor forward, so the list is
            // marked incomplete.
            if (boundary == default)
            {
                complete = false;
                break;
            }
            // A latest date below the current lower bound is tolerated only within one
            // millisecond: with start T and a boundary 0.4 ms before T, start moves to 0.6 ms
            // after T and the next page is read without a boundary query. A larger step back ends
            // paging as incomplete.
            if (start is { } previous)
            {
                if (boundary < previous)
                {
                    if (previous - boundary < TimeSpan.FromMilliseconds(1))
                    {
                        start = boundary.AddMilliseconds(1);
                        continue;
                    }
                    complete = false;
                    break;
                }
            }
            // Counts the records at exactly the boundary date. More than 1000 of them cannot all
            // be fetched with one limited query, so that case is marked incomplete.
            var boundaryCount = await QueryCountAsync(boundary, boundary, cancellationToken);
            if (boundaryCount > StudyBatchLimit) complete = false;
            // If the page held fewer boundary-date rows than exist, that date is fetched alone:
            // with 3 rows at date D on the page and 5 in total, the D-to-D query brings in the
            // other 2.
            if (records.Count(word => word.NextStudyDate == boundary)
                    < Math.Min(boundaryCount, StudyBatchLimit))
            {
                foreach (var word in await QueryStickingRecordsAsync(boundary, boundary, cancellationToken))
                    words[word.Id] = word;
            }
            progress?.Report(new StubbornLoadProgress(words.Count, total));

            // The next page starts one tick after the boundary, since every row at the boundary
            // has been fetched; the "O" format keeps tick precision in the request.
            var exclusiveNext = boundary.AddTicks(1);
            // A cursor that would not move forward would repeat the same page, so paging stops as
            // incomplete.
            if (start is { } current && exclusiveNext <= current)
            {
                complete = false;
                break;
            }
            start = exclusiveNext;
        }
        // The total is read again because records may have changed during paging; the reported
        // total is never lower than the number collected.
        if (words.Count < total)
            total = await QueryCountAsync(null, null, cancellationToken);
        return new StubbornWordList(
            words.Values.OrderBy(word => word.Spelling, StringComparer.OrdinalIgnoreCase).ToArray(),
            Math.Max(total, words.Count),
            complete && words.Count >= total);
    }

    /// <summary>
    /// Classifies one word's standing for today. The study record is read first, and if it already
    /// shows the word learned, the today-items read is skipped.
    /// </summary>
    public async Task<TodayStudyStatus> GetTodayStudyStatusAsync(
        Vocabulary word, CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        ArgumentNullException.ThrowIfNull(word);
        if (string.IsNullOrWhiteSpace(word.Id) || word.Id.Length > 200 || word.Id.Any(char.IsControl))
            throw new ArgumentException("无效的墨墨单词 ID。");
        var studied = await ReadStudiedWordAsync(word.Id, cancellationToken);
        if (studied == StudyRecordState.Learned) return TodayStudyStatus.AlreadyLearned;
        return Classify(await ReadTodayWordAsync(word.Id, cancellationToken), studied);
    }

    /// <summary>
    /// Learned records, and today items that are not new, already finished or already answered,
    /// give AlreadyLearned; a new, unanswered item gives AlreadyToday. Without a today item the
    /// record decides: no record gives NotAdded, a record with zero studies gives Planned, and an
    /// uncertain record asks for a sync.
    /// </summary>
    private static TodayStudyStatus Classify(
        TodayStudyItem? today, StudyRecordState studied)
    {
        if (studied == StudyRecordState.Learned || (today is not null &&
            (!today.IsNew || today.IsFinished || today.Responded)))
            return TodayStudyStatus.AlreadyLearned;
        if (today?.IsNew == true) return TodayStudyStatus.AlreadyToday;
        return studied switch
        {
            StudyRecordState.Absent => TodayStudyStatus.NotAdded,
            StudyRecordState.Unstudied => TodayStudyStatus.Planned,
            _ => TodayStudyStatus.SyncRequired
        };
    }

    /// <summary>
    /// Returns up to 1000 of today's items sorted by their order; ParseToday throws if the service
    /// returns more.
    /// </summary>
    public async Task<IReadOnlyList<TodayStudyItem>> GetTodayItemsAsync(
        CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        return ParseToday(await SendAsync(
            HttpMethod.Post, "memo/study/get_today_items",
            new { count = StudyBatchLimit }, cancellationToken),
            StudyBatchLimit).OrderBy(item => item.Order).ToArray();
    }

    /// <summary>
    /// Adds one word to today's new words under the write gate, checking before and after. If
    /// today's items or the study record already show the word, its current status is returned
    /// without a write, and verifyOnly stops after that check. After add_words the word is read
    /// back, and the added_count from the reply, kept only when it is 0 or 1, refines the answer.
    /// </summary>
    public async Task<TodayStudyResult> AddToTodayAsync(
        Vocabulary word, bool verifyOnly = false,
        CancellationToken cancellationToken = default)
    {
        using var accountScope = BeginAccountOperation();
        ArgumentNullException.ThrowIfNull(word);
        if (string.IsNullOrWhiteSpace(word.Id) || word.Id.Length > 200 || word.Id.Any(char.IsControl))
            throw new ArgumentException("无效的墨墨单词 ID。");
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            var today = await ReadTodayWordAsync(word.Id, cancellationToken);
            var studied = await ReadStudiedWordAsync(word.Id, cancellationToken);
            var status = Classify(today, studied);
            if (status is not TodayStudyStatus.NotAdded) return new(status);
            if (verifyOnly) return new(TodayStudyStatus.NotAdded);

            int? added = null;
            try
            {
                var data = await SendAsync(
                    HttpMethod.Post, "memo/study/add_words",
                    new { words = new[] { new { voc_id = word.Id } }, clear_finished = true },
                    cancellationToken);
                // added stays null when the reply has no usable count.
                added = data.TryGetProperty("added_count", out var count)
                    && count.ValueKind == JsonValueKind.Number
                    && count.TryGetInt32(out var value) && value is >= 0 and <= 1
                        ? value
                        : null;
            }
            catch (StudyAddUncertainException)
            {
                // The subsequent reads decide whether it is verified, pending,
                // or not added.
            }

            // A failed read-back cannot tell whether the add happened, so it returns
            // PendingVerification along with whatever count came back.
            try
            {
                today = await ReadTodayWordAsync(word.Id, cancellationToken);
                studied = await ReadStudiedWordAsync(word.Id, cancellationToken);
            }
            catch (MaiMemoException) { return new(TodayStudyStatus.PendingVerification, added); }
            if (today is not null || studied is not StudyRecordState.Absent)
            {
                status = Classify(today, studied);
                // When the word now shows as new for today and added_count was 1, the result is
                // Added; otherwise it is whatever Classify found.
                return new(status == TodayStudyStatus.AlreadyToday && added == 1
                    ? TodayStudyStatus.Added : status, added);
            }
            // Still not visible: a reported count of 0 means nothing was added, while 1 or an
            // unknown count waits for verification.
            return new(added == 0
                ? TodayStudyStatus.NotAdded
                : TodayStudyStatus.PendingVerification, added);
        }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Fetches today's item for a single word ID and allows at most one row; a row for a different
    /// word is an error rather than an absence.
    /// </summary>
    private async Task<TodayStudyItem?> ReadTodayWordAsync(
        string id, CancellationToken cancellationToken)
    {
        var items = ParseToday(await SendAsync(
            HttpMethod.Post, "memo/study/get_today_items",
            new { voc_ids = new[] { id } }, cancellationToken), 1);
        if (items.Count == 0) return null;
        if (items[0].Id != id)
            throw new MaiMemoException("今日学习数据与当前单词不一致，请稍后重试。");
        return items[0];
    }

    /// <summary>
    /// Validates and converts today_items. The array must exist with at most max rows, and each row
    /// needs a unique voc_id and boolean is_new and is_finished values; otherwise the whole reply
    /// is rejected. Rows without an integer order get their position, so three such rows get 0, 1
    /// and 2.
    /// </summary>
    private static IReadOnlyList<TodayStudyItem> ParseToday(JsonElement data, int max)
    {
        if (!data.TryGetProperty("today_items", out var items) || items.ValueKind != JsonValueKind.Array
            || items.GetArrayLength() > max)
            throw new MaiMemoException(
                "墨墨没有返回完整的今日学习数据，请先打开 App 并开启自动同步后重试。");
        var output = new List<TodayStudyItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object || Text(item, "voc_id").Length == 0
                || !seen.Add(Text(item, "voc_id"))
                || !item.TryGetProperty("is_new", out var isNew)
                || isNew.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                || !item.TryGetProperty("is_finished", out var isFinished)
                || isFinished.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new MaiMemoException("今日学习数据不完整，请稍后重试。");
            var response = Text(item, "first_response");
            output.Add(new(Text(item, "voc_id"), Text(item, "voc_spelling"),
                isNew.GetBoolean(), isFinished.GetBoolean(), HasStudyResponse(response),
                item.TryGetProperty("order", out var order) && order.TryGetInt32(out var value)
                    ? value : output.Count));
        }
        return output;
    }

    /// <summary>
    /// True for a known response with or without the STUDY_RESPONSE_ prefix: "STUDY_RESPONSE_VAGUE"
    /// and "VAGUE" both count, while an empty string does not.
    /// </summary>
    private static bool HasStudyResponse(string response)
    {
        if (response.StartsWith("STUDY_RESPONSE_", StringComparison.Ordinal))
            response = response[15..];
        return response is "FAMILIAR" or "VAGUE" or "FORGET" or "WELL_FAMILIAR"
            or "CANCEL_WELL_FAMILIAR";
    }

    /// <summary>
    /// Absent means no record; Unstudied, a record with zero studies; Learned, evidence of study;
    /// Uncertain, exactly one study with no response and no known tag.
    /// </summary>
    private enum StudyRecordState { Absent, Unstudied, Learned, Uncertain }

    /// <summary>
    /// Reads the single study record for a word and reduces it to a StudyRecordState. The record
    /// must match the ID and carry a non-negative integer study_count.
    /// </summary>
    private async Task<StudyRecordState> ReadStudiedWordAsync(
        string id, CancellationToken cancellationToken)
    {
        var data = await SendAsync(
            HttpMethod.Post, "memo/study/query_study_records",
            new { voc_ids = new[] { id }, count = 1 }, cancellationToken);
        if (!data.TryGetProperty("records", out var records) || records.ValueKind != JsonValueKind.Array
            || records.GetArrayLength() > 1)
            throw new MaiMemoException("墨墨没有返回完整的学习记录，请稍后重试。");
        if (records.GetArrayLength() == 0) return StudyRecordState.Absent;
        var record = records[0];
        if (record.ValueKind != JsonValueKind.Object || Text(record, "voc_id") != id
            || !record.TryGetProperty("study_count", out var count)
            || count.ValueKind != JsonValueKind.Number
            || !count.TryGetInt32(out var value) || value < 0)
            throw new MaiMemoException("学习记录与当前单词不一致，请稍后重试。");
        var response = Text(record, "last_response");
        var taggedKnown = record.TryGetProperty("tags", out var tags)
            && ((tags.ValueKind == JsonValueKind.String && tags.GetString() == "WELL_FAMILIAR")
                || (tags.ValueKind == JsonValueKind.Array && tags.EnumerateArray()
                    .Any(tag => tag.ValueKind == JsonValueKind.String && tag.GetString() == "WELL_FAMILIAR")));
        // A study_count of 2 is Learned; a count of 1 with last_response FORGET is Learned; a
        // count of 1 with no response and no tag is Uncertain; a count of 0 is Unstudied.
        if (value > 1 || HasStudyResponse(response) || taggedKnown) return StudyRecordState.Learned;
        return value == 0 ? StudyRecordState.Unstudied : StudyRecordState.Uncertain;
    }

    /// <summary>
    /// Today's date as yyyy-MM-dd on a fixed UTC+8 clock, regardless of the machine's time zone, so
    /// at 17:00 UTC the day string has already moved on to the next date.
    /// </summary>
    internal static string TodayPlanDay()
    {
        return DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8))
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads today's progress counts and item list. Progress must have non-negative integers for
    /// finished and total. The day is checked after both reads, so a plan read across the day
    /// change is refused.
    /// </summary>
    public async Task<TodayStudyPlan> GetTodayPlanAsync(
        CancellationToken cancellationToken = default)
    {
        using var account = BeginAccountOperation();
        var day = TodayPlanDay();
        var progress = await SendAsync(
            HttpMethod.Post, "memo/study/get_study_progress", null, cancellationToken);
        if (!progress.TryGetProperty("progress", out var value)
            || value.ValueKind != JsonValueKind.Object
            || !value.TryGetProperty("finished", out var finishedValue)
            || finishedValue.ValueKind != JsonValueKind.Number
            || !finishedValue.TryGetInt32(out var finished) || finished < 0
            || !value.TryGetProperty("total", out var totalValue)
            || totalValue.ValueKind != JsonValueKind.Number
            || !totalValue.TryGetInt32(out var target) || target < 0)
            throw new MaiMemoException("墨墨未返回完整的今日学习进度");
        var items = await GetTodayItemsAsync(cancellationToken);
        CheckStudyDay(day);
        // A full page may have cut off either kind, so neither count is exact. A shorter page is
        // the whole day, and then its finished rows must match the reported progress.
        var full = items.Count >= StudyBatchLimit;
        // With 40 items, 12 of them finished, and a reported finished count of 12, there is no
        // mismatch. With 1000 items, both kinds are marked as possibly truncated and the
        // comparison is skipped.
        return new(day, target, finished, items,
            NewTruncated: full, ReviewTruncated: full,
            SyncMismatch: !full && finished != items.Count(item => item.IsFinished));
    }

    /// <summary>
    /// Turns a notepad's words, or typed input, into words that could be added today. Spellings are
    /// resolved in chunks of 1000 through the vocabulary query. Only results are kept whose
    /// spelling matches an input word ignoring case and whose ID is new to this call, and then
    /// those already planned or with a study record are dropped. The second value is the number of
    /// spellings that did not become candidates.
    /// </summary>
    public async Task<TodayStudyCandidates> GetTodayCandidatesAsync(
        string? notepadId, string? input, CancellationToken cancellationToken = default)
    {
        using var account = BeginAccountOperation();
        var day = TodayPlanDay();
        IReadOnlyList<string> spellings;
        if (!string.IsNullOrWhiteSpace(notepadId))
        {
            var notepad = await GetNotepadAsync(notepadId, cancellationToken);
            // A notepad line may list several words separated by ASCII or full-width commas and
            // semicolons. Each piece is trimmed, pieces over 200 characters or with control
            // characters are dropped, and repeats are removed ignoring case. No 1000 cap applies
            // here, since chunking handles longer lists.
            spellings = notepad.Words.SelectMany(word => word.Split(
                [',', '，', ';', '；'], StringSplitOptions.TrimEntries
                | StringSplitOptions.RemoveEmptyEntries))
                .Where(word => word.Length <= 200 && !word.Any(char.IsControl))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        else
        {
            spellings = Core.NotepadContent.ParseWords(input ?? "");
            // Typed input is capped at 1000 words.
            if (spellings.Count > StudyBatchLimit)
                throw new ArgumentException("一次最多输入 1000 个单词");
        }
        var eligible = new List<Vocabulary>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // 2300 spellings, for example, are sent as chunks of 1000, 1000 and 300.
        foreach (var chunk in spellings.Chunk(StudyBatchLimit))
        {
            var data = await SendAsync(
                HttpMethod.Post, "memo/vocabulary/query",
                new { spellings = chunk }, cancellationToken);
            var exact = chunk.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var candidates = ReadStudyArray(data, "voc", chunk.Length).Select(item => new Vocabulary(
                Text(item, "id"), Text(item, "spelling")))
                .Where(item => IsStudyId(item.Id) && exact.Contains(item.Spelling) && seen.Add(item.Id))
                .ToArray();
            var available = await UnplannedIdsAsync(
                candidates.Select(item => item.Id).ToArray(), cancellationToken);
            eligible.AddRange(candidates.Where(item => available.Contains(item.Id)));
        }
        // Refused if the day changed while reading.
        CheckStudyDay(day);
        return new(eligible, spellings.Count - eligible.Count);
    }

    /// <summary>
    /// Adds the selected IDs that are still unplanned to today in one add_words call. day is the
    /// plan day the selection was made for; it is checked before and after the unplanned lookup, so
    /// a day change cancels the write. Returns the distinct count, the number sent, and
    /// added_count, which is null when it is missing or out of range, or when the outcome is
    /// uncertain.
    /// </summary>
    public async Task<TodayStudyBatch> AddTodayBatchAsync(
        IReadOnlyList<string> selectedIds, string day,
        CancellationToken cancellationToken = default)
    {
        using var account = BeginAccountOperation();
        // The 1–1000 limit counts the list before duplicates are removed.
        if (selectedIds.Count is < 1 or > StudyBatchLimit
            || selectedIds.Any(id => !IsStudyId(id)))
            throw new ArgumentException("请选择 1 到 1000 个有效单词");
        var ids = selectedIds.Distinct(StringComparer.Ordinal).ToArray();
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            CheckStudyDay(day);
            var unplanned = await UnplannedIdsAsync(ids, cancellationToken);
            var words = ids.Where(unplanned.Contains).Select(id => new { voc_id = id }).ToArray();
            CheckStudyDay(day);
            // Every ID is already planned or recorded, so nothing is sent.
            if (words.Length == 0) return new(ids.Length, 0, 0);
            try
            {
                var data = await SendAsync(
                    HttpMethod.Post, "memo/study/add_words",
                    new { words, clear_finished = true }, cancellationToken);
                int? count = data.TryGetProperty("added_count", out var value)
                    && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var added)
                    && added is >= 0 && added <= words.Length ? added : null;
                return new(ids.Length, words.Length, count);
            }
            catch (StudyAddUncertainException) { return new(ids.Length, words.Length, null); }
        }
        finally { _writeGate.Release(); }
    }

    /// <summary>
    /// Returns the given IDs that appear neither in today's items nor in study records; a returned
    /// ID that was not asked for, or that comes back twice, throws. For a, b and c, with a among
    /// today's items and b having a record, only c remains.
    /// </summary>
    private async Task<HashSet<string>> UnplannedIdsAsync(
        string[] ids, CancellationToken cancellationToken)
    {
        var remaining = ids.ToHashSet(StringComparer.Ordinal);
        // No IDs means no requests.
        if (remaining.Count == 0) return remaining;
        var data = await SendAsync(
            HttpMethod.Post, "memo/study/get_today_items",
            new { voc_ids = ids, count = ids.Length }, cancellationToken);
        foreach (var item in ParseToday(data, ids.Length))
            if (!remaining.Remove(item.Id))
                throw new MaiMemoException("墨墨返回的今日词表与所选单词不一致，请刷新后重试");
        if (remaining.Count == 0) return remaining;
        var unknown = remaining.ToArray();
        var records = await SendAsync(
            HttpMethod.Post, "memo/study/query_study_records",
            new { voc_ids = unknown, count = unknown.Length }, cancellationToken);
        foreach (var record in ReadStudyArray(records, "records", unknown.Length))
            if (!remaining.Remove(Text(record, "voc_id")))
                throw new MaiMemoException("墨墨返回的学习记录与所选单词不一致，请刷新后重试");
        return remaining;
    }

    /// <summary>
    /// Returns the named array's enumerator after checking that it exists and has at most maximum
    /// elements.
    /// </summary>
    private static JsonElement.ArrayEnumerator ReadStudyArray(
        JsonElement data, string field, int maximum)
    {
        if (!data.TryGetProperty(field, out var value)
            || value.ValueKind != JsonValueKind.Array
            || value.GetArrayLength() > maximum)
            throw new MaiMemoException("墨墨返回的数据不完整，请稍后重试");
        return value.EnumerateArray();
    }

    /// <summary>
    /// Accepts 1–200 characters that are not all whitespace and contain no control characters.
    /// </summary>
    private static bool IsStudyId(string? id) => id is { Length: > 0 and <= 200 }
        && !string.IsNullOrWhiteSpace(id) && !id.Any(char.IsControl);

    /// <summary>
    /// Throws when the plan day captured earlier no longer equals today on the UTC+8 clock.
    /// </summary>
    private static void CheckStudyDay(string day)
    {
        if (day != TodayPlanDay())
            throw new MaiMemoException("日期已变更，请刷新今日学习后重试");
    }

    /// <summary>
    /// Counts STICKING records, optionally within a next-review date range, using the as_count form
    /// of the query.
    /// </summary>
    private async Task<int> QueryCountAsync(
        DateTimeOffset? first, DateTimeOffset? last, CancellationToken cancellationToken)
    {
        var data = await SendAsync(
            HttpMethod.Post, "memo/study/query_study_records",
            StudyQueryPayload(true, first, last), cancellationToken);
        if (!data.TryGetProperty("count", out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var count) || count < 0)
            throw new MaiMemoException("暂时无法获取顽固单词数量，请稍后刷新。");
        return count;
    }

    /// <summary>
    /// Fetches up to 1000 STICKING records in a date range. Each row must be an object with a
    /// unique non-empty ID, a trimmed spelling of 1–100 characters without control characters, and
    /// the STICKING tag as a string or inside an array; any miss rejects the whole page. A missing
    /// or unparseable next_study_date becomes null.
    /// </summary>
    private async Task<IReadOnlyList<StubbornWord>> QueryStickingRecordsAsync(
        DateTimeOffset? first, DateTimeOffset? last, CancellationToken cancellationToken)
    {
        var data = await SendAsync(
            HttpMethod.Post, "memo/study/query_study_records",
            StudyQueryPayload(false, first, last), cancellationToken);
        if (!data.TryGetProperty("records", out var records)
            || records.ValueKind != JsonValueKind.Array
            || records.GetArrayLength() > StudyBatchLimit)
            throw new MaiMemoException("顽固单词数据不完整，请稍后刷新。");

        var output = new List<StubbornWord>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in records.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                throw new MaiMemoException("顽固单词数据格式有变化，请稍后刷新。");
            var id = Text(item, "voc_id");
            var spelling = Text(item, "voc_spelling").Trim();
            var tagged = item.TryGetProperty("tags", out var tags) && (
                (tags.ValueKind == JsonValueKind.String && tags.GetString() == "STICKING") ||
                (tags.ValueKind == JsonValueKind.Array && tags.EnumerateArray()
                    .Any(tag => tag.ValueKind == JsonValueKind.String && tag.GetString() == "STICKING")));
            if (id.Length == 0 || spelling.Length is < 1 or > 100 ||
                spelling.Any(char.IsControl) || !seen.Add(id) || !tagged)
                throw new MaiMemoException(
                    "墨墨返回的顽固单词标记不完整，请先同步学习数据后刷新。");
            DateTimeOffset? next = DateTimeOffset.TryParse(
                Text(item, "next_study_date"), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var value) ? value : null;
            output.Add(new StubbornWord(id, spelling, next));
        }
        return output;
    }

    /// <summary>
    /// Builds the records query body: the STICKING tag, as_count, the 1000 limit, and a
    /// next_study_date range holding only the bounds given. Bounds are sent as UTC round-trip
    /// strings, so passing the same instant as first and last selects records at exactly that time.
    /// </summary>
    internal static object StudyQueryPayload(
        bool count, DateTimeOffset? first, DateTimeOffset? last)
    {
        var payload = new Dictionary<string, object?>
        {
            ["tags"] = "STICKING",
            ["as_count"] = count,
            ["limit"] = StudyBatchLimit
        };
        if (first is not null || last is not null)
        {
            var range = new Dictionary<string, string?>();
            if (first is not null) range["start"] = first.Value.ToUniversalTime()
                .ToString("O", CultureInfo.InvariantCulture);
            if (last is not null) range["end"] = last.Value.ToUniversalTime()
                .ToString("O", CultureInfo.InvariantCulture);
            payload["next_study_date"] = range;
        }
        return payload;
    }
}
