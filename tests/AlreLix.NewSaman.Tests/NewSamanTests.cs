/*
 * Exercises PcPosFactory against a terminal object listening on a loopback port, calling it the
 * way PosService does. It checks the PosResult raised for approval, decline, cancel, timeout and a
 * payment split across IBANs. It also checks GetBillAmount, and that HypercomPackager packs and
 * unpacks a message and verifies its MAC. Run wires the PosResultReceived event to a
 * TaskCompletionSource, sets up the factory, starts the transaction and waits for the first
 * result, disposing the factory either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.PCPOS.NewSaman.MessageEngine;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;
using StandIns.Banks.NewSaman;
using Xunit;

namespace AlreLix.NewSaman.Tests
{
    public class NewSamanTests
    {
        // The calls of PosService.ProcessNewSamanAsync: SetLan(address, port) (found by reflection), Initialization in seconds, Async.
        private static PosResult Run(NewSamanTerminal terminal, Action<PcPosFactory> start, int timeoutSeconds = 15, Action<PcPosFactory> whileRunning = null)
        {
            var factory = new PcPosFactory();
            var result = new TaskCompletionSource<PosResult>();
            // TrySetResult keeps only the first result if the event fires more than once.
            factory.PosResultReceived += posResult => result.TrySetResult(posResult);
            try
            {
                // SetLan is found by its (string, int) signature, so a change to its parameters
                // makes GetMethod return null and this line throw.
                typeof(PcPosFactory).GetMethod("SetLan", new[] { typeof(string), typeof(int) }).Invoke(factory, new object[] { "127.0.0.1", terminal.Port });
                // timeoutSeconds is the wait the timeout test measures. The result is taken from
                // the event, not from the return value of start.
                factory.Initialization(ResponseLanguage.Persian, timeoutSeconds, AsyncType.Async);
                start(factory);
                whileRunning?.Invoke(factory);
                // Fails the test when no result arrives within 10 seconds.
                Assert.True(result.Task.Wait(10000), "no result from the terminal");
                return result.Task.Result;
            }
            finally
            {
                factory.Dispose();
            }
        }

        private static PosResult Purchase(PcPosFactory factory, string amount, string amountIban = null, long totalAmount = -1L) =>
            factory.PcStarterPurchase(amount, string.Empty, string.Empty, string.Empty, null, null, null, -1, amountIban, totalAmount);

        [Theory]
        [InlineData("00")]
        [InlineData("51")]
        public void Purchase_through_PcPosFactory_as_PosService_drives_it(string responseCode)
        {
            using var terminal = new NewSamanTerminal(0) { ResponseCode = responseCode };

            var result = Run(terminal, factory => Purchase(factory, "120000"));

            Assert.Equal(responseCode, result.ResponseCode);
            // The description must equal what Common.GetResponseMessage gives for the same code in
            // Persian.
            Assert.Equal(Common.GetResponseMessage(ResponseLanguage.Persian, responseCode), result.ResponseDescription);
            Assert.Equal("13245768", result.TerminalId);
            Assert.Matches("^[0-9]{12}$", result.RRN);
            Assert.Matches("^[0-9]{6}$", result.TraceNumber);
            Assert.Equal(120000m, decimal.Parse(result.AffectiveAmount));
            // Only the first six and the last four digits of the card remain visible.
            Assert.Equal("621986-**-9871", result.CardNumberMask);
            var request = Assert.Single(terminal.Requests);
            // The terminal records the fields of each request by number; fields 3 and 49 are
            // compared with fixed values.
            Assert.Equal(("000000", "364"), (request[3], request[49]));
        }

        [Fact]
        public void A_cancel_reaches_the_terminal_through_the_public_PcStarterCancel_PosService_looks_up()
        {
            using var terminal = new NewSamanTerminal(0) { Silent = true };
            // Picks the overload PosService uses, by name and with no parameters.
            var cancel = typeof(PcPosFactory).GetMethods().Single(m => m.Name == "PcStarterCancel" && m.GetParameters().Length == 0);

            var result = Run(terminal, factory => Purchase(factory, "50000"), whileRunning: factory =>
            {
                // The cancel is invoked while the purchase is still pending on a silent terminal.
                // Before that, the test waits up to 5 seconds for the terminal to log the request.
                Assert.True(SpinWait.SpinUntil(() => !terminal.Requests.IsEmpty, 5000));
                cancel.Invoke(factory, null);
            });

            Assert.Equal("98", result.ResponseCode);
        }

        [Fact]
        public void A_terminal_that_does_not_answer_times_out_after_the_seconds_given()
        {
            using var terminal = new NewSamanTerminal(0) { Silent = true };
            var started = DateTime.UtcNow;

            // With a 1-second timeout on a silent terminal, code 99 must arrive between 1 and 5
            // seconds after the start.
            var result = Run(terminal, factory => Purchase(factory, "50000"), timeoutSeconds: 1);

            Assert.Equal("99", result.ResponseCode);
            Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 1, 5);
        }

        [Fact]
        public void A_split_over_several_IBANs_goes_in_field_63_and_must_add_up_to_the_total()
        {
            using var terminal = new NewSamanTerminal(0);
            const string ibanA = "IR820540102680020817909002", ibanB = "IR062960000000100324200001";

            // 12000 and 8000 add up to the total of 20000. The request carries fields 24 and 25,
            // and field 63 holds each part rewritten as 0:amount:IBAN, joined by semicolons.
            var result = Run(terminal, factory => Purchase(factory, "20000", $"12000,{ibanA};8000,{ibanB}", 20000));

            Assert.Equal("00", result.ResponseCode);
            var request = Assert.Single(terminal.Requests);
            Assert.Equal(("002", "16", $"0:12000:{ibanA};0:8000:{ibanB}"), (request[24], request[25], request[63]));

            // 12000 plus 9000 is 21000, not 20000. The factory answers 104 without sending
            // anything, so the terminal still holds only one request.
            var mismatch = Run(terminal, factory => Purchase(factory, "20000", $"12000,{ibanA};9000,{ibanB}", 20000));

            Assert.Equal("104", mismatch.ResponseCode);
            Assert.Single(terminal.Requests);
        }

        /// <summary>
        /// The expected 3000000000 is above int.MaxValue (2147483647), so the amount has to stay
        /// wider than an int all the way through.
        /// </summary>
        [Fact]
        public void A_bill_over_2147483_thousand_rials_keeps_its_amount() => Assert.Equal("3000000000", Common.GetBillAmount("300000012345"));

        [Fact]
        public void Every_field_of_the_packager_survives_pack_and_unpack_and_the_MAC_is_checked()
        {
            var packager = new HypercomPackager();
            var values = new Dictionary<int, string>
            {
                [2] = "6219861034529871000", [3] = "000003", [4] = "000000120000", [11] = "000042", [12] = "101112", [13] = "0512",
                [24] = "002", [25] = "16", [37] = "240512000042", [39] = "00", [41] = "13245768", [46] = "300", [49] = "364"
            };
            // Each free-text field gets its own value, so a field shifted or swapped by unpack
            // fails the comparison.
            foreach (int i in new[] { 47, 48, 55, 56, 57, 58, 59, 60, 61, 62, 63 })
                values[i] = "data of field " + i;
            var msg = new PcPosMsg("0300");
            foreach (var value in values)
                msg.set(new ISOField(value.Key, value.Value));
            msg.setPackager(packager);
            // Field 64 holds the MAC computed with Common.SSPkey over the output of mac_pack. It
            // is set after the packager and after every other field.
            msg.set(new ISOBinaryField(64, ISOUtil.CalculateMAC(Common.SSPkey, msg.mac_pack())));
            byte[] packed = msg.pack();

            var back = packager.unpack(packed);

            Assert.Equal("0300", back.getMTI());
            Assert.All(values, value => Assert.Equal(value.Value, back.getString(value.Key)));
            var result = packager.ConvertValidatedPosResult(back, ResponseLanguage.English);
            Assert.Equal(("00", "621986-**-9871"), (result.ResponseCode, result.CardNumberMask));
            // Flipping the lowest bit of the ninth byte from the end must turn the validated code
            // from 00 into 20.
            packed[^9] ^= 1;
            Assert.Equal("20", packager.ConvertValidatedPosResult(packager.unpack(packed), ResponseLanguage.English).ResponseCode);
        }
    }
}
