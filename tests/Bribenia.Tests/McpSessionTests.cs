/*
 * Tests for the connector's session plumbing: where the bridge executable is found, how a session
 * record is published to a folder and later judged live, finished or uncertain, and the fixed
 * order of a schedule refresh. The registry and liveness calls take the folder and a process probe
 * as arguments. Each test therefore uses a fresh temporary folder and lambdas that return a chosen
 * process state.
 */
using Bribenia;
using Bribenia.Services;
using Xunit;

namespace Bribenia.Tests;

public class McpSessionTests
{
    // The bridge is found beside the plug-in, then in its tools folder, else the placeholder.
    [Fact]
    public void BridgeLocationPrefersAssemblyFolderThenTools()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string host = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(host, "tools"));
        string inTools = Path.Combine(host, "tools", McpConnectorLocation.FileName);
        File.WriteAllText(inTools, "");
        // Only the tools copy exists, because the first argument names a Bribenia.dll inside an
        // empty folder, so Resolve falls through to host/tools.
        Assert.Equal(inTools, McpConnectorLocation.Resolve(Path.Combine(dir, "Bribenia.dll"), host));
        // With no assembly path and no file in the host folder, the result is the MissingPath
        // value rather than null or an exception.
        Assert.Equal(McpConnectorLocation.MissingPath, McpConnectorLocation.Resolve(null, dir));
    }

    // A published record is read back as live while its writer runs, finished when it stops.
    [Fact]
    public void PublishedSessionIsLiveUntilItsProcessEnds()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string id = Guid.NewGuid().ToString("N");
        var record = new McpSessionRecord(McpSessionRegistry.ProtocolVersion, id, 5050, 4242, "tok");
        // These three calls depend on their order: the first creates the record, an equal record
        // then gives Identical, and the same id with another token gives Different.
        Assert.Equal(McpSessionEnsureResult.Created, McpSessionRegistry.Ensure(dir, record));
        Assert.Equal(McpSessionEnsureResult.Identical, McpSessionRegistry.Ensure(dir, record));
        Assert.Equal(McpSessionEnsureResult.Different, McpSessionRegistry.Ensure(dir, record with { Token = "other" }));

        var running = new McpSesionesVivas.ProcesoDelRegistro(true, DateTime.UtcNow.AddHours(-1));
        var stopped = new McpSesionesVivas.ProcesoDelRegistro(false, null);
        // The fourth argument is the current process id and the last maps a pid to what is known
        // of that process. With current pid 1 and a writer that started an hour before, the record
        // is live.
        Assert.Equal(McpEstadoDeSesion.Viva, McpSesionesVivas.Estado(id, dir, null, 1, _ => running));
        Assert.Equal(McpEstadoDeSesion.Terminada, McpSesionesVivas.Estado(id, dir, null, 1, _ => stopped));
        // A record naming this very process but not its live session is a leftover.
        Assert.Equal(McpEstadoDeSesion.Terminada, McpSesionesVivas.Estado(id, dir, null, 4242, _ => running));
        // A process that started long after the record was written reused the pid.
        var reused = new McpSesionesVivas.ProcesoDelRegistro(true, DateTime.UtcNow.AddHours(1));
        // A start time an hour ahead is later than the record was written, so the pid counts as
        // reused and the session as finished even though a process runs.
        Assert.Equal(McpEstadoDeSesion.Terminada, McpSesionesVivas.Estado(id, dir, null, 1, _ => reused));
    }

    [Fact]
    public void RecordUnderAnotherFileNameOrUnknownQueryIsUncertain()
    {
        string id = Guid.NewGuid().ToString("N");
        string json = McpSessionRegistry.Serialize(new McpSessionRecord(McpSessionRegistry.ProtocolVersion, id, 80, 7, "t"));
        // TryParse refuses a record whose embedded id differs from the name of the file it was
        // read from.
        Assert.False(McpSessionRegistry.TryParse(json, Guid.NewGuid().ToString("N") + ".json", out _));
        var unknown = new McpSesionesVivas.ProcesoDelRegistro(null, null);
        // A probe that knows neither whether the process runs (null) nor when it started gives
        // Incierta, not Terminada. Decidir takes the raw JSON, its file name and the current time
        // directly.
        Assert.Equal(McpEstadoDeSesion.Incierta,
            McpSesionesVivas.Decidir(json, id + ".json", DateTime.UtcNow, 1, _ => unknown));
    }

    // Catalog, invalidate, preview and publish run in that order; a repeated identity stops it.
    [Fact]
    public void ScheduleRefreshRunsItsStepsInOrder()
    {
        var steps = new List<string>();
        string[] catalog = { "a", "b" };
        // In order, the arguments are the catalog loader, the identity selector, the wanted
        // identity, invalidation, the preview builder and the publisher. The steps list records
        // the order in which they fire.
        string result = McpScheduleRefreshService.Run<string, string, string>(
            () => { steps.Add("catalog"); return catalog; },
            s => s,
            "b",
            () => steps.Add("invalidate"),
            s => { steps.Add("preview"); return "preview of " + s; },
            (all, selected, preview) => { steps.Add("publish"); return preview!; });
        Assert.Equal("preview of b", result);
        Assert.Equal(new[] { "catalog", "invalidate", "preview", "publish" }, steps);

        bool invalidated = false;
        // A catalog that holds the identity "a" twice makes Run throw before invalidation, so the
        // invalidate callback never runs.
        Assert.Throws<InvalidOperationException>(() => McpScheduleRefreshService.Run<string, string, string>(
            () => new[] { "a", "a" }, s => s, "a", () => invalidated = true, s => s, (_, _, p) => p!));
        Assert.False(invalidated);
    }
}
