/*
 * Names an update download source that rewrites addresses by prefixing them, and displays as its
 * label.
 */
using System;
using System.Buffers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace MemoLex.Services;

internal sealed record UpdateDownloadSource(string Id, string Label, string Prefix)
{
    internal Uri Address(Uri original)
        => Prefix.Length == 0
            ? original
            : new Uri(Prefix + original.AbsoluteUri);

    public override string ToString() => Label;
}
