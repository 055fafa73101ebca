/*
 * Tests ImagePalletized, which turns images into palette register data written to a file or sent
 * over TCP to scales. It moves each source image into a subfolder by outcome: Image_Processed,
 * Image_FormatError, or Image_ErrorCom followed by the scale's IP. Each test gets its own
 * temporary root with an images folder, deleted in Dispose, and a local scale listener whose
 * Received list holds each message it got. Register headers carry the kind, the type and the image
 * number.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RentaRa;
using StandIns;
using Xunit;

namespace RentaRa.Tests
{
    public class ImagePalletizedTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the GUID gives each test a folder of its
        /// own.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "rentara-" + Guid.NewGuid().ToString("N"));
        private readonly string folder;
        private readonly DalbebexScaleStandIn scale = new DalbebexScaleStandIn(0);

        public ImagePalletizedTests()
        {
            folder = Path.Combine(root, "images");
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            scale.Dispose();
            Directory.Delete(root, true);
        }

        private string Moved(string subfolder, string name) => Path.Combine(folder, subfolder, name);

        /// <summary>
        /// White with a red ellipse and a navy square, so the image has several colours for the
        /// palette.
        /// </summary>
        private string Png(string name, int width, int height)
        {
            string path = Path.Combine(folder, name);
            using (Bitmap bmp = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.FillEllipse(Brushes.Red, 0, 0, width / 2, height / 2);
                g.FillRectangle(Brushes.Navy, width / 2, height / 2, width / 2, height / 2);
                bmp.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Every scale built here points at the listener's port; only the IP differs.
        /// </summary>
        private ImagePalletized.DalbebexScale Scale(string ip) => new ImagePalletized.DalbebexScale(0, ip, scale.Port, 3000, "500RANGE", "", "", 1, "");

        [Fact]
        public void SendImagetoSingleScale_ReachesTheScaleAndMovesTheFileToProcessed()
        {
            string path = Png("5.png", 40, 30);

            Assert.Equal("OK", ImagePalletized.SendImagetoSingleScale(Scale("127.0.0.1"), 1, 5, path, 0, 0, 0, 0));

            byte[] received = Assert.Single(scale.Received);
            // Worked header: 00DL001, type 1, then 0005, the image number in four digits; the
            // message is a whole number of 130-byte blocks.
            Assert.Equal(0, received.Length % 130);
            Assert.StartsWith("00DL00110005", Encoding.ASCII.GetString(received, 0, 12));
            Assert.False(File.Exists(path));
            Assert.True(File.Exists(Moved("Image_Processed", "5.png")));
        }

        [Fact]
        public void SendMultiImagestoMultiScales_ScaleDown_GetsItsCommErrorFolder()
        {
            Png("1.png", 20, 20);
            Png("2.png", 30, 20);
            Png("logo.png", 20, 20);
            // 127.0.0.2 at the stand-in's port: nothing listens there
            ImagePalletized.DalbebexScale[] scales = { Scale("127.0.0.1"), Scale("127.0.0.2") };

            string result = ImagePalletized.SendMultiImagestoMultiScales(scales, 2, 2, folder, 1, 0, 0, 0);

            Assert.Contains("127.0.0.2", result);
            // The reachable scale gets one message for both numbered images.
            Assert.Single(scale.Received);
            // logo.png, the same size as 1.png but without a number for a name, is set aside as a
            // format error.
            Assert.True(File.Exists(Moved("Image_FormatError", "logo.png")));
            foreach (string name in new[] { "1.png", "2.png" })
            {
                Assert.True(File.Exists(Moved("Image_Processed", name)));
                // Each image moves to Image_Processed and is also kept in the error folder of the
                // failing scale only.
                Assert.True(File.Exists(Moved("Image_ErrorCom_127.0.0.2", name)));
                Assert.False(File.Exists(Moved("Image_ErrorCom_127.0.0.1", name)));
                Assert.False(File.Exists(Path.Combine(folder, name)));
            }
        }

        [Fact]
        public void SendImage_NotAnImage_GoesToFormatError()
        {
            string path = Path.Combine(folder, "7.png");
            File.WriteAllText(path, "not an image");

            // A file that does not load as an image is never sent.
            Assert.Equal("ImageFormatError", ImagePalletized.SendImagetoSingleScale(Scale("127.0.0.1"), 1, 7, path, 0, 0, 0, 0));

            Assert.Empty(scale.Received);
            Assert.True(File.Exists(Moved("Image_FormatError", "7.png")));
        }

        [Fact]
        public void ImageFileGeneratorBytes_Writes520ByteLines()
        {
            string image = Png("3.png", 50, 40);
            string file = Path.Combine(root, "registers.bin");

            Assert.True(ImagePalletized.ImageFileGeneratorBytes(0, 2, 3, image, file, 0, 1, 0));

            byte[] bytes = File.ReadAllBytes(file);
            // Every 520-byte line is followed by CR LF, so the checks land at 520, 1042 and so on,
            // 522 bytes apart.
            for (int i = 520; i < bytes.Length; i += 522)
            {
                Assert.Equal(new byte[] { 13, 10 }, new[] { bytes[i], bytes[i + 1] });
            }
            Assert.Equal(new byte[] { 13, 10 }, bytes.Skip(bytes.Length - 2).ToArray());
            Assert.Contains("00AI00000003000003", Encoding.ASCII.GetString(bytes));
        }

        [Fact]
        public void ImageFileGenerator_WritesTheBytesOfImageFileGeneratorBytes()
        {
            // 200x150 = C8 00, 96 00; red F800, white FFFF
            string image = Png("4.png", 200, 150);
            string text = Path.Combine(root, "registers.txt");
            string bin = Path.Combine(root, "registers.bin");
            Encoding ansi = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);

            Assert.True(ImagePalletized.ImageFileGenerator(0, 1, 4, image, text, 0, 0, 0));
            Assert.True(ImagePalletized.ImageFileGeneratorBytes(0, 1, 4, image, bin, 0, 0, 0));

            // The text file is read and encoded back with the ANSI code page so it can be compared
            // byte for byte with the binary one.
            byte[] written = ansi.GetBytes(File.ReadAllText(text, ansi));
            byte[] bytes = File.ReadAllBytes(bin);
            // Bytes 12 to 19 hold the width and the height, four little-endian bytes each.
            Assert.Equal(new byte[] { 0xC8, 0, 0, 0, 0x96, 0, 0, 0 }, bytes.Skip(12).Take(8).ToArray());
            Assert.Contains(bytes.Skip(20).Take(500), b => b >= 0x80);
            // two lines of 520 bytes (header, size, palette): the text form ends them with Environment.NewLine, the byte form with CR LF
            Assert.Equal(bytes.Take(520), written.Take(520));
            // The text form's second line starts after 520 bytes and its newline; the byte form's
            // starts at 522.
            Assert.Equal(bytes.Skip(522).Take(520), written.Skip(520 + Environment.NewLine.Length).Take(520));
        }

        [Fact]
        public void ObtenerBitmapPaleta_GivesAStrip3PixelsAColourAnd40High()
        {
            // 248 and 252 are 31 and 63 shifted left by 3 and 2, which 5-6-5 colour holds exactly,
            // so they come back unchanged in the strip.
            Color[] colours = { Color.FromArgb(248, 0, 0), Color.FromArgb(0, 252, 0), Color.FromArgb(0, 0, 248), Color.FromArgb(248, 252, 248) };
            using (Bitmap indexed = new Bitmap(8, 8, PixelFormat.Format8bppIndexed))
            {
                ColorPalette palette = indexed.Palette;
                for (int i = 0; i < colours.Length; i++) palette.Entries[i] = colours[i];
                indexed.Palette = palette;
                ImagePalletized image = new ImagePalletized(indexed);
                image.ConvertToIndexedImage(800, 480);

                // A width of 3 times 255 gives each palette entry a band 3 pixels wide: columns 0
                // to 2 are the first colour, 3 to 5 the second.
                Bitmap strip = image.ObtenerBitmapPaleta(3 * 255, 40);

                // 255 colours: the last of the 256 is kept for transparency
                Assert.Equal(new Size(3 * 255, 40), strip.Size);
                for (int x = 0; x < 3 * colours.Length; x++)
                {
                    Assert.Equal(colours[x / 3].ToArgb(), strip.GetPixel(x, 0).ToArgb());
                    Assert.Equal(colours[x / 3].ToArgb(), strip.GetPixel(x, 39).ToArgb());
                }
            }
        }

        /// <summary>
        /// Worked limits: type 1 takes numbers up to 200; type 2 takes up to 2000 as a DL register
        /// with four digits and above that an IM register with six, failing by 1000000; type 0 is
        /// refused.
        /// </summary>
        [Theory]
        [InlineData(1, 200, true, "00DL00110200")]
        [InlineData(1, 201, false, null)]
        [InlineData(2, 2000, true, "00DL00122000")]
        [InlineData(2, 2001, true, "00IM0012002001")]
        [InlineData(2, 1000000, false, null)]
        [InlineData(0, 1, false, null)]
        public void ImageTypeLimits_AndRegisterKind(int type, int number, bool written, string header)
        {
            string image = Png("1.png", 16, 16);
            string file = Path.Combine(root, "registers.bin");

            Assert.Equal(written, ImagePalletized.ImageFileGeneratorBytes(0, type, number, image, file, 0, 0, 0));
            if (written)
            {
                Assert.Equal(header, Encoding.ASCII.GetString(File.ReadAllBytes(file), 0, header.Length));
            }
        }

        /// <summary>
        /// From a 1600x1200 image, type 1 display sizes 0, 1 and 2 give 640x480, 800x600 and
        /// 1024x768, all 4:3; type 2 size 2 gives 210 wide and 1200 times 210 over 1600, 157.5,
        /// written as 158.
        /// </summary>
        [Theory]
        [InlineData(1, 0, 640, 480)]
        [InlineData(1, 1, 800, 600)]
        [InlineData(1, 2, 1024, 768)]
        [InlineData(2, 2, 210, 158)]
        public void DisplaySize_ScalesTheImageToFit(int type, int displaySize, int width, int height)
        {
            string image = Png("1.png", 1600, 1200);
            string file = Path.Combine(root, "registers.bin");

            Assert.True(ImagePalletized.ImageFileGeneratorBytes(0, type, 1, image, file, 0, 0, displaySize));

            byte[] bytes = File.ReadAllBytes(file);
            Assert.Equal(width, BitConverter.ToUInt16(bytes, 12));
            Assert.Equal(height, BitConverter.ToUInt16(bytes, 16));
        }

        [Fact]
        public void AjustarTamanioSerieL_Gives1bppWithSidesMultipleOf8AndDithersGrey()
        {
            using (Bitmap grey = new Bitmap(1001, 333))
            {
                // Mid grey sits at the middle of brightness, where a plain threshold would turn a
                // whole row one colour.
                using (Graphics g = Graphics.FromImage(grey)) g.Clear(Color.FromArgb(128, 128, 128));

                Bitmap result = ImagePalletized.AjustarTamanioSerieL(grey, 1000, 1000, 0);

                Assert.Equal(PixelFormat.Format1bppIndexed, result.PixelFormat);
                // Sides must be multiples of 8 with at most 160000 pixels, so 1001x333, which has
                // 333333 pixels, must shrink.
                Assert.Equal(0, result.Width % 8);
                Assert.Equal(0, result.Height % 8);
                Assert.True(result.Width * result.Height <= 160000);
                int white = 0;
                for (int x = 0; x < 64; x++) if (result.GetPixel(x, 10).GetBrightness() > 0.5f) white++;
                // Between 16 and 48 white pixels out of 64, a quarter to three quarters, shows the
                // grey was dithered into a mix.
                Assert.InRange(white, 16, 48);
            }
        }
    }
}
