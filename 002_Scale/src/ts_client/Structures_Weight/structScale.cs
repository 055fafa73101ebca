using System;
using System.Globalization;
using System.Collections.Generic;
namespace ts_client.Structures_Weight
{
    /// <summary>
    /// Defines information about a sale transaction
    /// </summary>
    public class cInfoSale:ICloneable
    {
        /// <summary>
        /// A new product is a weighed 'W' product with quantity 1, empty texts and an empty,
        /// non-null parameter dictionary.
        /// </summary>
        public class Product: ICloneable
        {
            /// <summary>
            /// Name of the product in the sale (only for those scales that can print a ticket or label)
            /// </summary>
            private string productName = "";

            /// <summary>
            /// Type of the product in the sale ('W'--> weighed product or 'Q' or 'U' --> unitary product)
            /// </summary>
            private string type = "W";
            /// <summary>
            /// Price of the product in the sale
            /// </summary>
            private double price;
            /// <summary>
            /// The tare preset to use in the sale
            /// </summary>
            private double presetTare;
            /// <summary>
            /// Quantity of unitary products in the sale (only when the type is 'U')
            /// </summary>
            private int quantity = 1;
            /// <summary>
            /// Defines if the weighing must be achieved in 100g steps (only when type is 'W') (values: 0-normal weighing; 1-100g weighing step)
            /// </summary>
            private int hundredGrInd;
            /// <summary>
            /// Defines the weight of unitary product in a sale (if the scale works in calibration mode and there are no elements in the display list the scale asumes .W: that fixed weigth or .Q: 1)
            /// </summary>
            private double fixedWeight;
            /// <summary>
            /// Defines the mode of display that must be used (this mode are the same as the unit's weight info)
            /// </summary>
            private string displayMode = "";
            /// <summary>
            /// Defines the parameters to display in the display's scale refer by format AttributeName:Value it can have several occurrences when it is repeat, they are divided by ",". Example sale.DisplayParamtersString = "Weight:1.850,Price:2.35,Total:4.34,Tare:0.500" ;
            /// </summary>
            private string displayParametersString = "";

            /// <summary>
            /// Defines the parameters to display in the display's scale refer by format AttributeName:Value 
            /// </summary>
            private Dictionary<string, string> displayParamters = new Dictionary<string, string>();

            public string ProductName
            {
                get { return productName; }
                set { productName = value; }
            }

            public string Type
            {
                get { return type; }
                set { type = value; }
            }

            public double Price
            {
                get { return price; }
                set { price = value; }
            }

            public double PresetTare
            {
                get { return presetTare; }
                set { presetTare = value; }
            }

            public int Quantity
            {
                get { return quantity; }
                set { quantity = value; }
            }

            public int HundredGrInd
            {
                get { return hundredGrInd; }
                set { hundredGrInd = value; }
            }
            public double FixedWeight
            {
                get { return fixedWeight; }
                set { fixedWeight = value; }
            }
            public string DisplayMode
            {
                get { return displayMode; }
                set { displayMode = value; }
            }

            /// <summary>
            /// This string and DisplayParameters are stored separately. Setting one does not parse
            /// into or rebuild the other.
            /// </summary>
            public string DisplayParametersString
            {
                get { return displayParametersString; }
                set { displayParametersString = value; }
            }

            /// <summary>
            /// The setter accepts null, and the dictionary is handed out by reference, so edits
            /// through the getter change this product directly.
            /// </summary>
            public Dictionary<string, string> DisplayParameters
            {
                get { return displayParamters; }
                set { displayParamters = value; }
            }

            ~Product()
            {
            }

            #region ICloneable implementation

            public object Clone()
            {
                // The copy is shallow. Strings are immutable, but the DisplayParameters dictionary
                // is shared, so adding entries through either object shows up in both.
                return this.MemberwiseClone();
            } 
            #endregion
        }

        /// <summary>
        /// Sale holds long and int values only, so its memberwise clone shares no state with the
        /// original.
        /// </summary>
        public class Sale: ICloneable
        {

            /// <summary>
            /// Type 
            /// </summary>
            private int type;
            /// <summary>
            /// Tare 
            /// </summary>
            private long tare;
            /// <summary>
            /// Price 
            /// </summary>
            private long price;
            /// <summary>
            /// Weight 
            /// </summary>
            private long weight;
            /// <summary>
            /// Quantity 
            /// </summary>
            private int quantity;
            /// <summary>
            /// Total 
            /// </summary>
            private long total;
            /// <summary>
            /// HundredGramInd 
            /// </summary>
            private int hundredGrInd;
            /// <summary>
            /// PresetTareInd 
            /// </summary>
            private int presetTareInd;

            public int Type
            {
                get { return type; }
                set { type = value; }
            }

            public long Tare
            {
                get { return tare; }
                set { tare = value; }
            }

            public long Price
            {
                get { return price; }
                set { price = value; }
            }

            public long Weight
            {
                get { return weight; }
                set { weight = value; }
            }

            public int Quantity
            {
                get { return quantity; }
                set { quantity = value; }
            }

            public long Total
            {
                get { return total; }
                set { total = value; }
            }

            public int HundredGrInd
            {
                get { return hundredGrInd; }
                set { hundredGrInd = value; }
            }

            public int PresetTareInd
            {
                get { return presetTareInd; }
                set { presetTareInd = value; }
            }
            ~Sale()
            {
            }
            #region ICloneable implementation

            public object Clone()
            {
                return this.MemberwiseClone();
            } 
            #endregion

        }

        private Product producto;

        /// <summary>
        /// The setter accepts null, and the constructor's product is replaced, not copied.
        /// </summary>
        public Product Producto
        {
            get { return producto; }
            set { producto = value; }
        }

        public cInfoSale()
        {
            producto = new Product();
        }

        ~cInfoSale()
        {
        }

        #region ICloneable implementation

        public object Clone()
        {
            // The copy is shallow: original and clone share the same Product instance. Clone
            // Producto too if the copies must diverge.
            return this.MemberwiseClone();
        }

        #endregion
    }

    /// <summary>
    /// Defines information about the scale
    /// </summary>
    public class cInfoScale : ICloneable
    {
        /// <summary>
        /// Scale version
        /// </summary>
        private string scaleVersion = "2.0.3";
        /// <summary>
        /// Versión
        /// </summary>
        private string driverVersion = "2";
        /// <summary>
        /// Firmware version
        /// </summary>
        private int firmwareVersion = 0;
        /// <summary>
        /// Business logic version
        /// </summary>
        private int businessVersion = 0;
        /// <summary>
        /// Checksum of the scale (only in those scales with md-5)
        /// </summary>
        private string scaleChecksum = "";
        /// <summary>
        /// Scale version and checksum mix
        /// </summary>
        private string scaleVersionAndChecksum = "";
        /// <summary>
        /// Amount of sample rate of A/D converter (only scales with PAC5204)
        /// </summary>
        private string sampleRate = "";
        /// <summary>
        /// Checksum of the scale on the last calibration (only in those scales with md-5
        /// </summary>
        private int checksumLastCalibration = 0;
        /// <summary>
        /// Unit weight (0 --> kg, 1 --> lb, 2 --> oz, 3 --> g)
        /// </summary>
        private int unit = 0;
        /// <summary>
        /// Amount of ranges of the scale (values: 1-only one range; 2-dual range)
        /// </summary>
        private int rangeNum = 1;
        /// <summary>
        /// Amount of divisions of the first range (optional only when you produce a sale with the same scalw!)
        /// </summary>
        private int div1 = 5;
        /// <summary>
        /// Amount of divisions of the second range (optional only when you produce  a sale with the same scalw!)
        /// </summary>
        private int div2 = 5;
        /// <summary>
        /// Amount decimals of weight
        /// </summary>
        private int weightDecimalPoint = 3;
        /// <summary>
        /// Amount of decimals of price
        /// </summary>
        private int priceDecimalPoint = 2;
        /// <summary>
        /// Second range
        /// </summary>
        private string secondRange = "";
        /// <summary>
        /// Maximum weight of the scale
        /// </summary>
        private int maxWeight = 15;
        /// <summary>
        /// Type of the cell (values: 1-weight(Non OIML device); 6-weight(Weight OIML device); 2-distance; 3-temperature; 4-pressure; 5-angle)
        /// </summary>
        private int cellType = 1;
        /// <summary>
        /// Currency code of the scale (values: 0-Euro; 1-USA, 2-Other)
        /// </summary>
        private int currency = 0;
        /// <summary>
        /// maximum weight of the second range.
        /// </summary>
        private int w_Second_Range = 6;
        /// <summary>
        /// Unit of the scale (example: LB)
        /// </summary>
        private string unit100 = "";
        /// <summary>
        /// UnitarUnit of the scale (example: PCS)
        /// </summary>
        private string unitaryUnit = "";
        /// <summary>
        /// Decimal part of unit of the scale (example: OZ)
        /// </summary>
        private string unitSmall = "";
        /// <summary>
        /// Symbol of the units of the scale
        /// </summary>
        private string unitSymbol = "kg";
        /// <summary>
        /// Symbol of the currency of the scale (example: $)
        /// </summary>
        private string currencySymbol = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;

        /// <summary>
        /// Range Value
        /// </summary>
        private int result = -1;

        /// <summary>
        /// Range Index
        /// </summary>
        private int rangeIndex = -1;

        /// <summary>
        /// Determines if the scale has DR99 certification:
        /// - 0: DR99 is not enabled
        /// - 1: DR99 is enabled
        /// </summary>
        private int isOIMLDevice = 1;

        // singleton instance
        private static volatile cInfoScale instance;

        /// <summary>
        /// cInfoScale defaults describe a single-range kg scale: 3 weight decimals, 2 price
        /// decimals, range values at -1 and the OIML flag set.
        /// </summary>
        public string ScaleVersion
        {
            get { return scaleVersion; }
            set { scaleVersion = value; }
        }
        public string DriverVersion
        {
            get { return driverVersion; }
            set { driverVersion = value; }
        }

        public int ScaleFirmwareVersion
        {
            get { return firmwareVersion; }
            set { firmwareVersion = value; }
        }

        public int ScaleBusinessVersion
        {
            get { return businessVersion; }
            set { businessVersion = value; }
        }

        public string ScaleChecksum
        {
            get { return scaleChecksum; }
            set { scaleChecksum = value; }
        }

        public string ScaleVersionAndChecksum
        {
            get { return scaleVersionAndChecksum; }
            set { scaleVersionAndChecksum = value; }
        }

        public int ChecksumLastCalibration
        {
            get { return checksumLastCalibration; }
            set { checksumLastCalibration = value; }
        }

        /// <summary>
        /// ApplicationStrings holds unit texts only for keys unit_0 (kg) and unit_1 (lb). Looking
        /// up the text for unit 2 or 3 throws KeyNotFoundException.
        /// </summary>
        public int Unit
        {
            get { return unit; }
            set { unit = value; }
        }

        public int RangeNum
        {
            get { return rangeNum; }
            set { rangeNum = value; }
        }
        public int Div1
        {
            get { return div1; }
            set { div1 = value; }
        }
        public int Div2
        {
            get { return div2; }
            set { div2 = value; }
        }

        /// <summary>
        /// The default matches FormatedNumbersUtil (3 weight, 2 price). Assigning here only stores
        /// the field, so FormatedNumbersUtil's own setters must also be called for formatting to
        /// follow.
        /// </summary>
        public int WeightDecimalPoint
        {
            get { return weightDecimalPoint; }
            set { weightDecimalPoint = value; }
        }

        public int PriceDecimalPoint
        {
            get { return priceDecimalPoint; }
            set { priceDecimalPoint = value; }
        }

        public int MaxWeight
        {
            get { return maxWeight; }
            set { maxWeight = value; }
        }

        public int CellType
        {
            get { return cellType; }
            set { cellType = value; }
        }

        /// <summary>
        /// ApplicationStrings has sign texts only for currency_sign_0 and currency_sign_1. Code 2
        /// has no entry there.
        /// </summary>
        public int Currency
        {
            get { return currency; }
            set { currency = value; }
        }

        public int W_Second_Range
        {
            get { return w_Second_Range; }
            set { w_Second_Range = value; }
        }

        /// <summary>
        /// Result and RangeIndex start at -1, which keeps "not yet assigned" apart from index 0,
        /// the first range.
        /// </summary>
        public int Result
        {
            get { return result; }
            set { result = value; }
        }

        public string Unit100
        {
            get { return unit100; }
            set { unit100 = value; }
        }

        public string UnitaryUnit
        {
            get { return unitaryUnit; }
            set { unitaryUnit = value; }
        }

        public string UnitSmall
        {
            get { return unitSmall; }
            set { unitSmall = value; }
        }

        public string UnitSymbol
        {
            get { return unitSymbol; }
            set { unitSymbol = value; }
        }

        /// <summary>
        /// The default symbol is taken from the current culture when the object is constructed, not
        /// when it is read.
        /// </summary>
        public string CurrencySymbol
        {
            get { return currencySymbol; }
            set { currencySymbol = value; }
        }

        public int RangeIndex
        {
            get { return rangeIndex; }
            set { rangeIndex = value; }
        }

        public int IsOIMLDevice
        {
            get { return isOIMLDevice; }
            set { isOIMLDevice = value; }
        }

        /// <summary>
        /// static singleton instance
        /// </summary>
        /// <returns>cInfoScale instance</returns>
        public static cInfoScale getInstance()
        {
            // Creates an instance only when none exists. The constructor itself stores the new
            // object as the shared instance.
            if (instance == null)
            {
                SimpleLogger.Logger.Trace("cInfoScale.getInstance");
                instance = null;
                instance = new cInfoScale();
            }
           
            return instance;
        }
        /// <summary>
        /// Remove static singleton instance
        /// </summary>
        /// <returns>cInfoScale instance</returns>
        public static void removeInstance()
        {
            // After this, the next getInstance builds a fresh object with default values. Existing
            // references keep the old object.
            SimpleLogger.Logger.Trace("cInfoScale.removeInstance");
            instance = null;
        }

        public cInfoScale()
        {
            SimpleLogger.Logger.Trace("cInfoScale. Construct");
            // Every construction replaces the shared instance, including a direct "new
            // cInfoScale()". Only the most recently built object is returned by getInstance.
            instance = this;
        }

        ~cInfoScale()
        {
        }

        #region ICloneable implementation

        public object Clone()
        {
            // MemberwiseClone runs no constructor, so cloning leaves the shared instance
            // unchanged.
            return this.MemberwiseClone();
        }

        #endregion

    }

    /// <summary>
    /// Defines information about the weight in calibration mode
    /// </summary>
    public class cInfoWeightCalibration: ICloneable
    {
        /// <summary>
        /// Defines the mode of display that must be used
        /// </summary>
        private string displayMode = "A";
        /// <summary>
        /// returned by the scale (the content depends on driver configuration.)
        /// </summary>
        private int internalCounts;
        /// <summary>
        /// returned by the scale
        /// </summary>
        private int weight;
        /// <summary>
        /// returned by the scale. error byte returned by the firmware(see comunication protocol)
        /// </summary>
        private int errorsByte;
        /// <summary>
        /// returned by the scale. value indicating when the weight is stable: 0 --> weight not stable, 1 --> Weight stable
        /// </summary>
        private int stableInd;
        /// <summary>
        /// returned by the scale. value indicating the zero state of the weighing platen: 0 --> weight not in the zero state, 1 --> weight in the zero state
        /// </summary>
        private int zeroInd;
        /// <summary>
        /// Value indicating the sealed state of the scale
        /// </summary>
        private int sealedInd;

        /// <summary>
        /// The default display mode is "A" for calibration data, unlike "TE" in test data and "" in
        /// normal data.
        /// </summary>
        public string DisplayMode
        {
            get { return displayMode; }
            set { displayMode = value; }
        }

        public int ErrorsByte
        {
            get { return errorsByte; }
            set { errorsByte = value; }
        }

        public int InternalCounts
        {
            get { return internalCounts; }
            set { internalCounts = value; }
        }

        public int SealedInd
        {
            get { return sealedInd; }
            set { sealedInd = value; }
        }

        public int StableInd
        {
            get { return stableInd; }
            set { stableInd = value; }
        }

        public int Weight
        {
            get { return weight; }
            set { weight = value; }
        }

        public int ZeroInd
        {
            get { return zeroInd; }
            set { zeroInd = value; }
        }

        ~cInfoWeightCalibration()
        {
        }

        #region ICloneable implementation

        public object Clone()
        {
            // All members are ints or an immutable string, so the clone shares no mutable state.
            return this.MemberwiseClone();
        }

        #endregion

        }

    /// <summary>
    /// Defines information about the weight in normal mode
    /// </summary>
    public class cInfoWeightNormal: ICloneable
    {
        /// <summary>
        /// Scale Type 
        /// </summary>
        private string type = "";
        /// <summary>
        /// tare of the circurrent transaction
        /// </summary>
        private int tare;
        /// <summary>
        /// price of the circurrent transaction
        /// </summary>
        private double price;
        /// <summary>
        /// weight of the circurrent transaction
        /// </summary>
        private int weight;
        /// <summary>
        /// quantity of unitary products of the circurrent transaction
        /// </summary>
        private int quantity;
        /// <summary>
        /// total to pay of the current transaction
        /// </summary>
        private double total;
        /// <summary>
        /// value indicating if the weighing is in 100g steps: 0: normal weighing; 1: 100g weighing step
        /// </summary>
        private int hundredGrInd;
        /// <summary>
        /// value indicating if the scale is working with a preset tare: 0: normal weighing; 1: with a preset tare value
        /// </summary>
        private int presetTareInd;
        /// <summary>
        /// value indicating if the scale is working with a fixed product
        /// </summary>
        private int fixedProductInd;
        /// <summary>
        /// value indicating if the scale is working with a fixed tare
        /// </summary>
        private int fixedTareInd;
        /// <summary>
        /// value indicating when the weight is stable: 0: weight not stable, 1: Weight stable
        /// </summary>
        private int stableInd;
        /// <summary>
        /// value indicating if the weight is bellow the maximum threshold: 0: weight at the maximum, 1: weight bellow the maximum
        /// </summary>
        private int minInd;
        /// <summary>
        /// value indicating the zero state of the weighing platen: 0: weight not in the zero state, 1: weight in the zero state
        /// </summary>
        private int zeroInd;
        /// <summary>
        /// value indicating if the scale is allowed to save the current transaction
        /// </summary>
        private int nextTransEnabledInd;
        /// <summary>
        /// value indicating if the weight is a weight for sale, this will accord the setting "Complete not sale weight": 0: mark an incomplete weighing without be added on the totals, 1: sum the total
        /// </summary>
        private int minForSaleInd;
        /// <summary>
        /// value indicating if the value is the maximum value: 0: "Maximum weighing (overload)", 1: "Low Balance Alert (7% of the scale capacity)"
        /// </summary>
        private int maxInd;
        /// <summary>
        /// value indicating if the last total value is too long to be displayed in the scale display
        /// </summary>
        private int totalLengthErr;
        /// <summary>
        /// value indicating if the value of the price is too long to be displayed in the scale display
        /// </summary>
        private int priceLengthErr;
        /// <summary>
        /// value indicating if the value of the weight is too long to be displayed in the scale display
        /// </summary>
        private int weightLengthErr;
        /// <summary>
        /// value indicating if the value of the tare is too long to be displayed in the scale display
        /// </summary>
        private int tareLengthErr;
        /// <summary>
        /// value indicating if the value of the quantity is too long to be displayed in the scale display
        /// </summary>
        private int quantityLengthErr;
        /// <summary>
        /// error byte returned by the firmware (see comunication protocol)
        /// </summary>
        private int errorsByte;
        /// <summary>
        /// returned by the scale (the content depends on driver configuration).
        /// </summary>
        private int internalCounts;
        /// <summary>
        /// value indicating in which range working actually, if the scale is working in dual range. We must work only with the guiding: 0: working with first range, 1: working with second range
        /// </summary>
        private int range;
        /// <summary>
        /// value indicating the display mode used
        /// </summary>
        private string displayMode = "";
        /// <summary>
        /// Defines the parameters to display in the display's scale refer by format AttributeName:Value it can have several occurrences when it is repeat, they are divided by ",". Example displayParameters = "Weight:1.850,Price:2.35,Total:4.34,Tare:0.500" ;
        /// </summary>
        private string displayParametersString = "";

        /// <summary>
        /// Defines the parameters to display in the display's scale refer by format AttributeName:Value 
        /// </summary>
        private Dictionary<string, string> displayParamters;

        /// <summary>
        /// Value indicating whether the printer have no more paper 
        /// </summary>
        private int labelNoPaper;
        /// <summary>
        /// Value indicating whether the printer have no more paper 
        /// </summary>
        private int ticketNoPaper;
        /// <summary>
        /// Value indicating whether the printer have no more paper 
        /// </summary>
        private int label3NoPaper;
        /// <summary>
        /// Tare indicator
        /// </summary>
        private int tareInd;

        /// <summary>
        /// The indicator properties in this class hold 0 or 1 by the field comments, but the
        /// setters accept any int.
        /// </summary>
        public string Type
        {
            get { return type; }
            set { type = value; }
        }
        public int Tare
        {
            get { return tare; }
            set { tare = value; }
        }

        public double Price
        {
            get { return price; }
            set { price = value; }
        }

        public int Weight
        {
            get { return weight; }
            set { weight = value; }
        }

        public int Quantity
        {
            get { return quantity; }
            set { quantity = value; }
        }

        public double Total
        {
            get { return total; }
            set { total = value; }
        }

        public int HundredGrInd
        {
            get { return hundredGrInd; }
            set { hundredGrInd = value; }
        }

        public int PresetTareInd
        {
            get { return presetTareInd; }
            set { presetTareInd = value; }
        }

        public int FixedProductInd
        {
            get { return fixedProductInd; }
            set { fixedProductInd = value; }
        }

        public int FixedTareInd
        {
            get { return fixedTareInd; }
            set { fixedTareInd = value; }
        }

        public int StableInd
        {
            get { return stableInd; }
            set { stableInd = value; }
        }

        public int MinInd
        {
            get { return minInd; }
            set { minInd = value; }
        }

        public int ZeroInd
        {
            get { return zeroInd; }
            set { zeroInd = value; }
        }

        public int NextTransEnabledInd
        {
            get { return nextTransEnabledInd; }
            set { nextTransEnabledInd = value; }
        }

        public int MinForSaleInd
        {
            get { return minForSaleInd; }
            set { minForSaleInd = value; }
        }

        public int MaxInd
        {
            get { return maxInd; }
            set { maxInd = value; }
        }

        public int TotalLengthErr
        {
            get { return totalLengthErr; }
            set { totalLengthErr = value; }
        }

        public int PriceLengthErr
        {
            get { return priceLengthErr; }
            set { priceLengthErr = value; }
        }

        public int WeightLengthErr
        {
            get { return weightLengthErr; }
            set { weightLengthErr = value; }
        }

        public int TareLengthErr
        {
            get { return tareLengthErr; }
            set { tareLengthErr = value; }
        }

        public int QuantityLengthErr
        {
            get { return quantityLengthErr; }
            set { quantityLengthErr = value; }
        }

        public int ErrorsByte
        {
            get { return errorsByte; }
            set { errorsByte = value; }
        }

        public int InternalCounts
        {
            get { return internalCounts; }
            set { internalCounts = value; }
        }

        public int Range
        {
            get { return range; }
            set { range = value; }
        }

        public string DisplayMode
        {
            get { return displayMode; }
            set { displayMode = value; }
        }

        public string DisplayParametersString
        {
            get { return displayParametersString; }
            set { displayParametersString = value; }
        }

        /// <summary>
        /// Null until SetDisplayParameters or this setter runs, unlike Product, which starts with
        /// an empty dictionary. Readers must check for null.
        /// </summary>
        public Dictionary<string, string> DisplayParameters
        {
            get { return displayParamters; }
            set { displayParamters = value; }
        }

        public int LabelNoPaper
        {
            get { return labelNoPaper; }
            set { labelNoPaper = value; }
        }

        public int TicketNoPaper
        {
            get { return ticketNoPaper; }
            set { ticketNoPaper = value; }
        }

        public int Label3NoPaper
        {
            get { return label3NoPaper; }
            set { label3NoPaper = value; }
        }

        public int TareInd
        {
            get { return tareInd; }
            set { tareInd = value; }
        }
        ~cInfoWeightNormal()
        {
        }


        #region ICloneable implementation

        /// <summary>
        /// Sets the display parameters.
        /// </summary>
        /// <param name="_displayParameters">_display parameters.</param>
        /// <returns></returns>
        public Dictionary<string, string> SetDisplayParameters(string _displayParameters)
        {
            // Both fields are reset first, and a new dictionary is always built. References taken
            // earlier from DisplayParameters keep the old entries. The argument must not be null:
            // null passes the empty check and then fails at Split after the reset.
            displayParametersString = "";

            displayParamters = new Dictionary<string, string>();

            // An empty argument leaves an empty string and an empty, non-null dictionary.
            if (_displayParameters != string.Empty)
            {
                // The raw text is stored unchanged, so DisplayParametersString can hold items that
                // the dictionary skipped.
                displayParametersString = _displayParameters;

                char[] sep = new Char[] { ',' };
                string[] Items = _displayParameters.Split(sep);
                foreach (string Itm in Items)
                {
                    char[] sep2 = new Char[] { ':' };
                    string[] Item = Itm.Split(sep2);
                    // Items without ':' are skipped, a repeated name keeps its last value and text
                    // after a second ':' is dropped. No trimming is done. "Weight:1.850,
                    // Price:2.35" gives "Weight"="1.850" and " Price"="2.35", with values kept as
                    // text.
                    if (Item.Length > 1) displayParamters[Item[0]] = Item[1];
                }
            }

            return displayParamters;
        }

        public object Clone()
        {
            // The clone shares the dictionary with the original until either object calls
            // SetDisplayParameters. That call replaces only its own reference.
            return this.MemberwiseClone();
        }

        #endregion


    }

    /// <summary>
    /// Defines information about the weight in test mode
    /// </summary>
    public class cInfoWeightTest: ICloneable
    {
        /// <summary>
        /// returned by the scale
        /// </summary>
        private int weight;
        /// <summary>
        /// returned by the scale. tare of the transaction
        /// </summary>
        private int tare;
        /// <summary>
        /// returned by the scale (the content depends on driver configuration).
        /// </summary>
        private int internalCounts;
        /// <summary>
        /// returned by the scale (the content depends on driver configuration).
        /// </summary>
        private int zeroInternalCounts;
        /// <summary>
        /// normalised internal counts value
        /// </summary>
        private int normInternalCounts;
        /// <summary>
        /// normalised value of the zero internal counts
        /// </summary>
        private int normZeroInternalCounts;
        /// <summary>
        /// returned by the scale. value indicating when the weight is stable: 0:No, 1:Yes
        /// </summary>
        private int stableInd;
        /// <summary>
        /// value indicating the zero state of the weighing platen: 0:No, 1:Yes
        /// </summary>
        private int zeroInd;
        /// <summary>
        /// value indicating if the weight is bellow the maximum threshold: 0:No, 1:Yes
        /// </summary>
        private int minInd;
        /// <summary>
        /// value indicating if the value is the maximum value: 0:No, 1:Yes
        /// </summary>
        private int maxInd;
        /// <summary>
        /// returned by the scale. error byte returned by the firmware (see comunication protocol)
        /// </summary>
        private int errorsByte;
        /// <summary>
        /// value indicating if the weight is a weight for sale, this will accord the setting "Complete weight is not for sale": 0:mark an incomplete weighing without be added on the totals, 1:sum the total
        /// </summary>
        private int minForSaleInd;
        /// <summary>
        /// value indicating in which range working actually, if the scale is working in dual range: 0:working with the first range, 1: working with second range
        /// </summary>
        private int range;
        /// <summary>
        /// value indicating the displaying mode used. This field MUST contains the value "TE", to set the scale in TEST mode
        /// </summary>
        private string displayMode = "TE";
        /// <summary>
        /// returned by the scale.
        /// </summary>
        private int tareInd;

        public int Weight
        {
            get { return weight; }
            set { weight = value; }
        }

        public int Tare
        {
            get { return tare; }
            set { tare = value; }
        }

        public int InternalCounts
        {
            get { return internalCounts; }
            set { internalCounts = value; }
        }

        public int ZeroInternalCounts
        {
            get { return zeroInternalCounts; }
            set { zeroInternalCounts = value; }
        }

        public int NormInternalCounts
        {
            get { return normInternalCounts; }
            set { normInternalCounts = value; }
        }

        public int NormZeroInternalCounts
        {
            get { return normZeroInternalCounts; }
            set { normZeroInternalCounts = value; }
        }

        public int StableInd
        {
            get { return stableInd; }
            set { stableInd = value; }
        }

        public int ZeroInd
        {
            get { return zeroInd; }
            set { zeroInd = value; }
        }

        public int MinInd
        {
            get { return minInd; }
            set { minInd = value; }
        }

        public int MaxInd
        {
            get { return maxInd; }
            set { maxInd = value; }
        }

        public int ErrorsByte
        {
            get { return errorsByte; }
            set { errorsByte = value; }
        }

        public int MinForSaleInd
        {
            get { return minForSaleInd; }
            set { minForSaleInd = value; }
        }

        public int Range
        {
            get { return range; }
            set { range = value; }
        }

        public string DisplayMode
        {
            get { return displayMode; }
            set { displayMode = value; }
        }

        public int TareInd
        {
            get { return tareInd; }
            set { tareInd = value; }
        }
        ~cInfoWeightTest()
        {
        }

        #region ICloneable implementation

        public object Clone()
        {
            // Every member is an int or an immutable string, so the clone is independent.
            return this.MemberwiseClone();
        }

        #endregion

    }

    /// <summary>
    /// Defines information about the scale configuration of the adjustment
    /// </summary>
    public class cScaleConfAdjustment: ICloneable
    {
        /// <summary>
        /// value indicating if the scale is sealed or not (if it is sealed you cannot modify the optional parameters): 0: Scale not sealed, 1: Scale sealed
        /// </summary>
        private int sealedIndKey;
        /// <summary>
        /// Currency simbol (only applies to the scales with firmware version greater than 1.2.0)
        /// </summary>
        private string currencySimbol = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
        /// <summary>
        /// specifies the configuration of the money (euro or US) that we want to show.
        /// </summary>
        private int priceDecimalSeparator;
        /// <summary>
        /// preselected mode of minimum sale: 0: mark an incomplete weighing without be added on the totals, 1: sum the total
        /// </summary>
        private int minSaleMode;
        /// <summary>
        /// allow to save sales not for sale
        /// </summary>
        private int allowSaleMode;

        /// <summary>
        /// Indicate if the scale is OIML or not (only applies to the scales with firmware version greater than 1.2.0)
        /// </summary>
        private int isOIML = 1;

        /// <summary>
        /// specifies the configuration of the money (euro or US) that we want to show.
        /// </summary>
        private int currency;
        /// <summary>
        /// indicates the way of rounding the total weight: 0: no rounding, 1: 1 cent, 5 Euro (5 Jobs), 2: 5 cents, 10 Euro (10 Jobs), 3: 10 cents, 50 Euro (50 Jobs)
        /// </summary>
        private int totalRound;
        /// <summary>
        /// integrity checksum of the session file of application (only scales with integrity)
        /// </summary>
        private int md5ATF;
        /// <summary>
        /// last calibration date of the session file (only scales with integrity)
        /// </summary>
        private int calibrationDateATF;
        /// <summary>
        /// indicates which lift scale type: 0: of type Single range, 1: of type Dual range
        /// </summary>
        private int scaleType;

        public int SealedIndKey
        {
            get { return sealedIndKey; }
            set { sealedIndKey = value; }
        }

        public int AllowSaleMode
        {
            get { return allowSaleMode; }
            set { allowSaleMode = value; }
        }

        public int MinSaleMode
        {
            get { return minSaleMode; }
            set { minSaleMode = value; }
        }

        public int PriceDecimalSeparator
        {
            get { return priceDecimalSeparator; }
            set { priceDecimalSeparator = value; }
        }

        public int Currency
        {
            get { return currency; }
            set { currency = value; }
        }

        public int TotalRound
        {
            get { return totalRound; }
            set { totalRound = value; }
        }

        public int Md5ATF
        {
            get { return md5ATF; }
            set { md5ATF = value; }
        }

        public int CalibrationDateATF
        {
            get { return calibrationDateATF; }
            set { calibrationDateATF = value; }
        }

        public int ScaleType
        {
            get { return scaleType; }
            set { scaleType = value; }
        }

        /// <summary>
        /// The default symbol is read from the current culture at construction time.
        /// </summary>
        public string CurrencySimbol
        {
            get { return currencySimbol; }
            set { currencySimbol = value; }
        }

        public int IsOIML
        {
            get { return isOIML; }
            set { isOIML = value; }
        }

        ~cScaleConfAdjustment()
        {
        }
        #region ICloneable implementation

        public object Clone()
        {
            // All members are ints or an immutable string, so the memberwise copy is independent.
            return this.MemberwiseClone();
        }

        #endregion

    }

    /// <summary>
    /// Defines information about the scale configuration of the calibration
    /// </summary>
    public class cScaleConfCalibration: ICloneable
    {
        /// <summary>
        /// indicates if the scale is sealed or not (if it is sealed you cannot modify the optional parameters): 0: Scale not sealed, 1: Scale sealed
        /// </summary>
        private int sealedIndKey;
        /// <summary>
        /// Symbols of units of the scale
        /// </summary>
        private string unitSymbol = "kg";
        /// <summary>
        /// Weight unit (0: kg, 1: lb, 2: oz, 3: g)
        /// </summary>
        private int unit;
        /// <summary>
        /// selected reference weight
        /// </summary>
        private int calibrationWeight;
        /// <summary>
        /// calibration latitude
        /// </summary>
        private int calibrationLatitude;
        /// <summary>
        /// calibration altitude
        /// </summary>
        private int calibrationAltitude;
        /// <summary>
        /// destination latitude
        /// </summary>
        private int destinationLatitude;
        /// <summary>
        /// destination altitude
        /// </summary>
        private int destinationAltitude;
        /// <summary>
        /// Defines the type of the cell (1:weight(Non OIML device),6:weight(Weight OIML device);2:distance;3:temperature;4:pressure;5:angle)
        /// </summary>
        private int cellType;
        /// <summary>
        /// Defines the amount of ranges
        /// </summary>
        private int rangeNum;
        /// <summary>
        /// Defines the range index, 0 is the first range and 1 is the second range
        /// </summary>
        private int rangeIndex;
        /// <summary>
        /// Defines the type of calibration: 0: Zero and span calibration, 1: Only span calibration
        /// </summary>
        private int type;

        public int SealedIndKey
        {
            get { return sealedIndKey; }
            set { sealedIndKey = value; }
        }

        public int Unit
        {
            get { return unit; }
            set { unit = value; }
        }

        public int CalibrationWeight
        {
            get { return calibrationWeight; }
            set { calibrationWeight = value; }
        }

        public int CalibrationLatitude
        {
            get { return calibrationLatitude; }
            set { calibrationLatitude = value; }
        }

        public int CalibrationAltitude
        {
            get { return calibrationAltitude; }
            set { calibrationAltitude = value; }
        }

        public int DestinationLatitude
        {
            get { return destinationLatitude; }
            set { destinationLatitude = value; }
        }

        public int DestinationAltitude
        {
            get { return destinationAltitude; }
            set { destinationAltitude = value; }
        }

        public int CellType
        {
            get { return cellType; }
            set { cellType = value; }
        }

        public int RangeNum
        {
            get { return rangeNum; }
            set { rangeNum = value; }
        }

        public int RangeIndex
        {
            get { return rangeIndex; }
            set { rangeIndex = value; }
        }

        public int Type
        {
            get { return type; }
            set { type = value; }
        }

        public string UnitSymbol
        {
            get { return unitSymbol; }
            set { unitSymbol = value; }
        }
        ~cScaleConfCalibration()
        {
        }

        #region ICloneable implementation

        public object Clone()
        {
            // All members are ints or an immutable string, so the clone is independent.
            return this.MemberwiseClone();
        }

        #endregion

        }
    /// <summary>
    /// Defines information about the scale configuration of the divisions
    /// </summary>
    public class cScaleConfDivisions: ICloneable
    {
        /// <summary>
        /// amount of divisions of the first range
        /// </summary>
        private int div1;
        /// <summary>
        /// amount of divisions of the second range
        /// </summary>
        private int div2;
        /// <summary>
        /// equivalent weigth to 1 division
        /// </summary>
        private int step1;
        /// <summary>
        /// Equivalent weight to 1 division of the second range
        /// </summary>
        private int step2;

        /// <summary>
        /// No finalizer here, unlike the other configuration classes. All four members default to 0
        /// until assigned.
        /// </summary>
        public int Div1
        {
            get { return div1; }
            set { div1 = value; }
        }

        public int Div2
        {
            get { return div2; }
            set { div2 = value; }
        }

        public int Step1
        {
            get { return step1; }
            set { step1 = value; }
        }

        public int Step2
        {
            get { return step2; }
            set { step2 = value; }
        }

        #region ICloneable implementation

        public object Clone()
        {
            // The copy is a plain value copy of four ints.
            return this.MemberwiseClone();
        }

        #endregion

    }

    /// <summary>
    /// Defines information about the scale configuration of General
    /// </summary>
    public class cScaleConfGeneral: ICloneable
    {
        /// <summary>
        /// value indicating if the scale is sealed or not (if it is sealed you cannot modify the optional parameters): 0: Scale not sealed, 1: Scale sealed
        /// </summary>
        private int sealedIndKey;
        /// <summary>
        /// Value indicating if the wind protection is enabled: 0: No wind protection, 1: Wind protection
        /// </summary>
        private int windProtectFlag;
        /// <summary>
        /// Defines the tolerance in weigth units to determine that the scale is under wind
        /// </summary>
        private int windLimit;
        /// <summary>
        /// Value indicating if the scale clears the weight after sale.
        /// </summary>
        private int clearAfterTransaction;

        public int SealedIndKey
        {
            get { return sealedIndKey; }
            set { sealedIndKey = value; }
        }
        public int WindProtectFlag
        {
            get { return windProtectFlag; }
            set { windProtectFlag = value; }
        }
        public int WindLimit
        {
            get { return windLimit; }
            set { windLimit = value; }
        }
        public int ClearAfterTransaction
        {
            get { return clearAfterTransaction; }
            set { clearAfterTransaction = value; }
        }

        ~cScaleConfGeneral()
        {
        }

        #region ICloneable implementation

        public object Clone()
        {
            // The copy is a plain value copy of four ints.
            return this.MemberwiseClone();
        }

        #endregion

        }
}
