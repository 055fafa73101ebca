/*
 * Starts the Tiam server on a port and reports its status and device summaries. It sends one
 * member or all members asynchronously and opens a gate by device code. Every call wraps its
 * outcome in an OperationResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlreLix.Models;
using AlreLix.Models.Tiam;

namespace AlreLix.Services.Interfaces
{
    public interface ITiamService
    {
        OperationResult<TiamServerStatus> StartTiamServer(int portNumber);
        OperationResult<TiamServerStatus> GetServerStatus();
        OperationResult<IReadOnlyList<TiamDeviceSummary>> GetDeviceSummaries();
        Task<OperationResult<TiamSyncResult>> SendMemberAsync(string memberCode);
        Task<OperationResult<TiamSyncResult>> SendAllMembersAsync();
        OperationResult<TiamGateCommandResult> OpenGateTiam(string deviceCode);
    }
}
