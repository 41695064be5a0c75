/*
 * Declares the data shapes used for update checks. A release carries a version, a page, notes and
 * two downloadable assets, each with a size and a SHA-256 hash. Download progress is reported as
 * received and total bytes, and failures use an exception that can carry an HTTP status.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Text.Json;
using System.Windows;

namespace MemoLex.Services;

public sealed record UpdateAsset(string Name, Uri Url, long Size, string Sha256);

public sealed record UpdateRelease(
    Version Version,
    Uri Page,
    string Notes,
    UpdateAsset Installer,
    UpdateAsset Portable);

public sealed record DownloadProgress(long Received, long Total, string? Source = null);

public sealed class UpdateException : Exception
{
    public UpdateException(string message, HttpStatusCode? statusCode = null) : base(message)
        => StatusCode = statusCode;

    public HttpStatusCode? StatusCode { get; }
}
