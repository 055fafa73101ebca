/*
 * Packs a bitmap that is already black and white into a new 1-bit indexed bitmap. It reads the
 * source rows as 32-bit ints and unlocks the source before building the result. For each row it
 * sets one bit, most significant first, for every pixel whose gray is at least 128, then copies
 * the row into the locked output.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LN
{
    public static class Canvas
    {
        // Copia en 1bpp indexado (paleta por defecto: 0 negro, 1 blanco) de un bitmap ya tramado en blanco y negro
        public static Bitmap FaqCopyTo1bpp(Bitmap bmp)
        {
            int ancho = bmp.Width;
            int alto = bmp.Height;
            BitmapData datosOrigen = bmp.LockBits(new Rectangle(0, 0, ancho, alto), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] pixeles = new int[ancho * alto];
            for (int y = 0; y < alto; y++)
            {
                Marshal.Copy(IntPtr.Add(datosOrigen.Scan0, y * datosOrigen.Stride), pixeles, y * ancho, ancho);
            }
            bmp.UnlockBits(datosOrigen);

            Bitmap resultado = new Bitmap(ancho, alto, PixelFormat.Format1bppIndexed);
            BitmapData datos = resultado.LockBits(new Rectangle(0, 0, ancho, alto), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            // The row buffer is Stride bytes long, including padding, so the padding bits are
            // written as zeros.
            byte[] fila = new byte[datos.Stride];
            for (int y = 0; y < alto; y++)
            {
                // Bits are only ever OR'd in, so each row must start cleared.
                Array.Clear(fila, 0, fila.Length);
                for (int x = 0; x < ancho; x++)
                {
                    Color c = Color.FromArgb(pixeles[y * ancho + x]);
                    // The weights times 1000 add up to 1000, so 128000 means gray 128, the same
                    // cut the dithering uses at VALOR 0.
                    if (c.R * 299 + c.G * 587 + c.B * 114 >= 128000) //blanco
                    {
                        // The leftmost pixel is bit 7 of byte x / 8; for example, x = 10 gives
                        // byte 1 with mask 0x20.
                        fila[x >> 3] |= (byte)(0x80 >> (x & 7));
                    }
                }
                Marshal.Copy(fila, 0, IntPtr.Add(datos.Scan0, y * datos.Stride), fila.Length);
            }
            resultado.UnlockBits(datos);
            return resultado;
        }
    }
}
