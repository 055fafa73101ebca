/*
 * Lists the active POS devices for the given settings and runs a payment asynchronously with
 * cancellation. It also cancels a payment by its Guid and reports the outcome as a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Models;

namespace AlreLix.Services.Interfaces
{
    public interface IPosService
    {
        IReadOnlyList<PosDeviceDescriptor> GetActiveDevices(AgentSettings settings);
        Task<PosTransactionResult> ProcessPaymentAsync(PosPaymentRequest request, AgentSettings settings, CancellationToken cancellationToken);
        Task<bool> CancelPaymentAsync(Guid id);
    }
}
