/*
 * Starts the API service from agent settings with cancellation, and stops it.
 */
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Models;

namespace AlreLix.Services.Interfaces
{
    public interface IApiService
    {
        Task StartAsync(AgentSettings settings, CancellationToken cancellationToken);
        Task StopAsync();
    }
}
