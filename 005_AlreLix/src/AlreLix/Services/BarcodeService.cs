/*
 * Connects POS for .NET barcode scanners and forwards each scan to a WebSocket client. Start
 * builds a PosExplorer, then for each configured scanner picks a matching device, applies
 * configured properties by reflection, and opens, claims and enables it before keeping it in a
 * list. Scans arrive through OnDataEvent, which decodes the data as UTF-8, sends a "barcode"
 * message through the WebSocket server with the token stored by Start, and re-enables data events.
 * Stop detaches the handler, releases and closes each kept scanner and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.PointOfService;
using log4net;
using AlreLix.Models;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public class BarcodeService : IBarcodeService
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(BarcodeService));
        private readonly IWebSocketServer _wsServer;
        /// <summary>
        /// Holds only scanners whose whole setup succeeded, so these are the ones Stop releases and
        /// closes.
        /// </summary>
        private readonly List<Scanner> _scanners = new List<Scanner>();
        /// <summary>
        /// Stays at its default until Start runs; every WebSocket send from OnDataEvent uses it.
        /// </summary>
        private CancellationToken _token;

        public BarcodeService(IWebSocketServer wsServer)
        {
            _wsServer = wsServer;
        }

        public void Start(AgentSettings settings, CancellationToken token)
        {
            // Stored before any scanner is enabled, so the first scan event already sees the
            // caller's token.
            _token = token;

            try
            {
                var posExplorer = CreatePosExplorer();
                // Null means both construction attempts failed, so no scanner can be found or
                // opened.
                if (posExplorer == null)
                {
                    _log.Fatal("Unable to initialize POS Explorer. Barcode scanners will not be available.");
                    return;
                }

                // A null scanner list in the settings is treated as empty, so Start returns with
                // nothing opened.
                foreach (var scannerSetting in settings.BarcodeScanners ?? Enumerable.Empty<BarcodeDeviceSettings>())
                {
                    // Each scanner has its own try, so one bad device or setting doesn't stop the
                    // rest from starting.
                    try
                    {
                        _log.Info($"Looking for POS scanner matching logical name contains '{scannerSetting.LogicalName}'...");
                        // Matching is a substring test on ServiceObjectName, and the first match
                        // wins; for example a logical name "Scan" matches "MyScanner1". Devices
                        // with a null ServiceObjectName never match.
                        var device = posExplorer.GetDevices("Scanner")
                            .Cast<DeviceInfo>()
                            .FirstOrDefault(d => d.ServiceObjectName?.Contains(scannerSetting.LogicalName) == true);

                        if (device == null)
                        {
                            _log.Warn($"No scanner found for '{scannerSetting.LogicalName}'.");
                            continue;
                        }

                        var scanner = (Scanner)posExplorer.CreateInstance(device);

                        // Apply settings defined in configuration's Properties dictionary
                        foreach (var kvp in scannerSetting.Properties)
                        {
                            try
                            {
                                // The key must be the exact, case-sensitive name of a public
                                // property on the scanner.
                                var prop = scanner.GetType().GetProperty(kvp.Key);
                                if (prop != null && prop.CanWrite)
                                {
                                    object val = kvp.Value;
                                    // If conversion fails the raw value is kept, and a type
                                    // mismatch then makes SetValue throw into the catch below; a
                                    // value "true" for a bool property converts cleanly.
                                    try { val = Convert.ChangeType(kvp.Value, prop.PropertyType); } catch { }
                                    prop.SetValue(scanner, val);
                                    _log.Info($"Set property {kvp.Key} = {kvp.Value}");
                                }
                                else
                                {
                                    _log.Warn($"Property {kvp.Key} not found or not writable on Scanner.");
                                }
                            }
                            catch (Exception e)
                            {
                                _log.Error($"Error setting property {kvp.Key}", e);
                            }
                        }

                        // Subscribing before Open and enabling means no early DataEvent is missed.
                        scanner.DataEvent += OnDataEvent;

                        scanner.Open();
                        // Claim waits up to 1000 ms; if it throws, the per-scanner catch logs it
                        // and the scanner is not added to the list.
                        scanner.Claim(1000);
                        scanner.DeviceEnabled = true;
                        // Under the UPOS model a DataEvent is delivered only while
                        // DataEventEnabled is true, and it is cleared after each event, which is
                        // why the handler sets it again.
                        scanner.DataEventEnabled = true;

                        _scanners.Add(scanner);
                        _log.Info($"Scanner '{device.ServiceObjectName}' started and listening.");
                    }
                    catch (Exception e)
                    {
                        _log.Error("Failed to initialize a scanner.", e);
                    }
                }
            }
            catch (Exception e)
            {
                _log.Fatal("BarcodeService.Start encountered a fatal error.", e);
            }
        }

        public void Stop()
        {
            foreach (var scanner in _scanners)
            {
                try
                {
                    scanner.DataEvent -= OnDataEvent;
                    // Release and Close are guarded so a scanner that was never claimed or is
                    // already closed is skipped rather than raising.
                    if (scanner.Claimed) scanner.Release();
                    if (scanner.State != ControlState.Closed) scanner.Close();
                    _log.Info("Scanner stopped and closed.");
                }
                catch (Exception e)
                {
                    _log.Error("Error while stopping scanner.", e);
                }
            }

            // The list is emptied even when some scanners failed to stop.
            _scanners.Clear();
        }

        /// <summary>
        /// Being async void, nothing can await or observe its exceptions, so the whole body is
        /// wrapped in a catch that logs.
        /// </summary>
        private async void OnDataEvent(object sender, DataEventArgs e)
        {
            try
            {
                if (!(sender is Scanner scanner))
                {
                    return;
                }
                byte[] data = scanner.ScanData;
                // A null ScanData becomes an empty string and is handled as an empty scan.
                string barcode = data != null ? Encoding.UTF8.GetString(data) : string.Empty;

                if (string.IsNullOrWhiteSpace(barcode))
                {
                    _log.Warn("Received empty barcode.");
                    // Re-enabled even for an empty scan so the scanner keeps delivering data.
                    scanner.DataEventEnabled = true;
                    return;
                }

                var message = new
                {
                    type = "barcode",
                    value = barcode
                };

                // The re-enable at the end runs only after this send completes.
                await _wsServer.SendToClientAsync(message, _token);

                _log.Info($"Barcode sent: {barcode}");

                // re-enable data event for next scan
                scanner.DataEventEnabled = true;
            }
            catch (Exception ex)
            {
                _log.Error("Error in OnDataEvent.", ex);
            }
        }

        /// <summary>
        /// Creates a PosExplorer instance while guarding against the known POS4NET telemetry bug.
        /// </summary>
        private PosExplorer CreatePosExplorer()
        {
            try
            {
                // First attempt lets POS4NET initialize normally.
                return new PosExplorer();
            }
            catch (NullReferenceException ex)
            {
                // Only a NullReferenceException leads to disabling telemetry and a single retry;
                // any other exception is logged as fatal.
                _log.Warn("POS telemetry initialization failed. Retrying with telemetry disabled.", ex);
                DisablePosTelemetry();

                try
                {
                    return new PosExplorer();
                }
                catch (Exception retryEx)
                {
                    _log.Fatal("Retrying POS explorer initialization failed.", retryEx);
                }
            }
            catch (Exception ex)
            {
                _log.Fatal("Unexpected error while creating POS explorer.", ex);
            }

            // Returning null signals Start to give up on all scanners.
            return null;
        }

        /// <summary>
        /// Disables POS4NET telemetry through the undocumented API if it is available.
        /// </summary>
        private void DisablePosTelemetry()
        {
            try
            {
                // The variable is written only when it isn't already "1".
                if (!string.Equals(Environment.GetEnvironmentVariable("POS4NET_DISABLE_TELEMETRY"), "1",
                        StringComparison.Ordinal))
                {
                    Environment.SetEnvironmentVariable("POS4NET_DISABLE_TELEMETRY", "1");
                }

                // If the type can't be resolved by name, only the environment variable is applied.
                var telemetryType = Type.GetType("Microsoft.PointOfService.Pos4NetTelemetry, Microsoft.PointOfService");
                if (telemetryType == null)
                {
                    return;
                }

                var disableMethod = telemetryType.GetMethod("DisableTelemetry",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                disableMethod?.Invoke(null, null);
            }
            catch (Exception ex)
            {
                _log.Warn("Failed to disable POS telemetry via reflection.", ex);
            }
        }
    }
}
