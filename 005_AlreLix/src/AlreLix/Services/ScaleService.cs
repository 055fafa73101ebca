/*
 * Manages network scales loaded from the database, keeping an in-memory status per scale number
 * and connecting each scale through one of three device managers chosen by its model. Start
 * reloads the scale rows under a lock and stops whatever was running. It then builds a state per
 * scale and launches background initialization for active scales when receiving is enabled; that
 * task later marks the state Running or Stopped. StartScale, StopScale, RestartScale and Invoke
 * act on one scale by number through the same lock-protected dictionary, and GetScales returns a
 * snapshot of it. Dispose releases the legacy observer registration and the Dalbebex manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Core;
using Microsoft.EntityFrameworkCore;
using AlreLix.Ef;
using AlreLix.Models;
using AlreLix.Models.Scales;
using AlreLix.Services.Dalbebex;
using AlreLix.Services.Interfaces;
using AlreLix.Services.Radin;

namespace AlreLix.Services
{
    public class ScaleService : IScaleService, IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ScaleService));
        /// <summary>
        /// Created here with the same accessor and receipt persistence; InitializeScaleAsync uses
        /// it for RadinMk2 scales.
        /// </summary>
        private readonly RadingMk2WorkstationManager _mk2Manager;
        private readonly RadingLegacyWorkstationManager _legacyManager;
        private readonly IDalbebexReceivingManager _dalbebexReceivingManager;
        /// <summary>
        /// Handle returned by RegisterObserver on the legacy manager; disposing it in Dispose is
        /// the only cleanup of the observer callback.
        /// </summary>
        private readonly IDisposable _legacyObserverRegistration;
        /// <summary>
        /// Async lookup of a scale row by number, used by InitializeScaleAsync for DalbebexM525
        /// scales and also handed to the Mk2 manager.
        /// </summary>
        private readonly Func<int, Task<ScaleEntity>> _scaleAccessor;
        private readonly Func<AgentDbContext> _dbContextFactory;
        /// <summary>
        /// Linked to the token given to Start, so cancelling either that token or this source
        /// cancels the initializations launched by Start. It is null until Start finds at least one
        /// scale, and null again after StopInternal.
        /// </summary>
        private CancellationTokenSource _linkedTokenSource;
        /// <summary>
        /// Copy of AgentSettings.ReceiveScaleData from the last Start. StopInternal resets it to
        /// false, and StartScale and Invoke refuse to act while it is false.
        /// </summary>
        private bool _isReceiveEnabled;
        /// <summary>
        /// Guards _states, the state objects inside it, _linkedTokenSource and _isReceiveEnabled.
        /// Background initialization takes it again only to write the final status.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Keyed by the sanitized scale number, so two rows that sanitize to the same number share
        /// one entry, and the later one in ScaleId order replaces the earlier.
        /// </summary>
        private readonly Dictionary<int, ScaleState> _states = new Dictionary<int, ScaleState>();

        public ScaleService(Func<int, Task<ScaleEntity>> scaleAccessor, IScaleReceiptPersistenceService receiptPersistence, Func<AgentDbContext> dbContextFactory)
        {
            // Checked explicitly because the value is not stored in a field but handed to the
            // managers and to the observer callback below.
            if (receiptPersistence == null)
            {
                throw new ArgumentNullException(nameof(receiptPersistence));
            }

            _scaleAccessor = scaleAccessor ?? throw new ArgumentNullException(nameof(scaleAccessor));
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
            _mk2Manager = new RadingMk2WorkstationManager(scaleAccessor, receiptPersistence);
            // The legacy manager comes from a static helper rather than being created here, and
            // Dispose does not dispose it.
            _legacyManager = ApiHelpers.ScaleApiHelper.Workstations;
            _dalbebexReceivingManager = new DalbebexReceivingManager(receiptPersistence);
            // Each (scale, workstation) pair the legacy manager reports is forwarded to
            // AttachLegacyObserver on the receipt persistence service.
            _legacyObserverRegistration = _legacyManager.RegisterObserver((scale, workstation) =>
                receiptPersistence.AttachLegacyObserver(scale, workstation));
        }

        public void Start(AgentSettings settings, CancellationToken token)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            lock (_sync)
            {
                _log.Info($"ScaleService.Start called. ReceiveScaleData={settings.ReceiveScaleData}");
                // StopInternal must run before the new flag is read, because it sets
                // _isReceiveEnabled to false; reversing the two lines would leave receiving
                // disabled after every Start.
                StopInternal();
                _isReceiveEnabled = settings.ReceiveScaleData;
                // States from the previous run are dropped, so scales removed from the database
                // disappear from GetScales.
                _states.Clear();

                var scaleList = LoadScaleSettings();
                _log.Info($"Loaded {scaleList.Count} scale definition(s) from database.");
                // With no rows the method returns before creating a linked token source, leaving
                // every pipeline stopped.
                if (scaleList.Count == 0)
                {
                    _log.Warn("No scales found. Scale receive/send pipeline is idle.");
                    return;
                }

                _linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);

                foreach (var scale in scaleList)
                {
                    // Null entries are skipped here so that Sanitize, which clones the entry,
                    // never receives null.
                    if (scale == null)
                    {
                        _log.Warn("Encountered null scale settings entry and skipped it.");
                        continue;
                    }

                    var sanitized = Sanitize(scale);
                    var state = CreateInitialState(sanitized);
                    _states[sanitized.ScaleNumber] = state;

                    _log.Info(
                        $"Prepared scale #{sanitized.ScaleNumber} ({sanitized.Model}) at {sanitized.IpAddress}. Active={sanitized.IsActive}");

                    // Scales skipped here keep the Disabled state set by CreateInitialState and
                    // stay visible through GetScales.
                    if (!_isReceiveEnabled || !sanitized.IsActive)
                    {
                        _log.Info(
                            $"Scale #{sanitized.ScaleNumber} was not started. ReceiveEnabled={_isReceiveEnabled}, IsActive={sanitized.IsActive}");
                        continue;
                    }

                    // Fire-and-forget: InitializeScaleAsync catches its own exceptions and records
                    // the outcome in the state, so Start returns while connections are still being
                    // made.
                    _ = Task.Run(() => InitializeScaleAsync(sanitized, _linkedTokenSource.Token));
                }
            }
        }

        /// <summary>
        /// Opens a fresh context per call and disposes it. Rows are read without tracking, ordered
        /// by ScaleId and projected into ScaleSettings, leaving out the Port column.
        /// </summary>
        private List<ScaleSettings> LoadScaleSettings()
        {
            using (var db = _dbContextFactory())
            {
                EnsureScaleTables(db);

                return db.Scales
                    .AsNoTracking()
                    .OrderBy(s => s.ScaleId)
                    .Select(s => new ScaleSettings
                    {
                        ScaleNumber = s.ScaleId,
                        Model = s.Model,
                        IpAddress = s.IpAddress,
                        Description = s.Name,
                        IsActive = s.IsActive
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// EnsureCreated builds the full schema only when the database does not yet exist. For an
        /// existing SQLite file, the raw statements add the Scales table and its unique ScaleId
        /// index if they are missing, while other providers rely on EnsureCreated alone.
        /// </summary>
        private static void EnsureScaleTables(AgentDbContext db)
        {
            db.Database.EnsureCreated();

            if (!db.Database.IsSqlite())
            {
                return;
            }

            db.Database.ExecuteSqlRaw(
                @"CREATE TABLE IF NOT EXISTS ""Scales"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_Scales"" PRIMARY KEY AUTOINCREMENT,
    ""ScaleId"" INTEGER NOT NULL,
    ""Model"" INTEGER NOT NULL DEFAULT 0,
    ""Name"" TEXT NOT NULL,
    ""IpAddress"" TEXT NOT NULL,
    ""Port"" INTEGER NOT NULL DEFAULT 8899,
    ""IsActive"" INTEGER NOT NULL DEFAULT 1
);");
            db.Database.ExecuteSqlRaw(
                @"CREATE UNIQUE INDEX IF NOT EXISTS ""IX_Scales_ScaleId"" ON ""Scales"" (""ScaleId"");");
        }

        /// <summary>
        /// Connects one scale through the manager that matches its model, then writes the outcome
        /// into its state. Any exception, including cancellation of the token, is caught and turns
        /// the state to Stopped with the exception message.
        /// </summary>
        private async Task InitializeScaleAsync(ScaleSettings settings, CancellationToken token)
        {
            try
            {
                _log.Info($"Initializing scale #{settings.ScaleNumber}. Model={settings.Model}, Ip={settings.IpAddress}");

                // بر اساس نوع ترازو که در فرم تنظیمات مشخص شده، راه اندازی را انجام می دهیم
                switch (settings.Model)
                {
                    // Radin6700 uses the legacy manager with a fixed port of 8899, and RadinMk2
                    // uses the Mk2 manager with a fixed port of 3000; the Port column is not
                    // consulted.
                    case ScaleModel.Radin6700:
                        await _legacyManager.StartAsync(
                            settings.ScaleNumber,
                            settings.IpAddress,
                            8899,
                            settings.ScaleNumber,
                            "0",
                            true,
                            token);
                        break;

                    case ScaleModel.RadinMk2:
                        await _mk2Manager.StartAsync(
                            settings.ScaleNumber,
                            settings.IpAddress,
                            3000,
                            settings.ScaleNumber,
                            "0",
                            true,
                            token);
                        break;

                    case ScaleModel.DalbebexM525:
                        // If the accessor finds no row, an entity is built from the loaded
                        // settings with port 3000, so the Dalbebex manager still receives a
                        // complete scale.
                        var dalbebexScale = await _scaleAccessor(settings.ScaleNumber).ConfigureAwait(false) ?? new ScaleEntity
                        {
                            ScaleId = settings.ScaleNumber,
                            Name = settings.Description,
                            IpAddress = settings.IpAddress,
                            Model = ScaleModel.DalbebexM525,
                            Port = 3000,
                            IsActive = settings.IsActive
                        };
                        await _dalbebexReceivingManager.StartAsync(dalbebexScale, token).ConfigureAwait(false);
                        break;

                    default:
                        _log.Warn($"Scale #{settings.ScaleNumber} has unsupported model {settings.Model}.");
                        break;
                }

                // The state is looked up again under the lock because Start or Stop may have
                // cleared or replaced the dictionary during the await; if the entry is gone,
                // nothing is written.
                lock (_sync)
                {
                    if (_states.TryGetValue(settings.ScaleNumber, out var current))
                    {
                        current.Status = ScaleConnectionStatus.Running;
                        current.StatusMessage = "ترازو با موفقیت متصل شد.";
                    }
                }

                _log.Info($"Scale #{settings.ScaleNumber} connected successfully.");
            }
            catch (Exception ex)
            {
                _log.Error($"Scale #{settings.ScaleNumber} failed during initialization.", ex);
                lock (_sync)
                {
                    if (_states.TryGetValue(settings.ScaleNumber, out var current))
                    {
                        current.Status = ScaleConnectionStatus.Stopped;
                        current.StatusMessage = $"خطا در راه‌اندازی ترازو: {ex.Message}";
                    }
                }
            }
        }

        /// <summary>
        /// After this, GetScales returns an empty list and every per-scale call reports the scale
        /// as unknown until Start runs again.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                _log.Info("ScaleService.Stop called. Stopping all scale connections.");
                StopInternal();
                _states.Clear();
                _log.Info("All scale runtime states were cleared.");
            }
        }

        public IReadOnlyList<ScaleRuntimeInfo> GetScales()
        {
            lock (_sync)
            {
                // The info objects are built under the lock, so callers get a sorted snapshot that
                // later status changes do not alter.
                return _states.Values
                    .Select(ToRuntimeInfo)
                    .OrderBy(s => s.Number)
                    .ToList();
            }
        }

        public ScaleOperationResult StartScale(int scaleNumber)
        {
            lock (_sync)
            {
                // Checks run in this order: unknown scale, receiving disabled, scale inactive,
                // already running. The last returns success without starting anything.
                if (!TryGetState(scaleNumber, out var state))
                {
                    _log.Warn($"StartScale requested for unknown scale #{scaleNumber}.");
                    return ScaleOperationResult.Failure("ترازوی موردنظر یافت نشد.");
                }

                if (!_isReceiveEnabled)
                {
                    return ScaleOperationResult.Failure("دریافت اطلاعات از ترازو غیرفعال است.", ToRuntimeInfo(state));
                }

                if (!state.Settings.IsActive)
                {
                    return ScaleOperationResult.Failure("این ترازو غیرفعال است.", ToRuntimeInfo(state));
                }

                if (state.Status == ScaleConnectionStatus.Running)
                {
                    return ScaleOperationResult.SuccessResult(ToRuntimeInfo(state), "ترازو قبلاً فعال است.");
                }

                _log.Info($"Manual start requested for scale #{scaleNumber}.");
                // Manual starts use CancellationToken.None, so StopInternal's cancellation does
                // not reach them. The task's final lock waits until this method releases _sync; it
                // then overwrites the provisional Running status set below, or turns it to Stopped
                // on failure.
                _ = Task.Run(() => InitializeScaleAsync(state.Settings, CancellationToken.None));
                state.Status = ScaleConnectionStatus.Running;
                state.StatusMessage = "در حال اتصال...";
                return ScaleOperationResult.SuccessResult(ToRuntimeInfo(state), state.StatusMessage);
            }
        }

        public ScaleOperationResult StopScale(int scaleNumber)
        {
            lock (_sync)
            {
                if (!TryGetState(scaleNumber, out var state))
                {
                    _log.Warn($"StopScale requested for unknown scale #{scaleNumber}.");
                    return ScaleOperationResult.Failure("ترازوی موردنظر یافت نشد.");
                }

                try
                {
                    _log.Info($"Manual stop requested for scale #{scaleNumber}.");
                    // Stop is sent for this number to all three managers without checking the
                    // model. The calls run one after another while _sync is held, and an exception
                    // from one skips the ones after it.
                    _legacyManager.StopAsync(scaleNumber, CancellationToken.None).GetAwaiter().GetResult();
                    _mk2Manager.StopAsync(scaleNumber, CancellationToken.None).GetAwaiter().GetResult();
                    _dalbebexReceivingManager.StopAsync(scaleNumber).GetAwaiter().GetResult();

                    state.Status = ScaleConnectionStatus.Stopped;
                    state.StatusMessage = "ارتباط با ترازو متوقف شد.";

                    return ScaleOperationResult.SuccessResult(ToRuntimeInfo(state), state.StatusMessage);
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to stop scale #{scaleNumber}.", ex);
                    // On failure only the message changes; Status keeps its previous value.
                    state.StatusMessage = $"خطا در توقف ترازو: {ex.Message}";
                    return ScaleOperationResult.Failure(state.StatusMessage, ToRuntimeInfo(state));
                }
            }
        }

        public ScaleOperationResult RestartScale(int scaleNumber)
        {
            // The stop result is ignored, so a failed stop still leads to a start attempt. The two
            // calls take the lock separately, so other calls can run between them.
            StopScale(scaleNumber);
            return StartScale(scaleNumber);
        }

        public ScaleInvocationResult Invoke(int scaleNumber, string method, IReadOnlyList<object> arguments)
        {
            // A blank method name throws before any lookup, unlike the other failures, which are
            // returned as results.
            if (string.IsNullOrWhiteSpace(method))
            {
                throw new ArgumentException("Method name cannot be null or empty.", nameof(method));
            }

            lock (_sync)
            {
                if (!TryGetState(scaleNumber, out var state))
                {
                    _log.Warn($"Invoke requested for unknown scale #{scaleNumber}. Method={method}");
                    return ScaleInvocationResult.Failure("ترازوی موردنظر یافت نشد.");
                }

                if (!_isReceiveEnabled)
                {
                    return ScaleInvocationResult.Failure("دریافت اطلاعات از ترازو غیرفعال است.", ToRuntimeInfo(state));
                }

                if (!state.Settings.IsActive)
                {
                    return ScaleInvocationResult.Failure("این ترازو غیرفعال است.", ToRuntimeInfo(state));
                }

                // Requires Running, which StartScale sets as soon as a connection attempt begins.
                if (state.Status != ScaleConnectionStatus.Running)
                {
                    return ScaleInvocationResult.Failure("ابتدا ترازو را فعال کنید.", ToRuntimeInfo(state));
                }

                // No manager is called here: a success only records the method name and argument
                // count, with a null argument list counting as zero.
                state.StatusMessage = $"دستور '{method}' با {arguments?.Count ?? 0} پارامتر ارسال شد.";
                _log.Info($"Scale command sent. Scale=#{scaleNumber}, Method={method}, Args={arguments?.Count ?? 0}");

                return ScaleInvocationResult.SuccessResult(
                    ToRuntimeInfo(state),
                    state.StatusMessage);
            }
        }

        private bool TryGetState(int scaleNumber, out ScaleState state)
        {
            return _states.TryGetValue(scaleNumber, out state);
        }

        /// <summary>
        /// Must run after _isReceiveEnabled is set for the current Start. Receiving disabled takes
        /// precedence over an inactive scale, and an active scale begins as Stopped until
        /// InitializeScaleAsync reports success.
        /// </summary>
        private ScaleState CreateInitialState(ScaleSettings settings)
        {
            if (!_isReceiveEnabled)
            {
                return new ScaleState(settings, ScaleConnectionStatus.Disabled, "دریافت اطلاعات از ترازو غیرفعال است.");
            }

            if (!settings.IsActive)
            {
                return new ScaleState(settings, ScaleConnectionStatus.Disabled, "این ترازو غیرفعال است.");
            }

            return new ScaleState(settings, ScaleConnectionStatus.Stopped, "منتظر برقراری ارتباط.");
        }

        /// <summary>
        /// Works on a clone, so the loaded entry is left unchanged. A number of zero or below
        /// becomes 1, so ScaleId 0 and ScaleId 1 both map to key 1. A null address or description
        /// becomes empty, and other values are trimmed.
        /// </summary>
        private static ScaleSettings Sanitize(ScaleSettings settings)
        {
            var scale = settings.Clone();
            if (scale.ScaleNumber <= 0)
            {
                scale.ScaleNumber = 1;
            }

            scale.IpAddress = scale.IpAddress?.Trim() ?? string.Empty;
            scale.Description = scale.Description?.Trim() ?? string.Empty;
            return scale;
        }

        /// <summary>
        /// Running is true only for the Running status; Disabled and Stopped both report false. The
        /// model is shown through ToDisplayName.
        /// </summary>
        private static ScaleRuntimeInfo ToRuntimeInfo(ScaleState state)
        {
            return new ScaleRuntimeInfo
            {
                Number = state.Settings.ScaleNumber,
                Model = state.Settings.Model.ToDisplayName(),
                IpAddress = state.Settings.IpAddress,
                Description = state.Settings.Description,
                Active = state.Settings.IsActive,
                Running = state.Status == ScaleConnectionStatus.Running,
                StatusMessage = state.StatusMessage
            };
        }

        /// <summary>
        /// Called with _sync held by Start and Stop. The token source is cancelled before disposal
        /// so that pending Start initializations see cancellation. The managers are then stopped in
        /// turn, and an exception from one is logged and skips the rest instead of propagating.
        /// </summary>
        private void StopInternal()
        {
            _log.Info("Stopping internal scale communication pipelines.");
            _linkedTokenSource?.Cancel();
            _linkedTokenSource?.Dispose();
            _linkedTokenSource = null;
            _isReceiveEnabled = false;

            try
            {
                _legacyManager.StopAllAsync(CancellationToken.None).GetAwaiter().GetResult();
                _mk2Manager.StopAllAsync(CancellationToken.None).GetAwaiter().GetResult();
                _dalbebexReceivingManager.StopAllAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _log.Error("Error while stopping one or more scale pipelines.", ex);
            }
        }

        /// <summary>
        /// Releases only the observer registration and the Dalbebex manager; it does not stop
        /// running pipelines or take _sync.
        /// </summary>
        public void Dispose()
        {
            _log.Info("Disposing ScaleService resources.");
            _legacyObserverRegistration.Dispose();
            _dalbebexReceivingManager.Dispose();
        }

        /// <summary>
        /// Settings stay fixed for each entry, while Status and StatusMessage are changed in place
        /// under _sync by the public methods and by InitializeScaleAsync.
        /// </summary>
        private sealed class ScaleState
        {
            public ScaleState(ScaleSettings settings, ScaleConnectionStatus status, string statusMessage)
            {
                Settings = settings;
                Status = status;
                StatusMessage = statusMessage;
            }

            public ScaleSettings Settings { get; }

            public ScaleConnectionStatus Status { get; set; }

            public string StatusMessage { get; set; }
        }

        /// <summary>
        /// Disabled marks scales that Start and StartScale never start; Stopped covers waiting,
        /// stopped and failed scales; only Running counts as running in ToRuntimeInfo.
        /// </summary>
        private enum ScaleConnectionStatus
        {
            Disabled = 0,
            Stopped = 1,
            Running = 2
        }
    }
}
