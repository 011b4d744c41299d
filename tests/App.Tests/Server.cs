/*
 * Test fixture that runs the built server as its own dotnet process and offers helpers over its
 * HTTP API and WebSocket. The constructor writes the config, picks a port, starts the process and
 * blocks until /api/processes answers, so every helper can be used right away. Until is the shared
 * twenty-second polling loop behind startup, OutputWith and Terminate.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace App.Tests;

/// <summary>
/// Starts the built server (App.dll) on a free loopback port with a config made here, and stops it
/// with its whole process tree on Dispose. Its console is kept for the echo checks.
/// </summary>
public sealed class Server : IDisposable
{
    /// <summary>
    /// Each launcher feeds one test: mixed stdout and stderr, a long sleep, an empty command, %VAR%
    /// expansion, quoting, a nested subshell tree, and four commands for listing matches; apps a
    /// and b make up group g.
    /// </summary>
    private const string Config = """
        {
          "apps": [
            { "name": "t", "launchers": [
              { "name": "echo", "command": "echo out-line; echo err-line >&2" },
              { "name": "sleep", "command": "sleep 290" },
              { "name": "empty", "command": "" },
              { "name": "proxy", "command": "pwd; echo %PROXY_WORD%", "workingDirectory": "%PROXY_DIR%" },
              { "name": "quoted", "command": "echo \"a  b\" back\\\\slash" },
              { "name": "tree", "command": "(sleep 293.3 & wait) & wait" } ] },
            { "name": "match", "launchers": [
              { "name": "full", "command": "sleep 291.7 0.01" },
              { "name": "case", "command": "SLEEP 291.7 0.01" },
              { "name": "threeWords", "command": "sleep 291.7 0.01 --other" },
              { "name": "none", "command": "sleep 291.7 0.02" } ] },
            { "name": "a", "launchers": [ { "name": "run", "command": "sleep 292.1" } ] },
            { "name": "b", "launchers": [ { "name": "run", "command": "sleep 292.2" } ] }
          ],
          "groups": [ { "name": "g", "apps": [ "a", "b" ] } ]
        }
        """;

    private readonly Process _process;
    private readonly StringBuilder _console = new();
    private readonly string _configPath = Path.GetTempFileName();
    public readonly HttpClient Http;
    public readonly string ProxyDirectory = Directory.CreateTempSubdirectory().FullName;

    public Server() : this(Array.Empty<string>())
    {
    }

    internal Server(params string[] flags)
    {
        File.WriteAllText(_configPath, Config);
        // Port 0 makes the OS choose a free loopback port, which is read back and then released so
        // the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The config path sits right after App.dll, where Program takes it as the config argument;
        // extra flags such as --disable-apps-output go last.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "App.dll"), _configPath, "--urls", Http.BaseAddress.ToString() }.Concat(flags))
            startInfo.ArgumentList.Add(arg);
        // These give the server's %PROXY_WORD% and %PROXY_DIR% expansion values to substitute for
        // the proxy launcher.
        startInfo.Environment["PROXY_WORD"] = "proxied-word";
        startInfo.Environment["PROXY_DIR"] = ProxyDirectory;
        _process = Process.Start(startInfo)!;
        // The handlers run on reader threads while tests read Console, so they share its lock.
        _process.OutputDataReceived += (_, e) => { lock (_console) _console.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_console) _console.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Connection errors during startup count as not ready, so the constructor keeps polling.
        Until(() => { try { return Http.GetAsync("/api/processes").Result.IsSuccessStatusCode; } catch { return false; } });
    }

    public string Console { get { lock (_console) return _console.ToString(); } }

    public async Task<int> Launch(string app, string launcher)
    {
        var response = await Http.PostAsync($"/api/apps/{app}/{launcher}/launch", null);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("pid").GetInt32();
    }

    public async Task<JsonElement> Stop(string app, string launcher)
    {
        var response = await Http.PostAsync($"/api/apps/{app}/{launcher}/stop", null);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<JsonElement> Get(string path) => await Http.GetFromJsonAsync<JsonElement>(path);

    /// <summary>
    /// Waits until the cached output of the PID holds the given line, and returns that output.
    /// </summary>
    public JsonElement OutputWith(int pid, string line)
    {
        JsonElement output = default;
        // The assignment inside the condition keeps the last fetched array, so the caller gets the
        // one that held the line.
        Until(() => (output = Get($"/api/processes/{pid}/output").Result).EnumerateArray().Any(e => e.GetProperty("output").GetString() == line));
        return output;
    }

    public async Task<ClientWebSocket> Connect()
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Http.BaseAddress!.Port}/ws"), CancellationToken.None);
        return socket;
    }

    /// <summary>
    /// Reads messages until one fits, and returns all read so far; fails after ten seconds.
    /// </summary>
    public static async Task<List<JsonElement>> ReceiveUntil(WebSocket socket, Func<JsonElement, bool> fits)
    {
        var messages = new List<JsonElement>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[65536];
        // Only the newest message is tested, so all earlier ones are kept and returned; with none
        // read yet it always receives.
        while (messages.Count == 0 || !fits(messages[^1]))
        {
            var result = await socket.ReceiveAsync(buffer, timeout.Token);
            // Each receive is parsed as one whole message; Clone keeps the element usable apart
            // from its document.
            messages.Add(JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement.Clone());
        }
        return messages;
    }

    /// <summary>
    /// Data is itself a JSON string, so it is parsed a second time to reach the payload.
    /// </summary>
    public static JsonElement Data(JsonElement message) => JsonDocument.Parse(message.GetProperty("data").GetString()!).RootElement;

    public static void Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            // Checks every 100 ms and fails the test with "timed out" once twenty seconds have
            // passed.
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Sends SIGTERM, as Ctrl+C does, and waits until the server has ended; fails after twenty seconds.
    /// </summary>
    public void Terminate()
    {
        // The kill command sends SIGTERM so the server runs its shutdown, unlike Process.Kill,
        // which ends it outright.
        Process.Start("kill", $"-TERM {_process.Id}").WaitForExit();
        Until(() => _process.HasExited);
    }

    public void Dispose()
    {
        // Killing the entire tree also ends any apps that the server started and that are still
        // running.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        File.Delete(_configPath);
        Directory.Delete(ProxyDirectory);
    }
}
