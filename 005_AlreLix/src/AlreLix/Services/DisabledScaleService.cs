/*
 * Implements the scale service contract as a no-op. Start and Stop do nothing, and GetScales
 * returns a new empty list. Start, stop, restart and invoke for a single scale each return a
 * failure carrying the same fixed message, whatever scale number or arguments are passed, so
 * callers see no scales and every per-scale action is refused.
 */
using System.Collections.Generic;
using System.Threading;
using AlreLix.Models;
using AlreLix.Models.Scales;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public sealed class DisabledScaleService : IScaleService
    {
        /// <summary>
        /// This is the only failure text, shared by the four refusing operations, so changing it
        /// changes what each of them reports.
        /// </summary>
        private const string DisabledMessage = "مدیریت دریافت ترازو در AlreLix غیرفعال است و فقط در EvvoDorService اجرا می‌شود.";

        public void Start(AgentSettings settings, CancellationToken token)
        {
        }

        public void Stop()
        {
        }

        public IReadOnlyList<ScaleRuntimeInfo> GetScales()
        {
            return new List<ScaleRuntimeInfo>();
        }

        public ScaleOperationResult StartScale(int scaleNumber)
        {
            return ScaleOperationResult.Failure(DisabledMessage);
        }

        public ScaleOperationResult StopScale(int scaleNumber)
        {
            return ScaleOperationResult.Failure(DisabledMessage);
        }

        public ScaleOperationResult RestartScale(int scaleNumber)
        {
            return ScaleOperationResult.Failure(DisabledMessage);
        }

        public ScaleInvocationResult Invoke(int scaleNumber, string method, IReadOnlyList<object> arguments)
        {
            return ScaleInvocationResult.Failure(DisabledMessage);
        }
    }
}
