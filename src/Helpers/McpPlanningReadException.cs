using System;

namespace Bribenia.Helpers;

/// <summary>
/// Raised while assembling the planning facet from the private snapshot.
/// Propagates out of the read cycle so the batch is answered as a whole
/// response-internal failure with no partial row data
/// (mirrors <see cref="McpProgressReadException"/>).
/// </summary>
public sealed class McpPlanningReadException : Exception
{
    /// <summary>
    /// Status and Code travel with the exception so the whole batch can be answered with one
    /// failure instead of partial rows.
    /// </summary>
    public McpPlanningReadException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }
    public string Code { get; }
}
