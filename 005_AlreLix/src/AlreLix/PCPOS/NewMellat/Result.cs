/*
 * Stores a POS result as strings plus an integer return code, with a ReturnCodes enum whose
 * PascalCase names carry the same numbers as the POS_PC_v3 Result. It holds fewer fields than that
 * type. The client in this namespace aliases WinResult to the POS_PC_v3 type, so its FromResult
 * reads that type and not this one.
 */
namespace AlreLix.PCPOS.NewMellat
{
    public class Result
    {
        /// <summary>
        /// Defaults to 0, a value no ReturnCodes member uses.
        /// </summary>
        private int _mReturnCode;
        /// <summary>
        /// The string fields start empty, so the getters return empty text rather than null until
        /// assigned.
        /// </summary>
        private string _mReqId = "";
        private string _mSerialTransaction = "";
        private string _mTraceNumber = "";
        private string _mTerminalNo = "";
        private string _mTransactionDate = "";
        private string _mTransactionTime = "";
        private string _mPan = "";
        private string _mAccountNo = "";
        private string _mReasonCode = "";
        private string _mPcId = "";
        private string _mTotalAmount = "";
        private string _mDiscountAmount = "";

        public string ReqId
        {
            get { return _mReqId; }
            set { _mReqId = value; }
        }

        public string SerialTransaction
        {
            get { return _mSerialTransaction; }
            set { _mSerialTransaction = value; }
        }

        public string TraceNumber
        {
            get { return _mTraceNumber; }
            set { _mTraceNumber = value; }
        }

        public string TerminalNo
        {
            get { return _mTerminalNo; }
            set { _mTerminalNo = value; }
        }

        public string TransactionDate
        {
            get { return _mTransactionDate; }
            set { _mTransactionDate = value; }
        }

        public string TransactionTime
        {
            get { return _mTransactionTime; }
            set { _mTransactionTime = value; }
        }

        public string Pan
        {
            get { return _mPan; }
            set { _mPan = value; }
        }

        public string AccountNo
        {
            get { return _mAccountNo; }
            set { _mAccountNo = value; }
        }

        public string ReasonCode
        {
            get { return _mReasonCode; }
            set { _mReasonCode = value; }
        }

        public int ReturnCode
        {
            get { return _mReturnCode; }
            set { _mReturnCode = value; }
        }

        public string PcId
        {
            get { return _mPcId; }
            set { _mPcId = value; }
        }

        /// <summary>
        /// TotalAmount and DiscountAmount are text, not numbers; nothing here parses them.
        /// </summary>
        public string TotalAmount
        {
            get { return _mTotalAmount; }
            set { _mTotalAmount = value; }
        }

        public string DiscountAmount
        {
            get { return _mDiscountAmount; }
            set { _mDiscountAmount = value; }
        }

        /// <summary>
        /// Covers 100 to 134, 161 to 178 and 200; unlike the POS_PC_v3 enum it has no 179, no 211
        /// and no codes below 100.
        /// </summary>
        public enum ReturnCodes
        {
            RetOk = 100,
            ErrPcInvalidRecSize = 101,
            ErrPosInvalidData = 102,
            ErrPcInvalidRecProcessCode = 103,
            ErrPcInvalidAmount = 104,
            ErrPcInvalidInputPayerid = 105,
            ErrPcInvalidInputTimeout = 106,
            ErrPcPortTimeoutForRec = 107,
            ErrPosResponseReceivedTooLate = 108,
            ErrPosFailedTransaction = 109,
            ErrPosPrinter = 110,
            ErrPosCommunication = 111,
            ErrPosToSendTransaction = 112,
            ErrPcInvalidInputPortname = 113,
            ErrPosUserAbort = 114,
            ErrPcInvalidInputBillid = 115,
            ErrPcInvalidInputPayid = 116,
            ErrPcPortOpenFailed = 117,
            ErrPcPortAccessFailed = 118,
            ErrPcInvalidPortState = 119,
            ErrPcInvalidPortParameters = 120,
            ErrPcInvalidPortName = 121,
            ErrPcNullStrToWriteInPort = 122,
            ErrPcPortTimeoutForSend = 123,
            ErrPosCardSwipeFailed = 124,
            ErrPcInvalidInputAccountid = 125,
            ErrPosInvalidInputAccountid = 126,
            ErrPosInvalidInputPayerid = 127,
            ErrPosInvalidInputAmount = 128,
            ErrPosInvalidInputRefrenceNumber = 129,
            ErrPosInvalidInputBillId = 130,
            ErrPosInvalidInputPaymentId = 131,
            ErrPosInvalidInputAdditionaldata = 132,
            ErrPosInvalidMultiPaymentAmount = 133,
            ErrPosUnconfirmRecData = 134,
            /// <summary>
            /// Numbering jumps from 134 to 161.
            /// </summary>
            ErrPcInvalidInputMultiPaymentRequestList = 161,
            ErrPcInvalidInputMultiPaymentAmount = 162,
            ErrPcInvalidInputReferenceNumber = 163,
            ErrPosPcCrcerrorInvalidData = 164,
            ErrPcInvalidPospcCommunicationType = 165,
            ErrPcInvalidInputTcpSocketPort = 166,
            ErrPcInvalidInputTcpSocketReceivedTimeout = 167,
            ErrPcTcpSocketFailed = 168,
            ErrPcTcpSocketSendMsgFailed = 169,
            ErrPcTcpSocketReceivedMsgFailed = 170,
            ErrPcInvalidInputMerchantMessage = 171,
            ErrPcPrepareTlvMsgFailed = 172,
            ErrPcPortExceptionForRec = 173,
            ErrPcNullStrInReadPort = 174,
            ErrPcCalculateCrcError = 175,
            ErrPcInvalidInputMerchantField = 176,
            /// <summary>
            /// 177 also appears as ErrPcInvalidRecRequestCode at the end, so the value alone cannot
            /// tell the two apart.
            /// </summary>
            RetOkRequestId = 177,
            RetPosBusy = 178,
            /// <summary>
            /// The client's TranslateReturnCode has no specific text for 200, so it shows the
            /// generic message with the number.
            /// </summary>
            ErrPosPcOther = 200,
            // names Transaction uses for the same codes
            ErrPcInvalidInputAdditionaldata = 176,
            ErrPcInvalidRecRequestCode = 177,
        }
    }
}
