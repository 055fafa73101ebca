/*
 * Connects face-recognition access devices, reached through an SDK server, with a remote web API
 * and a local database of member face samples. StartTiamServer starts the SDK on a port, attaches
 * its callbacks, and loads the API device list and the cached members. Each device that connects
 * becomes a DeviceInfoVM in DeviceLists. On every recognition event, RealTimeTraffic matches the
 * user to a cached member and an API device, applies a repeat-entry delay, posts the detection to
 * the web API and writes the decision back into the traffic object. Face images are stored on disk
 * and in the database, then pushed to devices that share the source device's organization and sale
 * unit. Nearly all state sits in static fields, so every instance shares the SDK, caches, token
 * and log location.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Paliz.Sdk.Tiam;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web.Hosting;
using System.Windows.Input;
using AlreLix.Configuration;
using AlreLix.Ef;
using AlreLix.Models;
using AlreLix.Models.Paliz;
using AlreLix.Models.Tiam;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    /// <summary>
    /// Implements ITiamService and raises PropertyChanged for DeviceLists and Users. Both
    /// properties wrap static fields, so a set on one instance changes what every instance reads,
    /// but only that instance's subscribers are notified.
    /// </summary>
    public class TiamService : ITiamService, INotifyPropertyChanged
    {
        // class properties
        public ObservableCollection<DeviceInfoVM> DeviceLists
        {
            get => _deviceLists;
            set
            {
                // This is a reference comparison. Assigning the same collection raises nothing,
                // while assigning a new one replaces the shared static field and notifies.
                if (_deviceLists != value)
                {
                    _deviceLists = value;
                    OnPropertyChanged(nameof(DeviceLists));
                }
            }
        }
        public ObservableCollection<UserVM> Users
        {
            get => _users;
            set
            {
                if (_users != value)
                {
                    _users = value;
                    OnPropertyChanged(nameof(Users));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Builds a status snapshot from the shared static state. The device count uses the
        /// connected-device collection and falls back to the API device list only when _deviceLists
        /// is null, so an empty but non-null collection gives 0 rather than the API count.
        /// IsRunning is false until an SDK instance exists and reports itself initialized.
        /// </summary>
        private static TiamServerStatus CreateServerStatus()
        {
            int deviceCount = _deviceLists?.Count
                ?? _accessControlDevices?.Count
                ?? 0;

            return new TiamServerStatus
            {
                IsRunning = _sdk?.IsInitializer ?? false,
                Port = _tiamPortNumber,
                ConnectedDeviceCount = deviceCount,
                RegisteredUserCount = _fingerPrintEntities?.Count ?? 0,
                Timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Joins each connected device with the API device whose deviceCode equals its serial.
        /// Without a match, name and IP stay null, Port falls back to the server port and HasGate
        /// is false. Connected devices the API does not know are still listed, but API devices that
        /// never connected are not.
        /// </summary>
        private static IReadOnlyList<TiamDeviceSummary> BuildDeviceSummaries()
        {
            var summaries = new List<TiamDeviceSummary>();
            if (_deviceLists != null)
            {
                foreach (var device in _deviceLists)
                {
                    // When the API list is null, metadata is null for every device and only
                    // SDK-reported fields are filled.
                    var metadata = _accessControlDevices?.FirstOrDefault(d => d.deviceCode == device.DeviceSerial);
                    summaries.Add(new TiamDeviceSummary
                    {
                        DeviceSerial = device.DeviceSerial,
                        DeviceModel = device.DeviceModel,
                        TrafficCount = device.TrafficCount,
                        NewTrafficCount = device.NewTrafficCount,
                        UserCount = device.UserCount,
                        MaxUserCount = device.MaxUserCount,
                        DeviceName = metadata?.name,
                        IpAddress = metadata?.ip,
                        Port = metadata?.port ?? _tiamPortNumber,
                        HasGate = metadata?.hasGate ?? false
                    });
                }
            }

            return summaries.AsReadOnly();
        }

        public void DoWork()
        {
        }

        /// <summary>
        /// Starts the SDK server once and reports its status. A port of zero or below fails before
        /// any state changes. If an initialized SDK already exists, the setup block is skipped and
        /// the current status is returned, so a later call with another port keeps the old one.
        /// </summary>
        public OperationResult<TiamServerStatus> StartTiamServer(int portNumber)
        {
            UpdateBasePath();
            if (portNumber <= 0)
            {
                return OperationResult<TiamServerStatus>.CreateFailure("شماره پورت تیام مشخص نشده است.");
            }

            try
            {
                // Setup runs when no SDK exists or the existing one never finished initializing;
                // in the second case a new SDKTiam replaces it and gets fresh handlers.
                if (_sdk == null || !_sdk.IsInitializer)
                {
                    AppendLog($"StartTiamServer invoked at {DateTime.Now:O}");
                    // The delay is fetched before the SDK starts, so the repeat-entry window used
                    // by IsAccessAllowed is in place before the first traffic event.
                    ApplyDelaySetting();
                    _sdk = new SDKTiam();
                    // New collections drop devices and users from any earlier SDK instance.
                    // Devices come back one by one as OnConnected fires for them.
                    DeviceLists = new ObservableCollection<DeviceInfoVM>();
                    Users = new ObservableCollection<UserVM>();
                    _tiamPortNumber = portNumber;
                    _sdk.OnConnected += OnConnected;
                    _sdk.OnDisconnected += OnDisconnected;
                    _sdk.OnNewUserDevice += NewUserInDevice;
                    _sdk.OnRealTimeTraffic += RealTimeTraffic;
                    _sdk.OnLogSystem += OnSdkLog;
                    // The port is narrowed to ushort with no range check, so 70000 becomes 4464
                    // (70000 minus 65536). Handlers are attached before this call, so events
                    // raised right after startup already have a subscriber.
                    _sdk.Initializer((ushort)_tiamPortNumber);
                    // Loads the API device list and, only when that list is non-empty, the member
                    // cache from the database.
                    GetAllMembers();
                }

                var status = CreateServerStatus();
                // Success is returned even when IsRunning is false. Only the message differs, so
                // callers must read status.IsRunning rather than rely on the success flag.
                var message = status.IsRunning ? "اتصال دستگاه تیام برقرار است." : "اتصال دستگاه تیام برقرار نشد.";
                return OperationResult<TiamServerStatus>.CreateSuccess(status, message);
            }
            catch (Exception ex)
            {
                LogException(nameof(StartTiamServer), ex);
                // Uses the exception text as the failure message when it has any, and a fixed
                // message otherwise.
                return OperationResult<TiamServerStatus>.CreateFailure(string.IsNullOrWhiteSpace(ex.Message) ? "خطا در راه اندازی تیام." : ex.Message);
            }
        }

        /// <summary>
        /// Always returns success. Whether the server runs is reported only through the status and
        /// the message.
        /// </summary>
        public OperationResult<TiamServerStatus> GetServerStatus()
        {
            var status = CreateServerStatus();
            var message = status.IsRunning
                ? "سرویس تیام فعال است."
                : "سرویس تیام غیرفعال است.";

            return OperationResult<TiamServerStatus>.CreateSuccess(status, message);
        }

        /// <summary>
        /// An empty summary list is still a success, with a different message.
        /// </summary>
        public OperationResult<IReadOnlyList<TiamDeviceSummary>> GetDeviceSummaries()
        {
            var summaries = BuildDeviceSummaries();
            var message = summaries.Count > 0
                ? "اطلاعات دستگاه\u200Cها بازیابی شد."
                : "هیچ دستگاه فعالی یافت نشد.";

            return OperationResult<IReadOnlyList<TiamDeviceSummary>>.CreateSuccess(summaries, message);
        }

        /// <summary>
        /// Sends each cached member that has a face file name to its permitted devices, one member
        /// at a time. It reads _fingerPrintEntities, not the database, so members appear here only
        /// after ReceiveData or Paliz_GetAllFingerPrint has filled the cache.
        /// </summary>
        public async Task<OperationResult<TiamSyncResult>> SendAllMembersAsync()
        {
            UpdateBasePath();
            try
            {
                var eligibleMembers = _fingerPrintEntities
                    .Where(m => m != null && !string.IsNullOrWhiteSpace(m.fileName))
                    .ToList();

                if (eligibleMembers.Count == 0)
                {
                    return OperationResult<TiamSyncResult>.CreateSuccess(new TiamSyncResult(), "عضوی برای ارسال وجود ندارد.");
                }

                var sentCodes = new List<string>();
                // A member counts as successful when at least one device accepted its face. For
                // example, 5 eligible members of which 3 were accepted give RequestedMembers 5 and
                // SuccessfulMembers 3.
                foreach (var member in eligibleMembers)
                {
                    if (await SendMemberToAllowedDevicesAsync(member))
                    {
                        sentCodes.Add(member.memberCode);
                    }
                }

                // The message text is the same whatever the success count, so callers judge the
                // outcome from SuccessfulMembers.
                return OperationResult<TiamSyncResult>.CreateSuccess(new TiamSyncResult
                {
                    RequestedMembers = eligibleMembers.Count,
                    SuccessfulMembers = sentCodes.Count,
                    MemberCodes = sentCodes
                }, "اطلاعات تمامی اعضاء ارسال شد.");
            }
            catch (Exception ex)
            {
                LogException(nameof(SendAllMembersAsync), ex);
                return OperationResult<TiamSyncResult>.CreateFailure("خطا در ارسال اطلاعات اعضاء.");
            }
        }

        /// <summary>
        /// Sends one member, read fresh from the database rather than the cache, so a member saved
        /// but not yet cached can still be sent.
        /// </summary>
        public async Task<OperationResult<TiamSyncResult>> SendMemberAsync(string memberCode)
        {
            UpdateBasePath();
            if (string.IsNullOrWhiteSpace(memberCode))
            {
                return OperationResult<TiamSyncResult>.CreateFailure("کد عضویت مشخص نشده است.");
            }

            try
            {
                var member = GetMemberFromDataBase(memberCode);
                if (member == null)
                {
                    return OperationResult<TiamSyncResult>.CreateFailure($"عضو با کد {memberCode} یافت نشد.");
                }

                // A send that reached no device still returns success; the result then has
                // SuccessfulMembers 0 and an empty MemberCodes list.
                var sent = await SendMemberToAllowedDevicesAsync(member);
                return OperationResult<TiamSyncResult>.CreateSuccess(new TiamSyncResult
                {
                    RequestedMembers = 1,
                    SuccessfulMembers = sent ? 1 : 0,
                    MemberCodes = sent ? new List<string> { memberCode } : new List<string>()
                }, "اطلاعات عضو ارسال شد.");
            }
            catch (Exception ex)
            {
                LogException(nameof(SendMemberAsync), ex);
                return OperationResult<TiamSyncResult>.CreateFailure("خطا در ارسال اطلاعات عضو.");
            }
        }
        /// <summary>
        /// Clears the repeat-entry history, then loads devices and members only when no device list
        /// is cached yet. Once a non-empty device list exists, later calls neither refresh devices
        /// nor reload members; they only clear the history.
        /// </summary>
        public void GetAllMembers()
        {
            UpdateBasePath();
            try
            {
                // Because this runs on server start, a restart forgets recent entries and the
                // delay check begins empty.
                _deviceEventTimes = new List<DeviceEventTime>();
                if (_accessControlDevices == null || _accessControlDevices.Count == 0)
                {
                    _accessControlDevices = GetDeviceList();
                    if (_accessControlDevices != null && _accessControlDevices.Count > 0)
                    {
                        // With no devices returned, the member cache is left as it was.
                        ReceiveData();
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(nameof(GetAllMembers), ex);
            }
        }
        /// <summary>
        /// Null becomes an empty string. SaveImageFileOnTheDisk then falls back to the default
        /// folder under the base directory, while SendMemberToAllowedDevicesAsync combines the
        /// empty address with the file name, which resolves against the current directory.
        /// </summary>
        public void SetImagesAddress(string imagesAddress)
        {
            _imagesAddress = imagesAddress ?? string.Empty;
        }

        // Event
        public bool RealTimeTraffic(ITraffic traffic)
        {
            UpdateBasePath();
            // Message is cleared first so early returns leave no stale text; Access is not reset
            // here and keeps whatever the SDK set.
            traffic.Message = string.Empty;
            try
            {
                var webServiceURL = ConfigurationManager.AppSettings["WebServiceURL"];
                var apiType = ConfigurationManager.AppSettings["ApiType"];
                // Without both settings the event is rejected before any lookup, with Access left
                // as the SDK set it.
                if (string.IsNullOrEmpty(webServiceURL) || string.IsNullOrEmpty(apiType))
                {
                    return false;
                }

                // Loads the member cache lazily. If the database holds no rows, this reload runs
                // again on every event.
                if (_fingerPrintEntities == null || _fingerPrintEntities.Count == 0)
                {
                    ReceiveData();
                }

                AppendLog($"RealTimeTraffic -  _AllFingerPrintEntityListCount : {_fingerPrintEntities.Count} Time : {DateTime.Now}");
                var userId = traffic.UserID.ToString();
                // The numeric user id is compared as text, so a stored code with leading zeros
                // such as "0042" never matches id 42.
                var member = _fingerPrintEntities.FirstOrDefault(m => m.memberCode == userId);
                if (member == null)
                {
                    traffic.Access = false;
                    traffic.Message = "عدم تطبیق";
                    AppendTrafficLog(traffic);
                    return true;
                }

                // GetDeviceList returns the cached list when it is non-empty, so the API is
                // queried only while the cache is null or empty.
                _accessControlDevices = GetDeviceList();
                // The device serial reported by the SDK must equal an API deviceCode. An unknown
                // device denies access and shows the member's name.
                var accessDevice = _accessControlDevices?.Find(d => d.deviceCode == traffic.Device.Serial);
                if (accessDevice == null)
                {
                    traffic.Access = false;
                    traffic.Message = member.memberFullName;
                    AppendTrafficLog(traffic);
                    return true;
                }

                // The event is stamped with local time. IsAccessAllowed compares it with earlier
                // stamps of the same member.
                var currentEvent = new DeviceEventTime
                {
                    MemberCode = member.memberCode,
                    EventTime = DateTime.Now
                };

                // On rejection IsAccessAllowed has already set Access and Message, logged, and
                // notified the API, so this method only returns.
                if (!IsAccessAllowed(member, accessDevice, currentEvent, apiType, traffic))
                {
                    return false;
                }

                // Matching here is exact and case-sensitive. Any other value, including a
                // differently cased one, leaves the path empty, and the event returns false after
                // the delay history was already updated.
                var relative = apiType switch
                {
                    "gymsoft" => "/api/device-detect",
                    "cgym" => "/api/remote/device",
                    _ => string.Empty
                };

                var url = relative;

                if (string.IsNullOrEmpty(url))
                {
                    return false;
                }

                // Body sent to the detect endpoint. The identify type is always "face" and the
                // device is identified by its API code.
                var payload = new JObject
                {
                    ["code"] = member.memberCode,
                    ["deviceId"] = accessDevice.deviceCode,
                    ["identifyType"] = "face"
                };

                // A synchronous POST made inside the SDK callback. An HTTP error throws and is
                // handled by the catch below, which returns true without Access being set here.
                var response = PostJson(webServiceURL + url, payload);

                // For "cgym" access follows the device's hasGate flag, and for "gymsoft" it
                // follows the HasGate app setting. Convert.ToBoolean accepts only "true" or
                // "false" text, so a value such as "1" throws and ends in the catch.
                if (apiType == "cgym")
                {
                    traffic.Access = accessDevice.hasGate;
                }
                else if (apiType == "gymsoft")
                {
                    var hasGateFlag = ConfigurationManager.AppSettings["HasGate"];
                    traffic.Access = !string.IsNullOrEmpty(hasGateFlag) && Convert.ToBoolean(hasGateFlag);
                }

                // A locker number in the response takes precedence over a message. With an empty
                // response body, response is null and the member's full name is shown.
                var cupboardToken = response?.GetValue("lockerNumber");
                if (cupboardToken != null)
                {
                    traffic.Message = $"درب کمد {cupboardToken} باز شد";
                }
                else
                {
                    var messageToken = response?.GetValue("message");
                    traffic.Message = messageToken != null ? messageToken.ToString() : member.memberFullName;
                }

                // Only this successful path stores the event in _traffic.
                _traffic = traffic;
                AppendTrafficLog(traffic);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions still return true. The log includes the user id and whatever message
                // was set before the failure.
                LogDetailedException(nameof(RealTimeTraffic), ex, traffic);
                return true;
            }
        }

        private void NewUserInDevice(IDevice device, User user)
        {
        }

        private void OnDisconnected(Paliz.Sdk.Tiam.IDevice device)
        {
        }

        /// <summary>
        /// Device details are fetched without awaiting, so the callback returns true at once.
        /// Failures are caught and logged inside GetDeviceInfoAsync.
        /// </summary>
        private bool OnConnected(Paliz.Sdk.Tiam.IDevice device)
        {
            _ = GetDeviceInfoAsync(device);
            return true;
        }

        /// <summary>
        /// Creates or refreshes the view model for a connected device. An existing entry with the
        /// same serial is updated in place, so a reconnect does not add a duplicate. A new entry is
        /// a DeviceAction whose command events are wired to this service's device handlers.
        /// </summary>
        private async Task GetDeviceInfoAsync(IDevice device)
        {
            UpdateBasePath();
            try
            {
                // A null info result leaves the device out of DeviceLists, so it cannot be
                // targeted by the send methods that look devices up there.
                var sdkDeviceInfo = await device.GetDeviceInfoAsync();
                if (sdkDeviceInfo == null)
                {
                    return;
                }

                var vm = DeviceLists.FirstOrDefault(d => d.DeviceSerial == device.Serial);
                var isNew = vm == null;
                if (isNew)
                {
                    var action = new DeviceAction();
                    action.OnReceiveTraffic += ReceiveTraffic;
                    action.OnCleanAllUser += OnCleanAllUser;
                    action.OnReceiveUser += OnReceiveUser;
                    action.OnSendUser += OnSendUser;
                    vm = action;
                }

                if (vm == null)
                {
                    return;
                }

                vm.TrafficCount = sdkDeviceInfo.TrafficCount;
                vm.MaxTrafficCount = sdkDeviceInfo.MaxTrafficStorage;
                vm.NewTrafficCount = sdkDeviceInfo.NewTrafficCount;
                vm.UserCount = sdkDeviceInfo.UserCount;
                vm.MaxUserCount = sdkDeviceInfo.MaxUserStorage;
                vm.DeviceModel = sdkDeviceInfo.ModelName;
                // All fields are set before Add, so observers of DeviceLists see a fully filled
                // entry.
                vm.DeviceSerial = device.Serial;

                if (isNew)
                {
                    DeviceLists.Add(vm);
                }
            }
            catch (Exception ex)
            {
                LogException(nameof(GetDeviceInfoAsync), ex);
            }
        }

        /// <summary>
        /// Asks the SDK device for all of its logs, passing null for both arguments; the awaited
        /// result is discarded. A device with this serial that the SDK no longer knows is ignored.
        /// </summary>
        private async void ReceiveTraffic(DeviceInfoVM device)
        {
            var targetDevice = _sdk?[device.DeviceSerial];
            if (targetDevice == null)
            {
                return;
            }

            await targetDevice.GetAllLogsAsync(null, null);
        }

        /// <summary>
        /// Deletes only the users selected in Users, one at a time, with
        /// IdentificationType.Invalid. When none are selected, every user on the device is wiped
        /// with CleanUserAsync.
        /// </summary>
        private async void OnCleanAllUser(DeviceInfoVM device)
        {
            var deviceSdk = _sdk?[device.DeviceSerial];
            if (deviceSdk == null)
            {
                return;
            }

            var selectedUsers = Users.Where(u => u.IsSelected).ToList();
            if (selectedUsers.Count > 0)
            {
                foreach (var user in selectedUsers)
                {
                    await deviceSdk.DeleteUserAsync(new User(user.Code, IdentificationType.Invalid));
                }
            }
            else
            {
                await deviceSdk.CleanUserAsync();
            }
        }

        /// <summary>
        /// Reloads Users from one device. The list is cleared before the fetch, so it stays empty
        /// if the SDK returns null. Records that share a UserID are merged into one UserVM that
        /// collects their identification types.
        /// </summary>
        private async void OnReceiveUser(DeviceInfoVM device)
        {
            var deviceSdk = _sdk?[device.DeviceSerial];
            if (deviceSdk == null)
            {
                return;
            }

            Users.Clear();
            var users = await deviceSdk.GetUserListsAsync();
            if (users == null)
            {
                return;
            }

            try
            {
                // The SDK enumerator is either awaited or advanced synchronously, depending on
                // IsAwaitable. Either way, the loop ends when no record is left.
                while (users.IsAwaitable ? await users : users.MoveNext())
                {
                    var current = users.Current;
                    var userVm = Users.FirstOrDefault(u => u.Code == current.UserID);
                    if (userVm != null)
                    {
                        // Adding a type to an existing user calls Update so its IsX flags are
                        // recomputed for bindings.
                        userVm.IdentificationTypes.Add(current.IdentificationType);
                        userVm.Update();
                        continue;
                    }

                    // Each new user keeps the device it came from. The OnGet handlers later use
                    // DeviceInfo.DeviceSerial to find the SDK device.
                    var vm = new UserAction
                    {
                        Code = current.UserID,
                        Name = current.Name,
                        IsAdmin = current.Admin,
                        DeviceInfo = device
                    };
                    vm.OnGetPassword += OnGetPassword;
                    vm.OnGetCard += OnGetCard;
                    vm.OnGetFingerprint += OnGetFingerprint;
                    vm.OnGetFace += OnGetFace;
                    vm.IdentificationTypes.Add(current.IdentificationType);
                    Users.Add(vm);
                }
            }
            catch (Exception ex)
            {
                LogException(nameof(OnReceiveUser), ex);
            }
        }

        /// <summary>
        /// Writes each selected user to the device with one SetUserInfoAsync call per credential
        /// that has a value. Each call fills only that credential's slot in the User constructor,
        /// together with the matching IdentificationType. Credentials that were never fetched stay
        /// null and are skipped.
        /// </summary>
        private async void OnSendUser(DeviceInfoVM device)
        {
            var deviceSdk = _sdk?[device.DeviceSerial];
            if (deviceSdk == null)
            {
                return;
            }

            var selectedUsers = Users.Where(u => u.IsSelected).ToList();
            foreach (var user in selectedUsers)
            {
                if (user.Password != null)
                {
                    var passwordUser = new User(null, null, user.Password, null, user.Code, user.Name, null, user.IsAdmin, true, VerifyMode.Invalid, IdentificationType.Password);
                    await deviceSdk.SetUserInfoAsync(passwordUser);
                }

                if (user.Card != null)
                {
                    var cardUser = new User(null, null, null, user.Card, user.Code, user.Name, null, user.IsAdmin, true, VerifyMode.Invalid, IdentificationType.Card);
                    await deviceSdk.SetUserInfoAsync(cardUser);
                }

                if (user.Finger != null)
                {
                    // The finger slot index advances only when the device accepts a template, so
                    // the next template reuses a rejected slot. Three templates where the second
                    // fails go to Finger0, Finger1 and Finger1.
                    var index = 0;
                    foreach (var finger in user.Finger)
                    {
                        // Finger0 plus index assumes consecutive enum values, matching the Finger0
                        // to Finger9 range checks elsewhere. More than ten accepted templates
                        // would produce values past Finger9.
                        var fingerUser = new User(null, finger, null, null, user.Code, user.Name, null, user.IsAdmin, true, VerifyMode.Invalid, IdentificationType.Finger0 + index);
                        if (await deviceSdk.SetUserInfoAsync(fingerUser))
                        {
                            index++;
                        }
                    }
                }

                if (user.Face != null)
                {
                    var faceUser = new User(user.Face, null, null, null, user.Code, user.Name, null, user.IsAdmin, true, VerifyMode.Invalid, IdentificationType.Face);
                    await deviceSdk.SetUserInfoAsync(faceUser);
                }
            }
        }

        /// <summary>
        /// Fetches the face for the user's code from the device the user was listed from. A null
        /// result leaves Face unset, and Update refreshes the IsX flags.
        /// </summary>
        private async void OnGetFace(UserVM user)
        {
            var targetDevice = _sdk?[user.DeviceInfo.DeviceSerial];
            if (targetDevice == null)
            {
                return;
            }

            var faceUser = await targetDevice.GetUserInfoAsync(user.Code, IdentificationType.Face);
            if (faceUser == null)
            {
                return;
            }

            user.Face = faceUser.Face;
            user.Update();
        }

        /// <summary>
        /// Fetches every finger template the device listed for this user. The array is sized by the
        /// count of finger types, and a failed fetch leaves its slot empty at the end. For Finger0,
        /// Finger3 and Finger5 with Finger3 failing, the result is [f0, f5, null].
        /// </summary>
        private async void OnGetFingerprint(UserVM user)
        {
            var deviceSdk = _sdk?[user.DeviceInfo.DeviceSerial];
            if (deviceSdk == null)
            {
                return;
            }

            var fingerCount = user.IdentificationTypes.Count(type => type >= IdentificationType.Finger0 && type <= IdentificationType.Finger9);
            user.Finger = new byte[fingerCount][];
            var index = 0;
            foreach (var identificationType in user.IdentificationTypes.Where(type => type >= IdentificationType.Finger0 && type <= IdentificationType.Finger9))
            {
                var fingerUser = await deviceSdk.GetUserInfoAsync(user.Code, identificationType);
                if (fingerUser?.Finger != null)
                {
                    user.Finger[index++] = fingerUser.Finger;
                }
            }

            user.Update();
        }

        /// <summary>
        /// Same pattern as OnGetFace, for the card value.
        /// </summary>
        private async void OnGetCard(UserVM user)
        {
            var targetDevice = _sdk?[user.DeviceInfo.DeviceSerial];
            if (targetDevice == null)
            {
                return;
            }

            var cardUser = await targetDevice.GetUserInfoAsync(user.Code, IdentificationType.Card);
            if (cardUser == null)
            {
                return;
            }

            user.Card = cardUser.Card;
            user.Update();
        }

        /// <summary>
        /// Same pattern as OnGetFace, for the numeric password.
        /// </summary>
        private async void OnGetPassword(UserVM user)
        {
            var targetDevice = _sdk?[user.DeviceInfo.DeviceSerial];
            if (targetDevice == null)
            {
                return;
            }

            var passwordUser = await targetDevice.GetUserInfoAsync(user.Code, IdentificationType.Password);
            if (passwordUser == null)
            {
                return;
            }

            user.Password = passwordUser.Password;
            user.Update();
        }

        /// <summary>
        /// Only a non-negative value from the API replaces _timeDifferenceForUser. A failed or
        /// missing fetch keeps the previous value, which starts at 5 seconds.
        /// </summary>
        private static void ApplyDelaySetting()
        {
            var delaySetting = GetDelaySettingFromApi();
            if (delaySetting.HasValue && delaySetting.Value >= 0)
            {
                _timeDifferenceForUser = delaySetting.Value;
            }
        }

        /// <summary>
        /// Reads the repeat-entry delay through an unauthenticated GET on an endpoint chosen by api
        /// type. It takes "delay-time" from the JSON object and parses it as an integer, so "10"
        /// gives 10 while "10.5", a missing key or empty content give null. Every failure is logged
        /// and returns null.
        /// </summary>
        private static int? GetDelaySettingFromApi()
        {
            try
            {
                var config = GetApiConfiguration();
                if (config == null)
                {
                    return null;
                }

                var (webServiceUrl, apiType) = config.Value;
                // Api types with no delay endpoint return null, and the default delay stays in
                // effect.
                var relativeEndpoint = ResolveDelayEndpoint(apiType);
                if (string.IsNullOrEmpty(relativeEndpoint))
                {
                    return null;
                }

                var requestUrl = CombineUrl(webServiceUrl, relativeEndpoint);
                var request = CreateHttpRequest(requestUrl, WebRequestMethods.Http.Get);
                using var response = (HttpWebResponse)request.GetResponse();
                using var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null);
                var content = reader.ReadToEnd();
                if (string.IsNullOrEmpty(content))
                {
                    return null;
                }

                var json = JsonConvert.DeserializeObject<JObject>(content);
                var rawValue = json?.GetValue("delay-time")?.ToString();
                return int.TryParse(rawValue, out var delayTime) ? delayTime : null;
            }
            catch (Exception ex)
            {
                LogException(nameof(GetDelaySettingFromApi), ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the shared device list and loads it from the API only while it is null or empty.
        /// The lock keeps concurrent callers from loading at the same time. A failed load (null)
        /// keeps the old value, while a successful empty list is stored and retried on the next
        /// call.
        /// </summary>
        private static List<AccessControlDevice> GetDeviceList()
        {
            lock (DeviceLock)
            {
                if (_accessControlDevices == null || _accessControlDevices.Count == 0)
                {
                    var devices = LoadDevicesFromApi();
                    if (devices != null)
                    {
                        _accessControlDevices = devices;
                    }
                }

                return _accessControlDevices;
            }
        }

        /// <summary>
        /// Fetches the device list with a bearer token, trying at most twice. A 401 clears the
        /// token, so the second attempt logs in again. It returns null when settings, endpoint or
        /// login are missing, after two 401s, or on any other error. An empty body gives an empty
        /// list.
        /// </summary>
        private static List<AccessControlDevice> LoadDevicesFromApi()
        {
            try
            {
                var config = GetApiConfiguration();
                if (config == null)
                {
                    return null;
                }

                var (webServiceUrl, apiType) = config.Value;
                var relativeEndpoint = ResolveDeviceEndpoint(apiType);
                if (string.IsNullOrEmpty(relativeEndpoint))
                {
                    return null;
                }

                var requestUrl = CombineUrl(webServiceUrl, relativeEndpoint);
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    if (!EnsureAccessToken())
                    {
                        return null;
                    }

                    try
                    {
                        using var response = (HttpWebResponse)CreateHttpRequest(requestUrl, WebRequestMethods.Http.Get, true).GetResponse();
                        // GetResponse normally throws WebException for a 401, which the catch
                        // below handles; this check covers a 401 that is returned instead of
                        // thrown.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            ClearAccessToken();
                            continue;
                        }

                        using var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null);
                        var responseText = reader.ReadToEnd();
                        if (string.IsNullOrEmpty(responseText))
                        {
                            return new List<AccessControlDevice>();
                        }

                        var result = JsonConvert.DeserializeObject<JArray>(responseText);
                        // Entries are parsed according to the api type.
                        return result == null ? new List<AccessControlDevice>() : ParseDevices(result, apiType);
                    }
                    catch (WebException webException) when ((webException.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ClearAccessToken();
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(nameof(LoadDevicesFromApi), ex);
            }

            return null;
        }

        /// <summary>
        /// Converts API JSON into device records. Non-object entries are skipped, and missing
        /// fields become 0, false or an empty string. A "gymsoft" api type, matched in any case,
        /// reads name and ip. Every other type reads title and ipAddress, plus hasGate and the unit
        /// ids derived from schedules.
        /// </summary>
        private static List<AccessControlDevice> ParseDevices(JArray devices, string apiType)
        {
            var result = new List<AccessControlDevice>();
            foreach (var token in devices)
            {
                if (!(token is JObject job))
                {
                    continue;
                }

                var device = new AccessControlDevice
                {
                    id = job.Value<int?>("id") ?? 0,
                    deviceOperation = job.Value<string>("deviceOperation") ?? string.Empty,
                    deviceType = job.Value<string>("deviceType") ?? job.Value<string>("type") ?? string.Empty,
                    deviceCode = job.Value<string>("deviceCode") ?? string.Empty
                };

                if (string.Equals(apiType, "gymsoft", StringComparison.OrdinalIgnoreCase))
                {
                    device.name = job.Value<string>("name") ?? string.Empty;
                    device.ip = job.Value<string>("ip") ?? string.Empty;
                    device.port = job.Value<int?>("port") ?? 0;
                }
                else
                {
                    device.name = job.Value<string>("title") ?? string.Empty;
                    device.ip = job.Value<string>("ipAddress") ?? string.Empty;
                    device.port = job.Value<int?>("port") ?? 0;
                    device.hasGate = job.Value<bool?>("hasGate") ?? false;
                    device.organizationUnits = ExtractScheduleId(job, "organizationUnit");
                    device.saleUnits = ExtractScheduleId(job, "saleUnit");
                }

                result.Add(device);
            }

            return result;
        }

        /// <summary>
        /// Walks the device's schedules and reads the "id" of the named unit object in each. The
        /// last schedule that has one wins, so ids 3 then 7 give "7". No schedules give an empty
        /// string, and the unit-matching in the face sync methods treats two empty strings as
        /// equal.
        /// </summary>
        private static string ExtractScheduleId(JObject deviceInfo, string propertyName)
        {
            var schedules = NormalizeToArray(deviceInfo.GetValue("schedules"));
            if (schedules == null)
            {
                return string.Empty;
            }

            var value = string.Empty;
            foreach (var schedule in schedules)
            {
                var scheduleInfo = NormalizeToObject(schedule);
                var property = NormalizeToObject(scheduleInfo?.GetValue(propertyName))?.Value<int?>("id");
                if (property.HasValue)
                {
                    value = property.Value.ToString();
                }
            }

            return value;
        }

        /// <summary>
        /// Accepts either a real JSON array or a string token whose text is JSON. Any other token
        /// is re-parsed from its text, and JSON null gives null.
        /// </summary>
        private static JArray NormalizeToArray(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            return (token as JArray) ?? JsonConvert.DeserializeObject<JArray>(token.ToString());
        }

        /// <summary>
        /// Object counterpart of NormalizeToArray, used for schedule entries and the unit objects
        /// inside them.
        /// </summary>
        private static JObject NormalizeToObject(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            return (token as JObject) ?? JsonConvert.DeserializeObject<JObject>(token.ToString());
        }

        /// <summary>
        /// Reuses the cached token while it is non-empty and its expiry is unknown or still ahead.
        /// Otherwise it logs in while holding the lock, so a second caller waits and then finds the
        /// new token.
        /// </summary>
        private static bool EnsureAccessToken()
        {
            lock (ApiLock)
            {
                if (!string.IsNullOrEmpty(_accessToken) && (!_accessTokenExpiry.HasValue || _accessTokenExpiry.Value > DateTime.UtcNow))
                {
                    return true;
                }

                return TryLogin();
            }
        }

        private static void ClearAccessToken()
        {
            lock (ApiLock)
            {
                _accessToken = null;
                _accessTokenExpiry = null;
            }
        }

        /// <summary>
        /// Posts the credentials to the auth endpoint and accepts only 200 or 201 with a non-empty
        /// accessToken. Expiry is set 60 seconds early: expiresIn 3600 gives 3540 seconds, and
        /// expiresIn 30 gives 0, so the token counts as expired at once. Without expiresIn the
        /// token is reused until a 401 clears it. Any exception clears both fields.
        /// </summary>
        private static bool TryLogin()
        {
            try
            {
                var config = GetApiConfiguration();
                if (config == null)
                {
                    return false;
                }

                var credentials = GetApiCredentials();
                if (credentials == null)
                {
                    AppendLog("Api credentials are not configured.");
                    return false;
                }

                var (webServiceUrl, _) = config.Value;
                var (username, password) = credentials.Value;
                var url = CombineUrl(webServiceUrl, "/api/auth");
                var payload = new JObject
                {
                    ["username"] = username,
                    ["password"] = password
                };

                // This request carries no Authorization header, because includeAuthorization
                // defaults to false.
                var request = CreateHttpRequest(url, WebRequestMethods.Http.Post);
                using (var writer = new StreamWriter(request.GetRequestStream(), Encoding.UTF8))
                {
                    writer.Write(payload.ToString(Formatting.None));
                }

                using var response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode != HttpStatusCode.Created && response.StatusCode != HttpStatusCode.OK)
                {
                    return false;
                }

                using var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null);
                var json = JsonConvert.DeserializeObject<JObject>(reader.ReadToEnd());
                var token = json?.GetValue("accessToken")?.ToString();
                if (string.IsNullOrEmpty(token))
                {
                    return false;
                }

                _accessToken = token;
                var expiresIn = json?.GetValue("expiresIn")?.ToObject<int?>();
                _accessTokenExpiry = expiresIn.HasValue
                    ? DateTime.UtcNow.AddSeconds(Math.Max(0, expiresIn.Value - 60))
                    : null;
                return true;
            }
            catch (Exception ex)
            {
                _accessToken = null;
                _accessTokenExpiry = null;
                LogException(nameof(TryLogin), ex);
                return false;
            }
        }

        /// <summary>
        /// Both settings are required, and the log says which one is missing. Whitespace is trimmed
        /// and trailing slashes are removed from the URL, so relative paths can be appended
        /// directly.
        /// </summary>
        private static (string WebServiceUrl, string ApiType)? GetApiConfiguration()
        {
            var webServiceUrl = ConfigurationManager.AppSettings["WebServiceURL"];
            var apiType = ConfigurationManager.AppSettings["ApiType"];
            if (string.IsNullOrWhiteSpace(webServiceUrl))
            {
                AppendLog("WebServiceURL is not configured.");
                return null;
            }

            if (string.IsNullOrWhiteSpace(apiType))
            {
                AppendLog("ApiType is not configured.");
                return null;
            }

            webServiceUrl = webServiceUrl.Trim().TrimEnd('/');
            apiType = apiType.Trim();
            return (webServiceUrl, apiType);
        }

        /// <summary>
        /// Each value comes from the first non-null of two app settings and an environment
        /// variable. Because ?? skips only null, an empty or blank app setting stops the fallback
        /// and then fails the whitespace check, giving null.
        /// </summary>
        private static (string Username, string Password)? GetApiCredentials()
        {
            var username = ConfigurationManager.AppSettings["ApiUsername"]
                ?? ConfigurationManager.AppSettings["GymSoftUsername"]
                ?? Environment.GetEnvironmentVariable("GYMSOFT_USERNAME");
            var password = ConfigurationManager.AppSettings["ApiPassword"]
                ?? ConfigurationManager.AppSettings["GymSoftPassword"]
                ?? Environment.GetEnvironmentVariable("GYMSOFT_PASSWORD");
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return null;
            }

            return (username, password);
        }

        /// <summary>
        /// Every api type other than "gymsoft", compared case-insensitively, uses the
        /// attendance-device endpoint.
        /// </summary>
        private static string ResolveDeviceEndpoint(string apiType)
        {
            return string.Equals(apiType, "gymsoft", StringComparison.OrdinalIgnoreCase)
                ? "/api/device"
                : "/api/attendance-device";
        }

        /// <summary>
        /// The delay setting's id depends on the api type. Unknown types give null, so no delay is
        /// fetched.
        /// </summary>
        private static string ResolveDelayEndpoint(string apiType)
        {
            if (string.Equals(apiType, "gymsoft", StringComparison.OrdinalIgnoreCase))
            {
                return "/api/setting/11";
            }

            if (string.Equals(apiType, "varzeshsoft", StringComparison.OrdinalIgnoreCase) || string.Equals(apiType, "cgym", StringComparison.OrdinalIgnoreCase))
            {
                return "/api/setting/13";
            }

            return null;
        }

        /// <summary>
        /// Relative paths are expected to start with '/', because they are appended with no
        /// separator added.
        /// </summary>
        private static string CombineUrl(string baseUrl, string relative)
        {
            if (string.IsNullOrEmpty(relative))
            {
                return baseUrl;
            }

            return baseUrl.TrimEnd('/') + relative;
        }

        /// <summary>
        /// Every request is marked as JSON, GET included. The bearer header is added only when
        /// requested and when a token exists; otherwise the request goes out without credentials.
        /// </summary>
        private static HttpWebRequest CreateHttpRequest(string url, string method, bool includeAuthorization = false)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/json";
            request.Method = method;
            if (includeAuthorization && !string.IsNullOrEmpty(_accessToken))
            {
                request.PreAuthenticate = true;
                request.Headers[HttpRequestHeader.Authorization] = $"Bearer {_accessToken}";
            }

            return request;
        }

        /// <summary>
        /// Reports a delay-rejected entry to the API through a GET, with member and device codes
        /// appended to the query string as-is and no URL encoding. The response body is read and
        /// discarded. Failures are logged and swallowed, so the rejection still completes.
        /// </summary>
        private static void CallUnableToReception(string memberCode, string deviceCode, string endpoint)
        {
            try
            {
                var config = GetApiConfiguration();
                if (config == null)
                {
                    return;
                }

                var (webServiceUrl, _) = config.Value;
                var requestUrl = CombineUrl(webServiceUrl, endpoint) + $"?userId={memberCode}&deviceCode={deviceCode}";
                var request = CreateHttpRequest(requestUrl, WebRequestMethods.Http.Get);
                using var response = (HttpWebResponse)request.GetResponse();
                using var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null);
                reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                LogException(nameof(CallUnableToReception), ex);
            }
        }

        /// <summary>
        /// Resolves the base path from the assembly's folder, then the web host path, then the
        /// AppDomain base directory. Most public methods call it first, so the log file and
        /// database follow the current host.
        /// </summary>
        private static void UpdateBasePath()
        {
            _basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                ?? HostingEnvironment.ApplicationPhysicalPath
                ?? AppDomain.CurrentDomain.BaseDirectory
                ?? string.Empty;
        }

        private static string GetLogFilePath()
        {
            var directory = string.IsNullOrEmpty(_basePath) ? AppDomain.CurrentDomain.BaseDirectory : _basePath;
            return Path.Combine(directory ?? string.Empty, LogFileName);
        }

        private static string GetBaseDirectory()
        {
            return string.IsNullOrEmpty(_basePath) ? AppDomain.CurrentDomain.BaseDirectory ?? string.Empty : _basePath;
        }

        /// <summary>
        /// Each call returns a new context configured for the base directory, and the face-samples
        /// table is ensured on every creation. Callers own and dispose it.
        /// </summary>
        private static AgentDbContext CreateDbContext()
        {
            UpdateBasePath();
            var basePath = GetBaseDirectory();
            var optionsBuilder = new DbContextOptionsBuilder<AgentDbContext>();
            AgentDatabaseConfiguration.Configure(optionsBuilder, basePath);

            var context = new AgentDbContext(optionsBuilder.Options);
            AgentDatabaseConfiguration.EnsureFaceSamplesTable(context);
            return context;
        }

        /// <summary>
        /// Opens and closes the log file for each message. Any I/O error is swallowed, so logging
        /// never throws into its callers.
        /// </summary>
        private static void AppendLog(string message)
        {
            try
            {
                using var writer = File.AppendText(GetLogFilePath());
                writer.WriteLine(message);
            }
            catch
            {
            }
        }

        private static void AppendTrafficLog(ITraffic traffic)
        {
            AppendLog($"RealTimeTraffic -  UserID : {traffic.UserID} Message : {traffic.Message} Time : {DateTime.Now}");
        }

        private static void LogException(string methodName, Exception exception)
        {
            AppendLog($"Exception in {methodName}  - {exception.Message} {DateTime.Now}");
        }

        private static void LogDetailedException(string methodName, Exception exception, ITraffic traffic)
        {
            AppendLog($"Exception in {methodName}  -  UserID : {traffic.UserID} Message : {traffic.Message} Exception : {exception.Message} {DateTime.Now}");
        }

        private static void OnSdkLog(string log, SystemLogType logType)
        {
            // The "O" format writes a round-trip timestamp, while the other log lines use
            // DateTime.Now's default text.
            AppendLog($"SDK Log [{logType}] {DateTime.Now:O} - {log}");
        }

        /// <summary>
        /// Applies the repeat-entry rule. Devices whose deviceOperation is "Locker" or "1" skip the
        /// check but still record the event. Otherwise a recorded event of the same member within
        /// the delay rejects the entry. With a 5-second delay, an attempt 3 seconds after an
        /// accepted one is rejected and one 6 seconds after passes.
        /// </summary>
        private bool IsAccessAllowed(MemberCoFPoPW_Samples member, AccessControlDevice accessDevice, DeviceEventTime currentEvent, string apiType, ITraffic traffic)
        {
            if (accessDevice.deviceOperation == "Locker" || accessDevice.deviceOperation == "1")
            {
                RegisterDeviceEvent(currentEvent);
                return true;
            }

            // The delay comes from the API-derived value first, then the shared default, then the
            // constant.
            var delay = _timeDifferenceForUser ?? _timeDifferenceForAll ?? DefaultTimeDifference;
            if (_deviceEventTimes != null && _deviceEventTimes.Count > 0)
            {
                var matched = _deviceEventTimes
                    .Where(e => e.MemberCode == member.memberCode)
                    .ToList();

                foreach (var entry in matched)
                {
                    if ((currentEvent.EventTime - entry.EventTime).TotalSeconds < delay)
                    {
                        traffic.Access = false;
                        traffic.Message = "لطفا پس از کمی تامل دوباره تلاش کنید";
                        AppendTrafficLog(traffic);
                        NotifyUnableToReception(member.memberCode, accessDevice.deviceCode, apiType);
                        // Rejected attempts are not recorded, so the waiting time always counts
                        // from the last accepted entry.
                        return false;
                    }
                }
            }

            RegisterDeviceEvent(currentEvent);
            return true;
        }

        /// <summary>
        /// Keeps only the three most recent events across all members. If members A, B, C and D
        /// enter in turn, A's event is dropped and A passes the delay check at once.
        /// </summary>
        private static void RegisterDeviceEvent(DeviceEventTime currentEvent)
        {
            if (_deviceEventTimes == null)
            {
                _deviceEventTimes = new List<DeviceEventTime>();
            }

            _deviceEventTimes.Add(currentEvent);

            while (_deviceEventTimes.Count > 3)
            {
                _deviceEventTimes.RemoveAt(0);
            }
        }

        /// <summary>
        /// The mapping is case-sensitive, and unknown api types skip the notification.
        /// </summary>
        private static void NotifyUnableToReception(string memberCode, string deviceCode, string apiType)
        {
            var endpoint = apiType switch
            {
                "cgym" => "/api/remote/device/unableToReception",
                "gymsoft" => "/api/device-detect/unableToReception",
                _ => string.Empty
            };

            if (!string.IsNullOrEmpty(endpoint))
            {
                CallUnableToReception(memberCode, deviceCode, endpoint);
            }
        }

        /// <summary>
        /// Posts JSON without an Authorization header. An empty response body gives null, and HTTP
        /// errors surface as exceptions to the caller.
        /// </summary>
        private static JObject PostJson(string url, JObject payload)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/json";
            request.Method = "POST";
            // ServicePointManager settings are process-wide, so this also affects every later
            // request in the AppDomain.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            using (var writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(payload.ToString(Formatting.None));
            }

            using var httpResponse = (HttpWebResponse)request.GetResponse();
            using var reader = new StreamReader(httpResponse.GetResponseStream() ?? Stream.Null);
            var responseText = reader.ReadToEnd();
            return string.IsNullOrEmpty(responseText) ? null : JsonConvert.DeserializeObject<JObject>(responseText);
        }

        /// <summary>
        /// Pushes a member's stored face to every connected device in the same units as its source
        /// device, the source included. The source code is the text before the first underscore of
        /// the file name, so "D7_1024.jpg" gives "D7". An unknown source leaves both unit ids empty
        /// and targets the devices whose unit ids are empty. Returns true when at least one device
        /// accepted the face.
        /// </summary>
        private async Task<bool> SendMemberToAllowedDevicesAsync(MemberCoFPoPW_Samples member)
        {
            var sent = false;
            var devices = _accessControlDevices ?? GetDeviceList();
            if (devices == null || string.IsNullOrWhiteSpace(member.fileName) || _sdk == null)
            {
                return false;
            }

            var parts = member.fileName.Split('_');
            if (parts.Length == 0)
            {
                return false;
            }

            var sourceDeviceCode = parts[0];
            // Writes the list back to the shared cache in case it came from GetDeviceList.
            _accessControlDevices = devices;
            var sourceDevice = devices.Find(d => d.deviceCode == sourceDeviceCode);
            var orgUnitId = sourceDevice?.organizationUnits ?? string.Empty;
            var saleUnitId = sourceDevice?.saleUnits ?? string.Empty;
            var targetDevices = devices
                .Where(d => d.organizationUnits == orgUnitId && d.saleUnits == saleUnitId)
                .ToList();

            if (targetDevices.Count == 0)
            {
                return false;
            }

            var imagePath = Path.Combine(_imagesAddress, member.fileName);
            if (!File.Exists(imagePath))
            {
                return false;
            }

            foreach (var targetDevice in targetDevices)
            {
                // API devices that are not currently connected, and so absent from DeviceLists,
                // are skipped.
                var deviceInfo = DeviceLists.FirstOrDefault(d => d.DeviceSerial == targetDevice.deviceCode);
                if (deviceInfo == null)
                {
                    continue;
                }

                var deviceSdk = _sdk[deviceInfo.DeviceSerial];
                if (deviceSdk == null)
                {
                    continue;
                }

                // A non-numeric member code skips every device, so the method returns false.
                if (!long.TryParse(member.memberCode, out var memberId))
                {
                    continue;
                }

                // Any existing face for this id is removed before the upload; the result of the
                // delete is not checked.
                await deviceSdk.DeleteUserAsync(new User(memberId, IdentificationType.Face));

                // The image file is read again for each target device.
                using var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read);
                var imageData = new byte[stream.Length];
                await stream.ReadAsync(imageData, 0, imageData.Length);
                var userData = new User(imageData, null, null, null, memberId, member.memberFullName, null, false, true, VerifyMode.Invalid, IdentificationType.Face);
                if (await deviceSdk.SetUserInfoAsync(userData))
                {
                    sent = true;
                }
            }

            return sent;
        }

        /// <summary>
        /// Writes the image file first, then inserts or updates the database row keyed by
        /// memberCode and mirrors the change in the cache. If the file write throws, for example on
        /// codes that would leave the images folder, nothing is stored and false is returned. The
        /// cache is changed before SaveChanges, so a failed save still leaves the change in memory.
        /// </summary>
        public bool Paliz_SaveFaceToDataBase(string deviceCode, string memberCode, string memberFullName, byte[] image)
        {
            UpdateBasePath();
            try
            {
                var fileName = SaveImageFileOnTheDisk(deviceCode, memberCode, image);
                using var context = CreateDbContext();
                var exist = context.MemberCoFPoPW_Samples.FirstOrDefault(m => m.memberCode == memberCode);
                if (exist != null)
                {
                    exist.memberFullName = memberFullName;
                    exist.fileName = fileName;
                    context.MemberCoFPoPW_Samples.Update(exist);
                    UpdateCachedMember(exist);
                }
                else
                {
                    exist = new MemberCoFPoPW_Samples
                    {
                        creationTime = DateTime.Now,
                        memberCode = memberCode,
                        memberFullName = memberFullName,
                        isAdmin = false,
                        inactive = false,
                        fileName = fileName
                    };
                    context.MemberCoFPoPW_Samples.Add(exist);
                    _fingerPrintEntities.Add(exist);
                }

                context.SaveChanges();
                return true;
            }
            catch (Exception ex)
            {
                LogException(nameof(Paliz_SaveFaceToDataBase), ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces the first cached entry with the same code. When the cache has no such entry,
        /// nothing is added.
        /// </summary>
        private void UpdateCachedMember(MemberCoFPoPW_Samples @record)
        {
            var index = _fingerPrintEntities.FindIndex(m => m.memberCode == @record.memberCode);
            if (index >= 0)
            {
                _fingerPrintEntities[index] = @record;
            }
        }

        /// <summary>
        /// Writes the image as "{deviceCode}_{memberCode}.jpg" in the images folder, creating the
        /// folder when needed and overwriting any existing file. The full path must stay inside the
        /// folder. A device code such as "..\other" resolves to the parent folder and raises
        /// ArgumentException.
        /// </summary>
        private string SaveImageFileOnTheDisk(string deviceCode, string memberCode, byte[] image)
        {
            UpdateBasePath();
            if (string.IsNullOrEmpty(_imagesAddress))
            {
                _imagesAddress = Path.Combine(GetBaseDirectory(), DefaultImagesFolderName);
            }

            if (!Directory.Exists(_imagesAddress))
            {
                Directory.CreateDirectory(_imagesAddress);
            }

            var fileName = $"{deviceCode}_{memberCode}.jpg";
            var imagesRoot = Path.GetFullPath(_imagesAddress);
            var path = Path.GetFullPath(Path.Combine(imagesRoot, fileName));
            // A separator is appended before the prefix test, so a sibling such as "images2" does
            // not pass as being inside "images".
            var rootWithSeparator = imagesRoot.EndsWith(Path.DirectorySeparatorChar.ToString()) || imagesRoot.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                ? imagesRoot
                : imagesRoot + Path.DirectorySeparatorChar;
            if (!path.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid device or member code for image file name.");
            }

            File.WriteAllBytes(path, image);
            return fileName;
        }

        /// <summary>
        /// Returns null both when no row matches and when the database call fails; callers cannot
        /// tell the two apart.
        /// </summary>
        public MemberCoFPoPW_Samples GetMemberFromDataBase(string memberCode)
        {
            UpdateBasePath();
            try
            {
                using var context = CreateDbContext();
                return context.MemberCoFPoPW_Samples.FirstOrDefault(m => m.memberCode == memberCode);
            }
            catch (Exception ex)
            {
                LogException(nameof(GetMemberFromDataBase), ex);
                return null;
            }
        }

        /// <summary>
        /// Reads a member's face from the source device and copies it to the other connected
        /// devices in the same units, leaving out the source. Convert.ToInt64 throws on a
        /// non-numeric code, which ends in false. It returns true even when individual sends fail,
        /// and the result of the database save is ignored.
        /// </summary>
        public async Task<bool> Paliz_SaveFaceToDevices(string deviceCode, string memberCode, string memberFullName)
        {
            UpdateBasePath();
            try
            {
                var deviceSdk = _sdk?[deviceCode];
                if (deviceSdk == null)
                {
                    return false;
                }

                var user = deviceSdk.GetRemoteUser(Convert.ToInt64(memberCode), IdentificationType.Face, false, memberFullName);
                if (user == null)
                {
                    return false;
                }

                _accessControlDevices = GetDeviceList();
                if (_accessControlDevices == null)
                {
                    return false;
                }

                var sourceDevice = _accessControlDevices.Find(d => d.deviceCode == deviceCode);
                var orgUnitId = sourceDevice?.organizationUnits ?? string.Empty;
                var saleUnitId = sourceDevice?.saleUnits ?? string.Empty;
                var targets = _accessControlDevices
                    .Where(d => d.deviceCode != deviceCode && d.organizationUnits == orgUnitId && d.saleUnits == saleUnitId)
                    .ToList();

                foreach (var target in targets)
                {
                    var device = DeviceLists.FirstOrDefault(d => d.DeviceSerial == target.deviceCode);
                    if (device != null)
                    {
                        var targetDevice = _sdk?[device.DeviceSerial];
                        if (targetDevice != null)
                        {
                            await targetDevice.SetUserInfoAsync(user);
                        }
                    }
                }

                // The face is saved to disk and the database only when the device record carried
                // one.
                if (user.Face != null)
                {
                    Paliz_SaveFaceToDataBase(deviceCode, memberCode, memberFullName, user.Face);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogException(nameof(Paliz_SaveFaceToDevices), ex);
                return false;
            }
        }

        /// <summary>
        /// Blocking wrapper over Paliz_SaveFaceToDevices. Task.Run moves the async work onto the
        /// thread pool, so its continuations do not need the blocked caller's synchronization
        /// context.
        /// </summary>
        public bool Paliz_SaveFace(string deviceCode, string memberCode, string memberFullName)
        {
            UpdateBasePath();
            try
            {
                return Task.Run(() => Paliz_SaveFaceToDevices(deviceCode, memberCode, memberFullName)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogException(nameof(Paliz_SaveFace), ex);
                return false;
            }
        }

        /// <summary>
        /// Downloads a media file by name without credentials, decodes it and re-encodes it as
        /// JPEG. A non-OK status or a missing stream gives an empty array. Errors, including a
        /// missing WebServiceURL, which is thrown and caught here, give null, so callers must
        /// handle both cases.
        /// </summary>
        public byte[] GetImageContent(string fileName)
        {
            UpdateBasePath();
            try
            {
                var webServiceUrl = ConfigurationManager.AppSettings["WebServiceURL"];
                if (string.IsNullOrEmpty(webServiceUrl))
                {
                    throw new Exception("آدرس وب سرویس جیم سافت وارد نشده است.");
                }

                var request = (HttpWebRequest)WebRequest.Create($"{webServiceUrl}/api/media/{fileName}");
                request.ContentType = "application/json";
                request.Method = "GET";
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using var httpResponse = (HttpWebResponse)request.GetResponse();
                if (!request.HaveResponse || httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    return Array.Empty<byte>();
                }

                using var stream = httpResponse.GetResponseStream();
                if (stream == null)
                {
                    return Array.Empty<byte>();
                }

                using var image = System.Drawing.Image.FromStream(stream);
                using var output = new MemoryStream();
                image.Save(output, ImageFormat.Jpeg);
                return output.ToArray();
            }
            catch (Exception ex)
            {
                LogException(nameof(GetImageContent), ex);
                return null;
            }
        }

        /// <summary>
        /// Empties the member cache before reloading it. If the load fails the cache stays empty,
        /// and the next RealTimeTraffic event tries again.
        /// </summary>
        public void ReceiveData()
        {
            UpdateBasePath();
            _fingerPrintEntities = new List<MemberCoFPoPW_Samples>();
            try
            {
                Paliz_GetAllFingerPrint();
            }
            catch (Exception ex)
            {
                LogException(nameof(ReceiveData), ex);
            }
        }

        public bool Paliz_GetAllFingerPrint()
        {
            UpdateBasePath();
            try
            {
                using var context = CreateDbContext();
                // Rows are ordered by memberCode as text, so "10" sorts before "9".
                _fingerPrintEntities = context.MemberCoFPoPW_Samples.OrderBy(m => m.memberCode).ToList();
                return true;
            }
            catch (Exception ex)
            {
                LogException(nameof(Paliz_GetAllFingerPrint), ex);
                return false;
            }
        }

        /// <summary>
        /// Fire-and-forget: reads a member's face from one device, saves the image, then deletes
        /// and re-adds the same User on every connected device in the same units, the source
        /// included. Finally it upserts the database row with the name the device reported, which
        /// writes the image file a second time.
        /// </summary>
        public async void Paliz_GetImagesFromDeviceAndSendAllDevices(string deviceCode, string memberCode)
        {
            UpdateBasePath();
            try
            {
                var deviceSdk = _sdk?[deviceCode];
                if (deviceSdk == null)
                {
                    return;
                }

                var user = await deviceSdk.GetUserInfoAsync(Convert.ToInt64(memberCode), IdentificationType.Face);
                if (user?.Face == null)
                {
                    return;
                }

                SaveImageFileOnTheDisk(deviceCode, memberCode, user.Face);
                _accessControlDevices = GetDeviceList();
                if (_accessControlDevices == null)
                {
                    return;
                }

                var sourceDevice = _accessControlDevices.Find(d => d.deviceCode == deviceCode);
                var orgUnitId = sourceDevice?.organizationUnits ?? string.Empty;
                var saleUnitId = sourceDevice?.saleUnits ?? string.Empty;
                var targets = _accessControlDevices
                    .Where(d => d.organizationUnits == orgUnitId && d.saleUnits == saleUnitId)
                    .ToList();

                foreach (var target in targets)
                {
                    var targetId = DeviceLists.FirstOrDefault(d => d.DeviceSerial == target.deviceCode);
                    if (targetId != null)
                    {
                        var targetDevice = _sdk?[targetId.DeviceSerial];
                        if (targetDevice != null)
                        {
                            await targetDevice.DeleteUserAsync(user);
                            await targetDevice.SetUserInfoAsync(user);
                        }
                    }
                }

                Paliz_SaveFaceToDataBase(deviceCode, memberCode, user.Name, user.Face);
            }
            catch (Exception ex)
            {
                LogException(nameof(Paliz_GetImagesFromDeviceAndSendAllDevices), ex);
            }
        }

        /// <summary>
        /// Looks the device up in the cached list, or the API list when the cache is null. The
        /// result is built only from the matched device record, and CommandSent is true whenever a
        /// device with that code is found.
        /// </summary>
        public OperationResult<TiamGateCommandResult> OpenGateTiam(string deviceCode)
        {
            UpdateBasePath();
            if (string.IsNullOrWhiteSpace(deviceCode))
            {
                return OperationResult<TiamGateCommandResult>.CreateFailure("کد دستگاه مشخص نشده است.");
            }

            try
            {
                var devices = _accessControlDevices ?? GetDeviceList();
                var device = devices?.Find(d => d.deviceCode == deviceCode);

                if (device == null)
                {
                    return OperationResult<TiamGateCommandResult>.CreateFailure("آدرس آی پی یا شماره پورت برای دستگاه تعریف نشده است.");
                }

                return OperationResult<TiamGateCommandResult>.CreateSuccess(new TiamGateCommandResult
                {
                    DeviceCode = device.deviceCode,
                    DeviceName = device.name,
                    CommandSent = true
                }, "دستور باز شدن در برای دستگاه ارسال شد.");
            }
            catch (Exception ex)
            {
                LogException(nameof(OpenGateTiam), ex);
                return OperationResult<TiamGateCommandResult>.CreateFailure(string.IsNullOrWhiteSpace(ex.Message) ? "خطا در ارسال دستور باز شدن در." : ex.Message);
            }
        }

        // variables
        private const string LogFileName = "log.txt";
        /// <summary>
        /// Default image folder name, placed under the base directory when no images address is
        /// set.
        /// </summary>
        private const string DefaultImagesFolderName = "_CGymImages";
        /// <summary>
        /// Default repeat-entry window in seconds, used by IsAccessAllowed.
        /// </summary>
        private static readonly int DefaultTimeDifference = 5;
        /// <summary>
        /// One SDK server shared by every instance. Null until StartTiamServer runs.
        /// </summary>
        private static SDKTiam _sdk;
        private static ITraffic _traffic;
        /// <summary>
        /// Device list from the web API. A null or empty value makes GetDeviceList reload it.
        /// </summary>
        private static List<AccessControlDevice> _accessControlDevices;
        /// <summary>
        /// Recent accepted entries, capped at three by RegisterDeviceEvent.
        /// </summary>
        private static List<DeviceEventTime> _deviceEventTimes = new List<DeviceEventTime>();
        /// <summary>
        /// In-memory copy of the member face rows, searched by RealTimeTraffic and
        /// SendAllMembersAsync.
        /// </summary>
        private static List<MemberCoFPoPW_Samples> _fingerPrintEntities = new List<MemberCoFPoPW_Samples>();
        private static ObservableCollection<DeviceInfoVM> _deviceLists = new ObservableCollection<DeviceInfoVM>();
        private static ObservableCollection<UserVM> _users = new ObservableCollection<UserVM>();
        /// <summary>
        /// The API-supplied delay. IsAccessAllowed reads it before the shared default below.
        /// </summary>
        private static int? _timeDifferenceForUser = DefaultTimeDifference;
        private static int? _timeDifferenceForAll = DefaultTimeDifference;
        /// <summary>
        /// Initial port, replaced by StartTiamServer before the SDK starts.
        /// </summary>
        private static int _tiamPortNumber = 7789;
        /// <summary>
        /// Resolved once when the type loads; SetImagesAddress can replace it.
        /// </summary>
        private static string _imagesAddress = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultImagesFolderName);
        private static long _fingerCount;
        private static string _basePath = string.Empty;
        /// <summary>
        /// Bearer token and its early-expiry time. A null expiry means the token has no known
        /// lifetime.
        /// </summary>
        private static string _accessToken;
        private static DateTime? _accessTokenExpiry;
        /// <summary>
        /// ApiLock guards login and token clearing; DeviceLock guards loading of the device list.
        /// </summary>
        private static readonly object ApiLock = new object();
        private static readonly object DeviceLock = new object();

        /// <summary>
        /// Sets the TLS versions once per AppDomain, before any member of the type is used.
        /// </summary>
        static TiamService()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Signature of the device-level events below; each receives the view model that raised it.
        /// </summary>
        public delegate void DAC(DeviceInfoVM device);
        /// <summary>
        /// Bindable view of one connected device. As an ICommand it treats a string parameter as
        /// the name of an instance method on the runtime type and invokes it with no arguments. The
        /// parameter "SendUser" calls SendUser, which raises OnSendUser, handled by the service. A
        /// non-string parameter or an unknown name does nothing.
        /// </summary>
        public class DeviceInfoVM : ICommand, INotifyPropertyChanged
        {
            private string _deviceModel = string.Empty;
            private string _deviceSerial = string.Empty;
            private EventHandler? _canExecuteChanged;
            private int _trafficCount;
            private int _maxTrafficCount;
            private int _userCount;
            private int _maxUserCount;
            private int _newTrafficCount;


            // constructor
            public DeviceInfoVM()
            {
            }


            // interface codes
            public event PropertyChangedEventHandler? PropertyChanged;
            event EventHandler? ICommand.CanExecuteChanged
            {
                add => _canExecuteChanged += value;
                remove => _canExecuteChanged -= value;
            }

            // events
            public event DAC? OnReceiveTraffic;
            public event DAC? OnReceiveUser;
            public event DAC? OnSendUser;
            public event DAC? OnCleanAllUser;

            // interface methods
            bool ICommand.CanExecute(object? parameter)
            {
                // Always executable; CanExecuteChanged is stored but the command never changes
                // state.
                return true;
            }
            void ICommand.Execute(object? parameter)
            {
                if (!(parameter is string methodName))
                {
                    return;
                }

                // Methods that take parameters would fail at Invoke, because an empty argument
                // array is always passed.
                var method = GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                method?.Invoke(this, Array.Empty<object>());
            }

            // class properties
            public int TrafficCount
            {
                get => _trafficCount;
                set
                {
                    // Setting the current value raises no notification. The same pattern is used
                    // by every property in this class.
                    if (_trafficCount == value)
                    {
                        return;
                    }

                    _trafficCount = value;
                    OnPropertyChanged(nameof(TrafficCount));
                }
            }
            public int MaxTrafficCount
            {
                get => _maxTrafficCount;
                set
                {
                    if (_maxTrafficCount == value)
                    {
                        return;
                    }

                    _maxTrafficCount = value;
                    OnPropertyChanged(nameof(MaxTrafficCount));
                }
            }
            public int UserCount
            {
                get => _userCount;
                set
                {
                    if (_userCount == value)
                    {
                        return;
                    }

                    _userCount = value;
                    OnPropertyChanged(nameof(UserCount));
                }
            }
            public int MaxUserCount
            {
                get => _maxUserCount;
                set
                {
                    if (_maxUserCount == value)
                    {
                        return;
                    }

                    _maxUserCount = value;
                    OnPropertyChanged(nameof(MaxUserCount));
                }
            }
            public int NewTrafficCount
            {
                get => _newTrafficCount;
                set
                {
                    if (_newTrafficCount == value)
                    {
                        return;
                    }

                    _newTrafficCount = value;
                    OnPropertyChanged(nameof(NewTrafficCount));
                }
            }
            public string DeviceModel
            {
                get => _deviceModel;
                set
                {
                    if (_deviceModel == value)
                    {
                        return;
                    }

                    _deviceModel = value;
                    OnPropertyChanged(nameof(DeviceModel));
                }
            }
            public string DeviceSerial
            {
                get => _deviceSerial;
                set
                {
                    if (_deviceSerial == value)
                    {
                        return;
                    }

                    _deviceSerial = value;
                    OnPropertyChanged(nameof(DeviceSerial));
                }
            }

            // class methods
            public void ReceiveTraffic()
            {
                OnReceiveTraffic?.Invoke(this);
            }
            public void ReceiveUser()
            {
                OnReceiveUser?.Invoke(this);
            }
            public void SendUser()
            {
                OnSendUser?.Invoke(this);
            }
            public void CleanAllUser()
            {
                OnCleanAllUser?.Invoke(this);
            }

            // class events
            protected void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Adds no members. The service creates this type for new devices, so reflection in Execute
        /// searches DeviceAction together with the public methods it inherits.
        /// </summary>
        public class DeviceAction : DeviceInfoVM, ICommand, INotifyPropertyChanged
        {
            // constructor
            public DeviceAction() { }
        }

        /// <summary>
        /// Signature of the per-user fetch events below; each receives the user row that raised it.
        /// </summary>
        public delegate void UAC(UserVM user);
        /// <summary>
        /// One device user, merged across identification types. The IsX flags are true when the
        /// device lists a type whose value has not been fetched yet. Commands work by reflection,
        /// as in DeviceInfoVM.
        /// </summary>
        public class UserVM : ICommand, INotifyPropertyChanged
        {
            private EventHandler? _canExecuteChanged;
            private PropertyChangedEventHandler? _propertyChanged;
            private long _code;
            private string _name = string.Empty;
            private string _message = string.Empty;
            private bool _isAdmin;
            private bool _isSelected;


            // constructor
            public UserVM()
            {
                // Created once; the property is read-only, so callers add types to this list
                // instead of replacing it.
                IdentificationTypes = new();
            }


            // interface codes
            event EventHandler? ICommand.CanExecuteChanged
            {
                add => _canExecuteChanged += value;
                remove => _canExecuteChanged -= value;
            }
            /// <summary>
            /// Backed by an explicit field so OnPropertyChanged can invoke the handlers directly.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged
            {
                add => _propertyChanged += value;
                remove => _propertyChanged -= value;
            }

            // events
            public event UAC? OnGetPassword;
            public event UAC? OnGetCard;
            public event UAC? OnGetFingerprint;
            public event UAC? OnGetFace;

            // interface methods
            bool ICommand.CanExecute(object? parameter)
            {
                return true;
            }
            void ICommand.Execute(object? parameter)
            {
                if (!(parameter is string methodName))
                {
                    return;
                }

                var method = GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                method?.Invoke(this, Array.Empty<object>());
            }

            // class properties
            public DeviceInfoVM DeviceInfo { get; set; } = new();
            /// <summary>
            /// Filled by OnReceiveUser; drives the IsX flags and the finger fetch order.
            /// </summary>
            public List<IdentificationType> IdentificationTypes { get; }
            /// <summary>
            /// Null means the value has not been fetched. OnSendUser sends only the credentials
            /// that are non-null.
            /// </summary>
            public int? Password { get; set; }
            public long? Card { get; set; }
            public byte[][]? Finger { get; set; }
            public byte[]? Face { get; set; }
            public long Code
            {
                get => _code;
                set
                {
                    if (_code == value)
                    {
                        return;
                    }

                    _code = value;
                    OnPropertyChanged(nameof(Code));
                }
            }
            public string Name
            {
                get => _name;
                set
                {
                    if (_name == value)
                    {
                        return;
                    }

                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
            public string Message
            {
                get => _message;
                set
                {
                    if (_message == value)
                    {
                        return;
                    }

                    _message = value;
                    OnPropertyChanged(nameof(Message));
                }
            }
            public bool IsAdmin
            {
                get => _isAdmin;
                set
                {
                    if (_isAdmin == value)
                    {
                        return;
                    }

                    _isAdmin = value;
                    OnPropertyChanged(nameof(IsAdmin));
                }
            }
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected == value)
                    {
                        return;
                    }

                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
            /// <summary>
            /// With types [Password, Finger2] and nothing fetched, IsPassword and IsFingerprint are
            /// true and IsCard and IsFace are false.
            /// </summary>
            public bool IsPassword => IdentificationTypes.Any(type => type == IdentificationType.Password) && Password == null;
            public bool IsCard => IdentificationTypes.Any(type => type == IdentificationType.Card) && Card == null;
            public bool IsFingerprint => IdentificationTypes.Any(type => type >= IdentificationType.Finger0 && type <= IdentificationType.Finger9) && Finger == null;
            public bool IsFace => IdentificationTypes.Any(type => type == IdentificationType.Face) && Face == null;

            // class methods
            public void GetPassword()
            {
                OnGetPassword?.Invoke(this);
            }
            public void GetCard()
            {
                OnGetCard?.Invoke(this);
            }
            public void GetFingerprint()
            {
                OnGetFingerprint?.Invoke(this);
            }
            public void GetFace()
            {
                OnGetFace?.Invoke(this);
            }
            /// <summary>
            /// The IsX flags are computed, so nothing raises change events for them on its own.
            /// Callers run Update after changing IdentificationTypes or a credential value.
            /// </summary>
            public void Update()
            {
                OnPropertyChanged(nameof(IsPassword));
                OnPropertyChanged(nameof(IsCard));
                OnPropertyChanged(nameof(IsFingerprint));
                OnPropertyChanged(nameof(IsFace));
            }

            // class events
            protected void OnPropertyChanged(string propertyName)
            {
                _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Adds no members. OnReceiveUser creates this type so reflection in Execute runs against
        /// it.
        /// </summary>
        public class UserAction : UserVM, ICommand, INotifyPropertyChanged
        {
            // constructor
            public UserAction() { }
        }
    }
}
