/*
 * Serves held-transaction actions over an HttpListener by matching a normalized action name to
 * private operations that read or change TransactionHolds and their TransactionHoldEntries. Each
 * operation creates its own AgentDbContext from the factory, does its queries and changes, saves
 * once, and disposes the context. Results are mapped to DTOs and written as AjaxResponse JSON
 * through ApiServerHelper. Bad input gets a 400, a non-POST call to a writing action gets
 * method-not-allowed, and a missing hold in transfer or merge gets a 404. Request bodies are
 * deserialized with the shared serializer options, and ids come from the query string or else the
 * body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using Microsoft.EntityFrameworkCore;
using AlreLix.Ef;
using AlreLix.Models;
using AlreLix.Reports;

namespace AlreLix.Services.ApiHelpers
{
    /// <summary>
    /// Holds only the context factory and serializer options, so no per-request state survives
    /// between calls; every handled request opens and disposes its own contexts.
    /// </summary>
    internal class TransactionHoldApiHelper
    {
        /// <summary>
        /// Invoked once per operation; each context it returns is disposed by that operation's
        /// using block, so tracked entities never cross requests.
        /// </summary>
        private readonly Func<AgentDbContext> _dbContextFactory;
        /// <summary>
        /// Passed to every JsonSerializer.Deserialize call in ReadRequestAsync, so property naming
        /// and casing rules for all request bodies come from here.
        /// </summary>
        private readonly JsonSerializerOptions _serializerOptions;

        /// <summary>
        /// Throws ArgumentNullException if either dependency is null, so the rest of the class can
        /// use both fields without checks.
        /// </summary>
        public TransactionHoldApiHelper(Func<AgentDbContext> dbContextFactory, JsonSerializerOptions serializerOptions)
        {
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
            _serializerOptions = serializerOptions ?? throw new ArgumentNullException(nameof(serializerOptions));
        }

        /// <summary>
        /// Routes one request by its action segment, checks the verb and required inputs, runs the
        /// matching operation and writes the JSON reply. Only the create/update, transfer and merge
        /// actions require POST; the others accept any verb. Exceptions other than the
        /// InvalidOperationException caught for transfer and merge, including malformed JSON and
        /// database errors, leave this method to the caller.
        /// </summary>
        public async Task HandleTransactionHoldsAsync(string actionSegment, HttpListenerContext context, System.Threading.CancellationToken token)
        {
            // A missing verb becomes an empty string, which fails the POST comparisons below and
            // leads to method-not-allowed rather than a null reference.
            var httpMethod = context.Request.HttpMethod ?? string.Empty;
            // Normalization trims the segment, removes spaces and backslashes, and lowercases it,
            // so " Create Or Update\" becomes "createorupdate". A null segment becomes empty and
            // falls to the default case.
            var normalized = (actionSegment?.Trim() ?? string.Empty)
                .Replace(" ", string.Empty)
                .Replace("\\", string.Empty)
                .ToLowerInvariant();

            switch (normalized)
            {
                // No verb or input check; returns the numeric-comment map for every hold.
                case "getnumericholdcomments":
                {
                    var result = await GetNumericHoldCommentsAsync(token).ConfigureAwait(false);
                    await ApiServerHelper.WriteJsonAsync(context.Response, new AjaxResponse<Dictionary<string, Guid>>(result), HttpStatusCode.OK).ConfigureAwait(false);
                    break;
                }
                // These five aliases all run the same upsert, and each one requires POST.
                case "createorupdateholdwithentries":
                case "createorupdatewithentries":
                case "createorupdatewithentriesasync":
                case "updatewithentries":
                case "createorupdate":
                {
                    if (!string.Equals(httpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        await ApiServerHelper.RespondMethodNotAllowedAsync(context).ConfigureAwait(false);
                        return;
                    }

                    // ReadRequestAsync returns null for a missing or blank body, so an empty POST
                    // gets the 400 below; invalid JSON throws instead.
                    var input = await ReadRequestAsync<CreateTransactionHoldWithEntriesDto>(context.Request).ConfigureAwait(false);
                    if (input?.TransactionHold == null)
                    {
                        await ApiServerHelper.WriteJsonAsync(context.Response,
                            ApiServerHelper.CreateErrorResponse<object>("transactionHold payload is required.", null, "ValidationError"),
                            HttpStatusCode.BadRequest).ConfigureAwait(false);
                        return;
                    }

                    // A body with no Id, or with Guid.Empty, creates a new hold; a non-empty Id
                    // updates that hold or creates one with that Id.
                    var result = await CreateOrUpdateHoldWithEntriesAsync(input, token).ConfigureAwait(false);
                    await ApiServerHelper.WriteJsonAsync(context.Response, new AjaxResponse<TransactionHoldWithEntriesDto>(result), HttpStatusCode.OK).ConfigureAwait(false);
                    break;
                }
                // The id is taken from the query string first and from a JSON body only when the
                // query has no parseable id.
                case "getholdwithentriesforeditbyid":
                case "gettransactionholdwithentriesforeditbyid":
                {
                    var guidValue = await GetGuidFromRequestAsync(context.Request).ConfigureAwait(false);
                    if (guidValue == null)
                    {
                        await ApiServerHelper.WriteJsonAsync(context.Response,
                            ApiServerHelper.CreateErrorResponse<object>("id is required.", null, "ValidationError"),
                            HttpStatusCode.BadRequest).ConfigureAwait(false);
                        return;
                    }

                    // A hold that does not exist still gets a 200, with a null result inside the
                    // AjaxResponse.
                    var output = await GetHoldWithEntriesForEditByIdAsync(guidValue.Value, token).ConfigureAwait(false);
                    await ApiServerHelper.WriteJsonAsync(context.Response, new AjaxResponse<GetTransactionHoldWithEntriesForEditOutput>(output), HttpStatusCode.OK).ConfigureAwait(false);
                    break;
                }
                case "gettransactionholdwithentriesforeditbyholdcomment":
                {
                    // The second lookup covers the capitalized spelling; GetQueryParameter also
                    // retries with the key lowercased.
                    var holdComment = GetQueryParameter(context.Request, "holdComment")
                                      ?? GetQueryParameter(context.Request, "HoldComment");

                    if (string.IsNullOrWhiteSpace(holdComment))
                    {
                        await ApiServerHelper.WriteJsonAsync(context.Response,
                            ApiServerHelper.CreateErrorResponse<object>("holdComment query parameter is required.", null, "ValidationError"),
                            HttpStatusCode.BadRequest).ConfigureAwait(false);
                        return;
                    }

                    var output = await GetHoldWithEntriesForEditByCommentAsync(holdComment, token).ConfigureAwait(false);
                    await ApiServerHelper.WriteJsonAsync(context.Response, new AjaxResponse<GetTransactionHoldWithEntriesForEditOutput>(output), HttpStatusCode.OK).ConfigureAwait(false);
                    break;
                }
                // Unlike the get-for-edit actions, both recall actions delete the hold and its
                // entries after reading them, so a second recall of the same id returns null.
                case "recallholdwithentriesforeditbyid":
                case "recalltransactionholdwithentriesforeditbyid":
                {
                    var guidValue = await GetGuidFromRequestAsync(context.Request).ConfigureAwait(false);
                    if (guidValue == null)
                    {
                        await ApiServerHelper.WriteJsonAsync(context.Response,
                            ApiServerHelper.CreateErrorResponse<object>("id is required.", null, "ValidationError"),
                            HttpStatusCode.BadRequest).ConfigureAwait(false);
                        return;
                    }

                    // The returned snapshot is the only remaining copy of the hold once this call
                    // has saved.
                    var output = await RecallHoldWithEntriesForEditByIdAsync(guidValue.Value, token).ConfigureAwait(false);
                    await ApiServerHelper.WriteJsonAsync(context.Response, new AjaxResponse<GetTransactionHoldWithEntriesForEditOutput>(output), HttpStatusCode.OK).ConfigureAwait(false);
                    break;
                }
                // Same rules as the get-by-comment action, but the matched hold is deleted after
                // it is read.
                case "recalltransactionholdwithentriesforeditbyholdcomment":
                {
                    var holdComment = GetQueryParameter(context.Request, "holdComment")
                                      ?? GetQueryParameter(context.Request, "HoldComment");

                    if (string.IsNullOrWhiteSpace(holdComment))
                    {
                        await ApiServerHelper.WriteJsonAsync(context.Response,
                            ApiServerHelper.CreateErrorResponse<object>("holdComment query parameter is required.", null, "ValidationError"),
                            HttpStatusCode.BadRequest).ConfigureAwait(false);
                        return;
                    }

                    var output = await RecallHoldWithEntriesForEditByCommentAsync(holdComment, token).ConfigureAwait(false);
                    await ApiServerHelper.WriteJsonAsync(context.Response, new AjaxResponse<GetTransactionHoldWithEntriesForEditOutput>(output), HttpStatusCode.OK).ConfigureAwait(false);
                    break;
                }
                // Renames a hold by giving it a new hold comment; POST, a non-empty Id and a
                // non-blank NewHoldComment are all required.
                case "transfertotable":
                {
                    if (!string.Equals(httpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        await ApiServerHelper.RespondMethodNotAllowedAsync(context).ConfigureAwait(false);
                        return;
                    }

                    var input = await ReadRequestAsync<TransferTransactionHoldInput>(context.Request).ConfigureAwait(false);
                    if (input == null || input.Id == Guid.Empty || string.IsNullOrWhiteSpace(input.NewHoldComment))
                    {
                        await ApiServerHelper.WriteJsonAsync(context.Response,
                            ApiServerHelper.CreateErrorResponse<object>("Id and NewHoldComment are required.", null, "ValidationError"),
                            HttpStatusCode.BadRequest).ConfigureAwait(false);
                        return;
                    }

                    // Any InvalidOperationException raised during the call, including the
                    // not-found one thrown by TransferToTableAsync, becomes a 404 carrying the
                    // exception message.
                    try
                    {
                        var result = await TransferToTableAsync(input, token).ConfigureAwait(false);
                        await ApiServerHelper.WriteJsonAsync(context.Response, new AjaxResponse<TransactionHoldWithEntriesDto>(result), HttpStatusCode.OK).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException ex)
                    {
                        await ApiServerHelper.WriteJsonAsync(context.Response,
                            ApiServerHelper.CreateErrorResponse<object>(ex.Message, null, "NotFound"),
                            HttpStatusCode.NotFound).ConfigureAwait(false);
                    }
                    break;
                }
                // Moves every entry of the source hold onto the target and deletes the source;
                // POST and two non-empty ids are required.
                case "mergetables":
                {
                    if (!string.Equals(httpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                    {
                        await ApiServerHelper.RespondMethodNotAllowedAsync(context).ConfigureAwait(false);
                        return;
                    }

                    var input = await ReadRequestAsync<MergeTransactionHoldsInput>(context.Request).ConfigureAwait(false);
                    // SourceId may equal TargetId; MergeTablesAsync then makes no changes and
                    // returns the hold as it stands.
                    if (input == null || input.SourceId == Guid.Empty || input.TargetId == Guid.Empty)
                    {
                        await ApiServerHelper.WriteJsonAsync(context.Response,
                            ApiServerHelper.CreateErrorResponse<object>("SourceId and TargetId are required.", null, "ValidationError"),
                            HttpStatusCode.BadRequest).ConfigureAwait(false);
                        return;
                    }

                    try
                    {
                        // A missing source or target raises InvalidOperationException, which the
                        // catch below turns into a 404.
                        var result = await MergeTablesAsync(input, token).ConfigureAwait(false);
                        await ApiServerHelper.WriteJsonAsync(context.Response, new AjaxResponse<TransactionHoldWithEntriesDto>(result), HttpStatusCode.OK).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException ex)
                    {
                        await ApiServerHelper.WriteJsonAsync(context.Response,
                            ApiServerHelper.CreateErrorResponse<object>(ex.Message, null, "NotFound"),
                            HttpStatusCode.NotFound).ConfigureAwait(false);
                    }
                    break;
                }
                // No verb check. The reply is a 200 with a null result whether or not a hold with
                // that id existed, because DeleteTransactionHoldAsync returns quietly when none is
                // found.
                case "delete":
                case "deletetransactionhold":
                {
                    var guidValue = await GetGuidFromRequestAsync(context.Request).ConfigureAwait(false);
                    if (guidValue == null)
                    {
                        await ApiServerHelper.WriteJsonAsync(context.Response,
                            ApiServerHelper.CreateErrorResponse<object>("id is required.", null, "ValidationError"),
                            HttpStatusCode.BadRequest).ConfigureAwait(false);
                        return;
                    }

                    await DeleteTransactionHoldAsync(guidValue.Value, token).ConfigureAwait(false);
                    await ApiServerHelper.WriteJsonAsync(context.Response, new AjaxResponse<object>(null), HttpStatusCode.OK).ConfigureAwait(false);
                    break;
                }
                // The error message echoes the raw actionSegment as received, not the normalized
                // form used for matching.
                default:
                    context.Response.StatusCode = 404;
                    await ApiServerHelper.WriteJsonAsync(context.Response,
                        ApiServerHelper.CreateErrorResponse<object>($"Action '{actionSegment}' is not supported.", null, "NotFound"),
                        HttpStatusCode.NotFound).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Loads only Id and HoldComment of every hold, untracked, and keeps those whose trimmed
        /// comment parses as an int, keyed by the invariant text of that number. Example: " 007 "
        /// parses to 7 and is stored under "7". Blank comments, comments such as "A1", and numbers
        /// outside the int range are skipped.
        /// </summary>
        private async Task<Dictionary<string, Guid>> GetNumericHoldCommentsAsync(System.Threading.CancellationToken token)
        {
            using (var db = _dbContextFactory())
            {
                var holds = await db.TransactionHolds
                    .AsNoTracking()
                    .Select(h => new { h.Id, h.HoldComment })
                    .ToListAsync(token)
                    .ConfigureAwait(false);

                // Keys are the canonical digit strings produced below, so an ordinal comparer is
                // enough.
                var dictionary = new Dictionary<string, Guid>(StringComparer.Ordinal);
                foreach (var hold in holds)
                {
                    if (string.IsNullOrWhiteSpace(hold.HoldComment))
                    {
                        continue;
                    }

                    // int.TryParse with no provider uses NumberStyles.Integer and the current
                    // culture, so a leading sign is accepted: "+12" parses to 12.
                    if (int.TryParse(hold.HoldComment.Trim(), out var numericValue))
                    {
                        // Indexer assignment overwrites. If "7" and "07" are both comments, they
                        // share key "7" and the hold read later wins; the query sets no order, so
                        // which one that is is not fixed.
                        dictionary[numericValue.ToString(CultureInfo.InvariantCulture)] = hold.Id;
                    }
                }

                return dictionary;
            }
        }

        /// <summary>
        /// Upserts a hold and its entries inside one context. With a non-empty Id, the stored hold
        /// is loaded with its entries, or a new record with that Id is added; its fields are then
        /// mapped and its entries synced to the input list. Without an Id, a new hold gets a fresh
        /// Guid and one entry for each input. One SaveChanges commits everything, then the Entries
        /// collection is loaded before the result is built.
        /// </summary>
        private async Task<TransactionHoldWithEntriesDto> CreateOrUpdateHoldWithEntriesAsync(CreateTransactionHoldWithEntriesDto input, System.Threading.CancellationToken token)
        {
            using (var db = _dbContextFactory())
            {
                var holdInput = input.TransactionHold;
                // A null Entries list is treated as empty. On the update path this makes
                // SyncEntriesAsync remove every stored entry of the hold.
                var entriesInput = input.Entries ?? new List<CreateOrEditTransactionHoldEntryDto>();

                TransactionHoldRecord entity;
                if (holdInput.Id.HasValue && holdInput.Id.Value != Guid.Empty)
                {
                    var existing = await db.TransactionHolds
                        .Include(h => h.Entries)
                        .FirstOrDefaultAsync(h => h.Id == holdInput.Id.Value, token)
                        .ConfigureAwait(false);

                    // When no stored hold has that Id, a new record keeps the caller's Id, so the
                    // call works as an upsert by Id.
                    entity = existing ?? new TransactionHoldRecord { Id = holdInput.Id.Value };

                    if (entity.Id == Guid.Empty)
                    {
                        entity.Id = holdInput.Id.Value == Guid.Empty ? Guid.NewGuid() : holdInput.Id.Value;
                    }

                    if (entity.Id == Guid.Empty)
                    {
                        entity.Id = Guid.NewGuid();
                    }

                    // A loaded hold is already tracked, so only a newly built record is Detached
                    // and gets added. Setting TenantId after Add still reaches the database
                    // because SaveChanges detects changes on tracked entities.
                    if (db.Entry(entity).State == EntityState.Detached)
                    {
                        db.TransactionHolds.Add(entity);
                        entity.TenantId = 1;
                    }

                    // MapHold runs before the sync; the sync uses entity.Id as the foreign key on
                    // every entry it creates or updates.
                    MapHold(holdInput, entity);
                    await SyncEntriesAsync(entity, entriesInput, db, token).ConfigureAwait(false);
                }
                else
                {
                    entity = new TransactionHoldRecord
                    {
                        Id = Guid.NewGuid(),
                        TenantId = 1
                    };
                    MapHold(holdInput, entity);
                    // The collection is created here so entries can be added to it before the hold
                    // is added to the context.
                    entity.Entries = new List<TransactionHoldEntryRecord>();

                    foreach (var entryDto in entriesInput)
                    {
                        // CreateEntry keeps a non-empty Id given in the DTO and generates a Guid
                        // otherwise.
                        var newEntry = CreateEntry(entity.Id, entryDto);
                        entity.Entries.Add(newEntry);
                        db.TransactionHoldEntries.Add(newEntry);
                    }

                    // The hold and its entries are all inserted by the single SaveChanges below.
                    db.TransactionHolds.Add(entity);
                }

                await db.SaveChangesAsync(token).ConfigureAwait(false);
                // Loading the collection after saving makes the returned list reflect what the
                // context holds for this hold.
                await db.Entry(entity).Collection(e => e.Entries).LoadAsync(token).ConfigureAwait(false);

                // Entries come back sorted by Guid, which is a stable order but not the order in
                // which they were sent.
                return new TransactionHoldWithEntriesDto
                {
                    TransactionHold = MapHoldToDto(entity),
                    Entries = entity.Entries
                        .OrderBy(e => e.Id)
                        .Select(MapEntryToDto)
                        .ToList()
                };
            }
        }

        /// <summary>
        /// Copies every hold field from the DTO onto the record, turning blank strings into null
        /// and trimming the rest through TrimNullable. Id, TenantId and Entries are not touched.
        /// ReceiptNumber alone follows the preserve rule below.
        /// </summary>
        private static void MapHold(CreateOrEditTransactionHoldDto source, TransactionHoldRecord target)
        {
            target.TransactionType = source.TransactionType;
            target.HoldComment = TrimNullable(source.HoldComment);
            target.RecallID = source.RecallID;
            target.Comment = TrimNullable(source.Comment);
            target.PriceLevel = source.PriceLevel;
            target.DiscountMethod = source.DiscountMethod;
            target.DiscountPercent = source.DiscountPercent;
            target.Taxable = source.Taxable;
            target.DeltaDeposit = source.DeltaDeposit;
            target.DepositOverride = source.DepositOverride;
            target.DepositPrevious = source.DepositPrevious;
            target.PaymentsPrevious = source.PaymentsPrevious;
            target.TaxPrevious = source.TaxPrevious;
            target.CurrentTareValue = source.CurrentTareValue;
            target.ShipToID = source.ShipToID;
            target.TransactionTime = source.TransactionTime;
            target.ExpirationOrDueDate = source.ExpirationOrDueDate;
            target.ReturnMode = source.ReturnMode;
            target.NoKitchenTransactionReceipt = source.NoKitchenTransactionReceipt;
            target.ReferenceNumber = TrimNullable(source.ReferenceNumber);
            target.ShippingChargePurchased = source.ShippingChargePurchased;
            target.ShippingChargeOverride = source.ShippingChargeOverride;
            target.ShippingServiceID = source.ShippingServiceID;
            target.ShippingTrackingNumber = TrimNullable(source.ShippingTrackingNumber);
            target.ShippingNotes = TrimNullable(source.ShippingNotes);
            target.ReasonID = source.ReasonID;
            target.ExchangeID = source.ExchangeID;
            target.ChannelType = source.ChannelType;
            target.DefaultDiscountReasonID = source.DefaultDiscountReasonID;
            target.DefaultReturnReasonID = source.DefaultReturnReasonID;
            target.DefaultTaxChangeReasonID = source.DefaultTaxChangeReasonID;
            target.BatchID = source.BatchID;
            target.ReasonComment = TrimNullable(source.ReasonComment);
            target.DefaultDiscountReasonComment = TrimNullable(source.DefaultDiscountReasonComment);
            target.DefaultReturnReasonComment = TrimNullable(source.DefaultReturnReasonComment);
            target.DefaultTaxChangeReasonComment = TrimNullable(source.DefaultTaxChangeReasonComment);
            // The stored receipt number is read before it is overwritten. Example: stored "R100",
            // RecallID set and incoming "R200" keeps "R100"; with no RecallID it becomes "R200"; a
            // blank stored value always takes the incoming one.
            var incomingReceiptNumber = TrimNullable(source.ReceiptNumber);
            target.ReceiptNumber = ShouldPreserveReceiptNumber(target.ReceiptNumber, source.RecallID, incomingReceiptNumber)
                ? target.ReceiptNumber
                : incomingReceiptNumber;
            target.TaxLocationID = source.TaxLocationID;
            target.FiscalYear = source.FiscalYear;
            target.CustomerId = source.CustomerId;
            target.SalesRepID = source.SalesRepID;
            target.StoreId = source.StoreId;
            target.RegisterId = source.RegisterId;
        }

        /// <summary>
        /// True only when a RecallID is present, the stored number is not blank, and the incoming
        /// number differs by ordinal comparison. An incoming null with a stored "R100" counts as
        /// different, so "R100" is kept.
        /// </summary>
        private static bool ShouldPreserveReceiptNumber(string currentReceiptNumber, Guid? recallId, string incomingReceiptNumber)
        {
            return recallId.HasValue
                   && !string.IsNullOrWhiteSpace(currentReceiptNumber)
                   && !string.Equals(currentReceiptNumber, incomingReceiptNumber, StringComparison.Ordinal);
        }

        /// <summary>
        /// Makes the hold's entries match the input list by Id. An input whose Id matches a loaded
        /// entry updates that entry in place; any other input becomes a new entry; loaded entries
        /// not named by any input are removed. Example: stored A and B, with input A and an entry
        /// with no Id, updates A, adds one new entry and removes B.
        /// </summary>
        private static async Task SyncEntriesAsync(TransactionHoldRecord entity, List<CreateOrEditTransactionHoldEntryDto> entriesInput, AgentDbContext db, System.Threading.CancellationToken token)
        {
            // Explicit load makes sure the collection holds every stored entry before it is
            // matched against the input.
            await db.Entry(entity).Collection(e => e.Entries).LoadAsync(token).ConfigureAwait(false);

            var existingById = entity.Entries.ToDictionary(e => e.Id);
            var desiredIds = new HashSet<Guid>();
            var toAdd = new List<TransactionHoldEntryRecord>();

            foreach (var input in entriesInput)
            {
                // An input Id that belongs to no entry of this hold counts as new, and CreateEntry
                // keeps that Id. Two inputs with the same existing Id both map onto one record,
                // and the later one wins.
                if (input.Id.HasValue && input.Id.Value != Guid.Empty && existingById.TryGetValue(input.Id.Value, out var existing))
                {
                    MapEntry(input, existing, entity.Id);
                    desiredIds.Add(existing.Id);
                }
                else
                {
                    var newEntry = CreateEntry(entity.Id, input);
                    toAdd.Add(newEntry);
                    desiredIds.Add(newEntry.Id);
                }
            }

            // New entries are added only after the matching loop; their Ids are already in
            // desiredIds, so the removal pass below keeps them.
            foreach (var added in toAdd)
            {
                entity.Entries.Add(added);
                db.TransactionHoldEntries.Add(added);
            }

            // ToList takes a snapshot first, because removing from the collection while its Where
            // is still being enumerated would fail.
            foreach (var removed in entity.Entries.Where(e => !desiredIds.Contains(e.Id)).ToList())
            {
                entity.Entries.Remove(removed);
                db.TransactionHoldEntries.Remove(removed);
            }
        }

        /// <summary>
        /// Builds a new entry for the given hold with TenantId 1, using the DTO's Id unless it is
        /// empty or missing, then fills every other field through MapEntry.
        /// </summary>
        private static TransactionHoldEntryRecord CreateEntry(Guid holdId, CreateOrEditTransactionHoldEntryDto input)
        {
            var entry = new TransactionHoldEntryRecord
            {
                Id = input.Id.GetValueOrDefault() == Guid.Empty ? Guid.NewGuid() : input.Id.GetValueOrDefault(),
                TenantId = 1,
                TransactionHoldId = holdId
            };

            MapEntry(input, entry, holdId);
            return entry;
        }

        /// <summary>
        /// Sets the entry's hold foreign key to holdId, copies every DTO field, and trims or nulls
        /// each string through TrimNullable. The entry's Id and TenantId are not touched.
        /// </summary>
        private static void MapEntry(CreateOrEditTransactionHoldEntryDto source, TransactionHoldEntryRecord target, Guid holdId)
        {
            target.TransactionHoldId = holdId;
            target.EntryKey = TrimNullable(source.EntryKey);
            target.RecallID = source.RecallID;
            target.Description = TrimNullable(source.Description);
            target.QuantityPurchased = source.QuantityPurchased;
            target.QuantityOnOrder = source.QuantityOnOrder;
            target.QuantityRTD = source.QuantityRTD;
            target.QuantityReserved = source.QuantityReserved;
            target.Price = source.Price;
            target.FullPrice = source.FullPrice;
            target.PriceSource = source.PriceSource;
            target.Comment = TrimNullable(source.Comment);
            target.DetailID = source.DetailID;
            target.Taxable = source.Taxable;
            target.ItemID = source.ItemID;
            target.SalesRepID = source.SalesRepID;
            target.SerialNumber1 = TrimNullable(source.SerialNumber1);
            target.SerialNumber2 = TrimNullable(source.SerialNumber2);
            target.SerialNumber3 = TrimNullable(source.SerialNumber3);
            target.VoucherNumber = TrimNullable(source.VoucherNumber);
            target.VoucherExpirationDate = source.VoucherExpirationDate;
            target.DiscountReasonID = source.DiscountReasonID;
            target.ReturnReasonID = source.ReturnReasonID;
            target.TaxChangeReasonID = source.TaxChangeReasonID;
            target.ItemTaxID = source.ItemTaxID;
            target.ComponentQuantityReserved = source.ComponentQuantityReserved;
            target.DiscountReasonComment = TrimNullable(source.DiscountReasonComment);
            target.ReturnReasonComment = TrimNullable(source.ReturnReasonComment);
            target.TaxChangeReasonComment = TrimNullable(source.TaxChangeReasonComment);
            target.KitsBuilt = source.KitsBuilt;
            target.Cost = source.Cost;
        }

        /// <summary>
        /// Returns null when no hold has the id; otherwise the hold and its entries are returned in
        /// edit form, and nothing is saved.
        /// </summary>
        private async Task<GetTransactionHoldWithEntriesForEditOutput> GetHoldWithEntriesForEditByIdAsync(Guid id, System.Threading.CancellationToken token)
        {
            using (var db = _dbContextFactory())
            {
                var hold = await db.TransactionHolds
                    .Include(h => h.Entries)
                    .FirstOrDefaultAsync(h => h.Id == id, token)
                    .ConfigureAwait(false);

                return hold == null ? null : MapHoldForEdit(hold);
            }
        }

        /// <summary>
        /// Trims the comment so it lines up with the trimmed comments stored by MapHold and
        /// TransferToTableAsync; a blank comment returns null without opening a context. If several
        /// holds share the comment, the unordered FirstOrDefault returns one of them.
        /// </summary>
        private async Task<GetTransactionHoldWithEntriesForEditOutput> GetHoldWithEntriesForEditByCommentAsync(string holdComment, System.Threading.CancellationToken token)
        {
            var normalizedComment = TrimNullable(holdComment);
            if (string.IsNullOrEmpty(normalizedComment))
            {
                return null;
            }

            using (var db = _dbContextFactory())
            {
                var hold = await db.TransactionHolds
                    .Include(h => h.Entries)
                    .FirstOrDefaultAsync(h => h.HoldComment == normalizedComment, token)
                    .ConfigureAwait(false);

                return hold == null ? null : MapHoldForEdit(hold);
            }
        }

        /// <summary>
        /// Reads the hold into edit form and then deletes it and its entries in one SaveChanges. A
        /// missing id returns null and changes nothing.
        /// </summary>
        private async Task<GetTransactionHoldWithEntriesForEditOutput> RecallHoldWithEntriesForEditByIdAsync(Guid id, System.Threading.CancellationToken token)
        {
            using (var db = _dbContextFactory())
            {
                var hold = await db.TransactionHolds
                    .Include(h => h.Entries)
                    .FirstOrDefaultAsync(h => h.Id == id, token)
                    .ConfigureAwait(false);

                if (hold == null)
                {
                    return null;
                }

                // MapHoldForEdit builds its entry list with ToList, so the snapshot holds all
                // entries before the removals below.
                var dto = MapHoldForEdit(hold);
                db.TransactionHoldEntries.RemoveRange(hold.Entries);
                db.TransactionHolds.Remove(hold);
                await db.SaveChangesAsync(token).ConfigureAwait(false);
                return dto;
            }
        }

        /// <summary>
        /// Same read-then-delete as the id version, matched on the trimmed hold comment; a blank
        /// comment returns null before any database access.
        /// </summary>
        private async Task<GetTransactionHoldWithEntriesForEditOutput> RecallHoldWithEntriesForEditByCommentAsync(string holdComment, System.Threading.CancellationToken token)
        {
            var normalizedComment = TrimNullable(holdComment);
            if (string.IsNullOrEmpty(normalizedComment))
            {
                return null;
            }

            using (var db = _dbContextFactory())
            {
                var hold = await db.TransactionHolds
                    .Include(h => h.Entries)
                    .FirstOrDefaultAsync(h => h.HoldComment == normalizedComment, token)
                    .ConfigureAwait(false);

                if (hold == null)
                {
                    return null;
                }

                var dto = MapHoldForEdit(hold);
                db.TransactionHoldEntries.RemoveRange(hold.Entries);
                db.TransactionHolds.Remove(hold);
                await db.SaveChangesAsync(token).ConfigureAwait(false);
                return dto;
            }
        }

        /// <summary>
        /// Replaces only the hold's comment, trimmed, and leaves its entries unchanged. Throws
        /// InvalidOperationException when the id is not found. No check is made against other holds
        /// that already use the new comment.
        /// </summary>
        private async Task<TransactionHoldWithEntriesDto> TransferToTableAsync(TransferTransactionHoldInput input, System.Threading.CancellationToken token)
        {
            using (var db = _dbContextFactory())
            {
                var hold = await db.TransactionHolds.Include(h => h.Entries).FirstOrDefaultAsync(h => h.Id == input.Id, token).ConfigureAwait(false);
                if (hold == null)
                {
                    throw new InvalidOperationException("TransactionHold not found");
                }

                hold.HoldComment = TrimNullable(input.NewHoldComment);
                await db.SaveChangesAsync(token).ConfigureAwait(false);

                return new TransactionHoldWithEntriesDto
                {
                    TransactionHold = MapHoldToDto(hold),
                    Entries = hold.Entries.OrderBy(e => e.Id).Select(MapEntryToDto).ToList()
                };
            }
        }

        /// <summary>
        /// Loads both holds with their entries and throws InvalidOperationException if either is
        /// missing. When the ids differ, each source entry is pointed at the target and added to
        /// its collection, then the source hold is removed. The target is returned with its entries
        /// reloaded after saving.
        /// </summary>
        private async Task<TransactionHoldWithEntriesDto> MergeTablesAsync(MergeTransactionHoldsInput input, System.Threading.CancellationToken token)
        {
            using (var db = _dbContextFactory())
            {
                var source = await db.TransactionHolds.Include(h => h.Entries).FirstOrDefaultAsync(h => h.Id == input.SourceId, token).ConfigureAwait(false);
                var target = await db.TransactionHolds.Include(h => h.Entries).FirstOrDefaultAsync(h => h.Id == input.TargetId, token).ConfigureAwait(false);

                if (source == null || target == null)
                {
                    throw new InvalidOperationException("TransactionHold not found");
                }

                if (source.Id != target.Id)
                {
                    foreach (var entry in source.Entries)
                    {
                        // Changing the foreign key is what moves the row; the collection Add keeps
                        // the in-memory target consistent until the reload below.
                        entry.TransactionHoldId = target.Id;
                        target.Entries.Add(entry);
                    }

                    // The source hold is removed only after all of its entries point at the
                    // target.
                    db.TransactionHolds.Remove(source);
                }
                await db.SaveChangesAsync(token).ConfigureAwait(false);
                // Reloading gives the full set of target entries after the merge, including the
                // moved ones.
                await db.Entry(target).Collection(e => e.Entries).LoadAsync(token).ConfigureAwait(false);

                return new TransactionHoldWithEntriesDto
                {
                    TransactionHold = MapHoldToDto(target),
                    Entries = target.Entries.OrderBy(e => e.Id).Select(MapEntryToDto).ToList()
                };
            }
        }

        /// <summary>
        /// Removes the hold's entries explicitly and then the hold, in one SaveChanges; an unknown
        /// id returns without error or changes.
        /// </summary>
        private async Task DeleteTransactionHoldAsync(Guid id, System.Threading.CancellationToken token)
        {
            using (var db = _dbContextFactory())
            {
                var hold = await db.TransactionHolds.Include(h => h.Entries).FirstOrDefaultAsync(h => h.Id == id, token).ConfigureAwait(false);
                if (hold == null)
                {
                    return;
                }

                db.TransactionHoldEntries.RemoveRange(hold.Entries);
                db.TransactionHolds.Remove(hold);
                await db.SaveChangesAsync(token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Copies every stored hold field, Id included, to the response DTO without trimming or
        /// changing any value.
        /// </summary>
        private static TransactionHoldDto MapHoldToDto(TransactionHoldRecord entity)
        {
            return new TransactionHoldDto
            {
                Id = entity.Id,
                TransactionType = entity.TransactionType,
                HoldComment = entity.HoldComment,
                RecallID = entity.RecallID,
                Comment = entity.Comment,
                PriceLevel = entity.PriceLevel,
                DiscountMethod = entity.DiscountMethod,
                DiscountPercent = entity.DiscountPercent,
                Taxable = entity.Taxable,
                DeltaDeposit = entity.DeltaDeposit,
                DepositOverride = entity.DepositOverride,
                DepositPrevious = entity.DepositPrevious,
                PaymentsPrevious = entity.PaymentsPrevious,
                TaxPrevious = entity.TaxPrevious,
                CurrentTareValue = entity.CurrentTareValue,
                ShipToID = entity.ShipToID,
                TransactionTime = entity.TransactionTime,
                ExpirationOrDueDate = entity.ExpirationOrDueDate,
                ReturnMode = entity.ReturnMode,
                NoKitchenTransactionReceipt = entity.NoKitchenTransactionReceipt,
                ReferenceNumber = entity.ReferenceNumber,
                ShippingChargePurchased = entity.ShippingChargePurchased,
                ShippingChargeOverride = entity.ShippingChargeOverride,
                ShippingServiceID = entity.ShippingServiceID,
                ShippingTrackingNumber = entity.ShippingTrackingNumber,
                ShippingNotes = entity.ShippingNotes,
                ReasonID = entity.ReasonID,
                ExchangeID = entity.ExchangeID,
                ChannelType = entity.ChannelType,
                DefaultDiscountReasonID = entity.DefaultDiscountReasonID,
                DefaultReturnReasonID = entity.DefaultReturnReasonID,
                DefaultTaxChangeReasonID = entity.DefaultTaxChangeReasonID,
                BatchID = entity.BatchID,
                ReasonComment = entity.ReasonComment,
                DefaultDiscountReasonComment = entity.DefaultDiscountReasonComment,
                DefaultReturnReasonComment = entity.DefaultReturnReasonComment,
                DefaultTaxChangeReasonComment = entity.DefaultTaxChangeReasonComment,
                ReceiptNumber = entity.ReceiptNumber,
                TaxLocationID = entity.TaxLocationID,
                FiscalYear = entity.FiscalYear,
                CustomerId = entity.CustomerId,
                SalesRepID = entity.SalesRepID,
                StoreId = entity.StoreId,
                RegisterId = entity.RegisterId
            };
        }

        /// <summary>
        /// Field-for-field copy of an entry, including its TransactionHoldId, so callers can see
        /// which hold each entry belongs to.
        /// </summary>
        private static TransactionHoldEntryDto MapEntryToDto(TransactionHoldEntryRecord entity)
        {
            return new TransactionHoldEntryDto
            {
                Id = entity.Id,
                EntryKey = entity.EntryKey,
                RecallID = entity.RecallID,
                Description = entity.Description,
                QuantityPurchased = entity.QuantityPurchased,
                QuantityOnOrder = entity.QuantityOnOrder,
                QuantityRTD = entity.QuantityRTD,
                QuantityReserved = entity.QuantityReserved,
                Price = entity.Price,
                FullPrice = entity.FullPrice,
                PriceSource = entity.PriceSource,
                Comment = entity.Comment,
                DetailID = entity.DetailID,
                Taxable = entity.Taxable,
                ItemID = entity.ItemID,
                SalesRepID = entity.SalesRepID,
                SerialNumber1 = entity.SerialNumber1,
                SerialNumber2 = entity.SerialNumber2,
                SerialNumber3 = entity.SerialNumber3,
                VoucherNumber = entity.VoucherNumber,
                VoucherExpirationDate = entity.VoucherExpirationDate,
                DiscountReasonID = entity.DiscountReasonID,
                ReturnReasonID = entity.ReturnReasonID,
                TaxChangeReasonID = entity.TaxChangeReasonID,
                ItemTaxID = entity.ItemTaxID,
                ComponentQuantityReserved = entity.ComponentQuantityReserved,
                DiscountReasonComment = entity.DiscountReasonComment,
                ReturnReasonComment = entity.ReturnReasonComment,
                TaxChangeReasonComment = entity.TaxChangeReasonComment,
                KitsBuilt = entity.KitsBuilt,
                Cost = entity.Cost,
                TransactionHoldId = entity.TransactionHoldId
            };
        }

        /// <summary>
        /// Builds the edit view of a hold using CreateOrEditTransactionHoldDto, the same type
        /// CreateOrUpdateHoldWithEntriesAsync accepts. Entries are sorted by Id. The customer,
        /// user, store and register name fields are always null.
        /// </summary>
        private static GetTransactionHoldWithEntriesForEditOutput MapHoldForEdit(TransactionHoldRecord hold)
        {
            return new GetTransactionHoldWithEntriesForEditOutput
            {
                TransactionHold = new CreateOrEditTransactionHoldDto
                {
                    Id = hold.Id,
                    TransactionType = hold.TransactionType,
                    HoldComment = hold.HoldComment,
                    RecallID = hold.RecallID,
                    Comment = hold.Comment,
                    PriceLevel = hold.PriceLevel,
                    DiscountMethod = hold.DiscountMethod,
                    DiscountPercent = hold.DiscountPercent,
                    Taxable = hold.Taxable,
                    DeltaDeposit = hold.DeltaDeposit,
                    DepositOverride = hold.DepositOverride,
                    DepositPrevious = hold.DepositPrevious,
                    PaymentsPrevious = hold.PaymentsPrevious,
                    TaxPrevious = hold.TaxPrevious,
                    CurrentTareValue = hold.CurrentTareValue,
                    ShipToID = hold.ShipToID,
                    TransactionTime = hold.TransactionTime,
                    ExpirationOrDueDate = hold.ExpirationOrDueDate,
                    ReturnMode = hold.ReturnMode,
                    NoKitchenTransactionReceipt = hold.NoKitchenTransactionReceipt,
                    ReferenceNumber = hold.ReferenceNumber,
                    ShippingChargePurchased = hold.ShippingChargePurchased,
                    ShippingChargeOverride = hold.ShippingChargeOverride,
                    ShippingServiceID = hold.ShippingServiceID,
                    ShippingTrackingNumber = hold.ShippingTrackingNumber,
                    ShippingNotes = hold.ShippingNotes,
                    ReasonID = hold.ReasonID,
                    ExchangeID = hold.ExchangeID,
                    ChannelType = hold.ChannelType,
                    DefaultDiscountReasonID = hold.DefaultDiscountReasonID,
                    DefaultReturnReasonID = hold.DefaultReturnReasonID,
                    DefaultTaxChangeReasonID = hold.DefaultTaxChangeReasonID,
                    BatchID = hold.BatchID,
                    ReasonComment = hold.ReasonComment,
                    DefaultDiscountReasonComment = hold.DefaultDiscountReasonComment,
                    DefaultReturnReasonComment = hold.DefaultReturnReasonComment,
                    DefaultTaxChangeReasonComment = hold.DefaultTaxChangeReasonComment,
                    ReceiptNumber = hold.ReceiptNumber,
                    TaxLocationID = hold.TaxLocationID,
                    FiscalYear = hold.FiscalYear,
                    CustomerId = hold.CustomerId,
                    SalesRepID = hold.SalesRepID,
                    StoreId = hold.StoreId,
                    RegisterId = hold.RegisterId
                },
                Entries = hold.Entries.OrderBy(e => e.Id).Select(MapEntryToDto).ToList(),
                CustomerLastName = null,
                UserName = null,
                StoreName = null,
                RegisterDescription = null
            };
        }


        /// <summary>
        /// Returns the Guid from the "id" query parameter when it parses; otherwise it reads the
        /// body as an EntityDto&lt;Guid&gt;. A Guid.Empty body id counts as absent. Example:
        /// "?id=abc" fails to parse, so the body is read instead. Reading the body consumes the
        /// request stream.
        /// </summary>
        private async Task<Guid?> GetGuidFromRequestAsync(HttpListenerRequest request)
        {
            var query = GetQueryParameter(request, "id");
            if (!string.IsNullOrWhiteSpace(query) && Guid.TryParse(query, out var parsed))
            {
                return parsed;
            }

            var body = await ReadRequestAsync<EntityDto<Guid>>(request).ConfigureAwait(false);
            if (body != null && body.Id != Guid.Empty)
            {
                return body.Id;
            }

            return null;
        }

        /// <summary>
        /// Decodes the body using the request's encoding, or UTF-8 when none is given, and
        /// deserializes it with the shared options. A missing stream or a blank body returns
        /// default (null for the DTO types used here), and malformed JSON makes JsonSerializer
        /// throw. Disposing the StreamReader also disposes the input stream, so each request body
        /// can be read only once.
        /// </summary>
        private async Task<T> ReadRequestAsync<T>(HttpListenerRequest request)
        {
            if (request?.InputStream == null)
            {
                return default;
            }

            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
            {
                var body = await reader.ReadToEndAsync().ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body))
                {
                    return default;
                }

                return JsonSerializer.Deserialize<T>(body, _serializerOptions);
            }
        }

        /// <summary>
        /// Parses the URL query with HttpUtility.ParseQueryString, which URL-decodes values, and
        /// returns null when there is no query. A key repeated in the query comes back as its
        /// values joined by commas, so "?id=a&amp;id=b" gives "a,b", which then fails Guid parsing.
        /// </summary>
        private static string GetQueryParameter(HttpListenerRequest request, string key)
        {
            var query = request.Url?.Query;
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }

            var parsed = HttpUtility.ParseQueryString(query);
            // Falls back to the lowercased key when the exact key has no value.
            return parsed[key] ?? parsed[key?.ToLowerInvariant() ?? string.Empty];
        }

        /// <summary>
        /// Sets headers that allow any origin, the methods GET, POST, PUT, DELETE and OPTIONS, and
        /// the Content-Type and Authorization request headers.
        /// </summary>
        private static void SetCorsHeaders(HttpListenerResponse response)
        {
            response.Headers["Access-Control-Allow-Origin"] = "*";
            response.Headers["Access-Control-Allow-Methods"] = "GET,POST,PUT,DELETE,OPTIONS";
            response.Headers["Access-Control-Allow-Headers"] = "Content-Type,Authorization";
        }

        /// <summary>
        /// Turns null, empty and whitespace-only strings into null and trims everything else.
        /// Example: "  12 " becomes "12" and "   " becomes null.
        /// </summary>
        private static string TrimNullable(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
