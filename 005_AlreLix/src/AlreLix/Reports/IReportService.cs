/*
 * Asynchronous report operations: listing, saving (which returns the stored report), deleting by
 * Guid, precompiling every report and printing a request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlreLix.Reports
{
    public interface IReportService
    {
        Task<List<ReportDto>> GetReportsAsync();
        Task<ReportDto> SaveReportAsync(ReportDto report);
        Task DeleteReportAsync(Guid id);
        Task PrecompileReportsAsync();
        Task PrintAsync(PrintRequest request);
    }
}
