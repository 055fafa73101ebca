/*
 * Runs an HTTP listener that upgrades authorized requests to WebSocket connections, serves one
 * active client at a time, and answers JSON commands that arrive as text messages with JSON
 * replies. StartAsync opens the listener and starts ListenAsync, which checks the bearer key and
 * passes each upgrade to AcceptClientAsync. HandleClientAsync then reads whole messages and hands
 * them to ProcessMessageAsync, which dispatches on the action field to the report, printer, POS,
 * scale and Tiam services. Every reply goes through SendOrQueueAsync under one send lock. Replies
 * that cannot be delivered wait in a shared queue and are flushed oldest first, either before the
 * next send or when a client connects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using log4net;
using AlreLix.Models;
using AlreLix.Models.Scales;
using AlreLix.Models.Tiam;
using AlreLix.Reports;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    /// <summary>
    /// Keeps all connection state in instance fields, so the one-active-client rule applies to each
    /// instance separately.
    /// </summary>
    public class WebSocketServer : IWebSocketServer
    {
        /// <summary>
        /// StartAsync replaces this, and StopListenerInternal swaps it to null, so a listener that
        /// has been stopped is not stopped a second time.
        /// </summary>
        private HttpListener _listener;
        /// <summary>
        /// Holds the task that runs ListenAsync for the listener created in StartAsync.
        /// </summary>
        private Task _listenerTask;

        private readonly IReportService _reportService;
        private readonly IPrinterService _printerService;
        private readonly ITiamService _tiamService;
        private readonly IPosService _posService;
        private readonly IScaleService _scaleService;

        // Single active client
        private WebSocket _client;
        /// <summary>
        /// Holds serialized JSON replies that could not be sent. FlushQueueUnsafeAsync drains it in
        /// FIFO order and removes an entry only after its send succeeds.
        /// </summary>
        private readonly ConcurrentQueue<string> _queue = new();
        /// <summary>
        /// Lets only one holder in at a time, so sends and queue flushes never overlap on a socket
        /// and queued messages keep their order relative to new ones.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// Linked source for the current connection. AcceptClientAsync swaps in a new one and
        /// cancels the old one; HandleClientAsync clears it only if it still holds its own source.
        /// </summary>
        private CancellationTokenSource _clientCts;
        /// <summary>
        /// Connects the StartAsync token to StopListenerInternal, so cancelling that token stops
        /// the listener.
        /// </summary>
        private CancellationTokenRegistration _cancellationRegistration;

        private static readonly ILog _log = LogManager.GetLogger(typeof(WebSocketServer));

        /// <summary>
        /// Stores the services that the message handlers dispatch to; nothing listens until
        /// StartAsync runs.
        /// </summary>
        public WebSocketServer(IReportService reportService, IPrinterService printerService, ITiamService tiamService, IPosService posService, IScaleService scaleService)
        {
            _reportService = reportService;
            _printerService = printerService;
            _tiamService = tiamService;
            _posService = posService;
            _scaleService = scaleService;
        }

        public async Task StartAsync(AgentSettings settings, CancellationToken cancellationToken)
        {
            StopListenerInternal();

            var host = string.IsNullOrWhiteSpace(settings.WebSocketIp) || settings.WebSocketIp == "0.0.0.0" ? "*" : settings.WebSocketIp;
            var prefix = $"http://{host}:{settings.WebSocketPort}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix);

            // HttpListener.Start throws if the prefix cannot be registered, for example when the
            // port is already in use, and that exception reaches the caller.
            _listener.Start();
            // Not awaited: the accept loop runs on its own, and StartAsync never observes its
            // failures.
            _listenerTask = Task.Run(() => ListenAsync(settings, cancellationToken));

            _log.Info($"✅ WebSocket server started on ws://{host}:{settings.WebSocketPort}/");

            // Registered after Start, so a token that is already cancelled stops the new listener
            // at once; Register runs the callback synchronously in that case.
            _cancellationRegistration = cancellationToken.Register(StopListenerInternal);
        }

        /// <summary>
        /// Accept loop. Each request is checked and dispatched without waiting for its connection
        /// to end, so a new upgrade can arrive and replace the current client while that client is
        /// still being served.
        /// </summary>
        private async Task ListenAsync(AgentSettings settings, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    // Throws once the listener is stopped or closed.
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // If cancellation was requested, StopListenerInternal closed the listener and
                    // the exception is the normal way out of the wait. Any other error is logged
                    // and the loop keeps accepting.
                    if (token.IsCancellationRequested)
                        break;
                    _log.Error("WebSocket listener error.", ex);
                    continue;
                }

                // When ApiBearerKey is non-empty, a request passes if its access_token query value
                // equals the key exactly (ordinal, case-sensitive) or ApiService.IsAuthorized
                // accepts it. When the key is blank, every request passes.
                if (!string.IsNullOrWhiteSpace(settings.ApiBearerKey) && !string.Equals(context.Request.QueryString["access_token"], settings.ApiBearerKey, StringComparison.Ordinal)
                    && !ApiService.IsAuthorized(context.Request, settings.ApiBearerKey))
                {
                    // Rejected requests get status 401 and are closed before any upgrade takes
                    // place.
                    context.Response.StatusCode = 401;
                    context.Response.Close();
                }
                else if (context.Request.IsWebSocketRequest)
                    _ = Task.Run(() => AcceptClientAsync(context, settings, token));
                else
                {
                    // Authorized requests that are not WebSocket upgrades get status 400.
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                }
            }
        }

        /// <summary>
        /// Interlocked.Exchange gives the listener to exactly one caller, so the cancellation
        /// callback and a restart in StartAsync cannot both stop the same instance. Errors from
        /// Stop or Close are logged as warnings and not rethrown.
        /// </summary>
        private void StopListenerInternal()
        {
            var listener = Interlocked.Exchange(ref _listener, null);
            if (listener == null)
            {
                return;
            }

            try
            {
                listener.Stop();
                listener.Close();
                _log.Info("🛑 WebSocket listener stopped.");
            }
            catch (Exception ex)
            {
                _log.Warn("Error while stopping WebSocket listener.", ex);
            }
        }

        /// <summary>
        /// Completes the WebSocket handshake, then makes this connection the current one. Its token
        /// source is linked to the server token, so stopping the server also cancels the client.
        /// The source it replaces is cancelled and disposed, which ends the previous client's
        /// receive loop. HandleClientAsync starts without being awaited, so this method returns
        /// once the handshake is done.
        /// </summary>
        public async Task AcceptClientAsync(HttpListenerContext context, AgentSettings settings, CancellationToken token)
        {
            try
            {
                // A null subprotocol accepts the upgrade without negotiating a subprotocol.
                var wsContext = await context.AcceptWebSocketAsync(null).ConfigureAwait(false);

                var clientCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each call swaps and then cancels in one step; if two upgrades race, each one
                // cancels whichever source it displaced.
                CancelAndDispose(Interlocked.Exchange(ref _clientCts, clientCts));
                
                _ = HandleClientAsync(wsContext.WebSocket, settings, clientCts);
            }
            catch (Exception ex)
            {
                _log.Error("Failed to accept WebSocket client.", ex);
                try
                {
                    // Sends a 500 on a best-effort basis; any error while setting the status or
                    // closing is swallowed.
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Clears and cancels the current client's token source without putting a new one in its
        /// place.
        /// </summary>
        private void CancelActiveClient()
        {
            CancelAndDispose(Interlocked.Exchange(ref _clientCts, null));
        }

        /// <summary>
        /// Cancels, then disposes in a finally block, so the source is disposed even when Cancel
        /// meets an already disposed source. A null source is ignored.
        /// </summary>
        private static void CancelAndDispose(CancellationTokenSource cts)
        {
            if (cts == null)
                return;

            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                cts.Dispose();
            }
        }

        /// <summary>
        /// Owns one connection from takeover to teardown. It aborts the previous socket, flushes
        /// queued replies, then reads messages one at a time and awaits ProcessMessageAsync for
        /// each. Requests from a client are therefore handled in arrival order; pos.pay only awaits
        /// its acknowledgement. The loop ends on a close frame, a socket state change, cancellation
        /// of clientCts, or an error.
        /// </summary>
        private async Task HandleClientAsync(WebSocket socket, AgentSettings settings, CancellationTokenSource clientCts)
        {
            var token = clientCts.Token;
            try
            {
                // Abort any previous client
                _client?.Abort();
                // Published before the flush, so SendToClientAsync and the fallback in
                // SendOrQueueAsync reach this socket from now on.
                _client = socket;

                // Replies queued while no client was ready are delivered before any new request is
                // read.
                await FlushQueuedMessagesAsync(socket, token).ConfigureAwait(false);

                // Frames are read into this 8 KB buffer and appended to a MemoryStream, so a
                // message of any size is reassembled. For example, a 20,000-byte message may
                // arrive as reads of 8192, 8192 and 3616 bytes.
                var buffer = new byte[8192];
                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    // A fresh stream for each message, so fragments of one message never mix with
                    // the next.
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;

                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        // A close frame gets a NormalClosure reply and ends the handler; the
                        // finally block then releases this connection's state.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            return;
                        }
                        ms.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);

                    // The payload is decoded as UTF-8 whether the frames were marked as text or
                    // binary.
                    string msg = Encoding.UTF8.GetString(ms.ToArray(), 0, (int)ms.Length);
                    // Awaited, so the next message is not read until this one has been handled.
                    await ProcessMessageAsync(socket, msg, settings, token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (WebSocketException wsEx) when (socket.State == WebSocketState.Aborted)
            {
                // Only WebSocket errors raised while the socket is in the Aborted state are logged
                // here, at info level. Other WebSocket errors fall through to the general handler
                // below.
                _log.Info("WebSocket client aborted", wsEx);
            }
            catch (Exception ex)
            {
                _log.Error("HandleClientAsync error", ex);
            }
            finally
            {
                // Clears _client only if no newer connection has replaced it, so a late teardown
                // does not unpublish the current client.
                if (ReferenceEquals(_client, socket))
                    _client = null;

                // CompareExchange removes the source only while it is still current, and in that
                // case this block cancels and disposes it. Otherwise a newer AcceptClientAsync has
                // already swapped it out and cancelled it, so only Dispose remains, and disposing
                // an already disposed source does nothing.
                if (ReferenceEquals(Interlocked.CompareExchange(ref _clientCts, null, clientCts), clientCts))
                {
                    CancelAndDispose(clientCts);
                }
                else
                {
                    clientCts.Dispose();
                }
            }
        }

        /// <summary>
        /// Parses one text message as JSON and routes it by its action value, ignoring case.
        /// Actions starting with "tiam" go to ProcessTiamMessageAsync; the rest are matched here.
        /// Any exception is logged and no reply is sent. That covers malformed JSON, a root that is
        /// not an object, a non-string action, and failures in the services. A message without an
        /// action property is ignored silently.
        /// </summary>
        private async Task ProcessMessageAsync(WebSocket socket, string msg, AgentSettings settings, CancellationToken token)
        {
            try
            {
                // Uses the round-trip "O" format with the offset and invariant culture, so log
                // timestamps parse back exactly.
                var timestamp = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture);
                _log.Info($"[{timestamp}] Received message: {msg}");
                using var doc = JsonDocument.Parse(msg);
                // Unlike the TryGetPropertyCI lookups used elsewhere, this lookup is
                // case-sensitive: a property named "Action" is not found, and the message gets no
                // reply.
                if (doc.RootElement.TryGetProperty("action", out var act))
                {
                    var action = act.GetString();
                    // An empty or whitespace action, or a JSON null action, gets an error reply.
                    if (string.IsNullOrWhiteSpace(action))
                    {
                        await SendInternalAsync(socket, new { type = "error", message = "action is required" }, token);
                        return;
                    }

                    // For example, "Pos.Pay" becomes "pos.pay" and matches its case. The original
                    // spelling is kept for the Tiam handler and for the unknown-action message.
                    var normalizedAction = action.ToLowerInvariant();
                    // Any action beginning with "tiam", including unknown ones such as "tiamfoo",
                    // goes to the Tiam handler, which replies with tiam.error for names it does
                    // not know.
                    if (normalizedAction.StartsWith("tiam", StringComparison.Ordinal))
                    {
                        await ProcessTiamMessageAsync(socket, action, doc.RootElement, token);
                        return;
                    }

                    switch (normalizedAction)
                    {
                        case "getreports":
                            var reports = await _reportService.GetReportsAsync();
                            await SendInternalAsync(socket, new { type = "reports", data = reports }, token);
                            break;

                        case "getprinters":
                            var printers = _printerService.GetPrinters();
                            await SendInternalAsync(socket, new { type = "printers", data = printers }, token);
                            break;

                        case "print":
                            // ParsePrintRequest reads the optional fields leniently; the checks
                            // below decide whether the request can run.
                            var req = ParsePrintRequest(doc.RootElement);
                            if (req == null)
                            {
                                await SendInternalAsync(socket, new { type = "error", message = "invalid print payload" }, token);
                                return;
                            }
                            // The report must be identified somehow: by a parsed reportId, or by a
                            // description taken from reportDescription, reportName or name.
                            if (!req.ReportId.HasValue && string.IsNullOrWhiteSpace(req.ReportDescription))
                            {
                                await SendInternalAsync(socket, new { type = "error", message = "reportId or reportName is required" }, token);
                                return;
                            }
                            // The "shown" reply is sent only after PrintAsync completes. If
                            // PrintAsync throws, the outer catch logs it and the client gets no
                            // reply.
                            await _reportService.PrintAsync(req);
                            await SendInternalAsync(socket, new { type = "shown", reportId = req.ReportId, reportName = req.ReportDescription }, token);
                            break;

                        case "pos.devices":
                            var devices = _posService.GetActiveDevices(settings);
                            await SendInternalAsync(socket, BuildPosDevicesResponse(devices), token);
                            break;

                        case "pos.pay":
                            // For a payload missing total, for example, the error reply still
                            // carries the id if one was parsed, so the client can match the
                            // rejection to its request. The error code is INVALID_PAYLOAD.
                            if (!TryParsePosPaymentRequest(doc.RootElement, out var paymentRequest, out var parsePosPayError, out var requestId))
                            {
                                await SendInternalAsync(socket, BuildPosErrorResponse(parsePosPayError ?? "payload is invalid", requestId, "INVALID_PAYLOAD", parsePosPayError, request: requestId.HasValue ? new { id = requestId } : null, errorMessage: parsePosPayError), token);
                                return;
                            }

                            // The acknowledgement goes out before the device is contacted. The
                            // payment then runs without being awaited, so the receive loop stays
                            // free to accept pos.pay.cancel for this id. The client token is
                            // passed along, tying the payment to this connection.
                            await SendInternalAsync(socket, BuildPosAcknowledgement(paymentRequest), token);
                            _ = ProcessPosPaymentAsync(socket, paymentRequest, settings, token);
                            break;

                        case "pos.pay.cancel":
                            if (!TryParsePosCancelRequest(doc.RootElement, out var cancelId, out var parsePosCancelError, out var cancelRequestId))
                            {
                                await SendInternalAsync(socket, BuildPosErrorResponse(parsePosCancelError ?? "payload is invalid", cancelRequestId, "INVALID_PAYLOAD", parsePosCancelError, request: cancelRequestId.HasValue ? new { id = cancelRequestId } : null, errorMessage: parsePosCancelError), token);
                                return;
                            }
                            // The boolean from CancelPaymentAsync decides between a success reply
                            // and a NOT_FOUND error reply.
                            await SendInternalAsync(socket, BuildPosCancelResponse(cancelId, await _posService.CancelPaymentAsync(cancelId)), token);
                            break;

                        case "scale.devices":
                            var scales = _scaleService.GetScales();
                            await SendInternalAsync(socket, BuildScaleDevicesResponse(scales), token);
                            break;

                        case "scale.stop":
                        case "scale.start":
                        case "scale.restart":
                            // The scale id may be sent as number or as scaleNumber, either as a
                            // JSON number or as a numeric string; number is tried first. Anything
                            // else gets an error reply whose type is the action plus ".error", for
                            // example scale.start.error.
                            if (!TryGetInt32(doc.RootElement, "number", out var scaleNumber) && !TryGetInt32(doc.RootElement, "scaleNumber", out scaleNumber))
                            {
                                await SendInternalAsync(socket, BuildScaleErrorResponse("شناسه ترازو نامعتبر است.", normalizedAction, null), token);
                                return;
                            }

                            // The default arm can only be scale.restart, since only three cases
                            // lead to this switch.
                            var operation = normalizedAction switch
                            {
                                "scale.start" => _scaleService.StartScale(scaleNumber),
                                "scale.stop" => _scaleService.StopScale(scaleNumber),
                                _ => _scaleService.RestartScale(scaleNumber)
                            };

                            // The reply type appends ".result" to the action; for example,
                            // scale.stop becomes scale.stop.result.
                            await SendInternalAsync(socket, BuildScaleOperationResponse(normalizedAction + ".result", operation), token);
                            break;

                        case "scale.invoke":
                            if (!TryGetInt32(doc.RootElement, "number", out var invocationNumber) && !TryGetInt32(doc.RootElement, "scaleNumber", out invocationNumber))
                            {
                                await SendInternalAsync(socket, BuildScaleErrorResponse("شناسه ترازو نامعتبر است.", normalizedAction, null), token);
                                return;
                            }
                            // A numeric method value is accepted as well, as its raw text, because
                            // TryGetString returns numbers as strings.
                            if (!TryGetString(doc.RootElement, "method", out var methodName) || string.IsNullOrWhiteSpace(methodName))
                            {
                                await SendInternalAsync(socket, BuildScaleErrorResponse("نام متد مشخص نشده است.", normalizedAction, null), token);
                                return;
                            }

                            var arguments = new List<object>();
                            // A missing or non-array arguments property leaves the list empty.
                            // Each element is converted to a CLR value; for example, [1, "a",
                            // true] becomes int 1, string "a" and bool true.
                            if (TryGetPropertyCI(doc.RootElement, "arguments", out var argumentsElement) && argumentsElement.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var item in argumentsElement.EnumerateArray())
                                {
                                    arguments.Add(ConvertJsonElement(item));
                                }
                            }

                            var invocation = _scaleService.Invoke(invocationNumber, methodName, arguments);
                            await SendInternalAsync(socket, BuildScaleInvocationResponse(invocation, methodName), token);
                            break;

                        default:
                            // Echoes the action as the client spelled it.
                            await SendInternalAsync(socket, new { type = "error", message = "unknown action '" + action + "'" }, token);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Service failures and JSON errors end here; the error is only logged and nothing
                // is sent back.
                _log.Error("ProcessMessageAsync error", ex);
            }
        }

        /// <summary>
        /// Builds a PrintRequest from optional fields looked up without regard to case; the caller
        /// checks that a report is identified. Several fields have fallbacks tried in order. For
        /// example, a payload carrying both reportName and name uses reportName.
        /// </summary>
        private static PrintRequest ParsePrintRequest(JsonElement element)
        {
            var request = new PrintRequest();

            if (TryGetPropertyCI(element, "reportId", out var reportIdElement))
            {
                // A string reportId is parsed with Guid.TryParse; a string that is not a GUID
                // leaves ReportId null, so the request must then carry a description.
                if (reportIdElement.ValueKind == JsonValueKind.String && Guid.TryParse(reportIdElement.GetString(), out var parsedId))
                    request.ReportId = parsedId;
                else if (reportIdElement.ValueKind == JsonValueKind.Object && reportIdElement.TryGetGuid(out var guid))
                    request.ReportId = guid;
                else if (reportIdElement.ValueKind != JsonValueKind.Null && reportIdElement.ValueKind != JsonValueKind.Undefined
                         && reportIdElement.TryGetGuid(out var idValue))
                    request.ReportId = idValue;
            }

            // Only string values count, and the first property found wins. An empty
            // reportDescription string therefore blocks the fallback to reportName.
            if (TryGetPropertyCI(element, "reportDescription", out var reportDescElement)
                && reportDescElement.ValueKind == JsonValueKind.String)
            {
                request.ReportDescription = reportDescElement.GetString();
            }
            else if (TryGetPropertyCI(element, "reportName", out var reportNameElement)
                     && reportNameElement.ValueKind == JsonValueKind.String)
            {
                request.ReportDescription = reportNameElement.GetString();
            }
            else if (TryGetPropertyCI(element, "name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String)
            {
                request.ReportDescription = nameElement.GetString();
            }
            // printerName is preferred over printer, and only string values are taken.
            if (TryGetPropertyCI(element, "printerName", out var printerElement) && printerElement.ValueKind == JsonValueKind.String)
            {
                request.PrinterName = printerElement.GetString();
            }
            else if (TryGetPropertyCI(element, "printer", out var altPrinterElement) && altPrinterElement.ValueKind == JsonValueKind.String)
            {
                request.PrinterName = altPrinterElement.GetString();
            }

            // Copies accepts a JSON integer or a numeric string: 3 and "3" both give 3. Values
            // such as 2.5 or "two" leave Copies at its default.
            if (TryGetPropertyCI(element, "copies", out var copiesElement))
            {
                if (copiesElement.ValueKind == JsonValueKind.Number && copiesElement.TryGetInt32(out var copies))
                {
                    request.Copies = copies;
                }
                else if (copiesElement.ValueKind == JsonValueKind.String && int.TryParse(copiesElement.GetString(), out copies))
                {
                    request.Copies = copies;
                }
            }

            if (TryGetPropertyCI(element, "confirmPrint", out var confirmElement))
            {
                // confirmPrint accepts JSON booleans, or strings parsed by bool.TryParse, which
                // ignores case: "TRUE" works but "1" does not.
                if (confirmElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    request.ConfirmPrint = confirmElement.GetBoolean();
                }
                else if (confirmElement.ValueKind == JsonValueKind.String && bool.TryParse(confirmElement.GetString(), out var confirm))
                {
                    request.ConfirmPrint = confirm;
                }
            }

            if (TryGetPropertyCI(element, "parameters", out var paramsElement) && paramsElement.ValueKind == JsonValueKind.Object)
            {
                // Parameter names are compared without regard to case, so when two names differ
                // only in case, the later one overwrites the earlier.
                var dictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in paramsElement.EnumerateObject())
                {
                    dictionary[property.Name] = ConvertJsonElement(property.Value);
                }

                request.Parameters = dictionary;
            }

            if (TryGetPropertyCI(element, "businessObjectBase64", out var businessElement) && businessElement.ValueKind == JsonValueKind.String)
            {
                request.BusinessObjectBase64 = businessElement.GetString();
            }

            if (TryGetPropertyCI(element, "receiptNumber", out var receiptElement) && receiptElement.ValueKind == JsonValueKind.String)
            {
                request.ReceiptNumber = receiptElement.GetString();
            }

            if (TryGetPropertyCI(element, "simpleReceiptNumber", out var simpleReceiptElement) && simpleReceiptElement.ValueKind == JsonValueKind.String)
            {
                request.SimpleReceiptNumber = simpleReceiptElement.GetString();
            }

            return request;
        }

        /// <summary>
        /// Validates a pos.pay payload in the order id, total, code, and stops at the first failure
        /// with a message. parsedId is set as soon as the id is valid, so a later failure can still
        /// say which request it belongs to. Optional fields never cause a failure: number defaults
        /// to 0, dailyNumber and the invoice number to null, showDialog to false, and the items to
        /// an empty list.
        /// </summary>
        private static bool TryParsePosPaymentRequest(JsonElement element, out PosPaymentRequest request, out string errorMessage, out Guid? parsedId)
        {
            request = null;
            errorMessage = null;
            parsedId = null;

            if (!TryGetPropertyCI(element, "id", out var idElement))
            {
                errorMessage = "id is required.";
                return false;
            }

            if (!TryReadGuid(idElement, out var id))
            {
                errorMessage = "id is invalid.";
                return false;
            }

            parsedId = id;

            // total may be a number or a numeric string; for example, "1,250,000" parses to
            // 1250000 through TryGetDecimal.
            if (!TryGetDecimal(element, "total", out var total))
            {
                errorMessage = "total is required.";
                return false;
            }

            // A numeric code is accepted as its text; the value is trimmed when stored.
            if (!TryGetString(element, "code", out var code) || string.IsNullOrWhiteSpace(code))
            {
                errorMessage = "code is required.";
                return false;
            }

            var number = 0;
            // The return value is ignored: on failure TryGetInt32 writes 0, and that becomes
            // Number.
            TryGetInt32(element, "number", out number);

            // The invoice number is the first non-blank value among the listed properties. Lookups
            // ignore case, so each capitalized name matches the same property as its lowercase
            // form.
            TryGetString(element, "invoiceNumber", out var invoiceNumber);
            if (string.IsNullOrWhiteSpace(invoiceNumber))
            {
                TryGetString(element, "InvoiceNumber", out invoiceNumber);
            }

            if (string.IsNullOrWhiteSpace(invoiceNumber))
            {
                TryGetString(element, "simpleReceiptNumber", out invoiceNumber);
            }

            if (string.IsNullOrWhiteSpace(invoiceNumber))
            {
                TryGetString(element, "SimpleReceiptNumber", out invoiceNumber);
            }

            if (string.IsNullOrWhiteSpace(invoiceNumber))
            {
                TryGetString(element, "extra_invoice_number", out invoiceNumber);
            }

            if (string.IsNullOrWhiteSpace(invoiceNumber))
            {
                TryGetString(element, "extra_pos_payment_invoice_number", out invoiceNumber);
            }

            // Items come from an array property first. Only when that yields no items is a JSON
            // string property parsed, so an empty array still allows the string form.
            var receiptItems = ParsePosReceiptItems(element);
            if (receiptItems.Count == 0)
            {
                receiptItems = ParsePosReceiptItemsFromJson(element);
            }

            int? dailyNumber = null;
            // Zero, negative and unparsable values leave DailyNumber null.
            if (TryGetInt32(element, "dailyNumber", out var parsedDailyNumber) && parsedDailyNumber > 0)
            {
                dailyNumber = parsedDailyNumber;
            }

            var showDialog = false;
            // Reads showDialog leniently. Booleans are taken as they are, and integers count as
            // true when nonzero. Strings go through bool.TryParse, then int parsing. Objects are
            // read through their value property with the same rules. Examples: 1 gives true, "0"
            // gives false, "yes" leaves false, and {"value":"true"} gives true.
            if (TryGetPropertyCI(element, "showDialog", out var showDialogElement))
            {
                switch (showDialogElement.ValueKind)
                {
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        showDialog = showDialogElement.GetBoolean();
                        break;
                    case JsonValueKind.Number:
                        // A non-integer number such as 1.5 fails TryGetInt32 and leaves the
                        // default, false.
                        if (showDialogElement.TryGetInt32(out var showDialogInt))
                        {
                            showDialog = showDialogInt != 0;
                        }
                        break;
                    case JsonValueKind.String:
                        var showDialogString = showDialogElement.GetString();
                        if (!string.IsNullOrWhiteSpace(showDialogString))
                        {
                            if (bool.TryParse(showDialogString, out var boolParsed))
                            {
                                showDialog = boolParsed;
                            }
                            else if (int.TryParse(showDialogString, out var intParsed))
                            {
                                showDialog = intParsed != 0;
                            }
                        }
                        break;
                    case JsonValueKind.Object:
                        if (TryGetPropertyCI(showDialogElement, "value", out var nested))
                        {
                            if (nested.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            {
                                showDialog = nested.GetBoolean();
                            }
                            else if (nested.ValueKind == JsonValueKind.Number && nested.TryGetInt32(out var nestedInt))
                            {
                                showDialog = nestedInt != 0;
                            }
                            else if (nested.ValueKind == JsonValueKind.String)
                            {
                                var nestedString = nested.GetString();
                                if (!string.IsNullOrWhiteSpace(nestedString))
                                {
                                    if (bool.TryParse(nestedString, out var nestedBool))
                                    {
                                        showDialog = nestedBool;
                                    }
                                    else if (int.TryParse(nestedString, out var nestedParsedInt))
                                    {
                                        showDialog = nestedParsedInt != 0;
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            // Code is trimmed. A blank invoice number becomes null; any other invoice number is
            // trimmed.
            request = new PosPaymentRequest
            {
                Id = id,
                Total = total,
                Code = code.Trim(),
                Number = number,
                ShowDialog = showDialog,
                InvoiceNumber = string.IsNullOrWhiteSpace(invoiceNumber) ? null : invoiceNumber.Trim(),
                DailyNumber = dailyNumber,
                ReceiptItems = receiptItems
            };

            return true;
        }

        /// <summary>
        /// A cancel payload only needs a valid id. On success, parsedId mirrors id so the caller
        /// can include it in replies; on failure it stays null.
        /// </summary>
        private static bool TryParsePosCancelRequest(JsonElement element, out Guid id, out string errorMessage, out Guid? parsedId)
        {
            errorMessage = null;
            parsedId = null;
            id = Guid.Empty;

            if (!TryGetPropertyCI(element, "id", out var idElement))
            {
                errorMessage = "id is required.";
                return false;
            }

            if (!TryReadGuid(idElement, out id))
            {
                errorMessage = "id is invalid.";
                return false;
            }

            parsedId = id;
            return true;
        }

        /// <summary>
        /// A null device list still yields success with an empty data array. Each device is reduced
        /// to its name, code and number.
        /// </summary>
        private static object BuildPosDevicesResponse(IReadOnlyList<PosDeviceDescriptor> devices)
        {
            var serialized = new List<object>();
            if (devices != null)
            {
                foreach (var device in devices)
                {
                    serialized.Add(new
                    {
                        name = device.Name,
                        code = device.Code,
                        number = device.Number
                    });
                }
            }

            return new
            {
                type = "pos.devices",
                success = true,
                data = serialized
            };
        }

        /// <summary>
        /// The accepted reply echoes the parsed request, so the client sees how its fields were
        /// interpreted: the trimmed code, the resolved invoice number and the parsed items.
        /// </summary>
        private static object BuildPosAcknowledgement(PosPaymentRequest request)
        {
            return new
            {
                type = "pos.pay.accepted",
                id = request.Id,
                success = true,
                message = "درخواست تراکنش دریافت شد.",
                request = BuildPosRequestPayload(request)
            };
        }

        /// <summary>
        /// Runs detached from the receive loop and reports every outcome as a message instead of
        /// throwing. A service exception gives pos.pay.error with code PROCESSING_ERROR. Any
        /// returned result gives pos.pay.result, and a cancellation on the device adds a
        /// pos.pay.cancelled message after it.
        /// </summary>
        private async Task ProcessPosPaymentAsync(WebSocket socket, PosPaymentRequest paymentRequest, AgentSettings settings, CancellationToken token)
        {
            try
            {
                PosTransactionResult paymentResult;
                try
                {
                    paymentResult = await _posService.ProcessPaymentAsync(paymentRequest, settings, token).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    _log.Error("Error while processing POS transaction.", exception);
                    // The exception text goes into both details and error.message, while the
                    // top-level message stays the fixed text.
                    await SendInternalAsync(socket, BuildPosErrorResponse("پردازش تراکنش با خطا مواجه شد.", paymentRequest.Id, "PROCESSING_ERROR", exception.Message, BuildPosRequestPayload(paymentRequest), exception.Message), token).ConfigureAwait(false);
                    return;
                }
                await SendInternalAsync(socket, BuildPosResultPayload(paymentRequest, paymentResult), token).ConfigureAwait(false);

                if (paymentResult.IsCancelledByDevice)
                {
                    await SendInternalAsync(socket, BuildPosCancelResponse(paymentRequest.Id, true, "تراکنش در کارتخوان لغو شد."), token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // client disconnected while waiting for the device, ignore.
            }
            catch (Exception exception)
            {
                // Reached when building, serializing or sending the result fails with something
                // other than cancellation.
                _log.Error("Error while sending POS transaction result.", exception);
            }
        }

        /// <summary>
        /// The top-level id comes from the transaction result, while request.id echoes the request.
        /// error is filled only on failure, from the response code, message and raw response.
        /// </summary>
        private static object BuildPosResultPayload(PosPaymentRequest request, PosTransactionResult result)
        {
            return new
            {
                type = "pos.pay.result",
                id = result.Id,
                success = result.Success,
                message = result.Message,
                error = result.Success ? null : BuildPosErrorObject(result.ResponseCode, result.Message, result.RawResponse),
                request = BuildPosRequestPayload(request),
                transaction = result
            };
        }

        /// <summary>
        /// Without an override, the message depends on cancelled, and a false cancelled also adds a
        /// NOT_FOUND error. Cancellations on the device pass their own message with cancelled set
        /// to true.
        /// </summary>
        private static object BuildPosCancelResponse(Guid id, bool cancelled, string messageOverride = null)
        {
            var message = messageOverride ?? (cancelled ? "درخواست لغو تراکنش ارسال شد." : "تراکنش فعالی با این شناسه یافت نشد.");
            return new
            {
                type = "pos.pay.cancelled",
                id,
                success = cancelled,
                message,
                error = cancelled ? null : BuildPosErrorObject("NOT_FOUND", message, null),
                request = new { id }
            };
        }

        /// <summary>
        /// error.message prefers errorMessage over message, so a caller can keep a fixed top-level
        /// message while exposing the specific reason. id is null when the payload had no valid id.
        /// </summary>
        private static object BuildPosErrorResponse(string message, Guid? id, string code = null, string details = null, object request = null, string errorMessage = null)
        {
            return new
            {
                type = "pos.pay.error",
                id,
                success = false,
                message,
                error = BuildPosErrorObject(code, errorMessage ?? message, details),
                request
            };
        }

        /// <summary>
        /// The shared echo of the request used by the accepted, result and error replies.
        /// </summary>
        private static object BuildPosRequestPayload(PosPaymentRequest request)
        {
            return new
            {
                id = request.Id,
                code = request.Code,
                number = request.Number,
                total = request.Total,
                showDialog = request.ShowDialog,
                invoiceNumber = request.InvoiceNumber,
                receiptItems = request.ReceiptItems
            };
        }

        /// <summary>
        /// Reads receiptItems, or items when receiptItems is absent or not an array. Non-object
        /// entries and entries without a usable price are skipped. The description falls back from
        /// description to itemName to name. For example, {"name":" Tea ","lineTotal":"12,000"}
        /// becomes Description "Tea" and Price 12000.
        /// </summary>
        private static List<PosReceiptItem> ParsePosReceiptItems(JsonElement element)
        {
            var result = new List<PosReceiptItem>();

            if (!TryGetPropertyCI(element, "receiptItems", out var itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
            {
                if (!TryGetPropertyCI(element, "items", out itemsElement) || itemsElement.ValueKind != JsonValueKind.Array)
                {
                    return result;
                }
            }

            foreach (var itemElement in itemsElement.EnumerateArray())
            {
                if (itemElement.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                TryGetString(itemElement, "description", out var description);
                if (string.IsNullOrWhiteSpace(description))
                {
                    TryGetString(itemElement, "itemName", out description);
                }

                if (string.IsNullOrWhiteSpace(description))
                {
                    TryGetString(itemElement, "name", out description);
                }
                if (!TryGetDecimal(itemElement, "price", out var itemPrice)
                    && !TryGetDecimal(itemElement, "lineTotal", out itemPrice)
                    && !TryGetDecimal(itemElement, "totalPrice", out itemPrice))
                {
                    continue;
                }
                result.Add(new PosReceiptItem
                {
                    Description = (description ?? string.Empty).Trim(),
                    Price = itemPrice
                });
            }

            return result;
        }

        /// <summary>
        /// Applies the same item rules as ParsePosReceiptItems, but here the array is embedded as a
        /// JSON string. It is read from the first of itemsJson, Items, extra_items_json or
        /// extra_pos_payment_items_json that exists. A non-string value, blank text, a non-array
        /// root or a parse error each yield an empty list rather than an error.
        /// </summary>
        private static List<PosReceiptItem> ParsePosReceiptItemsFromJson(JsonElement element)
        {
            if (!TryGetPropertyCI(element, "itemsJson", out var itemsJsonElement)
                && !TryGetPropertyCI(element, "Items", out itemsJsonElement)
                && !TryGetPropertyCI(element, "extra_items_json", out itemsJsonElement)
                && !TryGetPropertyCI(element, "extra_pos_payment_items_json", out itemsJsonElement))
            {
                return new List<PosReceiptItem>();
            }

            if (itemsJsonElement.ValueKind != JsonValueKind.String)
            {
                return new List<PosReceiptItem>();
            }

            var json = itemsJsonElement.GetString();
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<PosReceiptItem>();
            }

            try
            {
                // The inner document is disposed at the end of this scope; the items built from it
                // hold only strings and decimals.
                using var itemsDoc = JsonDocument.Parse(json);
                if (itemsDoc.RootElement.ValueKind != JsonValueKind.Array)
                {
                    return new List<PosReceiptItem>();
                }

                var result = new List<PosReceiptItem>();
                foreach (var itemElement in itemsDoc.RootElement.EnumerateArray())
                {
                    if (itemElement.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    TryGetString(itemElement, "description", out var description);
                    if (string.IsNullOrWhiteSpace(description))
                    {
                        TryGetString(itemElement, "itemName", out description);
                    }

                    if (string.IsNullOrWhiteSpace(description))
                    {
                        TryGetString(itemElement, "name", out description);
                    }

                    if (!TryGetDecimal(itemElement, "price", out var itemPrice)
                        && !TryGetDecimal(itemElement, "lineTotal", out itemPrice)
                        && !TryGetDecimal(itemElement, "totalPrice", out itemPrice))
                    {
                        continue;
                    }

                    result.Add(new PosReceiptItem
                    {
                        Description = (description ?? string.Empty).Trim(),
                        Price = itemPrice
                    });
                }

                return result;
            }
            catch
            {
                // Malformed embedded JSON is treated as having no items.
                return new List<PosReceiptItem>();
            }
        }
        /// <summary>
        /// Returns null when code, message and details are all blank, so the reply then carries
        /// "error": null instead of an empty object.
        /// </summary>
        private static object BuildPosErrorObject(string code, string message, string details)
        {
            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(message) && string.IsNullOrWhiteSpace(details))
            {
                return null;
            }

            return new
            {
                code,
                message,
                details
            };
        }

        /// <summary>
        /// A null scales list gives empty data, and null entries are dropped because
        /// BuildScalePayload returns null for them.
        /// </summary>
        private static object BuildScaleDevicesResponse(IReadOnlyList<ScaleRuntimeInfo> scales)
        {
            var serialized = new List<object>();
            if (scales != null)
            {
                foreach (var scale in scales)
                {
                    var payload = BuildScalePayload(scale);
                    if (payload != null)
                    {
                        serialized.Add(payload);
                    }
                }
            }

            return new
            {
                type = "scale.devices",
                success = true,
                data = serialized
            };
        }

        /// <summary>
        /// The type is passed in, for example "scale.start.result". On failure, error uses code
        /// SCALE_OPERATION_FAILED with the result's message.
        /// </summary>
        private static object BuildScaleOperationResponse(string action, ScaleOperationResult result)
        {
            return new
            {
                type = action,
                success = result.Success,
                message = result.Message,
                scale = BuildScalePayload(result.Scale),
                error = result.Success ? null : BuildScaleErrorObject("SCALE_OPERATION_FAILED", result.Message)
            };
        }

        /// <summary>
        /// Carries the invoked method name and whatever the service returned as the return value
        /// and outputs; failures use code SCALE_INVOCATION_FAILED.
        /// </summary>
        private static object BuildScaleInvocationResponse(ScaleInvocationResult result, string method)
        {
            return new
            {
                type = "scale.invoke.result",
                method,
                success = result.Success,
                message = result.Message,
                scale = BuildScalePayload(result.Scale),
                returnValue = result.ReturnValue,
                outputs = result.Outputs,
                error = result.Success ? null : BuildScaleErrorObject("SCALE_INVOCATION_FAILED", result.Message)
            };
        }

        /// <summary>
        /// The type is derived from the action, for example "scale.invoke.error". Callers in this
        /// class pass a null scale, so scale is null in these replies.
        /// </summary>
        private static object BuildScaleErrorResponse(string message, string action, ScaleRuntimeInfo scale)
        {
            return new
            {
                type = action + ".error",
                success = false,
                message,
                scale = BuildScalePayload(scale),
                error = BuildScaleErrorObject("INVALID_PAYLOAD", message)
            };
        }

        /// <summary>
        /// Returns null for a null scale; otherwise returns a flat snapshot of the scale's state
        /// and status message.
        /// </summary>
        private static object BuildScalePayload(ScaleRuntimeInfo scale)
        {
            if (scale == null)
            {
                return null;
            }

            return new
            {
                number = scale.Number,
                model = scale.Model,
                ipAddress = scale.IpAddress,
                description = scale.Description,
                active = scale.Active,
                running = scale.Running,
                status = scale.StatusMessage
            };
        }

        private static object BuildScaleErrorObject(string code, string message)
        {
            return new
            {
                code,
                message
            };
        }

        /// <summary>
        /// Every Tiam action produces exactly one reply. Its type is the action plus ".result" (for
        /// example "tiam.status.result"), or "tiam.error" for unknown names. Missing inputs become
        /// failure results rather than exceptions. Exceptions from the service propagate to
        /// ProcessMessageAsync, which logs them without replying.
        /// </summary>
        private async Task ProcessTiamMessageAsync(WebSocket socket, string action, JsonElement payload, CancellationToken token)
        {
            var normalizedAction = action.ToLowerInvariant();
            var responseType = normalizedAction + ".result";
            AlreLix.Models.IOperationResult result;

            switch (normalizedAction)
            {
                case "tiam.startserver":
                {
                    // Without a usable port in the payload, the port of the currently reported
                    // server is reused, and 0 if there is none, which fails the request. For
                    // example, if no port is sent and the status reports 5005, the server starts
                    // on 5005.
                    if (!TryGetInt32(payload, "port", out var port))
                    {
                        var device = _tiamService.GetServerStatus().Data;
                        port = device?.Port ?? 0;
                    }

                    if (port <= 0)
                    {
                        result = AlreLix.Models.OperationResult.Failure("port is required.");
                    }
                    else
                    {
                        result = _tiamService.StartTiamServer(port);
                    }
                    break;
                }
                case "tiam.status":
                    result = _tiamService.GetServerStatus();
                    break;
                case "tiam.devices":
                    result = _tiamService.GetDeviceSummaries();
                    break;
                case "tiam.sendmember":
                {
                    // A missing, blank or non-text memberCode fails without calling the service.
                    if (!TryGetString(payload, "memberCode", out var memberCode) || string.IsNullOrWhiteSpace(memberCode))
                    {
                        result = AlreLix.Models.OperationResult.Failure("memberCode is required.");
                        break;
                    }

                    result = await _tiamService.SendMemberAsync(memberCode).ConfigureAwait(false);
                    break;
                }
                case "tiam.sendallmembers":
                    result = await _tiamService.SendAllMembersAsync().ConfigureAwait(false);
                    break;
                case "tiam.opengate":
                {
                    // A missing, blank or non-text deviceCode fails without calling the service.
                    if (!TryGetString(payload, "deviceCode", out var deviceCode) || string.IsNullOrWhiteSpace(deviceCode))
                    {
                        result = AlreLix.Models.OperationResult.Failure("deviceCode is required.");
                        break;
                    }

                    result = _tiamService.OpenGateTiam(deviceCode);
                    break;
                }
                default:
                    // Unknown names get the generic tiam.error type instead of the name plus
                    // ".result".
                    responseType = "tiam.error";
                    result = AlreLix.Models.OperationResult.Failure($"Unknown Tiam action '{action}'.");
                    break;
            }

            await SendResultAsync(socket, responseType, result, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Wraps an IOperationResult as type, success, message and data.
        /// </summary>
        private Task SendResultAsync(WebSocket socket, string action, AlreLix.Models.IOperationResult result, CancellationToken token)
        {
            return SendInternalAsync(socket, new
            {
                type = action,
                success = result.Success,
                message = result.Message,
                data = result.Data
            }, token);
        }

        /// <summary>
        /// A string is parsed with Guid.TryParse, which accepts the common formats with or without
        /// hyphens and braces. For an object, the element's own TryGetGuid is tried first, and the
        /// nested value property only if that returns false, recursing into that value.
        /// </summary>
        private static bool TryReadGuid(JsonElement element, out Guid value)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return Guid.TryParse(element.GetString(), out value);
                case JsonValueKind.Object:
                    if (element.TryGetGuid(out value))
                    {
                        return true;
                    }

                    if (TryGetPropertyCI(element, "value", out var nested))
                    {
                        return TryReadGuid(nested, out value);
                    }

                    value = Guid.Empty;
                    return false;
                default:
                    return element.TryGetGuid(out value);
            }
        }

        /// <summary>
        /// Returns the first property whose name matches without regard to case; for example,
        /// "ReportId" matches "reportId". EnumerateObject throws InvalidOperationException for any
        /// element that is not an object.
        /// </summary>
        private static bool TryGetPropertyCI(JsonElement element, string name, out JsonElement value)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Accepts a JSON integer in Int32 range, or a string that int.TryParse accepts under the
        /// current culture. 7 and "7" give 7, while 7.5, "7.5" and 3000000000 fail. Any failure
        /// leaves value at 0.
        /// </summary>
        private static bool TryGetInt32(JsonElement element, string name, out int value)
        {
            if (TryGetPropertyCI(element, name, out var property))
            {
                if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out value))
                {
                    return true;
                }

                if (property.ValueKind == JsonValueKind.String && int.TryParse(property.GetString(), out value))
                {
                    return true;
                }
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// Numbers are read directly. Strings first lose their commas, spaces and Arabic-script
        /// thousands separators, then are parsed with invariant culture and NumberStyles.Number.
        /// Examples: "1,250,000.50" gives 1250000.50, "12.5" gives 12.5, and "abc" fails, leaving
        /// 0.
        /// </summary>
        private static bool TryGetDecimal(JsonElement element, string name, out decimal value)
        {
            if (TryGetPropertyCI(element, name, out var property))
            {
                if (property.ValueKind == JsonValueKind.Number && property.TryGetDecimal(out value))
                {
                    return true;
                }

                if (property.ValueKind == JsonValueKind.String)
                {
                    var text = property.GetString();
                    if (!string.IsNullOrWhiteSpace(text)
                        && decimal.TryParse(
                            text.Replace(",", string.Empty).Replace("٬", string.Empty).Replace(" ", string.Empty).Trim(),
                            NumberStyles.Number,
                            CultureInfo.InvariantCulture,
                            out value))
                    {
                        return true;
                    }
                }
            }

            value = 0m;
            return false;
        }

        /// <summary>
        /// Strings are returned as they are, and numbers as their raw JSON text, so 1.50 stays
        /// "1.50". Any other kind fails and gives an empty string, never null.
        /// </summary>
        private static bool TryGetString(JsonElement element, string name, out string value)
        {
            if (TryGetPropertyCI(element, name, out var property))
            {
                switch (property.ValueKind)
                {
                    case JsonValueKind.String:
                        value = property.GetString() ?? string.Empty;
                        return true;
                    case JsonValueKind.Number:
                        value = property.ToString();
                        return true;
                }
            }

            value = string.Empty;
            return false;
        }

        /// <summary>
        /// Converts a JSON value into plain CLR objects, recursing into arrays and objects.
        /// Integers prefer int, then long, then double: 5 gives an int, 5000000000 a long, and 1.5
        /// a double. Objects become case-insensitive dictionaries, arrays become lists, and null
        /// stays null.
        /// </summary>
        private static object ConvertJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    if (element.TryGetInt32(out var intValue))
                        return intValue;
                    if (element.TryGetInt64(out var longValue))
                        return longValue;
                    if (element.TryGetDouble(out var doubleValue))
                        return doubleValue;
                    return element.ToString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (var item in element.EnumerateArray())
                    {
                        list.Add(ConvertJsonElement(item));
                    }
                    return list;
                case JsonValueKind.Object:
                    var dict = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var property in element.EnumerateObject())
                    {
                        dict[property.Name] = ConvertJsonElement(property.Value);
                    }
                    return dict;
                case JsonValueKind.Null:
                    return null;
                default:
                    return element.ToString();
            }
        }
        /// <summary>
        /// Serializes with default JsonSerializer options, so the anonymous-type property names are
        /// written exactly as declared.
        /// </summary>
        private async Task SendInternalAsync(WebSocket socket, object payload, CancellationToken token)
        {
            var json = JsonSerializer.Serialize(payload);
            await SendOrQueueAsync(json, socket, token).ConfigureAwait(false);
        }

        /// <summary>
        /// CloseReceived still allows sending, since only the peer has closed its side.
        /// </summary>
        private static bool IsSocketReady(WebSocket socket)
        {
            return socket is not null && (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived);
        }

        /// <summary>
        /// Messages are only appended here; this class sets no size limit on the queue. The next
        /// successful flush to any client drains it.
        /// </summary>
        private void QueueMessage(string json, string reason, WebSocket socket, Exception exception = null)
        {
            LogQueuedMessage(json, reason);
            if (exception != null)
            {
                _log.Debug("Queuing message due to send failure", exception);
            }

            _queue.Enqueue(json);

            // Only a debug note; the message is still queued and goes to whichever client flushes
            // next.
            if (socket is not null && !ReferenceEquals(socket, _client))
            {
                _log.Debug("Message queued for a socket that is no longer the active client.");
            }
        }

        /// <summary>
        /// Pushes a message to whichever client is current. When no client is ready, the message is
        /// queued and delivered once a client connects.
        /// </summary>
        public async Task SendToClientAsync(object payload, CancellationToken token)
        {
            var json = JsonSerializer.Serialize(payload);
            await SendOrQueueAsync(json, _client, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Core send path. Under _sendLock it uses the preferred socket if that socket is ready,
        /// otherwise the current client, so a reply meant for a replaced socket goes to the newer
        /// client. Older queued messages are flushed first to keep their order. A failed send
        /// re-queues the message at the tail instead of throwing, and a null json is dropped.
        /// </summary>
        private async Task SendOrQueueAsync(string json, WebSocket preferredSocket, CancellationToken token)
        {
            if (json == null)
            {
                return;
            }

            // The wait ignores cancellation, so every caller gets its turn, and the finally block
            // always releases the lock.
            await _sendLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            WebSocket socket = null;
            try
            {
                socket = IsSocketReady(preferredSocket) ? preferredSocket : _client;
                if (!IsSocketReady(socket))
                {
                    QueueMessage(json, socket == null ? "no active client" : $"client state {socket.State}", socket);
                    return;
                }

                // If flushing stops on a failure, this message is still attempted. Should that
                // also fail, the message is queued behind the entries left at the head.
                await FlushQueueUnsafeAsync(socket, token).ConfigureAwait(false);

                var bytes = Encoding.UTF8.GetBytes(json);
                LogSendingMessage(json);
                // The final true marks the message as complete in a single frame.
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, GetSafeSendCancellationToken(token)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not queued; it propagates to the caller.
                throw;
            }
            catch (WebSocketException wsEx)
            {
                QueueMessage(json, "send failed", socket, wsEx);
            }
            catch (ObjectDisposedException odEx)
            {
                QueueMessage(json, "socket disposed", socket, odEx);
            }
            catch (Exception ex)
            {
                _log.Error("Unexpected error while sending message to client.", ex);
                QueueMessage(json, "send failed", socket, ex);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// A cheap check outside the lock skips the wait when there is nothing to send; the flush
        /// itself runs under _sendLock.
        /// </summary>
        private async Task FlushQueuedMessagesAsync(WebSocket socket, CancellationToken token)
        {
            if (!IsSocketReady(socket) || _queue.IsEmpty)
                return;

            await _sendLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                await FlushQueueUnsafeAsync(socket, token).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// The caller must hold _sendLock. Each message is peeked, sent, then dequeued, so one that
        /// fails stays at the head for the next attempt, and the loop stops at the first WebSocket
        /// or dispose failure. For example, with three messages queued and the second failing, the
        /// first is removed and the second and third remain in order.
        /// </summary>
        private async Task FlushQueueUnsafeAsync(WebSocket socket, CancellationToken token)
        {
            // Also stops as soon as the socket leaves the Open or CloseReceived state.
            while (IsSocketReady(socket) && _queue.TryPeek(out var payload))
            {
                var bytes = Encoding.UTF8.GetBytes(payload);

                try
                {
                    LogSendingMessage(payload);
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, GetSafeSendCancellationToken(token)).ConfigureAwait(false);
                    // The peeked entry is the one removed, because this is the only place that
                    // dequeues and it always runs under the lock.
                    _queue.TryDequeue(out _);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (WebSocketException wsEx)
                {
                    _log.Warn("Failed to flush queued message. Will retry when the client is ready.", wsEx);
                    break;
                }
                catch (ObjectDisposedException odEx)
                {
                    _log.Warn("Socket disposed while flushing queued messages. Will retry when the client reconnects.", odEx);
                    break;
                }
            }
        }

        /// <summary>
        /// Skips blank payloads and logs each outgoing message with an invariant round-trip
        /// timestamp.
        /// </summary>
        private void LogSendingMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return;
            var timestamp = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture);
            _log.Info($"[{timestamp}] Sending message to client: {json}");
        }

        /// <summary>
        /// The reason appears in parentheses when given, for example "(no active client)".
        /// </summary>
        private void LogQueuedMessage(string json, string reason)
        {
            if (string.IsNullOrWhiteSpace(json))
                return;
            if (string.IsNullOrWhiteSpace(reason))
            {
                _log.Info($"Queuing message for client: {json}");
                return;
            }

            _log.Info($"Queuing message for client ({reason}): {json}");
        }
        /// <summary>
        /// Returns CancellationToken.None for any cancelable token and passes a non-cancelable
        /// token through unchanged. The token given to SendAsync can therefore never be cancelled,
        /// so sends in this class stop only on socket errors, not on a client's token.
        /// </summary>
        private static CancellationToken GetSafeSendCancellationToken(CancellationToken token)
        {
            return token.CanBeCanceled ? CancellationToken.None : token;
        }
    }
}
