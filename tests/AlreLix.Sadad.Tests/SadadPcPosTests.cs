/*
 * Tests PcPosBusiness sale, abort, multi-account, search and discovery flows against a local
 * SadadTerminal, plus the frame builder and parser on their own. Connect configures a
 * PcPosBusiness for LAN and calls Init after Ip, Port and Amount are set. SaleAsync subscribes
 * OnSaleResult before AsyncSaleTransaction, so a quick result still completes its task, and caps
 * the wait at 20 s. The terminal records the last request it received, which the abort and
 * multi-account tests inspect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.PCPOS.Sadad.Core;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;
using AlreLix.PCPOS.Sadad.Core.ReceiveMessageEngine;
using StandIns.Banks;
using Xunit;

namespace AlreLix.Sadad.Tests
{
    // One class: PcPosBusiness keeps its modems and busy flags in static dictionaries keyed by IP, so these run one after another.
    public class SadadPcPosTests
    {
        // as PosService.ProcessSadadAsync sets the terminal up
        static PcPosBusiness Connect(SadadTerminal device, string amount)
        {
            var pcPos = new PcPosBusiness
            {
                ConnectionType = PcPosConnectionType.Lan,
                DeviceType = DeviceType.BlueBird,
                RetryTimeOut = new[] { 5000, 5000, 5000 },
                ResponseTimeOut = new[] { 120000, 5000, 5000 }
            };
            pcPos.Ip = "127.0.0.1";
            pcPos.Port = device.Port;
            pcPos.Amount = amount;
            pcPos.Init("127.0.0.1", device.Port, 30000);
            return pcPos;
        }

        static Task<PosResult> SaleAsync(PcPosBusiness pcPos)
        {
            var result = new TaskCompletionSource<PosResult>();
            pcPos.OnSaleResult += (_, e) => result.TrySetResult(e);
            pcPos.AsyncSaleTransaction();
            return result.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }

        [Fact]
        public async Task SaleIsApprovedWithRrnAndCard()
        {
            using var device = new SadadTerminal();
            using var pcPos = Connect(device, "125000");

            var result = await SaleAsync(pcPos);

            Assert.Equal("00", result.ResponseCode);
            // Status 4 is the finished sale; the busy refusal below comes back as 6 and an abort
            // as 3.
            Assert.Equal(4, result.PcPosStatusCode);
            Assert.Equal("125000", result.Amount);
            Assert.Matches("^[0-9]{12}$", result.Rrn);
            Assert.Equal("603799******7890", result.CardNo);
            Assert.Equal(device.TerminalId, result.TerminalId);
            // Only the shape of the date is checked: a year from 1300 to 1499, a month starting
            // with 0 or 1 and a day starting with 0 to 3.
            Assert.Matches("^1[34][0-9]{2}/[01][0-9]/[0-3][0-9]$", result.TransactionDate);
            Assert.Equal("Approved", result.ResponseCodeMessage);
        }

        [Fact]
        public async Task SecondAsyncSaleStartedAtOnceIsRefusedAsBusy()
        {
            using var device = new SadadTerminal();
            using var pcPos = Connect(device, "125000");
            var results = new System.Collections.Concurrent.ConcurrentQueue<PosResult>();
            var two = new TaskCompletionSource<bool>();
            // The concurrent queue accepts results from whichever thread raises the event; the
            // count is read after each enqueue, so the second arrival completes the task.
            pcPos.OnSaleResult += (_, e) => { results.Enqueue(e); if (results.Count == 2) two.TrySetResult(true); };
            pcPos.AsyncSaleTransaction();
            pcPos.AsyncSaleTransaction();
            await two.Task.WaitAsync(TimeSpan.FromSeconds(20));
            // Sorted because the finished sale and the busy refusal can arrive in either order.
            Assert.Equal(new[] { 4, 6 }, results.Select(r => r.PcPosStatusCode).OrderBy(c => c));
        }

        [Fact]
        public void FrameCarriesLengthVersionTypeAndLrc()
        {
            var message = new TransactionMessage();
            message.SetPacketType(PacketType.Request);
            message.SetVersion(FrameVersion.Sadad);
            message.SetMessageType("0200");
            message.SetAmount(5000);

            var frame = message.Build();

            Assert.Equal("\u0002020001\u0016Q01000402000600045000", Encoding.ASCII.GetString(frame, 0, frame.Length - 2));
            // Skip(1) drops the first byte and Take(Length - 3) stops before the last two, so the
            // XOR covers everything from the second byte up to the LRC, which sits in frame[^2].
            Assert.Equal(frame.Skip(1).Take(frame.Length - 3).Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b)), frame[^2]);
            Assert.Equal(0x0A, frame[^1]);
            // Parse gets the frame without its trailing 0x0A.
            var received = PcPosFrame.Parse(frame[..^1]);
            Assert.Equal(PacketType.Request, received.PacketType);
            Assert.Equal("01000402000600045000", Encoding.ASCII.GetString(received.Pdu));
            // Flipping one bit of a body byte breaks the LRC, so Parse must return null instead of
            // a frame.
            frame[12] ^= 1;
            Assert.Null(PcPosFrame.Parse(frame[..^1]));
        }

        [Fact]
        public async Task DeclinedSaleCarriesTheSwitchCodeAndText()
        {
            using var device = new SadadTerminal { ResponseCode = "51" };
            using var pcPos = Connect(device, "90000");

            var result = await SaleAsync(pcPos);

            Assert.Equal("51", result.ResponseCode);
            Assert.Equal("Not sufficient funds", result.ResponseCodeMessage);
        }

        [Fact]
        public async Task AbortDuringTheSaleEndsItCancelled()
        {
            using var device = new SadadTerminal { CardDelayMs = 30000 };
            using var pcPos = Connect(device, "70000");
            var sale = SaleAsync(pcPos);
            // Polls up to 100 times at 50 ms, about 5 s, until the terminal has seen the request;
            // CardDelayMs keeps it from answering, so the abort lands on a sale in progress.
            for (var i = 0; i < 100 && device.LastRequest == null; i++)
                await Task.Delay(50);

            pcPos.AbortPcPosOperation();
            var result = await sale.WaitAsync(TimeSpan.FromSeconds(5));

            Assert.Equal(3, result.PcPosStatusCode);
            Assert.Contains("لغو", result.PcPosStatus);
        }

        [Fact]
        public async Task MultiAccountSaleByIbanSendsEachShare()
        {
            using var device = new SadadTerminal();
            using var pcPos = Connect(device, "100000");
            var shares = new List<MultiAccountPosDividerEx>
            {
                new MultiAccountPosDividerEx { Iban = "IR120170000000111111111111", Value = "60000" },
                new MultiAccountPosDividerEx { Iban = "IR340170000000222222222222", Value = "40000" }
            };
            pcPos.SetMultiAccountsData(shares, MultiAccountMode.AmountNew, out _);

            var result = await SaleAsync(pcPos);

            Assert.Equal("00", result.ResponseCode);
            // Field 10 of the last request is a fixed prefix followed by one segment per share in
            // list order, each holding the Iban and the Value zero-padded to 12 digits, so 60000
            // becomes 000000060000.
            Assert.Equal("402" + "3IR120170000000111111111111000000060000" + "3IR340170000000222222222222000000040000", device.LastRequest[10]);
        }

        [Fact]
        public void SearchByRrnFindsTheSale()
        {
            using var device = new SadadTerminal();
            using var pcPos = Connect(device, "64000");
            // the busy flag (kept per IP) clears only after OnSaleResult has fired: the sync sale returns once it is clear
            var sale = pcPos.SyncSaleTransaction();
            // A second sale with another amount on the same terminal gives the search something to
            // skip; Assert.Single below proves that only the matching RRN comes back.
            Connect(device, "3000").SyncSaleTransaction();

            pcPos.SetSearchParam(new Dictionary<SearchParam, string> { [SearchParam.Rrn] = sale.Rrn });
            var found = pcPos.SyncSearch();

            var report = Assert.Single(found.Items);
            Assert.Equal(sale.Rrn, report.Rrn);
            Assert.Equal("64000", report.Amount);
            Assert.Equal("603799******7890", report.CardNo);
        }

        [Fact]
        public void DiscoveryFindsTheAnnouncedTerminal()
        {
            int udpPort;
            // Binding to port 0 lets the OS pick a free UDP port; the client is closed at once so
            // the discovery can bind it.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                udpPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            using var device = new SadadTerminal();
            // The announcement task is discarded and keeps running while the discovery listens.
            _ = device.AnnounceAsync(udpPort);

            // listens this long, whatever it finds: long enough for an announcement (every 0.5 s) on a loaded machine
            var devices = new PcPosDiscovery().SearchPcPosByTerminalId(udpPort, 5000, device.TerminalId, PcPosOperationMode.Sync);

            var found = Assert.Single(devices);
            Assert.Equal("127.0.0.1", found.IpAddress);
            // The port comes back as text, so the device's number is compared through ToString.
            Assert.Equal(device.Port.ToString(), found.Port);
            Assert.Equal(device.MerchantId, found.MerchantId);
        }
    }
}
