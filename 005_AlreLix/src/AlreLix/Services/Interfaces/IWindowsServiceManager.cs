namespace AlreLix.Services.Interfaces
{
    public sealed class ServiceOperationResult
    {
        public bool Success { get; set; }
        public bool IsInstalled { get; set; }
        public string StatusText { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
