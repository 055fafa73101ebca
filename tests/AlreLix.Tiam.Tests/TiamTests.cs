/*
 * Checks the tiam.* WebSocket actions and the decisions on device passages against one TiamHost
 * that every test in the class shares. The host starts the service, connects two devices, TIAM-1
 * and TIAM-2, and keeps a gym record of refused passages. Because the host is shared, anything a
 * test leaves on the devices or in the service carries over to the others. Requests go through the
 * host's AskAsync, and passages are made from a device's side with PassAsync, which returns the
 * access flag and the message the device shows.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AlreLix.Services;
using Xunit;

namespace AlreLix.Tiam.Tests
{
    // The tiam.* WebSocket actions and the gate decision on each passage, as a browser client and the devices reach TiamService.
    public class TiamTests : IClassFixture<TiamHost>
    {
        private readonly TiamHost _host;

        public TiamTests(TiamHost host) => _host = host;

        [Fact]
        public async Task ServerStartsAndTheDevicesConnect()
        {
            // Started is the reply to the host's start action. It is shown as the assertion
            // message if the start failed.
            Assert.True(_host.Started.GetProperty("success").GetBoolean(), _host.Started.ToString());
            Assert.True(_host.Started.GetProperty("data").GetProperty("IsRunning").GetBoolean());

            var status = await _host.AskAsync(new { action = "tiam.status" });
            Assert.Equal("tiam.status.result", status.GetProperty("type").GetString());
            Assert.Equal(2, status.GetProperty("data").GetProperty("ConnectedDeviceCount").GetInt32());

            // Devices are sorted by serial before comparing, so the test does not depend on the
            // order in which the service lists them.
            var devices = (await _host.AskAsync(new { action = "tiam.devices" })).GetProperty("data").EnumerateArray().OrderBy(d => d.GetProperty("DeviceSerial").GetString()).ToList();
            Assert.Equal(new[] { "TIAM-1", "TIAM-2" }, devices.Select(d => d.GetProperty("DeviceSerial").GetString()));
            Assert.Equal("Gate TIAM-1", devices[0].GetProperty("DeviceName").GetString());
            Assert.True(devices[0].GetProperty("HasGate").GetBoolean());
            Assert.Equal("Tiam stand-in", devices[0].GetProperty("DeviceModel").GetString());
        }

        [Fact]
        public async Task MemberFaceGoesToTheDevicesOfItsUnits()
        {
            var sent = await _host.AskAsync(new { action = "tiam.sendmember", memberCode = "1001" });
            Assert.True(sent.GetProperty("success").GetBoolean(), sent.ToString());
            foreach (var device in new[] { _host.Device1, _host.Device2 })
            {
                // Each device must now hold user 1001 with the member's name and the face bytes
                // the host supplied, decoded from base64.
                var user = device.User(1001, 13);
                Assert.NotNull(user);
                Assert.Equal("Sara Ahmadi", (string)user["Name"]);
                Assert.Equal(TiamHost.Face, Convert.FromBase64String((string)user["Face"]));
            }

            // a face taken from a device is saved to the others; a device that is not connected saves nothing
            Assert.True(new TiamService().Paliz_SaveFace("TIAM-1", "1001", "Sara Ahmadi"));
            // Like the call above it, this uses a new TiamService, so the test expects connected
            // devices to be known beyond the host's instance. TIAM-9 was never connected.
            Assert.False(new TiamService().Paliz_SaveFace("TIAM-9", "1001", "Sara Ahmadi"));

            // Member 4040 is unknown, so sending it fails outright instead of reporting zero
            // counts.
            Assert.False((await _host.AskAsync(new { action = "tiam.sendmember", memberCode = "4040" })).GetProperty("success").GetBoolean());

            // 1002 has no face file: nothing reaches a device, and the counts say so
            Assert.Equal(0, (await _host.AskAsync(new { action = "tiam.sendmember", memberCode = "1002" })).GetProperty("data").GetProperty("SuccessfulMembers").GetInt32());
            // RequestedMembers counts both 1001 and 1002, while MemberCodes lists only 1001, which
            // fits 1002 having no face file.
            var all = (await _host.AskAsync(new { action = "tiam.sendallmembers" })).GetProperty("data");
            Assert.Equal(2, all.GetProperty("RequestedMembers").GetInt32());
            Assert.Equal(new[] { "1001" }, all.GetProperty("MemberCodes").EnumerateArray().Select(c => c.GetString()));
        }

        [Fact]
        public async Task EachPassageIsDecided()
        {
            var known = await _host.Device1.PassAsync(1001);
            Assert.True(known.Access);
            // A known member is let through with a message that names the number of the locker
            // that opened.
            Assert.Matches(@"^درب کمد \d+ باز شد$", known.Message);

            // An unknown member is refused with the no-match message.
            Assert.Equal((false, "عدم تطبیق"), await _host.Device1.PassAsync(9999));

            Assert.True((await _host.Device2.PassAsync(1002)).Access);
            // The same member passing twice in a row on one device is refused with a
            // wait-and-retry message. The refusal is logged in the host's gym record as
            // member/device.
            Assert.Equal((false, "لطفا پس از کمی تامل دوباره تلاش کنید"), await _host.Device2.PassAsync(1002));
            Assert.Contains("1002/TIAM-2", _host.Gym.Refused);
        }

        [Fact]
        public async Task GateCommandNeedsAKnownDevice()
        {
            var known = await _host.AskAsync(new { action = "tiam.opengate", deviceCode = "TIAM-1" });
            Assert.True(known.GetProperty("success").GetBoolean());
            Assert.Equal("Gate TIAM-1", known.GetProperty("data").GetProperty("DeviceName").GetString());

            var unknown = await _host.AskAsync(new { action = "tiam.opengate", deviceCode = "TIAM-9" });
            // An unknown device still gets a tiam.opengate.result reply, only with success false,
            // rather than an error-type message.
            Assert.Equal("tiam.opengate.result", unknown.GetProperty("type").GetString());
            Assert.False(unknown.GetProperty("success").GetBoolean());
        }
    }
}
