/*
 * Drives a payment terminal from a PC over a serial port or a LAN socket. It offers sale, bill
 * payment, fixed duty, inquired and government sales, food basket, card info, reports, search,
 * device info and account queries, each in a synchronous and an asynchronous form. Callers first
 * bind a connection by setting ComPortName or Ip, or by calling Init, then load request data
 * through the Set methods, then call a Sync or Async operation. Connections and busy flags live in
 * static dictionaries keyed by port name or IP, so every instance bound to the same key shares one
 * modem and one busy flag. Each operation pushes a job onto the activity stack, marks the key
 * busy, runs the job, releases the serial port and clears the flag; async forms do this in a
 * background action and report through events. Devices of type DeviceType.Magic take a separate
 * path through a shared MagicBusiness object, and multi-account IBANs are resolved to row numbers
 * by a JSON web service.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using AlreLix.PCPOS.Sadad.Core;
using AlreLix.PCPOS.Sadad.Core.Jobs;
using AlreLix.PCPOS.Sadad.Core.Models.Configurations;
using Eltarel.Lib.Sadad.Core.Properties;

namespace AlreLix.PCPOS.Sadad.Core
{
    /// <summary>
    /// Implements IDisposable so that disposing stops the card-info loop and cancels pending
    /// activities; it does not remove or close the modems held in the static map.
    /// </summary>
    public class PcPosBusiness : IDisposable
    {

        #region Fields

        /// <summary>
        /// Last modem looked up or built for this instance. The Modem getter overwrites it on every
        /// read through TryGetValue, and the ComPortName and Ip setters test it before deciding
        /// whether to rebuild.
        /// </summary>
        private IModem modem;

        /// <summary>
        /// Jobs that are running or about to run (Transaction, Report, CardInfo and the like).
        /// Every operation pushes before starting and pops after finishing, and AbortPcPosOperation
        /// pops and cancels the top one. It holds plain objects, so the abort has to test each type
        /// before calling Cancel.
        /// </summary>
        private Stack<object> activity = new Stack<object>();

        private PcPosConnectionType connectionType;

        /// <summary>
        /// Read back by the Port getter. The Ip setter builds its NetworkModem on port 8888
        /// regardless, so this value reaches a live modem only when Port is set after Ip.
        /// </summary>
        private int port;

        private int[] retryTimeOut;

        /// <summary>
        /// Milliseconds. Element 0 is the value that reaches the modem. The ComPortName and Ip
        /// setters raise it to at least the matching minimum, and StartGettingCardInfo sums all
        /// elements to size its wait.
        /// </summary>
        private int[] responseTimeOut;


        private string ip;

        private string comportName;

        /// <summary>
        /// Raw amount text exactly as set. The Amount getter strips trailing NUL characters from
        /// it, and ClearAmount sets it to empty text rather than null.
        /// </summary>
        private string amount;

        private string serialNo;

        /// <summary>
        /// Lower bound for a LAN response timeout, 10000 ms once converted. A smaller
        /// responseTimeOut is replaced by it in the Ip setter, and Init(ip, port, timeout) falls
        /// back to the configured timeout when the argument is below it.
        /// </summary>
        private TimeSpan minimumLanTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Lower bound for a serial response timeout, 5000 ms once converted. A smaller
        /// responseTimeOut is replaced in the ComPortName setter, and Init(portName, timeout) uses
        /// the configured timeout when the argument is below it.
        /// </summary>
        private TimeSpan minimumSerialTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Opt1 through Opt8 are read and written only through the Field1 to Field8 properties
        /// below.
        /// </summary>
        private string Opt1;

        private string Opt2;

        private string Opt3;

        private string Opt4;

        private string Opt5;

        private string Opt6;

        private string Opt7;

        private string Opt8;

        /// <summary>
        /// Backing for GovernmentMultiSaleId. It stays null until SetMultiSaleId or
        /// ClearMultiSaleId runs; a null or empty provider makes a government sale fall back to the
        /// single sale id held in Field2.
        /// </summary>
        private SaleIdProvider governmentMultiSaleId;


        /// <summary>
        /// Web service endpoint for IBAN row number lookups. It is assigned once in the static
        /// constructor and is the only target RequestPcPosWebService posts to.
        /// </summary>
        internal static readonly string URL;
        /// <summary>
        /// Resource strings for the current culture with parent fallback, loaded once per process
        /// when the class is first used; the Ip setter takes its invalid IP message from here.
        /// </summary>
        private static readonly ResourceSet ResourceSet = ResEn.ResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);

        /// <summary>
        /// Process-wide map from port name or IP to its modem. Every instance reads and writes it,
        /// so two objects bound to the same key share a single connection, and rebinding one
        /// replaces it for the other.
        /// </summary>
        private static Dictionary<string, IModem> modems;
        /// <summary>
        /// Process-wide busy flag per port name or IP. A key that was never written reads as not
        /// busy. Operations set it true before talking to the device and false after the job ends.
        /// </summary>
        private static Dictionary<string, bool> progresses;
        /// <summary>
        /// One MagicBusiness shared by all instances, used only for devices of type
        /// DeviceType.Magic.
        /// </summary>
        private static MagicBusiness magic = new MagicBusiness();
        /// <summary>
        /// Static handshake flags between the card-info loop and the sale completion path. While
        /// _isWaitingForCardInfo is true the loop keeps reading cards; after a card is read the
        /// loop sets _isWaitingForTransaction and parks until signalled. Being static, they are
        /// shared by every instance.
        /// </summary>
        private static bool _isWaitingForTransaction = false;
        private static bool _isWaitingForCardInfo = false;

        #endregion

        #region private Properties

        /// <summary>
        /// نحوه چندسهیمی
        /// </summary>
        private MultiAccountMode MultiAccountMode { get; set; }


        /// <summary>
        /// Multi-account shares whose row indexes are already known. When both this list and
        /// MultiAccountValueEx hold items, the sale methods use MultiAccountValueEx and ignore this
        /// one.
        /// </summary>
        private List<MultiAccountPosDivider> MultiAccountValue { get; set; } = new List<MultiAccountPosDivider>();
        /// <summary>
        /// Multi-account shares keyed by IBAN. A non-empty list here takes priority over
        /// MultiAccountValue in SyncSaleTransaction and AsyncSaleTransaction.
        /// </summary>
        private List<MultiAccountPosDividerEx> MultiAccountValueEx { get; set; } = new List<MultiAccountPosDividerEx>();

        /// <summary>
        /// Static auto-reset handle that releases the parked card-info loop once per Set.
        /// StopGettingCardInfo closes it, and StartGettingCardInfo replaces a closed handle with a
        /// fresh one.
        /// </summary>
        private static AutoResetEvent AutoCardInfoSignal { get; set; } = new AutoResetEvent(false);
        #endregion

        #region Public Properties

        /// <summary>
        /// Version of the assembly that contains this class, read anew on each access; the
        /// constructor also stores the same text in Field8, which every Transaction receives.
        /// </summary>
        public static string PcPosDllVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Key into the static modems and progresses maps. Only the ComPortName and Ip setters and
        /// the two Init overloads set it. While it is null the Modem getter returns null.
        /// </summary>
        private string Name { get; set; }

        /// <summary>
        /// کلاس مدیریت پورت ارتباطی از نوع سریال یا تحت شبکه پیکربندی شده
        /// </summary>
        private IModem Modem
        {
            // Resolves the connection for Name from the shared map and rebuilds it once if its
            // connection object is gone. The stale entry is removed and the ComPortName or Ip
            // setter is re-run with the stored name, which adds a new entry that is then looked up
            // again. It returns null when Name is unset, when no entry exists, or when the rebuild
            // left no entry.
            get
            {
                if (Name == null)
                {
                    return null;
                }

                // TryGetValue writes the instance field modem, so every read of Modem also
                // refreshes that field, setting it to null when the key is absent.
                if (!modems.TryGetValue(Name, out modem))
                {
                    return null;
                }

                // The serial and network branches differ only in which stored name drives the
                // rebuild: comportName for a serial modem, ip otherwise.
                if (modem.MediaType == AlreLix.PCPOS.Sadad.Core.PortMode.Comport)
                {
                    if ((modem as SerialModem).Connection == null)
                    {
                        modems.Remove(Name);
                        modem = null;
                        if (!string.IsNullOrEmpty(comportName))
                        {
                            // Re-running the setter recreates the SerialModem and re-adds it under
                            // Name. The field modem was set to null just above, so the setter's
                            // rebuild condition holds.
                            ComPortName = comportName;
                            modems.TryGetValue(Name, out modem);
                            if (modem != null)
                            {
                                return modem;
                            }
                        }

                        return null;
                    }

                    return modem;
                }

                if ((modem as NetworkModem).Connection == null)
                {
                    modems.Remove(Name);
                    modem = null;
                    if (!string.IsNullOrEmpty(ip))
                    {
                        // The Ip setter reads Modem again. The stale entry was already removed, so
                        // that lookup finds nothing and the setter builds a fresh NetworkModem.
                        Ip = ip;
                        modems.TryGetValue(Name, out modem);
                        if (modem != null)
                        {
                            return modem;
                        }
                    }

                    return null;
                }

                return modem;
            }
        }

        /// <summary>
        /// وقتی فعالیتی جاری باشد این ویژگی مقدار درستی خواهد داشت
        /// </summary>
        private bool IsInProgress
        {
            // Reads this key's busy flag; a key never marked reads false. Because progresses is
            // static, an operation started by another instance on the same port or IP also makes
            // this true.
            get
            {
                var value = false;
                progresses.TryGetValue(Name, out value);
                return value;
            }
        }

        /// <summary>
        /// شماره پورت کامپیوتر
        /// </summary>
        public virtual string ComPortName
        {
            get
            {
                return comportName;
            }

            // Binds to a serial port. The modem is rebuilt when there is no current modem, when it
            // is not serial, or when it is open on a different port; otherwise only comportName
            // changes. A rebuild raises responseTimeOut to at least 5000 ms and reads the per-port
            // configuration. It then builds a SerialModem whose device type comes from that
            // configuration or defaults to DeviceType.BlueBird, and replaces any map entry for the
            // port.
            set
            {
                Name = value;
                // The modem tested here is the instance field as last refreshed by a Modem read,
                // not a fresh lookup in the map.
                if (modem is null || !(modem is SerialModem) || (modem as SerialModem).Connection.PortName != value)
                {
                    comportName = value;
                    // Example: a null responseTimeOut or {3000} becomes {5000}, while {8000} is
                    // kept as it is.
                    if (responseTimeOut == null || responseTimeOut[0] < minimumSerialTimeout.TotalMilliseconds)
                    {
                        responseTimeOut = new int[] { (int)minimumSerialTimeout.TotalMilliseconds };
                    }

                    var getConfs = Config.GetModemConfig<AlreLix.PCPOS.Sadad.Core.Models.Configurations.Serial>(value);
                    // The configured DeviceType is converted to this library's enum by name, so
                    // the two enums must share member names. TTD is 0 when there is no
                    // configuration. This local shadows the field, so the field modem is not
                    // updated here.
                    var modem = new SerialModem(getConfs == null ? AlreLix.PCPOS.Sadad.Core.DeviceType.BlueBird : (DeviceType)Enum.Parse(typeof(DeviceType), getConfs.DeviceType.ToString()), value, responseTimeOut[0], getConfs == null ? 0 : getConfs.TTD);

                    // Init runs before the map is written. If it adds its own modem for the port,
                    // the Remove and Add below replace that modem with the one built here.
                    Init(value, 0);

                    if (modems.ContainsKey(value))
                    {
                        modems.Remove(value);
                    }

                    modems.Add(value, modem);
                    // A fresh binding starts as not busy, which also clears any busy flag left on
                    // this key by an earlier binding.
                    ChangeProgressState(false);
                    return;
                }

                // Same serial port already bound: only the stored name is updated and the existing
                // modem is kept.
                comportName = value;
            }
        }

        /// <summary>
        /// نحوه اتصال (شبکه، سریال، یو اس بی)
        /// </summary>
        public virtual PcPosConnectionType ConnectionType
        {
            get
            {
                return connectionType;
            }

            set
            {
                connectionType = value;
            }
        }

        /// <summary>
        ///مدل دستگاه پوز فعال
        /// </summary>
        public virtual DeviceType DeviceType { get; set; }

        /// <summary>
        /// شماره ایپی در صورت ارتباط تحت شبکه
        /// </summary>
        public virtual string Ip
        {
            get
            {
                return ip;
            }

            set
            {
                // Rejects text that Utility.ValidateIpAddress does not accept before Name or the
                // map is touched, so a bad IP leaves the current binding unchanged.
                if (!Utility.ValidateIpAddress(value))
                {
                    throw new PcPosBadInputException(ResourceSet.GetString("InvalidIPException"), SadadErrorCodes.InvalidIP);
                }

                Name = value;
                // Rebuilds only when no usable modem resolves or the current one is not a
                // NetworkModem. Unlike the serial setter, an existing NetworkModem is kept without
                // comparing addresses.
                if (Modem is null || !(modem is NetworkModem))
                {
                    ip = value;
                    // Example: a null responseTimeOut or {5000} becomes {10000}, while {12000} is
                    // kept.
                    if (responseTimeOut == null || responseTimeOut[0] < minimumLanTimeout.TotalMilliseconds)
                    {
                        responseTimeOut = new int[] { (int)minimumLanTimeout.TotalMilliseconds };
                    }

                    var getConfs = Config.GetModemConfig<AlreLix.PCPOS.Sadad.Core.Models.Configurations.Lan>(value);

                    // Built on port 8888, not on the Port property; set Port after Ip to move the
                    // live modem to another port.
                    var modem = new NetworkModem(getConfs == null ? AlreLix.PCPOS.Sadad.Core.DeviceType.BlueBird : (DeviceType)Enum.Parse(typeof(DeviceType), getConfs.DeviceType.ToString()), value, 8888, responseTimeOut[0]);
                    if (modems.ContainsKey(value))
                    {
                        modems.Remove(value);
                    }

                    modems.Add(value, modem);
                    ChangeProgressState(false);
                    return;
                }

                ip = value;
            }
        }




        /// <summary>
        /// درگاه ارتباطی
        /// </summary>
        public virtual int Port
        {
            get
            {
                return port;
            }

            set
            {
                // The null-conditional assignment updates the live modem only when the current
                // connection is a NetworkModem. For a serial or unbound connection only the field
                // changes.
                port = value;
                (Modem as NetworkModem)?.Port = value;
            }
        }

        /// <summary>
        /// شماره سریال دستگاه
        /// </summary>
        public virtual string SerialNo
        {
            get
            {
                return serialNo;
            }

            set
            {
                serialNo = value;
            }
        }

        /// <summary>
        /// تعدادو زمان سعی مجدد در ارتباطات تحت شبکه
        /// </summary>
        public virtual int[] RetryTimeOut
        {
            get
            {
                return retryTimeOut;
            }

            set
            {
                retryTimeOut = value;
            }
        }

        /// <summary>
        /// تعداد و زمان های انتظار در ارتباط با دستگاه
        /// </summary>
        public virtual int[] ResponseTimeOut
        {
            get
            {
                return responseTimeOut;
            }

            set
            {
                // The field is always stored. Only element 0 is pushed to the modem, and only when
                // a name is bound, a modem resolves and the array is non-empty. Reading Modem here
                // may rebuild a stale connection as a side effect.
                responseTimeOut = value;
                if (!string.IsNullOrEmpty(Name) && Modem != null)
                {
                    if (value != null && value.Length != 0)
                    {
                        Modem.SetTimeout(value[0]);
                    }
                }
            }
        }






        /// <summary>
        /// مبلغ
        /// </summary>
        public virtual string Amount
        {
            get
            {
                // new char[1] is an array holding one NUL character, so the getter removes
                // trailing NULs: "1000\0\0" reads as "1000".
                return amount.TrimEnd(new char[1]);
            }

            set
            {
                try
                {
                    amount = value;
                }
                catch (Exception ex)
                {
                    ex.GetPcPosError();
                    Utility.LogPcPos(ex);

                    throw;
                }
            }
        }

        private SaleIdProvider GovernmentMultiSaleId
        {
            get
            {
                return governmentMultiSaleId;
            }

            set
            {
                governmentMultiSaleId = value;
            }
        }


        /// <summary>
        /// داده اپشن اول
        /// </summary>
        private string Field1
        {
            get
            {
                return Opt1;
            }

            // Only ClearMultiAccountsData writes this slot in this class.
            set
            {
                Opt1 = value;
            }
        }

        /// <summary>
        /// داده اپشن دوم
        /// </summary>
        private string Field2
        {
            get
            {
                return Opt2;
            }

            // Shared slot for the sale id and the fixed duty code. SetSaleId, SetFixedDuty,
            // ClearSaleId and ClearFixedDuty all write here, so the last call wins.
            set
            {
                // Null and empty both store string.Empty, so once set this slot is never null.
                Opt2 = !string.IsNullOrEmpty(value) ? value : string.Empty;
            }
        }

        /// <summary>
        /// داده اپشن سوم
        /// </summary>
        private string Field3
        {
            get
            {
                return Opt3;
            }

            // Holds "billId,payId" as joined by SetBillInfo; the parameterless bill payment
            // methods split it back.
            set
            {
                Opt3 = value;
            }
        }

        /// <summary>
        /// داده اپشن چهارم
        /// </summary>
        private string Field4
        {
            get
            {
                return Opt4;
            }

            // Card info text passed into each sale Transaction.
            set
            {
                Opt4 = value;
            }
        }

        /// <summary>
        /// داده اپشن پنجم
        /// </summary>
        private string Field5
        {
            get
            {
                return Opt5;
            }

            // Order id used by most operations and by MagicSaleTransaction. AsyncSaleTransaction
            // overwrites it with MagicData.RequestId for DeviceType.Magic.
            set
            {
                Opt5 = value;
            }
        }

        /// <summary>
        /// داده اپشن ششم
        /// </summary>
        private string Field6
        {
            get
            {
                return Opt6;
            }

            set
            {
                Opt6 = value;
            }
        }

        /// <summary>
        /// داده اپشن هفتم
        /// </summary>
        private string Field7
        {
            get
            {
                return Opt7;
            }

            set
            {
                Opt7 = value;
            }
        }

        /// <summary>
        /// داده اپشن هشتم
        /// </summary>
        private string Field8
        {
            get
            {
                return Opt8;
            }

            // Holds the assembly version set by the constructor; every Transaction built here
            // receives it.
            set
            {
                Opt8 = value;
            }
        }

        /// <summary>
        /// Created with count 0 and ReportTransactionType.All in the constructor, and changed in
        /// place by SetReportInfo and ClearReportInfo.
        /// </summary>
        private ReportParam ReportParam { get; set; }

        /// <summary>
        /// Search reads only the OrderId and Rrn keys. SetSearchParam replaces the dictionary by
        /// reference, so later changes made by the caller are seen here.
        /// </summary>
        private Dictionary<SearchParam, string> SearchParam { get; set; }

        /// <summary>
        /// Key/value pairs handed to every sale Transaction. SetAdvertisement stores the caller's
        /// list by reference.
        /// </summary>
        private List<KeyValuePair<string, string>> AdvertisementData { get; set; }


        /// <summary>
        /// Terminal, merchant, bill number, amount and request id for DeviceType.Magic. It must be
        /// set before any Magic operation, because those paths read its members without a null
        /// check.
        /// </summary>
        public virtual MagicData MagicData { get; set; }


        #endregion

        #region Event Handlers

        /// <summary>
        /// Raised through InvokeAsync by sales, food basket and food safety operations, including
        /// busy replies in async mode.
        /// </summary>
        public event EventHandler<PosResult> OnSaleResult;

        public event EventHandler<PosResult> OnBillPaymentResult;

        /// <summary>
        /// Shared by inquired identified sales and fixed duty transactions.
        /// </summary>
        public event EventHandler<PosResult> OnInquiriedIdentifiedSaleResult;

        public event EventHandler<PosResult> OnGovernmentInquiriedIdentifiedSaleResult;

        /// <summary>
        /// Card info results. StartGettingCardInfo refuses to start without a subscriber here,
        /// because its loop reports each read through this event.
        /// </summary>
        public event EventHandler<PosCardInfoResult> OnCardInfoResult;

        /// <summary>
        /// Shared by TransactionReport, TransactionReportV2 and Search.
        /// </summary>
        public event EventHandler<PosReportResult> OnReportResult;

        public event EventHandler<PosDevice> OnPosDeviceInfoResult;

        public event EventHandler<PosAccount> OnAccountInfoResult;
        #endregion

        #region Builders

        /// <summary>
        /// Stores the assembly version in Field8 and creates empty report, search and advertisement
        /// holders, so the Clear and Set methods can work on them without null checks. No
        /// connection is bound here; set ComPortName or Ip, or call Init, before running any
        /// operation.
        /// </summary>
        public PcPosBusiness()
        {
            try
            {
                this.Field8 = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }


            this.ReportParam = new ReportParam(0, ReportTransactionType.All);
            this.SearchParam = new Dictionary<SearchParam, string>();
            this.AdvertisementData = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Chains to the parameterless constructor, then records the device type; DeviceType.Magic
        /// routes sales through MagicBusiness.
        /// </summary>
        public PcPosBusiness(DeviceType deviceType)
            : this()
        {
            try
            {
                this.DeviceType = deviceType;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        /// <summary>
        /// The timeouts go through the properties. No Name is bound yet, so ResponseTimeOut only
        /// stores the array and nothing reaches a modem.
        /// </summary>
        public PcPosBusiness(int[] retryTimeOut, int[] responseTimeout)
            : this()
        {
            try
            {
                this.RetryTimeOut = retryTimeOut;
                this.ResponseTimeOut = responseTimeout;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        /// <summary>
        /// Creates the shared maps once per process, before any instance member runs, so
        /// IsInProgress and the Modem getter can rely on them being present.
        /// </summary>
        static PcPosBusiness()
        {
            try
            {
                modems = new Dictionary<string, IModem>();
                progresses = new Dictionary<string, bool>();
                URL = "https://mportal.sadadpsp.ir/api/PcPos";
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }


        #endregion

        #region Cleaners

        /// <summary>
        /// Stopping the card-info loop comes first. It closes the static signal and itself aborts
        /// the top activity, so the second abort cancels the next job on the stack, if there is
        /// one. Errors are logged and swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.StopGettingCardInfo();
                this.AbortPcPosOperation();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        /// <summary>
        /// Called after every device job. When the resolved modem passes the type test, its port is
        /// disposed, its map entry is removed, and both comportName and ComPortName are reset to
        /// empty, so the next binding builds a new modem. Exceptions are logged and not rethrown,
        /// so a finished job still returns or raises its result.
        /// </summary>
        private void HandleSerialPort()
        {
            try
            {
                if (Modem is System.IO.Ports.SerialPort)
                {
                    modems.TryGetValue(Name, out modem);
                    var serialPort = (modem as SerialModem).Connection;
                    if (serialPort != null)
                    {
                        serialPort.Dispose();
                    }

                    modems.Remove(Name);
                    modem = null;
                    this.ComPortName = this.comportName = "";
                }
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Posts data as JSON to URL and deserializes the whole reply body into T. A null response
        /// stream yields new T(). Any failure is logged and rethrown to the caller.
        /// </summary>
        private T RequestPcPosWebService<T>(string data) where T : new()
        {
            T result;
            try
            {
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(URL);
                request.Method = "POST";
                request.ContentType = "application/json";
                // ASCII writes each character as one byte, with non-ASCII characters becoming '?',
                // so the character count is also the byte count sent.
                request.ContentLength = data.Length;

                using (var stream = request.GetRequestStream())
                {
                    using (var sw = new System.IO.StreamWriter(stream, System.Text.Encoding.ASCII))
                    {
                        sw.Write(data);
                    }
                }

                try
                {
                    using (var responseStream = request.GetResponse().GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            using (var streamReader = new System.IO.StreamReader(responseStream))
                            {
                                return JsonConvert.DeserializeObject<T>(streamReader.ReadToEnd());
                            }
                        }
                    }

                    result = new T();
                }
                catch (Exception)
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Upserts the busy flag for Name in the static progresses map. Failures, such as a null
        /// Name, are logged and ignored, so callers never get an exception from here.
        /// </summary>
        private void ChangeProgressState(bool value)
        {
            try
            {
                var currentValue = false;
                if (progresses.TryGetValue(Name, out currentValue))
                {
                    progresses[Name] = value;
                }
                else
                {
                    progresses.Add(Name, value);
                }
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        #endregion

        #region Static Functions

        /// <summary>
        /// لیست پورت های در دسترس را برمی گرداند
        /// </summary>
        /// <returns></returns>
        public static List<string> GetAvailableSerialPorts()
        {
            // Sorts numerically by the digits after "com", ignoring case: COM10, COM2, COM1
            // becomes COM1, COM2, COM10, where a plain string sort would put COM10 before COM2. A
            // name that is not "com" followed by an integer makes int.Parse throw; the error is
            // logged and rethrown.
            try
            {
                var coll = new List<string>(System.IO.Ports.SerialPort.GetPortNames());
                coll.Sort((x, y) =>
                {
                    var xvalue = int.Parse(x.ToLower().Replace("com", ""));
                    var yvalue = int.Parse(y.ToLower().Replace("com", ""));
                    return xvalue.CompareTo(yvalue);
                });
                return coll;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Same listing and numeric order as GetAvailableSerialPorts, offered to derived classes as
        /// an instance method.
        /// </summary>
        protected List<string> AvailableSerialPorts()
        {
            try
            {
                List<string> coll = new List<string>(System.IO.Ports.SerialPort.GetPortNames());
                coll.Sort((x, y) =>
                {
                    var xvalue = int.Parse(x.ToLower().Replace("com", ""));
                    var yvalue = int.Parse(y.ToLower().Replace("com", ""));
                    return xvalue.CompareTo(yvalue);
                });
                return coll;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }


        public virtual List<int> ConvertIbans(string terminalId, string AccountId, List<string> ibans)
        {
            // Validates the input, sends the terminal id, account id and IBAN array to the web
            // service, and returns the RowNo of each output row in the order received. Empty ids
            // or an empty list throw PcPosBadInputException, which is logged and rethrown like
            // service errors.
            try
            {
                if (string.IsNullOrEmpty(terminalId))
                {
                    throw new PcPosBadInputException("terminalId", SadadErrorCodes.InvalidTerminalId);
                }

                if (string.IsNullOrEmpty(AccountId))
                {
                    throw new PcPosBadInputException("AccountId", SadadErrorCodes.InvalidAccountId);
                }

                if (ibans == null || ibans.Count == 0)
                {
                    throw new PcPosBadInputException("ibans", SadadErrorCodes.InvalidIban);
                }

                var result = new List<int>();
                var sendData = new IbanRowNumberRequest
                {
                    inp_Acq = AccountId,
                    inp_TerminalId = terminalId,
                    ibans = ibans.ToArray()
                };

                var jsonBody = JsonConvert.SerializeObject(sendData);

                var response = RequestPcPosWebService<SadadWebResponse>(jsonBody);
                for (var i = 0; i < response.Output.Length; i++)
                {
                    result.Add(response.Output[i].RowNo);
                }

                return result;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public virtual List<MultiAccountPosDivider> ConvertIbans(string terminalId, string AccountId, List<MultiAccountPosDividerEx> multiAccountValueEx)
        {
            // Same lookup, but each returned row number is paired with a value by position: output
            // row i takes multiAccountValueEx[i].Value, so the result depends on the service
            // answering in the order the IBANs were sent.
            try
            {
                if (string.IsNullOrEmpty(terminalId))
                {
                    throw new PcPosBadInputException("terminalId", SadadErrorCodes.InvalidTerminalId);
                }

                if (string.IsNullOrEmpty(AccountId))
                {
                    throw new PcPosBadInputException("AccountId", SadadErrorCodes.InvalidAccountId);
                }

                if (multiAccountValueEx == null || multiAccountValueEx.Count == 0)
                {
                    throw new PcPosBadInputException("multiAccountValueEx", SadadErrorCodes.MultiAccountCount);
                }

                var result = new List<MultiAccountPosDivider>();
                var sendData = new IbanRowNumberRequest();
                var ibans = new List<string>();
                // IBANs are collected in list order, so position i in the request matches item i
                // of multiAccountValueEx when the rows are paired below.
                multiAccountValueEx.ForEach((mv) =>
                {
                    ibans.Add(mv.Iban);
                });

                sendData.inp_Acq = AccountId;
                sendData.inp_TerminalId = terminalId;
                sendData.ibans = ibans.ToArray();

                var jsonBody = JsonConvert.SerializeObject(sendData);

                var response = RequestPcPosWebService<SadadWebResponse>(jsonBody);

                for (var i = 0; i < response.Output.Length; i++)
                {
                    result.Add(new MultiAccountPosDivider
                    {
                        Index = response.Output[i].RowNo,
                        Value = multiAccountValueEx[i].Value
                    });
                }

                return result;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        #endregion

        /// <summary>
        ///	توسط دستگاه مگنت ، پرس وجو تراکنش  بر اساس شماره ارجاع بانک صورت می گیرد
        /// </summary>
        /// <param name="rrn">
        ///	شماره ارجاع بانک
        ///</param>
        /// <returns>
        ///	نتیجه اجرای عملیات در قالب یک کلاس بازگردانده می شود
        ///</returns>
        public virtual PosResult MagicInquiry(string rrn)
        {
            // Synchronous inquiry by reference number through the shared MagicBusiness, waiting up
            // to 150000 ms (150 s). The ref argument receives the device fields and the integer is
            // the call's return code; ConvertMagicResponse combines both. It neither checks nor
            // sets the busy flag, and MagicData must already be set.
            var result = new PCPOSEventArg();
            var timeout = 150000;
            var magicResponse = magic.InquiryByRefNoSynch(this.ComPortName, this.MagicData.TerminalId, this.MagicData.MerchantId, rrn, timeout, ref result);
            return this.ConvertMagicResponse(magicResponse, result);

        }

        ///	<summary>
        ///	این متد به منظور مقدار دهی پارامتر ها و آماده سازی ارتباط با کامپیوتر می باشد
        ///	</summary>
        ///	<param name="portName">شماره پورت کامپیوتر</param>
        ///	<param name="timeout"> مقدار زمان انتظار پاسخ. در صورت کمتر بودن از حداقل، مقدار پیکربندی شده در نظر گرفته می شود</param>
        public void Init(string portName, int timeout)
        {

            try
            {
                // Registers a serial modem for portName only when none resolves for it. An
                // existing usable modem is left untouched, and timeout is then ignored. Errors are
                // logged and not rethrown, so a failed Init leaves the port unbound without
                // telling the caller.
                this.Name = portName;
                if (this.Modem is null)
                {
                    var getConfs = Config.GetModemConfig<AlreLix.PCPOS.Sadad.Core.Models.Configurations.Serial>(portName);
                    var modem = new SerialModem(getConfs == null ? AlreLix.PCPOS.Sadad.Core.DeviceType.BlueBird : (DeviceType)Enum.Parse(typeof(DeviceType), getConfs.DeviceType.ToString()), portName, timeout, getConfs == null ? 0 : getConfs.TTD);
                    if (Config.Configs.Modems != null)
                    {
                        var conf = Config.GetModemConfig<AlreLix.PCPOS.Sadad.Core.Models.Configurations.Serial>(portName);

                        if (conf != null)
                        {
                            modem.BaudRate = conf.BaudRate;
                            modem.DataBits = conf.DataBits;
                            modem.Handshake = (System.IO.Ports.Handshake)Enum.Parse(typeof(System.IO.Ports.Handshake), conf.Handshake);
                            modem.Parity = (System.IO.Ports.Parity)Enum.Parse(typeof(System.IO.Ports.Parity), conf.Parity);
                            modem.StopBits = (System.IO.Ports.StopBits)Enum.Parse(typeof(System.IO.Ports.StopBits), conf.StopBits);
                            // Example: timeout 0 or 3000 is below 5000 ms, so conf.Timeout is
                            // used; 8000 is kept. Without a configuration entry the timeout given
                            // to the constructor stands.
                            modem.Timeout = timeout < minimumSerialTimeout.TotalMilliseconds ? conf.Timeout : timeout;
                        }
                    }

                    modems.Add(portName, modem);
                    this.ChangeProgressState(false);
                }
            }
            catch (Exception e)
            {
                Utility.LogPcPos(e);
            }

        }

        ///	<summary>
        ///	این متد به منظور مقدار دهی پارامتر ها و آماده سازی ارتباط با کامپیوتر می باشد
        ///	</summary>
        ///	<param name="ip">آدرس ایپی دستگاه پوز</param>
        ///	<param name="port">شماره پورت دستگاه پوز</param>
        ///	<param name="timeout"> مقدار زمان انتظار پاسخ. در صورت کمتر بودن از حداقل، مقدار پیکربندی شده در نظر گرفته می شود</param>
        public void Init(string ip, int port, int timeout)
        {
            try
            {
                // Registers a network modem for ip only when none resolves for it. A configuration
                // entry for the IP overrides the port argument and, for a timeout under 10000 ms,
                // supplies its own timeout. Without one the modem keeps the 10000 ms it is built
                // with, and the timeout argument is not applied.
                this.Name = ip;
                if (this.Modem is null)
                {
                    AlreLix.PCPOS.Sadad.Core.Models.Configurations.Lan config = null;
                    if (Config.Configs.Modems != null)
                    {
                        config = Config.GetModemConfig<AlreLix.PCPOS.Sadad.Core.Models.Configurations.Lan>(ip);

                        if (config != null)
                        {
                            port = config.Port;
                        }
                    }

                    var getConfs = Config.GetModemConfig<AlreLix.PCPOS.Sadad.Core.Models.Configurations.Lan>(ip);
                    var modem = new NetworkModem(getConfs == null ? AlreLix.PCPOS.Sadad.Core.DeviceType.BlueBird : (DeviceType)Enum.Parse(typeof(DeviceType), getConfs.DeviceType.ToString()), ip, port, 10000);

                    if (config != null)
                    {
                        // Example: timeout 3000 with a configuration entry uses config.Timeout,
                        // while 15000 is applied as given.
                        modem.SetTimeout(timeout < minimumLanTimeout.TotalMilliseconds ? config.Timeout : timeout);
                    }

                    modems.Add(ip, modem);
                    this.ChangeProgressState(false);
                }
            }
            catch (Exception e)
            {
                Utility.LogPcPos(e);

            }
        }

        /// <summary>
        /// با ارسال یک در خواست، نوع مدل دستگاه پوز پاسخ داده می شود
        /// </summary>
        /// <returns></returns>
        public DeviceType CheckDeviceType()
        {
            try
            {
                // Asks for device info synchronously and treats any reply with a header as
                // DeviceType.BlueBird; a null reply or an empty header is taken as
                // DeviceType.Magic. The busy flag is cleared on both paths. A busy key makes
                // GetPosDeviceInfo return an empty PosDevice, which falls into the first branch.
                var response = this.SyncGetPosDeviceInfo();
                if (response == null || string.IsNullOrEmpty(response.Header))
                {
                    this.ChangeProgressState(false);
                    return DeviceType.Magic;
                }

                this.ChangeProgressState(false);
                return DeviceType.BlueBird;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        ///	<summary>
        ///	تغییر مشخصات پورت سریال
        ///	</summary>
        ///	<param name="baudRate">نرخ ارتباط</param>
        ///	<param name="stopBits">بیت های خاتمه</param>
        public void SetSerialPortConfig(int baudRate, SadadStopBits stopBits)
        {
            try
            {
                // Applies only to a serial modem; with a network or missing modem it does nothing.
                // SadadStopBits is cast to System.IO.Ports.StopBits by numeric value, so the two
                // enums must keep matching values.
                var modem = this.Modem;
                if (modem != null && modem is SerialModem)
                {
                    var mdm = modem as SerialModem;
                    mdm.BaudRate = baudRate;
                    mdm.StopBits = (System.IO.Ports.StopBits)stopBits;
                }
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        ///	<summary>
        ///	دریافت مشخصات پورت سریال
        ///	</summary>
        ///	<param name="baudRate">نرخ ارتباط</param>
        ///	<param name="stopBits">بیت های خاتمه</param>
        public void GetSerialPortConfig(out int baudRate, out SadadStopBits stopBits)
        {
            try
            {
                // Both out parameters are assigned on every path. Only StopBits.One maps to
                // SadadStopBits.One; every other setting, such as OnePointFive, is reported as
                // Two. Without a serial modem, or on error, it reports 0 and One.
                var modem = this.Modem;
                if (modem != null && modem is SerialModem)
                {
                    var mdm = modem as SerialModem;
                    baudRate = mdm.BaudRate;
                    stopBits = mdm.StopBits == System.IO.Ports.StopBits.One ? SadadStopBits.One : SadadStopBits.Two;
                }
                else
                {
                    baudRate = 0;
                    stopBits = SadadStopBits.One;
                }
            }
            catch (Exception ex)
            {
                baudRate = 0;
                stopBits = SadadStopBits.One;
                Utility.LogPcPos(ex);
            }
        }


        ///	<summary>
        ///	از این متد برای پاک کردن محتویات فیلد داده ای مبلغ استفاده می شود
        ///	</summary>
        public void ClearAmount()
        {
            try
            {
                // Empty rather than null, so the Amount getter's TrimEnd still works afterwards.
                this.amount = string.Empty;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// پاک کردن شماره سفارش
        /// </summary>
        /// <returns></returns>
        public virtual bool ClearOrderId()
        {
            try
            {
                this.Field5 = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        /// <summary>
        /// از این متد برای پاک کردن محتویات فیلد داده ای شماره عامل فروش استفاده می شود
        /// </summary>
        /// <returns></returns>
        public virtual bool ClearSaleId()
        {
            try
            {
                // Clears the same Field2 slot as ClearFixedDuty, so clearing either one removes
                // both a sale id and a fixed duty code.
                this.Field2 = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        public virtual bool ClearMultiSaleId()
        {
            try
            {
                // Replaces it with an empty provider rather than null. Government sales treat an
                // empty provider like a missing one and use Field2.
                this.GovernmentMultiSaleId = new SaleIdProvider();
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        /// <summary>
        /// از این متد برای پاک کردن محتویات فیلد داده ای حوزه فعالیت استفاده می شود
        /// </summary>
        /// <returns></returns>
        public virtual bool ClearFixedDuty()
        {
            try
            {
                // Same slot as ClearSaleId; see Field2.
                this.Field2 = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        /// <summary>
        ///	از این متد برای پاک کردن محتویات فیلد داده ای قبض استفاده می شود
        /// </summary>
        /// <returns></returns>
        public virtual bool ClearBillInfo()
        {
            try
            {
                this.Field3 = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        /// <summary>
        /// از این متد برای پاک کردن محتویات فیلد داده ای اطلاعات کارت استفاده می شود
        /// </summary>
        /// <returns></returns>
        public virtual bool ClearCardInfo()
        {
            try
            {
                this.Field4 = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        /// <summary>
        ///	از این متد برای پاک کردن محتویات فیلد های داده ای مربوط به چندسهیمی استفاده می شود
        /// </summary>
        /// <returns></returns>
        public virtual bool ClearMultiAccountsData()
        {
            try
            {
                // Resets both share lists, Field1 and the mode, so the parameterless sale methods
                // take the single-account path next. The lists are cleared in place, which also
                // empties any list the caller passed to SetMultiAccountsData, since it was stored
                // by reference.
                this.Field1 = string.Empty;
                this.MultiAccountValue?.Clear();
                this.MultiAccountValueEx?.Clear();
                this.MultiAccountMode = MultiAccountMode.None;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }


        public virtual bool ClearReportInfo()
        {
            try
            {
                // Only the count is reset; the transaction type set by SetReportInfo is kept for
                // the next report.
                this.ReportParam.Count = 0;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        public virtual bool ClearSearchParam()
        {
            try
            {
                // Clears in place, so after SetSearchParam this also empties the caller's own
                // dictionary.
                this.SearchParam?.Clear();
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        public virtual bool ClearAdvertisement()
        {
            try
            {
                this.AdvertisementData?.Clear();
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }



        ///	<summary>
        ///	از این متد برای مبدازی کردن محتویات فیلد داده ای شماره سفارش استفاده می شود
        ///	</summary>
        ///	<param name="orderId">
        ///	شماره سفارش
        ///	</param>
        ///	<returns>
        ///	نتیجه اجرای عملیات مقدار بولی بازگردانده می شود
        ///	</returns>
        public virtual bool SetOrderId(string orderId)
        {
            try
            {
                this.Field5 = orderId;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }


        ///	<summary>
        ///	از این متد برای مقدار دهی محتویات فیلد داده ای شماره عامل فروش استفاده می شود
        ///	</summary>
        ///	<param name="saleId">
        ///	شماره عامل فروش
        ///	</param>
        ///	<returns>
        ///	نتیجه اجرای عملیات مقدار بولی بازگردانده می شود
        ///	</returns>
        public virtual bool SetSaleId(string saleId)
        {
            try
            {
                // Writes the shared Field2 slot; a later SetFixedDuty overwrites it, and the
                // reverse also holds.
                this.Field2 = saleId;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        public virtual bool SetMultiSaleId(SaleIdProvider multiSaleId)
        {
            try
            {
                // Stored by reference and read only by the parameterless government sale methods.
                this.GovernmentMultiSaleId = multiSaleId;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        ///	<summary>
        ///	از این متد برای مقدار دهی محتویات فیلد داده ای حوزه فعالیت استفاده می شود
        ///	</summary>
        ///	<param name="providerId">
        ///	شناسه سرویس دهنده. باید عددی بین یک تا 999 باشد
        ///	</param>
        ///	<param name="serviceCode">
        ///	کد حوزه فعالیت معوقه. باید عددی بین یک تا 9999 باشد
        ///	</param>
        ///	<param name="count">
        ///	تعداد تشکیل دهنده حوزه فعالیت. باید عددی بین یک تا 999 باشد
        ///	</param>
        ///	<returns>
        ///	نتیجه اجرای عملیات مقدار بولی بازگردانده می شود
        ///	</returns>
        public virtual bool SetFixedDuty(int providerId, int serviceCode, int count)
        {
            try
            {
                // Packs three range-checked numbers into one 10-digit string in Field2. providerId
                // 12, serviceCode 345 and count 6 give "012" + "0345" + "006" = "0120345006",
                // which the fixed-duty methods slice back at offsets 0, 3 and 7. An out-of-range
                // value throws internally, is logged, and the method returns false with Field2
                // unchanged.
                if (providerId <= 0 || providerId > 999)
                {
                    throw new PcPosBadInputException("providerId", SadadErrorCodes.InvalidProviderId);
                }

                if (serviceCode <= 0 || serviceCode > 9999)
                {
                    throw new PcPosBadInputException("serviceCode", SadadErrorCodes.InvalidServiceCode);
                }

                if (count <= 0 || count > 999)
                {
                    throw new PcPosBadInputException("count", SadadErrorCodes.InvalidCount);
                }

                var data = $"{providerId.ToString("D3")}{serviceCode.ToString("D4")}{count.ToString("D3")}";
                this.Field2 = data;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        ///	<summary>
        ///	از این متد برای مقدار دهی محتویات فیلد داده ای قبض استفاده می شود
        ///	</summary>
        ///	<param name="billId">
        ///	شناسه قبض
        /// </param>
        /// <param name="payId">
        ///	شناسه پرداخت
        ///	</param>
        ///	<returns>
        ///	نتیجه اجرای عملیات مقدار بولی بازگردانده می شود
        ///	</returns>
        public virtual bool SetBillInfo(string billId, string payId)
        {
            try
            {
                // Joined with a comma. The parameterless bill payment methods split on commas and
                // need exactly two parts, so an id that contains a comma makes both ids empty.
                // Null ids become empty text in the join.
                this.Field3 = billId + "," + payId;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        ///	<summary>
        ///	از این متد برای مقدار دهی محتویات فیلد داده ای اطلاعات کارت استفاده می شود
        ///	</summary>
        ///	<param name="cardInfo">
        ///	اطلاعات کارت
        ///	</param>
        ///	<returns>
        ///	نتیجه اجرای عملیات مقدار بولی بازگردانده می شود
        ///	</returns>
        public virtual bool SetCardInfo(string cardInfo)
        {
            try
            {
                this.Field4 = cardInfo;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        public virtual bool SetReportInfo(int count, ReportTransactionType reportTransactionType)
        {
            try
            {
                // Changes the shared ReportParam object in place; the next report call reads it.
                this.ReportParam.Count = count;
                this.ReportParam.ReportTransactionType = reportTransactionType;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        public virtual bool SetSearchParam(Dictionary<SearchParam, string> param)
        {
            try
            {
                // Replaces the dictionary by reference. A null argument is accepted, and Search
                // then adds no criteria.
                this.SearchParam = param;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        ///	<summary>
        ///	از این متد برای امکان ارائه مبالغ شماره حساب های مربوطه استفاده می شود
        ///	</summary>
        ///	<param name="multiAccountValue">
        ///	لیست حاوی مبالغ شماره حساب ها
        /// </param>
        /// <param name="multiAccountMode">
        ///	نحوه چند سهیمی. فراغنویس، میان نویس و بازتابشی
        ///	</param>
        ///	<param name="errorNo">
        ///	خطای به وجود آمده چنانچه مقدار دهی خروجی خطای دیگری رخ ندهد
        ///	</param>
        ///	<returns>
        ///	نتیجه اجرای عملیات مقدار بولی بازگردانده می شود
        ///	</returns>
        public virtual bool SetMultiAccountsData(List<MultiAccountPosDivider> multiAccountValue, MultiAccountMode multiAccountMode, out int errorNo)
        {
            // Stores the list by reference and never fails: errorNo is always 0 and the result
            // always true. MultiAccountValueEx is not cleared, and sales prefer it whenever it has
            // items.
            this.MultiAccountValue = multiAccountValue;
            this.MultiAccountMode = multiAccountMode;
            errorNo = 0;
            return true;
        }

        public virtual bool SetMultiAccountsData(List<MultiAccountPosDividerEx> multiAccountValue, MultiAccountMode multiAccountMode, out int errorNo)
        {
            // Same for IBAN-keyed shares; a non-empty list here takes priority over
            // MultiAccountValue in the sale methods.
            this.MultiAccountValueEx = multiAccountValue;
            this.MultiAccountMode = multiAccountMode;
            errorNo = 0;
            return true;
        }

        public virtual bool SetMultiAccountsData(string terminalId, string AccountId, List<MultiAccountPosDividerEx> multiAccountValueEx, MultiAccountMode multiAccountMode, out int errorNo)
        {
            // Validates the ids and a count of 1 to 10, resolves each IBAN to its row number
            // through the web service, and stores the index and value pairs in MultiAccountValue.
            // Unlike the other setters, failures reach the caller instead of returning false.
            // Example: three IBANs whose rows come back as 2, 5 and 1 give dividers (2, v0), (5,
            // v1) and (1, v2). A non-empty MultiAccountValueEx still wins at sale time.
            try
            {
                if (string.IsNullOrEmpty(terminalId))
                {
                    throw new PcPosBadInputException("terminalId", SadadErrorCodes.InvalidTerminalId);
                }

                if (string.IsNullOrEmpty(AccountId))
                {
                    throw new PcPosBadInputException("AccountId", SadadErrorCodes.InvalidAccountId);
                }

                if (multiAccountValueEx == null || multiAccountValueEx.Count == 0)
                {
                    throw new PcPosBadInputException("Multi-Account must be set and the count must be between 1 to 10.", SadadErrorCodes.MultiAccountCount);
                }

                if (multiAccountValueEx.Count < 1)
                {
                    throw new MinimumValueException("Multi-Account count must be equal or more than 1", SadadErrorCodes.MultiAccountCount);
                }

                if (multiAccountValueEx.Count > 10)
                {
                    throw new MaximumValueException("Multi-Account count must be equal or less than 10", SadadErrorCodes.MultiAccountCount);
                }

                var multiAccountValue = new List<MultiAccountPosDivider>();

                var sendData = new IbanRowNumberRequest();
                var ibans = new List<string>();
                multiAccountValueEx.ForEach((mv) =>
                {
                    ibans.Add(mv.Iban);
                });

                sendData.inp_Acq = AccountId;
                sendData.inp_TerminalId = terminalId;
                sendData.ibans = ibans.ToArray();

                var jsonBody = JsonConvert.SerializeObject(sendData);

                var response = RequestPcPosWebService<SadadWebResponse>(jsonBody);

                // Pairing is positional: output row i takes the value of input item i.
                for (var i = 0; i < response.Output.Length; i++)
                {
                    multiAccountValue.Add(new MultiAccountPosDivider
                    {
                        Index = response.Output[i].RowNo,
                        Value = multiAccountValueEx[i].Value
                    });
                }

                // The overload called next repeats these two assignments, sets errorNo to 0 and
                // returns true.
                this.MultiAccountValue = multiAccountValue;
                this.MultiAccountMode = multiAccountMode;
                return this.SetMultiAccountsData(multiAccountValue, multiAccountMode, out errorNo);
            }
            catch
            {
                throw;
            }
        }

        public virtual bool SetAdvertisement(List<KeyValuePair<string, string>> advertisementData)
        {
            try
            {
                this.AdvertisementData = advertisementData;
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }

        }

        ///	<summary>
        ///	با ارسال فرمان جهض عملیات در حال اجرای دستگاه ، آن را متوقف می کند
        ///	</summary>
        ///	<returns>
        ///	نتیجه اجرای عملیات در قالب یک شمارشگر بازگردانده می شود
        ///	</returns>
        public virtual FrameExchangeResponse AbortPcPosOperation()
        {
            try
            {
                // Cancels only the most recent activity: it pops the top of the stack, calls
                // Cancel according to the job's type, and clears the busy flag. With an empty
                // stack it does nothing and still returns Success. Every completion path checks
                // Count before popping, so an abort in between does not make them throw.
                if (this.activity.Count > 0)
                {
                    var ativiItem = this.activity.Pop();
                    if (ativiItem is Transaction)
                    {
                        (ativiItem as Transaction).Cancel();
                    }
                    else if (ativiItem is Report)
                    {
                        (ativiItem as Report).Cancel();
                    }
                    else if (ativiItem is CardInfo _)
                    {
                        (ativiItem as CardInfo).Cancel();
                    }
                    else if (ativiItem is FoodBasketSafety)
                    {
                        (ativiItem as FoodBasketSafety).Cancel();
                    }
                    else if (ativiItem is DeviceInfo)
                    {
                        (ativiItem as DeviceInfo).Cancel();
                    }
                    else
                    {
                        (ativiItem as PcPosActivity).Cancel();
                    }

                    try
                    {
                        // A failure while resetting the flag is swallowed, so the abort still
                        // returns Success.
                        this.ChangeProgressState(false);
                    }
                    catch
                    {
                    }
                }

                return FrameExchangeResponse.Success;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }


        private PosResult ConvertMagicResponse(int magicResponse, PCPOSEventArg magicResult)
        {

            // Turns the MagicBusiness return code and the filled event args into a PosResult. A
            // non-zero code gives status 4 when positive and 5 when negative. A zero code with
            // PosRes other than "00" or "0" gives status 7. Otherwise status is 4, with
            // ResponseCode "00" when SwitchRes is "00" or "0" and empty text otherwise. Codes
            // missing from the lookup tables leave ResponseCode unset, and any exception yields
            // status 5 stamped with the PC's Persian date and time.
            try
            {
                var posResult = new PosResult();
                if (magicResponse != 0)
                {
                    if (magicResponse > 0)
                    {
                        posResult.PcPosStatusCode = 4;
                        // Positive return code: the device's PosRes text, not the return value,
                        // selects the ResponseCode from this table.
                        var audit = new Dictionary<string, string>() { { "98", "472" }, { "99", "473" }, { "09", "469" }, { "08", "468" }, { "07", "467" }, { "06", "466" }, { "05", "465" }, { "04", "464" }, { "03", "463" }, { "02", "462" }, { "01", "461" }, { "11", "471" }, { "10", "470" } };
                        if (audit.TryGetValue(magicResult.PosRes, out string value))
                        {
                            posResult.ResponseCode = value;
                        }
                    }
                    else
                    {
                        posResult.PcPosStatusCode = 5;
                        // Negative return code: here the return value itself is the lookup key.
                        var audit = new Dictionary<int, string>() { { -86, "530" }, { -85, "529" }, { -84, "528" }, { -83, "527" }, { -82, "526" }, { -81, "525" }, { -80, "524" }, { -10, "523" }, { -8, "522" }, { -7, "521" }, { -6, "520" }, { -5, "519" }, { -4, "518" }, { -3, "517" } };

                        if (audit.TryGetValue(magicResponse, out string value))
                        {
                            posResult.ResponseCode = value;
                        }
                    }
                }
                else if (magicResult.PosRes != "00" && magicResult.PosRes != "0")
                {
                    posResult.PcPosStatusCode = 7;

                    // Same PosRes table as the positive branch.
                    var audit = new Dictionary<string, string>() { { "98", "472" }, { "99", "473" }, { "09", "469" }, { "08", "468" }, { "07", "467" }, { "06", "466" }, { "05", "465" }, { "04", "464" }, { "03", "463" }, { "02", "462" }, { "01", "461" }, { "11", "471" }, { "10", "470" } };
                    if (audit.TryGetValue(magicResult.PosRes, out string value))
                    {
                        posResult.ResponseCode = value;
                    }
                }
                else
                {
                    posResult.PcPosStatusCode = 4;
                    posResult.ResponseCode = magicResult.SwitchRes == "00" || magicResult.SwitchRes == "0" ? "00" : "";
                }

                posResult.Amount = magicResult.Amount;
                posResult.OptionalField = magicResult.BillNo;
                posResult.CardNo = magicResult.CardNo;
                posResult.MerchantId = magicResult.MerchantNo;
                posResult.Rrn = magicResult.RefNo;
                posResult.TerminalId = magicResult.TerminalNo;
                posResult.OrderId = magicResult.RequestId;
                // A SwitchDate starting with four zeros is treated as no switch date, and the PC's
                // Persian date and time are used instead.
                if (magicResult.SwitchDate.StartsWith("0000"))
                {
                    posResult.TransactionDate = Utility.GetPersianPcDate();
                    posResult.TransactionTime = Utility.GetPersianPcTime();
                }
                else
                {
                    // Compact values are reformatted: a YYYYMMDD date becomes YYYY/MM/DD, and a
                    // time such as "093015" becomes "09:30:15". Text that already contains the
                    // separator passes through unchanged. Compact text that is too short makes
                    // Substring throw, which ends in the catch below.
                    posResult.TransactionDate = magicResult.SwitchDate.Contains("/") ? magicResult.SwitchDate : magicResult.SwitchDate.Substring(0, 4) + "/" + magicResult.SwitchDate.Substring(4, 2) + "/" + magicResult.SwitchDate.Substring(6, 2);
                    posResult.TransactionTime = magicResult.SwitchTime.Contains(":") ? magicResult.SwitchTime : magicResult.SwitchTime.Substring(0, 2) + ":" + magicResult.SwitchTime.Substring(2, 2) + ":" + magicResult.SwitchTime.Substring(4, 2);

                }

                posResult.TransactionNo = magicResult.TraceNo;

                return posResult;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return new PosResult { PcPosStatusCode = 5, TransactionDate = Utility.GetPersianPcDate(), TransactionTime = Utility.GetPersianPcTime() };
            }



        }

        /// <summary>
        /// تراکنش فروش را به ارائه گر سرویس خدمات پرداخت الکترونیکی سداد ارسال می کند
        /// </summary>
        /// <returns>
        /// نتیجه اجرای عملیات در قالب یک کلاس بازگردانده می شود
        /// </returns>
        private PosResult MagicSaleTransaction(PcPosOperationMode asyncType)
        {
            // Sends a sale through MagicBusiness, using Field5 as the request id and the terminal,
            // merchant, bill number and amount from MagicData; the amount given to SaleTransaction
            // is not used on this path. It waits up to 150 s and clears the busy flag afterwards;
            // in async mode it also raises OnSaleResult. It never sets the flag true beforehand.
            try
            {

                var result = new PCPOSEventArg();
                PersianCalendar persianCalendar = new PersianCalendar();
                // Persian calendar parts, each zero-padded: month 3 and day 5 become "03" and
                // "05", so the string is the four-digit year followed by "0305".
                var date = persianCalendar.GetYear(DateTime.Now).ToString().PadLeft(4, '0')
                               + persianCalendar.GetMonth(DateTime.Now).ToString().PadLeft(2, '0')
                               + persianCalendar.GetDayOfMonth(DateTime.Now).ToString().PadLeft(2, '0');

                // Local 24-hour clock fields: 9:05:07 gives "090507".
                var time = DateTime.Now.Hour.ToString().PadLeft(2, '0')
                           + DateTime.Now.Minute.ToString().PadLeft(2, '0')
                           + DateTime.Now.Second.ToString().PadLeft(2, '0');
                var timeout = 150000;
                var magicResponse = magic.SendTransSynch(this.Field5, this.ComPortName, this.MagicData.TerminalId, this.MagicData.MerchantId, this.MagicData.BillNo, this.MagicData.Amount, date, time, timeout, ref result);




                var posResult = ConvertMagicResponse(magicResponse, result);

                this.ChangeProgressState(false);
                if (posResult == null)
                {
                    return posResult;
                }

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnSaleResult?.InvokeAsync(this, posResult);
                    return posResult;
                }
                var result1 = posResult;
                return result1;


            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        /// <summary>
        /// Shared flow for a single-account sale. A busy key gets an immediate status 6 reply that
        /// echoes amount, sale id and order id, without touching the device. DeviceType.Magic goes
        /// to MagicSaleTransaction. Otherwise a Transaction is built on the current modem, pushed,
        /// and run: synchronously returning its result, or in a background action that reports
        /// through OnSaleResult while this method returns null.
        /// </summary>
        private PosResult SaleTransaction(decimal amount, string saleId, string orderId, string cardInfo, List<KeyValuePair<string, string>> advertisementData, PcPosOperationMode asyncType, string serialNo = "")
        {

            // Check if pcPos has active function

            if (this.IsInProgress)
            {
                var result = new PosResult()
                {
                    PcPosStatusCode = 6
                };

                result.Amount = amount.ToString();
                result.TransactionDate = Utility.GetPersianPcDate();
                result.TransactionTime = Utility.GetPersianPcTime();
                result.ApprovalCode = "";
                result.CardNo = "";
                result.MerchantId = "";
                result.SaleId = saleId;
                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    if (this.OnSaleResult != null)
                    {
                        // A busy reply also releases a card-info loop that is waiting for a
                        // transaction, so it goes back to reading cards instead of waiting out its
                        // timeout. The signal is sent only when OnSaleResult has a subscriber.
                        SignalAutoResetEvent(result);
                    }
                    this.OnSaleResult?.InvokeAsync(this, result);
                    return result;
                }
                var result1 = result;
                return result1;
            }

            if (this.DeviceType == AlreLix.PCPOS.Sadad.Core.DeviceType.Magic)
            {
                if (asyncType == PcPosOperationMode.Async)
                {
                    // The Magic sale runs in the background and raises OnSaleResult itself; the
                    // caller gets null.
                    new Action<PcPosOperationMode>(s =>
                    {
                        MagicSaleTransaction(asyncType);
                    }).InvokeAsync(PcPosOperationMode.Async);
                    return null;
                }

                return MagicSaleTransaction(asyncType);

            }

            var transaction = new Transaction(this.Modem, this.Field8);
            transaction.SetAmount(amount)
                .SetSaleId(saleId, ProcessingCode.Normal)
                .SetOrderId(orderId)
                .SetCardInfo(cardInfo)
                .SetAdvertisement(advertisementData);
            // Pushed before Start, so AbortPcPosOperation can cancel the transaction while Start
            // blocks.
            this.activity.Push(transaction);
            if (asyncType == PcPosOperationMode.Async)
            {
                // Marking the key busy before scheduling shortens the gap in which a second call
                // could pass the IsInProgress check before the background action starts; the
                // action sets the flag again itself.
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = transaction.Start(s);
                    // Order after the device answers: release the serial port, release the
                    // card-info loop, raise the result, pop the job, then clear the busy flag
                    // last.
                    this.HandleSerialPort();

                    if (this.OnSaleResult != null)
                    {
                        SignalAutoResetEvent(response);
                    }

                    this.OnSaleResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            // Synchronous path: the calling thread blocks in Start until the device answers or the
            // job ends.
            var result2 = transaction.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// Same flow as the single-account sale, with indexed shares attached only when the list
        /// has items; a null or empty list produces a single-account transaction.
        /// </summary>
        private PosResult SaleTransaction(decimal amount, string saleId, string orderId, string cardInfo, List<MultiAccountPosDivider> multiAccountValue, MultiAccountMode multiAccountMode, List<KeyValuePair<string, string>> advertisementData, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosResult()
                {
                    PcPosStatusCode = 6
                };

                result.Amount = amount.ToString();
                result.TransactionDate = Utility.GetPersianPcDate();
                result.TransactionTime = Utility.GetPersianPcTime();
                result.ApprovalCode = "";
                result.CardNo = "";
                result.MerchantId = "";
                result.SaleId = saleId;
                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    if (this.OnSaleResult != null)
                    {
                        SignalAutoResetEvent(result);
                    }

                    this.OnSaleResult?.InvokeAsync(this, result);
                    return result;
                }

                var result1 = result;
                return result1;
            }

            if (this.DeviceType == AlreLix.PCPOS.Sadad.Core.DeviceType.Magic)
            {
                if (asyncType == PcPosOperationMode.Async)
                {
                    new Action<PcPosOperationMode>(s =>
                    {
                        MagicSaleTransaction(asyncType);
                    }).InvokeAsync(PcPosOperationMode.Async);
                    return null;
                }

                return MagicSaleTransaction(asyncType);
            }


            var transaction = new Transaction(this.Modem, this.Field8);
            transaction.SetAmount(amount)
                .SetSaleId(saleId, ProcessingCode.Normal)
                .SetOrderId(orderId)
                .SetCardInfo(cardInfo)
                .SetAdvertisement(advertisementData);
            // SetMultiAccount is skipped for an empty list, so the transaction carries no share
            // data at all.
            if (multiAccountValue != null && multiAccountValue.Count > 0)
            {
                transaction.SetMultiAccount(multiAccountValue, multiAccountMode);
            }

            this.activity.Push(transaction);
            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = transaction.Start(s);
                    this.HandleSerialPort();

                    if (this.OnSaleResult != null)
                    {
                        SignalAutoResetEvent(response);
                    }

                    this.OnSaleResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var r1 = transaction.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return r1;
        }

        /// <summary>
        /// Same flow again for IBAN-keyed shares, passed straight to the transaction without the
        /// web service row lookup.
        /// </summary>
        private PosResult SaleTransaction(decimal amount, string saleId, string orderId, string cardInfo, List<MultiAccountPosDividerEx> multiAccountValue, MultiAccountMode multiAccountMode, List<KeyValuePair<string, string>> advertisementData, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosResult()
                {
                    PcPosStatusCode = 6
                };

                result.Amount = amount.ToString();
                result.TransactionDate = Utility.GetPersianPcDate();
                result.TransactionTime = Utility.GetPersianPcTime();
                result.ApprovalCode = "";
                result.CardNo = "";
                result.MerchantId = "";
                result.SaleId = saleId;
                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    if (this.OnSaleResult != null)
                    {
                        SignalAutoResetEvent(result);
                    }

                    this.OnSaleResult?.InvokeAsync(this, result);
                    return result;
                }

                var result1 = result;
                return result1;
            }


            if (this.DeviceType == AlreLix.PCPOS.Sadad.Core.DeviceType.Magic)
            {
                if (asyncType == PcPosOperationMode.Async)
                {
                    new Action<PcPosOperationMode>(s =>
                    {
                        MagicSaleTransaction(asyncType);
                    }).InvokeAsync(PcPosOperationMode.Async);
                    return null;
                }

                return MagicSaleTransaction(asyncType);
            }


            var transaction = new Transaction(this.Modem, this.Field8);
            transaction.SetAmount(amount)
                .SetSaleId(saleId, ProcessingCode.Normal)
                .SetOrderId(orderId)
                .SetCardInfo(cardInfo)
                .SetAdvertisement(advertisementData);
            if (multiAccountValue != null && multiAccountValue.Count > 0)
            {
                transaction.SetMultiAccount(multiAccountValue, multiAccountMode);
            }

            this.activity.Push(transaction);
            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = transaction.Start(s);
                    this.HandleSerialPort();

                    if (this.OnSaleResult != null)
                    {
                        SignalAutoResetEvent(response);
                    }

                    this.OnSaleResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = transaction.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// Variant that hands the terminal id and account id to Transaction.SetMultiAccount with
        /// the IBAN-keyed shares; unlike the other overloads, SetMultiAccount is called even when
        /// the list is empty.
        /// </summary>
        private PosResult SaleTransaction(decimal amount, string saleId, string orderId, string cardInfo, string terminalId, string AccountId, List<MultiAccountPosDividerEx> multiAccountValue, MultiAccountMode multiAccountMode, List<KeyValuePair<string, string>> advertisementData, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosResult()
                {
                    PcPosStatusCode = 6
                };

                result.Amount = amount.ToString();
                result.TransactionDate = Utility.GetPersianPcDate();
                result.TransactionTime = Utility.GetPersianPcTime();
                result.ApprovalCode = "";
                result.CardNo = "";
                result.MerchantId = "";
                result.SaleId = saleId;
                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    if (this.OnSaleResult != null)
                    {
                        SignalAutoResetEvent(result);
                    }

                    this.OnSaleResult?.InvokeAsync(this, result);
                    return result;
                }

                var result1 = result;
                return result1;
            }


            if (this.DeviceType == AlreLix.PCPOS.Sadad.Core.DeviceType.Magic)
            {
                if (asyncType == PcPosOperationMode.Async)
                {
                    new Action<PcPosOperationMode>(s =>
                    {
                        MagicSaleTransaction(asyncType);
                    }).InvokeAsync(PcPosOperationMode.Async);
                    return null;
                }

                return MagicSaleTransaction(asyncType);
            }

            var transaction = new Transaction(this.Modem, this.Field8);
            transaction.SetAmount(amount)
                .SetSaleId(saleId, ProcessingCode.Normal)
                .SetOrderId(orderId)
                .SetCardInfo(cardInfo)
                .SetMultiAccount(terminalId, AccountId, multiAccountValue, multiAccountMode)
                .SetAdvertisement(advertisementData);

            this.activity.Push(transaction);
            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = transaction.Start(s);
                    this.HandleSerialPort();

                    if (this.OnSaleResult != null)
                    {
                        SignalAutoResetEvent(response);
                    }

                    this.OnSaleResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = transaction.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        ///	<summary>
        ///	تراکنش فروش را به ارائه گر سرویس خدمات پرداخت الکترونیکی سداد ارسال می کند
        ///	</summary>
        ///	<returns>
        ///	نتیجه اجرای عملیات در قالب یک کلاس بازگردانده می شود
        ///	</returns>
        public virtual PosResult SyncSaleTransaction()
        {
            // Gathers Field2, Field5, Field4 and the amount, then picks the overload. With no
            // shares at all it runs a single-account sale; a non-empty IBAN-keyed list wins next,
            // and only then the indexed list. Amount text that does not parse as decimal becomes
            // 0. For DeviceType.Magic the amount comes from MagicData.Amount, though the Magic
            // path reads MagicData again itself.
            var saleId = this.Field2;
            var orderId = this.Field5;
            var cardInfo = this.Field4;
            decimal amount = 0;
            if (this.DeviceType == AlreLix.PCPOS.Sadad.Core.DeviceType.Magic)
            {
                decimal.TryParse(this.MagicData.Amount, out amount);
            }
            else
            {
                decimal.TryParse(this.Amount, out amount);
            }

            if ((this.MultiAccountValue == null || this.MultiAccountValue.Count == 0) && (this.MultiAccountValueEx == null || this.MultiAccountValueEx.Count == 0))
            {
                return this.SaleTransaction(amount, saleId, orderId, cardInfo, this.AdvertisementData, PcPosOperationMode.Sync, this.SerialNo);
            }


            if (this.MultiAccountValueEx != null && this.MultiAccountValueEx.Count > 0)
            {
                return this.SaleTransaction(amount, saleId, orderId, cardInfo, this.MultiAccountValueEx, this.MultiAccountMode, this.AdvertisementData, PcPosOperationMode.Sync, this.SerialNo);
            }

            return this.SaleTransaction(amount, saleId, orderId, cardInfo, this.MultiAccountValue, this.MultiAccountMode, this.AdvertisementData, PcPosOperationMode.Sync, this.SerialNo);
        }

        ///	<summary>
        ///	تراکنش فروش را غیر همزمان به ارائه گر سرویس خدمات پرداخت الکترونیکی سداد ارسال می کند
        ///	</summary>
        ///	<returns>
        ///	نتیجه اجرای عملیات در قالب یک رویداد بازگردانده می شود
        ///	</returns>
        public virtual void AsyncSaleTransaction()
        {
            // Same selection as SyncSaleTransaction, but asynchronous; results arrive only through
            // OnSaleResult. For DeviceType.Magic, MagicData.RequestId is copied into Field5 first,
            // because MagicSaleTransaction sends Field5 as the request id.
            var saleId = this.Field2;
            var orderId = this.Field5;
            var cardInfo = this.Field4;
            decimal amount = 0;
            if (this.DeviceType == AlreLix.PCPOS.Sadad.Core.DeviceType.Magic)
            {
                decimal.TryParse(this.MagicData.Amount, out amount);
                orderId = Field5 = this.MagicData.RequestId;
            }
            else
            {
                decimal.TryParse(this.Amount, out amount);
            }





            if ((this.MultiAccountValue == null || this.MultiAccountValue.Count == 0) && (this.MultiAccountValueEx == null || this.MultiAccountValueEx.Count == 0))
            {
                this.SaleTransaction(amount, saleId, orderId, cardInfo, this.AdvertisementData, PcPosOperationMode.Async, this.SerialNo);
                return;
            }

            if (this.MultiAccountValueEx != null && this.MultiAccountValueEx.Count > 0)
            {
                this.SaleTransaction(amount, saleId, orderId, cardInfo, this.MultiAccountValueEx, this.MultiAccountMode, this.AdvertisementData, PcPosOperationMode.Async, this.SerialNo);
                return;
            }

            this.SaleTransaction(amount, saleId, orderId, cardInfo, this.MultiAccountValue, this.MultiAccountMode, this.AdvertisementData, PcPosOperationMode.Async, this.SerialNo);
        }

        ///	<summary>
        ///		این متد به منظور دریافت پشت سر هم اطلاعات کارت بوسیله رخدادها غیر همزمان، وضعیت دستگاه بررسی خواهد شد و در صورت
        ///		اشغال نبودن دستگاه و چنانچه زمان مابین دو دریافت سر رسیده است به صورت غیرهمزمان اقدام به دریافت خواهد شد
        ///	</summary>
        public virtual void StartGettingCardInfo()
        {
            // Starts a background loop that keeps reading cards and raising OnCardInfoResult.
            // After a read with status 4 it parks until a sale finishes or a timeout passes, then
            // resumes reading. The loop runs once inside a one-shot Timer, and ends when
            // StopGettingCardInfo clears the flag or closes the signal.
            if (this.OnCardInfoResult == null)
            {
                throw new NullReferenceException("OnCardInfoResult event must be set.");
            }

            // The current bindings are captured so each pass can re-apply them, since
            // HandleSerialPort after a job may have reset ComPortName.
            var comName = this.ComPortName;
            var ip = this.Ip;
            // A signal closed by an earlier StopGettingCardInfo cannot be reused, so a new one is
            // made.
            if (AutoCardInfoSignal.SafeWaitHandle.IsClosed)
            {
                AutoCardInfoSignal = new AutoResetEvent(false);
            }
            _isWaitingForCardInfo = true;
            _isWaitingForTransaction = false;
            // Wait length in whole seconds from the sum of all response timeouts: {5000, 3000}
            // gives 8 s, while {1500} gives 1 s because integer division drops the fraction.
            var t = (int)this.ResponseTimeOut.Sum() / 1000;
            var timeOut = TimeSpan.FromSeconds(t);

            Job.Run(() =>
           {
               // Due time 500 ms and period -1, so the callback runs once and the while loop
               // inside it does the repeating.
               new Timer(_ =>
               {
                   while (_isWaitingForCardInfo)
                   {
                       // Cleared before each pass, so the card read is not refused by a busy flag
                       // left from an earlier pass or operation.
                       this.ChangeProgressState(false);

                       // Re-assigning the captured address re-runs the setter, which rebuilds the
                       // modem if it was released.
                       if (this.ConnectionType == PcPosConnectionType.Lan)
                       {
                           this.Ip = ip;
                       }
                       else
                       {
                           this.ComPortName = comName;
                       }

                       var response = this.SyncCardInfo();
                       this.OnCardInfoResult?.InvokeAsync(this, response);
                       this.ChangeProgressState(false);

                       // Status 4 means the loop stops reading and waits for SignalAutoResetEvent
                       // or for timeOut to pass before reading again. Any other status loops
                       // straight into another read.
                       if (response.PcPosStatusCode == 4)
                       {
                           _isWaitingForCardInfo = false;
                           _isWaitingForTransaction = true;
                           try
                           {
                               // A handle closed by StopGettingCardInfo throws
                               // ObjectDisposedException here, which ends the loop.
                               AutoCardInfoSignal.WaitOne(timeOut);
                           }
                           catch (ObjectDisposedException)
                           {
                               break;
                           }

                           // Catches a close that happens just after the wait returns.
                           if (AutoCardInfoSignal.SafeWaitHandle.IsClosed)
                           {
                               break;
                           }

                           _isWaitingForCardInfo = true;
                           _isWaitingForTransaction = false;
                       }
                   }
               }, null, 500, -1);
           }, "AsyncCardInfo", null, null);
        }

        /// <summary>
        /// Releases the card-info loop when it is parked waiting for a transaction. Response code
        /// 366 first sleeps 3 seconds and forces the waiting flag on, so the Set goes through.
        /// </summary>
        private static void SignalAutoResetEvent(int pPosResponseCode)
        {
            if (pPosResponseCode.Equals(366))
            {
                try
                {
                    Thread.Sleep(TimeSpan.FromSeconds(3));
                }
                catch
                {
                }

                _isWaitingForTransaction = true;
            }

            // Set only while the loop is parked. While it is reading cards no signal is sent, so
            // no stale release is left behind to end the next wait early.
            if (_isWaitingForTransaction && !_isWaitingForCardInfo)
            {
                AutoCardInfoSignal.Set();
            }
        }

        /// <summary>
        /// Same as the int overload for a PosResult whose ResponseCode is numeric text; other
        /// objects and empty codes go straight to the flag check. Set is skipped on a closed
        /// handle, and errors from Set are swallowed.
        /// </summary>
        private static void SignalAutoResetEvent(object pPosResponse)
        {
            if (pPosResponse is PosResult)
            {
                var posResult = pPosResponse as PosResult;
                if (posResult != null && !string.IsNullOrEmpty(posResult.ResponseCode))
                {
                    if (int.Parse(posResult.ResponseCode).Equals(366))
                    {
                        try
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(3));
                        }
                        catch
                        {
                        }

                        _isWaitingForTransaction = true;
                    }
                }
            }

            if (_isWaitingForTransaction && !_isWaitingForCardInfo)
            {
                try
                {
                    if (!AutoCardInfoSignal.SafeWaitHandle.IsClosed)
                    {
                        AutoCardInfoSignal.Set();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// این متد به منظور متوقف سازی دریافت پشت سر هم اطلاعات کارت بوسیله رخدادهای غیر همزمان مورد استفاده می باشد
        /// </summary>
        public virtual void StopGettingCardInfo()
        {
            // Flips the flags so the loop's while condition fails, closes the shared signal so a
            // loop parked in WaitOne exits, then cancels the top activity. Because the signal and
            // flags are static, this stops a loop started by any instance. A failure closing the
            // handle is logged; a failure while aborting is logged and rethrown.
            try
            {
                try
                {
                    _isWaitingForCardInfo = false;
                    _isWaitingForTransaction = true;
                    AutoCardInfoSignal.Close();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                }

                this.AbortPcPosOperation();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Runs one card read. A busy key gets status 6 with the order id and an empty card number.
        /// The catch pops the stack and clears the busy flag before rethrowing, so a failure on the
        /// synchronous path does not leave the key busy; exceptions inside the async action do not
        /// reach this catch.
        /// </summary>
        private PosCardInfoResult CardInfo(string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            try
            {
                if (this.IsInProgress)
                {
                    var result = new PosCardInfoResult()
                    {
                        PcPosStatusCode = 6
                    };

                    result.CardNo = "";
                    result.OrderId = orderId;

                    if (asyncType == PcPosOperationMode.Async)
                    {
                        this.OnCardInfoResult?.InvokeAsync(this, result);
                        return result;
                    }
                    return result;
                }
                else
                {
                    var cardInfo = new CardInfo(this.Modem);
                    cardInfo.SetOrderId(orderId);
                    this.activity.Push(cardInfo);
                    if (asyncType == PcPosOperationMode.Async)
                    {
                        this.ChangeProgressState(true);
                        new Action<string>(s =>
                        {
                            this.ChangeProgressState(true);

                            var response = cardInfo.Start(s);
                            this.HandleSerialPort();

                            this.OnCardInfoResult?.InvokeAsync(this, response);
                            if (this.activity.Count > 0)
                            {
                                this.activity.Pop();
                            }

                            this.ChangeProgressState(false);
                        }).InvokeAsync(serialNo);
                        return null;
                    }

                    // Change the device description to be already working
                    this.ChangeProgressState(true);
                    var result2 = cardInfo.Start(serialNo);

                    this.HandleSerialPort();
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                    return result2;
                }
            }
            catch (Exception)
            {
                if (this.activity.Count > 0)
                {
                    this.activity.Pop();
                }

                this.ChangeProgressState(false);
                throw;
            }
        }

        /// <summary>
        /// با استفاده از این متد جهت دریافت اطلاعات کارت بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosCardInfoResult SyncCardInfo()
        {
            try
            {
                // Every exception, whether socket, IO or other, is logged and turned into a status
                // 5 result, so the card-info loop always gets a result object to test.
                return this.CardInfo(this.Field5, PcPosOperationMode.Sync, SerialNo);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Utility.LogPcPos(ex);
                return new PosCardInfoResult() { PcPosStatusCode = 5 };
            }
            catch (System.IO.IOException ex)
            {
                Utility.LogPcPos(ex);
                return new PosCardInfoResult() { PcPosStatusCode = 5 };
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return new PosCardInfoResult() { PcPosStatusCode = 5 };
            }
        }

        /// <summary>
        /// با استفاده از این متد جهت دریافت اطلاعات کارت بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncCardInfo()
        {
            // Returns nothing; results, including busy replies, arrive through OnCardInfoResult.
            this.CardInfo(this.Field5, PcPosOperationMode.Async, SerialNo);
        }

        /// <summary>
        /// Runs a FoodBasketSafety job with function code "0007" and the amount and order id.
        /// Results go through OnSaleResult, and busy replies carry only status 6 and the order id.
        /// Unlike sales, completion does not release the card-info loop.
        /// </summary>
        private PosResult FoodBasket(decimal amount, string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosResult()
                {
                    PcPosStatusCode = 6
                };

                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnSaleResult?.InvokeAsync(this, result);
                    return result;
                }
                return result;
            }

            var foodBasket = new FoodBasketSafety(this.Modem);
            foodBasket.SetOrderId(orderId);
            foodBasket.SetAmount(amount);
            foodBasket.SetTransactionFunctionCode("0007");

            this.activity.Push(foodBasket);
            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = foodBasket.Start(s);
                    this.HandleSerialPort();

                    this.OnSaleResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = foodBasket.Start(serialNo);

            this.HandleSerialPort();

            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پخش سبد غذا بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosResult SyncFoodBasket()
        {
            var orderId = this.Field5;
            decimal amount = 0;
            // Amount text that fails to parse is sent as 0.
            decimal.TryParse(this.Amount, out amount);



            return this.FoodBasket(amount, orderId, PcPosOperationMode.Sync, SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پخش سبد غذا بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncFoodBasket()
        {
            var orderId = this.Field5;
            decimal amount = 0;
            decimal.TryParse(this.Amount, out amount);

            this.FoodBasket(amount, orderId, PcPosOperationMode.Async, SerialNo);
        }

        /// <summary>
        /// Identical flow to FoodBasket; only the function code differs ("0009").
        /// </summary>
        private PosResult FoodSafety(decimal amount, string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosResult()
                {
                    PcPosStatusCode = 6
                };

                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnSaleResult?.InvokeAsync(this, result);
                    return result;
                }
                return result;
            }

            var foodBasket = new FoodBasketSafety(this.Modem);
            foodBasket.SetOrderId(orderId);
            foodBasket.SetAmount(amount);
            foodBasket.SetTransactionFunctionCode("0009");

            this.activity.Push(foodBasket);
            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = foodBasket.Start(s);
                    this.HandleSerialPort();

                    this.OnSaleResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = foodBasket.Start(serialNo);

            this.HandleSerialPort();

            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پخش سبد غذا و ایمنی بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosResult SyncFoodSafety()
        {
            var orderId = this.Field5;
            decimal amount = 0;
            // Amount text that fails to parse is sent as 0.
            decimal.TryParse(this.Amount, out amount);
            return this.FoodSafety(amount, orderId, PcPosOperationMode.Sync, SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پخش سبد غذا و ایمنی بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncFoodSafety()
        {
            var orderId = this.Field5;
            decimal amount = 0;
            decimal.TryParse(this.Amount, out amount);
            this.FoodSafety(amount, orderId, PcPosOperationMode.Async, SerialNo);
        }

        /// <summary>
        /// Bill payment as a Transaction carrying the amount, bill id, pay id and order id, with no
        /// sale id, card info or shares. Results and busy replies go through OnBillPaymentResult,
        /// and the card-info loop is not released.
        /// </summary>
        private PosResult BillPaymentTransaction(decimal amount, string billId, string payId, string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosResult()
                {
                    PcPosStatusCode = 6
                };

                result.Amount = amount.ToString();
                result.TransactionDate = Utility.GetPersianPcDate();
                result.TransactionTime = Utility.GetPersianPcTime();
                result.ApprovalCode = "";
                result.CardNo = "";
                result.MerchantId = "";
                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnBillPaymentResult?.InvokeAsync(this, result);
                    return result;
                }

                return result;
            }

            var transaction = new Transaction(this.Modem, this.Field8);
            transaction.SetAmount(amount)
                .SetBillInfo(billId, payId)
                .SetOrderId(orderId);

            this.activity.Push(transaction);
            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = transaction.Start(s);
                    this.HandleSerialPort();

                    this.OnBillPaymentResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = transaction.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت قبض بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosResult SyncBillPaymentTransaction()
        {
            var billInfo = this.Field3;
            // Exactly two comma-separated parts are needed; anything else sends empty bill and pay
            // ids.
            var billId = billInfo.Split(',').Length == 2 ? billInfo.Split(',')[0] : string.Empty;
            var payId = billInfo.Split(',').Length == 2 ? billInfo.Split(',')[1] : string.Empty;
            decimal amount = 0;
            decimal.TryParse(this.Amount, out amount);
            return this.BillPaymentTransaction(amount, billId, payId, this.Field5, PcPosOperationMode.Sync, SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت قبض بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosResult SyncBillPaymentTransaction(string amount, string billId, string payId, string orderId)
        {
            // Unparseable amount text becomes 0 and is sent as such.
            decimal value = 0;
            decimal.TryParse(amount, out value);
            return this.BillPaymentTransaction(value, billId, payId, orderId, PcPosOperationMode.Sync, SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت قبض بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncBillPaymentTransaction()
        {
            var billInfo = this.Field3;
            var billId = billInfo.Split(',').Length == 2 ? billInfo.Split(',')[0] : string.Empty;
            var payId = billInfo.Split(',').Length == 2 ? billInfo.Split(',')[1] : string.Empty;

            // Delegates to the four-argument overload with the raw Amount text, which that
            // overload parses.
            this.AsyncBillPaymentTransaction(this.Amount, billId, payId, this.Field5);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت قبض بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncBillPaymentTransaction(string amount, string billId, string payId, string orderId)
        {
            decimal value = 0;
            decimal.TryParse(amount, out value);
            this.BillPaymentTransaction(value, billId, payId, orderId, PcPosOperationMode.Async, SerialNo);
        }

        /// <summary>
        /// Sends a fixed-duty Transaction with the three codes and the order id and no amount. The
        /// busy reply's Amount is the instance's raw amount text, since there is no amount
        /// parameter. Results go through OnInquiriedIdentifiedSaleResult, the same event as
        /// inquired sales.
        /// </summary>
        private PosResult FixedDutyTransaction(int providerId, int serviceCode, int count, string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosResult
                {
                    PcPosStatusCode = 6,
                    Amount = amount.ToString(),
                    TransactionDate = Utility.GetPersianPcDate(),
                    TransactionTime = Utility.GetPersianPcTime(),
                    ApprovalCode = "",
                    CardNo = "",
                    MerchantId = "",
                    OrderId = orderId
                };

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnInquiriedIdentifiedSaleResult?.InvokeAsync(this, result);
                    return result;
                }

                return result;
            }

            var transaction = new Transaction(this.Modem, this.Field8);
            transaction.SetFixedDuty(providerId, serviceCode, count, ProcessingCode.FixedDuty)
                .SetOrderId(orderId);

            this.activity.Push(transaction);
            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = transaction.Start(s);
                    this.HandleSerialPort();

                    this.OnInquiriedIdentifiedSaleResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = transaction.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی حوزه فعالیت بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosResult SyncFixedDutyTransaction()
        {
            var providerId = 0;
            var serviceCode = 0;
            var count = 0;

            try
            {
                var index = 0;
                // Unpacks the SetFixedDuty layout. From "0120345006" it reads 12 at offset 0;
                // index += 3 moves to 3 for 345; and offset 3 + 4 = 7 gives 6. Parsing stops at
                // the first failure, keeping values already read and leaving the rest 0.
                providerId = int.Parse(this.Field2.Substring(index, 3));
                serviceCode = int.Parse(this.Field2.Substring(index += 3, 4));
                count = int.Parse(this.Field2.Substring(index + 4, 3));
            }
            catch
            {
            }

            return this.FixedDutyTransaction(providerId, serviceCode, count, this.Field5, PcPosOperationMode.Sync, this.SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی حوزه فعالیت بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosResult SyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId)
        {
            return this.FixedDutyTransaction(providerId, serviceCode, count, orderId, PcPosOperationMode.Sync, this.SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی حوزه فعالیت بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncFixedDutyTransaction()
        {
            var providerId = 0;
            var serviceCode = 0;
            var count = 0;

            try
            {
                var index = 0;
                // Same slicing as SyncFixedDutyTransaction.
                providerId = int.Parse(this.Field2.Substring(index, 3));
                serviceCode = int.Parse(this.Field2.Substring(index += 3, 4));
                count = int.Parse(this.Field2.Substring(index + 4, 3));
            }
            catch
            {
            }

            this.AsyncFixedDutyTransaction(providerId, serviceCode, count, this.Field5);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی حوزه فعالیت بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId)
        {
            this.FixedDutyTransaction(providerId, serviceCode, count, orderId, PcPosOperationMode.Async, this.SerialNo);
        }

        /// <summary>
        /// Sale tagged with ProcessingCode.Inquired, carrying only amount, sale id and order id.
        /// Results go through OnInquiriedIdentifiedSaleResult.
        /// </summary>
        private PosResult InquiriedIdentifiedTransaction(decimal amount, string saleId, string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosResult()
                {
                    PcPosStatusCode = 6
                };

                result.Amount = amount.ToString();
                result.TransactionDate = Utility.GetPersianPcDate();
                result.TransactionTime = Utility.GetPersianPcTime();
                result.ApprovalCode = "";
                result.CardNo = "";
                result.MerchantId = "";
                result.SaleId = saleId;
                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnInquiriedIdentifiedSaleResult?.InvokeAsync(this, result);
                    return result;
                }

                return result;
            }

            var transaction = new Transaction(this.Modem, this.Field8);
            transaction.SetAmount(amount)
                .SetSaleId(saleId, ProcessingCode.Inquired)
                .SetOrderId(orderId);

            this.activity.Push(transaction);
            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = transaction.Start(s);
                    this.HandleSerialPort();

                    this.OnInquiriedIdentifiedSaleResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = transaction.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت استعلامی بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosResult SyncInquiriedIdentifiedTransaction()
        {
            decimal amount = 0;
            decimal.TryParse(this.Amount, out amount);
            return this.InquiriedIdentifiedTransaction(amount, this.Field2, this.Field5, PcPosOperationMode.Sync, this.SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت استعلامی بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosResult SyncInquiriedIdentifiedTransaction(string amount, string saleId, string orderId)
        {
            decimal value = 0;
            decimal.TryParse(amount, out value);
            return this.InquiriedIdentifiedTransaction(value, saleId, orderId, PcPosOperationMode.Sync, this.SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت استعلامی بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncInquiriedIdentifiedTransaction()
        {
            // Passes the raw Amount text; the overload parses it, using 0 on failure.
            this.AsyncInquiriedIdentifiedTransaction(this.Amount, this.Field2, this.Field5);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت استعلامی بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncInquiriedIdentifiedTransaction(string amount, string saleId, string orderId)
        {
            decimal value = 0;
            decimal.TryParse(amount, out value);
            this.InquiriedIdentifiedTransaction(value, saleId, orderId, PcPosOperationMode.Async, this.SerialNo);
        }

        /// <summary>
        /// Government inquired sale. A non-null, non-empty SaleIdProvider is sent with
        /// ProcessingCode.MultiSaleIdGovernment; otherwise the single saleId goes with
        /// ProcessingCode.Government. Results go through OnGovernmentInquiriedIdentifiedSaleResult.
        /// </summary>
        private PosResult GovernmentInquiriedIdentifiedTransaction(decimal amount, string saleId, SaleIdProvider multiSaleId, string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosResult()
                {
                    PcPosStatusCode = 6
                };

                result.Amount = amount.ToString();
                result.TransactionDate = Utility.GetPersianPcDate();
                result.TransactionTime = Utility.GetPersianPcTime();
                result.ApprovalCode = "";
                result.CardNo = "";
                result.MerchantId = "";
                result.SaleId = saleId;
                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnGovernmentInquiriedIdentifiedSaleResult?.InvokeAsync(this, result);
                    return result;
                }

                return result;
            }

            var transaction = new Transaction(this.Modem, this.Field8);
            transaction.SetAmount(amount)
                .SetOrderId(orderId);

            if (multiSaleId != null && multiSaleId.Count > 0)
            {
                transaction.SetSaleId(multiSaleId, ProcessingCode.MultiSaleIdGovernment);
            }
            else
            {
                transaction.SetSaleId(saleId, ProcessingCode.Government);
            }

            this.activity.Push(transaction);
            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = transaction.Start(s);
                    this.HandleSerialPort();

                    this.OnGovernmentInquiriedIdentifiedSaleResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = transaction.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت استعلامی دولت بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosResult SyncGovernmentInquiriedIdentifiedTransaction()
        {
            decimal amount = 0;
            decimal.TryParse(this.Amount, out amount);
            // Uses the provider stored by SetMultiSaleId. Before SetMultiSaleId or
            // ClearMultiSaleId runs it is null, and Field2 is used instead.
            return this.GovernmentInquiriedIdentifiedTransaction(amount, this.Field2, GovernmentMultiSaleId, this.Field5, PcPosOperationMode.Sync, this.SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت استعلامی دولت بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosResult SyncGovernmentInquiriedIdentifiedTransaction(string amount, string saleId, SaleIdProvider multiSaleId, string orderId)
        {
            decimal value = 0;
            decimal.TryParse(amount, out value);
            return this.GovernmentInquiriedIdentifiedTransaction(value, saleId, multiSaleId, orderId, PcPosOperationMode.Sync, this.SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت استعلامی دولت بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncGovernmentInquiriedIdentifiedTransaction()
        {
            this.AsyncGovernmentInquiriedIdentifiedTransaction(this.Amount, this.Field2, GovernmentMultiSaleId, this.Field5);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی پرداخت استعلامی دولت بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncGovernmentInquiriedIdentifiedTransaction(string amount, string saleId, SaleIdProvider multiSaleId, string orderId)
        {
            decimal value = 0;
            decimal.TryParse(amount, out value);
            this.GovernmentInquiriedIdentifiedTransaction(value, saleId, multiSaleId, orderId, PcPosOperationMode.Async, this.SerialNo);
        }

        /// <summary>
        /// Runs a Report job configured from the instance's ReportParam, which is the same object
        /// both public callers pass in. Busy replies carry an empty report list, and results go
        /// through OnReportResult. The public methods always pass an empty order id.
        /// </summary>
        private PosReportResult TransactionReport(ReportParam reportParam, string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosReportResult(new List<PosReport>())
                {
                    PcPosStatusCode = 6
                };

                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnReportResult?.InvokeAsync(this, result);
                    return result;
                }

                return result;
            }

            var report = new Report(this.Modem);
            report.SetOrderId(orderId);
            report.SetReportParam(this.ReportParam);
            this.activity.Push(report);

            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = report.Start(s);
                    this.HandleSerialPort();

                    this.OnReportResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = report.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی تراکنش های گذشته بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosReportResult SyncTransactionReport()
        {
            return this.TransactionReport(this.ReportParam, string.Empty, PcPosOperationMode.Sync, SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی تراکنش های گذشته بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncTransactionReport()
        {
            this.TransactionReport(this.ReportParam, string.Empty, PcPosOperationMode.Async, SerialNo);
        }

        /// <summary>
        /// Same flow with a ReportV2 job, configured from the reportParam argument.
        /// </summary>
        private PosReportResult TransactionReportV2(ReportParam reportParam, string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosReportResult(new List<PosReport>())
                {
                    PcPosStatusCode = 6
                };

                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnReportResult?.InvokeAsync(this, result);
                    return result;
                }

                return result;
            }

            var report = new ReportV2(this.Modem);
            report.SetOrderId(orderId);
            report.SetReportParam(reportParam);
            this.activity.Push(report);

            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = report.Start(s);
                    this.HandleSerialPort();

                    this.OnReportResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = report.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی تراکنش های گذشته بصورت همزمان استفاده می شود، نسخه دوم
        /// </summary>
        public virtual PosReportResult SyncTransactionReportV2()
        {
            return this.TransactionReportV2(this.ReportParam, string.Empty, PcPosOperationMode.Sync, SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی تراکنش های گذشته بصورت غیر همزمان استفاده می شود، نسخه دوم
        /// </summary>
        public virtual void AsyncTransactionReportV2()
        {
            this.TransactionReportV2(this.ReportParam, string.Empty, PcPosOperationMode.Async, SerialNo);
        }

        /// <summary>
        /// Builds the criteria from only the OrderId and Rrn keys, each wrapped in a TLV with the
        /// "D2" tag string, and ignores any other key. With a null dictionary or neither key
        /// present, the Search job gets an empty criteria map. Criteria are built before the busy
        /// check, and results share OnReportResult with the reports.
        /// </summary>
        private PosReportResult Search(Dictionary<SearchParam, string> param, string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            var data = new Dictionary<SearchParam, TLV>();
            var value = "";
            // Comparing with true makes a null dictionary count as not found.
            if (param?.TryGetValue(AlreLix.PCPOS.Sadad.Core.SearchParam.OrderId, out value) == true)
            {
                data.Add(AlreLix.PCPOS.Sadad.Core.SearchParam.OrderId, new TLV(value, "D2"));
            }

            value = "";
            if (param?.TryGetValue(AlreLix.PCPOS.Sadad.Core.SearchParam.Rrn, out value) == true)
            {
                data.Add(AlreLix.PCPOS.Sadad.Core.SearchParam.Rrn, new TLV(value, "D2"));
            }
            if (this.IsInProgress)
            {
                var result = new PosReportResult(new List<PosReport>())
                {
                    PcPosStatusCode = 6
                };

                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnReportResult?.InvokeAsync(this, result);
                    return result;
                }

                return result;
            }

            var search = new Search(this.Modem);
            search.SetSearchData(data);

            this.activity.Push(search);
            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = search.Start(s);
                    this.HandleSerialPort();

                    this.OnReportResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = search.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی جستجو بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosReportResult SyncSearch()
        {
            return this.Search(this.SearchParam, string.Empty, PcPosOperationMode.Sync, SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی جستجو بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncSearch()
        {
            this.Search(this.SearchParam, string.Empty, PcPosOperationMode.Async, SerialNo);
        }

        /// <summary>
        /// Reads device details through a DeviceInfo job. A busy key returns a new PosDevice with
        /// no fields set and no status code, which CheckDeviceType reads as an empty header.
        /// </summary>
        private PosDevice GetPosDeviceInfo(PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosDevice();

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnPosDeviceInfoResult?.InvokeAsync(this, result);
                    return result;
                }

                return result;
            }

            var info = new DeviceInfo(this.Modem);
            this.activity.Push(info);

            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = info.Start(s);
                    this.HandleSerialPort();

                    this.OnPosDeviceInfoResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = info.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی اطلاعات دستگاه بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosDevice SyncGetPosDeviceInfo()
        {
            return this.GetPosDeviceInfo(PcPosOperationMode.Sync, SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی اطلاعات دستگاه بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncGetPosDeviceInfo()
        {
            this.GetPosDeviceInfo(PcPosOperationMode.Async, SerialNo);
        }

        /// <summary>
        /// Lists the device's accounts through an AccountInfo job. A busy key gets status 6 with an
        /// empty account list, and results go through OnAccountInfoResult.
        /// </summary>
        private PosAccount GetAccounts(string orderId, PcPosOperationMode asyncType, string serialNo = "")
        {
            if (this.IsInProgress)
            {
                var result = new PosAccount(new List<Account>())
                {
                    PcPosStatusCode = 6
                };

                result.OrderId = orderId;

                if (asyncType == PcPosOperationMode.Async)
                {
                    this.OnAccountInfoResult?.InvokeAsync(this, result);
                    return result;
                }

                return result;
            }

            var info = new AccountInfo(this.Modem);
            info.SetOrderId(orderId);
            this.activity.Push(info);

            if (asyncType == PcPosOperationMode.Async)
            {
                this.ChangeProgressState(true);
                new Action<string>(s =>
                {
                    this.ChangeProgressState(true);

                    var response = info.Start(s);
                    this.HandleSerialPort();

                    this.OnAccountInfoResult?.InvokeAsync(this, response);
                    if (this.activity.Count > 0)
                    {
                        this.activity.Pop();
                    }

                    this.ChangeProgressState(false);
                }).InvokeAsync(serialNo);
                return null;
            }

            // Change the device description to be already working
            this.ChangeProgressState(true);
            var result2 = info.Start(serialNo);

            this.HandleSerialPort();
            if (this.activity.Count > 0)
            {
                this.activity.Pop();
            }

            this.ChangeProgressState(false);
            return result2;
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی حساب های موجود بصورت همزمان استفاده می شود
        /// </summary>
        public virtual PosAccount SyncGetAccounts()
        {
            // The order id is always empty here.
            return this.GetAccounts(string.Empty, PcPosOperationMode.Sync, SerialNo);
        }

        /// <summary>
        /// با استفاده از این متد جهت فراخوانی حساب های موجود بصورت غیر همزمان استفاده می شود
        /// </summary>
        public virtual void AsyncGetAccounts()
        {
            this.GetAccounts(string.Empty, PcPosOperationMode.Async, SerialNo);
        }
    }
}
