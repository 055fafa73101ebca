/*
 * Searches present USB devices through the Windows SetupAPI and reports whether one matching a
 * hardware ID fragment has a bus-reported description naming CS1200 or LP5000. GetDeviceInfo opens
 * a device information set, enumerates its members, and for each calls helpers that read one
 * property into a 1024-byte buffer and decode it as UTF-16 without its two-byte terminator. The
 * helpers signal failure by throwing, and GetDeviceInfo catches these per device so that one
 * unreadable device does not stop the scan. GetDeviceInfo owns the device information set and
 * destroys it in a finally block, and the static constructor fills the bus-description property
 * key before any member can use it.
 */
using static ts_client.SimpleLogger;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ts_client
{
    public static class DevicesInfo
    {
        /// <summary>
        /// Sequential layout lets this struct be passed by reference as the native DEVPROPKEY, a
        /// format GUID plus a property id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
        }

        /// <summary>
        /// Holds one device's strings; GetDeviceInfo creates one per enumerated device but sets
        /// only its hw_id.
        /// </summary>
        public struct DeviceInfo
        {
            public String hw_id;
            public String description;
            public String bus_description;
        }

        /// <summary>
        /// Values can be OR-ed together; only DIGCF_PRESENT is used here, which limits enumeration
        /// to devices currently attached.
        /// </summary>
        [Flags]
        public enum DiGetClassFlags : uint
        {
            DIGCF_DEFAULT = 0x00000001,
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010,
        }

        /// <summary>
        /// Property codes for SetupDiGetDeviceRegistryProperty; this class reads only the device
        /// description and the hardware ID.
        /// </summary>
        public enum SPDRP : uint
        {
            SPDRP_DEVICEDESC = (0x00000000), // DeviceDesc (R/W)
            SPDRP_HARDWAREID = (0x00000001), // HardwareID (R/W)
            SPDRP_COMPATIBLEIDS = (0x00000002), // CompatibleIDs (R/W)
            SPDRP_UNUSED0 = (0x00000003), // unused
            SPDRP_SERVICE = (0x00000004), // Service (R/W)
            SPDRP_UNUSED1 = (0x00000005), // unused
            SPDRP_UNUSED2 = (0x00000006), // unused
            SPDRP_CLASS = (0x00000007), // Class (R--tied to ClassGUID)
            SPDRP_CLASSGUID = (0x00000008), // ClassGUID (R/W)
            SPDRP_DRIVER = (0x00000009), // Driver (R/W)
            SPDRP_CONFIGFLAGS = (0x0000000A), // ConfigFlags (R/W)
            SPDRP_MFG = (0x0000000B), // Mfg (R/W)
            SPDRP_FRIENDLYNAME = (0x0000000C), // FriendlyName (R/W)
            SPDRP_LOCATION_INFORMATION = (0x0000000D), // LocationInformation (R/W)
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = (0x0000000E), // PhysicalDeviceObjectName (R)
            SPDRP_CAPABILITIES = (0x0000000F), // Capabilities (R)
            SPDRP_UI_NUMBER = (0x00000010), // UiNumber (R)
            SPDRP_UPPERFILTERS = (0x00000011), // UpperFilters (R/W)
            SPDRP_LOWERFILTERS = (0x00000012), // LowerFilters (R/W)
            SPDRP_BUSTYPEGUID = (0x00000013), // BusTypeGUID (R)
            SPDRP_LEGACYBUSTYPE = (0x00000014), // LegacyBusType (R)
            SPDRP_BUSNUMBER = (0x00000015), // BusNumber (R)
            SPDRP_ENUMERATOR_NAME = (0x00000016), // Enumerator Name (R)
            SPDRP_SECURITY = (0x00000017), // Security (R/W, binary form)
            SPDRP_SECURITY_SDS = (0x00000018), // Security (W, SDS form)
            SPDRP_DEVTYPE = (0x00000019), // Device Type (R/W)
            SPDRP_EXCLUSIVE = (0x0000001A), // Device is exclusive-access (R/W)
            SPDRP_CHARACTERISTICS = (0x0000001B), // Device Characteristics (R/W)
            SPDRP_ADDRESS = (0x0000001C), // Device Address (R)
            SPDRP_UI_NUMBER_DESC_FORMAT = (0X0000001D), // UiNumberDescFormat (R/W)
            SPDRP_DEVICE_POWER_DATA = (0x0000001E), // Device Power Data (R)
            SPDRP_REMOVAL_POLICY = (0x0000001F), // Removal Policy (R)
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = (0x00000020), // Hardware Removal Policy (R)
            SPDRP_REMOVAL_POLICY_OVERRIDE = (0x00000021), // Removal Policy Override (RW)
            SPDRP_INSTALL_STATE = (0x00000022), // Device Install State (R)
            SPDRP_LOCATION_PATHS = (0x00000023),
        }

        /// <summary>
        /// Arguments for SetupDiOpenDevRegKey in GetDeviceName: global scope, the device's hardware
        /// key, and read-only query access.
        /// </summary>
        private const uint DICS_FLAG_GLOBAL = 0x00000001;
        private const uint DIREG_DEV = 0x00000001;
        private const uint KEY_QUERY_VALUE = (0x0001);
        /// <summary>
        /// Byte capacity for every property read; a property longer than this makes the native call
        /// fail, and the helpers turn that failure into an exception.
        /// </summary>
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// Byte length of the UTF-16 null terminator that the helpers subtract from each reported
        /// size before decoding.
        /// </summary>
        private const int utf16terminatorSize_bytes = 2;
        private static DEVPROPKEY DEVPKEY_Device_BusReportedDeviceDesc;

        /// <summary>
        /// Fills in the key for the bus-reported device description, which GetDeviceBusDescription
        /// passes by reference to SetupDiGetDevicePropertyW.
        /// </summary>
        static DevicesInfo()
        {
            DEVPKEY_Device_BusReportedDeviceDesc.fmtid = new Guid(0x540B947E, 0x8B40, 0x45BC, 0xA8, 0xA2, 0x6A, 0x0B, 0x89, 0x4C, 0xBD, 0xA2);
            DEVPKEY_Device_BusReportedDeviceDesc.pid = 4;
        }

        [DllImport(@"setupapi.dll")]
        static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport(@"setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInterfaceData);

        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid gClass, uint iEnumerator, uint hParent, DiGetClassFlags nFlags);

        [DllImport(@"Setupapi", CharSet = CharSet.Auto, SetLastError = true)]
        extern static IntPtr SetupDiOpenDevRegKey([In]IntPtr hDeviceInfoSet, [In]ref SP_DEVINFO_DATA deviceInfoData,
        uint scope, uint hwProfile, uint parameterRegistryValueKind, uint samDesired);

        [DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        extern static int RegQueryValueEx([In]IntPtr hKey, [In][MarshalAs(UnmanagedType.LPTStr)] string lpValueName,
            int lpReserved, out uint lpType, [Out] byte[] lpData, ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true, ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        extern static int RegCloseKey([In]IntPtr hKey);

        [DllImport("kernel32.dll")]
        extern static int GetLastError();

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiClassGuidsFromName(string ClassName, ref Guid ClassGuidArray1stItem,
            uint ClassGuidArraySize, out uint RequiredSize);

        [DllImport("setupapi.dll")]
        private static extern int SetupDiClassNameFromGuid(ref Guid ClassGuid, System.Text.StringBuilder className, int ClassNameSize, ref int RequiredSize);

        [DllImport("setupapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, DevicesInfo.SPDRP Property, out uint PropertyRegDataType,
           byte[] PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDevicePropertyW
            (
                IntPtr deviceInfoSet,
                [In] ref SP_DEVINFO_DATA DeviceInfoData,
                [In] ref DEVPROPKEY propertyKey,
                out uint propertyType,
                byte[] propertyBuffer,
                uint propertyBufferSize,
                out uint requiredSize,
                uint flags
            );


        /// <summary>
        /// cbSize must hold Marshal.SizeOf of this struct before each enumeration call, and the
        /// UIntPtr field makes that size differ between 32-bit and 64-bit processes.
        /// </summary>
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public UIntPtr Reserved;
        }

        /// <summary>
        /// Returns true at the first device whose hardware ID contains hw_idMatch as a
        /// case-sensitive substring and whose uppercased bus description contains CS1200 or LP5000.
        /// The out values are overwritten at each hardware-ID match before the bus check. On a
        /// false result they may still hold the last matching device's data, or only part of it if
        /// a read threw midway.
        /// </summary>
        public static bool GetDeviceInfo(string hw_idMatch, string class_guid, out String description, out String bus_description, out String hardware_id)
        {
            Guid[] classGuids = new Guid[1];
            bool result = false;
            description = String.Empty;
            bus_description = String.Empty;
            hardware_id = String.Empty;
            List<DeviceInfo> devices = new List<DeviceInfo>();
            classGuids[0] = new Guid(0x36FC9E60, 0xC465, 0x11CF, 0x80, 0x56, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00);//GUID_DEVCLASS_USB
            // classGuids holds a single entry, so this loop runs once, over the USB class only.
            for (int i = 0; i < classGuids.Length; ++i)
            {
                // Fetch the device information set for the USB device class.
                IntPtr hDevInfoSet = SetupDiGetClassDevs(
                        ref classGuids[i],
                        0,
                        0,
                        DiGetClassFlags.DIGCF_PRESENT);

                if (hDevInfoSet == IntPtr.Zero)
                {
                    throw new Exception("Failed to get device information set for the COM ports");
                }
                try
                {
                    // Enumerate the devices.
                    uint index = 0;
                    while (true)
                    {
                        // A fresh struct with cbSize set is built for every index, since each
                        // enumeration call fills it for one device.
                        SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
                        devInfoData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                        // The call fails once index passes the last device, which ends the loop;
                        // any other enumeration failure ends it the same way.
                        if (!SetupDiEnumDeviceInfo(hDevInfoSet, index, ref devInfoData))
                        {
                            break;
                        }

                        DeviceInfo data = new DeviceInfo();
                        try
                        {
                            // The hardware ID property is a multi-string list, so the decoded text
                            // holds every ID separated by null characters, and Contains can match
                            // inside any of them.
                            data.hw_id = GetDeviceHWID(hDevInfoSet, devInfoData);
                            if (data.hw_id.Contains(hw_idMatch))
                            {
                                hardware_id = data.hw_id;
                                description = GetDeviceDescription(hDevInfoSet, devInfoData);
                                bus_description = GetDeviceBusDescription(hDevInfoSet, devInfoData);
                                if (bus_description.ToUpper().Contains("CS1200") || bus_description.ToUpper().Contains("LP5000"))
                                { 
                                    result = true;
                                    break;
                                }
                            }
                        }
                        catch(Exception)
                        {
                        }

                        ++index;
                    }
                }

                finally
                {
                    // Frees the set whether the loop ends normally, breaks on a match, or a lookup
                    // throws.
                    SetupDiDestroyDeviceInfoList(hDevInfoSet);
                }

                
            }
            return result;
        }

        /// <summary>
        /// Opens the device's hardware registry key for reading and reads its "Name" value. The key
        /// is closed in a finally block before decoding, so it is released even when the read
        /// throws.
        /// </summary>
        private static String GetDeviceName(IntPtr pDevInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            // Open the registry key for the device's hardware settings.
            IntPtr hDeviceRegistryKey = SetupDiOpenDevRegKey(
                    pDevInfoSet,
                    ref deviceInfoData,
                    DICS_FLAG_GLOBAL,
                    0,
                    DIREG_DEV,
                    KEY_QUERY_VALUE);

            if (hDeviceRegistryKey == IntPtr.Zero)
            {
                throw new Exception("Failed to open a registry key for device-specific configuration information");
            }

            // Read in the name of the port.
            byte[] bPortName = new byte[BUFFER_SIZE];
            uint iPortNameSize = (uint)bPortName.Length;
            try
            {
                uint dwReqType;
                // RegQueryValueEx returns 0 on success and rewrites iPortNameSize with the bytes
                // actually stored, and the decode below depends on that count.
                if (RegQueryValueEx(hDeviceRegistryKey, "Name", 0, out dwReqType, bPortName, ref iPortNameSize) != 0)
                {
                    throw new Exception("Can not read registry value PortName for device " + deviceInfoData.ClassGuid.ToString());
                }
            }
            finally
            {
                RegCloseKey(hDeviceRegistryKey);
            }

            // The stored size includes the terminator, e.g. a 5-character name reports 12 bytes,
            // of which the first 10 are decoded.
            return Encoding.Unicode.GetString(bPortName, 0, (int)iPortNameSize - utf16terminatorSize_bytes);
        }

        /// <summary>
        /// Reads the device description registry property into the fixed buffer, using the size the
        /// call reports, minus the terminator, to bound the decoded text.
        /// </summary>
        private static String GetDeviceDescription(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            byte[] bDeviceDesc = new byte[BUFFER_SIZE];
            uint iDeviceDescSize;
            uint propertyType;
            if (!SetupDiGetDeviceRegistryProperty(
                       hDeviceInfoSet,
                       ref deviceInfoData,
                       DevicesInfo.SPDRP.SPDRP_DEVICEDESC,
                       out propertyType,
                       bDeviceDesc, BUFFER_SIZE, out iDeviceDescSize))
            {
                throw new Exception("Can not read registry value PortName for device " + deviceInfoData.ClassGuid.ToString());
            }
            return Encoding.Unicode.GetString(bDeviceDesc, 0, (int)iDeviceDescSize - utf16terminatorSize_bytes/*terminador*/);
        }

        /// <summary>
        /// Reads the description reported by the bus driver through the unified property API, e.g.
        /// a 6-character text reports 14 bytes and 12 are decoded. The literal 1024 passed as
        /// buffer size equals BUFFER_SIZE.
        /// </summary>
        private static String GetDeviceBusDescription(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            byte[] busDesc = new byte[BUFFER_SIZE];
            uint requiredSize;
            uint propertyType;
            if (!SetupDiGetDevicePropertyW(hDeviceInfoSet, ref deviceInfoData, ref DevicesInfo.DEVPKEY_Device_BusReportedDeviceDesc, out propertyType, busDesc, 1024, out requiredSize, 0))
            {
                throw new Exception("Can not read Bus provided device description device " + deviceInfoData.ClassGuid.ToString());
            }
            return Encoding.Unicode.GetString(busDesc, 0, (int)requiredSize - utf16terminatorSize_bytes/*terminador*/);
        }

        /// <summary>
        /// Reads the hardware ID list with the same size-minus-terminator decoding as the
        /// description helpers, throwing when the property cannot be read into the buffer.
        /// </summary>
        private static String GetDeviceHWID(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            byte[] pBuff = new byte[BUFFER_SIZE];
            uint tamanio;
            uint registryDataType;
            if (!SetupDiGetDeviceRegistryProperty(
                        hDeviceInfoSet,
                        ref deviceInfoData,
                        DevicesInfo.SPDRP.SPDRP_HARDWAREID,
                        out registryDataType,
                        pBuff, BUFFER_SIZE, out tamanio))
            {
                throw new Exception("Can not read registry value PortName for device " + deviceInfoData.ClassGuid.ToString());
            }
            //pillo los bytes y la long en un array
            return Encoding.Unicode.GetString(pBuff, 0, (int)tamanio - utf16terminatorSize_bytes/*terminador*/);
        }

        
        /// <summary>
        /// Resolves a setup class name to its GUIDs by asking first with room for one, then, when
        /// the reported count is higher, allocating that many and asking again. A failed first call
        /// throws a Win32Exception carrying the last Win32 error, and a count of 0 or 1 returns the
        /// one-element array unchanged.
        /// </summary>
        private static Guid[] GetClassGUIDs(string className)
        {
            uint length = 0;
            Guid[] guids = new Guid[1];
            if (SetupDiClassGuidsFromName(className, ref guids[0], 1, out length))
            {
                if (1 < length)
                {
                    guids = new Guid[length];
                    SetupDiClassGuidsFromName(className, ref guids[0], length, out length);
                }

                return guids;
            }

            throw new Win32Exception();
        }

    }
}
