using System.Net.WebSockets;
using System.Text.Json;
using App.Model.WebSockets;

namespace App.Service.System;

/// <summary>
/// Keeps the connected WebSocket clients and sends every message to all of them. Sends happen
/// under one lock, so sends to a socket never overlap and the lines of one stream keep their order.
/// </summary>
public static class WebSocketService
{
    private static readonly List<WebSocket> _clients = new();

    /// <summary>
    /// Keeps the accepted socket among the clients and reads from it until the client closes or
    /// the server stops.
    /// </summary>
    public static async Task HandleClientAsync(WebSocket socket, CancellationToken stopping)
    {
        lock (_clients)
        {
            _clients.Add(socket);
        }

        var buffer = new byte[1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, stopping);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Removed under the lock first, so no send can overlap the close.
                    lock (_clients)
                    {
                        _clients.Remove(socket);
                    }
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The client went away without a close handshake, or the server is stopping
        }
        finally
        {
            lock (_clients)
            {
                _clients.Remove(socket);
            }
        }
    }

    public static void Emit(MessageModel message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, JsonSerializerOptions.Web);

        lock (_clients)
        {
            foreach (var client in _clients.ToList())
            {
                try
                {
                    client.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    // A client whose send fails is dropped
                    _clients.Remove(client);
                }
            }
        }
    }

    public static void EmitProcessListChanged()
    {
        Emit(new MessageModel { Type = MessageTypeEnum.ProcessListChanged });
    }

    public static void EmitActiveGroupsChanged(List<string> activeGroups)
    {
        var message = new MessageModel { Type = MessageTypeEnum.ActiveGroupsChanged };
        message.SetData(activeGroups);
        Emit(message);
    }
}
