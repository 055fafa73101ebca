/*
 * Fits images into size limits, reduces them to a 256-entry RGB565 palette or to dithered 1-bit
 * form, and packs them into 130-character records for files or a native send routine. The usual
 * path loads a file with ObtenerDuplicadoImagen and runs ConvertToIndexedImage, which scales the
 * image, builds a palette with ObtenerPaleta and maps pixels with Paletizar. GenerarTx,
 * GenerarString or GenerarenBytes then emit the header, size, palette and pixel bytes. The Send
 * methods pass that buffer to MultiImageSendBytes and move each source file into Image_Processed,
 * Image_ErrorCom_ plus an IP, or Image_FormatError. ConvertToIndexedImage must run before any
 * generator, and every text header draws on the static contRegistroLogo counter.
 */
using LN;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RentaRa
{
    /// <summary>
    /// Holds one source bitmap and its 8bpp indexed result; the instance fields are filled by
    /// ConvertToIndexedImage, and the static helpers cover the 1-bit paths, file output and
    /// sending.
    /// </summary>
    public class ImagePalletized
    {
        /// <summary>
        /// Two-digit sequence number that EscribirCabecera writes into each text record header; it
        /// counts 0 to 99 and then wraps. GenerarTx and GenerarString reset it to 0 before the
        /// first record. Because it is static, every instance and every thread shares it.
        /// </summary>
        public static int contRegistroLogo = 0;
        /// <summary>
        /// Colour-similarity threshold for ObtenerPaleta. It is set from the number of distinct
        /// colours on each call and raised by 0.1 while the palette still overflows. Because it is
        /// static, concurrent calls share it.
        /// </summary>
        private static double distancia;

        /// <summary>
        /// Source image as given to the constructor; the conversion code only reads it.
        /// </summary>
        private Bitmap bmpOriginal;
        /// <summary>
        /// Result of ConvertToIndexedImage, an 8bpp indexed bitmap. It stays null until that method
        /// runs, and while it is null the generators return null or an empty result.
        /// </summary>
        private Bitmap bmpPaletizado;
        /// <summary>
        /// Palette as RGB565 codes: 5 bits of red, 6 of green, 5 of blue. ObtenerPaleta fills it
        /// with 256 entries, but Paletizar removes the last entry from this same list, so it holds
        /// 255 after conversion.
        /// </summary>
        private List<ushort> coloresPaleta;
        /// <summary>
        /// Upper bound on width times height for series L output, for example 400 by 400.
        /// AjustarTamanioSerieL shrinks the image in 8-pixel steps until it fits.
        /// </summary>
        private const int AREA_MAXIMA_LOGO_L = 160000;

        /// <summary>
        /// Native send routine. It receives the scale array, the scale count, the concatenated
        /// records from GenerarenBytes with their length, and the two display arguments. Callers
        /// read its return value as an ANSI string, split it on '{' and take the second field as a
        /// status code; 0 and -1 lead to different file moves.
        /// </summary>
        [DllImport("Dibalscop.dll")]
        private static extern IntPtr MultiImageSendBytes(DalbebexScale[] myScales, int numberScales, byte[] imagesRegisters, int numberOfBytes, int showWindow, int closeTime);


        /// <summary>
        /// Logo kinds by numeric code. The generators accept only 1 (INICIO) and 2 (PLU), and the
        /// value is written as a single digit in every header.
        /// </summary>
        public enum TIPO_LOGO
        {
            INICIO = 1,
            PLU = 2,
            INICIO_INTERNOS = 3,
            INICIO_FIJOS = 4,
            OTROS_1 = 5,
            OTROS_2 = 6,
            OTROS_3 = 7,
        }

        public Bitmap BmpOriginal { get { return this.bmpOriginal; } }

        /// <summary>
        /// Null until ConvertToIndexedImage has run.
        /// </summary>
        public Bitmap BmpPaletizado { get { return this.bmpPaletizado; } }
     
        /// <summary>
        /// Keeps a reference to the bitmap; no conversion happens until ConvertToIndexedImage is
        /// called.
        /// </summary>
        public ImagePalletized(Bitmap img)
        {
            bmpOriginal = img;         
        }

        /// <summary>
        /// Connection data for one scale, passed as an array to the native send routine. As a
        /// struct with the default sequential layout, its field order and types define what the
        /// native side receives, so reordering fields changes the call. The multi-scale methods
        /// also search the error text for IpAddress to decide where each file goes.
        /// </summary>
        public struct DalbebexScale
        {
            public int masterAddress;
            public string IpAddress;
            public int txPort;
            public int rxPort;
            public string model;
            public string display;
            public string section;
            public int group;
            public string logsPath;
            public DalbebexScale(int _masterAddress, string _IpAddress, int _txPort, int _rxPort, string _model, string _display, string _section, int _group, string _logsPath)
            {
                this.masterAddress = _masterAddress;
                this.IpAddress = _IpAddress;
                this.txPort = _txPort;
                this.rxPort = _rxPort;
                this.model = _model;
                this.display = _display;
                this.section = _section;
                this.group = _group;
                this.logsPath = _logsPath;
            }
        }

        /// <summary>
        /// Text form of a generated image: the concatenated records and their character count. len
        /// stays 0 when nothing was generated.
        /// </summary>
        public struct ImageStruct
        {
            public string registers;
            public int len;
        }


        /// <summary>
        /// Redraws an image onto a transparent 32bpp ARGB bitmap that fits inside anchoMax by
        /// altoMax and keeps the aspect ratio. Each axis gets a percentage, limit×100/size, and the
        /// smaller one is applied only when it is below 100, so images are shrunk but never
        /// enlarged. Example: 1600×900 into 800×480 gives 50 for width and 53.3 for height, so 50%
        /// is applied and the result is 800×450.
        /// </summary>
        public static Bitmap ConvertirA32ARGB(Image img, int anchoMax, int altoMax)
        {
            double escalaN1izq = ((double)(anchoMax) * 100 / img.Width);
            double escalaN1der = ((double)(altoMax) * 100 / img.Height);
            int nuevoAncho = img.Width;
            int nuevoAlto = img.Height;
            double escala = 0;
            // Ties go to the height factor. When both factors are 100 or more, escala stays 0 and
            // the size is kept.
            if (escalaN1der <= escalaN1izq && escalaN1der < 100)
            {
                escala = escalaN1der;
            }
            else if (escalaN1izq < escalaN1der && escalaN1izq < 100)
            {
                escala = escalaN1izq;
            }
            // A zero limit gives a factor of 0, and this test treats 0 as no scaling. Generate
            // relies on that: an unknown displaySize leaves a 0×0 box, and the image keeps its own
            // size.
            if (escala != 0)
            {               
                // Rounds halves away from zero, so 203 at 50% gives 101.5, which becomes 102.
                nuevoAncho = (int) Math.Round((double)(img.Width * escala / 100),0, MidpointRounding.AwayFromZero); 
                nuevoAlto = (int) Math.Round((double) (img.Height * escala / 100),0, MidpointRounding.AwayFromZero);                
            }
            Bitmap nImg = new Bitmap(nuevoAncho, nuevoAlto, PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(nImg);
            // The canvas starts transparent, so pixels that are transparent in the source stay at
            // alpha 0; Paletizar later gives those pixels index 255.
            g.Clear(Color.Transparent);
            // The source rectangle is the whole image and the destination is the new size, so this
            // draw does the scaling.
            g.DrawImage(img, new Rectangle(0, 0, nImg.Width, nImg.Height), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
            g.Dispose();
            return nImg;
        }

        /// <summary>
        /// Returns a new 32bpp ARGB bitmap of size tam. With ajustar the source is stretched to
        /// fill it. Otherwise the source is drawn unstretched at the top-left on a transparent
        /// background, so a larger canvas adds alpha-0 pixels at the right and bottom and a smaller
        /// one crops.
        /// </summary>
        public static Bitmap CambiarTamanioBmp(Bitmap bmp, Size tam, bool ajustar)
        {
            Bitmap nImg = new Bitmap(tam.Width, tam.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(nImg))
            {
                if (ajustar)
                {
                    g.DrawImage(bmp, new Rectangle(0, 0, nImg.Width, nImg.Height));
                }
                else
                {
                    g.Clear(Color.Transparent);
                    g.DrawImageUnscaled(bmp, 0, 0);
                }
            }
            return nImg;
        }

        /// <summary>
        /// Fills bmpPaletizado and coloresPaleta, and must be called before ObtenerBitmapPaleta or
        /// any generator. Any format other than Format8bppIndexed, including 1bpp and 4bpp indexed
        /// images, is scaled and gets a palette built from its own colours. An 8bpp indexed source
        /// keeps its existing palette converted to RGB565, and only its pixels are rescaled and
        /// remapped.
        /// </summary>
        public void ConvertToIndexedImage(int maxAncho, int maxAlto)
        {
            if (bmpOriginal.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                Bitmap bmp32bppArgb = ConvertirA32ARGB(bmpOriginal, maxAncho, maxAlto);
                // The palette is built from the already scaled bitmap, so colours that disappear
                // in scaling do not take palette slots.
                coloresPaleta = ObtenerPaleta(bmp32bppArgb);
                this.bmpPaletizado = Paletizar(bmp32bppArgb, coloresPaleta);
            }
            else
            {
                // Paletizar reads index 255 of this list and removes it, so the list needs at
                // least 256 entries, the size of a full 8bpp palette.
                coloresPaleta = new List<ushort>();
                foreach (Color c in bmpOriginal.Palette.Entries)
                {
                    // Packs a colour into RGB565 by keeping the top 5, 6 and 5 bits. For example,
                    // (200,100,50) gives 25<<11 | 25<<5 | 6 = 52006.
                    ushort codigo16bpp = (ushort)((c.R >> 3) << 11 | (c.G >> 2) << 5 | (c.B) >> 3);
                    coloresPaleta.Add(codigo16bpp);
                }
                // Rescaling goes through 32bpp ARGB because Paletizar reads 4 bytes per source
                // pixel.
                Bitmap bmp32bppArgb = ConvertirA32ARGB(bmpOriginal, maxAncho, maxAlto);
                this.bmpPaletizado = Paletizar(bmp32bppArgb, coloresPaleta);
            }
        }

        /// <summary>
        /// Preview strip of the current palette. coloresPaleta is null until ConvertToIndexedImage
        /// runs, so call that first.
        /// </summary>
        public Bitmap ObtenerBitmapPaleta(int ancho, int alto)
        {
            return ObtenerBmpPaleta(coloresPaleta, ancho, alto);
        }

        /// <summary>
        /// Works like ConvertirA32ARGB but without the below-100 test, so it also enlarges.
        /// Example: 100×50 into 400×400 gives factors of 400 and 800, so it scales by 400% to
        /// 400×200.
        /// </summary>
        public static Bitmap EscalarImagen(Image img, int anchoMax, int altoMax)
        {
            double escalaN1izq = ((double)(anchoMax) * 100 / img.Width);
            double escalaN1der = ((double)(altoMax) * 100 / img.Height);
            int nuevoAncho = img.Width;
            int nuevoAlto = img.Height;
            double escala = 0;
            // The smaller factor is always applied. It can be 0 only when a limit is 0, and in
            // that case the size is kept.
            if (escalaN1der <= escalaN1izq)
            {
                escala = escalaN1der;
            }
            else if (escalaN1izq < escalaN1der)
            {
                escala = escalaN1izq;
            }
            if (escala != 0)
            {
                nuevoAncho = (int)Math.Round((double)(img.Width * escala / 100), 0, MidpointRounding.AwayFromZero);
                nuevoAlto = (int)Math.Round((double)(img.Height * escala / 100), 0, MidpointRounding.AwayFromZero);
            }
            Bitmap FinalImage = new Bitmap(nuevoAncho, nuevoAlto, PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(FinalImage);
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            // Nearest-neighbour interpolation repeats source pixels instead of blending them, so
            // scaling adds no new in-between colours.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.FillRectangle(Brushes.Transparent, 0, 0, FinalImage.Width, FinalImage.Height);
            g.DrawImage(img, new Rectangle(0, 0, FinalImage.Width, FinalImage.Height), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
            g.Dispose();
            return FinalImage;
        }

        /// <summary>
        /// Prepares a 1-bit image. It flattens transparency onto white, fits the box, pads both
        /// sides up to multiples of 8, and keeps the area at or under AREA_MAXIMA_LOGO_L. It then
        /// applies Stucki dithering with VALOR set to ajusteSerieL and converts the result to 1bpp
        /// through LN.Canvas.
        /// </summary>
        public static Bitmap AjustarTamanioSerieL(Bitmap bmpOriginal, int anchoMaxL, int altoMaxL, int ajusteSerieL)
        {
            // Transparency is flattened first, so transparent areas enter the dithering as white.
            Bitmap bmpOrigen = QuitarTransparencia(bmpOriginal);
            Bitmap bmpCompatible32bppArgb = ConvertirA32ARGB(bmpOrigen, anchoMaxL, altoMaxL);
            
            // Adds 8 - width%8 transparent columns on the right, so a width of 203 becomes 208.
            // The height is padded the same way below.
            if (bmpCompatible32bppArgb.Width % 8 != 0)
            {
                bmpCompatible32bppArgb = CambiarTamanioBmp(bmpCompatible32bppArgb, new Size((bmpCompatible32bppArgb.Width + (8 - (bmpCompatible32bppArgb.Width % 8))), bmpCompatible32bppArgb.Height), false);
            }
            if (bmpCompatible32bppArgb.Height % 8 != 0)
            {
                bmpCompatible32bppArgb = CambiarTamanioBmp(bmpCompatible32bppArgb, new Size(bmpCompatible32bppArgb.Width, (bmpCompatible32bppArgb.Height + (8 - (bmpCompatible32bppArgb.Height % 8)))), false);
            }
            // Each pass fits the image into a box 8 pixels smaller in each direction and pads it
            // again. Example: 408×400 = 163200 is too large. Fitting into 400×392 gives factors of
            // 98.04 and 98, so 98% gives 400×392 = 156800, and the loop stops.
            if (bmpCompatible32bppArgb.Width * bmpCompatible32bppArgb.Height > AREA_MAXIMA_LOGO_L)
            {
                do
                {
                    // Each ConvertirA32ARGB or CambiarTamanioBmp call allocates a new bitmap, so
                    // the previous one is disposed at every step.
                    Bitmap bmpAnterior = bmpCompatible32bppArgb;
                    bmpCompatible32bppArgb = ConvertirA32ARGB(bmpAnterior, bmpAnterior.Width - 8, bmpAnterior.Height - 8);
                    bmpAnterior.Dispose();
                    if (bmpCompatible32bppArgb.Width % 8 != 0 || bmpCompatible32bppArgb.Height % 8 != 0)
                    {
                        bmpAnterior = bmpCompatible32bppArgb;
                        // The extra % 8 makes the padding 0 for a side that is already a multiple
                        // of 8, because both sides are padded together here.
                        bmpCompatible32bppArgb = CambiarTamanioBmp(bmpAnterior, new Size(bmpAnterior.Width + (8 - bmpAnterior.Width % 8) % 8, bmpAnterior.Height + (8 - bmpAnterior.Height % 8) % 8), false);
                        bmpAnterior.Dispose();
                    }
                } while (bmpCompatible32bppArgb.Width * bmpCompatible32bppArgb.Height > AREA_MAXIMA_LOGO_L);
            }
            Imaging.Filters.StuckiDithering filtro = new Imaging.Filters.StuckiDithering() { VALOR = ajusteSerieL };
            bmpCompatible32bppArgb = filtro.Apply(bmpCompatible32bppArgb);
            // The width is a multiple of 8 at this point, so each 1bpp row fills whole bytes.
            bmpCompatible32bppArgb = LN.Canvas.FaqCopyTo1bpp(bmpCompatible32bppArgb);
           
            return bmpCompatible32bppArgb;
        }

        /// <summary>
        /// Same 1-bit preparation as AjustarTamanioSerieL, but only the width is padded to a
        /// multiple of 8, and there is no area limit or height padding.
        /// </summary>
        public static Bitmap AjustarTamanioSerie500(Bitmap bmpOriginal, int anchoMax500, int altoMax500, int ajusteSerie500)
        {
            Bitmap bmpOrigen = QuitarTransparencia(bmpOriginal);

            Bitmap bmpCompatible32bppArgb = ConvertirA32ARGB(bmpOrigen, anchoMax500, altoMax500);
            if (bmpCompatible32bppArgb.Width % 8 != 0)
            {
                bmpCompatible32bppArgb = CambiarTamanioBmp(bmpCompatible32bppArgb, new Size((bmpCompatible32bppArgb.Width + (8 - (bmpCompatible32bppArgb.Width % 8))), bmpCompatible32bppArgb.Height), false);

            }

            Imaging.Filters.StuckiDithering filtro = new Imaging.Filters.StuckiDithering() { VALOR = ajusteSerie500 };
            bmpCompatible32bppArgb = filtro.Apply(bmpCompatible32bppArgb);
            bmpCompatible32bppArgb = LN.Canvas.FaqCopyTo1bpp(bmpCompatible32bppArgb);
            return bmpCompatible32bppArgb;
        }

        /// <summary>
        /// Runs the palette conversion on a temporary instance and returns its 8bpp indexed result.
        /// </summary>
        public static Bitmap AjustarTamanioStar(Bitmap bmpOriginal, int anchoMaxStar, int altoMaxStar)
        {
            ImagePalletized img = new ImagePalletized(bmpOriginal);
            img.ConvertToIndexedImage(anchoMaxStar, altoMaxStar);
            return img.bmpPaletizado;
        }

        /// <summary>
        /// Writes the text records for one image to pathTxResul in the current culture's ANSI code
        /// page. It replaces the file when fileCat is 0 and appends otherwise. It returns false if
        /// anything throws, including errors that Generate passes on.
        /// </summary>
        public static bool ImageFileGenerator(int masterAdress, int type, int orden, string pathImage, string pathTxResul, int fileCat, int assignPlu, int displaySize)
        {
            bool process;
            bool append;
            try
            {
                // Pads the AI record. Two address digits, AI00, two 6-digit numbers and 112 zeros
                // make 130 characters, the same length as an image record.
                string noPLU = new string('0', 112);
                string logoString = String.Empty;
                if (fileCat == 0)
                {
                    append = false;
                }
                else
                {
                    append = true;
                }
                if (assignPlu == 0)
                {
                    // Generate returns an empty string when the file is missing or type and orden
                    // are out of range. The file is still written in that case, either empty or
                    // with only the AI record.
                    logoString = Generate(masterAdress, type, orden, pathImage, displaySize);
                }
                else
                {
                    logoString = Generate(masterAdress, type, orden, pathImage, displaySize);
                    // With assignPlu set, an extra record pairs logo number orden with itself. For
                    // example, orden 42 at address 3 gives 03AI00000042000042 followed by 112
                    // zeros.
                    logoString = logoString + masterAdress.ToString("00") + "AI00" + orden.ToString("000000") + orden.ToString("000000") + noPLU;
                }
                // Generate builds its string by decoding bytes with this same code page, so
                // writing with it turns each character back into its original byte.
                StreamWriter _archivo = new StreamWriter(pathTxResul, append, Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage));
                _archivo.Write(logoString);
                _archivo.Close();
                _archivo.Dispose();
                process = true;
            }
            catch (Exception)
            {
                process = false;
            }
            return process;
        }

        /// <summary>
        /// Writes the binary records for one image in lines of 520 bytes, four 130-byte records
        /// each, and ends every line with CR LF. It returns false without opening the file when
        /// generation yields nothing, and on any exception.
        /// </summary>
        public static bool ImageFileGeneratorBytes(int masterAdress, int type, int orden, string pathImage, string pathTxResul, int fileCat, int assignPlu, int displaySize)
        {
            bool process = false;
            imagBytes result;
            Stream _archivo;
            byte[] returnByte = new byte[2] { 13, 10 };
            try
            {
               
                result = ImageRegisterGeneratorBytes(type, orden, pathImage, assignPlu, displaySize);
                // A len of 0 means the inputs were rejected or the image could not be processed.
                if (result.len <= 0)
                {
                    return false;
                }

                int contByte = 0;

                if (fileCat == 0)
                {
                    // FileMode.Create truncates an existing file; FileMode.Append adds to its end.
                    _archivo = new FileStream(pathTxResul, FileMode.Create);
                }
                else
                {
                    _archivo = new FileStream(pathTxResul, FileMode.Append);
                }
                BinaryWriter w = new BinaryWriter(_archivo);
                while (contByte < result.len)
                {
                    // The last chunk may be shorter. For example, 49660 bytes give 95 lines of 520
                    // and a final line of 260, each followed by CR LF.
                    if((result.len - contByte) < 520)
                    {
                        w.Write(result.arrByte, contByte, ((result.len - contByte)));
                        w.Write(returnByte, 0, 2);
                        contByte += (result.len - contByte);
                    }
                    else
                    {
                        w.Write(result.arrByte, contByte, 520);
                        w.Write(returnByte, 0, 2);
                        contByte += 520;
                    }
                }

                w.Close();
                _archivo.Close();
                _archivo.Dispose();
                process = true;
            }
            catch (Exception)
            {
                process = false;
            }
            return process;
        }

        /// <summary>
        /// Produces the text records for one image, with a line break after every fourth record. It
        /// returns an empty string when the file is missing or type and orden are out of range, and
        /// it passes exceptions to the caller.
        /// </summary>
        static string Generate(int masterAdress, int type, int orden, string pathImage, int displaySize)
        {
            string registers = String.Empty;
            try
            {
                if (File.Exists(pathImage))
                {
                    // Start logos (type 1) accept numbers 1 to 200 and PLU logos (type 2) accept 1
                    // to 999999. Any other type produces nothing.
                    if ((type == 1 && orden > 0 && orden <= 200) || (type == 2 && orden > 0 && orden <= 999999)) //tipo=1-> inicio, tipo= 2-> PLU
                    {
                        // The file is read into a detached copy, so it is not left locked
                        // afterwards.
                        Bitmap bmpOriginal = ObtenerDuplicadoImagen(pathImage);
                        ImagePalletized imagenPalettized = new ImagePalletized(bmpOriginal);
                        int anchoFinal = 0;
                        int altoFinal = 0;
                        // displaySize selects the fitting box. Any other value leaves the box at
                        // 0×0, which ConvertirA32ARGB treats as no scaling, so start logos keep
                        // their own size.
                        switch (displaySize)
                        {
                            case 0:
                                anchoFinal = 800;
                                altoFinal = 480;
                                break;
                            case 1:
                                anchoFinal = 800;
                                altoFinal = 600;
                                break;
                            case 2:
                                anchoFinal = 1024;
                                altoFinal = 768;
                                break;
                        }
                        // PLU images are always fitted into 210×210, whatever the display size.
                        if (type == 2)
                        {
                            altoFinal = 210;
                            anchoFinal = 210;
                        }
                        imagenPalettized.ConvertToIndexedImage(anchoFinal, altoFinal);
                        // Only this path passes the real scale address and a line-break string;
                        // the other generators write address 0.
                        registers = imagenPalettized.GenerarTx(masterAdress, type, orden, Environment.NewLine);
                    }
                }
            }
            catch { throw; }
            return registers;
        }

        /// <summary>
        /// Makes the same selection as Generate but builds the records with GenerarString, always
        /// at address 00 and without line breaks. It swallows every exception and then returns len
        /// 0.
        /// </summary>
        public static ImageStruct ImageRegisterGenerator(int type, int orden, string pathImage, int assignPlu, int displaySize)
        {
            string registers = String.Empty;
            string noPLU = new string('0', 112);
            ImageStruct imageStruct = new ImageStruct();
            imageStruct.registers = String.Empty;
            imageStruct.len = 0;
            try
            {
                if (File.Exists(pathImage))
                {
                    if ((type == 1 && orden > 0 && orden <= 200) || (type == 2 && orden > 0 && orden <= 999999)) //tipo=1-> inicio, tipo= 2-> PLU
                    {
                        Bitmap bmpOriginal = ObtenerDuplicadoImagen(pathImage);
                        ImagePalletized imagenPalettized = new ImagePalletized(bmpOriginal);
                        int anchoFinal = 0;
                        int altoFinal = 0;
                        switch (displaySize)
                        {
                            case 0:
                                anchoFinal = 800;
                                altoFinal = 480;
                                break;
                            case 1:
                                anchoFinal = 800;
                                altoFinal = 600;
                                break;
                            case 2:
                                anchoFinal = 1024;
                                altoFinal = 768;
                                break;
                        }
                        if (type == 2)
                        {
                            altoFinal = 210;
                            anchoFinal = 210;
                        }
                        imagenPalettized.ConvertToIndexedImage(anchoFinal, altoFinal);
                        // Only zero versus nonzero matters for assignPlu.
                        if (assignPlu == 0)
                        {
                            registers = imagenPalettized.GenerarString(0, type, orden);
                        }
                        else
                        {
                            // The AI record uses address 00 to match the records generated above.
                            registers = imagenPalettized.GenerarString(0, type, orden) + "00AI00" + orden.ToString("000000") + orden.ToString("000000") + noPLU;
                        }
                        imageStruct.registers = registers;
                        imageStruct.len = registers.Length;
                    }
                }
            }
            catch { }
            return imageStruct;
        }

        /// <summary>
        /// Binary result of GenerarenBytes. On success, len equals arrByte.Length. On failure, len
        /// is 0 and arrByte holds one zero byte, so callers test len rather than the array.
        /// </summary>
        public struct imagBytes
        {
            public int len;
            public byte[] arrByte;
        }

       
        /// <summary>
        /// Binary counterpart of ImageRegisterGenerator, used by the file writer and by every Send
        /// method. A nonzero assignPlu makes GenerarenBytes append the 130-byte AI record. Errors
        /// are swallowed and give len 0.
        /// </summary>
        private static imagBytes ImageRegisterGeneratorBytes(int type, int orden, string pathImage, int assignPlu, int displaySize)
        {
            // This default, one zero byte with len 0, is returned on every failure path.
            imagBytes imageStructBytes = new imagBytes();
            imageStructBytes.arrByte = new byte[1] { 0 };
            imageStructBytes.len = 0;
            try
            {
                imagBytes imageStruct = new imagBytes();
                imageStruct.len = 0;
                imageStruct.arrByte = new byte[1];

                if (File.Exists(pathImage))
                {
                    if ((type == 1 && orden > 0 && orden <= 200) || (type == 2 && orden > 0 && orden <= 999999)) //tipo=1-> inicio, tipo= 2-> PLU
                    {
                        Bitmap bmpOriginal = ObtenerDuplicadoImagen(pathImage);
                        ImagePalletized imagenPalettized = new ImagePalletized(bmpOriginal);
                        int anchoFinal = 0;
                        int altoFinal = 0;
                        switch (displaySize)
                        {
                            case 0:
                                anchoFinal = 800;
                                altoFinal = 480;
                                break;
                            case 1:
                                anchoFinal = 800;
                                altoFinal = 600;
                                break;
                            case 2:
                                anchoFinal = 1024;
                                altoFinal = 768;
                                break;
                        }
                        if (type == 2)
                        {
                            altoFinal = 210;
                            anchoFinal = 210;
                        }
                        imagenPalettized.ConvertToIndexedImage(anchoFinal, altoFinal);
                        if (assignPlu == 0)
                        {
                            imageStruct = imagenPalettized.GenerarenBytes(0, type, orden, false);
                        }
                        else
                        {
                            imageStruct = imagenPalettized.GenerarenBytes(0, type, orden, true);
                        }
                        // Returns the generated struct, whose array is exactly len bytes long.
                        return imageStruct;
                    }
                }
            }
            catch { }
            return imageStructBytes;
        }

        /// <summary>
        /// Draws each palette entry as a stripe 3 pixels wide and 40 high. Each RGB565 code is
        /// expanded back to 8 bits per channel by shifting, so code 52006 becomes (200,100,48); the
        /// low bits dropped when packing stay 0.
        /// </summary>
        private static Bitmap ObtenerBmpPaleta(List<ushort> colores, int ancho, int alto)
        {
            int anchoColor = 3;
            // The width is 3 pixels per entry: 768 for 256 entries, or 765 for the 255 left after
            // Paletizar.
            Bitmap nuevo = new Bitmap(anchoColor * colores.Count, 40, PixelFormat.Format24bppRgb);
            Graphics g = Graphics.FromImage(nuevo);
            for (int i = 0; i < colores.Count; i++)
            {
                ushort color = colores[i];
                Color c = Color.FromArgb(255, (color >> 11 & 31) << 3, (color >> 5 & 63) << 2, (color & 31) << 3);
                g.FillRectangle(new SolidBrush(c), new Rectangle(i * anchoColor, 0, anchoColor, 40));
            }
            return nuevo;
        }

        /// <summary>
        /// Returns true when the file can be loaded as a bitmap. Any exception, such as one from an
        /// unsupported format, gives false.
        /// </summary>
        private static bool isImage(string filename)
        {
            try
            {
                Bitmap img = ObtenerDuplicadoImagen(filename);
                if (img.Equals(null))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the file's image into a new Bitmap and disposes the original at once.
        /// Image.FromFile keeps the file locked while the Image exists, and the Send methods later
        /// delete the source file.
        /// </summary>
        public static Bitmap ObtenerDuplicadoImagen(string pathImagen)
        {
            Image img = Image.FromFile(pathImagen);
            Bitmap b = new Bitmap(img);
            img.Dispose();
            return b;
        }

        /// <summary>
        /// Returns exactly 256 RGB565 codes, and the last one is always white (65535). Colours are
        /// counted on a copy no larger than 100×100. With more than 255 distinct colours, a greedy
        /// pass keeps only colours farther than distancia from those already chosen, and the
        /// threshold rises until at most 255 remain. Free slots are then filled with the most
        /// frequent unchosen colours, and any remaining slots with white.
        /// </summary>
        private static unsafe List<ushort> ObtenerPaleta(Bitmap bmpOriginal)
        {
            int max = 100;
            Bitmap imgTemp = bmpOriginal;
            // Counting a reduced copy limits the cost; only colour statistics are taken from it,
            // never pixels for output.
            if (imgTemp.Width > max || imgTemp.Height > max)
            {
                imgTemp = ConvertirA32ARGB(bmpOriginal, max, max);
            }
            List<ushort> paletaColores = new List<ushort>();
            Hashtable coloresOrigen = new Hashtable();
            if (imgTemp != null)
            {
                // Locks the sample as 32bpp ARGB for raw reads; it stays locked through counting
                // and palette selection.
                BitmapData originalBitmapData = imgTemp.LockBits(new Rectangle(0, 0, imgTemp.Width, imgTemp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte* ScanOriginal = (byte*)originalBitmapData.Scan0.ToPointer();
                // Steps 4 bytes per pixel in B, G, R, A order. For this format the stride equals
                // width×4, so no row padding is read.
                for (int i = 0; i < (originalBitmapData.Stride * originalBitmapData.Height); i = i + 4)
                {
                    byte alpha = ScanOriginal[i + 3];
                    byte red = ScanOriginal[i + 2];
                    byte green = ScanOriginal[i + 1];
                    byte blue = ScanOriginal[i + 0];
                    ushort codigo16bpp = (ushort)((red >> 3) << 11 | (green >> 2) << 5 | (blue) >> 3);
                    // coloresOrigen maps each RGB565 code to the number of sampled pixels that
                    // have it. Those counts later rank the candidates.
                    if (!coloresOrigen.ContainsKey(codigo16bpp))
                    {
                        coloresOrigen.Add(codigo16bpp, 1);
                    }
                    else
                    {
                        int cant = (int)coloresOrigen[codigo16bpp];
                        cant++;
                        coloresOrigen[codigo16bpp] = cant;
                    }
                }
                // The starting threshold grows with the number of colours: below 500 it is 1,
                // below 1000 it is 1.5, below 1250 it is 1.8, and otherwise 2.
                if (coloresOrigen.Count > 255)
                {
                    if (coloresOrigen.Count < 500)
                    {
                        distancia = 1;
                    }
                    else if (coloresOrigen.Count < 1000)
                    {
                        distancia = 1.5;
                    }
                    else if (coloresOrigen.Count < 1250)
                    {
                        distancia = 1.8;
                    }
                    else
                    {
                        distancia = 2;
                    }

                    // These flags let black and white be added at most once per pass; they are
                    // reset together with the list.
                    bool bAdentro = false;
                    bool bAfuera = false;
                    // Retries with a higher threshold until the palette fits, giving up once the
                    // threshold reaches 50. The colours chosen depend on the order in which the
                    // Hashtable yields its keys, and that order is not defined.
                    while (distancia < 50)
                    {
                        foreach (ushort ruteColor in coloresOrigen.Keys)
                        {
                            // Black (0) and white (65535) skip the distance test, so every pass
                            // that completes includes them when they are present.
                            if (!bAfuera && ruteColor == 0)
                            {
                                bAfuera = true;
                                paletaColores.Add(ruteColor);
                            }
                            else if (!bAdentro && ruteColor == 65535)
                            {
                                bAdentro = true;
                                paletaColores.Add(ruteColor);
                            }
                            if (ruteColor != 0 && ruteColor != 65535)
                            {
                                // Distance is Euclidean over the raw RGB565 fields, so green spans
                                // 0 to 63 while red and blue span 0 to 31. For example, 0x0841
                                // (fields 1,2,1) and 0x0000 are √6 ≈ 2.45 apart.
                                if (!ContainsSimilarColor(paletaColores, ruteColor, distancia))
                                {
                                    paletaColores.Add(ruteColor);
                                }
                            }
                            // At 256 colours the pass stops, the threshold rises by 0.1, and the
                            // next pass starts again from an empty list.
                            if (paletaColores.Count > 255)
                            {
                                distancia += 0.1;
                                break;
                            }
                        }
                        if (paletaColores.Count <= 255)
                        {
                            break;
                        }
                        else
                        {
                            paletaColores.Clear(); ;
                            bAdentro = false;
                            bAfuera = false;
                        }
                    }
                }
                imgTemp.UnlockBits(originalBitmapData);
            }

            // Caps the list at 255 entries, so index 255 is left for the white entry added below.
            if (paletaColores.Count > 255)
            {
                paletaColores.RemoveRange(255, paletaColores.Count - 255);
            }

            // colFaltantes counts the free slots among the first 255. For example, 200 chosen
            // colours leave 55, and an empty list leaves 255.
            int colFaltantes = (256 - (paletaColores.Count + 1));
            if (colFaltantes > 0)
            {
                Hashtable colCandidatos = new Hashtable();
                foreach (ushort c in coloresOrigen.Keys)
                {
                    if (!paletaColores.Contains(c))
                    {
                        int valor = (int)coloresOrigen[c];
                        // Keeps the colFaltantes most frequent unchosen colours. A newcomer
                        // replaces the least frequent candidate only when it is strictly more
                        // frequent, so on a tie the earlier colour stays.
                        if (colCandidatos.Count < colFaltantes)
                        {
                            colCandidatos.Add(c, valor);
                        }
                        else
                        {
                            int valorCand = Int32.MaxValue;
                            ushort cCand = 0;
                            foreach (ushort key in colCandidatos.Keys)
                            {
                                int val = (int)colCandidatos[key];
                                if (val < valorCand)
                                {
                                    valorCand = val;
                                    cCand = key;
                                    // A count of 1 is the lowest possible, so the search for the
                                    // least frequent candidate can stop there.
                                    if (valorCand == 1)
                                        break;
                                }
                            }
                            if (valor > valorCand)
                            {
                                colCandidatos.Remove(cCand);
                                colCandidatos.Add(c, valor);
                            }
                        }
                    }
                }
                foreach (ushort p in colCandidatos.Keys)
                {
                    if (paletaColores.Count == 255)
                        break;
                    // Candidates are inserted at the front, ahead of the colours chosen by
                    // distance, and insertion stops at 255 entries.
                    paletaColores.Insert(0, p);
                }
            }
            // Pads with white (65535) to exactly 256 entries, which puts white at index 255.
            // Paletizar takes that entry as the transparent colour and removes it from the list.
            ushort blanco = (ushort)((Color.White.R >> 3) << 11 | (Color.White.G >> 2) << 5 | (Color.White.B) >> 3);
            for (int i = paletaColores.Count; i < 256; i++)
            {
                paletaColores.Add(blanco);
            }

            return paletaColores;
        }

        /// <summary>
        /// Returns true as soon as any listed colour lies within distancia of c1, using the RGB565
        /// field distance. An empty list gives false.
        /// </summary>
        private static bool ContainsSimilarColor(List<ushort> lista, ushort c1, double distancia)
        {
            bool estaCerca = false;
            foreach (ushort c2 in lista)
            {
                double dist = Math.Sqrt(Math.Pow(((c1 >> 11 & 31) - (c2 >> 11 & 31)), 2) + Math.Pow(((c1 >> 5 & 63) - (c2 >> 5 & 63)), 2) + Math.Pow(((c1 & 31) - (c2 & 31)), 2));
                if (dist <= distancia)
                {
                    estaCerca = true;
                    break;
                }
            }
            return estaCerca;
        }

        /// <summary>
        /// Gives every magenta palette slot the colour currently in slot 255, and makes slot 255
        /// transparent if any magenta was found. It reads from bmp.Palette and writes into the copy
        /// pal, and the change takes effect only when the palette is assigned back.
        /// </summary>
        private static void HacerMagentaTransparente(Bitmap bmp)
        {
            ColorPalette pal = bmp.Palette;
            bool encuentraMagenta = false;
            for (int i = 0; i < bmp.Palette.Entries.Length; i++)
            {
                if (bmp.Palette.Entries[i].ToArgb() == Color.Magenta.ToArgb())
                {
                    pal.Entries[i] = bmp.Palette.Entries[255];
                    encuentraMagenta = true;
                }
                else
                {
                    pal.Entries[i] = bmp.Palette.Entries[i];
                }
            }
            if (encuentraMagenta)
            {
                pal.Entries[255] = Color.Transparent;
            }
            bmp.Palette = pal;
        }

        /// <summary>
        /// Draws non-indexed images onto a white 24bpp canvas, so transparent areas become white
        /// before dithering. Images that have a palette are returned unchanged, including their
        /// transparency.
        /// </summary>
        private static Bitmap QuitarTransparencia(Bitmap bmpOriginal)
        {
            // An empty palette means the image is not indexed.
            if (bmpOriginal.Palette == null || bmpOriginal.Palette.Entries.Length == 0)
            {
                Bitmap bmp = new Bitmap(bmpOriginal.Width, bmpOriginal.Height, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    //fondo blanco
                    g.Clear(Color.White);
                    g.DrawImageUnscaled(bmpOriginal, new Point(0, 0));
                }
                return bmp;
            }
            else
            {
                return bmpOriginal;
            }
        }

        /// <summary>
        /// Maps each 32bpp ARGB pixel of src to an index in an 8bpp bitmap whose entries 0 to 254
        /// come from palette. Fully transparent pixels get index 255, and exact RGB565 matches get
        /// their first position in the list. Any other colour gets the palette entry nearest in
        /// 8-bit RGB, and colConocidos caches that answer per RGB565 code, so each distinct code is
        /// searched only once.
        /// </summary>
        private static unsafe Bitmap Paletizar(Bitmap src, List<ushort> palette)
        {
            Bitmap nuevaImagen = new Bitmap(src.Width, src.Height, PixelFormat.Format8bppIndexed);
            Hashtable colConocidos = new Hashtable();
            // Index 255 is reserved for pixels with alpha 0.
            int pxTransparente1 = 255;
            double distMinGlob = double.MaxValue;
            // Entry 255, white from ObtenerPaleta, is read before it is removed. The caller's list
            // then holds the 255 colours written into the bitmap palette.
            Color colorTransparente = Color.FromArgb(255, ((palette[255] >> 11 & 31) << 3), ((palette[255] >> 5 & 63) << 2), ((palette[255] & 31) << 3));
            palette.RemoveAt(255);

            ColorPalette pal = nuevaImagen.Palette;
            for (int i = 0; i < palette.Count; i++)
            {
                pal.Entries[i] = Color.FromArgb(255, (palette[i] >> 11 & 31) << 3, (palette[i] >> 5 & 63) << 2, (palette[i] & 31) << 3);
            }
            // Bitmap.Palette returns a copy, so the edited palette must be assigned back.
            nuevaImagen.Palette = pal;

            Rectangle rectNueva = new Rectangle(0, 0, src.Width, src.Height);
            // The 8bpp stride is padded to a multiple of 4 bytes, so output bytes are addressed as
            // row × stride + column. The 32bpp source has no padding and is read with a running
            // offset.
            BitmapData bmpDataNueva = nuevaImagen.LockBits(rectNueva, ImageLockMode.ReadWrite, nuevaImagen.PixelFormat);
            int strideNueva = Convert.ToInt32(Math.Abs(bmpDataNueva.Stride));
            BitmapData bmpDataSrc = src.LockBits(rectNueva, ImageLockMode.ReadWrite, src.PixelFormat);
            double distMin = double.MaxValue;

            byte* pSrc = (byte*)bmpDataSrc.Scan0.ToPointer();
            byte* pNueva = (byte*)bmpDataNueva.Scan0.ToPointer();

            int contPSrc = 0;
            int indicePaleta = 255;
            for (int yN = 0; yN < src.Height; yN++)
            {
                for (int xN = 0; xN < src.Width; xN++)
                {
                    byte alpha = pSrc[contPSrc + 3];
                    byte red = pSrc[contPSrc + 2];
                    byte green = pSrc[contPSrc + 1];
                    byte blue = pSrc[contPSrc];
                    ushort color16bit = (ushort)((red >> 3) << 11 | (green >> 2) << 5 | blue >> 3);                  
                    contPSrc = contPSrc + 4;
                    // Only fully transparent pixels are treated as transparent; partly transparent
                    // ones are matched by colour alone.
                    if (alpha == 0)
                    {
                        indicePaleta = pxTransparente1;
                    }
                    else if (palette.Contains(color16bit))
                    {
                        indicePaleta = palette.IndexOf(color16bit);
                    }
                    else if (colConocidos.Contains(color16bit))
                    {
                        indicePaleta = (int)colConocidos[color16bit];
                    }
                    else
                    {
                        distMin = double.MaxValue;
                        // Index 255 is left out of the search, so only transparent pixels can
                        // receive it. Distances are measured against the expanded palette colours,
                        // whose low bits are 0.
                        for (int e = 0; e < pal.Entries.Length - 1 ; e++)
                        {
                            Color c = pal.Entries[e];
                            double distancia = Math.Sqrt(Math.Pow((red - c.R), 2) + Math.Pow((green - c.G), 2) + Math.Pow((blue - c.B), 2));
                            if (distancia < distMinGlob)
                            {
                                distMinGlob = distancia;
                            }
                            // An exact 8-bit match ends the search. Otherwise only a strictly
                            // nearer entry wins, so ties keep the lower index.
                            if (distancia == 0)
                            {
                                indicePaleta = e;
                                break;
                            }
                            else if (distancia < distMin)
                            {
                                indicePaleta = e;
                                distMin = distancia;
                            }
                        }
                        // Stores the chosen index, so later pixels with the same RGB565 code skip
                        // the search.
                        colConocidos.Add(color16bit, indicePaleta);
                    }
                    pNueva[(yN * strideNueva) + xN] = (byte)indicePaleta;
                }
            }
            nuevaImagen.UnlockBits(bmpDataNueva);
            src.UnlockBits(bmpDataSrc);
            pal.Entries[255] = colorTransparente;
            return nuevaImagen;
        }

        /// <summary>
        /// Appends one record header: 2-digit address, the record kind (DL or IM), the 2-digit
        /// contRegistroLogo counter, the one-digit idRegistro, tipoLogo, and then the logo number
        /// in 4 digits for DL or 6 for IM. That makes 12 characters for DL and 14 for IM, the
        /// header lengths the generators use when counting positions. Example: address 0, DL,
        /// counter 5, id 2, type 2 and logo 42 give 00DL05220042.
        /// </summary>
        private static void EscribirCabecera(string registro, StringBuilder sb, int idRegistro, int dirBalanza, int tipoLogo, int numeroLogo)
        {
            sb.Append(dirBalanza.ToString("00"));
            sb.Append(registro);
            sb.Append(contRegistroLogo.ToString("00"));
            // The counter advances after each header and wraps from 99 to 0, so it always has two
            // digits.
            if (contRegistroLogo == 99)
            {
                contRegistroLogo = 0;
            }
            else
            {
                contRegistroLogo++;
            }
            // The generators pass 1 for an image's first record and 2 for the others; they later
            // change the last record's digit to 3.
            sb.Append(idRegistro.ToString("0"));
            sb.Append((tipoLogo).ToString("0"));
            if (registro.Equals("DL")) //Logo en paleta
            {
                sb.Append(numeroLogo.ToString("0000")); //4 digitos
            }
            else //Logo compresió 
            {
                sb.Append(numeroLogo.ToString("000000")); //6 digitos
            }
        }

        /// <summary>
        /// Builds the records as text and puts the separator string before every record after the
        /// first, then splits on it to add newLine after every fourth record. Layout: header with
        /// id 1; width and height, each as 2 little-endian bytes and two NUL characters; 256
        /// palette entries as 2 little-endian RGB565 bytes; then one byte per pixel, row by row.
        /// Each record is 130 characters. contPaleta is the position within the current record, and
        /// contCaracteres counts payload bytes without headers.
        /// </summary>
        private unsafe string GenerarTx(int dirBalanza, int tipoLogo, int numeroLogo, string newLine)
        {
            // Returns null when there is no 8bpp indexed result, which is the case when
            // ConvertToIndexedImage has not run.
            if (bmpPaletizado == null || bmpPaletizado.Palette.Entries == null || bmpPaletizado.Palette.Entries.Length == 0 || bmpPaletizado.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                return null;
            }
            string registro = "DL";
            // Logo numbers above 2000 use IM records with 6-digit numbers, so a PLU of 2500
            // becomes IM. Start logos (at most 200) always use DL.
            if (numeroLogo > 2000)
            {
                registro = "IM";
            }
            else
            {
                registro = "DL";
            }
            StringBuilder sb = new StringBuilder();
            //detalles logo:
            ImagePalletized.contRegistroLogo = 0;
            // The shared counter is reset just before this, so each image's first record carries
            // sequence 00.
            EscribirCabecera(registro, sb, 1, dirBalanza, tipoLogo, numeroLogo);

            int ancho = this.bmpPaletizado.Width;
            // The width becomes a 4-digit hex string and is written low byte first: 210 gives
            // 00D2, which becomes 0xD2 and then 0x00. The padding assumes at most four hex digits,
            // so width and height must stay at or below 65535.
            string anchoConCeros = ancho.ToString("X2");
            anchoConCeros = anchoConCeros.Insert(0, new string('0', 4 - anchoConCeros.Length));
            byte[] altoBytes1 = new byte[1] { byte.Parse(anchoConCeros[2].ToString() + anchoConCeros[3].ToString(), System.Globalization.NumberStyles.HexNumber) };
            byte[] altoBytes2 = new byte[1] { byte.Parse(anchoConCeros[0].ToString() + anchoConCeros[1].ToString(), System.Globalization.NumberStyles.HexNumber) };
            // Each byte becomes one character through the ANSI code page, so writing the string
            // with that code page restores the byte. This depends on a single-byte code page that
            // gives one character per byte.
            sb.Append(Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(altoBytes1));
            sb.Append(Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(altoBytes2));
            sb.Append('\0');
            sb.Append('\0');
            int alto = this.bmpPaletizado.Height;
            string altoConCeros = alto.ToString("X2");
            altoConCeros = altoConCeros.Insert(0, new string('0', 4 - altoConCeros.Length));
            byte[] anchoBytes1 = new byte[1] { byte.Parse(altoConCeros[2].ToString() + altoConCeros[3].ToString(), System.Globalization.NumberStyles.HexNumber) };
            byte[] anchoBytes2 = new byte[1] { byte.Parse(altoConCeros[0].ToString() + altoConCeros[1].ToString(), System.Globalization.NumberStyles.HexNumber) };
            sb.Append(Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(anchoBytes1));
            sb.Append(Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(anchoBytes2));
            sb.Append('\0');
            sb.Append('\0');
            // The 8 size bytes count as payload.
            int contCaracteres = 8;
            // The position starts after the header and the 8 size bytes: 12 + 8 = 20 for DL, 14 +
            // 8 = 22 for IM.
            int contPaleta = sb.Length;
            // A 256-entry palette adds 512 payload bytes.
            foreach (Color c in this.bmpPaletizado.Palette.Entries)
            {
                byte red = c.R;
                byte green = c.G;
                byte blue = c.B;
                ushort codigo16bpp = (ushort)((red >> 3) << 11 | (green >> 2) << 5 | (blue >> 3));
                // Palette codes are written low byte first, like the sizes. For example, 52006 is
                // CB26 in hex and is written as 0x26, then 0xCB.
                string codigoH = codigo16bpp.ToString("X2");
                codigoH = codigoH.Insert(0, new string('0', 4 - codigoH.Length));
                byte[] byte1 = new byte[1] { byte.Parse(codigoH[2].ToString() + codigoH[3].ToString(), System.Globalization.NumberStyles.HexNumber) };
                byte[] byte2 = new byte[1] { byte.Parse(codigoH[0].ToString() + codigoH[1].ToString(), System.Globalization.NumberStyles.HexNumber) };
                string strByte1 = Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(byte1);
                string strByte2 = Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(byte2);
                // An entry that would start at position 129 is split: its low byte closes the
                // record, and its high byte follows the next header, so the new position is the
                // header length + 1.
                if (contPaleta == 129)
                {
                    sb.Append(strByte1);
                    //separador
                    sb.Append("DALBEBEX");
                    EscribirCabecera(registro, sb, 2, dirBalanza, tipoLogo, numeroLogo);
                    sb.Append(strByte2);
                    if (registro.Equals("DL")) //Logo en paleta
                    {
                        contPaleta = 13;
                    }
                    else
                    {
                        contPaleta = 15;
                    }
                }
                else if (contPaleta == 130)
                {
                    //separador
                    sb.Append("DALBEBEX");
                    // At position 130 the record is full, so a new header comes before the entry
                    // and the position becomes the header length + 2.
                    EscribirCabecera(registro, sb, 2, dirBalanza, tipoLogo, numeroLogo);
                    sb.Append(strByte1 + strByte2);
                    if (registro.Equals("DL")) //Logo en paleta
                    {
                        contPaleta = 14;
                    }
                    else //Logo compresión
                    {
                        contPaleta = 16;
                    }
                }
                else
                {
                    sb.Append(strByte1 + strByte2);
                    contPaleta += 2;
                }
                contCaracteres += 2;
            }
            //Matriz
            Rectangle rect = new Rectangle(0, 0, this.bmpPaletizado.Width, this.bmpPaletizado.Height);
            // Locking in the bitmap's own format gives the raw index bytes.
            BitmapData bmpDataPaletizada = this.bmpPaletizado.LockBits(rect, ImageLockMode.ReadWrite, this.bmpPaletizado.PixelFormat);
            int stridePaletizada = Convert.ToInt32(Math.Abs(bmpDataPaletizada.Stride));
            int contRepetido2 = 0;
            byte* pixeles = (byte*)bmpDataPaletizada.Scan0.ToPointer();
            // y walks every byte of the locked buffer, row padding included. contRepetido2 is the
            // column within the stride: columns at or beyond the width are skipped, and at stride
            // - 1 it is set to -1 so the increment below brings it back to 0. Example: width 210
            // has stride 212, so columns 210 and 211 are skipped. When stride equals width,
            // nothing is skipped.
            for (int y = 0; y < stridePaletizada * this.bmpPaletizado.Height; y++)
            {
                if (stridePaletizada != this.bmpPaletizado.Width && contRepetido2 >= this.bmpPaletizado.Width)
                {
                    if (contRepetido2 == stridePaletizada - 1)
                    {
                        contRepetido2 = -1;
                    }
                }
                else
                {
                    byte pixelColor = pixeles[y];
                    // A full record gets a new header, after which the position equals the header
                    // length: 12 for DL, 14 for IM.
                    if (contPaleta == 130)
                    {
                        //separador
                        sb.Append("DALBEBEX");
                        EscribirCabecera(registro, sb, 2, dirBalanza, tipoLogo, numeroLogo);
                        if (registro.Equals("DL")) //Logo en paleta
                        {
                            contPaleta = 12;
                        }
                        else
                        {
                            contPaleta = 14;
                        }
                    }
                    // Converts the palette index byte into its ANSI character, matching how the
                    // palette bytes were written.
                    sb.Append(ObtenerStringUnicode(pixelColor, 1));
                    contPaleta += 1;
                    contCaracteres += 1;
                }
                contRepetido2 += 1;
            }
            this.bmpPaletizado.UnlockBits(bmpDataPaletizada);

            // Pads the payload with index 255 until its length is a multiple of 512. Example:
            // 210×210 gives 8 + 512 + 44100 = 44620 bytes, which is 76 over 87×512, so 436 padding
            // bytes bring it to 45056.
            while (contCaracteres % 512 != 0)
            {
                if (contPaleta == 130)
                {
                    //separador
                    sb.Append("DALBEBEX");
                    EscribirCabecera(registro, sb, 2, dirBalanza, tipoLogo, numeroLogo);
                    if (registro.Equals("DL")) //Logo en paleta
                    {
                        contPaleta = 12;
                    }
                    else
                    {
                        contPaleta = 14;
                    }
                }
                // Padding uses index 255, the slot that Paletizar reserves for transparent pixels.
                sb.Append(ObtenerStringUnicode(255, 1));
                contCaracteres++;
                contPaleta++;
            }
            // Fills the last record with '0' characters up to 130; the string is empty if the
            // record is already full.
            string relleno = new string('0', 130 - contPaleta);
            sb.Append(relleno);
            // The last record is now exactly 130 characters long, so this is its position 6, the
            // idRegistro digit after the address, kind and counter. Setting it to 3 marks the
            // final record.
            sb[sb.Length - 124] = '3';

            StringBuilder resultado = new StringBuilder();

            // Splitting on the separator gives the records in order. A line break follows every
            // fourth record, so 382 records give 95 line breaks and 2 trailing records without
            // one.
            string[] registros = sb.ToString().Split(new string[] { "DALBEBEX" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < registros.Length; i++)
            {
                resultado.Append(registros[i]);
                if ((i + 1) % 4 == 0)
                {
                    resultado.Append(newLine);
                }
            }
            return resultado.ToString();
        }

        /// <summary>
        /// Uses the same layout, counters and padding as GenerarTx, but appends the records back to
        /// back without separators or line breaks, so the result is a plain run of 130-character
        /// records.
        /// </summary>
        private unsafe string GenerarString(int dirBalanza, int tipoLogo, int numeroLogo)
        {
            if (bmpPaletizado == null || bmpPaletizado.Palette.Entries == null || bmpPaletizado.Palette.Entries.Length == 0 || bmpPaletizado.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                return null;
            }
            string registro = "DL";
            if (numeroLogo > 2000)
            {
                registro = "IM";
            }
            else
            {
                registro = "DL";
            }
            StringBuilder sb = new StringBuilder();
            //detalles logo:
            ImagePalletized.contRegistroLogo = 0;
            // The shared counter is reset just before this, so the first record carries sequence
            // 00.
            EscribirCabecera(registro, sb, 1, dirBalanza, tipoLogo, numeroLogo);

            int ancho = bmpPaletizado.Width;
            string anchoConCeros = ancho.ToString("X2");
            anchoConCeros = anchoConCeros.Insert(0, new string('0', 4 - anchoConCeros.Length));
            byte[] altoBytes1 = new byte[1] { byte.Parse(anchoConCeros[2].ToString() + anchoConCeros[3].ToString(), System.Globalization.NumberStyles.HexNumber) };
            byte[] altoBytes2 = new byte[1] { byte.Parse(anchoConCeros[0].ToString() + anchoConCeros[1].ToString(), System.Globalization.NumberStyles.HexNumber) };
            sb.Append(Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(altoBytes1));
            sb.Append(Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(altoBytes2));
            sb.Append('\0');
            sb.Append('\0');
            int alto = bmpPaletizado.Height;
            string altoConCeros = alto.ToString("X2");
            altoConCeros = altoConCeros.Insert(0, new string('0', 4 - altoConCeros.Length));
            byte[] anchoBytes1 = new byte[1] { byte.Parse(altoConCeros[2].ToString() + altoConCeros[3].ToString(), System.Globalization.NumberStyles.HexNumber) };
            byte[] anchoBytes2 = new byte[1] { byte.Parse(altoConCeros[0].ToString() + altoConCeros[1].ToString(), System.Globalization.NumberStyles.HexNumber) };
            sb.Append(Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(anchoBytes1));
            sb.Append(Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(anchoBytes2));
            sb.Append('\0');
            sb.Append('\0');
            int contCaracteres = 8;
            int contPaleta = sb.Length;
            foreach (Color c in this.bmpPaletizado.Palette.Entries)
            {
                byte red = c.R;
                byte green = c.G;
                byte blue = c.B;
                ushort codigo16bpp = (ushort)((red >> 3) << 11 | (green >> 2) << 5 | (blue >> 3));
                string codigoH = codigo16bpp.ToString("X2");
                codigoH = codigoH.Insert(0, new string('0', 4 - codigoH.Length));
                byte[] byte1 = new byte[1] { byte.Parse(codigoH[2].ToString() + codigoH[3].ToString(), System.Globalization.NumberStyles.HexNumber) };
                byte[] byte2 = new byte[1] { byte.Parse(codigoH[0].ToString() + codigoH[1].ToString(), System.Globalization.NumberStyles.HexNumber) };
                string strByte1 = Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(byte1);
                string strByte2 = Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(byte2);
                // Uses the same split rule as GenerarTx: an entry reaching position 129 is cut
                // around the new header, and one reaching 130 starts after it, so every record
                // stays 130 characters long.
                if (contPaleta == 129)
                {
                    sb.Append(strByte1);
                    EscribirCabecera(registro, sb, 2, dirBalanza, tipoLogo, numeroLogo);
                    sb.Append(strByte2);
                    if (registro.Equals("DL")) //Logo en paleta
                    {
                        contPaleta = 13;
                    }
                    else
                    {
                        contPaleta = 15;
                    }
                }
                else if (contPaleta == 130)
                {
                    EscribirCabecera(registro, sb, 2, dirBalanza, tipoLogo, numeroLogo);
                    sb.Append(strByte1 + strByte2);

                    if (registro.Equals("DL")) //Logo en paleta
                    {
                        contPaleta = 14;
                    }
                    else //Logo compresión
                    {
                        contPaleta = 16;
                    }
                }
                else
                {
                    sb.Append(strByte1 + strByte2);
                    contPaleta += 2;
                }
                contCaracteres += 2;
            }
            //Matriz
            Rectangle rect = new Rectangle(0, 0, this.bmpPaletizado.Width, this.bmpPaletizado.Height);
            BitmapData bmpDataPaletizada = this.bmpPaletizado.LockBits(rect, ImageLockMode.ReadWrite, this.bmpPaletizado.PixelFormat);
            int stridePaletizada = Convert.ToInt32(Math.Abs(bmpDataPaletizada.Stride));
            int contRepetido2 = 0;
            byte* pixeles = (byte*)bmpDataPaletizada.Scan0.ToPointer();
            // Row padding in the locked 8bpp buffer is skipped exactly as in GenerarTx.
            for (int y = 0; y < stridePaletizada * this.bmpPaletizado.Height; y++)
            {
                if (stridePaletizada != this.bmpPaletizado.Width && contRepetido2 >= this.bmpPaletizado.Width)
                {
                    if (contRepetido2 == stridePaletizada - 1)
                    {
                        contRepetido2 = -1;
                    }
                }
                else
                {
                    byte pixelColor = pixeles[y];
                    if (contPaleta == 130)
                    {
                        EscribirCabecera(registro, sb, 2, dirBalanza, tipoLogo, numeroLogo);
                        if (registro.Equals("DL")) //Logo en paleta
                        {
                            contPaleta = 12;
                        }
                        else
                        {
                            contPaleta = 14;
                        }
                    }
                    sb.Append(ObtenerStringUnicode(pixelColor, 1));
                    contPaleta += 1;
                    contCaracteres += 1;
                }
                contRepetido2 += 1;
            }
            this.bmpPaletizado.UnlockBits(bmpDataPaletizada);
            // Pads with index 255 until the payload, including the 8 size bytes and the palette,
            // is a multiple of 512.
            while (contCaracteres % 512 != 0)
            {
                if (contPaleta == 130)
                {
                    EscribirCabecera(registro, sb, 2, dirBalanza, tipoLogo, numeroLogo);
                    if (registro.Equals("DL")) //Logo en paleta
                    {
                        contPaleta = 12;
                    }
                    else
                    {
                        contPaleta = 14;
                    }
                }
                sb.Append(ObtenerStringUnicode(255, 1));
                contCaracteres++;
                contPaleta++;
            }
            string relleno = new string('0', 130 - contPaleta);
            sb.Append(relleno);
            // Without separators this still lands on the final record's idRegistro digit, because
            // that record has just been filled to exactly 130 characters.
            sb[sb.Length - 124] = '3';
            return sb.ToString();
        }

        /// <summary>
        /// Builds the same kind of records directly as bytes, with the array sized in advance.
        /// Pixels are padded to a multiple of 512 with 255, and 520 bytes for size and palette are
        /// added. The total is then rounded up to whole records of 118 payload bytes (DL) or 116
        /// (IM) with '0' bytes. Each record also carries a 12- or 14-byte ASCII header, and
        /// assignPLU adds a 130-byte AI record at the end.
        /// </summary>
        private unsafe imagBytes GenerarenBytes (int dirBalanza, int tipoLogo, int numeroLogo, bool assignPLU)
        {
            int nBlocks = 0;
            int iTotalBytes = 0;
            int iRelleno = 0;
            int iRelleno2 = 0;
            int ipaletaBytes = 0;
            int indice = 0;
            int iEtiqueta = 0;
            int sizeRegistro = 0;
            int iBytesContent = 0;
            imagBytes imageStruct = new imagBytes();
            string tipoEtiqueta = string.Empty;
            string regCompleto = string.Empty;
            if (bmpPaletizado == null || bmpPaletizado.Palette.Entries == null || bmpPaletizado.Palette.Entries.Length == 0 || bmpPaletizado.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                imageStruct.arrByte = new byte[1] { 0 };
                imageStruct.len = 0;
                return imageStruct;
            }
            
            //largo de la imagen
            int anchoImagen = this.bmpPaletizado.Width;
            int altoImagen = this.bmpPaletizado.Height;
            // Example for 210×210 DL: 44100 pixels + 444 padding = 44544, and + 520 = 45064. That
            // needs 382 records of 118 bytes, with 12 '0' bytes left over, and 382 × 130 = 49660
            // bytes in all.
            iTotalBytes = anchoImagen * altoImagen;
            // iRelleno stays 0 when the pixel count is already a multiple of 512.
            if (iTotalBytes % 512 != 0)
            {
                iRelleno = 512 - (iTotalBytes % 512);
            }
            iTotalBytes = iTotalBytes + iRelleno;
            // 520 = 8 bytes for width and height plus 512 bytes for the palette.
            iTotalBytes += 520;
            if (numeroLogo > 2000)
            {
                sizeRegistro = 14;
                tipoEtiqueta = "IM";
                // regCompleto is the header tail: one digit of tipoLogo followed by the logo
                // number in 6 digits for IM or 4 for DL.
                regCompleto = tipoLogo.ToString("0") + numeroLogo.ToString("D6");
                // nBlocks is the payload divided by the payload per record, rounded up; iRelleno2
                // fills the rest of the last record.
                nBlocks = iTotalBytes / 116;
                if (iTotalBytes % 116 != 0)
                {
                    nBlocks++;
                    iRelleno2 = 116 - (iTotalBytes % 116);
                    iTotalBytes += iRelleno2;
                }
            }
            else
            {
                sizeRegistro = 12;
                tipoEtiqueta = "DL";
                regCompleto = tipoLogo.ToString("0") + numeroLogo.ToString("D4");
                nBlocks = iTotalBytes / 118;
                if (iTotalBytes % 118 != 0)
                {
                    nBlocks++;
                    iRelleno2 = 118 - (iTotalBytes % 118);
                    iTotalBytes += iRelleno2;
                }
            }
            // Adding one header per record makes every record exactly 130 bytes.
            iTotalBytes = iTotalBytes + (nBlocks * sizeRegistro);
            if (assignPLU == true)
            {
                iTotalBytes = iTotalBytes + 130;
            }
            imageStruct.len = iTotalBytes;
            imageStruct.arrByte = new byte[iTotalBytes];

            int icontRepetido = 0;
            // The first header is fixed at counter 00 and id 1. From here on, iEtiqueta is the
            // next header's sequence number and indice counts the headers already written.
            string stringId = dirBalanza.ToString("D2") + tipoEtiqueta + "001" + regCompleto;
            indice++;
            iEtiqueta++;
            byte[] arrId = Encoding.ASCII.GetBytes(stringId);
            // Copies exactly sizeRegistro bytes, the header length for this kind.
            Buffer.BlockCopy(arrId, 0, imageStruct.arrByte, 0, sizeRegistro);
            iBytesContent = sizeRegistro;
            string hAnchoConCeros = anchoImagen.ToString("X2");
            hAnchoConCeros = hAnchoConCeros.Insert(0, new string('0', 4 - hAnchoConCeros.Length));
            // Width and height are each written as 2 little-endian bytes followed by two zero
            // bytes, as in the text generators.
            byte[] arrByte4 = new byte[4] { byte.Parse(hAnchoConCeros[2].ToString() + hAnchoConCeros[3].ToString(), System.Globalization.NumberStyles.HexNumber), byte.Parse(hAnchoConCeros[0].ToString() + hAnchoConCeros[1].ToString(), System.Globalization.NumberStyles.HexNumber), Convert.ToByte(0), Convert.ToByte(0) };
            Buffer.BlockCopy(arrByte4, 0, imageStruct.arrByte, iBytesContent, 4);
            iBytesContent = iBytesContent + 4;
            string hAltoConCeros = altoImagen.ToString("X2");
            hAltoConCeros = hAltoConCeros.Insert(0, new string('0', 4 - hAltoConCeros.Length));
            byte[] tAncho = new byte[4] { byte.Parse(hAltoConCeros[2].ToString() + hAltoConCeros[3].ToString(), System.Globalization.NumberStyles.HexNumber), byte.Parse(hAltoConCeros[0].ToString() + hAltoConCeros[1].ToString(), System.Globalization.NumberStyles.HexNumber), Convert.ToByte(0), Convert.ToByte(0) };
            Buffer.BlockCopy(tAncho, 0, imageStruct.arrByte, iBytesContent, 4);
            iBytesContent = iBytesContent + 4;
            // ipaletaBytes is the position within the current record: 20 for DL or 22 for IM at
            // this point.
            ipaletaBytes = iBytesContent;
            foreach (Color c in bmpPaletizado.Palette.Entries)
            {
                byte red = c.R;
                byte green = c.G;
                byte blue = c.B;

                ushort codigo16bpp = (ushort)((red >> 3) << 11 | (green >> 2) << 5 | (blue >> 3));
                string codigoH = codigo16bpp.ToString("X2");
                codigoH = codigoH.Insert(0, new string('0', 4 - codigoH.Length));
                byte[] byte1 = new byte[2];
                byte1[0] = byte.Parse(codigoH[2].ToString() + codigoH[3].ToString(), System.Globalization.NumberStyles.HexNumber);
                byte1[1] = byte.Parse(codigoH[0].ToString() + codigoH[1].ToString(), System.Globalization.NumberStyles.HexNumber);

                // Uses the same split rule as the text generators: an entry at position 129 is cut
                // around the new header, and one at 130 starts after it.
                if (ipaletaBytes == 129)
                {
                    imageStruct.arrByte[iBytesContent] = byte1[0];
                    iBytesContent++;
                    // A continuation header gets id 2, or 3 when it opens the last of the nBlocks
                    // records, which is when indice equals nBlocks - 1.
                    if (indice < nBlocks - 1)
                    {
                        stringId = dirBalanza.ToString("D2") + tipoEtiqueta + iEtiqueta.ToString("D2") + "2" + regCompleto;
                    }
                    else
                    {
                        stringId = dirBalanza.ToString("D2") + tipoEtiqueta + iEtiqueta.ToString("D2") + "3" + regCompleto;
                    }
                    byte[] arrHeader1 = Encoding.ASCII.GetBytes(stringId);
                    Buffer.BlockCopy(arrHeader1, 0, imageStruct.arrByte, iBytesContent, sizeRegistro);
                    iEtiqueta++;
                    indice++;
                    iBytesContent += sizeRegistro;
                    imageStruct.arrByte[iBytesContent] = byte1[1];
                    iBytesContent++;
                    // After a split entry, the position is the header length + 1.
                    ipaletaBytes = sizeRegistro + 1;
                }
                else if (ipaletaBytes == 130)
                {
                    if (indice < nBlocks - 1)
                    {
                        stringId = dirBalanza.ToString("D2") + tipoEtiqueta + iEtiqueta.ToString("D2") + "2" + regCompleto;
                    }
                    else
                    {
                        stringId = dirBalanza.ToString("D2") + tipoEtiqueta + iEtiqueta.ToString("D2") + "3" + regCompleto;
                    }
                    byte[] arrHeader1 = Encoding.ASCII.GetBytes(stringId);
                    Buffer.BlockCopy(arrHeader1, 0, imageStruct.arrByte, iBytesContent, sizeRegistro);
                    iEtiqueta++;
                    indice++;
                    iBytesContent += sizeRegistro;
                    Buffer.BlockCopy(byte1, 0, imageStruct.arrByte, iBytesContent, 2);
                    iBytesContent = iBytesContent + 2;
                    ipaletaBytes = sizeRegistro + 2;
                }
                else
                {
                    Buffer.BlockCopy(byte1, 0, imageStruct.arrByte, iBytesContent, 2);
                    iBytesContent = iBytesContent + 2;
                    ipaletaBytes += 2;
                }
                // The two-digit counter wraps after 99.
                if (iEtiqueta == 100)
                {
                    iEtiqueta = 0;
                }
            }
            
            Rectangle rect = new Rectangle(0, 0, bmpPaletizado.Width, bmpPaletizado.Height);
            BitmapData bmpDataPaletizada = bmpPaletizado.LockBits(rect, ImageLockMode.ReadWrite, bmpPaletizado.PixelFormat);
            int stride = Convert.ToInt32(Math.Abs(bmpDataPaletizada.Stride));
            icontRepetido = 0;
            byte* pixeles = (byte*)bmpDataPaletizada.Scan0.ToPointer();
            // Skips row padding in the locked 8bpp buffer exactly as GenerarTx does.
            for (int y = 0; y < stride * bmpPaletizado.Height; y++)
            {
                if (stride != bmpPaletizado.Width && icontRepetido >= bmpPaletizado.Width)
                {
                    if (icontRepetido == stride - 1)
                    {
                        icontRepetido = -1;
                    }
                }
                else
                {
                    byte pixelColor = pixeles[y];
                    if (ipaletaBytes == 130)
                    {
                        if (indice < nBlocks - 1)
                        {
                            stringId = dirBalanza.ToString("D2") + tipoEtiqueta + iEtiqueta.ToString("D2") + "2" + regCompleto;
                        }
                        else
                        {
                            stringId = dirBalanza.ToString("D2") + tipoEtiqueta + iEtiqueta.ToString("D2") + "3" + regCompleto;
                        }
                        byte[] arrHeader1 = Encoding.ASCII.GetBytes(stringId);
                        Buffer.BlockCopy(arrHeader1, 0, imageStruct.arrByte, iBytesContent, sizeRegistro);
                        iEtiqueta++;
                        indice++;
                        iBytesContent += sizeRegistro;
                        // A new header leaves the position at the header length, so the next 118
                        // or 116 bytes are payload.
                        ipaletaBytes = sizeRegistro;
                    }
                    imageStruct.arrByte[iBytesContent] = pixelColor;
                    ipaletaBytes++;
                    iBytesContent++;
                }
                icontRepetido += 1;
                if (iEtiqueta == 100)
                {
                    iEtiqueta = 0;
                }
            }
            bmpPaletizado.UnlockBits(bmpDataPaletizada);
               
            int iContBytes = 0;
            // First padding: iRelleno bytes of 255 bring the pixel data to a multiple of 512, and
            // headers are still inserted whenever a record fills.
            while (iContBytes < iRelleno)
            {
                if (ipaletaBytes == 130)
                {
                    if (indice < nBlocks - 1)
                    {
                        stringId = dirBalanza.ToString("D2") + tipoEtiqueta + iEtiqueta.ToString("D2") + "2" + regCompleto;
                    }
                    else
                    {
                        stringId = dirBalanza.ToString("D2") + tipoEtiqueta + iEtiqueta.ToString("D2") + "3" + regCompleto;
                    }
                    byte[] arrHeader1 = Encoding.ASCII.GetBytes(stringId);
                    Buffer.BlockCopy(arrHeader1, 0, imageStruct.arrByte, iBytesContent, sizeRegistro);
                    iEtiqueta++;
                    indice++;
                    iBytesContent += sizeRegistro;
                    ipaletaBytes = sizeRegistro;
                }
                imageStruct.arrByte[iBytesContent] = Convert.ToByte(255);
                ipaletaBytes++;
                iBytesContent++;
                if (iEtiqueta == 100)
                {
                    iEtiqueta = 0;
                }
                iContBytes++;
            }

            iContBytes = 0;
            // Second padding: iRelleno2 bytes of ASCII '0' (0x30) fill the payload of the last
            // record.
            while (iContBytes < iRelleno2 )
            {
                if (ipaletaBytes == 130)
                {
                    if (indice < nBlocks -1)
                    {
                        stringId = dirBalanza.ToString("D2") + tipoEtiqueta + iEtiqueta.ToString("D2") + "2" + regCompleto;
                    }
                    else
                    {
                        stringId = dirBalanza.ToString("D2") + tipoEtiqueta + iEtiqueta.ToString("D2") + "3" + regCompleto;
                    }
                    byte[] arrHeader1 = Encoding.ASCII.GetBytes(stringId);
                    Buffer.BlockCopy(arrHeader1, 0, imageStruct.arrByte, iBytesContent, sizeRegistro);
                    iEtiqueta++;
                    indice++;
                    iBytesContent += sizeRegistro;
                    ipaletaBytes = sizeRegistro;
                }
                imageStruct.arrByte[iBytesContent] = Convert.ToByte(0x30);
                ipaletaBytes++;
                iBytesContent++;
                if (iEtiqueta == 100)
                {
                    iEtiqueta = 0;
                }
                iContBytes++;
            }

            // The AI record goes into the 130 bytes reserved at the end, with the logo number in
            // both 6-digit fields.
            if (assignPLU == true)
            {
                string PLUString = dirBalanza.ToString("D2") + "AI00" + numeroLogo.ToString("D6") + numeroLogo.ToString("D6") + new string('0', 112);
                // PLUString is exactly 130 ASCII characters, so it fills the reserved tail.
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(PLUString), 0, imageStruct.arrByte, iBytesContent, 130);
            }
            return imageStruct;
        }

        /// <summary>
        /// Encodes (char)valor as UTF-16 little-endian, decodes those bytes with the ANSI code
        /// page, and keeps the first numeroBytesResultado characters. For values 0 to 255 the first
        /// byte is valor itself, so a one-character request returns the code page's character for
        /// that byte.
        /// </summary>
        private string ObtenerStringUnicode(int valor, int numeroBytesResultado)
        {
            byte[] array = Encoding.Unicode.GetBytes(((char)valor).ToString());
            string s = Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage).GetString(array);
            string relleno = String.Empty;
            for (int i = 0; i < numeroBytesResultado; i++)
            {
                relleno = relleno.Insert(i, s[i].ToString());             
            }
            return relleno;
        }

        private struct imageResult
        {
            public string strResult;
            public string strNumerOfBytes;
            public int resultCode;
        }

       
        /// <summary>
        /// Generates the binary records for one image, sends them to one scale through
        /// MultiImageSendBytes, and files the source by the outcome. It returns NoImageFile when
        /// the path is missing. It returns ImageFormatError, after moving the file to
        /// Image_FormatError, when generation yields nothing. It returns OK, after moving the file
        /// to Image_Processed, on status 0. Otherwise it returns the message field; on status -1
        /// the file goes to Image_ErrorCom_ plus the scale's IP, and on any other code it stays
        /// where it is.
        /// </summary>
        public static String SendImagetoSingleScale(DalbebexScale scaleInfo, int imageType, int indexImage, string pathImage, int assignPlu, int displaySize, int showWindow, int closeTime)
        {          
            IntPtr intPtr;
            string[] arrayResult; ;
            byte[] multiRegisters;
            String returnResult = String.Empty;
            DalbebexScale[] myScales = new DalbebexScale[1];
            string pathImage_Processed = string.Empty;
            string pathImage_ErrorCom = string.Empty;
            string folderPath = string.Empty;
            string fileName = string.Empty;
            int[] blockSize = new int[1];
            myScales[0] = scaleInfo;

            if (File.Exists(pathImage)== false)
            {
                returnResult = "NoImageFile";
                return returnResult;
            }

            // A len of 0 covers both rejected logo numbers and images that cannot be processed.
            imagBytes imageBytes = ImageRegisterGeneratorBytes(imageType, indexImage, pathImage, assignPlu, displaySize);

            folderPath = Path.GetDirectoryName(pathImage);
            // Makes sure folderPath ends with a separator before folder and file names are
            // appended.
            if (folderPath.EndsWith("\\") == false) { folderPath = folderPath + Path.DirectorySeparatorChar; }
            fileName = Path.GetFileName(pathImage);

            if (imageBytes.len > 0)
            {
                multiRegisters = new byte[imageBytes.len];
                blockSize[0] = imageBytes.len;
                Buffer.BlockCopy(imageBytes.arrByte, 0, multiRegisters, 0, imageBytes.len);

                // Sent with a scale count of 1, using the generated length as the buffer length.
                intPtr = MultiImageSendBytes(myScales, 1, multiRegisters, imageBytes.len, showWindow, closeTime);
                String resultString = Marshal.PtrToStringAnsi(intPtr);

                // The result is split on '{'. The second field, minus its last character, is the
                // status code, and the third field, trimmed the same way, is the message returned
                // to the caller.
                arrayResult = resultString.Split('{');

                if (Convert.ToInt32(arrayResult[1].Substring(0, arrayResult[1].Length - 1)) == 0)
                {
                    pathImage_Processed = folderPath + "Image_Processed" + Path.DirectorySeparatorChar;
                    if (Directory.Exists(pathImage_Processed) == false)
                    {
                        Directory.CreateDirectory(pathImage_Processed);
                    }
                    // Copying with overwrite and then deleting works as a move that replaces any
                    // earlier file of the same name.
                    File.Copy(pathImage, pathImage_Processed + fileName, true);
                    File.Delete(pathImage);
                    returnResult = "OK";
                }
                else if (Convert.ToInt32(arrayResult[1].Substring(0, arrayResult[1].Length - 1)) == -1)
                {
                    // The folder name includes the scale's IP, so failures are kept apart per
                    // scale.
                    pathImage_ErrorCom = folderPath + "Image_ErrorCom_" + scaleInfo.IpAddress + Path.DirectorySeparatorChar;
                    if (Directory.Exists(pathImage_ErrorCom) == false)
                    {
                        Directory.CreateDirectory(pathImage_ErrorCom);
                    }
                    File.Copy(pathImage, pathImage_ErrorCom + fileName, true);
                    File.Delete(pathImage);
                    returnResult = arrayResult[2].Substring(0, arrayResult[2].Length - 1);
                }
                else
                {
                    // Any other status code leaves the source file in place.
                    returnResult = arrayResult[2].Substring(0, arrayResult[2].Length - 1);
                }
            }
            else
            {
                pathImage_ErrorCom = folderPath + "Image_FormatError" + Path.DirectorySeparatorChar;
                if (Directory.Exists(pathImage_ErrorCom) == false)
                {
                    Directory.CreateDirectory(pathImage_ErrorCom);
                }
                File.Copy(pathImage, pathImage_ErrorCom + fileName, true);
                File.Delete(pathImage);
                returnResult = "ImageFormatError";
            }
            return returnResult;
            
        }

        /// <summary>
        /// Same flow as SendImagetoSingleScale, but several scales are served in one native call.
        /// On status -1, the source is copied for each scale: into Image_ErrorCom_ plus that
        /// scale's IP if the message contains the IP, otherwise into Image_Processed. It is deleted
        /// once after all the copies.
        /// </summary>
        public static String SendImagetoMultiScales(DalbebexScale[] scaleInfo, int scalesNumber, int imageType, int indexImage, string pathImage, int assignPlu, int displaySize, int showWindow, int closeTime)
        {
            try
            {
                IntPtr intPtr;
                string[] arrayResult; ;
                byte[] multiRegisters;
                String returnResult = String.Empty;
                string pathImage_Processed = string.Empty;
                string pathImage_ErrorCom = string.Empty;
                string folderPath = string.Empty;
                string fileName = string.Empty;
                int[] blockSize = new int[1];

                if (File.Exists(pathImage) == false)
                {
                    returnResult = "NoImageFile";
                    return returnResult;
                }

                imagBytes imageBytes = ImageRegisterGeneratorBytes(imageType, indexImage, pathImage, assignPlu, displaySize);

                folderPath = Path.GetDirectoryName(pathImage);
                if (folderPath.EndsWith("\\") == false) { folderPath = folderPath + Path.DirectorySeparatorChar; }
                fileName = Path.GetFileName(pathImage);

                if (imageBytes.len > 0)
                {
                    multiRegisters = new byte[imageBytes.len];
                    blockSize[0] = imageBytes.len;
                    Buffer.BlockCopy(imageBytes.arrByte, 0, multiRegisters, 0, imageBytes.len);

                    // The loop below indexes scaleInfo up to scalesNumber, so scalesNumber must
                    // not exceed the array length.
                    intPtr = MultiImageSendBytes(scaleInfo, scalesNumber, multiRegisters, imageBytes.len, showWindow, closeTime);
                    String resultString = Marshal.PtrToStringAnsi(intPtr);

                    arrayResult = resultString.Split('{');

                    if (Convert.ToInt32(arrayResult[1].Substring(0, arrayResult[1].Length - 1)) == 0)
                    {
                        pathImage_Processed = folderPath + "Image_Processed" + Path.DirectorySeparatorChar;
                        if (Directory.Exists(pathImage_Processed) == false)
                        {
                            Directory.CreateDirectory(pathImage_Processed);
                        }
                        File.Copy(pathImage, pathImage_Processed + fileName, true);
                        File.Delete(pathImage);
                        returnResult = "OK";
                    }
                    else if (Convert.ToInt32(arrayResult[1].Substring(0, arrayResult[1].Length - 1)) == -1)
                    {
                        for (int i = 0; i < scalesNumber; i++)
                        {
                            if (arrayResult[2].Contains(scaleInfo[i].IpAddress))
                            {
                                pathImage_ErrorCom = folderPath + "Image_ErrorCom_" + scaleInfo[i].IpAddress + Path.DirectorySeparatorChar;
                                if (Directory.Exists(pathImage_ErrorCom) == false)
                                {
                                    Directory.CreateDirectory(pathImage_ErrorCom);
                                }
                                File.Copy(pathImage, pathImage_ErrorCom + fileName, true);
                            }
                            else
                            {
                                pathImage_Processed = folderPath + "Image_Processed" + Path.DirectorySeparatorChar;
                                if (Directory.Exists(pathImage_Processed) == false)
                                {
                                    Directory.CreateDirectory(pathImage_Processed);
                                }
                                File.Copy(pathImage, pathImage_Processed + fileName, true);
                            }
                        }
                        // The source is deleted once, after every scale's copy has been made.
                        File.Delete(pathImage);
                        returnResult = arrayResult[2].Substring(0, arrayResult[2].Length - 1);
                    }
                    else
                    {
                        returnResult = arrayResult[2].Substring(0, arrayResult[2].Length - 1);
                    }
                }
                else
                {
                    pathImage_ErrorCom = folderPath + "Image_FormatError" + Path.DirectorySeparatorChar;
                    if (Directory.Exists(pathImage_ErrorCom) == false)
                    {
                        Directory.CreateDirectory(pathImage_ErrorCom);
                    }
                    File.Copy(pathImage, pathImage_ErrorCom + fileName, true);
                    File.Delete(pathImage);
                    returnResult = "ImageFormatError";
                }
                return returnResult;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sends every image in a folder to one scale in a single call. imageFolder may end in a
        /// wildcard pattern, which is split off for GetFiles. Each file's logo number is the
        /// integer before the first dot. Files that do not load, lack that number or fail to
        /// generate are moved to Image_FormatError at once, and the rest are concatenated in file
        /// order. Their names and byte lengths are kept in parallel arrays, so each file can be
        /// routed by the result.
        /// </summary>
        public static String SendMultiImagestoSingleScale(DalbebexScale scaleInfo, int imageType, string imageFolder, int assignPlu, int displaySize, int showWindow, int closeTime)
        {
            try
            {
                IntPtr intPtr;
                string[] arrayResult;
                byte[] multiRegisters;
                int multiLen = 0;
                int Pos = 0;
                string pathImage_Processed = string.Empty;
                string pathImage_ErrorCom = string.Empty;
                string fileName = string.Empty;
                string returnResult = string.Empty;
                DalbebexScale[] myScales = new DalbebexScale[1];
                string[] arrayFilenames = new string[0];
                myScales[0] = scaleInfo;
                int[] arrayFilesLen = new int[0];
                int nPos = 0;
                string pattern = string.Empty;
                imagBytes[] imageBytesArray = new imagBytes[0];

                // A '*' anywhere makes the last path part a search pattern and the part before it
                // the directory to search.
                if (imageFolder.Contains("*")) 
                {
                    pattern = Path.GetFileName(imageFolder);
                    imageFolder = Path.GetDirectoryName(imageFolder);
                }


                DirectoryInfo di = new DirectoryInfo(imageFolder);
                if (di.Exists == false)
                {
                    returnResult = "ImageFolderError";
                    return returnResult;
                }

                FileInfo[] files;

                if (pattern.Length > 0)
                {
                    files = di.GetFiles(pattern);
                }
                else
                {
                    files = di.GetFiles();
                }

                if (files.Length == 0)
                {
                    returnResult = "NoImageFile";
                    return returnResult;
                }

                // A separator is appended only after the existence check, because it is needed
                // only to join file names.
                if (imageFolder.EndsWith("\\") == false)
                {
                    imageFolder = imageFolder + Path.DirectorySeparatorChar;
                }

                for (int k = 0; k < files.Length; k++)
                {
                    // isImage loads the whole file here, and generation loads it again.
                    if (isImage(imageFolder + files[k].Name))
                    {
                        // The logo number is the name up to the first dot, so 25.bmp gives 25. In
                        // .png the dot is at position 0, and logo.png fails to parse and leaves 0,
                        // so both are rejected.
                        nPos = files[k].Name.IndexOf('.');
                        if (nPos < 1)
                        {
                            fileName = imageFolder + "Image_FormatError" + Path.DirectorySeparatorChar;
                            if (Directory.Exists(fileName) == false)
                            {
                                Directory.CreateDirectory(fileName);
                            }
                            File.Copy(imageFolder + files[k].Name, fileName + files[k].Name, true);
                            File.Delete(imageFolder + files[k].Name);
                            continue;
                        }
                        int nIndex;
                        int.TryParse(files[k].Name.Substring(0, nPos), out nIndex);
                        if (nIndex < 1)
                        {
                            fileName = imageFolder + "Image_FormatError" + Path.DirectorySeparatorChar;
                            if (Directory.Exists(fileName) == false)
                            {
                                Directory.CreateDirectory(fileName);
                            }
                            File.Copy(imageFolder + files[k].Name, fileName + files[k].Name, true);
                            File.Delete(imageFolder + files[k].Name);
                            continue;
                        }
                        // Generation also rejects numbers outside the type's range, such as 250
                        // for a start logo, and those files go to Image_FormatError below.
                        imagBytes imageBytes = ImageRegisterGeneratorBytes(imageType, nIndex, imageFolder + files[k].Name, assignPlu, displaySize);
                        if (imageBytes.len > 0)
                        {
                            // The arrays start empty, not null, so each accepted file grows them
                            // by one through Array.Resize, and the three arrays stay aligned by
                            // index.
                            if (arrayFilenames.Equals(null))
                            {
                                 arrayFilenames = new string[1];
                            }
                            else
                            {
                                 Array.Resize(ref arrayFilenames, arrayFilenames.Length + 1);
                            }
                            arrayFilenames[arrayFilenames.Length - 1] = files[k].Name;
                           

                            if (imageBytesArray.Equals(null))
                            {
                                imageBytesArray = new imagBytes[1];
                            }
                            else
                            {
                                Array.Resize(ref imageBytesArray, imageBytesArray.Length + 1);
                            }
                            imageBytesArray[imageBytesArray.Length - 1] = imageBytes;
                            multiLen += imageBytes.len;


                            if (arrayFilesLen.Equals(null))
                            {
                                arrayFilesLen = new int[1];
                            }
                            else
                            {
                                Array.Resize(ref arrayFilesLen, arrayFilesLen.Length + 1);
                            }
                            arrayFilesLen[arrayFilesLen.Length - 1] = imageBytes.len;
                           
                        }
                        else
                        {
                            fileName = imageFolder + "Image_FormatError" + Path.DirectorySeparatorChar;
                            if (Directory.Exists(fileName) == false)
                            {
                                Directory.CreateDirectory(fileName);
                            }
                            File.Copy(imageFolder + files[k].Name, fileName + files[k].Name, true);
                            File.Delete(imageFolder + files[k].Name);
                        }
                    }
                    else
                    {
                        fileName = imageFolder + "Image_FormatError" + Path.DirectorySeparatorChar;
                        if (Directory.Exists(fileName) == false)
                        {
                            Directory.CreateDirectory(fileName);
                        }
                        File.Copy(imageFolder + files[k].Name, fileName + files[k].Name, true);
                        File.Delete(imageFolder + files[k].Name);
                    }
                }

                // If every file was rejected, no call is made and NoImageFile is returned.
                if (imageBytesArray.Equals(null))
                {
                    returnResult = "NoImageFile";
                    return returnResult;
                }
                if (imageBytesArray.Length == 0)
                {
                    returnResult = "NoImageFile";
                    return returnResult;
                }

                // The accepted images are laid end to end. multiLen is the sum of their lengths,
                // so the buffer is filled exactly.
                multiRegisters = new byte[multiLen];
                Pos = 0;
                for (int i = 0; i < imageBytesArray.Length; i++)
                {
                    Buffer.BlockCopy(imageBytesArray[i].arrByte, 0, multiRegisters, Pos, imageBytesArray[i].len);
                    Pos += imageBytesArray[i].len;
                }

                // One native call carries all the images for this scale.
                intPtr = MultiImageSendBytes(myScales, 1, multiRegisters, multiLen, showWindow, closeTime);
                String resultString = Marshal.PtrToStringAnsi(intPtr);

                arrayResult = resultString.Split('{');

                // Status 0 moves every sent file to Image_Processed.
                if (Convert.ToInt32(arrayResult[1].Substring(0, arrayResult[1].Length - 1)) == 0)
                {
                    pathImage_Processed = imageFolder + "Image_Processed" + Path.DirectorySeparatorChar;
                    if (Directory.Exists(pathImage_Processed) == false)
                    {
                        Directory.CreateDirectory(pathImage_Processed);
                    }
                    for (int i = 0; i < arrayFilenames.Length; i++)
                    {
                        File.Copy(imageFolder + arrayFilenames[i], pathImage_Processed + arrayFilenames[i], true);
                        File.Delete(imageFolder + arrayFilenames[i]);

                    }
                    returnResult = "OK";
                }
                else if (Convert.ToInt32(arrayResult[1].Substring(0, arrayResult[1].Length - 1)) == -1)
                {
                    pathImage_ErrorCom = imageFolder + "Image_ErrorCom_" + scaleInfo.IpAddress + Path.DirectorySeparatorChar;
                    pathImage_Processed = imageFolder + "Image_Processed" + Path.DirectorySeparatorChar;
                    if (Directory.Exists(pathImage_Processed) == false)
                    {
                        Directory.CreateDirectory(pathImage_Processed);
                    }
                    if (Directory.Exists(pathImage_ErrorCom) == false)
                    {
                        Directory.CreateDirectory(pathImage_ErrorCom);
                    }
                    // On status -1, the fourth field minus its last two characters is read as a
                    // byte offset into the concatenated buffer. A file whose end (running total
                    // plus its length) lies beyond that offset goes to the error folder; earlier
                    // files go to Image_Processed. Example: with three files of 49660 bytes and an
                    // offset of 60000, the first ends at 49660 and is processed, while the second
                    // ends at 99320 and it and the third go to the error folder.
                    int errorPos = Convert.ToInt32(arrayResult[3].Substring(0, arrayResult[3].Length - 2));
                    Pos = 0;
                    for (int i = 0; i < arrayFilenames.Length; i++)
                    {
                        if ((Pos + arrayFilesLen[i]) > errorPos) //fichero que falla
                        {
                            File.Copy(imageFolder + arrayFilenames[i], pathImage_ErrorCom + arrayFilenames[i], true);
                        }
                        else //fichero Ok
                        {
                            File.Copy(imageFolder + arrayFilenames[i], pathImage_Processed + arrayFilenames[i], true);
                        }
                        Pos += arrayFilesLen[i];
                    }
                    // All sent sources are deleted after the copies; rejected files were already
                    // moved during the scan.
                    for (int i = 0; i < arrayFilenames.Length; i++)
                    {
                        File.Delete(imageFolder + arrayFilenames[i]);
                    }
                    // On this path the scale's IP is returned instead of the message text.
                    returnResult = scaleInfo.IpAddress;
                }
                else
                {
                    // Any other code returns the message and leaves the files where they are.
                    returnResult = arrayResult[2].Substring(0, arrayResult[2].Length - 1);
                }
                return returnResult;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sends every image in a folder to several scales in one call, with the same file checks
        /// as SendMultiImagestoSingleScale. On status -1 the fourth field holds one offset per
        /// scale, separated by '#'. Each scale's offset splits the files between that scale's
        /// Image_ErrorCom_ folder and Image_Processed, so one file can land in several folders, and
        /// all the sources are deleted afterwards.
        /// </summary>
        public static String SendMultiImagestoMultiScales(DalbebexScale[] scaleInfo, int scalesNumber, int imageType, string imageFolder, int assignPlu, int displaySize, int showWindow, int closeTime)
        {
            try
            {
                IntPtr intPtr;
                string[] arrayResult;
                byte[] multiRegisters;
                int multiLen = 0;
                int Pos = 0;
                string pathImage_Processed = string.Empty;
                string pathImage_ErrorCom = string.Empty;
                string returnResult = string.Empty;
                string[] arrayFilenames = new string[0];
                int[] arrayFilesLen = new int[0];
                int nPos = 0;
                string pattern = string.Empty;
                imagBytes[] imageBytesArray = new imagBytes[0];

                if (imageFolder.Contains("*"))
                {
                    pattern = Path.GetFileName(imageFolder);
                    imageFolder = Path.GetDirectoryName(imageFolder);
                }


                DirectoryInfo di = new DirectoryInfo(imageFolder);
                if (di.Exists == false)
                {
                    returnResult = "ImageFolderError";
                    return returnResult;
                }

                FileInfo[] files;

                if (pattern.Length > 0)
                {
                    files = di.GetFiles(pattern);
                }
                else
                {
                    files = di.GetFiles();
                }

                if (files.Length == 0)
                {
                    returnResult = "NoImageFile";
                    return returnResult;
                }

                if (imageFolder.EndsWith("\\") == false)
                {
                    imageFolder = imageFolder + Path.DirectorySeparatorChar;
                }

                for (int k = 0; k < files.Length; k++)
                {
                    if (isImage(imageFolder + files[k].Name))
                    {
                        nPos = files[k].Name.IndexOf('.');
                        if (nPos < 1)
                        {
                            pathImage_ErrorCom = imageFolder + "Image_FormatError" + Path.DirectorySeparatorChar;
                            if (Directory.Exists(pathImage_ErrorCom) == false)
                            {
                                Directory.CreateDirectory(pathImage_ErrorCom);
                            }
                            File.Copy(imageFolder + files[k].Name, pathImage_ErrorCom + files[k].Name, true);
                            File.Delete(imageFolder + files[k].Name);
                            continue;
                        }
                        int nIndex;
                        int.TryParse(files[k].Name.Substring(0, nPos), out nIndex);
                        if (nIndex < 1)
                        {
                            pathImage_ErrorCom = imageFolder + "Image_FormatError" + Path.DirectorySeparatorChar;
                            if (Directory.Exists(pathImage_ErrorCom) == false)
                            {
                                Directory.CreateDirectory(pathImage_ErrorCom);
                            }
                            File.Copy(imageFolder + files[k].Name, pathImage_ErrorCom + files[k].Name, true);
                            File.Delete(imageFolder + files[k].Name);
                            continue;
                        }
                        imagBytes imageBytes = ImageRegisterGeneratorBytes(imageType, nIndex, imageFolder + files[k].Name, assignPlu, displaySize);
                        if (imageBytes.len > 0)
                        {
                            if (arrayFilenames.Equals(null))
                            {
                                arrayFilenames = new string[1];
                            }
                            else
                            {
                                Array.Resize(ref arrayFilenames, arrayFilenames.Length + 1);
                            }
                            arrayFilenames[arrayFilenames.Length - 1] = files[k].Name;


                            if (imageBytesArray.Equals(null))
                            {
                                imageBytesArray = new imagBytes[1];
                            }
                            else
                            {
                                Array.Resize(ref imageBytesArray, imageBytesArray.Length + 1);
                            }
                            imageBytesArray[imageBytesArray.Length - 1] = imageBytes;
                            multiLen += imageBytes.len;


                            if (arrayFilesLen.Equals(null))
                            {
                                arrayFilesLen = new int[1];
                            }
                            else
                            {
                                Array.Resize(ref arrayFilesLen, arrayFilesLen.Length + 1);
                            }
                            arrayFilesLen[arrayFilesLen.Length - 1] = imageBytes.len;

                        }
                        else
                        {
                            pathImage_ErrorCom = imageFolder + "Image_FormatError" + Path.DirectorySeparatorChar;
                            if (Directory.Exists(pathImage_ErrorCom) == false)
                            {
                                Directory.CreateDirectory(pathImage_ErrorCom);
                            }
                            File.Copy(imageFolder + files[k].Name, pathImage_ErrorCom + files[k].Name, true);
                            File.Delete(imageFolder + files[k].Name);
                        }
                    }
                    else
                    {
                        pathImage_ErrorCom = imageFolder + "Image_FormatError" + Path.DirectorySeparatorChar;
                        if (Directory.Exists(pathImage_ErrorCom) == false)
                        {
                            Directory.CreateDirectory(pathImage_ErrorCom);
                        }
                        File.Copy(imageFolder + files[k].Name, pathImage_ErrorCom + files[k].Name, true);
                        File.Delete(imageFolder + files[k].Name);
                    }
                }

                if (imageBytesArray.Equals(null))
                {
                    returnResult = "NoImageFile";
                    return returnResult;
                }
                if (imageBytesArray.Length == 0)
                {
                    returnResult = "NoImageFile";
                    return returnResult;
                }

                multiRegisters = new byte[multiLen];
                Pos = 0;
                for (int i = 0; i < imageBytesArray.Length; i++)
                {
                    Buffer.BlockCopy(imageBytesArray[i].arrByte, 0, multiRegisters, Pos, imageBytesArray[i].len);
                    Pos += imageBytesArray[i].len;
                }

                // All scales receive the same concatenated buffer in a single call.
                intPtr = MultiImageSendBytes(scaleInfo, scalesNumber, multiRegisters, multiLen, showWindow, closeTime);
                String resultString = Marshal.PtrToStringAnsi(intPtr);

                arrayResult = resultString.Split('{');

                if (Convert.ToInt32(arrayResult[1].Substring(0, arrayResult[1].Length - 1)) == 0)
                {
                    pathImage_Processed = imageFolder + "Image_Processed" + Path.DirectorySeparatorChar;
                    if (Directory.Exists(pathImage_Processed) == false)
                    {
                        Directory.CreateDirectory(pathImage_Processed);
                    }
                    for (int i = 0; i < arrayFilenames.Length; i++)
                    {
                        File.Copy(imageFolder + arrayFilenames[i], pathImage_Processed + arrayFilenames[i], true);
                        File.Delete(imageFolder + arrayFilenames[i]);

                    }
                    returnResult = "OK";
                }
                else if (Convert.ToInt32(arrayResult[1].Substring(0, arrayResult[1].Length - 1)) == -1)
                {
                    pathImage_Processed = imageFolder + "Image_Processed" + Path.DirectorySeparatorChar;
                    if (Directory.Exists(pathImage_Processed) == false)
                    {
                        Directory.CreateDirectory(pathImage_Processed);
                    }
                    // Drops the last two characters before splitting.
                    arrayResult[3] = arrayResult[3].Substring(0, arrayResult[3].Length - 2);
                    // serialError[i] is paired with scaleInfo[i], so the result must list as many
                    // offsets as scalesNumber, in the same order.
                    string[] serialError = arrayResult[3].Split('#'); //last address
                    for (int i = 0; i < scalesNumber; i++)
                    {
                        pathImage_ErrorCom = imageFolder + "Image_ErrorCom_" + scaleInfo[i].IpAddress + Path.DirectorySeparatorChar;
                        if (Directory.Exists(pathImage_ErrorCom) == false)
                        {
                            Directory.CreateDirectory(pathImage_ErrorCom);
                        }

                        int errorPos = Convert.ToInt32(serialError[i]);
                        Pos = 0;
                        for (int j = 0; j < arrayFilenames.Length; j++)
                        {
                            // Applies the same end-offset test as the single-scale version, once
                            // per scale.
                            if ((Pos + arrayFilesLen[j]) > errorPos) //fichero que falla
                            {
                                if (Directory.Exists(pathImage_ErrorCom) == false)
                                {
                                    Directory.CreateDirectory(pathImage_ErrorCom);
                                }
                                File.Copy(imageFolder + arrayFilenames[j], pathImage_ErrorCom + arrayFilenames[j], true);
                            }
                            else //fichero Ok
                            {
                                File.Copy(imageFolder + arrayFilenames[j], pathImage_Processed + arrayFilenames[j], true);
                            }
                            Pos += arrayFilesLen[j];
                        }
                        
                    }
                    // Sources are deleted only after every scale's copies are done.
                    for (int j = 0; j < arrayFilenames.Length; j++)
                    {
                        File.Delete(imageFolder + arrayFilenames[j]);
                    }
                    // Returns the message field without its last character.
                    arrayResult[2] = arrayResult[2].Substring(0, arrayResult[2].Length - 1);
                    returnResult = arrayResult[2];
                }
                else
                {
                    returnResult = arrayResult[2].Substring(0, arrayResult[2].Length - 1);
                }
                return returnResult;
            }
            catch (Exception e)
            {
                throw e;
            }
        }        
    } 
}
