/*
 * End-to-end tests that drive one shared Server fixture through its HTTP endpoints and WebSocket,
 * covering the output cache, broadcasts, stopping, listing, refused requests and variable
 * expansion. Because the fixture is shared across the class, each test stops what it launches so
 * that later tests see no leftover processes or active groups. Two tests start a Server of their
 * own, one for a flag and one for shutdown.
 */
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;

namespace App.Tests;

public class ServerTests : IClassFixture<Server>
{
    private readonly Server _server;

    public ServerTests(Server server)
    {
        _server = server;
    }

    private static string Output(JsonElement entry) => entry.GetProperty("output").GetString()!;
    private static string Type(JsonElement entry) => entry.GetProperty("type").GetString()!;

    [Fact]
    public async Task LaunchReturnsPidAndCachesTypedOutput()
    {
        var pid = await _server.Launch("t", "echo");

        // Waiting on each line separately lets stdout and stderr arrive in either order.
        var output = _server.OutputWith(pid, "err-line");
        _server.OutputWith(pid, "out-line");
        // err-line was written with >&2, so it must be typed Error, and out-line Standard.
        Assert.Contains(output.EnumerateArray(), e => Output(e) == "err-line" && Type(e) == "Error");
        Assert.Contains(_server.Get($"/api/processes/{pid}/output").Result.EnumerateArray(), e => Output(e) == "out-line" && Type(e) == "Standard");
        await _server.Stop("t", "echo");

        // The command reaches the shell whole, with its quotes and backslashes
        var quoted = await _server.Launch("t", "quoted");
        // JSON decoding leaves back\\slash, and the shell turns that escaped backslash into one
        // while keeping the two quoted spaces.
        _server.OutputWith(quoted, "a  b back\\slash");
        await _server.Stop("t", "quoted");
    }

    [Fact]
    public async Task EachOutputLineReachesWebSocketClients()
    {
        using var socket = await _server.Connect();
        var pid = await _server.Launch("t", "echo");

        var lines = new List<(string, string)>();
        // The lines may come in one message or several, so entries for this pid are gathered until
        // both arrive; output for other pids is skipped.
        await Server.ReceiveUntil(socket, message =>
        {
            if (message.GetProperty("type").GetString() == "AppOutput" && Server.Data(message).GetProperty("pid").GetInt32() == pid)
                lines.AddRange(Server.Data(message).GetProperty("outputEntries").EnumerateArray().Select(e => (Output(e), Type(e))));
            return lines.Count == 2;
        });

        Assert.Contains(("out-line", "Standard"), lines);
        Assert.Contains(("err-line", "Error"), lines);
        await _server.Stop("t", "echo");
    }

    [Fact]
    public async Task LaunchAndStopAnnounceProcessListAndActiveGroups()
    {
        using var socket = await _server.Connect();
        bool IsActiveGroups(JsonElement message) => message.GetProperty("type").GetString() == "ActiveGroupsChanged";
        string[] Groups(JsonElement message) => Server.Data(message).EnumerateArray().Select(g => g.GetString()!).ToArray();

        await _server.Launch("a", "run");
        // Each launch or stop should send ProcessListChanged and then ActiveGroupsChanged, which
        // the [^2] check below relies on.
        var afterFirst = await Server.ReceiveUntil(socket, IsActiveGroups);
        await _server.Launch("b", "run");
        var afterLast = await Server.ReceiveUntil(socket, IsActiveGroups);
        await _server.Stop("b", "run");
        var afterStop = await Server.ReceiveUntil(socket, IsActiveGroups);
        await _server.Stop("a", "run");

        foreach (var messages in new[] { afterFirst, afterLast, afterStop })
            Assert.Equal("ProcessListChanged", messages[^2].GetProperty("type").GetString());
        Assert.Empty(Groups(afterFirst[^1]));
        // g becomes active only once both a and b run, and drops out as soon as b stops.
        Assert.Equal(new[] { "g" }, Groups(afterLast[^1]));
        Assert.Empty(Groups(afterStop[^1]));
    }

    [Fact]
    public async Task StopKillsProcessAndDropsItFromManagedPidsAndCache()
    {
        var pid = await _server.Launch("t", "sleep");
        Assert.Contains(_server.Get("/api/processes").Result.EnumerateArray(), p => p.GetInt32() == pid);

        var launcher = await _server.Stop("t", "sleep");

        Assert.Equal(JsonValueKind.Null, launcher.GetProperty("processId").ValueKind);
        // The process counts as ended when its /proc entry is gone or its state field reads Z, a
        // zombie not yet reaped.
        Server.Until(() => !File.Exists($"/proc/{pid}/stat") || File.ReadAllText($"/proc/{pid}/stat").Contains(") Z "));
        Assert.DoesNotContain(_server.Get("/api/processes").Result.EnumerateArray(), p => p.GetInt32() == pid);

        // Stopping also ends the children of the shell's children
        bool TreeSleepRuns() => Directory.GetDirectories("/proc").Any(d =>
        {
            // cmdline separates arguments with NUL; /proc entries without a readable cmdline throw
            // and are skipped.
            try { return File.ReadAllText(d + "/cmdline").Contains("sleep\0293.3"); } catch (IOException) { return false; }
        });
        await _server.Launch("t", "tree");
        Server.Until(TreeSleepRuns);
        await _server.Stop("t", "tree");
        // The grandchild sleep vanishing shows that stop reaches past the shell's direct children.
        Server.Until(() => !TreeSleepRuns());
    }

    [Fact]
    public async Task ReplaySendsCachedOutputAsOneMessage()
    {
        var pid = await _server.Launch("t", "echo");
        _server.OutputWith(pid, "out-line");
        _server.OutputWith(pid, "err-line");
        // The socket connects after both lines are cached, so live output is already over and the
        // AppOutput it gets comes from the replay.
        using var socket = await _server.Connect();

        await _server.Http.PostAsync($"/api/processes/{pid}/output/replay", null);
        var replay = Server.Data((await Server.ReceiveUntil(socket, m => m.GetProperty("type").GetString() == "AppOutput"))[^1]);

        Assert.True(replay.GetProperty("isFromCache").GetBoolean());
        Assert.Equal(2, replay.GetProperty("outputEntries").GetArrayLength());
        await _server.Stop("t", "echo");
        // Stopping also clears the cache, so the output endpoint then gives an empty array.
        Assert.Empty(_server.Get($"/api/processes/{pid}/output").Result.EnumerateArray());
    }

    [Fact]
    public async Task ListingMatchesFullCaseInsensitiveAndThreeWordCommands()
    {
        var pid = await _server.Launch("match", "full");

        var launchers = _server.Get("/api/apps").Result.EnumerateArray()
            .Single(app => app.GetProperty("name").GetString() == "match").GetProperty("launchers").EnumerateArray()
            .ToDictionary(l => l.GetProperty("name").GetString()!, l => l.GetProperty("isRunning").GetBoolean());
        await _server.Stop("match", "full");

        // Only full was launched, yet case (different letter case) and threeWords (one extra
        // argument) are reported running, while none differs in an argument and is not.
        Assert.True(launchers["full"]);
        Assert.True(launchers["case"]);
        Assert.True(launchers["threeWords"]);
        Assert.False(launchers["none"]);
    }

    [Fact]
    public async Task RefusedRequestsAndUnknownPid()
    {
        var empty = await _server.Http.PostAsync("/api/apps/t/empty/launch", null);
        var stopWithoutPid = await _server.Http.PostAsync("/api/apps/t/empty/stop", null);

        // An empty command and a stop on a launcher with no process both come back as 400, the
        // status RunOnLauncher gives for ArgumentException.
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Contains("cannot be empty", await empty.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, stopWithoutPid.StatusCode);
        // Unknown app or launcher names give 404 from RunOnLauncher's lookup, before any action
        // runs.
        Assert.Equal(HttpStatusCode.NotFound, (await _server.Http.PostAsync("/api/apps/nope/echo/launch", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _server.Http.PostAsync("/api/apps/t/nope/stop", null)).StatusCode);
        Assert.Empty(_server.Get("/api/processes/999999/output").Result.EnumerateArray());
    }

    [Fact]
    public async Task CommandAndWorkingDirectoryExpandEnvironmentVariables()
    {
        var pid = await _server.Launch("t", "proxy");

        // pwd prints the expanded working directory and echo prints the expanded variable, each on
        // its own line.
        _server.OutputWith(pid, _server.ProxyDirectory);
        _server.OutputWith(pid, "proxied-word");
        await _server.Stop("t", "proxy");
    }

    [Fact]
    public async Task DisableAppsOutputStopsOnlyTheConsoleEcho()
    {
        // A second server with the flag runs beside the shared one, so the same launch is compared
        // with and without console echo.
        using var quiet = new Server("--disable-apps-output");
        var quietPid = await quiet.Launch("t", "echo");
        var pid = await _server.Launch("t", "echo");

        quiet.OutputWith(quietPid, "out-line");
        _server.OutputWith(pid, "out-line");
        // Waiting for the echo on the normal server first gives the quiet one time to have printed
        // it, had it been going to.
        Server.Until(() => _server.Console.Contains("[t:echo] out-line"));
        Assert.DoesNotContain("[t:echo] out-line", quiet.Console);
        await quiet.Stop("t", "echo");
        await _server.Stop("t", "echo");
    }

    [Fact]
    public async Task ServerEndsOnSigtermWithAWebSocketClientConnected()
    {
        using var stopping = new Server();
        using var socket = await stopping.Connect();

        // The test passes only if the open socket's read loop does not hold the server up past
        // Terminate's wait.
        stopping.Terminate();
    }
}
