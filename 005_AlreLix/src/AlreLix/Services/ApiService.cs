/*
 * Hosts an HTTP listener that serves a bearer-protected API, a swagger page, and websocket
 * upgrades that it hands to an injected server. StartAsync and StopAsync share a semaphore so only
 * one of them replaces or closes the listener at a time. StartAsync closes any earlier listener,
 * binds a prefix built from the settings, and starts a background accept loop. Each accepted
 * request runs on a pool task: preflight and websocket requests are answered there, and the rest
 * go to HandleRequestAsync. HandleRequestAsync routes by path segments to static helper classes.
 * The _settings field is replaced on each start and read for the bearer key on every API request.
 */
using WelvoLia.Api;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AlreLix.Ef;
using AlreLix.Helpers;
using AlreLix.Models;
using AlreLix.Services.ApiHelpers;
using AlreLix.Services.ApiHelpers.Dtos;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public class ApiService : IApiService
    {
        /// <summary>
        /// Used whenever settings.ApiPort is zero or negative.
        /// </summary>
        private const int DefaultApiPort = 5005;
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ApiService));
        /// <summary>
        /// Newtonsoft settings used only by WriteProblemAsync; null properties are left out of
        /// error bodies.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly Func<AgentDbContext> _dbContextFactory;
        private readonly ISettingsService _settingsService;
        private readonly IWebSocketServer _webSocketServer;
        /// <summary>
        /// System.Text.Json options passed to the transaction-hold helper: camelCase names,
        /// case-insensitive reads, nulls skipped.
        /// </summary>
        private readonly JsonSerializerOptions _serializerOptions;
        /// <summary>
        /// Initial and maximum count of 1 makes this a mutex around starting and stopping.
        /// </summary>
        private readonly SemaphoreSlim _lifecycleLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Swapped out atomically by StopListenerInternal, so StopAsync, a failed start and the
        /// cancellation callback can all call it and the listener is closed once.
        /// </summary>
        private HttpListener _listener;
        /// <summary>
        /// Accept-loop task from the latest start; StopAsync awaits it and then clears it.
        /// </summary>
        private Task _listenerTask;
        private TransactionHoldApiHelper _transactionHoldApiHelper;
        /// <summary>
        /// Loaded in the constructor and replaced by StartAsync; HandleRequestAsync reads
        /// ApiBearerKey from here, not from the settings captured by the accept loop.
        /// </summary>
        private AgentSettings _settings;

        /// <summary>
        /// webSocketServer is optional; without it, websocket upgrade requests are answered with
        /// 400.
        /// </summary>
        public ApiService(Func<AgentDbContext> dbContextFactory, ISettingsService settingsService, IWebSocketServer webSocketServer = null)
        {
            _dbContextFactory = dbContextFactory;
            _settingsService = settingsService;
            _webSocketServer = webSocketServer;
            _serializerOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                IgnoreNullValues = true,
                WriteIndented = false
            };

            // Static repository setup runs once for each constructed service, before any listener
            // is started.
            ScaleRepository.Configure(dbContextFactory);
            InvoiceRepository.Configure(dbContextFactory);

            _settings = _settingsService.LoadSettings();
        }

        /// <summary>
        /// Built on first use with the shared factory and options, then reused for later
        /// TransactionHolds requests.
        /// </summary>
        private TransactionHoldApiHelper HoldApiHelper
        {
            get
            {
                return _transactionHoldApiHelper ?? (_transactionHoldApiHelper = new TransactionHoldApiHelper(_dbContextFactory, _serializerOptions));
            }
        }
        public async Task StartAsync(AgentSettings settings, CancellationToken cancellationToken)
        {
            // The wait ignores cancellationToken, so a start still waits while another start or
            // stop holds the lock.
            await _lifecycleLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Any earlier listener is closed first, so a restart with new settings does not
                // leave the old prefix bound.
                StopListenerInternal();
                _settings = settings;

                var bindIp = string.IsNullOrWhiteSpace(settings.WebSocketIp) || settings.WebSocketIp == "0.0.0.0" ? "*" : settings.WebSocketIp;
                var listener = new HttpListener();
                listener.Prefixes.Clear();
                var port = settings.ApiPort > 0 ? settings.ApiPort : DefaultApiPort;
                listener.Prefixes.Add($"http://{bindIp}:{port}/");
                listener.Start();

                _listener = listener;
                _log.Info($"ApiService listener started on http://{bindIp}:{port}/");

                // The listener instance is passed directly, so the loop keeps reading this
                // instance even after _listener is cleared.
                _listenerTask = Task.Run(() => ListenAsync(listener, settings, cancellationToken));
            }
            catch (Exception ex)
            {
                // The exception is rethrown so the caller sees the start failure; the finally
                // block still releases the lock.
                _log.Error("ApiService failed to start listener.", ex);
                StopListenerInternal();
                throw;
            }
            finally
            {
                _lifecycleLock.Release();
            }
        }

        public async Task StopAsync()
        {
            // The lock is held only while closing; the loop task is awaited after the release, so
            // waiting for it does not block a new StartAsync.
            await _lifecycleLock.WaitAsync().ConfigureAwait(false);
            try
            {
                StopListenerInternal();
            }
            finally
            {
                _lifecycleLock.Release();
            }

            // Closing the listener makes the pending GetContextAsync throw, which ends
            // ListenAsync; this await waits for that exit.
            if (_listenerTask != null)
            {
                try
                {
                    await _listenerTask.ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Exceptions from the loop are only logged at debug level, so StopAsync does
                    // not throw for them.
                    _log.Debug("ApiService listener stopped with exception.", ex);
                }
                finally
                {
                    _listenerTask = null;
                }
            }
        }

        private void StopListenerInternal()
        {
            // Exchange returns the old value and leaves null, so later callers return at the null
            // check.
            var listener = Interlocked.Exchange(ref _listener, null);
            if (listener == null)
            {
                return;
            }

            try
            {
                // Stop and then Close; an ObjectDisposedException means the listener was already
                // closed and is ignored.
                listener.Stop();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                _log.Debug("ApiService listener stop error.", ex);
            }

            try
            {
                listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                _log.Debug("ApiService listener close error.", ex);
            }
        }

        private async Task ListenAsync(HttpListener listener, AgentSettings settings, CancellationToken token)
        {
            // Cancelling the token closes the listener, which breaks the await below; the
            // registration is removed when the loop exits.
            using (token.Register(StopListenerInternal))
            {
                while (!token.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try
                    {
                        var contextTask = listener.GetContextAsync();
                        // ObjectDisposedException and HttpListenerException both end the loop
                        // quietly as a stopped listener; any other error is logged and accepting
                        // continues.
                        context = await contextTask.ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        _log.Error("ApiService listener error while accepting context.", ex);
                        continue;
                    }

                    _log.Info($"ApiService accepted request: {context.Request.HttpMethod} {context.Request.RawUrl}");

                    // Started without awaiting, so a slow request does not delay the next accept;
                    // errors are caught inside ProcessRequestAsync.
                    _ = Task.Run(() => ProcessRequestAsync(context, settings, token));
                }
            }
        }

        private static void SetCorsHeaders(HttpListenerResponse response)
        {
            response.Headers["Access-Control-Allow-Origin"] = "*";
            response.Headers["Access-Control-Allow-Methods"] = "GET,POST,PUT,DELETE,OPTIONS";
            response.Headers["Access-Control-Allow-Headers"] = "Content-Type,Authorization";
        }

        private async Task ProcessRequestAsync(HttpListenerContext context, AgentSettings settings, CancellationToken token)
        {
            try
            {
                // Set before any branch, so the preflight, websocket-rejection and error replies
                // all carry the CORS headers.
                SetCorsHeaders(context.Response);

                // A preflight request gets 200 with no body, before any bearer check.
                if (string.Equals(context.Request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.OK;
                    context.Response.Close();
                    return;
                }

                // Websocket upgrades are taken before the /api/ routing, so the bearer check in
                // HandleRequestAsync does not apply to them; AcceptClientAsync takes over the
                // context.
                if (context.Request.IsWebSocketRequest)
                {
                    if (_webSocketServer == null)
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        context.Response.Close();
                        return;
                    }

                    _log.Info($"ApiService accepted websocket request: {context.Request.RawUrl}");
                    await _webSocketServer.AcceptClientAsync(context, settings, token).ConfigureAwait(false);
                    return;
                }

                if (context != null)
                {
                    // HandleRequestAsync runs on another pool task and takes ownership of the
                    // response from here, disposing it when it finishes.
                    _ = Task.Run(async () => await HandleRequestAsync(context, token), token);
                }
            }
            catch (Exception ex)
            {
                _log.Error("ApiService failed to process request.", ex);
                // A 500 JSON body is written only if the output stream still accepts writes.
                if (context.Response.OutputStream.CanWrite)
                {
                    var detail = ExceptionDetailFormatter.Build(ex, true);
                    await ApiServerHelper.WriteJsonAsync(context.Response, ApiServerHelper.CreateErrorResponse<object>("An unexpected error occurred.", detail, "ServerError"), HttpStatusCode.InternalServerError).ConfigureAwait(false);
                }
            }
        }

        private async Task HandleRequestAsync(HttpListenerContext context, CancellationToken token)
        {
            // Disposing the response closes it and sends the status and body already set, on every
            // branch including the early returns.
            using (var response = context.Response)
            {
                try
                {
                    var url = context.Request.Url;
                    if (url == null)
                    {
                        await WriteProblemAsync(response, HttpStatusCode.BadRequest, "Invalid request.").ConfigureAwait(false);
                        return;
                    }

                    // Only the path is used for routing; the query string plays no part.
                    var path = url.AbsolutePath ?? string.Empty;

                    // The bare root redirects to the swagger UI.
                    if (path.Equals("/", StringComparison.Ordinal))
                    {
                        response.Redirect("/swagger");
                        return;
                    }
                    // Swagger paths are served before the bearer check, so the docs and assets
                    // need no key.
                    if (path.StartsWith("/swagger", StringComparison.OrdinalIgnoreCase))
                    {
                        await HandleSwaggerAsync(response, path).ConfigureAwait(false);
                        return;
                    }
                    if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                    {
                        await WriteProblemAsync(response, HttpStatusCode.NotFound, "Endpoint not found.").ConfigureAwait(false);
                        return;
                    }

                    // The check applies only to /api/ paths, and only when a key is configured; a
                    // blank or whitespace key turns it off.
                    if (!string.IsNullOrWhiteSpace(_settings.ApiBearerKey) && !IsAuthorized(context.Request, _settings.ApiBearerKey))
                    {
                        response.Headers["WWW-Authenticate"] = "Bearer";
                        await WriteProblemAsync(response, HttpStatusCode.Unauthorized, "دسترسی غیرمجاز.").ConfigureAwait(false);
                        return;
                    }

                    // For example, "/api/scales/workstations/3" becomes
                    // ["api","scales","workstations","3"]; repeated or trailing slashes add no
                    // empty entries.
                    var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (segments.Length < 2)
                    {
                        await WriteProblemAsync(response, HttpStatusCode.NotFound, "Endpoint not found.").ConfigureAwait(false);
                        return;
                    }
                    // The fifth segment, if present, is the route id and any later segments are
                    // ignored; for example, /api/services/app/TransactionHolds/GetAll gives
                    // routeId "GetAll". This route does not get the 30-second timeout below.
                    if (segments.Length >= 4 &&
                        segments[0].Equals("api", StringComparison.OrdinalIgnoreCase) &&
                        segments[1].Equals("services", StringComparison.OrdinalIgnoreCase) &&
                        segments[2].Equals("app", StringComparison.OrdinalIgnoreCase) &&
                        segments[3].Equals("TransactionHolds", StringComparison.OrdinalIgnoreCase))
                    {
                        var routeId = segments.Length > 4 ? segments[4] : string.Empty;
                        await HoldApiHelper.HandleTransactionHoldsAsync(routeId, context, token).ConfigureAwait(false);
                        return;
                    }
                    using (var localToken = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // Every other route gets a token that cancels after 30 seconds or when the
                        // server token cancels, whichever comes first.
                        localToken.CancelAfter(TimeSpan.FromSeconds(30));

                        // This match is case-sensitive, unlike the checks above, so "/api/Scales"
                        // falls through to the 404 default.
                        switch (segments[1])
                        {
                            case "scales":
                                if (segments.Length >= 3 && segments[2].Equals("workstations", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Drops "scales" so the workstation helper sees the same
                                    // layout as a direct call: ["api","scales","workstations","3"]
                                    // becomes ["api","workstations","3"].
                                    var workstationSegments = new string[segments.Length - 1];
                                    workstationSegments[0] = segments[0];
                                    Array.Copy(segments, 2, workstationSegments, 1, segments.Length - 2);
                                    await ScaleApiHelper.HandleWorkstationsAsync(context, response, workstationSegments, localToken.Token).ConfigureAwait(false); // Pass segments for "scales/workstations/..."
                                    return;
                                }
                                await ScaleApiHelper.HandleScalesAsync(context, response, segments, localToken.Token).ConfigureAwait(false); // Default to scales endpoint
                                break;
                            case "sms":
                                await SmsApiHelper.HandleSmsAsync(context, response, segments, localToken.Token).ConfigureAwait(false);
                                break;
                            case "sales":
                                await ScaleApiHelper.HandleSalesAsync(context, response, segments, localToken.Token).ConfigureAwait(false);
                                break;
                            case "workstations":
                                await ScaleApiHelper.HandleWorkstationsAsync(context, response, segments, localToken.Token).ConfigureAwait(false);
                                break;
                            default:
                                await WriteProblemAsync(response, HttpStatusCode.NotFound, "Endpoint not found.").ConfigureAwait(false);
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The formatted detail is both logged and sent back in the 500 message.
                    var detail = (ExceptionDetailFormatter.Build(ex, true));
                    _log.Error($"Unhandled error while processing API request{Environment.NewLine}{detail}", ex);
                    // If the stream no longer accepts writes, the error is only logged.
                    if (!response.OutputStream.CanWrite)
                    {
                        return;
                    }
                    await WriteProblemAsync(response, HttpStatusCode.InternalServerError, $"Internal server error.{Environment.NewLine}{detail}").ConfigureAwait(false);
                }
            }
        }

        private static async Task HandleSwaggerAsync(HttpListenerResponse response, string path)
        {
            // Only three exact paths are matched; any other /swagger path, including /swagger
            // itself, gets the HTML page.
            if (path.Equals("/swagger/v1/swagger.json", StringComparison.OrdinalIgnoreCase))
            {
                response.ContentType = "application/json";
                await WriteStringAsync(response, ApiServerHelper.ReadSwaggerJson()).ConfigureAwait(false);
                return;
            }

            if (path.Equals("/swagger/swagger-ui-bundle.min.js", StringComparison.OrdinalIgnoreCase))
            {
                await WriteSwaggerAssetAsync(response, "swagger-ui-bundle.min.js", "application/javascript; charset=utf-8").ConfigureAwait(false);
                return;
            }

            if (path.Equals("/swagger/swagger-ui.min.css", StringComparison.OrdinalIgnoreCase))
            {
                await WriteSwaggerAssetAsync(response, "swagger-ui.min.css", "text/css; charset=utf-8").ConfigureAwait(false);
                return;
            }

            response.ContentType = "text/html; charset=utf-8";
            await WriteStringAsync(response, ApiServerHelper.GetSwaggerHtml()).ConfigureAwait(false);
        }

        private static async Task WriteSwaggerAssetAsync(HttpListenerResponse response, string fileName, string contentType)
        {
            string resolvedPath = ApiServerHelper.GetSwaggerUiAssetPath(fileName);

            // The 404 message names the missing file and the application base directory.
            if (!System.IO.File.Exists(resolvedPath))
            {
                await WriteProblemAsync(response, HttpStatusCode.NotFound, $"Swagger asset '{fileName}' was not found in '{AppContext.BaseDirectory}'.").ConfigureAwait(false);
                return;
            }

            response.ContentType = contentType;
            // The asset is read as UTF-8 text and re-encoded as UTF-8 by WriteStringAsync.
            var asset = System.IO.File.ReadAllText(resolvedPath, Encoding.UTF8);
            await WriteStringAsync(response, asset).ConfigureAwait(false);
        }

        private static async Task WriteProblemAsync(HttpListenerResponse response, HttpStatusCode statusCode, string message)
        {
            response.StatusCode = (int)statusCode;
            response.ContentType = "application/json";
            // The body has the form {"message": ...}.
            var payload = JsonConvert.SerializeObject(new { message }, SerializerSettings);
            await WriteStringAsync(response, payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Encoding.UTF8.GetBytes adds no byte order mark; the caller sets ContentType, and the
        /// response is closed by whoever owns it.
        /// </summary>
        private static Task WriteStringAsync(HttpListenerResponse response, string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            return response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The scheme match ignores case, while the token must match the key exactly after
        /// trimming; for example, with key "abc" the header "bearer  abc " passes and "Basic abc"
        /// fails.
        /// </summary>
        internal static bool IsAuthorized(HttpListenerRequest request, string bearerKey)
        {
            var header = request.Headers["Authorization"];
            if (string.IsNullOrWhiteSpace(header))
            {
                return false;
            }

            const string scheme = "Bearer ";
            if (!header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var token = header.Substring(scheme.Length).Trim();
            return string.Equals(token, bearerKey, StringComparison.Ordinal);
        }
    }
}
