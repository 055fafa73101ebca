// Stand-in for Microsoft.PointOfService.ServiceObjectAttribute (POS for .NET SDK): marks a service object class with its
// device type and name, by which PosExplorer finds it.
using System;

namespace Microsoft.PointOfService
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceObjectAttribute : Attribute
    {
        public ServiceObjectAttribute(string deviceType, string name, string description, int uposMajorVersion, int uposMinorVersion)
        {
            DeviceType = deviceType;
            Name = name;
            Description = description;
            UposMajorVersion = uposMajorVersion;
            UposMinorVersion = uposMinorVersion;
        }

        public string DeviceType { get; }
        public string Name { get; }
        public string Description { get; }
        public int UposMajorVersion { get; }
        public int UposMinorVersion { get; }
    }
}
