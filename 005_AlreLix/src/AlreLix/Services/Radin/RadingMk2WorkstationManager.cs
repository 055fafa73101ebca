/*
 * Tracks one running MKII workstation per scale id, stored with the receipt-observer subscription
 * attached when it starts. Scale records come from the injected accessor; they supply fallback
 * address and port and the entity given to the persistence service. StartAsync registers a
 * workstation and StopAsync removes and disposes it. StopAllAsync, which DisposeAsync calls, stops
 * every registration and then shuts down the shared MKII network.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using MKII.Model;
using MKII.Net;
using AlreLix.Models;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services.Radin;

internal sealed class RadingMk2WorkstationManager : IAsyncDisposable
{
    private static readonly ILog _log = LogManager.GetLogger(typeof(RadingMk2WorkstationManager));

    /// <summary>
    /// Loads the stored scale record by id. A null result makes StartAsync and SendPluAllAsync
    /// throw InvalidOperationException.
    /// </summary>
    private readonly Func<int, Task<ScaleEntity>> _scaleAccessor;
    private readonly IScaleReceiptPersistenceService _receiptPersistence;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// A key is present only while its workstation is registered, and IsActive and ActiveCount read
    /// that state.
    /// </summary>
    private readonly ConcurrentDictionary<int, Mk2Registration> _workstations = new();

    public RadingMk2WorkstationManager(
        Func<int, Task<ScaleEntity>> scaleAccessor,
        IScaleReceiptPersistenceService receiptPersistence)
    {
        _scaleAccessor = scaleAccessor;
        _receiptPersistence = receiptPersistence;
    }

    public bool IsActive(int scaleId) => _workstations.ContainsKey(scaleId);
    public int ActiveCount => _workstations.Count;

    public async Task<(CommandResult Result, string Message)> StartAsync(
        int scaleId, string workstationIp, int? port, int? remoteScaleId, string keyClassCode, 
        bool isDirectConnection, CancellationToken cancellationToken)
    {
        // The lookup sits outside the try, so a missing scale throws to the caller instead of
        // returning an Error tuple.
        var scale = await _scaleAccessor(scaleId)
            ?? throw new InvalidOperationException($"Scale {scaleId} not found.");

        try
        {
            // Caller values take precedence; otherwise the stored record is used. A non-positive
            // stored port falls back to 3000, so Port 0 gives 3000 and Port 8080 gives 8080.
            workstationIp ??= scale.IpAddress;
            port ??= scale.Port > 0 ? scale.Port : 3000;

            var workstation = await Mk2Helper.StartMk2ScaleAsync(new ScaleSettings
            {
                ScaleNumber = scaleId,
                IpAddress = workstationIp,
                Description = scale.Name,
                IsActive = true
            });

            if (workstation == null)
            {
                return (CommandResult.Error, $"Could not start scale {scaleId}");
            }

            // The observer is attached before registration, and both are stored together so
            // StopAsync can release them as a pair.
            var observerSubscription = _receiptPersistence.AttachMk2Observer(scale, workstation);
            _workstations[scaleId] = new Mk2Registration(workstation, observerSubscription);
            
            _log.Info($"Started MK2 scale {scaleId} at {workstationIp}:{port}");
            return (CommandResult.OK, null);
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to start MK2 scale {scaleId}: {ex.Message}", ex);
            return (CommandResult.Error, ex.Message);
        }
    }

    public async Task StopAsync(int scaleId, CancellationToken cancellationToken)
    {
        // TryRemove lets only one caller take the registration, so a repeated or concurrent stop
        // of the same id does nothing.
        if (_workstations.TryRemove(scaleId, out var registration))
        {
            try
            {
                registration.Dispose();
                _log.Info($"Stopped MK2 scale {scaleId}");
            }
            catch (Exception ex)
            {
                _log.Warn($"Error disposing MK2 scale {scaleId}: {ex.Message}");
            }
        }
        await Task.CompletedTask;
    }

    public async Task StopAllAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Keys are copied first so the loop runs over a fixed set while StopAsync removes
            // entries. The shared network is stopped only after each registration has been
            // processed.
            var scaleIds = _workstations.Keys.ToList();
            foreach (var scaleId in scaleIds)
            {
                await StopAsync(scaleId, cancellationToken);
            }
            
            Mk2Helper.StopMk2();
            _log.Info("All MK2 workstations stopped.");
        }
        catch (Exception ex)
        {
            _log.Error("Failed to stop all MK2 workstations", ex);
        }
    }

    public async Task RestartAsync(int scaleId, CancellationToken cancellationToken)
    {
        await StopAsync(scaleId, cancellationToken);
        // Passing nulls makes StartAsync read IP and port from the stored scale record again.
        await StartAsync(scaleId, null, null, null, null, false, cancellationToken);
    }

    public async Task<(CommandResult Result, string Message)> SendPluAllAsync(
        int scaleId, IList<Plu> plus, CancellationToken cancellationToken, bool fastMode = false)
    {
        if (!_workstations.ContainsKey(scaleId))
        {
            return (CommandResult.Error, $"Scale {scaleId} not connected.");
        }

        var scale = await _scaleAccessor(scaleId) 
            ?? throw new InvalidOperationException($"Scale {scaleId} not found.");

        // The send itself depends on Mk2Helper finding the workstation in the MKII server list
        // under scale.ScaleId.
        var result = await Mk2Helper.SendPluAllAsync(new ScaleSettings
        {
            ScaleNumber = scale.ScaleId,
            IpAddress = scale.IpAddress,
            Description = scale.Name
        }, plus, fastMode);

        // A null message means success; any other result is reported by its enum name.
        return (result, result == CommandResult.OK ? null : result.ToString());
    }

    public async Task<PingResult> SendPingAsync(int scaleId, CancellationToken cancellationToken)
    {
        // An unregistered scale throws here instead of returning an Error result.
        if (!_workstations.TryGetValue(scaleId, out var registration))
        {
            throw new InvalidOperationException($"Scale {scaleId} not connected.");
        }

        return await registration.Workstation.PingAsync();
    }

    public async ValueTask DisposeAsync() => await StopAllAsync(CancellationToken.None);

    private sealed class Mk2Registration : IDisposable
    {
        public Workstation Workstation { get; }
        private IDisposable Subscription { get; }

        public Mk2Registration(Workstation workstation, IDisposable subscription)
        {
            Workstation = workstation;
            Subscription = subscription;
        }

        public void Dispose()
        {
            // The subscription is released before the workstation. Each is guarded separately, so
            // a failure in one still lets the other be disposed.
            try { Subscription.Dispose(); } catch { }
            try { Workstation.Dispose(); } catch { }
        }
    }
}
