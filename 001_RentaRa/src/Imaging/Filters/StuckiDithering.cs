/*
 * Reduces a bitmap to pure black and white by Stucki error diffusion. Apply works on a 32-bit ARGB
 * clone, so the input bitmap is only read. It copies the clone's rows into an int array and
 * computes a gray value for each pixel. It then scans the rows top to bottom and left to right,
 * thresholding each pixel against 128 minus VALOR. The rounding error is spread over up to twelve
 * neighbours that are not yet visited, with the weights of matriz divided by their sum, 42.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Imaging.Filters
{
    // Tramado Stucki (difusión del error) a blanco y negro
    public class StuckiDithering
    {
        //      X  8  4
        // 2  4  8  4  2
        // 1  2  4  2  1   (/42)
        private static readonly int[,] matriz = { { 0, 0, 0, 8, 4 }, { 2, 4, 8, 4, 2 }, { 1, 2, 4, 2, 1 } };

        // Ajuste del umbral: positivo aclara la imagen (más blanco), negativo la oscurece
        public int VALOR { get; set; }

        public Bitmap Apply(Bitmap bmp)
        {
            int ancho = bmp.Width;
            int alto = bmp.Height;
            // Cloning to 32bppArgb makes each pixel one int in the row copies below, whatever the
            // source format.
            Bitmap resultado = bmp.Clone(new Rectangle(0, 0, ancho, alto), PixelFormat.Format32bppArgb);
            BitmapData datos = resultado.LockBits(new Rectangle(0, 0, ancho, alto), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int[] pixeles = new int[ancho * alto];
            for (int y = 0; y < alto; y++)
            {
                // The locked buffer is addressed through Stride, so rows are copied one at a time
                // to get a packed array of width times height.
                Marshal.Copy(IntPtr.Add(datos.Scan0, y * datos.Stride), pixeles, y * ancho, ancho);
            }
            // Gray values are doubles because the diffused error carries fractions and can push a
            // value below 0 or above 255.
            double[] gris = new double[ancho * alto];
            for (int i = 0; i < pixeles.Length; i++)
            {
                Color c = Color.FromArgb(pixeles[i]);
                gris[i] = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
            }
            // With VALOR 0 the threshold is 128; with VALOR 20 it is 108, so a pixel of gray 110
            // turns white.
            int umbral = 128 - VALOR;
            for (int y = 0; y < alto; y++)
            {
                for (int x = 0; x < ancho; x++)
                {
                    double valor = gris[y * ancho + x];
                    int nuevo = valor >= umbral ? 255 : 0;
                    // For example, gray 200 becomes 255 with error -55, and gray 100 becomes 0
                    // with error 100.
                    double error = valor - nuevo;
                    pixeles[y * ancho + x] = nuevo == 255 ? Color.White.ToArgb() : Color.Black.ToArgb();
                    for (int f = 0; f < 3; f++)
                    {
                        for (int k = 0; k < 5; k++)
                        {
                            // k - 2 maps columns 0..4 to offsets -2..+2; in row f = 0 only the two
                            // pixels to the right have weights, so pixels already set are never
                            // changed.
                            int xx = x + k - 2;
                            int yy = y + f;
                            // Error that falls outside the image is dropped; yy is never above y,
                            // so no lower row bound is needed.
                            if (matriz[f, k] != 0 && xx >= 0 && xx < ancho && yy < alto)
                            {
                                // An error of 100 adds 100 * 8 / 42, about 19.05, to the pixel on
                                // the right.
                                gris[yy * ancho + xx] += error * matriz[f, k] / 42;
                            }
                        }
                    }
                }
            }
            for (int y = 0; y < alto; y++)
            {
                // The pixels must be written back before UnlockBits, which commits them to the
                // clone.
                Marshal.Copy(pixeles, y * ancho, IntPtr.Add(datos.Scan0, y * datos.Stride), ancho);
            }
            resultado.UnlockBits(datos);
            return resultado;
        }
    }
}
