/*
 * Runs the service's real dependency container and HTTP API for one test. The private constructor
 * builds the services against a fresh temp data folder and fixed settings. StartAsync picks a
 * loopback port and starts the program, SendAsync posts JSON and parses the reply, and
 * DisposeAsync stops everything and removes the folder. FixedSettings hands the service the test's
 * settings and discards any save, so real configuration is left alone.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using AlreLix.Models;
using AlreLix.Services.Interfaces;

namespace AlreLix.Core.Tests
{
    // EvvoDorService's services and API on a free port of 127.0.0.1, with a database in a temp folder.
    public sealed class ApiHost : IAsyncDisposable
    {
        /// <summary>
        /// Its token is passed to Program.StartAsync, and DisposeAsync cancels it first.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private ApiHost(AgentSettings settings)
        {
            // DataDirectory's initializer has already run here, so each host gets its own
            // GUID-named folder.
            Directory.CreateDirectory(DataDirectory);
            Services = EvvoDorService.Program.ConfigureServices(new FixedSettings(settings), DataDirectory);
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{settings.ApiPort}"), Timeout = TimeSpan.FromSeconds(30) };
            // The managed HttpListener (Linux) now and then drops a kept-alive connection under load; http.sys, where the service runs, does not.
            Http.DefaultRequestHeaders.ConnectionClose = true;
            // StartAsync's default key is empty, and with an empty key no Authorization header is
            // sent.
            if (!string.IsNullOrEmpty(settings.ApiBearerKey))
            {
                Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiBearerKey);
            }
        }

        public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "alrelix-" + Guid.NewGuid().ToString("N"));

        public ServiceProvider Services { get; }

        public HttpClient Http { get; }

        public static async Task<ApiHost> StartAsync(string bearerKey = "")
        {
            var host = new ApiHost(new AgentSettings { WebSocketIp = "127.0.0.1", ApiPort = LoopbackPort.Free(), ApiBearerKey = bearerKey });
            await EvvoDorService.Program.StartAsync(host.Services, host._cts.Token);
            return host;
        }

        public async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            }

            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // An empty or whitespace body gives a default JsonElement whose ValueKind is
            // Undefined. Clone keeps a parsed element usable on its own after the document it came
            // from is dropped.
            return (response.StatusCode, string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone());
        }

        public async ValueTask DisposeAsync()
        {
            // The program is cancelled and stopped before the client and container go. SQLite's
            // pools are then cleared so no pooled connection holds the database file when the
            // folder is deleted.
            _cts.Cancel();
            await EvvoDorService.Program.StopAsync(Services);
            Http.Dispose();
            await Services.DisposeAsync();
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(DataDirectory, true);
        }
    }

    internal sealed class FixedSettings : ISettingsService
    {
        private readonly AgentSettings _settings;

        public FixedSettings(AgentSettings settings) => _settings = settings;

        public AgentSettings LoadSettings() => _settings;

        /// <summary>
        /// Saves are discarded and auto-start always reads false, so nothing the service does
        /// reaches persistent settings.
        /// </summary>
        public void SaveSettings(AgentSettings settings) { }

        public bool GetAutoStart() => false;

        public void SetAutoStart(bool enabled) { }
    }
}
