/*
 * Holds the card's block layout, a background polling loop, and the block-level and whole-card
 * read and write operations of CardManager. Fixed block numbers are set once in the static
 * constructor. Barcodes fill a region from block 8 that is addressed by sequence number and skips
 * every fourth block (3, 7, 11, ...), the same blocks whose keys ResetAllAKeys changes.
 * Single-field readers and writers take withWarmup, so composite operations such as
 * ReadModelFromCard and WriteModelToCard can run one warm-up and then call them with false. The
 * polling loop treats a successful warm-up as a present card and tracks presence in the static
 * status field. It raises EltarelCard once per presented card and CardRemoved once per removal,
 * holding forLock for each pass.
 */
using Microsoft.PointOfService;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;


using Dallerel.Enums;
using Dallerel.EventArguments;
namespace Dallerel
{
    public partial class CardManager
    {
        /// <summary>
        /// Card presence as last seen by CheckLoop; events fire only on a change between these two
        /// values.
        /// </summary>
        private enum Status
        {
            NOCARD = 0,
            CARDDETECTED = 1
        }
        #region Fields

        private DualiWrapperV2 duali;
        private Thread checkerThread;
        private int sleepInterval;
        /// <summary>
        /// Static, so every CardManager instance shares one presence state, and two instances with
        /// checker threads change each other's transitions.
        /// </summary>
        private static Status status;
        #endregion

        #region Constructor
        /// <summary>
        /// None of these blocks is 3 modulo 4, so none is a block ResetAllAKeys rekeys. Blocks 8
        /// and 9 are also sequence numbers 0 and 1 of the barcode region, so employee-code or
        /// unique-number writes and barcode writes to those slots overwrite each other.
        /// </summary>
        static CardManager()
        {

            StoreNameBlockNumber = 1;
            ApplicationTypeBlockNumber = 2;
            CustomerCodeBlockNumber = 4;
            LastAddRecordTimeBlockNumber = 5;
            NumberOfRecordsBlockNumber = 6;
            EltarelBlockNumber = 9;
            EmployeeCodeBlockNumber = 8;
        }
        #endregion


        #region CustomEvent
        public event EventHandler<CardEventArgs> Card;
        /// <summary>
        /// Both events are raised from the checker thread, not from the thread that subscribed.
        /// </summary>
        public event EventHandler<EltarelCardEventArgs> EltarelCard;
        public event EventHandler CardRemoved;
        #endregion
        /// <summary>
        /// Public so callers can serialize their own card access with CheckLoop, which holds it for
        /// every detection, read and event pass.
        /// </summary>
        public object forLock;
        #region BlockNumbers

        private static readonly int StoreNameBlockNumber;
        private static readonly int ApplicationTypeBlockNumber;
        private static readonly int CustomerCodeBlockNumber;
        private static readonly int LastAddRecordTimeBlockNumber;
        private static readonly int NumberOfRecordsBlockNumber;
        private static readonly int EmployeeCodeBlockNumber;
        private static readonly int EltarelBlockNumber;

        #endregion


        #region Methods
        #region Public
        #region Parameter Configuration


        /// <summary>
        ///     initialize the specified checker thread to broadcast a card event when a card is detected
        /// </summary>
        /// <param name="sleepTime">Sleep time in msec</param>
        private void InitializeCheckerThread(int sleepTime)
        {
            // Status starts at NOCARD, so a card already on the reader when the thread starts
            // produces an EltarelCard event on the first pass.
            status = Status.NOCARD;
            sleepInterval = sleepTime;
            // A background thread does not keep the process alive. Because the loop never exits,
            // the thread runs until the process ends.
            checkerThread = new Thread(() => CheckLoop()) { IsBackground = true, Name = "Duali Checker Thread" };
            checkerThread.Start();
        }

        #endregion



        #region event related

        protected virtual void OnCard(CardEventArgs e)
        {
            //template from msdn
            EventHandler<CardEventArgs> handler = Card;
            // The delegate is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot leave it null.
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnEltarelCard(EltarelCardEventArgs e)
        {
            //template from msdn
            EventHandler<EltarelCardEventArgs> handler = EltarelCard;
            if (handler != null)
            {
                handler(this, e);
            }
        }


        protected virtual void OnCardRemoved(EventArgs e)
        {
            EventHandler handler = CardRemoved;
            if (handler != null)
            {
                handler(this, e);
            }

        }
        #endregion
        #region Checker thread

        /// <summary>
        /// the main thread loop
        /// </summary>
        public void CheckLoop()
        {
            // Counts passes so the connection is checked on passes 0, 10, 20 and so on. With
            // sleepInterval 200 that is about every 2 seconds; with 1000 it is about every 10.
            int connectionCheckCounter = 0;
            while (true)
            {
                try
                {
                    // Reconnect attempt every 10 iterations (~2 seconds with 200ms sleep)
                    if (connectionCheckCounter++ % 10 == 0)
                    {
                        if (!duali.IsConnected())
                        {
                            try
                            {
                                Microsoft.PointOfService.Logger.Warn("CardManager", "Device disconnected, attempting reconnect...");
                                // Disconnects before connecting, with a 200 ms pause between the
                                // two. A failure here is logged and the pass still continues to
                                // the card check.
                                duali.Disconnect();
                                Thread.Sleep(200);
                                duali.Connect();
                                if (duali.IsConnected())
                                    Microsoft.PointOfService.Logger.Info("CardManager", "Device reconnected successfully.");
                                else
                                    Microsoft.PointOfService.Logger.Warn("CardManager", "Reconnect attempt failed.");
                            }
                            catch (Exception rex)
                            {
                                Microsoft.PointOfService.Logger.Error("CardManager", "Reconnect failed: " + rex.Message, rex);
                            }
                        }
                    }

    #region BIGFORLOCK


                    // Detection, the card read and the event handlers all run while forLock is
                    // held. Handlers therefore execute on this thread, and another thread locking
                    // forLock waits until they return.
                    lock (forLock)
                    {
                        if (CardDetected())
                        {
                            // Only the NOCARD to CARDDETECTED transition reads the card; a card
                            // left on the reader produces no further events.
                            if (status == Status.NOCARD)
                            {
                                // Status is set before reading, so a failed read still marks the
                                // card as seen. It is not retried until the card is removed and
                                // presented again.
                                status = Status.CARDDETECTED;
                                bool Cardok;
                                string CarderrMsg;
                                EltarelCardDataModel cardModel = ReadEltarelModelFromCard(out Cardok, out CarderrMsg);
                                if (!Cardok)
                                {
                                    // On failure, handlers receive a fresh model whose
                                    // ErrorMessage carries the reason, rather than a null model.
                                    OnEltarelCard(new EltarelCardEventArgs { cardDataModel = new EltarelCardDataModel() { ErrorMessage = CarderrMsg } });
                                }
                                else
                                {
                                    OnEltarelCard(new EltarelCardEventArgs { cardDataModel = cardModel });
                                }

                            }
                        }
                        else
                        {
                            // CardRemoved fires only when a card had been seen, so repeated empty
                            // passes raise nothing.
                            if (status == Status.CARDDETECTED)
                            {
                                status = Status.NOCARD;
                                OnCardRemoved(EventArgs.Empty);
                            }
                        }

                    }
    #endregion




                }
                catch (Exception ex)
                {
                    // Exceptions from a pass are logged and the loop continues after the usual
                    // sleep, so one failure does not stop polling.
                    Microsoft.PointOfService.Logger.Error("CardManager", "Error in CheckLoop: " + ex.Message, ex);
                }
                Thread.Sleep(sleepInterval);
            }
        }
        #endregion
     
          
        #endregion

        #region Public



        
        /// <summary>
        /// Each key is either a plain string handed to the wrapper as is, or a "0x"-prefixed hex
        /// string converted to bytes; the branches below pick the matching ChangeKey overload. Keys
        /// change on blocks 3, 7, ..., 63, sixteen blocks, each with its own warm-up.
        /// </summary>
        public bool ResetAllAKeys(string oldKey, string newKey,out string errMsg)
        {
            bool isOldKeyStringHex = true;
            bool IsNewKeyStringHex = true;
            byte[] oldKeyBytes = null;
            byte[]  newKeyBytes=null;
            errMsg = "";
            // isOldKeyStringHex becomes false exactly when the prefix is found and oldKeyBytes
            // holds the converted key; for example "0x0A1B" becomes {0x0A, 0x1B}.
            if (oldKey.StartsWith("0x"))
            {
                isOldKeyStringHex = false;
                oldKeyBytes = GetByteArrayFromString(oldKey.Substring(2));
            }
            if (newKey.StartsWith("0x"))
            {
                IsNewKeyStringHex = false;
                newKeyBytes = GetByteArrayFromString(newKey.Substring(2));
            }
            if (!isOldKeyStringHex)
            {
                int blockNumber = 3;
                for (; blockNumber < 64 ; blockNumber += 4)
                {
                    if (IsNewKeyStringHex)
                    {
                        if (!duali.ChangeKey(blockNumber, oldKeyBytes, newKey, out errMsg, withWarmup: true))
                        {
                            errMsg = Messages.Key_Set_Failed_For_Block_Number + " "+blockNumber+"\r\n"+errMsg;
                            // Stops at the first failing block and prefixes errMsg with that block
                            // number. Blocks before it keep the new key.
                            break;
                        }
                    }
                    else
                    {
                        if (!duali.ChangeKey(blockNumber, oldKeyBytes, newKeyBytes, out errMsg, withWarmup: true))
                        {
                            errMsg = Messages.Key_Set_Failed_For_Block_Number + " " + blockNumber + "\r\n" + errMsg;
                            break;
                        }
                    }
                }
                // True only if the loop ran to completion: after block 63 the counter becomes 67,
                // while a break at block 23 leaves 23 and returns false.
                return (blockNumber > 63);
            }
            else
            {
                int blockNumber = 3;
                for (; blockNumber < 64; blockNumber += 4)
                {
                    if (IsNewKeyStringHex)
                    {
                        if (!duali.ChangeKey(blockNumber, oldKey, newKey, out errMsg, withWarmup: true))
                        {
                            errMsg = Messages.Key_Set_Failed_For_Block_Number + " " + blockNumber + "\r\n" + errMsg;
                            break;
                        }
                    }
                    else
                    {
                        if (!duali.ChangeKey(blockNumber, oldKey, newKeyBytes, out errMsg, withWarmup: true))
                        {
                            errMsg = Messages.Key_Set_Failed_For_Block_Number + " " + blockNumber + "\r\n" + errMsg;
                            break;
                        }
                    }
                }
                return (blockNumber > 63);
            }
        }
        #endregion

        #region BasicReadWrite
        #region Read
        /// <summary>
        ///     read application type
        /// </summary>
        /// <param name="ok">if an error occured in procedure its true otherwise false</param>
        /// <param name="errMsg">In the case of ok==false, shows error message</param>
        /// <returns></returns>
        public DualiApplication ReadApplicationType(out bool ok, out string errMsg, bool withWarmup = true)
        {
            // ok reports whether the read succeeded, not whether the value is known. A readable
            // block holding any other number returns UNKNOWN with ok true.
            ok = true;
            DualiApplication result = DualiApplication.UNKNOWN;
            int appType;
            if (duali.Read(ApplicationTypeBlockNumber, "", out appType, out errMsg, withWarmup))
            {
                switch (appType)
                {
                    case (int)DualiApplication.POLLING:
                        result = DualiApplication.POLLING;
                        break;
                    case (int)DualiApplication.PAPERLESS:
                        result = DualiApplication.PAPERLESS;
                        break;
                    default:
                        result = DualiApplication.UNKNOWN;
                        break;

                }
                return result;
            }
            else
            {
                ok = false;
                return DualiApplication.UNKNOWN;
            }
        }

        //eltarel
        public int ReadEltarelUniqueNumber(out bool ok, out string errMsg, bool withWarmup = true)
        {
            // Returns the raw int from block 9, or 0 with ok false when the read fails. Callers
            // must check ok, since WriteUniqueNumber can also store 0.
            int UniqueNumber = 0;
            ok = false;
            int cardType;
            UniqueNumber = 0;
            if (duali.Read(EltarelBlockNumber, "", out cardType, out errMsg, withWarmup))
            {
                UniqueNumber = cardType;
                ok = true;
            }
            return UniqueNumber;
        }
        /// <summary>
        ///     read a barcode from barcode block number 
        /// </summary>
        /// <param name="errMsg">
        ///     outputs error associated with function
        /// </param>
        /// <param name="blockNumber">
        ///     a barcode block number from 8 to 34
        /// </param>
        /// <returns></returns>
        public string ReadBarcodeUsingBlockNumber(int blockNumber, out bool ok, out string errMsg, bool withWarmup = true)
        {
            // Accepts any block from 8 upward that is not 3 modulo 4. No upper limit is checked
            // here, so the wrapper receives whatever block is passed.
            if (blockNumber >= 8 && blockNumber % 4 != 3)
            {
                string result = "";
                ok = true;
                if (!duali.Read(blockNumber, "", out result, out errMsg, withWarmup, ' '))
                {
                    ok = false;
                }
                return result;
            }
            else
            {
                ok = false;
                errMsg = Messages.Wrong_Barcode_Block_Number;
                return "";
            }

        }

        public string ReadBarcodeUsingSequenceNumber(int sequenceNumber, out bool ok, out string errMsg, bool withWarmup = true)
        {
            //sequenceNumber must start from 0 and mapped to {8,9,10} then {12,13,14} then
            int start = 8;
            // Maps three sequence numbers to each group of four blocks: 0, 1 and 2 give 8, 9 and
            // 10; 3 gives 12; 7 gives 8 + 4*2 + 1 = 17. For non-negative input the result is never
            // 3 modulo 4, and -1 yields block 7, which the block check rejects.
            int blockNumber = start + ((4 * (sequenceNumber / 3)) + (sequenceNumber % 3));
            return ReadBarcodeUsingBlockNumber(blockNumber, out ok, out errMsg, withWarmup);

        }

        /// <summary>
        ///     a generalized read method to read any 16 bytes data
        /// </summary>
        /// <param name="blockNumber"></param>
        /// <param name="ok"></param>
        /// <param name="errMsg"></param>
        /// <param name="withWarmup"></param>
        /// <returns></returns>
        public string ReadBlockAsString(int blockNumber, out bool ok, out string errMsg, bool withWarmup = true)
        {
            // Unlike the barcode readers, this applies no block check, so any block number reaches
            // the wrapper.
            string block = "";
            ok = duali.Read(blockNumber, "", out block, out errMsg, withWarmup, ' ');
            return block;
        }

        /// <summary>
        ///     Read the CustomerCode
        /// </summary>
        /// <param name="ok">if an error occured in procedure its true otherwise false</param>
        /// <param name="errMsg">In the case of ok==false, shows error message</param>
        /// <returns></returns>
        public string ReadCustomerCode(out bool ok, out string errMsg, bool withWarmup = true)
        {
            string result = "";
            ok = true;
            if (!duali.Read(CustomerCodeBlockNumber, "", out result, out errMsg, withWarmup, ' '))
            {
                ok = false;
            }
            return result;
        }


        /// <summary>
        ///     read employee code
        /// </summary>
        /// <param name="errMsg"></param>
        /// <returns>
        ///     empty string "" means error occured while reading
        /// </returns>
        public string ReadEmployeeCodeAsUnicode(int blockNumber, out bool ok, out string errMsg, bool withWarmpup = true)
        {
            errMsg = "";
            ok = true;
            string employeeCode;
            string unicodeEmployeeCode;
            // Returns null on a failed read, not an empty string, and errMsg then holds the
            // wrapper's message.
            if (duali.Read(blockNumber, "", out employeeCode, out errMsg, withWarmpup, ' '))
            {
                // Encoding.ASCII turns each non-ASCII character into '?', and the conversion to
                // UTF-16 and back keeps the same characters. The result is therefore the
                // ASCII-restricted form of the block text.
                byte[] asciiBytes = Encoding.ASCII.GetBytes(employeeCode);
                byte[] unicodeBytes = Encoding.Convert(Encoding.ASCII, Encoding.Unicode, asciiBytes);
                unicodeEmployeeCode = Encoding.Unicode.GetString(unicodeBytes);

            }
            else
            {
                ok = false;
                unicodeEmployeeCode = null;
            }

            return unicodeEmployeeCode;
        }


        /// <summary>
        ///     read the lastaddrecordtime (encoded in 14 digits YYYYMMddhhmmss
        /// </summary>
        /// <param name="ok">if an error occured in procedure its true otherwise false</param>
        /// <param name="errMsg">In the case of ok==false, shows error message</param>
        /// <returns>LastAddRecordTime (converted) DateTime</returns>
        public DateTime ReadLastAddRecordTime(out bool ok, out string errMsg, bool withWarmup = true)
        {
            DateTime result;
            //LastAddRecordTime encoded in 14 digits YYYYMMddhhmmss
            string LastAddRecordTimeString = "";
            ok = true;
            if (duali.Read(LastAddRecordTimeBlockNumber, "", out LastAddRecordTimeString, out errMsg, withWarmup, ' '))
            {
                // Only the first 14 characters are parsed, so trailing padding in the block is
                // ignored. A shorter or non-matching string gives DateTime.MinValue with ok false
                // and a fixed message; the format matches what WriteLastAddRecordTime produces.
                if (LastAddRecordTimeString == null || LastAddRecordTimeString.Length < 14 ||
                    !DateTime.TryParseExact(LastAddRecordTimeString.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                {
                    ok = false;
                    errMsg = "Invalid last add record time on card";
                    result = DateTime.MinValue;
                }
            }
            else
            {
                // On a read failure, errMsg stays as the wrapper set it.
                ok = false;
                result = DateTime.MinValue;
            }
            return result;

        }
        #endregion


        /// <summary>
        ///     read eltarel card dataModel from card
        /// </summary>
        /// <param name="ok">if an error occured in procedure its true otherwise false</param>
        /// <param name="errMsg">In the case of ok==false, shows error message</param>
        /// <returns></returns>
        public EltarelCardDataModel ReadEltarelModelFromCard(out bool ok, out string errMsg)
        {
            EltarelCardDataModel card = new EltarelCardDataModel();
            ok = true;
            errMsg = "";

            // CardDetected is itself a warm-up, so a present card costs two warm-ups here.
            if (CardDetected())
            {

                ok = duali.WarmUpProcess(out errMsg);
                if (ok)
                {
                    int uniqueNumber = ReadEltarelUniqueNumber(out ok, out errMsg, withWarmup: false);
                    // The unique number read from block 9 is stored in the model's
                    // EltarelBlockNumber property.
                    card.EltarelBlockNumber = uniqueNumber;
                    if (!ok)
                    {

                        // Any failed step returns null, with ok and errMsg from that step.
                        card = null;

                    }
                }
                else
                {
                    card = null;
                }
            }
            else
            {
                // With no card, the result is ok false, Messages.No_Card_Detected and a null
                // model.
                ok = false;
                errMsg = Messages.No_Card_Detected;
                card = null;
            }
            return card;
        }

        /// <summary>
        ///     read cardDataModel from card
        /// </summary>
        /// <param name="ok">if an error occured in procedure its true otherwise false</param>
        /// <param name="errMsg">In the case of ok==false, shows error message</param>
        /// <returns></returns>
        public CardDataModel ReadModelFromCard(out bool ok, out string errMsg)
        {
            // Any failed step returns null with ok false and that step's errMsg. A readable card
            // whose type is neither PAPERLESS nor POLLING returns a non-null model typed UNKNOWN
            // with ok true, which is how a blank card is told apart from an error.
            CardDataModel card = new CardDataModel();
            ok = true;
            errMsg = "";

            if (CardDetected())
            {

                ok = duali.WarmUpProcess(out errMsg);
                if (ok)
                {
                    DualiApplication applicationType = ReadApplicationType(out ok, out errMsg, withWarmup: false);
                    if (!ok)
                    {

                        card = null;
                    }
                    else
                    {
                        if (applicationType == DualiApplication.PAPERLESS || applicationType == DualiApplication.POLLING)
                        {
                            #region StoreName
                            card.ApplicationType = applicationType;
                            // Reads run in the order store name, customer code, last add time,
                            // record count, then the type-specific data. Each step runs only if
                            // the one before succeeded.
                            string storeName = ReadStoreName(out ok, out errMsg, withWarmup: false);
                            if (ok)
                            {
                                card.StoreName = storeName;
                                #region CustomerCode
                                string customerCode = ReadCustomerCode(out ok, out errMsg, withWarmup: false);
                                if (ok)
                                {
                                    card.CustomerCode = customerCode;
                                    #region LastAddRecordTime
                                    DateTime lastAddRecordTime = ReadLastAddRecordTime(out ok, out errMsg, withWarmup: false);
                                    if (ok)
                                    {
                                        card.LastAddRecordTime = lastAddRecordTime;
                                        #region NumberOfRecords
                                        int numberOfRecords = ReadNumberOfRecords(out ok, out errMsg, withWarmup: false);
                                        if (ok)
                                        {
                                            card.NumberOfRecords = numberOfRecords;
                                            if (card.ApplicationType == DualiApplication.PAPERLESS)
                                            {
                                                #region Barcodes
                                                string barcode = "";
                                                // The count comes straight from the card, so
                                                // barcodes are read for sequence numbers 0 to count
                                                // minus 1; a count of 0 reads none.
                                                for (int sequenceNumber = 0; sequenceNumber < numberOfRecords; sequenceNumber++)
                                                {

                                                    barcode = ReadBarcodeUsingSequenceNumber(sequenceNumber, out ok, out errMsg, withWarmup: false);
                                                    if (ok)
                                                    {
                                                        card.Barcodes.Add(barcode);
                                                    }
                                                    else
                                                    {

                                                        card = null;
                                                        return card;
                                                    }
                                                }
                                                #endregion
                                            }
                                            if (card.ApplicationType == DualiApplication.POLLING)
                                            {
                                                string employeeCode = "";
                                                // POLLING cards hold an employee code in block 8
                                                // instead of barcodes.
                                                employeeCode = ReadEmployeeCodeAsUnicode(EmployeeCodeBlockNumber, out ok, out errMsg, withWarmpup: false);
                                                if (!ok)
                                                {
                                                    card = null;
                                                    return card;
                                                }


                                                card.EmployeeId = employeeCode;

                                            }
                                        }
                                        else
                                        {
                                            card = null;
                                        }
                                        #endregion
                                    }
                                    else
                                    {
                                        card = null;
                                    }
                                    #endregion
                                }
                                else
                                {
                                    card = null;
                                }
                                #endregion
                            }
                            else
                            {
                                card = null;
                            }
                            #endregion
                        }
                        else
                        {
                            //card != null and  it's empty card
                            //empty card is an emptycard with application type UNKNOWN
                            card.ApplicationType = DualiApplication.UNKNOWN;
                        }
                    }
                }
                else
                {

                    card = null;
                }
            }
            else
            {
                ok = false;
                errMsg = Messages.No_Card_Detected;
                card = null;
            }
            return card;
        }

        /// <summary>
        ///     read Number of barcode
        /// </summary>
        /// <param name="ok">if an error occured in procedure its true otherwise false</param>
        /// <param name="errMsg">In the case of ok==false, shows error message</param>
        /// <returns></returns>
        public int ReadNumberOfRecords(out bool ok, out string errMsg, bool withWarmup = true)
        {
            int result = 0;
            ok = true;
            // On failure, result keeps whatever the wrapper left and ok is false.
            if (!duali.Read(NumberOfRecordsBlockNumber, "", out result, out errMsg, withWarmup))
            {
                ok = false;
            }
            return result;
        }

        /// <summary>
        ///     Read the StoreName
        /// </summary>
        /// <param name="ok">if an error occured in procedure its true otherwise false</param>
        /// <param name="errMsg">In the case of ok==false, shows error message</param>
        /// <returns></returns>
        public string ReadStoreName(out bool ok, out string errMsg, bool withWarmup = true)
        {
            string result = "";
            ok = true;
            if (!duali.Read(StoreNameBlockNumber, "", out result, out errMsg, withWarmup, ' '))
            {
                ok = false;
            }
            return result;
        }
        #endregion

        #region Write
        //write cardtype
        public bool WriteApplicationType(DualiApplication applicationType, out string errMsg, bool withWarmup = true)
        {
            // Stores the enum's integer value, which ReadApplicationType maps back.
            return duali.Write(ApplicationTypeBlockNumber, "", (int)applicationType, out errMsg, withWarmup);

        }


        public bool WriteUniqueNumber(int uniqueNumber, out string errMsg, bool withWarmup = true)
        {
            return duali.Write(EltarelBlockNumber, "", uniqueNumber, out errMsg, withWarmup);

        }


        /// <summary>
        ///     write a barcode at barcode block number
        /// </summary>
        /// <param name="blockNumber">a barcode block number from 8 to 34 </param>
        /// <param name="data">barcode in string</param>
        /// <param name="errMsg">outputs error associated with the failure of the function</param>
        /// <returns></returns>
        public bool WriteBarcodeUsingBlockNumber(int blockNumber, string data, out string errMsg, bool withWarmup = true)
        {
            // Same block check as ReadBarcodeUsingBlockNumber, so reads and writes accept the same
            // blocks.
            if (blockNumber >= 8 && blockNumber % 4 != 3)
            {
                return duali.Write(blockNumber, "", data, out errMsg, withWarmup, ' ');
            }
            else
            {
                errMsg = Messages.Wrong_Barcode_Block_Number;
                return false;
            }
        }

        public bool WriteBarcodeUsingSequenceNumber(int sequenceNumber, string data, out string errMsg, bool withWarmup = true)
        {
            int start = 8;
            // Same mapping as ReadBarcodeUsingSequenceNumber, so a given sequence number writes
            // and reads the same block.
            int blockNumber = start + ((4 * (sequenceNumber / 3)) + (sequenceNumber % 3));
            return WriteBarcodeUsingBlockNumber(blockNumber, data, out errMsg, withWarmup);

        }

        /// <summary>
        ///     write customercode at customercode block number
        /// </summary>
        /// <param name="customerCode">customer code (suggested do not use)</param>
        /// <param name="errMsg">outputs error associated with the failure of the function</param>
        /// <returns></returns>
        public bool WriteCustomerCode(string customerCode, out string errMsg, bool withWarmup = true)
        {
            return duali.Write(CustomerCodeBlockNumber, "", customerCode, out errMsg, withWarmup, ' ');
        }



        /// <summary>
        ///     write employee code
        /// </summary>
        /// <param name="code">employee code</param>
        /// <param name="errMsg">outputs error associated with the failure of the function</param>
        /// <param name="withWarmpup">indicates whether to perform warmup process or not</param>
        /// <returns></returns>
        public bool WriteEmployeeIdAsAscii(int blockNumber, string code, out string errMsg, bool withWarmpup = true)
        {
            errMsg = "";
            return duali.Write(blockNumber, "", code, out errMsg, withWarmpup, ' ');

        }


        /// <summary>
        ///     write lastaddrecordtime as 14 digits YYYYMMddhhmmss
        /// </summary>
        /// <param name="dateTime">dateTime object for lastaddrecordtime</param>
        /// <param name="errMsg">outputs error associated with the failure of the function</param>
        /// <returns></returns>
        public bool WriteLastAddRecordTime(DateTime dateTime, out string errMsg, bool withWarmup = true)
        {
            // Each field is zero-padded to a fixed width, giving 14 digits. For example, 9:05:07
            // becomes "090507" for the time part and year 5 becomes "0005"; ReadLastAddRecordTime
            // parses this with yyyyMMddHHmmss.
            int number = dateTime.Year;
            string result = number.ToString().PadLeft(4, '0');
            number = dateTime.Month;
            result += number.ToString().PadLeft(2, '0');
            number = dateTime.Day;
            result += number.ToString().PadLeft(2, '0');
            number = dateTime.Hour;
            result += number.ToString().PadLeft(2, '0');
            number = dateTime.Minute;
            result += number.ToString().PadLeft(2, '0');
            number = dateTime.Second;
            result += number.ToString().PadLeft(2, '0');

            return duali.Write(LastAddRecordTimeBlockNumber, "", result, out errMsg, withWarmup, ' ');
        }




        /// <summary>
        ///     write cardDataModel to card
        /// </summary>
        /// <param name="model">containing data to write to card</param>
        /// <param name="errMsg">outputs error associated with the failure of the function</param>
        /// <returns></returns>
        public bool WriteModelToCard(CardDataModel model, out string errMsg)
        {
            
            // Checked before the card is touched, so a mismatched model writes nothing; 3 barcodes
            // with NumberOfRecords 2 fails here.
            if (model.NumberOfRecords != model.Barcodes.Count)
            {
                errMsg = Messages.Barcodes_length + " " + model.Barcodes.Count + "\r\n" + Messages.Number_Of_Records + " " + model.NumberOfRecords;
                return false;
            }
            if (!CardDetected())
            {
                errMsg = Messages.No_Card_Detected;
                return false;
            }
            if (!duali.WarmUpProcess(out errMsg))
            {
                return false;
            }
            // Writes run in this order under one warm-up. A failure returns at once and leaves
            // earlier blocks already written.
            if (!WriteStoreName(model.StoreName, out errMsg, false))
            {
                return false;
            }
            if (!WriteApplicationType(model.ApplicationType, out errMsg, false))
            {
                return false;
            }
            if (!WriteCustomerCode(model.CustomerCode, out errMsg, false))
            {
                return false;
            }
            if (!WriteLastAddRecordTime(model.LastAddRecordTime, out errMsg, false))
            {
                return false;
            }

            // Barcodes are written before the count, so the count changes only after every barcode
            // block is written. Types other than PAPERLESS and POLLING stop after the four common
            // blocks.
            if (model.ApplicationType == DualiApplication.PAPERLESS)
            {
                for (int sequenceNumber = 0; sequenceNumber < model.NumberOfRecords; sequenceNumber++)
                {
                    if (!WriteBarcodeUsingSequenceNumber(sequenceNumber, model.Barcodes[sequenceNumber], out errMsg, false))
                    {
                        return false;
                    }
                }
                if (!WriteNumberOfRecords(model.NumberOfRecords, out errMsg, false))
                {
                    return false;
                }

            }
            // POLLING writes the count as well, then the employee id into block 8.
            if (model.ApplicationType == DualiApplication.POLLING)
            {
                if (!WriteNumberOfRecords(model.NumberOfRecords, out errMsg, false))
                {
                    return false;
                }
                if (!WriteEmployeeIdAsAscii(EmployeeCodeBlockNumber, model.EmployeeId, out errMsg, false))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        ///     Write the number of barcode currently in the card
        ///     FunctionName: WriteNumberOfRecords
        ///     FunctionDescription: Write the number of barcode currently in the card
        /// </summary>
        /// <param name="numOfRecords"></param>
        /// <param name="errMsg"></param>
        public bool WriteNumberOfRecords(int numOfRecords, out string errMsg, bool withWarmup = true)
        {
            return duali.Write(NumberOfRecordsBlockNumber, "", numOfRecords, out errMsg, withWarmup);
        }
        /// <summary>
        ///     write StoreName at StoreName block number
        /// </summary>
        /// <param name="storeName">store name (suggested use english characters)</param>
        /// <param name="errMsg">outputs error associated with the failure of the function</param>
        /// <returns></returns>
        public bool WriteStoreName(string storeName, out string errMsg, bool withWarmup = true)
        {
            return duali.Write(StoreNameBlockNumber, "", storeName, out errMsg, withWarmup, ' ');
        }
        #endregion
        #endregion
        #region private
        private byte[] GetByteArrayFromString(string str)
        {
            // Two hex digits form each byte: "0A1B" gives {0x0A, 0x1B}. With an odd length the
            // last Substring(counter, 2) throws ArgumentOutOfRangeException, and a non-hex pair
            // makes Convert.ToByte throw FormatException.
            int numberOfBytes = (int)Math.Ceiling((str.Length * 1.0) / 2.0);
            byte[] bytes = new byte[numberOfBytes];
            string toBeConverted = "";
            for (int counter = 0; counter < str.Length; counter += 2)
            {
                toBeConverted = str.Substring(counter, 2);
                bytes[counter / 2] = Convert.ToByte(toBeConverted, 16);
            }
            return bytes;
        }
        #endregion

        #region PosMethods
        #region Public
        /// <summary>
        /// returns true if a card is detected
        /// </summary>
        /// <returns></returns>
        public bool CardDetected()
        {
            string errMsg;
            // A card counts as detected whenever warm-up succeeds, so any warm-up failure reads as
            // no card. The error text is discarded.
            return duali.WarmUpProcess(out errMsg);
        }
        /// <summary>
        /// clear the card content but keep the application type 
        /// and store name. If card is polling a customer code may be entered
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="applicationType"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool ClearCard(string storeName, DualiApplication applicationType, out string errMsg, string customerCode = "")
        {
            // Other model fields keep the CardDataModel defaults. WriteModelToCard still requires
            // NumberOfRecords to equal the Barcodes count.
            CardDataModel model = new CardDataModel();
            model.StoreName = storeName;
            model.ApplicationType = applicationType;
            model.CustomerCode = customerCode;
            return WriteModelToCard(model, out errMsg);

        }

        /// <summary>
        /// determines whether the difference between reference time and last add record time is more than given threshold
        /// </summary>
        /// <param name="referenceTime"></param>
        /// <param name="threshold"></param>
        /// <param name="errMsg"></param>
        /// <returns></returns>
        public bool? HasThresholdExpired(DateTime referenceTime, TimeSpan threshold, out string errMsg)
        {
            bool ok;
            DateTime dt = ReadLastAddRecordTime(out ok, out errMsg, withWarmup: true);
            if (!ok)
            {
                // null means the time could not be read, as distinct from false, which means not
                // yet expired.
                return null;
            }
            else
            {
                return HasThresholdExpiredWithoutReadingCard(referenceTime, dt, threshold);
            }
        }

        public bool HasThresholdExpiredWithoutReadingCard(DateTime referenceTime, DateTime lastAddRecordTime, TimeSpan threshold)
        {
            // The comparison is strictly greater. With last add at 10:00, reference 10:30 and a
            // 30-minute threshold, the difference equals the threshold and gives false, while
            // reference 10:31 gives true. A last add time later than referenceTime gives a
            // negative difference and false for any non-negative threshold.
            return (referenceTime - lastAddRecordTime > threshold) ? true : false;
        }
        #endregion
        #endregion
    }

}
