/*
 * Routes HTTP requests for sales invoices, stored scale records and live workstation connections
 * to repository and workstation-manager calls, then writes JSON, problem or status-only responses.
 * Each handler tests the path segments from index 2 onward together with the HTTP method, in a
 * fixed order, and falls back to a 404 "Endpoint not found" when no branch matches. One static
 * WorkstationManager is shared by every handler, so creating, updating or deleting a scale also
 * starts, restarts or stops its live connection. Simple PLU batches for DalbebexM525 scales skip
 * the manager and go through a DalbebexScaleWrapper bridge, using one of three payload formats
 * chosen from freshly loaded settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using WelvoLia.Api;
using log4net;
using Radin6700.LegacyRadinHelperClasses;
using AlreLix.Models;
using AlreLix.Services.ApiHelpers.Dtos;
using AlreLix.Services.Dalbebex;

namespace AlreLix.Services.ApiHelpers
{
    /// <summary>
    /// Holds only static members: three public handlers and private helpers for logging and for
    /// building Dalbebex payloads.
    /// </summary>
    public class ScaleApiHelper
    {
        /// <summary>
        /// Prefixed to every message written through LogWarning and LogInfo, so these entries can
        /// be picked out of a shared log.
        /// </summary>
        private const string LogTag = "ScaleApiHelper";
        /// <summary>
        /// A single log4net logger for the class, named after its type and shared by all static
        /// methods.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(typeof(ScaleApiHelper));
        /// <summary>
        /// Created once per process and shared by all requests. Its connection state is what the
        /// "active" and IsConnected-style flags in responses report, as opposed to the stored
        /// IsActive flag.
        /// </summary>
        private static readonly WorkstationManager _workstations = new();

        /// <summary>
        /// Exposes the same shared manager instance to other code in the assembly, so they see the
        /// live connections these handlers start and stop.
        /// </summary>
        internal static WorkstationManager Workstations => _workstations;

        /// <summary>
        /// Handles invoice routes. Branch order matters: summary, then invoices/clear for any
        /// method, then every GET under invoices, then mark-synced. A request that matches none of
        /// them gets a 404.
        /// </summary>
        public static async Task HandleSalesAsync(
            HttpListenerContext context,
            HttpListenerResponse response,
            string[] segments,
            CancellationToken cancellationToken)
        {
            // Any path of three or more segments whose third is "summary" matches, so trailing
            // segments are ignored; for example, GET .../summary/extra still returns the summary.
            if (segments.Length >= 3 && string.Equals(segments[2], "summary", StringComparison.OrdinalIgnoreCase) && string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                var summary = await InvoiceRepository.GetSalesSummaryAsync().ConfigureAwait(false);
                await ApiServerHelper.WriteJsonAsync(response, summary, HttpStatusCode.OK)
                    .ConfigureAwait(false);
                return;
            }

            // Checked before the general GET branch and for every method. A GET on invoices/clear
            // therefore gets 405 here instead of being handled as a list request.
            if (segments.Length == 4 && string.Equals(segments[2], "invoices", StringComparison.OrdinalIgnoreCase) && string.Equals(segments[3], "clear", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    await ApiServerHelper.RespondMethodNotAllowedAsync(context).ConfigureAwait(false);
                    return;
                }

                // The repository returns how many invoice rows and item rows it removed, and both
                // counts are echoed back as invoiceCount and itemCount.
                var (invoiceCount, itemCount) = await InvoiceRepository.ClearAllInvoicesAsync().ConfigureAwait(false);
                await ApiServerHelper.WriteJsonAsync(
                    response,
                    new { invoiceCount, itemCount },
                    HttpStatusCode.OK).ConfigureAwait(false);
                return;
            }

            // Every GET whose third segment is "invoices" ends inside this block. Sub-routes are
            // tried in order, and anything unmatched, including GET invoices/mark-synced, falls
            // through to the recent-invoice listing at the end.
            if (segments.Length >= 3 && string.Equals(segments[2], "invoices", StringComparison.OrdinalIgnoreCase) && string.Equals(context.Request.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                if (segments.Length == 4 && string.Equals(segments[3], "unsynced", StringComparison.OrdinalIgnoreCase))
                {
                    // The unsynced listing uses a fixed cap of 100 and takes no query parameters.
                    var invoices = await InvoiceRepository.GetUnsyncedInvoicesWithDetailsAsync(100)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteJsonAsync(response, invoices, HttpStatusCode.OK)
                        .ConfigureAwait(false);
                    return;
                }

                // Needs exactly five segments with a numeric fourth segment. A non-numeric id such
                // as invoices/abc/details fails the parse and falls through to the listing.
                if (segments.Length == 5 && int.TryParse(segments[3], out var invoiceId) && string.Equals(segments[4], "details", StringComparison.OrdinalIgnoreCase))
                {
                    var details = await InvoiceRepository.GetInvoiceDetailsAsync(invoiceId).ConfigureAwait(false);
                    await ApiServerHelper.WriteJsonAsync(response, details, HttpStatusCode.OK)
                        .ConfigureAwait(false);
                    return;
                }

                if (segments.Length == 4 && string.Equals(segments[3], "by-serial", StringComparison.OrdinalIgnoreCase))
                {
                    var scaleIdText = context.Request.QueryString["scaleId"];
                    var serialNoText = context.Request.QueryString["serialNo"];
                    // A missing parameter comes back as null and fails TryParse, so both an absent
                    // and a malformed value produce the same 400.
                    if (!int.TryParse(scaleIdText, out var scaleId) || !int.TryParse(serialNoText, out var serialNo))
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "scaleId and serialNo query parameters are required.")
                            .ConfigureAwait(false);
                        return;
                    }

                    var invoice = await InvoiceRepository.GetInvoiceBySerialAsync(scaleId, serialNo).ConfigureAwait(false);
                    // A lookup with no match gives null, which becomes a 404 with a problem body
                    // rather than an empty 200.
                    if (invoice is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.NotFound, "Invoice not found.")
                            .ConfigureAwait(false);
                        return;
                    }

                    await ApiServerHelper.WriteJsonAsync(response, invoice, HttpStatusCode.OK)
                        .ConfigureAwait(false);
                    return;
                }

                // Stays null, meaning no scale filter, when scaleId is absent or not an integer. A
                // bad value is ignored silently instead of being rejected.
                int? scaleIdFilter = null;
                var scaleParam = context.Request.QueryString["scaleId"];
                if (!string.IsNullOrEmpty(scaleParam) && int.TryParse(scaleParam, out var scaleIdVal))
                {
                    scaleIdFilter = scaleIdVal;
                }

                var limitParam = context.Request.QueryString["limit"];
                // Defaults to 100 and accepts only values from 1 to 500. For example, limit=250 is
                // used as given, while limit=0, limit=900 or limit=abc all leave it at 100.
                int limit = 100;
                if (!string.IsNullOrEmpty(limitParam) && int.TryParse(limitParam, out var limitVal) && limitVal > 0 && limitVal <= 500)
                {
                    limit = limitVal;
                }

                var startDate = ApiServerHelper.ParseDate(context.Request.QueryString["startDate"]);
                var endDate = ApiServerHelper.ParseDate(context.Request.QueryString["endDate"]);

                // All four filters are passed through together; any of scaleIdFilter, startDate
                // and endDate may be null here.
                var invoices2 = await InvoiceRepository.GetRecentInvoicesAsync(scaleIdFilter, startDate, endDate, limit)
                    .ConfigureAwait(false);

                await ApiServerHelper.WriteJsonAsync(response, invoices2, HttpStatusCode.OK)
                    .ConfigureAwait(false);
                return;
            }

            // Reached only by non-GET methods, because a GET on this path was already taken by the
            // listing branch above. Any method other than POST gets 405.
            if (segments.Length == 4 && string.Equals(segments[2], "invoices", StringComparison.OrdinalIgnoreCase) && string.Equals(segments[3], "mark-synced", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    await ApiServerHelper.RespondMethodNotAllowedAsync(context).ConfigureAwait(false);
                    return;
                }

                var request = await ApiServerHelper.DeserializeAsync<InvoiceSyncUpdateRequest>(context.Request)
                    .ConfigureAwait(false);
                // Null-conditional operators make invoiceIds null when the body is missing or has
                // no list. Non-positive ids are dropped and duplicates removed; for example, [3,
                // 0, 3, -1, 7] becomes [3, 7].
                var invoiceIds = request?.InvoiceIds
                    ?.Where(id => id > 0)
                    .Distinct()
                    .ToArray();

                // Covers a missing list, an empty list and a list whose entries were all filtered
                // out, such as [0, -2].
                if (invoiceIds is null || invoiceIds.Length == 0)
                {
                    await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "invoiceIds is required.")
                        .ConfigureAwait(false);
                    return;
                }

                // The returned updated value comes from the repository and may be smaller than the
                // number of ids sent.
                var updated = await InvoiceRepository.MarkInvoicesAsSyncedAsync(invoiceIds).ConfigureAwait(false);
                await ApiServerHelper.WriteJsonAsync(response, new { updated }, HttpStatusCode.OK)
                    .ConfigureAwait(false);
                return;
            }

            // Reached for any sales path or method combination not matched above.
            await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.NotFound, "Endpoint not found.").ConfigureAwait(false);
        }

        /// <summary>
        /// Handles CRUD for stored scale records, keeping each scale's live workstation connection
        /// in step with its stored IsActive flag. Collection routes are matched first, then routes
        /// with a numeric scale id as the third segment.
        /// </summary>
        public static async Task HandleScalesAsync(
            HttpListenerContext context,
            HttpListenerResponse response,
            string[] segments,
            CancellationToken cancellationToken)
        {
            var method = context.Request.HttpMethod;

            // A bare collection GET returns every stored scale, each with its live connection
            // state queried separately from the manager.
            if (segments.Length == 2 && string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                var scales = await ScaleRepository.GetScalesAsync().ConfigureAwait(false);
                // Pre-sized to the repository count because exactly one response is added per
                // stored scale.
                var response2 = new List<ScaleResponse>(scales.Count);
                foreach (var scale in scales)
                {
                    response2.Add(new ScaleResponse(
                        scale.ScaleId,
                        scale.Name,
                        scale.IpAddress,
                        scale.Port,
                        scale.Model,
                        scale.IsActive,
                        _workstations.IsActive(scale.ScaleId)));
                }

                await ApiServerHelper.WriteJsonAsync(response, response2, HttpStatusCode.OK)
                    .ConfigureAwait(false);
                return;
            }

            // "active" means both the stored IsActive flag and a live manager connection. A scale
            // marked active in storage whose connection is down is left out.
            if (segments.Length == 3 && string.Equals(segments[2], "active", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                var scales = await ScaleRepository.GetScalesAsync().ConfigureAwait(false);
                var active = new List<ScaleResponse>();
                foreach (var scale in scales)
                {
                    if (scale.IsActive && _workstations.IsActive(scale.ScaleId))
                    {
                        // The last argument is a literal true because the if condition has already
                        // confirmed that the manager reports this scale as active.
                        active.Add(new ScaleResponse(
                            scale.ScaleId,
                            scale.Name,
                            scale.IpAddress,
                            scale.Port,
                            scale.Model,
                            scale.IsActive,
                            true));
                    }
                }

                await ApiServerHelper.WriteJsonAsync(response, active, HttpStatusCode.OK)
                    .ConfigureAwait(false);
                return;
            }

            // Creation runs these checks in order: null body, validation, duplicate scaleId. The
            // record is stored only after all three pass.
            if (segments.Length == 2 && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
            {
                var request = await ApiServerHelper.DeserializeAsync<ScaleRequest>(context.Request)
                    .ConfigureAwait(false);
                if (request is null)
                {
                    await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                        .ConfigureAwait(false);
                    return;
                }

                if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                {
                    await ApiServerHelper.WriteJsonAsync(
                            response,
                            new { errors = validationErrors },
                            HttpStatusCode.BadRequest)
                        .ConfigureAwait(false);
                    return;
                }

                // The client supplies the scaleId, so an existing id gives 409 instead of being
                // overwritten.
                if (await ScaleRepository.ScaleIdExistsAsync(request.ScaleId).ConfigureAwait(false))
                {
                    await ApiServerHelper.WriteJsonAsync(
                            response,
                            new { error = $"Scale with scaleId {request.ScaleId} already exists." },
                            HttpStatusCode.Conflict)
                        .ConfigureAwait(false);
                    return;
                }

                // The request's IsEnabled becomes the stored IsActive flag.
                var scale = new ScaleEntity
                {
                    ScaleId = request.ScaleId,
                    Name = request.Name,
                    IpAddress = request.IpAddress,
                    Port = request.Port,
                    Model = request.Model,
                    IsActive = request.IsEnabled
                };

                // The record is persisted before any connection attempt, so a failed connection
                // below does not undo the creation.
                await ScaleRepository.CreateScaleAsync(scale).ConfigureAwait(false);

                // Connection errors are logged and swallowed. The response is still 201, and its
                // live-state flag shows whether the connection came up.
                try
                {
                    if (scale.IsActive)
                    {
                        await _workstations.GetOrCreateAsync(scale.ScaleId, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    LogWarning($"Failed to connect to scale {scale.ScaleId} after creation: {ex.Message}", ex);
                }

                await ApiServerHelper.WriteJsonAsync(
                        response,
                        new ScaleResponse(
                            scale.ScaleId,
                            scale.Name,
                            scale.IpAddress,
                            scale.Port,
                            scale.Model,
                            scale.IsActive,
                            _workstations.IsActive(scale.ScaleId)),
                        HttpStatusCode.Created)
                    .ConfigureAwait(false);
                return;
            }

            // Any third segment that parses as an integer lands here, and extra trailing segments
            // are ignored; for example, GET scales/5/extra acts like GET scales/5. A non-numeric
            // segment, such as a POST to scales/active, falls to the 404.
            if (segments.Length >= 3 && int.TryParse(segments[2], out var scaleIdValue))
            {
                if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    var scale = await ScaleRepository.GetScaleByScaleIdAsync(scaleIdValue).ConfigureAwait(false);
                    if (scale is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.NotFound, "Scale not found.")
                            .ConfigureAwait(false);
                        return;
                    }

                    await ApiServerHelper.WriteJsonAsync(
                            response,
                            new ScaleResponse(
                                scale.ScaleId,
                                scale.Name,
                                scale.IpAddress,
                                scale.Port,
                                scale.Model,
                                scale.IsActive,
                                _workstations.IsActive(scale.ScaleId)),
                            HttpStatusCode.OK)
                        .ConfigureAwait(false);
                    return;
                }

                // PUT checks run in this order: null body, validation, URL/payload id match, then
                // existence. Only after all four pass is anything changed.
                if (string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<ScaleRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    // The scale id cannot be changed through PUT; for example, PUT scales/5 with
                    // ScaleId 6 in the body is rejected.
                    if (request.ScaleId != scaleIdValue)
                    {
                        await ApiServerHelper.WriteProblemAsync(
                                response,
                                HttpStatusCode.BadRequest,
                                "ScaleId mismatch between URL and payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    var scale = await ScaleRepository.GetScaleByScaleIdAsync(scaleIdValue).ConfigureAwait(false);
                    if (scale is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.NotFound, "Scale not found.")
                            .ConfigureAwait(false);
                        return;
                    }

                    // Only these five fields are copied onto the loaded entity, and its ScaleId
                    // stays as stored.
                    scale.Name = request.Name;
                    scale.IpAddress = request.IpAddress;
                    scale.Port = request.Port;
                    scale.Model = request.Model;
                    scale.IsActive = request.IsEnabled;

                    await ScaleRepository.UpdateScaleAsync(scale).ConfigureAwait(false);

                    // An active scale gets its connection restarted so new address or port values
                    // take effect; an inactive one is stopped. Failures are logged only, and the
                    // stored update still stands.
                    try
                    {
                        if (scale.IsActive)
                        {
                            await _workstations.RestartAsync(scaleIdValue, cancellationToken).ConfigureAwait(false);
                        }
                        else
                        {
                            await _workstations.StopAsync(scaleIdValue, cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWarning($"Failed to restart workstation for scale {scaleIdValue}: {ex.Message}", ex);
                    }

                    await ApiServerHelper.WriteJsonAsync(
                            response,
                            new ScaleResponse(
                                scale.ScaleId,
                                scale.Name,
                                scale.IpAddress,
                                scale.Port,
                                scale.Model,
                                scale.IsActive,
                                _workstations.IsActive(scale.ScaleId)),
                            HttpStatusCode.OK)
                        .ConfigureAwait(false);
                    return;
                }

                // DELETE stops the live connection before removing the record. StopAsync is not
                // wrapped in try/catch here, so an exception from it leaves the record in place.
                if (string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    var scale = await ScaleRepository.GetScaleByScaleIdAsync(scaleIdValue).ConfigureAwait(false);
                    if (scale is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.NotFound, "Scale not found.")
                            .ConfigureAwait(false);
                        return;
                    }

                    await _workstations.StopAsync(scaleIdValue, cancellationToken).ConfigureAwait(false);
                    await ScaleRepository.DeleteScaleAsync(scale).ConfigureAwait(false);
                    // Sets 204 without writing a body.
                    response.StatusCode = (int)HttpStatusCode.NoContent;
                    return;
                }
            }

            // Also covers numeric-id routes with methods other than GET, PUT and DELETE.
            await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.NotFound, "Endpoint not found.")
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Routes live workstation commands by scale id, mostly POSTs whose fourth (and sometimes
        /// fifth) segment names the command. Most branches deserialize a typed body, return 400 for
        /// a null body and, where validation applies, 400 with the errors dictionary, then write
        /// the manager's status and error through WriteCommandResponseAsync.
        /// </summary>
        public static async Task HandleWorkstationsAsync(
            HttpListenerContext context,
            HttpListenerResponse response,
            string[] segments,
            CancellationToken cancellationToken)
        {
            var method = context.Request.HttpMethod;

            // Active ids come from the manager's live connections, not from the repository.
            if (segments.Length == 3 && string.Equals(segments[2], "active", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                var activeIds = await _workstations.GetActiveScaleIdsAsync(cancellationToken).ConfigureAwait(false);
                await ApiServerHelper.WriteJsonAsync(response, activeIds, HttpStatusCode.OK)
                    .ConfigureAwait(false);
                return;
            }

            // The numeric id is handed to the manager as is. Only the plu/all-simple, stop-reading
            // and start-reading branches look the scale up in the repository.
            if (segments.Length >= 3  && int.TryParse(segments[2], out var scaleId))
            {
                if(segments.Length == 4 && string.Equals(segments[3],"invoke",StringComparison.OrdinalIgnoreCase) && string.Equals(method,"POST",StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationInvocationRequest>(context.Request).ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    // Any exception from the invocation becomes a 400 whose body carries only the
                    // exception message.
                    try
                    {
                        var result = await _workstations.InvokeAsync(scaleId,request,cancellationToken).ConfigureAwait(false);
                        await ApiServerHelper.WriteJsonAsync(response, result,HttpStatusCode.OK).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        await ApiServerHelper.WriteJsonAsync(response, new { error = ex.Message }, HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                    }

                    return;
                }

                // Sends 202 with no body, and does not report whether a connection actually
                // existed.
                if (segments.Length == 4 && string.Equals(segments[3], "stop", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    await _workstations.StopAsync(scaleId, cancellationToken).ConfigureAwait(false);
                    response.StatusCode = (int)HttpStatusCode.Accepted;
                    return;
                }

                if (segments.Length == 4 && string.Equals(segments[3], "reset-invoice-number", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var (status, error) = await _workstations.ResetInvoiceNumberAsync(scaleId, cancellationToken).ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                if (segments.Length == 4 && string.Equals(segments[3], "date-time", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationDateTimeRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    var (status, error) = await _workstations.SendDateTimeAsync(scaleId, request.DateTime, cancellationToken)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                // Matches the five-segment memory-map/enable route; the four-segment memory-map
                // branch below cannot catch it because its length test differs.
                if (segments.Length == 5 && string.Equals(segments[3], "memory-map", StringComparison.OrdinalIgnoreCase) && string.Equals(segments[4], "enable", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationEnableMemoryMapRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    var (status, error) = await _workstations.SendEnableMemoryMapAsync(
                            scaleId,
                            request.Enable,
                            cancellationToken)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                if (segments.Length == 4 && string.Equals(segments[3], "memory-map", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationMemoryMapRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    var (status, error) = await _workstations.SendMemoryMapAsync(scaleId, request.Memories, cancellationToken)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                // All five display options from the validated request are passed through to the
                // manager unchanged.
                if (segments.Length == 4 && string.Equals(segments[3], "message", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationMessageRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    var (status, error) = await _workstations.SendMessageAsync(
                            scaleId,
                            request.Message,
                            request.Title,
                            request.Duration,
                            request.CloseByKey,
                            request.Beep,
                            cancellationToken)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                // Ping uses its own writer so the workstation number and active user name and role
                // reach the client along with the result and error.
                if (segments.Length == 4 && string.Equals(segments[3], "ping", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var pingResult = await _workstations.SendPingAsync(scaleId, cancellationToken).ConfigureAwait(false);
                    await ApiServerHelper.WritePingResponseAsync(
                            response,
                            pingResult.Result,
                            pingResult.WorkstationNumber,
                            pingResult.ActiveUserName,
                            pingResult.ActiveUserRole,
                            pingResult.Error)
                        .ConfigureAwait(false);
                    return;
                }

                // Five-segment plu routes come before the four-segment single-PLU route; segment
                // length keeps them from overlapping.
                if (segments.Length == 5 && string.Equals(segments[3], "plu", StringComparison.OrdinalIgnoreCase) && string.Equals(segments[4], "all", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationPluAllRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    var (status, error) = await _workstations.SendPluAllAsync(scaleId, request.Plus, cancellationToken)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                // Unlike most commands, this path logs receipt, invalid payloads, validation
                // errors and the final result, because it can take one of two delivery routes.
                if (segments.Length == 5 && string.Equals(segments[3], "plu", StringComparison.OrdinalIgnoreCase) && string.Equals(segments[4], "all-simple", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    LogInfo($"Received workstation command: scaleId={scaleId}, command=plu/all-simple");
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationPluAllSimpleRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        LogWarning($"Invalid payload for command plu/all-simple. scaleId={scaleId}", null);
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        LogWarning(
                            $"Validation failed for command plu/all-simple. scaleId={scaleId}, errors={FormatValidationErrors(validationErrors)}",
                            null);
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    // The stored model decides the route. If no scale record exists, the lookup
                    // gives null and the request goes to the workstation manager instead.
                    var scaleForSend = await ScaleRepository.GetScaleByScaleIdAsync(scaleId).ConfigureAwait(false);
                    if (scaleForSend is not null && scaleForSend.Model == ScaleModel.DalbebexM525)
                    {
                        // Runs synchronously inside the async handler, blocking the request until
                        // the Dalbebex send completes or throws internally.
                        var dalbebexResult = SendSimplePluBatchToDalbebex(scaleForSend, request.Plus);
                        // A Dalbebex failure returns 400 with the send result's message as the
                        // problem detail.
                        if (!dalbebexResult.Success)
                        {
                            LogWarning(
                                $"Dalbebex send failed for command plu/all-simple. scaleId={scaleId}, message={dalbebexResult.Message}",
                                null);
                            await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, dalbebexResult.Message)
                                .ConfigureAwait(false);
                            return;
                        }

                        LogInfo(
                            $"Dalbebex send completed for command plu/all-simple. scaleId={scaleId}, mode={dalbebexResult.Mode}, message={dalbebexResult.Message}");
                        // A successful Dalbebex send replies with its own shape (message, mode,
                        // scaleId) rather than the usual command response.
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new
                                {
                                    message = dalbebexResult.Message,
                                    mode = dalbebexResult.Mode,
                                    scaleId = scaleId
                                },
                                HttpStatusCode.OK)
                            .ConfigureAwait(false);
                        return;
                    }

                    // Non-Dalbebex or unknown scales use the manager's simple PLU command, and the
                    // result is logged before it is written.
                    var (status, error) = await _workstations.SendPluAllSimpleAsync(
                            scaleId,
                            request.Plus,
                            cancellationToken)
                        .ConfigureAwait(false);
                    LogCommandResult(scaleId, "plu/all-simple", status, error);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                if (segments.Length == 4 && string.Equals(segments[3], "plu", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationPluRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    // Only the single Plu object from the request is forwarded.
                    var (status, error) = await _workstations.SendPluSingleAsync(scaleId, request.Plu, cancellationToken)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                if (segments.Length == 4 && string.Equals(segments[3], "printer-setting", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationPrinterSettingRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    var (status, error) = await _workstations.SendPrinterSettingAsync(scaleId, request.Setting, cancellationToken)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                if (segments.Length == 4 && string.Equals(segments[3], "system-setting", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationSystemSettingRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    var (status, error) = await _workstations.SendSystemSettingAsync(scaleId, request.Setting, cancellationToken)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                if (segments.Length == 4 && string.Equals(segments[3], "users", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationUserListRequest>(context.Request)
                        .ConfigureAwait(false);
                    if (request is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid payload.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    var (status, error) = await _workstations.SendUserListAsync(scaleId, request.Users, cancellationToken)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                // stop-reading needs a stored scale. A DalbebexM525 scale gets an Accept reply
                // with no command sent. Other models are allowed only when IsRadinReadingModel
                // returns true (Default or RadinMk2); any other model gets 400.
                if (segments.Length == 4 && string.Equals(segments[3], "stop-reading", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    LogInfo($"Received workstation command: scaleId={scaleId}, command=stop-reading");
                    var scale = await ScaleRepository.GetScaleByScaleIdAsync(scaleId).ConfigureAwait(false);
                    if (scale is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.NotFound, "Scale not found.")
                            .ConfigureAwait(false);
                        return;
                    }

                    // The Accept reply lets clients issue the same reading commands regardless of
                    // model, while the Dalbebex connection is left untouched.
                    if (scale.Model == ScaleModel.DalbebexM525)
                    {
                        LogInfo($"Ignoring stop-reading for Dalbebex scale {scaleId}. Connection remains active.");
                        await ApiServerHelper.WriteCommandResponseAsync(response, CommandResult.Accept, null)
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!IsRadinReadingModel(scale.Model))
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, $"Scale model '{scale.Model}' does not support stop-reading command.")
                            .ConfigureAwait(false);
                        return;
                    }

                    var (status, error) = await _workstations.StopReadingInvoiceAsync(scaleId, cancellationToken)
                        .ConfigureAwait(false);
                    LogCommandResult(scaleId, "stop-reading", status, error);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                // Mirrors stop-reading: it uses the same model gate and the same Dalbebex
                // short-circuit, then calls the start command.
                if (segments.Length == 4 && string.Equals(segments[3], "start-reading", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    LogInfo($"Received workstation command: scaleId={scaleId}, command=start-reading");
                    var scale = await ScaleRepository.GetScaleByScaleIdAsync(scaleId).ConfigureAwait(false);
                    if (scale is null)
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.NotFound, "Scale not found.")
                            .ConfigureAwait(false);
                        return;
                    }

                    if (scale.Model == ScaleModel.DalbebexM525)
                    {
                        LogInfo($"Ignoring start-reading for Dalbebex scale {scaleId}. Connection remains active.");
                        await ApiServerHelper.WriteCommandResponseAsync(response, CommandResult.Accept, null)
                            .ConfigureAwait(false);
                        return;
                    }

                    if (!IsRadinReadingModel(scale.Model))
                    {
                        await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.BadRequest, $"Scale model '{scale.Model}' does not support start-reading command.")
                            .ConfigureAwait(false);
                        return;
                    }

                    var (status, error) = await _workstations.StartReadingInvoiceAsync(scaleId, cancellationToken)
                        .ConfigureAwait(false);
                    LogCommandResult(scaleId, "start-reading", status, error);

                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }

                // A missing or null body is replaced with a default WorkstationStartRequest, so
                // start can be posted without a body. The defaults still go through validation.
                if (segments.Length == 4 && string.Equals(segments[3], "start", StringComparison.OrdinalIgnoreCase) && string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    var request = await ApiServerHelper.DeserializeAsync<WorkstationStartRequest>(context.Request)
                        .ConfigureAwait(false) ?? new WorkstationStartRequest();

                    if (!ApiServerHelper.TryValidate(request, out var validationErrors))
                    {
                        await ApiServerHelper.WriteJsonAsync(
                                response,
                                new { errors = validationErrors },
                                HttpStatusCode.BadRequest)
                            .ConfigureAwait(false);
                        return;
                    }

                    // Connection details come from the request, not from the stored scale record.
                    var (status, error) = await _workstations.StartAsync(
                            scaleId,
                            request.WorkstationIp,
                            request.Port,
                            request.RemoteScaleId,
                            request.KeyClassCode,
                            request.IsDirectConnection,
                            cancellationToken)
                        .ConfigureAwait(false);
                    await ApiServerHelper.WriteCommandResponseAsync(response, status, error)
                        .ConfigureAwait(false);
                    return;
                }
            }

            // Also reached by non-numeric ids and by unknown commands or methods on a numeric id.
            await ApiServerHelper.WriteProblemAsync(response, HttpStatusCode.NotFound, "Endpoint not found.")
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Passes the exception to log4net only when one is given, so its stack trace is recorded
        /// alongside the message.
        /// </summary>
        private static void LogWarning(string message, Exception? exception = null)
        {
            if (exception is null)
            {
                _log.Warn($"{LogTag}: {message}");
                return;
            }

            _log.Warn($"{LogTag}: {message}", exception);
        }

        private static void LogInfo(string message)
        {
            _log.Info($"{LogTag}: {message}");
        }

        /// <summary>
        /// Accept is logged at info level. Any other result is logged as a warning, with "(null)"
        /// written when no error text came back.
        /// </summary>
        private static void LogCommandResult(int scaleId, string commandName, CommandResult result, string? error)
        {
            if (result == CommandResult.Accept)
            {
                LogInfo($"Workstation command succeeded. scaleId={scaleId}, command={commandName}, result={result}");
                return;
            }

            LogWarning($"Workstation command failed. scaleId={scaleId}, command={commandName}, result={result}, error={error ?? "(null)"}");
        }

        /// <summary>
        /// Flattens validation errors into one log line. For example, {Plus: ["required", "too
        /// long"], Name: []} becomes "Plus: required | too long; Name: (empty)". A null or empty
        /// dictionary gives "(none)".
        /// </summary>
        private static string FormatValidationErrors(Dictionary<string, string[]> errors)
        {
            if (errors is null || errors.Count == 0)
            {
                return "(none)";
            }

            var parts = new List<string>(errors.Count);
            foreach (var kvp in errors)
            {
                // A null or zero-length message array is written as "(empty)" so every key still
                // appears in the output.
                var values = kvp.Value is { Length: > 0 } ? string.Join(" | ", kvp.Value) : "(empty)";
                parts.Add($"{kvp.Key}: {values}");
            }

            return string.Join("; ", parts);
        }

        /// <summary>
        /// Decides which models may receive start-reading and stop-reading; returns true only for
        /// Default and RadinMk2.
        /// </summary>
        private static bool IsRadinReadingModel(ScaleModel model)
        {
            return model == ScaleModel.Default || model == ScaleModel.RadinMk2;
        }

        /// <summary>
        /// Immutable outcome of a Dalbebex send. The private constructor means instances come only
        /// from Ok and Failure. Mode names the payload format used, or "unknown" when the send
        /// failed before a format was chosen.
        /// </summary>
        private sealed class DalbebexSendResult
        {
            public bool Success { get; }

            public string Message { get; }

            public string Mode { get; }

            private DalbebexSendResult(bool success, string message, string mode)
            {
                Success = success;
                Message = message;
                Mode = mode;
            }

            public static DalbebexSendResult Ok(string message, string mode)
            {
                return new DalbebexSendResult(true, message, mode);
            }

            /// <summary>
            /// Mode defaults to "unknown" for failures that happen before the payload format is
            /// known.
            /// </summary>
            public static DalbebexSendResult Failure(string message, string mode = "unknown")
            {
                return new DalbebexSendResult(false, message, mode);
            }
        }

        /// <summary>
        /// Sends a whole simple-PLU list to one Dalbebex scale and never throws. An empty list, a
        /// non-success raw result and any exception all return a Failure, with the exception path
        /// logged as a warning.
        /// </summary>
        private static DalbebexSendResult SendSimplePluBatchToDalbebex(
            ScaleEntity scale,
            IReadOnlyList<WorkstationSimplePlu> plus)
        {
            // Rejects a null or empty list before any settings load or network work, so plus[0]
            // below always exists.
            if (plus is null || plus.Count == 0)
            {
                return DalbebexSendResult.Failure("لیست کالا برای ارسال به Dalbebex خالی است.", "unknown");
            }

            try
            {
                // Settings are loaded fresh on every call, so a changed mode takes effect on the
                // next send without a restart.
                var settings = new SettingsService().LoadSettings();
                var useRegisterMode = settings.UseDalbebexRegister;
                // Register mode wins over legacy mode. With register on, the legacy flag is
                // ignored; with both off, the items2 format is used.
                var useLegacyMode = settings.IsOldDalbebex && !useRegisterMode;
                var firstItem = plus[0];
                LogInfo(
                    $"Preparing Dalbebex send. Scale={scale.ScaleId}, Ip={scale.IpAddress}, PluCount={plus.Count}, FirstPlu={firstItem.prod_id}/{firstItem.memory}/{firstItem.name}, RegisterMode={useRegisterMode}, LegacyMode={useLegacyMode}");

                // A single-element target array. The transmit port is derived from the scale id;
                // for example, scale 5 gets txPort 3005, while every scale receives on 3000. A
                // null stored IP becomes an empty string.
                var targets = new[]
                {
                    new DalbebexScaleWrapper.DalbebexScale
                    {
                        display = string.Empty,
                        group = scale.ScaleId,
                        IpAddress = scale.IpAddress ?? string.Empty,
                        logsPath = string.Empty,
                        masterAddress = 0,
                        model = "500RANGE",
                        rxPort = 3000,
                        section = string.Empty,
                        txPort = 3000 + scale.ScaleId
                    }
                };

                // The bridge is given this machine's first IPv4 address, or loopback if none can
                // be found.
                var bridge = new DalbebexScaleWrapper(GetLocalIpAddress());
                string message;
                string rawResult;
                string mode;
                bool success;
                // The inner try/finally disposes the bridge on every exit path, including
                // exceptions that the outer catch then turns into a Failure.
                try
                {
                    if (useRegisterMode)
                    {
                        var registers = BuildRegisters(plus);
                        LogInfo(
                            $"Sending Dalbebex payload in register mode. Scale={scale.ScaleId}, RegisterCount={registers.Length}");
                        rawResult = bridge.ItemRegisterSend(targets, registers, 0, 1, out message);
                        mode = "register";
                    }
                    else if (useLegacyMode)
                    {
                        var items = BuildLegacyItems(plus);
                        LogInfo(
                            $"Sending Dalbebex payload in legacy mode. Scale={scale.ScaleId}, ItemCount={items.Length}");
                        rawResult = bridge.ItemSend(targets, items, false, 0, out message);
                        mode = "legacy";
                    }
                    else
                    {
                        var items = BuildModernItems(plus);
                        LogInfo(
                            $"Sending Dalbebex payload in items2 mode. Scale={scale.ScaleId}, ItemCount={items.Length}");
                        rawResult = bridge.ItemSend2(targets, items, false, 0, out message);
                        mode = "items2";
                    }

                    // Only a raw result of "OK" or "Finished", compared case-insensitively, counts
                    // as success; any other text, including null, is a failure.
                    success = string.Equals(rawResult, "OK", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(rawResult, "Finished", StringComparison.OrdinalIgnoreCase);
                    // When the bridge reports no message, a fallback message containing the raw
                    // result is used, so the client always gets some text.
                    var responseMessage = string.IsNullOrWhiteSpace(message) ? $"نتیجه ارسال: {rawResult}" : message;
                    LogInfo(
                        $"Dalbebex send completed. Scale={scale.ScaleId}, Mode={mode}, RawResult='{rawResult}', Message='{responseMessage}', Success={success}");

                    return success
                        ? DalbebexSendResult.Ok(responseMessage, mode)
                        : DalbebexSendResult.Failure(responseMessage, mode);
                }
                finally
                {
                    ((IDisposable)bridge).Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including from settings loading or payload building, ends here.
                // The returned mode is "unknown" because Failure is called without one.
                LogWarning($"Dalbebex send failed for scale {scale.ScaleId}.", ex);
                return DalbebexSendResult.Failure($"خطا در ارسال کالا به Dalbebex: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the items2 payload. The PLU code falls back to the memory slot when prod_id is
        /// not positive; for example, prod_id 0 and memory 12 gives code 12. Prices are divided by
        /// 100, so 1250 becomes 12.5.
        /// </summary>
        private static DalbebexScaleWrapper.DalbebexItem2[] BuildModernItems(IReadOnlyList<WorkstationSimplePlu> plus)
        {
            var items = new DalbebexScaleWrapper.DalbebexItem2[plus.Count];
            for (var i = 0; i < plus.Count; i++)
            {
                var item = plus[i];
                var pluCode = item.prod_id > 0 ? item.prod_id : item.memory;
                var directKey = item.memory;
                var price = item.price / 100.0;
                var name = item.name ?? string.Empty;
                // The code field wins over the barcode field. The result's length then picks
                // codeFormat: 2 for a 13-character value, 0 otherwise.
                var barcode = ResolveBarcodeOrCode(item);
                var codeFormat = barcode.Length == 13 ? 2 : 0;
                // Weighed items get type 0 and section 1; all others get type 1 and section 0. The
                // same mapping is used in all three payload builders.
                var isWeighed = IsWeighedItem(item.unit);
                var itemType = isWeighed ? 0 : 1;
                var section = isWeighed ? 1 : 0;

                items[i] = new DalbebexScaleWrapper.DalbebexItem2(
                    'M',
                    pluCode,
                    directKey,
                    price,
                    name,
                    string.Empty,
                    itemType,
                    section,
                    0,
                    codeFormat,
                    0,
                    0,
                    new string('0', 10),
                    new string('0', 10),
                    0,
                    barcode,
                    0,
                    0,
                    0,
                    string.Empty);
                items[i].type = itemType;
                items[i].section = section;
                items[i].alterPrice = 0;
            }

            return items;
        }

        /// <summary>
        /// Builds the legacy payload with the same code fallback, price scaling and type/section
        /// mapping as the items2 builder, but without any barcode. The expiry date is fixed at ten
        /// zeros.
        /// </summary>
        private static DalbebexScaleWrapper.DalbebexItem[] BuildLegacyItems(IReadOnlyList<WorkstationSimplePlu> plus)
        {
            var items = new DalbebexScaleWrapper.DalbebexItem[plus.Count];
            for (var i = 0; i < plus.Count; i++)
            {
                var item = plus[i];
                var pluCode = item.prod_id > 0 ? item.prod_id : item.memory;
                var isWeighed = IsWeighedItem(item.unit);
                var itemType = isWeighed ? 0 : 1;
                var section = isWeighed ? 1 : 0;

                items[i].code = pluCode;
                items[i].directKey = item.memory;
                items[i].price = item.price / 100.0;
                items[i].itemName = item.name ?? string.Empty;
                items[i].type = itemType;
                items[i].section = section;
                items[i].expiryDate = "0000000000";
                items[i].textG = string.Empty;
                items[i].alterPrice = 0;
            }

            return items;
        }

        /// <summary>
        /// Builds one fixed-width text register per PLU. For example, prod_id 42, memory 7, price
        /// 1500 and a weighed item start with "AGM000042" + "007" + "0001500", then the padded
        /// name, 20 spaces, type "0" and section "0001".
        /// </summary>
        private static DalbebexScaleWrapper.DalbebexRegister[] BuildRegisters(IReadOnlyList<WorkstationSimplePlu> plus)
        {
            var registers = new DalbebexScaleWrapper.DalbebexRegister[plus.Count];
            for (var i = 0; i < plus.Count; i++)
            {
                var item = plus[i];
                var pluCode = item.prod_id > 0 ? item.prod_id : item.memory;
                var isWeighed = IsWeighedItem(item.unit);
                var itemType = isWeighed ? 0 : 1;
                var section = isWeighed ? 1 : 0;
                // Unlike the item builders, the register keeps the raw price without dividing by
                // 100, zero-padded to seven digits.
                var normalPrice = item.price;
                // The memory slot is zero-padded to three digits, so 7 becomes "007"; values above
                // 999 produce more digits and shift every later field.
                var directKey = item.memory.ToString("000", CultureInfo.InvariantCulture);
                // Padding with 20 spaces and then taking 20 characters gives a fixed-width name:
                // short names are space-filled and long names cut off. Arabic yeh is then replaced
                // with Persian yeh.
                var name = ((item.name ?? string.Empty) + "                    ").Substring(0, 20).Replace("ي", "ی");
                const string description = "                    ";
                // The code or barcode is padded or cut to exactly 13 characters, the same way as
                // the name.
                var barcode = (ResolveBarcodeOrCode(item) + "             ").Substring(0, 13);

                // Numeric fields are zero-padded to fixed widths, but a pluCode above 999999 or a
                // price above 9999999 prints extra digits and lengthens the register. The constant
                // 1 arguments fill the "{7:00}" and "{9}" slots as "01" and "1".
                registers[i].register = string.Format(
                    "AGM{0:000000}{1}{2:0000000}{3}{4}{5}{6:0000}00{7:00}00000000000000000000000000{8}00000{9}000000000000000",
                    pluCode,
                    directKey,
                    normalPrice,
                    name,
                    description,
                    itemType,
                    section,
                    1,
                    barcode,
                    1);
            }

            return registers;
        }

        /// <summary>
        /// Maps the unit byte: 0x51 is not weighed, 0x00 and 0x57 are weighed, and every other
        /// value is not weighed.
        /// </summary>
        private static bool IsWeighedItem(byte unit)
        {
            return unit switch
            {
                0x51 => false,
                0x00 => true,
                _ => unit == 0x57
            };
        }

        /// <summary>
        /// A code that is null, empty or only whitespace is skipped in favour of the barcode. For
        /// example, code "  " with barcode "123" returns "123", and when both are missing the
        /// result is an empty string.
        /// </summary>
        private static string ResolveBarcodeOrCode(WorkstationSimplePlu item)
        {
            if (!string.IsNullOrWhiteSpace(item.code))
            {
                return item.code;
            }

            return item.barcode ?? string.Empty;
        }

        /// <summary>
        /// Returns the first IPv4 address that DNS lists for this host. Any resolution exception,
        /// or a host with only IPv6 addresses, gives the loopback address.
        /// </summary>
        private static string GetLocalIpAddress()
        {
            try
            {
                var hostName = Dns.GetHostName();
                var hostEntry = Dns.GetHostEntry(hostName);
                foreach (var ip in hostEntry.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch
            {
            }

            return "127.0.0.1";
        }
    }
}
