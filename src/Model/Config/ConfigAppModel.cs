/*
 * Config record of one app: its name and the launchers that can start it.
 */
namespace App.Model.Config;

public class ConfigAppModel
{
    public string Name { get; set; } = "";
    public List<ConfigAppLauncherModel> Launchers { get; set; } = new();
}
