/*
 * A WinForms label that paints its own text and shows a fixed-size error string instead when the
 * text does not fit. Each paint runs OnPaint into DibujarControl, which measures the text with one
 * static StringFormat shared by all instances, stores the measured frame size and raises
 * WidthTextChanged when the rounded width changes. It then draws the text, a shrunken copy of it
 * when Modotrabajo is on, or CadenaMensaje at 40 points. The result is recorded in errorVisor.
 * Setting Text or TextLabel only stores the string and invalidates, so all measuring happens at
 * paint time.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.ComponentModel;
using CommonData;

namespace Microsoft.PointOfService.DeviceSimulators
{
    public class CustomLabel : System.Windows.Forms.Label
    {
        public delegate void WidthTextChangedEventHandler(object sender, EventArgs e);

        public event WidthTextChangedEventHandler WidthTextChanged;

        private System.ComponentModel.IContainer components;

        private Brush foregroundBrush;
        private string text = "";        
        private Color borderColor = System.Drawing.Color.Black;

        private int numDigitosMax = 9;
        private string cadena_mns_error = "******";

        /// <summary>
        /// Drawn at a fixed 40-point size in the control's font family whenever the text is
        /// rejected by the height, width or digit-count checks.
        /// </summary>
        [Browsable(true), Category("CustomLabel")]
        public string CadenaMensaje
        {
            get { return cadena_mns_error; }
            set { cadena_mns_error = value; }
        }

        private int anchoMarco;
        private int anchoAreaCliente;
        private int altoMarco;
        private int altoAreaCliente;
        private bool modoCambioTamFont;
        private bool flag_cadena_error = false;
        private bool flag_num_text = true;

        private static StringFormat formato;

        /// <summary>
        /// Obtiene el estado del Label para nos indicar si la cadena (text) o el message_error ha podido ser visualizado.
        /// </summary>
        /// <value>"true" si se ha visualizado el mensaje de error, false si text ha sido visualizado correctamente</value>
        public bool errorVisor
        {
            get { return flag_cadena_error; }
        }

        /// <summary>
        /// When true, text that is too wide is retried at smaller font sizes before falling back to
        /// the error string.
        /// </summary>
        [Browsable(true), Category("CustomLabel")]
        public bool Modotrabajo
        {
            get { return modoCambioTamFont; }
            set { modoCambioTamFont = value; }
        }
        /// <summary>
        /// Chooses placement: true right-aligns and vertically centres the text, false puts it at
        /// the left edge near the bottom.
        /// </summary>
        [Browsable(true), Category("CustomLabel")]
        public bool Numero
        {
            get { return flag_num_text; }
            set { flag_num_text = value; }
        }

        /// <summary>
        /// Texts with more characters than this are rejected even if they fit in pixels, including
        /// after shrinking.
        /// </summary>
        [Browsable(true), Category("CustomLabel")]
        public int NumeroDigitosMaximo
        {
            get { return numDigitosMax; }
            set { numDigitosMax = value; }
        }

        /// <summary>
        /// The client-size and frame values exposed below are only refreshed during painting, so
        /// they read zero until the first paint.
        /// </summary>
        public int ObtenerAltoAreaCliente
        {
            get { return altoAreaCliente; }
        }

        public int ObtenerAltoMarco
        {
            get { return altoMarco; }
        }

        public int ObtenerAnchoAreaCliente
        {
            get { return anchoAreaCliente; }
        }

        public int ObtenerAnchoMarco
        {
            get { return anchoMarco; }
        }

        [Browsable(true), Category("CustomLabel")]
        public override string Text
        {
            get { return text; }
            set
            {
                // A null value always assigns and repaints, and an equal string skips the repaint.
                if (value == null || !value.Equals(text))
                {
                    text = value;
                    Invalidate();
                }
            }
        }

        [Browsable(true), Category("CustomLabel")]
        public string TextLabel
        {
            get { return text; }
            set
            {
                if (value == null || !value.Equals(text))
                {
                    text = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Built once per type, because every instance measures and draws with the same format.
        /// </summary>
        static CustomLabel()
        {
            formato = ObtenerStringFormat();
        }

        public CustomLabel()
        {
            InitializeComponent();
            // User painting with double buffering makes OnPaint responsible for every pixel and
            // avoids flicker on the frequent repaints that Text changes cause.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
        }

        private SizeF CalcularTamCadena(PointF ptoOrigenCadena, Graphics grafico, Font fuente)
        {
            var tamCadena = grafico.MeasureString(text, fuente, ptoOrigenCadena, formato);
            return tamCadena;
        }

        private SizeF CalcularTamCadena(PointF ptoOrigenCadena, Graphics grafico, Font fuente, string cadena)
        {
            var tamCadena = grafico.MeasureString(cadena, fuente, ptoOrigenCadena, formato);
            return tamCadena;
        }

        private bool ComprobarAlturaFont(SizeF tamCadena)
        {
            bool retorno = true;
            // Allows 20 pixels of overflow: with a client height of 60, a measured height of 80
            // still passes and 81 fails.
            if (ClientSize.Height + 20 < Convert.ToInt32(tamCadena.Height))
                retorno = false;
            return retorno;
        }

        private bool ComprobarAnchuraString(SizeF tamCadena, string cadena)
        {
            bool retorno = true;
            if (ClientSize.Width < Convert.ToInt32(tamCadena.Width)) retorno = false;
            // The character limit applies on top of the pixel check; with the default of 9,
            // "1234567890" fails even if it would fit.
            if (cadena != null && cadena.Length > numDigitosMax) retorno = false;
            return retorno;
        }

        /// <summary>
        /// Width-only variant used by the shrinking loop, so the character limit does not stop the
        /// font search.
        /// </summary>
        private bool ComprobarAnchuraString(SizeF tamCadena)
        {
            bool retorno = true;
            if (ClientSize.Width < Convert.ToInt32(tamCadena.Width)) retorno = false;
            return retorno;
        }


        private void DibujarControl(Graphics canvas)
        {
            canvas.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            // Compute origin and size needed to display the desired string.
            PointF ptoOrigenInicial = new PointF(0, 0);
            // The error font and its origin are computed on every paint, even when the text fits,
            // and the font is disposed on both exit paths.
            Font fuente_error = new Font(Font.FontFamily, 40f, Font.Style);
            PointF ptoOrigen_error = PtoOrigenCadena(CalcularTamCadena(ptoOrigenInicial, canvas, fuente_error, cadena_mns_error));
            SizeF tamCadena = CalcularTamCadena(ptoOrigenInicial, canvas, Font);
            // The comparison is on the rounded width, so subpixel changes do not raise
            // WidthTextChanged.
            if (anchoMarco != Convert.ToInt32(tamCadena.Width))
            {
                anchoMarco = Convert.ToInt32(tamCadena.Width);
                if (WidthTextChanged != null)
                    WidthTextChanged(this, new EventArgs());
            }

            altoMarco = Convert.ToInt32(tamCadena.Height);

            PointF ptoOrigenCadena = PtoOrigenCadena(tamCadena, flag_num_text);

            // With a held brush the text is drawn at the client corner without any fit checks, and
            // the client-size fields are not updated on this path.
            if (foregroundBrush != null)
            {
                canvas.DrawString(text, Font, foregroundBrush,
                                  ClientRectangle.X, ClientRectangle.Y);
                flag_cadena_error = false;
                fuente_error.Dispose();
                return;
            }

            using (var foregroundBrush2 = new SolidBrush(ForeColor))
            {
                // Comprobamos alturas. si cabe la cadena original la mostramos sino buscamos si se puede mostrar
                // la que recibimos del error
                if (!ComprobarAlturaFont(tamCadena))
                {
                    canvas.DrawString(cadena_mns_error, fuente_error, foregroundBrush2, ptoOrigen_error.X, ptoOrigen_error.Y, formato);
                    flag_cadena_error = true;
                }
                else
                {
                    if (ComprobarAnchuraString(tamCadena, text))
                    {
                        canvas.DrawString(text, this.Font, foregroundBrush2, ptoOrigenCadena.X, ptoOrigenCadena.Y, formato);
                        flag_cadena_error = false;
                    }
                    else
                    {
                        // Width or character count failed, so shrinking is attempted only when
                        // Modotrabajo allows it.
                        if (modoCambioTamFont)
                        {
                            // vemos si afectas el tamaño de la fuente
                            Font nuevaFuente = fuenteTamSobrepasado(ptoOrigenCadena, canvas);
                            tamCadena = CalcularTamCadena(ptoOrigenInicial, canvas, nuevaFuente);
                            // After shrinking, the text is always right-aligned and centred,
                            // whatever Numero says.
                            ptoOrigenCadena = PtoOrigenCadena(tamCadena);
                            // This check includes the character limit again, so an over-long
                            // string still ends in the error string even if the smaller font fits.
                            if (ComprobarAnchuraString(tamCadena, text))
                            {
                                canvas.DrawString(text, nuevaFuente, foregroundBrush2, ptoOrigenCadena.X, ptoOrigenCadena.Y, formato);
                                flag_cadena_error = false;
                            }
                            else
                            {
                                canvas.DrawString(cadena_mns_error, fuente_error, foregroundBrush2, ptoOrigen_error.X, ptoOrigen_error.Y, formato);
                                flag_cadena_error = true;
                            }
                            nuevaFuente.Dispose();
                        }
                        else
                        {
                            canvas.DrawString(cadena_mns_error, fuente_error, foregroundBrush2, ptoOrigen_error.X, ptoOrigen_error.Y, formato);
                            flag_cadena_error = true;
                        }
                    }
                }
                // Records the client size used for this paint, which the Obtener* properties then
                // expose.
                anchoAreaCliente = Convert.ToInt32(ClientSize.Width);
                altoAreaCliente = Convert.ToInt32(ClientSize.Height);
            }
            fuente_error.Dispose();
        }

        /// <summary>
        /// Releases the designer container when disposing explicitly, then lets the base Label
        /// clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Steps down one point at a time from the control's font size and stops at the first size
        /// whose width fits. For example, at 20 points with a fit at 17, it creates 19, 18 and 17
        /// and returns 17. If it reaches ScaleConst.MinimoTamanyoMetrologico, it returns a font of
        /// that size even if it is still too wide.
        /// </summary>
        private Font fuenteTamSobrepasado(PointF pto, Graphics graph)
        {
            graph.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            Font nuevaFuente;
            var tam = Font.Size;
            do
            {
                if (tam > ScaleConst.MinimoTamanyoMetrologico)
                {
                    var nuevoTam = tam - 1.0f;
                    tam = nuevoTam;
                    nuevaFuente = new Font(Font.FontFamily, nuevoTam, Font.Style);
                }
                else
                {
                    nuevaFuente = new Font(Font.FontFamily, ScaleConst.MinimoTamanyoMetrologico, Font.Style);
                    break;
                }
            } while (!ComprobarAnchuraString(graph.MeasureString(text, nuevaFuente, pto, formato)));

            return nuevaFuente;
        }

        /// <summary>
        /// Gives a new control a default size of 80 by 60.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            //
            // Label
            //
            Size = new System.Drawing.Size(80, 60);

            ResumeLayout(false);
        }


        static private StringFormat ObtenerStringFormat()
        {
            // Starting from GenericTypographic leaves out the default padding, so measured sizes
            // match the drawn glyphs, which the right-alignment arithmetic relies on.
            var retorno = new StringFormat(StringFormat.GenericTypographic);
            // NoClip lets glyphs draw past the layout box, and FitBlackBox allows overhanging
            // glyphs, so the tolerated height overflow stays visible.
            retorno.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.LineLimit |
                                  StringFormatFlags.NoClip;
            retorno.Alignment = StringAlignment.Near;
            retorno.LineAlignment = StringAlignment.Near;
            retorno.Trimming = StringTrimming.None;
            retorno.HotkeyPrefix = HotkeyPrefix.None;
            return retorno;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DibujarControl(e.Graphics);
        }

        private Point PtoOrigenCadena(SizeF tamCadena)
        {
            // Right-aligns and vertically centres the text: with an 80 by 60 client and 50 by 20
            // text, the origin is (30, 20).
            int origenX = ClientSize.Width - Convert.ToInt32(tamCadena.Width);
            // Larger text gives a negative origin, so the text can extend past the left or top
            // edge.
            int origenY = (ClientSize.Height - Convert.ToInt32(tamCadena.Height))/2;
            return new Point(origenX, origenY);
        }

        private Point PtoOrigenCadena(SizeF tamCadena, bool flag)
        {
            int origenX, origenY;

            // Non-numeric text sits at the left edge, 3 pixels above the bottom: with a bottom of
            // 60 and a height of 20, y is 37.
            if (!flag)
            {
                origenX = 0;
                origenY = ClientRectangle.Bottom - Convert.ToInt32(tamCadena.Height) - 3;
            }
            else
            {
                origenX = ClientSize.Width - Convert.ToInt32(tamCadena.Width);
                origenY = (ClientSize.Height - Convert.ToInt32(tamCadena.Height))/2;
            }
            return new Point(origenX, origenY);
        }
    }
}
