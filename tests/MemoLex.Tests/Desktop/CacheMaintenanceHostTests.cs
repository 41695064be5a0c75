/*
 * Tests the static cache helpers that measure a folder's size, empty it, and format byte counts.
 * The folder test builds a nested tree plus a symbolic link to a sibling folder, so it can check
 * that neither helper reaches what the link points at.
 */
using MemoLex.Desktop;
using MemoLex.Tests.Core;

namespace MemoLex.Tests.Desktop;

public class CacheMaintenanceHostTests
{
    [Fact]
    public void AFolderIsMeasuredAndEmptiedWithoutFollowingLinks()
    {
        using var temp = new TempFolder();
        var cache = Directory.CreateDirectory(temp.File("updates")).FullName;
        Directory.CreateDirectory(Path.Combine(cache, "nested"));
        File.WriteAllBytes(Path.Combine(cache, "a.bin"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(cache, "nested", "b.bin"), new byte[1048]);
        var outside = Directory.CreateDirectory(temp.File("outside")).FullName;
        File.WriteAllBytes(Path.Combine(outside, "keep.bin"), new byte[500]);
        // The link's target holds 500 bytes. The measured 2048 is 1000 + 1048, which leaves those
        // bytes out, and clearing removes the link while keeping the target's file.
        Directory.CreateSymbolicLink(Path.Combine(cache, "link"), outside);

        Assert.Equal(2048, CacheMaintenanceHost.MeasureDirectoryBytes(cache));
        CacheMaintenanceHost.ClearDirectoryBestEffort(cache);

        Assert.Empty(Directory.EnumerateFileSystemEntries(cache));
        Assert.True(File.Exists(Path.Combine(outside, "keep.bin")));
        // A missing folder measures 0, and clearing it does not throw.
        Assert.Equal(0, CacheMaintenanceHost.MeasureDirectoryBytes(temp.File("missing")));
        CacheMaintenanceHost.ClearDirectoryBestEffort(temp.File("missing"));
    }

    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(5L * 1024 * 1024, "5 MB")]
    [InlineData(3L * 1024 * 1024 * 1024 * 1024 * 1024, "3072 TB")]
    public void SizesAreShownInTheLargestFittingUnit(long bytes, string text) =>
        Assert.Equal(text, CacheMaintenanceHost.FormatBytes(bytes));
}
