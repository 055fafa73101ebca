/*
 * Stores report definitions through the EF context and turns them into printed or displayed
 * Stimulsoft reports. Compiled StiReport objects are cached per report Id in a static dictionary
 * shared by every instance, so saving a report drops and rebuilds its entry, deleting drops it,
 * and PrecompileReportsAsync can fill the cache ahead of use. PrintAsync calls PrepareReportAsync,
 * which finds the definition, gets the compiled report from EnsureCompiledReportAsync, clones it
 * and fills in variables and data tables, then PrintAsync either prints to a named printer or
 * opens a viewer window. In the print and precompile paths errors are logged rather than thrown.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using Stimulsoft.Report;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AlreLix.Ef;
using AlreLix.Helpers;
using Stimulsoft.Report.Viewer;
using Stimulsoft.Report.Dictionary;
using log4net;

namespace AlreLix.Reports
{
    public class ReportService : IReportService
    {
        private static readonly log4net.ILog _log =
    LogManager.GetLogger(typeof(ReportService));

        private readonly AgentDbContext _dbContext;
        private readonly IMapper _mapper;
        /// <summary>
        /// Keyed by report Id; holds the compiled template that PrepareReportAsync clones before
        /// filling in request data.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, StiReport> CompiledReports = new ConcurrentDictionary<Guid, StiReport>();
        /// <summary>
        /// Allows one compilation at a time across the process, so two callers missing the cache
        /// for the same Id don't both compile it.
        /// </summary>
        private static readonly SemaphoreSlim CompileLock = new SemaphoreSlim(1, 1);

        public ReportService(AgentDbContext dbContext, IMapper mapper)
        {
            _dbContext = dbContext;
            _mapper = mapper;
        }

        public async Task<List<ReportDto>> GetReportsAsync()
        {
            return await _dbContext.Reports
                .AsNoTracking()
                .ProjectTo<ReportDto>(_mapper.ConfigurationProvider)
                .ToListAsync();
        }

        public async Task<ReportDto> SaveReportAsync(ReportDto report)
        {
            Report entity;
            // An empty Id means a new report, and the service assigns a fresh Guid instead of
            // using one from the DTO.
            if (report.Id == Guid.Empty)
            {
                entity = _mapper.Map<Report>(report);
                entity.Id = Guid.NewGuid();
                // TypeDescription is recomputed from ReportType on every save so it always follows
                // the current type.
                entity.TypeDescription = entity.ReportType.ToFarsiDescription();
                _dbContext.Reports.Add(entity);
            }
            else
            {
                // A non-empty Id with no stored row creates a new row with that Id instead of
                // failing; that new entity is Detached and gets added below.
                entity = await _dbContext.Reports.FindAsync(report.Id) ?? new Report { Id = report.Id };
                _mapper.Map(report, entity);
                entity.TypeDescription = entity.ReportType.ToFarsiDescription();
                if (_dbContext.Entry(entity).State == EntityState.Detached)
                {
                    _dbContext.Reports.Add(entity);
                }
            }

            await _dbContext.SaveChangesAsync();
            // The old compiled copy is dropped after the save so the next step compiles from the
            // new ReportContent; otherwise EnsureCompiledReportAsync would return the stale cached
            // report. A compile failure there is only logged, and the save still stands.
            CompiledReports.TryRemove(entity.Id, out _);
            await EnsureCompiledReportAsync(entity);

            return _mapper.Map<ReportDto>(entity);
        }

        public async Task DeleteReportAsync(Guid id)
        {
            var entity = await _dbContext.Reports.FindAsync(id);
            // Default reports are never deleted, and a missing Id is ignored without error.
            if (entity != null && !entity.IsDefaultReport)
            {
                _dbContext.Reports.Remove(entity);
                await _dbContext.SaveChangesAsync();
                // حذف کش کامپایل در صورت وجود
                CompiledReports.TryRemove(id, out _);
            }
        }

        public async Task PrecompileReportsAsync()
        {
            try
            {
                // Reports are compiled one after another; a report that fails to compile is logged
                // inside EnsureCompiledReportAsync and the loop continues.
                var reports = await _dbContext.Reports.AsNoTracking().ToListAsync();
                foreach (var report in reports)
                {
                    await EnsureCompiledReportAsync(report);
                }
            }
            catch (Exception ex)
            {
                _log.Error("PrecompileReportsAsync error", ex);
            }
        }

        public async Task PrintAsync(PrintRequest request)
        {
            try
            {
                var report = await PrepareReportAsync(request);
                if (report == null)
                {
                    return;
                }

                // A printer name means direct printing; without one the report is rendered and
                // shown in a viewer window.
                if (!string.IsNullOrWhiteSpace(request.PrinterName))
                {
                    // With ConfirmPrint set, any answer other than Yes cancels the print.
                    if (request.ConfirmPrint && MessageBox.Show("آیا چاپ انجام شود؟", "عامل TORNEVEL", MessageBoxButton.YesNo)
                        != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    report.PrinterSettings.PrinterName = request.PrinterName;
                    report.PrinterSettings.Copies = request.Copies;
                    report.Render(false);
                    report.Print(false);
                }
                else
                {
                    report.Render(false);
                    // When an Application exists the viewer is created through its dispatcher,
                    // i.e. on the UI thread; with none it is created on the current thread.
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher != null)
                    {
                        await dispatcher.InvokeAsync(() =>
                        {
                            var viewer = new StiWpfViewerWindow(report);
                            viewer.Show();
                            viewer.Activate();
                            // Setting Topmost on and then off brings the window to the front once
                            // without keeping it pinned above other windows.
                            viewer.Topmost = true;
                            viewer.Topmost = false;
                        }, DispatcherPriority.Normal);
                    }
                    else
                    {
                        var viewer = new StiWpfViewerWindow(report);
                        viewer.Show();
                        viewer.Activate();
                        viewer.Topmost = true;
                        viewer.Topmost = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                _log.Error("PrintAsync error", ex);
            }
        }

        private async Task<StiReport> PrepareReportAsync(PrintRequest request)
        {
            try
            {
                // Matches by ReportId when given or by exact ReportDescription when not blank; if
                // both are set, a row matching either one can be returned.
                var reportDto = await _dbContext.Reports
                    .FirstOrDefaultAsync(r => (request.ReportId != null && r.Id == request.ReportId)
                                               || (!string.IsNullOrWhiteSpace(request.ReportDescription) && r.ReportDescription == request.ReportDescription));
                // A row with blank content cannot be loaded, so it is treated the same as a
                // missing report.
                if (reportDto == null || string.IsNullOrWhiteSpace(reportDto.ReportContent))
                {
                    MessageBox.Show("گزارش مورد نظر یافت نشد", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
                var compiled = await EnsureCompiledReportAsync(reportDto);

                if (compiled == null)
                {
                    MessageBox.Show("خطا در آماده‌سازی گزارش", "خطا", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                // Clone the report instance from the compiled cache so we don't mutate the cached original
                StiReport report = compiled.Clone() as StiReport ?? compiled;

                // تزریق متغیرهای تکی
                foreach (var p in request.Parameters ?? new Dictionary<string, object>())
                {
                    // Parameters with no same-named variable in the report dictionary are ignored.
                    if (report.Dictionary.Variables.Contains(p.Key))
                    {
                        report.Dictionary.Variables[p.Key].ValueObject = p.Value;
                    }
                }

                // تزریق دیتاست‌ها
                var ds = request.GetDataSet();
                if (ds != null)
                {
                    foreach (DataTable t in ds.Tables)
                    {
                        // Any existing data source named like an incoming table is removed first
                        // so the registered table takes that name; the dictionary is then
                        // synchronized with the new data.
                        var oldDataSource = report.Dictionary.DataSources[t.TableName];
                        if (oldDataSource != null)
                        {
                            report.Dictionary.DataSources.Remove(oldDataSource);
                        }
                    }
                    await report.RegDataAsync(ds, false);
                    await report.Dictionary.SynchronizeAsync();
                }

                return report;
            }
            catch (Exception ex)
            {
                _log.Error("PrepareReportAsync error", ex);
                return null;
            }
        }

        private async Task<StiReport> EnsureCompiledReportAsync(Report report)
        {
            // Lock-free fast path; the lookup is repeated after taking CompileLock because another
            // caller may have compiled the same Id while this one waited.
            if (CompiledReports.TryGetValue(report.Id, out var existing))
            {
                return existing;
            }

            await CompileLock.WaitAsync();
            try
            {
                if (CompiledReports.TryGetValue(report.Id, out existing))
                {
                    return existing;
                }

                var r = new StiReport();
                // ReportContent is stored encrypted and is decrypted with a fixed key string while
                // loading.
                r.LoadEncryptedReportFromString(report.ReportContent, "REPORT_ENCRYPTION_KEY_PLACEHOLDER");

                ReportHelper.AddJsonReferences(r);
                // Compilation is the costly step the cache exists to avoid; if it throws, null is
                // returned and nothing is cached, so the next request tries again.
                r.Compile();

                CompiledReports[report.Id] = r;
                return r;
            }
            catch (Exception ex)
            {
                _log.Error($"Compile report failed for {report.ReportDescription}", ex);
                return null;
            }
            finally
            {
                // Runs on every exit, including the early cache-hit return, so the semaphore is
                // never left held.
                CompileLock.Release();
            }
        }
    }
}
