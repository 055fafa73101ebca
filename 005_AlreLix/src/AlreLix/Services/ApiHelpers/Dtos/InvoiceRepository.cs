/*
 * A static data-access layer over an Entity Framework Core context, built from a factory passed to
 * Configure, which must be called before any other method. Each method that reaches the database
 * opens its own context, runs one query or one batch of changes, and disposes it. Entities with
 * their scale and detail rows are turned into DTOs by MapToDto. Looking up an invoice by serial
 * clears IsSynced on it and its details. GetUnsyncedInvoicesWithDetailsAsync then returns such
 * rows oldest first, and MarkInvoicesAsSyncedAsync sets the flags back to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AlreLix.Ef;
using AlreLix.Models;

namespace AlreLix.Services.ApiHelpers.Dtos
{
    internal static class InvoiceRepository
    {
        /// <summary>
        /// Shared by every call; it stays null until Configure runs, and a later Configure call
        /// replaces the factory for all callers.
        /// </summary>
        private static Func<AgentDbContext> _dbContextFactory;

        public static void Configure(Func<AgentDbContext> dbContextFactory)
        {
            // A null factory is rejected here, so a wiring mistake fails at setup rather than on
            // the first query.
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        }

        private static AgentDbContext CreateDbContext()
        {
            // A missing factory and a factory that returns null both end in the same
            // InvalidOperationException below.
            AgentDbContext context = _dbContextFactory?.Invoke();
            if (context == null)
            {
                throw new InvalidOperationException("InvoiceRepository has not been configured.");
            }

            return context;
        }

        public static async Task<IReadOnlyList<SalesSummaryDto>> GetSalesSummaryAsync()
        {
            using var db = CreateDbContext();

            // The inner join drops invoices whose ScaleDbId matches no scale row. Groups key on
            // ScaleId and Name together, so one ScaleId stored under two names yields two rows.
            // LastReceiptNo is the largest value in the group, not necessarily the one from the
            // invoice with the latest ReceiptTime.
            var summaries = await db.Invoices
                .AsNoTracking()
                .Join(db.Scales.AsNoTracking(),
                    invoice => invoice.ScaleDbId,
                    scale => scale.Id,
                    (invoice, scale) => new { invoice, scale })
                .GroupBy(x => new { x.scale.ScaleId, x.scale.Name })
                .Select(g => new
                {
                    ScaleId = g.Key.ScaleId,
                    ScaleName = g.Key.Name,
                    InvoiceCount = g.Count(),
                    TotalAmount = g.Sum(x => x.invoice.TotalAmounts),
                    TotalWeight = g.Sum(x => x.invoice.TotalWeights),
                    TotalItems = g.Sum(x => x.invoice.TotalItems),
                    LastReceiptTime = g.Max(x => x.invoice.ReceiptTime),
                    LastReceiptNo = g.Max(x => x.invoice.LastReceiptNo)
                })
                .OrderBy(s => s.ScaleId)
                .ToListAsync()
                .ConfigureAwait(false);

            // Built after materialization, so the record constructor never has to be translated to
            // SQL; a null scale name becomes an empty string.
            return summaries
                .Select(s => new SalesSummaryDto(
                    s.ScaleId,
                    s.ScaleName ?? string.Empty,
                    s.InvoiceCount,
                    s.TotalAmount,
                    s.TotalWeight,
                    s.TotalItems,
                    s.LastReceiptTime,
                    s.LastReceiptNo))
                .ToList();
        }

        public static async Task<InvoiceRecordDto?> GetInvoiceBySerialAsync(int scaleId, int serialNo)
        {
            using var db = CreateDbContext();

            // Tracked, without AsNoTracking, because the matched row is updated below. Among
            // duplicate serials on one scale, the newest ReceiptTime wins and ties go to the
            // higher Id.
            var invoice = await db.Invoices
                .Include(i => i.Scale)
                .Include(i => i.Details)
                .Where(i => i.SerialNo == serialNo && i.Scale != null && i.Scale.ScaleId == scaleId)
                .OrderByDescending(i => i.ReceiptTime)
                .ThenByDescending(i => i.Id)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            if (invoice == null)
            {
                return null;
            }

            // Mapped before the updates, so the returned DTO carries the ScanTime and IsSynced
            // values that were stored before this call.
            var dto = MapToDto(invoice);

            // Local time is stored. Clearing IsSynced on the invoice and every detail queues them
            // again for GetUnsyncedInvoicesWithDetailsAsync.
            invoice.ScanTime = DateTime.Now;
            invoice.IsSynced = false;
            if (invoice.Details != null)
            {
                foreach (var detail in invoice.Details)
                {
                    detail.IsSynced = false;
                }
            }

            // One SaveChanges writes the invoice and all its details together.
            await db.SaveChangesAsync().ConfigureAwait(false);

            return dto;
        }

        public static async Task<IReadOnlyList<InvoiceRecordDto>> GetRecentInvoicesAsync(int? scaleId, DateTime? startDate, DateTime? endDate, int take)
        {
            using var db = CreateDbContext();

            // The optional filters below are combined with AND, and both date bounds are
            // inclusive.
            var query = db.Invoices
                .AsNoTracking()
                .Include(i => i.Scale)
                .Include(i => i.Details)
                .AsQueryable();

            if (scaleId.HasValue)
            {
                query = query.Where(i => i.Scale != null && i.Scale.ScaleId == scaleId.Value);
            }

            if (startDate.HasValue)
            {
                query = query.Where(i => i.ReceiptTime >= startDate.Value);
            }

            if (endDate.HasValue)
            {
                query = query.Where(i => i.ReceiptTime <= endDate.Value);
            }

            // Newest first, with Id breaking ties. Unlike the unsynced query, take is passed
            // through unchanged.
            var invoices = await query
                .OrderByDescending(i => i.ReceiptTime)
                .ThenByDescending(i => i.Id)
                .Take(take)
                .ToListAsync()
                .ConfigureAwait(false);

            return invoices.Select(MapToDto).ToList();
        }

        public static async Task<IReadOnlyList<InvoiceRecordDto>> GetUnsyncedInvoicesWithDetailsAsync(int take = 100)
        {
            using var db = CreateDbContext();

            // Caps each batch at 100: 0 or -5 becomes 100, 250 becomes 100, and 40 stays 40.
            var normalizedTake = take <= 0 ? 100 : Math.Min(take, 100);

            // Ascending Id returns the oldest unsynced rows first. Their Ids can be passed to
            // MarkInvoicesAsSyncedAsync to complete the cycle.
            var invoices = await db.Invoices
                .AsNoTracking()
                .Include(i => i.Scale)
                .Include(i => i.Details)
                .Where(i => !i.IsSynced)
                .OrderBy(i => i.Id)
                .Take(normalizedTake)
                .ToListAsync()
                .ConfigureAwait(false);

            return invoices.Select(MapToDto).ToList();
        }

        public static async Task<int> MarkInvoicesAsSyncedAsync(IReadOnlyCollection<int> invoiceIds)
        {
            // Null or empty input returns 0 without opening a context.
            if (invoiceIds == null || invoiceIds.Count == 0)
            {
                return 0;
            }

            using var db = CreateDbContext();

            // Duplicates are removed before the IN-style Contains filter, so each Id is matched at
            // most once.
            var normalizedIds = invoiceIds.Distinct().ToArray();

            var invoices = await db.Invoices
                .Where(i => normalizedIds.Contains(i.Id))
                .ToListAsync()
                .ConfigureAwait(false);

            // Ids with no row are ignored, and the result counts only the invoices found. For
            // example, [5, 5, 9] where only 5 exists returns 1.
            if (invoices.Count == 0)
            {
                return 0;
            }

            foreach (var invoice in invoices)
            {
                invoice.IsSynced = true;
            }

            var invoiceDbIds = invoices.Select(i => i.Id).ToArray();

            // Details are loaded in a second query keyed by the found invoices' Ids, so they are
            // flagged in the same save.
            var details = await db.InvoiceDetails
                .Where(d => invoiceDbIds.Contains(d.InvoiceDbId))
                .ToListAsync()
                .ConfigureAwait(false);

            foreach (var detail in details)
            {
                detail.IsSynced = true;
            }

            await db.SaveChangesAsync().ConfigureAwait(false);
            return invoices.Count;
        }

        public static async Task<(int invoices, int details)> ClearAllInvoicesAsync()
        {
            using var db = CreateDbContext();

            // Every invoice and detail row is loaded into memory before deletion, and the returned
            // counts are the numbers of rows loaded.
            var invoices = await db.Invoices.ToListAsync().ConfigureAwait(false);
            var details = await db.InvoiceDetails.ToListAsync().ConfigureAwait(false);

            // Both removals are sent in the single SaveChanges below, so they are written
            // together.
            if (details.Count > 0)
            {
                db.InvoiceDetails.RemoveRange(details);
            }

            if (invoices.Count > 0)
            {
                db.Invoices.RemoveRange(invoices);
            }

            await db.SaveChangesAsync().ConfigureAwait(false);
            return (invoices.Count, details.Count);
        }

        /// <summary>
        /// invoiceId is the invoice's database Id, not its serial or receipt number. The result is
        /// an empty list when no details exist.
        /// </summary>
        public static async Task<IReadOnlyList<InvoiceDetailModel>> GetInvoiceDetailsAsync(int invoiceId)
        {
            using var db = CreateDbContext();

            var details = await db.InvoiceDetails
                .AsNoTracking()
                .Where(d => d.InvoiceDbId == invoiceId)
                .OrderBy(d => d.Id)
                .Select(d => new InvoiceDetailModel
                {
                    Name = d.Name,
                    ItemCode = d.ItemCode,
                    Quantity = d.Quantity,
                    Unit = d.Unit,
                    Price = d.Price,
                    TotalPrice = d.TotalPrice,
                    Discount = d.Discount,
                    TotalDiscount = d.TotalDiscount
                })
                .ToListAsync()
                .ConfigureAwait(false);

            return details;
        }

        private static InvoiceRecordDto MapToDto(InvoiceEntity invoice)
        {
            // An invoice without a loaded scale maps to ScaleId 0 and an empty name.
            var scaleId = invoice.Scale?.ScaleId ?? 0;
            var scaleName = invoice.Scale?.Name ?? string.Empty;
            // Null Details are treated as empty. Rows are ordered by Id, the same order
            // GetInvoiceDetailsAsync uses.
            var details = (invoice.Details ?? new List<InvoiceDetailEntity>())
                .OrderBy(d => d.Id)
                .Select(d => new InvoiceDetailModel
                {
                    Name = d.Name,
                    ItemCode = d.ItemCode,
                    Quantity = d.Quantity,
                    Unit = d.Unit,
                    Price = d.Price,
                    TotalPrice = d.TotalPrice,
                    Discount = d.Discount,
                    TotalDiscount = d.TotalDiscount
                })
                .ToList();

            return new InvoiceRecordDto(
                invoice.Id,
                scaleId,
                scaleName,
                invoice.ReceiptNo,
                invoice.SerialNo,
                invoice.TotalAmounts,
                invoice.TotalWeights,
                invoice.TotalItems,
                invoice.Discount,
                invoice.TotalTax,
                invoice.RFID,
                invoice.RFIDNormalized,
                invoice.InvoiceType,
                invoice.UserName,
                invoice.GorfehName,
                invoice.ReceiptTime,
                invoice.LastReceiptNo,
                invoice.ScanTime,
                invoice.IsSynced,
                details
            );
        }
    }
}
