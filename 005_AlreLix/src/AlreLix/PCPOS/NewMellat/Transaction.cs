/*
 * Builds requests for the POS device, sends each one over a serial port or a TCP socket, and
 * decodes the reply into a Result. Each public request method fills a private TransInfo struct
 * with a process code and its fields, then passes it to RunTransaction. RunTransaction validates
 * it through CheckTransInfo and the *Validity helpers, encodes it as tag-length-value records,
 * prefixes a four-digit ASCII length and appends a CRC from CrcTool. The reply goes through
 * ExtractReceiveBytes, which checks the length and CRC, walks the reply records and maps a
 * two-character result code to Result.ReturnCodes. Port, address and timeout settings are static
 * fields of Connection, so the whole process shares one configuration, which must be set before
 * the first request.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Net.Sockets;

namespace AlreLix.PCPOS.NewMellat
{
    /// <summary>
    /// Every public request method blocks the calling thread until the reply arrives, the read
    /// timeout expires or a send error occurs.
    /// </summary>
    public class Transaction
    {
        /// <summary>
        /// The Connection instance is kept only to read PosIp and PosPorTtcp on the TCP path. Every
        /// setting it exposes is backed by static fields, so two Transaction objects built from
        /// different Connection objects still use the same port and address.
        /// </summary>
        public Transaction(Connection connInfo)
        {
            _connectInfo = connInfo;
        }

        /// <summary>
        /// Sends process code "06" with the two free-text messages. The messages go as UTF-8 under
        /// tags 226 and 227, after a fixed "1" under tag 225. MerchantMsg and
        /// MerchantadditionalData are set to "" because CheckTransInfo and RunTransaction read
        /// their Length unconditionally. Amount is left null, and neither validation nor encoding
        /// touches it for "06".
        /// </summary>
        public Result ID_Request(string pcId, string reqIDuestMsgFa, string reqIDuestMsgEn)
        {
            // default(TransInfo) leaves every string field null and PrintDetail at 0. A field that
            // a request method does not assign must not be read by RunTransaction for that process
            // code.
            TransInfo trans = default(TransInfo);
            // PcId is sent as ASCII under tag 164, and the reply's tag 164 value comes back as
            // Result.PcId. A null or empty id is replaced by "1", so the record always has at
            // least one byte.
            if (string.IsNullOrEmpty(pcId) || pcId.Length == 0)
            {
                pcId = "1";
            }
            trans.PcId = pcId;
            trans.ReqIDuestMsgFa = reqIDuestMsgFa;
            trans.ReqIDuestMsgEn = reqIDuestMsgEn;
            trans.ProcessCode = "06";
            trans.MerchantMsg = "";
            trans.MerchantadditionalData = "";

            return RunTransaction(_connectInfo, trans);
        }
        /// <summary>
        /// Process code "01". CheckTransInfo requires amount to be 1 to 12 digits and nonzero.
        /// payerId may be "" (tag 177 is then omitted) or 3 to 17 digits. A null payerId makes
        /// PayerIdValidity return false, which gives ErrPcInvalidInputPayerid. merchantMsg and
        /// merchantadditionalData must not be null, because CheckTransInfo reads their Length
        /// outside any try block.
        /// </summary>
        public Result Debits_Goods_And_Service(string pcId, string amount, string payerId, string merchantMsg, string merchantadditionalData)
        {
            TransInfo trans = default(TransInfo);
            if (string.IsNullOrEmpty(pcId) || pcId.Length == 0)
            {
                pcId = "1";
            }
            trans.PcId = pcId;
            trans.Amount = amount;
            trans.PayerId = payerId;
            trans.ProcessCode = "01";
            trans.MerchantMsg = merchantMsg;
            trans.MerchantadditionalData = merchantadditionalData;

            return RunTransaction(_connectInfo, trans);
        }
        /// <summary>
        /// Process code "11". The amount is encoded under tag 176, but CheckTransInfo validates no
        /// amount for this code. A non-digit that makes ByteArray2Bcd return null therefore
        /// surfaces later as ErrPcPrepareTlvMsgFailed. No payer or account record is sent.
        /// </summary>
        public Result EsfahanCitizenCharge(string pcId, string amount, string merchantMsg, string merchantadditionalData)
        {
            TransInfo trans = default(TransInfo);
            if (string.IsNullOrEmpty(pcId) || pcId.Length == 0)
            {
                pcId = "1";
            }
            trans.PcId = pcId;
            trans.Amount = amount;
            trans.ProcessCode = "11";
            trans.MerchantMsg = merchantMsg;
            trans.MerchantadditionalData = merchantadditionalData;

            return RunTransaction(_connectInfo, trans);
        }
        /// <summary>
        /// Process code "12" when cardType is exactly "0". Any other value, null included, gives
        /// "13". Both codes send amount (tag 176), payer id when non-empty (tag 177) and account id
        /// (tag 178). CheckTransInfo checks none of the three for these codes, so malformed digits
        /// fail only during encoding, as ErrPcPrepareTlvMsgFailed.
        /// </summary>
        public Result EsfahanResellerCharge(string pcId, string cardType, string amount, string payerId, string accountId, string merchantMsg, string merchantadditionalData)
        {
            TransInfo trans = default(TransInfo);
            if (string.IsNullOrEmpty(pcId) || pcId.Length == 0)
            {
                pcId = "1";
            }
            trans.PcId = pcId;
            trans.Amount = amount;
            trans.PayerId = payerId;
            trans.AccountId = accountId;
            if (cardType == "0")
                trans.ProcessCode = "12";
            else
                trans.ProcessCode = "13";
            trans.MerchantMsg = merchantMsg;
            trans.MerchantadditionalData = merchantadditionalData;

            return RunTransaction(_connectInfo, trans);
        }
        /// <summary>
        /// Process code "05". The amount is not passed in; it is cut from the front of payId, and
        /// how much is cut depends on billId's length. CheckTransInfo repeats the same derivation
        /// on its own copy before validating. billId and payId must not be null, because their
        /// Length is read here before any check.
        /// </summary>
        public Result Bill_Payment_Service(string pcId, string billId, string payId, string merchantMsg, string merchantadditionalData)
        {
            TransInfo trans = default(TransInfo);
            if (string.IsNullOrEmpty(pcId) || pcId.Length == 0)
            {
                pcId = "1";
            }
            trans.PcId = pcId;
            trans.BillId = billId;
            trans.PayId = payId;
            trans.ProcessCode = "05";

            // For an 18-character bill id, the last 8 characters of payId are dropped. For
            // example, payId "1234567890123" (13 characters) gives Amount "12345". A payId of 8
            // characters or fewer gives "", which AmountValidity then rejects as
            // ErrPcInvalidAmount.
            if (trans.BillId.Length == 18)
            {
                trans.Amount = trans.PayId.Length > 8 ? trans.PayId.Substring(0, trans.PayId.Length - 8) : "";
            }
            else
            {
                // For any other bill id length, the last 5 characters of payId are dropped, so
                // payId "123450012" gives "1234". payId must have at least 5 characters; Substring
                // throws ArgumentOutOfRangeException here, outside any try block, and the
                // exception goes to the caller.
                trans.Amount = trans.PayId.Substring(0, trans.PayId.Length - 5);
            }
            // Bill ids of 13 characters or fewer carry the amount in thousands, so "000" is
            // appended. Continuing the example, "1234" becomes "1234000". An 18-character bill id
            // never reaches this branch.
            if (trans.BillId.Length <= 13)
            {
                trans.Amount = trans.Amount + "000";
            }
            trans.MerchantMsg = merchantMsg;
            trans.MerchantadditionalData = merchantadditionalData;

            return RunTransaction(_connectInfo, trans);
        }
        /// <summary>
        /// Process code "02". Both payer id and account id are validated: the payer is empty or 3
        /// to 17 digits, and the account is 1 to 20 digits and not all zeros. Both are encoded,
        /// under tags 177 and 178, and the merchant message is fixed to "" so tag 182 is never
        /// sent.
        /// </summary>
        public Result Payment(string pcId,string amount, string payerId, string accountId, string merchantadditionalData)
        {
            TransInfo trans = default(TransInfo);
            if (string.IsNullOrEmpty(pcId) || pcId.Length == 0)
            {
                pcId = "1";
            }
            trans.PcId = pcId;
            trans.Amount = amount;
            trans.PayerId = payerId;
            trans.AccountId = accountId;
            trans.MerchantMsg = "";
            trans.ProcessCode = "02";
            trans.MerchantadditionalData = merchantadditionalData;

            return RunTransaction(_connectInfo, trans);
        }
        /// <summary>
        /// Process code "04". totalAmount must equal the sum of the entries' amounts.
        /// RunTransaction checks this, along with each entry, after CheckTransInfo has passed.
        /// printDetail is sent unchanged as the single value byte of tag 184.
        /// </summary>
        public Result MultiPayment(string pcId, string totalAmount, MultiPaymentReqDataSet[] requestList, byte printDetail, string merchantadditionalData)
        {
            TransInfo trans = default(TransInfo);
            if (string.IsNullOrEmpty(pcId) || pcId.Length == 0)
            {
                pcId = "1";
            }
            trans.PcId = pcId;
            trans.Amount = totalAmount;
            trans.PrintDetail = printDetail;
            trans.RequestList = requestList;
            trans.MerchantMsg = "";
            trans.ProcessCode = "04";
            trans.MerchantadditionalData = merchantadditionalData;

            return RunTransaction(_connectInfo, trans);
        }

        /// <summary>
        /// Holds the link settings. All real storage is in the three static fields, and each
        /// instance property is a view onto them, so setting a property on any Connection changes
        /// the configuration for every Transaction in the process.
        /// </summary>
        public class Connection
        {
            /// <summary>
            /// Compared case-insensitively against "SERIAL" and "TCP/IP" by IsPosPcCommuConfigOk.
            /// RunTransaction uses TCP only for "TCP/IP" and treats every other accepted value as
            /// serial.
            /// </summary>
            public static string PospcCommunicationType = "SERIAL";
            public static SerialInfo PcPort = new SerialInfo();
            public static TcpIpInfo PosIpPort = new TcpIpInfo();

            /// <summary>
            /// The setter writes the shared static field, not per-instance state.
            /// </summary>
            public string CommunicationType { get { return PospcCommunicationType; } set { PospcCommunicationType = value; } }
            public string PcPortName { get { return PcPort.PortName; } set { PcPort.PortName = value; } }
            public int PcPortBaudRate { get { return PcPort.BaudRate; } set { PcPort.BaudRate = value; } }
            public Parity PcPortParity { get { return PcPort.Parity; } set { PcPort.Parity = value; } }
            public int PcPortDataBits { get { return PcPort.DataBits; } set { PcPort.DataBits = value; } }
            public StopBits PcPortStopBits { get { return PcPort.StopBits; } set { PcPort.StopBits = value; } }
            /// <summary>
            /// Milliseconds. TimeoutValidity accepts 2000 to 600000. The serial receive loop waits
            /// at most this long for the first bytes.
            /// </summary>
            public int PcPortReadTimeout { get { return PcPort.ReadTimeout; } set { PcPort.ReadTimeout = value; } }

            public string PosIp { get { return PosIpPort.Ip; } set { PosIpPort.Ip = value; } }
            public int PosPorTtcp { get { return PosIpPort.Port; } set { PosIpPort.Port = value; } }
            public int PospcTcpcommuSocketRecTimeout { get { return PosIpPort.ReadTimeout; } set { PosIpPort.ReadTimeout = value; } }

            /// <summary>
            /// Serial parameters used directly as constructor arguments for SerialPort in
            /// RunTransaction. Only PortName and ReadTimeout are validated beforehand. Invalid
            /// baud, data bits or parity show up as ErrPcInvalidPortParameters when the port is
            /// opened.
            /// </summary>
            public class SerialInfo
            {
                public string PortName = "COM1";
                public int BaudRate = 9600;
                /// <summary>
                /// With no initializer it takes the enum's zero value, Parity.None.
                /// </summary>
                public Parity Parity;
                public int DataBits = 8;
                public StopBits StopBits = StopBits.One;
                /// <summary>
                /// 180000 ms is three minutes, inside the 2000 to 600000 range that TimeoutValidity
                /// accepts.
                /// </summary>
                public int ReadTimeout = 180000;
            }
            /// <summary>
            /// TCP endpoint read by RunTransaction through the Connection instance's PosIp and
            /// PosPorTtcp. The default port 1024 is the smallest value TCP_SocketPortNumberValidity
            /// accepts.
            /// </summary>
            public class TcpIpInfo
            {
                public string Ip = "127.0.0.1";
                public int Port = 1024;
                public int ReadTimeout = 180000;
            }
        }
        /// <summary>
        /// One entry of a process "04" request. AccountId must be 1 to 10 digits and not all zeros.
        /// Amount must be 1 to 10 digits and nonzero. PayerId must be "" or 3 to 17 digits. An
        /// entry whose AccountId is null ends the list, so entries after it are ignored.
        /// </summary>
        public struct MultiPaymentReqDataSet
        {
            public string AccountId;
            public string Amount;
            public string PayerId;
        }
        /// <summary>
        /// Per-request data handed from the public methods to RunTransaction. As a struct it is
        /// copied on every call, so the Amount that CheckTransInfo recomputes for process code "05"
        /// changes only CheckTransInfo's copy.
        /// </summary>
        private struct TransInfo
        {
            public string ProcessCode;
            public string Amount;
            public string PayerId;
            public string AccountId;
            public string BillId;
            public string PayId;
            public string MerchantMsg;
            public string MerchantadditionalData;
            public string ReqIDuestMsgFa;
            public string ReqIDuestMsgEn;
            public string TotalAmount;
            public string PcId;
            public MultiPaymentReqDataSet[] RequestList;
            public byte PrintDetail;
        }
        /// <summary>
        /// Numeric codes from 100 to 175, plus 200 for anything unclassified. The methods shown
        /// report results through Result.ReturnCodes cast to int.
        /// </summary>
        public enum return_codes
        {
            RET_OK = 100,
            ERR_PC_INVALID_REC_SIZE = 101,
            ERR_POS_INVALID_DATA = 102,
            ERR_PC_INVALID_REC_PROCESS_CODE = 103,
            ERR_PC_INVALID_AMOUNT = 104,
            ERR_PC_INVALID_INPUT_PAYERID = 105,
            ERR_PC_INVALID_INPUT_TIMEOUT = 106,
            ERR_PC_PORT_TIMEOUT_FOR_REC = 107,
            ERR_POS_RESPONSE_RECEIVED_TOO_LATE = 108,
            ERR_POS_FAILED_TRANSACTION = 109,
            ERR_POS_PRINTER = 110,
            ERR_POS_COMMUNICATION = 111,
            ERR_POS_TO_SEND_TRANSACTION = 112,
            ERR_PC_INVALID_INPUT_PORTNAME = 113,
            ERR_POS_USER_ABORT = 114,
            ERR_PC_INVALID_INPUT_BILLID = 115,
            ERR_PC_INVALID_INPUT_PAYID = 116,
            ERR_PC_PORT_OPEN_FAILED = 117,
            ERR_PC_PORT_ACCESS_FAILED = 118,
            ERR_PC_INVALID_PORT_STATE = 119,
            ERR_PC_INVALID_PORT_PARAMETERS = 120,
            ERR_PC_INVALID_PORT_NAME = 121,
            ERR_PC_NULL_STR_TO_WRITE_IN_PORT = 122,
            ERR_PC_PORT_TIMEOUT_FOR_SEND = 123,
            ERR_POS_CARD_SWIPE_FAILED = 124,
            ERR_PC_INVALID_INPUT_ACCOUNTID = 125,
            ERR_POS_INVALID_INPUT_ACCOUNTID = 126,
            ERR_POS_INVALID_INPUT_PAYERID = 127,
            ERR_POS_INVALID_INPUT_AMOUNT = 128,
            ERR_POS_INVALID_INPUT_REFRENCE_NUMBER = 129,
            ERR_POS_INVALID_INPUT_BILL_ID = 130,
            ERR_POS_INVALID_INPUT_PAYMENT_ID = 131,
            ERR_POS_INVALID_INPUT_ADDITIONALDATA = 132,
            ERR_POS_INVALID_MULTI_PAYMENT_AMOUNT = 133,
            ERR_POS_UNCONFIRM_REC_DATA = 134,
            ERR_PC_INVALID_INPUT_MULTI_PAYMENT_REQUEST_LIST = 161,
            ERR_PC_INVALID_INPUT_MULTI_PAYMENT_AMOUNT = 162,
            ERR_PC_INVALID_INPUT_REFERENCE_NUMBER = 163,
            ERR_POS_PC_CRCERROR_INVALID_DATA = 164,
            ERR_PC_INVALID_POSPC_COMMUNICATION_TYPE = 165,
            ERR_PC_INVALID_INPUT_TCP_SOCKET_PORT = 166,
            ERR_PC_INVALID_INPUT_TCP_SOCKET_RECEIVED_TIMEOUT = 167,
            ERR_PC_TCP_SOCKET_FAILED = 168,
            ERR_PC_TCP_SOCKET_SEND_MSG_FAILED = 169,
            ERR_PC_TCP_SOCKET_RECEIVED_MSG_FAILED = 170,
            ERR_PC_INVALID_INPUT_MERCHANT_MESSAGE = 171,
            ERR_PC_PREPARE_TLV_MSG_FAILED = 172,
            ERR_PC_PORT_EXCEPTION_FOR_REC = 173,
            ERR_PC_NULL_STR_IN_READ_PORT = 174,
            ERR_PC_CALCULATE_CRC_ERROR = 175,
            ERR_POS_PC_OTHER = 200
        };
        /// <summary>
        /// The field initializer runs first, and the constructor then replaces the object with the
        /// caller's instance.
        /// </summary>
        private Connection _connectInfo = new Connection();
        /// <summary>
        /// Accepts "SERIAL" or "TCP/IP" in any letter case, so "tcp/ip" passes. An empty string
        /// fails. A null string throws inside the try block and also returns false.
        /// </summary>
        private bool IsPosPcCommuConfigOk(string inputCommu)
        {
            try
            {
                if (inputCommu.Length == 0)
                {
                    return false;
                }

                if (inputCommu.ToUpper() == "SERIAL".ToUpper() || inputCommu.ToUpper() == "TCP/IP".ToUpper())
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the port as text, so the length limits count digits. Lengths other than 4 or 5
        /// fail, so "443" is rejected. Values below 1024 fail, so "1023" is rejected. Anything
        /// above 65535 makes Convert.ToUInt16 throw OverflowException, which returns false, so
        /// "70000" is rejected. "8080" passes.
        /// </summary>
        private bool TCP_SocketPortNumberValidity(string inputPortNumber)
        {
            try
            {
                if (inputPortNumber.Length < 4 || inputPortNumber.Length > 5)
                {
                    return false;
                }
                if (Convert.ToUInt16(inputPortNumber) < 1024)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Both ends are inclusive: 2000 and 600000 pass, 1999 fails.
        /// </summary>
        private bool TimeoutValidity(int inputTimeout)
        {
            if (inputTimeout < 2000 || inputTimeout > 600000)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only emptiness is checked; whether the port exists is discovered when SerialPort.Open
        /// runs. A null name throws here with no catch, and the exception goes through
        /// CheckCommuType and CheckTransInfo to the caller.
        /// </summary>
        private bool PortNameValidity(string inputPortName)
        {
            if (inputPortName.Length == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts 1 to 12 decimal digits with a nonzero value. For example, "000" fails the zero
        /// test, "12a" throws on 'a' and returns false, and a 13-digit string fails the length
        /// test.
        /// </summary>
        private bool AmountValidity(string inputAmount)
        {
            try
            {
                if (inputAmount.Length == 0)
                {
                    return false;
                }
                if (inputAmount.Length > 12)
                {
                    return false;
                }
                // Each character is parsed on its own so that signs and spaces are rejected.
                // Convert.ToInt64 alone would accept " 12" or "-5".
                for (int index = 0; index < inputAmount.Length; index++)
                {
                    Int32.Parse(inputAmount[index].ToString());
                }

                if (Convert.ToInt64(inputAmount) == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// An empty payer id is valid because it is optional, and RunTransaction then omits tag
        /// 177. Otherwise it must be 3 to 17 digits and not all zeros.
        /// </summary>
        private bool PayerIdValidity(string inputPayerId)
        {
            try
            {
                if (inputPayerId.Length == 0)
                {
                    return true;
                }
                if (inputPayerId.Length < 3 || inputPayerId.Length > 17)
                {
                    return false;
                }
                for (int index = 0; index < inputPayerId.Length; index++)
                {
                    Int32.Parse(inputPayerId[index].ToString());
                }
                // Scans leading zeros and stops at the first non-zero digit. It returns false only
                // if the last character is reached while still on zeros. So "000" fails and "001"
                // passes.
                for (int index = 0; index < inputPayerId.Length; index++)
                {
                    if (inputPayerId[index] != '0')
                        break;
                    if (inputPayerId[index] == '0' && index == inputPayerId.Length - 1)
                        return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Account id for process code "02": 1 to 20 digits and not all zeros, checked with the
        /// same leading-zero scan as PayerIdValidity.
        /// </summary>
        private bool AccountIdValidity(string inputAccountId)
        {
            try
            {
                if (inputAccountId.Length == 0)
                {
                    return false;
                }
                if (inputAccountId.Length > 20)
                {
                    return false;
                }
                for (int index = 0; index < inputAccountId.Length; index++)
                {
                    Int32.Parse(inputAccountId[index].ToString());
                }
                for (int index = 0; index < inputAccountId.Length; index++)
                {
                    if (inputAccountId[index] != '0')
                        break;
                    if (inputAccountId[index] == '0' && index == inputAccountId.Length - 1)
                        return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// At least 6 digits with a nonzero value. There is no explicit upper limit, but
        /// Convert.ToInt64 overflows beyond 9223372036854775807. That makes 20 or more digits
        /// return false through the catch.
        /// </summary>
        private bool BillIdValidity(string inputBillId)
        {
            try
            {
                if (inputBillId.Length < 6)
                {
                    return false;
                }
                for (int index = 0; index < inputBillId.Length; index++)
                {
                    Int32.Parse(inputBillId[index].ToString());
                }
                if (Convert.ToInt64(inputBillId) == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same rules as BillIdValidity: at least 6 digits, nonzero, and short enough to fit an
        /// Int64.
        /// </summary>
        private bool PayIdValidity(string inputPayId)
        {
            try
            {
                if (inputPayId.Length < 6)
                {
                    return false;
                }
                for (int index = 0; index < inputPayId.Length; index++)
                {
                    Int32.Parse(inputPayId[index].ToString());
                }
                if (Convert.ToInt64(inputPayId) == 0)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 1 to 18 digits and not all zeros, using the same leading-zero scan as the other
        /// identifier checks.
        /// </summary>
        private bool ReferenceNumberValidity(string inputReferenceNumber)
        {
            try
            {
                if (inputReferenceNumber.Length == 0)
                {
                    return false;
                }
                if (inputReferenceNumber.Length > 18)
                {
                    return false;
                }
                for (int index = 0; index < inputReferenceNumber.Length; index++)
                {
                    Int32.Parse(inputReferenceNumber[index].ToString());
                }
                for (int index = 0; index < inputReferenceNumber.Length; index++)
                {
                    if (inputReferenceNumber[index] != '0')
                        break;
                    if (inputReferenceNumber[index] == '0' && index == inputReferenceNumber.Length - 1)
                        return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Per-entry account check for process code "04". It is narrower than AccountIdValidity: 1
        /// to 10 digits instead of 1 to 20.
        /// </summary>
        private bool multiPayment_AccountIDValidity(string inputAccountId)
        {
            try
            {
                if (inputAccountId.Length == 0)
                {
                    return false;
                }
                if (inputAccountId.Length > 10)
                {
                    return false;
                }
                for (int index = 0; index < inputAccountId.Length; index++)
                {
                    Int32.Parse(inputAccountId[index].ToString());
                }

                for (int index = 0; index < inputAccountId.Length; index++)
                {
                    if (inputAccountId[index] != '0')
                        break;
                    if (inputAccountId[index] == '0' && index == inputAccountId.Length - 1)
                        return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Per-entry amount check for process code "04": 1 to 10 digits against the 12 allowed for
        /// a single amount, and nonzero.
        /// </summary>
        private bool multiPayment_AmountValidity(string inputAmount)
        {
            try
            {
                if (inputAmount.Length == 0)
                {
                    return false;
                }
                if (inputAmount.Length > 10)
                {
                    return false;
                }
                for (int index = 0; index < inputAmount.Length; index++)
                {
                    Int32.Parse(inputAmount[index].ToString());
                }

                if (Convert.ToInt64(inputAmount) == 0)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Validates the static link settings before anything is sent. It reads Connection's static
        /// fields directly, not the instance passed to the constructor.
        /// </summary>
        private Result.ReturnCodes CheckCommuType()
        {
            Result.ReturnCodes ret = Result.ReturnCodes.RetOk;
            string tmp_posPcCommuType = Connection.PospcCommunicationType;
            if (!IsPosPcCommuConfigOk(tmp_posPcCommuType))
            {
                return Result.ReturnCodes.ErrPcInvalidPospcCommunicationType;
            }
            // For TCP only the port number is checked, by rendering the int as text. Port 1024
            // gives "1024" and passes, while 443 gives "443" and fails the length rule.
            if (tmp_posPcCommuType.ToUpper() == "TCP/IP".ToUpper())
            {
                string enteredPortNumber = Connection.PosIpPort.Port.ToString();
                if (!TCP_SocketPortNumberValidity(enteredPortNumber))
                {
                    return Result.ReturnCodes.ErrPcInvalidInputTcpSocketPort;
                }
            }
            else
            {
                // For serial, the port name must be non-empty and the read timeout must be within
                // 2000 to 600000 ms.
                if (!PortNameValidity(Connection.PcPort.PortName))
                {
                    return Result.ReturnCodes.ErrPcInvalidInputPortname;
                }
                if (!TimeoutValidity(Connection.PcPort.ReadTimeout))
                {
                    return Result.ReturnCodes.ErrPcInvalidInputTimeout;
                }
            }
            return ret;
        }

        /// <summary>
        /// Discards both buffers, then closes the port. Every exception is swallowed, so the same
        /// call works on an open port and on one that was never opened. On an unopened port the
        /// discard throws InvalidOperationException and nothing else happens.
        /// </summary>
        private void SerialPortClose(SerialPort posSerialPort)
        {
            try
            {
                posSerialPort.DiscardInBuffer();
                posSerialPort.DiscardOutBuffer();
                posSerialPort.Close();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Returns false for codes where the device rejected an input field or an unconfirmed-data
        /// result, and for RetOkRequestId. Every other code returns true, including RetOk.
        /// RunTransaction uses this to decide whether to shut down the TCP client, so a successful
        /// TCP exchange is also shut down.
        /// </summary>
        public Boolean IS_FATAL_ERROR(Result.ReturnCodes retCode)
        {
            if (retCode == Result.ReturnCodes.ErrPosInvalidInputAccountid ||
                retCode == Result.ReturnCodes.ErrPosInvalidInputPayerid ||
                retCode == Result.ReturnCodes.ErrPosInvalidInputAmount ||
                retCode == Result.ReturnCodes.ErrPosInvalidInputRefrenceNumber ||
                retCode == Result.ReturnCodes.ErrPosInvalidInputBillId ||
                retCode == Result.ReturnCodes.ErrPosInvalidInputPaymentId ||
                retCode == Result.ReturnCodes.ErrPosInvalidInputAdditionaldata ||
                retCode == Result.ReturnCodes.ErrPosInvalidMultiPaymentAmount ||
                retCode == Result.ReturnCodes.ErrPosUnconfirmRecData ||
                retCode == Result.ReturnCodes.RetOkRequestId)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Packed BCD to a number, two digits per byte with the high nibble first. For example
        /// {0x01, 0x23} gives 0*100 + 0 + 1 = 1, then 1*100 + 20 + 3 = 123. Nibbles above 9 are not
        /// rejected and are added as their face value.
        /// </summary>
        private long ConverBcDtoDecimal(byte[] bcdValue)
        {
            long iDecimal = 0;
            byte value;

            for (int i = 0; i < bcdValue.Length; i++)
            {
                value = bcdValue[i];

                int Highnumber = value >> 4;
                int lowvAlue = value & 0x0F;
                iDecimal = iDecimal * 100 + (Highnumber * 10) + lowvAlue;
            }
            return iDecimal;
        }
        /// <summary>
        /// Packs ASCII digits into BCD, two per byte. For example "123" (0x31 0x32 0x33) has odd
        /// length, so it is left-padded to {0, 0x31, 0x32, 0x33}, masked to {0, 1, 2, 3} and packed
        /// as {0x01, 0x23}.
        /// </summary>
        static byte[] ByteArray2Bcd(byte[] inArray)
        {
            int arrayLength = inArray.Length;
            if (arrayLength % 2 != 0)
                arrayLength = arrayLength + 1;

            byte[] tmpArray = new byte[arrayLength];

            // An odd count gets a leading zero nibble, so the value is unchanged and the byte
            // count is length/2 rounded up.
            if (inArray.Length % 2 != 0)
            {
                Array.Copy(inArray, 0, tmpArray, 1, inArray.Length);
            }
            else
            {
                Array.Copy(inArray, 0, tmpArray, 0, inArray.Length);
            }

            // Keeps only the low nibble, which turns ASCII '0' to '9' (0x30 to 0x39) into 0 to 9.
            // Any character whose low nibble is 0 to 9 passes as that digit.
            for (int eachByte = 0; eachByte < tmpArray.Length; eachByte++)
            {
                tmpArray[eachByte] = (byte)(tmpArray[eachByte] & 0x0f);
            }

            byte[] ret = new byte[arrayLength / 2];

            for (int eachByte = 0; eachByte < ret.Length; eachByte++)
            {
                int hByte = tmpArray[eachByte * 2] << 4;
                int lByte = tmpArray[eachByte * 2 + 1] & 0x0f;

                // A nibble above 9, such as from ':' (0x3A gives 10), returns null. Callers read
                // .Length of the result, so null turns into an exception caught as
                // ErrPcPrepareTlvMsgFailed.
                if ((tmpArray[eachByte * 2] > 9) || (tmpArray[eachByte * 2 + 1] > 9)
                    || (tmpArray[eachByte * 2] < 0) || (tmpArray[eachByte * 2 + 1] < 0))
                {
                    return null;
                }

                ret[eachByte] = (byte)(hByte | lByte);
            }

            return ret;
        }
        /// <summary>
        /// Reverses packed BCD into one digit value (0 to 9) per output byte. For example {0x01,
        /// 0x23} gives {0, 1, 2, 3}. Any nibble above 9 returns null. ExtractReceiveBytes then
        /// fails on .Length and reports ErrPosPcOther.
        /// </summary>
        private static byte[] Bcd2ByteArray(byte[] inArray)
        {
            byte[] ret = new byte[inArray.Length * 2];
            for (int eachByte = 0; eachByte < inArray.Length; eachByte++)
            {
                int temp = inArray[eachByte] >> 4;
                int temp1 = inArray[eachByte] & 0x0f;

                if ((temp > 9) || (temp1 > 9) || (temp < 0) || (temp1 < 0))
                {
                    return null;
                }

                ret[eachByte * 2] = (byte)temp;
                ret[eachByte * 2 + 1] = (byte)temp1;
            }

            return ret;
        }

        /// <summary>
        /// Combines byte pairs into one byte each, taking the low nibble of the first as the high
        /// half and the low nibble of the second as the low half. For example ASCII "12" gives
        /// 0x12. Odd-length input returns null.
        /// </summary>
        private static byte[] Hexstr_HexBytes2Binary(byte[] inArray)
        {
            if (inArray.Length % 2 != 0)
                return null;

            byte[] ret = new byte[inArray.Length / 2];

            for (int eachByte = 0; eachByte < inArray.Length; eachByte++)
            {
                int tmpVar = (inArray[eachByte] & 0x0f) << 4;
                // The pre-increment moves to the second byte of the pair, and the for loop's own
                // increment then skips past it. eachByte/2 after the increment is the output
                // index: a pair at 0 and 1 gives index 0.
                int tmpVar1 = inArray[++eachByte] & 0x0f;

                if ((tmpVar > 0xf0) || (tmpVar1 > 0x0f) || (tmpVar < 0) || (tmpVar1 < 0))
                {
                    return null;
                }

                ret[eachByte / 2] = (byte)(tmpVar | tmpVar1);
            }

            return ret;
        }
        /// <summary>
        /// Parses one complete reply frame: four ASCII length digits, a TLV body, and two CRC
        /// bytes. It returns a Result whose ReturnCode reports either a framing or CRC failure or
        /// the device's own result code. inTransPCode is the process code sent, used to check the
        /// echoed tag 162. inTransSendAmount is not read.
        /// </summary>
        private Result ExtractReceiveBytes(byte[] inRecData, string inTransPCode, string inTransSendAmount)
        {
            Result retVal = new Result();

            // Placeholder values that the caller sees when the frame is rejected before the body
            // is parsed.
            retVal.SerialTransaction = "000000";
            retVal.TraceNumber = "0000000000000";
            retVal.TransactionDate = "0000000000";
            retVal.TransactionTime = "00000";
            retVal.Pan = "000000***0000";
            retVal.TerminalNo = "00000000";
            retVal.AccountNo = "00000000000000";
            retVal.ReasonCode = "";

            string rcvSerialNumberString = "000000";
            string rcvReferenceNumberString = "000000000000";
            string rcvTransactionDateString = "0000000000";
            string rcvTransactionTimeString = "00000";
            string rcvPanPrefixString = "";
            string rcvPanString = "000000***0000";
            string rcvTerminalIdString = "00000000";
            string rcvAccountIdString = "00000000000000";
            string rcvPcPosTrackingNumberString = "00000000000000";
            string rcvResultCodeString = "";
            int primitiveLength = 0;
            int lenTag;
            string lenString = "";
            byte tagId;
            byte lenTagLength;
            byte[] length = null;
            byte[] lengthBCD = null;
            string strValue = "";
            UInt16 iValue = 0;

            Result.ReturnCodes retTmp = Result.ReturnCodes.ErrPosPcOther;

            try
            {
                byte[] buffer = new byte[inRecData.Length];
                for (lenTag = 0; lenTag < inRecData.Length; lenTag++)
                {
                    buffer[lenTag] = inRecData[lenTag];
                }
                lenString = "";
                // The first four bytes are the whole frame length in ASCII decimal, counting the
                // prefix and the CRC. For example "0036" must match a 36-byte buffer. A short or
                // merged read fails with ErrPcInvalidRecSize, and non-digits throw into the outer
                // catch.
                for (lenTag = 0; lenTag < 4; lenTag++)
                {
                    lenString += Convert.ToChar(buffer[lenTag]);
                }
                primitiveLength = Convert.ToInt32(lenString);
                if (primitiveLength != buffer.Length)
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidRecSize;
                    return retVal;
                }

                // The last two bytes are the CRC that the sender appended, in its native byte
                // order.
                byte[] crcRec = new byte[2];
                int iCounter = primitiveLength - 2;
                lenTag = 0;
                for (int i = iCounter; i < primitiveLength; i++)
                {
                    crcRec[lenTag] = buffer[i];
                    lenTag++;
                }

                int tempBufferSize = 0;
                byte[] tempBuffer = new byte[2];
                try
                {
                    CrcTool crctool = new CrcTool();
                    // The CRC covers only the body between the 4-byte length prefix and the 2-byte
                    // CRC. RunTransaction computes its CRC over the same region when sending.
                    tempBufferSize = buffer.Length - 4 - 2;
                    byte[] tmpBuffer1 = new byte[tempBufferSize];
                    lenTag = 4;
                    for (int eachByte = 0; eachByte < tempBufferSize; eachByte++)
                    {
                        tmpBuffer1[eachByte] = buffer[lenTag];
                        lenTag++;
                    }
                    crctool.Init(CrcTool.CrcCode.Crc16);
                    // BitConverter uses the host's byte order, low byte first on little-endian
                    // machines. The sender used the same conversion, so the bytes compare position
                    // by position.
                    tempBuffer = BitConverter.GetBytes((UInt16)crctool.Crctablefast(tmpBuffer1));
                }
                catch (Exception)
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcCalculateCrcError;
                    return retVal;
                }

                try
                {
                    // Any differing byte rejects the whole frame before a single field is read, so
                    // a corrupted reply never fills the Result.
                    if (tempBuffer.Length == crcRec.Length)
                    {
                        for (int i = 0; i < tempBuffer.Length; i++)
                        {
                            if (tempBuffer[i] != crcRec[i])
                            {
                                retVal.ReturnCode = (int)Result.ReturnCodes.ErrPosPcCrcerrorInvalidData;
                                return retVal;
                            }
                        }
                    }
                    else
                    {
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPosPcCrcerrorInvalidData;
                        return retVal;
                    }
                }
                catch (Exception)
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPosPcCrcerrorInvalidData;
                    return retVal;

                }
                // Copies the body (length minus 6 bytes) so that the TLV walk indexes from 0.
                int crclen = primitiveLength - 4 - 2;
                byte[] recBuff = new byte[crclen];
                lenTag = 4;
                {
                    for (int i = 0; i < crclen; i++)
                    {
                        recBuff[i] = buffer[lenTag];
                        lenTag++;
                    }
                }
                lenTag = 0;
                {
                    // Each record is one tag byte, one length byte, and that many value bytes.
                    // lenTag moves through all three. A tag with no case advances past only its
                    // own byte, so its length and value bytes are then read as further tags.
                    // Reading past the end throws into the outer catch.
                    while (lenTag < recBuff.Length)
                    {
                        tagId = 0;
                        tagId = recBuff[lenTag];
                        lenTag++;

                        switch (tagId)
                        {
                            // Tag 192 is the result code as ASCII text. Only its first two
                            // characters are interpreted, after the loop.
                            case 192:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                strValue = "";
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    strValue += Convert.ToChar(recBuff[lenTag]);
                                    lenTag++;
                                }
                                rcvResultCodeString = strValue;
                                break;
                            // Tag 193 is a BCD serial number. Digits are appended one by one, so
                            // {0x00, 0x12} becomes "0012", and Int64.Parse later drops the leading
                            // zeros.
                            case 193:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                length = new byte[lenTagLength];
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    length[i] = recBuff[lenTag];
                                    lenTag++;
                                }
                                lengthBCD = Bcd2ByteArray(length);
                                strValue = "";

                                iValue = 0;
                                for (int i = 0; i < lengthBCD.Length; i++)
                                {
                                    iValue = Convert.ToUInt16(lengthBCD[i]);
                                    strValue += iValue.ToString();
                                }
                                rcvSerialNumberString = strValue;
                                break;
                            // Tag 194 holds the reference number as BCD. It is decoded like tag
                            // 193 and stored as TraceNumber after leading zeros are dropped.
                            case 194:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                length = new byte[lenTagLength];
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    length[i] = recBuff[lenTag];
                                    lenTag++;
                                }
                                lengthBCD = Bcd2ByteArray(length);
                                strValue = "";
                                iValue = 0;
                                for (int i = 0; i < lengthBCD.Length; i++)
                                {
                                    iValue = Convert.ToUInt16(lengthBCD[i]);
                                    strValue += iValue.ToString();
                                }
                                rcvReferenceNumberString = strValue;
                                break;
                            case 195:
                                // Tag 195, the transaction date, is ASCII and passes to the Result
                                // unchanged.
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                strValue = "";
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    strValue += Convert.ToChar(recBuff[lenTag]);
                                    lenTag++;
                                }
                                rcvTransactionDateString = strValue;
                                break;
                            case 196:
                                // Tag 196, the transaction time, is ASCII and passes to the Result
                                // unchanged.
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                strValue = "";
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    strValue += Convert.ToChar(recBuff[lenTag]);
                                    lenTag++;
                                }
                                rcvTransactionTimeString = strValue;
                                break;
                            // Tag 197 is BCD digits that form the part of Pan after "***". They
                            // are never run through Int64.Parse, so leading zeros survive.
                            case 197:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                length = new byte[lenTagLength];
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    length[i] = recBuff[lenTag];
                                    lenTag++;
                                }
                                lengthBCD = Bcd2ByteArray(length);
                                strValue = "";
                                for (int i = 0; i < lengthBCD.Length; i++)
                                {
                                    strValue += lengthBCD[i].ToString();
                                }
                                rcvPanString = strValue;
                                break;
                            // Tag 198 is BCD digits that form the part of Pan before "***".
                            case 198:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                length = new byte[lenTagLength];
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    length[i] = recBuff[lenTag];
                                    lenTag++;
                                }
                                lengthBCD = Bcd2ByteArray(length);
                                strValue = "";
                                for (int i = 0; i < lengthBCD.Length; i++)
                                {
                                    strValue += lengthBCD[i].ToString();
                                }
                                rcvPanPrefixString = strValue;
                                break;
                            // Tag 199 is the terminal number in BCD. Its leading zeros are dropped
                            // when it is stored as TerminalNo.
                            case 199:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                length = new byte[lenTagLength];
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    length[i] = recBuff[lenTag];
                                    lenTag++;
                                }
                                lengthBCD = Bcd2ByteArray(length);
                                strValue = "";
                                iValue = 0;
                                for (int i = 0; i < lengthBCD.Length; i++)
                                {
                                    iValue = Convert.ToUInt16(lengthBCD[i]);
                                    strValue += iValue.ToString();
                                }

                                rcvTerminalIdString = strValue;
                                break;
                            // Tag 200 is the account number in BCD, stored as AccountNo with
                            // leading zeros dropped.
                            case 200:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                length = new byte[lenTagLength];
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    length[i] = recBuff[lenTag];
                                    lenTag++;
                                }
                                lengthBCD = Bcd2ByteArray(length);
                                strValue = "";
                                iValue = 0;
                                for (int i = 0; i < lengthBCD.Length; i++)
                                {
                                    iValue = Convert.ToUInt16(lengthBCD[i]);
                                    strValue += iValue.ToString();
                                }
                                rcvAccountIdString = strValue;
                                break;
                            // Tag 162 echoes the process code in BCD, and the value is compared
                            // with the one sent.
                            case 162:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                length = new byte[lenTagLength];
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    length[i] = recBuff[lenTag];
                                    lenTag++;
                                }
                                lengthBCD = Bcd2ByteArray(length);
                                strValue = "";
                                iValue = 0;
                                for (int i = 0; i < lengthBCD.Length; i++)
                                {
                                    iValue = Convert.ToUInt16(lengthBCD[i]);
                                    strValue += iValue.ToString();
                                }
                                // Compared as numbers, so a sent "01" and an echoed {0x01} ("01")
                                // both give 1 and match. A mismatch ends parsing with
                                // ErrPcInvalidRecProcessCode. If inTransPCode does not parse as
                                // UInt16, the check is skipped.
                                if (UInt16.TryParse(inTransPCode, out UInt16 inPCodeValue) && inPCodeValue != UInt16.Parse(strValue))
                                {
                                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidRecProcessCode;
                                    return retVal;
                                }
                                break;
                            // Tag 164 is the PC id as ASCII. It becomes Result.PcId, replacing the
                            // placeholder.
                            case 164:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                strValue = "";
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    strValue += Convert.ToChar(recBuff[lenTag]);
                                    lenTag++;
                                }
                                rcvPcPosTrackingNumberString = strValue;
                                break;
                            // Tag 228 is a BCD request id, stored as ReqId without leading zeros.
                            // An empty value makes Int64.Parse throw, which gives ErrPosPcOther.
                            case 228:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                length = new byte[lenTagLength];
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    length[i] = recBuff[lenTag];
                                    lenTag++;
                                }
                                lengthBCD = Bcd2ByteArray(length);
                                strValue = "";
                                iValue = 0;
                                for (int i = 0; i < lengthBCD.Length; i++)
                                {
                                    iValue = Convert.ToUInt16(lengthBCD[i]);
                                    strValue += iValue.ToString();
                                }
                                retVal.ReqId = Int64.Parse(strValue).ToString();
                                break;
                            // Tag 176 in the reply is a BCD amount, stored as TotalAmount without
                            // leading zeros.
                            case 176:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                length = new byte[lenTagLength];
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    length[i] = recBuff[lenTag];
                                    lenTag++;
                                }
                                lengthBCD = Bcd2ByteArray(length);
                                strValue = "";
                                iValue = 0;
                                for (int i = 0; i < lengthBCD.Length; i++)
                                {
                                    iValue = Convert.ToUInt16(lengthBCD[i]);
                                    strValue += iValue.ToString();
                                }
                                Int64.Parse(strValue).ToString();
                                retVal.TotalAmount = Int64.Parse(strValue).ToString();
                                break;
                            // Tag 202 is a BCD amount, stored as DiscountAmount without leading
                            // zeros.
                            case 202:
                                lenTagLength = 0;
                                lenTagLength = recBuff[lenTag];
                                lenTag++;
                                length = new byte[lenTagLength];
                                for (int i = 0; i < lenTagLength; i++)
                                {
                                    length[i] = recBuff[lenTag];
                                    lenTag++;
                                }
                                lengthBCD = Bcd2ByteArray(length);
                                strValue = "";
                                iValue = 0;
                                for (int i = 0; i < lengthBCD.Length; i++)
                                {
                                    iValue = Convert.ToUInt16(lengthBCD[i]);
                                    strValue += iValue.ToString();
                                }
                                retVal.DiscountAmount = Int64.Parse(strValue).ToString();
                                break;
                        }

                    }

                    // Fields that the reply did not contain keep their all-zero placeholders,
                    // which parse to "0". Date and time are copied as text. Pan joins the prefix,
                    // "***" and the remaining digits.
                    retVal.SerialTransaction = Int64.Parse(rcvSerialNumberString).ToString();
                    retVal.TraceNumber = Int64.Parse(rcvReferenceNumberString).ToString();
                    retVal.PcId = rcvPcPosTrackingNumberString;
                    retVal.TransactionDate = rcvTransactionDateString;
                    retVal.TransactionTime = rcvTransactionTimeString;
                    retVal.Pan = rcvPanPrefixString + "***" + rcvPanString;
                    retVal.AccountNo = Int64.Parse(rcvAccountIdString).ToString();
                    retVal.TerminalNo = Int64.Parse(rcvTerminalIdString).ToString();


                    // Reached only after the walk. When a request id came back and the sent
                    // process code was "ff", the reply is rejected with ErrPcInvalidRecRequestCode
                    // before the result code is read.
                    if (retVal.ReqId.ToString().Length > 0)
                    {
                        if (inTransPCode == "ff")
                        {
                            retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidRecRequestCode;
                            return retVal;
                        }
                    }

                    // Maps the first two characters of tag 192. "00" means success, and fixed
                    // letter pairs map to specific device errors. An absent or one-character tag
                    // 192 makes Substring throw, and the outer catch reports ErrPosPcOther.
                    if (rcvResultCodeString.Substring(0, 2) == "00")
                    {
                        retTmp = Result.ReturnCodes.RetOk;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FE")
                    {
                        retTmp = Result.ReturnCodes.ErrPosInvalidData;

                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FB")
                    {
                        retTmp = Result.ReturnCodes.ErrPosInvalidInputAmount;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FT")
                    {
                        retTmp = Result.ReturnCodes.ErrPosInvalidMultiPaymentAmount;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FC")
                    {
                        retTmp = Result.ReturnCodes.ErrPosInvalidInputPayerid;

                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FI")
                    {
                        retTmp = Result.ReturnCodes.ErrPosInvalidInputAdditionaldata;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FL")
                    {
                        retTmp = Result.ReturnCodes.ErrPosUnconfirmRecData;

                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FU")
                    {
                        retTmp = Result.ReturnCodes.ErrPosUserAbort;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FD")
                    {
                        retTmp = Result.ReturnCodes.ErrPosToSendTransaction;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FA")
                    {
                        retTmp = Result.ReturnCodes.ErrPosCommunication;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FF")
                    {
                        retTmp = Result.ReturnCodes.ErrPosResponseReceivedTooLate;

                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FH")
                    {
                        retTmp = Result.ReturnCodes.ErrPosInvalidInputAccountid;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FG")
                    {
                        retTmp = Result.ReturnCodes.ErrPosInvalidInputBillId;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FP")
                    {
                        retTmp = Result.ReturnCodes.ErrPosInvalidInputPaymentId;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FR")
                    {
                        retTmp = Result.ReturnCodes.ErrPosPcCrcerrorInvalidData;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FM")
                    {
                        retTmp = Result.ReturnCodes.ErrPosInvalidInputRefrenceNumber;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "FS")
                    {
                        retTmp = Result.ReturnCodes.ErrPosPcOther;
                    }
                    else if (rcvResultCodeString.Substring(0, 2) == "BB")
                    {
                        retTmp = Result.ReturnCodes.RetPosBusy;

                    }
                    else
                    {
                        // Any other numeric pair from 01 to 99 is a declined transaction, and the
                        // pair is kept as ReasonCode. For example "51" gives ReasonCode "51" and
                        // ErrPosFailedTransaction. Non-numeric pairs such as "ZZ" throw and become
                        // ErrPosPcOther, and "-1" falls outside the range and also becomes
                        // ErrPosPcOther.
                        try
                        {
                            if (Convert.ToInt16(rcvResultCodeString.Substring(0, 2)) > 0 && Convert.ToInt16(rcvResultCodeString.Substring(0, 2)) < 100)
                            {
                                retVal.ReasonCode = rcvResultCodeString.Substring(0, 2);
                                retTmp = Result.ReturnCodes.ErrPosFailedTransaction;
                            }
                            else
                            {
                                retTmp = Result.ReturnCodes.ErrPosPcOther;
                            }
                        }
                        catch (Exception)
                        {
                            retTmp = Result.ReturnCodes.ErrPosPcOther;
                        }

                    }

                    retVal.ReturnCode = (int)retTmp;
                    return retVal;
                }

            }
            catch (Exception)
            {
                retVal.ReturnCode = (int)Result.ReturnCodes.ErrPosPcOther;
                return retVal;
            }
        }

        /// <summary>
        /// Turns the merchant message into a string of "\x"-prefixed hex tokens that RunTransaction
        /// converts to bytes. ASCII characters become their own code, with digits moved to
        /// 0x80–0x89, and accumulate in temp1 in input order. Each other character gets a state
        /// chosen from its neighbours, and the table code for that character and state is prepended
        /// to temp2. Earlier characters therefore end up later in the output, and ASCII runs are
        /// spliced in whole.
        /// </summary>
        private string ConvertUniToIransystem(string uni)
        {
            string symble = "";
            string state = "";
            string hexstr, hexvalue;
            string temp2 = "";
            string temp1 = "";
            string newtext = "";
            int unicode;
            int now = 0;
            int next = 1;
            int pre = -1;
            int add = 0;
            int englocnow = 0;
            // When the previous character is in this set, the current one gets state "b" instead
            // of "m", and at a word end "nce" instead of "e". The table can therefore give a
            // different code for the same letter.
            char[] iranDoNotConnect = new char[] { 'د', 'ذ', 'ر', 'ز', 'ژ', 'و', 'ا' };
            // Holds only the single argument, so the loop over q runs exactly once with q = 0.
            string[] input = new string[] { uni };
            for (int q = 0; q < 1; q++)
            {
                char[] chrUni = input[q].ToCharArray();
                foreach (char chr in chrUni)
                {
                    unicode = Convert.ToInt32(chr);
                    // Printable ASCII other than space, and control characters below 127, take
                    // this branch. Characters from 127 upward and the space go through the state
                    // machine below.
                    if (unicode < 127 && unicode != 32)
                    {
                        add = 1;
                        hexstr = string.Format("\\x{0:X}", unicode);
                        // Only the ten digits are remapped, from 0x30–0x39 to 0x80–0x89. Every
                        // other ASCII character keeps its code, so "A" yields "\x41".
                        switch (hexstr)
                        {
                            case "\\x30":
                                hexstr = "\\x80";
                                break;
                            case "\\x31":
                                hexstr = "\\x81";
                                break;
                            case "\\x32":
                                hexstr = "\\x82";
                                break;
                            case "\\x33":
                                hexstr = "\\x83";
                                break;
                            case "\\x34":
                                hexstr = "\\x84";
                                break;
                            case "\\x35":
                                hexstr = "\\x85";
                                break;
                            case "\\x36":
                                hexstr = "\\x86";
                                break;
                            case "\\x37":
                                hexstr = "\\x87";
                                break;
                            case "\\x38":
                                hexstr = "\\x88";
                                break;
                            case "\\x39":
                                hexstr = "\\x89";
                                break;
                        }
                        // Appending keeps ASCII runs in input order, while the state-machine
                        // branch prepends to temp2 and so reverses order.
                        temp1 = temp1 + hexstr;
                    }
                    else
                    {
                        add = 2;
                        // A character sandwiched between two ASCII characters is treated as part
                        // of the ASCII run (add = 1), so the pending run is not flushed before it.
                        if (now != 0 && next < chrUni.Length)
                        {
                            if (Convert.ToInt32(chrUni[pre]) < 127 && Convert.ToInt32(chrUni[next]) < 127)
                            {
                                add = 1;
                            }
                        }
                        // Otherwise the pending ASCII run is moved to the front of temp2 and
                        // emptied before this character is prepended in front of it.
                        if (add == 2)
                        {
                            temp2 = temp1 + temp2;
                            temp1 = "";
                        }

                        // State selection for a non-space character. "b" means the previous
                        // character is missing, a space or in iranDoNotConnect, and the next is
                        // not a space. "m" means mid-word. "e" means the next is a space or the
                        // end, with a joining previous character. "nce" means a word end with no
                        // joining previous character.
                        if (chrUni[now] != ' ')
                        {
                            if (next < chrUni.Length)
                            {
                                if (chrUni[next] != ' ')
                                {
                                    if (pre != -1)
                                    {
                                        if (chrUni[pre] != ' ')
                                        {
                                            // Every entry that does not match sets "m", and a
                                            // match sets "b" and stops the loop. The result is "b"
                                            // exactly when the previous character is in
                                            // iranDoNotConnect, and "m" otherwise.
                                            foreach (char c in iranDoNotConnect)
                                            {
                                                if (c == chrUni[pre])
                                                {
                                                    state = "b";
                                                    break;
                                                }
                                                else
                                                {
                                                    state = "m";
                                                    if (chrUni[now] == 1575 & chrUni[pre] == 1604)
                                                        state = "";

                                                }
                                            }
                                        }
                                        else
                                            state = "b";

                                        // Code point 1604 followed by 1575 gets state "ا". The
                                        // lookup key is then the two characters that the combined
                                        // "لا" case matches, so the pair is emitted as one code.
                                        if (chrUni[now] == 1604 & chrUni[next] == 1575)
                                            state = "ا";

                                        // The 1575 after a 1604 gets an empty state. Its key then
                                        // matches no case and nothing is emitted, because its code
                                        // was already covered by the combined pair.
                                        if (chrUni[now] == 1575 & chrUni[pre] == 1604)
                                            state = "";

                                    }
                                    else
                                        state = "b";
                                    if (chrUni[now] == 1604 & chrUni[next] == 1575)
                                        state = "ا";
                                }
                                else
                                {
                                    // The next character is a space. The state starts as "e" and
                                    // becomes "nce" when there is no previous character, or the
                                    // previous one is a space or in iranDoNotConnect.
                                    state = "e";
                                    foreach (char c in iranDoNotConnect)
                                    {
                                        if (pre == -1 || c == chrUni[pre] || chrUni[pre] == ' ')
                                        {
                                            state = "nce";
                                        }

                                    }
                                    if (chrUni[now] == 1575 & pre != -1 && chrUni[pre] == 1604)
                                        state = "";
                                }

                            }

                            else
                            {
                                // Last character of the input: "e" after a joining character,
                                // "nce" after a space, after a listed character, or when it is the
                                // only character.
                                state = "e";
                                if (pre != -1)
                                {
                                    foreach (char c in iranDoNotConnect)
                                    {
                                        if (c == chrUni[pre] || chrUni[pre] == ' ')
                                        {
                                            state = "nce";
                                        }

                                    }
                                    if (chrUni[now] == 1575 & chrUni[pre] == 1604)
                                        state = "";
                                }
                                else
                                    state = "nce";
                            }
                        }
                        else
                        {
                            // A space gets "nce", unless both neighbours are ASCII. It is then
                            // "eng" and stays in the ASCII run. englocnow records its position for
                            // the flush after the switch.
                            state = "nce";
                            if (now != 0 && next < chrUni.Length)
                            {
                                if (Convert.ToInt32(chrUni[pre]) < 127 && Convert.ToInt32(chrUni[next]) < 127)
                                {
                                    state = "eng";
                                    englocnow = now;
                                    add = 1;
                                }
                            }


                        }
                        // The lookup key is the character followed by its state, for example "ب" +
                        // "b". Combinations with no case, including any empty state, add nothing
                        // to the output.
                        hexvalue = chr + state;
                        switch (hexvalue)
                        {
                            // A space inside an English phrase is appended to temp1 so that the
                            // phrase stays in input order.
                            case " eng":
                                temp1 = temp1 + "\\x20";
                                break;
                            // All other spaces are prepended to temp2 like any other character in
                            // this branch.
                            case " e":
                                temp2 = "\\x20" + temp2;
                                break;
                            case " nce":
                                temp2 = "\\x20" + temp2;
                                break;
                            case " m":
                                temp2 = "\\x20" + temp2;
                                break;
                            case " b":
                                temp2 = "\\x20" + temp2;
                                break;
                            case "،e":
                                temp2 = "\\x8a" + temp2;
                                break;
                            case "،nce":
                                temp2 = "\\x8a" + temp2;
                                break;
                            case "،m":
                                temp2 = "\\x8a" + temp2;
                                break;
                            case "،b":
                                temp2 = "\\x8a" + temp2;
                                break;
                            case "-e":
                                temp2 = "\\x8b" + temp2;
                                break;
                            case "-nce":
                                temp2 = "\\x8b" + temp2;
                                break;
                            case "-m":
                                temp2 = "\\x8b" + temp2;
                                break;
                            case "-b":
                                temp2 = "\\x8b" + temp2;
                                break;
                            case "؟e":
                                temp2 = "\\x8c" + temp2;
                                break;
                            case "؟nce":
                                temp2 = "\\x8c" + temp2;
                                break;
                            case "؟m":
                                temp2 = "\\x8c" + temp2;
                                break;
                            case "؟b":
                                temp2 = "\\x8c" + temp2;
                                break;
                            case "آe":
                                temp2 = "\\x8d" + temp2;
                                break;
                            case "آnce":
                                temp2 = "\\x8d" + temp2;
                                break;
                            case "آm":
                                temp2 = "\\x8d" + temp2;
                                break;
                            case "آb":
                                temp2 = "\\x8d" + temp2;
                                break;
                            case "ئe":
                                temp2 = "\\x8e" + temp2;
                                break;
                            case "ئnce":
                                temp2 = "\\x8e" + temp2;
                                break;
                            case "ئm":
                                temp2 = "\\x8e" + temp2;
                                break;
                            case "ئb":
                                temp2 = "\\x8e" + temp2;
                                break;
                            case "ءe":
                                temp2 = "\\x8f" + temp2;
                                break;
                            case "ءnce":
                                temp2 = "\\x8f" + temp2;
                                break;
                            case "ءm":
                                temp2 = "\\x8f" + temp2;
                                break;
                            case "ءb":
                                temp2 = "\\x8f" + temp2;
                                break;
                            case "اe":
                                temp2 = "\\x91" + temp2;
                                break;
                            case "اnce":
                                temp2 = "\\x90" + temp2;
                                break;
                            case "اm":
                                temp2 = "\\x91" + temp2;
                                break;
                            case "اb":
                                temp2 = "\\x90" + temp2;
                                break;
                            case "بe":
                                temp2 = "\\x92" + temp2;
                                break;
                            case "بnce":
                                temp2 = "\\x92" + temp2;
                                break;
                            case "بm":
                                temp2 = "\\x93" + temp2;
                                break;
                            case "بb":
                                temp2 = "\\x93" + temp2;
                                break;
                            case "پe":
                                temp2 = "\\x94" + temp2;
                                break;
                            case "پnce":
                                temp2 = "\\x94" + temp2;
                                break;
                            case "پm":
                                temp2 = "\\x95" + temp2;
                                break;
                            case "پb":
                                temp2 = "\\x95" + temp2;
                                break;
                            case "تe":
                                temp2 = "\\x96" + temp2;
                                break;
                            case "تnce":
                                temp2 = "\\x96" + temp2;
                                break;
                            case "تm":
                                temp2 = "\\x97" + temp2;
                                break;
                            case "تb":
                                temp2 = "\\x97" + temp2;
                                break;
                            case "ثe":
                                temp2 = "\\x98" + temp2;
                                break;
                            case "ثnce":
                                temp2 = "\\x98" + temp2;
                                break;
                            case "ثm":
                                temp2 = "\\x99" + temp2;
                                break;
                            case "ثb":
                                temp2 = "\\x99" + temp2;
                                break;
                            case "جe":
                                temp2 = "\\x9a" + temp2;
                                break;
                            case "جnce":
                                temp2 = "\\x9a" + temp2;
                                break;
                            case "جm":
                                temp2 = "\\x9b" + temp2;
                                break;
                            case "جb":
                                temp2 = "\\x9b" + temp2;
                                break;
                            case "چe":
                                temp2 = "\\x9c" + temp2;
                                break;
                            case "چnce":
                                temp2 = "\\x9c" + temp2;
                                break;
                            case "چm":
                                temp2 = "\\x9d" + temp2;
                                break;
                            case "چb":
                                temp2 = "\\x9d" + temp2;
                                break;
                            case "حe":
                                temp2 = "\\x9e" + temp2;
                                break;
                            case "حnce":
                                temp2 = "\\x9e" + temp2;
                                break;
                            case "حm":
                                temp2 = "\\x9f" + temp2;
                                break;
                            case "حb":
                                temp2 = "\\x9f" + temp2;
                                break;
                            case "خe":
                                temp2 = "\\xa0" + temp2;
                                break;
                            case "خnce":
                                temp2 = "\\xa0" + temp2;
                                break;
                            case "خm":
                                temp2 = "\\xa1" + temp2;
                                break;
                            case "خb":
                                temp2 = "\\xa1" + temp2;
                                break;
                            case "دnce":
                                temp2 = "\\xa2" + temp2;
                                break;
                            case "دe":
                                temp2 = "\\xa2" + temp2;
                                break;
                            case "دm":
                                temp2 = "\\xa2" + temp2;
                                break;
                            case "دb":
                                temp2 = "\\xa2" + temp2;
                                break;
                            case "ذe":
                                temp2 = "\\xa3" + temp2;
                                break;
                            case "ذnce":
                                temp2 = "\\xa3" + temp2;
                                break;
                            case "ذm":
                                temp2 = "\\xa3" + temp2;
                                break;
                            case "ذb":
                                temp2 = "\\xa3" + temp2;
                                break;
                            case "رe":
                                temp2 = "\\xa4" + temp2;
                                break;
                            case "رnce":
                                temp2 = "\\xa4" + temp2;
                                break;
                            case "رm":
                                temp2 = "\\xa4" + temp2;
                                break;
                            case "رb":
                                temp2 = "\\xa4" + temp2;
                                break;
                            case "زe":
                                temp2 = "\\xa5" + temp2;
                                break;
                            case "زnce":
                                temp2 = "\\xa5" + temp2;
                                break;
                            case "زm":
                                temp2 = "\\xa5" + temp2;
                                break;
                            case "زb":
                                temp2 = "\\xa5" + temp2;
                                break;
                            case "ژe":
                                temp2 = "\\xa6" + temp2;
                                break;
                            case "ژnce":
                                temp2 = "\\xa6" + temp2;
                                break;
                            case "ژm":
                                temp2 = "\\xa6" + temp2;
                                break;
                            case "ژb":
                                temp2 = "\\xa6" + temp2;
                                break;
                            case "سe":
                                temp2 = "\\xa7" + temp2;
                                break;
                            case "سnce":
                                temp2 = "\\xa7" + temp2;
                                break;
                            case "سm":
                                temp2 = "\\xa8" + temp2;
                                break;
                            case "سb":
                                temp2 = "\\xa8" + temp2;
                                break;
                            case "شe":
                                temp2 = "\\xa9" + temp2;
                                break;
                            case "شnce":
                                temp2 = "\\xa9" + temp2;
                                break;
                            case "شm":
                                temp2 = "\\xaa" + temp2;
                                break;
                            case "شb":
                                temp2 = "\\xaa" + temp2;
                                break;
                            case "صe":
                                temp2 = "\\xab" + temp2;
                                break;
                            case "صnce":
                                temp2 = "\\xab" + temp2;
                                break;
                            case "صm":
                                temp2 = "\\xac" + temp2;
                                break;
                            case "صb":
                                temp2 = "\\xac" + temp2;
                                break;
                            case "ضe":
                                temp2 = "\\xad" + temp2;
                                break;
                            case "ضnce":
                                temp2 = "\\xad" + temp2;
                                break;
                            case "ضm":
                                temp2 = "\\xae" + temp2;
                                break;
                            case "ضb":
                                temp2 = "\\xae" + temp2;
                                break;
                            case "طe":
                                temp2 = "\\xaf" + temp2;
                                break;
                            case "طnce":
                                temp2 = "\\xaf" + temp2;
                                break;
                            case "طm":
                                temp2 = "\\xaf" + temp2;
                                break;
                            case "طb":
                                temp2 = "\\xaf" + temp2;
                                break;
                            case "ظe":
                                temp2 = "\\xe0" + temp2;
                                break;
                            case "ظnce":
                                temp2 = "\\xe0" + temp2;
                                break;
                            case "ظm":
                                temp2 = "\\xe0" + temp2;
                                break;
                            case "ظb":
                                temp2 = "\\xe0" + temp2;
                                break;
                            case "عnce":
                                temp2 = "\\xe1" + temp2;
                                break;
                            case "عe":
                                temp2 = "\\xe2" + temp2;
                                break;
                            case "عm":
                                temp2 = "\\xe3" + temp2;
                                break;
                            case "عb":
                                temp2 = "\\xe4" + temp2;
                                break;
                            case "غnce":
                                temp2 = "\\xe5" + temp2;
                                break;
                            case "غe":
                                temp2 = "\\xe6" + temp2;
                                break;
                            case "غm":
                                temp2 = "\\xe7" + temp2;
                                break;
                            case "غb":
                                temp2 = "\\xe8" + temp2;
                                break;
                            case "فe":
                                temp2 = "\\xe9" + temp2;
                                break;
                            case "فnce":
                                temp2 = "\\xe9" + temp2;
                                break;
                            case "فm":
                                temp2 = "\\xea" + temp2;
                                break;
                            case "فb":
                                temp2 = "\\xea" + temp2;
                                break;
                            case "قe":
                                temp2 = "\\xeb" + temp2;
                                break;
                            case "قnce":
                                temp2 = "\\xeb" + temp2;
                                break;
                            case "قm":
                                temp2 = "\\xec" + temp2;
                                break;
                            case "قb":
                                temp2 = "\\xec" + temp2;
                                break;
                            case "کe":
                                temp2 = "\\xed" + temp2;
                                break;
                            case "کnce":
                                temp2 = "\\xed" + temp2;
                                break;
                            case "کm":
                                temp2 = "\\xee" + temp2;
                                break;
                            case "کb":
                                temp2 = "\\xee" + temp2;
                                break;
                            case "گe":
                                temp2 = "\\xef" + temp2;
                                break;
                            case "گnce":
                                temp2 = "\\xef" + temp2;
                                break;
                            case "گm":
                                temp2 = "\\xf0" + temp2;
                                break;
                            case "گb":
                                temp2 = "\\xf0" + temp2;
                                break;
                            case "لe":
                                temp2 = "\\xf1" + temp2;
                                break;
                            case "لnce":
                                temp2 = "\\xf1" + temp2;
                                break;
                            case "لا":
                                temp2 = "\\xf2" + temp2;
                                break;
                            case "لm":
                                temp2 = "\\xf3" + temp2;
                                break;
                            case "لb":
                                temp2 = "\\xf3" + temp2;
                                break;
                            case "مe":
                                temp2 = "\\xf4" + temp2;
                                break;
                            case "مnce":
                                temp2 = "\\xf4" + temp2;
                                break;
                            case "مm":
                                temp2 = "\\xf5" + temp2;
                                break;
                            case "مb":
                                temp2 = "\\xf5" + temp2;
                                break;
                            case "نe":
                                temp2 = "\\xf6" + temp2;
                                break;
                            case "نnce":
                                temp2 = "\\xf6" + temp2;
                                break;
                            case "نm":
                                temp2 = "\\xf7" + temp2;
                                break;
                            case "نb":
                                temp2 = "\\xf7" + temp2;
                                break;
                            case "وe":
                                temp2 = "\\xf8" + temp2;
                                break;
                            case "وnce":
                                temp2 = "\\xf8" + temp2;
                                break;
                            case "وm":
                                temp2 = "\\xf8" + temp2;
                                break;
                            case "وb":
                                temp2 = "\\xf8" + temp2;
                                break;
                            case "هe":
                                temp2 = "\\xf9" + temp2;
                                break;
                            case "هnce":
                                temp2 = "\\xf9" + temp2;
                                break;
                            case "هm":
                                temp2 = "\\xfa" + temp2;
                                break;
                            case "هb":
                                temp2 = "\\xfb" + temp2;
                                break;
                            case "یe":
                                temp2 = "\\xfc" + temp2;
                                break;
                            case "یnce":
                                temp2 = "\\xfd" + temp2;
                                break;
                            case "یm":
                                temp2 = "\\xfe" + temp2;
                                break;
                            case "یb":
                                temp2 = "\\xfe" + temp2;
                                break;
                            default: break;
                        }
                        hexvalue = "";
                        state = "";
                    }

                    // now, next and pre always move together, so pre = now - 1 and next = now + 1
                    // for the following character.
                    now = now + 1;
                    next = next + 1;
                    pre = pre + 1;

                    // After a character outside the ASCII run, the pending run is moved to the
                    // front of temp2 and cleared. The exception is a recorded "eng" space with
                    // ASCII on both sides: then the run is appended to the end of temp2 and temp1
                    // is left as it is.
                    if (add == 2)
                    {
                        if (englocnow != 0 && englocnow + 1 < chrUni.Length)
                        {
                            if (Convert.ToInt32(chrUni[englocnow - 1]) < 127 && Convert.ToInt32(chrUni[englocnow + 1]) < 127)
                            {

                                temp2 += temp1;
                            }

                        }
                        else
                        {
                            temp2 = temp1 + temp2;
                            temp1 = "";
                        }
                    }
                    // At the end of the input, whatever ASCII is still pending goes to the front
                    // of temp2, so a pure ASCII input such as "ab" comes out as "\x61\x62".
                    if (now == chrUni.Length)
                    {
                        temp2 = temp1 + temp2;
                        temp1 = "";
                    }
                }
                // q is always 0 here, so no "\n" token is inserted.
                if (q > 0)
                {
                    newtext = newtext + "\\n";
                }

                if (input[q] != "")
                {
                    temp2 = newtext + temp2;
                    newtext = "";
                }

                symble = symble + temp2;
                temp2 = "";
                now = 0; next = 1; pre = -1;
            }
            // The result is text, not bytes; RunTransaction strips the "\x" markers and parses the
            // hex pairs.
            return symble;
        }

        /// <summary>
        /// Runs the link checks and then the field checks that apply to trans.ProcessCode, stopping
        /// at the first failure with its code. trans is a copy, so the amount it recomputes for
        /// "05" is used only for validation here. Length is read outside any try block: null
        /// MerchantadditionalData or MerchantMsg, or a null BillId/PayId for "05", throws to the
        /// caller.
        /// </summary>
        private Result CheckTransInfo(TransInfo trans)
        {
            Result retVal = new Result();
            string tmpCommuType = Connection.PospcCommunicationType;
            Result.ReturnCodes resultCode = CheckCommuType();
            if (resultCode != Result.ReturnCodes.RetOk)
            {
                retVal.ReturnCode = (int)resultCode;
                return retVal;
            }

            // Repeats Bill_Payment_Service's derivation so that the amount validated matches the
            // one sent: drop 8 characters for an 18-character bill id, otherwise 5, and append
            // "000" for bill ids of 13 characters or fewer.
            if (trans.ProcessCode == "05")
            {
                if (trans.BillId.Length == 18)
                {
                    trans.Amount = trans.PayId.Length > 8 ? trans.PayId.Substring(0, trans.PayId.Length - 8) : "";
                }
                else
                {
                    trans.Amount = trans.PayId.Substring(0, trans.PayId.Length - 5);
                }
                if (trans.BillId.Length <= 13)
                {
                    trans.Amount = trans.Amount + "000";
                }
            }

            // Amount is validated only for codes "01", "02", "04" and "05". Codes "11", "12" and
            // "13" send an amount that is not checked here.
            if (trans.ProcessCode == "01" || trans.ProcessCode == "02" ||
                trans.ProcessCode == "05" ||
                trans.ProcessCode == "04")
            {
                if (!AmountValidity(trans.Amount))
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidAmount;
                    return retVal;
                }
            }
            // The payer id is validated only for "01" and "02". For "12" and "13" it is encoded
            // without this check.
            if (trans.ProcessCode == "01" || trans.ProcessCode == "02")
            {
                if (!PayerIdValidity(trans.PayerId))
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputPayerid;
                    return retVal;
                }
            }
            if (trans.ProcessCode == "02" &&
                !AccountIdValidity(trans.AccountId))
            {
                retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputAccountid;
                return retVal;
            }
            if (trans.ProcessCode == "05")
            {
                if (!BillIdValidity(trans.BillId))
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputBillid;
                    return retVal;
                }
                if (!PayIdValidity(trans.PayId))
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputPayid;
                    return retVal;
                }
            }

            // Limits are in characters before encoding: 100 for additional data and 160 for the
            // merchant message. RunTransaction checks the merchant message again after conversion,
            // at 160 bytes.
            if (trans.MerchantadditionalData.Length != 0 && trans.MerchantadditionalData.Length > 100)
            {
                retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputAdditionaldata;
                return retVal;
            }
            if (trans.MerchantMsg.Length != 0 && trans.MerchantMsg.Length > 160)
            {
                retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputMerchantMessage;
                return retVal;
            }
            retVal.ReturnCode = (int)Result.ReturnCodes.RetOk;
            return retVal;
        }

        /// <summary>
        /// Validates, encodes, sends and decodes one request. It returns early with a PC-side code
        /// at the first failing step. Records go into a 1024-byte buffer in a fixed tag order: 160,
        /// 161, 162 and 164 always; then, depending on the code, 176–180, 225–227, 183 and 184;
        /// then 182 and 185. After that come the CRC, the length prefix, the exchange and
        /// ExtractReceiveBytes.
        /// </summary>
        private Result RunTransaction(Connection connect, TransInfo trans)
        {
            ulong totalAmount = 0;
            string accountId = "";
            string amount = "";
            string payerId = "";
            string reqList = "";

            byte[] utfBuffer1 = null;
            // Fixed 1024-byte work buffer. Fields are bounded by the validators, and the
            // multi-payment list is capped at 400 bytes, before anything is written into it.
            byte[] combackTLVMessage = new byte[1024];
            byte[] temp = null;
            byte[] temp1 = null;
            byte[] temp2 = null;

            int combackTLVMessageSize = 0;
            int newCombackTLVMessageSize, length, i;
            int idx = 0;
            string strLen = "";

            Result retVal = new Result();

            retVal = CheckTransInfo(trans);
            if (retVal.ReturnCode != (int)Result.ReturnCodes.RetOk)
            {
                return retVal;
            }

            try
            {
                i = 0;
                temp = null;

                // Tag 160 carries Globals.DllType as ASCII with a one-byte length.
                temp = System.Text.Encoding.ASCII.GetBytes(Globals.DllType);
                combackTLVMessage[i] = 160;
                i++;
                combackTLVMessage[i] = (Byte)(temp.Length);
                i++;
                for (length = 0; length < temp.Length; length++)
                {
                    combackTLVMessage[i] = temp[length];
                    i++;
                }

                temp = null;
                // Tag 161 carries Globals.DllVersion packed as BCD. Each of its characters must
                // have a low nibble of 0 to 9; otherwise ByteArray2Bcd returns null and the
                // request fails with ErrPcPrepareTlvMsgFailed.
                temp = System.Text.Encoding.ASCII.GetBytes(Globals.DllVersion);
                temp1 = null;
                temp1 = ByteArray2Bcd(temp);

                combackTLVMessage[i] = 161;
                i++;
                combackTLVMessage[i] = (Byte)(temp1.Length);
                i++;
                for (length = 0; length < temp1.Length; length++)
                {
                    combackTLVMessage[i] = temp1[length];
                    i++;
                }

                temp = null;
                // Tag 162 is the process code in BCD, so "01" becomes the single byte 0x01. The
                // reply echoes this value and ExtractReceiveBytes checks it.
                temp = System.Text.Encoding.ASCII.GetBytes(trans.ProcessCode.ToString());
                temp1 = null;
                temp1 = ByteArray2Bcd(temp);

                combackTLVMessage[i] = 162;
                i++;
                combackTLVMessage[i] = (Byte)(temp1.Length);
                i++;
                for (length = 0; length < temp1.Length; length++)
                {
                    combackTLVMessage[i] = temp1[length];
                    i++;
                }

                temp = null;
                // Tag 164 is the PC id as ASCII. The cast to Byte keeps only the low 8 bits of the
                // length, so ids longer than 255 bytes would get a wrong length byte.
                temp = System.Text.Encoding.ASCII.GetBytes(trans.PcId);
                combackTLVMessage[i] = 164;
                i++;
                UInt16 lenT = (UInt16)temp.Length;
                combackTLVMessage[i] = (Byte)(lenT);
                i++;
                for (length = 0; length < temp.Length; length++)
                {
                    combackTLVMessage[i] = temp[length];
                    i++;
                }

                // Tag 176 is the amount in BCD, for every code except "06". For example "15000"
                // has odd length and becomes {0x01, 0x50, 0x00}.
                if (trans.ProcessCode == "01" ||
                    trans.ProcessCode == "02" ||
                    trans.ProcessCode == "05" ||
                    trans.ProcessCode == "04" ||
                    trans.ProcessCode == "11" ||
                    trans.ProcessCode == "12" ||
                    trans.ProcessCode == "13")
                {
                    temp = null;
                    temp = System.Text.Encoding.ASCII.GetBytes(trans.Amount.ToString());
                    temp1 = null;
                    temp1 = ByteArray2Bcd(temp);

                    combackTLVMessage[i] = 176;
                    i++;
                    combackTLVMessage[i] = (Byte)(temp1.Length);
                    i++;
                    for (length = 0; length < temp1.Length; length++)
                    {
                        combackTLVMessage[i] = temp1[length];
                        i++;
                    }
                }


                if (trans.ProcessCode == "01" || trans.ProcessCode == "02" ||
                    trans.ProcessCode == "12" || trans.ProcessCode == "13")
                {
                    // An empty payer id omits tag 177 entirely instead of sending a zero-length
                    // record.
                    if (trans.PayerId.Length != 0)
                    {
                        temp = null;
                        temp = System.Text.Encoding.ASCII.GetBytes(trans.PayerId);
                        temp1 = null;
                        temp1 = ByteArray2Bcd(temp);

                        combackTLVMessage[i] = 177;
                        i++;
                        combackTLVMessage[i] = (Byte)(temp1.Length);
                        i++;
                        for (length = 0; length < temp1.Length; length++)
                        {
                            combackTLVMessage[i] = temp1[length];
                            i++;
                        }
                    }
                }


                // Tag 178 is the account id in BCD, for "02", "12" and "13". A null AccountId for
                // "12" or "13" throws at GetBytes and is reported as ErrPcPrepareTlvMsgFailed.
                if (trans.ProcessCode == "02" || trans.ProcessCode == "12" ||
                    trans.ProcessCode == "13")
                {
                    temp = null;
                    temp = System.Text.Encoding.ASCII.GetBytes(trans.AccountId);
                    temp1 = null;
                    temp1 = ByteArray2Bcd(temp);

                    combackTLVMessage[i] = 178;
                    i++;
                    combackTLVMessage[i] = (Byte)(temp1.Length);
                    i++;
                    for (length = 0; length < temp1.Length; length++)
                    {
                        combackTLVMessage[i] = temp1[length];
                        i++;
                    }

                }
                // A bill payment sends the bill id (tag 179) and the pay id (tag 180) as BCD. The
                // amount derived from the pay id has already gone out under tag 176.
                if (trans.ProcessCode == "05")
                {
                    temp = null;
                    temp = System.Text.Encoding.ASCII.GetBytes(trans.BillId);
                    temp1 = null;
                    temp1 = ByteArray2Bcd(temp);

                    combackTLVMessage[i] = 179;
                    i++;
                    combackTLVMessage[i] = (Byte)(temp1.Length);
                    i++;
                    for (length = 0; length < temp1.Length; length++)
                    {
                        combackTLVMessage[i] = temp1[length];
                        i++;
                    }

                    temp = null;
                    temp = System.Text.Encoding.ASCII.GetBytes(trans.PayId);
                    temp1 = null;
                    temp1 = ByteArray2Bcd(temp);

                    combackTLVMessage[i] = 180;
                    i++;
                    combackTLVMessage[i] = (Byte)(temp1.Length);
                    i++;
                    for (length = 0; length < temp1.Length; length++)
                    {
                        combackTLVMessage[i] = temp1[length];
                        i++;
                    }

                }
                // Request id: tag 225 carries the fixed ASCII "1", tag 226 the first message and
                // tag 227 the second, both UTF-8. Each length is a single byte, so each message
                // must encode to at most 255 bytes. A null message throws at GetBytes and is
                // reported as ErrPcPrepareTlvMsgFailed.
                if (trans.ProcessCode == "06")
                {
                    byte[] utfBuffer = null;
                    byte[] utfBuffer1F = System.Text.Encoding.UTF8.GetBytes(trans.ReqIDuestMsgFa);
                    utfBuffer = new byte[utfBuffer1F.Length];
                    System.Array.Copy(utfBuffer1F, utfBuffer, utfBuffer1F.Length);
                    byte[] utfBuffer2 = null;
                    byte[] utfBuffer2E = System.Text.Encoding.UTF8.GetBytes(trans.ReqIDuestMsgEn);
                    utfBuffer2 = new byte[utfBuffer2E.Length];
                    System.Array.Copy(utfBuffer2E, utfBuffer2, utfBuffer2E.Length);
                    temp = null;
                    temp = System.Text.Encoding.ASCII.GetBytes("1");
                    combackTLVMessage[i] = 225;
                    i++;
                    combackTLVMessage[i] = (Byte)(temp.Length);
                    i++;
                    for (length = 0; length < temp.Length; length++)
                    {
                        combackTLVMessage[i] = temp[length];
                        i++;
                    }

                    combackTLVMessage[i] = 226;
                    i++;
                    combackTLVMessage[i] = (Byte)(utfBuffer.Length);
                    i++;
                    for (length = 0; length < utfBuffer.Length; length++)
                    {
                        combackTLVMessage[i] = utfBuffer[length];
                        i++;
                    }

                    combackTLVMessage[i] = 227;
                    i++;
                    combackTLVMessage[i] = (Byte)(utfBuffer2.Length);
                    i++;
                    for (length = 0; length < utfBuffer2.Length; length++)
                    {
                        combackTLVMessage[i] = utfBuffer2[length];
                        i++;
                    }
                }

                if (trans.ProcessCode == "04")
                {
                    // The list must hold 1 to 10 entries. A null list throws at Length and is
                    // reported as ErrPcPrepareTlvMsgFailed.
                    if (trans.RequestList.Length == 0 || trans.RequestList.Length > 10)
                    {
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputMultiPaymentRequestList;
                        return retVal;
                    }
                    for (length = 0; length < trans.RequestList.Length; length++)
                    {
                        // A null AccountId ends the list, so default struct entries after the real
                        // ones are ignored. If the first entry is null, the sum stays 0. That can
                        // never equal a validated nonzero total, so the request fails with
                        // ErrPcInvalidInputMultiPaymentAmount.
                        if (trans.RequestList[length].AccountId == null)
                        {
                            break;
                        }
                        accountId = trans.RequestList[length].AccountId;
                        if (!multiPayment_AccountIDValidity(accountId))
                        {
                            retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputAccountid;
                            return retVal;
                        }
                        amount = trans.RequestList[length].Amount;
                        if (!multiPayment_AmountValidity(amount))
                        {
                            retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidAmount;
                            return retVal;
                        }
                        // Sums the entry amounts as UInt64. Each has at most 10 digits and there
                        // are at most 10 entries, so the sum cannot exceed 11 digits.
                        totalAmount = ((UInt64.Parse(amount)) + totalAmount);
                        payerId = trans.RequestList[length].PayerId;
                        if (!PayerIdValidity(payerId))
                        {
                            retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputPayerid;
                            return retVal;
                        }
                        // Builds "account,amount,payer;" per entry. For example {"123", "5000",
                        // ""} and {"456", "3000", "789"} give "123,5000,;456,3000,789;", and
                        // totalAmount must then be "8000".
                        reqList = reqList
                                + trans.RequestList[length].AccountId + ","
                                + trans.RequestList[length].Amount + ","
                                + trans.RequestList[length].PayerId + ";";
                    }
                    if (totalAmount != UInt64.Parse(trans.Amount))
                    {
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputMultiPaymentAmount;
                        return retVal;
                    }
                    // The text list must be 1 to 400 characters, which keeps it inside the
                    // 1024-byte buffer alongside the other records.
                    if (reqList.Length <= 0 || reqList.Length > 400)
                    {
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputMultiPaymentRequestList;
                        return retVal;
                    }
                    temp = null;
                    temp = System.Text.Encoding.ASCII.GetBytes(reqList);
                    combackTLVMessage[i] = 183;
                    i++;
                    UInt16 tempLen = (UInt16)temp.Length;
                    // Lengths below 255 use one byte. Longer lists write 0xFF followed by a
                    // two-byte length in host byte order, so 300 becomes FF 2C 01 on a
                    // little-endian machine.
                    if (tempLen < 255)
                    {
                        combackTLVMessage[i] = (Byte)tempLen;
                        i++;
                    }
                    else
                    {
                        combackTLVMessage[i] = Convert.ToByte(255);
                        i++;
                        Byte[] tempB = new Byte[2] { 0, 0 };
                        tempB = BitConverter.GetBytes(tempLen);
                        for (length = 0; length < tempB.Length; length++)
                        {
                            combackTLVMessage[i] = tempB[length];
                            i++;
                        }

                    }
                    for (length = 0; length < temp.Length; length++)
                    {
                        combackTLVMessage[i] = temp[length];
                        i++;
                    }

                    // Tag 184 always has a one-byte value: the PrintDetail flag passed to
                    // MultiPayment.
                    combackTLVMessage[i] = 184;
                    i++;
                    combackTLVMessage[i] = (Byte)(1);
                    i++;
                    combackTLVMessage[i] = (Byte)(trans.PrintDetail);
                    i++;
                }

                // The merchant message is sent only when non-empty, as tag 182 with the bytes
                // produced by ConvertUniToIransystem.
                if (trans.MerchantMsg.Length != 0 && trans.MerchantMsg.Length != 0)
                {
                    // Cut to 512 characters before conversion; CheckTransInfo has already limited
                    // it to 160 characters.
                    string merchmessage = (trans.MerchantMsg.Length > 512 ? trans.MerchantMsg.Substring(0, 512) : trans.MerchantMsg);

                    string mMessage = ConvertUniToIransystem(merchmessage);
                    byte[] bMessage = null;
                    // ToUpper turns the "\x" markers into "\X", and the replaces strip them along
                    // with any ":" and "0x". This leaves a plain run of hex digits, two per output
                    // byte.
                    string temp_MERCH = mMessage.ToUpper().Replace(":", "").Replace("0x", "").Replace("\\x", "").Replace("\\X", "");
                    // An odd digit count cannot be split into bytes and is rejected. This happens,
                    // for example, when a character code below 0x10 was formatted as a single hex
                    // digit.
                    if (temp_MERCH.Length % 2 == 0)
                    {
                        int NumberChars = temp_MERCH.Length;
                        bMessage = new Byte[NumberChars / 2];
                        for (length = 0; length < NumberChars; length += 2)
                            bMessage[length / 2] = Convert.ToByte(temp_MERCH.Substring(length, 2), 16);
                        // After conversion the message must fit in 160 bytes, the same limit
                        // CheckTransInfo applied to characters.
                        if (bMessage.Length > 160)
                        {
                            retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputMerchantMessage;
                            return retVal;
                        }
                    }
                    else
                    {
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidInputMerchantMessage;
                        return retVal;
                    }

                    combackTLVMessage[i] = 182;
                    i++;
                    combackTLVMessage[i] = (Byte)(bMessage.Length);
                    i++;
                    for (length = 0; length < bMessage.Length; length++)
                    {
                        combackTLVMessage[i] = bMessage[length];
                        i++;
                    }
                }

                // Tag 185 is the additional data as UTF-8. CheckTransInfo capped it at 100
                // characters, but the length byte is cast from the byte count, so multi-byte
                // characters count more than once toward 255.
                if (trans.MerchantadditionalData.Length != 0)
                {
                    combackTLVMessage[i] = 185;
                    i++;
                    utfBuffer1 = System.Text.Encoding.UTF8.GetBytes(trans.MerchantadditionalData);
                    combackTLVMessage[i] = (Byte)(utfBuffer1.Length);
                    i++;
                    for (length = 0; length < utfBuffer1.Length; length++)
                    {
                        combackTLVMessage[i] = utfBuffer1[length];
                        i++;
                    }
                }

                // The CRC covers bytes 0 to i-1, which is the whole TLV body, and is appended
                // after it in host byte order. The 4-digit length prefix is added afterwards and
                // is not covered, which matches what ExtractReceiveBytes checks.
                try
                {
                    CrcTool crctool = new CrcTool();
                    byte[] bufcrc = new byte[i];
                    for (int y = 0; y < i; y++)
                    {
                        bufcrc[y] = combackTLVMessage[y];
                    }
                    crctool.Init(CrcTool.CrcCode.Crc16);
                    UInt16 tempValue = (UInt16)crctool.Crctablefast(bufcrc);
                    byte[] crcBytes = new byte[2] { 0, 0 };
                    crcBytes = BitConverter.GetBytes(tempValue);
                    for (length = 0; length < crcBytes.Length; length++)
                    {
                        combackTLVMessage[i] = crcBytes[length];
                        i++;
                    }
                }
                catch (Exception)
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcCalculateCrcError;
                    return retVal;
                }

                // The frame size counts the body, the 2 CRC bytes and the 4-digit prefix. For
                // example a 30-byte body plus 2 CRC bytes gives i = 32, so the size is 36 and the
                // prefix is "0036".
                combackTLVMessageSize = i + 4;
                temp2 = new byte[combackTLVMessageSize];
                strLen = "";
                strLen = combackTLVMessageSize.ToString().PadLeft(4, '0');
                temp = null;
                temp = System.Text.Encoding.ASCII.GetBytes(strLen);
                // The prefix is always 4 digits because the buffer keeps the size below 10000. So
                // i is 4 after this loop and the body copy starts at offset 4.
                for (i = 0; i < temp.Length; i++)
                {
                    temp2[i] = temp[i];
                }
                idx = 0;
                for (length = i; length < combackTLVMessageSize; length++)
                {
                    temp2[length] = combackTLVMessage[idx];
                    idx++;
                }
            }
            catch (Exception)
            {
                retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPrepareTlvMsgFailed;
                return retVal;
            }

            // TCP path: connect, send the frame, then read one reply into a 1024-byte buffer
            // through SynchronousClient's static methods.
            if (Connection.PospcCommunicationType.ToUpper() == "TCP/IP".ToUpper())
            {
                try
                {
                    // A failure while connecting is reported as ErrPcTcpSocketFailed. A failure
                    // while sending shuts the client down first and is reported as
                    // ErrPcTcpSocketSendMsgFailed.
                    SynchronousClient.StartClient(connect.PosIp, connect.PosPorTtcp);

                    try
                    {
                        SynchronousClient.SendClient(temp2);
                    }
                    catch (Exception exc)
                    {
                        exc.Message.ToString();
                        SynchronousClient.ShutDown();
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcTcpSocketSendMsgFailed;
                        return retVal;
                    }
                }
                catch (Exception exc)
                {
                    exc.Message.ToString();
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcTcpSocketFailed;
                    return retVal;
                }

                try
                {
                    byte[] receivedResponse = new byte[1024];
                    int receivedResponseSize = 0;

                    // GetClient returns the number of bytes placed in receivedResponse. Zero is
                    // treated as a failed receive, and the client is shut down before returning.
                    receivedResponseSize = SynchronousClient.GetClient(receivedResponse);
                    if (receivedResponseSize == 0)
                    {
                        SynchronousClient.ShutDown();
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcTcpSocketReceivedMsgFailed;
                        return retVal;
                    }

                    byte[] serialRecData = new byte[receivedResponseSize];
                    for (int y = 0; y < receivedResponseSize; y++)
                    {
                        serialRecData[y] = receivedResponse[y];
                    }
                    // Only the received bytes are passed on, so the length prefix check in
                    // ExtractReceiveBytes compares against what actually arrived.
                    retVal = ExtractReceiveBytes(serialRecData, trans.ProcessCode, trans.Amount);
                }
                catch (Exception)
                {
                    SynchronousClient.ShutDown();
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcTcpSocketReceivedMsgFailed;
                    return retVal;
                }

            }
            else
            {
                // Serial path: a new SerialPort is built from the static settings for every
                // request and closed before the reply is parsed, so nothing stays open between
                // calls.
                int index = 0;
                SerialPort posSerialPort = new SerialPort(
                    Connection.PcPort.PortName,
                    Connection.PcPort.BaudRate,
                    Connection.PcPort.Parity,
                    Connection.PcPort.DataBits,
                    Connection.PcPort.StopBits);
                posSerialPort.Handshake = Handshake.None;
                // The write timeout is fixed at 15 seconds; only the read timeout comes from the
                // configuration.
                posSerialPort.WriteTimeout = 15000;
                posSerialPort.ReadTimeout = Connection.PcPort.ReadTimeout;

                try
                {
                    // On the freshly created port the discard calls throw and SerialPortClose
                    // swallows that. Open then runs with no leftover state.
                    SerialPortClose(posSerialPort);
                    posSerialPort.Open();
                }
                catch (InvalidOperationException)
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPortOpenFailed;
                    return retVal;
                }
                catch (ArgumentOutOfRangeException)
                {
                    // ArgumentOutOfRangeException is caught before ArgumentException because it
                    // derives from it. Reversing the two catch blocks would not compile.
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidPortParameters;
                    return retVal;
                }
                catch (ArgumentException)
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidPortName;
                    return retVal;
                }
                catch (IOException)
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidPortState;
                    return retVal;
                }
                catch (UnauthorizedAccessException)
                {
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPortAccessFailed;
                    return retVal;
                }

                try
                {
                    // Each write failure closes the port before returning, so a failed request
                    // leaves no open handle.
                    posSerialPort.Write(temp2, 0, temp2.Length);
                }
                catch (ArgumentNullException)
                {
                    SerialPortClose(posSerialPort);
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcNullStrToWriteInPort;
                    return retVal;
                }
                catch (InvalidOperationException)
                {
                    SerialPortClose(posSerialPort);
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPortOpenFailed;
                    return retVal;
                }
                catch (ArgumentOutOfRangeException)
                {
                    SerialPortClose(posSerialPort);
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidPortParameters;
                    return retVal;
                }
                catch (ArgumentException)
                {
                    SerialPortClose(posSerialPort);
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidPortName;
                    return retVal;
                }
                catch (TimeoutException)
                {
                    SerialPortClose(posSerialPort);
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPortTimeoutForSend;
                    return retVal;
                }

                // Waits for the reply by polling instead of blocking on Read. It stops once data
                // has arrived and the count stays the same for one 20 ms interval, or when
                // ReadTimeout elapses with nothing received.
                try
                {
                    int BTR = 0;
                    // ReadTimeout is in milliseconds, so the default 180000 allows three minutes.
                    TimeSpan expiri_gelısh = new TimeSpan(0, 0, 0, 0, posSerialPort.ReadTimeout);
                    DateTime baslangacSaati = DateTime.Now;
                    int prv_BTR = 0;
                    while (DateTime.Now < baslangacSaati + expiri_gelısh)
                    {
                        try
                        {
                            prv_BTR = BTR;
                            Thread.Sleep(20);
                            BTR = posSerialPort.BytesToRead;

                            // For example, polls of 0, 40, 64 and 64 stop at the fourth, when 64
                            // bytes show no growth in 20 ms. A reply with a gap longer than 20 ms
                            // is cut short and then fails the length check in ExtractReceiveBytes.
                            if (BTR == prv_BTR && BTR != 0)
                            {
                                break;
                            }
                        }
                        catch (IOException)
                        {
                            SerialPortClose(posSerialPort);
                            retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPortExceptionForRec;
                            return retVal;
                        }
                        catch (InvalidOperationException)
                        {
                            SerialPortClose(posSerialPort);
                            retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPortExceptionForRec;
                            return retVal;
                        }
                    }
                    // If no byte arrived before the deadline, the request fails with
                    // ErrPcPortTimeoutForRec.
                    if (BTR == 0)
                    {
                        SerialPortClose(posSerialPort);
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPortTimeoutForRec;
                        return retVal;
                    }
                    byte[] serialRecData = new byte[BTR];
                    try
                    {
                        // Reads exactly the bytes counted, so serialRecData holds the whole frame
                        // as it was seen at the end of the wait.
                        posSerialPort.Read(serialRecData, 0, BTR);
                    }
                    catch (ArgumentNullException)
                    {
                        SerialPortClose(posSerialPort);
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcNullStrInReadPort;
                        return retVal;
                    }
                    catch (InvalidOperationException)
                    {
                        SerialPortClose(posSerialPort);
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPortExceptionForRec;
                        return retVal;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        SerialPortClose(posSerialPort);
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidPortParameters;
                        return retVal;
                    }
                    catch (ArgumentException)
                    {
                        SerialPortClose(posSerialPort);
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcInvalidPortName;
                        return retVal;
                    }
                    catch (TimeoutException)
                    {
                        SerialPortClose(posSerialPort);
                        retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPortTimeoutForRec;
                        return retVal;
                    }

                    // The port is closed before parsing, so a parsing error cannot leave it open.
                    SerialPortClose(posSerialPort);
                    retVal = ExtractReceiveBytes(serialRecData, trans.ProcessCode, trans.Amount);
                }
                catch (Exception)
                {
                    SerialPortClose(posSerialPort);
                    retVal.ReturnCode = (int)Result.ReturnCodes.ErrPcPortExceptionForRec;
                    return retVal;
                }
            }

            // Only the TCP client is shut down here, and only when IS_FATAL_ERROR is true. That
            // includes RetOk, so device-side input errors are the cases that skip the shutdown.
            if (Connection.PospcCommunicationType.ToUpper() == "TCP/IP".ToUpper() && IS_FATAL_ERROR((Result.ReturnCodes)retVal.ReturnCode))
            {
                SynchronousClient.ShutDown();
            }
            return retVal;
        }

        /// <summary>
        /// Table-driven and bit-wise CRC routines, with parameters set by Init. Crctablefast uses
        /// _crctab and _crcinitDirect, and both exist only after Init, so Init must be called first
        /// on every instance. The transaction code always selects Crc16.
        /// </summary>
        private class CrcTool
        {
            /// <summary>
            /// The initial values form a 16-bit setup with polynomial 4129 (0x1021), initial value
            /// 0xFFFF and no reflection. Init keeps them only when given a code it does not handle.
            /// </summary>
            private int _order = 16;
            private ulong _polynom = 4129;
            private int _direct = 1;
            private ulong _crcinit = 0xffff;
            private ulong _crcxor = 0x0000;
            private int _refin = 0;
            private int _refout = 0;
            /// <summary>
            /// Derived in Init from _order: the bit mask, the top bit, and the initial register
            /// value in both the direct and the non-direct form.
            /// </summary>
            private ulong _crcmask;
            private ulong _crchighbit;
            private ulong _crcinitDirect;
            private ulong _crcinitNondirect;
            private ulong[] _crctab = new ulong[256];
            /// <summary>
            /// Crc16 is the only value the transaction code passes.
            /// </summary>
            public enum CrcCode { CrcCcitt, Crc16, Crc32 };

            public CrcTool()
            {
            }

            public void Init(CrcCode codingType)
            {
                switch (codingType)
                {
                    case CrcCode.CrcCcitt:
                        {
                            _order = 16;
                            _direct = 1;
                            _polynom = 0x1021;
                            _crcinit = 0xffff;
                            _crcxor = 0;
                            _refin = 0;
                            _refout = 0;

                            break;
                        }
                    // Polynomial 0x8005, initial value 0, reflected input and output, no final
                    // XOR.
                    case CrcCode.Crc16:
                        {
                            _order = 16;
                            _direct = 1;
                            _polynom = 0x8005;
                            _crcinit = 0;
                            _crcxor = 0;
                            _refin = 1;
                            _refout = 1;

                            break;
                        }
                    case CrcCode.Crc32:
                        {
                            _order = 32;
                            _direct = 1;
                            _polynom = 0x04C11DB7;
                            _crcinit = 0xffffffff;
                            _crcxor = 0xffffffff;
                            _refin = 1;
                            _refout = 1;

                            break;
                        }
                    default:
                        break;
                }

                // Builds an all-ones mask of _order bits without shifting by the full width. For
                // order 16: (0x7FFF << 1) | 1 = 0xFFFF, and the high bit is 0x8000. For order 32
                // the same expression gives 0xFFFFFFFF.
                _crcmask = (((((ulong)1 << (_order - 1)) - 1) << 1) | 1);
                _crchighbit = ((ulong)1 << (_order - 1));

                // The table depends on _order, _polynom and _refin, so it must be rebuilt after
                // they change and before any table-based call.
                generate_crc_table();

                // Each case sets _direct to 1, so the else branch derives the non-direct initial
                // value from _crcinit. The if branch does the opposite conversion.
                if (_direct == 0)
                {
                    _crcinitNondirect = _crcinit;
                    ulong crc = _crcinit;
                    for (int i = 0; i < _order; i++)
                    {
                        ulong bit = crc & _crchighbit;
                        crc <<= 1;
                        if (bit != 0) crc ^= _polynom;
                    }
                    crc &= _crcmask;
                    _crcinitDirect = crc;
                }
                else
                {
                    // Runs the register backwards _order times, undoing one shift each time with
                    // the polynomial, to get the initial value the augmented algorithms need. For
                    // Crc16 the initial value is 0, so both forms are 0.
                    _crcinitDirect = _crcinit;
                    ulong crc = _crcinit;
                    for (int i = 0; i < _order; i++)
                    {
                        ulong bit = crc & 1;
                        if ((crc & 1) != 0)
                            crc ^= _polynom;
                        crc >>= 1;
                        if (bit != 0)
                            crc |= _crchighbit;
                    }
                    _crcinitNondirect = crc;
                }
            }

            /// <summary>
            /// The routine used to build and check frames. For reflected configurations it shifts
            /// right and indexes by the low byte. Otherwise it shifts left and indexes by the top
            /// byte. Both start from the direct initial value.
            /// </summary>
            public ulong Crctablefast(byte[] p)
            {
                ulong crc = _crcinitDirect;
                if (_refin != 0) crc = Reflect(crc, _order);

                // Left-shifting variant for non-reflected input: the top byte of the register,
                // XORed with the next data byte, selects the table entry.
                if (_refin == 0)
                    for (int i = 0; i < p.Length; i++)
                        crc = (crc << 8) ^ _crctab[((crc >> (_order - 8)) & 0xffL) ^ p[i]];
                else
                    for (int i = 0; i < p.Length; i++)
                        crc = (crc >> 8) ^ _crctab[(crc & 0xff) ^ p[i]];
                // The register is flipped only when input and output reflection differ. With Crc16
                // both are set, so no flip happens.
                if ((_refout ^ _refin) != 0) crc = Reflect(crc, _order);
                crc ^= _crcxor;
                crc &= _crcmask;

                return crc;
            }

            /// <summary>
            /// Augmented table algorithm: data bytes are shifted into the register and it starts
            /// from the non-direct initial value. It then needs _order/8 extra zero-byte steps to
            /// flush the register.
            /// </summary>
            public ulong Crctable(byte[] p)
            {
                ulong crc = _crcinitNondirect;
                if (_refin != 0) crc = Reflect(crc, _order);

                if (_refin == 0)
                    for (int i = 0; i < p.Length; i++)
                        crc = ((crc << 8) | p[i]) ^ _crctab[(crc >> (_order - 8)) & 0xffL];
                else
                    for (int i = 0; i < p.Length; i++)
                        crc = ((crc >> 8) | ((ulong)p[i] << (_order - 8))) ^ _crctab[crc & 0xff];

                // The flush steps: 2 for a 16-bit CRC and 4 for a 32-bit one.
                if (_refin == 0)
                    for (int i = 0; i < _order / 8; i++)
                        crc = (crc << 8) ^ _crctab[((crc >> (_order - 8)) & 0xffL)];
                else
                    for (int i = 0; i < _order / 8; i++)
                        crc = (crc >> 8) ^ _crctab[crc & 0xff];

                if ((_refout ^ _refin) != 0) crc = Reflect(crc, _order);
                crc ^= _crcxor;
                crc &= _crcmask;

                return crc;
            }

            /// <summary>
            /// Reference bit-at-a-time version of the augmented algorithm, processing each byte
            /// from its top bit, after reflecting it if required.
            /// </summary>
            public ulong Crcbitbybit(byte[] p)
            {
                ulong i, j, c, bit;
                ulong crc = _crcinitNondirect;

                for (i = 0; i < (ulong)p.Length; i++)
                {
                    c = p[i];
                    if (_refin != 0) c = Reflect(c, 8);

                    for (j = 0x80; j != 0; j >>= 1)
                    {
                        bit = crc & _crchighbit;
                        crc <<= 1;
                        if ((c & j) != 0) crc |= 1;
                        if (bit != 0) crc ^= _polynom;
                    }
                }

                // Shifts _order zero bits through, the bit-wise counterpart of Crctable's flush.
                for (i = 0; i < (ulong)_order; i++)
                {
                    bit = crc & _crchighbit;
                    crc <<= 1;
                    if (bit != 0) crc ^= _polynom;
                }

                if (_refout != 0) crc = Reflect(crc, _order);
                crc ^= _crcxor;
                crc &= _crcmask;

                return crc;
            }

            /// <summary>
            /// Bit-at-a-time direct algorithm: each data bit is XORed with the outgoing top bit to
            /// decide whether to apply the polynomial, so no flush is needed.
            /// </summary>
            public ulong Crcbitbybitfast(byte[] p)
            {
                ulong i, j, c, bit;
                ulong crc = _crcinitDirect;

                for (i = 0; i < (ulong)p.Length; i++)
                {
                    c = p[i];
                    if (_refin != 0) c = Reflect(c, 8);

                    for (j = 0x80; j > 0; j >>= 1)
                    {
                        bit = crc & _crchighbit;
                        crc <<= 1;
                        if ((c & j) > 0) bit ^= _crchighbit;
                        if (bit > 0) crc ^= _polynom;
                    }
                }

                if (_refout > 0) crc = Reflect(crc, _order);
                crc ^= _crcxor;
                crc &= _crcmask;

                return crc;
            }

            /// <summary>
            /// A standalone 16-bit CRC with polynomial 0x1021 and initial value 0xFFFF, processed
            /// MSB-first with no reflection or final XOR. It does not use the fields that Init
            /// sets.
            /// </summary>
            public ushort CalcCrcitt(byte[] p)
            {
                uint crc = 0xFFFF;
                uint xdata;
                for (int i = 0; i < p.Length; i++)
                {
                    xdata = (UInt32)((UInt32)p[i] << 8);
                    for (int j = 0; j < 8; j++)
                    {
                        // Only bit 15 is tested, and left shifts never move higher bits back down.
                        // Bits that build up above 15 in the else branch are therefore harmless
                        // and dropped by the final cast.
                        if (((crc ^ xdata) & 0x8000) != 0)
                            crc = (ushort)((crc << 1) ^ 0x1021);
                        else
                            crc <<= 1;
                        xdata <<= 1;
                    }

                }
                return (ushort)crc;
            }

            /// <summary>
            /// Reverses the low bitnum bits of crc and drops any bits above them. For example
            /// Reflect(0x01, 8) = 0x80 and Reflect(0b0011, 4) = 0b1100.
            /// </summary>
            private ulong Reflect(ulong crc, int bitnum)
            {
                ulong i, j = 1, value = 0;

                for (i = (ulong)((ulong)1 << (bitnum - 1)); i != 0; i >>= 1)
                {
                    if ((crc & i) != 0) value |= j;
                    j <<= 1;
                }

                return value;
            }

            /// <summary>
            /// Builds the 256 entries for the table routines. Each index is placed in the top byte,
            /// shifted 8 times through the polynomial and masked. In reflected configurations the
            /// index and the result are both reflected, so the right-shifting loops can use the
            /// table directly.
            /// </summary>
            private void generate_crc_table()
            {
                for (int i = 0; i < 256; i++)
                {
                    ulong crc = (ulong)i;
                    if (_refin != 0) crc = Reflect(crc, 8);
                    crc <<= (_order - 8);

                    int j;
                    for (j = 0; j < 8; j++)
                    {
                        ulong bit = crc & _crchighbit;
                        crc <<= 1;
                        if (bit != 0) crc ^= _polynom;
                    }
                    if (_refin != 0) crc = Reflect(crc, _order);
                    crc &= _crcmask;
                    _crctab[i] = crc;
                }
            }
        }
    }
}
