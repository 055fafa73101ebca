/*
 * Loads a caller-ID driver assembly by reflection, finds a type with a public GetProcessors
 * method, and turns its device processors into either a list of model names or a live session for
 * one chosen model. LoadDriverModels and TryCreateSession run the same steps to resolve the path,
 * find the type and create an instance, so each call loads and instantiates the processor anew.
 * CallerIdDriverSession wraps the chosen device object. Its constructor subscribes to
 * StatusChanged and NumberChanged on every non-null item of the device's Lines, Start invokes
 * StartMonitoring, and Dispose removes those handlers and invokes StopMonitoring. Driver events
 * reach the two callbacks as a line number plus two strings, in a different order for each
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace AlreLix.Services
{
    /// <summary>
    /// Every lookup is by member name only. A missing member makes a step return an empty list or
    /// null. Exceptions thrown while loading, constructing or invoking driver code are not caught
    /// here.
    /// </summary>
    internal static class CallerIdReflectionBridge
    {
        /// <summary>
        /// Returns the distinct display names of all device processors, compared without regard to
        /// case and skipping blank names. An unresolvable path, no processor type or a null
        /// instance gives an empty list. Names come from BuildModelDescriptor, so a device with a
        /// blank GetName is listed under its DeviceProcessorKey.
        /// </summary>
        public static IReadOnlyList<string> LoadDriverModels(string? rawPath)
        {
            var path = ResolveDriverAssemblyPath(rawPath);
            if (string.IsNullOrWhiteSpace(path))
            {
                return Array.Empty<string>();
            }

            // The path is registered before the assembly is loaded, and TryCreateSession keeps the
            // same order.
            CallerIdDriverAssemblyResolver.RegisterDriverPath(path);
            var processorType = FindProcessorType(Assembly.LoadFrom(path));
            if (processorType is null)
            {
                return Array.Empty<string>();
            }

            var processor = Activator.CreateInstance(processorType);
            if (processor is null)
            {
                return Array.Empty<string>();
            }

            return EnumerateDeviceProcessors(processor)
                .Select(BuildModelDescriptor)
                .Select(d => d.DisplayName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds a session for the first device whose key or display name matches selectedModel,
        /// ignoring case. If none matches, it falls back to the first device, so a saved model name
        /// that no longer exists still gives a session. Returns null when the path, type or
        /// instance cannot be obtained, or when GetProcessors yields no devices.
        /// </summary>
        public static CallerIdDriverSession? TryCreateSession(
            string? rawPath,
            string selectedModel,
            Action<int, string, string> onStatusChanged,
            Action<int, string, string> onNumberChanged)
        {
            var path = ResolveDriverAssemblyPath(rawPath);
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            CallerIdDriverAssemblyResolver.RegisterDriverPath(path);
            var processorType = FindProcessorType(Assembly.LoadFrom(path));
            if (processorType is null)
            {
                return null;
            }

            var processor = Activator.CreateInstance(processorType);
            if (processor is null)
            {
                return null;
            }

            var models = EnumerateDeviceProcessors(processor)
                .Select(device => new { Device = device, Descriptor = BuildModelDescriptor(device) })
                .ToList();

            if (models.Count == 0)
            {
                return null;
            }

            // The devices are checked in list order, and the first one that matches on either the
            // key or the display name wins.
            var selected = models.FirstOrDefault(d => string.Equals(d.Descriptor.Key, selectedModel, StringComparison.OrdinalIgnoreCase)
                                                  || string.Equals(d.Descriptor.DisplayName, selectedModel, StringComparison.OrdinalIgnoreCase))
                           ?? models.First();

            return new CallerIdDriverSession(selected.Device, onStatusChanged, onNumberChanged);
        }

        /// <summary>
        /// Picks the first concrete class with a public instance GetProcessors method. When some
        /// types fail to load, ReflectionTypeLoadException still carries the loadable ones, with
        /// null entries for the rest, so the same search runs over those.
        /// </summary>
        private static Type? FindProcessorType(Assembly assembly)
        {
            try
            {
                return assembly
                    .GetTypes()
                    .FirstOrDefault(type =>
                        !type.IsAbstract &&
                        !type.IsInterface &&
                        type.GetMethod("GetProcessors", BindingFlags.Instance | BindingFlags.Public) is not null);
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.FirstOrDefault(type =>
                    type is not null &&
                    !type.IsAbstract &&
                    !type.IsInterface &&
                    type.GetMethod("GetProcessors", BindingFlags.Instance | BindingFlags.Public) is not null);
            }
        }

        /// <summary>
        /// Invokes GetProcessors with no arguments and yields each non-null element. A missing
        /// method or a result that is not IEnumerable yields nothing. Because this is an iterator,
        /// the invocation happens only when the sequence is first enumerated.
        /// </summary>
        private static IEnumerable<object> EnumerateDeviceProcessors(object processor)
        {
            var getProcessorsMethod = processor.GetType().GetMethod("GetProcessors", BindingFlags.Instance | BindingFlags.Public);
            if (getProcessorsMethod?.Invoke(processor, null) is not System.Collections.IEnumerable sequence)
            {
                yield break;
            }

            foreach (var item in sequence)
            {
                if (item is not null)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Key comes from the DeviceProcessorKey property. The display name comes from calling
        /// GetName with a fixed integer argument and falls back to the key when blank. If both are
        /// missing, DisplayName is an empty string and Key stays null.
        /// </summary>
        private static CallerIdModelDescriptor BuildModelDescriptor(object device)
        {
            var key = GetStringProperty(device, "DeviceProcessorKey");
            var name = InvokeStringMethod(device, "GetName", 1065);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = key;
            }

            return new CallerIdModelDescriptor(key, name ?? string.Empty);
        }

        /// <summary>
        /// Returns null when the property is absent or its value is null; otherwise it returns the
        /// value's ToString.
        /// </summary>
        private static string? GetStringProperty(object target, string propertyName)
            => target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(target)?.ToString();

        /// <summary>
        /// The args go straight to Invoke, so a method whose parameters don't fit them throws from
        /// Invoke rather than returning null.
        /// </summary>
        private static string? InvokeStringMethod(object target, string methodName, params object[] args)
            => target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public)?.Invoke(target, args)?.ToString();

        /// <summary>
        /// Accepts a file path, which is returned as is, or a directory to search. For a directory
        /// named Driver it tries Driver.dll and then DriverOld.dll inside it. It then goes through
        /// the directory itself, bin, bin\Debug, bin\Release, bin\x86\Debug and bin\x86\Release in
        /// that order, and in each it tries the same pair before any CallerId*.dll except one
        /// excluded file name. Returns null for blank input, a path that doesn't exist, or no
        /// match.
        /// </summary>
        private static string? ResolveDriverAssemblyPath(string? rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return null;
            }

            // An existing file is returned without checking its extension.
            if (File.Exists(rawPath))
            {
                return rawPath;
            }

            if (!Directory.Exists(rawPath))
            {
                return null;
            }

            var directory = new DirectoryInfo(rawPath);
            var directCandidates = new[]
            {
                directory.Name + ".dll",
                directory.Name + "Old.dll"
            };

            foreach (var candidateName in directCandidates)
            {
                var candidatePath = Path.Combine(directory.FullName, candidateName);
                if (File.Exists(candidatePath))
                {
                    return candidatePath;
                }
            }

            // Where(Directory.Exists) is lazy, so each folder is tested only when the loop reaches
            // it.
            var nestedCandidates = new[]
            {
                directory.FullName,
                Path.Combine(directory.FullName, "bin"),
                Path.Combine(directory.FullName, "bin", "Debug"),
                Path.Combine(directory.FullName, "bin", "Release"),
                Path.Combine(directory.FullName, "bin", "x86", "Debug"),
                Path.Combine(directory.FullName, "bin", "x86", "Release")
            }.Where(Directory.Exists);

            foreach (var nested in nestedCandidates)
            {
                foreach (var candidateName in directCandidates)
                {
                    var candidatePath = Path.Combine(nested, candidateName);
                    if (File.Exists(candidatePath))
                    {
                        return candidatePath;
                    }
                }

                // Only top-level files are matched. The CallerId*.dll fallback in one folder wins
                // before any later folder is searched.
                var anyCallerIdDll = Directory.GetFiles(nested, "CallerId*.dll", SearchOption.TopDirectoryOnly)
                    .FirstOrDefault(path => !string.Equals(Path.GetFileName(path), "EltarelCallerID.dll", StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(anyCallerIdDll))
                {
                    return anyCallerIdDll;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Owns the event handlers it attaches to the device's lines and detaches them in Dispose. The
    /// device object itself is not disposed here.
    /// </summary>
    internal sealed class CallerIdDriverSession : IDisposable
    {
        private readonly object _device;
        private readonly Action<int, string, string> _onStatusChanged;
        private readonly Action<int, string, string> _onNumberChanged;
        /// <summary>
        /// Keeps each added delegate with its target and event so Dispose can remove exactly those
        /// instances.
        /// </summary>
        private readonly List<CallerIdEventSubscription> _subscriptions = new();

        public CallerIdDriverSession(
            object device,
            Action<int, string, string> onStatusChanged,
            Action<int, string, string> onNumberChanged)
        {
            _device = device;
            _onStatusChanged = onStatusChanged;
            _onNumberChanged = onNumberChanged;
            // Handlers are attached before Start can run, so events raised once monitoring begins
            // are not missed.
            SubscribeLineEvents();
        }

        /// <summary>
        /// Does nothing when the device has no StartMonitoring method. A signature with three or
        /// more parameters gets IntPtr.Zero as its third argument; otherwise only port and baudRate
        /// are passed, with the baud rate as a string.
        /// </summary>
        public void Start(string? port, string baudRate)
        {
            var startMethod = _device.GetType().GetMethod("StartMonitoring", BindingFlags.Public | BindingFlags.Instance);
            if (startMethod is null)
            {
                return;
            }

            var parameters = startMethod.GetParameters();
            if (parameters.Length >= 3)
            {
                startMethod.Invoke(_device, new object[] { port!, baudRate, IntPtr.Zero });
                return;
            }

            startMethod.Invoke(_device, new object[] { port!, baudRate });
        }

        /// <summary>
        /// Removes every recorded handler, and a failure on one doesn't stop the rest. It then
        /// invokes StopMonitoring if it exists. Because the list is cleared, a second call removes
        /// nothing but invokes StopMonitoring again.
        /// </summary>
        public void Dispose()
        {
            foreach (var subscription in _subscriptions)
            {
                try
                {
                    subscription.Event.RemoveEventHandler(subscription.Target, subscription.Handler);
                }
                catch
                {
                    // Ignore unsubscription issues from the legacy driver.
                }
            }

            _subscriptions.Clear();

            try
            {
                _device.GetType().GetMethod("StopMonitoring", BindingFlags.Public | BindingFlags.Instance)?.Invoke(_device, null);
            }
            catch
            {
                // Ignore driver shutdown errors to keep the application responsive.
            }
        }

        /// <summary>
        /// Reads the Lines collection once, so lines added to it later are never subscribed.
        /// </summary>
        private void SubscribeLineEvents()
        {
            var linesProperty = _device.GetType().GetProperty("Lines", BindingFlags.Instance | BindingFlags.Public);
            if (linesProperty?.GetValue(_device) is not System.Collections.IEnumerable lines)
            {
                return;
            }

            foreach (var line in lines)
            {
                if (line is null)
                {
                    continue;
                }

                Subscribe(line, "StatusChanged", nameof(HandleStatusChanged));
                Subscribe(line, "NumberChanged", nameof(HandleNumberChanged));
            }
        }

        /// <summary>
        /// Returns silently when the event is missing or no bridge can be built. Only handlers that
        /// were actually added are recorded for Dispose.
        /// </summary>
        private void Subscribe(object target, string eventName, string handlerName)
        {
            var eventInfo = target.GetType().GetEvent(eventName, BindingFlags.Instance | BindingFlags.Public);
            if (eventInfo?.EventHandlerType is null)
            {
                return;
            }

            var handler = BuildEventBridge(eventInfo.EventHandlerType, handlerName);
            if (handler is null)
            {
                return;
            }

            eventInfo.AddEventHandler(target, handler);
            _subscriptions.Add(new CallerIdEventSubscription(target, eventInfo, handler));
        }

        /// <summary>
        /// Compiles a delegate of the event's own type that calls the named private handler on this
        /// session. It passes the event's first two arguments converted to object and ignores any
        /// further parameters. For a (sender, e) signature, sender becomes the handler's first
        /// argument and e its second. Event types with fewer than two parameters get no bridge.
        /// </summary>
        private Delegate? BuildEventBridge(Type delegateType, string handlerName)
        {
            var invokeMethod = delegateType.GetMethod("Invoke");
            // GetType() is this sealed session type, so NonPublic finds the private handlers
            // declared below.
            var handlerMethod = GetType().GetMethod(handlerName, BindingFlags.Instance | BindingFlags.NonPublic);

            if (invokeMethod is null || handlerMethod is null)
            {
                return null;
            }

            var parameters = invokeMethod.GetParameters()
                .Select(parameter => System.Linq.Expressions.Expression.Parameter(parameter.ParameterType, parameter.Name))
                .ToArray();

            if (parameters.Length < 2)
            {
                return null;
            }

            var call = System.Linq.Expressions.Expression.Call(
                System.Linq.Expressions.Expression.Constant(this),
                handlerMethod,
                System.Linq.Expressions.Expression.Convert(parameters[0], typeof(object)),
                System.Linq.Expressions.Expression.Convert(parameters[1], typeof(object)));

            return System.Linq.Expressions.Expression.Lambda(delegateType, call, parameters).Compile();
        }

        /// <summary>
        /// Ignores lines whose LineNumber is not positive. That includes lines without the
        /// property, because ReadIntProperty returns 0 for them. Passes the status, then the
        /// number, and the number may be null here.
        /// </summary>
        private void HandleStatusChanged(object sender, object previous)
        {
            var lineNumber = ReadIntProperty(sender, "LineNumber");
            if (lineNumber <= 0)
            {
                return;
            }

            _onStatusChanged(
                lineNumber,
                ReadStatus(sender),
                ReadStringProperty(sender, "Number"));
        }

        /// <summary>
        /// Uses the same line filter as HandleStatusChanged but passes the number first and the
        /// status second, and a missing number becomes an empty string.
        /// </summary>
        private void HandleNumberChanged(object sender, object previous)
        {
            var lineNumber = ReadIntProperty(sender, "LineNumber");
            if (lineNumber <= 0)
            {
                return;
            }

            _onNumberChanged(
                lineNumber,
                ReadStringProperty(sender, "Number") ?? string.Empty,
                ReadStatus(sender));
        }

        /// <summary>
        /// Takes an int or long directly and otherwise parses the value's text. A missing property,
        /// a null value or text that won't parse gives 0; for example "3" gives 3 and "L3" gives 0.
        /// </summary>
        private static int ReadIntProperty(object target, string propertyName)
        {
            var value = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(target);
            return value switch
            {
                int intValue => intValue,
                long longValue => (int)longValue,
                _ => int.TryParse(value?.ToString(), out var parsed) ? parsed : 0
            };
        }

        private static string? ReadStringProperty(object target, string propertyName)
            => target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(target)?.ToString();

        /// <summary>
        /// Never returns null: a missing Status property or null value becomes an empty string.
        /// </summary>
        private static string ReadStatus(object target)
            => target.GetType().GetProperty("Status", BindingFlags.Instance | BindingFlags.Public)?.GetValue(target)?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Pairs the event source with the EventInfo and the exact delegate that was added, which
    /// RemoveEventHandler needs.
    /// </summary>
    internal sealed class CallerIdEventSubscription
    {
        public CallerIdEventSubscription(object target, EventInfo @event, Delegate handler)
        {
            Target = target;
            Event = @event;
            Handler = handler;
        }

        public object Target { get; }
        public EventInfo Event { get; }
        public Delegate Handler { get; }
    }

    /// <summary>
    /// DisplayName falls back to Key when the driver reports no name.
    /// </summary>
    internal sealed class CallerIdModelDescriptor
    {
        public CallerIdModelDescriptor(string key, string displayName)
        {
            Key = key;
            DisplayName = displayName;
        }

        public string Key { get; }
        public string DisplayName { get; }
    }
}
