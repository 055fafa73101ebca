/*
 * Reads weights from POS scales and raises each reading as a WeightReceived event. DigiM1Listener
 * and ZeqbListener poll on a 400 ms timer, with a per-instance lock around each exchange and an
 * interlocked flag that drops a tick while the previous one is still running. Start begins
 * polling, and Stop disposes the timer and closes the link under the same lock. TakinArkaListener
 * instead waits for the port's DataReceived event, buffers partial text and parses one number per
 * complete line.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public sealed class DigiM1Listener : IPosScaleListener
    {
        private readonly SerialPort _port;
        private readonly object _sync = new();
        private Timer? _timer;
        /// <summary>
        /// Set to 1 while a poll runs; a tick that finds it already 1 returns at once instead of
        /// queuing on the lock behind a slow exchange.
        /// </summary>
        private int _isPolling;

        public DigiM1Listener(string comPort)
        {
            // The baud rate is fixed at 9600, so this model never uses the configured value.
            _port = new SerialPort(comPort, 9600, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 300,
                WriteTimeout = 300
            };
        }

        public event EventHandler<PosScaleWeightEventArgs>? WeightReceived;

        public void Start()
        {
            lock (_sync)
            {
                if (!_port.IsOpen)
                    _port.Open();

                // ??= stops a repeated Start from creating a second timer, and TimeSpan.Zero fires
                // the first poll right away.
                _timer ??= new Timer(PollWeight, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(400));
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
                if (_port.IsOpen)
                    _port.Close();
            }
        }

        private void PollWeight(object? state)
        {
            if (Interlocked.Exchange(ref _isPolling, 1) == 1)
                return;

            // Timeout, I/O and invalid-operation errors from the port are swallowed, so a bad
            // exchange only skips that reading and the next tick tries again.
            try
            {
                lock (_sync)
                {
                    // Stop may close the port while this callback waits on the lock, so the port
                    // state is checked again once the lock is held.
                    if (!_port.IsOpen)
                        return;

                    // Clearing stale input first means that, after the 100 ms pause, ReadExisting
                    // returns only the reply to this request.
                    _port.DiscardInBuffer();
                    _port.Write("S");
                    Thread.Sleep(100);

                    var response = _port.ReadExisting();
                    if (string.IsNullOrWhiteSpace(response))
                        return;

                    var cleaned = response.Trim();
                    // A reply containing a question mark is raised as a weight of zero rather than
                    // dropped.
                    if (cleaned.IndexOf("?", StringComparison.Ordinal) >= 0)
                    {
                        EmitWeight(0);
                        return;
                    }

                    // Commas become dots and thousands separators are not accepted; the number is
                    // divided by 1000, so "1250" is raised as 1.25, and text that fails to parse
                    // raises nothing.
                    if (decimal.TryParse(cleaned.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var raw))
                        EmitWeight(raw / 1000m);
                }
            }
            catch (TimeoutException)
            {
            }
            catch (IOException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                // Cleared in finally, so a poll that fails or returns early does not leave later
                // ticks skipped.
                Interlocked.Exchange(ref _isPolling, 0);
            }
        }

        private void EmitWeight(decimal weight)
        {
            WeightReceived?.Invoke(this, new PosScaleWeightEventArgs(weight, false));
        }

        public void Dispose()
        {
            Stop();
            _port.Dispose();
        }
    }

    internal static class ZeqbHelper
    {
        private static readonly Regex NumberRegex = new Regex(@"-?\d+(\.\d+)?", RegexOptions.Compiled);

        public static decimal GetWeight()
        {
            var buffer = new byte[10];
            var batteryBuffer = new byte[10];
            // The native results -1 and -2 are passed straight back as sentinels; any other result
            // means the buffer is parsed.
            var result = ZeqbNative.GetWeight(buffer, batteryBuffer);
            if (result == -2)
                return -2;
            if (result == -1)
                return -1;

            return ExtractWeight(buffer);
        }

        private static decimal ExtractWeight(byte[] buffer)
        {
            // The ten bytes are decoded as UTF-8 and NULs and spaces are trimmed from both ends;
            // if no number is found, the exception below is caught in ZeqbListener.PollWeight and
            // that tick raises nothing.
            var bufferString = Encoding.UTF8.GetString(buffer).Trim('\0', ' ');
            var match = NumberRegex.Match(bufferString);

            if (!match.Success)
            {
                throw new InvalidOperationException("No valid number found in the input string.");
            }

            return decimal.Parse(match.Value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ZeqbListener : IPosScaleListener
    {
        private readonly string _comPort;
        private readonly int _baudRate;
        private readonly object _sync = new();
        private Timer? _timer;
        private int _isPolling;
        private bool _connected;

        public ZeqbListener(string comPort, int baudRate)
        {
            _comPort = comPort;
            _baudRate = baudRate;
        }

        public event EventHandler<PosScaleWeightEventArgs>? WeightReceived;

        public void Start()
        {
            lock (_sync)
            {
                if (_connected)
                    return;

                var connectResult = ZeqbNative.Connect(_comPort, _baudRate);
                // On a negative result _connected stays false and no timer starts, so a later
                // Start tries to connect again.
                if (connectResult < 0)
                    throw new InvalidOperationException($"اتصال به ZEQB برقرار نشد. کد خطا: {connectResult}");

                _connected = true;
                _timer ??= new Timer(PollWeight, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(400));
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;
                if (!_connected)
                    return;

                ZeqbNative.Disconnect();
                _connected = false;
            }
        }

        private void PollWeight(object? state)
        {
            if (Interlocked.Exchange(ref _isPolling, 1) == 1)
                return;

            try
            {
                lock (_sync)
                {
                    if (!_connected)
                        return;

                    var weight = ZeqbHelper.GetWeight();
                    // The helper's sentinel results are skipped, so only parsed weights are
                    // raised.
                    if (weight == -1 || weight == -2)
                        return;
                    WeightReceived?.Invoke(this, new PosScaleWeightEventArgs(weight, false));
                }
            }
            catch (InvalidOperationException)
            {
            }
            finally
            {
                Interlocked.Exchange(ref _isPolling, 0);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    public sealed class TakinArkaListener : IPosScaleListener
    {
        /// <summary>
        /// Accepts a sign and either a dot or a comma decimal, so "+1,25" matches whole and later
        /// parses as 1.25.
        /// </summary>
        private static readonly Regex WeightRegex = new Regex(@"[-+]?\d+(?:[\.,]\d+)?", RegexOptions.Compiled);
        private readonly SerialPort _port;
        private readonly StringBuilder _buffer = new StringBuilder();
        private readonly object _sync = new object();

        public TakinArkaListener(string comPort, int baudRate)
        {
            _port = new SerialPort(comPort, baudRate)
            {
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
                Handshake = Handshake.None,
                Encoding = Encoding.ASCII
            };
            // The port raises DataReceived on a background thread, which is why the line buffer is
            // guarded by _sync.
            _port.DataReceived += OnDataReceived;
        }

        public event EventHandler<PosScaleWeightEventArgs>? WeightReceived;

        public void Start()
        {
            if (_port.IsOpen)
                return;

            _port.Open();
        }

        public void Stop()
        {
            if (_port.IsOpen)
                _port.Close();
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var data = _port.ReadExisting();
            if (string.IsNullOrWhiteSpace(data))
                return;

            lock (_sync)
            {
                _buffer.Append(data);
                // Carriage returns become newlines so that CR, LF and CRLF endings all split; a
                // held "12." plus new data "5\r\n3" gives the pieces "12.5", "" and "3".
                var payload = _buffer.ToString().Replace('\r', '\n');
                var lines = payload.Split('\n');
                _buffer.Clear();

                for (var i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    // The last piece is incomplete unless the payload ended with a newline, so it
                    // goes back into the buffer: in the example "3" waits for the rest of its
                    // line, and TryEmitWeight ignores the empty piece.
                    if (i == lines.Length - 1 && !payload.EndsWith("\n", StringComparison.Ordinal))
                    {
                        _buffer.Append(line);
                        continue;
                    }

                    TryEmitWeight(line);
                }
            }
        }

        private void TryEmitWeight(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            var match = WeightRegex.Match(line);
            if (!match.Success)
                return;

            if (!decimal.TryParse(match.Value.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
                return;

            // Values above 1000 are divided by 1000, so "1250" becomes 1.25 while "999" stays 999.
            if (value > 1000)
                value /= 1000m;

            WeightReceived?.Invoke(this, new PosScaleWeightEventArgs(value, false));
        }

        public void Dispose()
        {
            // Unsubscribing before closing keeps a late DataReceived from reading a closed or
            // disposed port.
            _port.DataReceived -= OnDataReceived;
            Stop();
            _port.Dispose();
        }
    }
}
