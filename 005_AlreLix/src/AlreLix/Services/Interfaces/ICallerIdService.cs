/*
 * Starts caller-ID handling from agent settings with a token; Stop ends it.
 */
using System.Threading;
using AlreLix.Models;

namespace AlreLix.Services.Interfaces
{
    public interface ICallerIdService
    {
        void Start(AgentSettings settings, CancellationToken token);
        void Stop();
    }
}
