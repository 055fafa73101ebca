/*
 * Implements a POS for .NET scale service object that drives a weighing board through the
 * ts_client library. Open reads the scale settings, opens the shared ts_cli and starts a polling
 * thread and a 30 ms display timer, then blocks until the first valid reading arrives. InfoThread
 * polls GetCurrentInfo in a loop and copies each reading into the weight, tare, price and flag
 * fields. It also writes each new stable weight to the configured files, database table and serial
 * repeater, and arms the zero-crossing and item-placed events that the timer later raises as
 * DirectIO events. ReadWeight, DirectIO, UnitPrice and TareWeight send items, tares and mode
 * changes back to the board, while Close stops both threads and closes the shared client once the
 * last open element is gone.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Collections;
using System.Globalization;
using System.Diagnostics;
using System.Threading;
using System.IO;

using CommonData;

using Microsoft.PointOfService;
using Microsoft.PointOfService.BaseServiceObjects;
using ts_client;
using ts_client.Structures_Weight;
using static ts_client.ScaleEnums;
using ScaleConst = CommonData.ScaleConst;
using PublicityManager;
using System.IO.Ports;


namespace Microsoft.PointOfService.DeviceSimulators
{
    /// <summary>
    /// Registers the class with POS for .NET as a Scale service object; the last two arguments give
    /// the UnifiedPOS major and minor version it reports.
    /// </summary>
    [ServiceObjectAttribute("Scale", "DALBEBEX Scale", "DALBEBEX Scale Service Object", 1, 8)]
    public class ScaleSimulator : ScaleBase
    {
		#region Constants
		/// <summary>
		/// Open uses these names to create the weight table, and EscribirPesoEnBaseDatos uses them
		/// to upsert into it; the database name is only used when the connection string names no
		/// database.
		/// </summary>
		const string NOMBRE_BASE_DATOS = "sys_pesadas";
		const string NOMBRE_TABLA = "dat_pesadas";
		const string ID_PLATAFORMA = "IdPlataforma";
		const string PESO = "Peso";
		#endregion

    #region Fields
    /// <summary>
    /// Open sets this to an empty string and CheckHealth sets it to Ok; CheckHealthText returns
    /// whichever was set last.
    /// </summary>
    private string checkhealthtext;
    /// <summary>
    /// Current net weight from the latest reading. It is written through the Peso property so that
    /// each change raises DirectIO event 666, and it is forced to 0 while a weight error is
    /// flagged.
    /// </summary>
    private long peso;
    /// <summary>
    /// Weight of the most recent new stable reading, updated by InfoThread and read by DirectIO
    /// 295, 310 and 315.
    /// </summary>
    private long ultimoPesoEstable;
    /// <summary>
    /// Tare from the latest reading as an integer; every time it is sent back to the board as a
    /// preset tare it is divided by 1000.0, so 250 becomes 0.25.
    /// </summary>
    private long tara;
    /// <summary>
    /// InfoThread arms this when the weight returns to a stable zero. ProcesamientoVentana clears
    /// it and raises the zero-crossing DirectIO event, so that event fires once for each return to
    /// zero.
    /// </summary>
    private bool boolBorrarTaraConRtzUnico;
    /// <summary>
    /// InfoThread sets this once the gross weight climbs past ten divisions after a zero crossing.
    /// The display timer clears it on its next tick but only raises the item-placed event in unit
    /// mode.
    /// </summary>
    private bool enviarEventoPesoPlato;
    private long precioUnitario;
    private long precio;
    /// <summary>
    /// Total from the latest reading; it is 0 when the board flags the total length as invalid, or
    /// when there is a weight error in weight mode.
    /// </summary>
    private long importeActual;
    private long pesoMaximo;
    private long pesoMinimo;
    private short escalonMinimo;
    private short escalonMaximo;
    /// <summary>
    /// Set when GetCurrentInfo returns 100. DirectIO then answers 999 to every command, and the
    /// display timer turns the blocking message on and stops itself.
    /// </summary>
    private bool boolApagada;
    private bool boolEstable;
    private bool boolCero;
    private bool boolSobrepeso;
    private bool boolTara;
    private bool boolTaraFijada;
    private bool boolArticuloFijado;
    private bool boolArticuloPresente;
    private short alcance;
    private short tipoCelula;
    private long pesoDiv;
    private long pesoG;
    private long autoTaraDiv;
    private decimal pesoCongelado;
    private long precioVentasCongelado;
    private long taraCongelada;
    private int ptCongelada;
    /// <summary>
    /// True while the board reports over maximum, under minimum or a weight length error. It forces
    /// Peso to 0 and makes EnviaPesoCOM send the error pattern instead of digits.
    /// </summary>
    private bool flagErrorPeso;
    private bool flagErrorPesoAnterior;
    private bool flagTaraFijada;
    private bool flagEstable;
    /// <summary>
    /// Mirrors NextTransEnabledInd from the board. It is reported as bit 128 by DirectIO 356, and
    /// when it drops it lets the memorize-permission event be raised again.
    /// </summary>
    private bool flagMemorizado;
    private bool flagEstableAnterior;
    private bool flagCero;
    private bool flagTaraPreprogramada;
    private bool flagTaraAplicada;
    private bool flagPesoMinimo;
    private bool flagTara;
    /// <summary>
    /// Copy of FlagTara taken when ReadWeight completes a sale of type 0, and cleared for any other
    /// sale type; DirectIO 359 returns it.
    /// </summary>
    private bool flagTaraCongelada;
    /// <summary>
    /// True while the board reports an item whose type is not W. InfoThread overwrites it on every
    /// normal reading, so a value set elsewhere only holds until the board reports the item type.
    /// </summary>
    private bool modoVentaUnitario;
    /// <summary>
    /// Range index from the latest reading, returned by DirectIO 357.
    /// </summary>
    private int rangoActual;
    private bool peticionPesoMinimo;
    /// <summary>
    /// True for the whole of a ReadWeight call. ScaleLiveWeight, DirectIO, ZeroScale and
    /// BloquearPantallas refuse to act while it is set, so a second operation cannot interleave
    /// with a running sale.
    /// </summary>
    private bool flagReadWeight;
    /// <summary>
    /// Last LabelNoPaper, TicketNoPaper and Label3NoPaper values seen by InfoThread; when a new
    /// reading differs from them, the matching paper event flag is set on ControladoraElementos.
    /// </summary>
    private int estadoPapelAnteriorLabel;
    private int estadoPapelAnteriorTicket;
    private int estadoPapelAnteriorLabel3;
    /// <summary>
    /// Set by DirectIO 260; OnDirectIOEvent only raises the memorize-permission event while this is
    /// true.
    /// </summary>
    private bool boolLanzarEventoPermisoMemorizar;
    /// <summary>
    /// Keeps the memorize-permission event to a single raise. InfoThread clears it when the
    /// memorized flag drops or when the weight moves while unstable.
    /// </summary>
    private bool boolEnviadoEventoPermisoMemorizar;
    /// <summary>
    /// Blocking-message state. BloquearPantallas and the powered-off path set it, and DirectIO 225
    /// with data 0 clears it. While it is set, most item, tare, mode and zero operations are
    /// refused or ignored, and events 1 to 3 are dropped.
    /// </summary>
    private bool mensajeBloqueanteActivo;
    private bool limpiarNombre;
    /// <summary>
    /// True while ReadWeight waits on Transaction. During that time InfoThread skips readings whose
    /// total and price are both 0, so the shared fields keep their previous values.
    /// </summary>
    private bool importeCongelado;
    private bool mensajeBloqueanteVentanaVisible;
    /// <summary>
    /// Log writer, created in Open only when logGeneration is 1; while it is null EscribeLog writes
    /// nothing.
    /// </summary>
    private StreamWriter SW;
    private DISPLAY_MODE dMode;
    /// <summary>
    /// WinForms timer created in Inicializar and started at 30 ms in Open. Its ticks are delivered
    /// only while the owning thread pumps messages, which is why the wait loops in Open and Close
    /// call Application.DoEvents.
    /// </summary>
    private System.Windows.Forms.Timer timerRefrescaDisplays;
    /// <summary>
    /// Polling thread running InfoThread and idle thread running ProducePitido; Close waits on both
    /// before it releases the shared client.
    /// </summary>
    private System.Threading.Thread hHiloPesaje;
    private System.Threading.Thread hHiloPitido;
    /// <summary>
    /// Stop signal read by both threads and by the waits in Open. Close sets it, and so does
    /// InfoThread when the board reports power off.
    /// </summary>
    private bool salirHilo;
    private PublicityManager.PublicityManager publicityManager;
    /// <summary>
    /// Number of elapsed ticks of the back-window timer since SendWindowStatus last restarted it.
    /// </summary>
    private int countTraerFrente;
    private FileSystemWatcher supervisorArchivoPublicidad;
    /// <summary>
    /// Set when a unit quantity arrives negative through DirectIO 240 or 352, and cleared by weight
    /// items and mode changes. ReadWeight negates a unit result while it is set.
    /// </summary>
    private bool isRefund;
    /// <summary>
    /// One-shot 60 s timer created at the end of Open; its handler only disables it.
    /// </summary>
    private System.Windows.Forms.Timer tmrPubli;
    /// <summary>
    /// Output file paths read from the Scale settings. Open truncates both files, and
    /// escribePesoyTaraEnFichero rewrites them with each new stable weight.
    /// </summary>
    private string weightFile;
    private StreamWriter SWweightFile;
    private string tareFile;
    private StreamWriter SWtareFile;
    /// <summary>
    /// MySQL connection string from the settings; an empty value disables both the database setup
    /// in Open and the weight writes.
    /// </summary>
    private string cadenaConexion;
    /// <summary>
    /// Repeater port, created only when portCOM is not 0. EnviaPesoCOM opens and closes it around
    /// every write.
    /// </summary>
    private SerialPort serialPort1;

    /// <summary>
    /// DirectIOEvent is raised from two threads: the Peso setter runs on the InfoThread thread,
    /// while OnDirectIOEvent runs from the display timer.
    /// </summary>
    public override event DeviceErrorEventHandler ErrorEvent;
    public override event DirectIOEventHandler DirectIOEvent;

    /// <summary>
    /// Unit shown to callers. It switches between the board's UnitSymbol and the unit-sale symbol
    /// as the mode changes, and DirectIO 270 returns it.
    /// </summary>
    private string unidadPesaje = CommonData.ScaleConst.UNIDAD_PESAJE_KG;
    private string unidadPesajeAnterior = CommonData.ScaleConst.UNIDAD_PESAJE_KG;
    private string unidadUnitario = CommonData.ScaleConst.UNIDAD_UNITARIO_UN;
    /// <summary>
    /// Currency symbol of the culture current when the object is created, returned by DirectIO 271.
    /// </summary>
    private string unidadMonetaria = CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
    /// <summary>
    /// Entries loaded from scaleConfig.xml in Open and read key by key in CargarPropiedades.
    /// </summary>
    private ArrayList alXmlScale = new ArrayList();
    /// <summary>
    /// Inicializar fills TotalRound and AllowSaleMode from the calibration string; TotalRound sets
    /// the rounding used by SalesPrice.
    /// </summary>
    private cScaleConfAdjustment confAdj = new cScaleConfAdjustment();
    private cScaleConfCalibration confCalib = new cScaleConfCalibration();
    private cScaleConfGeneral confGen = new cScaleConfGeneral();
    private string pathTestAjuste = string.Empty;
    private string xmlHash = string.Empty;
    /// <summary>
    /// weightN holds the latest normal-mode reading and is replaced on each poll; weightT holds the
    /// latest test-mode reading.
    /// </summary>
    private cInfoWeightNormal weightN_thead = new cInfoWeightNormal();
    private cInfoWeightTest weightT = new cInfoWeightTest();
    private cInfoWeightNormal weightN = new cInfoWeightNormal();
    /// <summary>
    /// Publicity screen settings, replaced by CargarArchivoConfiguracionPublicidad.
    /// monitorDelantero and hideTime control the back-window auto-hide in InfoThread.
    /// </summary>
    private PublicityManager.ConfigScreenPublicity configScreenPublicity = new PublicityManager.ConfigScreenPublicity();
    private string pathPublicity = string.Empty;
    /// <summary>
    /// System.Timers timer, so its Elapsed handler runs on a thread-pool thread. Open sets its
    /// handler and 200 ms interval, and only SendWindowStatus enables it.
    /// </summary>
    private System.Timers.Timer tmrTraerFrenteVentanaTrasera = new System.Timers.Timer();
    /// <summary>
    /// Switches for the file output and the serial repeater. CargarPropiedades turns them off when
    /// no file or port is configured, and DirectIO 310, 315 and 320 toggle them.
    /// </summary>
    private bool escribirPesoYTaraEnFichero = true;
    private bool escribirPesoEnRepetidor = true;
    #endregion

		#region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public ScaleSimulator()
        {
            // Asks ControladoraElementos to load the device configuration values when the service
            // object is created, ahead of Open.
            ControladoraElementos.GetDevicesConfValues();
        }
        #endregion

    /// <summary>
    /// The disposal log call runs inside a try that swallows any error, so base.Dispose in the
    /// finally block always runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        try
        {
            if (disposing)
            {
                Logger.Info("LineDisplaySimulator", "Disposing class: " + ToString());
            }
        }
        catch { }
				finally
				{
					// Call Dispose in the base class.
					base.Dispose(disposing);
				}
    }

    #region special properties

    /// <summary>
    /// Devuelve si tenemos dos displays
    /// </summary>
    public bool SegundaVentanaScaleActiva {
      // True when more than one screen is attached.
      get {
        bool b = false;
        if (Screen.AllScreens.Length > 1) b = true;
        return b;
      }
    }

    /// <summary>
    /// Tare Enabled or not
    /// </summary>
    public static bool TareEnabled 
    {
      // Static, so one setting covers every instance. CargarPropiedades loads it, and DirectIO
      // tare commands 140, 175, 180 and 190 do nothing while it is false.
      get { return tareEnabled; }
      set { tareEnabled = value; }
    }

    /// <summary>
    /// Range
    /// </summary>
    public short Alcance 
    {
      get { return alcance; }
      set { alcance = value; }
    }

    /// <summary>
    /// Type of cell
    /// </summary>
    public short TipoCelula 
    {
      get { return tipoCelula; }
      set { tipoCelula = value; }
    }

    /// <summary>
    /// Minium weight for sale
    /// </summary>
    public long PesoMinimo 
    {
      get { return pesoMinimo; }
      set { pesoMinimo = value; }
    }

    /// <summary>
    /// Maximun weight
    /// </summary>
    public long PesoMaximo 
    {
      get { return pesoMaximo; }
      set { pesoMaximo = value; }
    }

    /// <summary>
    /// Minium division
    /// </summary>
    public short EscalonMinimo 
    {
      get { return escalonMinimo; }
      set { escalonMinimo = value; }
    }

    /// <summary>
    /// Maximun division
    /// </summary>
    public short EscalonMaximo 
    {
      get { return escalonMaximo; }
      set { escalonMaximo = value; }
    }

    /// <summary>
    /// Weight in the scale en g.
    /// </summary>
    public long Peso 
    {
      get { return peso; }
      set {
          // Returns early on an unchanged value, so event 666 is raised only on a change. The new
          // weight travels in the event's object argument with data 0, on whatever thread assigns
          // it, which is InfoThread for readings.
          if (peso == value) return; 
          peso = value;
          if (DirectIOEvent != null) DirectIOEvent(this, new DirectIOEventArgs(666, 0, value));
      }
    }

    /// <summary>
    /// Last stable weight in the scale en g.
    /// </summary>
    public long UltimoPesoEstable 
    {
      get { return ultimoPesoEstable; }
      set { ultimoPesoEstable = value; }
    }
    /// <summary>
    /// Weight before last reading
    /// </summary>
    private long PesoAnterior 
    {
      // The private previous-value properties feed the change checks in InfoThread. Their backing
      // fields start at Int64.MinValue, so the first reading counts as a change.
      get { return pesoAnterior; }
      set { pesoAnterior = value; }
    }

    /// <summary>
    /// Tare
    /// </summary>
    public long Tara 
    {
      get { return tara; }
      set { tara = value; }
    }
    /// <summary>
    /// Current division
    /// </summary>
    public long PesoDiv 
    {
      get { return pesoDiv; }
      set { pesoDiv = value; }
    }
    /// <summary>
    /// Division before last reading
    /// </summary>
    private long PesoDivAnterior 
    {
      get { return pesoDivAnterior; }
      set { pesoDivAnterior = value; }
    }

    /// <summary>
    /// Current gravity
    /// </summary>
    public long PesoG 
    {
      get { return pesoG; }
      set { pesoG = value; }
    }
    /// <summary>
    /// Gravity before last reading
    /// </summary>
    private long PesoGAnterior 
    {
      get { return pesoGAnterior; }
      set { pesoGAnterior = value; }
    }

    /// <summary>
    /// Current automatic division
    /// </summary>
    private long AutoTaraDiv 
    {
      get { return autoTaraDiv; }
      set { autoTaraDiv = value; }
    }
    /// <summary>
    /// Automatic division before last reading
    /// </summary>
    private long AutoTaraDivAnterior 
    {
      get { return autoTaraDivAnterior; }
      set { autoTaraDivAnterior = value; }
    }
    /// <summary>
    /// Previous tare
    /// </summary>
    private long TaraAnterior 
    {
      get { return taraAnterior; }
      set { taraAnterior = value; }
    }
    /// <summary>
    /// Power status 
    /// </summary>
    public bool BoolApagada 
    {
      get { return boolApagada; }
      set { boolApagada = value; }
    }
    /// <summary>
    /// Stable status
    /// </summary>
    public bool BoolEstable 
    {
      get { return boolEstable; }
      set { boolEstable = value; }
    }
    /// <summary>
    /// Tare fixed status
    /// </summary>
    public bool BoolTara 
    {
      get { return boolTara; }
      set { boolTara = value; }
    }
    /// <summary>
    /// Zero status
    /// </summary>
    public bool BoolCero 
    {
      get { return boolCero; }
      set { boolCero = value; }
    }

    /// <summary>
    /// Current price
    /// </summary>
    public long Precio 
    {
      get { return precio; }
      set { precio = value; }
    }
    /// <summary>
    /// Price before last reading
    /// </summary>
    private long PrecioAnterior 
    {
      get { return precioAnterior; }
      set { precioAnterior = value; }
    }
    /// <summary>
    /// Current unity price
    /// </summary>
    public long PrecioUnitario 
    {
      get { return precioUnitario; }
      set { precioUnitario = value; }
    }

    /// <summary>
    /// Unity price before last reading
    /// </summary>
    private long PrecioUnitarioAnterior 
    {
      get { return precioUnitarioAnterior; }
      set { precioUnitarioAnterior = value; }
    }
    /// <summary>
    /// Total price of the last sale
    /// </summary>
    public long PrecioVentasCongelado  
    {
      get { return precioVentasCongelado; }
      set { precioVentasCongelado = value; }
    }
    /// <summary>
    /// Tare of the last sale
    /// </summary>
    public long TaraCongelada 
    {
      get { return taraCongelada; }
      set { taraCongelada = value; }
    }
    /// <summary>
    /// Preset tare indicator of the last sale
    /// </summary>
    public int PTCongelada 
    {
      get { return ptCongelada; }
      set { ptCongelada = value; }
    }
    
    /// <summary>
    /// Overload status
    /// </summary>
    public bool BoolSobrepeso 
    {
      get { return boolSobrepeso; }
      set { boolSobrepeso = value; }
    }
    /// <summary>
    /// Status of fixed Tare
    /// </summary>
    public bool BoolTaraFijada 
    {
      get { return boolTaraFijada; }
      set { boolTaraFijada = value; }
    }
    /// <summary>
    /// Status of the fixed item
    /// </summary>
    public bool BoolArticuloFijado 
    {
      get { return boolArticuloFijado; }
      set { boolArticuloFijado = value; }
    }
    /// <summary>
    /// Weight of the last sale
    /// </summary>
    public decimal PesoCongelado 
    {
      get { return pesoCongelado; }
      set { pesoCongelado = value; }
    }
    /// <summary>
    /// Predefined Tare Flag
    /// </summary>
    public bool FlagTaraPreprogramada 
    {
      get { return flagTaraPreprogramada; }
      set { flagTaraPreprogramada = value; }
    }
    /// <summary>
    /// Stable flag
    /// </summary>
    public bool FlagEstable 
    {
      get { return flagEstable; }
      set { flagEstable = value; }
    }
    /// <summary>
    /// Memory Flag
    /// </summary>
    public bool FlagMemorizado 
    {
      get { return flagMemorizado; }
      set { flagMemorizado = value; }
    }
    /// <summary>
    /// Zero flag
    /// </summary>
    public bool FlagCero 
    {
      get { return flagCero; }
      set { flagCero = value; }
    }
    /// <summary>
    /// Flag of lower than minimum weight
    /// </summary>
    public bool FlagPesoMinimo 
    {
      get { return flagPesoMinimo; }
      set { flagPesoMinimo = value; }
    }
    /// <summary>
    /// General tare flag (Automatic or manual)
    /// </summary>
    public bool FlagTara 
    {
      get { return flagTara; }
      set { flagTara = value; }
    }
    /// <summary>
    /// Automatic tare flag
    /// </summary>
    public bool FlagTaraAplicada 
    {
      get { return flagTaraAplicada; }
      set { flagTaraAplicada = value; }
    }
    /// <summary>
    /// Fixed Tare flag
    /// </summary>
    public bool FlagTaraFijada 
    {
      get { return flagTaraFijada; }
      set { flagTaraFijada = value; }
    }
    /// <summary>
    /// Weight unit
    /// </summary>
    public string UnidadPeso 
    {
      get { return unidadPesaje; }
      set { unidadPesaje = value; }
    }
    /// <summary>
    /// Weight error flag
    /// </summary>
    public bool FlagErrorPeso 
    {
      get { return flagErrorPeso; }
      set { flagErrorPeso=value; }
    }
    /// <summary>
    /// Weight error flag - previous value
    /// </summary>
    public bool FlagErrorPesoAnterior 
    {
      get { return flagErrorPesoAnterior; }
      set { flagErrorPesoAnterior = value; }
    }

    /// <summary>
    /// It is used for indicate whether the display control should create an additional window that is 
    /// shown to the customer or whether it should use the current dual-monitor display
    /// </summary>
    public bool BalanzaTftDoble {
      get {
        // With a single screen and monitorDelantero false this is false, so Open creates no
        // publicity file watcher and ReiniciarPublicidad does nothing.
        bool result = Screen.AllScreens.Length > 1 || (configScreenPublicity != null && configScreenPublicity.monitorDelantero);
        return result;
      }
    }

    /// <summary>
    /// Quitar la publicidad del ecran frontal. Sirve para mostrar un peso externo en la pantalla frontal independientemente 
    /// de si este peso es estable o no
    /// </summary>
    public static bool QuitarPublicidad {
      // Static flag. ReadWeight sets it, and InfoThread clears it after using it once to show the
      // back window and restart the hide countdown.
      get { return quitarPublicidad; }
      set { quitarPublicidad =  value; }
    }

		/// <summary>
		/// Solution name
		/// </summary>
		public static string SolutionName 
		{
			get {return solutionName;} 
		}

    /// <summary>
    /// Returns the result of the last CheckHealth call.
    /// </summary>
    public override string CheckHealthText
    {
        // Returns the empty text after Open, or Ok after a CheckHealth call.
        get
        {
            // call the base version that verifies the object state
            base.VerifyState(false, false);
            // return only the currect or last known overall result
            return checkhealthtext;
        }
    }

    /// <summary>
    /// Total price of the last sale, rounded with the configured decimals.
    /// </summary>
    public override decimal SalesPrice
    {
        // Divides the frozen sale total by FACTOR_CONVERSION_PESOS and rounds it to the configured
        // price decimals using the TotalRound mode. The text is then parsed back with a
        // NumberFormatInfo that uses the same separators, so the round trip does not depend on the
        // current culture.
        get
        {
            System.Globalization.NumberFormatInfo numberFormat = new System.Globalization.NumberFormatInfo();
            numberFormat.NumberDecimalSeparator = ScaleConst.MONEDA_SEPARADOR_DECIMALES_PRECIO;
            numberFormat.NumberGroupSeparator = ScaleConst.MONEDA_SEPARADOR_MILES_PRECIO;
            numberFormat.NumberDecimalDigits = ScaleConst.MONEDA_NUMERO_DECIMALES_PRECIO;
            decimal dPrecioVentaGramos = decimal.Parse(Utilidades.FormatoNumeroRedondeo((decimal)this.PrecioVentasCongelado / ScaleConst.FACTOR_CONVERSION_PESOS, ScaleConst.MONEDA_NUMERO_DECIMALES_PRECIO, ScaleConst.MONEDA_SEPARADOR_DECIMALES_PRECIO, ScaleConst.MONEDA_SEPARADOR_MILES_PRECIO, confAdj.TotalRound), numberFormat);
            EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleSalesPrice") + " " + dPrecioVentaGramos.ToString());
            return dPrecioVentaGramos;
            
        }
    }

    /// <summary>
    /// Current weight, or the number of units in unit mode
    /// </summary>
    public override decimal ScaleLiveWeight {
        get {
          // A blocking message refuses the read only while selling without a price is off, that
          // is, when venderSinPrecio is 0.
          if (this.mensajeBloqueanteActivo && ControladoraElementos.venderSinPrecio == 0) {
            throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionBlockingWindow"), ErrorCode.Illegal);           
          }
          // Refused while ReadWeight is running.
          if (flagReadWeight) 
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionOperacionNoValida"), ErrorCode.Illegal);
          
            decimal ret;

            // In unit mode the unit count is scaled by 1000, so 3 units read as 3000, the same
            // scaling ReadWeight uses for unit results.
            if (modoVentaUnitario) { 
                ret=numUnidadesUnitario*1000;
            }
            else
                ret = Peso;
            
            return ret;
        }
    }
    
    /// <summary>
    /// Tare of the last sale; setting it sends a preset tare to the scale
    /// </summary>
    public override decimal TareWeight 
    {
        // Reads back the tare frozen by the last ReadWeight. Setting a value does not change what
        // is read back; it only sends a preset tare to the board.
        get { return TaraCongelada; }
        set
        {
            try
            {
                // Change the items information 
                cInfoSale.Product articulo = new cInfoSale.Product();

                // The current price is sent along with the tare, both divided by 1000: precio 2500
                // and a value of 150 become Price 2.5 and PresetTare 0.15. Quantity 0 and type W
                // describe a weighed item.
                articulo.Price = precio / 1000.0; 
                articulo.PresetTare = ((double)value/(double)1000.0); 

                articulo.Quantity = 0;
                articulo.Type = "W";
                if (ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS)
                    articulo.HundredGrInd = 1;
                else
                    articulo.HundredGrInd = 0;

                articulo.DisplayMode = "GU";
                int ret;
                // Any nonzero return from UpdateData becomes an extended error carrying the code
                // and the library's message for it.
                if ((ret = ControladoraElementos.ts_cli.OWeight.UpdateData("GU", articulo)) != 0 )
                    throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Tare-PLU: " + ret + " - " + ExceptionsScale.getErrorMessage(ret), ErrorCode.Extended);
            }
            catch (PosControlException) { throw; }
        }
    }
    
    /// <summary>
    /// Unit price of the current item
    /// </summary>
    public override decimal UnitPrice 
    {
        // Returns precio, which InfoThread overwrites with the board's price on every reading, so
        // it can differ from the last value set.
        get { return precio; }
        set 
        {
          // Silently ignored while a blocking message is shown.
          if (mensajeBloqueanteActivo) return;
          cInfoSale.Product articulo = new cInfoSale.Product();

          // The current tare and, in unit mode, the current unit count are resent with the new
          // price, so a price change does not reset them; a value of 1999 becomes Price 1.999.
          articulo.Price = ((double)value/(double)1000.0); 
          articulo.PresetTare = tara/(double)1000.0;
          if (!modoVentaUnitario) {
            articulo.Type = "W";
          }
          else {
            articulo.Type = "U";
            articulo.Quantity = numUnidadesUnitario;
          }
          // Price per 100 g only applies to weighed items.
          if (!modoVentaUnitario && ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS)
            articulo.HundredGrInd = 1;
          else
            articulo.HundredGrInd = 0;

          articulo.DisplayMode = "GU";
          int ret;
          if ((ret = ControladoraElementos.ts_cli.OWeight.UpdateData("GU", articulo)) != 0)
            throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Tare-PLU: " + ret + " - " + ExceptionsScale.getErrorMessage(ret), ErrorCode.Extended);
          // The remembered price lets InfoThread set limpiarNombre when the board later reports no
          // display parameters. boolArticuloPresente lets ReadWeight proceed when selling without
          // a price is off.
          ultimoPrecioEstablecido = (long)value;
          boolArticuloPresente = true;
        }
    }
    
    /// <summary>
    /// Price calculation is available while the weight is stable
    /// </summary>
    public override bool CapPriceCalculating 
    {
        // Follows the stability flag of the last reading.
        get { return FlagEstable; }
    }
    
    #endregion

    #region Common methods
    
    public override bool DeviceEnabled 
    { 
      get { return base.DeviceEnabled; }
      set { base.DeviceEnabled = value; }
    }


    /// <summary>
    /// Opens the scale, loads its configuration and starts the weighing threads
    /// </summary>
    public override void Open()
    {
      bool creacionCorrecta = false;
      // Order matters: the settings are read before ts_cli.Open, Inicializar needs the infoScale
      // that this Open fills, and the threads only start after Open succeeds.
      try {
      // Clears the shared salirDemonio flag that Close sets.
      ControladoraElementos.salirDemonio=false;

      // Calling base Open
      base.DevicePath = "DALBEBEX Scale";
      base.Open();

            #region "open Dal code"
            #region "Config. variables"
            // Root configuration folder. It is passed to ts_client, scaleConfig.xml is read from
            // its CurrentConfig subfolder, and Inicializar requires atf.dat inside it.
            pathTestAjuste = "C:\\DalbebexTestAjuste";

            #region "Eliminar el error de la inicializacion"
            // Removes any zero-error marker left from an earlier run; the marker is created again
            // further down if the first reading reports error 125.
            try { File.Delete(System.Windows.Forms.Application.StartupPath + "\\zeroerror.err"); } catch { }
            #endregion

            ControladoraElementos.InicializarControladoraElementos();

            // The client is stored on ControladoraElementos and shared by every open element;
            // Close only closes it once the open count drops to zero.
            ControladoraElementos.ts_cli = new ts_client.ts_client(ts_client.ScaleEnums.WORKING_MODE.NORMAL,pathTestAjuste);

            #region XmlDocument
            string newPath = pathTestAjuste + "\\CurrentConfig\\scaleConfig.xml";

            alXmlScale = Utilidades.CargarPropiedadesXML(newPath, "Scale");

            #endregion

            CargarPropiedades(newPath);
            #endregion

            #region "Creacion LOGS"
            // Logging is optional; with logGeneration 0 SW stays null and EscribeLog writes
            // nothing.
            if (ControladoraElementos.logGeneration == 1)  // Solo si hace falta
            {
                try
                {
                  // If the log folder cannot be created or written, the catch creates the log file
                  // in the current directory instead.
                  DirectoryInfo logDirInfo = new System.IO.DirectoryInfo("log");
                  logDirInfo.Create();
                  SW = System.IO.File.CreateText("log\\" + ControladoraElementos.sFriendlyName + " logScale.txt");
                  SW.AutoFlush = true;
                }
                catch
                {
                  SW = System.IO.File.CreateText(ControladoraElementos.sFriendlyName + " logScale.txt");  
                  SW.AutoFlush = true;
                }
            }
            #endregion

            #region Escribe peso en fichero temporal
            // Creates or truncates the weight file so it starts empty; a failure aborts Open with
            // an extended error, and the tare file is handled the same way.
            if (!string.IsNullOrEmpty(weightFile)) {
                try
                {
                    SWweightFile = System.IO.File.CreateText(weightFile);
                    SWweightFile.Close();
                }
                catch (Exception ex)
                {
                  throw new PosControlException("WeightFile: " + ex.Message, ErrorCode.Extended);                  
                }
            }
            #endregion

            #region Escribe tara en fichero temporal
            if (!string.IsNullOrEmpty(tareFile))
            {
                try
                {
                    SWtareFile = System.IO.File.CreateText(tareFile);
                    SWtareFile.Close();
                }
                catch (Exception ex)
                {
                  throw new PosControlException("TareFile: " + ex.Message, ErrorCode.Extended);                  
                }
            }
            #endregion

            #region Escribe en BS mysql
            // The database setup only runs when a connection string is configured.
            if (!string.IsNullOrEmpty(cadenaConexion))
            {
              try
              {
                // The database name is removed from the connection string so that the first
                // connection goes to the server alone. CREATE DATABASE then makes sure the
                // database exists before ChangeDatabase selects it.
                MySqlConnectionStringBuilder cc = new MySqlConnectionStringBuilder(cadenaConexion);
                string baseDatos = cc.Database;
                if (string.IsNullOrEmpty(baseDatos))
                  baseDatos = NOMBRE_BASE_DATOS;
                else
                  cc.Remove("database");

                // Asignamos la cadena de conexión a la base de datos.
                AccesoDatosGenerico.CadenaConexion = cc;

                // Se conecta sin indicar base datos
                IDbConnection DBConn = AccesoDatosGenerico.CreateConnection(null);
                if (DBConn != null)
                {
                  string Query;
                  // Creamos la BS.
                  Query = "CREATE DATABASE IF NOT EXISTS `" + baseDatos.Replace("`", "``") + "`;";
                  AccesoDatosGenerico.EjecutaNonQuery(DBConn, Query);

                  DBConn.ChangeDatabase(baseDatos);
                  // Creamos la estructura
                  Query = "CREATE TABLE IF NOT EXISTS " + NOMBRE_TABLA + " (" +
                    ID_PLATAFORMA + " varchar(50) NOT NULL, " +
                    PESO + " double(15,3) default NULL, " +
                "PRIMARY KEY (" + ID_PLATAFORMA + ")" +
              ");";
                  AccesoDatosGenerico.EjecutaNonQuery(DBConn, Query);

                  // The open connection is kept on AccesoDatosGenerico, and the later weight
                  // writes use it.
                  AccesoDatosGenerico.Connection = DBConn;
                }
              }
              catch (Exception ex)
              {
                // Any database error aborts Open with an extended error.
                throw new PosControlException(ex.Message, ErrorCode.Extended);
              }
            }
            #endregion

            #region "open"
            int ret;
            // ts_cli.Open fills infoScale, which Inicializar and InfoThread read for the unit
            // symbol, the decimals and Div1.
            if ((ret = ControladoraElementos.ts_cli.Open(out ControladoraElementos.infoScale)) != 0) 
            {
                string textoError = string.Empty;
                // Return codes 1, 10 and 20 get their own translated texts. Any other code gets
                // the generic text followed by the code, plus the library's message when it has
                // one.
                if (ret == 1) 
                {
                    textoError = CommonData.AccesoMensajes.ObtenerTraduccion("ErrorCOM");
                }
                else if (ret == 10) 
                {
                  textoError = CommonData.AccesoMensajes.ObtenerTraduccion("WeightBoardError");
                }
                else if (ret == 20)
                {
                  textoError = CommonData.AccesoMensajes.ObtenerTraduccion("PipeError");
                }
                else 
                {
                  string stextoErrorScale = string.Empty;
                  textoError = CommonData.AccesoMensajes.ObtenerTraduccion("ErrorOpeningDevice") + ": " + ret.ToString();
                  stextoErrorScale = ts_client.ExceptionsScale.getErrorMessage(ret);
                  if (stextoErrorScale != string.Empty)
                    textoError = textoError + "-" + stextoErrorScale;
                }
                // When the board cannot be opened, every running ts_server process is killed and
                // Close is called before the Disabled error is thrown.
                Process[] A = Process.GetProcessesByName("ts_server");
                foreach (Process C in A)
                  C.Kill();
                Close();

                throw new PosControlException(textoError, ErrorCode.Disabled);
            } 
            else 
            {
                // Creacion y lanzamiento del thread.
                Inicializar();
                CargarArchivoConfiguracionPublicidad();
                // A hideTime of 0 turns off the back-window auto-hide in InfoThread; any other
                // value below TIEMPO_MINIMO_OCULTAR_VENTANA is raised to that minimum.
                if (configScreenPublicity.hideTime != 0 && configScreenPublicity.hideTime < ScaleConst.TIEMPO_MINIMO_OCULTAR_VENTANA)
                  configScreenPublicity.hideTime = ScaleConst.TIEMPO_MINIMO_OCULTAR_VENTANA;

                // Polling thread; it sets errorPesoInicial, which the wait loop further down
                // depends on.
                hHiloPesaje = new System.Threading.Thread(new ThreadStart(InfoThread));
                hHiloPesaje.Start();

                // ProducePitido only sleeps in a loop until salirHilo is set.
                hHiloPitido = new System.Threading.Thread(new ThreadStart(ProducePitido));
                hHiloPitido.Start();
                
                // Incrementar el numero de elementos abiertos
                ControladoraElementos.numeroElementosAbiertos++;
                // Iniciar el temporizador
                timerRefrescaDisplays.Interval = 30;
                // The display timer drives ProcesamientoVentana and the item-placed event every 30
                // ms.
                timerRefrescaDisplays.Start();
                // The back-window timer is prepared with its handler and a 200 ms interval but
                // left disabled.
                tmrTraerFrenteVentanaTrasera.Elapsed += new System.Timers.ElapsedEventHandler(tmrTraerFrenteVentanaTrasera_Elapsed);
                tmrTraerFrenteVentanaTrasera.Interval = 200;
                tmrTraerFrenteVentanaTrasera.Enabled = false;
            }

            #endregion
            #region ValorCheckHealthText
            // Reset so that CheckHealthText reads empty until CheckHealth runs.
            checkhealthtext = "";
            #endregion

            #region esperar a que nos den un peso correcto
            // Fills the UnifiedPOS statistics that the service object reports.
            SetStatisticValue("ManufacturerName", "DALBEBEX, S.A.");
            SetStatisticValue("ManufactureDate", "2018-02-26");
            SetStatisticValue("ModelName", "LineDisplay Simulator");            
            SetStatisticValue("MechanicalRevision", "1.0");
            SetStatisticValue("Interface", "Other");
            // Blocks Open until InfoThread delivers its first result: 0 after a normal reading, or
            // 125 on a zero error. Messages are pumped meanwhile, and if the threads are told to
            // stop (for example on power off) Open returns normally, skipping the remaining setup.
            while (this.errorPesoInicial == Int32.MinValue) {
              Thread.Sleep(10);
              Application.DoEvents();
              if (this.salirHilo) return;
            }
            // On a zero error the scale beeps and a zeroerror.err marker is written next to the
            // executable. Open then waits until a normal reading sets errorPesoInicial back to 0
            // and deletes the marker.
            if (this.errorPesoInicial == 125) {
                Utilidades.PitidoError();
                try { System.IO.File.CreateText(System.Windows.Forms.Application.StartupPath + "\\zeroerror.err").Close(); }
                catch { }
              while (errorPesoInicial != 0) {
                Thread.Sleep(10);
                Application.DoEvents();
                if (this.salirHilo) return;
              }
              try { System.IO.File.Delete(System.Windows.Forms.Application.StartupPath + "\\zeroerror.err"); }
              catch { }
            }

            #endregion

			// Tells the shared controller that weighing is available; Close only clears the tare
			// and the item on the board while this is set.
			ControladoraElementos.PesajePresente = true;

            #region Peticion publicidad
            // One-shot timer: its first tick, after 60 s, disables it.
            tmrPubli = new System.Windows.Forms.Timer();
            tmrPubli.Interval = 60000;
            tmrPubli.Enabled = true;
            tmrPubli.Start();
            tmrPubli.Tick += new System.EventHandler(tmrPubli_Tick);

            // The publicity file watcher is only created when there is a second screen or the
            // configuration asks for a front monitor.
            if (BalanzaTftDoble)
              CargarSupervisorArchivoPublicidad();
            #endregion
            #endregion

        } catch (Exception ex) {
            // Logs the failure with its stack trace. While creacionCorrecta is false it also kills
            // every ts_server process before rethrowing.
            this.EscribeLog("Open Exception: " + ex.Message + "\r\n" + ex.StackTrace);

            if (!creacionCorrecta) {
                Process[] A = Process.GetProcessesByName("ts_server");
                foreach (Process C in A)
                    C.Kill();
            }
            throw ex;
        }
    }
    private void tmrPubli_Tick(Object sender, EventArgs e) {
        tmrPubli.Enabled = false;
    }

    /// <summary>
    /// Stops the threads and closes the connection with the scale
    /// </summary>
    public override void Close()
    {
        #region Close
        // Logs the close before any shutdown step runs.
        EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleCloseElemnto"));
        try {
			      #region Close Dalbebex Code
            // Close order: stop the publicity window and the display timer, signal both threads,
            // wait for them, then release the shared client under syncDemonio.
            if (publicityManager != null)
                publicityManager.Close();
            if (timerRefrescaDisplays != null)
                timerRefrescaDisplays.Stop();
            System.Windows.Forms.Application.DoEvents();
            this.salirHilo = true;

            // Waits while either thread reports Running, pumping messages and sleeping 10 ms
            // between checks.
            while ((this.hHiloPitido != null && this.hHiloPitido.ThreadState == System.Threading.ThreadState.Running) || (this.hHiloPesaje != null && this.hHiloPesaje.ThreadState == System.Threading.ThreadState.Running)) 
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }

            // Tells the shared daemon to stop and gives it 200 ms before the open count changes.
            ControladoraElementos.salirDemonio = true;
            Thread.Sleep(200);

            // The lock keeps the count change and the client shutdown together across elements.
            // The tare and the item on the board are cleared on every Close when weighing was
            // present.
            lock (ControladoraElementos.syncDemonio) {
                EscribeLog("NumeroElementosAbiertos = " + ControladoraElementos.numeroElementosAbiertos.ToString());
                ControladoraElementos.numeroElementosAbiertos--;
                if (ControladoraElementos.ts_cli != null && ControladoraElementos.ts_cli.OWeight != null && ControladoraElementos.PesajePresente) { 
                  ControladoraElementos.ts_cli.OWeight.RemoveTare();
                  ControladoraElementos.ts_cli.OWeight.ResetProduct();
                }
                // Only the last element to close clears the grave-error flag and shuts down the
                // client; ts_cli is then set to null.
                if (ControladoraElementos.numeroElementosAbiertos <= 0) {
                    ControladoraElementos.errorGrave = false;
                    if (ControladoraElementos.ts_cli != null)
                        ControladoraElementos.ts_cli.Close(false);
                    ControladoraElementos.ts_cli = null;
                }
            }
			      #endregion
		}
        catch (Exception e)
        {
          throw e;
        }

        finally
        {
            // Runs even when shutdown fails: it closes the log writer, sets SW to null and
            // disposes the base object.
            salirHilo = true;
            Thread.Sleep(10);
          if (SW != null) {
            SW.Close();
          }
          SW = null;
          base.Dispose();
        }
        #endregion
    }


    #region "CheckHealth"
    /// <summary>
    /// Returns 'Ok' to indicate that the device is healthy.
    /// </summary>
    public override string CheckHealth(HealthCheckLevel level)
    {
        // Unlike the other members, both VerifyState arguments are true here. The returned text is
        // always Ok, and the level argument is not used.
        base.VerifyState(true, true);
        checkhealthtext="Ok";
        return checkhealthtext;
    }
    #endregion
		
    #region "DirectIO"
    /// <summary>
    /// Device specific commands
    /// </summary>
    public override DirectIOData DirectIO(int command, int data, object obj) 
    {
        // Commands are dispatched by number. returnData starts at 0 and most commands set a reply
        // code, while some return their value through obj instead. Unlisted commands return 0 with
        // obj unchanged.
        base.VerifyState(false, false);
        int returnData = 0;

        // A powered-off board answers 999 to every command without running any other check.
        if (this.BoolApagada) {
            returnData = 999;
            return new DirectIOData(returnData, obj);
        }

        // No command is accepted while ReadWeight is running.
        if (flagReadWeight) 
            throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionOperacionNoValida"),ErrorCode.Illegal);


        switch (command) {       
            // Fixed item
            case 130: 
                // Ignored while a blocking message is shown. Data 0 fixes the current item, data 1
                // releases it, and any other value replies 132.
                if (mensajeBloqueanteActivo) break;
                switch (data) { 
                    case 0: 
                      // The item is built from the current price, tare and mode so that the fixed
                      // item matches what is on the scale. A nonzero result from SetFixedProduct
                      // replies 132, and success replies 131.
                      cInfoSale.Product articulo = new cInfoSale.Product();

                      articulo.Price = precio / 1000.0; 
                      articulo.PresetTare = (tara / 1000.0); 
                      if (!modoVentaUnitario) {
                          articulo.Quantity = 0;
                          articulo.Type = "W";
                      }
                      else {
                          articulo.Quantity = numUnidadesUnitario;
                          articulo.Type = "U";
                      }
                      if (ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS)
                          articulo.HundredGrInd = 1;
                      else
                          articulo.HundredGrInd = 0;


                    articulo.DisplayMode = "GU";
                    
                    if (ControladoraElementos.ts_cli.OWeight.SetFixedProduct(articulo) != 0) {
                        returnData = 132;                        
                        break;
                    }
                    returnData = 131;
                    
                    this.BoolArticuloFijado = true; 
                    break;
                // Releasing also clears boolArticuloPresente, so a later ReadWeight needs a new
                // item unless venderSinPrecio is set.
                case 1: 
                 if (ControladoraElementos.ts_cli.OWeight.ResetProduct()!= 0)
                    {
                        returnData = 132;
                        break;
                    }
                    returnData = 131;
                
                    this.BoolArticuloFijado = false;
                    boolArticuloPresente = false;
                    break;
                default:
                    returnData = 132;
                break;
            }
            break;

            // Fixed tare
            case 140: 
                // Tare commands do nothing when tare is disabled. In unit mode, or while a
                // blocking message is shown, they beep and do nothing else.
                if (!ScaleSimulator.TareEnabled) break;
                if (mensajeBloqueanteActivo || modoVentaUnitario) {
                    Utilidades.PitidoError();
                    break;
                }
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleDirectIOCmdFijarTara"));
                // The board is only asked to fix the tare when a tare is present; reply 141 is
                // returned either way.
                if (tara > 0) {
                    int ret;
                    if ((ret = ControladoraElementos.ts_cli.OWeight.SetFixedTare()) != 0)
                        throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Tare Fix: " + ret + " - " + ExceptionsScale.getErrorMessage(ret), ErrorCode.Extended);
                }
                returnData = 141;
                break;

        // Read fixed tare
        case 145:
                // Returns FlagTaraFijada in obj as a boxed bool, with reply 141.
                obj = new System.Object();
                obj = this.FlagTaraFijada;
                returnData = 141;
                break;
        
            // stablish the tare - TARA
        case 175:
                
                if (!ScaleSimulator.TareEnabled) break;
                if (mensajeBloqueanteActivo || modoVentaUnitario) {
                    Utilidades.PitidoError();
                    break;
                }
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleCmdIOenvioTipoTaraNV"));
                // Data 0 removes the tare. Any other value is a manual tare in thousandths, so 250
                // is sent as 0.25.
                if (data == 0) 
                { //Clear Tare - Limpiar tara
                    int ret;
                    if ((ret = ControladoraElementos.ts_cli.OWeight.RemoveTare()) != 0)
                        throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Remove Tare: " + ret + " - " + ExceptionsScale.getErrorMessage(ret), ErrorCode.Extended);
                }
                else { //Stablish Tare - Establecer tara
                    double tareValue = data / 1000.0;
                    int ret;
                    if ((ret = ControladoraElementos.ts_cli.OWeight.SetManualTare(tareValue)) != 0) {
                        Utilidades.PitidoError();
                        throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Tare-Normal: " + ret + " - " + ExceptionsScale.getErrorMessage(ret), ErrorCode.Extended);
                    }
                }
                returnData = 176;
                break;
                
            // weight like tare - TARA con el peso actual
        case 180:
                if (!ScaleSimulator.TareEnabled) break;
                if (mensajeBloqueanteActivo || modoVentaUnitario) {
                    Utilidades.PitidoError();
                    break;
                }
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleCmdIOenvioTipoTaraNP")); 
                // Uses the weight currently on the scale as the tare; a failure beeps and throws.
                int retWeight;
                if ((retWeight = ControladoraElementos.ts_cli.OWeight.SetWeightAsTare()) != 0) 
                {
                    Utilidades.PitidoError();
                    throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Tare-Normal Weight: " + retWeight + " - " + ExceptionsScale.getErrorMessage(retWeight), ErrorCode.Extended);
                }
                returnData = 181;
                break;

        // Preset tare
        case 190: 
                if (!ScaleSimulator.TareEnabled) break;
                if (mensajeBloqueanteActivo || modoVentaUnitario) {
                    Utilidades.PitidoError();
                    break;
                }
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleCmdIOenvioTipoTaraTPA"));
                // Sends a preset tare when data is nonzero, or when data is 0 while a tare is
                // active, in which case the preset tare sent is 0. With data 0 and no tare nothing
                // is sent. Reply 191 comes back either way.
                if ((data != 0) || (this.FlagTara)) {
                  cInfoSale.Product articulo = new cInfoSale.Product();

                    articulo.Price = precio / 1000.0; 
                    articulo.PresetTare = (data / 1000.0); 
                    articulo.Quantity = 0;
                    articulo.Type = "W";
                    if (ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS)
                        articulo.HundredGrInd = 1;
                    else
                        articulo.HundredGrInd = 0;

                    articulo.DisplayMode = "GU";
                    int ret;
                    if ((ret = ControladoraElementos.ts_cli.OWeight.UpdateData("GU", articulo)) != 0 )
                    {
                        Utilidades.PitidoError();
                        throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Tare-PLU: " + ret + " - " + ExceptionsScale.getErrorMessage(ret), ErrorCode.Extended);
                    }
                }
                returnData = 191;
                break;

        // DEC TARE
        case 220:
                // These decimal counts are set by Inicializar from the board's MaxWeight and its
                // price decimal setting.
                returnData = ScaleConst.PESO_NUMERO_DECIMALES_TARA;
                break;

        // DEC WEIGHT
        case 221:
                returnData = ScaleConst.PESO_NUMERO_DECIMALES_PESO;
                break;

        // DEC UNITY PRICE
        case 222:
                returnData = ScaleConst.MONEDA_NUMERO_DECIMALES_PRECIOUNITARIO;
                break;

        // DEC PRICE
        case 223:
                returnData = ScaleConst.MONEDA_NUMERO_DECIMALES_PRECIO;
                break;

        // WINDOW MESSAGE
        case 224:
          // Shows a blocking message. BloquearPantallas refuses during ReadWeight and may wait out
          // the delay after the last sale; RefrescarDisplays is switched off around the text
          // change and then back on.
          if (BloquearPantallas() == false) throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionOperacionNoValida"), ErrorCode.Illegal);
            this.RefrescarDisplays = false;
            mensajeBloqueanteMensaje = (string)obj;
            this.RefrescarDisplays = true;
            this.RefrescarVentanasPC();
            break;

        // WINDOW LOCK / UNLOCK
        case 225:
            // Data 1 locks, taking an optional new message from obj; data 0 unlocks. Any data
            // value ends with a window refresh.
            if (data == 1) 
            {
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleMnsjBloqueanteBloqueo"));
              // WINDOW LOCK
				if (BloquearPantallas() == false) throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionOperacionNoValida"),ErrorCode.Illegal);
              if (((string)obj != null) && ((string)obj != string.Empty)) {
                this.RefrescarDisplays = false;
                mensajeBloqueanteMensaje = (string)obj;
                this.RefrescarDisplays = true;
              }
            }
            else if (data == 0) 
            {
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleMnsjBloqueanteDesbloqueo"));
              // WINDOW UNLOCK
                if (this.mensajeBloqueanteActivo) 
                {
                    this.mensajeBloqueanteActivo = false;
                }
            }
            this.RefrescarVentanasPC();
            break;

        //FONT SIZE
        case 226:
            // Only data 7 changes the font size, which is taken from obj as an int.
            if (data == 7)
                this.mensajeBloqueanteTamanoLetraVentana = (int)obj;
            break;

        // WINDOW VISIBLE
        case 227:
            // An obj equal to FRONT passes false to BloquearPantallas. Data 0 or 1 hides or shows
            // the blocking window; other values leave it as it is.
            bool backWindowBlock = ("FRONT".Equals(obj) == false);
            if (BloquearPantallas(backWindowBlock) == false)
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionOperacionNoValida"), ErrorCode.Illegal);             

            if (data == 0)
                this.mensajeBloqueanteVentanaVisible = false;
            else if (data == 1)
                this.mensajeBloqueanteVentanaVisible = true;
            break;

        // PC WINDOW MESSAGE
        case 228:
            // Stores the PC message after calling BloquearPantallas, whose return value is not
            // used here.
            BloquearPantallas();
            this.mensajeBloqueanteMensajePC = (string)obj;
            RefrescarVentanasPC();
            break;

        // These command numbers are accepted with no effect.
        case 229:
        case 231:
        case 232:
        case 233:
        case 234:
        case 236:
        case 237:
        case 238:
        case 239:
            break;

        // SET MEMORY MODE
        case 230:
            // Both branches require obj to match a fixed code, otherwise an invalid-password error
            // is thrown. Data 1 switches ReadWeight to label printing, and any other value
            // switches it back to receipt printing.
            if (data == 1) 
            {
                
                if (string.Compare(obj.ToString(), "0790", StringComparison.Ordinal) != 0)
                    throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionInvalidPassword"), ErrorCode.Extended);
                
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleCmdIOMemorizadoInferiorPesoMin"));
                this.modoTicketVenta = false;
            }
            else 
            {
                if (obj.ToString().CompareTo("0790") != 0)
                    throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionInvalidPassword"), ErrorCode.Extended);
              
                this.modoTicketVenta = true;
            }
            break;

        // WEIGHT - UNIT MODE
        case 235:
            // When the board must change mode, the new item is sent and modoVentaUnitario is left
            // alone, because InfoThread sets it from the item type on its next reading. When the
            // flag does not call for a change, the fields are set directly.
            if (mensajeBloqueanteActivo) break;
            this.isRefund = false;
            if (data == 1) 
            { //weight mode
                // Switching to weight mode keeps the unit count as the quantity and clears the
                // preset tare.
                if (modoVentaUnitario) 
                {
                    cInfoSale.Product articulo = new cInfoSale.Product();

                    articulo.Price = precio / 1000.0; 
                    articulo.PresetTare = 0; 
                    articulo.Quantity = numUnidadesUnitario;
                    articulo.Type = "W";
                    if (ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS)
                        articulo.HundredGrInd = 1;
                    else
                        articulo.HundredGrInd = 0;

                    articulo.DisplayMode = "GU";
                    int ret;
                    if ((ret = ControladoraElementos.ts_cli.OWeight.UpdateData("GU", articulo)) != 0 )
                        throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Change Mode: " + ret + " - " + ExceptionsScale.getErrorMessage(ret), ErrorCode.Extended);
                    
                    returnData = 0;
                    this.UnidadPeso = ControladoraElementos.infoScale.UnitSymbol;
                }
                else 
                {
                    this.modoVentaUnitario = false;
                    this.UnidadPeso = ControladoraElementos.infoScale.UnitSymbol;
                }
            }
            else if (data == 0) 
            {//Unit mode
                // Switching to unit mode sends one unit with no tare and no per-100 g price. When
                // the flag already shows unit mode, the count is reset to 1.
                if (!modoVentaUnitario) 
                {
                    cInfoSale.Product articulo = new cInfoSale.Product();

                    articulo.Price = precio / 1000.0; 
                    articulo.PresetTare = 0; 
                    articulo.Quantity = 1;
                    articulo.Type = "U";
                    articulo.HundredGrInd = 0;
                    articulo.DisplayMode = "GU";
                    int ret;
                    if ((ret = ControladoraElementos.ts_cli.OWeight.UpdateData("GU", articulo)) != 0)
                        throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Change Mode: " + ret + " - " + ExceptionsScale.getErrorMessage(ret), ErrorCode.Extended);
                    
                    returnData = 0;
                    this.UnidadPeso = CommonData.ScaleConst.UNIDAD_UNITARIO_UN;
                }
                else {
                    this.modoVentaUnitario = true;
                    this.numUnidadesUnitario = 1;
                    this.UnidadPeso = CommonData.ScaleConst.UNIDAD_UNITARIO_UN;
                }
            }
            break;

        // NUMBER OF UNITS PER ITEM
        case 240:
            // Ignored while blocked or outside unit mode. A negative count marks a refund: data -3
            // sends Quantity 3 and sets isRefund, so a following ReadWeight whose sale type is not
            // 0 returns -3000.
            if (mensajeBloqueanteActivo || !modoVentaUnitario) 
            {
                break;
            }
            
            cInfoSale.Product articulo1 = new cInfoSale.Product();

            articulo1.Price = precio / 1000.0;
            articulo1.PresetTare = 0;
            if (data < 0)
            {
                this.isRefund = true;
            }
            else
            {
                this.isRefund = false;
            }

            articulo1.Quantity = Math.Abs(data);
            articulo1.Type = "U";
            if (ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS)
                articulo1.HundredGrInd = 1;
            else
                articulo1.HundredGrInd = 0;

            articulo1.DisplayMode = "GU";
            int ret1;
            if ((ret1 = ControladoraElementos.ts_cli.OWeight.UpdateData("GU", articulo1)) != 0) 
            {
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Change Mode: " + ret1 + " - " + ExceptionsScale.getErrorMessage(ret1), ErrorCode.Extended);                
            }
            // The count is stored only after the board accepts it.
            this.numUnidadesUnitario = Math.Abs(data);
            break;       

        case 245:
            // Always replies 246.
            returnData = 246;
            break;

        // Preset tare indicator of the last sale
        case 255:
            // Returns 1 when the last regular sale used a preset tare, otherwise 0.
            returnData = PTCongelada;
            break;

        // Allow the memorize permission event
        case 260:
            // Data 1 allows and data 0 forbids the memorize-permission event; any other value
            // leaves it as it is.
            if (data == 1)
                boolLanzarEventoPermisoMemorizar = true;
            else if (data == 0)
                boolLanzarEventoPermisoMemorizar = false;
            break;

        // Weight unit
        case 270:
            // Values are returned through obj, and returnData stays 0.
            obj = new System.Object();
            obj = unidadPesaje;
            break;

        // Currency symbol
        case 271:
            obj = new System.Object();
            obj = unidadMonetaria;
            break;

        // Price decimals
        case 272:
            obj = new System.Object();
            obj = ScaleConst.MONEDA_NUMERO_DECIMALES_PRECIO;
            break;

        case 273:
        case 274:
            break;

        // Unit symbol for unit sales
        case 275:
            // Replaces the unit-sale symbol with obj. If that symbol is the unit callers currently
            // see, the shown unit changes too. The symbol is a shared static, so every instance
            // picks it up.
            if (UnidadPeso == CommonData.ScaleConst.UNIDAD_UNITARIO_UN)
                UnidadPeso = obj.ToString();
            CommonData.ScaleConst.UNIDAD_UNITARIO_UN = obj.ToString();
            break;

        case 280:
            break;

        // Beep frequency
        case 285:
            // Sets the shared beep frequency to the value in data.
            if (ControladoraElementos.beepFrequency != data)
                ControladoraElementos.beepFrequency = data;
            break;

        // Price per 100 g
        case 290:
            // Only acts when price per 100 g is allowed. Data 0 and 1 turn it off and on,
            // repeating the current state does nothing, and any other value throws.
            if (!CommonData.ScaleConst.PRECIO_POR_CIEN_GRAMOS) break;
            if (CommonData.ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS && data == 0) {
                CommonData.ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS = false;
                UnidadPeso = unidadPesaje;
            }
            else if (!CommonData.ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS && data == 1) {
                CommonData.ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS = true;
                UnidadPeso = unidadPesaje;
            }
            else if (data != 1 && data != 0) {
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionValuenotValid"), ErrorCode.Failure);
            }
            break;

        // Last stable weight
        case 295:
            // Returns UltimoPesoEstable in obj.
            obj = new System.Object();
            obj = UltimoPesoEstable;
            break;

        // Write weight to file and repeater
        case 310:
            // Data 0 stops both file and repeater output. Any other value turns both on, writes
            // the last stable weight to the files at once, and sends the current weight to the
            // repeater twice.
            if (data == 0) {
                this.escribirPesoYTaraEnFichero = false;
                this.escribirPesoEnRepetidor = false;
            }
            else {
                this.escribirPesoYTaraEnFichero = true;
                this.escribirPesoEnRepetidor = true;
                this.escribePesoyTaraEnFichero(UltimoPesoEstable);
                this.EnviaPesoCOM(this.serialPort1, this.peso, 2);
            }
            break;

        // Write weight to file
        case 315:
            // Same as 310 but only for the file output.
            if (data == 0) {
                this.escribirPesoYTaraEnFichero = false;
            }
            else {
                this.escribirPesoYTaraEnFichero = true;
                this.escribePesoyTaraEnFichero(UltimoPesoEstable);
            }
            break;

        // Write weight to the repeater
        case 320:
            // Same as 310 but only for the repeater.
            if (data == 0)
            {
              this.escribirPesoEnRepetidor = false;
            }
            else
            {
              this.escribirPesoEnRepetidor = true;
              this.EnviaPesoCOM(this.serialPort1, this.peso, 2);
            }
            break;

        case 350:
        case 351:
            break;
        
        // Item with payload
        case 352:
                // Item from a #-separated string, with the type letter in either case: a weighed
                // item needs W#price#tare#per100#name and a unit item needs U#price#units#name.
                // For example, W#1250#20#0#Cheese sets Price 1.25, PresetTare 0.02, HundredGrInd 0
                // and the product name.
                string cadena = System.Convert.ToString(obj);
                bool lBoolModoVentaUnitario = modoVentaUnitario;
                string[] valoresArticulo = cadena.Split('#');
                cInfoSale.Product laperolico = new cInfoSale.Product();

                //Type
                if ((valoresArticulo[0].ToUpper() != "W") && (valoresArticulo[0].ToUpper() != "U"))
                    throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionValuenotValid"), ErrorCode.Failure);
            
                laperolico.Type = valoresArticulo[0].ToUpper();
                // Too few fields for the type rejects the item before anything is sent.
                if ((laperolico.Type == "W") && (valoresArticulo.Length < 5))
                    throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionValuenotValid"), ErrorCode.Failure);
                else if ((laperolico.Type == "U") && (valoresArticulo.Length < 4))
                    throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionValuenotValid"), ErrorCode.Failure);
            
                long precioArticulo=Int64.MinValue;
                laperolico.DisplayMode="GU";

                // A price that is not a whole number rejects the item.
                if (!(Int64.TryParse(valoresArticulo[1], out precioArticulo)))
                    throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionValuenotValid"), ErrorCode.Failure);
                laperolico.Price = (double)precioArticulo / 1000.0;
                
                long taraArticulo = 0;
                if (laperolico.Type == "W") {
                    this.isRefund = false;
                    if (!(Int64.TryParse(valoresArticulo[2], out taraArticulo)))
                        throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionValuenotValid"), ErrorCode.Failure);
                    laperolico.PresetTare = (double)taraArticulo / 1000.0;
                    laperolico.Quantity = 1;
                    // Only the text 1 turns on price per 100 g.
                    if (valoresArticulo[3] == "1")
                        laperolico.HundredGrInd=1;
                    else
                        laperolico.HundredGrInd=0;

                    laperolico.ProductName = valoresArticulo[4];
                    laperolico.DisplayParametersString = "product_name:" + valoresArticulo[4];
                }
                else {
                    // A units field that does not parse gives 0. A negative count marks a refund
                    // and is sent as its absolute value, so U#500#-2#Bread sends Quantity 2 with
                    // isRefund set.
                    int numberUnitsArticulo=0;
                    Int32.TryParse(valoresArticulo[2], out numberUnitsArticulo);
                    if (numberUnitsArticulo < 0)
                    {
                        this.isRefund = true;
                    }
                    else 
                    {
                        this.isRefund = false;
                    }
                    laperolico.Quantity = Math.Abs(numberUnitsArticulo);
                    numUnidadesUnitario = laperolico.Quantity;
                    laperolico.ProductName = valoresArticulo[3];
                    laperolico.DisplayParametersString = "product_name:" + valoresArticulo[3];

                    laperolico.HundredGrInd=0;
                    laperolico.PresetTare=0;
                }
            
                int retla;
                if ((retla = ControladoraElementos.ts_cli.OWeight.UpdateData("GU", laperolico)) != 0) 
                {
                    throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Set item: " + retla + " - " + ExceptionsScale.getErrorMessage(retla), ErrorCode.Extended);
                }

                // Once the board has accepted the item, the unit symbol changes only when coming
                // from weight mode. Price, remembered price and unit count are then taken from the
                // parsed values.
                this.boolArticuloPresente = true;
                if (laperolico.Type == "U" ) {
                    this.modoVentaUnitario = true;
                    if (!lBoolModoVentaUnitario) {
                      this.modoVentaUnitario = true;
                      this.UnidadPeso = CommonData.ScaleConst.UNIDAD_UNITARIO_UN;
                    }
                }
                else {
                    this.modoVentaUnitario = false;
                }

                this.precio = precioArticulo;
                this.ultimoPrecioEstablecido = precioArticulo;
                this.numUnidadesUnitario = laperolico.Quantity;
                break;

        // Reset item
        case 353: 
            // Failure to reset the item on the board throws an extended error.
            int msgReset=ControladoraElementos.ts_cli.OWeight.ResetProduct(); 
            if ( msgReset != 0)
            {
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Reset item: " + msgReset + " - " + ExceptionsScale.getErrorMessage(msgReset), ErrorCode.Extended);
            }
            break;

        // Erase item after sell
        case 354: 
            // Data is passed to the board unchanged; a nonzero result throws.
            int msgEraseAfterSell = ControladoraElementos.ts_cli.OWeight.EraseItemAfterSell(data);
            if ( msgEraseAfterSell != 0) 
            {
              throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionError") + "Erase item after sell: " + msgEraseAfterSell + " - " + ExceptionsScale.getErrorMessage(msgEraseAfterSell), ErrorCode.Extended);
            }

            returnData = 0;
            break;

        // Sale mode
        case 355:
            // Returns in obj the AllowSaleMode that Inicializar read from the calibration string.
            obj= confAdj.AllowSaleMode;
            break;

        // Flags
        case 356:
          // Bit mask: tare 1, preset tare 2, zero 4, minimum weight 8, stable 16, fixed tare 32,
          // fixed item 64, memorized 128. A stable reading with a tare gives 1 + 16 = 17.
          returnData = 0;
          if (flagTara == true) 
            returnData += 1;
          if (flagTaraPreprogramada==true) 
            returnData += 2;                          
          if (flagCero == true)
            returnData += 4;
          if (flagPesoMinimo == true)
            returnData += 8;
          if (flagEstable == true)
            returnData += 16;
          if (flagTaraFijada == true)
            returnData += 32;
          if (boolArticuloFijado == true)
            returnData += 64;
          if (this.flagMemorizado == true)
                returnData += 128;
          
          break;

        // Current range
        case 357:
            returnData= rangoActual;
            break;

        // Cell capacity
        case 358:
            returnData = alcance;
            break;

        // Tare of the last sale
        case 359:
            // Returns 1 when the last regular sale had a tare, otherwise 0.
            if (flagTaraCongelada)
                returnData = 1;
            else
                returnData = 0;
            break;

        // Generic command to the scale
        case 360:
            // Passes data and obj straight to the board and returns its result in obj.
            obj = ControladoraElementos.ts_cli.OWeight.GenericDirectIO(data, obj);
            break;
        }
        
        return new DirectIOData(returnData, obj);		
    }

    #endregion
		
    #region "DisplayText"
    /// <summary>
    /// Does nothing with the text.
    /// </summary>
    public override void DisplayText(string data) 
    {
    }
    #endregion
		
		
    #region "ZeroScale"
    /// <summary>
    /// Sets the scale to zero
    /// </summary>
    public override void  ZeroScale()
    {
            // Refused while ReadWeight is running.
            if (flagReadWeight) 
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionOperacionNoValida"),ErrorCode.Illegal);

            // Ignored while a blocking message is shown. Otherwise base.ZeroScale runs first, and
            // a board error only beeps and is logged; it is not thrown.
            if (!mensajeBloqueanteActivo) 
            {
            base.ZeroScale();
            int msgZero = ControladoraElementos.ts_cli.OWeight.Zero();
            if (msgZero != 0)
            {
                Utilidades.PitidoError();
                EscribeLog("Manual Zero Error: " + msgZero + " - " + ExceptionsScale.getErrorMessage(msgZero));
            }
        }
    }
    #endregion

    #region "ReadWeight"
    /// <summary>
    /// Performs a sale transaction and returns its weight, or the units in unit mode
    /// </summary>
    public override decimal ReadWeight (int timeout)
    {
        #region
        // Runs a whole sale on the board synchronously: it builds the item from the current state,
        // calls Transaction, freezes the sale's weight, tare and total, and returns either the
        // weight or, for a sale type other than 0, the quantity times 1000.
        if (this.mensajeBloqueanteActivo && ControladoraElementos.venderSinPrecio == 0) 
          throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionBlockingWindow"), ErrorCode.Illegal);

        if (flagReadWeight) 
            throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionOperacionNoValida"), ErrorCode.Illegal);
        // Set before the item check and reset on each error path, so other calls are refused only
        // while the sale runs. QuitarPublicidad makes InfoThread show the back window once more.
        flagReadWeight = true;
        ScaleSimulator.QuitarPublicidad = true;

        // With selling without a price off, a sale needs an item set through UnitPrice or DirectIO
        // 352.
        if ((ControladoraElementos.venderSinPrecio == 0) && (!boolArticuloPresente)) 
        {
            flagReadWeight = false;
            throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionNoArticle"), ErrorCode.Illegal);
        }

        // HundredGrInd starts at 0 and only a weighed item with price per 100 g active sets it to
        // 1; unit items send the unit count and no tare.
        cInfoSale.Product articulo = new cInfoSale.Product();
        articulo.Price = precio / 1000.0; 
		articulo.HundredGrInd=0;

        if (!modoVentaUnitario) 
        {
            articulo.PresetTare = tara / 1000.0;
            articulo.Quantity = 0;
            articulo.Type = "W";
            if (ScaleConst.ACTIVADO_PRECIO_POR_CIEN_GRAMOS)
                articulo.HundredGrInd = 1;
        }
        else 
        {
            articulo.Quantity = numUnidadesUnitario;
            articulo.Type = "U";
        }
        articulo.DisplayMode = "GU";

      // Receipt printing, unless DirectIO 230 switched to label printing.
      PRINT_TYPE typePrint = PRINT_TYPE.RECEIPT;
      if (!modoTicketVenta) typePrint = PRINT_TYPE.LABEL;
      cInfoSale.Sale infoSalePeso = new cInfoSale.Sale();

      // Stops InfoThread from copying zero-total, zero-price readings into the fields while the
      // transaction runs.
      this.importeCongelado = true;
      int ret;
      // On a nonzero result, the display flag, importeCongelado and flagReadWeight are restored
      // before the code is mapped to an exception. Codes 106 and 109 are reported as overweight
      // when the last reading showed overload.
      if ((ret=ControladoraElementos.ts_cli.OWeight.Transaction(articulo, typePrint, out infoSalePeso) ) != 0) 
      {
            this.RefrescarDisplays = true;
            this.importeCongelado = false;
            flagReadWeight = false;
            if (ret == 104) // timeout exceeded
            {
                Utilidades.PitidoError();
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionTimeoutExceeded"), ErrorCode.Extended);                
            }
            else if (ret == 105) // overweight
            {
                Utilidades.PitidoError();
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionOverweight"),ErrorCode.Illegal);
            }
            else if ((ret == 106) || (ret == 109)) // zero weight
            {
                if (this.BoolSobrepeso) 
                  throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionOverweight"),ErrorCode.Illegal);
                else 
                  throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionZeroWeight"),ErrorCode.Illegal);
            }
            else if (ret == 107) // minimum weight
            {
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionWeigthMin"),ErrorCode.Illegal);
            }
            else if (ret == 108) // invalid weight
            {
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionNegativeWeight"), ErrorCode.Illegal);
            }
            else if (ret == 116) // label printing error
            {
                Utilidades.PitidoError();
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionStorage"), ErrorCode.Illegal);                
            }
            else 
            {
                throw new PosControlException(ret.ToString() + "-" + ExceptionsScale.getErrorMessage(ret), ErrorCode.Illegal);
            }
        }
        
        // Display processing pauses while the frozen values are copied from the sale.
        this.RefrescarDisplays = false; 
        // Type 0 freezes the weight, the tare, the tare flag and the preset-tare indicator, which
        // is 1 whenever PresetTareInd is nonzero. Other types clear the frozen tare values and
        // keep the previous PesoCongelado.
        if (infoSalePeso.Type == 0) 
        { //regular sale
            PesoCongelado = (decimal)infoSalePeso.Weight;
            TaraCongelada = infoSalePeso.Tare;
            flagTaraCongelada = flagTara;
            if (infoSalePeso.PresetTareInd == 0)
                PTCongelada = 0; //Tare type: T
            else
                PTCongelada = 1; //Tare type: PT
        }
        else 
        { //voided
            TaraCongelada = 0;
            flagTaraCongelada = false;
            PTCongelada = 0;
        }
        // The sale's price and total replace the current price and the frozen total that
        // SalesPrice reads.
        precio = infoSalePeso.Price;
        PrecioVentasCongelado = infoSalePeso.Total;
        this.importeCongelado = false;
        this.RefrescarDisplays = true;

        flagReadWeight = false;
        decimal resultado;
        // Type 0 returns the frozen weight. Other types return Quantity times 1000, negated after
        // a refund count, so 2 units give 2000 or -2000.
        if (infoSalePeso.Type == 0) 
        {
            resultado = PesoCongelado;
        }
        else 
        {
            if (isRefund) 
            {
              resultado = -Convert.ToDecimal(infoSalePeso.Quantity * 1000.0);
            }
            else
            {
              resultado = Convert.ToDecimal(infoSalePeso.Quantity * 1000.0);
            }
        }
        return resultado;

        #endregion
    }
		#endregion
		#endregion

		#region private methods
		/// <summary>
		/// Runs after ts_cli.Open succeeds. It creates the display timer, copies unit and price
		/// settings from infoScale, reads two values from the calibration string, checks that
		/// atf.dat exists and sets the shared weight and price decimal counts; a failure in the
		/// decimal setup closes the object and throws a parse error.
		/// </summary>
		private void Inicializar()
		{
            base.DevicePath = "DALBEBEX Scale";
			timerRefrescaDisplays= new System.Windows.Forms.Timer();
			timerRefrescaDisplays.Stop();
			timerRefrescaDisplays.Tick += new System.EventHandler(this.timerRefrescaDisplays_Tick);
			
			this.unidadPesaje=ControladoraElementos.infoScale.UnitSymbol;
			string routeAux =this.pathTestAjuste;
			xmlHash = routeAux;
      confAdj.PriceDecimalSeparator = ControladoraElementos.infoScale.PriceDecimalPoint;
      confCalib.RangeIndex = ControladoraElementos.infoScale.RangeIndex;            
      confCalib.RangeNum = ControladoraElementos.infoScale.RangeNum;
      // The calibration string is comma separated. Entries containing 0_22_1: and 0_29_1: set
      // AllowSaleMode and TotalRound, which stay at 1 when an entry is missing or not numeric; for
      // example, 0_22_1:2,0_29_1:3 gives AllowSaleMode 2 and TotalRound 3.
      string[] dataAjuste = ControladoraElementos.ts_cli.OWeight.Atf.CurrentCalibrationString.Split(',');
      confAdj.TotalRound = 1;
      confAdj.AllowSaleMode = 1;
      foreach (string linea in dataAjuste) {
          string textoLinea = string.Empty;
          if (linea.Contains("0_22_1:")) {
              textoLinea = linea.Replace("0_22_1:", "");
              int valor = 1;
              if (int.TryParse(textoLinea, out valor))
                  confAdj.AllowSaleMode = valor;
          }
          if (linea.Contains("0_29_1:")) {
              textoLinea = linea.Replace("0_29_1:", "");
              int valor = 1;
              if (int.TryParse(textoLinea, out valor))
                  confAdj.TotalRound = valor;
          }
      }

            #region "Leer ajuste.xml"
            // Open fails with an extended error when atf.dat is missing from the configuration
            // folder.
            if (!System.IO.File.Exists(xmlHash + "\\atf.dat")) {
              throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("NoExisteFicheroHash") +" " + xmlHash + "\\atf.dat", ErrorCode.Extended);
            }

            string txt = "";
            try {
                // Takes the minimum-weight operating mode from the adjustment settings, replacing
                // the default of 3.
                this.modoFuncionamientoPesoMinimo = this.confAdj.MinSaleMode;
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleConstructormodoFuncpesoMin") + " " + this.confAdj.MinSaleMode);

                this.unidadPesaje = ControladoraElementos.infoScale.UnitSymbol;
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleConstructorunidadPeso") + " " + this.unidadPesaje);
                this.unidadPesajeAnterior = this.unidadPesaje;

                // The weight decimals follow the length of MaxWeight's text: length 3 gives 2,
                // longer gives 1, and shorter keeps 3. For MaxWeight 15, 150 and 1500 that means
                // 3, 2 and 1 decimals, and the tare uses the same count.
                CommonData.ScaleConst.PESO_NUMERO_DECIMALES_PESO = 3;
                if (ControladoraElementos.infoScale.MaxWeight.ToString().Length == 3)
                {
                    CommonData.ScaleConst.PESO_NUMERO_DECIMALES_PESO = 2;
                }
                else if (ControladoraElementos.infoScale.MaxWeight.ToString().Length > 3)
                {
                    CommonData.ScaleConst.PESO_NUMERO_DECIMALES_PESO = 1;
                }
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleConstructorDecimalShow") + " " + CommonData.ScaleConst.PESO_NUMERO_DECIMALES_PESO.ToString());
                
                CommonData.ScaleConst.PESO_NUMERO_DECIMALES_TARA = CommonData.ScaleConst.PESO_NUMERO_DECIMALES_PESO;

                // Both price and unit-price decimals come from the board's price decimal setting.
                CommonData.ScaleConst.setMonedaNumeroDecimalesPrecio((byte)confAdj.PriceDecimalSeparator);
                CommonData.ScaleConst.setMonedaNumeroDecimalesPrecioUnitario((byte)confAdj.PriceDecimalSeparator);
            }
            catch {
                EscribeLog(CommonData.AccesoMensajes.ObtenerTraduccionLog("LogScaleClose200") + txt);
                this.Close();
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionParseError") + " " + txt, ErrorCode.Extended);
            }
            #endregion
		}
		/// <summary>
		/// Reads the Scale settings into fields and shared ControladoraElementos values. s records
		/// the key being read so that an exception names the setting that failed.
		/// </summary>
		private void CargarPropiedades(string nombreFichero)
		{
            ArrayList lQ = alXmlScale;
            string s = "";
            try
            {
                #region "propietades normales"
                s="tareEnabled";
                // A missing or non-numeric tareEnabled makes Int32.Parse throw, which fails Open
                // and names this key; 0 disables tare and any other number enables it.
                if (Int32.Parse(Utilidades.GetValorPropiedadesPos(lQ, "tareEnabled", "Scale")) == 0)
                    tareEnabled = false;
                else
                    tareEnabled = true;

                s="weightFile";
                weightFile = Utilidades.GetValorPropiedadesPos(lQ, "weightFile", "Scale");
                // Missing file paths become empty strings; with both empty, the file output switch
                // is turned off.
                if (weightFile == null) 
                    weightFile = "";

                s = "tareFile";
                tareFile = Utilidades.GetValorPropiedadesPos(lQ, "tareFile", "Scale");
                if (tareFile == null) 
                    tareFile = "";
                if (((String.IsNullOrEmpty(weightFile)) && (String.IsNullOrEmpty(tareFile))) == true) 
                    this.escribirPesoYTaraEnFichero = false;

                s = "connectionString";
                cadenaConexion = Utilidades.GetValorPropiedadesPos(lQ, "connectionString", "Scale");
                if (cadenaConexion == null) cadenaConexion = String.Empty;

                s="logGeneration";
                // logGeneration must parse in the same way, and any nonzero value is stored as 1.
                ControladoraElementos.logGeneration=Int16.Parse(Utilidades.GetValorPropiedadesPos(lQ, "logGeneration", "Scale"));
                if (ControladoraElementos.logGeneration != 0) {
                    ControladoraElementos.logGeneration = 1;
                }

                s="beepFrequency";
                // beepFrequency defaults to 2000 when absent, and venderSinPrecio defaults to 0.
                string _beepFrequency= Utilidades.GetValorPropiedadesPos(lQ, "beepFrequency", "Scale");
                if (_beepFrequency == null)
                    _beepFrequency = "2000";

                ControladoraElementos.beepFrequency = Convert.ToInt32(_beepFrequency);
                #endregion

                #region IO DIO
                s="venderSinPrecio";
                string _venderSinPrecio= Utilidades.GetValorPropiedadesPos(lQ, "venderSinPrecio", "Scale");
                if (_venderSinPrecio == null)
                    _venderSinPrecio = "0";

                ControladoraElementos.venderSinPrecio = Convert.ToInt32(_venderSinPrecio);
                s="portCOM";

                // A portCOM of 0, or no portCOM at all, disables the repeater. Otherwise the port
                // COM plus that number is opened once at 9600 baud, 8 data bits, no parity and two
                // stop bits as a check; a failure only shows a message box and disables the
                // repeater.
                string portCOM = Utilidades.GetValorPropiedadesPos(lQ, "portCOM", "Scale");
                if (portCOM == null) 
                    portCOM = "0";

                try 
                {
                  if (portCOM != "0") 
                  {
                        serialPort1 = new SerialPort("COM"+portCOM, 9600, Parity.None, 8, StopBits.Two);
                        try 
                        {
                          serialPort1.Open();
                          serialPort1.Close();
                        }
                        catch (Exception excp) 
                        {
                          this.escribirPesoEnRepetidor = false;
                          MessageBox.Show(excp.Message, ControladoraElementos.sFriendlyName);
                        }
                    }
                    else 
                    {
                        this.escribirPesoEnRepetidor = false;
                    }
                }
                catch(Exception excgg)
                {
                    // Failing to build the port object shows the message and aborts with an
                    // extended error.
                    MessageBox.Show(excgg.Message, ControladoraElementos.sFriendlyName);
                    throw new PosControlException(excgg.Message, ErrorCode.Extended);
                }
                #endregion

              #region Leer si la ventana trasera arranca oculta
              s="StartWindowHidden";
              // A StartWindowHidden above 0 starts the back window hidden; missing or non-numeric
              // values count as 0.
              int _mostrarMonitorTrasero = 0;
              Int32.TryParse(Convert.ToString(Utilidades.GetValorPropiedadesPos(lQ, "StartWindowHidden", "Scale")), out _mostrarMonitorTrasero);
              if (_mostrarMonitorTrasero > 0)
                      ControladoraElementos.startWindowHidden = true;
              else
                      ControladoraElementos.startWindowHidden = false;

              #endregion

                // Computes the invalid-weight text with Utilidades.ValorNoValido from 8 and the
                // current weight decimal and separator settings.
                CommonData.ScaleConst.VALOR_NO_VALIDO_PESO = Utilidades.ValorNoValido(8, CommonData.ScaleConst.PESO_NUMERO_DECIMALES_PESO, CommonData.ScaleConst.PESO_SEPARADOR_DECIMALES_PESO, CommonData.ScaleConst.PESO_SEPARADOR_MILES_PESO);
            }
            catch(Exception exp)
            {
                // Any failure while reading the settings shows a message box and then throws an
                // error that includes the key held in s.
                MessageBox.Show("FALLO", ControladoraElementos.sFriendlyName);
                throw new PosControlException(CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionErrorDetected") + " " + exp.Message + " " + CommonData.AccesoMensajes.ObtenerTraduccion("ExceptionErrorDetected2") + " " + s, ErrorCode.Extended);
            }
			}
        /// <summary>
        /// Writes each line with the date, the milliseconds and the current file size. When the log
        /// file passes 36986880 bytes it is recreated empty with a marker line, and any exception
        /// is swallowed so that logging never breaks the caller.
        /// </summary>
        private void EscribeLog(string Mensaje)
        {
            try
            {
                FileInfo fi = new FileInfo("log\\" + ControladoraElementos.sFriendlyName + " logScale.txt");
                if (SW != null && fi.Length > 36986880)
                {
                    SW.Close();
                    SW = new StreamWriter("log\\" + ControladoraElementos.sFriendlyName + " logScale.txt", false);
                    SW.AutoFlush = true;
                    SW.WriteLine("Change by overloaded");
                }
                if (SW != null) 
                  SW.WriteLine(DateTime.Now + " " + DateTime.Now.Millisecond + " " + fi.Length.ToString() + " " + Mensaje);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Polling loop of the weighing thread. It copies each normal reading into the shared
        /// fields, derives the flags and events, records new stable weights and drives the back
        /// window, repeater and paper state, sleeping TIEMPO_ESPERA_BUCLE between polls.
        /// </summary>
        private void InfoThread()
        {
          try
          {
            // Sends a weight of 0 to the repeater forty times before the first reading.
            if (this.escribirPesoEnRepetidor && this.serialPort1 != null)
              this.EnviaPesoCOM(this.serialPort1, 0, 40);
            // Runs until Close sets salirHilo or a grave error is flagged on
            // ControladoraElementos.
            while (this.salirHilo == false && ControladoraElementos.errorGrave == false) 
            {
              object infoThread = null;
              int ret = 0;
              try {
                  // An exception from the client is logged and treated as return code -1.
                  ret = ControladoraElementos.ts_cli.GetCurrentInfo(out dMode, out infoThread);
               }
              catch (Exception ex) {
                  ret = -1;
                  EscribeLog(ex.Message + "-" + ex.StackTrace);
              }
              // Return 100 marks the board as powered off and ends the loop. Return 125 sends
              // Open's wait into its zero-error path. Other errors are only stored in errorWeight.
              if (ret != 0 || infoThread == null) {
                errorWeight = ret;
                if (ret == 100) { // weight board powered off
                    boolApagada = true;
                    this.salirHilo = true;
                }
                else if (ret == 125) // zero error
                    errorPesoInicial = 125;
              }
              else {
            
                errorWeight = 0;
                // errorPesoInicial 0 releases the wait in Open; any later normal reading also ends
                // a zero error.
                if (dMode == DISPLAY_MODE.NORMAL_N) {
                  errorPesoInicial = 0;
                  lock (this.weightN) {
                      this.weightN = (cInfoWeightNormal)infoThread;
                  }

                  // During ReadWeight, readings with zero total and zero price are skipped;
                  // continue also skips the sleep at the bottom, so the next poll follows at once.
                  if (importeCongelado == true && this.weightN.Total == 0 && this.weightN.Price == 0) {
                      continue;
                  }

                  // Over maximum, under minimum or a weight length error set the weight error
                  // flag; only over maximum sets the overload flag.
                  if (this.weightN.MaxInd  != 0 || 
                      this.weightN.MinInd != 0 ||
                      this.weightN.WeightLengthErr != 0)
                      this.flagErrorPeso = true;
                  else
                      this.flagErrorPeso = false;
                  if (this.weightN.MaxInd != 0)
                      this.BoolSobrepeso = true;
                  else
                      this.BoolSobrepeso = false;
                  // The item type decides the mode: W means weight mode with the board's unit
                  // symbol, and anything else means unit mode with the unit-sale symbol.
                  if (this.weightN.Type == "W") {
                      this.modoVentaUnitario = false;
                      this.unidadPesaje = ControladoraElementos.infoScale.UnitSymbol;
                  }
                  else {
                      this.modoVentaUnitario = true;
                      this.unidadPesaje = CommonData.ScaleConst.UNIDAD_UNITARIO_UN;
                  }
                  if (this.weightN.PresetTareInd != 0) 
                    this.flagTaraPreprogramada = true;
                  else
                    this.flagTaraPreprogramada = false;
                  // The tare is copied as reported. The weight is forced to 0 while in error,
                  // which still raises event 666 if the weight was nonzero.
                  this.tara = this.weightN.Tare; 
                  if (this.flagErrorPeso)
                      this.Peso = 0;
                  else
                      this.Peso = this.weightN.Weight; 
                  if (this.modoVentaUnitario)
                      this.numUnidadesUnitario = this.weightN.Quantity;
                  // Zero is only flagged in weight mode and without a weight error.
                  if (!this.modoVentaUnitario && !this.flagErrorPeso && this.weightN.ZeroInd > 0)
                      this.flagCero = true;
                  else
                      this.flagCero = false;
                  // Price and total fall back to 0 when the board flags their length as invalid;
                  // the total also falls back to 0 on a weight error in weight mode.
                  if (this.weightN.PriceLengthErr  != 0)
                      this.Precio = 0;
                  else
                      this.Precio = (long)this.weightN.Price; 
                  if ((!this.modoVentaUnitario && this.flagErrorPeso) || this.weightN.TotalLengthErr != 0) 
                      this.importeActual = 0;
                  else 
                      this.importeActual = (long)this.weightN.Total;
                  if (this.weightN.FixedTareInd != 0)
                      this.flagTaraFijada = true;
                  else
                      this.flagTaraFijada = false;
                
                  if (this.weightN.MinForSaleInd != 0)
                      this.flagPesoMinimo = true;
                  else
                      this.flagPesoMinimo = false;
                  if (this.weightN.StableInd != 0)
                      this.flagEstable = true; 
                  else
                      this.flagEstable = false;
                  if (this.weightN.NextTransEnabledInd != 0)
                      this.flagMemorizado = true;
                  else
                      this.flagMemorizado = false;
                
                  // Any positive TareInd counts as a tare, whether automatic or manual.
                  if (this.weightN.TareInd > 0)
                      this.FlagTara = true;
                  else
                      this.FlagTara = false;

                  // Item-placed detection: once a zero crossing has armed pasoPorCeroParaEvento, a
                  // gross weight of at least ten divisions arms the event and disarms itself. With
                  // Div1 5, Peso 40 plus Tara 10 reaches 50 and triggers it.
                  if (this.pasoPorCeroParaEvento && ControladoraElementos.infoScale.Div1 > 0 && (Peso + Tara) >= (10 * ControladoraElementos.infoScale.Div1)) {
                      this.enviarEventoPesoPlato = true;
                      this.pasoPorCeroParaEvento = false;
                  }
                    // A stable zero gross with no weight error arms the zero-crossing event and
                    // the item-placed detection, but only when the previous reading was in error,
                    // nonzero or unstable, so a scale resting at zero does not rearm them on every
                    // poll.
                    if ((Peso + Tara == 0) && (flagEstable) && (!FlagErrorPeso)) 
                     {
                         if ((FlagErrorPesoAnterior) || ((pesoAnterior + taraAnterior) != 0) || (!flagEstableAnterior)) 
                         {
                             boolBorrarTaraConRtzUnico = true;
                             pasoPorCeroParaEvento = true;
                         }
                     }

                    #region "Escribir Peso en Fichero o base de datos"
                    // A new stable weight is recorded on becoming stable or when a stable weight
                    // changes. It updates UltimoPesoEstable, the files when enabled, the database
                    // when configured, and the time of the last stable weight.
                    if (this.flagEstable)
                    {
                        if ((!this.flagEstableAnterior) || (this.pesoAnterior != this.Peso))
                        {
                            this.UltimoPesoEstable = this.Peso;

                            if (this.escribirPesoYTaraEnFichero == true)
                            {
                                this.escribePesoyTaraEnFichero(this.Peso);
                            }
                            this.EscribirPesoEnBaseDatos(this.peso);

                            this.momentoUltimoEstable = System.DateTime.Now;
                        }
                    }
                    #endregion

                    // Lets the memorize-permission event be raised again once the board clears the
                    // memorized flag, or when the weight moves while unstable.
                    if (!this.flagMemorizado || (this.FlagEstable==false && this.Peso != this.PesoAnterior)) {
                      this.boolEnviadoEventoPermisoMemorizar = false;
                    }
                    this.rangoActual= this.weightN.Range; 

                    #region Publicidad y ventana trasera
                    // Back-window auto-hide, active only when the publicity settings ask for a
                    // front monitor and give a positive hideTime. Any activity shows the window
                    // and restarts the countdown, and hideTime milliseconds without activity hide
                    // it.
                    if (this.configScreenPublicity == null || this.configScreenPublicity.monitorDelantero) {
                        if (this.configScreenPublicity != null && this.configScreenPublicity.hideTime > 0) {
                            if (peso > 0 ||
                                this.modoVentaUnitario ||
                                this.mensajeBloqueanteActivo ||
                                this.FlagTara ||
                                this.precio != this.precioAnterior ||
                                this.Peso != this.PesoAnterior ||
                                this.flagErrorPeso || 
                                QuitarPublicidad) {
                                    // QuitarPublicidad is used up here, so one ReadWeight restarts
                                    // the countdown once.
                                    if (QuitarPublicidad)
                                        quitarPublicidad = false;
                                    tiempoVisibleVentana = System.DateTime.Now;
                                    if (publicityManager != null)
                                        publicityManager.SetWindowBackStatus(true);
                            }
                            if ((System.DateTime.Now - tiempoVisibleVentana).TotalMilliseconds > this.configScreenPublicity.hideTime) {
                                if (publicityManager != null)
                                    publicityManager.SetWindowBackStatus(false);
                            }
                        }
                    }
                    #endregion

                    // The previous values are saved only after every change check above has used
                    // them.
                    this.precioAnterior = precio;
                    this.PesoAnterior = this.Peso;
                    this.flagEstableAnterior = this.flagEstable;
                    this.FlagErrorPesoAnterior = this.flagErrorPeso;
                    this.TaraAnterior = this.Tara;

                    #region "Borrar Nombre Articulo"
                        // After a price has been set, a reading with no display parameters sets
                        // limpiarNombre and resets the remembered price to its sentinel, so this
                        // happens once per item.
                        if (this.ultimoPrecioEstablecido != Int32.MinValue)
                        {
                            if (String.IsNullOrEmpty(this.weightN.DisplayParametersString))
                            {
                              this.limpiarNombre = true;
                              this.ultimoPrecioEstablecido = Int32.MinValue;
                            }
                        }
                        #endregion

                        // A value of 1 means no paper. Any change from the previous reading sets
                        // the matching event flag, including a first reading of 1, because the
                        // stored states start at 0.
                        if (this.weightN.LabelNoPaper == 1)
                            ControladoraElementos.papelEtiquetadoraPresente = false;
                        else
                            ControladoraElementos.papelEtiquetadoraPresente = true;
                        if (this.weightN.TicketNoPaper == 1)
                            ControladoraElementos.papelImpresoraPresente = false;
                        else
                            ControladoraElementos.papelImpresoraPresente = true;
                        if (this.weightN.Label3NoPaper == 1)
                            ControladoraElementos.papelEtiquetadora3InchesPresente = false;
                        else
                            ControladoraElementos.papelEtiquetadora3InchesPresente = true;
                        
                        if (estadoPapelAnteriorLabel != this.weightN.LabelNoPaper)
                            ControladoraElementos.papelEtiquetadoraPresenteEvento = true;
                        if (this.estadoPapelAnteriorTicket != this.weightN.TicketNoPaper)
                            ControladoraElementos.papelImpresoraPresenteEvento = true;
                        if (this.estadoPapelAnteriorLabel3 != this.weightN.Label3NoPaper)
                            ControladoraElementos.papelEtiquetadora3InchesPresenteEvento = true;
                        estadoPapelAnteriorLabel = this.weightN.LabelNoPaper;
                        estadoPapelAnteriorTicket = this.weightN.TicketNoPaper;
                        estadoPapelAnteriorLabel3 = this.weightN.Label3NoPaper;

                        // Each normal reading is sent to the repeater twice while the repeater is
                        // enabled.
                        if (this.escribirPesoEnRepetidor)
                           this.EnviaPesoCOM(this.serialPort1, this.Peso, 2);
                    }
                    else if (dMode == DISPLAY_MODE.TEST_T) 
                    {
                        // In test mode only the test reading is stored; none of the shared weight
                        // fields change.
                        weightT = (cInfoWeightTest)infoThread;
                    }
                    System.Threading.Thread.Sleep(ScaleConst.TIEMPO_ESPERA_BUCLE);
                }
            }
          }
          catch (Exception ex) {
            // Any unexpected exception is logged and ends the thread.
            EscribeLog("InfoThread: " + ex.Message + ", " + ex.StackTrace);
          }
        }
        private void ProcesamientoVentana() {
            // A powered-off board turns the blocking message on and stops this timer, so no
            // further display processing or events occur.
            if (this.BoolApagada)
            {
                mensajeBloqueanteActivo = true;
                this.timerRefrescaDisplays.Stop();
                return;
            }
            // The zero-crossing event is raised once per arming, only in weight mode and only
            // while the scale is still at a stable zero.
            if (!modoVentaUnitario && boolBorrarTaraConRtzUnico) {
                if (FlagEstable && (Peso + tara == 0)) {
                    boolBorrarTaraConRtzUnico = false;
                    OnDirectIOEvent(ScaleConst.DIO_EVENT_PASO_POR_CERO, 0, string.Empty);
                }
            }
        }

        /// <summary>
        /// Runs every 30 ms to process the display state and raise pending events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timerRefrescaDisplays_Tick(object sender, System.EventArgs e) {
            // ProcesamientoVentana only runs while RefrescarDisplays is true, so ReadWeight and
            // message changes pause it. The item-placed flag is cleared on every tick, but its
            // event is only raised in unit mode.
            if (RefrescarDisplays)
                ProcesamientoVentana();
            if (this.enviarEventoPesoPlato) {
                this.enviarEventoPesoPlato = false;
                if (this.modoVentaUnitario) 
                {
                    OnDirectIOEvent(CommonData.ScaleConst.DIO_EVENT_PESO_COLOCADO, 0, string.Empty);
                }
            }
        }

        private void OnDirectIOEvent(int eventNumber, int data, object obj) {
            // Events 1 to 3 are dropped while a blocking message is shown.
            if (this.mensajeBloqueanteActivo && (eventNumber >= 1 && eventNumber <= 3)) return;
            if (eventNumber == CommonData.ScaleConst.DIO_EVENT_PERMITIR_MEMORIZAR) 
            {
              // While any printer is printing, the permission event is held back. If a printer is
              // also out of paper, the event is marked as sent, so it is not raised until
              // InfoThread clears the mark.
              if (ControladoraElementos.imprimiendoLP || ControladoraElementos.imprimiendoLP3 || ControladoraElementos.imprimiendoTP || ControladoraElementos.imprimiendoTP3) {
                if (ControladoraElementos.etiquetadora3SinPapel || ControladoraElementos.etiquedoraSinPapel || ControladoraElementos.impresoraSinPapel) {
                        this.boolEnviadoEventoPermisoMemorizar = true;
                    }
                    return;
                }
                // Otherwise the event needs DirectIO 260 permission and must not have been sent
                // already.
                if (!this.boolLanzarEventoPermisoMemorizar || this.boolEnviadoEventoPermisoMemorizar) return;
                this.boolEnviadoEventoPermisoMemorizar = true;
            }
            // The handler is copied first, so a listener removed from another thread between the
            // check and the call cannot lead to a call on null.
            DirectIOEventHandler handler = DirectIOEvent;
            if (handler != null) handler(this, new DirectIOEventArgs(eventNumber, data, obj));
        }
        /// <summary>
        /// Waits until the blocking time after the last sale has elapsed and activates the blocking message.
        /// </summary>
        /// <returns></returns>
        private bool BloquearPantallas(bool blockWindowBack) {
          // Refused while ReadWeight runs. Otherwise the caller is blocked, polling every 100 ms,
          // until more than TIEMPO_BLOQUEAR_PANTALLAS ms have passed since tiempoUltimaVenta, and
          // then the blocking message is turned on.
          if (this.flagReadWeight) return false;
          TimeSpan tryouts = DateTime.Now - this.tiempoUltimaVenta;
          while ((int)tryouts.TotalMilliseconds <= ScaleConst.TIEMPO_BLOQUEAR_PANTALLAS)
          {
            System.Threading.Thread.Sleep(100);
            tryouts = DateTime.Now - this.tiempoUltimaVenta;
          }
          this.mensajeBloqueanteActivo = true;
          return true;
        }
        private bool BloquearPantallas() {
          return this.BloquearPantallas(true);
        }
        private void RefrescarVentanasPC() {
        }

        /// <summary>
        /// Does no work besides sleeping, but keeps a second thread alive until salirHilo is set,
        /// and Close waits for it.
        /// </summary>
        private void ProducePitido()
        {
            while (this.salirHilo == false)
            {
                System.Threading.Thread.Sleep(ScaleConst.TIEMPO_ESPERA_BUCLE);
            }
        }
        private void CargarArchivoConfiguracionPublicidad() {
          // Uses the default publicity configuration path when none is set. A missing file, or an
          // error while loading, leaves the current configuration in place; load errors are
          // logged.
          if (string.IsNullOrEmpty(this.pathPublicity)) {
              this.pathPublicity = "c:\\DalbebexTestAjuste";
              this.pathPublicity += "\\CurrentConfig\\publicityTftConfig.xml";
          }
          if (File.Exists(this.pathPublicity)) {
            bool archivoFacturacionCorrecto = false;
            try {
              configScreenPublicity = PublicityManager.XMLClass.getConfig(pathPublicity, out archivoFacturacionCorrecto);
            }
            catch (Exception ex) {
              this.EscribeLog(ex.Message + ex.StackTrace);
            }
          }
        }
        /// <summary>
        /// Shows the back window and, when visible is true, restarts the 200 ms timer from a count
        /// of 0.
        /// </summary>
        private void SendWindowStatus(bool visible) {
          this.publicityManager.SetWindowBackStatus(true);
          if (visible) {
              countTraerFrente = 0;
              this.tmrTraerFrenteVentanaTrasera.Enabled = true;
              this.tmrTraerFrenteVentanaTrasera.Start();
          }
        }
        /// <summary>
        /// Counts ticks and re-enables itself until the count passes 5. The sixth tick, about 1.2 s
        /// after the start at a 200 ms interval, stops the timer and resets the count.
        /// </summary>
        private void tmrTraerFrenteVentanaTrasera_Elapsed(object sender, System.EventArgs e) {
            this.tmrTraerFrenteVentanaTrasera.Enabled = false;
            countTraerFrente++;
            if (countTraerFrente > 5) {
                countTraerFrente = 0;
                this.tmrTraerFrenteVentanaTrasera.Stop();
            }
            else {
                this.tmrTraerFrenteVentanaTrasera.Enabled = true;
            }
        }

        #region Supervisor archivo publicidad
        private void supervisorArchivoPublicidad_Changed(object sender, FileSystemEventArgs e) {
            // The watcher reports every file with the same extension in that folder, so only
            // events for the publicity file name itself reload the configuration.
            if (e.Name.Equals(Path.GetFileName(pathPublicity)))
                ReiniciarPublicidad();
        }
        private void supervisorArchivoPublicidad_Renamed(object sender, RenamedEventArgs e) {
            if (e.Name.Equals(Path.GetFileName(pathPublicity)))
                ReiniciarPublicidad();
        }
        private void supervisorArchivoPublicidad_Created(object sender, FileSystemEventArgs e) {
            if (e.Name.Equals(Path.GetFileName(pathPublicity)))
                ReiniciarPublicidad();
        }
        private void CargarSupervisorArchivoPublicidad() {
            // Watches the publicity file's folder for files being created, renamed or given a new
            // last-write time. The watcher raises its events on thread-pool threads, so
            // ReiniciarPublicidad runs there.
            supervisorArchivoPublicidad = new FileSystemWatcher(Path.GetDirectoryName(pathPublicity), "*" + Path.GetExtension(pathPublicity));
            supervisorArchivoPublicidad.NotifyFilter = NotifyFilters.LastWrite;
            supervisorArchivoPublicidad.Created += new FileSystemEventHandler(supervisorArchivoPublicidad_Created);
            supervisorArchivoPublicidad.Changed += new FileSystemEventHandler(supervisorArchivoPublicidad_Changed);
            supervisorArchivoPublicidad.Renamed += new RenamedEventHandler(supervisorArchivoPublicidad_Renamed);
            supervisorArchivoPublicidad.EnableRaisingEvents = true;
        }
        #endregion

        /// <summary>
        /// With a second screen or a front monitor configured, this reloads the configuration,
        /// clamps hideTime the same way Open does, and closes and drops the current
        /// publicityManager. Errors are logged.
        /// </summary>
        private void ReiniciarPublicidad() {
            try {
                if (BalanzaTftDoble) {
                    this.CargarArchivoConfiguracionPublicidad();
                    if (configScreenPublicity.hideTime != 0 && configScreenPublicity.hideTime < ScaleConst.TIEMPO_MINIMO_OCULTAR_VENTANA)
                      configScreenPublicity.hideTime = ScaleConst.TIEMPO_MINIMO_OCULTAR_VENTANA;
                    if (publicityManager != null)
                        publicityManager.Close();
                    publicityManager = null;
                }
            }
            catch (Exception ex) {
              this.EscribeLog(ex.Message + "\r\n" + ex.StackTrace);
            }
        }
        private void MostrarVersiones(object sender, EventArgs e) {
          Versiones.MostrarVersiones();
        }
        /// <summary>
        /// Builds a 5-byte frame: 0xFF, then 1 plus the weight decimals, then the weight as packed
        /// decimal digits, two per byte with the lower digit in the low nibble. On a weight error
        /// the three digit bytes are 0xEE, and a negative weight sets 0xE0 in the last byte and is
        /// sent as its absolute value.
        /// </summary>
        private bool EnviaPesoCOM(System.IO.Ports.SerialPort serialPort, long peso, int numeroEscrituras) {
            bool ret = true;
            try {
              if (serialPort != null) {
                byte[] buffer = new byte[5];
                buffer[0] = 0xff;
                buffer[1] = 1;

                buffer[1] += ScaleConst.PESO_NUMERO_DECIMALES_PESO;
                if (FlagErrorPeso) {
                  buffer[2] = 0xEE;
                  buffer[3] = 0xEE;
                  buffer[4] = 0xEE;
                }
                else {
                  byte decimalesLCD = 0x00;
                  if (peso < 0) {
                    decimalesLCD = 0xE0;
                    peso = -peso;
                  }
                  // The weight is cut down to the shown decimals. With 2 decimals it is divided by
                  // 10, so 12345 becomes 1234 and is sent as 0x34, 0x12 and 0x00 after header byte
                  // 3.
                  peso = peso / Convert.ToInt64(System.Math.Pow(10, 3 - ScaleConst.PESO_NUMERO_DECIMALES_PESO));

                  byte unidad = Convert.ToByte(peso % 10);
                  byte decena_unidad = Convert.ToByte((Convert.ToByte((peso / 10) % 10) << 4) | unidad);
                  byte cetena = Convert.ToByte(((peso / 100) % 10));
                   byte millar_centena = Convert.ToByte((Convert.ToByte((peso / 1000) % 10) << 4) | cetena);
                  decimalesLCD |= Convert.ToByte((peso / 10000) % 10);
                  buffer[2] = decena_unidad;
                  buffer[3] = millar_centena;
                  buffer[4] = decimalesLCD;
                }
                // Each write opens and closes the port. The loop stops early if the repeater is
                // switched off, and any exception, such as the port being in use, makes the method
                // return false.
                for (int i = 0; i < numeroEscrituras && this.escribirPesoEnRepetidor == true; i++) {
                  serialPort.Open();
                  serialPort.Write(buffer, 0, 5);
                  serialPort.Close();
                }
              }
            }
            catch {
                ret= false;
            }
            return ret;
        }
        private void escribePesoyTaraEnFichero(long PesoAEscribir) {
          // With separate weight and tare paths, the weight passed in goes to weightFile and the
          // current tare goes to tareFile. Each write replaces the file's contents, because
          // CreateText truncates.
          if (!String.IsNullOrEmpty(weightFile) && weightFile.CompareTo(tareFile) != 0) {
            if (!String.IsNullOrEmpty(weightFile)) {
              try {
                this.SWweightFile = System.IO.File.CreateText(weightFile);
                this.SWweightFile.WriteLine(PesoAEscribir);
                this.SWweightFile.Close();
              }
              catch (Exception ex) {
                EscribeLog("Error al escribir en weightFile " + ex.Message);
              }
            }
            if (!String.IsNullOrEmpty(tareFile)) {
              try {
                this.SWtareFile = System.IO.File.CreateText(this.tareFile);
                this.SWtareFile.WriteLine(this.Tara);
                this.SWtareFile.Close();
              }
              catch (Exception ex) {
                EscribeLog("Error al escribir en tareFile " + ex.Message);
              }
            }
          }
          else {
            // When both paths are the same, the current Peso and tara are written together as
            // Peso#tara, for example 1250#100; this branch uses Peso rather than the argument.
            if (!String.IsNullOrEmpty(weightFile)) {
              try {
                this.SWweightFile = System.IO.File.CreateText(weightFile);
                this.SWweightFile.WriteLine(this.Peso.ToString() + "#" + this.tara.ToString());
                this.SWweightFile.Close();
              }
              catch (Exception ex) {
                EscribeLog("Error al escribir en weightFile " + ex.Message);
              }
            }
          }
        }
        private void EscribirPesoEnBaseDatos(long peso) {
          // Only writes when a connection string is configured and Open left a connection on
          // AccesoDatosGenerico; errors are logged and not thrown.
          if (!String.IsNullOrEmpty(this.cadenaConexion) && AccesoDatosGenerico.Connection!=null) {
            try {
              // Backslashes and single quotes in the friendly name are doubled so that the name
              // stays inside the quoted string literal.
              string idPlataforma = (ControladoraElementos.sFriendlyName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
              // An upsert keyed by the platform name: the first write inserts the row, and later
              // writes replace its weight. Any decimal comma in the number is turned into a point.
              string Insert = "INSERT INTO " + NOMBRE_TABLA + " (" +
                ID_PLATAFORMA + ", " + PESO +
                ") values ('" +
                idPlataforma + "', " +
                peso.ToString().Replace(",",".") + ") ON DUPLICATE KEY UPDATE " +
                PESO + " =  VALUES(" + PESO+
                ");";
              AccesoDatosGenerico.EjecutaNonQuery(AccesoDatosGenerico.Connection, Insert);
            }
            catch (Exception ex) {
              EscribeLog("Error al escribir base de datos " +
                ex.Message);
            }
          }
        }
        private static bool tareEnabled = false;
        /// <summary>
        /// Static, so activity on any instance restarts the back-window countdown for all of them.
        /// </summary>
        private static DateTime tiempoVisibleVentana = DateTime.Now;
        private static bool quitarPublicidad = false;

        /// <summary>
        /// Returned by the static SolutionName property.
        /// </summary>
        private static string solutionName = "DALBEBEX OPEN NET 01";

		#endregion

    /// <summary>
    /// Last result code from GetCurrentInfo, 0 after a good reading; int.MinValue until the first
    /// poll.
    /// </summary>
    private int errorWeight = int.MinValue;
    #region Private members
    /// <summary>
    /// Previous values start at Int64.MinValue so that the first reading compares as a change and
    /// the first stable weight is recorded.
    /// </summary>
    private long pesoAnterior = Int64.MinValue;
    private long taraAnterior = Int64.MinValue;
    /// <summary>
    /// Se activa cuando el peso pasa por cero
    /// </summary>
    private bool pasoPorCeroParaEvento=true;
    private long precioUnitarioAnterior = Int64.MinValue;
    private long precioAnterior = Int64.MinValue;
    /// <summary>
    /// int.MinValue means no item price is remembered; UnitPrice and DirectIO 352 set it, and
    /// InfoThread resets it when it sets limpiarNombre.
    /// </summary>
    private long ultimoPrecioEstablecido = int.MinValue;

    private long pesoDivAnterior = Int64.MinValue;
    private long pesoGAnterior = Int64.MinValue;
    private long autoTaraDivAnterior = Int64.MinValue;

    /// <summary>
    /// Default minimum-weight mode; Inicializar replaces it with the value from the adjustment
    /// settings.
    /// </summary>
    private int modoFuncionamientoPesoMinimo = 3;
    /// <summary>
    /// int.MinValue until InfoThread reports either a normal reading (0) or a zero error (125);
    /// Open waits on it.
    /// </summary>
    private int errorPesoInicial = int.MinValue;
    /// <summary>
    /// Unit count for unit sales, starting at 1; InfoThread refreshes it from each unit-mode
    /// reading.
    /// </summary>
    private int numUnidadesUnitario = 1;

    /// <summary>
    /// True prints a receipt in ReadWeight, and false prints a label; DirectIO 230 switches it.
    /// </summary>
    private bool modoTicketVenta = true;

    private DateTime momentoUltimoEstable= System.DateTime.Now;
    /// <summary>
    /// BloquearPantallas waits until TIEMPO_BLOQUEAR_PANTALLAS ms have passed since this time.
    /// </summary>
    private DateTime tiempoUltimaVenta = System.DateTime.Now;
    /// <summary>
    /// While false, the display timer skips ProcesamientoVentana; ReadWeight and the message
    /// commands toggle it.
    /// </summary>
    private bool RefrescarDisplays = true;

    private string nombreArticuloPesaje = String.Empty;

    private string mensajeBloqueanteMensaje = "";
    private string mensajeBloqueanteMensajePC = "";

    /// <summary>
    /// Font size of the blocking message window, changed by DirectIO 226.
    /// </summary>
    private int mensajeBloqueanteTamanoLetraVentana = 30;
    #endregion

    }

}
