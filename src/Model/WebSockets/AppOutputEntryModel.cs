/*
 * Wire form of one output line inside an AppOutput WebSocket message.
 */
using App.Model.System;

namespace App.Model.WebSockets;

public class AppOutputEntryModel
{
    public DateTime Timestamp { get; set; }
    public string Output { get; set; } = "";
    public OutputType Type { get; set; }
}
