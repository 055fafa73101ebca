/*
 * Runs receiving per scale, keyed by scale id: start from a scale entity, check whether it is
 * active, stop one or all, and dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Models;

namespace AlreLix.Services.Interfaces
{
    public interface IDalbebexReceivingManager : IDisposable
    {
        bool IsActive(int scaleId);
        Task StartAsync(ScaleEntity scale, CancellationToken cancellationToken);
        Task StopAsync(int scaleId);
        Task StopAllAsync();
    }
}
