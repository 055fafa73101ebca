/*
 * Drives NewMellatClient against a NewMellatTerminal listening on loopback. Every purchase test
 * builds the request and merchant message the same way, then reads the return code the client
 * gives for the outcome the terminal was set to: approval, decline, cancel, split delivery, a
 * flipped bit or no answer. One test calls the private conversion to Iran System by reflection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Models;
using AlreLix.PCPOS.NewMellat;
using StandIns.Banks;
using Xunit;

namespace AlreLix.PcPos.Tests
{
    // The purchase as PosService.ProcessNewMellatAsync makes it: NewMellatClient against the stand-in terminal.
    public class NewMellatTests
    {
        /// <summary>
        /// pcId defaults to the terminal's default TerminalId. The request Id is sent in the N
        /// format, 32 hex digits without dashes, which is the length the approval test checks
        /// RequestId against.
        /// </summary>
        static Task<NewMellatResponse> Purchase(int port, decimal amount, CancellationToken token, TimeSpan? timeout = null, string pcId = "61005423")
        {
            var request = new PosPaymentRequest
            {
                Id = Guid.NewGuid(), Total = amount, InvoiceNumber = "1001", DailyNumber = 7,
                ReceiptItems = new List<PosReceiptItem> { new PosReceiptItem { Description = "نان سنگک", Price = amount } }
            };
            var client = new NewMellatClient("127.0.0.1", port, timeout);
            string merchantMessage = NewMellatClient.BuildMerchantMessage(request.InvoiceNumber, request.ReceiptItems, request.DailyNumber);
            return client.PurchaseAsync(request.Total, token, pcId, request.Id.ToString("N"), merchantMessage, string.Empty, string.Empty);
        }

        [Fact]
        public async Task Purchase_is_approved_with_the_terminals_numbers()
        {
            // Delay is left at its zero default, so the terminal answers at once.
            using var terminal = new NewMellatTerminal();
            var r = await Purchase(terminal.Port, 125000, CancellationToken.None);

            Assert.Equal(100, r.ReturnCode);
            // A new terminal's running number starts at zero, so the first request gets 1. The RRN
            // is then the six-digit date followed by 000001, while the trace comes back as 1
            // without the zero padding.
            Assert.Matches("^[0-9]{6}000001$", r.SerialTransaction);
            Assert.Equal("1", r.TraceNumber);
            Assert.Equal("603799***1234", r.Pan);
            Assert.Equal("125000", r.Amount);
            Assert.Equal(terminal.TerminalId, r.TerminalNumber);
            Assert.Equal(32, r.RequestId.Length);
        }

        [Theory]
        [InlineData(CustomerAction.Decline, 51)]
        [InlineData(CustomerAction.Cancel, 114)]
        public async Task Declined_or_cancelled_on_the_terminal(CustomerAction action, int returnCode)
        {
            using var terminal = new NewMellatTerminal { Action = action };
            var r = await Purchase(terminal.Port, 5000, CancellationToken.None);
            Assert.Equal(returnCode, r.ReturnCode);
        }

        [Fact]
        public async Task Answer_delivered_in_pieces_is_read_whole()
        {
            using var terminal = new NewMellatTerminal { InPieces = true };
            var r = await Purchase(terminal.Port, 5000, CancellationToken.None);
            Assert.Equal(100, r.ReturnCode);
        }

        [Fact]
        public async Task Answer_with_a_bad_crc_is_refused()
        {
            using var terminal = new NewMellatTerminal { LineNoise = true };
            var r = await Purchase(terminal.Port, 5000, CancellationToken.None);
            // LineNoise flips one bit in the middle of the answer, so the CRC no longer matches
            // and the client returns 164 instead of a result.
            Assert.Equal(164, r.ReturnCode);
        }

        [Fact]
        public async Task Terminal_that_does_not_answer_times_out()
        {
            using var terminal = new NewMellatTerminal { Delay = TimeSpan.FromSeconds(30) };
            // The terminal waits 30 seconds but the client's timeout is 500 ms, so the client
            // gives up first and returns 170.
            var r = await Purchase(terminal.Port, 5000, CancellationToken.None, TimeSpan.FromMilliseconds(500));
            Assert.Equal(170, r.ReturnCode);
        }

        [Fact]
        public void Merchant_message_keeps_its_last_character()
        {
            var transaction = new AlreLix.PCPOS.NewMellat.POS_PC_v3.Transaction(new AlreLix.PCPOS.NewMellat.POS_PC_v3.Transaction.Connection());
            // ConvertUniToIransystem is private, so it is looked up by name and invoked through
            // reflection. Renaming it breaks this test at run time, not at compile time.
            var convert = transaction.GetType().GetMethod("ConvertUniToIransystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Seven input characters must give seven escaped codes, the last of them for the final
            // '5'.
            Assert.Equal("\\x54\\x6F\\x74\\x61\\x6C\\x20\\x85", convert.Invoke(transaction, new object[] { "Total 5" }));
        }
    }
}
