/*
 * Manages a single Windows service and the account it runs under. It uses ServiceController to
 * read and change state, sc.exe command lines to create, configure and delete the service, and
 * Win32 calls in advapi32, Netapi32 and mpr to check logons, set local passwords and resolve
 * mapped drives. GetStatus is the shared existence check. Install, UpdateServiceCredentials and
 * Uninstall call it first, and Start and Stop call it inside exception filters. The public methods
 * report their outcome as a ServiceOperationResult with Persian StatusText and Message. The class
 * holds no state, so each call reads the live service database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public class WindowsServiceManager : IWindowsServiceManager
    {
        /// <summary>
        /// Logon type 5 asks LogonUser for a service logon, so ValidateCredentials also needs the
        /// account to hold the right to log on as a service, not just a correct password.
        /// </summary>
        private const int Logon32LogonService = 5;
        private const int Logon32ProviderDefault = 0;
        /// <summary>
        /// Level 1003 selects the USER_INFO_1003 layout, which carries only a password, so
        /// NetUserSetInfo changes nothing else on the account.
        /// </summary>
        private const int UserInfoPasswordLevel = 1003;
        private const int NetSuccess = 0;

        /// <summary>
        /// Mirrors USER_INFO_1003, a single pointer to a wide string; the Unicode marshalling
        /// matches the wide entry point chosen by CharSet.Unicode on the import.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct UserInfoPassword
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Password;
        }

        /// <summary>
        /// The token comes back in a SafeAccessTokenHandle, so disposing it closes the native
        /// handle.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(
            string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            out SafeAccessTokenHandle phToken);

        /// <summary>
        /// Returns a NET_API_STATUS code rather than setting a boolean;
        /// UpdateOperatingSystemPassword compares it with NetSuccess and shows any other value as a
        /// number.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetUserSetInfo(
            string serverName,
            string userName,
            int level,
            ref UserInfoPassword userInfo,
            out uint paramError);

        /// <summary>
        /// Turns a local drive name such as "Z:" into its remote UNC name; length is the buffer
        /// size in characters, passed in and updated by the call.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, System.Text.StringBuilder remoteName, ref int length);

        /// <summary>
        /// Matches on ServiceName case-insensitively, so a display name does not match. A missing
        /// service is still Success = true with IsInstalled = false, because the query itself
        /// worked; callers branch on IsInstalled, not Success.
        /// </summary>
        public ServiceOperationResult GetStatus(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                return new ServiceOperationResult { Success = false, Message = "نام سرویس معتبر نیست.", StatusText = "نامعتبر" };
            }

            // Searching the full list means a missing service gives null here, instead of the
            // exception a ServiceController built from a bad name throws on its first Status read.
            var service = ServiceController.GetServices()
                .FirstOrDefault(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
            if (service == null)
            {
                return new ServiceOperationResult
                {
                    Success = true,
                    IsInstalled = false,
                    StatusText = "نصب نشده",
                    Message = "سرویس روی ویندوز نصب نشده است."
                };
            }

            return new ServiceOperationResult
            {
                Success = true,
                IsInstalled = true,
                StatusText = ToPersianStatus(service.Status),
                Message = "وضعیت سرویس: " + ToPersianStatus(service.Status)
            };
        }

        /// <summary>
        /// Only installs when GetStatus reports the service absent; an existing service gives
        /// Success = false with IsInstalled = true and its current status text.
        /// </summary>
        public ServiceOperationResult Install(string serviceName, string username, string password)
        {
            var status = GetStatus(serviceName);
            if (status.IsInstalled)
            {
                return new ServiceOperationResult
                {
                    Success = false,
                    IsInstalled = true,
                    StatusText = status.StatusText,
                    Message = "سرویس قبلاً نصب شده است."
                };
            }

            // The executable is expected beside the application. The path is made absolute, then
            // any mapped drive letter is replaced with its UNC path, because drive mappings belong
            // to one logon session and the service runs in another.
            var serviceExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvvoDorService.exe");
            serviceExePath = Path.GetFullPath(serviceExePath);
            serviceExePath = ResolveMappedNetworkPath(serviceExePath);
            // The existence check runs on the resolved path, so the message names the path that
            // sc.exe would have received.
            if (!File.Exists(serviceExePath))
            {
                return new ServiceOperationResult
                {
                    Success = false,
                    IsInstalled = false,
                    StatusText = "فایل سرویس پیدا نشد",
                    Message = $"فایل '{serviceExePath}' یافت نشد."
                };
            }

            var binPath = Quote(serviceExePath);
            // sc.exe needs a space after each "option=", which is why "binPath= " is written that
            // way. For serviceName Svc and path C:\App\Svc.exe this yields: create "Svc" binPath=
            // "C:\App\Svc.exe" start= delayed-auto DisplayName= "...".
            var args = $"create {Quote(serviceName)} binPath= {binPath} start= delayed-auto DisplayName= {Quote("EvvoDor Service")}";
            // With no username the obj= and password= options are left out, and sc create then
            // uses LocalSystem; a null password becomes a quoted empty string.
            if (!string.IsNullOrWhiteSpace(username))
            {
                args += $" obj= {Quote(username)} password= {Quote(password ?? string.Empty)}";
            }

            var createResult = ExecuteSc(args);
            if (!createResult.Success)
            {
                // The sc.exe failure is passed back as is, so Message holds sc's own error text.
                return createResult;
            }

            // A failure to set the description is ignored; once create has succeeded, the install
            // counts as done.
            _ = ExecuteSc($"description {Quote(serviceName)} {Quote("EvvoDor background service")}");
            // Re-reading the status reports the real state of the new service; the success message
            // then replaces the status message.
            var finalStatus = GetStatus(serviceName);
            finalStatus.Message = "نصب سرویس با موفقیت انجام شد.";
            return finalStatus;
        }

        /// <summary>
        /// Lists the built-in accounts first, then each local user as ".\name". Blank entries are
        /// dropped, and Distinct keeps the first of any case-insensitive duplicates, so a listed
        /// Administrator folds into the built-in ".\Administrator" and order is kept.
        /// </summary>
        public IReadOnlyList<string> GetAvailableServiceUserNames()
        {
            var builtIns = new[]
            {
                "LocalSystem",
                ".\\LocalSystem",
                "NT AUTHORITY\\LocalService",
                "NT AUTHORITY\\NetworkService",
                ".\\Administrator"
            };

            var localUsers = GetLocalUsersFromNetUser();

            return builtIns
                .Concat(localUsers)
                .Where(user => !string.IsNullOrWhiteSpace(user))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Checks run in order: empty username fails, a well-known system account passes without a
        /// password, any other account needs a non-empty password, and only then is a real service
        /// logon tried.
        /// </summary>
        public ServiceOperationResult ValidateCredentials(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return new ServiceOperationResult { Success = false, StatusText = "نامعتبر", Message = "نام کاربری سرویس را وارد کنید." };
            }

            if (IsWellKnownServiceAccount(username))
            {
                return new ServiceOperationResult { Success = true, StatusText = "معتبر", Message = "حساب سیستمی معتبر است." };
            }

            if (string.IsNullOrEmpty(password))
            {
                return new ServiceOperationResult { Success = false, StatusText = "نامعتبر", Message = "برای این کاربر باید رمز عبور وارد شود." };
            }

            var (domain, user) = SplitUserName(username);
            if (string.IsNullOrWhiteSpace(user))
            {
                return new ServiceOperationResult { Success = false, StatusText = "نامعتبر", Message = "نام کاربری معتبر نیست." };
            }

            var logonSuccessful = LogonUser(
                user,
                domain,
                password,
                Logon32LogonService,
                Logon32ProviderDefault,
                out var tokenHandle);

            // Only the success of the logon matters, so the token is closed at once.
            tokenHandle?.Dispose();
            if (!logonSuccessful)
            {
                return new ServiceOperationResult
                {
                    Success = false,
                    StatusText = "نامعتبر",
                    Message = "شناسه کاربری یا کلمه عبور نادرست است."
                };
            }

            return new ServiceOperationResult { Success = true, StatusText = "معتبر", Message = "نام کاربری و کلمه عبور معتبر است." };
        }

        /// <summary>
        /// Unlike ValidateCredentials, a whitespace-only password is rejected here, and system
        /// accounts are refused outright because they have no password to set.
        /// </summary>
        public ServiceOperationResult UpdateOperatingSystemPassword(string username, string newPassword)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return new ServiceOperationResult { Success = false, StatusText = "نامعتبر", Message = "نام کاربری سرویس را وارد کنید." };
            }

            if (string.IsNullOrWhiteSpace(newPassword))
            {
                return new ServiceOperationResult { Success = false, StatusText = "نامعتبر", Message = "رمز عبور جدید نمی‌تواند خالی باشد." };
            }

            if (IsWellKnownServiceAccount(username))
            {
                return new ServiceOperationResult { Success = false, StatusText = "نامعتبر", Message = "برای حساب‌های سیستمی امکان تغییر رمز وجود ندارد." };
            }

            var (domain, user) = SplitUserName(username);
            if (string.IsNullOrWhiteSpace(user))
            {
                return new ServiceOperationResult { Success = false, StatusText = "نامعتبر", Message = "نام کاربری معتبر نیست." };
            }

            // Only accounts of the local machine are supported.
            if (username.AsSpan().Contains("@".AsSpan(), StringComparison.Ordinal) || (!string.IsNullOrWhiteSpace(domain) &&
                !domain.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) &&
                !domain.Equals(".", StringComparison.Ordinal)))
            {
                // For example, "bob@corp" or "SERVER2\bob" end here, while "bob", ".\bob" and
                // "THISPC\bob" go on, since SplitUserName turns "." and a bare name into the
                // machine name.
                return new ServiceOperationResult { Success = false, StatusText = "پشتیبانی نشده", Message = "تغییر رمز خودکار فقط برای کاربران محلی ویندوز پشتیبانی می‌شود." };
            }

            var userInfo = new UserInfoPassword { Password = newPassword };
            // A null server name targets the local computer. Level 1003 sets the password
            // directly, without the old one; only the bare user part is passed.
            var status = NetUserSetInfo(null, user, UserInfoPasswordLevel, ref userInfo, out _);
            // The raw status number is put in the message; for example 5 is access denied, and
            // 2245 is a password that fails the password policy.
            if (status != NetSuccess)
            {
                return new ServiceOperationResult
                {
                    Success = false,
                    StatusText = "خطا",
                    Message = $"تغییر رمز حساب سیستم عامل ناموفق بود. کد خطا: {status}"
                };
            }

            return new ServiceOperationResult
            {
                Success = true,
                StatusText = "انجام شد",
                Message = "رمز حساب سیستم عامل با موفقیت به‌روزرسانی شد."
            };
        }

        /// <summary>
        /// Rewrites the account and password of an existing service through sc config. The
        /// credentials are not checked here, and Windows uses the new account only from the next
        /// service start.
        /// </summary>
        public ServiceOperationResult UpdateServiceCredentials(string serviceName, string username, string password)
        {
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                return new ServiceOperationResult { Success = false, StatusText = "نامعتبر", Message = "نام سرویس معتبر نیست." };
            }

            if (string.IsNullOrWhiteSpace(username))
            {
                return new ServiceOperationResult { Success = false, StatusText = "نامعتبر", Message = "نام کاربری سرویس را وارد کنید." };
            }

            var status = GetStatus(serviceName);
            if (!status.IsInstalled)
            {
                return new ServiceOperationResult
                {
                    Success = false,
                    IsInstalled = false,
                    StatusText = "نصب نشده",
                    Message = "سرویس نصب نشده است."
                };
            }

            var args = $"config {Quote(serviceName)} obj= {Quote(username)} password= {Quote(password ?? string.Empty)}";
            var result = ExecuteSc(args);
            if (!result.Success)
            {
                return result;
            }

            // StatusText is the one read before sc config ran, which that command does not change.
            return new ServiceOperationResult
            {
                Success = true,
                IsInstalled = true,
                StatusText = status.StatusText,
                Message = "رمز عبور سرویس با مقدار اعلام‌شده به‌روزرسانی شد."
            };
        }

        public ServiceOperationResult Uninstall(string serviceName)
        {
            var status = GetStatus(serviceName);
            // A missing service returns GetStatus's own result turned into a failure, keeping
            // IsInstalled = false and its status text.
            if (!status.IsInstalled)
            {
                status.Success = false;
                status.Message = "سرویسی برای حذف یافت نشد.";
                return status;
            }

            // The service is stopped first and the outcome is ignored; sc delete on a running
            // service only marks it for deletion until it stops.
            _ = Stop(serviceName);
            var result = ExecuteSc($"delete {Quote(serviceName)}");
            if (!result.Success)
            {
                return result;
            }

            return new ServiceOperationResult
            {
                Success = true,
                IsInstalled = false,
                StatusText = "نصب نشده",
                Message = "سرویس با موفقیت حذف شد."
            };
        }

        /// <summary>
        /// An already running service returns success without a start request. Otherwise the method
        /// waits up to 15 seconds. A timeout throws and reaches the general catch, which reports
        /// IsInstalled = true.
        /// </summary>
        public ServiceOperationResult Start(string serviceName)
        {
            try
            {
                using var controller = new ServiceController(serviceName);
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    return new ServiceOperationResult
                    {
                        Success = true,
                        IsInstalled = true,
                        StatusText = ToPersianStatus(controller.Status),
                        Message = "سرویس در حال اجرا است."
                    };
                }

                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                return new ServiceOperationResult
                {
                    Success = true,
                    IsInstalled = true,
                    StatusText = ToPersianStatus(controller.Status),
                    Message = "سرویس با موفقیت شروع شد."
                };
            }
            catch (InvalidOperationException) when (!GetStatus(serviceName).IsInstalled)
            {
                return new ServiceOperationResult
                {
                    Success = false,
                    IsInstalled = false,
                    StatusText = "نصب نشده",
                    Message = "سرویس نصب نشده است."
                };
            }
            catch (Exception ex)
            {
                return new ServiceOperationResult
                {
                    Success = false,
                    IsInstalled = true,
                    StatusText = "خطا",
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Mirrors Start: an already stopped service is success, otherwise the method waits up to
        /// 15 seconds for Stopped, and failures are sorted the same way through GetStatus in the
        /// filter.
        /// </summary>
        public ServiceOperationResult Stop(string serviceName)
        {
            try
            {
                using var controller = new ServiceController(serviceName);
                if (controller.Status == ServiceControllerStatus.Stopped)
                {
                    return new ServiceOperationResult
                    {
                        Success = true,
                        IsInstalled = true,
                        StatusText = ToPersianStatus(controller.Status),
                        Message = "سرویس متوقف است."
                    };
                }

                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                return new ServiceOperationResult
                {
                    Success = true,
                    IsInstalled = true,
                    StatusText = ToPersianStatus(controller.Status),
                    Message = "سرویس با موفقیت متوقف شد."
                };
            }
            catch (InvalidOperationException) when (!GetStatus(serviceName).IsInstalled)
            {
                return new ServiceOperationResult
                {
                    Success = false,
                    IsInstalled = false,
                    StatusText = "نصب نشده",
                    Message = "سرویس نصب نشده است."
                };
            }
            catch (Exception ex)
            {
                return new ServiceOperationResult
                {
                    Success = false,
                    IsInstalled = true,
                    StatusText = "خطا",
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Runs sc.exe without a shell so both streams can be redirected, and turns a start
        /// failure, a null process or a nonzero exit code into a failed result instead of an
        /// exception.
        /// </summary>
        private static ServiceOperationResult ExecuteSc(string args)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                });

                if (process is null)
                {
                    return new ServiceOperationResult { Success = false, Message = "اجرای SC ممکن نشد.", StatusText = "خطا" };
                }

                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                // Waiting after the reads makes ExitCode available; the streams are already at
                // their end by then.
                process.WaitForExit();

                // Stderr is used when present, otherwise stdout, because sc.exe writes its "[SC]
                // ... FAILED" lines to standard output.
                if (process.ExitCode != 0)
                {
                    return new ServiceOperationResult
                    {
                        Success = false,
                        StatusText = "خطا",
                        Message = string.IsNullOrWhiteSpace(error) ? output : error
                    };
                }

                return new ServiceOperationResult
                {
                    Success = true,
                    StatusText = "انجام شد",
                    Message = output
                };
            }
            catch (Exception ex)
            {
                return new ServiceOperationResult { Success = false, StatusText = "خطا", Message = ex.Message };
            }
        }

        /// <summary>
        /// Applies Windows command-line quoting. The first regex doubles any backslashes before a
        /// quote and escapes the quote, so x\" becomes x\\\". The second doubles trailing
        /// backslashes so they cannot escape the closing quote: C:\dir\ gives "C:\dir\\". Null
        /// becomes "".
        /// </summary>
        private static string Quote(string value)
        {
            var escaped = Regex.Replace(value ?? string.Empty, "(\\\\*)\"", "$1$1\\\"");
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return $"\"{escaped}\"";
        }

        /// <summary>
        /// Parses the table printed by "net user". Header lines before the dashed divider are
        /// skipped. Each later line is split on spaces, since names sit in columns, until the
        /// completion footer. Any failure or nonzero exit yields an empty list.
        /// </summary>
        private static IReadOnlyList<string> GetLocalUsersFromNetUser()
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "net.exe",
                    Arguments = "user",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });

                if (process == null)
                {
                    return Array.Empty<string>();
                }

                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
                {
                    return Array.Empty<string>();
                }

                var users = new List<string>();
                var foundDivider = false;
                // Splitting on both CRLF and LF handles either line ending; the blank pieces this
                // leaves are skipped below.
                foreach (var rawLine in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                {
                    var line = rawLine.Trim();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    if (line.StartsWith("---", StringComparison.Ordinal))
                    {
                        foundDivider = true;
                        continue;
                    }

                    if (!foundDivider)
                    {
                        continue;
                    }

                    // The footer is recognised in English and in Persian; stopping there keeps it
                    // from being read as user names.
                    if (line.StartsWith("The command completed", StringComparison.OrdinalIgnoreCase) ||
                        line.StartsWith("فرمان با موفقیت", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    // Each name gets the ".\" prefix, the local-machine form that SplitUserName
                    // maps back to the machine name.
                    users.AddRange(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(user => ".\\" + user));
                }

                return users;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Recognises four system accounts, trimmed and case-insensitive; ".\Administrator" is not
        /// among them, so it still needs a password.
        /// </summary>
        private static bool IsWellKnownServiceAccount(string username)
        {
            var normalized = username.Trim();
            return normalized.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals(".\\LocalSystem", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("NT AUTHORITY\\LocalService", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("NT AUTHORITY\\NetworkService", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits off at most one backslash: "CORP\bob" gives ("CORP","bob"), ".\bob" gives
        /// (MachineName,"bob") and "a\b\c" gives ("a","b\c"). "bob@corp" gives an empty domain, and
        /// a bare "bob" gets the machine name.
        /// </summary>
        private static (string Domain, string User) SplitUserName(string username)
        {
            var trimmed = username.Trim();
            if (trimmed.Contains("\\"))
            {
                // With RemoveEmptyEntries, "\bob" splits to just ["bob"], so the length check
                // fails and the result is (MachineName, "\bob").
                var parts = trimmed.Split(new[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    return (parts[0] == "." ? Environment.MachineName : parts[0], parts[1]);
                }
            }

            if (trimmed.Contains("@"))
            {
                return (string.Empty, trimmed);
            }

            return (Environment.MachineName, trimmed);
        }

        /// <summary>
        /// Returns the path unchanged when it is blank, has no root, is already UNC, or its drive
        /// is not mapped. For example "Z:\apps\svc.exe" with Z: mapped to \\server\share becomes
        /// \\server\share\apps\svc.exe.
        /// </summary>
        private static string ResolveMappedNetworkPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            try
            {
                var root = Path.GetPathRoot(path);
                if (string.IsNullOrWhiteSpace(root) || root.StartsWith("\\\\", StringComparison.Ordinal))
                {
                    return path;
                }

                // The drive name is passed without its trailing backslash, so "Z:\" becomes "Z:".
                var localName = root.TrimEnd('\\');
                var capacity = 512;
                var remoteNameBuilder = new System.Text.StringBuilder(capacity);
                var result = WNetGetConnection(localName, remoteNameBuilder, ref capacity);
                // A nonzero result, such as for a local unmapped drive, or an empty name keeps the
                // original path.
                if (result != 0 || remoteNameBuilder.Length == 0)
                {
                    return path;
                }

                // The root is cut off by its length, so "Z:\apps" with root "Z:\" (3 characters)
                // leaves "apps".
                var relativePath = path.Substring(root.Length).TrimStart('\\');
                return string.IsNullOrWhiteSpace(relativePath)
                    ? remoteNameBuilder.ToString()
                    : Path.Combine(remoteNameBuilder.ToString(), relativePath);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Maps the seven defined service states to Persian labels; any other value falls back to
        /// the enum's name.
        /// </summary>
        private static string ToPersianStatus(ServiceControllerStatus status)
        {
            return status switch
            {
                ServiceControllerStatus.Stopped => "متوقف",
                ServiceControllerStatus.StartPending => "در حال شروع",
                ServiceControllerStatus.StopPending => "در حال توقف",
                ServiceControllerStatus.Running => "در حال اجرا",
                ServiceControllerStatus.ContinuePending => "در حال ادامه",
                ServiceControllerStatus.PausePending => "در حال توقف موقت",
                ServiceControllerStatus.Paused => "توقف موقت",
                _ => status.ToString()
            };
        }
    }
}
