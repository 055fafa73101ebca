/*
 * Tests a command-line card program and the CardManager class against a simulated reader whose
 * present card is the static DualiWrapperV2.Card, with null meaning no card. ProgramStartTests
 * runs the built program as a child process, feeding it card UIDs through the ACR120_CARDS
 * variable and reading the UIDs it prints. Each CardManagerTests test first calls Blank, which
 * puts a fresh blank card in place. It then writes and reads models, barcodes, keys and times, or
 * removes the card to see the refusals and the watcher's events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dallerel;
using Dallerel.Enums;
using Xunit;

namespace CommandLineACR120.Tests
{
    public class ProgramStartTests
    {
        [Fact]
        public async Task PrintsTheUidOfEachPresentedCardOnce()
        {
            // DOTNET_HOST_PATH names the dotnet executable when it is set; otherwise dotnet is
            // looked up on the path.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CommandLineACR120.dll"));
            // Two UIDs with a comma and a space between them; the expected output has them without
            // the space.
            psi.Environment["ACR120_CARDS"] = "04A1B2C3D4, 04E5F60718";
            using var p = Process.Start(psi);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var uids = new List<string>();
            // Reads exactly the two lines expected; the token ends a read that never comes within
            // 30 seconds.
            while (uids.Count < 2)
                uids.Add(await p.StandardOutput.ReadLineAsync(timeout.Token));
            p.StandardInput.Close(); // input ends: the program stops
            // Whatever the program prints after its input closes is added too, so a UID printed
            // twice would make the list longer than two.
            uids.AddRange((await p.StandardOutput.ReadToEndAsync(timeout.Token)).Split('\n', StringSplitOptions.RemoveEmptyEntries));
            await p.WaitForExitAsync(timeout.Token);
            Assert.Equal(new[] { "04A1B2C3D4", "04E5F60718" }, uids);
            Assert.Equal(0, p.ExitCode);
        }
    }

    // The simulated Duali reader holds one card for the process: these run one after another.
    public class CardManagerTests
    {
        static readonly byte[] FactoryKey = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        static readonly DateTime Added = new DateTime(2024, 5, 6, 7, 8, 9);

        /// <summary>
        /// Replacing the static card each time keeps what an earlier test wrote from reaching the
        /// next.
        /// </summary>
        static CardManager Blank()
        {
            DualiWrapperV2.Card = DualiWrapperV2.BlankCard();
            return new CardManager(FactoryKey);
        }

        static CardDataModel Paperless(params string[] barcodes) => new CardDataModel
        {
            StoreName = "Dixi Store", ApplicationType = DualiApplication.PAPERLESS, CustomerCode = "C-42",
            LastAddRecordTime = Added, NumberOfRecords = barcodes.Length, Barcodes = new List<string>(barcodes)
        };

        [Fact]
        public void WritesAWholeCardAndReadsItBack()
        {
            var cards = Blank();
            Assert.True(cards.WriteModelToCard(Paperless("6260001", "6260002", "6260003", "6260004"), out string err), err);
            Assert.True(cards.AddBarcode("6260005", out err), err);

            var card = cards.ReadModelFromCard(out bool ok, out err);
            Assert.True(ok, err);
            Assert.Equal(("Dixi Store", DualiApplication.PAPERLESS, "C-42", Added, 5), (card.StoreName, card.ApplicationType, card.CustomerCode, card.LastAddRecordTime, card.NumberOfRecords));
            Assert.Equal(new[] { "6260001", "6260002", "6260003", "6260004", "6260005" }, card.Barcodes);
        }

        [Fact]
        public void BarcodesSkipTheSectorTrailers()
        {
            var cards = Blank();
            Assert.True(cards.WriteModelToCard(Paperless("A0", "A1", "A2", "A3", "A4"), out string err), err);
            // Barcodes start at block 8 and skip block 11, the trailer after blocks 8 to 10, so A3
            // goes to 12 and A4 to 13.
            foreach (var (block, barcode) in new[] { (8, "A0"), (9, "A1"), (10, "A2"), (12, "A3"), (13, "A4") })
                Assert.Equal(barcode, cards.ReadBlockAsString(block, out _, out _));
            // Writing a barcode straight into the trailer block is refused with this message.
            Assert.False(cards.WriteBarcodeUsingBlockNumber(11, "A5", out err));
            Assert.Equal("Wrong barcode block number", err);
            var mismatch = Paperless("A0");
            mismatch.NumberOfRecords = 2;
            // The count claims 2 while the list holds 1, and the write is refused with the list
            // length in the message.
            Assert.False(cards.WriteModelToCard(mismatch, out err));
            Assert.StartsWith("Barcodes length 1", err);
        }

        [Fact]
        public void ResetAllAKeysTakesAHexOldKeyAndTheOldKeyIsThenRefused()
        {
            var cards = Blank();
            // The card still has the factory key, so a different old key fails at block 3, the
            // first trailer.
            Assert.False(cards.ResetAllAKeys("0x010203040506", "Dixi01", out string err));
            Assert.StartsWith("Key set failed for block number 3", err);

            Assert.True(cards.ResetAllAKeys("0xFFFFFFFFFFFF", "Dixi01", out err), err);
            // This manager still uses the factory key, which the card no longer accepts after the
            // reset.
            cards.ReadStoreName(out bool ok, out err);
            Assert.False(ok);
            Assert.True(cards.SetMasterKey("Dixi01"));
            Assert.True(cards.WriteStoreName("Dixi Store", out err), err);
            Assert.Equal("Dixi Store", cards.ReadStoreName(out ok, out err));
            Assert.True(cards.ResetAllAKeys("Dixi01", "0xFFFFFFFFFFFF", out err), err);
            // After the reset back, a new manager with only the factory key reads the store name
            // written under the other key.
            Assert.Equal("Dixi Store", new CardManager(FactoryKey).ReadStoreName(out ok, out err));
        }

        [Fact]
        public void ThresholdExpiresAfterTheLastAddedRecord()
        {
            var cards = Blank();
            // With no last-add time on the card the answer is null, neither expired nor current.
            Assert.Null(cards.HasThresholdExpired(Added, TimeSpan.FromHours(1), out string err)); // no time on the card yet
            Assert.True(cards.WriteLastAddRecordTime(Added, out err), err);
            // Worked case: the time written is Added; 30 minutes later is within the one-hour
            // threshold, and 2 hours later is past it.
            Assert.False(cards.HasThresholdExpired(Added.AddMinutes(30), TimeSpan.FromHours(1), out err));
            Assert.True(cards.HasThresholdExpired(Added.AddHours(2), TimeSpan.FromHours(1), out err));
        }

        [Fact]
        public void NoCardPresent()
        {
            var cards = Blank();
            DualiWrapperV2.Card = null;
            Assert.False(cards.CardDetected());
            Assert.Null(cards.ReadModelFromCard(out bool ok, out string err));
            Assert.Equal((false, "No card detected"), (ok, err));
            Assert.Null(cards.HasThresholdExpired(Added, TimeSpan.FromHours(1), out err));
            Assert.False(cards.WriteModelToCard(Paperless(), out err));
            Assert.Equal("No card detected", err);
        }

        [Fact]
        public void WatcherReportsTheEltarelCardAndItsRemoval()
        {
            Assert.True(Blank().WriteUniqueNumber(4711, out string err), err);
            var card = DualiWrapperV2.Card;
            // The card is taken away before the watcher starts, so putting it back is seen as an
            // insertion.
            DualiWrapperV2.Card = null;
            int number = 0;
            using var inserted = new ManualResetEventSlim();
            using var removed = new ManualResetEventSlim();
            // With threadCheckerEnable the manager watches for the card by itself; the handlers
            // only set wait handles the test blocks on for at most 5000 ms each.
            var watcher = new CardManager(FactoryKey, threadCheckerEnable: true, sleepTime: 20);
            watcher.EltarelCard += (s, e) => { number = e.cardDataModel.EltarelBlockNumber; inserted.Set(); };
            watcher.CardRemoved += (s, e) => removed.Set();

            DualiWrapperV2.Card = card;
            Assert.True(inserted.Wait(5000));
            Assert.Equal(4711, number);
            DualiWrapperV2.Card = null;
            Assert.True(removed.Wait(5000));
        }
    }
}
