/*
 * Unit test of the active-group rule, built from in-memory config objects without a server.
 */
using App.Model.Config;
using App.Service.System;

namespace App.Tests;

public class GroupTrackingServiceTests
{
    /// <summary>
    /// Builds an app with one launcher named run; a null pid makes the app count as stopped.
    /// </summary>
    private static ConfigAppModel App(string name, int? pid) =>
        new() { Name = name, Launchers = { new ConfigAppLauncherModel { Name = "run", ProcessId = pid } } };

    [Fact]
    public void GroupIsActiveOnlyWhenEveryNamedAppHasARunningLauncher()
    {
        var apps = new[] { App("a", 10), App("b", 11), App("c", null) };
        var groups = new[]
        {
            new ConfigGroupModel { Name = "all-running", Apps = { "a", "b" } },
            new ConfigGroupModel { Name = "one-stopped", Apps = { "a", "c" } },
            new ConfigGroupModel { Name = "no-apps" },
            new ConfigGroupModel { Name = "unknown-app", Apps = { "a", "missing" } }
        };

        // Only all-running passes: one-stopped has c with no pid, no-apps names nothing, and
        // unknown-app names missing, which is not configured.
        Assert.Equal(new[] { "all-running" }, new GroupTrackingService().CalculateActiveGroups(groups, apps));
    }
}
