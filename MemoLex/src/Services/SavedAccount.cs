/*
 * One saved account entry. In its display text, the re-login marker takes precedence over the
 * current-account marker.
 */
namespace MemoLex.Services;

/// 账号切换/管理的单项（只管理搜词插件自己的账号）。
public sealed record SavedAccount(
    string Id,
    string Name,
    string Identity,
    DateTimeOffset? ExpiresAt,
    bool NeedsLogin,
    bool Active)
{
    public override string ToString() => Name + (NeedsLogin ? " · 需重新登录" : Active ? " · 当前账号" : "");
}
