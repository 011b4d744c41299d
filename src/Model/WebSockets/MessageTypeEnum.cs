/*
 * Kinds of WebSocket message, sent as names so clients compare strings such as "AppOutput".
 */
using System.Text.Json.Serialization;

namespace App.Model.WebSockets;

[JsonConverter(typeof(JsonStringEnumConverter<MessageTypeEnum>))]
public enum MessageTypeEnum
{
    AppOutput,
    ProcessListChanged,
    ActiveGroupsChanged
}
