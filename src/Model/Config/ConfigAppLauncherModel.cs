namespace App.Model.Config;

/// <summary>
/// IsRunning and ProcessId are not read from the config file; TaskManager sets them.
/// </summary>
public class ConfigAppLauncherModel
{
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string? WorkingDirectory { get; set; }
    public bool IsRunning { get; set; }
    public int? ProcessId { get; set; }
}
