// Stand-in for TS_server.exe, the board server of the scale (weighing ADC, label, 3" label and ticket printers),
// which ts_client starts as "<TS_SERVER_PATH>TS_server.exe -c <conf>" and talks to over the named pipe tsServerNamedPipe.
// One simulated scale (15 kg, 5 g divisions): the weight on the plate is set with the stand-in's own command
// "setWeight: <kg>" (tests), it settles after 300 ms; tare, zero, product, freeze and printer commands work on it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;

namespace TS_server
{
    class Program
    {
        const double MaxWeight = 15, Division = 0.005, MinForSale = 0.1, ZeroRange = 0.3;
        static readonly object sync = new object();
        static double gross, zeroOffset, tare, price;
        static int presetTareInd, fixedTareInd, fixedProductInd, quantity = 1, hundredGr;
        static string productType = "W", displayParameters = "", displayMode = "GU";
        static bool adjusting;
        static DateTime lastChange = DateTime.Now;
        // EEPROM parameters of the weighing board and of each printer (key=value, unset = 0)
        static readonly Dictionary<string, Dictionary<string, string>> conf = new Dictionary<string, Dictionary<string, string>>();

        static void Main(string[] args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // under Mono other processes see a managed program by the name of its runtime binary (mono-sgen), and ts_client looks for
            // a process named TS_server (isTS_serverRunning, stopTS_server): start again under a copy of the runtime named TS_server
            if (Type.GetType("Mono.Runtime") != null && Environment.GetEnvironmentVariable("TS_SERVER_MONO") == null)
            {
                string host = Path.Combine(dir, "TS_server");
                if (!File.Exists(host)) File.Copy("/proc/self/exe", host);
                Environment.SetEnvironmentVariable("TS_SERVER_MONO", "1");
                Process.Start(new ProcessStartInfo(host, "\"" + typeof(Program).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
                return;
            }
            new Thread(Serve) { IsBackground = false }.Start();
            Thread.Sleep(200);
            File.WriteAllText(Path.Combine(dir, "device.status"), "COMPort=1\r\nADC=1\r\nPIPES=1\r\nLP=1\r\nTP=1\r\nL3=1\r\n");
            Directory.CreateDirectory("C:\\tmp");
            File.WriteAllText("C:\\tmp\\ts_started", DateTime.Now.ToString("s"));
        }

        static void Serve()
        {
            while (true)
            {
                NamedPipeServerStream pipe = new NamedPipeServerStream("tsServerNamedPipe", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                new Thread(() => Talk(pipe)) { IsBackground = true }.Start();
            }
        }

        static void Talk(NamedPipeServerStream pipe)
        {
            byte[] buffer = new byte[65536];
            try
            {
                int n;
                while ((n = pipe.Read(buffer, 0, buffer.Length)) > 0)
                {
                    string command = Encoding.Default.GetString(buffer, 0, n).Trim('\0', ' ', '\r', '\n');
                    if (command == "exit") break;
                    string answer;
                    lock (sync) answer = Execute(command);
                    byte[] bytes = Encoding.Default.GetBytes(answer);
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                }
            }
            catch (IOException) { }
            pipe.Dispose();
        }

        static string F(double value, string format = "0.000") => value.ToString(format, CultureInfo.InvariantCulture);
        static double D(string value) => double.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);
        static int B(bool value) => value ? 1 : 0;
        static bool Stable => (DateTime.Now - lastChange).TotalMilliseconds >= 300;
        static double Net => Math.Round((gross - zeroOffset - tare) / Division) * Division;

        static Dictionary<string, string> Conf(string device)
        {
            if (!conf.ContainsKey(device)) conf[device] = new Dictionary<string, string> { { "1_14_1", "1" } };
            return conf[device];
        }

        static string Execute(string line)
        {
            int colon = line.IndexOf(": ");
            string command = colon < 0 ? line : line.Substring(0, colon);
            string[] p = colon < 0 ? new string[0] : line.Substring(colon + 2).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double net = Net;
            switch (command)
            {
                case "setWeight": gross = D(p[0]); lastChange = DateTime.Now; return "OK";
                case "getScaleDataForView": return "OK " + View(net);
                case "getGeneralScaleData": return "OK 23 43981 0 10 0 1 5 0 3 2 0 " + F(MaxWeight, "0") + " 0 0 109 9";
                case "getScaleConf": return "OK 1 " + string.Join(" ", p.Skip(1).Select(k => k + "=" + (Conf("scale").TryGetValue(k, out string v) ? v : "0")));
                case "getLabelPrinterConf": case "getTicketPrinterConf": case "getLabel3inchesPrinterConf":
                    return "OK " + string.Join(" ", p.Skip(1).Select(k => k + "=" + (Conf(command).TryGetValue(k, out string v) ? v : "0")));
                case "updateScaleConf": case "updateScaleConfEEPROM": case "updateScaleConfigFull":
                case "updateLabelPrinterConf": case "updateTicketPrinterConf": case "updateLabel3inchesPrinterConf":
                    string device = command.StartsWith("updateScale") ? "scale" : "get" + command.Substring(6);
                    foreach (string[] kv in p.Skip(1).Select(s => s.Split('=')).Where(kv => kv.Length == 2 && kv[0] != "saveInd")) Conf(device)[kv[0]] = kv[1];
                    return "OK";
                case "getLabelPrinterGeneralData": case "getTicketPrinterGeneralData": case "getLabel3inchesPrinterGeneralData": return "OK 1 100";
                case "updateDisplayMode": displayMode = p[0]; return "OK";
                case "startAdjustment": adjusting = true; return "OK";
                case "exitAdjustment": adjusting = false; return "OK";
                case "resetScale": zeroOffset = gross; tare = price = 0; adjusting = false; presetTareInd = fixedTareInd = fixedProductInd = 0; productType = "W"; displayParameters = ""; displayMode = "GU"; return "OK";
                case "zero":
                    if (tare != 0) return "FAIL 112";
                    if (Math.Abs(gross - zeroOffset) > ZeroRange) return "FAIL 111";
                    if (!Stable) return "FAIL 104";
                    zeroOffset = gross; return "OK";
                case "setManualTare":
                    if (D(p[0]) > MaxWeight) return "FAIL 113";
                    tare = D(p[0]); presetTareInd = 1; return "OK";
                case "setWeightAsTare":
                    if (!Stable) return "FAIL 104";
                    if (net <= 0) return "FAIL 109";
                    tare += net; presetTareInd = 0; return "OK";
                case "removeTare":
                    if (fixedTareInd == 1) return "FAIL 115";
                    tare = 0; presetTareInd = 0; return "OK";
                case "setFixedTare":
                    if (tare == 0) return "FAIL 114";
                    fixedTareInd = 1; return "OK";
                case "unFixTare": fixedTareInd = 0; return "OK";
                case "updateData": case "setFixedProduct":
                    // type price tare quantity hundred_gr displayMode [display parameters]
                    productType = p[0]; price = D(p[1]); quantity = int.Parse(p[3]); hundredGr = int.Parse(p[4]);
                    if (D(p[2]) > 0) { tare = D(p[2]); presetTareInd = 1; }
                    displayMode = p[5];
                    displayParameters = string.Join(" ", p.Skip(6));
                    fixedProductInd = B(command == "setFixedProduct");
                    return "OK";
                case "resetProduct": price = 0; productType = "W"; quantity = 1; hundredGr = fixedProductInd = 0; displayParameters = ""; return "OK";
                case "freezeScale":
                    // type price tare quantity hundred_gr 0 print_type displayMode [display parameters]
                    if (!Stable) return "FAIL 104";
                    if (net > MaxWeight) return "FAIL 105";
                    if (net < 0) return "FAIL 108";
                    if (p[0] == "W" && net == 0) return "FAIL 109";
                    if (p[0] == "W" && net < MinForSale) return "FAIL 107";
                    double unitPrice = D(p[1]);
                    int units = int.Parse(p[3]);
                    double total = p[0] == "W" ? unitPrice * net * (p[4] == "1" ? 10 : 1) : unitPrice * units;
                    return "OK " + p[0] + " " + F(tare) + " " + F(unitPrice, "0.00") + " " + F(net) + " " + units + " " + F(Math.Round(total, 2), "0.00") + " " + p[4] + " " + presetTareInd;
                case "printLabel": case "printTicket": case "printLabel3inches":
                    return Print(command, string.Join(" ", p), command == "printLabel3inches" ? 640 : 432);
                case "refreshConfFromEEPROM": case "zeroAdjustment": case "weightAdjustment": case "saveAdjustment": case "updateDisplayData":
                case "advanceLabel": case "advanceToNextLabel": case "advancePaper": case "advanceLabel3inches": case "advanceToNextLabel3inches":
                case "checkPaperStatus": case "cutPaperLP":
                    return "OK";
                default: return "FAIL 22023";
            }
        }

        // the answer of getScaleDataForView for the current display mode: W (weighing), T (test), A (adjustment), P (printers), C (other screens)
        static string View(double net)
        {
            int stable = B(Stable), zero = B(Math.Abs(gross - zeroOffset) < Division / 2), min = B(net < 0), max = B(net > MaxWeight);
            long counts = (long)(gross * 10000), zeroCounts = (long)(zeroOffset * 10000);
            if (adjusting) return "A " + counts + " " + F(net) + " 0 " + stable + " " + zero + " 1 " + displayMode;
            switch (displayMode)
            {
                case "GU":
                    double total = productType == "W" ? price * net * (hundredGr == 1 ? 10 : 1) : price * quantity;
                    return "W " + productType + " " + F(tare) + " " + F(price, "0.00") + " " + F(net) + " " + quantity + " " + F(Math.Round(total, 2), "0.00") + " " + hundredGr
                        + " " + presetTareInd + " " + fixedProductInd + " " + fixedTareInd + " " + stable + " " + min + " " + zero + " 1 " + B(net < MinForSale) + " " + max
                        + " 0 0 0 0 0 0 " + counts + " 1 0 0 0 " + B(tare > 0) + " 0 0 GU" + (price > 0 ? " " + displayParameters : "");
                case "TE":
                    return "T " + F(net) + " " + F(tare) + " " + counts + " " + zeroCounts + " " + counts + " " + zeroCounts + " " + stable + " " + zero + " " + min + " " + max + " 0 " + B(net < MinForSale) + " 1 " + B(tare > 0) + " TE";
                case "LP": case "TP": case "L3":
                    return "P 0 25 0 1 0 0 0 0 0 " + displayMode;
                default:
                    return "C " + displayMode;
            }
        }

        static string Print(string command, string file, int width)
        {
            byte[] image = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            int pos = 2, w = 0;
            if (image.Length < 4 || image[0] != 0 || image[1] != 0) return "FAIL 226";
            do w = (w << 7) | (image[pos] & 127); while ((image[pos++] & 128) != 0 && pos < image.Length);
            if (w != width) return "FAIL 226";
            File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, command + ".wbmp"), image);
            return "OK";
        }
    }
}
