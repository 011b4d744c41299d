using App.Model.Config;

namespace App.Service.System;

public class GroupTrackingService
{
    /// <summary>
    /// Returns the names of the active groups: a group is active when it names at least one app
    /// and every app it names is configured and has a launcher with a ProcessId.
    /// </summary>
    public List<string> CalculateActiveGroups(IEnumerable<ConfigGroupModel> groups, IEnumerable<ConfigAppModel> apps)
    {
        var runningApps = apps
            .Where(app => app.Launchers.Any(launcher => launcher.ProcessId.HasValue))
            .Select(app => app.Name)
            .ToHashSet();

        return groups
            .Where(group => group.Apps.Count > 0 && group.Apps.All(runningApps.Contains))
            .Select(group => group.Name)
            .ToList();
    }
}
