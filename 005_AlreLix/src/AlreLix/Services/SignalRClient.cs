/*
 * Connects to a SignalR hub named by the last path segment of the configured URL and listens for
 * getNotification messages. Each message is parsed as JSON and passed to HandleNotification, which
 * finds notification.notificationName without regard to case. A kitchen-printer name is logged and
 * ignored, and every path returns a completed task. StopAsync tears the connection down and clears
 * both fields so that StartAsync can build a new one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlreLix.Services.Interfaces;
using AlreLix.Models;

namespace AlreLix.Services
{
    public class SignalRClient : ISignalRClient
    {
        private HubConnection _connection;
        private IHubProxy _hubProxy;
        private static readonly ILog _log = LogManager.GetLogger(typeof(SignalRClient));

        public SignalRClient()
        {

        }

        public async Task StartAsync(AgentSettings settings, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(settings.SignalRUrl))
            {
                return; // Skip connection if URL is empty
            }

            var uri = new Uri(settings.SignalRUrl);

            // For a URL ending in "/signalr/orderHub" the hub name is "orderHub", and cutting that
            // name plus its slash leaves the URL ending at "/signalr" for the connection.
            var hubName = uri.Segments[uri.Segments.Length - 1].Trim('/');
            var hosReceiverUrl = settings.SignalRUrl.Substring(0, settings.SignalRUrl.Length - hubName.Length - 1);

            _connection = new HubConnection(hosReceiverUrl);
            _hubProxy = _connection.CreateHubProxy(hubName);

            // Runs for each pushed message; JSON that fails to parse throws inside the try below
            // and is only logged.
            _hubProxy.On<string>("getNotification", (message) =>
            {
                try
                {
                    var ntfData = JsonConvert.DeserializeObject<JObject>(message);
                    if (ntfData != null)
                        HandleNotification(ntfData, token)
                            .ContinueWith(t =>
                            {
                                // Errors from the returned task are logged by this continuation,
                                // which runs only when the task fails.
                                if (t.Exception != null)
                                    _log.Error("HandleNotification error", t.Exception);
                            }, TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception ex)
                {
                    _log.Error("HandleNotification error", ex);
                }
            });

            await _connection.Start();
        }

        public Task StopAsync()
        {
            if (_connection != null)
            {
                try
                {
                    // Errors from Stop or Dispose are swallowed and the fields are cleared anyway,
                    // so a failed shutdown does not block a later start.
                    _connection.Stop();
                    _connection.Dispose();
                }
                catch { }
                _connection = null;
                _hubProxy = null;
            }
            return Task.CompletedTask;
        }

        private Task HandleNotification(JObject element, CancellationToken token)
        {
            if (!TryGetPropertyCI(element, "notification", out var notificationElement))
                return Task.CompletedTask;

            // The cast throws when notification is not a JSON object; because this method is not
            // async, the exception reaches the catch in the getNotification handler.
            if (!TryGetPropertyCI((JObject)notificationElement, "notificationName", out var notificationNameElement))
                return Task.CompletedTask;

            var notificationName = notificationNameElement.ToString();
            if (string.Equals(notificationName, "App.KitchenPrinterNotification", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info("Ignoring App.KitchenPrinterNotification notification.");
                return Task.CompletedTask;
            }

            return Task.CompletedTask;
        }

        private static bool TryGetPropertyCI(JObject element, string name, out JToken value)
        {
            // A linear scan; when several property names differ only by case, the first in
            // document order wins.
            foreach (var property in element.Properties())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }

            value = null;
            return false;
        }
    }
}
