/*
 * Keeps one current POS scale listener and forwards each weight it reports to websocket clients as
 * a JSON message. Start first stops any current listener and checks that the configured model is
 * one it can drive. It then creates, subscribes and starts a new listener under the lock that Stop
 * also takes. Every forwarded message reuses the model and cancellation token saved at that point.
 */
using System;
using System.Globalization;
using System.Threading;
using log4net;
using AlreLix.Models;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public class PosScaleService : IPosScaleService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(PosScaleService));
        private readonly IWebSocketServer _webSocketServer;
        private readonly object _sync = new();
        private IPosScaleListener? _listener;
        private CancellationToken _token;
        private PosScaleType _activeType;

        public PosScaleService(IWebSocketServer webSocketServer)
        {
            _webSocketServer = webSocketServer;
        }

        public void Start(AgentSettings settings, CancellationToken token)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            Stop();

            var posScale = settings.PosScale ?? new PosScaleSettings();
            // An unsupported model, a blank port or a non-positive baud rate returns here quietly
            // with no listener, instead of letting the factory throw.
            if (!CanStart(posScale))
                return;

            lock (_sync)
            {
                _token = token;
                _activeType = posScale.Model;
                _listener = PosScaleListenerFactory.Create(posScale);
                _listener.WeightReceived += OnWeightReceived;
                // If Start throws, the listener is already stored and subscribed, so the next Stop
                // still unsubscribes and disposes it.
                _listener.Start();
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_listener == null)
                {
                    _activeType = PosScaleType.NoPosScale;
                    return;
                }

                // Unsubscribing before Dispose keeps readings raised during shutdown from being
                // forwarded.
                _listener.WeightReceived -= OnWeightReceived;
                _listener.Dispose();
                _listener = null;
                _activeType = PosScaleType.NoPosScale;
            }
        }

        private static bool CanStart(PosScaleSettings posScale)
        {
            if (posScale.Model == PosScaleType.Simulator)
                return true;

            // The pattern covers the same nine models as the factory's switch, and both && checks
            // apply to all of them, including DigiM1, which ignores the baud rate but still needs
            // it positive.
            return posScale.Model is PosScaleType.SadrKara
                or PosScaleType.TakinArka
                or PosScaleType.Vista
                or PosScaleType.VistaU
                or PosScaleType.T7
                or PosScaleType.OldTozin
                or PosScaleType.ZEQB
                or PosScaleType.VistaBOld
                or PosScaleType.DigiM1
                && !string.IsNullOrWhiteSpace(posScale.ComPort)
                && posScale.BaudRate > 0;
        }

        /// <summary>
        /// The listener that raises the event cannot await this async void method, so every
        /// exception is caught and logged here.
        /// </summary>
        private async void OnWeightReceived(object? sender, PosScaleWeightEventArgs e)
        {
            try
            {
                // weight carries the N3 text and value the raw decimal; the listeners shown here
                // pass false for stability, so their messages say "changing".
                var payload = new
                {
                    fn = "posScale.weight",
                    model = _activeType.ToString(),
                    weight = e.Weight,
                    value = e.Value,
                    unit = "kg",
                    isStable = e.IsStable,
                    status = e.IsStable ? "stable" : "changing"
                };

                _log.Debug($"POS scale weight received. Model={_activeType}, Weight={e.Weight}, Value={e.Value}, IsStable={e.IsStable}");
                await _webSocketServer.SendToClientAsync(payload, _token);
                _log.Debug($"POS scale payload dispatched to websocket clients. Model={_activeType}, Weight={e.Weight}");
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to forward POS scale reading. Model={_activeType}, Weight={e.Weight}", ex);
            }
        }
    }

    public sealed class PosScaleWeightEventArgs : EventArgs
    {
        public PosScaleWeightEventArgs(decimal value, bool isStable = false)
        {
            Value = value;
            IsStable = isStable;
            // N3 with the invariant culture gives three decimals and comma group separators: 1.25
            // becomes "1.250" and 1234.5 becomes "1,234.500".
            Weight = value.ToString("N3", CultureInfo.InvariantCulture);
        }

        public decimal Value { get; }
        public string Weight { get; }
        public bool IsStable { get; }
    }
}
