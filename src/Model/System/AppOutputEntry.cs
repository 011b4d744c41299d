/*
 * One cached output line with its UTC time and the stream it came from.
 */
namespace App.Model.System;

public class AppOutputEntry
{
    public DateTime Timestamp { get; set; }
    public string Output { get; set; } = "";
    public OutputType Type { get; set; }
}
