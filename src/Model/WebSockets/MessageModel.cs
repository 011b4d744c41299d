using System.Text.Json;

namespace App.Model.WebSockets;

/// <summary>
/// One message to the WebSocket clients. Data holds the payload as a JSON string; WatchedPids names
/// the PIDs that the message is about, so a client can pick the ones it shows.
/// </summary>
public class MessageModel
{
    public MessageTypeEnum Type { get; set; }
    public List<int>? WatchedPids { get; set; }
    public string? Data { get; set; }

    public void SetData<T>(T data)
    {
        Data = JsonSerializer.Serialize(data, JsonSerializerOptions.Web);
    }
}
