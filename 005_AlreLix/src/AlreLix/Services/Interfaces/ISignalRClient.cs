/*
 * Starts the SignalR client from agent settings with a token, and stops it asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Models;

namespace AlreLix.Services.Interfaces
{
    public interface ISignalRClient
    {
        Task StartAsync(AgentSettings settings, CancellationToken token);
        Task StopAsync();
    }
}
