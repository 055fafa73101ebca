/*
 * Polls a serial-port scale every 100 ms and raises WeightReceived for each reply it can parse,
 * using the format for the configured PosScaleType. Start opens the port, requires one non-empty
 * reply through ValidateConnection, and then starts the timer; Stop disposes the timer and closes
 * the port. Start, Stop and each poll take _sync around port access. _isPolling makes a tick that
 * overlaps a running poll return at once instead of queueing behind the lock. Each query clears
 * the input buffer, sends a request character for every model except T7, waits 50 ms and reads
 * whatever has arrived.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AlreLix.Models;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public sealed class LegacyPolledPosScaleListener : IPosScaleListener
    {
        /// <summary>
        /// Captures seven digits, dots or minus signs followed by '=' after a word boundary.
        /// TryParseT7 reverses this group before reading it.
        /// </summary>
        private static readonly Regex T7Regex = new(@"(?<group>\b[0-9\-.]{7}=)", RegexOptions.Compiled);

        private readonly SerialPort _port;
        private readonly PosScaleType _model;
        private Timer? _timer;
        /// <summary>
        /// Holds 1 while a poll runs and 0 otherwise, and is changed only through
        /// Interlocked.Exchange.
        /// </summary>
        private int _isPolling;
        private readonly object _sync = new();

        public LegacyPolledPosScaleListener(string comPort, int baudRate, PosScaleType model)
        {
            _model = model;
            // Uses 8-N-1 framing, and the timeouts limit how long a blocked port call can hold
            // _sync.
            _port = new SerialPort(comPort, baudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 300,
                WriteTimeout = 300
            };
        }

        public event EventHandler<PosScaleWeightEventArgs>? WeightReceived;

        /// <summary>
        /// If validation throws, the port stays open and no timer is created. Calling Start again
        /// on an open port validates again but doesn't add a second timer.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (!_port.IsOpen)
                {
                    _port.Open();
                }

                ValidateConnection();

                if (_timer is null)
                {
                    // A due time of zero runs the first poll immediately.
                    _timer = new Timer(PollWeight, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(100));
                }
            }
        }

        /// <summary>
        /// A poll already inside the lock finishes before the port closes, and a tick still waiting
        /// for the lock then finds the port closed and returns. Calling Stop when already stopped
        /// does nothing more.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                _timer?.Dispose();
                _timer = null;

                if (_port.IsOpen)
                {
                    _port.Close();
                }
            }
        }

        public void Dispose()
        {
            Stop();
            _port.Dispose();
        }

        /// <summary>
        /// Throws with a message naming the model when nothing arrives within QueryScale's 50 ms
        /// wait.
        /// </summary>
        private void ValidateConnection()
        {
            var response = QueryScale();
            if (string.IsNullOrWhiteSpace(response))
            {
                throw new InvalidOperationException($"اتصال به مدل {_model.ToDisplayName()} برقرار نشد.");
            }
        }

        /// <summary>
        /// Timeouts, I/O errors and InvalidOperationException are swallowed so one failed read
        /// doesn't stop later ticks. The finally block resets _isPolling on every path, including
        /// the early returns.
        /// </summary>
        private void PollWeight(object? state)
        {
            if (Interlocked.Exchange(ref _isPolling, 1) == 1)
            {
                return;
            }

            try
            {
                lock (_sync)
                {
                    if (!_port.IsOpen)
                    {
                        return;
                    }

                    var response = QueryScale();
                    if (string.IsNullOrWhiteSpace(response))
                    {
                        return;
                    }

                    if (TryParseWeight(response, out var weight))
                    {
                        // Handlers run on the timer's thread-pool thread while _sync is held, so a
                        // slow handler delays Stop and causes ticks to be dropped.
                        WeightReceived?.Invoke(this, new PosScaleWeightEventArgs(weight, false));
                    }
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
                Interlocked.Exchange(ref _isPolling, 0);
            }
        }

        /// <summary>
        /// DiscardInBuffer drops stale bytes so the reply read belongs to this request. T7 is sent
        /// nothing, so only bytes that arrive during the sleep are read.
        /// </summary>
        private string QueryScale()
        {
            _port.DiscardInBuffer();

            if (_model != PosScaleType.T7)
            {
                _port.Write("*");
            }

            Thread.Sleep(50);
            return _port.ReadExisting();
        }

        /// <summary>
        /// Strips trailing NUL characters and picks the parser for the model. Any other model never
        /// yields a weight.
        /// </summary>
        private bool TryParseWeight(string response, out decimal weight)
        {
            weight = 0;
            var trimmed = response.TrimEnd('\0');

            return _model switch
            {
                PosScaleType.SadrKara => TryParseGramValue(trimmed, out weight),
                PosScaleType.OldTozin => TryParseGramValue(trimmed, out weight),
                PosScaleType.Vista => TryParseVista(trimmed, out weight),
                PosScaleType.VistaBOld => TryParseVistaBOld(trimmed, out weight),
                PosScaleType.VistaU => TryParseVistaU(trimmed, out weight),
                PosScaleType.T7 => TryParseT7(trimmed, out weight),
                _ => false
            };
        }

        /// <summary>
        /// Parses the trimmed text as grams, allowing a leading sign and a comma or dot as decimal
        /// point, and divides by 1000 to get kilograms: "1250" gives 1.25 and "-500" gives -0.5. A
        /// comma is always read as a decimal point, so "1,250" gives 0.00125.
        /// </summary>
        private static bool TryParseGramValue(string data, out decimal weight)
        {
            weight = 0;
            var value = data.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            if (!decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var grams))
            {
                return false;
            }

            weight = grams == 0 ? 0 : grams / 1000m;
            return true;
        }

        /// <summary>
        /// Splits on CR or LF and parses the first line with at least five characters after
        /// trimming. For example, "ok\r\n01250\r\n" skips "ok" and yields 1.25.
        /// </summary>
        private static bool TryParseVista(string data, out decimal weight)
        {
            weight = 0;
            var line = data.Replace("\r", "\n").Split('\n')
                .Select(l => l.Trim())
                .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l) && l.Length >= 5);

            return line != null && TryParseGramValue(line, out weight);
        }

        /// <summary>
        /// A reply containing '*' or '-' counts as success with weight 0, so the event fires with
        /// zero. Otherwise, replies of at least 12 characters have the five characters at positions
        /// 7 to 11 parsed as grams, so "ABCDEFG01250" gives 1.25.
        /// </summary>
        private static bool TryParseVistaBOld(string data, out decimal weight)
        {
            weight = 0;
            if (string.IsNullOrWhiteSpace(data))
            {
                return false;
            }

            if (data.All(c => c == ' ') || data.Contains('*') || data.Contains('-'))
            {
                return true;
            }

            if (data.Length < 12)
            {
                return false;
            }

            var segment = data.Substring(7, 5);
            return TryParseGramValue(segment, out weight);
        }

        /// <summary>
        /// Drops everything up to and including the first '*', trims, and removes one leading
        /// character from a 26-character result. Exactly 25 characters must then remain. The
        /// characters at positions 6 to 10 are reversed before gram parsing, so "05210" becomes
        /// "01250", which is 1.25.
        /// </summary>
        private static bool TryParseVistaU(string data, out decimal weight)
        {
            weight = 0;
            if (string.IsNullOrWhiteSpace(data))
            {
                return false;
            }

            var parsedData = data;
            var starIndex = parsedData.IndexOf('*');
            if (starIndex >= 0)
            {
                parsedData = parsedData.Substring(starIndex + 1);
            }

            parsedData = parsedData.Trim();

            if (parsedData.Length == 26)
            {
                parsedData = parsedData.Substring(1);
            }

            if (parsedData.Length != 25)
            {
                return false;
            }

            var weightSegment = parsedData.Substring(6, 5);
            var reversed = Reverse(weightSegment);
            return TryParseGramValue(reversed, out weight);
        }

        /// <summary>
        /// Reverses the matched group, drops its first character (now the '='), and parses the rest
        /// as the weight with no gram conversion. For example, "52.1000=" becomes "=0001.25", which
        /// gives 1.25.
        /// </summary>
        private static bool TryParseT7(string data, out decimal weight)
        {
            weight = 0;
            var match = T7Regex.Match(data);
            if (!match.Success)
            {
                return false;
            }

            var group = Reverse(match.Groups["group"].Value);
            if (group.Length < 2)
            {
                return false;
            }

            var weightValue = group.Substring(1);
            if (!decimal.TryParse(weightValue.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out weight))
            {
                return false;
            }

            return true;
        }

        private static string Reverse(string value)
        {
            var chars = value.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }
    }
}
