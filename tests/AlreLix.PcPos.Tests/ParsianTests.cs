using System;
using System.Threading.Tasks;
using StandIns.Banks;
using Xunit;
using ParsianPcPos = AlreLix.PCPOS.ParsianPcPosLibrary.PCPOS;

namespace AlreLix.PcPos.Tests
{
    // The purchase as PosService.ProcessParsianAsync makes it: settings of TryConfigureParsianTerminal, TestConnection,
    // GetResponse, send_transaction, then the Response getters.
    public class ParsianTests
    {
        [Fact]
        public async Task Purchase_is_approved_with_the_terminals_numbers()
        {
            using var terminal = new ParsianTerminal();
            var pos = new ParsianPcPos
            {
                ConnectionType = ParsianPcPos.cnType.LAN, Ip = "127.0.0.1", Port = terminal.Port, TerminalID = terminal.TerminalId,
                SignCode = "8060", Currency = "364", PrCode = "000000"
            };
            Assert.True(pos.TestConnection());
            var raw = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            pos.GetResponse += line => raw.TrySetResult(line);
            pos.Amount = "125000";
            pos.send_transaction();
            await raw.Task.WaitAsync(TimeSpan.FromSeconds(30));

            var r = pos.Response;
            Assert.True(r.IsSuccessful());
            Assert.Equal("RESP=00", r.GetTrxnResp());
            Assert.Matches("^RRN=[0-9]{6}000001$", r.GetTrxnRRN());
            Assert.Equal("TRACE=000001", r.GetTraceNo());
            Assert.Equal("PAN=603799******1234", r.GetPANID());
            Assert.Equal("AMOUNT=125000", r.GetAmount());
        }
    }
}
