// Stand-in for Microsoft.PointOfService.ControlState and HealthCheckLevel (POS for .NET SDK): UPOS device states and health check levels.
namespace Microsoft.PointOfService
{
    public enum ControlState
    {
        Closed = 1,
        Idle = 2,
        Busy = 3,
        Error = 4
    }

    public enum HealthCheckLevel
    {
        Internal = 1,
        External = 2,
        Interactive = 3
    }
}
