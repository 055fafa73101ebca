/*
 * Starts and stops all scales from agent settings and lists their runtime info. It can also start,
 * stop or restart one scale by number, or invoke a named method on it with arguments.
 */
using System.Collections.Generic;
using System.Threading;
using AlreLix.Models;
using AlreLix.Models.Scales;

namespace AlreLix.Services.Interfaces
{
    public interface IScaleService
    {
        void Start(AgentSettings settings, CancellationToken token);
        void Stop();
        IReadOnlyList<ScaleRuntimeInfo> GetScales();
        ScaleOperationResult StartScale(int scaleNumber);
        ScaleOperationResult StopScale(int scaleNumber);
        ScaleOperationResult RestartScale(int scaleNumber);
        ScaleInvocationResult Invoke(int scaleNumber, string method, IReadOnlyList<object> arguments);
    }
}
