/*
 * Keeps one connected Workstation per local scale id, opened on demand by GetOrCreateAsync or
 * explicitly by StartAsync, and forwards commands to it. One semaphore serializes the creation,
 * replacement and teardown of connections. A concurrent dictionary lets IsActive and ActiveCount
 * read without that semaphore. Observer factories registered here are run against each newly
 * created workstation, and the subscriptions they return are disposed together with it.
 * InvokeAsync calls a public Workstation instance method by name, binding JSON arguments to the
 * first overload that accepts them, and returns ref/out values by parameter name. The typed
 * wrappers pair each CommandResult with the workstation's LastError text when the result is not
 * null_ok.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Radin6700.LegacyRadinHelperClasses;
using Radin6700.LegacyRadinModel;
using AlreLix.Models;
using AlreLix.Services.ApiHelpers.Dtos;

namespace AlreLix.Services.Radin
{
    internal sealed class RadingLegacyWorkstationManager : IAsyncDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(WebSocketServer));
        private const string LogTag = "RadingLegacyWorkstationManager";
        /// <summary>
        /// Looks a scale up by id. A null result makes both StartAsync and GetOrCreateInternalAsync
        /// throw InvalidOperationException.
        /// </summary>
        private readonly Func<int, Task<ScaleEntity?>> _scaleAccessor;
        /// <summary>
        /// Guards every change to _workstations and the key snapshot. SemaphoreSlim is not
        /// reentrant, so a method already holding it must not call GetOrCreateInternalAsync,
        /// StopAsync or StopAllAsync.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Keyed by the caller's scaleId, not by the remote scale id passed to Workstation.Start.
        /// </summary>
        private readonly ConcurrentDictionary<int, WorkstationRegistration> _workstations = new();
        /// <summary>
        /// Factories invoked once for each workstation created after they are registered. Each
        /// returns a subscription owned by that workstation's registration.
        /// </summary>
        private readonly List<Func<ScaleEntity, Workstation, IDisposable>> _observers = new();
        /// <summary>
        /// Separate from _lock because RegisterObserver and RemoveObserver are synchronous and may
        /// run while CreateObserverSubscriptions copies the list.
        /// </summary>
        private readonly object _observerLock = new();

        /// <summary>
        /// Uses the repository's lookup by scale id as the scale accessor.
        /// </summary>
        public RadingLegacyWorkstationManager() : this(WelvoLia.Api.ScaleRepository.GetScaleByScaleIdAsync)
        {
        }

        public RadingLegacyWorkstationManager(Func<int, Task<ScaleEntity?>> scaleAccessor)
        {
            _scaleAccessor = scaleAccessor;
        }

        public int ActiveCount => _workstations.Count;

        /// <summary>
        /// Only affects workstations created afterwards; already connected scales get no
        /// subscription from this observer. The same delegate added twice is stored twice, and each
        /// returned handle removes one occurrence.
        /// </summary>
        public IDisposable RegisterObserver(Func<ScaleEntity, Workstation, IDisposable> observer)
        {
            lock (_observerLock)
            {
                _observers.Add(observer);
            }

            return new ObserverRegistration(this, observer);
        }

        /// <summary>
        /// Reads without _lock, so the answer can be stale while a start or stop is in progress.
        /// </summary>
        public bool IsActive(int scaleId) => _workstations.ContainsKey(scaleId);

        public async Task<IReadOnlyCollection<int>> GetActiveScaleIdsAsync(CancellationToken cancellationToken)
        {
            // Takes the lock so the snapshot is not taken halfway through a replace or a
            // StopAllAsync.
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return _workstations.Keys.ToArray();
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<WorkstationInvocationResult> InvokeAsync(
            int scaleId,
            WorkstationInvocationRequest request,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(request.Method))
            {
                throw new ArgumentException("Method name must be provided", nameof(request));
            }

            // Connects with the scale's stored defaults if no workstation is registered yet. A
            // failure to connect throws here, before any method lookup.
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            // Picks the first case-insensitive name match whose parameters accept the supplied
            // JSON values.
            var methodInfo = SelectMethod(request.Method!, request.Arguments);
            if (methodInfo is null)
            {
                throw new InvalidOperationException($"No overload of method '{request.Method}' matches the provided arguments.");
            }

            // Binds a second time to get the argument array; the trial bind in SelectMethod
            // discards its array.
            var arguments = BuildArgumentArray(methodInfo, request.Arguments);
            object? returnValue;
            try
            {
                // The call is synchronous and runs outside _lock, so concurrent invocations on one
                // workstation are not serialized by this class. Invoke writes ref and out results
                // back into the arguments array.
                returnValue = methodInfo.Invoke(workstation, arguments);
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                // Logs, then throws the inner exception so callers see the workstation's own
                // exception type instead of TargetInvocationException.
                _log.Error("Workstation method " + methodInfo.Name + " threw an exception\r\n" + tie.Message + "\r\n" + tie.StackTrace);
                throw tie.InnerException;
            }
            // Reads the values Invoke stored for ref and out parameters.
            var outputs = ExtractOutputParameters(methodInfo, arguments);

            return new WorkstationInvocationResult(methodInfo.Name, returnValue, outputs);
        }

        public async Task<Workstation> GetOrCreateAsync(int scaleId, CancellationToken cancellationToken)
        {
            var registration = await GetOrCreateInternalAsync(scaleId, cancellationToken).ConfigureAwait(false);
            return registration.Workstation;
        }

        /// <summary>
        /// Each typed wrapper below has the same shape: ensure a connection, call the workstation
        /// synchronously, and pair the result with GetError. Connection failures surface as
        /// exceptions rather than as a CommandResult.
        /// </summary>
        public async Task<(CommandResult Result, string? Error)> ResetInvoiceNumberAsync(int scaleId, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            var result = workstation.ResetInvoiceNumber();
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> SendDateTimeAsync(int scaleId, DateTime dateTime, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            var result = workstation.SendDateTime(dateTime);
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> SendEnableMemoryMapAsync(int scaleId, bool enable, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            var result = workstation.SendEnableMemoryMap(enable);
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> SendMemoryMapAsync(int scaleId, IReadOnlyList<int> memories, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            // Copies into a List because that is the type SendMemoryMap takes.
            var result = workstation.SendMemoryMap(memories.ToList());
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> SendMessageAsync(
            int scaleId,
            string message,
            string? title,
            int duration,
            bool closeByKey,
            bool beep,
            CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            var result = workstation.SendMessage(message, title, duration, closeByKey, beep);
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, int WorkstationNumber, string? ActiveUserName, string? ActiveUserRole, string? Error)> SendPingAsync(int scaleId, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            // The three out values are returned in order as WorkstationNumber, ActiveUserName and
            // ActiveUserRole.
            var result = workstation.SendPing(out var count, out var dateTime, out var serial);
            return (result, count, dateTime, serial, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> SendPluAllAsync(
            int scaleId,
            IList<netPLU> plus,
            CancellationToken cancellationToken)
        {
            if (plus is null)
            {
                throw new ArgumentNullException(nameof(plus));
            }

            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            // The second out value of SendPluAll is discarded.
            var result = workstation.SendPluAll(plus.ToList(),out _);
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> SendPluAllSimpleAsync(
            int scaleId,
            IList<WorkstationSimplePlu> plus,
            CancellationToken cancellationToken)
        {
            if (plus is null)
            {
                throw new ArgumentNullException(nameof(plus));
            }

            // Expands each simple PLU into a full netPLU. Null name and barcode become empty
            // strings, change_price is false, and every stock, price-total, tax and discount field
            // is zero.
            var converted = plus
                .Select(plu => new netPLU
                {
                    memory = plu.memory,
                    price = plu.price,
                    prod_id = plu.prod_id,
                    name = plu.name ?? string.Empty,
                    unit = plu.unit,
                    barcode = plu.barcode ?? string.Empty,
                    change_price = false,
                    discount = 0,
                    point_order = 0,
                    purchase_price = 0,
                    reserve = 0,
                    stock = 0,
                    tax = 0,
                    total_discount = 0,
                    total_price = 0,
                    total_quantity = 0
                })
                .ToList();

            // The list is never null here, so the null check in SendPluAllAsync always passes.
            return await SendPluAllAsync(scaleId, converted, cancellationToken).ConfigureAwait(false);
        }

        public async Task<(CommandResult Result, string? Error)> SendPluSingleAsync(int scaleId, netPLU plu, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            var result = workstation.SendPluSingle(plu);
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> SendPrinterSettingAsync(int scaleId, netPrinterSetting setting, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            var result = workstation.SendPrinterSetting(setting);
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> SendSystemSettingAsync(int scaleId, netSystemSetting setting, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            var result = workstation.SendSystemSetting(setting);
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> SendUserListAsync(int scaleId, IList<netUser> users, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            var result = workstation.SendUserList(users);
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> StopReadingInvoiceAsync(int scaleId, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            var result = workstation.StopReadingInvoice();
            return (result, GetError(workstation, result));
        }

        public async Task<(CommandResult Result, string? Error)> StartReadingInvoiceAsync(int scaleId, CancellationToken cancellationToken)
        {
            var workstation = await GetOrCreateAsync(scaleId, cancellationToken).ConfigureAwait(false);
            var result = workstation.StartReadingInvoice();
            return (result, GetError(workstation, result));
        }

        /// <summary>
        /// Opens a connection with caller overrides and replaces any existing one. Unlike
        /// GetOrCreateAsync, a failed start is returned as a result instead of thrown.
        /// </summary>
        public async Task<(CommandResult Result, string? Error)> StartAsync(
            int scaleId,
            string? workstationIp,
            int? port,
            int? remoteScaleId,
            string? keyClassCode,
            bool isDirectConnection,
            CancellationToken cancellationToken)
        {
            // The scale is fetched before taking the lock, so an unknown id fails without waiting
            // for other operations.
            var scale = await _scaleAccessor(scaleId).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Scale with scaleId {scaleId} was not found.");

            // Blank overrides fall back to the stored scale. For example, workstationIp "" and
            // port null give scale.IpAddress and scale.Port, and keyClassCode "" becomes "0".
            workstationIp = string.IsNullOrWhiteSpace(workstationIp) ? scale.IpAddress : workstationIp;
            port ??= scale.Port;
            remoteScaleId ??= scale.ScaleId;
            keyClassCode = string.IsNullOrWhiteSpace(keyClassCode) ? "0" : keyClassCode;

            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The old connection is torn down before the new one starts. If the new start
                // fails, the scale is left with no workstation.
                if (_workstations.TryRemove(scaleId, out var existing))
                {
                    DisposeRegistration(existing);
                }

                Workstation? workstation = null;
                IReadOnlyList<IDisposable>? subscriptions = null;
                try
                {
                    workstation = new Workstation();
                    var result = workstation.Start(workstationIp!, port.Value, remoteScaleId.Value, keyClassCode!, isDirectConnection);
                    // A non-ok start disposes the new workstation and returns the result with the
                    // workstation's error text; nothing is registered.
                    if (result != CommandResult.null_ok)
                    {
                        var error = GetError(workstation, result);
                        workstation.Dispose();
                        return (result, error);
                    }

                    subscriptions = CreateObserverSubscriptions(scale, workstation);

                    WorkstationRegistration created = new(scale, workstation, subscriptions);
                    // Registered only after every observer subscription succeeded, so a
                    // registration never holds a partial set.
                    _workstations[scaleId] = created;
                    _log.Info($"Connected to scale {scale.Name} at {workstationIp}:{port.Value} (RemoteScaleId={remoteScaleId.Value})");
                    return (CommandResult.null_ok, null);
                }
                catch
                {
                    // Subscriptions is non-null only if CreateObserverSubscriptions returned. That
                    // method already disposes its own partial list when it throws, so this cleanup
                    // covers failures after it.
                    if (subscriptions is not null)
                    {
                        foreach (var subscription in subscriptions)
                        {
                            try { subscription.Dispose(); } catch { }
                        }
                    }

                    workstation?.Dispose();
                    throw;
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Reconnects with the scale's stored defaults, key class "0" and no direct connection, not
        /// with any overrides given to StartAsync. The lock is released between the two steps, so
        /// another caller may reconnect in between. Failures are only logged, so the scale can end
        /// up inactive without an exception.
        /// </summary>
        public async Task RestartAsync(int scaleId, CancellationToken cancellationToken)
        {
            await StopAsync(scaleId, cancellationToken).ConfigureAwait(false);
            try
            {
                await GetOrCreateInternalAsync(scaleId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to restart workstation for scale {scaleId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing if the scale has no workstation.
        /// </summary>
        public async Task StopAsync(int scaleId, CancellationToken cancellationToken)
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_workstations.TryRemove(scaleId, out var registration))
                {
                    DisposeRegistration(registration);
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task StopAllAsync(CancellationToken cancellationToken)
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Disposes every registration while holding the lock, then empties the dictionary
                // in one step.
                foreach (var registration in _workstations.Values)
                {
                    DisposeRegistration(registration);
                }

                _workstations.Clear();
            }
            finally
            {
                _lock.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Disposal cannot be cancelled; it waits for any in-progress operation to release the
            // lock.
            await StopAllAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// The existence check and the creation run under one lock hold, so two concurrent callers
        /// for the same scale get one connection. The scale lookup and Start run while the lock is
        /// held, so other scales' operations wait on them.
        /// </summary>
        private async Task<WorkstationRegistration> GetOrCreateInternalAsync(int scaleId, CancellationToken cancellationToken)
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_workstations.TryGetValue(scaleId, out var existing))
                {
                    return existing;
                }

                var scale = await _scaleAccessor(scaleId).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Scale with scaleId {scaleId} was not found.");

                Workstation? workstation = null;
                try
                {
                    workstation = new Workstation();
                    // Always starts with key class "0" and isDirectConnection false.
                    var result = workstation.Start(scale.IpAddress, scale.Port, scale.ScaleId, "0", false);
                    if (result != CommandResult.null_ok)
                    {
                        workstation.Dispose();
                        // Throws so that GetOrCreateAsync and every wrapper calling it see a
                        // failed connection as an exception.
                        throw new InvalidOperationException($"Failed to connect to scale '{scale.Name}' (ScaleId={scale.ScaleId}). Result: {result}");
                    }

                    var subscriptions = CreateObserverSubscriptions(scale, workstation);

                    var registration = new WorkstationRegistration(scale, workstation, subscriptions);
                    _workstations[scaleId] = registration;
                    _log.Info($"Connected to scale {scale.Name} at {scale.IpAddress}:{scale.Port}");
                    return registration;
                }
                catch
                {
                    workstation?.Dispose();
                    throw;
                }
            }
            finally
            {
                _lock.Release();
            }
        }

        /// <summary>
        /// Runs the factories against a copy of the list, so observers can be added or removed
        /// during the loop without affecting it. If any factory throws, the subscriptions made so
        /// far are disposed and the exception propagates, which aborts the caller's connection
        /// attempt.
        /// </summary>
        private IReadOnlyList<IDisposable> CreateObserverSubscriptions(ScaleEntity scale, Workstation workstation)
        {
            List<Func<ScaleEntity, Workstation, IDisposable>> observers;
            lock (_observerLock)
            {
                observers = _observers.ToList();
            }

            var subscriptions = new List<IDisposable>(observers.Count);
            foreach (var observer in observers)
            {
                try
                {
                    subscriptions.Add(observer(scale, workstation));
                }
                catch (Exception ex)
                {
                    _log.Warn($"Observer threw an exception while subscribing: {ex}");
                    foreach (var subscription in subscriptions)
                    {
                        try { subscription.Dispose(); } catch { }
                    }

                    throw;
                }
            }

            return subscriptions;
        }

        private void RemoveObserver(Func<ScaleEntity, Workstation, IDisposable> observer)
        {
            lock (_observerLock)
            {
                // List.Remove removes only the first matching delegate.
                _observers.Remove(observer);
            }
        }

        /// <summary>
        /// Subscriptions are released first, then invoice reading is stopped, then the workstation
        /// is disposed. Each step swallows its own exception so one failure does not stop the rest
        /// of the teardown.
        /// </summary>
        private static void DisposeRegistration(WorkstationRegistration registration)
        {
            foreach (var subscription in registration.Subscriptions)
            {
                try { subscription.Dispose(); } catch { }
            }

            try { registration.Workstation.StopReadingInvoice(); } catch { }
            try { registration.Workstation.Dispose(); } catch { }
        }

        /// <summary>
        /// Name matching ignores case. The first overload that binds wins; because reflection does
        /// not guarantee method order, which overload is chosen among several that fit is not
        /// fixed.
        /// </summary>
        private static MethodInfo? SelectMethod(string methodName, IReadOnlyList<JsonElement> suppliedArguments)
        {
            var candidates = typeof(Workstation)
                .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod)
                .Where(method => string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase));

            foreach (var candidate in candidates)
            {
                if (TryBuildArguments(candidate, suppliedArguments, out _))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static object?[] BuildArgumentArray(MethodInfo method, IReadOnlyList<JsonElement> suppliedArguments)
        {
            if (!TryBuildArguments(method, suppliedArguments, out var arguments))
            {
                throw new InvalidOperationException($"Unable to bind arguments for method '{method.Name}'.");
            }

            return arguments;
        }

        /// <summary>
        /// Walks parameters in declaration order. Out parameters get a default value and consume no
        /// supplied value. Ref and plain parameters each consume the next supplied value. For
        /// example, with Foo(int a, out string b, bool c = true) and supplied [5], the result is
        /// a=5, b=null and c=true. Supplied [5, false, 7] fails, because 7 is left unused.
        /// </summary>
        private static bool TryBuildArguments(MethodInfo method, IReadOnlyList<JsonElement> suppliedArguments, out object?[] arguments)
        {
            var parameters = method.GetParameters();
            arguments = new object?[parameters.Length];
            var suppliedIndex = 0;

            foreach (var parameter in parameters)
            {
                var targetType = parameter.ParameterType;
                var byRef = targetType.IsByRef;
                // A ref or out parameter's type is Type&, so its element type is what the JSON
                // value is converted to.
                var elementType = byRef ? targetType.GetElementType() ?? typeof(object) : targetType;

                if (parameter.IsOut)
                {
                    arguments[parameter.Position] = GetDefault(elementType);
                    continue;
                }

                if (suppliedIndex >= suppliedArguments.Count)
                {
                    // Runs out of supplied values: parameters with a declared default take it.
                    if (parameter.HasDefaultValue)
                    {
                        arguments[parameter.Position] = parameter.DefaultValue;
                        continue;
                    }

                    // A ref parameter with no value and no default rejects this overload.
                    if (byRef)
                    {
                        return false;
                    }

                    if (parameter.IsOptional)
                    {
                        arguments[parameter.Position] = parameter.DefaultValue;
                        continue;
                    }

                    return false;
                }

                if (!TryConvertArgument(suppliedArguments[suppliedIndex++], elementType, out var converted))
                {
                    return false;
                }

                arguments[parameter.Position] = converted;
            }

            // Leftover supplied values reject the overload, so extra arguments never match a
            // shorter signature.
            return suppliedIndex >= suppliedArguments.Count;
        }

        /// <summary>
        /// Any conversion exception becomes false, so SelectMethod moves on to the next overload.
        /// For example, 3000000000 for an int makes GetInt32 throw, and the overload is skipped.
        /// </summary>
        private static bool TryConvertArgument(JsonElement element, Type targetType, out object? value)
        {
            try
            {
                if (targetType == typeof(string))
                {
                    // JSON null is accepted for string. A number or bool makes GetString throw,
                    // which is caught below.
                    value = element.ValueKind == JsonValueKind.Null ? null : element.GetString();
                    return true;
                }

                if (targetType == typeof(int))
                {
                    value = element.GetInt32();
                    return true;
                }

                if (targetType == typeof(long))
                {
                    value = element.GetInt64();
                    return true;
                }

                if (targetType == typeof(bool))
                {
                    value = element.GetBoolean();
                    return true;
                }

                // Enums accept a member name, matched without regard to case, or an integer.
                // Enum.ToObject accepts integers with no named member too. Any other JSON kind
                // rejects the overload.
                if (targetType.IsEnum)
                {
                    if (element.ValueKind == JsonValueKind.String)
                    {
                        try
                        {
                            value = Enum.Parse(targetType, element.GetString()!, ignoreCase: true);
                            return true;
                        }
                        catch
                        {
                            value = null;
                            return false;
                        }
                    }

                    if (element.ValueKind == JsonValueKind.Number)
                    {
                        try
                        {
                            var number = element.GetInt32();
                            value = Enum.ToObject(targetType, number);
                            return true;
                        }
                        catch
                        {
                            value = null;
                            return false;
                        }
                    }

                    value = null;
                    return false;
                }

                // Every other type goes through System.Text.Json with case-insensitive property
                // names. JSON null for a reference type yields null and counts as a match.
                value = JsonSerializer.Deserialize(element.GetRawText(), targetType, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                return true;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Both ref and out parameters are reported, keyed by parameter name without regard to
        /// case. A parameter without a name falls back to "arg" plus its position.
        /// </summary>
        private static IReadOnlyDictionary<string, object?> ExtractOutputParameters(MethodInfo method, IReadOnlyList<object?> arguments)
        {
            var outputs = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in method.GetParameters())
            {
                if (!parameter.ParameterType.IsByRef)
                {
                    continue;
                }

                var name = parameter.Name ?? $"arg{parameter.Position}";
                outputs[name] = arguments[parameter.Position];
            }

            return outputs;
        }

        private static object? GetDefault(Type type)
        {
            // Activator.CreateInstance on a value type gives its zero value, for example 0 for
            // int. Reference types get null.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// Returns null both for success and for a failure where the workstation reported no error
        /// text. Callers therefore cannot use a null error to tell success from failure.
        /// </summary>
        private static string? GetError(Workstation workstation, CommandResult result)
        {
            if (result == CommandResult.null_ok)
            {
                return null;
            }

            var error = workstation.LastError;
            return string.IsNullOrWhiteSpace(error) ? null : error;
        }

        /// <summary>
        /// Ties a scale to its live connection and to the observer subscriptions that
        /// DisposeRegistration releases with it.
        /// </summary>
        private sealed class WorkstationRegistration
        {
            public WorkstationRegistration(ScaleEntity scale, Workstation workstation, IReadOnlyList<IDisposable> subscriptions)
            {
                Scale = scale;
                Workstation = workstation;
                Subscriptions = subscriptions;
            }

            public ScaleEntity Scale { get; }

            public Workstation Workstation { get; }

            public IReadOnlyList<IDisposable> Subscriptions { get; }
        }

        /// <summary>
        /// Handle returned by RegisterObserver. Disposing it removes the factory once, and later
        /// calls do nothing. Subscriptions already created from the factory stay until their
        /// workstation is torn down.
        /// </summary>
        private sealed class ObserverRegistration : IDisposable
        {
            private readonly RadingLegacyWorkstationManager _manager;
            private readonly Func<ScaleEntity, Workstation, IDisposable> _observer;
            private bool _disposed;

            public ObserverRegistration(RadingLegacyWorkstationManager manager, Func<ScaleEntity, Workstation, IDisposable> observer)
            {
                _manager = manager;
                _observer = observer;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _manager.RemoveObserver(_observer);
            }
        }
    }
}
