/*
 * Declares how callers query, install, start, stop, remove and change credentials for Windows
 * services, with every member except the user-name list returning a ServiceOperationResult.
 */
using System.Collections.Generic;

namespace AlreLix.Services.Interfaces
{
    /// <summary>
    /// Success and IsInstalled are separate flags, so one result reports both whether the call
    /// worked and whether the service exists; both strings start empty, not null.
    /// </summary>
    public sealed class ServiceOperationResult
    {
        public bool Success { get; set; }
        public bool IsInstalled { get; set; }
        public string StatusText { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    public interface IWindowsServiceManager
    {
        ServiceOperationResult GetStatus(string serviceName);
        ServiceOperationResult Install(string serviceName, string username, string password);
        IReadOnlyList<string> GetAvailableServiceUserNames();
        ServiceOperationResult ValidateCredentials(string username, string password);
        ServiceOperationResult UpdateOperatingSystemPassword(string username, string newPassword);
        ServiceOperationResult UpdateServiceCredentials(string serviceName, string username, string password);
        ServiceOperationResult Uninstall(string serviceName);
        ServiceOperationResult Start(string serviceName);
        ServiceOperationResult Stop(string serviceName);
    }
}
