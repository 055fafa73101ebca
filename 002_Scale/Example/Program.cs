// Example: the POS application's part. Finds the "DALBEBEX Scale" service object through PosExplorer, creates it, opens,
// claims and enables it, reads a weight and closes it. The scale board is the TS_server stand-in copied beside this program.
// Open checks the audit trail and the checksum of DALBEBEX.POSforNETDevices.dll, which refuses any DLL but the maker's (2002).
// xvfb-run -a dotnet run --project 002_Scale/Example
using System;
using System.IO;
using System.Linq;
using Microsoft.PointOfService;
using Microsoft.Win32;
using ts_client.Structures_Weight;

namespace ScaleExample
{
    static class Program
    {
        [STAThread]
        static int Main()
        {
            // ts_client starts <TS_SERVER_PATH>TS_server.exe; off Windows its C:\ paths are file names in the working folder
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            Environment.CurrentDirectory = dir;
            ts_client.ScaleConst.TS_SERVER_PATH = dir;
            // what the installation leaves: the service object's folder registered for POS for .NET, and in C:\DalbebexTestAjuste
            // the client library with its settings and the scale configuration
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\POSfor.NET\\ControlAssemblies").SetValue("DIBALPOSforNET", dir);
            Directory.CreateDirectory("C:\\DalbebexTestAjuste\\CurrentConfig");
            File.Copy(Path.Combine(dir, "ts_client.dll"), "C:\\DalbebexTestAjuste\\ts_client.dll", true);
            File.Copy(Path.Combine(dir, "scaleConfig.xml"), "C:\\DalbebexTestAjuste\\CurrentConfig\\scaleConfig.xml", true);
            // the factory's part: the technical tool (ts_client without the audit trail check) seals the adjustment in the audit
            // trail atf.dat, whose MD5 the board keeps; the board server it started stays on for the POS application
            ts_client.ts_client tool = new ts_client.ts_client(ts_client.ScaleEnums.WORKING_MODE.NORMAL, "C:\\DalbebexTestAjuste", true, "C:\\DalbebexTestAjuste\\ts_client.dll");
            cInfoScale info;
            tool.Open(out info);
            tool.OWeight.Atf.writeActivity("00");

            PosExplorer explorer = new PosExplorer();
            DeviceInfo device = explorer.GetDevices("Scale").FirstOrDefault(d => d.ServiceObjectName == "DALBEBEX Scale");
            if (device == null)
            {
                Console.WriteLine("DALBEBEX Scale not found");
                return 1;
            }
            Console.WriteLine("Found: " + device.ServiceObjectName + " (" + device.Description + ")");
            Scale scale = (Scale)explorer.CreateInstance(device);
            try
            {
                scale.Open();
                scale.Claim(1000);
                scale.DeviceEnabled = true;
                Console.WriteLine("Weight: " + scale.ReadWeight(3000));
                scale.Close();
                return 0;
            }
            catch (PosControlException ex)
            {
                Console.WriteLine("Refused: " + ex.ErrorCode + " " + ex.Message);
                return 1;
            }
        }
    }
}
