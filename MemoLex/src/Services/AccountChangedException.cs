/*
 * Derives from OperationCanceledException, so handlers for ordinary cancellation also catch an
 * account switch.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace MemoLex.Services;

internal sealed class AccountChangedException : OperationCanceledException
{
    public AccountChangedException() : base("账号已切换，原账号操作已取消。") { }
}
