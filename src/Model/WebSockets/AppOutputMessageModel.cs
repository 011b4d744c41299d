/*
 * Payload of an AppOutput message: the pid, its lines, and whether they are a cache replay.
 */
namespace App.Model.WebSockets;

public class AppOutputMessageModel
{
    public int Pid { get; set; }
    public bool IsFromCache { get; set; }
    public List<AppOutputEntryModel> OutputEntries { get; set; } = new();
}
