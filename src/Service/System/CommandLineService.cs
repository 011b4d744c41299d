namespace App.Service.System;

/// <summary>
/// Holds the switches read from the program's command-line arguments.
/// </summary>
public class CommandLineService
{
    /// <summary>
    /// Set by --disable-apps-output; TaskManager then stops echoing app output on the console,
    /// while caching and streaming go on.
    /// </summary>
    public bool IsAppsOutputDisabled { get; }

    public CommandLineService(string[] args)
    {
        IsAppsOutputDisabled = args.Contains("--disable-apps-output");
    }
}
