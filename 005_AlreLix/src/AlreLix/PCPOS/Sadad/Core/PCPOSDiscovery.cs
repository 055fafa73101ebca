/*
 * Listens on a UDP port for datagrams from card readers, turns each one into a PosDevice, and
 * returns or announces the devices found. Each public search starts a background Job that runs
 * ExecuteSearch, which waits up to the timeout while SearchPos fills a shared list; the list is
 * then optionally filtered and passed to FinalizeSearch. FinalizeSearch de-duplicates the list,
 * raises OnSearchPcPos and releases the socket and the cancellation source. In Async mode that
 * event is the only way to get results. The _cancelSearch and searchClient fields hold the state
 * of one search at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlreLix.PCPOS.Sadad.Core.Jobs;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Net.Sockets;

namespace AlreLix.PCPOS.Sadad.Core
{
    public class PcPosDiscovery:IDisposable
    {
        private bool _disposed ;
        /// <summary>
        /// Cancellation source of the current search; each new search replaces it and
        /// CleanSearchOperation sets it to null.
        /// </summary>
        private JobCancellationTokenSource _cancelSearch;
        /// <summary>
        /// Socket bound by SearchPos; it is closed and cleared when the search finishes.
        /// </summary>
        private UdpClient searchClient;
        /// <summary>
        /// Raised once per search from the background job with the distinct devices, in both Sync
        /// and Async mode.
        /// </summary>
        public event EventHandler<DiscoveryResult> OnSearchPcPos;
        public void AborSearchOperation()
        {
            // Does nothing when no search is running, because cleanup leaves the field null.
            _cancelSearch?.Cancel();
        }
        public List<PosDevice> SearchPcPos(int port, int timeOut, PcPosOperationMode asyncType,
            JobCancellationTokenSource cancelSearch = null)
        {
            // A source passed in by the caller is adopted without disposing the previous one, so
            // the caller can cancel through it as well as through AborSearchOperation.
            if (cancelSearch == null)
            {
                _cancelSearch?.Dispose();
                _cancelSearch = new JobCancellationTokenSource();
            }
            else
            {
                _cancelSearch = cancelSearch;
            }

            var searchJob = Job.Run<IEnumerable<PosDevice>>(() =>
            {
                var searchResult = ExecuteSearch(port, timeOut, _cancelSearch);
                return FinalizeSearch(searchResult);
            }, nameof(SearchPcPos));

            // Async returns an empty list at once, and the devices arrive only through
            // OnSearchPcPos.
            if (asyncType == PcPosOperationMode.Async)
            {
                return new List<PosDevice>();
            }

            searchJob.Wait();
            return searchJob.Result.ToList();
        }
        public List<PosDevice> SearchPcPosByMerchantName(int port, int timeOut, string merchantName,
            PcPosOperationMode asyncType)
        {
            // Names are compared after ASCII digits become Persian digits, so "Shop12" matches a
            // device reporting "Shop۱۲".
            var convertedName = ConvertEnToFaString(merchantName);
            return SearchWithFilter(port, timeOut, asyncType,
                device => device.MerchantName == convertedName,
                nameof(SearchPcPosByMerchantName));
        }

        public List<PosDevice> SearchPcPosByIp(int port, int timeOut, string ip, PcPosOperationMode asyncType)
            => SearchWithFilter(port, timeOut, asyncType,
                device => device.IpAddress == ip,
                nameof(SearchPcPosByIp));

        public List<PosDevice> SearchPcPosByTerminalId(int port, int timeOut, string terminalId,
            PcPosOperationMode asyncType)
            => SearchWithFilter(port, timeOut, asyncType,
                device => device.TerminalId == terminalId,
                nameof(SearchPcPosByTerminalId));

        public List<PosDevice> SearchPcPosByMerchantId(int port, int timeOut, string merchantId,
            PcPosOperationMode asyncType)
            => SearchWithFilter(port, timeOut, asyncType,
                device => device.MerchantId == merchantId,
                nameof(SearchPcPosByMerchantId));


        #region Internal helpers

        private List<PosDevice> ExecuteSearch(int port, int timeOut, JobCancellationTokenSource cancelToken)
        {
            var searchResult = new List<PosDevice>();
            try
            {
                // Wait returns after timeOut milliseconds even if SearchPos is still receiving,
                // and whatever it has added to searchResult by then is returned.
                SearchPos(port, searchResult, cancelToken).Wait(timeOut);
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is SocketException)
            {
                Utility.LogPcPos(ex);
            }
            catch (Exception ex)
            {
                cancelToken.Cancel();
                Utility.LogPcPos(ex);
            }

            return searchResult;
        }

        private List<PosDevice> SearchWithFilter(
            int port,
            int timeOut,
            PcPosOperationMode asyncType,
            Func<PosDevice, bool> filter,
            string jobName)
        {
            // Every filtered search gets a fresh source, which replaces the source of any search
            // still running.
            _cancelSearch?.Dispose();
            _cancelSearch = new JobCancellationTokenSource();

            var searchJob = Job.Run<IEnumerable<PosDevice>>(() =>
            {
                // The filter runs before FinalizeSearch, so both the event and the returned list
                // hold only matching devices.
                var searchResult = ExecuteSearch(port, timeOut, _cancelSearch).Where(filter).ToList();
                return FinalizeSearch(searchResult);
            }, jobName);

            if (asyncType == PcPosOperationMode.Async)
            {
                return new List<PosDevice>();
            }

            searchJob.Wait();
            return searchJob.Result.ToList();
        }
        private Job<List<PosDevice>> SearchPos(int port, List<PosDevice> searchResult, JobCancellationTokenSource cancelToken) =>
            Job.Run<List<PosDevice>>(() =>
            {
                try
            {
                // Binds the port on all local addresses; if this throws, the error is logged and
                // the list stays empty.
                searchClient = new UdpClient(new IPEndPoint(IPAddress.Any, port));

                while (true)
                {
                    var remoteIpEndPoint = new IPEndPoint(IPAddress.Any, port);
                    // Each blocking Receive runs in its own Job tied to the token, so cancellation
                    // can end the wait; a false from Wait breaks the loop.
                    var receiveJob = Job.Run<byte[]>(() => searchClient.Receive(ref remoteIpEndPoint), "searchClient.Receive",cancelToken);
                    if (!receiveJob.Wait(cancelToken)) break;
                    var message = Encoding.UTF8.GetString(receiveJob.Result ?? Array.Empty<byte>());
                    Logger.Info("A device is Found:");
                    Logger.Info(message);
                    var device = ParseDevice(message);
                    AddIfMissing(searchResult, device);
                }
            }
            catch(Exception ex)
            {
                Utility.LogPcPos(ex);
            }

            return searchResult;
            },nameof(SearchPos));
        private IEnumerable<PosDevice> FinalizeSearch(IEnumerable<PosDevice> devices)
        {
            var distinct = Utility.Distinct(devices ?? Array.Empty<PosDevice>()).ToList();
            OnSearchPcPos?.Invoke(this, new DiscoveryResult(distinct));
            CleanSearchOperation();
            return distinct;
        }

        #endregion

        #region Device Parsing Helpers

        private static PosDevice ParseDevice(string message)
        {
            var properties = typeof(PosDevice).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            // تقسیم پیام به مقادیر جداگانه
            var values = message.Split(':');

            var result = new PosDevice();

            for (int i = 0; i < properties.Length; i++)
            {
                var prop = properties[i];
                if (!prop.CanWrite) continue;

                // بررسی وجود مقدار جدید، در غیر این صورت مقدار پیش‌فرض
                string value = i < values.Length ? values[i] : string.Empty;

                // جایگزینی مقدار خالی یا فاصله با مقدار پیش‌فرض
                string stringValue = string.IsNullOrWhiteSpace(value) ? "127.0.0.1" : value.Trim();

                // تنظیم مقدار پراپرتی
                prop.SetValue(result, stringValue);
            }

            return result;
        }




        /// <summary>
        /// Keeps at most one device per IpAddress, so a later message from the same address is
        /// dropped even if its other fields differ; a copy of the parsed device is what gets
        /// stored.
        /// </summary>
        private static void AddIfMissing(ICollection<PosDevice> collection, PosDevice device)
        {
            if (collection.Any(existing => existing.IpAddress == device.IpAddress))
                return;

            collection.Add(new PosDevice
            {
                Header = device.Header,
                IpAddress = device.IpAddress,
                MerchantId = device.MerchantId,
                MerchantName = device.MerchantName,
                Port = device.Port,
                TerminalId = device.TerminalId,
                BrandModel = device.BrandModel
            });
        }

        /// <summary>
        /// Replaces each ASCII digit with the Persian digit at the same index, so "Store 7" becomes
        /// "Store ۷"; null becomes an empty string.
        /// </summary>
        private static string ConvertEnToFaString(string merchantName)
        {
            // Farsi Unicode (Eastern Arabic-Indic digits)
            char[] persianDigits = new char[] { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };

            // English digits
            char[] enDigits = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

            // Replace digits in the string
            var result = merchantName ?? string.Empty;
            for (var i = 0; i < enDigits.Length; i++)
            {
                result = result.Replace(enDigits[i], persianDigits[i]);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Runs at the end of every search and from Dispose; a second call finds both fields null
        /// and does nothing more.
        /// </summary>
        private void CleanSearchOperation()
        {
            _cancelSearch?.Dispose();
            _cancelSearch = null;

            if (searchClient == null)
                return;

            searchClient.Close();
            searchClient.Dispose();
            searchClient = null;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects)
                    CleanSearchOperation();
                    _cancelSearch?.Dispose();

                }

                _disposed = true;
            }
        }
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
