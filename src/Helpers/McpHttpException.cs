using System;

namespace Bribenia.Helpers;

/// <summary>
/// A request refused with an HTTP status and a stable error code, as the request checks return it.
/// </summary>
public sealed class McpHttpException : Exception
{
    public McpHttpException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }
    public string Code { get; }
}
