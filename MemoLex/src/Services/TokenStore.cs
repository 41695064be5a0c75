using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MemoLex.Services;

/// <summary>
/// The MaiMemo accounts signed in on this machine, one of them current. A saved store keeps them
/// in accounts.json under %LocalAppData%/MemoLex, each token encrypted for the current Windows
/// user (DPAPI); an in-memory store keeps them only for its own lifetime and writes nothing.
/// </summary>
public sealed class TokenStore
{
    private const int MaxTokenLength = 512;
    private const int MaxNameLength = 80;
    private const int MaxIdentityLength = 200;
    private static readonly byte[] Entropy = "MemoLex.TokenStore"u8.ToArray();
    private readonly object _gate = new();
    private readonly string? _file;
    private List<Account> _accounts = new();
    private string? _currentId;

    public TokenStore() : this(DefaultDirectory, true) { }

    private TokenStore(string directory, bool saved)
    {
        ProfileDirectory = directory;
        if (!saved) return;
        _file = Path.Combine(directory, "accounts.json");
        Load();
    }

    /// <summary>
    /// A throw-away store holding only this token, used to try a token before it is saved.
    /// </summary>
    public static TokenStore InMemory(string token)
    {
        var store = new TokenStore(DefaultDirectory, false);
        store.SaveToken(token);
        return store;
    }

    private static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MemoLex");

    /// <summary>
    /// The folder for per-account caches and progress files.
    /// </summary>
    public string ProfileDirectory { get; }

    /// <summary>
    /// A non-secret id of a token: the hex SHA-256 of its UTF-8 bytes.
    /// </summary>
    public static string Fingerprint(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// The current account's token, or null when nobody is signed in or the session has expired.
    /// </summary>
    public string? GetToken()
    {
        lock (_gate) return Usable(Current()) ? Current()!.Token : null;
    }

    public string? CredentialKey => GetToken() is { } token ? Fingerprint(token) : null;

    public bool HasToken => GetToken() is not null;

    public SavedAccount? ActiveAccount
    {
        get { lock (_gate) return Current() is { } account && Usable(account) ? Snapshot(account) : null; }
    }

    /// <summary>
    /// The current account when its session was rejected or ran out; it stays current so that a
    /// new login can take its place.
    /// </summary>
    public SavedAccount? ExpiredAccount
    {
        get { lock (_gate) return Current() is { } account && !Usable(account) ? Snapshot(account) : null; }
    }

    public bool HasExpiredSession => ExpiredAccount is not null;

    public IReadOnlyList<SavedAccount> GetAccounts()
    {
        lock (_gate) return _accounts.Select(Snapshot).ToArray();
    }

    /// <summary>
    /// Marks the current account as needing a new login when its token is the one the service
    /// rejected; a key from an earlier token changes nothing and gives false.
    /// </summary>
    public bool ExpireActive(string credentialKey)
    {
        lock (_gate)
        {
            if (Current() is not { Token: { } token } account || Fingerprint(token) != credentialKey) return false;
            account.Token = null;
            Save();
            return true;
        }
    }

    public void SwitchAccount(string id)
    {
        lock (_gate)
        {
            var account = Find(id);
            if (!Usable(account)) throw new InvalidOperationException("这个账号的登录已失效，请先重新登录。");
            _currentId = account.Id;
            Save();
        }
    }

    /// <summary>
    /// Signs the current account out: its token is dropped, the account stays listed for a later
    /// login, and no account is current.
    /// </summary>
    public void LogoutActive()
    {
        lock (_gate)
        {
            if (Current() is { } account) account.Token = null;
            _currentId = null;
            Save();
        }
    }

    public void RenameAccount(string id, string name)
    {
        name = (name ?? "").Trim();
        if (name.Length is < 1 or > MaxNameLength || name.Any(char.IsControl))
            throw new ArgumentException($"账号名称需为 1–{MaxNameLength} 个字符。");
        lock (_gate)
        {
            Find(id).Name = name;
            Save();
        }
    }

    public void RemoveAccount(string id)
    {
        lock (_gate)
        {
            _accounts.Remove(Find(id));
            if (_currentId == id) _currentId = null;
            Save();
        }
    }

    /// <summary>
    /// Saves an imported token with no known identity or expiry and makes it current.
    /// </summary>
    public SavedAccount SaveToken(string token) => SaveAccountToken(token, "", null, null);

    /// <summary>
    /// Saves a token and makes its account current. replacingId names the account being signed in
    /// again; otherwise an account with the same identity, or else the same token, is reused, and
    /// failing both a new account is added.
    /// </summary>
    public SavedAccount SaveAccountToken(
        string token, string identity, DateTimeOffset? expiresAt = null, string? replacingId = null)
    {
        token = (token ?? "").Trim();
        if (token.Length is < 1 or > MaxTokenLength || token.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
            throw new ArgumentException("登录授权无效，请重新登录。");
        identity = (identity ?? "").Trim();
        if (identity.Length > MaxIdentityLength || identity.Any(char.IsControl)) identity = "";
        lock (_gate)
        {
            var fingerprint = Fingerprint(token);
            var account = replacingId is not null
                ? _accounts.FirstOrDefault(item => item.Id == replacingId)
                    ?? throw new InvalidOperationException("要重新登录的账号已被移除，请重新添加账号。")
                : _accounts.FirstOrDefault(item => identity.Length > 0
                        && string.Equals(item.Identity, identity, StringComparison.OrdinalIgnoreCase))
                    ?? _accounts.FirstOrDefault(item => item.Token is { } saved && Fingerprint(saved) == fingerprint);
            // Signing in again must not put another person's token into this account.
            if (account is not null && identity.Length > 0 && account.Identity.Length > 0
                && !string.Equals(account.Identity, identity, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("登录的墨墨账号与所选账号不同，请使用「登录或添加账号」。");
            if (account is null)
            {
                account = new Account { Id = Guid.NewGuid().ToString("N"), Name = NewName(identity) };
                _accounts.Add(account);
            }
            account.Token = token;
            if (identity.Length > 0) account.Identity = identity;
            account.ExpiresAt = expiresAt;
            _currentId = account.Id;
            Save();
            return Snapshot(account);
        }
    }

    private string NewName(string identity)
    {
        if (identity.Length > 0) return identity.Length > MaxNameLength ? identity[..MaxNameLength] : identity;
        // Unnamed accounts are numbered, skipping numbers already taken.
        for (var number = _accounts.Count + 1; ; number++)
        {
            var name = "墨墨账号 " + number;
            if (_accounts.All(item => item.Name != name)) return name;
        }
    }

    private Account? Current() => _accounts.FirstOrDefault(item => item.Id == _currentId);

    private Account Find(string id) => _accounts.FirstOrDefault(item => item.Id == id)
        ?? throw new InvalidOperationException("找不到这个账号，请刷新后重试。");

    /// <summary>
    /// A token counts until the service rejects it or its stated expiry passes.
    /// </summary>
    private static bool Usable(Account? account)
        => account is { Token: not null } && (account.ExpiresAt is not { } expiry || expiry > DateTimeOffset.UtcNow);

    private SavedAccount Snapshot(Account account)
    {
        var usable = Usable(account);
        return new SavedAccount(account.Id, account.Name, account.Identity, account.ExpiresAt,
            NeedsLogin: !usable, Active: usable && account.Id == _currentId);
    }

    private void Load()
    {
        StoredAccounts? stored;
        try { stored = JsonSerializer.Deserialize<StoredAccounts>(File.ReadAllText(_file!)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { stored = null; }
        _accounts = (stored?.Accounts ?? new())
            .Where(item => item is not null && item.Id.Length > 0)
            .DistinctBy(item => item.Id).ToList();
        // A token that cannot be decrypted, for example in a profile copied from another user,
        // leaves its account listed as needing login.
        foreach (var account in _accounts)
            account.Token = account.Secret is { } secret ? Unprotect(secret) : null;
        _currentId = _accounts.Any(item => item.Id == stored?.Current) ? stored!.Current : null;
    }

    private void Save()
    {
        if (_file is null) return;
        foreach (var account in _accounts)
            account.Secret = account.Token is { } token ? Protect(token) : null;
        Directory.CreateDirectory(ProfileDirectory);
        var temporary = _file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new StoredAccounts { Current = _currentId, Accounts = _accounts }));
        File.Move(temporary, _file, true);
    }

    private static string Protect(string token)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));

    private static string? Unprotect(string secret)
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(secret), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is CryptographicException or FormatException)
        {
            return null;
        }
    }

    private sealed class StoredAccounts
    {
        public string? Current { get; set; }
        public List<Account> Accounts { get; set; } = new();
    }

    private sealed class Account
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Identity { get; set; } = "";
        public DateTimeOffset? ExpiresAt { get; set; }
        /// <summary>
        /// The token as stored on disk: DPAPI-encrypted, base64.
        /// </summary>
        public string? Secret { get; set; }
        [JsonIgnore]
        public string? Token { get; set; }
    }
}
