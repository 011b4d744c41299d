/*
 * The start: reads the config file named by the first argument (config.json when there is none),
 * creates one TaskManager and serves it over HTTP, with /ws for the WebSocket clients.
 */
using System.Text.Json;
using App.Model.Config;
using App.Service.System;

var hasConfigArg = args.Length > 0 && !args[0].StartsWith("--");
var configPath = hasConfigArg ? args[0] : "config.json";
var config = JsonSerializer.Deserialize<ConfigModel>(File.ReadAllText(configPath), JsonSerializerOptions.Web)!;

var taskManager = new TaskManager(new CommandLineService(args), new GroupTrackingService());
taskManager.SetConfig(config);

// The config path is kept from ASP.NET's command-line configuration, which reads a leading "/" as
// a switch and would take the next argument (--urls) as its value.
var server = WebApplication.CreateBuilder(hasConfigArg ? args[1..] : args).Build();
server.UseWebSockets();

server.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }

    await WebSocketService.HandleClientAsync(await context.WebSockets.AcceptWebSocketAsync(), server.Lifetime.ApplicationStopping);
});

server.MapGet("/api/apps", () => taskManager.GetRunningApps(config.Apps));
server.MapPost("/api/apps/{appName}/{launcherName}/launch", (string appName, string launcherName) =>
    RunOnLauncher(appName, launcherName, launcher => new { pid = taskManager.LaunchApp(launcher, appName) }));
server.MapPost("/api/apps/{appName}/{launcherName}/stop", (string appName, string launcherName) =>
    RunOnLauncher(appName, launcherName, launcher => taskManager.StopApp(launcher, appName)));
server.MapGet("/api/processes", () => taskManager.GetManagedPids());
server.MapGet("/api/processes/{pid:int}/output", (int pid) => taskManager.GetAppOutput(pid));
server.MapPost("/api/processes/{pid:int}/output/replay", (int pid) => taskManager.SendCachedOutputForPid(pid));

server.Run();

IResult RunOnLauncher(string appName, string launcherName, Func<ConfigAppLauncherModel, object> action)
{
    var launcher = config.Apps.FirstOrDefault(app => app.Name == appName)?
        .Launchers.FirstOrDefault(candidate => candidate.Name == launcherName);
    if (launcher == null)
        return Results.NotFound(new { error = $"Unknown app or launcher: {appName} / {launcherName}" });

    try
    {
        return Results.Ok(action(launcher));
    }
    catch (ArgumentException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
    catch (InvalidOperationException ex)
    {
        return Results.Conflict(new { error = ex.Message });
    }
}
