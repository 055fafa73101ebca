/*
 * Watches one PC/SC smart-card reader on a background thread and reports each newly presented
 * card's serial, as an uppercase hex string, to a callback. Start checks once on the caller's
 * thread that a PC/SC context can be opened, then launches PollLoop. PollLoop opens its own
 * context, picks a reader by name, and waits on SCardGetStatusChange. When a card arrives,
 * HandleCardPresent connects, reads the serial, drops repeats through ShouldEmit, sounds the
 * reader and invokes the callback. Dispose signals the stop event and joins the thread, which then
 * releases its context.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using GS.CSharpPCSC;

namespace Dallerel
{
    internal sealed class Acr120Reader : IDisposable
    {
        /// <summary>
        /// PC/SC values passed straight to the native calls; ErrorTimeout is the result
        /// SCardGetStatusChange gives when its wait ends with no state change.
        /// </summary>
        private const uint ScopeSystem = 2;
        private const uint ShareShared = 2;
        private const uint ProtocolT0 = 1;
        private const uint ProtocolT1 = 2;
        private const uint LeaveCard = 0;
        private const uint StateChanged = 2;
        private const uint StatePresent = 32;
        private const int ErrorTimeout = unchecked((int)0x8010000A);

        private static readonly TimeSpan DuplicateSuppressionWindow = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan PollTimeout = TimeSpan.FromMilliseconds(500);

        private readonly string _deviceName;
        private readonly string _readerHint;
        private readonly Action<string> _onCardDetected;
        /// <summary>
        /// Set only by Dispose; the poll loop checks it before each status wait, so stopping takes
        /// effect within about one poll cycle.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private readonly object _sync = new object();

        private Thread _worker;
        private bool _running;
        private bool _disposed;
        /// <summary>
        /// Last emitted serial and its UTC time, read and written only under _sync inside
        /// ShouldEmit.
        /// </summary>
        private string _lastSerial;
        private DateTime _lastSerialTimestamp;

        public Acr120Reader(string deviceName, string readerHint, Action<string> onCardDetected)
        {
            // The device name is the source tag on every log entry, so it falls back to a fixed
            // label when none is given.
            _deviceName = string.IsNullOrEmpty(deviceName) ? "ACR120" : deviceName;
            _readerHint = readerHint;
            _onCardDetected = onCardDetected ?? throw new ArgumentNullException(nameof(onCardDetected));
        }

        public bool Start()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(Acr120Reader));
            }

            // A second Start while the worker runs does nothing and still reports success.
            if (_running)
            {
                return true;
            }

            IntPtr context;
            // Probe once on the caller thread to surface immediate pinvoke issues.
            int result = PcscNativeMethods.SCardEstablishContext(ScopeSystem, IntPtr.Zero, IntPtr.Zero, out context);
            if (result != 0)
            {
                Microsoft.PointOfService.Logger.Error(_deviceName, "SCardEstablishContext failed with 0x" + result.ToString("X8"));
                return false;
            }

            // The probe context is released at once because the worker opens its own. A later
            // failure on the worker, such as finding no reader, is only logged; Start has already
            // returned true.
            if (context != IntPtr.Zero)
            {
                PcscNativeMethods.SCardReleaseContext(context);
            }

            _stopEvent.Reset();
            _worker = new Thread(PollLoop)
            {
                IsBackground = true,
                Name = "ACR120-PCSC"
            };
            _worker.Start();
            _running = true;
            return true;
        }

        private void PollLoop()
        {
            IntPtr context = IntPtr.Zero;
            try
            {
                int result = PcscNativeMethods.SCardEstablishContext(ScopeSystem, IntPtr.Zero, IntPtr.Zero, out context);
                if (result != 0)
                {
                    Microsoft.PointOfService.Logger.Error(_deviceName, "SCardEstablishContext failed with 0x" + result.ToString("X8"));
                    return;
                }

                string readerName = ResolveReaderName(context);
                if (string.IsNullOrEmpty(readerName))
                {
                    Microsoft.PointOfService.Logger.Warn(_deviceName, "No PC/SC reader found for ACR120.");
                    return;
                }

                // A single watched reader. dwCurrentState 0 tells PC/SC the state is unknown, so
                // the first status call returns the reader's current state at once. A card already
                // on the reader is therefore handled on the first pass.
                var readerStates = new[]
                {
                    new PcscNativeMethods.ScardReaderState
                    {
                        szReader = readerName,
                        dwCurrentState = 0,
                        dwEventState = 0,
                        rgbAtr = new byte[36]
                    }
                };

                // Each pass waits up to 500 ms on the stop event, then up to 500 ms for a reader
                // change, so one idle cycle lasts about a second.
                while (!_stopEvent.WaitOne((int)PollTimeout.TotalMilliseconds))
                {
                    result = PcscNativeMethods.SCardGetStatusChange(context, (int)PollTimeout.TotalMilliseconds, readerStates, readerStates.Length);
                    if (result != 0)
                    {
                        // A timeout only means nothing changed during the wait and is not logged.
                        if (result == ErrorTimeout)
                        {
                            continue;
                        }
                        Microsoft.PointOfService.Logger.Warn(_deviceName, "SCardGetStatusChange failed with 0x" + result.ToString("X8"));
                        // Other errors are logged and followed by a short pause, so a persistent
                        // failure does not spin the loop.
                        Thread.Sleep(250);
                        continue;
                    }

                    bool changed = (readerStates[0].dwEventState & StateChanged) == StateChanged;
                    bool present = (readerStates[0].dwEventState & StatePresent) == StatePresent;
                    if (changed && present)
                    {
                        HandleCardPresent(context, readerName);
                    }

                    // Copying the reported state into the known state makes the next call wait for
                    // a real change. Without it, every call would return at once with the same
                    // state, and a card left on the reader would be read over and over.
                    readerStates[0].dwCurrentState = readerStates[0].dwEventState;
                }
            }
            catch (Exception ex)
            {
                Microsoft.PointOfService.Logger.Error(_deviceName, "Unexpected error in ACR120 reader loop.", ex);
            }
            finally
            {
                if (context != IntPtr.Zero)
                {
                    PcscNativeMethods.SCardReleaseContext(context);
                }

                // Clearing the flag after any exit lets a later Start launch a new worker.
                _running = false;
            }
        }

        /// <summary>
        /// The configured hint is tried first. If it is empty or matches nothing, the first reader
        /// whose name contains "ACR" is used, ignoring case.
        /// </summary>
        private string ResolveReaderName(IntPtr context)
        {
            string hint = _readerHint;
            if (!string.IsNullOrEmpty(hint))
            {
                string candidate = FindMatchingReader(context, hint);
                if (!string.IsNullOrEmpty(candidate))
                {
                    return candidate;
                }
            }

            return FindMatchingReader(context, "ACR");
        }

        private static string FindMatchingReader(IntPtr context, string match)
        {
            if (string.IsNullOrEmpty(match))
            {
                match = string.Empty;
            }

            int bufferSize = 0;
            // The first call passes no buffer and only learns the needed length in characters. The
            // second call fills a buffer of exactly that size.
            int result = PcscNativeMethods.SCardListReaders(context, null, null, ref bufferSize);
            if (result != 0 || bufferSize <= 0)
            {
                return null;
            }

            char[] buffer = new char[bufferSize];
            result = PcscNativeMethods.SCardListReaders(context, null, buffer, ref bufferSize);
            if (result != 0)
            {
                return null;
            }

            string names = new string(buffer);
            // The reply is a list of names, each ending in '\0', with an extra '\0' at the end, so
            // the split yields empty entries that are skipped.
            string[] readers = names.Split('\0');
            foreach (string reader in readers)
            {
                if (string.IsNullOrEmpty(reader))
                {
                    continue;
                }

                // An empty match accepts the first listed reader.
                if (match.Length == 0 ||
                    reader.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return reader;
                }
            }

            return null;
        }

        private void HandleCardPresent(IntPtr context, string readerName)
        {
            IntPtr cardHandle = IntPtr.Zero;
            uint activeProtocol;
            // The card is opened in shared mode and may use either protocol. The protocol actually
            // chosen is passed on to every transmit on this handle.
            int result = PcscNativeMethods.SCardConnect(context, readerName, ShareShared,
                ProtocolT0 | ProtocolT1, out cardHandle, out activeProtocol);
            if (result != 0)
            {
                Microsoft.PointOfService.Logger.Warn(_deviceName, "SCardConnect failed with 0x" + result.ToString("X8"));
                return;
            }

            try
            {
                string serial = ReadCardSerial(cardHandle, activeProtocol);
                // The buzzer sounds before the callback, and both run on the worker thread. An
                // exception thrown by the callback is caught below and logged as a warning, so the
                // poll loop keeps running.
                if (!string.IsNullOrEmpty(serial) && ShouldEmit(serial))
                {
                    EmitCardFeedback(cardHandle, activeProtocol);
                    _onCardDetected(serial);
                }
            }
            catch (Exception ex)
            {
                Microsoft.PointOfService.Logger.Warn(_deviceName, "Failed to handle ACR120 card.\r\n" + ex.Message);
            }
            finally
            {
                // Runs only after a successful connect, so every handle opened here is
                // disconnected, even when reading or the callback fails.
                PcscNativeMethods.SCardDisconnect(cardHandle, LeaveCard);
            }
        }

        private string ReadCardSerial(IntPtr cardHandle, uint protocol)
        {
            // The reply is the card's identifier bytes followed by two status bytes. 258 bytes is
            // room for the largest reply.
            byte[] command = new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
            byte[] response = new byte[258];
            int receiveLength = response.Length;

            var ioRequest = new PcscNativeMethods.ScardIoRequest
            {
                dwProtocol = protocol,
                cbPciLength = (uint)Marshal.SizeOf(typeof(PcscNativeMethods.ScardIoRequest))
            };
            int result = PcscNativeMethods.SCardTransmit(cardHandle, ref ioRequest, command, command.Length, IntPtr.Zero,
                response, ref receiveLength);
            if (result != 0)
            {
                Microsoft.PointOfService.Logger.Warn(_deviceName, "SCardTransmit failed with 0x" + result.ToString("X8"));
                return null;
            }

            if (receiveLength < 2)
            {
                return null;
            }

            int sw1 = response[receiveLength - 2];
            int sw2 = response[receiveLength - 1];
            // Example: with a reply of 04 A1 B2 C3 90 00, receiveLength is 6. The first 4 bytes
            // are copied and returned as "04A1B2C3".
            if (sw1 == 0x90 && sw2 == 0x00)
            {
                int uidLength = receiveLength - 2;
                byte[] uidBytes = new byte[uidLength];
                Array.Copy(response, uidBytes, uidLength);
                return BitConverter.ToString(uidBytes).Replace("-", string.Empty);
            }

            Microsoft.PointOfService.Logger.Warn(_deviceName,
                "Unexpected status word from UID command: 0x" + sw1.ToString("X2") + " 0x" + sw2.ToString("X2"));
            return null;
        }

        private void EmitCardFeedback(IntPtr cardHandle, uint protocol)
        {
            try
            {
                byte[] buzzCommand = new byte[] { 0xFF, 0x00, 0x52, 0x00, 0xFF };
                byte[] response = new byte[258];
                int length = response.Length;
                var ioRequest = new PcscNativeMethods.ScardIoRequest
                {
                    dwProtocol = protocol,
                    cbPciLength = (uint)Marshal.SizeOf(typeof(PcscNativeMethods.ScardIoRequest))
                };
                // The result is ignored, so a failed buzzer never stops the callback from running.
                PcscNativeMethods.SCardTransmit(cardHandle, ref ioRequest, buzzCommand, buzzCommand.Length, IntPtr.Zero,
                    response, ref length);
            }
            catch (Exception ex)
            {
                Microsoft.PointOfService.Logger.Warn(_deviceName, "Failed to trigger ACR120 buzzer.\r\n" + ex.Message);
            }
        }

        private bool ShouldEmit(string serial)
        {
            lock (_sync)
            {
                // Only a repeat of the last emitted serial within 500 ms is dropped. A suppressed
                // read does not refresh the timestamp. So for the same card read at 0 ms, 300 ms
                // and 600 ms, the reads at 0 and 600 emit and the read at 300 does not.
                if (!string.IsNullOrEmpty(_lastSerial) &&
                    string.Equals(serial, _lastSerial, StringComparison.OrdinalIgnoreCase) &&
                    (DateTime.UtcNow - _lastSerialTimestamp) < DuplicateSuppressionWindow)
                {
                    return false;
                }

                _lastSerial = serial;
                _lastSerialTimestamp = DateTime.UtcNow;
                return true;
            }
        }

        public void Dispose()
        {
            // A second Dispose returns at once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                if (_running)
                {
                    _stopEvent.Set();
                    // The worker gets 500 ms to exit, then Dispose waits without limit. A card
                    // being handled or a callback still running can make it block longer.
                    if (_worker != null && !_worker.Join(500))
                    {
                        _worker.Join();
                    }

                    _running = false;
                }
            }
            finally
            {
                _worker = null;
                _stopEvent?.Dispose();
            }
        }
    }
}
