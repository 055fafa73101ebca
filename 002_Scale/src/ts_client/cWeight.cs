/*
 * Drives a weighing scale through a single shared object. Public methods build space-separated
 * text commands and send them through DevicesCommunication.EjecutarComando, or through a raw
 * SendCommand for the info and reset requests. Each reply dictionary is reduced to an int code: a
 * "result" equal to TS_FAILED makes the numeric "error" the return value, and a null or
 * result-less reply becomes a FAILED constant. Product data flows from SendProduct or the
 * cInfoSale.Product overloads into updateData, setFixedProduct or freezeScale strings, and
 * Transaction turns the frozen reply into a Sale. Configuration is read and written as coded
 * parameter keys and mirrored into cached conf objects, which also feed the adjustment sequence
 * and the activity record written through atf. Most public operations refuse when state is
 * POS_S_BUSY, set it busy for the call and reset it to idle in a finally block, so a method that
 * calls another guarded one must set state idle first.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using ts_client.Structures_Weight;

namespace ts_client
{
    /// <summary>
    /// Holds the scale's cached configuration, the product currently loaded on the device and the
    /// busy/idle state. Callers normally reach it through Instance, although the public constructor
    /// lets code create separate objects, each with its own caches.
    /// </summary>
    public class cWeight
    {
        /// <summary>
        /// Created once when the type is initialised. Instance returns this same object, so the
        /// cached configuration, product and state below are shared by every caller that goes
        /// through it.
        /// </summary>
        private static cWeight instance = new cWeight();
        public static cWeight Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Starts as true, so SetConfAdjustment and SetConfCalibration refuse to write until a
        /// configuration read (GetConfGeneral, GetConfAdjustment or GetConfCalibration) finds the
        /// sealed indicator at zero. Any non-zero indicator read back sets it true again.
        /// </summary>
        private bool isSealed = true;
        public bool IsSealed
        {
            get { return isSealed; }
            private set { isSealed = value; }
        }

        /// <summary>
        /// Operation state checked by the guarded public methods: POS_S_BUSY makes them return
        /// early, and their finally blocks set it back to POS_S_IDLE. Open and Close change it
        /// without talking to the device.
        /// </summary>
        private int state = ScaleConst.POS_S_CLOSED;
        public int State
        {
            get { return state; }
            set { state = value; }
        }

        /// <summary>
        /// Activity and checksum store. Configuration reads take the last currency and unit symbols
        /// from it, and weight adjustment and SetConfAdjustment write activity records to it.
        /// </summary>
        private ATFBase atf = new ATFBase();
        public ATFBase Atf
        {
            get { return atf; }//NO GENERAR COPIAS
            set { atf = value; }
        }

        private bool isNecessaryAdjust;
        public bool IsNecessaryAdjust
        {
            get { return isNecessaryAdjust; }
        }

        /// <summary>
        /// Raw command channel used only by GetScaleInfo. ResetScale sends through Globals.oComm
        /// instead, and every other command goes through DevicesCommunication.EjecutarComando.
        /// </summary>
        ts_comm oComm = new ts_comm();

        /// <summary>
        /// Records whether the last update, fixed-product, freeze or zero-adjustment exchange
        /// completed: it is set online at the start and to an offline value when those exchanges
        /// throw.
        /// </summary>
        private int changePowerState;
        /// <summary>
        /// Cached copies of the scale's configuration. The Get* methods overwrite fields from the
        /// device reply and hand back clones. SetConfAdjustment and SetConfCalibration replace them
        /// with clones of the written values, but only after the device accepts the write.
        /// </summary>
        private cInfoSale infoSale;
        private cInfoScale infoScale;
        private cScaleConfGeneral confGeneral;
        private cScaleConfAdjustment confAdjustment;
        private cScaleConfCalibration confCalibration;
        private cScaleConfDivisions confDivisions;

        /// <summary>
        /// Last product accepted by UpdateData(string, Product) and reset by ResetProduct.
        /// Transaction falls back to a clone of it when ts_client.DataRead is false, and both
        /// SetFixedProduct and Transaction compare against it to keep a preset tare.
        /// </summary>
        private cInfoSale.Product product;
        /// <summary>
        /// Sale built by the most recent Transaction, or null after a failed freeze. Callers
        /// receive the same reference through the out parameter.
        /// </summary>
        private cInfoSale.Sale sale;

        private Product lastProductInfo;

        protected int Div1 = 0;

        /// <summary>
        /// Unit price in ten-thousandths, since getParametersUpdateData divides it by 10000 (125000
        /// becomes 12.5). long.MinValue means no price has been set, and any negative value is sent
        /// as 0.
        /// </summary>
        private long unitPrice = long.MinValue;
        private bool firstThreadAutomaticWeighingEnabled = true;
        private bool automaticWeighingEnabled ;
        /// <summary>
        /// Name, type, tare, quantity and fixed weight of the product set by SendProduct;
        /// getParametersUpdateData turns them into the updateData string. Type W is sent as is, FW
        /// is converted into a unit sale, and UW is sent as U.
        /// </summary>
        private string productName = "";
        private string productType = "W"; //FW , U, UW

        /// <summary>
        /// Tare in thousandths of the weight unit: 250 is sent as 0.25 after rounding. Zero means
        /// no preset tare.
        /// </summary>
        private int productTare = 0;
        /// <summary>
        /// Item count sent for unit products. SendProduct fills it from Product.Weight for U and UW
        /// types and sets it to 1 for the rest, and an FW conversion in getParametersUpdateData
        /// sets it to 1 again.
        /// </summary>
        private int productQuantity = 1;
        /// <summary>
        /// Fixed weight in thousandths, used only for FW products: 500 stands for 0.5 when the
        /// price is multiplied out.
        /// </summary>
        private int productFixedWeight = 0;
        /// <summary>
        /// Sent as 1 or 0 in the slot after the quantity in the updateData string.
        /// </summary>
        private bool productHundredGr = false;
        private bool fixedProduct = false;
        /// <summary>
        /// Set by SendProduct to whether the product carried a positive tare.
        /// </summary>
        private bool sendPluTare = false;
        /// <summary>
        /// Set by GetScaleInfo when the firmware business version is 9 or more. GenericDirectIO
        /// command 300 then waits up to one second for a tare reading before returning it.
        /// </summary>
        private bool isfast;

        /// <summary>
        /// OIML flag from parameter 0_5_1. It stays 1 until GetConfAdjustment or GetConfCalibration
        /// reads the parameter; IsOIMLDevice writes its out parameter, not this field.
        /// </summary>
        private int isOIML = 1;

        /// <summary>
        /// Enables the extra step that lowers the weight-limit digit count according to the minimum
        /// division. GetScaleInfo clears it in test-adjust mode on business versions 6 or below,
        /// and this class does not set it back to true.
        /// </summary>
        private bool significantZeros = true;

        /// <summary>
        /// Folder holding ts_client.dll. It is fetched once from ts_client.GetSolutionPath and
        /// always stored with a trailing backslash.
        /// </summary>
        private string solutionPath = string.Empty;
        /// <summary>
        /// Milliseconds the weight must stay stable before a weighed transaction. int.MinValue
        /// marks it as not yet read from the configuration file.
        /// </summary>
        private int timeStableBeforeTransaction = int.MinValue;

        public int IsOIML
        {
            get { return isOIML; }
        }

        /// <summary>
        /// Builds the configuration and product caches immediately, so product and the conf objects
        /// exist before any method uses them.
        /// </summary>
        public cWeight()
        {
            InitStructures();
        }

        ~cWeight()
        {
        }

        /// <summary>
        /// infoScale is taken from cInfoScale.getInstance rather than created here; GetScaleInfo
        /// writes into it and hands it back through its out parameter. Every other cache is a new
        /// instance owned by this object.
        /// </summary>
        private void InitStructures()
        {
            infoSale = new cInfoSale();
            infoScale = cInfoScale.getInstance();
            confGeneral = new cScaleConfGeneral();
            confAdjustment = new cScaleConfAdjustment();
            confCalibration = new cScaleConfCalibration();
            confDivisions = new cScaleConfDivisions();
            product = new cInfoSale.Product();
            sale = new cInfoSale.Sale();
        }

        #region Metodos Eeditados

        /// <summary>
        /// Thin private wrapper used by the public RefreshConfFromEEPROM(bool) after its busy
        /// check.
        /// </summary>
        private int RefreshConfFromEEPROM()
        {
            return sc_refreshConfFromEEPROM();
        }

        /// <summary>
        /// Sends updateScaleConf with a count-prefixed key=value list and reduces the reply to a
        /// code. The code is SUCCESS when result is anything but TS_FAILED, the numeric error when
        /// it is TS_FAILED, and DevicesCommunication.FAILED when the reply is null or has no result
        /// key. SetConfCalibration and EraseItemAfterSell write through it.
        /// </summary>
        private int UpdateScaleConf(string _parameters)
        {          
            int result = ScaleConst.SUCCESS;            
            Dictionary<string, string> response = DevicesCommunication.EjecutarComando("updateScaleConf", _parameters);
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        // The device error string must be an integer, or Convert.ToInt32 throws
                        // FormatException. Without an error key the code stays ScaleConst.FAILED.
                        result = Convert.ToInt32(response["error"]);
                    }
                    SimpleLogger.Logger.Error("UpdateScaleConf response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("UpdateScaleConf response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Requests the values of the listed parameter keys with getScaleConf. The reply dictionary
        /// is handed to the caller through _result even on failure, and the return code follows the
        /// same rules as UpdateScaleConf. Callers read keys only after a SUCCESS return.
        /// </summary>
        internal int GetScaleConf(string _parameters, out Dictionary<string, string> _result)
        {
            int result = DevicesCommunication.SUCCESS;
            _result = new Dictionary<string, string>();
            _result = DevicesCommunication.EjecutarComando("getScaleConf", _parameters, true);
            if (_result != null && _result.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(_result["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (_result.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(_result["error"]);
                    }
                    SimpleLogger.Logger.Error("GetScaleConf response error[" + _result["error"] + "][" + ExceptionsScale.getErrorMessage(_result["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("GetScaleConf response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }

        #endregion

        #region Metodos Originales de SC

        /// <summary>
        /// Asks the device to reload its configuration from EEPROM. ExitAdjust and the error path
        /// of AdjustZero call it directly, outside any busy check.
        /// </summary>
        private int sc_refreshConfFromEEPROM()
        {
            SimpleLogger.Logger.Trace("sc_refreshConfFromEEPROM");
            int result = ScaleConst.SUCCESS;
            Dictionary<string, string> response = DevicesCommunication.EjecutarComando("refreshConfFromEEPROM", "");
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    SimpleLogger.Logger.Error("RefreshConfFromEEPROM response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("RefreshConfFromEEPROM response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Each of the adjustment helpers from here on sends one command and returns the raw reply,
        /// logging when an error key is present. They never convert the reply to a code, so
        /// StartAdjust, AdjustWeight and AdjustZero decide what counts as failure.
        /// </summary>
        private Dictionary<string, string> sc_zeroAdjustment()
        {
            Dictionary<string, string> result = DevicesCommunication.EjecutarComando("zeroAdjustment", "");
            if (result != null && result.ContainsKey("error"))
            {
                SimpleLogger.Logger.Error("ZeroAdjustment response error[" + result["error"] + "][" + ExceptionsScale.getErrorMessage(result["error"]) + "]");
            }
            return result;
        }

        private Dictionary<string, string> sc_startAdjustment()
        {
            Dictionary<string, string> result = DevicesCommunication.EjecutarComando("startAdjustment", "");
            if (result != null && result.ContainsKey("error"))
            {
                SimpleLogger.Logger.Error("sc_startAdjustment response error[" + result["error"] + "][" + ExceptionsScale.getErrorMessage(result["error"]) + "]");
            }
            return result;
        }

        /// <summary>
        /// Leaves adjustment mode on the device. ExitAdjust, the third step of AdjustWeight and the
        /// error path of AdjustZero all send it.
        /// </summary>
        private Dictionary<string, string> sc_exitAdjustment()
        {
            SimpleLogger.Logger.Trace("Scale exitAdjustment");
            Dictionary<string, string> result = DevicesCommunication.EjecutarComando("exitAdjustment", "");
            if (result != null && result.ContainsKey("error"))
            {
                SimpleLogger.Logger.Error("ExitAdjustment response error[" + result["error"] + "][" + ExceptionsScale.getErrorMessage(result["error"]) + "]");
            }
            return result;
        }

        private Dictionary<string, string> sc_weightAdjustment()
        {
            SimpleLogger.Logger.Trace("Scale sc_weightAdjustment");

            Dictionary<string, string> result = DevicesCommunication.EjecutarComando("weightAdjustment", "");
            if (result != null && result.ContainsKey("error"))
            {
                SimpleLogger.Logger.Error("sc_weightAdjustment response error[" + result["error"] + "][" + ExceptionsScale.getErrorMessage(result["error"]) + "]");
            }
            return result;
        }

        private Dictionary<string, string> sc_saveAdjustment()
        {
            SimpleLogger.Logger.Trace("Scale sc_saveAdjustment");

            Dictionary<string, string> result = DevicesCommunication.EjecutarComando("saveAdjustment", "");
            if (result != null && result.ContainsKey("error"))
            {
                SimpleLogger.Logger.Error("sc_saveAdjustment response error[" + result["error"] + "][" + ExceptionsScale.getErrorMessage(result["error"]) + "]");
            }
            return result;
        }

        /// <summary>
        /// Used by AdjustWeight with the argument 1, after the adjustment has been saved and
        /// adjustment mode left.
        /// </summary>
        private Dictionary<string, string> sc_updateScaleConfEEPROM(string parameters)
        {
            SimpleLogger.Logger.Trace("Scale sc_updateScaleConfEEPROM");

            Dictionary<string, string> result = DevicesCommunication.EjecutarComando("updateScaleConfEEPROM", parameters);
            if (result != null && result.ContainsKey("error"))
            {
                SimpleLogger.Logger.Error("sc_updateScaleConfEEPROM response error[" + result["error"] + "][" + ExceptionsScale.getErrorMessage(result["error"]) + "]");
            }
            return result;
        }

        private Dictionary<string, string> sc_updateScaleConf(string parameters)
        {
            Dictionary<string, string> result = DevicesCommunication.EjecutarComando("updateScaleConf", parameters);
            if (result != null && result.ContainsKey("error"))
            {
                SimpleLogger.Logger.Error("UpdateScaleConf response error[" + result["error"] + "][" + ExceptionsScale.getErrorMessage(result["error"]) + "]");
            }
            return result;
        }

        /// <summary>
        /// Sends updateData with a ready-made parameter string and returns the raw reply.
        /// UpdateData() and the stability wait in isWeightStable call it, and the wait may call it
        /// about every ten milliseconds.
        /// </summary>
        private Dictionary<string, string> sc_updateData(string parames)
        {
            Dictionary<string, string> result = null;
            try
            {
                changePowerState = PosConst.POS_PS_ONLINE;
                // An empty string never reaches the device. The returned dictionary holds only
                // error=TS_FAILED and no result key, which UpdateData() then reports as
                // DevicesCommunication.FAILED.
                if (string.Equals(parames, string.Empty))
                {
                    SimpleLogger.Logger.Error("sc_updateData parameters not OK parames[" + parames + "]");
                    result = new Dictionary<string, string>();
                    result["error"] = DevicesCommunication.TS_FAILED;
                    return result;
                }
                result = DevicesCommunication.EjecutarComando("updateData", parames);
                if (result != null && result.ContainsKey("error"))
                {
                    SimpleLogger.Logger.Error("UpdateData response error[" + result["error"] + "][" + ExceptionsScale.getErrorMessage(result["error"]) + "]");
                }
                return result;
            }
            catch (Exception ex)
            {
                // A communication exception marks the power state offline, is logged and is
                // rethrown to the caller.
                changePowerState = PosConst.POS_E_OFFLINE;
                SimpleLogger.Logger.Error("UpdateData -> 'exit' sent error: " + ex.Message);
                throw ex;
            }
        }
		
        /// <summary>
        /// Puts the device into adjustment mode and converts the reply to a code. Unlike
        /// UpdateScaleConf, a missing reply or result key gives ScaleConst.FAILED here.
        /// ZeroAdjustment stops when this does not return SUCCESS.
        /// </summary>
        private int StartAdjust()
        {
            int result = ScaleConst.SUCCESS;
            Dictionary<string, string> response = sc_startAdjustment();
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    SimpleLogger.Logger.Trace("Error StartAdjust: [" + result.ToString() + "]");
                }
            }
            else
            {
                result = ScaleConst.FAILED;
                SimpleLogger.Logger.Trace("StartAdjust response error");
            }
            return result;
        }
        /// <summary>
        /// Completes a weight adjustment in four device steps: weightAdjustment, saveAdjustment,
        /// exitAdjustment and updateScaleConfEEPROM 1. The first step whose result is TS_FAILED has
        /// its numeric error returned, and the remaining steps are skipped. After all four it
        /// derives a decimal-digit limit and writes an activity record through atf from the cached
        /// confCalibration, confDivisions and confAdjustment, so a configuration read must have
        /// filled them first.
        /// </summary>
        private int AdjustWeight()
        {
            SimpleLogger.Logger.Trace("AdjustWeight");
            int result = ScaleConst.SUCCESS;
            try
            {
                Dictionary<string, string> response = sc_weightAdjustment();
                // Only an explicit TS_FAILED result stops the sequence; a null reply or one
                // without a result key lets the next step run. The three checks that follow use
                // the same rule.
                if (response != null && response.ContainsKey("result")
                   && string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    return result;
                }
                response = sc_saveAdjustment();
                if (response != null && response.ContainsKey("result")
                   && string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    return result;
                }

                response = sc_exitAdjustment();
                if (response != null && response.ContainsKey("result")
                   && string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    return result;
                }
                // Reached only after adjustment mode has been left; the same stop-on-failure rule
                // applies.
                response = sc_updateScaleConfEEPROM("1");
                if (response != null && response.ContainsKey("result")
                    && string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    return result;
                }

                // Digit limit sent in the activity record. It starts at 3 and is lowered by the
                // capacity checks below: a table row whose column 4 is 1500 makes it 1, a column 4
                // of 150 makes it 2, and anything below 100 keeps 3.
                string conf_WEIGHTLIM = "3";
                // Cell types below 2 take their limits from the weightRanges row chosen by the
                // last configuration read. confCalibration.RangeIndex must therefore be a valid
                // row index here, since -1 would make the array access throw.
                if (confCalibration.CellType < 2)
                {
                    // Aplicar bloqueo número de decimales
                    if (ScaleConsTech.weightRanges[confCalibration.RangeIndex, 4] >= 1000)
                    {
                        // Frenando por debajo de 10 no se puede poner más dígitos
                        conf_WEIGHTLIM = "1";
                    }
                    else if (ScaleConsTech.weightRanges[confCalibration.RangeIndex, 4] >= 100)
                    {
                        // Frenando por debajo de 100 no se puede poner más dígitos
                        conf_WEIGHTLIM = "2";
                    }

                    // Further lowering by the row's column 1 value. A limit of 2 becomes 1 when
                    // column 1 is 100 or more, and a limit of 1 (including one just lowered)
                    // becomes 0 when it is 1000 or more. For example, 2 with column 1 at 1000
                    // falls to 1 and then to 0.
                    if (significantZeros)
                    {
                        // Nueva comprobación porque hay que bloquear los decimales en funcion de la division (peso mínimo=paso mínimo)
                        if (conf_WEIGHTLIM == "2" && ScaleConsTech.weightRanges[confCalibration.RangeIndex, 1] >= 100)
                        {
                            conf_WEIGHTLIM = "1";
                        }
                        if (conf_WEIGHTLIM == "1" && ScaleConsTech.weightRanges[confCalibration.RangeIndex, 1] >= 1000)
                        {
                            conf_WEIGHTLIM = "0";
                        }
                    }
                }
                else
                {
                    // Aplicar bloqueo número de decimales
                    long product = confDivisions.Div1 * confDivisions.Step1; // First range
                    // For other cell types the capacity is divisions times step. With two ranges,
                    // cell type 2 adds the second range's product, while any higher type uses the
                    // second range alone. Example: Div1 3000 and Step1 5 give 15000, which is
                    // below 100000, so the limit stays 3.
                    if (confCalibration.RangeNum == 2)
                    {
                        if (confCalibration.CellType == 2)
                        {
                            product += confDivisions.Div2 * confDivisions.Step2; // Add second range
                        }
                        else
                        {
                            product = confDivisions.Div2 * confDivisions.Step2; // Second range only
                        }
                    }
                    // Thresholds on the computed capacity: 1000000 or more gives 1, and 100000 or
                    // more gives 2. Div1 3000 with Step1 50 gives 150000, so the limit is 2; Step1
                    // is below 100, so the check below leaves it at 2.
                    if (product >= 1000000)
                    {
                        // Frenando por debajo de 10 no se puede poner más dígitos
                        conf_WEIGHTLIM = "1";
                    }
                    else if (product >= 100000)
                    {
                        // Frenando por debajo de 100 no se puede poner más dígitos
                        conf_WEIGHTLIM = "2";
                    }

                    // Same lowering rule as above, but driven by the first range's step: 100 or
                    // more turns 2 into 1, and 1000 or more turns 1 into 0.
                    if (significantZeros)
                    {
                        // Nueva comprobación porque hay que bloquear los decimales en funcion de la division (peso mínimo=paso mínimo)
                        if (conf_WEIGHTLIM == "2" && confDivisions.Step1 >= 100)
                        {
                            conf_WEIGHTLIM = "1";
                        }
                        if (conf_WEIGHTLIM == "1" && confDivisions.Step1 >= 1000)
                        {
                            conf_WEIGHTLIM = "0";
                        }
                    }
                }

                // Symbol passed as the last activity value, chosen from confCalibration.Unit: 0 is
                // g, 1 is lb, 2 is the Cyrillic symbol and 3 is kg. Any other value keeps the
                // initial g.
                string unitSym = "g";
                switch (confCalibration.Unit)
                {
                    case 0:
                        unitSym = "g";
                        break;
                    case 1:
                        unitSym = "lb";
                        break;
                    case 2:
                        unitSym = "Г";
                        break;
                    case 3:
                        unitSym = "kg";
                        break;
                }
                // Activity code 21 is written when the cached OIML flag is 0, and 01 otherwise.
                // Both carry the currency symbol, the unit symbol, the digit limit and the symbol
                // from the switch.
                if (confAdjustment.IsOIML == 0)
                {
                    atf.writeActivity("21", new string[] { confAdjustment.CurrencySimbol, confCalibration.UnitSymbol, conf_WEIGHTLIM, unitSym });
                }
                else
                {
                    atf.writeActivity("01", new string[] { confAdjustment.CurrencySimbol, confCalibration.UnitSymbol, conf_WEIGHTLIM, unitSym });
                }
                return result;
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Trace("Scale.weightAdjustment: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Sends the zero adjustment after StartAdjust has opened adjustment mode. A reply whose
        /// result is TS_FAILED returns its numeric error; any other reply, including null, returns
        /// SUCCESS.
        /// </summary>
        private int AdjustZero()
        {
            SimpleLogger.Logger.Trace("AdjustZero");
            int result = ScaleConst.SUCCESS;

            try
            {
                changePowerState = PosConst.POS_PS_ONLINE;
                Dictionary<string, string> response = sc_zeroAdjustment();
                if (response != null && response.ContainsKey("result") && string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    return result;
                }
                else
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                // On an exception the device is taken out of adjustment mode and its configuration
                // reloaded from EEPROM, and then the original exception is rethrown. If either of
                // those calls throws, that newer exception is the one the caller sees.
                result = ScaleConst.FAILED;
                sc_exitAdjustment();
                sc_refreshConfFromEEPROM();
                changePowerState = PosConst.POS_PS_OFF_OFFLINE;
                throw ex;
            }
        }

        /// <summary>
        /// Leaves adjustment mode and, when refresh is true, reloads the EEPROM configuration and
        /// then removes the current tare. The replies are not inspected, so the method returns
        /// SUCCESS unless a call throws.
        /// </summary>
        private int ExitAdjust(bool refresh)
        {
            SimpleLogger.Logger.Trace("ExitAdjust");
            int result = ScaleConst.SUCCESS;
            try
            {
                sc_exitAdjustment();

                if (refresh)
                {
                    sc_refreshConfFromEEPROM();

                    // Borrar la tara en curso
                    sc_removeTare();
                }
                return result;
            }
            catch(Exception ex)
            {
                SimpleLogger.Logger.Trace("Scale.ExitAdjust: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Builds the updateData string from the SendProduct fields in the order type, price, tare,
        /// quantity, hundred-gram flag, display mode GU and a product_name entry. SetFixedProduct()
        /// sends the same string through setFixedProduct. Prices pass through
        /// ExceptionsScale.checkExceptionPrice before they are used.
        /// </summary>
        private string getParametersUpdateData()
        {
            SimpleLogger.Logger.Trace("getParametersUpdateData");
            string parametros = "";
            string additionalData = "product_name:" + productName;

            // Negative prices, including the long.MinValue default meaning no price, are sent as
            // 0.
            long cost = unitPrice;
            if (cost < 0)
            {
                cost = 0;
            }

            string type = productType;
            // A fixed-weight product is sold as one unit whose price is the per-weight price times
            // the weight. Example: cost 125000 is 12.5 and fixed weight 500 is 0.5, so the unit
            // price becomes 6.25 and cost 62500, assuming the rounding helpers leave these values
            // unchanged. The display entries added to additionalData keep the per-weight price,
            // the weight and the total, labelled with type W.
            if (string.Equals(type, "FW", StringComparison.OrdinalIgnoreCase))
            {
                // This local double hides the unitPrice field for the rest of the block; the field
                // itself is not changed.
                double unitPrice = cost / 10000.0;
                unitPrice = FormatedNumbersUtil.roundPrice(unitPrice);
                double amount = productFixedWeight / 1000.0;
                amount = FormatedNumbersUtil.roundWeight(amount);

                double total = amount * unitPrice;
                total = FormatedNumbersUtil.roundPrice(total);

                additionalData += "<,>action:fixed_product<,>d_amount:" + FormatedNumbersUtil.getFormatedWeightToApplication(amount) + "<,>d_price:" + FormatedNumbersUtil.getFormatedPriceToApplication(unitPrice) + "<,>d_total:" + FormatedNumbersUtil.getFormatedPriceToApplication(total) + "<,>d_type:W";
                // From here the product is sent as a unit sale of one item, and this also
                // overwrites the productQuantity field.
                type = "U";
                productQuantity = 1;
                unitPrice = unitPrice * (productFixedWeight / 1000.0);
                unitPrice = FormatedNumbersUtil.roundPrice(unitPrice);
                ExceptionsScale.checkExceptionPrice(unitPrice); 
                cost = Convert.ToInt64(Math.Round(unitPrice * 10000));
            }
            else if (string.Equals(type, "UW", StringComparison.OrdinalIgnoreCase))
            {
                type = "U";
            }

            // An empty or null type is sent as W.
            if (string.IsNullOrEmpty(type))
            {
                parametros += "W";
            }
            else
            {
                parametros += type;
            }

            // The final price, still in ten-thousandths, is rounded and validated again, so an FW
            // conversion is checked both before and after it is written back to cost.
            double finalUnitPrice = cost / 10000.0;            
            finalUnitPrice = FormatedNumbersUtil.roundPrice(finalUnitPrice);            
            ExceptionsScale.checkExceptionPrice(finalUnitPrice);
            parametros += " " + FormatedNumbersUtil.getFormatedPriceToApplication(finalUnitPrice);

            // Tare in thousandths becomes weight units: 250 gives 0.25 before formatting.
            double tare = productTare / 1000.0;
            tare = FormatedNumbersUtil.roundWeight(tare);
            parametros += " " + FormatedNumbersUtil.getFormatedWeightToApplication(tare);
            parametros += " " + productQuantity.ToString();
            if (productHundredGr)
            {
                parametros += " 1";
            }
            else
            {
                parametros += " 0";
            }
            // Display mode slot. This builder always sends GU, the same mode ResetProduct stores.
            parametros += " GU";
            // additionalData follows the display mode and separates its name:value entries with
            // <,>, for example product_name:Apples<,>action:fixed_product for an FW product.
            parametros += " " + additionalData;

            SimpleLogger.Logger.Trace("parameters[" + parametros + "]");
            return parametros;
        }

        /// <summary>
        /// Asks the device to fix the current tare. A failed result uses
        /// DevicesCommunication.FAILED as its fallback code instead of ScaleConst.FAILED, and the
        /// numeric error replaces it when present.
        /// </summary>
        private int sc_setFixedTare()
        {
            SimpleLogger.Logger.Trace("sc_setFixedTare");
            int result = ScaleConst.SUCCESS;
            Dictionary<string, string> response = DevicesCommunication.EjecutarComando("setFixedTare", "");
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = DevicesCommunication.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    SimpleLogger.Logger.Error("sc_setFixedTare response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("sc_setFixedTare response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Sends a manual tare value that SetManualTare has already formatted with a dot as the
        /// decimal separator. Reply handling matches UpdateScaleConf.
        /// </summary>
        private int sc_setManualTare(string _tare)
        {
            SimpleLogger.Logger.Trace("sc_setManualTare[" + _tare + "]");
            int result = ScaleConst.SUCCESS;
            Dictionary<string, string> response = DevicesCommunication.EjecutarComando("setManualTare", _tare);
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    SimpleLogger.Logger.Error("sc_setManualTare response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("sc_setManualTare response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Sends setWeightAsTare with no arguments; reply handling matches UpdateScaleConf.
        /// </summary>
        private int sc_setWeightAsTare()
        {
            SimpleLogger.Logger.Trace("sc_setWeightAsTare");
            int result = ScaleConst.SUCCESS;
            Dictionary<string, string> response = DevicesCommunication.EjecutarComando("setWeightAsTare", "");
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    SimpleLogger.Logger.Error("sc_setWeightAsTare response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("sc_setWeightAsTare response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }
        
        /// <summary>
        /// Clears the tare on the device. RemoveTare and the refresh path of ExitAdjust call it,
        /// and only RemoveTare acts on the result.
        /// </summary>
        private int sc_removeTare()
        {
            SimpleLogger.Logger.Trace("sc_removeTare");
            int result = ScaleConst.SUCCESS;
            Dictionary<string, string> response = DevicesCommunication.EjecutarComando("removeTare", "");
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    SimpleLogger.Logger.Error("sc_removeTare response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("sc_removeTare response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Zeroes the scale; reply handling matches UpdateScaleConf.
        /// </summary>
        private int sc_zero()
        {
            SimpleLogger.Logger.Trace("sc_zero");
            int result = ScaleConst.SUCCESS;
            Dictionary<string, string> response = DevicesCommunication.EjecutarComando("zero", "");
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    SimpleLogger.Logger.Error("Zero response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("Zero response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Clears the product loaded on the device. ResetProduct returns this code, and SendProduct
        /// ignores any exception it throws.
        /// </summary>
        private int sc_resetProduct()
        {
            SimpleLogger.Logger.Trace("ResetProduct");
            int result = ScaleConst.SUCCESS;
            Dictionary<string, string> response = DevicesCommunication.EjecutarComando("resetProduct", "");
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    // Device error 102 is reported to callers as SUCCESS and is not logged; every
                    // other error code is returned as is.
                    if (result == 102)
                    {
                        return ScaleConst.SUCCESS;
                    }
                    SimpleLogger.Logger.Error("ResetProduct response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("ResetProduct response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Sends setFixedProduct with a prepared parameter string. Unlike the plain command
        /// wrappers, an exception here marks the power state offline and is logged before being
        /// rethrown.
        /// </summary>
        private int sc_setFixedProduct(string parames)
        {
            int result = ScaleConst.SUCCESS;
            try
            {
                Dictionary<string, string> response = DevicesCommunication.EjecutarComando("setFixedProduct", parames);
                if (response != null && response.ContainsKey("result"))
                {
                    // Comprobar si ha habido errores
                    if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (response.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(response["error"]);
                        }
                        SimpleLogger.Logger.Error("SetFixedProduct response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("SetFixedProduct response error");
                    result = DevicesCommunication.FAILED;
                }
                return result;
            }
            catch (Exception ex)
            {
                changePowerState = PosConst.POS_E_OFFLINE;
                SimpleLogger.Logger.Error("SetFixedProduct -> 'exit' sent error: " + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Sends freezeScale with the transaction parameter string and passes the reply dictionary
        /// to Transaction through _result. Transaction reads the frozen sale values from it only
        /// after a SUCCESS return.
        /// </summary>
        private int sc_freezeScale(string _parames, out Dictionary<string, string> _result)
        {
            _result = null;
            int result = ScaleConst.SUCCESS;
            try
            {
                _result = DevicesCommunication.EjecutarComando("freezeScale", _parames, true);
                if (_result != null && _result.ContainsKey("result"))
                {
                    // Comprobar si ha habido errores
                    if (string.Equals(_result["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        if (_result.ContainsKey("error"))
                        {
                            result = Convert.ToInt32(_result["error"]);
                        }
                        SimpleLogger.Logger.Error("FreezeScale response error[" + _result["error"] + "][" + ExceptionsScale.getErrorMessage(_result["error"]) + "]");
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("FreezeScale response error]");
                    result = DevicesCommunication.FAILED;
                }
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown here. The method returns the numeric error from any
                // reply already received, or -1 when there is none, so Transaction sees a failure
                // code instead of an exception.
                changePowerState = PosConst.POS_E_OFFLINE;
                SimpleLogger.Logger.Error("FreezeScale -> 'exit' sent error: " + ex.Message);
                if (_result != null && _result.ContainsKey("error"))
                {
                    result = Convert.ToInt32(_result["error"]);
                }
                else
                {
                    result = -1;
                }
                return result;
            }
        }

        /// <summary>
        /// Releases a fixed tare; it is reached through GenericDirectIO command 10. As in
        /// sc_setFixedTare, the failure fallback is DevicesCommunication.FAILED.
        /// </summary>
        private int sc_unFixTare()
        {
            SimpleLogger.Logger.Trace("sc_UnFixTare");
            int result = ScaleConst.SUCCESS;
            Dictionary<string, string> response = DevicesCommunication.EjecutarComando("unFixTare", "");
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = DevicesCommunication.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    SimpleLogger.Logger.Error("sc_unFixTare response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("sc_unFixTare response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Waits until the weight has been stable for timeStableBeforeSell milliseconds, counting
        /// from ts_client.LastUnstableWeight. It returns 0 once the weight is stable, or 104 when
        /// the wait times out. While waiting it keeps the message loop running and, when
        /// ts_client.IsItem is false, resends parames through updateData on every pass.
        /// </summary>
        private int isWeightStable(int timeStableBeforeSell, int timeout, string parames)
        {
            TimeSpan timeDiff = DateTime.Now - ts_client.LastUnstableWeight;
            int timeStable;
            // Part of the required stable time may already have passed. Example: with 1000 ms
            // required and the last unstable reading 300 ms ago, 700 ms remain. If that reading
            // was 1500 ms ago, nothing remains and the method returns 0 without waiting.
            if (timeDiff.TotalMilliseconds > timeStableBeforeSell)
            {
                timeStable = 0;
            }
            else
            {
                timeStable = timeStableBeforeSell - ((int)timeDiff.TotalMilliseconds);
            }
            if (timeStable > 0)
            {
                // Flags the wait through ts_client.IsCheckingStable; the flag is cleared after the
                // loop.
                ts_client.IsCheckingStable = true;

                // The overall limit is the full stable time plus the extra timeout: with 1000 ms
                // and the 4000 ms that Transaction passes, the loop gives up after 5000 ms.
                int timeOut = timeStableBeforeSell + timeout;
                Stopwatch stopwatchTime = new Stopwatch();
                bool isStable = false;

                Stopwatch stopwatchTimeOut = new Stopwatch();

                stopwatchTime.Start();
                stopwatchTimeOut.Start();
                do
                {
                    // Any unstable reading restarts the count and requires the full stable time
                    // again, not just the remainder computed above.
                    if (!ts_client.IsStable)
                    {
                        // Reiniciar el crono
                        timeStable = timeStableBeforeSell;
                        stopwatchTime.Reset();
                        stopwatchTime.Start();
                    }
                    if (stopwatchTime.Elapsed.TotalMilliseconds >= timeStable)
                    {
                        isStable = true;
                        break;
                    }
                    // This can send updateData about every 10 ms for the whole wait; each call
                    // goes through sc_updateData and can throw out of this method.
                    if (!ts_client.IsItem)
                    {
                        sc_updateData(parames);
                    }
                    // DoEvents keeps the Windows Forms message loop running during this blocking
                    // wait, and the 10 ms sleep limits how often the loop polls.
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(10);
                }
                while (stopwatchTimeOut.Elapsed.TotalMilliseconds < timeOut);

                stopwatchTimeOut.Stop();
                stopwatchTime.Stop();
                ts_client.IsCheckingStable = false;

                // Transaction returns this code unchanged when the weight did not settle in time.
                if (!isStable)
                {
                    return 104;
                }
            }
            return 0;
        }
        /// <summary>
        /// Records the division setup as a single line in tmp\divRange.txt on the drive the
        /// application started from, replacing any earlier content. Errors are logged and
        /// swallowed, so a failed write never stops the configuration read that called it.
        /// </summary>
        private void WriteDiv2File(int mode, int rangeNum, int div1, int step1, int div2, int step2)
        {
            try
            {
                // GetPathRoot of a startup path such as C:\App gives C:\, so the file ends up as
                // C:\tmp\divRange.txt; the folder is created when missing.
                string drive = Path.GetPathRoot(Application.StartupPath);
                if (!drive.EndsWith("\\"))
                {
                    drive += "\\";
                }
                drive += "tmp";
                if (!Directory.Exists(drive))
                {
                    Directory.CreateDirectory(drive);
                }
                drive += "\\divRange.txt";
                // The line holds six integers separated by semicolons, for example 2;1;3000;5;0;0.
                // Table-based cell types write their cell type followed by five zeros.
                StreamWriter file = new StreamWriter(drive, false, Encoding.Default);
                // Format -> mode;rangeNum;div1;step1;div2;step2
                file.WriteLine(mode.ToString() + ";" + rangeNum.ToString() + ";" + div1.ToString() + ";" + step1.ToString() + ";" + div2.ToString() + ";" + step2.ToString());
                file.Close();
                file.Dispose();
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error(ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Marks the object idle without contacting the device and returns 0.
        /// </summary>
        public int Open()
        {
            SimpleLogger.Logger.Trace("Weight.Open");

            int retVal = 0;

            SimpleLogger.Logger.Trace("--TODO Obtener datos. Inicialiar las variables.");
            state = ScaleConst.POS_S_IDLE;

            return retVal;
        }

        /// <summary>
        /// Marks the object closed without contacting the device and returns 0.
        /// </summary>
        public int Close()
        {
            SimpleLogger.Logger.Trace("Weight.Close");

            int retVal = 0;

            SimpleLogger.Logger.Trace("--TODO limpiar las variables.");
            state = ScaleConst.POS_S_CLOSED;

            return retVal;
        }

        /// <summary>
        /// Refreshes IsSealed through GetConfGeneral and returns it. The configuration that comes
        /// back is discarded, and if GetConfGeneral refuses because the state is busy, the previous
        /// seal value is returned unchanged.
        /// </summary>
        public bool CheckSeal()
        {
            cScaleConfGeneral setupInfo = new cScaleConfGeneral();
            GetConfGeneral(out setupInfo);
            return isSealed;
        }

        /// <summary>
        /// Only logs: no exit command is sent to the device, and the result is always SUCCESS.
        /// </summary>
        public int Exit()
        {
            int retVal = ScaleConst.SUCCESS;
            string command = "exit";

            SimpleLogger.Logger.Trace("Exit: [" + command + "]");
            return retVal;
        }

        /// <summary>
        /// Splits a raw OK or FAIL reply into a dictionary. For OK, the text after the first word
        /// goes to DevicesCommunication.GetHashMap and result is added as SUCCESS. A FAIL reply
        /// returns null, and a reply starting with any other word returns an empty dictionary.
        /// </summary>
        private Dictionary<string, string> TratarRespuesta(string _command, string _response)
        {
            Dictionary<string, string> resultado = new Dictionary<string, string>();
            // The split limit of 2 keeps everything after the first whitespace run together: "OK x
            // y" gives "OK" and "x y".
            string[] temp = Globals.rgxWhiteSpace.Split(_response.Trim(), 2);
            if ( temp.Length == 0 )
            {
                SimpleLogger.Logger.Trace("Response from scale has incorrect format");
                return null;
            }
            if ("OK".CompareTo(temp[0]) == 0)
            {
                if (temp.Length > 1)
                {
                    resultado = DevicesCommunication.GetHashMap(_command, temp[1]);
                }

                resultado.Add("result", ScaleConst.SUCCESS.ToString());
            }
            else if ("FAIL".CompareTo(temp[0]) == 0)
            {
                resultado.Add("result", ScaleConst.TS_FAILED.ToString());
                if (temp.Length > 1)
                {
                    resultado.Add("error", temp[1]);
                }
                return null;
            }
            return resultado;
        }

        /// <summary>
        /// Reads the scale's general data with a raw getGeneralScaleData command and fills the
        /// shared infoScale with currency, unit, ranges, versions and symbols. It then works out
        /// the weightRanges row or division setup and writes the version marker and divRange files.
        /// Finally it decides the isfast and significant-zeros behaviour from the firmware version.
        /// State is busy during the call and idle afterwards.
        /// </summary>
        public int GetScaleInfo(out cInfoScale _infoScale)
        {
            SimpleLogger.Logger.Trace("GetScaleInfo");
            int result = ScaleConst.SUCCESS;
            _infoScale = cInfoScale.getInstance();
            try
            {
                state = PosConst.POS_S_BUSY;
                // Send GetInfoGeneral command
                string command = "getGeneralScaleData";
                string response = "";
                // A send result other than SUCCESS is returned as is, after the raw response is
                // logged.
                result = oComm.SendCommand(command, out response);

                if (result == ScaleConst.SUCCESS)
                {
                    SimpleLogger.Logger.Trace("GetScaleInfo response: [" + response + "]");
                    // A reply containing FAIL returns the number that follows the first word, for
                    // example "FAIL 12" returns 12. When that number is missing, not numeric or 0,
                    // FAILED is returned instead.
                    if (response.Contains("FAIL"))
                    {
                        string[] temp = Globals.rgxWhiteSpace.Split(response.Trim(), 2);
                        if (temp.Length > 1)
                        {
                            Int32.TryParse(temp[1], out result);
                        }
                        SimpleLogger.Logger.Trace("GetScaleInfo error: [" + response + "]");
                        if (result == 0)
                        {
                            result = ScaleConst.FAILED;
                        }
                        return result;
                    }
                    else if (response.Contains(" "))
                    {
                        // Replies with no space carry no data and return SUCCESS without touching
                        // infoScale. The values are parsed with int.Parse, so a non-numeric value
                        // throws and reaches the catch below.
                        Dictionary<string, string> respuesta = this.TratarRespuesta(command, response);
                        if (respuesta.ContainsKey("Currency"))
                        {
                            infoScale.Currency = int.Parse(respuesta["Currency"]);
                        }
                        if (respuesta.ContainsKey("Unit"))
                        {
                            infoScale.Unit = int.Parse(respuesta["Unit"]);
                        }
                        if (respuesta.ContainsKey("range_num"))
                        {
                            infoScale.RangeNum = int.Parse(respuesta["range_num"]);
                        }
                        if (respuesta.ContainsKey("disp_div_1"))
                        {
                            infoScale.Div1 = int.Parse(respuesta["disp_div_1"]);
                        }
                        if (respuesta.ContainsKey("disp_div_2"))
                        {
                            infoScale.Div2 = int.Parse(respuesta["disp_div_2"]);
                        }
                        if (respuesta.ContainsKey("max_weight"))
                        {
                            infoScale.MaxWeight = int.Parse(respuesta["max_weight"]);
                        }
                        if (respuesta.ContainsKey("w_second_range"))
                        {
                            infoScale.W_Second_Range = int.Parse(respuesta["w_second_range"]);
                        }
                        if (respuesta.ContainsKey("cell_type"))
                        {
                            infoScale.CellType = int.Parse(respuesta["cell_type"]);
                        }
                        // Formatear las variables para mostarlas en dos digitos DecToHex(version) "x.y" ChecksumToHex(CS) "abcd"
                        if (respuesta.ContainsKey("version"))
                        {
                            infoScale.ScaleVersion = respuesta["version"];
                        }
                        // The raw checksum and version are converted together by
                        // SystemFunctions.decToHexChecksum, whose three entries become
                        // ScaleVersion, ScaleChecksum and ScaleVersionAndChecksum. This happens
                        // only when EEPROM_CRC is present; otherwise the version stays as
                        // received.
                        if (respuesta.ContainsKey("EEPROM_CRC"))
                        {
                            infoScale.ScaleChecksum = respuesta["EEPROM_CRC"];
                            string[] convert = SystemFunctions.decToHexChecksum(infoScale.ScaleChecksum, infoScale.ScaleVersion);
                            infoScale.ScaleVersion = convert[0];
                            infoScale.ScaleChecksum = convert[1];
                            infoScale.ScaleVersionAndChecksum = convert[2];
                        }

                        if (respuesta.ContainsKey("weight_d_point"))
                        {
                            infoScale.WeightDecimalPoint = int.Parse(respuesta["weight_d_point"]);
                        }
                        if (respuesta.ContainsKey("price_d_point"))
                        {
                            infoScale.PriceDecimalPoint = int.Parse(respuesta["price_d_point"]);
                        }
                        if (respuesta.ContainsKey("EEPROM_backups"))
                        {
                            infoScale.ChecksumLastCalibration = int.Parse(respuesta["EEPROM_backups"]);
                        }
                        if (respuesta.ContainsKey("fw_version"))
                        {
                            infoScale.ScaleFirmwareVersion = int.Parse(respuesta["fw_version"]);
                        }
                        
                        // Eliminar si hay fichero y crearlo con la version
                        if (!Directory.Exists(@"C:\tmp"))
                        {
                            Directory.CreateDirectory(@"C:\tmp");
                        }
                        // Any earlier ver_* marker in the fixed C:\tmp folder is deleted before a
                        // new empty one is created; files that cannot be removed are skipped.
                        foreach (string backupFile in Directory.GetFiles(@"C:\tmp", "ver_*"))
                        {
                            try
                            {
                                System.IO.File.Delete(backupFile);
                            }
                            catch { }
                        }
                        // The marker name uses the firmware version padded to three digits,
                        // without its first digit: 109 gives ver_X09 and 5 gives ver_X05.
                        System.IO.File.Create(@"C:\tmp\ver_X" + infoScale.ScaleFirmwareVersion.ToString("000").Substring(1)).Close();

                        if (respuesta.ContainsKey("business_version"))
                        {
                            infoScale.ScaleBusinessVersion = int.Parse(respuesta["business_version"]);
                        }
                        string[] currencyUnitSymbols;
                        // This replaces result, so a failed symbol read becomes the method's
                        // return value even though the scale data was parsed. In that case the
                        // symbols fall back to kg and the current culture's currency symbol.
                        result = atf.readLastCurrencyUnitSymbols(out currencyUnitSymbols);
                        if (result == ScaleConst.SUCCESS)
                        {
                            // Currency 0 uses the stored symbol unless it is null or SINVALOR, in
                            // which case the current culture's symbol is used. Currency 1 is $,
                            // and other values leave the previous symbol.
                            switch (infoScale.Currency)
                            {
                                case 0:
                                    if (currencyUnitSymbols[0] == null || string.Equals(currencyUnitSymbols[0], "SINVALOR", StringComparison.OrdinalIgnoreCase))
                                    {
                                        infoScale.CurrencySymbol = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
                                    }
                                    else
                                    {
                                        infoScale.CurrencySymbol = currencyUnitSymbols[0];
                                    }
                                    break;
                                case 1:
                                    infoScale.CurrencySymbol = "$";
                                    break;
                            }
                            // Units 0 to 3 have fixed symbols here; any other unit takes the
                            // stored unit symbol.
                            switch (infoScale.Unit)
                            {
                                case 0:
                                    infoScale.UnitSymbol = "kg";
                                    break;
                                case 1:
                                    infoScale.UnitSymbol = "lb";
                                    break;
                                case 2:
                                    infoScale.UnitSymbol = "КГ";
                                    break;
                                case 3:
                                    infoScale.UnitSymbol = "t";
                                    break;
                                default:
                                    infoScale.UnitSymbol = currencyUnitSymbols[1];
                                    break;
                            }
                        }
                        else
                        {
                            SimpleLogger.Logger.Trace("GetScaleInfo.readLastCurrencyUnitSymbols error[" + result.ToString() + "]");
                            infoScale.UnitSymbol = "kg";
                            infoScale.CurrencySymbol = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
                        }
                        // Missing symbols and the SIN_VALOR marker are both shown as ---.
                        if (infoScale.UnitSymbol == null || string.Equals(infoScale.UnitSymbol, "SIN_VALOR", StringComparison.OrdinalIgnoreCase))
                        {
                            infoScale.UnitSymbol = "---";
                        }
                        if (infoScale.CurrencySymbol == null || string.Equals(infoScale.CurrencySymbol, "SIN_VALOR", StringComparison.OrdinalIgnoreCase))
                        {
                            infoScale.CurrencySymbol = "---";
                        }

                        // RangeIndex stays -1 when no weightRanges row matches. Cell types 2 and
                        // up always use row 0 and keep their divisions in confDivisions instead.
                        infoScale.RangeIndex = -1;
                        if (infoScale.CellType < 2)
                        {
                            // weightRanges.Length counts every cell of the two-dimensional table,
                            // so dividing by 6 gives the row count for a six-column table. The
                            // first matching row wins.
                            for (int i = 0; i < ScaleConsTech.weightRanges.Length / 6; i++)
                            {
                                // A two-range row matches when column 0 is 2 and columns 1 to 4
                                // equal Div1, Div2, W_Second_Range and MaxWeight. A single-range
                                // row matches when column 0 is 1, column 1 equals Div1 and column
                                // 3 equals MaxWeight.
                                if (infoScale.RangeNum == 2)
                                {
                                    if (ScaleConsTech.weightRanges[i, 0] != 2)
                                    {
                                        continue;
                                    }
                                    if (ScaleConsTech.weightRanges[i, 1] != infoScale.Div1)
                                    {
                                        continue;
                                    }
                                    if (ScaleConsTech.weightRanges[i, 2] != infoScale.Div2)
                                    {
                                        continue;
                                    }
                                    if (ScaleConsTech.weightRanges[i, 3] != infoScale.W_Second_Range)
                                    {
                                        continue;
                                    }
                                    if (ScaleConsTech.weightRanges[i, 4] != infoScale.MaxWeight)
                                    {
                                        continue;
                                    }
                                    infoScale.RangeIndex = i;
                                    break;
                                }
                                else
                                {
                                    if (ScaleConsTech.weightRanges[i, 0] != 1)
                                    {
                                        continue;
                                    }
                                    if (ScaleConsTech.weightRanges[i, 1] != infoScale.Div1)
                                    {
                                        continue;
                                    }
                                    if (ScaleConsTech.weightRanges[i, 3] != infoScale.MaxWeight)
                                    {
                                        continue;
                                    }
                                    infoScale.RangeIndex = i;
                                    break;
                                }
                            }
                            // Table-based cells write only the cell type followed by zeros to
                            // divRange.txt.
                            WriteDiv2File(infoScale.CellType, 0, 0, 0, 0, 0);
                        }
                        else
                        {
                            // Here the reported fields are taken as divisions and steps:
                            // W_Second_Range becomes Div1 and Div1 becomes Step1. With two ranges,
                            // MaxWeight and Div2 become Div2 and Step2; a single range sets the
                            // second pair to zero.
                            infoScale.RangeIndex = 0;
                            if (infoScale.RangeNum == 2)
                            {
                                confDivisions.Div1 = infoScale.W_Second_Range;
                                confDivisions.Step1 = infoScale.Div1;
                                confDivisions.Div2 = infoScale.MaxWeight;
                                confDivisions.Step2 = infoScale.Div2;
                            }
                            else
                            {
                                confDivisions.Div1 = infoScale.W_Second_Range;
                                confDivisions.Step1 = infoScale.Div1;
                                confDivisions.Div2 = 0;
                                confDivisions.Step2 = 0;
                            }
                            WriteDiv2File(infoScale.CellType, infoScale.RangeNum, confDivisions.Div1, confDivisions.Step1, confDivisions.Div2, confDivisions.Step2);
                        }
                        // The business version is the last two of the three padded digits:
                        // firmware 109 gives 09, so 9, and 5 gives 05, so 5.
                        string str_versBusiness = infoScale.ScaleFirmwareVersion.ToString("000").Substring(1, 2);
                        int versbusiness = 0;
                        Int32.TryParse(str_versBusiness, out versbusiness);
                        isfast = false;
                        // Applies only in test-adjust mode. Business versions above 6 query the
                        // OIML flag from the device and fall back to 1 when that query fails.
                        // Versions 6 and below turn off the significant-zero step used when
                        // computing the digit limit.
                        if (ts_client.IsTestAdj) //Sólo en Test ada poner el normal
                        {
                            if (versbusiness > 6)
                            {
                                // IsOIMLDevice refuses while the state is busy, and this method
                                // set it busy on entry, so it is set idle first; IsOIMLDevice
                                // leaves it idle again when it finishes.
                                state = ScaleConst.POS_S_IDLE;
                                int isOIMLDevice = 1;
                                int isOIMLResult = IsOIMLDevice(out isOIMLDevice);
                                if (isOIMLResult != ScaleConst.SUCCESS)
                                {
                                    isOIMLDevice = 1;
                                }
                                infoScale.IsOIMLDevice = isOIMLDevice;
                            }
                            else
                            {
                                // Disable significant zeros
                                significantZeros = false;
                            }
                        }
                        // Business version 9 or more enables the tare wait in GenericDirectIO
                        // command 300.
                        if (versbusiness >= 9)
                        {
                            isfast = true;
                        }
                        // infoScale and _infoScale refer to the same object. It is also assigned
                        // at the start, so callers get it even when this line is not reached.
                        _infoScale = infoScale;
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("GetScaleInfo response: [" + response + "]");
                }
                return result;
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Trace("Exception: " + ex.Message);
                result = ScaleConst.FAILED;
                throw ex;
            }
            finally
            {
                // State goes back to idle on every exit, including the FAIL and exception paths.
                state = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Clears the device tare and the ts_client.TareObtained flag. The cached product's preset
        /// tare is cleared only when the device accepted the removal, so later tare substitution in
        /// Transaction and SetFixedProduct then uses 0.
        /// </summary>
        public int RemoveTare()
        {
            SimpleLogger.Logger.Trace("RemoveTare");
            int result = ScaleConst.SUCCESS;
            
            int sc_response = sc_removeTare();
            ts_client.TareObtained = false;
            if (sc_response == ScaleConst.SUCCESS && product.PresetTare > 0)
            {
                product.PresetTare = 0;
            }

            return sc_response;
        }

        /// <summary>
        /// Sends a manual tare with any comma decimal separator replaced by a dot: 0.25 printed as
        /// 0,25 under a comma culture is sent as 0.25. The tare flag is cleared whatever the device
        /// answers.
        /// </summary>
        public int SetManualTare(double _tare)
        {
            SimpleLogger.Logger.Trace("SetManualTare[" + _tare.ToString() + "]");
            
            int result = ScaleConst.SUCCESS;

            string _param = _tare.ToString().Replace(",", ".");
            int sc_response = sc_setManualTare(_param);
            ts_client.TareObtained = false;

            return sc_response;
        }

        /// <summary>
        /// Uses the current weight as tare and clears ts_client.TareObtained whatever the device
        /// answers.
        /// </summary>
        public int SetWeightAsTare()
        {
            SimpleLogger.Logger.Trace("SetWeightAsTare");
            int result = ScaleConst.SUCCESS;

            int sc_response = sc_setWeightAsTare();
            ts_client.TareObtained = false;

            return sc_response;
        }

        /// <summary>
        /// Fixes the current tare and returns the device code directly; no local flag changes.
        /// </summary>
        public int SetFixedTare()
        {
            SimpleLogger.Logger.Trace("SetFixedTare");
            int result = ScaleConst.SUCCESS;
            
            return sc_setFixedTare();
        }

        /// <summary>
        /// Loads a product onto the scale. The current product is reset first, with errors ignored,
        /// and the product's fields are copied into the fields getParametersUpdateData reads before
        /// UpdateData() sends them. A null product only resets. State is busy during the call and
        /// idle afterwards even on exceptions, and the updateData result code is discarded.
        /// </summary>
        public void SendProduct(Product product)
        {
            try
            {
                state = PosConst.POS_S_BUSY;
                try
                {
                    ResetProduct();
                }
                catch(Exception)
                {
                }
                if (product != null)
                {
                    productName = product.Name;
                    unitPrice = product.UnitPrice;
                    productType = product.Type;
                    productQuantity = 1;

                    // A weighed product with a positive Weight is turned into a fixed-weight
                    // product using that weight, and FW products keep their own Weight. For U and
                    // UW, the Weight field is the item count.
                    if (string.Equals(productType, "W", StringComparison.OrdinalIgnoreCase) && product.Weight > 0)
                    {
                        productType = "FW";
                        productFixedWeight = product.Weight;
                    }
                    else if (string.Equals(productType, "FW", StringComparison.OrdinalIgnoreCase))
                    {
                        productFixedWeight = product.Weight;
                    }
                    else if (string.Equals(productType, "U", StringComparison.OrdinalIgnoreCase) || string.Equals(productType, "UW", StringComparison.OrdinalIgnoreCase))
                    {
                        productQuantity = product.Weight;
                    }

                    // A positive tare is kept for the parameter string and flagged in sendPluTare;
                    // zero or negative clears both.
                    int tare = product.Tare;
                    if (tare > 0)
                    {
                        productTare = tare;
                        sendPluTare = true;
                    }
                    else
                    {
                        productTare = 0;
                        sendPluTare = false;
                    }

                    UpdateData();                     
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Exception: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = PosConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Sends the SendProduct fields as an updateData command. Error codes are parsed with
        /// TryParse, so a non-numeric error leaves FAILED. A reply without a result key, including
        /// the empty-parameter case of sc_updateData, gives DevicesCommunication.FAILED.
        /// </summary>
        public int UpdateData()
        {
            int result = ScaleConst.SUCCESS;

            string parametros = getParametersUpdateData();

            try
            {
                Dictionary<string, string> response = sc_updateData(parametros);
                if (response != null && response.ContainsKey("result"))
                {
                    if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                    {
                        result = ScaleConst.FAILED;
                        int errorCode;
                        if (response.ContainsKey("error") && Int32.TryParse(response["error"], out errorCode))
                        {
                            result = errorCode;
                        }
                    }
                }
                else
                {
                    result = DevicesCommunication.FAILED;
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Exception: " + ex.Message);
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Sends a cInfoSale.Product with an explicit display mode. Price is formatted with two
        /// decimals and tare with three, then the culture's decimal separator is replaced by a dot.
        /// After any reply, TareObtained and DataRead are cleared.
        /// </summary>
        public int UpdateData(string _displayMode, cInfoSale.Product _product)
        {
            SimpleLogger.Logger.Trace("UpdateData");
            int result = ScaleConst.SUCCESS;
            string _additionalData = "";
            string _type = _product.Type;
            // Example: price 3.5 and preset tare 0.25 with quantity 1, flag 0 and mode GU give "W
            // 3.50 0.250 1 0 GU".
            string _unitPrice = String.Format("{0:0.00}", _product.Price).Replace(Globals.decimalSeparator, ".");
            string _tare = String.Format("{0:0.000}", _product.PresetTare).Replace(Globals.decimalSeparator, ".");
            string _quantity = _product.Quantity.ToString();
            string _HundredGrInd = _product.HundredGrInd.ToString();
            // Display parameters are kept in step both ways: a non-empty string is parsed into the
            // dictionary, otherwise a non-empty dictionary is turned into the string. The product
            // argument is modified in place, and DisplayParameters must not be null when the
            // string is empty.
            if (!string.IsNullOrEmpty(_product.DisplayParametersString))
            {
                _additionalData = _product.DisplayParametersString;
                _product.DisplayParameters = SystemFunctions.ParametersStringToParametersDictionary(_product.DisplayParametersString);
            }
            else if (_product.DisplayParameters.Count > 0)
            {
                _product.DisplayParametersString = SystemFunctions.ParametersDictionaryToParametersString(_product.DisplayParameters);
                _additionalData = _product.DisplayParametersString;
            }

            string parametros = _type + " " + _unitPrice + " " + _tare + " " + _quantity + " " + _HundredGrInd + " " + _displayMode;
            if (!string.Equals(_additionalData, ""))
            {
                parametros += " " + _additionalData;
            }
            SimpleLogger.Logger.Trace("UpdateData: [" + parametros + "]");
            Dictionary<string, string> status = DevicesCommunication.EjecutarComando("updateData", parametros);
            if (status != null && status.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(status["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (status.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(status["error"]);
                    }
                    SimpleLogger.Logger.Error("UpdateData response error[" + status["error"] + "][" + ExceptionsScale.getErrorMessage(status["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("UpdateData response error");
                result = DevicesCommunication.FAILED;
            }

            // Clearing DataRead means the next Transaction uses the cached product instead of its
            // argument until other code sets DataRead again.
            ts_client.TareObtained = false;
            ts_client.DataRead = false;
            if (result == ScaleConst.SUCCESS)
            {
                // Only a successful update replaces the cached product, so a rejected product
                // leaves the previous one for Transaction.
                product = (cInfoSale.Product)_product.Clone();
            }
            return result;
        }

        /// <summary>
        /// Sends only a display mode and display parameters; the trailing space is part of the
        /// string sent. Reply handling matches UpdateScaleConf.
        /// </summary>
        public int UpdateDisplayData(string _displayMode, string _displayParameters)
        {
            SimpleLogger.Logger.Trace("UpdateDisplayData");
            int result = ScaleConst.SUCCESS;
            string _parameters = _displayMode + " " + _displayParameters + " ";
            SimpleLogger.Logger.Trace("UpdateDisplayData: [" + _parameters + "]");
            Dictionary<string, string> status = DevicesCommunication.EjecutarComando("updateDisplayData", _parameters);
            if (status != null && status.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(status["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (status.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(status["error"]);
                    }
                    SimpleLogger.Logger.Error("UpdateDisplayData response error[" + status["error"] + "][" + ExceptionsScale.getErrorMessage(status["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("UpdateDisplayData response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
        }

        /// <summary>
        /// Returns the device code from sc_zero unchanged.
        /// </summary>
        public int Zero()
        {
            SimpleLogger.Logger.Trace("Zero");
            int result = ScaleConst.SUCCESS;

            return sc_zero();
        }
        
        /// <summary>
        /// Resets the cached product to a weighed product with no price, no tare, no hundred-gram
        /// flag and display mode GU, then tells the device to clear its product. The cache is reset
        /// even when the device call fails.
        /// </summary>
        public int ResetProduct()
        {
            SimpleLogger.Logger.Trace("ResetProduct");
            int result = ScaleConst.SUCCESS;
            product.Price = 0;
            product.Type = "W";
            product.HundredGrInd = 0;
            product.PresetTare = 0;
            product.DisplayMode = "GU";
            product.DisplayParametersString = "";
            product.DisplayParameters = SystemFunctions.ParametersStringToParametersDictionary(product.DisplayParametersString);
            return sc_resetProduct();
        }
        
        /// <summary>
        /// Sends the SendProduct fields as a fixed product, using the same string that UpdateData()
        /// sends.
        /// </summary>
        public int SetFixedProduct()
        {
            int result = ScaleConst.SUCCESS;

            string parametros = getParametersUpdateData();

            int sc_response = sc_setFixedProduct(parametros);
            return sc_response;
        }

        /// <summary>
        /// Builds the fixed-product string from a cInfoSale.Product in the same slot order as
        /// UpdateData(string, Product), with the display mode taken from the product. A null
        /// product falls back to the field-based overload.
        /// </summary>
        public int SetFixedProduct(cInfoSale.Product _product)
        {
            if (_product != null)
            {
                string _additionalData = String.Empty;
                string _type = _product.Type;
                string _unitPrice = String.Format("{0:0.00}", _product.Price).Replace(Globals.decimalSeparator, ".");
                string _tare = String.Format("{0:0.000}", _product.PresetTare).Replace(Globals.decimalSeparator, ".");
                // When the argument describes the same weighed product as the cached one (type W,
                // same price and name) but a different preset tare, the cached tare is sent
                // instead. Example: cached tare 0.100, argument 0.000, same W product: 0.100 is
                // sent.
                if (_product.Type == "W" && _product.Type == product.Type && _product.Price == product.Price && _product.ProductName == product.ProductName && _product.PresetTare != product.PresetTare)
                {
                    _tare = String.Format("{0:0.000}", product.PresetTare).Replace(Globals.decimalSeparator, ".");
                }
                string _quantity = _product.Quantity.ToString();
                string _HundredGrInd = _product.HundredGrInd.ToString();
                string _displayMode = _product.DisplayMode;
                if (!string.IsNullOrEmpty(_product.DisplayParametersString))
                {
                    _additionalData = _product.DisplayParametersString;
                    _product.DisplayParameters = SystemFunctions.ParametersStringToParametersDictionary(_product.DisplayParametersString);
                }
                else if (_product.DisplayParameters.Count > 0)
                {
                    _product.DisplayParametersString = SystemFunctions.ParametersDictionaryToParametersString(_product.DisplayParameters);
                    _additionalData = _product.DisplayParametersString;
                }

                string parametros = _type + " " + _unitPrice + " " + _tare + " " + _quantity + " " + _HundredGrInd + " " + _displayMode;
                if (!string.Equals(_additionalData, ""))
                {
                    parametros += " " + _additionalData;
                }

                return sc_setFixedProduct(parametros);
            }
            else
            {
                return SetFixedProduct();
            }
        }

        /// <summary>
        /// Freezes a sale on the scale and returns it. Weighed products first wait for a stable
        /// weight. On SUCCESS the reply values are converted into a new Sale that is stored and
        /// returned; on failure _sale is null.
        /// </summary>
        public int Transaction(cInfoSale.Product _product, ScaleEnums.PRINT_TYPE type, out cInfoSale.Sale _sale)
        {
            int result = ScaleConst.SUCCESS;
            int sc_response = ScaleConst.SUCCESS;
            _sale = null;
            // Unless ts_client.DataRead is set, the argument is ignored and a clone of the cached
            // product is used.
            if (!ts_client.DataRead)
            {
                _product = (cInfoSale.Product)product.Clone();
            }
            string _type = _product.Type;
            string _unitPrice = String.Format("{0:0.00}", _product.Price).Replace(Globals.decimalSeparator, ".");
            string _tare = String.Format("{0:0.000}", _product.PresetTare).Replace(Globals.decimalSeparator, ".");
            if (_product.Type == "W" && _product.Type == product.Type && _product.Price == product.Price && _product.ProductName == product.ProductName && _product.PresetTare != product.PresetTare)
            {
                _tare = String.Format("{0:0.000}", product.PresetTare).Replace(Globals.decimalSeparator, ".");
            }
            string _quantity = _product.Quantity.ToString();
            string _HundredGrInd = _product.HundredGrInd.ToString();
            string _displayMode = _product.DisplayMode;
            string _parameters = _product.DisplayParametersString;
            // Slot order: type, price, tare, quantity, hundred-gram flag, a fixed 0, print type as
            // an integer, display mode and display parameters. Example: "W 3.50 0.250 1 0 0 1 GU "
            // followed by the parameters, for print type value 1. The display mode is always
            // followed by a space, even when the parameter string is empty.
            string _parames = _type + " " + _unitPrice + " " + _tare + " " + _quantity + " " + _HundredGrInd + " " + 0 + " " + (int)type + " " + _displayMode + " " + _parameters;
            // Only weighed products wait for stability, using the configured time (read once and
            // cached) plus a 4000 ms timeout. A timeout returns 104 without freezing.
            if(_product.Type == "W")
            {
                // Control de peso y inestabilidad
                if(timeStableBeforeTransaction == int.MinValue)
                {
                    timeStableBeforeTransaction = GetTimeStableBeforeTransaction();
                }
                result = isWeightStable(timeStableBeforeTransaction, 4000, _parames);
                if(result != ScaleConst.SUCCESS)
                {
                    return result;
                }
            } 
            Dictionary<string, string> status = null;
            try
            {
                // status is read only on SUCCESS. The key at position 0 of clavesFreezeScale is
                // read without a presence check and decides the sale type: W gives 0, anything
                // else gives 1.
                sc_response = sc_freezeScale(_parames, out status);
                if (sc_response == ScaleConst.SUCCESS)
                {
                    sale = new cInfoSale.Sale();
                    if(string.Equals(status[DevicesCommunication.clavesFreezeScale[0]], "W", StringComparison.OrdinalIgnoreCase))
                    {
                        sale.Type = 0;
                    }
                    else
                    {
                        sale.Type = 1;
                    }
                    if (status.ContainsKey(DevicesCommunication.clavesFreezeScale[1]))
                    {
                        sale.Tare = Convert.ToInt64(Convert.ToDouble(status[DevicesCommunication.clavesFreezeScale[1]].Replace(".", Globals.decimalSeparator)) * 1000);
                    }
                    if (status.ContainsKey(DevicesCommunication.clavesFreezeScale[2]))
                    {
                        sale.Price = Convert.ToInt64(Convert.ToDouble(status[DevicesCommunication.clavesFreezeScale[2]].Replace(".", Globals.decimalSeparator)) * 1000);
                    }
                    if (status.ContainsKey(DevicesCommunication.clavesFreezeScale[3]))
                    {
                        sale.Weight = Convert.ToInt64(Convert.ToDouble(status[DevicesCommunication.clavesFreezeScale[3]].Replace(".", Globals.decimalSeparator)) * 1000);
                    }
                    if (status.ContainsKey(DevicesCommunication.clavesFreezeScale[4]))
                    {
                        // Quantity, the hundred-gram flag and the preset-tare flag are plain
                        // integers; missing keys leave the Sale defaults.
                        sale.Quantity = Convert.ToInt32(status[DevicesCommunication.clavesFreezeScale[4]]);
                    }
                    if (status.ContainsKey(DevicesCommunication.clavesFreezeScale[5]))
                    {
                        sale.Total = Convert.ToInt64(Convert.ToDouble(status[DevicesCommunication.clavesFreezeScale[5]].Replace(".", Globals.decimalSeparator)) * 1000);
                    }
                    if (status.ContainsKey(DevicesCommunication.clavesFreezeScale[6]))
                    {
                        sale.HundredGrInd = Convert.ToInt32(status[DevicesCommunication.clavesFreezeScale[6]]);
                    }
                    if (status.ContainsKey(DevicesCommunication.clavesFreezeScale[7]))
                    {
                        sale.PresetTareInd = Convert.ToInt32(status[DevicesCommunication.clavesFreezeScale[7]]);
                    }
                }
                else
                {
                    sale = null;
                }
                _sale = sale;
            }
            catch (Exception ex)
            {
                // Any parsing or lookup exception is logged and turned into -1. By then the stored
                // sale may already be the partially filled new one, while _sale stays null.
                SimpleLogger.Logger.Error("Transaction Exception:[" + sc_response + "] " + ex.Message);
                sc_response = -1;
            }
            return sc_response;
        }

        /// <summary>
        /// Sends resetScale through Globals.oComm, then calls GetScaleInfo repeatedly, with no
        /// pause, until it succeeds or 15 seconds have passed, and returns the last GetScaleInfo
        /// code. A send failure or a FAIL reply returns at once.
        /// </summary>
        public int ResetScale(out cInfoScale _infoScale)
        {
            _infoScale = cInfoScale.getInstance();
            int result = ScaleConst.SUCCESS;
            string command = "resetScale";
            string response = "";
            result = Globals.oComm.SendCommand(command, out response);
            if (result != ScaleConst.SUCCESS)
            {
                SimpleLogger.Logger.Error("ResetScale error: [" + result.ToString() + "]");
                return result;
            }
            if ( response.Contains( "FAIL" ) ) {
                // A FAIL reply must carry a numeric code after the first word, for example "FAIL
                // 7" returns 7; otherwise the index or the conversion throws.
                return Convert.ToInt32( Globals.rgxWhiteSpace.Split( response.Trim(), 2 )[1] );
            }
            int startCommSeconds = 15;
            Stopwatch watch = new Stopwatch();
            watch.Start();
            while (watch.Elapsed.TotalSeconds < startCommSeconds)
            {
                // GetScaleInfo exceptions are not caught here and end the wait.
                result = GetScaleInfo(out _infoScale);
                if (result == ScaleConst.SUCCESS)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Reloads the configuration from EEPROM. Passing false for checkState skips the busy
        /// check. In either case state is busy during the call and set to idle on exit, regardless
        /// of its value on entry.
        /// </summary>
        public int RefreshConfFromEEPROM(bool checkState)
        {
            int result = ScaleConst.SUCCESS;
            if (checkState && state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("JposException: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                state = PosConst.POS_S_BUSY;
                return RefreshConfFromEEPROM();
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Exception: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Reads the three general parameters 1_6_1, 1_10_4 and 1_14_1 plus sealed_ind, stores them
        /// in confGeneral, updates IsSealed and returns a clone. When busy it returns FAILED with a
        /// fresh default object; when the read fails, the clone holds the previous cached values.
        /// </summary>
        public int GetConfGeneral(out cScaleConfGeneral _confGeneral)
        {
            int result = ScaleConst.SUCCESS;
            _confGeneral = new cScaleConfGeneral();
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                state = PosConst.POS_S_BUSY;
                
                int parameters = 0;
                string parameter = " ";

                parameter += "1_6_1 ";
                parameters += 1;

                parameter += "1_10_4 ";
                parameters += 1;

                parameter += "1_14_1";
                parameters += 1;

                // The key count is prepended: three keys give "3 1_6_1 1_10_4 1_14_1".
                parameter = parameters.ToString() + parameter;

                Dictionary<string, string> scale_retVal = new Dictionary<string, string>();

                result = GetScaleConf(parameter, out scale_retVal);

                if (result == ScaleConst.SUCCESS)
                {
                    if (scale_retVal.ContainsKey("sealed_ind"))
                    {
                        confGeneral.SealedIndKey = Convert.ToInt32(scale_retVal["sealed_ind"]);
                    }
                    if (scale_retVal.ContainsKey("1_14_1"))
                    {
                        confGeneral.ClearAfterTransaction = Convert.ToInt32(scale_retVal["1_14_1"]);
                    }
                    if (scale_retVal.ContainsKey("1_10_4"))
                    {
                        confGeneral.WindLimit = Convert.ToInt32(scale_retVal["1_10_4"]);
                    }
                    if (scale_retVal.ContainsKey("1_6_1"))
                    {
                        confGeneral.WindProtectFlag = Convert.ToInt32(scale_retVal["1_6_1"]);
                    }
                    // Any non-zero sealed_ind counts as sealed; without the key, the cached
                    // SealedIndKey decides.
                    IsSealed = (confGeneral.SealedIndKey == 0) ? false : true;
                    SimpleLogger.Logger.Info("GetInfoGeneral -> Seal: " + isSealed.ToString() + ", CAT: " + confGeneral.ClearAfterTransaction.ToString() + ", WL: " + confGeneral.WindLimit.ToString() + ", WPF: " + confGeneral.WindProtectFlag);
                }
                else
                {
                    SimpleLogger.Logger.Error("GetScaleInfo response error: " + result.ToString());
                }
                _confGeneral = (cScaleConfGeneral)confGeneral.Clone();
                return (result);
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Exception: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Reads 21 adjustment and calibration parameters in one getScaleConf request and copies
        /// them into confAdjustment and confCalibration. It then resolves the weightRanges row or
        /// division setup, refreshes the symbols and IsSealed, and returns clones of both caches. A
        /// busy state returns FAILED with fresh objects; on a failed read, the clones hold the
        /// previous cached values.
        /// </summary>
        public int GetConfAdjustment(out cScaleConfAdjustment _confAdjustment, out cScaleConfCalibration _confCalibration)
        {
            SimpleLogger.Logger.Trace("GetConfAdjustment");
            int result = ScaleConst.SUCCESS;
            _confCalibration = new cScaleConfCalibration();
            _confAdjustment = new cScaleConfAdjustment();
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                state = PosConst.POS_S_BUSY;

                int parameters = 0;
                string parameter = " ";

                parameter += "0_1_1 ";
                parameters += 1;
                parameter += "0_11_1 ";
                parameters += 1;
                parameter += "0_13_1 ";
                parameters += 1;

                parameter += "0_17_4 ";
                parameters += 1;
                parameter += "0_22_1 ";
                parameters += 1;

                parameter += "0_23_1 ";
                parameters += 1;
                parameter += "0_24_2 ";
                parameters += 1;
                parameter += "0_25_1 ";
                parameters += 1;

                parameter += "0_26_2 ";
                parameters += 1;
                parameter += "0_27_1 ";
                parameters += 1;
                parameter += "0_28_2 ";
                parameters += 1;
                
                parameter += "0_29_1 ";
                parameters += 1;
                parameter += "0_40_1 ";
                parameters += 1;
                parameter += "0_2_1 ";
                parameters += 1;
                
                parameter += "0_3_1 ";
                parameters += 1;
                parameter += "0_4_1 ";
                parameters += 1;
                parameter += "0_14_4 ";
                parameters += 1;
                parameter += "0_16_4 ";
                parameters += 1;
                
                parameter += "0_5_1 ";
                parameters += 1;

                parameter += "1_18_4 ";
                parameters += 1;
                parameter += "1_19_4";
                parameters += 1;
                // With the 21 keys above, the request begins "21 0_1_1 0_11_1"; the prefix equals
                // the number of keys listed.
                parameter = parameters.ToString() + parameter;

                Dictionary<string, string> scale_retVal = new Dictionary<string, string>();

                result = GetScaleConf(parameter, out scale_retVal);

                if (result == ScaleConst.SUCCESS)
                {
                    //conf_GENERAL
                    if (scale_retVal.ContainsKey("sealed_ind"))
                    {
                        confAdjustment.SealedIndKey = Convert.ToInt32(scale_retVal["sealed_ind"]);
                    }
                    if (scale_retVal.ContainsKey("0_11_1"))
                    {
                        confAdjustment.PriceDecimalSeparator = Convert.ToInt32(scale_retVal["0_11_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_13_1"))
                    {
                        confAdjustment.MinSaleMode = Convert.ToInt32(scale_retVal["0_13_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_22_1"))
                    {
                        confAdjustment.AllowSaleMode = Convert.ToInt32(scale_retVal["0_22_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_28_2"))
                    {
                        confAdjustment.Currency = Convert.ToInt32(scale_retVal["0_28_2"]);
                    }
                    if (scale_retVal.ContainsKey("0_29_1"))
                    {
                        confAdjustment.TotalRound = Convert.ToInt32(scale_retVal["0_29_1"]);
                    }
                    if (scale_retVal.ContainsKey("1_18_4"))
                    {
                        confAdjustment.Md5ATF = Convert.ToInt32(scale_retVal["1_18_4"]);
                    }
                    if (scale_retVal.ContainsKey("1_19_4"))
                    {
                        confAdjustment.CalibrationDateATF = Convert.ToInt32(scale_retVal["1_19_4"]);
                    }
                    if (scale_retVal.ContainsKey("0_40_1"))
                    {
                        confAdjustment.ScaleType = Convert.ToInt32(scale_retVal["0_40_1"]);
                    }
                    //conf_CALIBRATION
                    if (scale_retVal.ContainsKey("sealed_ind"))
                    {
                        confCalibration.SealedIndKey = Convert.ToInt32(scale_retVal["sealed_ind"]);
                    }
                    if (scale_retVal.ContainsKey("0_1_1"))
                    {
                        confCalibration.Unit = Convert.ToInt32(scale_retVal["0_1_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_17_4"))
                    {
                        confCalibration.CalibrationWeight = Convert.ToInt32(scale_retVal["0_17_4"]);
                    }
                    if (scale_retVal.ContainsKey("0_23_1"))
                    {
                        confCalibration.CalibrationLatitude = Convert.ToInt32(scale_retVal["0_23_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_24_2"))
                    {
                        confCalibration.CalibrationAltitude = Convert.ToInt32(scale_retVal["0_24_2"]);
                    }
                    if (scale_retVal.ContainsKey("0_25_1"))
                    {
                        confCalibration.DestinationLatitude = Convert.ToInt32(scale_retVal["0_25_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_26_2"))
                    {
                        confCalibration.DestinationAltitude = Convert.ToInt32(scale_retVal["0_26_2"]);
                    }
                    if (scale_retVal.ContainsKey("0_27_1"))
                    {
                        confCalibration.CellType = Convert.ToInt32(scale_retVal["0_27_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_2_1"))
                    {
                        confCalibration.RangeNum = Convert.ToInt32(scale_retVal["0_2_1"]);
                    }

                    // The four division values are read into locals only. They select the table
                    // row for cell types below 2 and become confDivisions otherwise; missing keys
                    // leave 0.
                    int div1 = 0, div2 = 0, div1ESC = 0, div2ESC = 0;
                    if (scale_retVal.ContainsKey("0_3_1"))
                    {
                        div1 = Convert.ToInt32(scale_retVal["0_3_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_4_1"))
                    {
                        div2 = Convert.ToInt32(scale_retVal["0_4_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_14_4"))
                    {
                        div1ESC = Convert.ToInt32(scale_retVal["0_14_4"]);
                    }
                    if (scale_retVal.ContainsKey("0_16_4"))
                    {
                        div2ESC = Convert.ToInt32(scale_retVal["0_16_4"]);
                    }
                    // The OIML flag is stored both in the cached adjustment and in the isOIML
                    // field behind IsOIML.
                    if (scale_retVal.ContainsKey("0_5_1"))
                    {
                        confAdjustment.IsOIML = Convert.ToInt32(scale_retVal["0_5_1"]);
                        isOIML = confAdjustment.IsOIML;
                    }
                    // Reset before the search, so a configuration that matches no row leaves -1.
                    confCalibration.RangeIndex = -1;
                    if (confCalibration.CellType < 2)
                    {
                        // Same row search as GetScaleInfo, but against the configuration keys. Two
                        // ranges need column 0 = 2 and columns 1 to 4 equal to 0_3_1, 0_4_1,
                        // 0_14_4 and 0_16_4. One range needs column 0 = 1, column 1 = 0_3_1 and
                        // column 3 = 0_14_4.
                        for (int i = 0; i < ScaleConsTech.weightRanges.Length / 6; i++)
                        {
                            if (confCalibration.RangeNum == 2)
                            {
                                if (ScaleConsTech.weightRanges[i, 0] != 2)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 1] != div1)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 2] != div2)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 3] != div1ESC)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 4] != div2ESC)
                                {
                                    continue;
                                }
                                confCalibration.RangeIndex = i;
                                break;
                            }
                            else
                            {
                                if (ScaleConsTech.weightRanges[i, 0] != 1)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 1] != div1)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 3] != div1ESC)
                                {
                                    continue;
                                }
                                confCalibration.RangeIndex = i;
                                break;
                            }
                        }
                        WriteDiv2File(confCalibration.CellType, 0, 0, 0, 0, 0);
                    }
                    else
                    {
                        // For other cell types, 0_14_4 and 0_3_1 become the first range's
                        // divisions and step, and 0_16_4 and 0_4_1 become the second's only when
                        // two ranges are configured. confDivisions is not cleared in the table
                        // branch above, so it keeps earlier values there.
                        if (confCalibration.RangeNum == 2)
                        {
                            confDivisions.Div1 = div1ESC;
                            confDivisions.Step1 = div1;
                            confDivisions.Div2 = div2ESC;
                            confDivisions.Step2 = div2;
                        }
                        else
                        {
                            confDivisions.Div1 = div1ESC;
                            confDivisions.Step1 = div1;
                            confDivisions.Div2 = 0;
                            confDivisions.Step2 = 0;
                        }
                        WriteDiv2File(confCalibration.CellType, confCalibration.RangeNum, confDivisions.Div1, confDivisions.Step1, confDivisions.Div2, confDivisions.Step2);
                        // Cell types 2 and up get RangeIndex 0 here, after the divRange file has
                        // been written.
                        confCalibration.RangeIndex = 0;
                    }

                    string[] currencyUnitSymbols;
                    // The symbol read overwrites result, so its failure is what the method returns
                    // even though the configuration was parsed. On failure the cached symbols are
                    // left as they were.
                    result = atf.readLastCurrencyUnitSymbols(out currencyUnitSymbols);
                    if (result == ScaleConst.SUCCESS)
                    {
                        confAdjustment.CurrencySimbol = currencyUnitSymbols[0];
                        confCalibration.UnitSymbol = currencyUnitSymbols[1];
                    }
                    else
                    {
                        SimpleLogger.Logger.Trace("GetConfAdjustment.readLastCurrencyUnitSymbols response error: [" + result.ToString() + "]"); 
                    }
                    // The seal follows sealed_ind as copied into confAdjustment; non-zero means
                    // sealed.
                    IsSealed = (confAdjustment.SealedIndKey == 0) ? false : true;
                }
                else
                {
                    SimpleLogger.Logger.Trace("GetScaleInfo response error: [" + result.ToString() + "]"); 
                }
                _confCalibration = (cScaleConfCalibration)confCalibration.Clone();
                _confAdjustment = (cScaleConfAdjustment)confAdjustment.Clone();
                return (result);
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Exception: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Convenience overload that discards the divisions clone.
        /// </summary>
        public int GetConfCalibration(out cScaleConfGeneral _confGeneral, out cScaleConfAdjustment _confAdjustment, out cScaleConfCalibration _confCalibration)
        {
            cScaleConfDivisions _confDiv;
            return (this.GetConfCalibration(out _confGeneral, out _confAdjustment, out _confCalibration, out _confDiv));
        }

        /// <summary>
        /// Reads every general, adjustment and calibration parameter in one request of 24 keys,
        /// fills all four caches and returns a clone of each. It follows GetConfAdjustment, except
        /// that confDivisions is zeroed for table-based cell types, RangeIndex is left at -1 for
        /// cell types 2 and up, and IsSealed follows the calibration copy of sealed_ind.
        /// </summary>
        public int GetConfCalibration(out cScaleConfGeneral _confGeneral, out cScaleConfAdjustment _confAdjustment, out cScaleConfCalibration _confCalibration, out cScaleConfDivisions _confDiv)
        {
            int result = ScaleConst.SUCCESS;
            _confGeneral = new cScaleConfGeneral();
            _confAdjustment = new cScaleConfAdjustment();
            _confCalibration = new cScaleConfCalibration();
            _confDiv = new cScaleConfDivisions();
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("JposException: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                state = PosConst.POS_S_BUSY;
                SimpleLogger.Logger.Trace("GetConfCalibration");
                
                int parameters = 0;
                string parameter = " ";

                parameter += "0_1_1 ";
                parameters += 1;
                parameter += "0_11_1 ";
                parameters += 1;
                parameter += "0_13_1 ";
                parameters += 1;

                parameter += "0_17_4 ";
                parameters += 1;
                parameter += "0_22_1 ";
                parameters += 1;

                parameter += "0_23_1 ";
                parameters += 1;
                parameter += "0_24_2 ";
                parameters += 1;
                parameter += "0_25_1 ";
                parameters += 1;

                parameter += "0_26_2 ";
                parameters += 1;
                parameter += "0_27_1 ";
                parameters += 1;
                parameter += "0_28_2 ";
                parameters += 1;

                parameter += "0_29_1 ";
                parameters += 1;
                parameter += "0_40_1 ";
                parameters += 1;
                parameter += "0_2_1 ";
                parameters += 1;

                parameter += "0_3_1 ";
                parameters += 1;
                parameter += "0_4_1 ";
                parameters += 1;
                parameter += "0_14_4 ";
                parameters += 1;
                parameter += "0_16_4 ";
                parameters += 1;

                parameter += "0_5_1 ";
                parameters += 1;

                parameter += "1_6_1 ";
                parameters += 1;
                parameter += "1_10_4 ";
                parameters += 1;
                parameter += "1_14_1 ";
                parameters += 1;

                parameter += "1_18_4 ";
                parameters += 1;
                parameter += "1_19_4";
                parameters += 1;

                // The request starts with 24, the number of keys appended above.
                parameter = parameters.ToString() + parameter;

                Dictionary<string, string> scale_retVal = new Dictionary<string, string>();

                result = GetScaleConf(parameter, out scale_retVal);

                if (result == ScaleConst.SUCCESS)
                {
                    //conf_GENERAL
                    if (scale_retVal.ContainsKey("sealed_ind"))
                    {
                        confGeneral.SealedIndKey = Convert.ToInt32(scale_retVal["sealed_ind"]);
                    }
                    if (scale_retVal.ContainsKey("1_14_1"))
                    {
                        confGeneral.ClearAfterTransaction = Convert.ToInt32(scale_retVal["1_14_1"]);
                    }
                    if (scale_retVal.ContainsKey("1_10_4"))
                    {
                        confGeneral.WindLimit = Convert.ToInt32(scale_retVal["1_10_4"]);
                    }
                    if (scale_retVal.ContainsKey("1_6_1"))
                    {
                        confGeneral.WindProtectFlag = Convert.ToInt32(scale_retVal["1_6_1"]);
                    }

                    if (scale_retVal.ContainsKey("sealed_ind"))
                    {
                        confAdjustment.SealedIndKey = Convert.ToInt32(scale_retVal["sealed_ind"]);
                    }
                    if (scale_retVal.ContainsKey("0_11_1"))
                    {
                        confAdjustment.PriceDecimalSeparator = Convert.ToInt32(scale_retVal["0_11_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_13_1"))
                    {
                        confAdjustment.MinSaleMode = Convert.ToInt32(scale_retVal["0_13_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_22_1"))
                    {
                        confAdjustment.AllowSaleMode = Convert.ToInt32(scale_retVal["0_22_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_28_2"))
                    {
                        confAdjustment.Currency = Convert.ToInt32(scale_retVal["0_28_2"]);
                    }
                    if (scale_retVal.ContainsKey("0_29_1"))
                    {
                        confAdjustment.TotalRound = Convert.ToInt32(scale_retVal["0_29_1"]);
                    }
                    if (scale_retVal.ContainsKey("1_18_4"))
                    {
                        confAdjustment.Md5ATF = Convert.ToInt32(scale_retVal["1_18_4"]);
                    }
                    if (scale_retVal.ContainsKey("1_19_4"))
                    {
                        confAdjustment.CalibrationDateATF = Convert.ToInt32(scale_retVal["1_19_4"]);
                    }
                    if (scale_retVal.ContainsKey("0_40_1"))
                    {
                        confAdjustment.ScaleType = Convert.ToInt32(scale_retVal["0_40_1"]);
                    }
                    //conf_CALIBRATION
                    if (scale_retVal.ContainsKey("sealed_ind"))
                    {
                        confCalibration.SealedIndKey = Convert.ToInt32(scale_retVal["sealed_ind"]);
                    }
                    if (scale_retVal.ContainsKey("0_1_1"))
                    {
                        confCalibration.Unit = Convert.ToInt32(scale_retVal["0_1_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_17_4"))
                    {
                        confCalibration.CalibrationWeight = Convert.ToInt32(scale_retVal["0_17_4"]);
                    }
                    if (scale_retVal.ContainsKey("0_23_1"))
                    {
                        confCalibration.CalibrationLatitude = Convert.ToInt32(scale_retVal["0_23_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_24_2"))
                    {
                        confCalibration.CalibrationAltitude = Convert.ToInt32(scale_retVal["0_24_2"]);
                    }
                    if (scale_retVal.ContainsKey("0_25_1"))
                    {
                        confCalibration.DestinationLatitude = Convert.ToInt32(scale_retVal["0_25_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_26_2"))
                    {
                        confCalibration.DestinationAltitude = Convert.ToInt32(scale_retVal["0_26_2"]);
                    }
                    if (scale_retVal.ContainsKey("0_27_1"))
                    {
                        confCalibration.CellType = Convert.ToInt32(scale_retVal["0_27_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_2_1"))
                    {
                        confCalibration.RangeNum = Convert.ToInt32(scale_retVal["0_2_1"]);
                    }

                    int div1 = 0, div2 = 0, div1ESC = 0, div2ESC = 0;
                    if (scale_retVal.ContainsKey("0_3_1"))
                    {
                        div1 = Convert.ToInt32(scale_retVal["0_3_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_4_1"))
                    {
                        div2 = Convert.ToInt32(scale_retVal["0_4_1"]);
                    }
                    if (scale_retVal.ContainsKey("0_14_4"))
                    {
                        div1ESC = Convert.ToInt32(scale_retVal["0_14_4"]);
                    }
                    if (scale_retVal.ContainsKey("0_16_4"))
                    {
                        div2ESC = Convert.ToInt32(scale_retVal["0_16_4"]);
                    }
                    if (scale_retVal.ContainsKey("0_5_1"))
                    {
                        confAdjustment.IsOIML = Convert.ToInt32(scale_retVal["0_5_1"]);
                        isOIML = confAdjustment.IsOIML;
                    }
                    confCalibration.RangeIndex = -1;

                    
                    // Table-based cells clear the cached divisions, so the clone returned below
                    // carries zeros.
                    if (confCalibration.CellType < 2)
                    {
                        confDivisions.Div1 = 0;
                        confDivisions.Step1 = 0;
                        confDivisions.Div2 = 0;
                        confDivisions.Step2 = 0;
                        for (int i = 0; i < ScaleConsTech.weightRanges.Length / 6; i++)
                        {
                            if (confCalibration.RangeNum == 2)
                            {
                                if (ScaleConsTech.weightRanges[i, 0] != 2)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 1] != div1)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 2] != div2)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 3] != div1ESC)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 4] != div2ESC)
                                {
                                    continue;
                                }
                                confCalibration.RangeIndex = i;
                                break;
                            }
                            else
                            {
                                if (ScaleConsTech.weightRanges[i, 0] != 1)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 1] != div1)
                                {
                                    continue;
                                }
                                if (ScaleConsTech.weightRanges[i, 3] != div1ESC)
                                {
                                    continue;
                                }
                                confCalibration.RangeIndex = i;
                                break;
                            }
                        }
                        WriteDiv2File(confCalibration.CellType, 0, 0, 0, 0, 0);
                    }
                    else
                    {
                        if (confCalibration.RangeNum == 2)
                        {
                            confDivisions.Div1 = div1ESC;
                            confDivisions.Step1 = div1;
                            confDivisions.Div2 = div2ESC;
                            confDivisions.Step2 = div2;
                        }
                        else
                        {
                            confDivisions.Div1 = div1ESC;
                            confDivisions.Step1 = div1;
                            confDivisions.Div2 = 0;
                            confDivisions.Step2 = 0;
                        }
                        WriteDiv2File(confCalibration.CellType, confCalibration.RangeNum, confDivisions.Div1, confDivisions.Step1, confDivisions.Div2, confDivisions.Step2);
                    }

                    string[] currencyUnitSymbols;
                    result = atf.readLastCurrencyUnitSymbols(out currencyUnitSymbols);
                    if (result == ScaleConst.SUCCESS)
                    {
                        confAdjustment.CurrencySimbol = currencyUnitSymbols[0];
                        confCalibration.UnitSymbol = currencyUnitSymbols[1];
                    }
                    else
                    {
                        SimpleLogger.Logger.Trace("GetConfAdjustment.readLastCurrencyUnitSymbols response error: [" + result.ToString() + "]"); 
                    }
                    IsSealed = (confCalibration.SealedIndKey == 0) ? false : true;
                }
                else
                {
                    SimpleLogger.Logger.Trace("GetConfCalibration response error: [" + result.ToString() + "]"); 
                }
                // Clones are returned on every path after the busy check, so a failed read hands
                // back the previous cached values.
                _confGeneral = (cScaleConfGeneral)confGeneral.Clone();
                _confAdjustment = (cScaleConfAdjustment)confAdjustment.Clone();
                _confCalibration = (cScaleConfCalibration)confCalibration.Clone();
                _confDiv = (cScaleConfDivisions)confDivisions.Clone();
                return (result);
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Exception: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Reads only parameter 0_5_1, returns it through isOIML and also stores it in the cached
        /// adjustment. The out parameter hides the field of the same name, so the assignment below
        /// does not change the IsOIML property.
        /// </summary>
        public int IsOIMLDevice(out int isOIML)
        {
            SimpleLogger.Logger.Trace("IsOIMLDevice");
            int result = ScaleConst.SUCCESS;
            // 1 is returned when the device is busy, when the read fails or when the key is
            // missing.
            isOIML = 1; //Si ven que es 1 miran si es el otro modo
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("Exception: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                state = PosConst.POS_S_BUSY;

                int parameters = 0;
                string parameter = " ";
                
                parameter += "0_5_1"; //Mirar si es OIML!!
                parameters += 1;

                parameter = parameters.ToString() + parameter;
                Dictionary<string, string> scale_retVal = new Dictionary<string, string>();

                result = GetScaleConf(parameter, out scale_retVal);

                if (result == ScaleConst.SUCCESS)
                {
                    if (scale_retVal.ContainsKey("0_5_1"))
                    {
                        confAdjustment.IsOIML = Convert.ToInt32(scale_retVal["0_5_1"]);
                        isOIML = confAdjustment.IsOIML;
                    }
                }
                else
                {
                    SimpleLogger.Logger.Trace("IsOIMLDevice response error: [" + result.ToString() + "]"); 
                }
                return (result);
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Exception: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Sends a count-prefixed key=value list with updateScaleConfigFull; SetConfGeneral,
        /// SetConfAdjustment and ModifyCurrency use it. Reply handling matches UpdateScaleConf, and
        /// it has no busy check of its own.
        /// </summary>
        public int UpdateScaleConfigFull(string _parameters)
        {
            int result = ScaleConst.SUCCESS;
            Dictionary<string, string> response = DevicesCommunication.EjecutarComando("updateScaleConfigFull", _parameters);
            if (response != null && response.ContainsKey("result"))
            {
                // Comprobar si ha habido errores
                if (string.Equals(response["result"], DevicesCommunication.TS_FAILED, StringComparison.OrdinalIgnoreCase))
                {
                    result = ScaleConst.FAILED;
                    if (response.ContainsKey("error"))
                    {
                        result = Convert.ToInt32(response["error"]);
                    }
                    SimpleLogger.Logger.Error("UpdateScaleConfigFull response error[" + response["error"] + "][" + ExceptionsScale.getErrorMessage(response["error"]) + "]");
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("UpdateScaleConfigFull response error");
                result = DevicesCommunication.FAILED;
            }
            return result;
		
		}

        /// <summary>
        /// Writes the three general parameters, plus 1_20_1 when currencyDigits is non-zero. The
        /// caches are not updated, so confGeneral keeps its old values until the next read. A busy
        /// state returns FAILED.
        /// </summary>
        public int SetConfGeneral(cScaleConfGeneral conf, byte currencyDigits = 0)
        {
            int result = ScaleConst.SUCCESS;
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("PosException: Device busy");
                return ScaleConst.FAILED;
            }
            try
            {
                state = PosConst.POS_S_BUSY;
                string exitSecParams = "";
                exitSecParams += " 1_6_1=" + conf.WindProtectFlag;
                exitSecParams += " 1_10_4=" + conf.WindLimit;
                exitSecParams += " 1_14_1=" + conf.ClearAfterTransaction;

                if (currencyDigits != 0)
                {
                    exitSecParams += " 1_20_1=" + currencyDigits;
                }

                // The count is the number of = signs: " 1_6_1=1 1_10_4=20 1_14_1=0" becomes "3
                // 1_6_1=1 1_10_4=20 1_14_1=0", and the count is 4 with currency digits.
                int length = 0;
                for (int i = 0; i < exitSecParams.Length; i++ )
                {
                    if(exitSecParams[i] == '=')
                    {
                        length++;
                    }
                }

                exitSecParams = length.ToString() + exitSecParams;

                result = UpdateScaleConfigFull(exitSecParams);
                return (result);
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Exception: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = ScaleConst.POS_S_IDLE;
            }
        }

        public int SetConfAdjustment(cScaleConfAdjustment conf, cScaleConfCalibration confCalib)
        {
            return (SetConfAdjustment(conf, confCalib, false));
        }

        /// <summary>
        /// Writes the adjustment parameters, the destination location, a fixed block chosen by
        /// ScaleType and, optionally, the 1_18_4/1_19_4 pair and currency digits. It refuses when
        /// busy or sealed. On SUCCESS it caches a clone of conf and writes an activity record in
        /// the same way as AdjustWeight.
        /// </summary>
        public int SetConfAdjustment(cScaleConfAdjustment conf, cScaleConfCalibration confCalib, bool sendGroup1, int currencyDigits = 0)
        {
            SimpleLogger.Logger.Trace("SetConfAdjustment");
            int result = ScaleConst.SUCCESS;
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("PosException: Device busy");
                return ScaleConst.FAILED;
            }
            // IsSealed reflects the last configuration read and starts as true, so a configuration
            // read that finds the scale unsealed must come first.
            if (IsSealed)
            {
                SimpleLogger.Logger.Error("PosException: Scale Sealed");
                return ScaleConst.FAILED;
            }
            try
            {
                // The previous checksum kept by Atf is cleared before the write, even if the
                // device then rejects the configuration.
                Atf.PreviousChecksumLR = string.Empty;
                state = PosConst.POS_S_BUSY;
				
				string parameters = "";

                parameters += " 0_11_1=" + conf.PriceDecimalSeparator;
                parameters += " 0_13_1=" + conf.MinSaleMode;
                parameters += " 0_22_1=" + conf.AllowSaleMode;

                parameters += " 0_28_2=" + conf.Currency;
                parameters += " 0_29_1=" + conf.TotalRound;

                parameters += " 0_26_2=" + confCalib.DestinationAltitude;
                parameters += " 0_25_1=" + confCalib.DestinationLatitude;

                parameters += " 0_5_1=" + conf.IsOIML;

                // ScaleType 1 selects one fixed set of values for 0_33_1 to 0_43_1, and any other
                // value selects the second set. Both sets contain eleven = signs, which the count
                // below includes; the trailing space in the first set only adds a double space.
                if (conf.ScaleType == 1)
                {
                    parameters += " 0_33_1=4 0_34_1=6 0_35_1=2 0_36_1=2 0_37_1=2 0_38_1=2 0_39_1=1 0_40_1=1 0_41_1=10 0_42_1=4 0_43_1=1 ";
                }
                else
                {
                    parameters += " 0_33_1=5 0_34_1=7 0_35_1=2 0_36_1=2 0_37_1=2 0_38_1=2 0_39_1=1 0_40_1=2 0_41_1=10 0_42_1=5 0_43_1=1";
                }

                // 1_18_4 and 1_19_4 are the values GetConfAdjustment stores as Md5ATF and
                // CalibrationDateATF. They are sent only when sendGroup1 is true, which the
                // two-argument overload never requests.
                if (sendGroup1)
                {
                    parameters += " 1_18_4=" + conf.Md5ATF;
                    parameters += " 1_19_4=" + conf.CalibrationDateATF;
                }

                if (currencyDigits != 0)
                {
                    parameters += " 1_20_1=" + currencyDigits;
                }

                // Counting = signs gives 19 for the base list (8 single entries plus the 11 fixed
                // ones), 21 with sendGroup1, and one more with currency digits.
                int length = 0;
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i] == '=')
                    {
                        length++;
                    }
                }
                parameters = length.ToString() + parameters;
                // Comando
                result = UpdateScaleConfigFull(parameters);
                if (result == ScaleConst.SUCCESS)
                {
                    confAdjustment = (cScaleConfAdjustment)conf.Clone();

                    // The digit limit follows AdjustWeight's rules, but takes the cell type, range
                    // number and table row from the calibration argument and the capacity from the
                    // cached confDivisions. The unit switch below uses the cached confCalibration.
                    string conf_WEIGHTLIM = "3";
                    if (confCalib.CellType < 2)
                    {
                        // Aplicar bloqueo número de decimales
                        if (ScaleConsTech.weightRanges[confCalib.RangeIndex, 4] >= 1000)
                        {
                            // Frenando por debajo de 10 no se puede poner más dígitos
                            conf_WEIGHTLIM = "1";
                        }
                        else if (ScaleConsTech.weightRanges[confCalib.RangeIndex, 4] >= 100)
                        {
                            // Frenando por debajo de 100 no se puede poner más dígitos
                            conf_WEIGHTLIM = "2";
                        }

                        if (significantZeros)
                        {
                            // Nueva comprobación porque hay que bloquear los decimales en funcion de la division (peso mínimo=paso mínimo)
                            if (conf_WEIGHTLIM == "2" && ScaleConsTech.weightRanges[confCalib.RangeIndex, 1] >= 100)
                            {
                                conf_WEIGHTLIM = "1";
                            }
                            if (conf_WEIGHTLIM == "1" && ScaleConsTech.weightRanges[confCalib.RangeIndex, 1] >= 1000)
                            {
                                conf_WEIGHTLIM = "0";
                            }
                        }
                    }
                    else
                    {
                        // Aplicar bloqueo número de decimales
                        long product = confDivisions.Div1 * confDivisions.Step1; // First range
                        if (confCalib.RangeNum == 2)
                        {
                            if (confCalib.CellType == 2)
                            {
                                product += confDivisions.Div2 * confDivisions.Step2; // Add second range
                            }
                            else
                            {
                                product = confDivisions.Div2 * confDivisions.Step2; // Second range only
                            }
                        }
                        if (product >= 1000000)
                        {
                            // Frenando por debajo de 10 no se puede poner más dígitos
                            conf_WEIGHTLIM = "1";
                        }
                        else if (product >= 100000)
                        {
                            // Frenando por debajo de 100 no se puede poner más dígitos
                            conf_WEIGHTLIM = "2";
                        }

                        if (significantZeros)
                        {
                            // Nueva comprobación porque hay que bloquear los decimales en funcion de la division (peso mínimo=paso mínimo)
                            if (conf_WEIGHTLIM == "2" && confDivisions.Step1 >= 100)
                            {
                                conf_WEIGHTLIM = "1";
                            }
                            if (conf_WEIGHTLIM == "1" && confDivisions.Step1 >= 1000)
                            {
                                conf_WEIGHTLIM = "0";
                            }
                        }
                    }

                    string unitSym = "g";
                    switch (confCalibration.Unit)
                    {
                        case 0:
                            unitSym = "g";
                            break;
                        case 1:
                            unitSym = "lb";
                            break;
                        case 2:
                            unitSym = "Г";
                            break;
                        case 3:
                            unitSym = "kg";
                            break;
                    }
                    // 2. Escribir en el log de calibracion
                    SimpleLogger.Logger.Trace("cWeight.SetConfAdjustment BEFORE writeActivity");
                    // The OIML flag comes from the clone just cached, and the unit symbol from
                    // infoScale as filled by GetScaleInfo.
                    if (confAdjustment.IsOIML == 0)
                    {
                        Atf.writeActivity("21", new string[] { conf.CurrencySimbol, infoScale.UnitSymbol, conf_WEIGHTLIM, unitSym });
                    }
                    else
                    {
                        Atf.writeActivity("01", new string[] { conf.CurrencySimbol, infoScale.UnitSymbol, conf_WEIGHTLIM, unitSym });
                    }
                    SimpleLogger.Logger.Trace("cWeight.SetConfAdjustment AFTER writeActivity");
                }
                return (result);
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Exception: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Overload for table-based cells: it passes empty divisions, which are sent only when the
        /// cell type is 2 or more.
        /// </summary>
        public int SetConfCalibration(cScaleConfGeneral confGen, cScaleConfAdjustment confAdj, cScaleConfCalibration confCal, byte currencyDigits = 0)
        {
            cScaleConfDivisions confDiv = new cScaleConfDivisions();
            return (this.SetConfCalibration(confGen, confAdj, confCal, confDiv, currencyDigits));
        }

        /// <summary>
        /// Writes the whole configuration with updateScaleConf, not updateScaleConfigFull, and
        /// refuses when busy or sealed. On SUCCESS the adjustment, calibration and divisions
        /// arguments replace the caches as clones. confGeneral is not replaced, and no activity
        /// record is written.
        /// </summary>
        public int SetConfCalibration(cScaleConfGeneral confGen, cScaleConfAdjustment confAdj, cScaleConfCalibration confCal, cScaleConfDivisions confDiv, byte currencyDigits = 0)
        {
            int result = ScaleConst.SUCCESS;
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("PosException: Device busy");
                return ScaleConst.FAILED;
            }
            if (IsSealed)
            {
                SimpleLogger.Logger.Error("PosException: Scale Sealed");
                return ScaleConst.FAILED;
            }
            try
            {
                state = PosConst.POS_S_BUSY;
                string parameters = "";
                
                Atf.PreviousChecksumLR = string.Empty;
                parameters += " 0_11_1=" + confAdj.PriceDecimalSeparator;
                parameters += " 0_13_1=" + confAdj.MinSaleMode;
                parameters += " 0_22_1=" + confAdj.AllowSaleMode;
                parameters += " 0_28_2=" + confAdj.Currency;
                parameters += " 0_29_1=" + confAdj.TotalRound;

                if(confAdj.ScaleType == 1)
                {
                    parameters += " 0_33_1=4 0_34_1=6 0_35_1=2 0_36_1=2 0_37_1=2 0_38_1=2 0_39_1=1 0_40_1=1 0_41_1=10 0_42_1=4 0_43_1=1 ";
                }
                else
                {
                    parameters += " 0_33_1=5 0_34_1=7 0_35_1=2 0_36_1=2 0_37_1=2 0_38_1=2 0_39_1=1 0_40_1=2 0_41_1=10 0_42_1=5 0_43_1=1";
                }

                parameters += " 0_24_2=" + confCal.CalibrationAltitude;
                parameters += " 0_23_1=" + confCal.CalibrationLatitude;
                parameters += " 0_17_4=" + confCal.CalibrationWeight;

                parameters += " 0_27_1=" + confCal.CellType;
                parameters += " 0_26_2=" + confCal.DestinationAltitude;
                parameters += " 0_25_1=" + confCal.DestinationLatitude;
                parameters += " 0_2_1=" + confCal.RangeNum;
                parameters += " 0_1_1=" + confCal.Unit;

                // Cell types below 2 send the four values from the chosen weightRanges row, so
                // confCal.RangeIndex must be a valid row. Larger types send steps and divisions
                // from confDiv, with zeros for the second range when only one range is configured.
                if (confCal.CellType < 2)
                {
                    parameters += " 0_3_1=" + ScaleConsTech.weightRanges[confCal.RangeIndex, 1];
                    parameters += " 0_4_1=" + ScaleConsTech.weightRanges[confCal.RangeIndex, 2];
                    parameters += " 0_14_4=" + ScaleConsTech.weightRanges[confCal.RangeIndex, 3];
                    parameters += " 0_16_4=" + ScaleConsTech.weightRanges[confCal.RangeIndex, 4];
                }
                else
                {
                    if (confCal.RangeNum == 2)
                    {
                        parameters += " 0_3_1=" + confDiv.Step1;
                        parameters += " 0_4_1=" + confDiv.Step2;
                        parameters += " 0_14_4=" + confDiv.Div1;
                        parameters += " 0_16_4=" + confDiv.Div2;
                    }
                    else
                    {
                        parameters += " 0_3_1=" + confDiv.Step1;
                        parameters += " 0_4_1=" + 0;
                        parameters += " 0_14_4=" + confDiv.Div1;
                        parameters += " 0_16_4=" + 0;
                    }
                }
                parameters += " 0_5_1=" + confAdj.IsOIML;

                parameters += " 1_6_1=" + confGen.WindProtectFlag;
                parameters += " 1_10_4=" + confGen.WindLimit; 
                parameters += " 1_14_1=" + confGen.ClearAfterTransaction; 
                parameters += " 1_18_4=" + confAdj.Md5ATF;
                parameters += " 1_19_4=" + confAdj.CalibrationDateATF;

                if (currencyDigits != 0)
                {
                    parameters += " 1_20_1=" + currencyDigits;
                }

                // With every entry present the count is 34: 5 adjustment values, 11 fixed ones, 3
                // calibration-site values, 5 cell and range values, 4 division values, the OIML
                // flag and 5 group-1 values. Currency digits make it 35.
                int length = 0;
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i] == '=')
                    {
                        length++;
                    }
                }
                parameters = length.ToString() + parameters;
                int res = this.UpdateScaleConf(parameters);
                if (res == ScaleConst.SUCCESS)
                {
                    confAdjustment = (cScaleConfAdjustment)confAdj.Clone();
                    confCalibration = (cScaleConfCalibration)confCal.Clone();
                    confDivisions = (cScaleConfDivisions)confDiv.Clone();
                }
                return (res);
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Exception: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = ScaleConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Opens adjustment mode and runs the zero adjustment, returning the first code that is not
        /// SUCCESS. When the state is busy it logs and returns SUCCESS without sending anything.
        /// Exceptions are logged with their stack trace and rethrown, and state ends idle.
        /// </summary>
        public int ZeroAdjustment()
        {
            int result = ScaleConst.SUCCESS;
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("PosException: Device busy");
                return result;
            }
            try
            {
                state = PosConst.POS_S_BUSY;
                SimpleLogger.Logger.Trace("Scale StartAdjust");
                result = this.StartAdjust();
                if (result != ScaleConst.SUCCESS)
                {
                    return result;
                }
                SimpleLogger.Logger.Trace("Scale zeroAdjustment");
                result = this.AdjustZero();
                return result;
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Trace("Scale.ZeroAdjustment: " + ex.Message + "\r\n" + ex.StackTrace);
                throw ex;
            }
            finally
            {
                state = PosConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Runs AdjustWeight under the busy guard; a busy state returns SUCCESS without sending
        /// anything.
        /// </summary>
        public int WeightAdjustment()
        {
            int result = ScaleConst.SUCCESS;
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Trace("PosException: Device busy");
                return result;
            }
            try
            {
                state = PosConst.POS_S_BUSY;
               
                result = AdjustWeight();
                return result;
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Trace("Scale.WeightAdjustment: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = PosConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Runs ExitAdjust under the busy guard; a busy state returns SUCCESS without sending
        /// anything.
        /// </summary>
        public int ExitAdjustment(bool refresh)
        {
            int result = ScaleConst.SUCCESS;
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("PosException: Device busy");
                return result;
            }
            try
            {
                state = PosConst.POS_S_BUSY;
                
                result = ExitAdjust(refresh);
                return result;
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Scale.exitAdjustment: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = PosConst.POS_S_IDLE; 
            }
        }

        /// <summary>
        /// Sets parameter 1_14_1, the value GetConfGeneral stores as ClearAfterTransaction, through
        /// updateScaleConf. Values from 0 to 2 are sent as given and anything else as 0: for
        /// example, 5 gives "1 1_14_1=0".
        /// </summary>
        public int EraseItemAfterSell(int data)
        {
            int result = ScaleConst.SUCCESS;
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("PosException: Device busy");
                return result;
            }
            try
            {
                state = PosConst.POS_S_BUSY;
                
                string parameters = "";

                int aux = 0;
                if (data >= 0 && data <= 2)
                {
                    aux = data;
                }
                parameters += " 1_14_1=" + aux;

                parameters = "1" + parameters;
                // Comando
                result = this.UpdateScaleConf(parameters);
                return (result);
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Scale.exitAdjustment: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = PosConst.POS_S_IDLE;
            }
        }

        /// <summary>
        /// Writes only parameter 0_28_2, the value read back as confAdjustment.Currency, through
        /// updateScaleConfigFull; for example, 2 gives "1 0_28_2=2". Caches are not updated and the
        /// seal is not checked.
        /// </summary>
        public int ModifyCurrency(int value)
        {
            int result = ScaleConst.SUCCESS;
            if (state == PosConst.POS_S_BUSY)
            {
                SimpleLogger.Logger.Error("PosException: Device busy");
                return result;
            }
            try
            {
                state = PosConst.POS_S_BUSY;
                
                string parameters = "";

                parameters += " 0_28_2=" + value;

                parameters = "1" + parameters;
                // Comando
                result = UpdateScaleConfigFull(parameters);
                return (result);
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Scale.exitAdjustment: " + ex.Message);
                throw ex;
            }
            finally
            {
                state = PosConst.POS_S_IDLE;
            }
        }
		
        /// <summary>
        /// Dispatches numeric commands. 10 releases a fixed tare, 20 reports weight flags, 30 and
        /// 31 return the cached scale and firmware versions, and 300 returns the last tare. Values
        /// above 1000 go to ts_client.Ts_Client.OLabel3inchesPrinter with 1000 subtracted, and
        /// every other command returns 1.
        /// </summary>
        public object GenericDirectIO(int command, object data)
        {
            // Default result for unhandled commands, and for forwarded ones when
            // ts_client.Ts_Client is null.
            object obj2 = 1;
            if (command <= 20)
            {
                if (command == 10)
                {
                    return this.sc_unFixTare();
                }
                if (command == 20)
                {
                    // Bit flags: 1 for negative weight and 2 for overweight, so both give 3 and
                    // neither gives 0.
                    int num = 0;
                    if (ts_client.IsNegativeWeight)
                    {
                        num++;
                    }
                    if (ts_client.IsOverWeight)
                    {
                        num += 2;
                    }
                    return num;
                }
            }
            else
            {
                if (command == 30)
                {
                    return infoScale.ScaleVersion;
                }
                if (command == 31)
                {
                    return infoScale.ScaleFirmwareVersion;
                }
                // On fast firmware it first waits up to 1000 ms for ts_client.TareObtained,
                // polling every millisecond and pumping messages. The last tare value is returned
                // whether or not a new one arrived.
                if (command == 300)
                {
                    if (isfast)
                    {
                        Stopwatch stopwatch = new Stopwatch();
                        stopwatch.Start();
                        while ((!ts_client.TareObtained) && (stopwatch.ElapsedMilliseconds < 1000L))
                        {
                            Thread.Sleep(1);
                            Application.DoEvents();
                        }
                        stopwatch.Stop();
                    }
                    return ts_client.LastTareValue;
                }
            }
            // Example: command 1005 forwards command 5 with the same data.
            if (command > 1000)
            {
                int num2 = command - 1000;
                if (ts_client.Ts_Client != null)
                {
                    obj2 = ts_client.Ts_Client.OLabel3inchesPrinter.GenericDirectIO(num2, data);
                }
            }
            return obj2;
        }

        /// <summary>
        /// Returns the stable time required before a weighed transaction, read once from the
        /// TimeStableBeforeTransaction app setting in ts_client.dll's configuration and then
        /// cached. A missing setting, an unparsable value or any exception gives 0, and values are
        /// clamped to 0..5000 ms: 7000 becomes 5000 and -5 becomes 0.
        /// </summary>
        public int GetTimeStableBeforeTransaction()
        {
            int retVal;
            try
            {
                if (timeStableBeforeTransaction == int.MinValue)
                {
                    if (solutionPath == string.Empty)
                    {
                        solutionPath = ts_client.GetSolutionPath();                        
                        if (!solutionPath.EndsWith("\\"))
                        {
                            solutionPath += "\\";
                        }
                    }

                    // OpenExeConfiguration with a path opens that file's .config companion, here
                    // ts_client.dll.config in the solution folder.
                    Configuration configuration = ConfigurationManager.OpenExeConfiguration(solutionPath + "ts_client.dll");
                    if (configuration.AppSettings.Settings["TimeStableBeforeTransaction"] == null)
                    {
                        timeStableBeforeTransaction = 0;
                    }
                    else
                    {
                        int timeStable = 0;
                        Int32.TryParse (Convert.ToString (configuration.AppSettings.Settings["TimeStableBeforeTransaction"].Value), out timeStable);
                        if (timeStable < 0)
                        {
                            timeStable = 0;
                        }
                        if (timeStable > 5000)
                        {
                            timeStable = 5000;
                        }
                        timeStableBeforeTransaction = timeStable;
                    }

                    retVal = timeStableBeforeTransaction;
                }
                else
                {
                    retVal = timeStableBeforeTransaction;
                }
            }
            catch (Exception)
            {
                // Failures are also cached as 0, so the file is not read again and weighed
                // transactions then skip the stability wait.
                timeStableBeforeTransaction = 0;
                retVal = timeStableBeforeTransaction;
            }
            return retVal;
        }
    }
}
