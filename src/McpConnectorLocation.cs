/*
 * Finds the MCP stdio bridge script that ships with the plugin. The parameterless Resolve gathers
 * the assembly location and the host base directory, and the overload probes each directory and
 * then its "tools" subfolder, in that order.
 */
namespace Bribenia;

/// <summary>Ubicación determinista del puente MCP publicado junto al plugin.</summary>
internal static class McpConnectorLocation
{
    internal const string FileName = "bribenia-mcp-stdio.js";
    internal const string MissingPath = @"C:\ruta\a\bribenia-mcp-stdio.js";

    internal static string Resolve()
    {
        string? assembly = null;
        // If reading the location throws, the assembly stays null and the search relies on the
        // host base directory alone.
        try { assembly = typeof(McpConnectorLocation).Assembly.Location; } catch { }
        return Resolve(assembly, AppContext.BaseDirectory);
    }

    internal static string Resolve(string? assemblyLocation, string? hostBaseDirectory)
    {
        string? assemblyDirectory = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(assemblyLocation))
                assemblyDirectory = Path.GetDirectoryName(assemblyLocation);
        }
        catch { }
        // The assembly directory is checked first, so it wins when both directories hold the
        // script; null or blank entries are skipped.
        foreach (var directory in new[] { assemblyDirectory, hostBaseDirectory })
        {
            if (string.IsNullOrWhiteSpace(directory)) continue;
            try
            {
                foreach (var candidate in new[] { Path.Combine(directory, FileName), Path.Combine(directory, "tools", FileName) })
                    if (File.Exists(candidate)) return candidate;
            }
            catch { }
        }
        // Reached when no candidate exists or every probe threw, so callers always get a non-null
        // path.
        return MissingPath;
    }
}
