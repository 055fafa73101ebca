/*
 * Loads a caller-ID driver by reflection from a configured path, opens it on a serial port, and
 * forwards its status and number callbacks to WebSocket clients as JSON-ready objects. Start saves
 * the token that later sends use and creates the session. Stop disposes the session. Errors while
 * starting, stopping and sending are swallowed, so a missing or broken driver leaves the service
 * idle instead of throwing.
 */
using System;
using System.Globalization;
using System.Threading;
using AlreLix.Models;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    /// <summary>
    /// Manages caller-ID driver sessions and publishes real-time status and number updates.
    /// </summary>
    public class CallerIdService : ICallerIdService
    {
        private readonly IWebSocketServer _wsServer;
        private CallerIdDriverSession _driverSession;
        /// <summary>
        /// Saved by Start and passed to every callback send; it stays at its default until Start
        /// runs.
        /// </summary>
        private CancellationToken _token;

        /// <summary>
        /// Creates the caller-ID service runtime.
        /// </summary>
        /// <param name="wsServer">WebSocket server used to publish status updates.</param>
        public CallerIdService(IWebSocketServer wsServer)
        {
            _wsServer = wsServer;
        }

        /// <summary>
        /// Starts the configured caller-ID driver session.
        /// </summary>
        /// <param name="settings">Current agent settings including COM and driver options.</param>
        /// <param name="token">Cancellation token used for operation lifetime.</param>
        public void Start(AgentSettings settings, CancellationToken token)
        {
            _token = token;

            // With no driver path, caller ID stays off and no session is created.
            if (string.IsNullOrWhiteSpace(settings.CallerIdDriverPath))
                return;

            try
            {
                CallerIdDriverAssemblyResolver.RegisterDriverPath(settings.CallerIdDriverPath);
                _driverSession = CallerIdReflectionBridge.TryCreateSession(
                    settings.CallerIdDriverPath,
                    settings.CallerIdModel,
                    OnStatusChanged,
                    OnNumberChanged);

                // TryCreateSession can return null, in which case nothing is started.
                _driverSession?.Start(settings.CallerIdComPort, settings.CallerIdBaudRate);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops the active caller-ID driver session.
        /// </summary>
        public void Stop()
        {
            try
            {
                _driverSession?.Dispose();
                _driverSession = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Declared async void because it is handed to the driver as a callback; the send is
        /// wrapped so that failures do not leave the callback.
        /// </summary>
        private async void OnStatusChanged(int lineNumber, string status, string number)
        {
            var payload = new
            {
                Type = "callerIdStatus",
                LineNumber = lineNumber,
                Number = number ?? string.Empty,
                Status = status ?? string.Empty,
                Timestamp = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture)
            };

            try
            {
                await _wsServer.SendToClientAsync(payload, _token);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every change sends a callerIdNumber message, and a non-blank number also sends
        /// callerIdIncoming with the same line, status and timestamp. For example, number "123"
        /// produces two messages, while a null number produces one with an empty Number. Note that
        /// the number and status parameters come in the opposite order from OnStatusChanged.
        /// </summary>
        private async void OnNumberChanged(int lineNumber, string number, string status)
        {
            var normalizedNumber = number ?? string.Empty;
            var normalizedStatus = status ?? string.Empty;
            var timestamp = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture);

            var payload = new
            {
                Type = "callerIdNumber",
                LineNumber = lineNumber,
                Number = normalizedNumber,
                Status = normalizedStatus,
                Timestamp = timestamp
            };

            try
            {
                await _wsServer.SendToClientAsync(payload, _token);

                if (string.IsNullOrWhiteSpace(normalizedNumber))
                {
                    return;
                }

                var incomingPayload = new
                {
                    Type = "callerIdIncoming",
                    LineNumber = lineNumber,
                    Number = normalizedNumber,
                    Status = normalizedStatus,
                    Timestamp = timestamp
                };

                await _wsServer.SendToClientAsync(incomingPayload, _token);
            }
            catch
            {
            }
        }
    }
}
