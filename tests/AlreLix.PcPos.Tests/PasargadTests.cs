/*
 * Runs the Pasargad PCPOS class against a PasargadTerminal on loopback the way a sale is made:
 * construct with port and address, subscribe to DataRecieved, call Sale, optionally cancel, and
 * wait for the event. The answer arrives only through the event, so the Sale helper turns it into
 * an awaited task. Two tests call members directly: the private account-split parser and the
 * synchronous cancel.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using PcPosClassLibrary;
using StandIns.Banks;
using Xunit;
using PasargadPos = PcPosClassLibrary.PCPOS;

namespace AlreLix.PcPos.Tests
{
    // The sale as PosService.ProcessPasargadAsync makes it: PCPOS(port, ip), DataRecieved, Sale(amount), cancelTrans, Dispose.
    public class PasargadTests
    {
        static async Task<RecievedData> Sale(PasargadTerminal terminal, long amount, Action<PasargadPos> whileWaiting = null)
        {
            // RunContinuationsAsynchronously keeps the awaiting test code off the thread that
            // raises DataRecieved. TrySetResult lets any later event be ignored.
            var completion = new TaskCompletionSource<RecievedData>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var pos = new PasargadPos(terminal.Port, "127.0.0.1");
            pos.DataRecieved += (_, e) => completion.TrySetResult(e.recievedData);
            // The outcome is not in Sale's return value but in the DataRecieved event awaited
            // below. whileWaiting runs before that wait begins.
            Assert.True(pos.Sale(amount));
            whileWaiting?.Invoke(pos);
            // If no event comes within 30 seconds, WaitAsync throws TimeoutException and the test
            // fails. pos is disposed only after this await.
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public async Task Sale_is_approved_with_the_terminals_numbers()
        {
            using var terminal = new PasargadTerminal();
            var data = await Sale(terminal, 125000);

            Assert.False(data.HasError, data.ErrorMessage);
            Assert.Equal("00", data.TransactionStatus);
            Assert.Equal("125000", data.Amount);
            // A new terminal's first request gets running number 1, so the reference is the date
            // followed by 000001, and the STAN is 000001.
            Assert.Matches("^[0-9]{6}000001$", data.ReferenceNumber);
            Assert.Equal("000001", data.Stan);
            Assert.Equal("603799******1234", data.CardNumber);
            Assert.Equal(terminal.TerminalId, data.TerminalCode);
        }

        [Theory]
        [InlineData(CustomerAction.Decline, 51)]
        [InlineData(CustomerAction.Cancel, 40)]
        public async Task Declined_or_cancelled_on_the_terminal(CustomerAction action, int errorCode)
        {
            using var terminal = new PasargadTerminal { Action = action };
            var data = await Sale(terminal, 5000);
            Assert.True(data.HasError);
            Assert.Equal(errorCode, data.ErrorCode);
        }

        [Fact]
        public async Task Cancel_from_the_pc_ends_the_waiting_sale()
        {
            using var terminal = new PasargadTerminal { Delay = TimeSpan.FromSeconds(30) };
            // The terminal would wait 30 seconds, so the code 40 must come from cancelTrans. It is
            // the same code the customer's cancel on the terminal gives.
            var data = await Sale(terminal, 5000, pos => pos.cancelTrans());
            Assert.Equal(40, data.ErrorCode);
        }

        [Fact]
        public async Task Answer_delivered_in_pieces_is_read_whole()
        {
            using var terminal = new PasargadTerminal { InPieces = true };
            var data = await Sale(terminal, 5000);
            Assert.False(data.HasError, data.ErrorMessage);
            Assert.Equal("00", data.TransactionStatus);
        }

        [Fact]
        public async Task Answer_with_a_bad_digest_is_refused()
        {
            using var terminal = new PasargadTerminal { LineNoise = true };
            var data = await Sale(terminal, 5000);
            Assert.True(data.HasError);
            // The flipped bit breaks the digest check, which is reported as error 132.
            Assert.Equal(132, data.ErrorCode);
        }

        [Fact]
        public void Split_with_a_skipped_account_keeps_each_accounts_private_amount()
        {
            using var pos = new PasargadPos(1, "127.0.0.1");
            // Reflection writes the out value back into args, so args[2] holds the split
            // afterwards. The expected split fits this reading: 111, with 0 and 0, is skipped; 222
            // gets its 1000 plus 50% of the remaining 9000; and 333 gets the other 50%. That gives
            // 5500 + 4500 = 10000.
            object[] args = { "111 0 0,222 1000 50,333 0 50", 10000L, "" };
            Assert.True((bool)typeof(PasargadPos).GetMethod("IsValidAccString", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pos, args));
            Assert.Equal("222 5500 0,333 4500 0", args[2]);
        }

        [Fact]
        public async Task Sync_cancel_after_a_sale_does_not_answer_with_that_sale()
        {
            using var terminal = new PasargadTerminal();
            var sale = new TaskCompletionSource<RecievedData>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A ReceiveTimeOut of 1000 ms keeps the synchronous cancel from waiting long once the
            // sale is finished.
            using var pos = new PasargadPos(terminal.Port, "127.0.0.1") { ReceiveTimeOut = 1000 };
            pos.DataRecieved += (_, e) => sale.TrySetResult(e.recievedData);
            Assert.True(pos.Sale(1000));
            Assert.Equal("00", (await sale.Task.WaitAsync(TimeSpan.FromSeconds(30))).TransactionStatus);
            // The sale has already been answered, so the cancel must not pick up that old answer.
            // The test expects POSNotFoundException instead.
            Assert.Throws<POSNotFoundException>(() => pos.SynccancelTrans());
        }
    }
}
