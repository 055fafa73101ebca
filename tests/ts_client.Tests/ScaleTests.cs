/*
 * Exercises the scale client against one ScaleFixture that all ScaleTests share. The tests cover
 * weight reading with stability, tare and zero, product setup through directIO, priced
 * transactions, label printer configuration and printing, the audit trail and display modes. Place
 * sets the load on the scale. Read returns a reading at once, and ReadStable returns one marked
 * stable. The constructor runs before every test, emptying and resetting the scale, so each test
 * starts from zero whatever the previous one left. BoardServerGoneTests builds its own fixture
 * because it closes the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ts_client.Structures_Printing;
using ts_client.Structures_Weight;
using Xunit;

namespace ts_client.Tests
{
    public class ScaleTests : IClassFixture<ScaleFixture>
    {
        private readonly ScaleFixture scale;

        public ScaleTests(ScaleFixture fixture)
        {
            scale = fixture;
            cInfoScale info;
            scale.Place("0");
            // ResetScale clears what earlier tests set, such as a tare or a zero. The info it
            // returns is not used.
            scale.Client.OWeight.ResetScale(out info);
        }

        [Fact]
        public void OpenReadsTheScaleInfo()
        {
            Assert.Equal(0, scale.OpenResult);
            Assert.Equal("1.7", scale.Info.ScaleVersion);
            Assert.Equal("ABCD", scale.Info.ScaleChecksum);
            Assert.Equal(15, scale.Info.MaxWeight);
            Assert.Equal(1, scale.Info.RangeIndex);
            Assert.Equal("CS1200", scale.Client.ScaleModel);
        }

        [Fact]
        public void PlacedWeightIsReadWithItsStabilityAndTare()
        {
            scale.Place("0.5");
            // Read straight after Place is not yet stable (StableInd 0), while ReadStable marks
            // the same weight stable. A load of 0.5 reads as 500.
            cInfoWeightNormal info = scale.Read();
            Assert.Equal(500, info.Weight);
            Assert.Equal(0, info.StableInd);
            Assert.Equal(1, scale.ReadStable().StableInd);

            Assert.Equal(0, scale.Client.OWeight.SetManualTare(0.1));
            info = scale.Read();
            // A tare of 0.1 reads as 100 and is taken off the gross weight: 500 - 100 = 400 net,
            // with TareInd set.
            Assert.Equal(100, info.Tare);
            Assert.Equal(400, info.Weight);
            Assert.Equal(1, info.TareInd);
        }

        [Fact]
        public void ZeroProductAndTransactionWithPrice()
        {
            cWeight weight = scale.Client.OWeight;
            scale.Place("0.02");
            scale.ReadStable();
            // Zeroing at 0.02 makes that load the new zero. This matters below, where 0.52 then
            // reads as 500.
            Assert.Equal(0, weight.Zero());
            Assert.Equal(1, scale.Read().ZeroInd);
            Assert.Equal(0, weight.SetManualTare(0.05));
            // With a tare set, zeroing is refused with 112, so the tare is removed before going
            // on.
            Assert.Equal(112, weight.Zero());
            weight.RemoveTare();

            // directIO 160: product from the POS (name, price in 1/10000, type, weight, tare)
            scale.Client.directIO(160, null, new object[] { "Apple", "25000", "W", "0", "0" });
            cInfoWeightNormal info = scale.Read();
            // A price of 25000 in ten-thousandths is 2.5, and the reading reports it as 2500.
            Assert.Equal(2500, info.Price);
            Assert.Equal("Apple", info.DisplayParameters["product_name"]);
            // a weighed product with a fixed weight (g) is sold as one unit at its price for that weight
            scale.Client.directIO(160, null, new object[] { "Pears", "25000", "W", "500", "0" });
            // With a fixed weight of 500 g at 2500 per 1000 g, the unit price is 2500 × 500 / 1000
            // = 1250.
            Assert.Equal(1250, scale.Read().Price);

            cInfoSale.Product product = new cInfoSale.Product { Type = "W", Price = 2.5, DisplayMode = "GU" };
            cInfoSale.Sale sale;
            scale.Place("0.6");
            // 0.6 has just been placed and has not been read stable, so the transaction is refused
            // with 104 and no sale is produced.
            Assert.Equal(104, weight.Transaction(product, ScaleEnums.PRINT_TYPE.LABEL, out sale));
            Assert.Null(sale);
            scale.Place("0.52");
            scale.ReadStable();
            // After a stable read of 0.52, the weight is 0.52 less the 0.02 zero, which is 500.
            // The total is 2500 × 500 / 1000 = 1250.
            Assert.Equal(0, weight.Transaction(product, ScaleEnums.PRINT_TYPE.LABEL, out sale));
            Assert.Equal(500, sale.Weight);
            Assert.Equal(2500, sale.Price);
            Assert.Equal(1250, sale.Total);
        }

        [Fact]
        public void LabelPrinterConfigurationFromXmlAndPrint()
        {
            cLabelPrinter printer = scale.Client.OLabelPrinter;
            cLabelPrinterConf conf;
            Assert.Equal(0, printer.GetConf(out conf));
            string xml = scale.Work + "configparamlabelprinter.xml";
            File.WriteAllText(xml, "<configuracion><Section name=\"Label Printer\"><Key name=\"tipopapel\" value=\"1\"/><Key name=\"contraste\" value=\"7\"/>"
                + "<Key name=\"distanciasalida\" value=\"35\"/><Key name=\"modoavance\" value=\"1\"/></Section></configuracion>");
            int paperType, exitDistance, rewinder, advanceMode, contrast;
            // The values from the XML come back through the out parameters, and after SetConfXML
            // they also come back from GetConf.
            Assert.Equal(0, printer.SetConfXML(xml, false, out paperType, out exitDistance, out rewinder, out advanceMode, out contrast));
            Assert.Equal(7, contrast);
            Assert.Equal(35, exitDistance);
            Assert.Equal(0, printer.GetConf(out conf));
            Assert.Equal(7, conf.Contrast);
            Assert.Equal(35, conf.DistanceFromExit);
            Assert.Equal(1, conf.AdvanceMode);

            // a 400 dots wide label is widened to the 432 dots of the printer head
            string label = scale.Work + "label.wbmp";
            // A five-byte header is followed by ten rows of 50 bytes, which is 400 dots per row at
            // one bit per dot.
            byte[] image = new byte[5 + 50 * 10];
            image[2] = 0x83; image[3] = 0x10; image[4] = 10;
            File.WriteAllBytes(label, image);
            Assert.Equal(0, printer.Print(label));
            byte[] printed = File.ReadAllBytes(ScaleConst.TS_SERVER_PATH + "printLabel.wbmp");
            // In the printed header only the width bytes differ from the source. Each row grows to
            // 54 bytes, which is 432 dots.
            Assert.Equal(new byte[] { 0, 0, 0x83, 0x30, 10 }, new ArraySegment<byte>(printed, 0, 5));
            Assert.Equal(5 + 54 * 10, printed.Length);
            // The last byte of the first widened row is 0xFF, where the source had only zeros, so
            // the added dots are filled rather than copied.
            Assert.Equal(0xFF, printed[5 + 53]);
        }

        [Fact]
        public void AuditTrailActivityIsWrittenAndItsMd5KeptByTheBoard()
        {
            ATFBase atf = scale.Client.OWeight.Atf;
            // Activity 03 is recorded with two values. The test expects the entry on the first
            // line of atf.dat and the last value, 2, read back as the software version.
            atf.writeActivity("03", new string[] { "1", "2" });
            string[] lines = File.ReadAllLines(ScaleConst.pathTestAjuste + "atf.dat");
            Assert.Contains(";;;;03;;;;", lines[0]);
            Assert.Equal("2", atf.readLastSWVersion());
            // The board's key 1_18_4 must hold the same MD5 that the audit trail keeps in
            // Md5FWWeight.
            Dictionary<string, string> board = DevicesCommunication.EjecutarComando("getScaleConf", "1 1_18_4", true);
            Assert.Equal(atf.Md5FWWeight, board["1_18_4"]);
        }

        [Fact]
        public void DllChecksumRefusesAndIsAudited()
        {
            // The checksum check throws, and the refusal is logged as activity 08 on the first
            // line of atf.dat.
            Assert.ThrowsAny<Exception>(() => scale.Client.mrFiles_checksum());
            Assert.Contains(";;;;08;;;;", File.ReadAllLines(ScaleConst.pathTestAjuste + "atf.dat")[0]);
        }

        [Fact]
        public void EachDisplayModeIsParsed()
        {
            // Each key is the mode requested and each value the mode expected back. Only
            // GENERAL_GT differs, reporting CONF_C.
            var modes = new Dictionary<ScaleEnums.DISPLAY_MODE, ScaleEnums.DISPLAY_MODE>
            {
                { ScaleEnums.DISPLAY_MODE.TEST_T, ScaleEnums.DISPLAY_MODE.TEST_T }, { ScaleEnums.DISPLAY_MODE.LABELP_LP, ScaleEnums.DISPLAY_MODE.LABELP_LP },
                { ScaleEnums.DISPLAY_MODE.TICKETP_TP, ScaleEnums.DISPLAY_MODE.TICKETP_TP }, { ScaleEnums.DISPLAY_MODE.LABELP_L3, ScaleEnums.DISPLAY_MODE.LABELP_L3 },
                { ScaleEnums.DISPLAY_MODE.GENERAL_GT, ScaleEnums.DISPLAY_MODE.CONF_C }, { ScaleEnums.DISPLAY_MODE.NORMAL_W, ScaleEnums.DISPLAY_MODE.NORMAL_W }
            };
            ScaleEnums.DISPLAY_MODE mode;
            object info;
            scale.Place("1.25");
            foreach (var change in modes)
            {
                Assert.Equal(0, scale.Client.ChangeDisplayMode(change.Key));
                Assert.Equal(0, scale.Client.GetCurrentInfo(out mode, out info));
                Assert.Equal(change.Value, mode);
            }
            scale.Client.ChangeDisplayMode(ScaleEnums.DISPLAY_MODE.TEST_T);
            scale.Client.GetCurrentInfo(out mode, out info);
            // In test mode the info is a cInfoWeightTest, carrying the placed 1.25 as 1250.
            Assert.Equal(1250, ((cInfoWeightTest)info).Weight);
            scale.Client.ChangeDisplayMode(ScaleEnums.DISPLAY_MODE.TICKETP_TP);
            scale.Client.GetCurrentInfo(out mode, out info);
            Assert.Equal("TP", ((cInfoPrinting)info).DisplayMode);

            // ZeroAdjustment switches to CALIBRATION_A, which still shows 1250, and ExitAdjustment
            // leaves that mode.
            Assert.Equal(0, scale.Client.OWeight.ZeroAdjustment());
            scale.Client.GetCurrentInfo(out mode, out info);
            Assert.Equal(ScaleEnums.DISPLAY_MODE.CALIBRATION_A, mode);
            Assert.Equal(1250, ((cInfoWeightCalibration)info).Weight);
            Assert.Equal(0, scale.Client.OWeight.ExitAdjustment(false));
        }
    }

    /// <summary>
    /// This class has a fixture of its own because it closes the client, which the shared
    /// ScaleTests fixture must not see.
    /// </summary>
    public class BoardServerGoneTests
    {
        [Fact]
        public void PaperCutWithNoAnswerFails()
        {
            using (var scale = new ScaleFixture())
            {
                scale.Client.Close(false);
                ScaleFixture.WaitBoardServerGone();
                // Once the client is closed and the board server is gone, cutPaper gets no answer
                // and returns -1.
                Assert.Equal(-1, scale.Client.OLabelPrinter.cutPaper());
            }
        }
    }
}
