/*
 * Carries the fields a POS purchase reports back, all as strings except the integer return code,
 * together with the numeric return codes of the POS layer. Every string property wraps a private
 * field that starts as an empty string, so an untouched property reads as empty rather than null.
 * The return_codes enum gives many codes a second or third name that shares the primary value, so
 * codes should be compared as numbers, not names. NewMellatClient's FromResult reads the return
 * code and ten of the string properties.
 */
namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    /// <summary>
    /// Plain mutable holder; the properties do nothing beyond storing and returning their backing
    /// fields.
    /// </summary>
    public class Result
    {


        /// <summary>
        /// Values are not contiguous: 100 to 134, 161 to 179, then 200 and 211, plus 51, 55 and 79
        /// below the main range. When several names share a value, Enum.ToString may return any of
        /// them.
        /// </summary>
        public enum return_codes
        {
            /// <summary>
            /// Success code; the client's TranslateReturnCode maps 100 to its success message.
            /// </summary>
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

            
            /// <summary>
            /// Numbering resumes at 161, and no name uses 135 to 160.
            /// </summary>
            ERR_PC_INVALID_INPUT_MULTI_PAYMENT_REQUEST_LIST = 161,
            ERR_PC_INVALID_INPUT_MULTI_PAYMENT_AMOUNT = 162,
            ERR_PC_INVALID_INPUT_REFERENCE_NUMBER = 163,
            ERR_POS_PC_CRCERROR_INVALID_DATA = 164,


            ERR_PC_INVALID_POSPC_COMMUNICATION_TYPE = 165,
            ERR_PC_INVALID_INPUT_TCP_SOCKET_PORT = 166,
            ERR_PC_INVALID_INPUT_TCP_SOCKET_RECEIVED_TIMEOUT= 167,
            ERR_PC_TCP_SOCKET_FAILED = 168,
            ERR_PC_TCP_SOCKET_SEND_MSG_FAILED = 169,
            ERR_PC_TCP_SOCKET_RECEIVED_MSG_FAILED = 170,
            ERR_PC_INVALID_INPUT_MERCHANT_MESSAGE = 171,
            
            ERR_PC_PREPARE_TLV_MSG_FAILED = 172,

           ERR_PC_PORT_EXCEPTION_FOR_REC = 173,


            ERR_PC_NULL_STR_IN_READ_PORT = 174,
            ERR_PC_CALCULATE_CRC_ERROR = 175,


            ERR_PC_INVALID_INPUT_MERCHANT_FIELD = 176,
            /// <summary>
            /// 177 also carries the alias ERR_POS_PC_INVALID_INQUIRY_INPUT further down, so the
            /// same number has both an OK-style name and an error-style name.
            /// </summary>
            RET_OK_RequestID = 177,
            RET_POS_Busy = 178,
            ERR_PC_INVALID_STR = 179,

            ERR_POS_PC_OTHER = 200,
            ERR_POS_TRANSACTION_NOT_FOUND = 211,
            /// <summary>
            /// These three codes sit below 100 and are out of numeric order. The client has no
            /// specific message for them and shows the generic text with the number.
            /// </summary>
            ERR_POS_INCORRECT_PASSWORD = 55,
            ERR_POS_INSUFFICIENT_BALANCE = 51,
            ERR_POS_CARD_BLOCKED = 79,
            // the same codes under the names the Transaction pieces use
            TRNAS_INFO_IS_OK = 100, TRANAS_IS_SUCCESSFUL = 100,
            NO_MULTIPAYMENT_DETAIL = 161, MULTI_ACCOUNT_NUMBER_OF_TRANSACTIONS_NOT_VALID = 161,
            TOTAL_AMOUNT_NOT_VALID = 162, AMOUNT_POSITIVE = 162, MULTIPAYMENT_INCONSISTENCY_DETAIL_AMOUNT = 162,
            INVALID_ACCOUNT_ID = 125, MULTIPAYMENT_ACCOUNTID_ERROR = 125, AMOUNT_IS_INVALID = 104,
            PAYERID_IS_INVALID = 105, MULTIPAYMENT_PAYERID_ERROR = 105,
            BAD_MERCHANT_MSG_FORMAT = 171, MERCHANTMSG_SIZE_ERROR = 171,
            CRC_FIELD_FAILED = 175, CTRLREQUEST_CALCULATION_ERROR = 175, ERR_POS_PC_CRC_CALCULATION_ERROR = 175,
            BUFFER_FILL_FAILED = 172, CANCEL_CMD_CREATION_FAIL = 172, INVALID_INPUT_DATA_FAIL = 172,
            TCP_SOCKET_INITIALIZE_FAIL = 168, CANNOT_CONNECT_TO_PAYSERVER = 168,
            TCP_SOCKET_SENDING_FAIL = 169, CANNOT_SEND_TO_PAYSERVER = 169,
            TCP_SOCKET_READ_FAIL = 170, CANNOT_RECEIVE_FROM_PAYSERVER = 170,
            /// <summary>
            /// The serial port aliases map onto the 117 to 123 port error codes, two names for
            /// each.
            /// </summary>
            COM_PORT_IS_NOT_OPEN = 117, SERIALPORT_ISOPEN = 117, COM_PORT_NOT_FAIL = 118, SERIALPORT_ACCESSDENIED = 118,
            COM_PORT_FAILSAFE = 119, SERIALPORT_CANOTOPEN = 119, COM_PORT_INVALID_SPCL_ARG_2 = 120, SERIALPORT_OUTRANGE = 120,
            COM_PORT_INVALID_SPCL_ARG_3 = 121, SERIALPORT_INVALIDNAME = 121, COM_PORT_WRITE_FIRST_ARG = 122, SERIALPORT_NULL_ARRAY = 122,
            COM_PORT_WRITE_TIMEOUT = 123, SERIALPORT_OUTTIME = 123, COM_PORT_ERROR_READ = 173, SERIALPORT_INPUT_ERROR = 173,
            /// <summary>
            /// 107 gets two more names here besides ERR_PC_PORT_TIMEOUT_FOR_REC, making three names
            /// for one code.
            /// </summary>
            COM_PORT_READ_FIRST_ARG = 174, SERIALPORT_READ_NULL_ARRAY = 174, COM_PORT_ERROR_READ_TIMEOUT = 107, POSPC_TIMEOUT = 107,
            /// <summary>
            /// 103 is shared with ERR_PC_INVALID_REC_PROCESS_CODE.
            /// </summary>
            ERR_POS_PC_INVALID_INQUIRY_INPUT = 177, ERR_POS_INVALID_DATA_IN_ERROR_BULLETIN = 103

        }

        /// <summary>
        /// ReqID and RequestId are separate properties with separate fields, so setting one leaves
        /// the other unchanged; the client's FromResult reads only RequestId.
        /// </summary>
        public string ReqID
        {
            get
            {
                return m_ReqID;
            }
            set
            {
                m_ReqID = value;
            }
        }


        /// <summary>
        /// The backing fields start as empty strings, so a read before any assignment never returns
        /// null.
        /// </summary>
        private string m_ReqID = "";

        public string SerialTransaction
        {
            get
            {
                return m_SerialTransaction;
            }
            set
            {
                m_SerialTransaction = value;
            }
        }

        private string m_SerialTransaction = "";

        public string TraceNumber
        {
            get
            {
                return m_TraceNumber;
            }
            set
            {
                m_TraceNumber = value;
            }
        }

        private string m_TraceNumber = "";

        public string TerminalNo
        {
            get
            {
                return m_TerminalNo;
            }
            set
            {
                m_TerminalNo = value;
            }
        }

        private string m_TerminalNo = "";

        public string TransactionDate
        {
            get
            {
                return m_TransactionDate;
            }
            set
            {
                m_TransactionDate = value;
            }
        }

        private string m_TransactionDate = "";

        public string TransactionTime
        {
            get
            {
                return m_TransactionTime;
            }
            set
            {
                m_TransactionTime = value;
            }
        }

        private string m_TransactionTime = "";

        /// <summary>
        /// FromResult does not copy this value, so it stays on the Result and does not reach
        /// NewMellatResponse.
        /// </summary>
        public string TransactionDateTimeSec
        {
            get
            {
                return m_TransactionDateTimeSec;
            }
            set
            {
                m_TransactionDateTimeSec = value;
            }
        }

        private string m_TransactionDateTimeSec = "";

        /// <summary>
        /// Copied by FromResult into the response's Pan property.
        /// </summary>
        public string PAN
        {
            get
            {
                return m_PAN;
            }
            set
            {
                m_PAN = value;
            }
        }

        private string m_PAN = "";

        public string AccountNo
        {
            get
            {
                return m_AccountNo;
            }
            set
            {
                m_AccountNo = value;
            }
        }

        private string m_AccountNo = "";

        /// <summary>
        /// FromResult does not copy this property; the response's ReasonCode is filled from
        /// ReturnCode instead.
        /// </summary>
        public string ReasonCode
        {
            get
            {
                return m_ReasonCode;
            }
            set
            {
                m_ReasonCode = value;
            }
        }

        private string m_ReasonCode = "";

        /// <summary>
        /// The only non-string value; the client switches on it to choose the cashier message.
        /// </summary>
        public int ReturnCode
        {
            get
            {
                return m_ReturnCode;
            }
            set
            {
                m_ReturnCode = value;
            }
        }

        /// <summary>
        /// Starts at 0, which matches no return_codes member, so a Result that was never filled
        /// does not read as RET_OK.
        /// </summary>
        private int m_ReturnCode = 0;

        /// <summary>
        /// The client reads the property name PcID, while the backing field is spelled m_PcId.
        /// </summary>
        public string PcID
        {
            get
            {
                return m_PcId;
            }
            set
            {
                m_PcId = value;
            }
        }

        private string m_PcId = "";

        public string RequestId
        {
            get
            {
                return m_RequestId;
            }
            set
            {
                m_RequestId = value;
            }
        }

        private string m_RequestId = "";

        /// <summary>
        /// Amount is kept as text exactly as set; nothing here parses or validates it.
        /// </summary>
        public string Amount
        {
            get
            {
                return m_Amount;
            }
            set
            {
                m_Amount = value;
            }
        }

        private string m_Amount = "";

        /// <summary>
        /// The client's FromResult reads none of AccountSaleCreadit, TotalAmount, DiscountAmount,
        /// EsfRecordCharge, SnapAmount, SnapLen, AdditionalData or HashCard, so their values travel
        /// only on this object.
        /// </summary>
        public string AccountSaleCreadit
        {
            get
            {
                return m_AccountSaleCredit;
            }
            set
            {
                m_AccountSaleCredit = value;
            }
        }

        private string m_AccountSaleCredit = "";

        public string TotalAmount
        {
            get
            {
                return m_TotalAmount;
            }
            set
            {
                m_TotalAmount = value;
            }
        }

        private string m_TotalAmount = "";

        public string DiscountAmount
        {
            get
            {
                return m_DiscountAmount;
            }
            set
            {
                m_DiscountAmount = value;
            }
        }

        private string m_DiscountAmount = "";

        public string EsfRecordCharge
        {
            get
            {
                return m_EsfRecordCharge;
            }
            set
            {
                m_EsfRecordCharge = value;
            }
        }

        private string m_EsfRecordCharge = "";

        public string SnapAmount
        {
            get
            {
                return m_SnapAmount;
            }
            set
            {
                m_SnapAmount = value;
            }
        }

        private string m_SnapAmount = "";

        public string SnapLen
        {
            get
            {
                return m_SnapLen;
            }
            set
            {
                m_SnapLen = value;
            }
        }

        private string m_SnapLen = "";

        public string AdditionalData
        {
            get
            {
                return m_AdditionalData;
            }
            set
            {
                m_AdditionalData = value;
            }
        }

        private string m_AdditionalData = "";

        public string HashCard
        {
            get
            {
                return m_HashCard;
            }
            set
            {
                m_HashCard = value;
            }
        }

        private string m_HashCard = "";

        /// <summary>
        /// Empty constructor; all defaults come from the field initializers.
        /// </summary>
        public Result()
        {
        }
    }
}
