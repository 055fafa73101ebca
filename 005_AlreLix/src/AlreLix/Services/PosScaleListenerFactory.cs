/*
 * Builds the listener that matches a POS scale model, after checking the settings that model
 * needs. The simulator is returned before any port check, so it works with an empty COM port or a
 * zero baud rate. Every other model needs a non-blank trimmed port and a positive baud rate before
 * the switch picks a class, and a model the switch does not list throws.
 */
using System;
using AlreLix.Models;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public static class PosScaleListenerFactory
    {
        public static IPosScaleListener Create(PosScaleSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            if (settings.Model == PosScaleType.Simulator)
                return new SimulatorPosScaleListener();

            // Listeners get the trimmed port, so " COM3 " reaches them as "COM3".
            var comPort = settings.ComPort?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(comPort))
                throw new InvalidOperationException("COM Port را وارد کنید.");

            if (settings.BaudRate <= 0)
                throw new InvalidOperationException("Baud Rate معتبر نیست.");

            return settings.Model switch
            {
                PosScaleType.TakinArka => new TakinArkaListener(comPort, settings.BaudRate),
                PosScaleType.DigiM1 => new DigiM1Listener(comPort),
                PosScaleType.ZEQB => new ZeqbListener(comPort, settings.BaudRate),
                PosScaleType.SadrKara or PosScaleType.Vista or PosScaleType.VistaU or PosScaleType.T7
                or PosScaleType.OldTozin or PosScaleType.VistaBOld
                => new LegacyPolledPosScaleListener(comPort, settings.BaudRate, settings.Model),
                _ => throw new InvalidOperationException($"اتصال مستقیم برای مدل {settings.Model.ToDisplayName()} پشتیبانی نمی‌شود.")
            };
        }
    }
}
