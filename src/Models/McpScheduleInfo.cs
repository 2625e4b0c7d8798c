namespace Bribenia.Models;

/// <summary>
/// One schedule of the catalog a refresh publishes. The slice reads none of its fields.
/// </summary>
public sealed class McpScheduleInfo
{
}
