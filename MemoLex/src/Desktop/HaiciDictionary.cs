/*
 * Builds dict.cn dictionary page addresses for a word, checks that an address belongs to that
 * site, and opens such addresses in the default browser.
 */
using System.Diagnostics;

namespace MemoLex.Desktop;

internal static class HaiciDictionary
{
    internal static Uri WordUri(string word)
    {
        word = word.Trim();
        // After trimming, rejects empty words, words over 100 characters and any control
        // character; escaping makes spaces and slashes safe inside the path.
        if (word.Length is 0 or > 100 || word.Any(char.IsControl))
            throw new ArgumentException("请先查询单词。");
        return new Uri("https://dict.cn/" + Uri.EscapeDataString(word));
    }

    /// <summary>
    /// Requires absolute https on the default port, no user info, and a host that is the site
    /// itself or a subdomain; the leading dot makes a host like xdict.cn fail.
    /// </summary>
    internal static bool IsPage(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
        (uri.Host.Equals("dict.cn", StringComparison.OrdinalIgnoreCase) ||
         uri.Host.EndsWith(".dict.cn", StringComparison.OrdinalIgnoreCase));

    internal static void OpenBrowser(Uri uri)
    {
        // Checked again here because shell execution hands the string to whatever handler the
        // system has for it.
        if (!IsPage(uri.AbsoluteUri)) throw new ArgumentException("无效的海词地址。");
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
