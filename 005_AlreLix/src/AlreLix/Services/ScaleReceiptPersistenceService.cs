/*
 * Receives invoices pushed by two kinds of scale workstations and stores them in the database as
 * invoices with detail lines. The attach methods subscribe to each workstation's InvoiceReceived
 * event and return a disposable that unsubscribes; the legacy type is wired through reflection and
 * the MKII type directly. Each incoming invoice is read by property name through
 * DynamicMemberAccessor into an immutable ScaleReceiptSnapshot with its ScaleReceiptItem lines,
 * which PersistSnapshotAsync then upserts in a fresh AgentDbContext. Persistence starts without
 * being awaited, so the event handler returns at once and any database error is only logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Microsoft.EntityFrameworkCore;
using AlreLix.Ef;
using AlreLix.Models;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    /// <summary>
    /// The two invoice handlers never rethrow: mapping failures are logged as warnings and
    /// exceptions as errors, so a bad payload does not propagate back into the workstation's event
    /// raise.
    /// </summary>
    public sealed class ScaleReceiptPersistenceService : IScaleReceiptPersistenceService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ScaleReceiptPersistenceService));

        /// <summary>
        /// Called once per persisted snapshot, and the using in PersistSnapshotAsync disposes what
        /// it returns, so each call must yield a new context.
        /// </summary>
        private readonly Func<AgentDbContext> _dbContextFactory;

        public ScaleReceiptPersistenceService(Func<AgentDbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        }

        public IDisposable AttachLegacyObserver(ScaleEntity scale, Radin6700.LegacyRadinHelperClasses.Workstation workstation)
        {
            if (scale == null)
                throw new ArgumentNullException(nameof(scale));
            if (workstation == null)
                throw new ArgumentNullException(nameof(workstation));

            // The event is looked up by name at run time, so the legacy workstation only needs a
            // public instance event called InvoiceReceived; without one nothing is attached and a
            // no-op disposable is returned.
            var eventInfo = workstation.GetType().GetEvent("InvoiceReceived", BindingFlags.Public | BindingFlags.Instance);
            if (eventInfo == null || eventInfo.EventHandlerType == null)
            {
                _log.Warn($"Workstation for scale {scale.ScaleId} does not expose InvoiceReceived event.");
                return DisposableAction.Empty;
            }

            // The lambda captures scale and this, so its Target is the closure object holding
            // them. Binding the method to that target in the event's own delegate type lets an
            // event with a (sender, args) reference-type signature call it.
            // Delegate.CreateDelegate throws ArgumentException when the signature cannot bind, and
            // that is not caught here.
            Action<object, object> callback = (sender, args) => HandleLegacyInvoice(scale, args);
            Delegate handler = callback.Target != null
                ? Delegate.CreateDelegate(eventInfo.EventHandlerType, callback.Target, callback.Method)
                : Delegate.CreateDelegate(eventInfo.EventHandlerType, callback.Method);

            eventInfo.AddEventHandler(workstation, handler);

            // The subscription keeps the exact delegate instance, since removing a handler needs
            // the same delegate that was added.
            return new DelegateSubscription(workstation, eventInfo, handler);
        }

        public IDisposable AttachMk2Observer(ScaleEntity scale, MKII.Net.Workstation workstation)
        {
            if (scale == null)
                throw new ArgumentNullException(nameof(scale));
            if (workstation == null)
                throw new ArgumentNullException(nameof(workstation));

            // The MKII event type is known at build time, so a typed handler is used and
            // unsubscribing is a plain -= wrapped in a DisposableAction.
            MKII.Net.Workstation.InvoiceReceivedDelegate handler = (ws, header, details) =>
            {
                HandleMk2Invoice(scale, ws, header, details);
            };

            workstation.InvoiceReceived += handler;

            return new DisposableAction(() => workstation.InvoiceReceived -= handler);
        }

        /// <summary>
        /// The payload's shape is unknown, so the header and detail collection are found by
        /// property name; any exception, including one from reflection, is logged rather than
        /// thrown.
        /// </summary>
        public void HandleLegacyInvoice(ScaleEntity scale, object payload)
        {
            try
            {
                var header = ExtractHeader(payload);
                var details = ExtractDetails(payload);

                // ExtractHeader returns null only for a null payload, because otherwise it falls
                // back to the payload itself; this check stops that null from reaching the
                // snapshot accessor.
                if (header == null)
                {
                    _log.Warn($"Legacy invoice payload for scale {scale.ScaleId} did not contain header information.");
                    return;
                }

                var snapshot = ScaleReceiptSnapshot.TryCreate(scale, header, details);
                if (snapshot == null)
                {
                    _log.Warn($"Could not map legacy invoice payload for scale {scale.ScaleId}.");
                    return;
                }

                // The returned task is discarded: the handler does not wait for the database, and
                // PersistSnapshotAsync logs its own failures because nothing observes this task.
                _ = PersistSnapshotAsync(snapshot);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to handle legacy invoice for scale {scale.ScaleId}.", ex);
            }
        }

        /// <summary>
        /// A null header throws inside the DynamicMemberAccessor constructor and ends in the error
        /// log below.
        /// </summary>
        public void HandleMk2Invoice(ScaleEntity scale, MKII.Net.Workstation workstation, MKII.Model.InvoiceHeader header, IList<MKII.Model.InvoiceDetail> details)
        {
            try
            {
                _log.Info($"Invoice received from MKII scale {scale.ScaleId} at {workstation.WorkstationIP}.");
                var snapshot = ScaleReceiptSnapshot.TryCreate(scale, header, details);
                if (snapshot == null)
                {
                    _log.Warn($"Could not map MKII invoice payload for scale {scale.ScaleId}.");
                    return;
                }

                _ = PersistSnapshotAsync(snapshot);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to handle MKII invoice for scale {scale.ScaleId}.", ex);
            }
        }

        /// <summary>
        /// Looks for a wrapper property in the order Header, Invoice, InvoiceHeader, Data; if none
        /// exists, or the first existing one is null, the payload itself is the header. Example: a
        /// payload whose Data holds an object returns that object, while a flat payload carrying
        /// ReceiptNo directly returns itself.
        /// </summary>
        private static object ExtractHeader(object payload)
        {
            if (payload == null)
                return null;

            var accessor = new DynamicMemberAccessor(payload);
            var possibleHeader = accessor.GetValue("Header", "Invoice", "InvoiceHeader", "Data");
            return possibleHeader ?? payload;
        }

        private static IEnumerable ExtractDetails(object payload)
        {
            if (payload == null)
                return null;

            // A payload that is itself a non-string collection is taken as the detail list;
            // strings are excluded because a string enumerates its characters. ExtractHeader then
            // still returns the collection unless it has a header property, so header fields are
            // read from the collection object.
            if (payload is IEnumerable enumerable && payload is not string)
                return enumerable;

            var accessor = new DynamicMemberAccessor(payload);
            var details = accessor.GetValue("Details", "Items", "Lines", "Entries", "InvoiceDetails");
            // A found property whose value is not IEnumerable yields null, which
            // ScaleReceiptItem.Create turns into an empty item list.
            return details as IEnumerable;
        }

        private async Task PersistSnapshotAsync(ScaleReceiptSnapshot snapshot)
        {
            try
            {
                // A fresh context per snapshot keeps concurrent, unawaited persists from sharing
                // one EF change tracker.
                using var db = _dbContextFactory();

                var scale = await db.Scales.FirstOrDefaultAsync(s => s.ScaleId == snapshot.ScaleId).ConfigureAwait(false);
                // Unknown scales are registered from the snapshot's copy of the event's
                // ScaleEntity; port 3000 selects ScaleModel.Mk2 and any other port Legacy.
                if (scale == null)
                {
                    scale = new ScaleEntity
                    {
                        ScaleId = snapshot.ScaleId,
                        Name = snapshot.ScaleName,
                        IpAddress = snapshot.IpAddress,
                        Port = snapshot.Port,
                        Model = snapshot.Port == 3000 ? ScaleModel.Mk2 : ScaleModel.Legacy,
                        IsActive = true
                    };
                    db.Scales.Add(scale);
                    // Saved at once so scale.Id holds the value assigned on save before it is
                    // written into invoice.ScaleDbId below.
                    await db.SaveChangesAsync().ConfigureAwait(false);
                }

                // Invoices are keyed by scale row and receipt number, so a receipt received again
                // overwrites the existing row instead of adding a duplicate. Details are included
                // so the old lines are loaded and can be removed.
                var invoice = await db.Invoices
                    .Include(i => i.Details)
                    .FirstOrDefaultAsync(i => i.ScaleDbId == scale.Id && i.ReceiptNo == snapshot.ReceiptNo)
                    .ConfigureAwait(false);

                if (invoice == null)
                {
                    invoice = new InvoiceEntity
                    {
                        ScaleDbId = scale.Id,
                        ReceiptNo = snapshot.ReceiptNo,
                    };
                    db.Invoices.Add(invoice);
                }

                // Every header field is overwritten from the snapshot on each receive, and
                // IsSynced is reset so a changed invoice counts as unsynced again.
                invoice.SerialNo = snapshot.SerialNo;
                invoice.TotalAmounts = snapshot.TotalAmounts;
                invoice.TotalWeights = snapshot.TotalWeights;
                invoice.TotalItems = snapshot.TotalItems;
                invoice.Discount = snapshot.Discount;
                invoice.TotalTax = snapshot.TotalTax;
                // Blank RFID values are stored as null rather than as empty strings.
                invoice.RFID = string.IsNullOrWhiteSpace(snapshot.RFID) ? null : snapshot.RFID;
                invoice.RFIDNormalized = string.IsNullOrWhiteSpace(snapshot.RFIDNormalized) ? null : snapshot.RFIDNormalized;
                invoice.InvoiceType = snapshot.InvoiceType;
                invoice.UserName = snapshot.UserName;
                invoice.GorfehName = snapshot.GorfehName;
                invoice.ReceiptTime = snapshot.ReceiptTime;
                invoice.LastReceiptNo = snapshot.LastReceiptNo;
                invoice.IsSynced = false;

                // Old detail rows are deleted and replaced wholesale; when there are none,
                // RemoveRange is skipped and the new list is simply attached.
                if (invoice.Details?.Count > 0)
                {
                    db.InvoiceDetails.RemoveRange(invoice.Details);
                }

                // Each item becomes a new entity with IsSynced false; an empty item list leaves
                // the invoice with no details.
                invoice.Details = snapshot.Items.Select(item => new InvoiceDetailEntity
                {
                    Name = item.Name,
                    ItemCode = item.ItemCode,
                    Quantity = item.Quantity,
                    Unit = item.Unit,
                    Price = item.Price,
                    TotalPrice = item.TotalPrice,
                    Discount = item.Discount,
                    TotalDiscount = item.TotalDiscount,
                    IsSynced = false,
                }).ToList();

                // One SaveChanges commits the invoice upsert, the detail deletions and the new
                // lines together.
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure, including one after a new scale row was already saved, is only
                // logged and not retried.
                _log.Error($"Failed to persist invoice snapshot for scale {snapshot.ScaleId}.", ex);
            }
        }

        /// <summary>
        /// Unsubscribes a handler attached through reflection. Repeat Dispose calls return early,
        /// and a failure in RemoveEventHandler is swallowed but still marks it disposed, so removal
        /// is not retried.
        /// </summary>
        private sealed class DelegateSubscription : IDisposable
        {
            private readonly object _workstation;
            private readonly EventInfo _eventInfo;
            private readonly Delegate _delegate;
            private bool _disposed;

            public DelegateSubscription(object workstation, EventInfo eventInfo, Delegate handler)
            {
                _workstation = workstation;
                _eventInfo = eventInfo;
                _delegate = handler;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;

                try
                {
                    _eventInfo.RemoveEventHandler(_workstation, _delegate);
                }
                catch
                {
                    // Ignore detach failures.
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Runs a cleanup action on the first Dispose, swallowing its exceptions; later calls do
        /// nothing.
        /// </summary>
        private sealed class DisposableAction : IDisposable
        {
            /// <summary>
            /// Shared no-op instance returned when nothing was attached; disposing it only sets its
            /// flag.
            /// </summary>
            public static readonly DisposableAction Empty = new DisposableAction(() => { });

            private readonly Action _action;
            private bool _disposed;

            public DisposableAction(Action action)
            {
                _action = action ?? throw new ArgumentNullException(nameof(action));
            }

            public void Dispose()
            {
                if (_disposed)
                    return;

                try
                {
                    _action();
                }
                catch
                {
                    // Ignore cleanup failures.
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// Reads public instance properties by any of several candidate names, ignoring case, and
        /// coerces them to the needed type with a fallback instead of throwing. The instance must
        /// not be null, because the constructor calls GetType on it.
        /// </summary>
        private sealed class DynamicMemberAccessor
        {
            private readonly object _instance;
            private readonly Type _type;

            public DynamicMemberAccessor(object instance)
            {
                _instance = instance;
                _type = instance.GetType();
            }

            /// <summary>
            /// Candidates are tried in order and the first property that exists wins, even if its
            /// value is null, so later names are not consulted. Example: with candidates Header and
            /// Data and a Header property that is null, the result is null even if Data is set.
            /// Fields are not considered, and no match returns null.
            /// </summary>
            public object GetValue(params string[] candidateNames)
            {
                foreach (var candidate in candidateNames)
                {
                    var property = _type.GetProperty(candidate, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (property != null)
                    {
                        return property.GetValue(_instance);
                    }
                }

                return null;
            }

            /// <summary>
            /// A missing property and an unconvertible value both give 0, so callers cannot tell
            /// absent from zero.
            /// </summary>
            public int GetInt(params string[] candidateNames)
            {
                return ConvertToInt(GetValue(candidateNames));
            }

            /// <summary>
            /// Convert.ToByte throws for values outside 0 to 255 or for non-numeric text, such as
            /// 300 or "x", and both cases return defaultValue.
            /// </summary>
            public byte GetByte(byte defaultValue, params string[] candidateNames)
            {
                var value = GetValue(candidateNames);
                if (value == null)
                    return defaultValue;

                try
                {
                    return Convert.ToByte(value, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return defaultValue;
                }
            }

            /// <summary>
            /// Non-string values are formatted with the invariant culture, so a double 12.5 becomes
            /// "12.5" whatever the machine locale.
            /// </summary>
            public string GetString(string fallback, params string[] candidateNames)
            {
                var value = GetValue(candidateNames);
                if (value == null)
                    return fallback;

                if (value is string s)
                    return s;

                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? fallback;
            }

            /// <summary>
            /// Handles DateTime, DateTimeOffset (converted to local time), long, double and string;
            /// any other type, including int, yields fallback.
            /// </summary>
            public DateTime GetDateTime(DateTime fallback, params string[] candidateNames)
            {
                var value = GetValue(candidateNames);
                if (value == null)
                    return fallback;

                if (value is DateTime dateTime)
                    return dateTime;

                if (value is DateTimeOffset dto)
                    return dto.LocalDateTime;

                // Longs are classified by size: above 621355968000000000 they are DateTime ticks,
                // above 9999999999 Unix milliseconds, otherwise Unix seconds. Example: 1700000000
                // is read as seconds and 1700000000000 as milliseconds.
                if (value is long ticks)
                {
                    if (ticks > 621355968000000000L)
                        return new DateTime(ticks, DateTimeKind.Local);

                    // Possibly epoch seconds or milliseconds
                    if (ticks > 9999999999)
                    {
                        return DateTimeOffset.FromUnixTimeMilliseconds(ticks).LocalDateTime;
                    }

                    return DateTimeOffset.FromUnixTimeSeconds(ticks).LocalDateTime;
                }

                // Doubles are always read as Unix milliseconds after truncation toward zero.
                if (value is double numeric)
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds((long)numeric).LocalDateTime;
                }

                if (value is string text)
                {
                    // Text is parsed with the invariant culture and taken as local time when it
                    // carries no offset; unparseable text falls through to fallback.
                    if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                        return parsed;
                }

                return fallback;
            }

            /// <summary>
            /// Numeric casts truncate toward zero, so decimal 12.9 gives 12; numeric text such as
            /// "42" parses directly, and any other value goes to SafeConvert.
            /// </summary>
            private static int ConvertToInt(object value)
            {
                if (value == null)
                    return 0;

                return value switch
                {
                    int i => i,
                    long l => (int)l,
                    short s => s,
                    byte b => b,
                    decimal d => (int)d,
                    double d => (int)d,
                    float f => (int)f,
                    string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
                    _ => SafeConvert(value)
                };
            }

            /// <summary>
            /// Last resort for other types through Convert.ToInt32; any conversion exception, such
            /// as for the text "abc", returns 0.
            /// </summary>
            private static int SafeConvert(object value)
            {
                try
                {
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Immutable copy of one receipt that no longer depends on the payload type: the scale's
        /// identity plus header totals and item lines. It is built only through TryCreate, so every
        /// instance has a positive ReceiptNo.
        /// </summary>
        private sealed class ScaleReceiptSnapshot
        {
            private ScaleReceiptSnapshot(
                int scaleId,
                string scaleName,
                string ipAddress,
                int port,
                int receiptNo,
                int serialNo,
                int totalAmounts,
                int totalWeights,
                int totalItems,
                int discount,
                int totalTax,
                string rfid,
                string rfidNormalized,
                byte invoiceType,
                string userName,
                string gorfehName,
                DateTime receiptTime,
                int lastReceiptNo,
                IReadOnlyList<ScaleReceiptItem> items)
            {
                ScaleId = scaleId;
                ScaleName = scaleName;
                IpAddress = ipAddress;
                Port = port;
                ReceiptNo = receiptNo;
                SerialNo = serialNo;
                TotalAmounts = totalAmounts;
                TotalWeights = totalWeights;
                TotalItems = totalItems;
                Discount = discount;
                TotalTax = totalTax;
                RFID = rfid;
                RFIDNormalized = rfidNormalized;
                InvoiceType = invoiceType;
                UserName = userName;
                GorfehName = gorfehName;
                ReceiptTime = receiptTime;
                LastReceiptNo = lastReceiptNo;
                Items = items;
            }

            public int ScaleId { get; }
            public string ScaleName { get; }
            public string IpAddress { get; }
            public int Port { get; }
            public int ReceiptNo { get; }
            public int SerialNo { get; }
            public int TotalAmounts { get; }
            public int TotalWeights { get; }
            public int TotalItems { get; }
            public int Discount { get; }
            public int TotalTax { get; }
            public string RFID { get; }
            public string RFIDNormalized { get; }
            public byte InvoiceType { get; }
            public string UserName { get; }
            public string GorfehName { get; }
            public DateTime ReceiptTime { get; }
            public int LastReceiptNo { get; }
            public IReadOnlyList<ScaleReceiptItem> Items { get; }

            /// <summary>
            /// A receipt number of zero or below, including a missing one, rejects the whole
            /// payload. Missing totals read as 0, missing strings as empty, and a missing time as
            /// the current local time. SerialNo also receives the receipt number, and LastReceiptNo
            /// falls back to it when missing or not positive. Example: ReceiptNo 57 with no
            /// LastReceiptNo gives SerialNo 57 and LastReceiptNo 57.
            /// </summary>
            public static ScaleReceiptSnapshot TryCreate(ScaleEntity scale, object header, IEnumerable details)
            {
                var accessor = new DynamicMemberAccessor(header);
                var receiptNo = accessor.GetInt("ReceiptNo", "InvoiceNo", "ReceiptNumber");
                if (receiptNo <= 0)
                    return null;

                var totalAmounts = accessor.GetInt("TotalAmounts", "TotalPrice", "SumPrice", "TotalAmount");
                var totalWeights = accessor.GetInt("TotalWeights", "TotalWeight", "SumWeight");
                var totalItems = accessor.GetInt("TotalItems", "TotalCount", "ItemsCount", "TotalProducts");
                var discount = accessor.GetInt("Discount", "TotalDiscount");
                var tax = accessor.GetInt("TotalTax", "Tax", "TotalVat");
                var rfid = accessor.GetString(string.Empty, "RFID");
                // The normalized form is computed from the untrimmed value, which NormalizeRfid
                // trims itself.
                var rfidNormalized = NormalizeRfid(rfid);
                var invoiceType = accessor.GetByte(0, "InvoiceType", "Type");
                var userName = accessor.GetString(string.Empty, "UserName", "CashierName", "OperatorName");
                var gorfehName = accessor.GetString(string.Empty, "GorfehName", "CounterName", "StationName");
                var receiptTime = accessor.GetDateTime(DateTime.Now, "ReceiptTime", "InvoiceDate", "Date", "CreatedAt", "IssuedAt");
                var lastReceiptNo = accessor.GetInt("LastReceiptNo", "LastInvoiceNo");
                if (lastReceiptNo <= 0)
                    lastReceiptNo = receiptNo;

                var items = ScaleReceiptItem.Create(details);

                return new ScaleReceiptSnapshot(
                    scale.ScaleId,
                    scale.Name,
                    scale.IpAddress,
                    scale.Port,
                    receiptNo,
                    receiptNo,
                    totalAmounts,
                    totalWeights,
                    totalItems,
                    discount,
                    tax,
                    rfid?.Trim() ?? string.Empty,
                    rfidNormalized,
                    invoiceType,
                    userName,
                    gorfehName,
                    receiptTime,
                    lastReceiptNo,
                    items);
            }

            /// <summary>
            /// A purely numeric RFID within uint range is rewritten as the hex of its four bytes in
            /// the platform's byte order, little-endian on common hardware: "1" becomes "01000000"
            /// and "256" becomes "00010000". Other text is trimmed and upper-cased, and blank input
            /// gives an empty string.
            /// </summary>
            private static string NormalizeRfid(string rfid)
            {
                if (string.IsNullOrWhiteSpace(rfid))
                    return string.Empty;

                var trimmed = rfid.Trim();
                if (uint.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                {
                    return BitConverter.ToString(BitConverter.GetBytes(parsed)).Replace("-", string.Empty);
                }

                return trimmed.ToUpperInvariant();
            }
        }

        /// <summary>
        /// One detail line of a snapshot; the constructor replaces a blank name with a fixed
        /// placeholder text, a blank code with "0" and a blank unit with an empty string.
        /// </summary>
        private sealed class ScaleReceiptItem
        {
            private ScaleReceiptItem(
                string name,
                string itemCode,
                int quantity,
                string unit,
                int price,
                int totalPrice,
                int discount,
                int totalDiscount)
            {
                Name = string.IsNullOrWhiteSpace(name) ? "بدون نام" : name;
                ItemCode = string.IsNullOrWhiteSpace(itemCode) ? "0" : itemCode;
                Quantity = quantity;
                Unit = string.IsNullOrWhiteSpace(unit) ? "" : unit;
                Price = price;
                TotalPrice = totalPrice;
                Discount = discount;
                TotalDiscount = totalDiscount;
            }

            public string Name { get; }
            public string ItemCode { get; }
            public int Quantity { get; }
            public string Unit { get; }
            public int Price { get; }
            public int TotalPrice { get; }
            public int Discount { get; }
            public int TotalDiscount { get; }

            /// <summary>
            /// Null details give an empty list and null entries are skipped, so Items is never
            /// null. Amount is a candidate for both quantity and total price, so a line that has
            /// Amount but none of the earlier names in either list gets the same value in both.
            /// </summary>
            public static IReadOnlyList<ScaleReceiptItem> Create(IEnumerable details)
            {
                if (details == null)
                    return Array.Empty<ScaleReceiptItem>();

                var result = new List<ScaleReceiptItem>();
                foreach (var raw in details)
                {
                    if (raw == null)
                        continue;

                    var accessor = new DynamicMemberAccessor(raw);
                    var name = accessor.GetString(string.Empty, "Name", "ItemName", "ProductName", "Title");
                    var code = accessor.GetString(string.Empty, "ItemCode", "Barcode", "PluId", "ProductCode", "Code");
                    var quantity = accessor.GetInt("Quantity", "Count", "Weight", "Amount");
                    var unit = accessor.GetString(string.Empty, "Unit", "UnitName", "UnitTitle");
                    var price = accessor.GetInt("Price", "UnitPrice");
                    var totalPrice = accessor.GetInt("TotalPrice", "LineTotal", "SumPrice", "Amount");
                    var discount = accessor.GetInt("Discount");
                    var totalDiscount = accessor.GetInt("TotalDiscount");

                    result.Add(new ScaleReceiptItem(
                        name,
                        code,
                        quantity,
                        unit,
                        price,
                        totalPrice,
                        discount,
                        totalDiscount));
                }

                return result;
            }
        }
    }
}
