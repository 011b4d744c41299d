namespace App.Model.System;

/// <summary>
/// The output lines of one launched process, in the order they were added. The stdout and stderr
/// handlers add from two threads at once while request threads read, so every access takes the
/// lock.
/// </summary>
public class AppOutputCache
{
    private readonly List<AppOutputEntry> _entries = new();

    public void AddOutput(string output, OutputType type)
    {
        lock (_entries)
        {
            _entries.Add(new AppOutputEntry { Timestamp = DateTime.UtcNow, Output = output, Type = type });
        }
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while lines keep arriving.
    /// </summary>
    public List<AppOutputEntry> GetOutput()
    {
        lock (_entries)
        {
            return new List<AppOutputEntry>(_entries);
        }
    }
}
