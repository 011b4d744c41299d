namespace App.Model.Config;

/// <summary>
/// The server's config file: the apps with their launchers, and the groups of apps.
/// </summary>
public class ConfigModel
{
    public List<ConfigAppModel> Apps { get; set; } = new();
    public List<ConfigGroupModel> Groups { get; set; } = new();
}
