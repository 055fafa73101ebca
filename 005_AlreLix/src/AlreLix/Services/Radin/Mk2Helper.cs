/*
 * Wraps the process-wide MKII NetworkManager for scale setup, shutdown and bulk PLU upload.
 * StartMk2ScaleAsync starts the shared server on first use and registers a workstation.
 * SendPluAllAsync later finds that workstation by scale number in the server's list, so it only
 * works after a successful start. StopMk2 shuts the shared server down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using MKII.Model;
using MKII.Net;
using AlreLix.Models;

namespace AlreLix.Services.Radin;

internal static class Mk2Helper
{
    private static readonly ILog _log = LogManager.GetLogger(typeof(Mk2Helper));

    /// <summary>
    /// Returns null instead of throwing when settings are missing, when the workstation is not
    /// created, or on any exception, so callers must check for null.
    /// </summary>
    public static async Task<Workstation> StartMk2ScaleAsync(ScaleSettings settings)
    {
        try
        {
            if (settings == null)
            {
                _log.Warn("Scale settings not provided.");
                return null;
            }

            // The server is started only when it is not already running, so each later scale
            // reuses the same server.
            if (!NetworkManager.IsServerRunning)
            {
                NetworkManager.Init(3000);
                _log.Info("MKII network server started.");
            }
            Workstation workstation = null;
            // AddWorkstation reports its result through the ref argument; if it is still null
            // afterwards, the workstation was not created.
            NetworkManager.AddWorkstation(settings.IpAddress, settings.ScaleNumber, ref workstation);
            if (workstation == null)
            {
                _log.Error($"Failed to create workstation for scale {settings.ScaleNumber}");
                return null;
            }

            _log.Info($"MKII workstation for scale {settings.ScaleNumber} connected at {settings.IpAddress}");
            return workstation;
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to start MKII scale {settings?.ScaleNumber}: {ex.Message}", ex);
            return null;
        }
    }

    public static void StopMk2()
    {
        try
        {
            if (NetworkManager.IsServerRunning)
            {
                NetworkManager.Stop();
                _log.Info("MKII network stopped.");
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"Error stopping MKII network: {ex.Message}");
        }
    }

    public static async Task<CommandResult> SendPluAllAsync(ScaleSettings settings, IList<Plu> plus, bool fastMode = false)
    {
        // An empty list throws the same ArgumentNullException as a null one.
        if (plus == null || plus.Count == 0)
        {
            throw new ArgumentNullException(nameof(plus));
        }

        // Looks for a server-list entry whose WorkstationNo matches ScaleNumber. If none is found,
        // Error is returned and nothing is sent.
        var workstation = NetworkManager.GetScaleList()
            .FirstOrDefault(x => x.WorkstationNo == settings.ScaleNumber);

        if (workstation == null)
        {
            _log.Warn($"Scale {settings.ScaleNumber} not connected, skipping PLU send.");
            return CommandResult.Error;
        }

        _log.Info($"Sending {plus.Count} PLUs to MKII scale {settings.ScaleNumber} ({settings.IpAddress})...");

        // fastMode selects the fast upload path. Both paths get a copied list, no PLU groups, and
        // a callback that logs each progress percentage.
        var result = fastMode
            ? await workstation.SendPluFastAsync(plus.ToList(), (List<PluGroup>)null, progress => _log.Info($"Fast PLU progress: {progress}%"))
            : await workstation.SendPluAllAsync(plus.ToList(), (List<PluGroup>)null, progress => _log.Info($"PLU progress: {progress}%"));

        _log.Info($"PLU send finished with result: {result}");
        return result;
    }
}
