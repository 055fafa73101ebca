/*
 * Keeps a read-only audit file of scale activities, one ';;;;'-separated record per line, newest
 * first. A write builds a record and skips it if it repeats the newest one. Otherwise it rewrites
 * the file through a temporary copy, stores a value derived from the file's MD5 hash in the scale
 * configuration, and backs the file up to a hidden recovery volume. checkFile compares the file
 * with the scale (presence, hash value, calibration checksum, boot disk bus) and returns error
 * codes, or in adjustment mode queues diagnostic records in _activities. A missing or mismatching
 * file is restored from the backup or rebuilt from scale data until the hash value matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Win32;
using ts_client.Structures_Weight;
using Microsoft.PointOfService;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Management;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;

namespace ts_client
{
    public class ATFBase
    {
        #region Constants and Invariables

        /// <summary>
        /// Bare file name; each use in this class prefixes it with ScaleConst.pathTestAjuste to get
        /// the real location of the audit file.
        /// </summary>
        private string fileName = "atf.dat";
        /// <summary>
        /// Fixed scratch path that every rewrite goes through: new content is written here first,
        /// then copyFinalATF copies it over the real file and compares both hashes before
        /// re-locking it.
        /// </summary>
        private string fileNameTmp = @"C:\tmp\tmpatf.dat";
        private string fileNameError = "atf_ERROR.dat";
        /// <summary>
        /// Field delimiter inside a record; _separator wraps it for the string[] overload of Split,
        /// which treats the four characters as one delimiter.
        /// </summary>
        private static string separator = ";;;;";
        private static string[] _separator = new string[] {separator};
        /// <summary>
        /// Comma and equals sign break the parameter field, e.g. 'CR=€,WU=kg,DP=3,SU=g', first into
        /// pairs and then into key and value.
        /// </summary>
        private static string sepComa = ",";
        private static string[] _sepComa = new string[] { sepComa };
        private static string sepIgual = "=";
        private static string[] _sepIgual = new string[] { sepIgual };
        /// <summary>
        /// Full path of the point-of-service device assembly, resolved from the registry by
        /// ObtenerPaths; its file major version is recorded as the POS version and stays empty when
        /// the registry value is absent.
        /// </summary>
        private string pathPosForNet = string.Empty;      

        /// <summary>
        /// Cached hash value held by the scale under configuration key 1_18_4. Null means not
        /// loaded yet; checkFile fetches it lazily, calculateAndSaveMD5 refreshes it after each
        /// successful push, and both recovery paths accept a candidate file only if it equals this
        /// value.
        /// </summary>
        private string md5FWWeight = null;
        /// <summary>
        /// Seconds since the Unix epoch as text, set from outside; rebuildATFFromFactorySealed
        /// turns it into the date field of a rebuilt factory record and into the epoch milliseconds
        /// passed to SellarATF.
        /// </summary>
        private string activityDateFWWeight;

        /// <summary>
        /// Checksum snapshot taken by savePreviousCalibration; in adjustment mode checkFile uses it
        /// instead of the live scale value and places it in the third slot of a 09 record.
        /// </summary>
        private string previousChecksumLR = null;

        /// <summary>
        /// Calibration text snapshot taken together with previousChecksumLR; it becomes the fourth
        /// slot of a 09 record.
        /// </summary>
        private string previousParametersLR = "";
        private string previousCurrencyUnitSymbols;
        /// <summary>
        /// Currency symbol defaulting to the current culture; readLastCurrencyUnitSymbols uses it
        /// as the fallback currency and savePreviousCalibration copies it into freshly loaded scale
        /// information.
        /// </summary>
        private string modifiedCurrency = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;

        /// <summary>
        /// Milliseconds since the Unix epoch of the activity being written, set by
        /// createActivityText or SellarATF; saveActivityDateTOFWWeight divides it by 1000 before
        /// sending it to the scale.
        /// </summary>
        private long dateActivity = 0;

        /// <summary>
        /// Sentinel text meaning no value was found; readers start with it and callers compare
        /// against it case-insensitively to detect an absent record or field.
        /// </summary>
        private static readonly string _SIN_VALOR = "SINVALOR";
        /// <summary>
        /// Last text built by getCurrentCalibrationData, including the empty string when the scale
        /// reply did not report success.
        /// </summary>
        private string currentCalibrationString = string.Empty;
        private int prevDecNumbers = 3;

        /// <summary>
        /// Set only for the duration of SellarATF together with recoveryIDSata: createActivityText
        /// then uses this date text and that bus id instead of today's date and the detected bus
        /// id.
        /// </summary>
        private string recoveryDateFWWeight = null;
        private string recoveryIDSata = null;
        /// <summary>
        /// Static cache of the detected boot disk bus number, shared by every instance; it is set
        /// only after a bus number has been parsed, so the fallback results '0' and '1' are
        /// recomputed on each call.
        /// </summary>
        private static string currentIDSata = null;
        /// <summary>
        /// Diagnostic records queued while a 01/21 activity is validated; writeNewActivity writes
        /// them beneath the new record, newest first, and clears the queue, while
        /// createActivityText numbers new records past the last queued one.
        /// </summary>
        private string[] _activities = null;

        /// <summary>
        /// Scale information cached on first use; the methods that read it reload it when the field
        /// is null or its version-and-checksum text is empty.
        /// </summary>
        private cInfoScale infoScale;

        #endregion Constants and Invariables

        #region Properties

        public string FileName
        {
            // Full path of the audit file as used by every reader and writer in this class.
            get { return (ScaleConst.pathTestAjuste + fileName); }
        }

        public string FileNameTmp
        {
            get { return (fileNameTmp); }
        }

        public string Md5FWWeight
        {
            get { return (md5FWWeight); }
            // Logged before storing because checkFile, recovery and the rebuild all compare
            // candidate files against this value.
            set { SimpleLogger.Logger.Trace("ATF.setMD5FWWeight --> " + value); md5FWWeight = value; }
        }

        public string ActivityDateFWWeight
        {
            get { return (activityDateFWWeight); }
            set { SimpleLogger.Logger.Trace("ATF.setDateFWWeight --> " + value); activityDateFWWeight = value; }
        }

        public string PreviousChecksumLR
        {
            get { return (previousChecksumLR); }
            set { previousChecksumLR = value; }
        }

        public string Separator
        {
            get { return (separator); }
        }

        public string SIN_VALOR
        {
            get { return (_SIN_VALOR); }
        }
        public string CurrencySymbol
        {
            get { return (modifiedCurrency); }
            set { modifiedCurrency = value; }
        }
        public string CurrentCalibrationString
        {
            get { return (currentCalibrationString); }
        }
        public int PrevDecNumbers 
        {
            get { return (prevDecNumbers); }
            set { prevDecNumbers = value; }
        }
        #endregion Properties

        #region Constructor

        /// <summary>
        /// Captures the culture currency symbol and resolves the POS assembly path from the
        /// registry, so version fields can be filled without further setup.
        /// </summary>
        public ATFBase()
        {
            modifiedCurrency = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
            ObtenerPaths();
        }

        #endregion Constructor

        #region Destructor

        ~ATFBase()
        {
        }

        #endregion Destructor

        #region Public Methods

        /// <summary>
        /// Convenience overloads chain down to the four-argument version with no parameters, no
        /// file-check flag and direct writing instead of queueing.
        /// </summary>
        public void writeActivity(string activityKey)
        {
            try
            {                
                writeActivity(activityKey, null);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void writeActivity(string activityKey, string[] parames)
        {
            try
            {
                writeActivity(activityKey, parames, false);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void writeActivity(string activityKey, string[] parames, bool chekingFile) 
        {
            try
            {
                writeActivity(activityKey, parames, chekingFile, false);
            }
            catch (Exception) 
            { 
                throw;
            }
        }

        /// <summary>
        /// Builds and records one activity. For keys 01 and 21 it first runs checkFile in
        /// adjustment mode, which can queue a 04, 05 or 09 record through a nested call with
        /// isActivity01 true; such nested calls append to _activities instead of writing, and the
        /// outer call then writes the calibration record with the queued record beneath it. Writing
        /// is skipped when isEqual finds the same content already on top.
        /// </summary>
        public void writeActivity(string activityKey, string[] parames, bool chekingFile, bool isActivity01)
        {
            SimpleLogger.Logger.Trace("ATF writeActivity INI");
            int result = ScaleConst.SUCCESS;
            // Each call resets the queue, so a nested diagnostic call starts from an empty queue
            // and leaves at most one record in it.
            _activities = null;

            try
            {                
                // Calibration updates validate the file with recovery enabled before the record is
                // built, so any queued diagnostic is numbered first and written below the new
                // record.
                if (String.Equals(activityKey, "01", StringComparison.OrdinalIgnoreCase) || String.Equals(activityKey, "21", StringComparison.OrdinalIgnoreCase))
                {
                    checkFile(true, true, true);
                }

                // The record text is built before the duplicate test because isEqual compares
                // everything after the sequence number.
                string newActivityText = createActivityText(activityKey, parames);

                if (!isActivity01)
                {
                    // Outside queue mode the duplicate test runs here and again inside
                    // writeNewActivity.
                    if (!isEqual(activityKey, newActivityText))      
                        writeNewActivity(activityKey, newActivityText);                
                }
                else
                {
                    // Queue mode: the record is kept in memory and written later by
                    // writeNewActivity beneath the calibration record.
                    if (_activities == null)
                    {
                        if (!isEqual(activityKey, newActivityText))
                            _activities = new string[1] { newActivityText };
                    }
                    else
                    {
                        if (!isEqual(activityKey, newActivityText))
                        {
                            // Grows the queue by one, keeping the newest record at the end, which
                            // writeNewActivity writes first.
                            Array.Resize(ref _activities, _activities.Length + 1);
                            _activities[_activities.Length - 1] = newActivityText;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            SimpleLogger.Logger.Trace("ATF writeActivity FIN");
        }

        /// <summary>
        /// Plain validation without diagnostic queueing; recovery is still attempted when the file
        /// is missing or its hash value differs.
        /// </summary>
        public int checkFile(bool isAdjustmentMode)
        {
            return checkFile(isAdjustmentMode, true, false);
        }

        /// <summary>
        /// Validates the audit file against the scale in stages: presence, hash value, last
        /// calibration checksum, then boot disk bus number. Outside adjustment mode each failing
        /// stage returns its error code (2059, 2063, 2060, 2064, 2070 or 2071). In adjustment mode
        /// failures are tolerated; with isActivity01 a failed stage queues a 04, 05 or 09 record
        /// and the method returns SUCCESS right after that stage.
        /// </summary>
        public int checkFile(bool isAdjustmentMode, bool recovery, bool isActivity01)
        {
            SimpleLogger.Logger.Trace("ATFBase.checkFile INI");

            int result = ScaleConst.SUCCESS;

            //checking file exists
            if (!File.Exists(ScaleConst.pathTestAjuste + fileName))
            {
                // The full path is logged so a missing file can be told apart from a wrong
                // configured folder.
                SimpleLogger.Logger.Error("ATF not exists: " + ScaleConst.pathTestAjuste + fileName);

                // Without recovery a missing file fails at once with 2059.
                if (!recovery)
                {
                    SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2059));
                    return 2059;
                }
                else
                {
                    // recoveryATF tries the backup volume and then a factory rebuild; only if both
                    // fail does the mode decide between error 2059 and queueing activity 04.
                    if (!recoveryATF())
                    {
                        if (!isAdjustmentMode)
                        {
                            SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2059));
                            return 2059;
                        }
                        else if (isActivity01)
                        {
                            // Queues a 'file missing' record; with isActivity01 true the nested
                            // call only appends to _activities and does not touch the file.
                            writeActivity("04", null, true, isActivity01);                            
                        }
                    }
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("ATF exists: " + ScaleConst.pathTestAjuste + fileName);
            }

            // Stops after the first queued diagnostic, so a single check never queues records from
            // two stages.
            if ((isAdjustmentMode) && (_activities != null) && (_activities.Length != 0))
                return result;

            // Loads the scale-held hash value once per instance; later checks reuse the cached
            // field.
            if (md5FWWeight == null)
                md5FWWeight = getMD5FromFW();

            //...get MD5 of file ATF
            string md5FromATF = getMD5FromATF(ScaleConst.pathTestAjuste + fileName);
            // Null means the file could not be hashed, for instance because it is still absent
            // after recovery; outside adjustment mode that is error 2063.
            if (md5FromATF == null)
            {
                SimpleLogger.Logger.Error("Error reading MD5 from ATF --> MD5=null");
                SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2063));
                if (!isAdjustmentMode)
                    return 2063;
            }
            else if ((md5FWWeight == null) || (!String.Equals(md5FromATF, md5FWWeight, StringComparison.OrdinalIgnoreCase)))
            {
                // A null scale value counts as a mismatch, so a scale without a stored hash value
                // leads to recovery or error 2060.
                SimpleLogger.Logger.Error("ATF MD5 is different. ATF MD5: " + md5FromATF + ", FW MD5: " + md5FWWeight);

                if (!recovery)
                {
                    SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2060));
                    return 2060;
                }
                else
                {
                    // If recovery fails, adjustment mode queues activity 05 only when isActivity01
                    // is set, while normal mode returns 2060.
                    if (!recoveryATF())
                    {
                        if (isAdjustmentMode)
                        {
                            if (isActivity01)
                            {
                                // Queues the 'hash value differs' record for the calibration write
                                // that triggered this check.
                                writeActivity("05", null, true, true);                                
                            }
                        }
                        else if (!isAdjustmentMode)
                        {
                            SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2060));
                            return 2060;
                        }
                    }
                }
            }
            else
            {
                SimpleLogger.Logger.Trace("ATF MD5 is equal: " + md5FromATF);
            }
            
            // Same early exit as after the presence stage, for a queued 05 record.
            if ((isAdjustmentMode) && (_activities != null) && (_activities.Length != 0))
            {
                return result;
            }
            
            SimpleLogger.Logger.Trace("PreviousChecksumLR[" + previousChecksumLR + "]");
            SimpleLogger.Logger.Trace("previousParametersLR[" + previousParametersLR + "]");
            //checking checksum LR            
            string[] infoCalibration = readLastCalibrationData();
           
            // infoCalibration holds checksum and calibration text of the newest 00/20 or 01/21
            // record; SIN_VALOR means no such record exists, which is error 2070 outside
            // adjustment mode.
            if (!string.Equals(infoCalibration[0], SIN_VALOR, StringComparison.OrdinalIgnoreCase))
            {
                string checksumFromFW;
                // In adjustment mode the reference is the snapshot from savePreviousCalibration,
                // taken now if empty, i.e. the checksum before the calibration being recorded;
                // otherwise the live value comes from scale information, loaded if not cached.
                if (isAdjustmentMode)
                {
                    if (String.IsNullOrEmpty(previousChecksumLR))
                        savePreviousCalibration();

                    checksumFromFW = previousChecksumLR;
                }
                else
                {
                    if ((infoScale == null) || (infoScale.ScaleVersionAndChecksum == ""))
                    {
                        infoScale = cInfoScale.getInstance();
                        cWeight ws = new cWeight();
                        ws.GetScaleInfo(out infoScale);
                    }
                    checksumFromFW = infoScale.ChecksumLastCalibration.ToString();
                }

                // Compared as text, case-insensitively; a null on either side counts as a
                // mismatch, giving error 2064 outside adjustment mode.
                if ((checksumFromFW == null) || (infoCalibration[0] == null) || (!(String.Equals(checksumFromFW, infoCalibration[0], StringComparison.OrdinalIgnoreCase))))
                {
                    SimpleLogger.Logger.Error("ATF Calibration Weight is different. ATF Checksum Calibration: " + infoCalibration[0] + ", FW Checksum Calibration: " + checksumFromFW);
                    if (!isAdjustmentMode)
                    {
                        SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2064));
                        return 2064;
                    }
                    else
                    {
                        // A 09 record carries the recorded checksum and calibration text followed
                        // by the snapshot values, in that order, matching the layout
                        // createActivityText expects.
                        string[] parames = new string[] { infoCalibration[0], infoCalibration[1], previousChecksumLR, previousParametersLR };                        
                        if (isActivity01)
                        {
                            writeActivity("09", parames, true, isActivity01);
                        }
                    }
                }
                else {
                    SimpleLogger.Logger.Trace("Calibration Data is equal: " + checksumFromFW);
                }

                // Early exit after a queued 09 record, before the bus check.
                if ((isAdjustmentMode) && (_activities != null) && (_activities.Length != 0))
                    return result;
            }
            else
            {
                SimpleLogger.Logger.Trace("ATF Calibration Weight without value");
                if (!isAdjustmentMode) {
                    SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2070));
                    return 2070;
                }
            }
            
            //checking SATA device
            string SATA = readLastDeviceSATA();
            // A bus mismatch is only logged and does not return an error; since readLastDeviceSATA
            // defaults to '0', error 2071 arises only when the stored field itself holds the
            // SIN_VALOR text.
            if (!string.Equals(SATA, SIN_VALOR, StringComparison.OrdinalIgnoreCase))
            {
                // Uses the cached bus number when one has been detected before.
                string currentSATA = getCurrentSATAJPOS();
                if ((SATA == null) || (currentSATA == null) || (!(String.Equals(SATA, currentSATA, StringComparison.OrdinalIgnoreCase))))
                {
                    SimpleLogger.Logger.Error("ATF Device SATA is different. ATF Device SATA: " + SATA + ", Current Device SATA: " + currentSATA);
                }
                else
                {
                    SimpleLogger.Logger.Trace("SATA Device is equal: " + SATA);
                }

            }
            else
            {
                SimpleLogger.Logger.Trace("ATF Device without value");
                if (!isAdjustmentMode)
                {
                    SimpleLogger.Logger.Error(ExceptionsScale.getErrorMessage(2071));
                    return 2071;
                }
            }
           
            SimpleLogger.Logger.Trace("ATFBase.checkFile FIN");
            return result;
        }

        public string readLastSWVersion()
        {            
            return readLastSWVersion(ScaleConst.pathTestAjuste + fileName);
        }

        /// <summary>
        /// Reads the version from field 6 of the newest factory (00/20) record or field 8 of the
        /// newest calibration (01/21) record, scanning from the top; a 03 update above that record
        /// overrides the result, the newest 03 winning. Read errors are logged and rethrown as
        /// message 2063.
        /// </summary>
        public string readLastSWVersion(string filename)
        {
            SimpleLogger.Logger.Trace("readLastSWVersion");
            string swVersion = SIN_VALOR;
            string swOpenNet = null;
            string swOpenNetLine = null;

            try
            {
                if (File.Exists(filename))
                {
                    // Opened with read access only, which works on the read-only audit file.
                    using (StreamReader objReader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read), Encoding.UTF8))
                    {
                        string sLine = "";

                        while ((sLine = objReader.ReadLine()) != null)
                        {
                            string[] parameters = sLine.Split(_separator, StringSplitOptions.None);

                            // Lines with fewer than two fields carry no key and are skipped.
                            if (parameters.Length > 1)
                            {
                                if ((String.Equals(parameters[1], "00", StringComparison.OrdinalIgnoreCase)) || (String.Equals(parameters[1], "20", StringComparison.OrdinalIgnoreCase)))
                                {
                                    // Kept so the factory record can be rewritten if its version
                                    // field turns out to be empty.
                                    swOpenNetLine = sLine;
                                    if (parameters.Length > 6)
                                        swVersion = (parameters[6]);
                                    break;
                                }
                                else if ((String.Equals(parameters[1], "01", StringComparison.OrdinalIgnoreCase)) || (String.Equals(parameters[1], "21", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (parameters.Length > 8)
                                        swVersion = (parameters[8]);
                                    break;
                                }
                                else if (String.Equals(parameters[1], "03", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Only the first 03 met, i.e. the newest, is kept; reading
                                    // continues until a base record ends the scan.
                                    if (parameters.Length > 6)
                                        if (swOpenNet == null)
                                            swOpenNet = parameters[6];
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Error function ATFExtended.readLastSWVersion --> " + ex.Message);
                throw new Exception(ExceptionsScale.getErrorMessage(2063));
            }

            // Taken only when the chosen field exists but is empty. If it came from a factory
            // record, that record is rebuilt with '2' in field 6 and written as a new 00 activity,
            // replacing the whole file; e.g. '1;;;;00;;;;d;;;;Fabrica;;;;t;;;;fw;;;;;;;;...'
            // becomes '...;;;;fw;;;;2;;;;...'. Either way the result is '2' and any 03 override is
            // ignored.
            if ((swVersion != null) && !string.Equals(swVersion, SIN_VALOR, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(swVersion)))
            {
                if (swOpenNetLine != null)
                {
                    string fixedLine = "";
                    string[] parameters = swOpenNetLine.Split(_separator, StringSplitOptions.None);
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        fixedLine += parameters[i];
                        if (i == 6)
                        {
                            //la version_SW vacía la ponemos a '2'
                            fixedLine += "2";
                        }
                        if (i + 1 < parameters.Length)
                        {
                            fixedLine += separator;
                        }
                    }

                    SimpleLogger.Logger.Error("Se regenera ATF de fabrica debido a que version DALBEBEX OPEN NET 01 LR esta vacia en fichero ATF");
                    writeNewActivity("00", fixedLine);
                }

                swVersion = "2";
                SimpleLogger.Logger.Trace("ATFExtended --> 2-Last SW version read: " + swVersion);
            }
            else
            {
                // Outside the empty-field case a newer 03 update takes precedence over the base
                // record's version.
                if (swOpenNet != null)
                    swVersion = swOpenNet;

                SimpleLogger.Logger.Trace("ATFExtended --> Last SW version read: " + swVersion);
            }
            return (swVersion);
        }

        /// <summary>
        /// Returns field 5 of the newest 00/20 record or field 6 of the newest 01/21 or 02 record,
        /// whichever is nearest the top; SIN_VALOR when none exists or the matched record is too
        /// short. Read errors are rethrown as message 2063.
        /// </summary>
        public string readLastFWVersion()
        {
            string fwVersion = SIN_VALOR;

            try
            {
                if (File.Exists(ScaleConst.pathTestAjuste + fileName))
                {
                    using (StreamReader objReader = new StreamReader(new FileStream(ScaleConst.pathTestAjuste + fileName, FileMode.Open, FileAccess.Read), Encoding.UTF8))
                    {
                        string sLine = "";

                        while ((sLine = objReader.ReadLine()) != null)
                        {
                            string[] parameters = sLine.Split(_separator, StringSplitOptions.None);
                            
                            if (parameters.Length > 1)
                            {
                                if ((String.Equals(parameters[1], "00", StringComparison.OrdinalIgnoreCase)) || (String.Equals(parameters[1], "20", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (parameters.Length > 5)
                                        fwVersion = parameters[5];
                                    break;
                                }
                                else if ((String.Equals(parameters[1], "01", StringComparison.OrdinalIgnoreCase)) || (String.Equals(parameters[1], "21", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (parameters.Length > 6)
                                        fwVersion = (parameters[6]);
                                    break;
                                }
                                else if (String.Equals(parameters[1], "02", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (parameters.Length > 6)
                                        fwVersion = (parameters[6]);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Error function ATF.readLastFWVersion --> " + ex.Message);
                throw new Exception(ExceptionsScale.getErrorMessage(2063));
            }

            SimpleLogger.Logger.Trace("ATF --> Last FW version read: " + fwVersion);
            return (fwVersion);
        }

        /// <summary>
        /// Fills four slots (currency, weight unit, decimals, step unit) from the parameter field
        /// of the newest 00/20 record (field 10) or 01/21 record (field 16), keeping the defaults
        /// culture currency, 'kg', '3' and 'g' for absent pairs; e.g. 'CR=$,WU=lb,DP=2' yields
        /// {'$','lb','2','g'}. A base record too short to hold the field is passed over and the
        /// scan continues downward.
        /// </summary>
        public int readLastCurrencyUnitSymbols(out string[] lastCurrencyUnitSymbols)
        {
            int result = ScaleConst.SUCCESS;
            lastCurrencyUnitSymbols = new string[4] { modifiedCurrency,"kg","3","g"};
            try
            {
                if (File.Exists(ScaleConst.pathTestAjuste + fileName))
                {
                    using (StreamReader objReader = new StreamReader(new FileStream(ScaleConst.pathTestAjuste + fileName, FileMode.Open, FileAccess.Read), Encoding.UTF8))
                    {
                        string sLine = "";

                        while ((sLine = objReader.ReadLine()) != null)
                        {
                            string[] parameters = sLine.Split(_separator, StringSplitOptions.None);                        

                            if (parameters.Length > 1)
                            {
                                int indexParamCurrency = 0;
                                if (String.Equals(parameters[1], "00", StringComparison.OrdinalIgnoreCase) || (String.Equals(parameters[1], "20", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (parameters.Length > 10)
                                    {
                                        indexParamCurrency = 10;
                                    }                                
                                }
                                else if(String.Equals(parameters[1], "01", StringComparison.OrdinalIgnoreCase) || (String.Equals(parameters[1], "21", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (parameters.Length > 16)
                                    {
                                        indexParamCurrency = 16;
                                    }
                                }

                                if (indexParamCurrency > 0)
                                {
                                    // The field must contain at least one comma, since the weight
                                    // unit is read from the second pair; otherwise the index
                                    // throws and surfaces as message 2063.
                                    string[] splitCurrencyUnits = parameters[indexParamCurrency].Split(_sepComa, StringSplitOptions.None);
                                    //currency
                                    string[] splitCurrency = splitCurrencyUnits[0].Split(_sepIgual, StringSplitOptions.None);
                                    //weightUnit
                                    string[] splitWeightUnit = splitCurrencyUnits[1].Split(_sepIgual, StringSplitOptions.None);
                                    //decimals
                                    string[] splitDecimals = new string[0];
                                    //stepUnit    
                                    string[] splitStepUnit = new string[0];
                                    // Decimals and step unit pairs are optional, so older records
                                    // with only two pairs keep the defaults for them.
                                    if (splitCurrencyUnits.Length > 2)
                                        splitDecimals = splitCurrencyUnits[2].Split(_sepIgual, StringSplitOptions.None);

                                    if (splitCurrencyUnits.Length > 3)
                                        splitStepUnit = splitCurrencyUnits[3].Split(_sepIgual, StringSplitOptions.None);

                                    
                                    if (splitCurrency.Length > 1)
                                    {
                                        lastCurrencyUnitSymbols[0] = splitCurrency[1];
                                    }

                                    if (splitWeightUnit.Length > 1)
                                    {
                                        lastCurrencyUnitSymbols[1] = splitWeightUnit[1];
                                    }

                                    if (splitDecimals.Length > 1)
                                    {
                                        lastCurrencyUnitSymbols[2] = splitDecimals[1];
                                    }

                                    if (splitStepUnit.Length > 1)
                                    {
                                        lastCurrencyUnitSymbols[3] = splitStepUnit[1];
                                    }

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = ScaleConst.FAILED;
                SimpleLogger.Logger.Error("Error function ATF.readLastFWVersion --> " + ex.Message);
                throw new Exception(ExceptionsScale.getErrorMessage(2063));
            }

            return result;
        }

        /// <summary>
        /// Same scan as readLastCurrencyUnitSymbols but returns only currency and weight unit, each
        /// defaulting to SIN_VALOR, and traces every line it reads.
        /// </summary>
        public int readPreviousCurrencyUnitSymbols(out string[] previousCurrencyUnitSymbols)
        {
            int result = ScaleConst.SUCCESS;
            previousCurrencyUnitSymbols = new string[2] { SIN_VALOR, SIN_VALOR };
            try
            {
                if (File.Exists(ScaleConst.pathTestAjuste + fileName))
                {
                    using (StreamReader objReader = new StreamReader(new FileStream(ScaleConst.pathTestAjuste + fileName, FileMode.Open, FileAccess.Read), Encoding.UTF8))
                    {
                        string sLine = "";

                        while ((sLine = objReader.ReadLine()) != null)
                        {
                            SimpleLogger.Logger.Trace(sLine);
                            string[] parameters = sLine.Split(_separator, StringSplitOptions.None);
                            int indexParamCurrency = 0;
                            if (parameters.Length > 1)
                            {
                                if (String.Equals(parameters[1], "00", StringComparison.OrdinalIgnoreCase) || (String.Equals(parameters[1], "20", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (parameters.Length > 10)
                                    {
                                        indexParamCurrency = 10;
                                    }
                                }
                                else if (String.Equals(parameters[1], "01", StringComparison.OrdinalIgnoreCase) || (String.Equals(parameters[1], "21", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if(parameters.Length > 16)
                                    {
                                        indexParamCurrency = 16;
                                    }                                
                                }
                                if (indexParamCurrency > 0) {
                                    string[] splitCurrencyUnits = parameters[indexParamCurrency].Split(_sepComa, StringSplitOptions.None);
                                    string[] splitPreviousCurrency = splitCurrencyUnits[0].Split(_sepIgual, StringSplitOptions.None);
                                    string[] splitPreviousUnit = splitCurrencyUnits[1].Split(_sepIgual, StringSplitOptions.None);

                                    if (splitPreviousCurrency.Length > 1)
                                    {
                                        previousCurrencyUnitSymbols[0] = splitPreviousCurrency[1];
                                    }

                                    if (splitPreviousUnit.Length > 1)
                                    {
                                        previousCurrencyUnitSymbols[1] = splitPreviousUnit[1];
                                    }

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = ScaleConst.FAILED;
                SimpleLogger.Logger.Error("Error function ATF.readLastFWVersion --> " + ex.Message);
                throw new Exception(ExceptionsScale.getErrorMessage(2063));
            }

            return result;
        }

        #endregion Public Methods 

         #region Protected Methods


        /// <summary>
        /// Duplicate detection applies only to keys 02, 03, 08, 09 and 10; other keys report false.
        /// The text after the first ';;;;' (key, date, origin, description and parameters, not the
        /// sequence number) is compared case-insensitively with the last queued record, then with
        /// the top line of the file. E.g. a second 02 record with the same versions on the same day
        /// differs only in its number and is dropped; on another day the date differs and it is
        /// written.
        /// </summary>
        private bool isEqual(string activityKey, string newActivityText)
        {
            bool result = false;

            if ((String.Equals(activityKey, "02", StringComparison.OrdinalIgnoreCase)) || 
                (String.Equals(activityKey, "03", StringComparison.OrdinalIgnoreCase)) ||
                (String.Equals(activityKey, "08", StringComparison.OrdinalIgnoreCase)) ||
                (String.Equals(activityKey, "09", StringComparison.OrdinalIgnoreCase)) ||
                (String.Equals(activityKey, "10", StringComparison.OrdinalIgnoreCase)))
            {
                
                Regex regx = new Regex(";;;;");
                if ((_activities != null) && (_activities.Length != 0))
                {
                    // Split with a count of 2 keeps the sequence number apart from the rest, which
                    // stays whole.
                    string[] parametersNewActivity = regx.Split(newActivityText, 2);
                    string[] parametersLastActivity = regx.Split(_activities[_activities.Length-1], 2);
                    if ((parametersLastActivity.Length!=0) && (parametersNewActivity.Length != 0) && (String.Equals(parametersNewActivity[1], parametersLastActivity[1], StringComparison.OrdinalIgnoreCase)))
                    {
                        SimpleLogger.Logger.Trace("Last activity is the same");
                        result = true;
                        return result;
                    }
                }


                if (File.Exists(ScaleConst.pathTestAjuste + fileName))
                {
                    // Only the top line is compared, so a repeat of an older, non-newest record is
                    // still written.
                    string lastActivity = readLastActivity();
                    if (lastActivity != null)
                    {
                        try
                        {
                            string[] parametersNewActivity = regx.Split(newActivityText, 2);
                            string[] parametersLastActivity = regx.Split(lastActivity, 2);
                            
                            if ((parametersLastActivity.Length != 0) && (parametersNewActivity.Length != 0) && (String.Equals(parametersNewActivity[1], parametersLastActivity[1], StringComparison.OrdinalIgnoreCase)))
                            {
                                SimpleLogger.Logger.Trace("Last activity is the same");
                                result = true;
                                return result;
                            }
                        }
                        catch (Exception)
                        {
                            // A malformed top line is treated as different so the new record is
                            // still written.
                            SimpleLogger.Logger.Error("Error en formato de registro ATF");
                            return false;
                        }
                        return result;
                    }
                }
            }

            return result;
        }
        
        /// <summary>
        /// Rewrites the whole file through fileNameTmp: the new record first, then for non-factory
        /// keys the queued records newest first and all existing lines, while a 00/20 record
        /// replaces the history. Afterwards the copy is verified and locked, the hash value is
        /// pushed to the scale, for 00/20 the activity date is pushed too, and the file is backed
        /// up. Any failure is rethrown as message 2061.
        /// </summary>
        protected void writeNewActivity(string activityKey, string newActivityText)
        {
            SimpleLogger.Logger.Trace("ATF writeNewActivity");
            try
            {
                // Repeats the duplicate test for callers that reach this method without
                // writeActivity; a duplicate also discards the queue.
                if (isEqual(activityKey, newActivityText))
                {
                    SimpleLogger.Logger.Trace("writeNewActivity same activityKey[" + activityKey + "] in ATF");
                    _activities = null;
                    return;
                }

                // UTF-8 without a byte-order mark, so the file starts directly with the record
                // text that is hashed.
                UTF8Encoding encoding = new UTF8Encoding(false);

                using (StreamWriter objWriter = new StreamWriter(fileNameTmp, false, encoding))
                {
                    objWriter.Write(newActivityText + "\n");

                    if (!(string.Equals(activityKey, "00", StringComparison.OrdinalIgnoreCase))
                        && (!string.Equals(activityKey, "20", StringComparison.OrdinalIgnoreCase)))
                    {

                        if ((_activities != null) && (_activities.Length != 0)) {
                            // Queued records are written from the end of the array, so the newest
                            // diagnostic sits directly under the new record.
                            for (int i = _activities.Length; i>0; i--) {
                                objWriter.Write(_activities[i-1] + "\n");
                            }
                            _activities = null;
                        }
                        if (File.Exists(ScaleConst.pathTestAjuste + fileName))
                        {
                            using (StreamReader objReader = new StreamReader(new FileStream(ScaleConst.pathTestAjuste + fileName, FileMode.Open, FileAccess.Read), Encoding.UTF8))
                            {
                                string sLine = "";

                                while ((sLine = objReader.ReadLine()) != null)
                                {
                                    SimpleLogger.Logger.Trace(sLine);
                                    // Existing lines are copied unchanged below the new content,
                                    // keeping newest-first order.
                                    objWriter.Write(sLine + "\n");
                                }
                            }
                        }
                    }
                    else
                    {
                        // A factory record starts a new history, so any queued diagnostics are
                        // discarded.
                        _activities = null;
                    }
                }

                SimpleLogger.Logger.Trace("New activity in temp ATF: " + newActivityText);


                
                // Order matters: the hash value is computed from the final file, so the copy must
                // finish and be verified before calculateAndSaveMD5 runs.
                copyFinalATF();

                SimpleLogger.Logger.Trace("Temp ATF copied");


                calculateAndSaveMD5();
                
                SimpleLogger.Logger.Trace("MD5 saved");


                // Only factory records send a date to the scale, using dateActivity set while the
                // record text was built.
                if ((string.Equals(activityKey, "00", StringComparison.OrdinalIgnoreCase))
                    || (string.Equals(activityKey, "20", StringComparison.OrdinalIgnoreCase)))
                {

                    saveActivityDateTOFWWeight();

                    SimpleLogger.Logger.Trace("Calibration date saved in FW Weight");
                }

                // The backup copies the final file, so it runs last and only if that file exists.
                if (File.Exists(ScaleConst.pathTestAjuste + fileName))
                    CopyATFtoRescuePartition();

                SimpleLogger.Logger.Trace("ATF --> End write new activity: " + newActivityText);
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Error function ATF.writeNewActivity --> " + ex.Message);
                throw new Exception(ExceptionsScale.getErrorMessage(2061));
            }            
        }

        /// <summary>
        /// Backup is skipped on machines that are not scales, and backup failures are only traced
        /// so a completed write is not reported as failed.
        /// </summary>
        private void CopyATFtoRescuePartition()
        {
            if (!ts_client.IsScale)
                return;
            try
            {
                //Copy the file to WinRe
                string finalPath = ScaleConst.pathTestAjuste + fileName;
                // Relative target on the recovery volume; recoveryATFFromRescuePartition reads the
                // same path back.
                string destPartitionWinRe = @"atfbck\atf.dat";

                BackupATF(finalPath, destPartitionWinRe, "WinRe");
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Trace("CopyATFtoRescuePartition: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the first lastCount activities of the ATF and drops the rest.
        /// </summary>
        protected void saveLastActivities(int   lastCount)
        {
            //Get old activities
            List<string> lastActivities = new List<string>();

            // Newest records are on top, so the first lastCount lines are the newest ones; a
            // lastCount of zero or less produces an empty file. Errors are rethrown as message
            // 2061, and the scale-held hash value is not refreshed here.
            try {
                
                if (File.Exists(ScaleConst.pathTestAjuste + fileName))
                {
                    using (StreamReader objReader = new StreamReader(new FileStream(ScaleConst.pathTestAjuste + fileName, FileMode.Open, FileAccess.Read), Encoding.UTF8))
                    {
                        string sLine = "";

                        while ((sLine = objReader.ReadLine()) != null && lastCount > 0)
                        {                       
                            lastCount--;
                            lastActivities.Add(sLine);
                        }
                    }
                    // Read-only must be cleared before File.Delete, which fails on read-only
                    // files.
                    new FileInfo(ScaleConst.pathTestAjuste + fileName).IsReadOnly = false;
                    File.Delete(ScaleConst.pathTestAjuste + fileName);
                }




                UTF8Encoding encoding = new UTF8Encoding(false);

                using (StreamWriter objWriter = new StreamWriter(fileNameTmp, false, encoding))
                {
                    for (int i = 0; i < lastActivities.Count; i++)
                    {                    
                        objWriter.Write(lastActivities[i] + "\n");
                    }
                }
                
                // copyFinalATF recreates the final file from the scratch copy and locks it again.
                copyFinalATF();
            }
            catch (Exception)
            {
                throw new Exception(ExceptionsScale.getErrorMessage(2061));
            }
        }
        /// <summary>
        /// Calcula el md5 del fichero atf y lo publica en el fw
        /// </summary>
        public void calculateAndSaveMD5()
        {
            // Computed from the final file, so it has to run after copyFinalATF; a missing file
            // gives null and the update string then ends with '='.
            SimpleLogger.Logger.Trace("ATFBase.calculateAndSaveMD5");

            string md5ToSave = getMD5FromATF(ScaleConst.pathTestAjuste + fileName);
            SimpleLogger.Logger.Trace("calculateAndSaveMD5.md5ToSave[" + md5ToSave + "]");
            
            //Save md5 in FW                
            try
            {
                // Update string in the same form as the other configuration strings: a leading
                // number, then key=value.
                string jsonData = "1 1_18_4=" + md5ToSave;
                int result = cWeight.Instance.UpdateScaleConfigFull(jsonData);
                if (result != ScaleConst.SUCCESS)
                {
                    throw new Exception(ExceptionsScale.getErrorMessage(result)); ;
                }
                // The cached field changes only after the scale accepts the value, so a failed
                // push keeps the old comparison value.
                md5FWWeight = md5ToSave;
            }
            catch (Exception ex)
            {
                throw ex;
            }                
        }

        /// <summary>
        /// Returns the scale-held value for key 1_18_4, or null when the query fails, produces no
        /// dictionary or lacks the key; errors are only logged.
        /// </summary>
        private static string getMD5FromFW()
        {
            SimpleLogger.Logger.Trace("getMD5FromFW");
            string md5Value = null;

            try
            {
                Dictionary<string, string> info = getConfiguration();
                if ((info != null) && (info.ContainsKey("1_18_4")))
                {
                    md5Value = info["1_18_4"];
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("getMD5FromFW: " + ex.Message);
            }

            return md5Value;
        }

        /// <summary>
        /// Queries only key 1_18_4 and hands back whatever dictionary GetScaleConf produces;
        /// getMD5FromFW checks it for null.
        /// </summary>
        protected static Dictionary<string, string> getConfiguration()
        {
            Dictionary<string, string> datosResultScaleConf = null;

            cWeight.Instance.GetScaleConf("1 1_18_4", out datosResultScaleConf);

            return datosResultScaleConf;
        }

        /// <summary>
        /// Returns null when the file is missing. Otherwise it takes the characters at zero-based
        /// positions 5, 13, 21 and 29 of the hash text from SystemFunctions.GetHash, joins them and
        /// passes them to SystemFunctions.hex2decimal; the text of that result is the value stored
        /// in and compared with the scale.
        /// </summary>
        protected string getMD5FromATF(string file)
        {
            string md5 = null;

            if (!File.Exists(file))
                return null;

            using (FileStream stream = File.OpenRead(file))
            {
                md5 = SystemFunctions.GetHash<MD5>(stream);
            }

            if (md5 != null)
            {
                md5 = md5[5].ToString() + md5[13].ToString() + md5[21].ToString() + md5[29].ToString();
                md5 = SystemFunctions.hex2decimal(md5).ToString();
            }

            return md5;
        }

        /// <summary>
        /// Sends dateActivity in seconds under key 1_19_4; integer division drops the fraction,
        /// e.g. 1500 ms becomes 1. A non-success code is thrown as its message.
        /// </summary>
        protected void saveActivityDateTOFWWeight()
        {
            try
            {
                long date = dateActivity/1000;
                string dataDate = "1 1_19_4=" + date.ToString();

                SimpleLogger.Logger.Trace("Activity Data saved --> " + date.ToString());

                int result = cWeight.Instance.UpdateScaleConfigFull(dataDate);
                if (result != ScaleConst.SUCCESS)
                {
                    throw new Exception(ExceptionsScale.getErrorMessage(result)); ;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the bus number of the disk holding C: through three WMI queries: the partition
        /// mapped to C: gives the disk index, Win32_DiskDrive gives that disk's PNP device id, and
        /// the signed driver with that id gives a Location text. It returns '1' on machines that
        /// are not scales and '0' when detection fails; a parsed value is cached in the static
        /// field.
        /// </summary>
        protected string getCurrentSATAJPOS()
        {
            if (currentIDSata != null)
                return currentIDSata;

            string SATA = "0";
            if (!ts_client.IsScale)
                return "1";

            string driveNo = "";
            try
            {
                //Select drive of OS.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_LogicalDiskToPartition");
                foreach (ManagementObject partition in searcher.Get())
                {
                    try
                    {
                        // Each mapping row links a logical disk (Dependent) to a partition
                        // (Antecedent); only the row for C: matters.
                        if (Convert.ToString(partition["Dependent"]).Contains("C:"))
                        {
                            string Antecedent = Convert.ToString(partition["Antecedent"]);
                            if (Antecedent.Contains("Disk #"))
                            {
                                // Takes the single character after '#', so 'Disk #0, Partition #1'
                                // yields '0'.
                                driveNo = Antecedent.Substring(Antecedent.IndexOf("#") + 1, 1);
                                break;
                            }
                        }
                    }
                    catch { }
                }

                //Recover drive info
                string diskDeviceID = "";
                searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_DiskDrive");
                foreach (ManagementObject diskDrive in searcher.Get())
                {
                    try
                    {
                        // Index is compared as text with that character; if no partition matched,
                        // driveNo stays empty, nothing matches and diskDeviceID stays empty.
                        if (Convert.ToString(diskDrive["Index"]) == driveNo)
                        {
                            diskDeviceID = Convert.ToString(diskDrive["PNPDeviceID"]);
                            break;
                        }
                    }
                    catch { }
                }
                

                searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPSignedDriver");
                foreach (ManagementObject signDriver in searcher.Get())
                {
                    // A driver matches on either its hardware id or its device id.
                    if (Convert.ToString(signDriver["HardwareID"]) == diskDeviceID || Convert.ToString(signDriver["DeviceID"]) == diskDeviceID)
                    {
                        if (Convert.ToString(signDriver["Location"]).Length > 0 && Convert.ToString(signDriver["Location"]).ToLower().Contains("bus number"))
                        {

                            string str = Convert.ToString(signDriver["Location"]);
                            // Example: Location 'Bus Number 1, Target Id 0, LUN 0' gives the text
                            // up to the comma, 'bus number 1', which with 'bus number' removed and
                            // trimmed becomes '1'.
                            SATA = str.Substring(str.ToLower().IndexOf("bus number"), str.Substring(str.ToLower().IndexOf("bus number")).IndexOf(',') - str.ToLower().IndexOf("bus number")).ToLower().Replace("bus number", "").Trim();
                            currentIDSata = SATA;
                            break;
                        }
                    }
                }
            }
            catch { }
            return SATA;
        }
        
        /// <summary>
        /// Tries the backup volume first and then a factory rebuild; true when either produced a
        /// file whose hash value matches md5FWWeight.
        /// </summary>
        protected bool recoveryATF()
        {
            SimpleLogger.Logger.Trace("Init recovery ATF");
            bool correctRecovey = false;

            //Rescue the file from WinRe.
            correctRecovey = recoveryATFFromRescuePartition();

            if (correctRecovey)
            {
                SimpleLogger.Logger.Trace("ATF recovered from WinRe");
                return correctRecovey;
            }
            else {
                SimpleLogger.Logger.Trace("ATF NOT recovered");
            }

            //Rebuild the ATF from factory sealed
            correctRecovey = rebuildATFFromFactorySealed();

            if (correctRecovey)
            {
                SimpleLogger.Logger.Trace("ATF recovered from Factory");
            }
            else
            {
                SimpleLogger.Logger.Trace("ATF NOT recovered");
            }
            
            return correctRecovey;
        }

        /// <summary>
        /// Copies the backup from the volume labelled WinRE into C:\tmp\atfrescue.dat and accepts
        /// it only if its hash value equals md5FWWeight, so a null cached value rejects it. An
        /// accepted copy is installed read-only; the scratch copy is then deleted either way.
        /// </summary>
        protected bool recoveryATFFromRescuePartition()
        {
            if (!ts_client.IsScale)
                return false;

            bool isRecovered = false;
            string finalPath = ScaleConst.pathTestAjuste + fileName;
            
            // The scratch folder is created here because the restore copies into it.
            if (!Directory.Exists(@"C:\tmp"))
                Directory.CreateDirectory(@"C:\tmp");

            string tempFileRecovered = @"C:\tmp\atfrescue.dat";
            string sourcePathPartitionWinRe = @"atfbck\atf.dat";

            // A leftover scratch copy is removed first so an old file cannot pass the check when
            // the restore copies nothing.
            if (File.Exists(tempFileRecovered))
            {
                try { File.Delete(tempFileRecovered); }
                catch { }
            }
           
            RestoreATF(sourcePathPartitionWinRe, tempFileRecovered, "WinRE");

            //Now, check the md5 is correct, to copy the file to path.
            if (File.Exists(tempFileRecovered))
            {
                string md5Found = getMD5FromATF(tempFileRecovered);
                if ((md5Found != null) && (md5FWWeight != null) && (String.Equals(md5Found, md5FWWeight, StringComparison.OrdinalIgnoreCase)))
                {
                    isRecovered = true;
                    // Read-only is cleared first because File.Copy cannot overwrite a read-only
                    // file.
                    if (File.Exists(finalPath))
                        new FileInfo(finalPath).IsReadOnly = false;
                    File.Copy(tempFileRecovered, finalPath, true);                    
                    if (File.Exists(finalPath))
                        new FileInfo(finalPath).IsReadOnly = true;
                }

                //Delete the file temporal
                try {
                    new FileInfo(tempFileRecovered).IsReadOnly = false;
                    File.Delete(tempFileRecovered);
                }
                catch { }
            }

            return isRecovered;
        }

        /// <summary>
        /// If a drive with the label is mounted, the file is copied directly and set read-only.
        /// Otherwise the free letter from GetInfoDrive is temporarily assigned to the volume
        /// through a diskpart batch, with the volume number looked up once and cached in
        /// Globals.VolumeNumber, where int.MinValue means not yet known.
        /// </summary>
        private void BackupATF(string source, string dest, string volumeLabel)
        {
            bool isVisible = false;
            string firstAvailableLetter = "";

            GetInfoDrive(volumeLabel, out isVisible, out firstAvailableLetter);

            // The destination is built from the found or free drive letter plus the relative
            // backup path.
            string pathPartitionTarget = firstAvailableLetter + ":\\" + dest;

            if (isVisible)
            {
                //Create directory if it doesn't exist                                
                if(!Directory.Exists(Path.GetDirectoryName(pathPartitionTarget)))
                    Directory.CreateDirectory(Path.GetDirectoryName(pathPartitionTarget));
                //Unlock file
                if (File.Exists(pathPartitionTarget))
                    new FileInfo(pathPartitionTarget).IsReadOnly = false;
                //Copy file
                File.Copy(source, pathPartitionTarget, true);
                //Block file
                if (File.Exists(pathPartitionTarget))
                    new FileInfo(pathPartitionTarget).IsReadOnly = true;
            }
            else
            {
                //Obtenemos el numero de volumen a partir de su nombre
                if (Globals.VolumeNumber == int.MinValue)
                {
                    Globals.VolumeNumber = GetVolumeNumber(volumeLabel);
                }
                
                // Batch commands create the backup folder, clear read-only, copy with overwrite
                // and set read-only again, in that order.
                string[] allCommands = new string[] { "mkdir " + firstAvailableLetter + @":\" + "atfbck", "attrib -r \"" + pathPartitionTarget + "\"", "copy /Y \"" + source + "\" \"" + pathPartitionTarget + "\"", "attrib +r \"" + pathPartitionTarget + "\"" };

                ExecuteBackupRestore(allCommands, firstAvailableLetter, Globals.VolumeNumber.ToString());
            }
        }

        /// <summary>
        /// Mirror of BackupATF: copies the backup from the labelled volume to dest, directly when
        /// the volume is mounted or through the diskpart batch otherwise. Errors are traced with
        /// their stack and rethrown. The restored copy is left writable.
        /// </summary>
        private void RestoreATF(string source, string dest, string volumeLabel)
        {
            try
            {
                //Comprobar que las particiones existen
                bool isVisible = false;
                string firstAvailableLetter = "";

                GetInfoDrive(volumeLabel, out isVisible, out firstAvailableLetter);

                string pathPartitionTarget = firstAvailableLetter + ":\\" + source;
                

                if (isVisible)
                {
                    //Create directory if it doesn't exist                                
                    if (!Directory.Exists(Path.GetDirectoryName(pathPartitionTarget)))
                        Directory.CreateDirectory(Path.GetDirectoryName(pathPartitionTarget));

                    //Restore the backup
                    if (File.Exists(pathPartitionTarget)){
                        //unblock destination
                        if (File.Exists(dest))
                            new FileInfo(dest).IsReadOnly = false;

                        // Overwrites dest; read-only was cleared just before so the copy can
                        // replace it.
                        File.Copy(pathPartitionTarget, dest, true);

                        if (File.Exists(dest))
                            new FileInfo(dest).IsReadOnly = false;
                    }
                }
                else
                {
                    //Obtenemos el numero de volumen a partir de su nombre
                    if (Globals.VolumeNumber == int.MinValue)
                    {
                        Globals.VolumeNumber = GetVolumeNumber(volumeLabel);
                    }

                    // Commands clear read-only on the destination and copy the backup over it with
                    // overwrite.
                    string[] allCommands = new string[] { "attrib -r \"" + dest + "\"", "copy /Y \"" + pathPartitionTarget + "\" \"" + dest + "\"", "attrib -r \"" + dest + "\"" };

                    ExecuteBackupRestore(allCommands, firstAvailableLetter, Globals.VolumeNumber.ToString());
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Trace(ex.Message + "\r\n" + ex.StackTrace);
                throw ex;
            }
        }
        
        /// <summary>
        /// Runs only for administrators and otherwise returns without doing anything. It writes two
        /// diskpart scripts, one assigning the letter to the volume and one removing it, then a
        /// batch that stops explorer, waits a second, shows the volume and runs the given commands.
        /// A second batch hides the volume, restarts explorer and deletes all four script files.
        /// Both batches run hidden and are awaited, so the copy has finished before this returns.
        /// </summary>
        private void ExecuteBackupRestore(string[] comands, string letter, string volumeNumber)
        {
            if(!SystemFunctions.IsUserAnAdmin())
                return;

            string currentPath = string.Empty;

            //DiskPart Script - create the file with new letter
            StreamWriter dkp = new StreamWriter(Application.StartupPath + "\\show.txt");
            // Script lines select the volume by number and give it the letter chosen by
            // GetInfoDrive.
            dkp.WriteLine("select volume " + volumeNumber);
            dkp.WriteLine("assign letter " + letter);
            dkp.Close();

            //DiskPart Script - create the file to remove the letter
            dkp = new StreamWriter(Application.StartupPath + "\\hide.txt");
            dkp.WriteLine("select volume " + volumeNumber);
            dkp.WriteLine("remove letter " + letter);
            dkp.Close();
            
            // write bat file
            currentPath = Application.StartupPath + "\\" + "atfbackup.bat";

             StreamWriter fbat = new StreamWriter(currentPath);
            // Explorer is stopped before the volume receives a letter and restarted by the second
            // batch.
            fbat.WriteLine("taskkill /F /IM explorer.exe");
            fbat.WriteLine("timeout 1");
            //Show the partition WinRE - Operations.
            fbat.WriteLine("diskpart /s \"" + Application.StartupPath + "\\show.txt\"");
            foreach (string s in comands)
                fbat.WriteLine(s);
            fbat.Close();            

            //execute the bat file
            Process fbp = new Process();

            // A 32-bit process on 64-bit Windows starts cmd through sysnative, which bypasses file
            // system redirection and reaches the 64-bit system folder.
            if (Microsoft.PointOfService.Misc.is64BitOperatingSystem && !Microsoft.PointOfService.Misc.is64BitProcess)
            {
                fbp.StartInfo.FileName = System.Environment.ExpandEnvironmentVariables("%windir%\\sysnative\\cmd.exe");
            }
            else
            {
                fbp.StartInfo.FileName = System.Environment.ExpandEnvironmentVariables("%windir%\\System32\\cmd.exe");
            }


            fbp.StartInfo.Arguments = "/c \"" + currentPath + "\"";
            fbp.StartInfo.CreateNoWindow = true;
            fbp.StartInfo.UseShellExecute = false;
            fbp.Start();
            // Waiting ensures the volume is shown and the copy done before the hide batch runs.
            fbp.WaitForExit();

            // Closes a window titled WinRe through OpenWindowGetter before the volume is hidden
            // again.
            OpenWindowGetter.CloseWindow("WinRe");   

            //Create the second bat file, to hide the partition again. 
            currentPath = Application.StartupPath + "\\" + "atfbackup1.bat";

            fbat = new StreamWriter(currentPath);
            //hide WinRe.
            fbat.WriteLine("diskpart /s \"" + Application.StartupPath + "\\hide.txt\"");
            fbat.WriteLine("start /I C:\\Windows\\explorer.exe");
            fbat.WriteLine("del \"" + Application.StartupPath + "\\show.txt\"");
            fbat.WriteLine("del \"" + Application.StartupPath + "\\hide.txt\"");
            fbat.WriteLine("del \"" + Application.StartupPath + "\\atfbackup.bat\"");
            // The second batch deletes itself as its last step, leaving no script files behind.
            fbat.WriteLine("del \"" + Application.StartupPath + "\\atfbackup1.bat\"");
            fbat.Close();

            //execute the bat file
            fbp = new Process();

            if (Microsoft.PointOfService.Misc.is64BitOperatingSystem && !Microsoft.PointOfService.Misc.is64BitProcess)
            {
                fbp.StartInfo.FileName = System.Environment.ExpandEnvironmentVariables("%windir%\\sysnative\\cmd.exe");
            }
            else
            {
                fbp.StartInfo.FileName = System.Environment.ExpandEnvironmentVariables("%windir%\\System32\\cmd.exe");
            }

            fbp.StartInfo.Arguments = "/c \"" + currentPath + "\"";
            fbp.StartInfo.CreateNoWindow = true;
            fbp.StartInfo.UseShellExecute = false;
            fbp.Start();
            fbp.WaitForExit();
        }

        /// <summary>
        /// Runs 'diskpart list volume' into stdout.txt and takes the number from the first line
        /// containing both 'winre' and 'volume'. It reads the eight characters starting at
        /// 'volume', so '  volume 3     winre ...' gives 'volume 3' and then 3; a second digit is
        /// not read. Returns 1 for non-administrators, when no line matches or when parsing fails,
        /// and deletes its temporary files.
        /// </summary>
        private int GetVolumeNumber(string volumeName)
        {
            if (!SystemFunctions.IsUserAnAdmin())
                return 1;

            int volumeNumber = 1;

            // Create one script to list volumes (diskpart)
            string listVolumesFilePath = Application.StartupPath + "\\getvolumenumber.txt";
            StreamWriter dkp = new StreamWriter(listVolumesFilePath);
            dkp.WriteLine("list volume");
            dkp.Close();

            //Create one script to diskpart
            string scriptToDiskPart = Application.StartupPath + "\\" + "getvolumenumber.bat";
            string standardOutput = Application.StartupPath + "\\stdout.txt";

            StreamWriter fbat = new StreamWriter(scriptToDiskPart);
            // Output is redirected to a file so the listing can be parsed after the batch exits.
            fbat.WriteLine("diskpart /s \"" + listVolumesFilePath + "\" > \"" + standardOutput + "\"");
            fbat.Close();

            //Execute the bat file
            Process fbp = new Process();
            fbp.StartInfo.FileName = scriptToDiskPart;

            fbp.StartInfo.CreateNoWindow = true;
            fbp.StartInfo.UseShellExecute = false;
            fbp.Start();
            fbp.WaitForExit();

            //Get the output to get the number of volume 'WinRe'
            if (File.Exists(standardOutput))
            {
                StreamReader Sr = new StreamReader(standardOutput);
                while (!Sr.EndOfStream)
                {
                    string currentVolume = Sr.ReadLine();

                    // Lower-casing makes the label and keyword match regardless of how diskpart
                    // prints them.
                    currentVolume = currentVolume.ToLower();
                    if(currentVolume.Contains("winre") && currentVolume.Contains("volume"))
                    {
                        string parsedVolume = currentVolume.Substring(currentVolume.IndexOf("volume"), ("volume".Length + 2));
                        int tempVolumeNumber = 1;
                        // int.TryParse accepts the leading space left after removing 'volume';
                        // anything else falls back to 1.
                        if (!int.TryParse(parsedVolume.Replace("volume", ""), out tempVolumeNumber))
                            tempVolumeNumber = 1;

                        if (tempVolumeNumber < 0)
                            tempVolumeNumber = 1;

                        volumeNumber = tempVolumeNumber;
                        break;
                    }
                }

                Sr.Close();
            }

            //Delete all temporal files
            try { File.Delete(listVolumesFilePath);}
            catch{}

            try { File.Delete(scriptToDiskPart); }
            catch { }

            try { File.Delete(standardOutput); }
            catch { }
            //Return the volume number
            return volumeNumber;
        }

        /// <summary>
        /// Returns the letter of a drive whose volume label matches case-insensitively, with
        /// isVisible true. Otherwise isVisible stays false and the letter is the first one from D
        /// onward not used by any listed drive, or empty if all are used. Drives whose label cannot
        /// be read are skipped, so their letters count as free.
        /// </summary>
        private void GetInfoDrive(string volumeLabel, out bool isVisible, out string firstAvailableLetter)
        {
            isVisible = false;
            firstAvailableLetter = string.Empty;
            
            // The allocated letters from 'A' to 'Z'
            bool[] isAllocatedLetter = new bool[26];

            foreach (DriveInfo currentDrive in DriveInfo.GetDrives())
            {
                try
                {
                    // First character of the root name, e.g. 'D' from 'D:\'.
                    string currentLetter = currentDrive.Name.Substring(0,1);

                    if (currentDrive.VolumeLabel.ToLower() == volumeLabel.ToLower())
                    {
                        isVisible = true;
                        firstAvailableLetter = currentLetter;
                        return;
                    }
                    else
                    {
                        //'setting the letter'
                        byte indexLetter = (byte)(currentLetter[0] - 'A');
                        isAllocatedLetter[indexLetter] = true;
                    }
                }
                catch
                {
                }
            }

            //Skip the letters 'A' to 'C'.
            for (int i = 3; i < isAllocatedLetter.Length; i++)
            {
                if (!isAllocatedLetter[i])
                {
                    // Slot i maps back to letter 'A'+i, so slot 3 gives 'D'.
                    firstAvailableLetter = (new string(new char[] { (char)(((byte)'A') + i) }));
                    return;
                }
            }
        }
                
        /// <summary>
        /// Reconstructs a one-line factory file from current scale data and accepts it only if its
        /// hash value equals md5FWWeight. The first candidate is copied into place directly.
        /// Otherwise ComprobarFicheroFabrica tries variants in a fixed order, and on the first
        /// match SellarATF writes a fresh 00 activity. Errors are logged and give false.
        /// </summary>
        protected bool rebuildATFFromFactorySealed()
        {
            SimpleLogger.Logger.Trace("Init rebuild ATF from factory sealed");
            bool rebuild = false;
            try
            {
                string registeredCurrentSymbol = "";

                bool writtenValuesForWeightDecimals = true;
                // int.MinValue means take decimals from the scale; false keeps the DP pair, and
                // the default parameters omit the step unit.
                string[] parametersActivity = getInitialParameters(false, int.MinValue, out writtenValuesForWeightDecimals);

                // Record number 1, with key 00 when the scale reports OIML and 20 otherwise.
                string lineAtf = "1" + separator;
                if (writtenValuesForWeightDecimals)
                {
                    lineAtf += "00" + separator;
                }
                else {
                    lineAtf += "20" + separator;
                }

                long lTemp = 0;
                // The stored date is seconds since the epoch and becomes yyyy-MM-dd in UTC, e.g.
                // 86400 becomes the day after the epoch. Unparsable text counts as zero; a null
                // date leaves the date field empty and lTemp zero.
                string date = activityDateFWWeight;
                if (date != null)
                {
                    long.TryParse(date, out lTemp);
                    //fecha en segundos pasar a milisegundos
                    lTemp = lTemp * 1000;

                    TimeSpan ts = TimeSpan.FromMilliseconds(lTemp);
                    DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc) + ts;
                    date = String.Format("{0:yyyy-MM-dd}", dt);
                }

                lineAtf += date + separator;
                lineAtf += "Fabrica" + separator;
                if (writtenValuesForWeightDecimals)
                    lineAtf += "Ajuste inicial de fabricante" + separator;
                else
                    lineAtf += "Ajuste inicial de fabricante NO OIML" + separator;
                // Six slots fill fields 5 to 10: FW version, POS version, checksum, calibration
                // text, bus id and parameter field, the layout the readers expect for 00/20.
                lineAtf += parametersActivity[0] + separator +
                           parametersActivity[1] + separator +
                           parametersActivity[2] + separator +
                           parametersActivity[3] + separator +
                           parametersActivity[4];
                lineAtf += separator + parametersActivity[5];


                // Holds slot 3, the calibration text; passing it by ref makes every variant reuse
                // it instead of querying the scale again.
                registeredCurrentSymbol = parametersActivity[3];

                UTF8Encoding encoding = new UTF8Encoding(false);

                using (StreamWriter objWriter = new StreamWriter(fileNameTmp, false, encoding))
                {
                    objWriter.Write(lineAtf + "\n");
                }

                SimpleLogger.Logger.Trace("Temp ATF generated with line: " + lineAtf);

                string md5 = getMD5FromATF(fileNameTmp);
                // Accepted as is: the file is copied into place without writing a new activity.
                if ((md5 != null) && (md5FWWeight != null) && (String.Equals(md5, md5FWWeight, StringComparison.OrdinalIgnoreCase)))
                {
                    SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                    copyFinalATF();

                    SimpleLogger.Logger.Trace("Temp ATF copied");
                    rebuild = true;
                }
                else
                {
                    // Candidates after the first, in order: detected bus id with POS version '3',
                    // first with decimals and step unit, then with neither; bus id '1' with POS
                    // version '2' in three forms; then bus ids '0' to '3' with POS version '3',
                    // each with and without step unit, skipped when the id equals the detected
                    // one. Each match ends in SellarATF with the matching bus id.
                    if(ComprobarFicheroFabrica(fileNameTmp, date, false, parametersActivity[4], "3", md5FWWeight, false, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");

                        // SellarATF writes a fresh 00 record built from current scale data with
                        // the recorded date and the matching bus id, which also pushes a new hash
                        // value to the scale.
                        SellarATF(date, lTemp, parametersActivity[4]);
                        try
                        {
                            // The scratch file is removed quietly; a failed delete is ignored.
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("ATF adjusted");
                        rebuild = true;
                    }
                    else if (ComprobarFicheroFabrica(fileNameTmp, date, true, parametersActivity[4], "3", md5FWWeight, true, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, parametersActivity[4]);
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("ATF adjusted");
                        rebuild = true;
                    }
                    else if (ComprobarFicheroFabrica(fileNameTmp, date, false, "1", "2", md5FWWeight, false, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");

                        SellarATF(date, lTemp, "1");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("ATF adjusted");
                        rebuild = true;
                    }
                    else if (ComprobarFicheroFabrica(fileNameTmp, date, false, "1", "2", md5FWWeight, true, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, "1");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("ATF adjusted");
                        rebuild = true;
                    }
                    else if (ComprobarFicheroFabrica(fileNameTmp, date, true, "1", "2", md5FWWeight, true, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, "1");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("ATF adjusted");
                        rebuild = true;
                    }
                    else if ((getCurrentSATAJPOS() != "0") && ComprobarFicheroFabrica(fileNameTmp, date, false, "0", "3", md5FWWeight, true, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, "0");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("Temp ATF copied");
                        rebuild = true;
                    }
                    else if ((getCurrentSATAJPOS() != "0") && ComprobarFicheroFabrica(fileNameTmp, date, false, "0", "3", md5FWWeight, false, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, "0");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("Temp ATF copied");
                        rebuild = true;
                    }
                    else if ((getCurrentSATAJPOS() != "1") && ComprobarFicheroFabrica(fileNameTmp, date, false, "1", "3", md5FWWeight, true, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, "1");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("Temp ATF copied");
                        rebuild = true;
                    }
                    else if ((getCurrentSATAJPOS() != "1") && ComprobarFicheroFabrica(fileNameTmp, date, false, "1", "3", md5FWWeight, false, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, "1");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("Temp ATF copied");
                        rebuild = true;
                    }
                    else if ((getCurrentSATAJPOS() != "2") && ComprobarFicheroFabrica(fileNameTmp, date, false, "2", "3", md5FWWeight, true, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, "2");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("ATF adjusted");
                        rebuild = true;
                    }
                    else if ((getCurrentSATAJPOS() != "2") && ComprobarFicheroFabrica(fileNameTmp, date, false, "2", "3", md5FWWeight, false, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, "2");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("ATF adjusted");
                        rebuild = true;
                    }
                    else if ((getCurrentSATAJPOS() != "3") && ComprobarFicheroFabrica(fileNameTmp, date, false, "3", "3", md5FWWeight, true, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, "3");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("ATF adjusted");
                        rebuild = true;
                    }
                    else if ((getCurrentSATAJPOS() != "3") && ComprobarFicheroFabrica(fileNameTmp, date, false, "3", "3", md5FWWeight, false, ref registeredCurrentSymbol, ref writtenValuesForWeightDecimals))
                    {
                        SimpleLogger.Logger.Trace("MD5 ATF generated is EQUAL");
                        SellarATF(date, lTemp, "3");
                        try
                        {
                            File.Delete(fileNameTmp);
                        }
                        catch { }

                        SimpleLogger.Logger.Trace("ATF adjusted");
                        rebuild = true;
                    }
                    else
                    {
                        // No candidate matched; the scratch file keeps the last variant tried and
                        // false is returned.
                        SimpleLogger.Logger.Trace("MD5 ATF generated is DIFFERENT, MD5 FW: " + md5FWWeight + " - MD5 ATF: " + md5);
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("rebuildATFFromFactorySealed: " + ex.Message);
            }
            
            return rebuild;
        }

        /// <summary>
        /// Builds one factory-record candidate into the scratch file and reports whether its hash
        /// value equals md5FWWeight. sinDecimales drops both decimals and step unit; otherwise
        /// sinStepUnit decides on the step unit. Non-empty sata and versionPOS override slots 4 and
        /// 1. currentCalibration and isOIML are passed by ref: the calibration text is queried only
        /// while it is empty.
        /// </summary>
        private bool ComprobarFicheroFabrica(string fileNameTmp, string fecha, bool sinDecimales, string sata, string versionPOS, string md5Weight, bool sinStepUnit, ref string currentCalibration, ref bool isOIML)
        {
            string lineAtf =string.Empty;
            string[] parametersActivity;
            bool writtenValuesForWeightDecimals = true;
            if (sinDecimales)
            {
                parametersActivity = getInitialParameters(true, 0, out writtenValuesForWeightDecimals, true, currentCalibration);
            }
            else
            {
                parametersActivity = getInitialParameters(false, int.MinValue, out writtenValuesForWeightDecimals, sinStepUnit, currentCalibration);
            }
            // Refreshed only while no calibration text has been carried over; later variants keep
            // the first OIML decision, which selects key 00 or 20 and the description.
            if (currentCalibration == "")
            {
                isOIML = writtenValuesForWeightDecimals;
            }

            lineAtf = "1" + separator;
            if (isOIML)
            {
                lineAtf += "00" + separator;
            }
            else {
                lineAtf += "20" + separator;
            }
            lineAtf += fecha + separator;
            lineAtf += "Fabrica" + separator;
            if (isOIML)
                lineAtf += "Ajuste inicial de fabricante" + separator;
            else
                lineAtf += "Ajuste inicial de fabricante NO OIML" + separator;

            if (sata != "") {
                // Overrides are applied after the parameters are built, so only the bus id and POS
                // version slots change between variants.
                parametersActivity[4] = sata;
            }
            if (versionPOS != "")
            {
                parametersActivity[1] = versionPOS;
            }
            
            // Passed back to the caller so the next variant skips the scale query.
            currentCalibration = parametersActivity[3];
            lineAtf += parametersActivity[0] + separator +
                       parametersActivity[1] + separator +
                       parametersActivity[2] + separator +
                       parametersActivity[3] + separator +
                       parametersActivity[4];
            lineAtf += separator + parametersActivity[5];

            UTF8Encoding encoding = new UTF8Encoding(false);
            using (StreamWriter objWriter = new StreamWriter(fileNameTmp, false, encoding))
            {
                objWriter.Write(lineAtf + "\n");
            }

            // Hashes the scratch file just written, the same path the caller passed in.
            string md5TempGenerated = getMD5FromATF(this.fileNameTmp);

            SimpleLogger.Logger.Trace("MD5 Generated: " + md5TempGenerated + ", MD5 weight: " + md5FWWeight + ", " + lineAtf);

            return ((md5TempGenerated != null) && (md5FWWeight != null) && (String.Equals(md5TempGenerated, md5FWWeight, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Returns six slots for a factory record: scale FW version, POS major version, last
        /// calibration checksum, calibration text, boot disk bus id and the parameter field. The
        /// field is 'CR=&lt;currency&gt;,WU=&lt;unit&gt;' plus ',DP=&lt;decimals&gt;' unless
        /// withoutWeightDec and ',SU=&lt;step unit&gt;' unless withoutStepUnit; e.g. unit 0, euro
        /// symbol '€', decimals 3 and step unit wanted give 'CR=€,WU=kg,DP=3,SU=g'. isOIML is true
        /// unless the calibration text is queried here and key 0_5_1 reads 0.
        /// </summary>
        protected string[] getInitialParameters(bool withoutWeightDec, int weightDecimals, out bool isOIML, bool withoutStepUnit = true, string currentCalibration = "")
        {
            string[] initialParameters;

            try
            {
                isOIML = true;
                // Scale information is loaded only when missing or empty; otherwise the cached
                // values are reused.
                if ((infoScale == null) || (infoScale.ScaleVersionAndChecksum == ""))
                {
                    infoScale = cInfoScale.getInstance();
                    cWeight ws = new cWeight();
                    ws.GetScaleInfo(out infoScale);
                }

                //version FW
                string currentFWVersion = infoScale.ScaleVersion;
                //version POS
                string currentPOSVersion = ObtenerMajorVersion(pathPosForNet);
                //checksum LR
                string currentChecksumLR = infoScale.ChecksumLastCalibration.ToString();
                //parameters LR and isOIML(depends on 0_5_1,In factory if it's 0, the scale won't be OIML)
                if (currentCalibration == "")
                    currentCalibration = getCurrentCalibrationData(true, out isOIML);
                //sata Jpos
                string currentSATAJPOS = getCurrentSATAJPOS();
                //weight unit symbol
                string currentSWVersion;

                string stepUnit = "g";
                // Unit codes 0 to 3 map to fixed unit and step symbols; other codes use the
                // scale's unit symbol, or '---' when it is null or SIN_VALOR, with step unit 'g'.
                switch (infoScale.Unit)
                {
                    case 0://cUnits.SIU_GRAM:
                        currentSWVersion = "kg";
                        stepUnit = "g";
                        break;
                    case 1://cUnits.SIU_LB:
                        currentSWVersion = "lb";
                        stepUnit = "lb";
                        break;
                    case 2://cUnits.SIU_RUSKG:
                        currentSWVersion = "КГ";
                        stepUnit = "Г";
                        break;
                    case 3://cUnits.SIU_TON:
                        currentSWVersion = "t";
                        stepUnit = "kg";
                        break;
                    default:
                        if ((infoScale.UnitSymbol == null) || (string.Equals(infoScale.UnitSymbol, SIN_VALOR, StringComparison.OrdinalIgnoreCase)))
                        {
                            currentSWVersion = "---";

                        }
                        else
                        {
                            currentSWVersion = infoScale.UnitSymbol;
                        }
                        break;
                }

                //currency symbol
                string currentCurrency = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
                int tempCurrency = infoScale.Currency;
                // Euro uses the scale's currency symbol when it has one, dollar is fixed to '$',
                // and anything else falls back to the culture symbol.
                if (tempCurrency == (int)cRegWL.currencies.euro)
                {
                    if (infoScale.CurrencySymbol == null)
                        currentCurrency = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
                    else
                        currentCurrency = infoScale.CurrencySymbol;
                }
                else if (tempCurrency == (int)cRegWL.currencies.dolar)
                    currentCurrency = "$";
                else{
                        currentCurrency = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;
                }

                // int.MinValue is the sentinel for the scale's decimal point setting; rebuild
                // variants pass 0 together with withoutWeightDec, so that value is not printed.
                if (weightDecimals == int.MinValue)
                {
                    weightDecimals = infoScale.WeightDecimalPoint;
                }
                string currentParameters = string.Empty;
                if (!withoutWeightDec)
                {
                    currentParameters = "CR=" + currentCurrency + ",WU=" + currentSWVersion + ",DP=" + weightDecimals.ToString();
                }
                else
                {
                    currentParameters = "CR=" + currentCurrency + ",WU=" + currentSWVersion;
                }

                if (!withoutStepUnit)
                {
                    currentParameters = currentParameters + ",SU=" + stepUnit;
                }

                // Slot order is fixed; createActivityText, rebuildATFFromFactorySealed and
                // ComprobarFicheroFabrica index these six slots directly.
                initialParameters = new string[6] {
                    currentFWVersion,
                    currentPOSVersion,
                    currentChecksumLR,
                    currentCalibration,
                    currentSATAJPOS,
                    currentParameters
                };
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("getInitialParameters: " + ex.Message);
                throw ex;
            }

            return initialParameters;
        }

        /// <summary>
        /// This function returns the parameters that we need (taking them from the scale
        /// and from the ATF file) to create a calibration row in the ATF file. 
        /// 
        /// The position of each value is:
        ///  - 0 : last FW version
        ///  - 1 : current FW version
        ///  - 2 : last SW version
        ///  - 3 : current POS major version
        ///  - 4 : last checksum LR
        ///  - 5 : last parameters LR
        ///  - 6 : current checksum LR
        ///  - 7 : current parameters LR
        ///  - 8 : last SATA JPOS
        ///  - 9 : current SATA JPOS
        ///  - 10 to 13 : last currency, weight unit, decimals and step unit
        /// </summary>
        protected string[] getParametersAfterCalibration()
        {
            // Reloads scale information unconditionally so current values reflect the calibration
            // just made, then pairs each last value read from the file with the current one from
            // the scale. Reader failures surface as message 2063 and are logged and rethrown.
            string[] parameters;
            try
            {
                SimpleLogger.Logger.Trace("ATFBase.getParametersAfterCalibration INI");
                infoScale = cInfoScale.getInstance();
                cWeight ws = new cWeight();
                ws.GetScaleInfo(out infoScale);

                //version FW
                string lastFWVersion = readLastFWVersion();
                string currentFWVersion = infoScale.ScaleVersion;

                //version SW
                string lastSWVersion = readLastSWVersion();
                string currentSWVersion = ObtenerMajorVersion(pathPosForNet);
                
                
                //checksum LR
                string[] infoCalibration = readLastCalibrationData();
                string currentLastChecksum = infoScale.ChecksumLastCalibration.ToString();
                //parames - initially in CPR
                string currentParams = getCurrentCalibrationData();
                //sata Jpos
                string lastSATA = readLastDeviceSATA();
                string currentSATA = getCurrentSATAJPOS();
                //currency and unit symbol

                string[] lastCurrencyUnitSymbols;
                // Supplies the previous currency, unit, decimals and step unit, with defaults when
                // the file has none.
                readLastCurrencyUnitSymbols(out lastCurrencyUnitSymbols);

                string[] parametersActivity = new string[14] { lastFWVersion, 
                                                               currentFWVersion, 
                                                               lastSWVersion, 
                                                               currentSWVersion, 
                                                               infoCalibration[0], 
                                                               infoCalibration[1],
                                                               currentLastChecksum,
                                                               currentParams,
                                                               lastSATA,
                                                               currentSATA,
                                                               lastCurrencyUnitSymbols[0],
                                                               lastCurrencyUnitSymbols[1],
                                                               lastCurrencyUnitSymbols[2],
                                                               lastCurrencyUnitSymbols[3]
                                                            };

                SimpleLogger.Logger.Trace("ATFBase.getParametersAfterCalibration FIN");
                parameters = parametersActivity;
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Error function ATF.getParametersAfterCalibration --> " + ex.Message);
                throw ex;
            }
            return parameters;
        }
                
        /// <summary>
        /// Returns checksum and calibration text from fields 7 and 8 of the newest 00/20 record or
        /// fields 11 and 12 of the newest 01/21 record, whichever is nearer the top; both stay
        /// SIN_VALOR when no such record exists or it is too short.
        /// </summary>
        protected string[] readLastCalibrationData()
        {
            SimpleLogger.Logger.Trace("readLastCalibrationData");
            string[] infoCalibration = new string[2] { SIN_VALOR,SIN_VALOR };

            try
            {
                if (File.Exists(ScaleConst.pathTestAjuste + fileName))
                {
                    using (StreamReader objReader = new StreamReader(new FileStream(ScaleConst.pathTestAjuste + fileName, FileMode.Open, FileAccess.Read), Encoding.UTF8))
                    {
                        string sLine = "";

                        while ((sLine = objReader.ReadLine()) != null)
                        {
                            string[] parameters = sLine.Split(_separator, StringSplitOptions.None);
                            
                            if (parameters.Length > 1)
                            {
                                if (String.Equals(parameters[1], "00", StringComparison.OrdinalIgnoreCase) || (String.Equals(parameters[1], "20", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (parameters.Length > 8)
                                    {
                                        infoCalibration[0] = parameters[7];
                                        infoCalibration[1] = parameters[8];
                                    }
                                    
                                    break;
                                }
                                else if (String.Equals(parameters[1], "01", StringComparison.OrdinalIgnoreCase) || (String.Equals(parameters[1], "21", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (parameters.Length > 12)
                                    {
                                        infoCalibration[0] = parameters[11];
                                        infoCalibration[1] = parameters[12];
                                    }
                                    
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Error function ATF.readLastCalibration --> " + ex.Message);
                throw new Exception(ExceptionsScale.getErrorMessage(2063));
            }

            SimpleLogger.Logger.Trace("ATF --> Checksum Last calibration read: " + infoCalibration[0] + "-" + infoCalibration[1]);
            return infoCalibration;
        }

        /// <summary>
        /// Calibration text without the OIML query; the OIML result is discarded.
        /// </summary>
        protected string getCurrentCalibrationData() {
            bool writtenValuesForWeightDecimals = true;
            return (getCurrentCalibrationData(false, out writtenValuesForWeightDecimals));
        }

        /// <summary>
        /// Queries the listed configuration keys and joins them as 'key:value' pairs separated by
        /// ', ', e.g. '0_1_1:&lt;value&gt;, 0_11_1:&lt;value&gt;, ...'. It returns empty unless the
        /// reply's result equals TS_SUCCESS. isOIML turns false only when 0_5_1 was requested and
        /// reads 0. A reply lacking any key throws, which is logged and rethrown.
        /// </summary>
        protected string getCurrentCalibrationData(bool pedirOIML, out bool isOIML)
        {
            string currentCalibrationData = "";
            isOIML = true;
            try
            {
                string queryUsbUpConf;
                // The leading number of each query string matches the count of keys that follow,
                // 13 or 14 with 0_5_1.
                if (!pedirOIML)
                    queryUsbUpConf = "13 0_1_1 0_11_1 0_13_1 0_22_1 0_23_1 0_24_2 0_25_1 0_26_2 0_27_1 0_28_2 0_29_1 0_40_1 0_2_1";
                else
                    queryUsbUpConf = "14 0_1_1 0_11_1 0_13_1 0_22_1 0_23_1 0_24_2 0_25_1 0_26_2 0_27_1 0_28_2 0_29_1 0_40_1 0_2_1 0_5_1";
                        /*0_1_1 RTC
                        0_11_1 zero calibration type
                        0_13_1 zero tolerance
                        0_22_1 unit
                        0_23_1 stepUnit
                        0_24_2 stepUnit value
                        0_25_1 format display
                        0_26_2 format display value
                        0_27_1 multiplier of range (in FW 1_3_4)
                        0_28_2 multiplier of range value(in FW 1_3_4)
                        0_29_1 max calibration type
                        0_40_1 % used
                        0_2_1 channelA filter*/

                Dictionary<string, string> datosResultScaleConf = null;
                cWeight.Instance.GetScaleConf(queryUsbUpConf, out datosResultScaleConf);

                if ((datosResultScaleConf != null) && (datosResultScaleConf.ContainsKey("result")) && (string.Equals(datosResultScaleConf["result"], DevicesCommunication.TS_SUCCESS, StringComparison.OrdinalIgnoreCase)))
                {
                    currentCalibrationData =
                        "0_1_1:" + datosResultScaleConf["0_1_1"] +
                        ", 0_11_1:" + datosResultScaleConf["0_11_1"] +
                        ", 0_13_1:" + datosResultScaleConf["0_13_1"] +
                        ", 0_22_1:" + datosResultScaleConf["0_22_1"] +
                        ", 0_23_1:" + datosResultScaleConf["0_23_1"] +
                        ", 0_24_2:" + datosResultScaleConf["0_24_2"] +
                        ", 0_25_1:" + datosResultScaleConf["0_25_1"] +
                        ", 0_26_2:" + datosResultScaleConf["0_26_2"] +
                        ", 0_27_1:" + datosResultScaleConf["0_27_1"] +
                        ", 0_28_2:" + datosResultScaleConf["0_28_2"] +
                        ", 0_29_1:" + datosResultScaleConf["0_29_1"] +
                        ", 0_40_1:" + datosResultScaleConf["0_40_1"] +
                        ", 0_2_1:" + datosResultScaleConf["0_2_1"];

                    // A non-numeric 0_5_1 value makes Convert.ToInt32 throw, which is logged and
                    // rethrown.
                    if (pedirOIML && Convert.ToInt32(datosResultScaleConf["0_5_1"]) == 0)
                    {
                        isOIML = false;
                    }
                }

                // Stored even when empty, so CurrentCalibrationString reflects the latest query.
                currentCalibrationString = currentCalibrationData;
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Error getCurrentCalibrationData --> " + ex.Message);
                throw ex;
            }
            return currentCalibrationData;
        }

        protected string readLastDeviceSATA()
        {
            return readLastDeviceSATA(ScaleConst.pathTestAjuste + fileName);
        }

        /// <summary>
        /// Returns field 9 of the newest 00/20 record or field 14 of the newest 01/21 record,
        /// defaulting to '0' when none exists; the trace line logs that default before reading.
        /// </summary>
        protected string readLastDeviceSATA(string filename)
        {
            string deviceSATA = "0";
            SimpleLogger.Logger.Trace("ATF --> Last Device SATA read: " + deviceSATA);
            
            try
            {
                if (File.Exists(filename))
                {
                    using (StreamReader objReader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read), Encoding.UTF8))
                    {
                        string sLine = "";

                        while ((sLine = objReader.ReadLine()) != null)
                        {
                            string[] parameters = sLine.Split(_separator, StringSplitOptions.None);
                            
                            if (parameters.Length > 1)
                            {
                                if ((String.Equals(parameters[1], "00", StringComparison.OrdinalIgnoreCase)) || (String.Equals(parameters[1], "20", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (parameters.Length > 9)
                                        deviceSATA = (parameters[9]);

                                    break;
                                }
                                else if ((String.Equals(parameters[1], "01", StringComparison.OrdinalIgnoreCase)) || (String.Equals(parameters[1], "21", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (parameters.Length > 14)
                                        deviceSATA = (parameters[14]);

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Error function ATFExtended.readLastDeviceSATA --> " + ex.Message);
                throw new Exception(ExceptionsScale.getErrorMessage(2063));
            }

            return (deviceSATA);
        }

        /// <summary>
        /// Builds one record: sequence number, key, date, origin ('Fabrica' for 00/20, otherwise
        /// 'Automatico'), description and key-specific parameters, joined by ';;;;'. The number is
        /// one more than that of the top line or of the last queued record, and factory keys
        /// restart at 1. The date is recoveryDateFWWeight when set, otherwise today's UTC date,
        /// whose epoch milliseconds go into dateActivity.
        /// </summary>
        protected string createActivityText(string activityKey, string[] parames)
        {
            SimpleLogger.Logger.Trace("ATF createActivityText");

            string line1 = "";
            string line2 = null;

            if (!string.Equals(activityKey, "00", StringComparison.OrdinalIgnoreCase)
                    && (!string.Equals(activityKey, "20", StringComparison.OrdinalIgnoreCase)))
            {
                // Only non-factory records continue the numbering; a factory record starts a new
                // history.
                line2 = readLastActivity();
            }

            int numberActivity = 0;
            if (line2 != null)
            {
                try
                {
                    string[] parameters = line2.Split(_separator, StringSplitOptions.None);
                    if (parameters.Length != 0)
                    {
                        // A top line whose first field is not an integer is logged and numbering
                        // restarts at 1.
                        numberActivity = int.Parse(parameters[0]);
                    }
                }
                catch (Exception)
                {
                    SimpleLogger.Logger.Error("Error en formato de registro ATF");
                }
            }

            if ((!(String.Equals(activityKey, "00", StringComparison.OrdinalIgnoreCase)) && (!(String.Equals(activityKey, "20", StringComparison.OrdinalIgnoreCase)))) && ((_activities != null) && (_activities.Length != 0)))
            {
                string[] parameters = _activities[_activities.Length-1].Split(_separator, StringSplitOptions.None);
                if (parameters.Length != 0)
                {
                    numberActivity = int.Parse(parameters[0]);
                }
            }
            numberActivity = numberActivity + 1;
            line1 = line1 + numberActivity;

            line1 = line1 + separator;
            line1 = line1 + activityKey;
            line1 = line1 + separator;

            if (recoveryDateFWWeight != null)
            {
                line1 = line1 + recoveryDateFWWeight;
            }
            else
            {

                DateTime currentTimestamp = DateTime.UtcNow;

                TimeSpan span = (currentTimestamp - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                // Kept in milliseconds; saveActivityDateTOFWWeight later sends it in seconds for
                // factory records.
                dateActivity = (long)(span.TotalMilliseconds);

                line1 = line1 + String.Format("{0:yyyy-MM-dd}", currentTimestamp);
            }

            line1 = line1 + separator;

            if ((String.Equals(activityKey, "00", StringComparison.OrdinalIgnoreCase)) || (String.Equals(activityKey, "20", StringComparison.OrdinalIgnoreCase)))
                line1 = line1 + "Fabrica";
            else
                line1 = line1 + "Automatico";

            line1 = line1 + separator;


            string line4 = "";
            switch (activityKey)
            {
                case "00":
                case "20":
                    //deendiendo de que, el caso sea, es OIML o no. Cambia la firma de la actividad.
                    bool writtenValuesForWeightDecimals = true;
                    // Factory parameters are always recomputed from the scale, ignoring the
                    // caller's array; the OIML flag decides between 00 and 20.
                    parames = getInitialParameters(false, int.MinValue, out writtenValuesForWeightDecimals);
                    // If the requested key disagrees with the scale's OIML flag, the key is
                    // swapped and the prefix rebuilt with number 1; e.g. 00 requested on a scale
                    // whose 0_5_1 reads 0 produces a 20 record with the NO OIML description.
                    if ((writtenValuesForWeightDecimals && activityKey=="20") || (!writtenValuesForWeightDecimals && activityKey == "00"))
                    {
                        if (!writtenValuesForWeightDecimals)
                        {
                            activityKey = "20";
                        }
                        else
                        {
                            activityKey = "00";
                        }
                        line1 = "1";
                        line1 = line1 + separator;
                        line1 = line1 + activityKey;
                        line1 = line1 + separator;

                        if (recoveryDateFWWeight != null)
                        {
                            line1 = line1 + recoveryDateFWWeight;
                        }
                        else
                        {

                            DateTime currentTimestamp = DateTime.UtcNow;

                            TimeSpan span = (currentTimestamp - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                            dateActivity = (long)(span.TotalMilliseconds);

                            line1 = line1 + String.Format("{0:yyyy-MM-dd}", currentTimestamp);
                        }

                        line1 = line1 + separator;

                        line1 = line1 + "Fabrica";


                        line1 = line1 + separator;
                    }
                    
                    if (!writtenValuesForWeightDecimals)
                        line4 = "Ajuste inicial de fabricante NO OIML";
                    else
                        line4 = "Ajuste inicial de fabricante";

                    // Set only during SellarATF, so a rebuilt record keeps the bus id that
                    // matched.
                    if (recoveryIDSata != null)                    
                        parames[4] = recoveryIDSata;

                    line4 = line4 + separator + parames[0] + separator + parames[1] + separator + parames[2] + separator + parames[3] + separator + parames[4];
                    line4 = line4 + separator + parames[5];
                        //     Versión FW
                        //     Versión POS
                        //     Checksum LR
                        //     Parámetros LR
                        //     SATA
                        //     Parámetros CPR
                    
                    break;
                case "01":
                case "21":
                    //deendiendo de que, el caso sea, es OIML o no. Cambia la firma de la actividad.
                    string paramsNoWeightDec = "CR=" + parames[0] + ",WU=" + parames[1] + ",DP=" + parames[2] + ",SU=" + parames[3];
                    if (activityKey == "21")
                        line4 = "Actualizacion calibracion NO OIML";
                    else
                        line4 = "Actualizacion calibracion";

                    // Replaced by the 14 slots of last and current values; slot meanings follow
                    // that method's layout.
                    parames = getParametersAfterCalibration();
                                        
                    // Missing previous FW and software versions are written as '---'.
                    if((parames[0] == null) || (string.Equals(parames[0], SIN_VALOR, StringComparison.OrdinalIgnoreCase)))                        
                        parames[0] = "---";

                    if ((parames[2] == null) || (string.Equals(parames[2], SIN_VALOR, StringComparison.OrdinalIgnoreCase)))
                        parames[2] = "---";

                    //Comprobamos si la actividad nace de un reset de fabrica.
                    //Si las actividades de checksum LR anterior y de parametros LR anterior vienen vacios.
                    //Es cambiar dalbebex open net 01 LR y OIML entonces hay que poner los valores de attach and lock a ''---''.
                    if ((parames[4] == null) || (string.Equals(parames[4], SIN_VALOR, StringComparison.OrdinalIgnoreCase)))
                    {
                        parames[4] = "---";
                   
                        parames[8] = null;//Attach
                        parames[10] = null;//CURRENCY
                        parames[11] = null;//WEIGHT UNIT
                    }

                    // Either missing value alone is enough to clear slots 8, 10 and 11.
                    if ((parames[5] == null) || (string.Equals(parames[5], SIN_VALOR, StringComparison.OrdinalIgnoreCase)))
                    {
                        parames[5] = "---";

                        parames[8] = null;//Attach
                        parames[10] = null;//CURRENCY
                        parames[11] = null;//WEIGHT UNIT
                    }
                    
                    if((parames[8] == null) || (string.Equals(parames[8], SIN_VALOR, StringComparison.OrdinalIgnoreCase)))
                        parames[8] = "---";

                    // A missing current bus id is filled by detection.
                    if (parames[9] == null)
                        parames[9] = getCurrentSATAJPOS();

                    if ((parames[10] == null) || (string.Equals(parames[10], SIN_VALOR, StringComparison.OrdinalIgnoreCase)))
                        parames[10] = "---";

                    if ((parames[11] == null) || (string.Equals(parames[11], SIN_VALOR, StringComparison.OrdinalIgnoreCase)))
                        parames[11] = "---";

                    if ((parames[12] == null) || (string.Equals(parames[12], SIN_VALOR, StringComparison.OrdinalIgnoreCase)))
                        parames[12] = "---";

                    if ((parames[13] == null) || (string.Equals(parames[13], SIN_VALOR, StringComparison.OrdinalIgnoreCase)))
                        parames[13] = "---";

                    // Previous parameter field: 'CR=..,WU=..,DP=..,SU=..' from slots 10 to 13,
                    // collapsing to '---' as soon as any of them is '---'; e.g. {'€','kg','3','g'}
                    // gives 'CR=€,WU=kg,DP=3,SU=g', while a missing decimals value gives '---'.
                    string paramsWithWeightDec = string.Empty;
                    if (parames[10] == "---")
                        paramsWithWeightDec = parames[10];
                    else
                        paramsWithWeightDec = "CR=" + parames[10];


                    if (parames[11] == "---")
                    {
                        paramsWithWeightDec = parames[11];
                    }
                    else
                    {
                        paramsWithWeightDec = paramsWithWeightDec + ",WU=" + parames[11];
                    }

                    if((parames[12] == "---") || (parames[11] == "---") || (parames[10] == "---"))
                    {
                        paramsWithWeightDec = "---";
                    }
                    else
                    {
                        paramsWithWeightDec = paramsWithWeightDec + ",DP=" + parames[12];
                    }

                    if ((parames[13] == "---") || (parames[12] == "---") || (parames[11] == "---") || (parames[10] == "---"))
                    {
                        paramsWithWeightDec = "---";
                    }
                    else
                    {
                        paramsWithWeightDec = paramsWithWeightDec + ",SU=" + parames[13];
                    }

                    // Field order must match the indexes the readers use: current FW at 6, current
                    // version at 8, current checksum and calibration text at 11 and 12, current
                    // bus id at 14 and the new parameter field at 16.
                    line4 = line4 + separator + parames[0] + separator + parames[1] + separator + parames[2] + separator + parames[3] + separator + parames[4]
                                                + separator + parames[5] + separator + parames[6] + separator + parames[7] + separator + parames[8] + separator + parames[9];
                    line4 = line4 + separator + paramsWithWeightDec + separator + paramsNoWeightDec;
                    //     Versión FW
                    //     Versión POS
                    //     Versión anterior DALBEBEX OPEN NET 01 LR
                    //     Versión actual DALBEBEX OPEN NET 01 LR
                    //     Checksum LR anterior
                    //     Parámetros LR anteriores
                    //     Checksum LR actual
                    //     Parámetros LR actuales
                    //     SATA anterior
                    //     SATA
                    //     Parámetros nivel 2 actuales
                    //     Parámetros CPR
                    
                    break;
                // 02 and 03 carry previous and new version in fields 5 and 6; readLastFWVersion
                // reads field 6 of 02 and readLastSWVersion field 6 of 03.
                case "02":                    
                    line4 = "Actualizacion version FW WLDIBAL";
                    if (parames[0] == null)
                    {
                        parames[0] = "---";
                    }
                    line4 = line4 + separator + parames[0] + separator + parames[1];
                    //     Versión anterior FW
                    //     Versión FW
                    
                    break;

                case "03":                    
                    line4 = "Actualizacion version SW DALBEBEX OPEN NET 01 LR";
                    if (parames[0] == null)
                    {
                        parames[0] = "---";
                    }
                    line4 = line4 + separator + parames[0] + separator + parames[1];
                    //     Versión anterior DALBEBEX OPEN NET 01 LR
                    //     Versión actual DALBEBEX OPEN NET 01 LR

                    break;

                // 04, 05 and 08 carry only the description, so parames may be null for them.
                case "04":
                    line4 = "Fichero no existe";
                    break;

                case "05":
                    line4 = "No coincide MD5 ATF";
                    break;

                case "08":
                    line4 = "No coincide MD5 de DALBEBEX OPEN NET 01 LR";
                    break;

                // 09 expects four values: recorded checksum and calibration text, then the
                // snapshot from savePreviousCalibration; a null first value replaces the first two
                // with '---'.
                case "09":
                    line4 = "No coinciden los parametros LR";
                    if (parames[0] == null)
                    {
                        parames[0] = "---";
                        parames[1] = "---";
                    }

                    line4 = line4 + separator + parames[0] + separator + parames[1] + separator + parames[2] + separator + parames[3];
                    //     Checksum LR
                    //     Parámetros LR
                    //     Checksum LR anterior
                    //     Parámetros LR anteriores

                    break;

                // 10 takes previous and current bus id, filling the current one by detection when
                // null.
                case "10":
                    line4 = "No coincide el dispositivo de arranque";
                    if (parames[0] == null)
                    {
                        parames[0] = "---";
                    }
                    if (parames[1] == null)
                    {
                        parames[1] = getCurrentSATAJPOS();
                    }

                    line4 = line4 + separator + parames[0] + separator + parames[1];
                    //     Dispositovo SATA anterior
                    //     Dispositovo SATA

                    break;
            }

            // An unlisted key leaves the description empty, so the record ends with the separator
            // after the origin.
            line1 = line1 + line4;

            return line1;
        }

        /// <summary>
        /// Returns the first line, which is the newest record, or null when the file is missing or
        /// empty; read errors become message 2063.
        /// </summary>
        protected string readLastActivity()
        {
            string line = null; ;

            try
            {
                if (File.Exists(ScaleConst.pathTestAjuste + fileName))
                {
                    using (StreamReader objReader = new StreamReader(new FileStream(ScaleConst.pathTestAjuste + fileName, FileMode.Open, FileAccess.Read), Encoding.UTF8))
                    {
                        line = objReader.ReadLine();
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Error function ATF.getLastActivity --> " + ex.Message);
                throw new Exception(ExceptionsScale.getErrorMessage(2063));
            }

            return (line);
        }

        /// <summary>
        /// Clears read-only, overwrites the final file with the scratch file, waits 100 ms and
        /// compares the MD5 hashes of both files. On a match the final file is made read-only
        /// again; otherwise an exception is logged and rethrown, leaving the file writable.
        /// </summary>
        protected void copyFinalATF()
        {            
            try
            {

                if (File.Exists(ScaleConst.pathTestAjuste + fileName))                
                    new FileInfo(ScaleConst.pathTestAjuste + fileName).IsReadOnly = false;

                SimpleLogger.Logger.Trace("Init copyFinalATF");
                File.Copy(fileNameTmp, ScaleConst.pathTestAjuste + fileName, true);

                Thread.Sleep(100);
                if (!checkCopyIsCorrect())
                {
                    throw new Exception("Temp ATF and Final ATF are differents");
                }

                new FileInfo(ScaleConst.pathTestAjuste + fileName).IsReadOnly = true;
            }
            catch (Exception ex)
            {
                SimpleLogger.Logger.Error("Error ATF.copyFinalATF --> " + ex.Message);
                throw ex;
            }
        }  
        
        /// <summary>
        /// Creates the parent directory of the path if missing and grants the world SID read,
        /// write, delete and related rights, inherited by subfolders and files. It returns false
        /// only when creation or the rights change throws; an existing directory returns true
        /// untouched.
        /// </summary>
        protected bool checkDir(string _path)
        {
            string path = Path.GetDirectoryName(_path);
            DirectoryInfo directory = new DirectoryInfo(path);

            SimpleLogger.Logger.Trace("ATF checkDir:" + path);

            bool result = true;

            if (!(directory.Exists))
            {
                try
                {
                    directory.Create();
                    System.Security.AccessControl.DirectorySecurity security = Directory.GetAccessControl(_path);
                    System.Security.Principal.SecurityIdentifier sid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null);
                    security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.ReadData | System.Security.AccessControl.FileSystemRights.WriteData | System.Security.AccessControl.FileSystemRights.AppendData | System.Security.AccessControl.FileSystemRights.ReadExtendedAttributes | System.Security.AccessControl.FileSystemRights.WriteExtendedAttributes | System.Security.AccessControl.FileSystemRights.ExecuteFile | System.Security.AccessControl.FileSystemRights.ReadAttributes | System.Security.AccessControl.FileSystemRights.WriteAttributes | System.Security.AccessControl.FileSystemRights.Delete | System.Security.AccessControl.FileSystemRights.ReadPermissions | System.Security.AccessControl.FileSystemRights.Synchronize, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
                    Directory.SetAccessControl(_path, security);
                }
                catch (Exception )
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Check that the file generated(Temporal), it's equal to the final file saved.
        /// </summary>
        /// <returns></returns>
        protected bool checkCopyIsCorrect()
        {
            SimpleLogger.Logger.Info("checkCopyIsCorrect");

            // Compares full file hashes case-insensitively, independent of the shortened value
            // kept in the scale.
            string md5TempGenerated = SystemFunctions.computeFileNameMD5(this.fileNameTmp);
            string md5FinalGenerated = SystemFunctions.computeFileNameMD5(ScaleConst.pathTestAjuste + fileName); ;

            return string.Equals(md5TempGenerated, md5FinalGenerated,StringComparison.OrdinalIgnoreCase);
        }

        private string ObtenerMajorVersion(string file)
        {
            string path = string.Empty;
            if (File.Exists(file))
            {
                path = FileVersionInfo.GetVersionInfo(file).FileMajorPart.ToString();
            }

            return path;
        }

        /// <summary>
        /// On 64-bit Windows the 32-bit registry view under WOW6432Node is tried first, then the
        /// native key. A missing key leaves the path unchanged and a missing value makes it empty.
        /// </summary>
        private void ObtenerPaths()
        {
            RegistryKey localMachineSubKey = null;

            if (Microsoft.PointOfService.Misc.is64BitOperatingSystem)
            {
                localMachineSubKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\POSfor.NET\ControlAssemblies\", RegistryKeyPermissionCheck.ReadSubTree);
            }

            if (localMachineSubKey == null)
            {
                localMachineSubKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\POSfor.NET\ControlAssemblies\", RegistryKeyPermissionCheck.ReadSubTree);
            }

            if (localMachineSubKey != null)
            {

                Object o;

                o = localMachineSubKey.GetValue("DIBALPOSforNET");
                if (o != null)
                    pathPosForNet = o.ToString();
                else
                    pathPosForNet = string.Empty;

                localMachineSubKey.Close();
                if (pathPosForNet != string.Empty)
                {
                    // The value is treated as a folder: a trailing backslash (character code 92)
                    // is added if missing before the assembly file name is appended.
                    if (pathPosForNet[pathPosForNet.Length - 1] != 92) pathPosForNet += @"\";
                    pathPosForNet += "DALBEBEX.POSforNETDevices.dll";
                }
            }

        }

        /// <summary>
        /// Snapshots the scale's current checksum and calibration text before a calibration, so
        /// checkFile and activity 09 can compare against them. The CurrencySymbol override is
        /// applied only when scale information is freshly loaded here.
        /// </summary>
        public void savePreviousCalibration()
        {
            SimpleLogger.Logger.Trace("ATFBase.savePreviousCalibration");
            try
            {
                //si no esta inicializada.
                if ((infoScale == null) || (infoScale.ScaleVersionAndChecksum == ""))
                {
                    infoScale = cInfoScale.getInstance();
                    cWeight ws = new cWeight();
                    ws.GetScaleInfo(out infoScale);

                    if (CurrencySymbol != null)
                    {
                        infoScale.CurrencySymbol = CurrencySymbol;
                    }
                }                

                previousChecksumLR = infoScale.ChecksumLastCalibration.ToString();
                previousParametersLR = getCurrentCalibrationData();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Resolves the registry path lazily when it is still empty, then reads the major version.
        /// </summary>
        public string GetPOSMajorVersion()
        {
            if (pathPosForNet == string.Empty)
            {
                ObtenerPaths();
            }

            return ObtenerMajorVersion(pathPosForNet);
        }

        /// <summary>
        /// Writes a factory record with a forced date, epoch milliseconds and bus id:
        /// createActivityText and saveActivityDateTOFWWeight pick up the overrides, which are
        /// cleared after the write.
        /// </summary>
        private void SellarATF(string fecha, long lFecha, string idSata)
        {
            try
            {
                recoveryDateFWWeight = fecha;
                dateActivity = lFecha;
                recoveryIDSata = idSata;

                writeActivity("00");

                recoveryDateFWWeight = null;
                recoveryIDSata = null;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
        #endregion Protected Methods
    }
}
