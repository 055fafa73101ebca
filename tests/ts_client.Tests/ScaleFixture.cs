using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ts_client.Structures_Weight;

namespace ts_client.Tests
{
    /// <summary>
    /// ts_client opened as the technical tools open it (4-argument constructor, noATF): it launches the TS_server stand-in
    /// copied beside the tests and waits for it.
    /// </summary>
    public class ScaleFixture : IDisposable
    {
        public readonly global::ts_client.ts_client Client;
        public readonly cInfoScale Info;
        public readonly int OpenResult;
        public readonly string Work = Path.Combine(Path.GetTempPath(), "ts_client-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public ScaleFixture()
        {
            // BaseDirectory may or may not end with a separator. Trimming it and adding one leaves
            // exactly one, which the paths built from dir need.
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            // the stand-in writes C:\tmp\ts_started in its working folder, which ts_client sets to TS_SERVER_PATH
            Environment.CurrentDirectory = dir;
            ScaleConst.TS_SERVER_PATH = dir;
            Directory.CreateDirectory(Work);
            // A server left by an earlier fixture would still be seen as running, so the wait
            // comes before the client opens.
            WaitBoardServerGone();
            Client = new global::ts_client.ts_client(ScaleEnums.WORKING_MODE.NORMAL, Work, true, dir + "ts_client.dll");
            OpenResult = Client.Open(out Info);
        }

        /// <summary>A board server stopped by an earlier test is still listed until the system reaps it.</summary>
        public static void WaitBoardServerGone()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The wait gives up after 10 s and carries on even if a server is still listed.
            while (global::ts_client.ts_client.isTS_serverRunning() && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Client.Close(false);
            foreach (string file in Directory.GetFiles(Work))
            {
                // Directory.Delete fails on read-only files, so every file is reset to Normal
                // first.
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(Work, true);
        }

        /// <summary>Places a weight (kg) on the stand-in's plate.</summary>
        public void Place(string kg)
        {
            // kg is a string with a dot as the decimal separator, e.g. "0.5".
            DevicesCommunication.EjecutarComando("setWeight", kg);
        }

        public cInfoWeightNormal Read()
        {
            ScaleEnums.DISPLAY_MODE mode;
            object info;
            Client.GetCurrentInfo(out mode, out info);
            // If the current display mode gives another info type, this cast throws
            // InvalidCastException.
            return (cInfoWeightNormal)info;
        }

        public cInfoWeightNormal ReadStable()
        {
            Stopwatch watch = Stopwatch.StartNew();
            cInfoWeightNormal info;
            // Returns after 5 s even if the weight is still unstable, so callers that need
            // stability assert StableInd themselves.
            while ((info = Read()).StableInd == 0 && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
            return info;
        }
    }
}
