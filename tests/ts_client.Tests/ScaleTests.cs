using System;
using System.IO;
using ts_client;
using ts_client.Structures_Weight;
using Xunit;

namespace ts_client.Tests
{
    public class ScaleTests
    {
        [Fact]
        public void Open()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            Environment.CurrentDirectory = dir;
            ScaleConst.TS_SERVER_PATH = dir;
            string work = Path.Combine(Path.GetTempPath(), "ts_client-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(work);
            var client = new global::ts_client.ts_client(ScaleEnums.WORKING_MODE.NORMAL, work, true, dir + "ts_client.dll");
            cInfoScale info;
            int ret = client.Open(out info);
            client.Close(false);
            Assert.Equal(0, ret);
        }
    }
}
