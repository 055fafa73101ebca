/*
 * Receives fixed-width ASCII sales records from scales over TCP and turns them into receipts for
 * persistence. StartAsync opens one listener per scale on port 3000 plus its id, stores it in a
 * concurrent registry keyed by scale id, and runs an accept loop that hands each connection to its
 * own task. That task reads one burst of bytes, cuts it into 130-byte rows and maps each row onto
 * Register_LY through the Field attributes. It then groups the rows by ticket number and passes
 * one invoice-with-details object per ticket to the persistence service. StopAsync removes a
 * registration, cancels its token and stops its listener, and StartAsync calls it first so that
 * restarting a scale replaces its old listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Models;
using AlreLix.Services.Interfaces;
using log4net;

namespace AlreLix.Services.Dalbebex
{
    /// <summary>
    /// Holds at most one registration per scale id in _listeners, and every public method works
    /// from that map; Dispose blocks until every registered listener has been stopped.
    /// </summary>
    internal sealed class DalbebexReceivingManager : IDalbebexReceivingManager, IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(DalbebexReceivingManager));

        private readonly IScaleReceiptPersistenceService _receiptPersistenceService;
        /// <summary>
        /// Keyed by ScaleId; an entry exists from the moment StartAsync stores a registration until
        /// StopAsync removes it, and that is all IsActive reports.
        /// </summary>
        private readonly ConcurrentDictionary<int, ListenerRegistration> _listeners = new ConcurrentDictionary<int, ListenerRegistration>();

        public DalbebexReceivingManager(IScaleReceiptPersistenceService receiptPersistenceService)
        {
            _receiptPersistenceService = receiptPersistenceService ?? throw new ArgumentNullException(nameof(receiptPersistenceService));
        }

        /// <summary>
        /// True as soon as a registration is stored, even before its accept loop runs; it does not
        /// check that the loop is still alive.
        /// </summary>
        public bool IsActive(int scaleId)
        {
            return _listeners.ContainsKey(scaleId);
        }

        public async Task StartAsync(ScaleEntity scale, CancellationToken cancellationToken)
        {
            if (scale == null)
                throw new ArgumentNullException(nameof(scale));

            _log.Info($"StartAsync requested for Dalbebex scale {scale.ScaleId}. IP={scale.IpAddress}, Name={scale.Name}");
            // Stopping first lets a repeated start release the old listener and its port before
            // the new one binds.
            await StopAsync(scale.ScaleId).ConfigureAwait(false);

            // Each scale gets its own port, so scale 12 listens on 3012. Start throws if the port
            // is taken, and because that happens before the registration is stored, nothing is
            // left in _listeners.
            var port = 3000 + scale.ScaleId;
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();

            // Linked so that either the caller's token or StopAsync's Cancel ends the accept loop
            // and the per-client reads.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var registration = new ListenerRegistration(scale, listener, cts);
            // Stored before LoopTask is set; a StopAsync that runs in between sees a null
            // LoopTask, which it checks for.
            _listeners[scale.ScaleId] = registration;

            // Passing the token means the loop never starts if cancellation has already happened;
            // StopAsync then awaits a cancelled task and swallows the exception.
            registration.LoopTask = Task.Run(() => AcceptLoopAsync(registration), cts.Token);
            _log.Info($"Started Dalbebex receiver for scale {scale.ScaleId} on port {port}.");
        }

        public async Task StopAsync(int scaleId)
        {
            // TryRemove makes stopping idempotent: a second call for the same id, or a call for an
            // id never started, just returns.
            if (!_listeners.TryRemove(scaleId, out var registration))
                return;

            // Cancelling the token alone does not unblock AcceptTcpClientAsync; Cancel also stops
            // the listener, so the pending accept throws and the loop can exit.
            registration.Cancel();

            try
            {
                // Only the accept loop is awaited; client handler tasks are not tracked and end
                // when they observe the cancelled token.
                if (registration.LoopTask != null)
                    await registration.LoopTask.ConfigureAwait(false);
            }
            catch
            {
                // no-op
            }
            finally
            {
                // Runs even if awaiting failed, so the listener is stopped again and the token
                // source is released.
                registration.Dispose();
            }

            _log.Info($"Stopped Dalbebex receiver for scale {scaleId}.");
        }

        public async Task StopAllAsync()
        {
            // Keys are copied first because StopAsync removes entries during the loop; scales are
            // stopped one after another.
            var ids = _listeners.Keys.ToArray();
            foreach (var id in ids)
                await StopAsync(id).ConfigureAwait(false);
        }

        /// <summary>
        /// Accepts connections until the token is cancelled or the listener is stopped; each
        /// connection is handled in a fire-and-forget task, so a slow upload does not block the
        /// next accept.
        /// </summary>
        private async Task AcceptLoopAsync(ListenerRegistration registration)
        {
            while (!registration.Token.IsCancellationRequested)
            {
                TcpClient client = null;
                try
                {
                    client = await registration.Listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    var remote = client.Client?.RemoteEndPoint?.ToString() ?? "unknown";
                    _log.Info($"Accepted Dalbebex TCP client for scale {registration.Scale.ScaleId}. Remote={remote}");
                    // Ownership of the connection moves to the handler task; clearing client keeps
                    // the finally below from disposing a connection that is still being read.
                    var accepted = client;
                    var token = registration.Token;
                    client = null;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Failures are logged only while the registration is live; anything
                            // thrown after cancellation, such as the OperationCanceledException
                            // from a cancelled read or delay, falls to the silent catch.
                            await HandleClientAsync(registration.Scale, accepted, token).ConfigureAwait(false);
                        }
                        catch (Exception handlerEx) when (!token.IsCancellationRequested)
                        {
                            _log.Error($"Dalbebex receive loop error on scale {registration.Scale.ScaleId}.", handlerEx);
                        }
                        catch
                        {
                            // no-op
                        }
                        finally
                        {
                            // The handler task owns the connection, so it closes it whatever the
                            // outcome.
                            try { accepted.Dispose(); } catch { }
                        }
                    });
                }
                catch (ObjectDisposedException)
                {
                    // Listener.Stop disposes the listening socket, so this is the normal exit
                    // after StopAsync.
                    break;
                }
                catch (SocketException socketEx) when (registration.Token.IsCancellationRequested)
                {
                    // A socket error during cancellation is treated as shutdown; outside
                    // cancellation it reaches the general catch, is logged, and the loop keeps
                    // accepting.
                    _log.Debug($"Socket closed for scale {registration.Scale.ScaleId}: {socketEx.Message}");
                    break;
                }
                catch (Exception ex)
                {
                    _log.Error($"Dalbebex receive loop error on scale {registration.Scale.ScaleId}.", ex);
                }
                finally
                {
                    // Only non-null when the accept returned but something failed before the
                    // handoff above.
                    try { client?.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Treats one connection as one upload: bytes are collected until the peer closes or no
        /// data is waiting about 100 ms after a read, then the whole batch is parsed and persisted.
        /// </summary>
        private async Task HandleClientAsync(ScaleEntity scale, TcpClient client, CancellationToken cancellationToken)
        {
            using (var stream = client.GetStream())
            using (var payloadStream = new MemoryStream())
            {
                // 7800 bytes is 60 rows of 130, but rows may straddle reads because every chunk is
                // appended to payloadStream before slicing.
                var buffer = new byte[7800];

                while (!cancellationToken.IsCancellationRequested)
                {
                    var read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                    if (read <= 0)
                        break;
                    payloadStream.Write(buffer, 0, read);

                    // The pause gives the scale time to send the next chunk; if DataAvailable is
                    // still false afterwards the upload is taken as complete, so a sender that
                    // stalls longer is cut short.
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                    if (!stream.DataAvailable)
                        break;
                }

                var totalBytes = (int)payloadStream.Length;
                if (totalBytes <= 0)
                {
                    _log.Debug($"No bytes received from Dalbebex client for scale {scale.ScaleId}.");
                    return;
                }

                var payload = payloadStream.ToArray();
                _log.Info($"Received {totalBytes} byte(s) from Dalbebex scale {scale.ScaleId}.");

                // At most the first 260 bytes (two rows) are shown, with NUL and line breaks
                // blanked so the log entry stays on one line.
                var previewLength = Math.Min(totalBytes, 260);
                var preview = Encoding.ASCII.GetString(payload, 0, previewLength).Replace('\0', ' ').Replace('\r', ' ').Replace('\n', ' ');
                _log.Debug($"Raw Dalbebex payload preview for scale {scale.ScaleId}: '{preview}'");

                var rows = new List<string>();
                // Integer division drops a trailing partial row: 275 bytes give 2 rows, and the
                // last 15 bytes are ignored.
                var rowCount = totalBytes / 130;
                for (var i = 0; i < rowCount; i++)
                {
                    var slice = Encoding.ASCII.GetString(payload, i * 130, 130).Replace('\0', ' ');
                    // A blank row ends the scan, so any rows after it are dropped even if they
                    // hold data.
                    if (string.IsNullOrWhiteSpace(slice))
                        break;
                    rows.Add(slice);
                }

                if (rows.Count == 0)
                {
                    _log.Warn($"Dalbebex payload had no valid rows for scale {scale.ScaleId}.");
                    return;
                }

                var registers = rows.Select(ParseRegister).Where(r => r != null).ToArray();
                if (registers.Length == 0)
                {
                    _log.Warn($"Dalbebex payload did not produce valid registers for scale {scale.ScaleId}. RowCount={rows.Count}");
                    return;
                }

                _log.Info($"Dalbebex payload parsed for scale {scale.ScaleId}. RegisterCount={registers.Length}");
                // Shows up to five ticket:item pairs, with the ticket run through ParseInt, so a
                // ticket field of ' 00042' appears as 42.
                var registerPreview = string.Join(", ", registers.Take(5).Select(r => $"{ParseInt(r.TicketNumber)}:{r.ItemCode}"));
                _log.Debug($"Dalbebex parsed register preview for scale {scale.ScaleId}: {registerPreview}");
                PersistRegisters(scale, registers);
            }
        }

        /// <summary>
        /// Builds one receipt per ticket number and hands it to the persistence service; each
        /// ticket has its own try, so a failure on one receipt is logged and the rest are still
        /// persisted.
        /// </summary>
        private void PersistRegisters(ScaleEntity scale, IReadOnlyCollection<Register_LY> registers)
        {
            // Rows whose ticket parses to 0 (blank, digit-free or beyond int range) are dropped;
            // groups keep the order in which tickets first appear.
            var grouped = registers.Where(r => ParseInt(r.TicketNumber) > 0).GroupBy(r => ParseInt(r.TicketNumber));
            foreach (var group in grouped)
            {
                try
                {
                    var first = group.First();
                    var receiptNo = group.Key;
                    // Header values (time, total, sign, seller, client) come from the ticket's
                    // first row; later rows contribute only details.
                    var receiptTime = ParseReceiptTime(first.DateTimeString);
                    var sign = ParseSignedAmount(first.SignofTotalAmounts, first.TotalAmount);
                    // A negative signed total marks a return: sign '-' with total 1500 gives
                    // -1500, so InvoiceType becomes 1 and TotalAmount 1500.
                    var returnGoods = sign < 0 ? (byte)1 : (byte)0;
                    var details = BuildDetails(group).ToList();
                    // Only weighed lines count toward TotalWeights; quantity-unit lines are left
                    // out even though their Quantity also comes from the weight field.
                    var totalQuantity = details.Where(x => string.Equals(x.Unit, "W", StringComparison.OrdinalIgnoreCase))
                                               .Sum(x => x.Quantity);

                    // Tiket and ReceiptNo carry the same ticket number, and discount and VAT
                    // totals are fixed at zero.
                    var invoice = new
                    {
                        ReceiptNo = receiptNo,
                        TotalAmount = Math.Abs(sign),
                        TotalWeights = totalQuantity,
                        TotalItems = details.Count,
                        TotalDiscount = 0,
                        TotalVat = 0,
                        InvoiceType = returnGoods,
                        UserName = first.Seller ?? string.Empty,
                        GorfehName = first.ClientKey ?? string.Empty,
                        ReceiptTime = receiptTime,
                        Tiket = receiptNo,
                        Barcode = GetTotalBarcodeDalbebex(scale.ScaleId, receiptNo, receiptTime)
                    };

                    var payload = new { Invoice = invoice, Details = details };

                    _log.Info($"Persisting Dalbebex receipt. Scale={scale.ScaleId}, Ticket={group.Key}, DetailCount={details.Count}, User={invoice.UserName}, Client={invoice.GorfehName}");
                    _receiptPersistenceService.HandleLegacyInvoice(scale, payload);
                    _log.Info($"Dalbebex receipt persisted. Scale={scale.ScaleId}, ReceiptNo={receiptNo}, ItemCount={details.Count}, TotalAmount={Math.Abs(sign)}");
                }
                catch (Exception ex)
                {
                    _log.Error($"Unexpected error while persisting Dalbebex receipt for scale {scale.ScaleId}. Ticket={group.Key}", ex);
                }
            }
        }

        /// <summary>
        /// Yields one detail per row plus a second one when the row carries a second article; as an
        /// iterator it runs only when enumerated, which PersistRegisters does once through ToList.
        /// </summary>
        private static IEnumerable<DalbebexReceiptDetail> BuildDetails(IEnumerable<Register_LY> registerRows)
        {
            foreach (var row in registerRows)
            {
                var unit = IsQuantityUnit(row.OperationKind) ? "Q" : "W";
                // Price is the one-character CentQuickAnimal2 text placed in front of the
                // seven-digit Price before parsing: '1' and '0002500' give 10002500, while a blank
                // prefix gives 2500.
                var price = ParseInt(row.CentQuickAnimal2 + row.Price);
                var weight = ParseInt(row.Weight);
                // Only the absolute value is stored as the line total; the sign from row.Sign does
                // not reach the detail.
                var signedAmount = ParseSignedAmount(row.Sign, row.Amount);

                yield return new DalbebexReceiptDetail
                {
                    Name = NormalizeItemCode(row.ItemCode),
                    ItemCode = NormalizeItemCode(row.ItemCode),
                    Quantity = weight,
                    Unit = unit,
                    Price = price,
                    TotalPrice = Math.Abs(signedAmount),
                    Discount = 0,
                    TotalDiscount = 0
                };

                if (row.Article2 != null)
                {
                    // The second article takes its price prefix from CentQuickAnimal1 and its
                    // amount unsigned.
                    var subUnit = IsQuantityUnit(row.Article2.OperationKind) ? "Q" : "W";
                    var subPrice = ParseInt(row.CentQuickAnimal1 + row.Article2.Price);
                    var subWeight = ParseInt(row.Article2.Weight);
                    var subAmount = ParseInt(row.Article2.Amount);
                    // continue skips only the second article; the main detail for this row has
                    // already been yielded.
                    if (subAmount == 0 && subWeight == 0)
                        continue;

                    yield return new DalbebexReceiptDetail
                    {
                        Name = NormalizeItemCode(row.Article2.ItemCode),
                        ItemCode = NormalizeItemCode(row.Article2.ItemCode),
                        Quantity = subWeight,
                        Unit = subUnit,
                        Price = subPrice,
                        TotalPrice = subAmount,
                        Discount = 0,
                        TotalDiscount = 0
                    };
                }
            }
        }

        /// <summary>
        /// Trimmed codes '1' and '3' map to the count unit "Q"; anything else, including blank,
        /// maps to the weighed unit "W".
        /// </summary>
        private static bool IsQuantityUnit(string operationKind)
        {
            return operationKind == "1" || operationKind == "3";
        }

        /// <summary>
        /// Parses the 130-character row, then parses its 38-character LineArticle2 text again;
        /// Article2 is attached only when that amount parses to more than zero, otherwise it stays
        /// null.
        /// </summary>
        private static Register_LY ParseRegister(string record)
        {
            var parsed = ParseFixedWidth<Register_LY>(record);
            if (parsed == null)
                return null;

            if (!string.IsNullOrWhiteSpace(parsed.LineArticle2))
            {
                var line2 = ParseFixedWidth<LineArticle2>(parsed.LineArticle2);
                if (line2 != null && ParseInt(line2.Amount) > 0)
                    parsed.Article2 = line2;
            }

            return parsed;
        }

        /// <summary>
        /// Walks the Field-tagged properties of T in Order and cuts consecutive slices of each
        /// Length from the record; a short record leaves its missing fields as empty strings
        /// instead of throwing.
        /// </summary>
        private static T ParseFixedWidth<T>(string record) where T : class, new()
        {
            if (string.IsNullOrWhiteSpace(record))
                return null;

            var items = typeof(T)
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new { Property = p, Field = p.GetCustomAttribute<FieldAttribute>() })
                .Where(x => x.Field != null)
                .OrderBy(x => x.Field.Order)
                .ToList();

            if (items.Count == 0)
                return null;

            var start = 0;
            var result = new T();

            foreach (var item in items)
            {
                var length = item.Field.Length;
                if (length <= 0)
                    continue;

                // safeStart is the number of characters left from start; for 'ABC' and a field at
                // offset 5 it is 0, and the value becomes empty.
                var safeStart = Math.Max(0, record.Length - start);
                var safeLength = Math.Min(length, safeStart);
                var value = safeLength > 0 ? record.Substring(start, safeLength) : string.Empty;
                // The offset advances by the declared length even when fewer characters were left,
                // so later fields stay aligned to the layout.
                start += length;

                // Non-string properties still take up their width but are never assigned.
                if (item.Property.PropertyType != typeof(string))
                    continue;

                item.Property.SetValue(result, value.Trim());
            }

            return result;
        }

        /// <summary>
        /// Reads the ten characters as HHmmddMMyy in the Persian calendar with years 1400 to 1499:
        /// '1430150203' is 14:30 on day 15, month 2 of 1403, converted to a Gregorian DateTime
        /// marked Local.
        /// </summary>
        private static DateTime ParseReceiptTime(string dateTimeString)
        {
            if (string.IsNullOrWhiteSpace(dateTimeString) || dateTimeString.Length < 10)
                return DateTime.Now;

            try
            {
                var hour = ParseInt(dateTimeString.Substring(0, 2));
                var minute = ParseInt(dateTimeString.Substring(2, 2));
                var day = ParseInt(dateTimeString.Substring(4, 2));
                var month = ParseInt(dateTimeString.Substring(6, 2));
                var year = 1400 + ParseInt(dateTimeString.Substring(8, 2));

                var persianCalendar = new PersianCalendar();
                // A month or day of 0 is raised to 1; any other out-of-range part makes ToDateTime
                // throw, and the catch falls back to the current time, as does a value shorter
                // than ten characters.
                var converted = persianCalendar.ToDateTime(year, Math.Max(1, month), Math.Max(1, day), hour, minute, 0, 0);
                return DateTime.SpecifyKind(converted, DateTimeKind.Local);
            }
            catch
            {
                return DateTime.Now;
            }
        }

        /// <summary>
        /// The magnitude comes from ParseInt, which ignores any '-' inside amount; only an exact
        /// '-' in the separate sign field negates it.
        /// </summary>
        private static int ParseSignedAmount(string sign, string amount)
        {
            var value = ParseInt(amount);
            var isNegative = sign == "-";
            return isNegative ? -value : value;
        }

        /// <summary>
        /// Keeps only the digits and parses them, so '-12' gives 12 and '1.5' gives 15; blank,
        /// digit-free or out-of-range values give 0.
        /// </summary>
        private static int ParseInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;
            var digits = new string(value.Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(digits))
                return 0;

            return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                ? number
                : 0;
        }

        /// <summary>
        /// Reduces a code to its digits, drops one leading zero from six-digit codes and left-pads
        /// short ones to five: '012345' gives '12345', '42' gives '00042', '123456' stays six
        /// digits, and a code with no digits is returned trimmed.
        /// </summary>
        private static string NormalizeItemCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var digits = new string(value.Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(digits))
                return value.Trim();

            if (digits.Length == 6 && digits[0] == '0')
                digits = digits.Substring(1);

            if (digits.Length < 5)
                digits = digits.PadLeft(5, '0');

            return digits;
        }

        /// <summary>
        /// Concatenates the scale id padded to 6 digits, the receipt number padded to 10, the
        /// ddMMyy date and a final '9': scale 7 and receipt 42 give '000007' + '0000000042' + six
        /// date digits + '9', 23 characters. Longer numbers are not truncated.
        /// </summary>
        private static string GetTotalBarcodeDalbebex(int scaleId, int receiptNo, DateTime receiptTime)
        {
            return
                scaleId.ToString(CultureInfo.InvariantCulture).PadLeft(6, '0') +
                receiptNo.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0') +
                GetStrSaleDate(receiptTime) +
                "9";
        }

        private static string GetStrSaleDate(DateTime saleDate)
        {
            // en-US formats with the Gregorian calendar, so the digits do not depend on the
            // culture of the running thread.
            return saleDate.ToString("ddMMyy", CultureInfo.GetCultureInfo("en-US"));
        }

        /// <summary>
        /// Blocks the calling thread until every registered listener has been stopped.
        /// </summary>
        public void Dispose()
        {
            StopAllAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Line shape placed in the payload; Name and ItemCode both hold the normalized code, and
        /// the discounts are always zero.
        /// </summary>
        private sealed class DalbebexReceiptDetail
        {
            public string Name { get; set; } = string.Empty;
            public string ItemCode { get; set; } = string.Empty;
            public int Quantity { get; set; }
            public string Unit { get; set; } = string.Empty;
            public int Price { get; set; }
            public int TotalPrice { get; set; }
            public int Discount { get; set; }
            public int TotalDiscount { get; set; }
        }

        /// <summary>
        /// Bundles what StopAsync needs to shut down one scale; StartAsync assigns LoopTask after
        /// construction.
        /// </summary>
        private sealed class ListenerRegistration : IDisposable
        {
            public ListenerRegistration(ScaleEntity scale, TcpListener listener, CancellationTokenSource cancellationTokenSource)
            {
                Scale = scale;
                Listener = listener;
                CancellationTokenSource = cancellationTokenSource;
            }

            public ScaleEntity Scale { get; }
            public TcpListener Listener { get; }
            public CancellationTokenSource CancellationTokenSource { get; }
            public CancellationToken Token => CancellationTokenSource.Token;
            public Task LoopTask { get; set; }

            /// <summary>
            /// Each step swallows its exceptions, so a repeated Cancel or an already stopped
            /// listener does not throw.
            /// </summary>
            public void Cancel()
            {
                try { CancellationTokenSource.Cancel(); } catch { }
                try { Listener.Stop(); } catch { }
            }

            public void Dispose()
            {
                try { Listener.Stop(); } catch { }
                CancellationTokenSource.Dispose();
            }
        }
    }
}
