namespace App.Service.Proxy;

public static class ProxyService
{
    /// <summary>
    /// Gives the current value of a launcher's command or working directory: the environment
    /// variables it names as %NAME% are expanded, so a config can say %HOME%/project.
    /// </summary>
    public static string GetCurrentValue(string value)
    {
        return Environment.ExpandEnvironmentVariables(value);
    }
}
