namespace App.Model.Config;

public class ConfigGroupModel
{
    public string Name { get; set; } = "";
    /// <summary>
    /// The names of the apps that make up the group.
    /// </summary>
    public List<string> Apps { get; set; } = new();
}
