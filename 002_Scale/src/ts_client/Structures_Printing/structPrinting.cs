using System;
using System.Collections.Generic;
namespace ts_client.Structures_Printing
{
    /// <summary>
    /// Defines information about the label printer
    /// </summary>
    public class cInfoPrinting: ICloneable
    {
        /// <summary>
        /// Returned by the scale
        /// </summary>
        private int labelADC;
        /// <summary>
        /// Returned by the scale
        /// </summary>
        private double prnHeadTemp;
        /// <summary>
        /// int indicating whether the printer is printing (busy: 1) or not (ready: 0)
        /// </summary>
        private int busyInd;
        /// <summary>
        /// int indicating whether the printer is ready to print new data(ready: 0) or not (busy: 1)
        /// </summary>
        private int readyInd;
        /// <summary>
        /// int indicating whether the printer has paper (has paper: 0) or not (no paper: 1)
        /// </summary>
        private int noPaperInd;
        /// <summary>
        /// int indicating whether the door of the printer is closed(closed: 0) or open (open: 1)
        /// </summary>
        private int doorInd;
        /// <summary>
        /// int indicating whether the sensor of the printer sends over heat signal (0) or not (1).
        /// </summary>
        private int overHeatInd;
        /// <summary>
        /// int indicating whether the memory status of the printer is fail (fail: 1) or not (0).
        /// </summary>
        private int eepromFailInd;
        /// <summary>
        /// byte containing the possible errors (PTR_E_FAILURE, PTR_E_OFF_OR_OFFLINE, PTR_E_FIRMWARE, PTR_E_MEMORY_STATUS, PTR_E_TEMPER_FAIL, PTR_E_NO_CUTTER)
        /// </summary>
        private int error;
        /// <summary>
        /// Defines the parameters to display in the display's scale refer by format AttributeName:Value 
        /// </summary>
        private Dictionary<string, string> displayParamters;
        /// <summary>
        /// value indicating the displaying mode used
        /// </summary>
        private string displayMode;
        /// <summary>
        /// Defines the parameters to display in the display's scale refer by format AttributeName:Value 
        /// </summary>
        private string displayParametersString = "";

        public int LabelADC
        {
            get { return labelADC; }
            set { labelADC = value; }
        }

        public double PrnHeadTemp
        {
            get { return prnHeadTemp; }
            set { prnHeadTemp = value; }
        }

        /// <summary>
        /// Stores any int given. The 0 and 1 meanings described on the field are not enforced here.
        /// </summary>
        public int BusyInd
        {
            get { return busyInd; }
            set { busyInd = value; }
        }

        public int ReadyInd
        {
            get { return readyInd; }
            set { readyInd = value; }
        }

        public int NoPaperInd
        {
            get { return noPaperInd; }
            set { noPaperInd = value; }
        }

        public int DoorInd
        {
            get { return doorInd; }
            set { doorInd = value; }
        }

        public int OverHeatInd
        {
            get { return overHeatInd; }
            set { overHeatInd = value; }
        }

        public int EepromFailInd
        {
            get { return eepromFailInd; }
            set { eepromFailInd = value; }
        }

        public int Error
        {
            get { return error; }
            set { error = value; }
        }

        public string DisplayMode
        {
            get { return displayMode; }
            set { displayMode = value; }
        }


        /// <summary>
        /// The setter replaces the dictionary without updating the string last passed to
        /// SetDisplayParameters, so the two can disagree.
        /// </summary>
        public Dictionary<string, string> DisplayParameters
        {
            get { return displayParamters; }
            set { displayParamters = value; }
        }
        ~cInfoPrinting()
        {
        }

        /// <summary>
        /// Sets the display parameters.
        /// </summary>
        /// <param name="_displayParameters">_display parameters.</param>
        /// <returns></returns>
        public Dictionary<string, string> SetDisplayParameters(string _displayParameters)
        {
            // Both the string and the dictionary are reset before parsing, so no entry from an
            // earlier call survives, even when the new input is empty.
            displayParametersString = "";

            // A new dictionary is created rather than the old one cleared. Any dictionary handed
            // out earlier, or shared with a clone, keeps its contents.
            displayParamters = new Dictionary<string, string>();

            // A null argument passes this test and then throws on Split, so callers must pass an
            // empty string, not null, to clear the parameters.
            if (_displayParameters != string.Empty)
            {
                displayParametersString = _displayParameters;

                char[] sep = new Char[] { ',' };
                string[] Items = _displayParameters.Split(sep);
                foreach (string Itm in Items)
                {
                    char[] sep2 = new Char[] { ':' };
                    string[] Item = Itm.Split(sep2);
                    // Entries without a colon, including the empty ones from ",," or a trailing
                    // comma, are skipped. Only the text between the first and second colon is
                    // kept, so "a:1:2" stores key "a" with value "1". Keys and values are not
                    // trimmed, so "a:1, b:2" stores the key " b". A repeated key keeps its last
                    // value.
                    if (Item.Length > 1) displayParamters[Item[0]] = Item[1];
                }
            }

            // The returned dictionary is the same instance the DisplayParameters property exposes,
            // so changes made through either are seen by both.
            return displayParamters;
        }

        #region ICloneable implementation

        public object Clone()
        {
            // MemberwiseClone is a shallow copy, so the clone and the original share one
            // DisplayParameters dictionary. Editing its entries through one object shows in the
            // other, while SetDisplayParameters or the setter gives only that object a new
            // dictionary.
            return this.MemberwiseClone();
        }

        #endregion

    }

    /// <summary>
    /// Defines information about the label printer
    /// </summary>
    public class cInfoPrintingEx: ICloneable
    {
        /// <summary>
        /// Value of OptoHead Printer
        /// </summary>
        private int optoHeadValue;

        public int OptoHeadValue
        {
            get { return optoHeadValue;}
            set { optoHeadValue = value;}
        }
        ~cInfoPrintingEx()
        {
        }


        #region ICloneable implementation

        public object Clone()
        {
            // Every field is an int, so the memberwise copy is fully independent of the original.
            return this.MemberwiseClone();
        }

        #endregion

    }

    /// <summary>
    /// Defines information about the label printer configuration
    /// </summary>
    public class cLabel3inchesPrinterConf: ICloneable
    {
        /// <summary>
        /// mode of advance: 164 ms. on, 176 ms. off: 0, 140 ms. on, 140 ms. off: 1, 115 ms. on, 140 ms. off: 2, 140 ms. on, 115 ms. off: 3, else: invalid
        /// </summary>
        private int paperType = 1;
        /// <summary>
        /// states the printing speed of the label loader: 164 ms. on, 176 ms. off: 0, 140 ms. on, 140 ms. off: 1, 115 ms. on, 140 ms. off: 2, 140 ms. on, 115 ms. off: 3, else: invalid
        /// </summary>
        private int advanceMode;
        /// <summary>
        /// contrast value (from 0 -lightest- to 9 -darkest-)
        /// </summary>
        private int contrast = 5;
        /// <summary>
        /// distance from the cutters to the pos of the label (from 0 mm-at cutters- to 61 mm-at the back of the printer-)
        /// </summary>
        private int distanceFromExit = 40;
        /// <summary>
        /// distance from the label to the pos before it prints (measured in labels) (from 0-280)
        /// </summary>
        private int distanceBeforePrint;
        /// <summary>
        /// icon positon. It is the value (range 0-127) used for construct a icon that reads the position sensor for detecting that the cutter has retired
        /// </summary>
        private int potValue = 33;
        /// <summary>
        /// no paper bound
        /// </summary>
        private int noPaperBound;
        /// <summary>
        /// label bound
        /// </summary>
        private int labelBound;
        /// <summary>
        /// motor speed
        /// </summary>
        private int motorSpeed = 100;
        /// <summary>
        /// printer width
        /// </summary>
        private int printerWidth = 640;
        /// <summary>
        /// distance camera to cut
        /// </summary>
        private int distanceOpto = 286;
        /// <summary>
        /// rewider paper 
        /// </summary>
        private int paperRewinder;

        /// <summary>
        /// Starts at 1, while AdvanceMode starts at 0, so an unconfigured instance does not carry
        /// all-zero settings.
        /// </summary>
        public int PaperType
        {
            get { return paperType; }
            set { paperType = value; }
        }

        public int AdvanceMode
        {
            get { return advanceMode; }
            set { advanceMode = value; }
        }

        /// <summary>
        /// The documented 0 to 9 range is not enforced. Any int is stored and passed on as given.
        /// </summary>
        public int Contrast
        {
            get { return contrast; }
            set { contrast = value; }
        }

        public int DistanceFromExit
        {
            get { return distanceFromExit; }
            set { distanceFromExit = value; }
        }
        /// <summary>
        /// The documented 0 to 280 range is not checked by this setter.
        /// </summary>
        public int DistanceBeforePrint
        {
            get { return distanceBeforePrint; }
            set { distanceBeforePrint = value; }
        }

        /// <summary>
        /// The documented 0 to 127 range is not checked by this setter.
        /// </summary>
        public int PotValue
        {
            get { return potValue; }
            set { potValue = value; }
        }

        /// <summary>
        /// Code outside this assembly can read this value but not set it. It starts at 0 until set
        /// internally.
        /// </summary>
        public int NoPaperBound
        {
            get { return noPaperBound; }
            internal set { noPaperBound = value; }
        }

        public int LabelBound
        {
            get { return labelBound; }
            internal set { labelBound = value; }
        }

        /// <summary>
        /// Code outside this assembly can only read this value. It defaults to 100.
        /// </summary>
        public int MotorSpeed
        {
            get { return motorSpeed; }
            internal set { motorSpeed = value;}
        }

        /// <summary>
        /// Defaults to 640 here, against 432 in cLabelPrinterConf. Only code in this assembly can
        /// change it.
        /// </summary>
        public int PrinterWidth
        {
            get { return printerWidth;}
            internal set { printerWidth = value;}
        }

        public int DistanceOpto
        {
            get { return distanceOpto;}
            set { distanceOpto = value; }
        }

        public int PaperRewinder
        {
            get { return paperRewinder; }
            set { paperRewinder = value; }
        }
        ~cLabel3inchesPrinterConf()
        {
        }


        #region ICloneable implementation

        public object Clone()
        {
            // Every field is an int, so the memberwise copy is fully independent of the original.
            return this.MemberwiseClone();
        }

        #endregion

    }

    /// <summary>
    /// Defines information about the label printer configuration extension
    /// </summary>
    public class cLabel3inchesPrinterConfEx: ICloneable
    {
        /// <summary>
        /// Value of OptoHead Printer
        /// </summary>
        private int optoHeadEnabled;

        public int OptoHeadEnabled
        {
            get { return optoHeadEnabled; }
            set { optoHeadEnabled = value; }
        }

        ~cLabel3inchesPrinterConfEx()
        {
        }


        #region ICloneable implementation

        public object Clone()
        {
            // Every field is an int, so the memberwise copy is fully independent of the original.
            return this.MemberwiseClone();
        }

        #endregion

    }

    /// <summary>
    /// Defines information about the label printer configuration
    /// </summary>
    public class cLabelPrinterConf: ICloneable
    {
        /// <summary>
        /// mode of advance: 164 ms. on, 176 ms. off: 0, 140 ms. on, 140 ms. off: 1, 115 ms. on, 140 ms. off: 2, 140 ms. on, 115 ms. off: 3, else: invalid
        /// </summary>
        private int paperType = 1;
        /// <summary>
        /// states the printing speed of the label loader: 164 ms. on, 176 ms. off: 0, 140 ms. on, 140 ms. off: 1, 115 ms. on, 140 ms. off: 2, 140 ms. on, 115 ms. off: 3, else: invalid
        /// </summary>
        private int advanceMode;
        /// <summary>
        /// contrast value (from 0 -lightest- to 9 -darkest-)
        /// </summary>
        private int contrast = 5;
        /// <summary>
        /// distance from the cutters to the pos of the label (from 0 mm-at cutters- to 61 mm-at the back of the printer-)
        /// </summary>
        private int distanceFromExit = 40;
        /// <summary>
        /// distance from the label to the pos before it prints (measured in labels) (from 0-280)
        /// </summary>
        private int distanceBeforePrint;
        /// <summary>
        /// icon positon. It is the value (range 0-127) used for construct a icon that reads the position sensor for detecting that the cutter has retired
        /// </summary>
        private int potValue = 33;
        /// <summary>
        /// no paper bound
        /// </summary>
        private int noPaperBound;
        /// <summary>
        /// label bound
        /// </summary>
        private int labelBound;
        /// <summary>
        /// motor speed
        /// </summary>
        private int motorSpeed = 100;
        /// <summary>
        /// printer width
        /// </summary>
        private int printerWidth = 432;
        /// <summary>
        /// distance camera to cut
        /// </summary>
        private int distanceOpto = 286;
        /// <summary>
        /// rewinder
        /// </summary>
        private int paperRewinder;

        public int PaperType
        {
            get { return paperType; }
            set { paperType = value; }
        }

        public int AdvanceMode
        {
            get { return advanceMode; }
            set { advanceMode = value; }
        }

        public int Contrast
        {
            get { return contrast; }
            set { contrast = value; }
        }

        public int DistanceFromExit
        {
            get { return distanceFromExit; }
            set { distanceFromExit = value; }
        }
        public int DistanceBeforePrint
        {
            get { return distanceBeforePrint; }
            set { distanceBeforePrint = value; }
        }

        public int PotValue
        {
            get { return potValue; }
            set { potValue = value; }
        }

        /// <summary>
        /// Code outside this assembly can read this value but not set it. It starts at 0 until set
        /// internally.
        /// </summary>
        public int NoPaperBound
        {
            get { return noPaperBound; }
            internal set { noPaperBound = value; }
        }

        public int LabelBound
        {
            get { return labelBound; }
            internal set { labelBound = value; }
        }

        /// <summary>
        /// Code outside this assembly can only read this value. It defaults to 100.
        /// </summary>
        public int MotorSpeed
        {
            get { return motorSpeed; }
            internal set { motorSpeed = value;}
        }

        /// <summary>
        /// Defaults to 432 here, against 640 in cLabel3inchesPrinterConf. Only code in this
        /// assembly can change it.
        /// </summary>
        public int PrinterWidth
        {
            get { return printerWidth;}
            internal set { printerWidth = value;}
        }

        public int DistanceOpto
        {
            get { return distanceOpto;}
            set { distanceOpto = value; }
        }

        public int PaperRewinder
        {
            get { return paperRewinder; }
            set { paperRewinder = value; }
        }
        ~cLabelPrinterConf()
        {
        }


        #region ICloneable implementation

        public object Clone()
        {
            // Every field is an int, so the memberwise copy is fully independent of the original.
            return this.MemberwiseClone();
        }

        #endregion

    }

    /// <summary>
    /// Defines information about the label printer configuration extension
    /// </summary>
    public class cLabelPrinterConfEx: ICloneable
    {
        /// <summary>
        /// Value of OptoHead Printer
        /// </summary>
        private int optoHeadEnabled;

        public int OptoHeadEnabled
        {
            get { return optoHeadEnabled; }
            set { optoHeadEnabled = value; }
        }

        ~cLabelPrinterConfEx()
        {
        }


        #region ICloneable implementation

        public object Clone()
        {
            // Every field is an int, so the memberwise copy is fully independent of the original.
            return this.MemberwiseClone();
        }

        #endregion

        }
}
