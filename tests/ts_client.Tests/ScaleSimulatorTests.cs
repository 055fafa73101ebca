/*
 * Drives the POS scale service object against the server the fixture launches, in two ways. One
 * test opens it as a POS host would and expects the open to fail with an error naming 2002 and an
 * 08 entry in the audit trail. SimulatorFixture instead runs only the base PosCommon.Open, then
 * claims and enables the device and starts its weighing thread. ScaleSimulatorTests then drives it
 * through properties and DirectIO. Each test starts from an empty plate and a reset scale, and
 * tests poll because the weighing thread updates the object's state asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using Microsoft.PointOfService;
using Microsoft.PointOfService.DeviceSimulators;
using Microsoft.Win32;
using ts_client.Structures_Weight;
using Xunit;

namespace ts_client.Tests
{
    public class ScaleSimulatorOpenTests
    {
        [Fact]
        public void OpenFromThePosHostIsRefusedByTheDllChecksum()
        {
            // as the example does: the installation's files and registration, the factory's seal of the audit trail
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            ScaleFixture.WaitBoardServerGone();
            Environment.CurrentDirectory = dir;
            ScaleConst.TS_SERVER_PATH = dir;
            // PosExplorer reads this key to find service object assemblies, so the test folder
            // becomes discoverable.
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\POSfor.NET\\ControlAssemblies").SetValue("DIBALPOSforNET", dir);
            Directory.CreateDirectory("C:\\DalbebexTestAjuste\\CurrentConfig");
            File.Copy(dir + "ts_client.dll", "C:\\DalbebexTestAjuste\\ts_client.dll", true);
            File.Copy(dir + "scaleConfig.xml", "C:\\DalbebexTestAjuste\\CurrentConfig\\scaleConfig.xml", true);
            cInfoScale info;
            global::ts_client.ts_client tool = new global::ts_client.ts_client(ScaleEnums.WORKING_MODE.NORMAL, "C:\\DalbebexTestAjuste", true, "C:\\DalbebexTestAjuste\\ts_client.dll");
            Assert.Equal(0, tool.Open(out info));
            tool.OWeight.Atf.writeActivity("00");

            PosExplorer explorer = new PosExplorer();
            Scale scale = (Scale)explorer.CreateInstance(explorer.GetDevices("Scale").Single(d => d.ServiceObjectName == "DALBEBEX Scale"));
            PosControlException refused = Assert.Throws<PosControlException>(() => scale.Open());
            Assert.Equal(ErrorCode.Disabled, refused.ErrorCode);
            Assert.Contains("2002", refused.Message);
            // The refusal is recorded in the audit file kept in the folder given to the
            // constructor.
            Assert.Contains(";;;;08;;;;", File.ReadAllLines("C:\\DalbebexTestAjuste\\atf.dat")[0]);
        }
    }

    /// <summary>
    /// The service object behind its Open (which the DLL checksum refuses): ControladoraElementos holds the technical tools'
    /// client, the base part of Open runs and the weighing thread that Open starts polls the TS_server stand-in.
    /// </summary>
    public class SimulatorFixture : ScaleFixture, IDisposable
    {
        /// <summary>
        /// Constructed directly rather than through PosExplorer, so its own Open override is never
        /// called; the constructor runs only the base part.
        /// </summary>
        public readonly ScaleSimulator Scale = new ScaleSimulator();

        public SimulatorFixture()
        {
            // The service object takes its client and scale info from these statics, so they must
            // be set before the weighing thread starts.
            ControladoraElementos.ts_cli = Client;
            ControladoraElementos.infoScale = Info;
            ScaleSimulator.TareEnabled = true;
            // MethodInfo.Invoke on PosCommon.Open would dispatch virtually to the override. A
            // DynamicMethod owned by ScaleSimulator can emit a non-virtual call instead, reaching
            // just the base implementation.
            DynamicMethod baseOpen = new DynamicMethod("BaseOpen", null, new[] { typeof(ScaleSimulator) }, typeof(ScaleSimulator));
            ILGenerator il = baseOpen.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(PosCommon).GetMethod("Open"));
            il.Emit(OpCodes.Ret);
            baseOpen.Invoke(null, new object[] { Scale });
            // POS devices follow a fixed order: open before claim, and claim before enabling.
            Scale.Claim(1000);
            Scale.DeviceEnabled = true;
            // InfoThread is bound by name to the Scale instance, and runs in the background so it
            // does not keep the test process alive.
            new Thread((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), Scale, "InfoThread")) { IsBackground = true }.Start();
        }

        public new void Dispose()
        {
            // base.Dispose then closes the client once and deletes the work folder.
            ControladoraElementos.ts_cli = null; // the client is the fixture's: Close stops the threads only
            Scale.Close();
            base.Dispose();
        }

        /// <summary>Places a weight (kg) and waits until the weighing thread has seen it and it is stable.</summary>
        public void Settle(string kg, Func<ScaleSimulator, bool> seen)
        {
            Place(kg);
            // Checking seen as well as FlagEstable stops a stable flag left over from the previous
            // weight from ending the wait early.
            Until(() => seen(Scale) && Scale.FlagEstable);
        }

        public static void Until(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
            // The condition is checked once more after the 5 s limit, so a late success passes and
            // a real timeout fails the test.
            Assert.True(condition());
        }
    }

    public class ScaleSimulatorTests : IClassFixture<SimulatorFixture>
    {
        private readonly SimulatorFixture fixture;
        private readonly ScaleSimulator scale;

        public ScaleSimulatorTests(SimulatorFixture simulator)
        {
            fixture = simulator;
            scale = simulator.Scale;
            cInfoScale info;
            // The class fixture's scale is shared by every test, so each test resets plate and
            // scale first.
            fixture.Place("0");
            fixture.Client.OWeight.ResetScale(out info);
        }

        [Fact]
        public void ReadWeightSellsTheItemSetByDirectIO()
        {
            // The item comes as one #-separated string; the wait below confirms the weighing
            // thread has applied its price.
            scale.DirectIO(352, 0, "W#2500#0#0#Apple");
            SimulatorFixture.Until(() => scale.UnitPrice == 2500);
            fixture.Settle("0.5", s => s.Peso == 500);
            // ReadWeight returns grams, so 0.5 kg gives 500.
            Assert.Equal(500m, scale.ReadWeight(1000));
        }

        [Fact]
        public void UnitPriceAndTareWeightReachTheScale()
        {
            scale.UnitPrice = 3000;
            SimulatorFixture.Until(() => scale.UnitPrice == 3000);
            scale.TareWeight = 100;
            SimulatorFixture.Until(() => scale.Tara == 100 && scale.FlagTaraPreprogramada);
        }

        [Fact]
        public void ZeroTareAndUnitsByDirectIOWithTheStatusQueries()
        {
            fixture.Settle("0.02", s => s.Peso == 20);
            scale.ZeroScale();
            // DirectIO 356 returns a status bit mask, polled until the weighing thread reports the
            // new state.
            SimulatorFixture.Until(() => scale.Peso == 0 && (scale.DirectIO(356, 0, null).Data & 4) != 0); // zero

            // DirectIO 190 takes the preset tare of 150 g as its numeric argument and answers with
            // the command number plus one, as 175 does below.
            Assert.Equal(191, scale.DirectIO(190, 150, null).Data);
            SimulatorFixture.Until(() => scale.Tara == 150 && (scale.DirectIO(356, 0, null).Data & 3) == 3); // tare, preset tare
            Assert.Equal(3, scale.DirectIO(221, 0, null).Data);

            // units mode, without tare: ReadWeight gives the units x 1000
            Assert.Equal(176, scale.DirectIO(175, 0, null).Data);
            // Entering units mode clears the tare.
            SimulatorFixture.Until(() => scale.Tara == 0);
            scale.DirectIO(235, 0, null);
            SimulatorFixture.Until(() => scale.ScaleLiveWeight == 1000); // one unit
            scale.UnitPrice = 1000;
            // DirectIO 240 sets the count to 4, so with a unit price of 1000 ReadWeight returns
            // 4000.
            scale.DirectIO(240, 4, null);
            Assert.Equal(4000m, scale.ReadWeight(1000));
        }

        [Fact]
        public void WeightChangeRaisesDirectIOEvent666()
        {
            List<DirectIOEventArgs> events = new List<DirectIOEventArgs>();
            DirectIOEventHandler handler = (sender, e) => { lock (events) events.Add(e); };
            scale.DirectIOEvent += handler;
            fixture.Place("0.75");
            // Event 666 carries the weight in grams as a long, so 0.75 kg gives 750. The handler
            // runs off the test thread, so the list is locked on both sides.
            SimulatorFixture.Until(() => { lock (events) return events.Any(e => e.EventNumber == 666 && (long)e.Object == 750); });
            scale.DirectIOEvent -= handler;
        }

        [Fact]
        public void SaleAndMemoryModeErrors()
        {
            scale.DirectIO(130, 1, null); // no fixed item, no item
            fixture.Settle("0.5", s => s.Peso == 500);
            Assert.Equal("No item selected", Assert.Throws<PosControlException>(() => scale.ReadWeight(1000)).Message);

            scale.DirectIO(352, 0, "W#2500#0#0#Apple");
            // 16 kg is above the 15 kg maximum the open reports, so the scale flags overweight.
            fixture.Settle("16", s => s.BoolSobrepeso);
            Assert.Equal("Overweight", Assert.Throws<PosControlException>(() => scale.ReadWeight(1000)).Message);
            fixture.Settle("0.5", s => s.Peso == 500);
            fixture.Settle("-0.2", s => s.FlagErrorPeso);
            Assert.Equal("Negative weight", Assert.Throws<PosControlException>(() => scale.ReadWeight(1000)).Message);

            // A wrong password for DirectIO 230 is refused with ErrorCode.Extended; the following
            // call must not throw.
            PosControlException password = Assert.Throws<PosControlException>(() => scale.DirectIO(230, 1, "1234"));
            Assert.Equal(ErrorCode.Extended, password.ErrorCode);
            scale.DirectIO(230, 1, "0790");
        }
    }
}
