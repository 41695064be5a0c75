/*
 * Pulls an API token, plus an optional expiry, out of the pages a login browser loads. Three URL
 * checks limit navigation to fixed HTTPS hosts and recognise the exact token endpoint and the
 * interaction pages. Parse reads the token endpoint's body as JSON first: either a bare string, or
 * an object that Find searches recursively. When JSON parsing fails, it tries the whole text as a
 * token, then HTML markup, then a single hex run. Every path ends in Token, which checks the
 * token's shape, rejects past expiries and defaults to seven days.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MemoLex.Services;

internal sealed record OfficialAuthorization(string Token, DateTimeOffset? ExpiresAt);

internal static partial class OfficialLoginProtocol
{
    internal const string StartUrl = "https://open.maimemo.com/open/api/v1/tokens/openapi";

    /// <summary>
    /// Bodies longer than this are rejected before trimming or parsing.
    /// </summary>
    private const int MaximumDocumentLength = 65536;

    /// <summary>
    /// Needs an absolute https URL on the default port with no user info, on one of three exact
    /// hosts, so subdomains are refused; an unparsable address yields false.
    /// </summary>
    internal static bool AllowedNavigation(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort && uri.UserInfo.Length == 0
        && (uri.Host == "accounts.maimemo.com" || uri.Host == "open.maimemo.com"
            || uri.Host == "www.maimemo.com");

    /// <summary>
    /// Compares only AbsolutePath, so any query string is ignored, but the host and path must match
    /// exactly.
    /// </summary>
    internal static bool IsTokenDocument(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Host == "open.maimemo.com"
        && uri.AbsolutePath == "/open/api/v1/tokens/openapi";

    /// <summary>
    /// The path prefix is compared ordinally, so it is case-sensitive.
    /// </summary>
    internal static bool IsIdentitySource(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Host == "accounts.maimemo.com"
        && uri.AbsolutePath.StartsWith("/interaction/", StringComparison.Ordinal);

    internal static OfficialAuthorization? Parse(string address, string content, DateTimeOffset now)
    {
        // Pages from any other address return null unread, so a caller can pass every page it
        // loads.
        if (!IsTokenDocument(address) || content.Length > MaximumDocumentLength)
            return null;
        var trimmed = content.Trim();
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            // A JSON string root is taken as the token itself, with no expiry; any other root goes
            // to Find, which gives null for anything that is not an object.
            return document.RootElement.ValueKind == JsonValueKind.String
                ? Token(document.RootElement.GetString() ?? "", null, now)
                : Find(document.RootElement, now, 0);
        }
        catch (JsonException)
        {
            // Fallback order after invalid JSON: the whole trimmed body as a token, then any text
            // containing '<' as HTML, with no further fallback if ParseHtml fails.
            if (TokenText().IsMatch(trimmed)) return Token(trimmed, null, now);
            if (trimmed.Contains('<')) return ParseHtml(trimmed, now);
            // A hex run is accepted only if exactly one distinct value appears and the body
            // mentions "token" in any case; two different runs give null.
            var candidates = VisibleToken().Matches(trimmed).Select(m => m.Value).Distinct().ToArray();
            return candidates.Length == 1 && trimmed.Contains("token", StringComparison.OrdinalIgnoreCase)
                ? Token(candidates[0], null, now) : null;
        }
    }

    private static OfficialAuthorization? ParseHtml(string text, DateTimeOffset now)
    {
        if (!text.Contains("tokenText", StringComparison.Ordinal)
            || !text.Contains("tokenBox", StringComparison.Ordinal))
            return null;
        // Span text, HTML-decoded and trimmed, is merged with script literals, and only values
        // that pass TokenText are kept; the same token in both places counts once, but two
        // different valid values are ambiguous and give null.
        var values = TokenSpan().Matches(text).Select(m => System.Net.WebUtility.HtmlDecode(m.Groups["value"].Value).Trim())
            .Concat(TokenLiteral().Matches(text).Select(m => m.Groups["value"].Value))
            .Where(v => TokenText().IsMatch(v)).Distinct(StringComparer.Ordinal).ToArray();
        if (values.Length != 1) return null;
        DateTimeOffset? expiry = null;
        // HTML needs expiry information: either exactly one parsable expiresAt literal, or exactly
        // one expiresIn between 1 and 31,536,000 seconds, so expiresIn = 3600 gives now plus one
        // hour, and a page with neither is rejected.
        var instants = ExpiryLiteral().Matches(text).Select(m => m.Groups["value"].Value).Distinct().ToArray();
        if (instants.Length > 1) return null;
        if (instants.Length == 1)
        {
            if (!DateTimeOffset.TryParse(instants[0], System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)) return null;
            expiry = parsed;
        }
        else
        {
            var durations = DurationLiteral().Matches(text).Select(m => m.Groups["value"].Value).Distinct().ToArray();
            if (durations.Length != 1 || !int.TryParse(durations[0], out var seconds)
                || seconds <= 0 || seconds > 31_536_000) return null;
            expiry = now.AddSeconds(seconds);
        }
        return Token(values[0], expiry, now);
    }

    private static OfficialAuthorization? Find(JsonElement value, DateTimeOffset now, int depth)
    {
        // The root is depth 0, so at most five nested object levels are searched; arrays and
        // scalars end the search.
        if (depth > 4 || value.ValueKind != JsonValueKind.Object) return null;
        DateTimeOffset? expiry = null;
        // An expires_at string is parsed with the current culture, and a number counts only as
        // Unix seconds strictly between 1e9 and 1e11; other values leave expiry null instead of
        // failing, and only then is expires_in consulted.
        if (value.TryGetProperty("expires_at", out var expiresAt))
        {
            if (expiresAt.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(expiresAt.GetString(), out var absolute))
                expiry = absolute;
            else if (expiresAt.ValueKind == JsonValueKind.Number
                     && expiresAt.TryGetInt64(out var seconds) && seconds > 1_000_000_000
                     && seconds < 100_000_000_000)
                expiry = DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        if (expiry is null && value.TryGetProperty("expires_in", out var duration)
            && duration.ValueKind == JsonValueKind.Number && duration.TryGetInt32(out var lifetimeSeconds)
            && lifetimeSeconds > 0 && lifetimeSeconds <= 31_536_000) expiry = now.AddSeconds(lifetimeSeconds);

        // Names are tried in order; a string that fails Token does not stop the search, so the
        // next name is tried.
        foreach (var name in new[] { "openapi_token", "api_token", "access_token", "token" })
            if (value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String)
            {
                var authorization = Token(item.GetString() ?? "", expiry, now);
                if (authorization is not null) return authorization;
            }
        // A "token" property that is not a string is searched here as a nested object.
        foreach (var name in new[] { "data", "result", "openapi", "token" })
            if (value.TryGetProperty(name, out var child))
            {
                var authorization = Find(child, now, depth + 1);
                if (authorization is not null)
                {
                    // The parent's expiry overrides the child's: with parent expires_in 600 and a
                    // child using the seven-day default, the result expires after 600 seconds. An
                    // expired parent value returns null at once, without trying the remaining
                    // names.
                    var effectiveExpiry = expiry ?? authorization.ExpiresAt;
                    return effectiveExpiry <= now ? null
                        : authorization with { ExpiresAt = effectiveExpiry };
                }
            }
        return null;
    }

    private static OfficialAuthorization? Token(string token, DateTimeOffset? expiry, DateTimeOffset now)
    {
        // Rejects text that does not match TokenText and any expiry at or before now; a missing
        // expiry becomes seven days from now.
        if (!TokenText().IsMatch(token) || (expiry is not null && expiry <= now)) return null;
        return new OfficialAuthorization(token, expiry ?? now.AddDays(7));
    }

    /// <summary>
    /// Either one URL-safe run of 24–256 characters, or three dot-separated URL-safe segments of
    /// 8–256 characters each.
    /// </summary>
    [GeneratedRegex(@"\A(?:[A-Za-z0-9_-]{24,256}|[A-Za-z0-9_-]{8,256}\.[A-Za-z0-9_-]{8,256}\.[A-Za-z0-9_-]{8,256})\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex TokenText();

    /// <summary>
    /// Lookarounds stop a match from starting or ending inside a longer URL-safe run.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_-])[A-Fa-f0-9]{40,128}(?![A-Za-z0-9_-])", RegexOptions.CultureInvariant)]
    private static partial Regex VisibleToken();

    /// <summary>
    /// The lookahead finds id="tokenText" anywhere among the span's attributes; the text is 16–1024
    /// characters with no '&lt;'.
    /// </summary>
    [GeneratedRegex(@"<span\b(?=[^>]*\bid\s*=\s*['""]tokenText['""])[^>]*>(?<value>[^<]{16,1024})</span\s*>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TokenSpan();

    /// <summary>
    /// The same quote must close the value, and a semicolon or newline must follow; dots are
    /// allowed here, and the value must still pass TokenText.
    /// </summary>
    [GeneratedRegex(@"\b(?:var|let|const)\s+token\s*=\s*(?<quote>['""])(?<value>[A-Za-z0-9_.-]{24,770})\k<quote>(?=\s*(?:;|\r?\n))",
        RegexOptions.CultureInvariant)]
    private static partial Regex TokenLiteral();

    [GeneratedRegex(@"\b(?:var|let|const)\s+expiresAt\s*=\s*(?<quote>['""])(?<value>[0-9TZtz:.+\- ]{16,64})\k<quote>(?=\s*(?:;|\r?\n))",
        RegexOptions.CultureInvariant)]
    private static partial Regex ExpiryLiteral();

    [GeneratedRegex(@"\b(?:var|let|const)\s+expiresIn\s*=\s*(?<value>[0-9]{1,8})(?=\s*(?:;|\r?\n))",
        RegexOptions.CultureInvariant)]
    private static partial Regex DurationLiteral();
}
