/*
 * Runs PCPos purchases against a terminal object on a loopback port and checks the
 * TransactionResult passed to the handler. The cases are approval, decline and cancel, a Stop
 * during a slow answer, and a reply with a bad checksum; a last test uses the synchronous calls.
 * Handler turns the two callbacks into tasks: OnTransactionDone completes Done, while OnFinish
 * faults Done and completes Finished. A test therefore awaits Done for a result, or Finished for a
 * closing message.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using AlreLix.PCPOS.AsanPardakht;
using StandIns.Banks;
using Xunit;

namespace AlreLix.PcPos.Tests
{
    // The purchase as PosService.ProcessAsanPardakhtAsync makes it: PCPos.InitLAN, DoASyncPayment with a handler, Stop.
    public class AsanPardakhtTests
    {
        sealed class Handler : ITransactionDoneHandler
        {
            /// <summary>
            /// RunContinuationsAsynchronously keeps the awaiting test code from running inline on
            /// the thread that makes the callback.
            /// </summary>
            public readonly TaskCompletionSource<TransactionResult> Done = new TaskCompletionSource<TransactionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource<string> Finished = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            public void OnTransactionDone(TransactionResult result) => Done.TrySetResult(result);
            public void OnFinish(string message)
            {
                Done.TrySetException(new InvalidOperationException(message)); // before Finished, which the tests await
                Finished.TrySetResult(message);
            }
        }

        /// <summary>
        /// Starts an asynchronous payment with invoice number 123456789012 and returns at once. The
        /// caller awaits the handler and calls Stop.
        /// </summary>
        static (PCPos, Handler) Pay(AsanPardakhtTerminal terminal, string amount)
        {
            var pos = new PCPos();
            pos.InitLAN("127.0.0.1", terminal.Port);
            var handler = new Handler();
            pos.DoASyncPayment(amount, string.Empty, "123456789012", DateTime.Now, handler);
            return (pos, handler);
        }

        [Fact]
        public async Task Purchase_is_approved_with_the_terminals_numbers()
        {
            using var terminal = new AsanPardakhtTerminal();
            var (pos, handler) = Pay(terminal, "125000");
            var r = await handler.Done.Task.WaitAsync(TimeSpan.FromSeconds(30));
            pos.Stop();

            Assert.Equal(0, r.ErrorCode);
            Assert.Equal("125000", r.PaymentAmount);
            // The RRN is six digits followed by the STAN 000001.
            Assert.Matches("^[0-9]{6}000001$", r.RRN);
            Assert.Equal("000001", r.Stan);
            Assert.Equal("603799XXXXXX1234", r.CardNumber);
            Assert.Equal(terminal.TerminalId, r.TerminalId);
            // InvoiceNumber is read through PaymentResult, and it echoes the number that Pay sent.
            Assert.Equal("123456789012", ((PaymentResult)r).InvoiceNumber);
        }

        [Theory]
        [InlineData(CustomerAction.Decline, 51)]
        [InlineData(CustomerAction.Cancel, 502)]
        public async Task Declined_or_cancelled_on_the_terminal(CustomerAction action, int errorCode)
        {
            // Each customer action yields its own ErrorCode: Decline gives 51 and Cancel gives
            // 502.
            using var terminal = new AsanPardakhtTerminal { Action = action };
            var (pos, handler) = Pay(terminal, "5000");
            var r = await handler.Done.Task.WaitAsync(TimeSpan.FromSeconds(30));
            pos.Stop();
            Assert.Equal(errorCode, r.ErrorCode);
        }

        [Fact]
        public async Task Stop_during_the_purchase_ends_it_at_once()
        {
            // The 30-second delay keeps the purchase pending long enough for Stop to interrupt it.
            using var terminal = new AsanPardakhtTerminal { Delay = TimeSpan.FromSeconds(30) };
            var (pos, handler) = Pay(terminal, "5000");
            // Stop closes only the sockets the PC already holds: wait until it holds the terminal's connection back
            var executor = typeof(PCPos).GetField("_executor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pos);
            var answer = executor.GetType().GetField("_receiveSocket", BindingFlags.NonPublic | BindingFlags.Instance);
            // Polls up to 200 times at 50 ms, about 10 seconds, until _receiveSocket is set. Both
            // field names are read by reflection, so renaming either one breaks this test.
            for (var i = 0; i < 200 && answer.GetValue(executor) == null; i++)
                await Task.Delay(50);
            var watch = Stopwatch.StartNew();
            pos.Stop();

            // Against a 30-second delay, Stop must end the purchase within 5 seconds through
            // OnFinish. Afterwards Done is faulted and no execution is left in progress.
            await handler.Finished.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), watch.Elapsed.ToString());
            Assert.True(handler.Done.Task.IsFaulted);
            Assert.False(PCPos.IsExecutionInProgress);
        }

        [Fact]
        public async Task Answer_with_a_bad_checksum_is_refused()
        {
            // LineNoise makes the answer fail its checksum, so the purchase ends through OnFinish
            // with the Persian format message instead of a result.
            using var terminal = new AsanPardakhtTerminal { LineNoise = true };
            var (pos, handler) = Pay(terminal, "5000");
            string message = await handler.Finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
            pos.Stop();
            Assert.StartsWith("فرمت پاسخ دریافتی از پوز معتبر نیست", message);
            Assert.True(handler.Done.Task.IsFaulted);
        }

        [Fact]
        public void Refused_bill_payment_after_a_payment_gives_its_own_error()
        {
            using var terminal = new AsanPardakhtTerminal();
            var pos = new PCPos();
            pos.InitLAN("127.0.0.1", terminal.Port);
            // The synchronous payment returns its result directly; the bill payment after it
            // returns a single result with ErrorCode -1.
            Assert.Equal(0, pos.DoSyncPayment("5000", string.Empty, "123", DateTime.Now).ErrorCode);
            Assert.Equal(-1, Assert.Single(pos.DoSyncBillPayment("1;2", "3", DateTime.Now)).ErrorCode); // unequal ids
            pos.Stop();
        }
    }
}
