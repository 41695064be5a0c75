/*
 * Tests the updater against a fake handler that answers by request. Covered here: querying
 * GitHub's latest-release API, comparing versions, status strings, the check times kept in
 * preferences, and downloading an asset through the configured source with SHA-256 checking into
 * an updates folder. Release builds the release JSON with two assets whose size and optional
 * "sha256:" digest come from Package. Web records each requested URI in order, so tests can assert
 * which sources were tried.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MemoLex.Core;
using MemoLex.Desktop;
using MemoLex.Services;
using MemoLex.Tests.Core;

namespace MemoLex.Tests.Desktop;

public class UpdateManagerTests
{
    private sealed class Web(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        internal List<Uri> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request.RequestUri!);
            return Task.FromResult(answer(request));
        }
    }

    private static readonly byte[] Package = Encoding.UTF8.GetBytes("the package folder, zipped");

    /// <summary>
    /// With digests false, each asset's digest is null. The missing-digest failure case uses this.
    /// </summary>
    private static string Release(string tag, bool digests = true) => JsonSerializer.Serialize(new
    {
        tag_name = tag,
        html_url = "https://github.com/VelvoVex/MemoLex/releases/tag/" + tag,
        body = "notes",
        assets = new[] { "MemoLex-Setup.msi", "MemoLex.zip" }.Select(name => new
        {
            name,
            browser_download_url = "https://github.com/VelvoVex/MemoLex/releases/download/" + tag + "/" + name,
            size = Package.Length,
            digest = digests ? "sha256:" + Convert.ToHexString(SHA256.HashData(Package)).ToLowerInvariant() : null
        })
    });

    private static HttpResponseMessage Answer(HttpStatusCode status, string body = "") => new(status) { Content = new StringContent(body) };

    private static HttpResponseMessage Bytes(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    [Theory]
    [InlineData("v2.5.0", "2.4.9", true)]
    [InlineData("v2.4", "2.4.0.0", false)]
    [InlineData("2.9.1", "2.10.0", false)]
    public async Task OnlyANewerReleaseIsFoundAndAnnouncedOnce(string tag, string current, bool newer)
    {
        using var temp = new TempFolder();
        var preferences = Preferences.Load(temp.File("preferences.json"));
        var web = new Web(_ => Answer(HttpStatusCode.OK, Release(tag)));
        using var updates = new UpdateManager(preferences, () => { }, web, Version.Parse(current), temp.File("updates"));
        var announced = 0;
        updates.NewVersionAvailable += _ => announced++;

        var found = await updates.CheckAsync(false);
        await updates.CheckAsync(false);

        Assert.Equal("https://api.github.com/repos/VelvoVex/MemoLex/releases/latest", web.Requests[0].AbsoluteUri);
        Assert.Equal(newer, found is not null);
        Assert.Equal(newer ? 1 : 0, announced);
        Assert.Equal(newer ? "发现新版本 2.5.0。" : "已是最新版本。", updates.Status);
        // The check results are saved to the preferences file, and LastPublicVersion starts with
        // the tag minus its "v".
        var saved = Preferences.Load(temp.File("preferences.json"));
        Assert.NotNull(saved.LastSuccessfulUpdateCheck);
        Assert.StartsWith(tag.TrimStart('v'), saved.LastPublicVersion);
    }

    [Theory]
    [InlineData(403, "{}", "GitHub 访问过于频繁，请稍后再试。")]
    [InlineData(404, "{}", "暂未找到发布的版本。")]
    [InlineData(200, "not json", "更新信息格式无法识别。")]
    [InlineData(200, "{\"tag_name\":\"v3.0.0\"}", "更新信息格式无法识别。")]
    [InlineData(200, "nodigest", "新版本的安装文件缺少校验值。")]
    [InlineData(0, "", "无法连接更新服务器，请检查网络。")]
    public async Task AFailedCheckEndsInStatus(int status, string body, string message)
    {
        using var temp = new TempFolder();
        var preferences = Preferences.Load(temp.File("preferences.json"));
        // Status 0 makes the handler throw an HttpRequestException wrapping a SocketException,
        // which models having no network. The "nodigest" body swaps in a release with null
        // digests.
        var web = new Web(_ => status == 0
            ? throw new HttpRequestException("offline", new SocketException())
            : Answer((HttpStatusCode)status, body == "nodigest" ? Release("v3.0.0", false) : body));
        using var updates = new UpdateManager(preferences, () => { }, web, new Version(1, 0, 0), temp.File("updates"));

        // Every failure returns null instead of throwing and records LastUpdateCheck but not
        // LastSuccessfulUpdateCheck. A body with only tag_name counts as an unrecognised format.
        Assert.Null(await updates.CheckAsync(true));

        Assert.Equal("检查更新失败：" + message, updates.Status);
        Assert.NotNull(preferences.LastUpdateCheck);
        Assert.Null(preferences.LastSuccessfulUpdateCheck);
        Assert.False(updates.CanInstall);
    }

    [Fact]
    public async Task AutoTriesEachSourceUntilAVerifiedPackageArrives()
    {
        using var temp = new TempFolder();
        var preferences = Preferences.Load(temp.File("preferences.json"));
        preferences.UpdateSource = "auto";
        // In auto mode the sources are tried in order. The first mirror answers 502, and the
        // second sends bytes that differ by one letter, so its hash check fails. Only the direct
        // GitHub URL delivers Package.
        var web = new Web(request => request.RequestUri!.Host switch
        {
            "api.github.com" => Answer(HttpStatusCode.OK, Release("v2.0.0")),
            "ghfast.top" => Answer(HttpStatusCode.BadGateway),
            "ghproxy.net" => Bytes(Encoding.UTF8.GetBytes("the package folder, zipPed")),
            _ => Bytes(Package)
        });
        using var updates = new UpdateManager(preferences, () => { }, web, new Version(1, 0, 0), temp.File("updates"));
        var release = (await updates.CheckAsync(true))!;

        var path = await updates.DownloadAssetAsync(release.Portable, default);
        // A verified package already on disk is not fetched again.
        await updates.DownloadAssetAsync(release.Portable, default);

        // Only the verified file stays in the updates folder, and the second download sent no
        // request. Skip(1) drops the API call before the list of download attempts.
        Assert.Equal(Package, File.ReadAllBytes(path));
        Assert.Equal([path], Directory.GetFiles(temp.File("updates")));
        Assert.Equal(
        [
            "https://ghfast.top/" + release.Portable.Url.AbsoluteUri,
            "https://ghproxy.net/" + release.Portable.Url.AbsoluteUri,
            release.Portable.Url.AbsoluteUri
        ], web.Requests.Skip(1).Select(uri => uri.AbsoluteUri));
        // Progress.Source names the source that delivered the file.
        Assert.Equal("GitHub 直连", updates.Progress!.Source);
    }

    [Fact]
    public async Task AChosenSourceIsTheOnlyOneTried()
    {
        using var temp = new TempFolder();
        var preferences = Preferences.Load(temp.File("preferences.json"));
        preferences.UpdateSource = "ghproxy";
        // This digest is uppercase hex with no "sha256:" prefix, unlike the lowercase prefixed
        // form Release produces.
        var asset = new UpdateAsset("MemoLex.zip", new Uri("https://github.com/VelvoVex/MemoLex/releases/download/v2.0.0/MemoLex.zip"),
            Package.Length, Convert.ToHexString(SHA256.HashData(Package)));
        var web = new Web(_ => Bytes(Encoding.UTF8.GetBytes("the package folder, zipPed")));
        using var updates = new UpdateManager(preferences, () => { }, web, new Version(1, 0, 0), temp.File("updates"));

        // With one chosen source there is exactly one request. A failed check throws
        // UpdateException, and no file is left in the updates folder.
        var error = await Assert.ThrowsAsync<UpdateException>(() => updates.DownloadAssetAsync(asset, default));

        Assert.Equal("下载的文件校验失败，可能已损坏。", error.Message);
        Assert.Equal("ghproxy.net", web.Requests.Single().Host);
        Assert.Empty(Directory.GetFiles(temp.File("updates")));
    }
}
