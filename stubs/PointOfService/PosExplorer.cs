// Stand-in for Microsoft.PointOfService.PosExplorer and DeviceInfo (POS for .NET SDK): finds the service objects, the
// classes marked with [ServiceObject], in the assemblies of the program's folder and creates them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Microsoft.PointOfService
{
    public class DeviceInfo
    {
        internal DeviceInfo(ServiceObjectAttribute attribute, Type serviceObjectType)
        {
            Type = attribute.DeviceType;
            ServiceObjectName = attribute.Name;
            Description = attribute.Description;
            ServiceObjectType = serviceObjectType;
        }

        public string Type { get; }
        public string ServiceObjectName { get; }
        public string Description { get; }
        internal Type ServiceObjectType { get; }
    }

    public class PosExplorer
    {
        private readonly List<DeviceInfo> devices = new List<DeviceInfo>();

        /// <summary>
        /// This stub loads every .dll in the program's own folder and keeps the classes marked with
        /// ServiceObjectAttribute, whereas POS for .NET reads its service object folders from its
        /// registry configuration.
        /// </summary>
        public PosExplorer()
        {
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                catch (BadImageFormatException)
                {
                    continue; // a native library
                }
                foreach (Type type in types)
                {
                    ServiceObjectAttribute attribute = type.GetCustomAttribute<ServiceObjectAttribute>();
                    if (attribute != null && !type.IsAbstract) devices.Add(new DeviceInfo(attribute, type));
                }
            }
        }

        public DeviceInfo[] GetDevices(string type)
        {
            return devices.Where(d => string.Equals(d.Type, type, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        public PosCommon CreateInstance(DeviceInfo device)
        {
            return (PosCommon)Activator.CreateInstance(device.ServiceObjectType);
        }
    }
}
