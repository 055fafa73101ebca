/*
 * Runs a card-reader payment for a PosPaymentRequest by choosing a configured device from
 * AgentSettings, then handing off to a per-provider routine picked by the device's ProviderKey.
 * Most provider routines work the same way. They compute the amount, fill a PosTransactionResult
 * with device defaults, and configure the terminal. When ShowDialog is set they open a
 * PosPaymentWindow on the UI dispatcher. Then they send the purchase and wait on a
 * TaskCompletionSource that the first of four events completes: the device reply, manual
 * confirmation in the dialog, cancel in the dialog, or token cancellation. Afterwards they detach
 * handlers, close the window, release the terminal and map the outcome to a result. The only
 * shared state is a map from request Id to a linked CancellationTokenSource, which lets
 * CancelPaymentAsync stop a payment that is still running. Reflection picks among optional
 * PcPosFactory overloads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using log4net;
using AlreLix.Models;
using AlreLix.PCPOS.AsanPardakht;
using AlreLix.PCPOS.NewMellat;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;
using AlreLix.PCPOS.ParsianPcPosLibrary;
using AlreLix.PCPOS.Sadad.Core;

using AlreLix.Services.Interfaces;
using AlreLix.Views;

using ParsianPcPos = AlreLix.PCPOS.ParsianPcPosLibrary.PCPOS;
using SamanPosResult = AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure.PosResult;
using SadadPosResult = AlreLix.PCPOS.Sadad.Core.PosResult;

namespace AlreLix.Services
{
    /// <summary>
    /// The only instance state is the cancellation-source map, so payments with different Ids are
    /// tracked independently; everything else lives in locals and static helpers.
    /// </summary>
    public class PosService : IPosService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(PosService));
        /// <summary>
        /// Looked up once by exact ten-parameter signature; GetMethod returns null when
        /// PcPosFactory has no such public overload, and SendPurchaseCommand then goes straight to
        /// the direct PcStarterPurchase call.
        /// </summary>
        private static readonly MethodInfo _extendedPurchaseMethod = typeof(PcPosFactory)
            .GetMethod(
                "PcStarterPurchase",
                new[]
                {
                    typeof(string),
                    typeof(string),
                    typeof(string),
                    typeof(string),
                    typeof(string),
                    typeof(string),
                    typeof(string),
                    typeof(int),
                    typeof(string),
                    typeof(long)
                });

        /// <summary>
        /// First public method named PcStarterCancel, in any letter case, that takes no parameters;
        /// when none exists this stays null and TrySendCancel does nothing.
        /// </summary>
        private static readonly MethodInfo _cancelPurchaseMethod = typeof(PcPosFactory)
            .GetMethods()
            .FirstOrDefault(m =>
                string.Equals(m.Name, "PcStarterCancel", StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 0);

        /// <summary>
        /// SetLan(string, int) overload, tried first by SetLan below; null when the factory lacks
        /// it.
        /// </summary>
        private static readonly MethodInfo _setLanWithIntPortMethod = typeof(PcPosFactory)
            .GetMethod("SetLan", new[] { typeof(string), typeof(int) });

        /// <summary>
        /// SetLan(string, string) overload, the second choice in SetLan below when the int overload
        /// is missing, fails, or the port text is not a positive integer.
        /// </summary>
        private static readonly MethodInfo _setLanWithStringPortMethod = typeof(PcPosFactory)
            .GetMethod("SetLan", new[] { typeof(string), typeof(string) });

        /// <summary>
        /// Passed as the second argument of PcPosFactory.Initialization in the NewSaman flow.
        /// </summary>
        private const int NewSamanInitializationTimeoutSeconds = 15;

        /// <summary>
        /// Keyed by request Id, holding the linked source that ProcessPaymentAsync creates.
        /// RegisterCancellationSource adds or replaces an entry, UnregisterCancellationSource
        /// removes it when the payment ends, and CancelPaymentAsync reads it to cancel a payment
        /// that is in progress.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _transactionCancellationSources;

        public PosService()
        {
            _transactionCancellationSources = new ConcurrentDictionary<Guid, CancellationTokenSource>();
        }


        /// <summary>
        /// Builds the device list from settings, skipping null and inactive entries; a null
        /// settings object or an empty or missing device list gives an empty array rather than
        /// null.
        /// </summary>
        public IReadOnlyList<PosDeviceDescriptor> GetActiveDevices(AgentSettings settings)
        {
            if (settings?.PosDevices == null || settings.PosDevices.Count == 0)
                return Array.Empty<PosDeviceDescriptor>();

            var result = new List<PosDeviceDescriptor>();

            foreach (var device in settings.PosDevices)
            {
                if (device == null)
                    continue;

                if (!device.IsActive)
                    continue;

                // Name falls back DisplayName, then Title, then ProviderKey, skipping blank
                // values; e.g. DisplayName "  ", Title null, ProviderKey "SADAD" gives "SADAD",
                // and if all three are blank the name becomes an empty string.
                var name = device.DisplayName;
                if (string.IsNullOrWhiteSpace(name))
                    name = device.Title;
                if (string.IsNullOrWhiteSpace(name))
                    name = device.ProviderKey;

                result.Add(new PosDeviceDescriptor
                {
                    Name = name ?? string.Empty,
                    Code = device.ProviderKey ?? string.Empty,
                    Number = device.CardReaderNumber
                });
            }

            return result;
        }

        /// <summary>
        /// Selects the device, rejects early cases (already cancelled, no code, no device,
        /// inactive), then awaits the provider routine, logs its result and returns it unchanged.
        /// The finally block unregisters the cancellation source on every path.
        /// </summary>
        public async Task<PosTransactionResult> ProcessPaymentAsync(
            PosPaymentRequest request,
            AgentSettings settings,
            CancellationToken token)
        {
            _log.Info(
                $"[POS] ProcessPaymentAsync started | Id={request?.Id} | Code='{request?.Code}' | Number={request?.Number} | Total={request?.Total}");

            // Linking lets either the caller's token or CancelPaymentAsync stop the payment.
            // Because it is registered before any checks, a cancel that arrives during device
            // lookup is seen by the IsCancellationRequested test below.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // If a payment with the same Id is still registered, that older payment's source is
            // cancelled and disposed and this one takes its place.
            RegisterCancellationSource(request.Id, linkedCts);

            try
            {
                var cancellationToken = linkedCts.Token;

                var normalizedCode = (request.Code ?? string.Empty).Trim();

                // The base result is filled before any check so that every early return still
                // carries the Id, requested number and amount; the device-specific fields are
                // added once a device is found.
                var result = new PosTransactionResult
                {
                    Id = request.Id,
                    ProviderKey = normalizedCode,
                    Number = request.Number,
                    RequestedAmount = request.Total,
                    RequestedAmountFormatted = FormatAmount(request.Total),
                    IsCancelled = false,
                    IsCancelledByDevice = false
                };

                // A token already cancelled on entry ends the call with IsCancelled set and
                // IsCancelledByDevice cleared, before any device is touched.
                if (cancellationToken.IsCancellationRequested)
                {
                    _log.Warn($"[POS] Payment cancelled before start | Id={request.Id}");
                    result.Success = false;
                    result.Message = "عملیات پرداخت لغو شد.";
                    result.IsCancelled = true;
                    result.IsCancelledByDevice = false;
                    LogTransactionResult(result);
                    return result;
                }

                // The code is trimmed first, so a code made only of spaces counts as missing.
                if (string.IsNullOrWhiteSpace(normalizedCode))
                {
                    _log.Warn($"[POS] Payment request missing card reader code | Id={request.Id}");
                    result.Success = false;
                    result.Message = "کد کارتخوان ارسال نشده است.";
                    LogTransactionResult(result);
                    return result;
                }

                var devices = settings.PosDevices ?? new List<PosDeviceSettings>();

                PosDeviceSettings device = null;
                // When a positive Number is given, a device with the same key (any letter case)
                // and card reader number wins. Otherwise the first device with that key is used.
                // E.g. code "sadad" and Number 2 with devices SADAD#1 and SADAD#2 picks #2; Number
                // 3 falls back to #1.
                if (request.Number > 0)
                {
                    device = devices.FirstOrDefault(d =>
                        string.Equals(d.ProviderKey, normalizedCode, StringComparison.OrdinalIgnoreCase) &&
                        d.CardReaderNumber == request.Number);
                }

                // Reached both when Number is zero or negative and when no device matched key and
                // number together.
                if (device == null)
                {
                    device = devices.FirstOrDefault(d =>
                        string.Equals(d.ProviderKey, normalizedCode, StringComparison.OrdinalIgnoreCase));
                }

                if (device == null)
                {
                    _log.Warn($"[POS] Device not found in settings | Id={request.Id} | Provider={normalizedCode} | Number={request.Number}");
                    result.Success = false;
                    result.Message = "دستگاه کارتخوان مورد نظر در تنظیمات پیدا نشد.";
                    LogTransactionResult(result);
                    return result;
                }

                // The result now takes its values from the matched device, including its stored
                // ProviderKey spelling, so the inactive-device failure below reports the device's
                // own terminal, serial and merchant.
                result.ProviderKey = device.ProviderKey;
                result.Number = device.CardReaderNumber;
                result.TerminalNumber = GetDeviceTerminal(device);
                result.SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial;
                result.MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant;

                // The lookup above does not filter on IsActive, so an inactive first match stops
                // the payment here instead of falling through to another device with the same key.
                if (!device.IsActive)
                {
                    _log.Warn($"[POS] Device is inactive | Id={request.Id} | Provider={device.ProviderKey} | Number={device.CardReaderNumber}");
                    result.Success = false;
                    result.Message = "دستگاه کارتخوان غیرفعال است.";
                    LogTransactionResult(result);
                    return result;
                }

                _log.Info($"[POS] Processing payment with provider {device.ProviderKey} | Terminal={result.TerminalNumber} | Serial={result.SerialNumber} | Merchant={result.MerchantId} | Amount={request.Total}");

                // ProviderKey is non-null here because it matched the non-empty code. Each case
                // awaits its routine and logs the returned result; MELLAT and MELLATDLL, AP and
                // ASANPARDAKHT, and MELLI and SADAD are aliases of the same routines.
                switch (device.ProviderKey.ToUpperInvariant())
                {
                    case "NEWSAMAN":
                    {
                        var newSaman = await ProcessNewSamanAsync(request, device, cancellationToken)
                            .ConfigureAwait(false);
                        LogTransactionResult(newSaman);
                        return newSaman;
                    }
                    case "NEWMELLAT":
                    {
                        var mellat = await ProcessNewMellatAsync(request, device, cancellationToken)
                            .ConfigureAwait(false);
                        LogTransactionResult(mellat);
                        return mellat;
                    }
                    case "MELLATDLL":
                    case "MELLAT":
                    {
                        // Passes the device terminal as pcId; ProcessNewMellatAsync falls back to
                        // that same terminal value when pcId is blank, so this resolves to the
                        // same PcId as the NEWMELLAT case.
                        var mellatDll = await ProcessNewMellatAsync(request, device, cancellationToken, GetDeviceTerminal(device))
                            .ConfigureAwait(false);
                        LogTransactionResult(mellatDll);
                        return mellatDll;
                    }
                    case "AP":
                    case "ASANPARDAKHT":
                    {
                        var asanPardakht = await ProcessAsanPardakhtAsync(request, device, cancellationToken)
                            .ConfigureAwait(false);
                        LogTransactionResult(asanPardakht);
                        return asanPardakht;
                    }
                    case "PARSIAN":
                    {
                        var parsian = await ProcessParsianAsync(request, device, cancellationToken)
                            .ConfigureAwait(false);
                        LogTransactionResult(parsian);
                        return parsian;
                    }
                    case "MELLI":
                    case "SADAD":
                    {
                        var sadad = await ProcessSadadAsync(request, device, cancellationToken)
                            .ConfigureAwait(false);
                        LogTransactionResult(sadad);
                        return sadad;
                    }
                    case "SIMULATOR":
                    {
                        var simulator = await ProcessSimulatorAsync(request, device, cancellationToken)
                            .ConfigureAwait(false);
                        LogTransactionResult(simulator);
                        return simulator;
                    }
                    case "PASARGAD":
                    {
                        var pasargad = await ProcessPasargadAsync(request, device, cancellationToken)
                            .ConfigureAwait(false);
                        LogTransactionResult(pasargad);
                        return pasargad;
                    }
                    // Any key not listed gets a failure result; the message is built from
                    // DisplayName, which may be blank.
                    default:
                    {
                        _log.Warn($"[POS] Unsupported provider encountered | Id={request.Id} | Provider={device.ProviderKey}");
                        result.Success = false;
                        result.Message = $"کارتخوان {device.DisplayName} در این نسخه پشتیبانی نمی‌شود.";
                        LogTransactionResult(result);
                        return result;
                    }
                }
            }
            finally
            {
                // Runs after every return above, including the provider awaits, so once a payment
                // finishes CancelPaymentAsync no longer finds its source and returns false.
                UnregisterCancellationSource(request.Id, linkedCts);
            }
        }

        /// <summary>
        /// Logs one summary line per finished payment; a null result only produces a warning.
        /// </summary>
        private static void LogTransactionResult(PosTransactionResult result)
        {
            if (result == null)
            {
                _log.Warn("[POS] Transaction result is null after processing.");
                return;
            }

            _log.Info($"[POS] Transaction result | Id={result.Id} | Provider={result.ProviderKey} | Number={result.Number} | Terminal={result.TerminalNumber} | Amount={result.RequestedAmount} | Success={result.Success} | IsCancelled={result.IsCancelled} | IsCancelledByDevice={result.IsCancelledByDevice} | Message={result.Message}");
        }

        /// <summary>
        /// Returns true when a running payment with this Id was found, even if it was already
        /// cancelled. Returns false for Guid.Empty, an unknown Id, or a source disposed between
        /// lookup and Cancel.
        /// </summary>
        public Task<bool> CancelPaymentAsync(Guid id)
        {
            if (id == Guid.Empty)
            {
                return Task.FromResult(false);
            }

            // The entry can be removed and disposed by UnregisterCancellationSource at any moment,
            // which is why ObjectDisposedException from Cancel is caught and turned into false.
            if (_transactionCancellationSources.TryGetValue(id, out var cancellationSource))
            {
                try
                {
                    if (!cancellationSource.IsCancellationRequested)
                    {
                        cancellationSource.Cancel();
                    }

                    // Cancel only signals the linked token; the provider routine then stops the
                    // device and returns its own cancelled result to the original caller.
                    return Task.FromResult(true);
                }
                catch (ObjectDisposedException)
                {
                }
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Drives PcPosFactory through events. OnPosResultReceived, the dialog's manual-confirm and
        /// cancel handlers, and the token registration each call TrySetResult on one completion
        /// source; the first call wins and later ones are ignored. The state captured in locals is
        /// then turned into a result by BuildDeviceResult, BuildManualResult or
        /// BuildCancelledResult.
        /// </summary>
        private async Task<PosTransactionResult> ProcessNewSamanAsync(
            PosPaymentRequest request,
            PosDeviceSettings device,
            CancellationToken token)
        {
            // With ConvertTomanToRial the total is multiplied by ten (12,500 becomes 125,000); a
            // negative total is clamped to 0. The other provider routines below repeat this step,
            // except the Pasargad one.
            var amount = device.ConvertTomanToRial
                ? request.Total * 10
                : request.Total;
            if (amount < 0)
                amount = 0;

            _log.Info($"[POS][NewSaman] Processing started | Id={request?.Id} | Provider={device?.ProviderKey} | Number={device?.CardReaderNumber} | Amount={amount} | ConvertTomanToRial={device?.ConvertTomanToRial}");

            var result = new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = amount,
                RequestedAmountFormatted = FormatAmount(amount),
                TerminalNumber = GetDeviceTerminal(device),
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                IsCancelled = false,
                IsCancelledByDevice = false
            };

            var factory = new PcPosFactory();
            // ConfigureFactory prefers the network address over the COM port; on failure the
            // factory is disposed and its error message, or a generic one, is returned.
            if (!ConfigureFactory(factory, device, out var configurationError))
            {
                _log.Error($"[POS][NewSaman] Failed to configure POS factory | Id={request?.Id} | Provider={device?.ProviderKey} | Number={device?.CardReaderNumber} | Error={configurationError}");
                result.Success = false;
                result.Message = configurationError ?? "عدم موفقیت در مقداردهی کارتخوان.";
                factory.Dispose();
                return result;
            }

            // RunContinuationsAsynchronously keeps the code after the await from running inline
            // inside the device callback, dialog click or token callback that calls TrySetResult.
            var completionSource = new TaskCompletionSource<PosPaymentCompletion>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Without a WPF Application this falls back to Dispatcher.CurrentDispatcher, which
            // gives the calling thread's dispatcher and creates one for that thread if it has
            // none.
            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            PosPaymentWindow window = null;
            // These locals are written by the local handlers below and read after the await.
            // deviceResult is set before TrySetResult, so it is in place when the completion is
            // DeviceCompleted.
            SamanPosResult deviceResult = null;
            string manualTrace = null;
            decimal? manualEffectiveAmount = null;

            _log.Debug($"[POS][NewSaman] POS factory configured and dispatcher resolved | Id={request?.Id} | Dispatcher={dispatcher?.GetHashCode()}");

            // Stores the device result, then in finally detaches itself, completes with
            // DeviceCompleted and closes the window. Because of the finally block, completion
            // happens even if logging throws; e.g. a null e makes the log line throw, deviceResult
            // stays null, and BuildDeviceResult returns its no-response failure.
            void OnPosResultReceived(SamanPosResult e)
            {
                try
                {
                    deviceResult = e;
                    _log.Info($"POS result received. ResponseCode={e.ResponseCode}, Description={e.ResponseDescription}");
                }
                catch (Exception ex)
                {
                    _log.Error("Error while handling POS result.", ex);
                }
                finally
                {
                    factory.PosResultReceived -= OnPosResultReceived;
                    completionSource.TrySetResult(PosPaymentCompletion.DeviceCompleted);
                    CloseProgressWindow();
                }
            }

            // Queued with BeginInvoke without waiting. It is called from the device result, send
            // failure, cancellation and the final cleanup, so it can run more than once;
            // MarkCompleted runs each time, and the IsVisible check stops a second Close on a
            // window already closed.
            void CloseProgressWindow()
            {
                dispatcher.BeginInvoke(new Action(() =>
                {
                    if (window != null)
                    {
                        window.MarkCompleted();
                        if (window.IsVisible)
                        {
                            window.Close();
                        }
                    }
                }));
            }

            // Runs on the dispatcher thread through InvokeAsync. It assigns the shared window
            // local and wires the dialog events before Show.
            void ShowProgressWindow()
            {
                window = new PosPaymentWindow(
                    request.Id,
                    device.Title,
                    FormatAmount(amount));

                window.ManualConfirmRequested += OnManualConfirmRequested;
                window.CancelRequested += OnCancelRequested;

                window.Show();
            }

            // Records the trace and amount typed in the dialog, detaches the device handler so a
            // late device reply cannot overwrite deviceResult, asks the device to cancel its
            // purchase, and completes with ManualConfirmed.
            void OnManualConfirmRequested(object sender, ManualConfirmEventArgs args)
            {
                _log.Warn($"[POS][NewSaman] Manual confirmation requested | Id={request?.Id} | Trace={args.TraceNumber} | EffectiveAmount={args.EffectiveAmount}");
                manualTrace = args.TraceNumber;
                manualEffectiveAmount = args.EffectiveAmount;
                factory.PosResultReceived -= OnPosResultReceived;
                TrySendCancel(factory);
                completionSource.TrySetResult(PosPaymentCompletion.ManualConfirmed);
            }

            // Same detach-and-cancel steps as manual confirmation, but completes with Cancelled,
            // so BuildCancelledResult is used.
            void OnCancelRequested(object sender, EventArgs e)
            {
                _log.Warn($"[POS][NewSaman] Payment cancelled from dialog | Id={request?.Id}");
                factory.PosResultReceived -= OnPosResultReceived;
                TrySendCancel(factory);
                completionSource.TrySetResult(PosPaymentCompletion.Cancelled);
            }

            // Subscribed before Initialization and the purchase command, so a result raised while
            // either is running is not missed.
            factory.PosResultReceived += OnPosResultReceived;

            try
            {
                _log.Debug($"[POS][NewSaman] Initializing POS factory | Id={request?.Id} | Provider={device?.ProviderKey} | Number={device?.CardReaderNumber}");
                // Any exception here ends the payment with a connection failure after the handler
                // is detached and the factory disposed; no dialog has been shown yet at this
                // point.
                factory.Initialization(ResponseLanguage.Persian, NewSamanInitializationTimeoutSeconds, AsyncType.Async);
                _log.Debug($"[POS][NewSaman] POS factory initialization completed | Id={request?.Id} | Provider={device?.ProviderKey} | Number={device?.CardReaderNumber}");
            }
            catch (Exception ex)
            {
                _log.Error($"[POS][NewSaman] Failed to initialize POS factory | Id={request?.Id} | Provider={device?.ProviderKey} | Number={device?.CardReaderNumber}", ex);
                factory.PosResultReceived -= OnPosResultReceived;
                factory.Dispose();

                result.Success = false;
                result.Message = "امکان برقراری ارتباط با کارتخوان وجود ندارد.";
                return result;
            }

            // The dialog is opened only after initialization succeeds and is awaited, so window is
            // assigned before the purchase can trigger CloseProgressWindow.
            if (request.ShowDialog)
            {
                _log.Info($"[POS][NewSaman] Displaying payment dialog | Id={request?.Id} | DeviceTitle={device?.Title}");
                await dispatcher.InvokeAsync(ShowProgressWindow);
            }

            // Rounded half away from zero to a whole number and written with invariant digits and
            // no separators; e.g. 125000.5 becomes 125001 and the string "125001".
            long totalAmount = Convert.ToInt64(Math.Round(amount, 0, MidpointRounding.AwayFromZero));
            var amountString = totalAmount.ToString(CultureInfo.InvariantCulture);
            try
            {
                _log.Info($"[POS][NewSaman] Sending purchase command | Id={request?.Id} | AmountString={amountString} | TotalAmount={totalAmount}");
                // Tries the reflective overload first and falls back to the direct call; see
                // SendPurchaseCommand.
                SendPurchaseCommand(factory, request, device, amountString, totalAmount);
                _log.Debug($"[POS][NewSaman] Purchase command sent successfully | Id={request?.Id}");
            }
            catch (Exception ex)
            {
                _log.Error("Error while sending purchase command to POS.", ex);
                // The completion source is settled even though nothing awaits it on this path; the
                // window is closed and the factory released before the failure result is returned.
                completionSource.TrySetResult(PosPaymentCompletion.Cancelled);
                CloseProgressWindow();
                factory.PosResultReceived -= OnPosResultReceived;
                factory.Dispose();

                result.Success = false;
                result.Message = "ارسال مبلغ به کارتخوان با خطا مواجه شد.";
                return result;
            }

            // Registered only after the purchase is sent. If the token is already cancelled,
            // Register runs the callback right away, so a cancel that came in during
            // initialization still sends the device cancel and completes the wait.
            using var cancellationRegistration = token.Register(() =>
            {
                _log.Warn($"[POS][NewSaman] Cancellation requested | Id={request?.Id} | Provider={device?.ProviderKey}");
                factory.PosResultReceived -= OnPosResultReceived;
                TrySendCancel(factory);
                completionSource.TrySetResult(PosPaymentCompletion.Cancelled);
                CloseProgressWindow();
            });

            PosPaymentCompletion completion;
            try
            {
                // The awaited value tells which of the four sources finished first; a
                // TaskCanceledException is treated as Cancelled.
                completion = await completionSource.Task.ConfigureAwait(false);
                _log.Info($"[POS][NewSaman] Completion task finished | Id={request?.Id} | Completion={completion}");
            }
            catch (TaskCanceledException)
            {
                _log.Warn($"[POS][NewSaman] Completion task cancelled | Id={request?.Id}");
                completion = PosPaymentCompletion.Cancelled;
            }
            finally
            {
                // Runs however the wait ends, so the window is closed and the factory disposed
                // before the result is built.
                CloseProgressWindow();
                factory.PosResultReceived -= OnPosResultReceived;
                factory.Dispose();
            }

            _log.Info($"[POS][NewSaman] Building transaction result | Id={request?.Id} | Completion={completion}");

            // Cancelled and any other value go to BuildCancelledResult, which marks IsCancelled
            // but not IsCancelledByDevice.
            switch (completion)
            {
                case PosPaymentCompletion.DeviceCompleted:
                    return BuildDeviceResult(request, device, deviceResult, amount);
                case PosPaymentCompletion.ManualConfirmed:
                    return BuildManualResult(request, device, manualTrace, manualEffectiveAmount, amount);
                default:
                    return BuildCancelledResult(request, device, amount);
            }
        }

        /// <summary>
        /// Uses NewMellatClient as a single awaited request and reply rather than events. The
        /// dialog stops the request by cancelling a local linked source, and two flags record why
        /// it was cancelled. The catch clauses then pick manual, cancelled, timeout, socket or
        /// generic failure, and a completed reply is mapped field by field.
        /// </summary>
        private async Task<PosTransactionResult> ProcessNewMellatAsync(
            PosPaymentRequest request,
            PosDeviceSettings device,
            CancellationToken token,
            string pcId = null)
        {
            var effectiveAmount = device.ConvertTomanToRial
                ? request.Total * 10
                : request.Total;
            if (effectiveAmount < 0)
                effectiveAmount = 0;

            // An explicit pcId is trimmed and used; otherwise the device terminal (Terminal, then
            // LastTerminal) is trimmed and used; null when both are blank. E.g. pcId null,
            // Terminal "", LastTerminal " 77 " gives "77".
            var resolvedPcId = string.IsNullOrWhiteSpace(pcId)
                ? (string.IsNullOrWhiteSpace(GetDeviceTerminal(device)) ? null : GetDeviceTerminal(device).Trim())
                : pcId.Trim();
            // The Id is sent in "N" form, 32 hex characters without hyphens; an empty Guid sends
            // null.
            var requestId = request.Id == Guid.Empty ? null : request.Id.ToString("N");

            _log.Info($"[POS][NewMellat] Processing started | Id={request?.Id} | Provider={device?.ProviderKey} | Number={device?.CardReaderNumber} | Amount={effectiveAmount} | ConvertTomanToRial={device?.ConvertTomanToRial} | PcId={resolvedPcId} | RequestId={requestId}");

            var response = new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = effectiveAmount,
                RequestedAmountFormatted = FormatAmount(effectiveAmount),
                TerminalNumber = GetDeviceTerminal(device),
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                IsCancelled = false,
                IsCancelledByDevice = false
            };

            // This routine talks only over the network, so a blank address or an invalid port
            // (TryGetPort accepts 1 to 65535) fails before any dialog opens.
            var host = device.NetworkAddress?.Trim();
            if (string.IsNullOrWhiteSpace(host))
            {
                _log.Warn($"[POS][NewMellat] Missing network address | Id={request?.Id} | Provider={device?.ProviderKey}");
                response.Success = false;
                response.Message = "آدرس شبکه کارتخوان مشخص نشده است.";
                return response;
            }

            if (!TryGetPort(device.NetworkPort, out var port, out var portError))
            {
                _log.Warn($"[POS][NewMellat] Invalid network port | Id={request?.Id} | Provider={device?.ProviderKey} | Port={device?.NetworkPort}");
                response.Success = false;
                response.Message = portError ?? "پورت کارتخوان نامعتبر است.";
                return response;
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            PosPaymentWindow window = null;
            EventHandler<ManualConfirmEventArgs> manualHandler = null;
            EventHandler cancelHandler = null;
            string manualTrace = null;
            decimal? manualEffectiveAmount = null;
            // Both flags are set by dialog handlers before they cancel linkedCts, so they are
            // already true when the OperationCanceledException reaches the catch filters below.
            bool manualConfirmed = false;
            bool cancelRequestedByUser = false;

            // A local link over the incoming token, so the dialog can cancel only this request
            // without touching the source registered by ProcessPaymentAsync.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);

            // Detaches both dialog handlers before closing, so a click while the window is closing
            // cannot cancel the source after the request has ended. It is awaited from the finally
            // block on every exit from the request.
            async Task CloseWindowAsync()
            {
                await dispatcher.InvokeAsync(() =>
                {
                    if (window != null)
                    {
                        if (manualHandler != null)
                        {
                            window.ManualConfirmRequested -= manualHandler;
                        }

                        if (cancelHandler != null)
                        {
                            window.CancelRequested -= cancelHandler;
                        }

                        window.MarkCompleted();
                        if (window.IsVisible)
                        {
                            window.Close();
                        }
                    }
                });
            }

            if (request.ShowDialog)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    window = new PosPaymentWindow(request.Id, device.Title, FormatAmount(effectiveAmount));
                    // Manual confirmation cancels the request on purpose; the first catch clause
                    // recognises this through manualConfirmed and returns a manual success instead
                    // of a cancellation.
                    manualHandler = (_, args) =>
                    {
                        manualConfirmed = true;
                        manualTrace = args.TraceNumber;
                        manualEffectiveAmount = args.EffectiveAmount;
                        _log.Warn($"[POS][NewMellat] Manual confirmation requested | Id={request?.Id} | Trace={manualTrace} | EffectiveAmount={manualEffectiveAmount}");
                        if (!linkedCts.IsCancellationRequested)
                        {
                            linkedCts.Cancel();
                        }
                    };
                    // Marks the cancel as coming from the user only so the log line says so; the
                    // result is the same cancelled result as for a caller cancel.
                    cancelHandler = (_, __) =>
                    {
                        cancelRequestedByUser = true;
                        if (!linkedCts.IsCancellationRequested)
                        {
                            linkedCts.Cancel();
                        }
                    };
                    window.ManualConfirmRequested += manualHandler;
                    window.CancelRequested += cancelHandler;
                    window.Show();
                });
            }

            var client = new NewMellatClient(host, port);
            NewMellatResponse mellatResponse = null;
            // The merchant message is built by NewMellatClient from the invoice number, receipt
            // items and daily number.
            var merchantMessage = NewMellatClient.BuildMerchantMessage(request.InvoiceNumber, request.ReceiptItems, request.DailyNumber);

            try
            {
                _log.Debug($"[POS][NewMellat] Sending purchase request | Id={request?.Id} | Host={host} | Port={port} | Amount={effectiveAmount} | PcId={resolvedPcId} | RequestId={requestId}");
                // The linked token cancels the request; TaskCanceledException is an
                // OperationCanceledException, so it is handled by the cancellation clauses below.
                mellatResponse = await client
                    .PurchaseAsync(effectiveAmount, linkedCts.Token, resolvedPcId, requestId, merchantMessage, string.Empty, string.Empty)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (manualConfirmed)
            {
                // The manual values come from the dialog; any purchase still running on the device
                // is abandoned when the token is cancelled.
                _log.Warn($"[POS][NewMellat] Manual confirmation completed | Id={request?.Id} | Trace={manualTrace}");
                return BuildManualResult(request, device, manualTrace, manualEffectiveAmount, effectiveAmount);
            }
            catch (OperationCanceledException)
            {
                // Three branches only change the log text; each returns BuildCancelledResult.
                if (cancelRequestedByUser)
                {
                    _log.Warn($"[POS][NewMellat] Transaction cancelled from dialog | Id={request?.Id}");
                }
                else if (token.IsCancellationRequested)
                {
                    _log.Warn($"[POS][NewMellat] Transaction cancelled from caller | Id={request?.Id}");
                }
                else
                {
                    _log.Warn($"[POS][NewMellat] Transaction cancelled | Id={request?.Id}");
                }
                return BuildCancelledResult(request, device, effectiveAmount);
            }
            catch (TimeoutException ex)
            {
                _log.Error($"[POS][NewMellat] Timeout while waiting for response | Id={request?.Id}", ex);
                response.Success = false;
                response.Message = "پاسخی از کارتخوان دریافت نشد.";
                response.RawResponse = ex.Message;
                return response;
            }
            catch (SocketException ex)
            {
                _log.Error($"[POS][NewMellat] Communication error | Id={request?.Id}", ex);
                response.Success = false;
                response.Message = "امکان برقراری ارتباط با کارتخوان وجود ندارد.";
                response.RawResponse = ex.Message;
                return response;
            }
            catch (Exception ex)
            {
                _log.Error($"[POS][NewMellat] Unexpected error | Id={request?.Id}", ex);
                response.Success = false;
                response.Message = "در هنگام برقراری ارتباط با کارتخوان خطایی رخ داد.";
                response.RawResponse = ex.Message;
                return response;
            }
            finally
            {
                await CloseWindowAsync().ConfigureAwait(false);
            }

            // A cancel that arrives after the reply but before this check discards the reply, even
            // a successful one, and returns a cancelled result.
            if (linkedCts.IsCancellationRequested || token.IsCancellationRequested)
            {
                if (cancelRequestedByUser)
                {
                    _log.Warn($"[POS][NewMellat] Transaction cancelled after response by user | Id={request?.Id}");
                }
                else if (token.IsCancellationRequested)
                {
                    _log.Warn($"[POS][NewMellat] Transaction cancelled by caller after response | Id={request?.Id}");
                }
                else
                {
                    _log.Warn($"[POS][NewMellat] Transaction cancelled after response | Id={request?.Id}");
                }

                return BuildCancelledResult(request, device, effectiveAmount);
            }

            // A null reply without an exception becomes a no-response failure rather than a
            // success.
            if (mellatResponse == null)
            {
                _log.Warn($"[POS][NewMellat] Empty response received | Id={request?.Id}");
                response.Success = false;
                response.Message = "پاسخی از کارتخوان دریافت نشد.";
                return response;
            }

            _log.Info($"[POS][NewMellat] Response received | Id={request?.Id} | ReturnCode={mellatResponse.ReturnCode} | Trace={mellatResponse.TraceNumber} | Serial={mellatResponse.SerialTransaction}");

            // Raw reply and return code are stored first so even failed replies keep them for
            // RawResponse and ResponseCode.
            response.RawResponse = mellatResponse.Raw;
            response.ResponseCode = mellatResponse.ReturnCode?.ToString(CultureInfo.InvariantCulture);
            // TraceNumber falls back to SerialTransaction, and ReferenceNumber falls back to the
            // trace or "-". E.g. trace null and serial "555" give trace, reference and Rrn all
            // "555"; both null give trace null, reference "-" and no Rrn.
            response.TraceNumber = !string.IsNullOrWhiteSpace(mellatResponse.TraceNumber)
                ? mellatResponse.TraceNumber
                : mellatResponse.SerialTransaction;
            response.ReferenceNumber = string.IsNullOrWhiteSpace(mellatResponse.SerialTransaction)
                ? response.TraceNumber ?? "-"
                : mellatResponse.SerialTransaction;

            if (!string.IsNullOrWhiteSpace(mellatResponse.TraceNumber))
            {
                response.Rrn = mellatResponse.TraceNumber;
            }
            else if (!string.IsNullOrWhiteSpace(response.ReferenceNumber) && response.ReferenceNumber != "-")
            {
                response.Rrn = response.ReferenceNumber;
            }

            if (!string.IsNullOrWhiteSpace(mellatResponse.TerminalNumber))
            {
                response.TerminalNumber = mellatResponse.TerminalNumber;
            }

            // Both card fields hold the masked form from MaskCardNumber, so the full number from
            // the reply is not stored in the result.
            var maskedPan = MaskCardNumber(mellatResponse.Pan);
            response.CardNumberMask = maskedPan;
            response.CardNumber = maskedPan;

            var transactionDateTime = CombineMellatDateTime(mellatResponse.TransactionDate, mellatResponse.TransactionTime);
            if (!string.IsNullOrWhiteSpace(transactionDateTime))
            {
                response.TransactionDateTime = transactionDateTime;
            }

            // The amount reported by the device wins when it parses; otherwise the amount sent is
            // used.
            var amount = TryParseMellatAmount(mellatResponse.Amount) ?? effectiveAmount;
            response.EffectiveAmount = amount;
            response.EffectiveAmountFormatted = FormatAmount(amount);

            // Only return code 100 counts as success. Code 114 is marked as cancelled on the
            // device, code 119 replaces the message with a fixed one, and other codes use
            // GetMellatErrorMessage.
            if (mellatResponse.ReturnCode == 100)
            {
                response.Success = true;
                response.Message = "تراکنش با موفقیت انجام شد.";
            }
            else
            {
                response.Success = false;
                response.Message = GetMellatErrorMessage(mellatResponse);

                if (mellatResponse.ReturnCode == 114)
                {
                    response.IsCancelled = true;
                    response.IsCancelledByDevice = true;
                }
                else if (mellatResponse.ReturnCode == 119)
                {
                    response.Message = "هنوز مشتری عملیات خرید را آغاز نکرده است!";
                }
            }

            return response;
        }

        /// <summary>
        /// Calls PCPos.DoASyncPayment with an ApTransactionHandler that completes a shared
        /// completion source; dialog handlers and the token registration complete the same source.
        /// Each of these except the device path stops the terminal before completing.
        /// </summary>
        private async Task<PosTransactionResult> ProcessAsanPardakhtAsync(
            PosPaymentRequest request,
            PosDeviceSettings device,
            CancellationToken token)
        {
            var amount = device.ConvertTomanToRial
                ? request.Total * 10
                : request.Total;
            if (amount < 0)
                amount = 0;

            _log.Info($"[POS][AP] Processing started | Id={request?.Id} | Provider={device?.ProviderKey} | Number={device?.CardReaderNumber} | Amount={amount} | ConvertTomanToRial={device?.ConvertTomanToRial}");

            var result = new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = amount,
                RequestedAmountFormatted = FormatAmount(amount),
                TerminalNumber = GetDeviceTerminal(device),
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                IsCancelled = false,
                IsCancelledByDevice = false
            };

            var terminal = new PCPos();

            // TryConfigureApTerminal opens LAN or serial; a failure returns before any dialog or
            // payment.
            if (!TryConfigureApTerminal(terminal, device, out var configurationError))
            {
                _log.Warn($"[POS][AP] Failed to configure terminal | Id={request?.Id} | Provider={device?.ProviderKey} | Error={configurationError}");
                result.Success = false;
                result.Message = configurationError ?? "عدم موفقیت در مقداردهی کارتخوان.";
                return result;
            }

            // Linked so the registration below fires on the incoming token; the linked source is
            // disposed when the method ends.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var cancellationToken = linkedCts.Token;

            var completionSource = new TaskCompletionSource<ApTransactionCompletion>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler only receives the completion source, so device callbacks need no
            // reference to this method's locals.
            var handler = new ApTransactionHandler(completionSource);

            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            PosPaymentWindow window = null;
            EventHandler<ManualConfirmEventArgs> manualHandler = null;
            EventHandler cancelHandler = null;
            string manualTrace = null;
            decimal? manualEffectiveAmount = null;

            if (request.ShowDialog)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    window = new PosPaymentWindow(request.Id, device.Title, FormatAmount(amount));
                    manualHandler = (_, args) =>
                    {
                        _log.Warn($"[POS][AP] Manual confirmation requested | Id={request?.Id} | Trace={args.TraceNumber} | EffectiveAmount={args.EffectiveAmount}");
                        manualTrace = args.TraceNumber;
                        manualEffectiveAmount = args.EffectiveAmount;
                        TryStopApTerminal(terminal);
                        completionSource.TrySetResult(new ApTransactionCompletion(ApCompletionType.ManualConfirmed, null, null));
                    };
                    cancelHandler = (_, __) =>
                    {
                        _log.Warn($"[POS][AP] Payment cancelled from dialog | Id={request?.Id}");
                        TryStopApTerminal(terminal);
                        completionSource.TrySetResult(new ApTransactionCompletion(ApCompletionType.Cancelled, null, "تراکنش توسط کاربر لغو شد."));
                    };
                    window.ManualConfirmRequested += manualHandler;
                    window.CancelRequested += cancelHandler;
                    window.Show();
                });
            }

            // Unlike NewSaman's version this is awaited, so the window is closed before the
            // terminal is stopped and the result returned.
            Task CloseProgressWindowAsync()
            {
                return dispatcher.InvokeAsync(() =>
                {
                    if (window != null)
                    {
                        if (manualHandler != null)
                        {
                            window.ManualConfirmRequested -= manualHandler;
                        }

                        if (cancelHandler != null)
                        {
                            window.CancelRequested -= cancelHandler;
                        }

                        window.MarkCompleted();
                        if (window.IsVisible)
                        {
                            window.Close();
                        }
                    }
                }).Task;
            }

            // Whole-number amount string with invariant digits, rounded half away from zero as in
            // the NewSaman flow.
            var invoiceAmount = Convert.ToInt64(Math.Round(amount, 0, MidpointRounding.AwayFromZero))
                .ToString(CultureInfo.InvariantCulture);
            // Invoice number is derived from the request Id's digits; see BuildApInvoiceNumber.
            var invoiceNumber = BuildApInvoiceNumber(request.Id);

            try
            {
                _log.Info($"[POS][AP] Sending purchase command | Id={request?.Id} | Amount={invoiceAmount} | Invoice={invoiceNumber}");
                // The second argument is passed as an empty string and the timestamp is local
                // time.
                terminal.DoASyncPayment(
                    invoiceAmount,
                    string.Empty,
                    invoiceNumber,
                    DateTime.Now,
                    handler);
            }
            catch (Exception ex)
            {
                _log.Error($"[POS][AP] Failed to send purchase command | Id={request?.Id}", ex);
                await CloseProgressWindowAsync().ConfigureAwait(false);
                TryStopApTerminal(terminal);

                result.Success = false;
                result.Message = "ارسال مبلغ به کارتخوان با خطا مواجه شد.";
                result.RawResponse = ex.Message;
                return result;
            }

            // Registered after the payment is sent; an already cancelled token runs the callback
            // immediately, stopping the terminal and completing as Cancelled.
            using var cancelRegistration = cancellationToken.Register(() =>
            {
                _log.Warn($"[POS][AP] Cancellation requested | Id={request?.Id}");
                TryStopApTerminal(terminal);
                completionSource.TrySetResult(new ApTransactionCompletion(
                    ApCompletionType.Cancelled,
                    null,
                    "تراکنش لغو شد."));
            });

            // The first completion wins; a TaskCanceledException from the wait is turned into a
            // Cancelled completion with a fixed message.
            ApTransactionCompletion completion;
            try
            {
                completion = await completionSource.Task.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                _log.Warn($"[POS][AP] Completion task cancelled | Id={request?.Id}");
                completion = new ApTransactionCompletion(
                    ApCompletionType.Cancelled,
                    null,
                    "تراکنش لغو شد.");
            }

            _log.Info($"[POS][AP] Completion received | Id={request?.Id} | Type={completion.Type}");

            // Runs after every kind of completion, so the terminal is stopped even after a normal
            // device reply; TryStopApTerminal logs rather than throws if it was already stopped.
            await CloseProgressWindowAsync().ConfigureAwait(false);
            TryStopApTerminal(terminal);

            // Error and any unknown type become a failure carrying the handler's message, or the
            // generic text when it is null.
            switch (completion.Type)
            {
                case ApCompletionType.DeviceCompleted:
                    return BuildAsanPardakhtResult(request, device, completion.Result, amount);
                case ApCompletionType.ManualConfirmed:
                    return BuildManualResult(request, device, manualTrace, manualEffectiveAmount, amount);
                case ApCompletionType.Cancelled:
                    return BuildCancelledResult(request, device, amount);
                case ApCompletionType.Error:
                default:
                    return BuildApErrorResult(request, device, amount, completion.Message);
            }
        }

        /// <summary>
        /// Needs a LAN address, port and terminal number, and calls TestConnection before sending.
        /// The device reply is parsed inside the response event, so the completion already carries
        /// a finished PosTransactionResult; the switch at the end only chooses between it and a
        /// manual, cancelled or error result.
        /// </summary>
        private async Task<PosTransactionResult> ProcessParsianAsync(
            PosPaymentRequest request,
            PosDeviceSettings device,
            CancellationToken token)
        {
            var amount = device.ConvertTomanToRial
                ? request.Total * 10
                : request.Total;
            if (amount < 0)
                amount = 0;

            _log.Info($"[POS][Parsian] Processing started | Id={request?.Id} | Provider={device?.ProviderKey} | Number={device?.CardReaderNumber} | Amount={amount} | ConvertTomanToRial={device?.ConvertTomanToRial}");

            // TryConfigureParsianTerminal returns an error message for a missing address, bad port
            // or missing terminal number, and that message becomes the failure result.
            if (!TryConfigureParsianTerminal(device, out var terminal, out var configurationError))
            {
                _log.Warn($"[POS][Parsian] Failed to configure terminal | Id={request?.Id} | Provider={device?.ProviderKey} | Error={configurationError}");
                return BuildParsianErrorResult(request, device, amount, configurationError);
            }

            // A failed connection test ends here, before the handler is attached or any dialog is
            // shown.
            if (!terminal.TestConnection())
            {
                _log.Warn($"[POS][Parsian] Connection test failed | Id={request?.Id} | Ip={terminal.Ip} | Port={terminal.Port}");
                return BuildParsianErrorResult(request, device, amount, "امکان برقراری ارتباط با کارتخوان وجود ندارد.");
            }

            var completionSource = new TaskCompletionSource<ParsianTransactionCompletion>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // Parses terminal.Response together with the raw string. A parse exception completes
            // with an Error that carries a failure result holding the raw text, so the wait still
            // ends.
            void OnResponse(string raw)
            {
                try
                {
                    _log.Info($"[POS][Parsian] Response received | Id={request?.Id} | Raw={raw}");
                    var response = BuildParsianResult(request, device, amount, terminal.Response, raw);
                    completionSource.TrySetResult(ParsianTransactionCompletion.FromDevice(response));
                }
                catch (Exception ex)
                {
                    _log.Error($"[POS][Parsian] Failed to parse response | Id={request?.Id}", ex);
                    var errorResult = BuildParsianErrorResult(request, device, amount, "تحلیل پاسخ کارتخوان با خطا مواجه شد.", raw);
                    completionSource.TrySetResult(ParsianTransactionCompletion.Error(errorResult, ex.Message));
                }
            }

            // Attached before the dialog and the send so a quick reply is not missed; it is
            // removed both on send failure and in the finally below.
            terminal.GetResponse += OnResponse;

            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

            PosPaymentWindow window = null;
            EventHandler<ManualConfirmEventArgs> manualHandler = null;
            EventHandler cancelHandler = null;

            if (request.ShowDialog)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    window = new PosPaymentWindow(request.Id, device.Title, FormatAmount(amount));
                    manualHandler = (_, args) =>
                    {
                        _log.Warn($"[POS][Parsian] Manual confirmation requested | Id={request?.Id} | Trace={args.TraceNumber} | EffectiveAmount={args.EffectiveAmount}");
                        TrySendParsianCancel(terminal);
                        completionSource.TrySetResult(ParsianTransactionCompletion.Manual(args.TraceNumber, args.EffectiveAmount));
                    };
                    cancelHandler = (_, __) =>
                    {
                        _log.Warn($"[POS][Parsian] Payment cancelled from dialog | Id={request?.Id}");
                        TrySendParsianCancel(terminal);
                        completionSource.TrySetResult(ParsianTransactionCompletion.Cancelled("تراکنش توسط کاربر لغو شد."));
                    };
                    window.ManualConfirmRequested += manualHandler;
                    window.CancelRequested += cancelHandler;
                    window.Show();
                });
            }

            // Returns the dispatcher task so callers can await the window closing before
            // returning.
            Task CloseWindowAsync()
            {
                return dispatcher.InvokeAsync(() =>
                {
                    if (window != null)
                    {
                        if (manualHandler != null)
                        {
                            window.ManualConfirmRequested -= manualHandler;
                        }

                        if (cancelHandler != null)
                        {
                            window.CancelRequested -= cancelHandler;
                        }

                        window.MarkCompleted();
                        if (window.IsVisible)
                        {
                            window.Close();
                        }
                    }
                }).Task;
            }

            // The amount is rounded half away from zero to a whole number (125000.5 becomes
            // 125001) and written with the invariant culture into terminal.Amount before
            // send_transaction.
            var invoiceAmount = Math.Round(amount, 0, MidpointRounding.AwayFromZero)
                .ToString(CultureInfo.InvariantCulture);
            terminal.Amount = invoiceAmount;

            try
            {
                _log.Info($"[POS][Parsian] Sending purchase command | Id={request?.Id} | Amount={invoiceAmount}");
                terminal.send_transaction();
            }
            catch (Exception ex)
            {
                _log.Error($"[POS][Parsian] Failed to send purchase command | Id={request?.Id}", ex);
                // On send failure the handler is removed and the window closed; no cancel is sent
                // to the terminal on this path.
                terminal.GetResponse -= OnResponse;
                await CloseWindowAsync().ConfigureAwait(false);
                return BuildParsianErrorResult(request, device, amount, "ارسال مبلغ به کارتخوان با خطا مواجه شد.");
            }

            // An already cancelled token runs the callback at once: a cancel is sent to the
            // terminal and the wait completes as Cancelled.
            using var cancellationRegistration = token.Register(() =>
            {
                _log.Warn($"[POS][Parsian] Cancellation requested | Id={request?.Id}");
                TrySendParsianCancel(terminal);
                completionSource.TrySetResult(ParsianTransactionCompletion.Cancelled("تراکنش لغو شد."));
            });

            ParsianTransactionCompletion completion;
            try
            {
                try
                {
                    completion = await completionSource.Task.ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    _log.Warn($"[POS][Parsian] Completion task cancelled | Id={request?.Id}");
                    completion = ParsianTransactionCompletion.Cancelled("تراکنش لغو شد.");
                }
            }
            finally
            {
                // Detaching in finally keeps a late reply from building a result after this method
                // has returned.
                terminal.GetResponse -= OnResponse;
                await CloseWindowAsync().ConfigureAwait(false);
            }

            // DeviceCompleted and Error both prefer the result carried in the completion; the
            // fallback failure is built only when that result is null.
            switch (completion.Type)
            {
                case ParsianCompletionType.DeviceCompleted:
                    return completion.Result ?? BuildParsianErrorResult(request, device, amount, completion.Message);
                case ParsianCompletionType.ManualConfirmed:
                    return BuildManualResult(request, device, completion.ManualTrace, completion.ManualEffectiveAmount, amount);
                case ParsianCompletionType.Cancelled:
                    return BuildCancelledResult(request, device, amount);
                case ParsianCompletionType.Error:
                    return completion.Result ?? BuildParsianErrorResult(request, device, amount, completion.Message);
                default:
                    return BuildParsianErrorResult(request, device, amount, completion.Message);
            }
        }

        /// <summary>
        /// Creates a PcPosBusiness for LAN, sets Ip, Port and Amount, subscribes OnSaleResult,
        /// opens the dialog, then calls Init and AsyncSaleTransaction. The wait ends on the sale
        /// result, a dialog action or the token. Every exit after creation aborts and disposes the
        /// terminal, and after Init is attempted the window is closed as well.
        /// </summary>
        private async Task<PosTransactionResult> ProcessSadadAsync(
            PosPaymentRequest request,
            PosDeviceSettings device,
            CancellationToken token)
        {
            var amount = device.ConvertTomanToRial
                ? request.Total * 10
                : request.Total;
            if (amount < 0)
                amount = 0;

            _log.Info($"[POS][Sadad] Processing started | Id={request?.Id} | Provider={device?.ProviderKey} | Number={device?.CardReaderNumber} | Amount={amount} | ConvertTomanToRial={device?.ConvertTomanToRial}");

            var host = device.NetworkAddress?.Trim();
            if (string.IsNullOrWhiteSpace(host))
            {
                _log.Warn($"[POS][Sadad] Missing network address | Id={request?.Id} | Provider={device?.ProviderKey}");
                return BuildSadadErrorResult(request, device, amount, "آدرس شبکه کارتخوان مشخص نشده است.");
            }

            if (!TryGetPort(device.NetworkPort, out var port, out var portError))
            {
                _log.Warn($"[POS][Sadad] Invalid network port | Id={request?.Id} | Provider={device?.ProviderKey} | Port={device?.NetworkPort}");
                return BuildSadadErrorResult(request, device, amount, portError ?? "پورت کارتخوان نامعتبر است.");
            }

            // Whole number rounded half away from zero, sent as an invariant Int64 string; the
            // formatted amount shown in the dialog uses the unrounded value.
            var invoiceAmount = Math.Round(amount, 0, MidpointRounding.AwayFromZero);
            var amountString = Convert.ToInt64(invoiceAmount).ToString(CultureInfo.InvariantCulture);
            var formattedAmount = FormatAmount(amount);

            PcPosBusiness terminal;
            try
            {
                // Connection type, device type and the two timeout arrays are fixed here and not
                // read from device settings.
                terminal = new PcPosBusiness
                {
                    ConnectionType = PcPosConnectionType.Lan,
                    DeviceType = DeviceType.BlueBird,
                    RetryTimeOut = new[] { 5000, 5000, 5000 },
                    ResponseTimeOut = new[] { 120000, 5000, 5000 }
                };
            }
            catch (Exception ex)
            {
                _log.Error($"[POS][Sadad] Failed to create terminal instance | Id={request?.Id}", ex);
                return BuildSadadErrorResult(request, device, amount, "عدم موفقیت در مقداردهی کارتخوان.");
            }

            try
            {
                terminal.Ip = host;
                terminal.Port = port;
                terminal.Amount = amountString;
            }
            catch (Exception ex)
            {
                _log.Error($"[POS][Sadad] Failed to configure terminal | Id={request?.Id} | Host={host} | Port={port}", ex);
                TryDisposeSadad(terminal);
                return BuildSadadErrorResult(request, device, amount, "عدم موفقیت در مقداردهی کارتخوان.");
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            var completionSource = new TaskCompletionSource<SadadTransactionCompletion>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            PosPaymentWindow window = null;
            EventHandler<ManualConfirmEventArgs> manualHandler = null;
            EventHandler cancelHandler = null;

            // Subscribed before the dialog, Init and the sale so no result is missed; it is
            // detached on every failure path and in the final finally.
            terminal.OnSaleResult += OnSaleResult;

            if (request.ShowDialog)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    window = new PosPaymentWindow(request.Id, device.Title, formattedAmount);
                    manualHandler = (_, args) =>
                    {
                        _log.Warn($"[POS][Sadad] Manual confirmation requested | Id={request?.Id} | Trace={args.TraceNumber} | EffectiveAmount={args.EffectiveAmount}");
                        TryAbortSadad(terminal);
                        completionSource.TrySetResult(SadadTransactionCompletion.Manual(args.TraceNumber, args.EffectiveAmount));
                    };
                    cancelHandler = (_, __) =>
                    {
                        _log.Warn($"[POS][Sadad] Payment cancelled from dialog | Id={request?.Id}");
                        TryAbortSadad(terminal);
                        completionSource.TrySetResult(SadadTransactionCompletion.Cancelled("تراکنش توسط کاربر لغو شد."));
                    };
                    window.ManualConfirmRequested += manualHandler;
                    window.CancelRequested += cancelHandler;
                    window.Show();
                });
            }

            // Logging is inside try so a fault there cannot stop the completion in finally; a null
            // e still completes as DeviceCompleted and the switch below turns it into a
            // no-response failure.
            void OnSaleResult(object sender, SadadPosResult e)
            {
                try
                {
                    _log.Info($"[POS][Sadad] Response received | Id={request?.Id} | ResponseCode={e?.ResponseCode} | StatusCode={e?.PcPosStatusCode}");
                }
                catch (Exception ex)
                {
                    _log.Error("[POS][Sadad] Error while logging POS response.", ex);
                }
                finally
                {
                    completionSource.TrySetResult(SadadTransactionCompletion.FromDevice(e));
                }
            }

            Task CloseWindowAsync()
            {
                return dispatcher.InvokeAsync(() =>
                {
                    if (window != null)
                    {
                        if (manualHandler != null)
                        {
                            window.ManualConfirmRequested -= manualHandler;
                        }

                        if (cancelHandler != null)
                        {
                            window.CancelRequested -= cancelHandler;
                        }

                        window.MarkCompleted();
                        if (window.IsVisible)
                        {
                            window.Close();
                        }
                    }
                }).Task;
            }

            try
            {
                _log.Info($"[POS][Sadad] Initializing terminal | Id={request?.Id} | Host={host} | Port={port}");
                // Host and port are passed here as well as being set as properties above; the
                // third argument is fixed at 30000.
                terminal.Init(host, port, 30000);
            }
            catch (Exception ex)
            {
                _log.Error($"[POS][Sadad] Failed to initialize terminal | Id={request?.Id} | Host={host} | Port={port}", ex);
                terminal.OnSaleResult -= OnSaleResult;
                await CloseWindowAsync().ConfigureAwait(false);
                TryAbortSadad(terminal);
                TryDisposeSadad(terminal);
                return BuildSadadErrorResult(request, device, amount, "امکان برقراری ارتباط با کارتخوان وجود ندارد.", ex.Message);
            }

            try
            {
                _log.Info($"[POS][Sadad] Sending purchase command | Id={request?.Id} | Amount={amountString}");
                // Starts the sale without waiting for it; the outcome arrives through
                // OnSaleResult.
                terminal.AsyncSaleTransaction();
            }
            catch (Exception ex)
            {
                _log.Error($"[POS][Sadad] Failed to start transaction | Id={request?.Id}", ex);
                terminal.OnSaleResult -= OnSaleResult;
                await CloseWindowAsync().ConfigureAwait(false);
                TryAbortSadad(terminal);
                TryDisposeSadad(terminal);
                return BuildSadadErrorResult(request, device, amount, "ارسال مبلغ به کارتخوان با خطا مواجه شد.", ex.Message);
            }

            using var registration = token.Register(() =>
            {
                _log.Warn($"[POS][Sadad] Cancellation requested | Id={request?.Id}");
                TryAbortSadad(terminal);
                completionSource.TrySetResult(SadadTransactionCompletion.Cancelled("تراکنش لغو شد."));
            });

            SadadTransactionCompletion completion;
            try
            {
                try
                {
                    completion = await completionSource.Task.ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    _log.Warn($"[POS][Sadad] Completion task cancelled | Id={request?.Id}");
                    completion = SadadTransactionCompletion.Cancelled("تراکنش لغو شد.");
                }
            }
            finally
            {
                // Runs on every exit from the wait; AbortPcPosOperation is called even after a
                // normal sale result, and both calls log rather than throw.
                terminal.OnSaleResult -= OnSaleResult;
                await CloseWindowAsync().ConfigureAwait(false);
                TryAbortSadad(terminal);
                TryDisposeSadad(terminal);
            }

            _log.Info($"[POS][Sadad] Completion received | Id={request?.Id} | Type={completion.Type}");

            // DeviceCompleted with a null result becomes a no-response failure; Error and unknown
            // types use the carried message.
            switch (completion.Type)
            {
                case SadadCompletionType.DeviceCompleted:
                    return completion.Result != null
                        ? BuildSadadResult(request, device, completion.Result, amount)
                        : BuildSadadErrorResult(request, device, amount, "پاسخی از کارتخوان دریافت نشد.");
                case SadadCompletionType.ManualConfirmed:
                    return BuildManualResult(request, device, completion.ManualTrace, completion.ManualEffectiveAmount, amount);
                case SadadCompletionType.Cancelled:
                    return BuildCancelledResult(request, device, amount);
                case SadadCompletionType.Error:
                    return BuildSadadErrorResult(request, device, amount, completion.Message);
                default:
                    return BuildSadadErrorResult(request, device, amount, completion.Message);
            }
        }

        /// <summary>
        /// Simulates a payment with a seven-second delay that only the dialog's cancel button can
        /// interrupt, then returns a success with random reference, trace and possibly terminal
        /// numbers. It opens no device connection.
        /// </summary>
        private async Task<PosTransactionResult> ProcessSimulatorAsync(
            PosPaymentRequest request,
            PosDeviceSettings device,
            CancellationToken token)
        {
            var amount = device.ConvertTomanToRial
                ? request.Total * 10
                : request.Total;
            if (amount < 0)
                amount = 0;

            var dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            PosPaymentWindow window = null;
            EventHandler cancelHandler = null;
            // Cancelled only by the dialog. The caller's token is not passed to Task.Delay, so a
            // caller cancel is noticed only by the check after the delay.
            var simulatorCancelCts = new CancellationTokenSource();

            try
            {
                if (request.ShowDialog)
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        window = new PosPaymentWindow(request.Id, device.Title, FormatAmount(amount));
                        cancelHandler = (_, __) =>
                        {
                            if (!simulatorCancelCts.IsCancellationRequested)
                            {
                                simulatorCancelCts.Cancel();
                            }
                        };
                        window.CancelRequested += cancelHandler;
                        window.Show();
                    });
                }

                try
                {
                    // The filter limits the catch to the dialog's cancel, and the handler closes
                    // the window itself before returning a cancelled result.
                    await Task.Delay(TimeSpan.FromSeconds(7), simulatorCancelCts.Token)
                        .ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (simulatorCancelCts.IsCancellationRequested)
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        if (window != null)
                        {
                            if (cancelHandler != null)
                            {
                                window.CancelRequested -= cancelHandler;
                            }

                            window.MarkCompleted();
                            if (window.IsVisible)
                            {
                                window.Close();
                            }
                        }
                    }).Task.ConfigureAwait(false);

                    return new PosTransactionResult
                    {
                        Id = request.Id,
                        ProviderKey = device.ProviderKey,
                        Number = device.CardReaderNumber,
                        RequestedAmount = amount,
                        RequestedAmountFormatted = FormatAmount(amount),
                        Success = false,
                        Message = "عملیات پرداخت لغو شد.",
                        CardNumber = null,
                        TerminalNumber = GetDeviceTerminal(device),
                        SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                        MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                        IsCancelled = true,
                        IsCancelledByDevice = false
                    };
                }

                await dispatcher.InvokeAsync(() =>
                {
                    if (window != null)
                    {
                        if (cancelHandler != null)
                        {
                            window.CancelRequested -= cancelHandler;
                        }

                        window.MarkCompleted();
                        if (window.IsVisible)
                        {
                            window.Close();
                        }
                    }
                }).Task.ConfigureAwait(false);

                // Catches a caller cancel that happened during the delay, and a dialog cancel that
                // landed after the delay ended.
                if (simulatorCancelCts.IsCancellationRequested || token.IsCancellationRequested)
                {
                    return new PosTransactionResult
                    {
                        Id = request.Id,
                        ProviderKey = device.ProviderKey,
                        Number = device.CardReaderNumber,
                        RequestedAmount = amount,
                        RequestedAmountFormatted = FormatAmount(amount),
                        Success = false,
                        Message = "عملیات پرداخت لغو شد.",
                        CardNumber = null,
                        TerminalNumber = GetDeviceTerminal(device),
                        SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                        MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                        IsCancelled = true,
                        IsCancelledByDevice = false
                    };
                }

                // Reference has 12 random digits and trace 6. The terminal is Terminal, then
                // LastTerminal, else 8 random digits; the timestamp uses local time in
                // yyyyMMddHHmmss form.
                var now = DateTime.Now;
                var referenceNumber = GenerateNumericCode(12);
                var traceNumber = GenerateNumericCode(6);
                var terminalNumber = !string.IsNullOrWhiteSpace(device.Terminal)
                    ? device.Terminal
                    : (string.IsNullOrWhiteSpace(device.LastTerminal)
                        ? GenerateNumericCode(8)
                        : device.LastTerminal);

                // RawResponse is a JSON copy of the generated values, and the card fields hold a
                // fixed masked number ending in 0000.
                return new PosTransactionResult
                {
                    Id = request.Id,
                    ProviderKey = device.ProviderKey,
                    Number = device.CardReaderNumber,
                    RequestedAmount = amount,
                    RequestedAmountFormatted = FormatAmount(amount),
                    EffectiveAmount = amount,
                    EffectiveAmountFormatted = FormatAmount(amount),
                    Success = true,
                    Message = "تراکنش با موفقیت انجام شد.",
                    ResponseCode = "00",
                    ReferenceNumber = referenceNumber,
                    TraceNumber = traceNumber,
                    TerminalNumber = terminalNumber,
                    SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                    MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                    TransactionDateTime = now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                    RawResponse = SafeSerialize(new
                    {
                        ResponseCode = "00",
                        ReferenceNumber = referenceNumber,
                        TraceNumber = traceNumber,
                        TerminalNumber = terminalNumber,
                        Amount = amount,
                        DateTime = now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                    }),
                    CardNumberMask = "****-****-****-0000",
                    CardNumber = "****-****-****-0000",
                    Rrn = referenceNumber,
                    IsCancelled = false,
                    IsCancelledByDevice = false
                };
            }
            finally
            {
                // The local is assigned before try and never reset, so Dispose runs on every exit,
                // including the dialog-cancel return.
                if (simulatorCancelCts != null)
                {
                    simulatorCancelCts.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs the whole exchange on a thread-pool thread because it blocks while waiting for the
        /// device. It creates the terminal, attaches DataRecieved, sends Sale, and blocks until
        /// data arrives or the token cancels it. Cancellation, other exceptions and send failure
        /// all return failure results, and the terminal is disposed in finally.
        /// </summary>
        private async Task<PosTransactionResult> ProcessPasargadAsync(
            PosPaymentRequest request,
            PosDeviceSettings device,
            CancellationToken token)
        {
            // Uses request.Total as given; the ConvertTomanToRial multiplier and the negative
            // clamp of the other routines are not applied here.
            var requestedAmount = request.Total;

            // The token passed to Task.Run only stops the work from starting. If it is already
            // cancelled, the returned task is cancelled and the await throws instead of returning
            // a result.
            return await Task.Run(() =>
            {
                PcPosClassLibrary.PCPOS pos = null;
                try
                {
                    pos = CreatePasargadPos(device);

                    var completion = new TaskCompletionSource<PcPosClassLibrary.RecievedData>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Events with null data are ignored, so the wait continues until a non-null
                    // payload arrives or the token cancels it.
                    void DataRecieved(object sender, PcPosClassLibrary.DataRecievedArgs e)
                    {
                        if (e?.recievedData != null)
                        {
                            completion.TrySetResult(e.recievedData);
                        }
                    }

                    pos.DataRecieved += DataRecieved;
                    // On cancel, cancelTrans is attempted with any exception ignored, and the
                    // completion is cancelled, which makes the blocking GetResult below throw.
                    using (token.Register(() =>
                    {
                        try
                        {
                            pos.cancelTrans();
                        }
                        catch
                        {
                        }

                        completion.TrySetCanceled(token);
                    }))
                    {
                        // The cast drops any fraction (1999.9 becomes 1999). A false return gives
                        // a failure result immediately; the using block disposes the registration
                        // and finally disposes the terminal.
                        var isSent = pos.Sale((long)requestedAmount);
                        if (!isSent)
                            return BuildApErrorResult(request, device, requestedAmount, "ارسال تراکنش به کارتخوان پاسارگاد ناموفق بود.");

                        PcPosClassLibrary.RecievedData data;
                        try
                        {
                            // GetAwaiter().GetResult() blocks this pool thread and rethrows the
                            // cancellation as TaskCanceledException, which the
                            // OperationCanceledException clause below catches.
                            data = completion.Task.GetAwaiter().GetResult();
                        }
                        finally
                        {
                            pos.DataRecieved -= DataRecieved;
                        }

                        return BuildPasargadResult(request, device, requestedAmount, data);
                    }
                }
                catch (OperationCanceledException)
                {
                    // The cancelled result reuses the generic error builder and then sets the
                    // cancel flags, so ResponseCode stays "ERROR".
                    var cancelled = BuildApErrorResult(request, device, requestedAmount, "عملیات توسط کاربر لغو شد.");
                    cancelled.IsCancelled = true;
                    cancelled.IsCancelledByDevice = false;
                    return cancelled;
                }
                catch (Exception ex)
                {
                    _log.Error($"[POS] Pasargad transaction failed | Id={request.Id}", ex);
                    return BuildApErrorResult(request, device, requestedAmount, ex.Message);
                }
                finally
                {
                    // Reached on every path inside Task.Run; pos is null only when
                    // CreatePasargadPos threw.
                    pos?.Dispose();
                }
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Prefers LAN when an address is set and the port parses as an int; otherwise uses a
        /// non-blank COM port. E.g. address set with port "abc" and COM "COM3" opens COM3. With
        /// neither, it throws, and the caller's catch turns the message into an error result.
        /// </summary>
        private static PcPosClassLibrary.PCPOS CreatePasargadPos(PosDeviceSettings device)
        {
            if (!string.IsNullOrWhiteSpace(device.NetworkAddress) &&
                int.TryParse(device.NetworkPort, out var port))
            {
                return new PcPosClassLibrary.PCPOS(port, device.NetworkAddress.Trim());
            }

            if (!string.IsNullOrWhiteSpace(device.ComPort))
            {
                return new PcPosClassLibrary.PCPOS(device.ComPort.Trim());
            }

            throw new InvalidOperationException("برای کارتخوان پاسارگاد باید COM Port یا Network Address/Port تنظیم شود.");
        }

        /// <summary>
        /// Status comes from TransactionStatus when present, else from ErrorCode as text. Success
        /// needs HasError false and status "00" or "0". E.g. blank status, ErrorCode 0 and no error
        /// give status "0" and success. ErrorCode 40 on a failure marks it cancelled on the device.
        /// </summary>
        private PosTransactionResult BuildPasargadResult(
            PosPaymentRequest request,
            PosDeviceSettings device,
            decimal requestedAmount,
            PcPosClassLibrary.RecievedData data)
        {
            var status = string.IsNullOrWhiteSpace(data.TransactionStatus)
                ? data.ErrorCode.ToString(CultureInfo.InvariantCulture)
                : data.TransactionStatus.Trim();
            var success = !data.HasError && (status == "00" || status == "0");
            var referenceNumber = NormalizeDigits(data.ReferenceNumber);
            var trace = NormalizeDigits(data.Stan);
            var terminal = string.IsNullOrWhiteSpace(data.TerminalCode) ? GetDeviceTerminal(device) : data.TerminalCode.Trim();
            var merchant = string.IsNullOrWhiteSpace(data.MerchantCode) ? (string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant) : data.MerchantCode.Trim();
            var cardNumber = string.IsNullOrWhiteSpace(data.CardNumber) ? null : data.CardNumber.Trim();

            // The device amount wins when ParseAmount reads it; otherwise the amount requested is
            // used.
            var effectiveAmount = ParseAmount(data.Amount) ?? requestedAmount;

            return new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = requestedAmount,
                RequestedAmountFormatted = FormatAmount(requestedAmount),
                EffectiveAmount = effectiveAmount,
                EffectiveAmountFormatted = FormatAmount(effectiveAmount),
                Success = success,
                Message = success
                    ? "تراکنش با موفقیت انجام شد."
                    : (string.IsNullOrWhiteSpace(data.ErrorMessage) ? "تراکنش ناموفق بود." : data.ErrorMessage.Trim()),
                ResponseCode = status,
                ReferenceNumber = referenceNumber,
                Rrn = referenceNumber,
                TraceNumber = trace,
                CardNumber = cardNumber,
                CardNumberMask = MaskCardNumber(cardNumber),
                RawResponse = SafeSerialize(data),
                TerminalNumber = terminal,
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = merchant,
                TransactionDateTime = NormalizeDigits(data.Date),
                IsCancelled = !success && data.ErrorCode == 40,
                IsCancelledByDevice = !success && data.ErrorCode == 40
            };
        }

        /// <summary>
        /// Adds the source for an Id, or replaces an existing one and then cancels and disposes the
        /// replaced source. Guid.Empty is never stored, so such payments cannot be cancelled
        /// through CancelPaymentAsync.
        /// </summary>
        private void RegisterCancellationSource(Guid id, CancellationTokenSource source)
        {
            if (id == Guid.Empty)
            {
                return;
            }

            CancellationTokenSource previous = null;

            // If another request removes the key between TryAdd and AddOrUpdate, the add path is
            // taken and previous stays null. The update delegate may run more than once under
            // contention, so previous holds the value from its last run.
            if (!_transactionCancellationSources.TryAdd(id, source))
            {
                _transactionCancellationSources.AddOrUpdate(
                    id,
                    source,
                    (_, existing) =>
                    {
                        previous = existing;
                        return source;
                    });
            }

            // Dispose runs even when Cancel throws because the source was already disposed; the
            // older payment's own finally later disposes it again, which has no effect.
            if (previous != null)
            {
                try
                {
                    if (!previous.IsCancellationRequested)
                    {
                        previous.Cancel();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    previous.Dispose();
                }
            }
        }

        /// <summary>
        /// The ReferenceEquals check keeps a newer payment that reused the same Id registered when
        /// an older one ends.
        /// </summary>
        private void UnregisterCancellationSource(Guid id, CancellationTokenSource source)
        {
            if (id != Guid.Empty &&
                _transactionCancellationSources.TryGetValue(id, out var existing) &&
                ReferenceEquals(existing, source))
            {
                _transactionCancellationSources.TryRemove(id, out _);
            }

            // Disposed in every case, including Guid.Empty, because ProcessPaymentAsync created it
            // for this call alone.
            source.Dispose();
        }


        /// <summary>
        /// Network address wins over COM port. With neither configured it returns a specific
        /// message; any exception from configuration is logged and reported as a connection
        /// failure.
        /// </summary>
        private static bool ConfigureFactory(PcPosFactory factory, PosDeviceSettings device, out string error)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(device.NetworkAddress))
                {
                    SetLan(factory, device);
                }
                else if (!string.IsNullOrWhiteSpace(device.ComPort))
                {
                    factory.SetCom(device.ComPort.Trim());
                }
                else
                {
                    error = "آدرس شبکه یا پورت سریال برای کارتخوان تعیین نشده است.";
                    return false;
                }

                error = null;
                return true;
            }
            catch (Exception ex)
            {
                _log.Error("[POS][NewSaman] ConfigureFactory failed.", ex);
                error = "امکان برقراری ارتباط با کارتخوان وجود ندارد.";
                return false;
            }
        }

        /// <summary>
        /// Turns the stored device result into a transaction result, or a no-response failure when
        /// none was stored. Success is response code "00" in any letter case.
        /// </summary>
        private PosTransactionResult BuildDeviceResult(
            PosPaymentRequest request,
            PosDeviceSettings device,
            SamanPosResult posResult,
            decimal requestedAmount)
        {
            if (posResult == null)
            {
                return new PosTransactionResult
                {
                    Id = request.Id,
                    ProviderKey = device.ProviderKey,
                    Number = device.CardReaderNumber,
                    RequestedAmount = requestedAmount,
                    RequestedAmountFormatted = FormatAmount(requestedAmount),
                    Success = false,
                    Message = "پاسخی از کارتخوان دریافت نشد.",
                    CardNumber = null,
                    TerminalNumber = GetDeviceTerminal(device),
                    SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                    MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                    IsCancelled = false,
                    IsCancelledByDevice = false
                };
            }

            // Effective amount tries AffectiveAmount, then ReqAmount, then the requested amount;
            // e.g. AffectiveAmount "" and ReqAmount "125,000" give 125000.
            var affectiveAmount = ParseAmount(posResult.AffectiveAmount) ?? ParseAmount(posResult.ReqAmount) ?? requestedAmount;
            var success = string.Equals(posResult.ResponseCode, "00", StringComparison.OrdinalIgnoreCase);
            var message = string.IsNullOrWhiteSpace(posResult.ResponseDescription)
                ? (success ? "تراکنش با موفقیت انجام شد." : "تراکنش ناموفق بود.")
                : posResult.ResponseDescription;
            // IsDeviceCancellation needs a non-null result, which the null check above guarantees;
            // the same value sets both cancel flags.
            var isCancelledByDevice = IsDeviceCancellation(posResult);

            return new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = requestedAmount,
                RequestedAmountFormatted = FormatAmount(requestedAmount),
                EffectiveAmount = affectiveAmount,
                EffectiveAmountFormatted = FormatAmount(affectiveAmount),
                Success = success,
                Message = message,
                ResponseCode = posResult.ResponseCode,
                ReferenceNumber = posResult.RRN,
                Rrn = posResult.RRN,
                TraceNumber = posResult.TraceNumber,
                CardNumberMask = posResult.CardNumberMask,
                CardNumber = ResolveCardNumber(posResult),
                RawResponse = SafeSerialize(posResult),
                TerminalNumber = string.IsNullOrWhiteSpace(posResult.TerminalId) ? GetDeviceTerminal(device) : posResult.TerminalId,
                SerialNumber = string.IsNullOrWhiteSpace(posResult.SerialId) ? device.Serial : posResult.SerialId,
                MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                TransactionDateTime = posResult.TxnDate,
                IsCancelled = isCancelledByDevice,
                IsCancelledByDevice = isCancelledByDevice
            };
        }

        /// <summary>
        /// Builds the transaction result from a sale result object; a null object becomes a
        /// no-response failure. Success is response code "00", and the card number is stored as
        /// received, unmasked, in both card fields.
        /// </summary>
        private PosTransactionResult BuildSadadResult(
            PosPaymentRequest request,
            PosDeviceSettings device,
            SadadPosResult posResult,
            decimal requestedAmount)
        {
            if (posResult == null)
            {
                return BuildSadadErrorResult(request, device, requestedAmount, "پاسخی از کارتخوان دریافت نشد.");
            }

            var effectiveAmount = ParseAmount(posResult.Amount) ?? requestedAmount;
            var success = string.Equals(posResult.ResponseCode, "00", StringComparison.OrdinalIgnoreCase);
            // Message precedence: ResponseCodeMessage, then PcPosStatus, then a fixed success or
            // failure text.
            var message = !string.IsNullOrWhiteSpace(posResult.ResponseCodeMessage)
                ? posResult.ResponseCodeMessage.Trim()
                : (!string.IsNullOrWhiteSpace(posResult.PcPosStatus) ? posResult.PcPosStatus.Trim() : (success ? "تراکنش با موفقیت انجام شد." : "تراکنش ناموفق بود."));
            // Reference uses Rrn, else TransactionNo; trace uses TransactionNo, else the
            // reference. E.g. Rrn blank and TransactionNo "42" give reference, trace and Rrn all
            // "42".
            var referenceNumber = !string.IsNullOrWhiteSpace(posResult.Rrn)
                ? posResult.Rrn.Trim()
                : posResult.TransactionNo?.Trim();
            var traceNumber = !string.IsNullOrWhiteSpace(posResult.TransactionNo)
                ? posResult.TransactionNo.Trim()
                : referenceNumber;
            var cardNumber = string.IsNullOrWhiteSpace(posResult.CardNo) ? null : posResult.CardNo.Trim();
            var transactionDateTime = CombineSadadDateTime(posResult.TransactionDate, posResult.TransactionTime);
            var isCancelledByDevice = IsSadadCancellation(posResult);
            // A projection of the response fields is serialized instead of the whole object.
            var rawResponse = SafeSerialize(new
            {
                posResult.ResponseCode,
                posResult.ResponseCodeMessage,
                posResult.Amount,
                posResult.CardNo,
                posResult.TransactionNo,
                posResult.TransactionDate,
                posResult.TransactionTime,
                posResult.Rrn,
                posResult.ApprovalCode,
                posResult.TerminalId,
                posResult.MerchantId,
                posResult.OptionalField,
                posResult.PcPosStatus,
                posResult.PcPosStatusCode,
                posResult.OrderId,
                posResult.SaleId
            });

            return new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = requestedAmount,
                RequestedAmountFormatted = FormatAmount(requestedAmount),
                EffectiveAmount = effectiveAmount,
                EffectiveAmountFormatted = FormatAmount(effectiveAmount),
                Success = success,
                Message = message,
                ResponseCode = string.IsNullOrWhiteSpace(posResult.ResponseCode) ? null : posResult.ResponseCode.Trim(),
                ReferenceNumber = string.IsNullOrWhiteSpace(referenceNumber) ? null : referenceNumber,
                TraceNumber = string.IsNullOrWhiteSpace(traceNumber) ? null : traceNumber,
                CardNumberMask = cardNumber,
                CardNumber = cardNumber,
                RawResponse = rawResponse,
                TerminalNumber = string.IsNullOrWhiteSpace(posResult.TerminalId) ? GetDeviceTerminal(device) : posResult.TerminalId?.Trim(),
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = !string.IsNullOrWhiteSpace(posResult.MerchantId) ? posResult.MerchantId.Trim() : (string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant),
                TransactionDateTime = transactionDateTime,
                Rrn = string.IsNullOrWhiteSpace(posResult.Rrn) ? traceNumber : posResult.Rrn.Trim(),
                IsCancelled = isCancelledByDevice,
                IsCancelledByDevice = isCancelledByDevice
            };
        }

        /// <summary>
        /// Maps a completed transaction to a result; ErrorCode 0 is the only success. A null
        /// transaction gives a no-response failure.
        /// </summary>
        private PosTransactionResult BuildAsanPardakhtResult(
            PosPaymentRequest request,
            PosDeviceSettings device,
            TransactionResult transactionResult,
            decimal requestedAmount)
        {
            if (transactionResult == null)
            {
                return BuildApErrorResult(request, device, requestedAmount, "پاسخی از کارتخوان دریافت نشد.");
            }

            var effectiveAmount = ParseAmount(transactionResult.PaymentAmount) ?? requestedAmount;
            // The response code stored below is ErrorCode as invariant text, so success shows as
            // "0".
            var success = transactionResult.ErrorCode == 0;
            var message = success
                ? "تراکنش با موفقیت انجام شد."
                : (string.IsNullOrWhiteSpace(transactionResult.ErrorMsg) ? "تراکنش ناموفق بود." : transactionResult.ErrorMsg.Trim());
            var referenceNumber = NormalizeDigits(transactionResult.RRN);
            var trace = NormalizeDigits(transactionResult.Stan);
            var terminal = string.IsNullOrWhiteSpace(transactionResult.TerminalId) ? GetDeviceTerminal(device) : transactionResult.TerminalId.Trim();
            var merchant = string.IsNullOrWhiteSpace(transactionResult.MerchantId)
                ? (string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant)
                : transactionResult.MerchantId.Trim();
            var cardNumber = string.IsNullOrWhiteSpace(transactionResult.CardNumber) ? null : transactionResult.CardNumber.Trim();
            var transactionDateTime = NormalizeDigits(transactionResult.DateTime);
            // Cancellation is checked only on failures, so a success never carries cancel flags.
            var isCancelledByDevice = !success && IsApDeviceCancellation(transactionResult);

            return new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = requestedAmount,
                RequestedAmountFormatted = FormatAmount(requestedAmount),
                EffectiveAmount = effectiveAmount,
                EffectiveAmountFormatted = FormatAmount(effectiveAmount),
                Success = success,
                Message = message,
                ResponseCode = transactionResult.ErrorCode.ToString(CultureInfo.InvariantCulture),
                ReferenceNumber = string.IsNullOrEmpty(referenceNumber) ? null : referenceNumber,
                Rrn = string.IsNullOrEmpty(referenceNumber) ? null : referenceNumber,
                TraceNumber = string.IsNullOrEmpty(trace) ? null : trace,
                CardNumberMask = MaskCardNumber(transactionResult.CardNumber),
                CardNumber = cardNumber,
                RawResponse = SafeSerialize(new
                {
                    transactionResult.ErrorCode,
                    transactionResult.ErrorMsg,
                    transactionResult.PaymentAmount,
                    transactionResult.RRN,
                    transactionResult.Stan,
                    transactionResult.TerminalId,
                    transactionResult.MerchantId,
                    transactionResult.CardNumber,
                    transactionResult.MessageId,
                    transactionResult.TranType,
                    transactionResult.DateTime
                }),
                TerminalNumber = terminal,
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = merchant,
                TransactionDateTime = string.IsNullOrEmpty(transactionDateTime) ? null : transactionDateTime,
                IsCancelled = isCancelledByDevice,
                IsCancelledByDevice = isCancelledByDevice
            };
        }

        /// <summary>
        /// Starts from device defaults and overwrites each field only when the parsed response
        /// gives a non-blank value. Every getter is called with ?. so a null response still
        /// produces a failure result with a no-response message.
        /// </summary>
        private PosTransactionResult BuildParsianResult(
            PosPaymentRequest request,
            PosDeviceSettings device,
            decimal requestedAmount,
            Response response,
            string rawResponse)
        {
            var result = new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = requestedAmount,
                RequestedAmountFormatted = FormatAmount(requestedAmount),
                RawResponse = rawResponse,
                TerminalNumber = GetDeviceTerminal(device),
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant
            };

            // GetTrxnResp is tried first and Message second, each reduced to a short code; e.g.
            // "RespCode=00" becomes "00".
            var responseCode = NormalizeParsianCode(response?.GetTrxnResp()) ?? NormalizeParsianCode(response?.Message());
            if (!string.IsNullOrWhiteSpace(responseCode))
            {
                result.ResponseCode = responseCode;
            }

            var referenceNumber = NormalizeParsianValue(response?.GetTrxnRRN());
            if (!string.IsNullOrWhiteSpace(referenceNumber))
            {
                result.ReferenceNumber = referenceNumber;
                result.Rrn = referenceNumber;
            }

            var traceNumber = NormalizeParsianValue(response?.GetTraceNo());
            if (!string.IsNullOrWhiteSpace(traceNumber))
            {
                result.TraceNumber = traceNumber;
            }

            var cardNumber = NormalizeParsianValue(response?.GetPANID());
            if (!string.IsNullOrWhiteSpace(cardNumber))
            {
                result.CardNumber = cardNumber;
                result.CardNumberMask = MaskCardNumber(cardNumber);
            }

            var effectiveAmount = TryParseParsianAmount(response?.GetAmount()) ?? requestedAmount;
            result.EffectiveAmount = effectiveAmount;
            result.EffectiveAmountFormatted = FormatAmount(effectiveAmount);

            var transactionDateTime = NormalizeParsianValue(response?.GetTrxnDateTime());
            if (!string.IsNullOrWhiteSpace(transactionDateTime))
            {
                result.TransactionDateTime = transactionDateTime;
            }

            var terminalNumber = NormalizeParsianValue(response?.GetTerminalID());
            if (!string.IsNullOrWhiteSpace(terminalNumber))
            {
                result.TerminalNumber = terminalNumber;
            }

            var message = TranslateParsianResponseMessage(result.ResponseCode, response?.Message());
            result.Message = message;

            // Success when the response object reports it or the code is "00", so either source
            // alone is enough.
            var isSuccess = response?.IsSuccessful() == true ||
                            string.Equals(result.ResponseCode, "00", StringComparison.OrdinalIgnoreCase);
            result.Success = isSuccess;

            if (!isSuccess)
            {
                // On failure only code "99" sets both cancel flags.
                if (string.Equals(result.ResponseCode, "99", StringComparison.OrdinalIgnoreCase))
                {
                    result.IsCancelled = true;
                    result.IsCancelledByDevice = true;
                }
                else
                {
                    result.IsCancelled = false;
                    result.IsCancelledByDevice = false;
                }
            }
            else
            {
                result.IsCancelled = false;
                result.IsCancelledByDevice = false;
            }

            return result;
        }

        /// <summary>
        /// Failure result with ResponseCode "ERROR"; a blank message becomes the generic failure
        /// text, and raw text is kept when given.
        /// </summary>
        private PosTransactionResult BuildSadadErrorResult(
            PosPaymentRequest request,
            PosDeviceSettings device,
            decimal requestedAmount,
            string? message,
            string? rawResponse = null)
        {
            var normalized = string.IsNullOrWhiteSpace(message) ? "تراکنش ناموفق بود." : message.Trim();
            return new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = requestedAmount,
                RequestedAmountFormatted = FormatAmount(requestedAmount),
                Success = false,
                Message = normalized,
                ResponseCode = "ERROR",
                RawResponse = rawResponse,
                CardNumber = null,
                CardNumberMask = null,
                TerminalNumber = GetDeviceTerminal(device),
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                IsCancelled = false,
                IsCancelledByDevice = false
            };
        }

        /// <summary>
        /// ResponseCode is derived from the message itself: e.g. "Code=12" gives "12", and a
        /// message with no digits gives its first two letters. Only a blank message leads to
        /// "ERROR".
        /// </summary>
        private PosTransactionResult BuildParsianErrorResult(
            PosPaymentRequest request,
            PosDeviceSettings device,
            decimal requestedAmount,
            string message,
            string rawResponse = null)
        {
            var normalized = string.IsNullOrWhiteSpace(message) ? "تراکنش ناموفق بود." : message.Trim();
            // NormalizeParsianCode applies the same reduction used for device codes.
            var responseCode = NormalizeParsianCode(message) ?? "ERROR";
            return new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = requestedAmount,
                RequestedAmountFormatted = FormatAmount(requestedAmount),
                Success = false,
                Message = normalized,
                ResponseCode = responseCode,
                RawResponse = rawResponse,
                TerminalNumber = GetDeviceTerminal(device),
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                IsCancelled = false,
                IsCancelledByDevice = false
            };
        }

        /// <summary>
        /// Shared by the AP and Pasargad routines. RawResponse keeps the message exactly as passed,
        /// untrimmed and possibly null, while Message holds the trimmed or generic form.
        /// </summary>
        private PosTransactionResult BuildApErrorResult(
            PosPaymentRequest request,
            PosDeviceSettings device,
            decimal requestedAmount,
            string message)
        {
            var normalized = string.IsNullOrWhiteSpace(message) ? "تراکنش ناموفق بود." : message.Trim();
            return new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = requestedAmount,
                RequestedAmountFormatted = FormatAmount(requestedAmount),
                Success = false,
                Message = normalized,
                ResponseCode = "ERROR",
                CardNumber = null,
                CardNumberMask = null,
                RawResponse = message,
                TerminalNumber = GetDeviceTerminal(device),
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                IsCancelled = false,
                IsCancelledByDevice = false
            };
        }

        /// <summary>
        /// Marks a manual result as a success with ResponseCode "MANUAL" and IsManual set. It
        /// carries the trace from the dialog, and its amount is the one typed there, else the
        /// amount requested.
        /// </summary>
        private PosTransactionResult BuildManualResult(
            PosPaymentRequest request,
            PosDeviceSettings device,
            string trace,
            decimal? manualEffectiveAmount,
            decimal requestedAmount)
        {
            var effectiveAmount = manualEffectiveAmount ?? requestedAmount;

            return new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = requestedAmount,
                RequestedAmountFormatted = FormatAmount(requestedAmount),
                EffectiveAmount = effectiveAmount,
                EffectiveAmountFormatted = FormatAmount(effectiveAmount),
                Success = true,
                Message = "تراکنش به صورت دستی تأیید شد.",
                ResponseCode = "MANUAL",
                TraceNumber = trace,
                IsManual = true,
                CardNumber = null,
                TerminalNumber = GetDeviceTerminal(device),
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                IsCancelled = false,
                IsCancelledByDevice = false
            };
        }

        /// <summary>
        /// Shared cancelled result for dialog, caller and timeout-free cancellation paths;
        /// IsCancelledByDevice stays false.
        /// </summary>
        private PosTransactionResult BuildCancelledResult(
            PosPaymentRequest request,
            PosDeviceSettings device,
            decimal requestedAmount)
        {
            return new PosTransactionResult
            {
                Id = request.Id,
                ProviderKey = device.ProviderKey,
                Number = device.CardReaderNumber,
                RequestedAmount = requestedAmount,
                RequestedAmountFormatted = FormatAmount(requestedAmount),
                Success = false,
                Message = "عملیات پرداخت لغو شد یا پاسخی از کارتخوان دریافت نشد.",
                CardNumber = null,
                TerminalNumber = GetDeviceTerminal(device),
                SerialNumber = string.IsNullOrWhiteSpace(device.Serial) ? null : device.Serial,
                MerchantId = string.IsNullOrWhiteSpace(device.Merchant) ? null : device.Merchant,
                IsCancelled = true,
                IsCancelledByDevice = false
            };
        }

        /// <summary>
        /// True for error codes 5 or 502, or when ErrorMsg contains one of three fixed substrings,
        /// compared ignoring case; a null result is false.
        /// </summary>
        private static bool IsApDeviceCancellation(TransactionResult transactionResult)
        {
            if (transactionResult == null)
                return false;

            if (transactionResult.ErrorCode == 5 || transactionResult.ErrorCode == 502)
            {
                return true;
            }

            var errorMessage = transactionResult.ErrorMsg;
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                if (errorMessage.IndexOf("لغو", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    errorMessage.IndexOf("صرف نظر", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    errorMessage.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Expects a non-null result. True for the codes "98", "CE" or "17", or for a description
        /// equal, after trimming and ignoring case, to one of two fixed texts.
        /// </summary>
        private static bool IsDeviceCancellation(SamanPosResult posResult)
        {
            if (!string.IsNullOrWhiteSpace(posResult.ResponseCode))
            {
                var code = posResult.ResponseCode.Trim();
                if (string.Equals(code, "98", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(code, "CE", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(code, "17", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (!string.IsNullOrWhiteSpace(posResult.ResponseDescription))
            {
                var description = posResult.ResponseDescription.Trim();
                if (string.Equals(description, "لغو عملیات توسط کاربر", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(description, "Canceled By User", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks ResponseCode "98" or "17", then substrings in PcPosStatus, then in
        /// ResponseCodeMessage; the first match returns true.
        /// </summary>
        private static bool IsSadadCancellation(SadadPosResult posResult)
        {
            if (posResult == null)
                return false;

            if (!string.IsNullOrWhiteSpace(posResult.ResponseCode))
            {
                var code = posResult.ResponseCode.Trim();
                if (string.Equals(code, "98", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(code, "17", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (!string.IsNullOrWhiteSpace(posResult.PcPosStatus))
            {
                var status = posResult.PcPosStatus.Trim();
                if (status.IndexOf("لغو", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    status.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            if (!string.IsNullOrWhiteSpace(posResult.ResponseCodeMessage))
            {
                var message = posResult.ResponseCodeMessage.Trim();
                if (message.IndexOf("لغو", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// The plain number wins over the mask, so CardNumber may hold the full number when the
        /// device supplies it.
        /// </summary>
        private static string? ResolveCardNumber(SamanPosResult posResult)
        {
            if (!string.IsNullOrWhiteSpace(posResult.CardNumberPlain))
                return posResult.CardNumberPlain;
            if (!string.IsNullOrWhiteSpace(posResult.CardNumberMask))
                return posResult.CardNumberMask;
            return null;
        }
        /// <summary>
        /// Whole-number text with the digit grouping of the fa-IR culture; fractions are rounded
        /// away by the N0 format.
        /// </summary>
        private static string FormatAmount(decimal amount)
        {
            return string.Format(CultureInfo.GetCultureInfo("fa-IR"), "{0:N0}", amount);
        }

        /// <summary>
        /// Removes commas, a second separator character and spaces, then parses with the invariant
        /// culture. E.g. "1,250,000" gives 1250000 and "12.5" gives 12.5; blank or non-numeric text
        /// gives null.
        /// </summary>
        private static decimal? ParseAmount(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var normalized = value
                .Replace(",", string.Empty)
                .Replace("٬", string.Empty)
                .Replace(" ", string.Empty)
                .Trim();

            if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var result))
                return result;

            return null;
        }

        /// <summary>
        /// Terminal wins over LastTerminal; values are returned untrimmed, and both blank gives
        /// null.
        /// </summary>
        private static string? GetDeviceTerminal(PosDeviceSettings device)
        {
            if (!string.IsNullOrWhiteSpace(device.Terminal))
                return device.Terminal;
            if (!string.IsNullOrWhiteSpace(device.LastTerminal))
                return device.LastTerminal;
            return null;
        }

        /// <summary>
        /// Fills a buffer from the cryptographic generator and maps each byte to byte mod 10; e.g.
        /// byte 237 becomes '7'. A length of zero or less throws.
        /// </summary>
        private static string GenerateNumericCode(int length)
        {
            if (length <= 0)
                throw new ArgumentOutOfRangeException(nameof(length));

            var buffer = new byte[length];
            RandomNumberGenerator.Create().GetBytes(buffer);
            var chars = new char[length];
            for (var i = 0; i < length; i++)
            {
                chars[i] = (char)('0' + (buffer[i] % 10));
            }

            return new string(chars);
        }

        /// <summary>
        /// Returns JSON, or the object's ToString when serialization throws, or null when both
        /// throw. A null argument serializes to the text "null".
        /// </summary>
        private static string? SafeSerialize(object? data)
        {
            try
            {
                return JsonSerializer.Serialize(data);
            }
            catch
            {
                try
                {
                    return data?.ToString();
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Same cleanup as ParseAmount, but tries the current culture when the invariant parse
        /// fails.
        /// </summary>
        private static decimal? TryParseMellatAmount(string? amountText)
        {
            if (string.IsNullOrWhiteSpace(amountText))
                return null;

            var normalized = amountText.Replace("٬", string.Empty)
                                       .Replace(",", string.Empty)
                                       .Replace(" ", string.Empty)
                                       .Trim();

            if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var result))
                return result;

            if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.CurrentCulture, out result))
                return result;

            return null;
        }

        /// <summary>
        /// NormalizeParsianValue runs first, so "Amount=125000" parses as 125000.
        /// </summary>
        private static decimal? TryParseParsianAmount(string? amountText)
        {
            var normalized = NormalizeParsianValue(amountText);
            if (string.IsNullOrWhiteSpace(normalized))
                return null;

            var sanitized = normalized.Replace("٬", string.Empty)
                                      .Replace(",", string.Empty)
                                      .Replace(" ", string.Empty)
                                      .Trim();

            if (decimal.TryParse(sanitized, NumberStyles.Number, CultureInfo.InvariantCulture, out var result))
                return result;

            if (decimal.TryParse(sanitized, NumberStyles.Number, CultureInfo.CurrentCulture, out result))
                return result;

            return null;
        }

        /// <summary>
        /// Picks a code from the code argument, else from the fallback message. With no code, it
        /// returns the trimmed fallback or the no-response text. A known code maps to a fixed
        /// message. An unknown code is appended to the fallback message, or to the generic failure
        /// text when the fallback is blank or equals the code itself.
        /// </summary>
        private static string? TranslateParsianResponseMessage(string? code, string? fallbackMessage)
        {
            var normalizedCode = NormalizeParsianCode(code);
            if (string.IsNullOrWhiteSpace(normalizedCode))
            {
                normalizedCode = NormalizeParsianCode(fallbackMessage);
            }

            if (string.IsNullOrWhiteSpace(normalizedCode))
            {
                return string.IsNullOrWhiteSpace(fallbackMessage)
                    ? "پاسخی از کارتخوان دریافت نشد."
                    : fallbackMessage.Trim();
            }

            string message = normalizedCode switch
            {
                "00" => "تراکنش با موفقیت انجام شد.",
                "12" => "تراکنش نامعتبر است.",
                "50" => "عدم برقراری ارتباط با مرکز.",
                "51" => "موجودی کافی نیست.",
                "54" => "تاریخ انقضای کارت سپری شده است.",
                "55" => "رمز کارت اشتباه است.",
                "56" => "کارت نامعتبر است.",
                "58" => "پایانه غیر مجاز است.",
                "61" => "مبلغ تراکنش بیش از حد مجاز است.",
                "65" => "تعداد دفعات ورود رمز غلط بیش از حد مجاز است.",
                "99" => "تراکنش توسط دستگاه انصراف داده شد.",
                _ => string.IsNullOrWhiteSpace(fallbackMessage) || string.Equals(fallbackMessage.Trim(), normalizedCode, StringComparison.OrdinalIgnoreCase)
                    ? $"تراکنش ناموفق بود. (کد {normalizedCode})"
                    : $"{fallbackMessage.Trim()} (کد {normalizedCode})"
            };

            return message;
        }

        /// <summary>
        /// Takes the text after '=', then the first two digits, or the single digit, or the first
        /// two letters in upper case. E.g. "RespCode=051" gives "05", "Result 7" gives "7", "ok"
        /// gives "OK".
        /// </summary>
        private static string? NormalizeParsianCode(string? value)
        {
            var normalized = NormalizeParsianValue(value);
            if (string.IsNullOrWhiteSpace(normalized))
                return null;

            var digits = new string(normalized.Where(char.IsDigit).ToArray());
            if (digits.Length >= 2)
                return digits.Substring(0, 2);
            if (digits.Length > 0)
                return digits;

            var letters = new string(normalized.Where(char.IsLetter).ToArray());
            if (letters.Length >= 2)
                return letters.Substring(0, 2).ToUpperInvariant();
            if (letters.Length > 0)
                return letters.ToUpperInvariant();

            return null;
        }

        /// <summary>
        /// Keeps only the text after the first '=' when one exists; e.g. "TraceNo = 123" gives
        /// "123", and "Key=" gives null.
        /// </summary>
        private static string? NormalizeParsianValue(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var trimmed = value.Trim();
            var separatorIndex = trimmed.IndexOf('=');
            if (separatorIndex >= 0)
            {
                trimmed = trimmed.Substring(separatorIndex + 1).Trim();
            }

            return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
        }

        /// <summary>
        /// Text already holding '*' is returned trimmed. Otherwise 16 or more digits become four
        /// groups and 4 to 15 digits become three groups, each ending with the last four digits;
        /// e.g. "1234-56" gives "****-****-3456" and "12" stays "12".
        /// </summary>
        private static string? MaskCardNumber(string? cardNumber)
        {
            if (string.IsNullOrWhiteSpace(cardNumber))
                return null;

            var trimmed = cardNumber.Trim();
            if (trimmed.IndexOf('*') >= 0)
                return trimmed;

            var digits = new string(trimmed.Where(char.IsDigit).ToArray());
            if (digits.Length >= 16)
            {
                var last4 = digits.Substring(digits.Length - 4);
                return $"****-****-****-{last4}";
            }

            if (digits.Length >= 4)
            {
                var last4 = digits.Substring(digits.Length - 4);
                return $"****-****-{last4}";
            }

            return trimmed;
        }

        /// <summary>
        /// With both parts, their digits are joined and read in three exact formats, then loosely
        /// from the original text, else the joined digits are returned. A lone date is normalized
        /// to yyyyMMdd when it parses, and a lone time is returned as digits.
        /// </summary>
        private static string? CombineMellatDateTime(string? date, string? time)
        {
            var trimmedDate = string.IsNullOrWhiteSpace(date) ? null : date.Trim();
            var trimmedTime = string.IsNullOrWhiteSpace(time) ? null : time.Trim();

            if (trimmedDate == null && trimmedTime == null)
                return null;

            if (trimmedDate != null && trimmedTime != null)
            {
                var normalizedDate = NormalizeDigits(trimmedDate);
                var normalizedTime = NormalizeDigits(trimmedTime);

                if (!string.IsNullOrEmpty(normalizedDate) && !string.IsNullOrEmpty(normalizedTime))
                {
                    var combined = normalizedDate + normalizedTime;
                    // An eight-digit date with a four-digit time matches yyyyMMddHHmm and comes
                    // back with seconds 00; the fff form has its milliseconds dropped in the
                    // output.
                    string[] formats = { "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHHmmssfff" };
                    foreach (var format in formats)
                    {
                        if (DateTime.TryParseExact(
                                combined,
                                format,
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.None,
                                out var parsed))
                        {
                            return parsed.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                        }
                    }

                    if (DateTime.TryParse($"{trimmedDate} {trimmedTime}", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedTime))
                    {
                        return parsedTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                    }

                    return combined;
                }
            }

            // Reached with only a date, or when both parts had no digits; in the second case the
            // date yields an empty string.
            if (trimmedDate != null)
            {
                var normalizedDate = NormalizeDigits(trimmedDate);
                if (DateTime.TryParseExact(
                        normalizedDate,
                        "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsedDate))
                {
                    return parsedDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                }

                return normalizedDate;
            }

            return NormalizeDigits(trimmedTime);
        }


        /// <summary>
        /// The time is cut to six digits or left-padded with zeros, e.g. "930" becomes "000930";
        /// the joined value is checked as yyyyMMddHHmmss and returned as is when it does not parse.
        /// </summary>
        private static string? CombineSadadDateTime(string? date, string? time)
        {

            var normalizedDate = NormalizeDigits(string.IsNullOrWhiteSpace(date) ? null : date.Trim());
            var normalizedTime = NormalizeDigits(string.IsNullOrWhiteSpace(time) ? null : time.Trim());

            if (string.IsNullOrEmpty(normalizedDate) && string.IsNullOrEmpty(normalizedTime))
                return null;

            if (!string.IsNullOrEmpty(normalizedTime))
            {
                normalizedTime = normalizedTime.Length > 6
                    ? normalizedTime.Substring(0, 6)
                    : normalizedTime.PadLeft(6, '0');
            }

            if (!string.IsNullOrEmpty(normalizedDate) && !string.IsNullOrEmpty(normalizedTime))
            {
                var combined = normalizedDate + normalizedTime;
                if (DateTime.TryParseExact(
                        combined,
                        "yyyyMMddHHmmss",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsed))
                {
                    return parsed.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                }

                return combined;
            }

            if (!string.IsNullOrEmpty(normalizedDate))
            {
                return normalizedDate;
            }


            return normalizedTime;
        }
        /// <summary>
        /// Returns an empty string rather than null for blank input; char.IsDigit also accepts
        /// digits from other scripts.
        /// </summary>
        private static string NormalizeDigits(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            return new string(input.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Message precedence: the device's ErrorMessage, then ReasonCode, then ReturnCode, then
        /// generic text.
        /// </summary>
        private static string? GetMellatErrorMessage(NewMellatResponse? response)
        {
            if (response == null)
                return "تراکنش ناموفق بود.";

            if (!string.IsNullOrWhiteSpace(response.ErrorMessage))
                return response.ErrorMessage.Trim();

            if (!string.IsNullOrWhiteSpace(response.ReasonCode))
                return $"تراکنش ناموفق بود. کد وضعیت: {response.ReasonCode.Trim()}.";

            if (response.ReturnCode.HasValue)
                return $"تراکنش ناموفق بود. کد خطا: {response.ReturnCode}.";

            return "تراکنش ناموفق بود.";
        }

        /// <summary>
        /// Accepts only integers from 1 to 65535 after trimming; port is 0 whenever false is
        /// returned.
        /// </summary>
        private static bool TryGetPort(string? portText, out int port, out string? error)
        {
            port = 0;
            error = null;

            if (string.IsNullOrWhiteSpace(portText))
            {
                error = "پورت کارتخوان مشخص نشده است.";
                return false;
            }

            if (!int.TryParse(portText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0 || parsed > 65535)
            {
                error = "پورت کارتخوان نامعتبر است.";
                return false;
            }

            port = parsed;
            return true;
        }

        /// <summary>
        /// A blank value keeps the 115200 default and succeeds; only a non-positive or non-numeric
        /// value fails.
        /// </summary>
        private static bool TryParseBaudRate(string? baudText, out int baudRate, out string? error)
        {
            baudRate = 115200;
            error = null;

            if (string.IsNullOrWhiteSpace(baudText))
            {
                return true;
            }

            if (!int.TryParse(baudText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
            {
                error = "تنظیمات پورت سریال نامعتبر است.";
                return false;
            }

            baudRate = parsed;
            return true;
        }

        /// <summary>
        /// LAN wins when a network address is set, with port 17000 used when NetworkPort is blank;
        /// otherwise serial on the COM port, with baud 115200 when BaudRate is blank. Init
        /// exceptions are logged and reported with separate network and serial messages.
        /// </summary>
        private static bool TryConfigureApTerminal(PCPos terminal, PosDeviceSettings device, out string? error)
        {
            if (terminal == null)
            {
                error = "کارتخوان در دسترس نیست.";
                return false;
            }

            var networkAddress = string.IsNullOrWhiteSpace(device.NetworkAddress) ? null : device.NetworkAddress.Trim();
            if (!string.IsNullOrWhiteSpace(networkAddress))
            {
                var port = 17000;
                var portText = device.NetworkPort?.Trim();
                if (!string.IsNullOrWhiteSpace(portText))
                {
                    if (!int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPort) || parsedPort <= 0 || parsedPort > 65535)
                    {
                        error = "پورت کارتخوان نامعتبر است.";
                        return false;
                    }

                    port = parsedPort;
                }

                try
                {
                    terminal.InitLAN(networkAddress, port);
                    _log.Info($"[POS][AP] Terminal configured over LAN | Address={networkAddress} | Port={port}");
                    error = null;
                    return true;
                }
                catch (Exception ex)
                {
                    _log.Error($"[POS][AP] Failed to initialize LAN connection | Address={networkAddress} | Port={port}", ex);
                    error = "امکان برقراری ارتباط شبکه با کارتخوان وجود ندارد.";
                    return false;
                }
            }

            var comPort = string.IsNullOrWhiteSpace(device.ComPort) ? null : device.ComPort.Trim();
            if (!string.IsNullOrWhiteSpace(comPort))
            {
                var baudRate = 115200;
                var baudText = device.BaudRate?.Trim();
                if (!string.IsNullOrWhiteSpace(baudText))
                {
                    if (!int.TryParse(baudText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedBaud) || parsedBaud <= 0)
                    {
                        error = "نرخ انتقال داده کارتخوان نامعتبر است.";
                        return false;
                    }

                    baudRate = parsedBaud;
                }

                try
                {
                    terminal.InitSerial(comPort, baudRate);
                    _log.Info($"[POS][AP] Terminal configured over serial | Port={comPort} | Baud={baudRate}");
                    error = null;
                    return true;
                }
                catch (Exception ex)
                {
                    _log.Error($"[POS][AP] Failed to initialize serial connection | Port={comPort} | Baud={baudRate}", ex);
                    error = "امکان برقراری ارتباط سریال با کارتخوان وجود ندارد.";
                    return false;
                }
            }

            error = "آدرس شبکه یا پورت سریال برای کارتخوان تعیین نشده است.";
            return false;
        }

        /// <summary>
        /// The out terminal is created before any check, so it is non-null even on failure. A
        /// network address, a valid port and a terminal number are all required.
        /// </summary>
        private static bool TryConfigureParsianTerminal(PosDeviceSettings device, out ParsianPcPos terminal, out string? error)
        {
            terminal = new ParsianPcPos();
            error = null;

            if (device == null)
            {
                error = "تنظیمات کارتخوان در دسترس نیست.";
                return false;
            }

            var networkAddress = string.IsNullOrWhiteSpace(device.NetworkAddress) ? null : device.NetworkAddress.Trim();
            if (string.IsNullOrWhiteSpace(networkAddress))
            {
                error = "آدرس شبکه کارتخوان مشخص نشده است.";
                return false;
            }

            if (!TryGetPort(device.NetworkPort, out var port, out var portError))
            {
                error = portError;
                return false;
            }

            var terminalNumber = GetDeviceTerminal(device);
            if (string.IsNullOrWhiteSpace(terminalNumber))
            {
                error = "شماره ترمینال کارتخوان مشخص نشده است.";
                return false;
            }

            // The sign code, currency and processing code are fixed values, not read from
            // settings.
            terminal.ConnectionType = ParsianPcPos.cnType.LAN;
            terminal.Ip = networkAddress;
            terminal.Port = port;
            terminal.TerminalID = terminalNumber.Trim();
            terminal.SignCode = "8060";
            terminal.Currency = "364";
            terminal.PrCode = "000000";

            return true;
        }

        /// <summary>
        /// Exceptions from Stop are logged as warnings, so callers can stop the terminal more than
        /// once.
        /// </summary>
        private static void TryStopApTerminal(PCPos terminal)
        {
            if (terminal == null)
                return;

            try
            {
                terminal.Stop();
            }
            catch (Exception ex)
            {
                _log.Warn("[POS][AP] Error while stopping terminal.", ex);
            }
        }

        /// <summary>
        /// Keeps only the decimal digits of the Id's hex form, e.g. "3f9a0b7c" gives "3907". It
        /// returns the first 12 when there are at least 12, all of them when there are 6 to 11, and
        /// 12 random digits otherwise.
        /// </summary>
        private static string BuildApInvoiceNumber(Guid id)
        {
            var normalized = NormalizeDigits(id.ToString("N"));
            if (!string.IsNullOrEmpty(normalized))
            {
                if (normalized.Length >= 12)
                    return normalized.Substring(0, 12);
                if (normalized.Length >= 6)
                    return normalized;
            }

            return GenerateNumericCode(12);
        }

        /// <summary>
        /// Checks its inputs and throws on nulls or a blank amount. It then tries the reflective
        /// ten-argument overload with the terminal Id. If that overload is missing or throws, it
        /// logs a warning and calls the direct PcStarterPurchase. Exceptions from the direct call
        /// reach the caller's catch.
        /// </summary>
        private static void SendPurchaseCommand(PcPosFactory factory, PosPaymentRequest request, PosDeviceSettings device, string amountString, long totalAmount)
        {
            if (factory == null)
            {
                _log.Error("[POS][NewSaman] PcPosFactory instance is null while preparing purchase command.");
                throw new ArgumentNullException(nameof(factory));
            }

            if (request == null)
            {
                _log.Error("[POS][NewSaman] Payment request is null while preparing purchase command.");
                throw new ArgumentNullException(nameof(request));
            }

            if (device == null)
            {
                _log.Error($"[POS][NewSaman] Device settings are null while preparing purchase command | Id={request.Id}");
                throw new ArgumentNullException(nameof(device));
            }

            if (string.IsNullOrWhiteSpace(amountString))
            {
                _log.Error($"[POS][NewSaman] Amount string is empty while preparing purchase command | Id={request.Id}");
                throw new ArgumentException("Amount string cannot be null or whitespace.", nameof(amountString));
            }

            string terminalId = GetDeviceTerminal(device);
            string purchaseId = string.Empty;

            _log.Debug($"[POS][NewSaman] Preparing purchase command parameters | Id={request.Id} | AmountString={amountString} | TotalAmount={totalAmount} | TerminalId={terminalId ?? "<null>"} | PurchaseId={purchaseId}");

            SamanPosResult posIntegration;

            // The return value of either call is only logged; the outcome of the purchase arrives
            // through the PosResultReceived event.
            if (_extendedPurchaseMethod != null)
            {
                object?[] args =
                {
                    amountString,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.IsNullOrWhiteSpace(terminalId) ? string.Empty : terminalId,
                    purchaseId,
                    string.Empty,
                    -1,
                    string.Empty,
                    -1L
                };

                try
                {
                    _log.Debug($"[POS][NewSaman] Invoking extended PcStarterPurchase overload | Id={request.Id} | TerminalId={terminalId ?? "<null>"} | PurchaseId={purchaseId}");
                    // Invoke wraps errors from the target in TargetInvocationException, which is
                    // unwrapped below for the log.
                    var extendedResult = _extendedPurchaseMethod.Invoke(factory, args);
                    _log.Debug($"[POS][NewSaman] Extended PcStarterPurchase invocation completed | Id={request.Id} | Response={SafeSerialize(extendedResult) ?? "<null>"}");
                    return;
                }
                catch (TargetInvocationException tie)
                {
                    var inner = tie.InnerException ?? tie;
                    _log.Warn($"[POS][NewSaman] Extended PcStarterPurchase overload threw an exception | Id={request.Id} | Message={inner.Message}", inner);
                }
                catch (Exception ex)
                {
                    _log.Warn($"[POS][NewSaman] Extended PcStarterPurchase overload failed | Id={request.Id}", ex);
                }
            }
            else
            {
                _log.Debug($"[POS][NewSaman] Extended PcStarterPurchase overload not available, using legacy overload | Id={request.Id}");
            }

            _log.Debug($"[POS][NewSaman] Invoking legacy PcStarterPurchase overload | Id={request.Id}");
            // The direct call passes null where the reflective call passes empty strings and the
            // terminal Id.
            posIntegration = factory.PcStarterPurchase(
                amountString,
                string.Empty,
                string.Empty,
                string.Empty,
                null,
                null,
                null,
                -1,
                null,
                -1L);
            _log.Debug($"[POS][NewSaman] Legacy PcStarterPurchase invocation completed | Id={request.Id} | Response={SafeSerialize(posIntegration) ?? "<null>"}");
        }


        /// <summary>
        /// No-op when the cancel method was not found; invocation errors are logged, with
        /// TargetInvocationException unwrapped.
        /// </summary>
        private static void TrySendCancel(PcPosFactory factory)
        {
            if (_cancelPurchaseMethod == null)
                return;

            try
            {
                _cancelPurchaseMethod.Invoke(factory, Array.Empty<object>());
            }
            catch (TargetInvocationException ex)
            {
                _log.Warn("POS cancel invocation failed.", ex.InnerException ?? ex);
            }
            catch (Exception ex)
            {
                _log.Warn("POS cancel invocation failed.", ex);
            }
        }

        /// <summary>
        /// Sends the terminal's cancel command, logging and swallowing any exception so callers in
        /// event handlers and cancellation callbacks do not throw.
        /// </summary>
        private static void TrySendParsianCancel(ParsianPcPos terminal)
        {
            if (terminal == null)
                return;

            try
            {
                terminal.send_transaction_Trx_Cancel();
            }
            catch (Exception ex)
            {
                _log.Warn("[POS][Parsian] Error while sending cancel command.", ex);
            }
        }

        /// <summary>
        /// Aborts the current operation, logging and swallowing any error; it is also called after
        /// a normal result in ProcessSadadAsync.
        /// </summary>
        private static void TryAbortSadad(PcPosBusiness terminal)
        {
            if (terminal == null)
                return;

            try
            {
                terminal.AbortPcPosOperation();
            }
            catch (Exception ex)
            {
                _log.Warn("[POS][Sadad] AbortPcPosOperation failed.", ex);
            }
        }

        /// <summary>
        /// Disposes with errors logged and swallowed, so cleanup paths can continue.
        /// </summary>
        private static void TryDisposeSadad(PcPosBusiness terminal)
        {
            if (terminal == null)
                return;

            try
            {
                terminal.Dispose();
            }
            catch (Exception ex)
            {
                _log.Warn("[POS][Sadad] Dispose failed.", ex);
            }
        }

        /// <summary>
        /// Expects a non-blank NetworkAddress, which ConfigureFactory checks. E.g. port "8888" uses
        /// the int overload, port "abc" uses the string overload with "abc", and a blank port or
        /// failures of both go to SetLan(address).
        /// </summary>
        private static void SetLan(PcPosFactory factory, PosDeviceSettings device)
        {
            var address = device.NetworkAddress.Trim();
            var portText = device.NetworkPort?.Trim();

            if (!string.IsNullOrWhiteSpace(portText))
            {
                if (_setLanWithIntPortMethod != null &&
                    int.TryParse(portText, out var portInt) &&
                    portInt > 0)
                {
                    try
                    {
                        _setLanWithIntPortMethod.Invoke(factory, new object[] { address, portInt });
                        return;
                    }
                    catch (TargetInvocationException ex)
                    {
                        _log.Warn("SetLan(address, int) invocation failed, trying other overloads.", ex.InnerException ?? ex);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("SetLan(address, int) invocation failed, trying other overloads.", ex);
                    }
                }

                if (_setLanWithStringPortMethod != null)
                {
                    try
                    {
                        _setLanWithStringPortMethod.Invoke(factory, new object[] { address, portText });
                        return;
                    }
                    catch (TargetInvocationException ex)
                    {
                        _log.Warn("SetLan(address, string) invocation failed, falling back to single-parameter overload.", ex.InnerException ?? ex);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("SetLan(address, string) invocation failed, falling back to single-parameter overload.", ex);
                    }
                }
            }

            factory.SetLan(address);
        }

        /// <summary>
        /// Which of the NewSaman completion sources finished first; ProcessNewSamanAsync maps each
        /// value to a result builder.
        /// </summary>
        private enum PosPaymentCompletion
        {
            DeviceCompleted,
            ManualConfirmed,
            Cancelled
        }

        /// <summary>
        /// Immutable payload for the AP completion source; Result is set only for device
        /// completions and Message for cancel and error.
        /// </summary>
        private sealed class ApTransactionCompletion
        {
            public ApTransactionCompletion(
                ApCompletionType type,
                TransactionResult result,
                string message)
            {
                Type = type;
                Result = result;
                Message = message;
            }

            public ApCompletionType Type { get; }

            public TransactionResult Result { get; }

            public string Message { get; }
        }

        /// <summary>
        /// AP outcomes; Error comes only from ApTransactionHandler.OnFinish.
        /// </summary>
        private enum ApCompletionType
        {
            DeviceCompleted,
            ManualConfirmed,
            Cancelled,
            Error
        }

        /// <summary>
        /// Callback object given to PCPos.DoASyncPayment; both callbacks complete the same source,
        /// and whichever runs first decides the outcome.
        /// </summary>
        private sealed class ApTransactionHandler : ITransactionDoneHandler
        {
            private readonly TaskCompletionSource<ApTransactionCompletion> _completionSource;

            public ApTransactionHandler(TaskCompletionSource<ApTransactionCompletion> completionSource)
            {
                _completionSource = completionSource ?? throw new ArgumentNullException(nameof(completionSource));
            }

            /// <summary>
            /// A null transaction is ignored, leaving the wait open for OnFinish, a dialog action
            /// or cancellation.
            /// </summary>
            public void OnTransactionDone(TransactionResult result)
            {
                if (result == null)
                    return;

                _completionSource.TrySetResult(new ApTransactionCompletion(
                    ApCompletionType.DeviceCompleted,
                    result,
                    null));
            }

            /// <summary>
            /// Reports Error only while the wait is still open; after OnTransactionDone has
            /// completed it, this returns without effect.
            /// </summary>
            public void OnFinish(string message)
            {
                if (_completionSource.Task.IsCompleted)
                    return;

                var normalizedMessage = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
                _completionSource.TrySetResult(new ApTransactionCompletion(
                    ApCompletionType.Error,
                    null,
                    normalizedMessage));
            }
        }

        /// <summary>
        /// Sadad outcomes, mapped in ProcessSadadAsync's final switch.
        /// </summary>
        private enum SadadCompletionType
        {
            DeviceCompleted,
            ManualConfirmed,
            Cancelled,
            Error
        }

        /// <summary>
        /// The private constructor plus named factories ensure each kind sets only its own fields:
        /// Result for device, trace and amount for manual, Message for cancel and error.
        /// </summary>
        private sealed class SadadTransactionCompletion
        {
            private SadadTransactionCompletion(
                SadadCompletionType type,
                SadadPosResult result,
                string manualTrace,
                decimal? manualEffectiveAmount,
                string message)
            {
                Type = type;
                Result = result;
                ManualTrace = manualTrace;
                ManualEffectiveAmount = manualEffectiveAmount;
                Message = message;
            }

            public SadadCompletionType Type { get; }

            public SadadPosResult Result { get; }

            public string ManualTrace { get; }

            public decimal? ManualEffectiveAmount { get; }

            public string Message { get; }

            public static SadadTransactionCompletion FromDevice(SadadPosResult result)
                => new SadadTransactionCompletion(SadadCompletionType.DeviceCompleted, result, null, null, null);

            public static SadadTransactionCompletion Manual(string? trace, decimal? effectiveAmount)
                => new SadadTransactionCompletion(SadadCompletionType.ManualConfirmed, null, trace, effectiveAmount, null);

            public static SadadTransactionCompletion Cancelled(string? message)
                => new SadadTransactionCompletion(SadadCompletionType.Cancelled, null, null, null, message);

            public static SadadTransactionCompletion Error(string message)
                => new SadadTransactionCompletion(SadadCompletionType.Error, null, null, null, message);
        }

        /// <summary>
        /// Parsian outcomes, mapped in ProcessParsianAsync's final switch.
        /// </summary>
        private enum ParsianCompletionType
        {
            DeviceCompleted,
            ManualConfirmed,
            Cancelled,
            Error
        }

        /// <summary>
        /// Unlike the Sadad payload, Result holds an already built PosTransactionResult, produced
        /// inside the response handler and returned as is for device and error completions.
        /// </summary>
        private sealed class ParsianTransactionCompletion
        {
            private ParsianTransactionCompletion(
                ParsianCompletionType type,
                PosTransactionResult result,
                string manualTrace,
                decimal? manualEffectiveAmount,
                string message)
            {
                Type = type;
                Result = result;
                ManualTrace = manualTrace;
                ManualEffectiveAmount = manualEffectiveAmount;
                Message = message;
            }

            public ParsianCompletionType Type { get; }

            public PosTransactionResult Result { get; }

            public string ManualTrace { get; }

            public decimal? ManualEffectiveAmount { get; }

            public string Message { get; }

            public static ParsianTransactionCompletion FromDevice(PosTransactionResult result)
                => new ParsianTransactionCompletion(ParsianCompletionType.DeviceCompleted, result, null, null, null);

            public static ParsianTransactionCompletion Manual(string? trace, decimal? effectiveAmount)
                => new ParsianTransactionCompletion(ParsianCompletionType.ManualConfirmed, null, trace, effectiveAmount, null);

            public static ParsianTransactionCompletion Cancelled(string? message)
                => new ParsianTransactionCompletion(ParsianCompletionType.Cancelled, null, null, null, message);

            public static ParsianTransactionCompletion Error(PosTransactionResult result, string message)
                => new ParsianTransactionCompletion(ParsianCompletionType.Error, result, null, null, message);
        }

    }
}
