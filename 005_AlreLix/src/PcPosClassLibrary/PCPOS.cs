/*
 * Drives a payment terminal over a serial port or a LAN socket. Each public request method fills a
 * SendData object, turns it into bytes through MessagePcPos and hands them to a NetworkManager
 * fetched again on every send. Replies come back through NetworkManager's DataRecieved event into
 * NetworkManager_DataReceived, which stores them in the static networkManagerData, signals the
 * static receive_event for a blocked caller and re-raises this class's DataRecieved event. The
 * Sync methods call their non-blocking counterpart and, when it returns true, block in
 * WaitForResponse before reading the stored reply. Input that fails validation is never sent;
 * instead a synthetic error reply with code 131 is pushed through the same handler.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Threading;
using Message;
using System.IO;
using System.IO.Ports;
using System.Collections;
using Paliz.Sdk.Tiam;




namespace PcPosClassLibrary
{
    /// <summary>
    /// Public facade over the terminal connection. NM1, networkManagerData, receive_event, readLock
    /// and isGetStatusTran are static, so every PCPOS instance shares the same connection, pending
    /// reply and wait handle.
    /// </summary>
    public class PCPOS:IDisposable
    {
        /// <summary>
        /// Raised for every reply the handler receives, including the synthetic validation errors.
        /// Its current subscriber list is also passed to NetworkManager.getInstance on each send.
        /// </summary>
        public event DataRecievedEventHandler DataRecieved;
        public event DataRecievedEventHandler networkManagerEventHandler;
        private bool readHeader = false;
        /// <summary>
        /// Set only by the (port, ip) constructor. It chooses the LAN or serial overload of
        /// getInstance, decides whether ReceiveAsync starts a LAN receive, and decides whether
        /// cancelTrans extends the LAN timer.
        /// </summary>
        public bool isLan;
        private long price = 0;
        /// <summary>
        /// Manual-reset and static. The handler sets it only while isSync is true, and
        /// WaitForResponse resets it after each wait so the next wait blocks again.
        /// </summary>
        private static readonly ManualResetEvent receive_event = new ManualResetEvent(false);
        /// <summary>
        /// Replaced on every send and on SetLanReceiveTimeout by whatever
        /// NetworkManager.getInstance returns for the current address or port.
        /// </summary>
        private static NetworkManager NM1;
        private bool hasErrorr = false;
        private string stan = "";
        private string posIP = "10.22.22.194";
        private int posPort = 7000;
        /// <summary>
        /// Milliseconds (5 seconds), used as the default wait for GetAck and IsPosAccessible
        /// instead of the much longer ReceiveTimeOut.
        /// </summary>
        private const int AckDefaultTimeout = 5000;
public WriteLog logger;

        /// <summary>
        /// Because NetworkManager.logger is static, setting a logger here also changes the logger
        /// used for every other instance's network traffic.
        /// </summary>
        public void setLogger(WriteLog logFunc ){
            logger = new WriteLog(logFunc);
            NetworkManager.logger = logger;
        }
        /// <summary>
        /// Holds the last reply. SendData and the cancel/finish Sync methods set it to null before
        /// sending, so a null value after a wait means nothing arrived and WaitForResponse throws.
        /// </summary>
        private static DataRecievedArgs networkManagerData;
        /// <summary>
        /// When true, the handler stays subscribed for one reply and then clears the flag, instead
        /// of unsubscribing itself as it does for every other reply.
        /// </summary>
        static bool isGetStatusTran = false;
        private RecievedData RD1 = new RecievedData();
        private MessagePcPos message1 = new MessagePcPos();
        /// <summary>
        /// True only from the start of WaitForResponse until the next ReceiveAsync, so the event is
        /// signalled only when some caller may be blocked on it.
        /// </summary>
        private bool isSync = false;
        private object lockThis = new object();
        /// <summary>
        /// Milliseconds; the default of 300000 is five minutes for a blocking financial request.
        /// </summary>
        private int _receiveTimeOut = 300000;
        public int ReceiveTimeOut
        {
            get => this._receiveTimeOut;
            // Any value of zero or below is stored as -1, which WaitHandle.WaitOne treats as an
            // infinite wait. For example, setting 0 or -500 leaves the Sync methods waiting with
            // no limit.
            set
            {
                if (value > 0)
                {
                    this._receiveTimeOut = value;
                }
                else
                {
                    this._receiveTimeOut = -1;
                }
            }
        }
        /// <summary>
        /// Virtual so a subclass can intercept replies; it raises DataRecieved only when at least
        /// one handler is attached.
        /// </summary>
        public virtual void OnDataRecieved(DataRecievedArgs e)
        {
            if (DataRecieved != null)
                DataRecieved(this, e);
        }

        /// <summary>
        /// Static lock shared by all instances; it serialises starting a LAN receive and the null
        /// check WaitForResponse makes after waking.
        /// </summary>
        public static object readLock = new object();
        public string ComPort = "";
        private ASCIIEncoding encoding = new ASCIIEncoding();
        private byte[] header = new byte[16];
        private byte[] remain = new byte[7];
        private bool printerEnable = false;
        private string merchantName = "";
        private string telephone = "";
        private string printerName = "";
        /// <summary>
        /// Reads print_config.txt from the application base directory, line by line in a fixed
        /// order: merchant name, telephone, enable flag, printer name. Only an enable line of
        /// exactly "1" turns printing on. A missing file leaves the cleared defaults. A short file
        /// makes ReadLine return null for the rest, which leaves printing disabled. Any exception
        /// is written both to the logger and to print_error.log.
        /// </summary>
        private void InitPrinterConfig(){
            
            log("init printer config");
            printerEnable = false;
            merchantName = "";
            telephone = "";
            printerName = "";
            try{
                String startupPath1 = AppDomain.CurrentDomain.BaseDirectory;
                if (File.Exists(startupPath1 + "\\print_config.txt"))
                {
                    StreamReader sr1 = new StreamReader(startupPath1 + "\\print_config.txt");
                    merchantName = sr1.ReadLine();
                    telephone = sr1.ReadLine();
                    string printerEnableStr = sr1.ReadLine();
                    printerName = sr1.ReadLine();
                    if (printerEnableStr == "1")
                    {
                        printerEnable = true;
                    }
                    log("printer enable = " + printerEnableStr);
                    sr1.Close();
                }
            }catch(Exception e){
                log(e.Message);
                printerErrorLog(e.Message);
            }
        }
        /// <summary>
        /// Serial constructor. It only records the port name; no connection is opened until the
        /// first request calls SendDataWithoutWait.
        /// </summary>
        public PCPOS(String portName)
        {
            ComPort = portName;
            InitPrinterConfig();
        }
        public PCPOS(String portName, bool issync)
        {
            ComPort = portName;
            InitPrinterConfig();
        }
        /// <summary>
        /// LAN constructor. It replaces the built-in default address and port, and isLan makes
        /// every later send use the socket overload of NetworkManager.getInstance.
        /// </summary>
        public PCPOS(int port, string posIp)
        {
            isLan = true;
            posIP = posIp;
            posPort = port;
            InitPrinterConfig();
        }
        ~PCPOS()
        {
        }
        /// <summary>
        /// Because NM1 is static, this disposes the connection every instance uses. Clearing
        /// networkManagerData drops any reply that has not been read yet.
        /// </summary>
        public void Dispose()
        {
            
            if(NM1 != null){NM1.dispose();networkManagerData = null;}
        }

        /// <summary>
        /// Closes the shared connection without disposing it and discards any stored reply. The
        /// next send gets a connection from NetworkManager.getInstance again.
        /// </summary>
        public void Close()
        {
            if (NM1 != null)
            {
                NM1.Close();networkManagerData = null;
            }
        }


        private void WaitForResponse()
        {
            WaitForResponse(ReceiveTimeOut);
        }

        /// <summary>
        /// The WaitOne result is ignored; success is judged only by whether the handler stored a
        /// reply. If the timeout expires with networkManagerData still null, the shared connection
        /// is closed and POSNotFoundException is thrown. For example, GetAck with 5000 and no reply
        /// throws after about five seconds. Resetting the event before the check keeps a late Set
        /// from releasing the next wait early.
        /// </summary>
        private void WaitForResponse(int timeout)
        {
            isSync = true;
            
            receive_event.WaitOne(timeout);
            receive_event.Reset();
            lock(readLock){
            if (networkManagerData == null)
            {
                NM1.Close();
                throw new POSNotFoundException();
            }
            }
        }
        /// <summary>
        /// Subscribes the reply handler before any reply is expected. For LAN it also asks
        /// NetworkManager to start receiving under readLock; in serial mode only the subscription
        /// happens here.
        /// </summary>
        private void ReceiveAsync(bool isFinancial)
        {
            addDelegate();
            
            isSync = false;
            if (isLan)
            {
                lock (readLock)
                {
                    NM1.LanReceiveAsync(isFinancial);
                }
            }
        }

        private void log(String str)
        {
            if (logger != null)logger(str);
        }
        // fire off the packet, but don't do anything with it (it should be handled asynchronously)
        private  void SendDataWithoutWait(Byte[] packet)
        {
            if (isLan)
            {
                NM1 = NetworkManager.getInstance(posIP, posPort, DataRecieved);
            }
            else
            {
                NM1 = NetworkManager.getInstance(ComPort, DataRecieved);
            }
            if (NM1.HasError())
            {
                throw new POSNotFoundException();
            }
            NM1.sendData(packet, packet.Length);
        }
        /// <summary>
        /// Clearing the previous reply first is what lets WaitForResponse tell a new reply from a
        /// stale one. isFinancial is passed through to LanReceiveAsync: true for sales, reports and
        /// printing, false for inquiries, status and accessibility checks.
        /// </summary>
        private  void SendData(bool isFinancial,Byte[] packet)
        {
            networkManagerData = null;
            SendDataWithoutWait(packet);
            ReceiveAsync(isFinancial);
        }

        /// <summary>
        /// Returns only the first element of the inquiry array, or null when the reply carries no
        /// array. A validation failure is not possible here, since InquiryLastTran always returns
        /// true.
        /// </summary>
        public RecievedData SyncInquiry1()
        {            
            if (Inquiry1())
            {
                 WaitForResponse();
            }
            RecievedData[] rdl1 = networkManagerData.recievedDataInquiry;
            return rdl1 != null ? rdl1[0] : null;
        }

        public RecievedData SyncInquiryLastTran()
        {
            if (InquiryLastTran())
            {
                WaitForResponse();
            }
            RecievedData[] rdl1 = networkManagerData.recievedDataInquiry;
            return rdl1 != null ? rdl1[0] : null;
        }

        public RecievedData SyncInquiry2(int seqNumber)
        {
            return SyncInquiryBySeqNumber(seqNumber.ToString());
        }

        /// <summary>
        /// If the sequence number fails the length check, nothing is sent and no wait occurs. The
        /// array already holds the synthetic error placed by ErrMsgResponseInq, so element 0 is
        /// that error.
        /// </summary>
        public RecievedData SyncInquiryBySeqNumber(String seqNumber)
        {
            if (InquiryBySequenceNumber(seqNumber))
            {
                WaitForResponse();
            }
            RecievedData[] rdl1 = networkManagerData.recievedDataInquiry;
            return rdl1 != null ? rdl1[0]:null;
        }

        public RecievedData[] SyncInquiry3(string inquiryDate)
        {
            return SyncInquiryByDate(inquiryDate);
        }
        /// <summary>
        /// Returns the whole array, because a date inquiry can report several transactions. The
        /// date string is passed on unvalidated.
        /// </summary>
        public RecievedData[] SyncInquiryByDate(string date)
        {
            if (InquiryByDate(date))
            {
                WaitForResponse();
            }

            return networkManagerData.recievedDataInquiry;
        }


        public RecievedData SyncInquiry4(int seqNumber)
        {
            return SyncInquiryByInvoiceNumber("" + seqNumber);
        }
        public RecievedData SyncInquiryByInvoiceNumber(string invNumber)
        {
            if(InquiryByInvoiceNumber(invNumber))
            {
                WaitForResponse();
            }
            RecievedData[] rdl1 = networkManagerData.recievedDataInquiry;
            return rdl1 != null ? rdl1[0]:null;
        }
        
        /// <summary>
        /// Like the date inquiry, this returns every transaction in the reply rather than only the
        /// first.
        /// </summary>
        public RecievedData[] SyncInquiryByFactorNumber(string factorNumber)
        {
            if (InquiryByFactorNumber(factorNumber))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedDataInquiry;
        }

        /// <summary>
        /// The same pattern repeats in the Sync methods below. When the request method returns
        /// false, no wait happens and recievedData is the synthetic error already stored by
        /// ErrMsgResponse.
        /// </summary>
        public RecievedData SyncReport()
        {
            if (Report())
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSale(long price1)
        {
            return SyncSale(price1, MessageTypes.Banking_Sale);
        }

        /// <summary>
        /// The caller chooses the message type. Other types such as MultiPaymentSale or Avand
        /// follow the same validation in SaleByAccAndInvNumberAndCompanyID.
        /// </summary>
        public RecievedData SyncSale(long price1, MessageTypes messageType)
        {
            if (Sale(price1, messageType))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSale_Banking_Kipaad(long price1)
        {
            if (Sale_Banking_Kipaad(price1))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSale(long price1, int stan1)
        {
            return SyncSaleByInvoiceNumber(price1, "" + stan1);
        }

        public RecievedData SyncSaleByInvoiceNumber(long amount, string invNumber)
        {
            if (SaleByInvoiceNumber(amount, invNumber))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSaleByMellatID(long amount, string mellatID)
        {
            if (SaleByMellatID(amount, mellatID))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncInsurranceSale(long price1, long insuranceId1)
        {
            if (InsurranceSale(price1, insuranceId1))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        /// <summary>
        /// cancelTrans sends without calling ReceiveAsync, so the handler is subscribed here
        /// instead. It is removed first so it is not attached twice if an earlier request left it
        /// subscribed. The wait is unconditional because cancelTrans returns nothing.
        /// </summary>
        public RecievedData SynccancelTrans()
        {
            networkManagerData = null;
            cancelTrans();
            NM1.DataRecieved -= new DataRecievedEventHandler(NetworkManager_DataReceived);
            addDelegate();
            WaitForResponse();
            return networkManagerData.recievedData;
        }

        /// <summary>
        /// Same remove-then-add sequence as SynccancelTrans, since Finish also sends without
        /// subscribing the handler. Unlike cancelTrans, Finish lets send exceptions reach the
        /// caller.
        /// </summary>
        public RecievedData SyncFinish()
        {
            networkManagerData = null;
            Finish();
            NM1.DataRecieved -= new DataRecievedEventHandler(NetworkManager_DataReceived);
            addDelegate();
            WaitForResponse();
            return networkManagerData.recievedData;
        }

        public RecievedData SynceVoucher(int voucherOperator1, int price1)
        {
            if (eVoucher(voucherOperator1, price1))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncBalanceEnquiry()
        {
            if (BalanceEnquiry())
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncBillPayment(string billId1, string billPaymentId1)
        {
            if (BillPayment(billId1, billPaymentId1))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        /// <summary>
        /// A non-empty account string makes the sale a MultiPaymentSale. recievedData then holds
        /// the terminal's answer, or the account-format error if IsValidAccString rejected the
        /// string.
        /// </summary>
        public RecievedData SyncSale(long amount, string account)
        {
            if (Sale(amount, account))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }



        public RecievedData SyncSale(long amount, string account, int invNumber)
        {
            return SyncSaleByAccAndInvNumber(amount, account, "" + invNumber);
        }

        public RecievedData SyncSaleByAccAndInvNumber(long amount, string account, string invNumber)
        {
            if (SaleByAccAndInvNumber(amount, account, invNumber))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSaleByCompanyID(long amount, string companyID)
        {
            if (SaleByCompanyID(amount, companyID))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSaleByAccAndMellatID(long amount, string account, string mellatID)
        {
            if (SaleByAccAndMellatID(amount, account, mellatID))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSaleByAccAndMellatIDAndCompanyID(long amount, string accounts, string mellatID, string companyID)
        {
            if (SaleByAccAndMellatIDAndCompanyID(amount, accounts, mellatID, companyID))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }






        /// <summary>
        /// The account string decides nothing here; the MultiPaymentSale type is passed explicitly,
        /// even when accounts is empty.
        /// </summary>
        public RecievedData SyncSaleByAccAndInvNumberAndCompanyID(long amount, string accounts, string invoiceNumber, string companyID)
        {
            if (SaleByAccAndInvNumberAndCompanyID(amount, accounts, invoiceNumber, companyID, MessageTypes.MultiPaymentSale))
            {
                WaitForResponse();
            }

            return networkManagerData.recievedData;
        }



        /// <summary>
        /// Passing an empty account string makes SaleByAccAndMellatIDAndCompanyID pick
        /// Banking_Sale.
        /// </summary>
        public RecievedData SyncSaleByMellatIDAndCompanyID(long amount, string mellatID, string companyID)
        {
            if (SaleByAccAndMellatIDAndCompanyID(amount, "", mellatID, companyID))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        /// <summary>
        /// Explicitly Banking_Sale with no accounts, so only the price check can fail.
        /// </summary>
        public RecievedData SyncSaleByInvNumberAndCompanyID(long amount, string invoiceNumber, string companyID)
        {
            if (SaleByAccAndInvNumberAndCompanyID(amount, "", invoiceNumber, companyID, MessageTypes.Banking_Sale))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSaleByAccAndCompanyID(long amount, string accounts, string companyID)
        {
            if (SaleByAccAndCompanyID(amount, accounts, companyID))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSaleByReferenceID(long amount, string referenceID)
        {
            if (SaleByReferenceID(amount, referenceID))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSaleByAccAndReferenceID(long amount, string account, string referenceID)
        {
            if (SaleByAccAndReferenceID(amount, account, referenceID))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSaleByReferenceIDAndCompanyID(long amount, string referenceID, string companyID)
        {
            if (SaleByAccAndReferenceIDAndCompanyID(amount, "", referenceID, companyID))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncSaleByAccAndReferenceIDAndCompanyID(long amount, string accounts, string referenceID, string companyID)
        {
            if (SaleByAccAndReferenceIDAndCompanyID(amount, accounts, referenceID, companyID))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncPartedSale(long price, string accounts)
        {
            if (PartedSale(price, accounts))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncPartedConfirm(long price, string seqNum)
        {
            if (PartedConfirm(price, seqNum))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        public RecievedData SyncPartedReverse(long price, string seqNum)
        {
            if (PartedReverse(price, seqNum))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }


        public RecievedData SyncSaleAvandImmediate(long price, string id, int action, int count)
        {
            if (SaleAvandImmediate(price, id, action, count))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        /// <summary>
        /// SendAccisibilityCheck always returns true, so this always waits, normally for only the
        /// 5-second default. A missing reply surfaces as POSNotFoundException from WaitForResponse.
        /// </summary>
        public RecievedData GetAck(int timeout = AckDefaultTimeout)
        {
            if(SendAccisibilityCheck())
            {
                WaitForResponse(timeout);
            }
            return networkManagerData.recievedData;
        }

        /// <summary>
        /// Reports false both for a timeout and for a reply flagged HasError. Only
        /// POSNotFoundException is caught, so other exceptions from sending still reach the caller.
        /// </summary>
        public bool IsPosAccessible(int timeout = AckDefaultTimeout)
        {
            try
            {
                var resp = GetAck(timeout);
                return !resp.HasError;
            }
            catch (POSNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Fire-and-forget status request. Setting the static flag before sending keeps the handler
        /// attached after the status reply instead of letting it remove itself.
        /// </summary>
        public void getStatus()
        {

            isGetStatusTran = true;
            SendData SD1 = new SendData();
            SD1.MessageType = MessageTypes.POSStatus;
            Byte[] packet = message1.generatePacketInquiry(SD1);
            SendData(false,packet);
        }

        /// <summary>
        /// Each call adds another subscription to the shared connection. The handler removes one on
        /// each reply it receives, except after a status request.
        /// </summary>
        private void addDelegate()
        {
            NM1.DataRecieved += new DataRecievedEventHandler(NetworkManager_DataReceived);
        }






        /// <summary>
        /// Alias kept alongside InquiryLastTran; both send InqLastTran and never fail validation.
        /// </summary>
        public bool Inquiry1()
        {
            return InquiryLastTran();
        }

        public bool InquiryLastTran()
        {
            SendData SD1 = new SendData();
            SD1.MessageType = MessageTypes.InqLastTran;
            Byte[] packet = message1.generatePacketInquiry(SD1);
            SendData(false,packet);
            return true;

        }

        public bool Inquiry2(int seqNumber)
        {
            return InquiryBySequenceNumber("" + seqNumber);
        }

        public bool Inquiry3(string time)
        {
            return InquiryByDate(time);
        }

        public bool InquiryByDate(string time)
        {
            SendData SD1 = new SendData();
            SD1.MessageType = MessageTypes.InqDate;
            SD1.Time = time;
            Byte[] packet = message1.generatePacketInquiry(SD1);
            SendData(false,packet);
            return true;
        }

        public bool Inquiry4(int stan)
        {
            return InquiryByInvoiceNumber("" + stan);
        }

        /// <summary>
        /// Accepts lengths from 1 to 64 characters. An empty or longer string produces the
        /// synthetic inquiry error and false without touching the connection. A null string would
        /// throw on Length.
        /// </summary>
        public bool InquiryBySequenceNumber(String seqNumber)
        {
            
            if (seqNumber.Length > 0 && seqNumber.Length < 65)
            {
                SendData SD1 = new SendData();
                SD1.MessageType = MessageTypes.InqSeqNum;
                SD1.SeqNumber = seqNumber;
                Byte[] packet = message1.generatePacketInquiry(SD1);
                SendData(false,packet);
                return true;
            }
            else
            {
                ErrMsgResponseInq("خطا : Incorrect Format");
                return false;
            }
        }

        /// <summary>
        /// Same 1–64 length rule as the sequence-number inquiry; the value is sent as the invoice
        /// number with type InqUniqInvNum.
        /// </summary>
        public bool InquiryByInvoiceNumber(string invoiceNumber)
        {
            if (invoiceNumber.Length > 0 && invoiceNumber.Length < 65)
            {
                SendData SD1 = new SendData();
                SD1.MessageType = MessageTypes.InqUniqInvNum;
                SD1.InvoiceNumber = invoiceNumber;
                Byte[] packet = message1.generatePacketInquiry(SD1);
                SendData(false,packet);
                return true;
            }
            else
            {
                ErrMsgResponseInq("خطا : Incorrect Format");
                return false;
            }
        }

        /// <summary>
        /// The factor number travels in the InvoiceNumber field; only the InqFactor message type
        /// distinguishes it from an invoice inquiry.
        /// </summary>
        public bool InquiryByFactorNumber(string factorNumber)
        {
            if (factorNumber.Length > 0 && factorNumber.Length < 65)
            {
                SendData SD1 = new SendData();
                SD1.MessageType = MessageTypes.InqFactor;
                SD1.InvoiceNumber = factorNumber;
                Byte[] packet = message1.generatePacketInquiry(SD1);
                SendData(false,packet);
                return true;
            }
            else
            {
                ErrMsgResponseInq("خطا : Incorrect Format");
                return false;
            }
        }

        /// <summary>
        /// Built with generatePacket rather than generatePacketInquiry and sent as financial,
        /// unlike the inquiry methods.
        /// </summary>
        public bool Report()
        {
            SendData SD1 = new SendData();
            SD1.MessageType = MessageTypes.GeneralReport;
            Byte[] packet = message1.generatePacket(SD1);
            SendData(true,packet);
            return true;
        }


        /// <summary>
        /// Every overload in this group funnels into SaleByAccAndInvNumberAndCompanyID. A non-empty
        /// accounts argument pairs with MultiPaymentSale; the others use Banking_Sale unless a type
        /// is passed.
        /// </summary>
        public bool Sale(long price)
        {
            return SaleByAccAndInvNumberAndCompanyID(price, "", "", "", MessageTypes.Banking_Sale);
        }

        public bool Sale(long price, MessageTypes messageType)
        {
            return SaleByAccAndInvNumberAndCompanyID(price, "", "", "", messageType);
        }

        public bool Sale(long price, string accounts)
        {
            return SaleByAccAndInvNumberAndCompanyID(price, accounts, "", "", MessageTypes.MultiPaymentSale);
        }

        /// <summary>
        /// The integer is sent as the invoice number string, for example 42 becomes "42".
        /// </summary>
        public bool Sale(long price, int a1)
        {
            return SaleByAccAndInvNumberAndCompanyID(price, "", "" + a1, "", MessageTypes.Banking_Sale);
        }

        public bool SaleByInvoiceNumber(long price, string invoiceNumber)
        {
            return SaleByAccAndInvNumberAndCompanyID(price, "", invoiceNumber, "", MessageTypes.Banking_Sale);
        }

        public bool Sale(long price, string a1, int stan)
        {
            return SaleByAccAndInvNumberAndCompanyID(price, a1, "" + stan, "", MessageTypes.MultiPaymentSale);
        }

        public bool SaleByAccAndInvNumber(long price, string accounts, string invoiceNumber)
        {
            return SaleByAccAndInvNumberAndCompanyID(price, accounts, invoiceNumber, "", MessageTypes.MultiPaymentSale);
        }

        public bool SaleByInvNumberAndCompanyID(long price, string invoiceNumber, string companyID)
        {
            return SaleByAccAndInvNumberAndCompanyID(price, "", invoiceNumber, companyID, MessageTypes.Banking_Sale);
        }

        public bool SaleByCompanyID(long price, string companyID)
        {
            return SaleByAccAndInvNumberAndCompanyID(price, "", "", companyID, MessageTypes.Banking_Sale);
        }

        public bool SaleByAccAndCompanyID(long price, string accounts, string companyID)
        {
            return SaleByAccAndInvNumberAndCompanyID(price, accounts, "", companyID, MessageTypes.MultiPaymentSale);
        }

        /// <summary>
        /// Requires a positive price, a non-empty product id and a count of at least 1; action is
        /// sent as given without a check. Any failure produces one combined "Invalid Inputs" error.
        /// </summary>
        public bool SaleAvandImmediate(long price, string productId, int action, int count)
        {
            
            if ((price > 0 && productId != "") && count>0 )
            {
                SendData SD1 = new SendData();
                SD1.MessageType = MessageTypes.AvandImmediate;
                SD1.Price = price;
                SD1.AvandAction = action;
                SD1.AvandCount = count;
                SD1.AvandProductId = productId;
                Byte[] packet = message1.generatePacket(SD1);
                SendData(true,packet);
                return true;
            }
            else
            {
                string ErrMsg1 = "خطا : Invalid Inputs";
                ErrMsgResponse(ErrMsg1);
                return false;
            }
        }
        /// <summary>
        /// Only the price is checked; zero or negative yields the Invalid Price error reply and
        /// false.
        /// </summary>
        public bool Sale_Banking_Kipaad(long price)
        {
            
            if ((price > 0))
            {
                SendData SD1 = new SendData();
                SD1.MessageType = MessageTypes.Banking_Kipaad_Sale;
                SD1.Price = price;
                Byte[] packet = message1.generatePacket(SD1);
                SendData(true,packet);
                return true;
            }
            else
            {
                string ErrMsg1 = "خطا : Invalid Price";
                ErrMsgResponse(ErrMsg1);
                return false;
            }
        }

        /// <summary>
        /// The lowest accepted price is 1, except for MessageTypes.Avand where minAmount -1 lets 0
        /// through. The invoice number is not validated, since isValidInvNumber never changes. With
        /// an empty account string, accGeneratedStr stays "" and is sent as is. On failure a bad
        /// price is reported ahead of a bad account string.
        /// </summary>
        public bool SaleByAccAndInvNumberAndCompanyID(long price, string accounts, string invNumber, string companyID, MessageTypes messageType)
        {
            bool isValidPrice = false;
            bool validAccString = true;
            bool isValidInvNumber = true;
            string accGeneratedStr = "";
            int minAmount = 0;
            if (messageType == MessageTypes.Avand)
            {
                minAmount = -1;
            }
            if (price > minAmount)
            {
                isValidPrice = true; 
            }
            if (accounts != "")
            {
                validAccString = IsValidAccString(accounts, price, ref accGeneratedStr);
            }
            if ((isValidPrice && isValidInvNumber) && validAccString)
            {
                SendData SD1 = new SendData();
                SD1.MessageType = messageType;
                SD1.Price = price;
                SD1.Accounts = accGeneratedStr;
                SD1.InvoiceNumber = invNumber;
                SD1.CompanyID = companyID;
                Byte[] packet = message1.generatePacket(SD1);
                SendData(true,packet);
                return true;
            }
            else
            {
                string ErrMsg1 = "";
                if (!isValidPrice)
                    ErrMsg1 = "خطا : Invalid Price";
                else
                    ErrMsg1 = "خطا : Invalid Account String(Incorrect Format)";
                ErrMsgResponse(ErrMsg1);
                return false;
            }
        }

        /// <summary>
        /// Always returns true; GetAck depends on this to know it must wait.
        /// </summary>
        private bool SendAccisibilityCheck()
        {
            SendData SD1 = new SendData();
            SD1.MessageType = MessageTypes.AccessibilityCheck;
            Byte[] packet = message1.generatePacketInquiry(SD1);
            SendData(false,packet);
            return true;
        }

        /// <summary>
        /// Parses a comma-separated list whose entries are "account percent" or "account amount
        /// percent", each field split by a single space; entries with any other field count are
        /// skipped silently. A repeated account or a percent with a nonzero remainder from (percent
        /// × 10,000,000) mod 10 stops the scan and makes the result false. Non-numeric fields make
        /// Convert throw instead of returning false. The function returns true only if the percents
        /// total at most 100 and the fixed amounts total at most the price.
        /// </summary>
        private bool IsValidAccString(string accounts, long price, ref string accGeneratedStr)
        {
            string finalAccountsStr = "";
            string[] accArr = accounts.Split(',');
            string[] accArr1 = new string[accArr.Length];
            long[] privateAmountArr = new long[accArr.Length];
            double[] percentArray = new double[accArr.Length];
            long totalPrivateAmount = 0;
            double totalPercent = 0;
            bool hasValidStr = false;
            bool hasPrivateAmount = false;
            bool has2Same = false;
            bool IsoPercentError = false;
            ArrayList accs = new ArrayList();
            for (int i = 0; i < accArr.Length; i++)
            {
                string[] accTemp = accArr[i].Split(' ');
                if (accTemp.Length == 2)
                {
                    accArr1[i] = Convert.ToString(accTemp[0]);
                    if (accs.Contains(accArr1[i]))
                    {
                        has2Same = true;
                        break;
                    }
                    accs.Add(accArr1[i]);
                    totalPercent = totalPercent + Convert.ToDouble(accTemp[1]);
                    percentArray[i] = Convert.ToDouble(accTemp[1]);
                    // Checked in double arithmetic. For example, 12.5 gives 125000000, remainder
                    // 0, and passes.
                    if ((percentArray[i] * 10000000) % 10 != 0)
                    {
                        IsoPercentError = true;
                        break;
                    }
                    // A two-field entry with a zero percent is dropped from the output; a positive
                    // one is written as "account 0 percent".
                    if (Convert.ToDouble(accTemp[1]) > 0)
                    {
                        if (i != 0 && hasValidStr)
                            finalAccountsStr = finalAccountsStr + ",";
                        finalAccountsStr = finalAccountsStr + accTemp[0] + " 0 " + accTemp[1];
                        hasValidStr = true;
                    }
                }
                if (accTemp.Length == 3)
                {
                    accArr1[i] = Convert.ToString(accTemp[0]);
                    if (accs.Contains(accArr1[i]))
                    {
                        has2Same = true;
                        break;
                    }
                    accs.Add(accArr1[i]);
                    hasPrivateAmount = true;
                    totalPrivateAmount = totalPrivateAmount + Convert.ToInt64(accTemp[1]);
                    privateAmountArr[i] = Convert.ToInt64(accTemp[1]);
                    totalPercent = totalPercent + Convert.ToDouble(accTemp[2]);
                    percentArray[i] = Convert.ToDouble(accTemp[2]);
                    if ((percentArray[i] * 10000000) % 10 != 0)
                    {
                        IsoPercentError = true;
                        break;
                    }
                    // A three-field entry is dropped only when both its amount and its percent are
                    // zero.
                    if (Convert.ToInt64(accTemp[1]) != 0 || Convert.ToDouble(accTemp[2]) != 0)
                    {
                        if (i != 0 && hasValidStr)
                            finalAccountsStr = finalAccountsStr + ",";
                        finalAccountsStr = finalAccountsStr + accTemp[0] + " " + accTemp[1] + " " + accTemp[2];
                        hasValidStr = true;
                    }
                }
            }
            accGeneratedStr = finalAccountsStr;
            hasValidStr = false;
            // If any entry had a fixed amount, each entry is rewritten as "account amount 0",
            // where amount is its percent of (price − total fixed amounts) plus its own fixed
            // amount. Example: price 10000 with "A 2000 50,B 0 50" leaves 8000 to split, giving "A
            // 6000 0,B 4000 0". Without fixed amounts, "A 60,B 40" stays "A 0 60,B 0 40".
            if (hasPrivateAmount == true && has2Same == false && IsoPercentError == false)
            {
                accGeneratedStr = "";
                accArr = finalAccountsStr.Split(',');
                long currentPrice = price - totalPrivateAmount;
                double currentPercent;
                long amount;
                for (int i = 0; i < accArr.Length; i++)
                {
                    string[] accTemp = accArr[i].Split(' ');
                    currentPercent = Convert.ToDouble(accTemp[2]);
                    // Convert.ToInt64 on a double rounds to the nearest integer, with halves going
                    // to the even value, rather than truncating.
                    amount = (Convert.ToInt64((currentPrice * currentPercent) / 100)) + Convert.ToInt64(accTemp[1]);
                    if (i != 0 && hasValidStr)
                        accGeneratedStr = accGeneratedStr + ",";
                    accGeneratedStr = accGeneratedStr + accTemp[0] + " " + amount.ToString() + " 0";
                    hasValidStr = true;
                }
            }
            return totalPercent <= 100 && totalPrivateAmount <= price && IsoPercentError == false && has2Same == false;
        }

        /// <summary>
        /// Left-pads the id with zeros to 15 characters and weights the first 13 digits by the
        /// multipliers table. The sum modulo 99, written as two digits, must equal the last two
        /// characters. Example: "100" pads to 000000000000100; the first 13 digits are zero, so the
        /// control digits are "00" and match. "1" gives "00" against "01" and fails. Ids longer
        /// than 15 fail; a non-digit makes int.Parse throw.
        /// </summary>
        private bool IsValidReferenceID(string referenceID)
        {
            int summation = 0;
            string referenceIDTemp = referenceID;
            int[] multipliers = new int[] { 13, 12, 11, 10, 9, 1, 2, 3, 4, 5, 6, 7, 8 };
            if (referenceID.Length > 15) return false;
            if (referenceID.Length < 15)
            {
                for (int c = 0; c < 15 - referenceID.Length; c++)
                    referenceIDTemp = "0" + referenceIDTemp;
            }
            for (int i = 0; i < 13; i++)
            {
                int multiplier = int.Parse(referenceIDTemp[i]+"");
                summation = summation + (multiplier * multipliers[i]);
            }
            string controlDigits = (summation % 99) < 10 ? "0" + (summation % 99) : "" + (summation % 99);
            for (int i = 0; i < 2; i++)
            {
                if (controlDigits[i] != referenceIDTemp[13 + i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// These wrappers fill the missing account or company id with "" and rely on the full
        /// method's validation.
        /// </summary>
        public bool SaleByMellatID(long price, string mellatID)
        {
            return SaleByAccAndMellatIDAndCompanyID(price, "", mellatID, "");
        }

        public bool SaleByAccAndMellatID(long price, string accounts, string mellatID)
        {
            return SaleByAccAndMellatIDAndCompanyID(price, accounts, mellatID, "");
        }

        public bool SaleByMellatIDAndCompanyID(long price, string mellatID, string companyID)
        {
            return SaleByAccAndMellatIDAndCompanyID(price, "", mellatID, companyID);
        }

        public bool SaleByReferenceID(long price, string referenceID)
        {
            return SaleByAccAndReferenceIDAndCompanyID(price, "", referenceID, "");
        }
 
        public bool SaleByAccAndReferenceID(long price, string accounts, string referenceID)
        {
            return SaleByAccAndReferenceIDAndCompanyID(price, accounts, referenceID, "");
        }
 
        public bool SaleByReferenceIDAndCompanyID(long price, string referenceID, string companyID)
        {
            return SaleByAccAndReferenceIDAndCompanyID(price, "", referenceID, companyID);
        }

        /// <summary>
        /// An empty reference id skips the checksum. The message type is PartedSalse when parted is
        /// set, otherwise MultiPaymentSale when accounts were given, otherwise Banking_Sale. The
        /// reference id is sent in the InvoiceNumber field. Errors are reported in the order
        /// reference id, then price, then account string.
        /// </summary>
        public bool SaleByAccAndReferenceIDAndCompanyID(long price, string accounts, string referenceID, string companyID, bool parted)
        {
            // declaring variables 
            bool isValidPrice = false;
            bool validAccString = true;
            bool isValidReference = true;
            bool hasAccount = false;
            string strAccounts = "";
            // verifying variables 
            if (price > 0) { isValidPrice = true; }
            if (referenceID.Length > 0)
            {
                isValidReference = IsValidReferenceID(referenceID);
            }
            if (accounts.Length > 0)
            {
                validAccString = IsValidAccString(accounts, price, ref strAccounts);
                hasAccount = true;
            }
            // making request
            if ((isValidPrice && isValidReference) && validAccString)
            {
                SendData SD1 = new SendData();
                if (parted)
                {
                    SD1.MessageType = MessageTypes.PartedSalse;
                }
                else if (hasAccount)
                {
                    SD1.MessageType = MessageTypes.MultiPaymentSale;
                }
                else
                {
                    SD1.MessageType = MessageTypes.Banking_Sale;
                }
                SD1.Price = price;
                SD1.Accounts = strAccounts;
                SD1.InvoiceNumber = referenceID;
                SD1.CompanyID = companyID;
                Byte[] packet = message1.generatePacket(SD1);
                SendData(true,packet);
                return true;
            }
            else
            {
                // sending error
                string ErrMsg1 = "";
                if (!isValidReference)
                    ErrMsg1 = "خطا : Invalid Reference ID(Incorrect Format)";
                else if (!isValidPrice)
                    ErrMsg1 = "خطا : Invalid Price";
                else
                    ErrMsg1 = "خطا : Invalid Account String(Incorrect Format)";
                ErrMsgResponse(ErrMsg1);
                return false;
            }
        }

        /// <summary>
        /// Non-parted form used by the public reference-id sale methods.
        /// </summary>
        public bool SaleByAccAndReferenceIDAndCompanyID(long price, string accounts, string referenceID, string companyID)
        {
            return SaleByAccAndReferenceIDAndCompanyID(price, accounts, referenceID, companyID, false);
        }

        /// <summary>
        /// A non-empty Mellat id is checked by MessagePcPos.InvoiceNumberMellatValidator together
        /// with the price as a string, and is sent in its own MellatID field. The type is
        /// MultiPaymentSale only when accounts were given. Errors are reported in the order id,
        /// price, account string.
        /// </summary>
        public bool SaleByAccAndMellatIDAndCompanyID(long price, string accounts, string mellatID, string companyID)
        {
            // declaring variables 
            bool isValidPrice = false;
            bool validAccString = true;
            bool isValidInvNumber = true;
            bool hasAccount = false;
            string strAccounts = "";
            // verifying variables 
            if (price > 0) { isValidPrice = true; }
            if (accounts.Length > 0)
            {
                validAccString = IsValidAccString(accounts, price, ref strAccounts);
                hasAccount = true;
            }
            if (mellatID.Length > 0)
            {
                isValidInvNumber = message1.InvoiceNumberMellatValidator(mellatID, price.ToString());
            }
            // making request
            if ((isValidPrice && isValidInvNumber) && validAccString)
            {
                SendData SD1 = new SendData();
                if (hasAccount)
                {
                    SD1.MessageType = MessageTypes.MultiPaymentSale;
                }else{
                    SD1.MessageType = MessageTypes.Banking_Sale;
                }
                SD1.Price = price;
                SD1.Accounts = strAccounts;
                SD1.MellatID = mellatID;
                SD1.CompanyID = companyID;
                Byte[] packet = message1.generatePacket(SD1);
                SendData(true,packet);
                return true;
            }
            else
            {
                // sending error
                string ErrMsg1 = "";
                if (!isValidInvNumber)
                    ErrMsg1 = "خطا : Invalid ID(Incorrect Format)";
                else if (!isValidPrice)
                    ErrMsg1 = "خطا : Invalid Price";
                else
                    ErrMsg1 = "خطا : Invalid Account String(Incorrect Format)";
                ErrMsgResponse(ErrMsg1);
                return false;
            }
        }
        
        /// <summary>
        /// Passes the parted flag, so the request goes out as PartedSalse; an empty account string
        /// still passes validation and the price must be positive.
        /// </summary>
        public bool PartedSale(long price, string accounts)
        {
            return this.SaleByAccAndReferenceIDAndCompanyID(price, accounts, "", "", true);
        }
        
        /// <summary>
        /// Sends no validation errors: any exception during packet building or sending, including
        /// POSNotFoundException, is logged and turned into false. No reply is stored in that case.
        /// </summary>
        public bool PartedConfirmReverse(long price, string seqNum, bool is_confirm)
        {
            try
            {
                SendData SD1 = new SendData();
                SD1.MessageType = is_confirm ? MessageTypes.PartedConfirm : MessageTypes.PartedReverse;
                SD1.SeqNumber = seqNum;
                SD1.Price = price;
                
                Byte[] packet = message1.generatePacket(SD1);
                SendData(true,packet);
                return true;
            }
            catch (Exception e)
            {
                log("PCPOS-cancelTrans-Exception : " + e.Message);
                return false;
            }
        }

        public bool PartedConfirm(long price, string seqNum)
        {
            return PartedConfirmReverse(price, seqNum, true);
        }

        public bool PartedReverse(long price, string seqNum)
        {
            return PartedConfirmReverse(price, seqNum, false);
        }

        /// <summary>
        /// Only the price is checked; the insurance id is sent as given.
        /// </summary>
        public bool InsurranceSale(long price, long insuranceId)
        {
            if (price > 0)
            {
                SendData SD1 = new SendData();
                SD1.MessageType = MessageTypes.Insurance;
                SD1.Price = price;
                SD1.InsuranceId = insuranceId;
                Byte[] packet = message1.generatePacket(SD1);
                SendData(true,packet);
                return true;
            }
            else
            {
                ErrMsgResponse("خطا : Invalid Price(Incorrect Format)");
                return false;
            }
        }

        /// <summary>
        /// Uses generatePacketReceipt for the bitmap and always reports success, so
        /// SyncPrintPicture waits on every call.
        /// </summary>
        public bool PrintPicture(Byte[] bitmap)
        {
            SendData SD1 = new SendData();
            SD1.MessageType = MessageTypes.PrintReceipt;
            SD1.BitMapData = bitmap;
            Byte[] packet = message1.generatePacketReceipt(SD1);
            SendData(true,packet);
            return true;
        }

        public RecievedData SyncPrintPicture(Byte[] bitmap)
        {
            PrintPicture(bitmap);

            WaitForResponse();
            return networkManagerData.recievedData;
        }

        /// <summary>
        /// Sent without subscribing the reply handler; SynccancelTrans subscribes it afterwards. On
        /// LAN, when the connection reports no error, the receive timer is moved to 10 seconds. All
        /// exceptions are logged and swallowed, so a failed cancel is visible only through the log.
        /// </summary>
        public void cancelTrans()
        {
            try
            {
                SendData SD1 = new SendData();
                SD1.MessageType = MessageTypes.PCCancel;
                Byte[] packet = message1.generatePacket(SD1);
                SendDataWithoutWait(packet);
                if (!NM1.spHasError && isLan)
                {
                    NM1.updateLanTimer(10); //waiting for 10 seconds for an acknowledge
                }
                
            }
            catch (Exception e)
            {
                log("PCPOS-cancelTrans-Exception : " + e.Message);
            }

        }

        /// <summary>
        /// Sends without subscribing the handler and without catching exceptions; SyncFinish adds
        /// the handler and waits.
        /// </summary>
        public void Finish()
        {
            SendData SD1 = new SendData();
            SD1.MessageType = MessageTypes.Finish;
            Byte[] packet = message1.generatePacket(SD1);
            SendDataWithoutWait(packet);
        }

        public bool eVoucher(int voucherOperator, long price)
        {
            SendData SD1 = new SendData();
            SD1.MessageType = MessageTypes.Evoucher;
            SD1.VoucherOperator = voucherOperator;
            SD1.Price = price;
            Byte[] packet = message1.generatePacket(SD1);
            SendData(true,packet);
            return true;
        }

        public bool BalanceEnquiry()
        {
            SendData SD1 = new SendData();
            SD1.MessageType = MessageTypes.BalanceEnquiry;
            Byte[] packet = message1.generatePacket(SD1);
            SendData(true,packet);
            return true;
        }

        /// <summary>
        /// The bill id must parse as a positive Int64; "0" gives the error reply, and a non-numeric
        /// id makes Convert.ToInt64 throw. The payment id is not checked.
        /// </summary>
        public bool BillPayment(string billId, string billPaymentId)
        {
            if (Convert.ToInt64(billId) > 0)
            {
                SendData SD1 = new SendData();
                SD1.MessageType = MessageTypes.BillPayment;
                SD1.BillId = billId;
                SD1.BillPaymentId = billPaymentId;
                Byte[] packet = message1.generatePacket(SD1);
                SendData(true,packet);
                return true;
            }
            else
            {
                ErrMsgResponse("خطا : Invalid Price(Incorrect Format)");
                return false;
            }
        }

        /// <summary>
        /// Steps run in a fixed order. The handler first detaches itself so each reply is delivered
        /// once per subscription, except right after getStatus. It then stores the reply for the
        /// Sync methods and signals the waiting caller before re-raising the event. Validation
        /// errors reach this method directly with sender set to this, so they also detach a handler
        /// left on NM1.
        /// </summary>
        private void NetworkManager_DataReceived(Object sender, DataRecievedArgs e)
        {
            if (!isGetStatusTran)
            {
                if (NM1 != null){
                    NM1.DataRecieved -= new DataRecievedEventHandler(NetworkManager_DataReceived);
                }
            }
            else
            {
                isGetStatusTran = false;
            }

            networkManagerData = e;

            if (isSync)
            {
                receive_event.Set();
            }

            OnDataRecieved(e);
            printReceipt(e.recievedData);
        }
        /// <summary>
        /// Opens the file in append mode, so entries build up across runs next to the application.
        /// </summary>
        void printerErrorLog(string log){
            StreamWriter sw1 = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "\\print_error.log", true);
            sw1.WriteLine(log);
            sw1.Close();
        }

        public void printReceipt(RecievedData data)
        {
        }

        private string bankName(string CardNumber)
        {
            string retVal = "";
            if (CardNumber == "504172")
                retVal = "رسالت";
            else if (CardNumber == "639599")
                retVal = "فوامین";
            else if (CardNumber == "502806")
                retVal = "شهر";
            else if (CardNumber == "606373")
                retVal = "مهر";
            else if (CardNumber == "639217")
                retVal = "کشاورزی";
            else if (CardNumber == "504706")
                retVal = "شهر";
            else if (CardNumber == "636949")
                retVal = "حکمت ایرانیان";
            else if (CardNumber == "589210")
                retVal = "سپه";
            else if (CardNumber == "589463")
                retVal = "رفاه کارگران";
            else if (CardNumber == "603769")
                retVal = "صادرات";
            else if (CardNumber == "603770")
                retVal = "کشاوزی";
            else if (CardNumber == "603799")
                retVal = "ملی";
            else if (CardNumber == "610433")
                retVal = "ملت";
            else if (CardNumber == "621986")
                retVal = "سامان";
            else if (CardNumber == "622106")
                retVal = "پارسیان";
            else if (CardNumber == "627353")
                retVal = "تجارت";
            else if (CardNumber == "627412")
                retVal = "اقتصاد نوین";
            else if (CardNumber == "627488")
                retVal = "کارآفرین";
            else if (CardNumber == "627648")
                retVal = "توسعه صادرات";
            else if (CardNumber == "627760")
                retVal = "پست بانک";
            else if (CardNumber == "627961")
                retVal = "صنعت و معدن";
            else if (CardNumber == "628023")
                retVal = "مسکن";
            else if (CardNumber == "639347")
                retVal = "پاسارگاد";
            else if (CardNumber == "639607")
                retVal = "سرمایه";
            else if (CardNumber == "502229")
                retVal = "پاسارگاد";
            else if (CardNumber == "639346")
                retVal = "سینا";
            else if (CardNumber == "628157")
                retVal = "توسعه";
            else if (CardNumber == "636214")
                retVal = "آینده";
            else if (CardNumber == "636795")
                retVal = "مرکزی";
            else if (CardNumber == "505785")
                retVal = "ایران زمین";
            else if (CardNumber == "505801")
                retVal = "کوثر";
            else if (CardNumber == "505809")
                retVal = "خاور میانه";
            else if (CardNumber == "585947")
                retVal = "خاور میانه";
            else if (CardNumber == "606256")
                retVal = "عسگریه";
            else if (CardNumber == "936450")
                retVal = "سروش";
            else if (CardNumber == "502938")
                retVal = "دی";
            else if (CardNumber == "502908")
                retVal = "توسعه تعاون";
            else if (CardNumber == "502908")
                retVal = "توسعه تعاون";
            else if (CardNumber == "627381")
                retVal = "انصار";
            else if (CardNumber == "505416")
                retVal = "انصار";
            else if (CardNumber == "505416")
                retVal = "گردشگری";
            return retVal;
        }

        /// <summary>
        /// Accepts at most five comma-separated "box amount" entries whose box is a single
        /// character from 1 to 5. The amounts must add up exactly to the sale amount. Example:
        /// amount 3000 with "1 1000,2 2000" sums to 3000 and passes; "6 3000" fails the box check.
        /// A non-numeric amount makes long.Parse throw.
        /// </summary>
        private bool verifyAmniatGhazaiString(string info, long amount)
        {
            long tempSum = 0;
            string[] arr_info = info.Split(',');
            if (arr_info.Length > 5) return false;
            Regex boxNumRegex = new Regex("(?<Number>[1-5])");
            foreach (string arr_single in arr_info)
            {
                string[] arr_mini_info = arr_single.Split(' ');
                if (arr_mini_info.Length != 2 || arr_mini_info[0] == "" || arr_mini_info[1] == "")
                {
                    return false;
                }
                if (arr_mini_info[0].Length > 1 || !boxNumRegex.IsMatch(arr_mini_info[0]))
                {
                    return false;
                }
                tempSum += long.Parse(arr_mini_info[1]);
            }
            return (tempSum == amount);
        }

        /// <summary>
        /// An empty box string counts as invalid. A valid string is sent unchanged in the
        /// AmniatGhazai field rather than being rebuilt. A bad price is reported ahead of a bad box
        /// string.
        /// </summary>
        public bool AmniatGhazaiBox(long price, string boxInfo)
        {
            // declaring variables 
            bool isValidPrice = false;
            bool validBoxString = false;
            if (price > 0) { isValidPrice = true; }
            if (boxInfo != "")
            {
                validBoxString = verifyAmniatGhazaiString(boxInfo, price);
            }
            if ((isValidPrice && validBoxString))
            {
                SendData SD1 = new SendData();
                SD1.MessageType = MessageTypes.AmniatGhazai;
                SD1.Price = price;
                SD1.AmniatGhazai = boxInfo;
                Byte[] packet = message1.generatePacket(SD1);
                SendData(true, packet);
                return true;
            }
            else
            {
                // sending error
                string ErrMsg1 = "";
                if (!isValidPrice)
                    ErrMsg1 = "خطا : Invalid Price";
                else
                    ErrMsg1 = "خطا : Invalid BoxInfo String(Incorrect Format)";
                ErrMsgResponse(ErrMsg1);
                return false;
            }
        }

        public RecievedData SyncAmniatGhazaiBox(long amount, string boxInfo)
        {
            if (AmniatGhazaiBox(amount, boxInfo))
            {
                WaitForResponse();
            }
            return networkManagerData.recievedData;
        }

        /// <summary>
        /// Obtains the connection exactly as a send would, so it also works before the first
        /// request. It applies to the serial connection too when isLan is false.
        /// </summary>
        public void SetLanReceiveTimeout(int timeoutInSeconds)
        {
            if (isLan)
            {
                NM1 = NetworkManager.getInstance(posIP, posPort, DataRecieved);
            }
            else
            {
                NM1 = NetworkManager.getInstance(ComPort, DataRecieved);
            }
            NM1.SetReceiveTimeout(timeoutInSeconds);
        }

        /// <summary>
        /// The error reply goes through NetworkManager_DataReceived synchronously.
        /// networkManagerData is therefore set and DataRecieved has fired before the failing
        /// request method returns false, and the Sync methods read it without waiting.
        /// </summary>
        private void ErrMsgResponse(string err_Msg)
        {
            RecievedData RD1 = new RecievedData();
            RD1.HasError = true;
            RD1.ErrorCode = 131;
            RD1.ErrorMessage = err_Msg;
            DataRecievedArgs drArgs1 = new DataRecievedArgs();
            drArgs1.recievedData = RD1;
            NetworkManager_DataReceived(this, drArgs1);
        }

        /// <summary>
        /// Also wraps the error in a one-element inquiry array, so Sync inquiry methods that return
        /// element 0 or the whole array get the error instead of null.
        /// </summary>
        private void ErrMsgResponseInq(string err_Msg)
        {
            RecievedData RD1 = new RecievedData();
            RecievedData[] RD2 = new RecievedData[1];
            RD1.HasError = true;
            RD1.ErrorCode = 131;
            RD1.ErrorMessage = err_Msg;
            RD2[0] = RD1;
            DataRecievedArgs drArgs1 = new DataRecievedArgs();
            drArgs1.recievedData = RD1;
            drArgs1.recievedDataInquiry = RD2;
            NetworkManager_DataReceived(this, drArgs1);
        }
    }
}
