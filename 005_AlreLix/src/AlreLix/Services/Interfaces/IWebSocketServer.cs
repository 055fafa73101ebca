/*
 * Starts the WebSocket server from settings and accepts a client from an HttpListener context. It
 * also sends a payload to a client; all three calls run asynchronously with cancellation.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Models;

namespace AlreLix.Services.Interfaces
{
    public interface IWebSocketServer
    {
        Task StartAsync(AgentSettings settings, CancellationToken cancellationToken);
        Task AcceptClientAsync(HttpListenerContext context, AgentSettings settings, CancellationToken token);
        Task SendToClientAsync(object payload, CancellationToken token);
    }
}
