/*
 * Starts the POS scale service from settings and a token; Stop ends it.
 */
using System.Threading;
using AlreLix.Models;

namespace AlreLix.Services.Interfaces
{
    public interface IPosScaleService
    {
        void Start(AgentSettings settings, CancellationToken token);
        void Stop();
    }
}
