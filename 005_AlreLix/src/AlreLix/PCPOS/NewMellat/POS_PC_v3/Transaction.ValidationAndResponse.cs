/*
 * Validates POS-PC connection settings and transaction input fields, converts between
 * one-digit-per-byte arrays and packed BCD, and decodes response frames received from the POS
 * device into a Result. The digit-field validators wrap their checks in try blocks, so any parse
 * or overflow exception becomes false. CheckCommuType combines the communication checks into a
 * single Result.return_codes value. ExtractReceiveBytes first checks the 4-digit ASCII length
 * header and the trailing CRC16. It then walks tag-length-value records, decoding BCD fields
 * through BCD2ByteArray and ASCII fields character by character, and finally maps the
 * two-character status from tag 0xc0 to a return code. IS_FATAL_ERROR lets callers tell
 * input-problem codes apart from all other codes.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Net.Sockets;
using AlreLix.PCPOS.NewMellat.POS_PC;
using System.Reflection;

namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    public partial class Transaction
    {
        /// <summary>
        /// ExtractReceiveBytes writes its caught exceptions here, each prefixed with the current
        /// method name obtained through reflection.
        /// </summary>
        SimpleLogger _logger;
        /// <summary>
        /// Both constructors overwrite this initializer's instance with the caller's Connection, so
        /// a null argument leaves the field null.
        /// </summary>
        private Connection connectInfo = new Connection();
        object value;

        public Transaction(Connection conn_Info)
        {
            // Uses the shared SimpleLogger.Instance, so every Transaction built through this
            // constructor logs to the same logger object.
            connectInfo = conn_Info;
            _logger = SimpleLogger.Instance;
        }

        public Transaction(Connection conn_Info, SimpleLogger logger)
        {
            // Lets the caller supply its own logger; the value is stored as given, with no
            // fallback to SimpleLogger.Instance when it is null.
            this.connectInfo = conn_Info;
            _logger = logger;
        }
        //This function checks whether communication type is SERIAL or TCP/IP
        bool IsPosPcCommuConfigOK(String InputCommu)
        {
            // Both sides are upper-cased before comparing, so "serial", "Tcp/Ip" and "TCP/IP" all
            // pass, while "TCP" or "SERIAL " with a trailing space fail. A null argument makes the
            // Length call throw, and the catch turns that into false.
            try
            {
                if (InputCommu.Length == 0)
                {
                    return false;
                }
                if ((InputCommu.ToUpper() == "SERIAL".ToUpper()) || (InputCommu.ToUpper() == "TCP/IP".ToUpper()))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        //This function checks whether port number for TCP/IP communication is between 1024 and 65535 (range of available ports)
        bool TCP_SocketPortNumberValidity(String InputPortNumber)
        {
            try
            {
                // The length bounds of 4 to 5 characters reject short strings such as "80" up
                // front. The lower numeric bound is checked next, and the upper bound of 65535
                // comes from Convert.ToUInt16, which throws OverflowException for "70000" and
                // lands in the catch. Non-digit text such as "12a4" throws FormatException and
                // also yields false.
                if ((InputPortNumber.Length < 4) || (InputPortNumber.Length > 5))
                {
                    return false;
                }
                // "0080" passes the length test but converts to 80 and is rejected here; "1024" is
                // the smallest accepted value and "65535" the largest.
                if (Convert.ToUInt16(InputPortNumber) < 1024)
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
        //This function checks whether timeout value is between 2000 and 600000
        bool TimeoutValidity(int InputTimeout)
        {
            bool returnValue = true;
            // Both ends are inclusive: 2000 and 600000 pass, while 1999 and 600001 fail.
            if ((InputTimeout < 2000) || (InputTimeout > 600000))
            {
                returnValue = false;
            }
            return returnValue;
        }
        //This function checks whether port name is not empty
        bool PortNameValidity(String InputPortName)
        {
            bool returnValue = true;

            // Only emptiness is checked, so any non-empty text, whitespace included, is accepted.
            // Unlike the digit validators there is no try block, so a null name throws
            // NullReferenceException to the caller.
            if (InputPortName.Length == 0)
            {
                returnValue = false;
            }
            return returnValue;
        }
        //This function checks whether amount is between 1 and 999999999999
        bool AmountValidity(String InputAmount)
        {
            string number;
            int i;

            try
            {
                // The checks run in order: length, digits only, then non-zero. Any failure or
                // exception returns false.
                if (InputAmount.Length == 0)
                {
                    return false;
                }
                if (InputAmount.Length > 12)
                {
                    return false;
                }
                // Parsing each character on its own with int.Parse throws FormatException on
                // anything but a digit. Signs, spaces and separators that Convert.ToInt64 would
                // otherwise accept are therefore rejected; the parsed value itself is discarded.
                for (i = 0; i < InputAmount.Length; i++)
                {
                    number = InputAmount[i].ToString();
                    int result = int.Parse(number);
                }
                // Twelve digits stay well inside the long range, so this conversion cannot
                // overflow; it only rejects all-zero strings. For example, "000" fails while
                // "0012" passes.
                if (Convert.ToInt64(InputAmount) == 0)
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
        //This function checks the validity of payer ID which is either empty or between 3 and 31 digits and not all digits are zero
        bool PayerIDValidity(String InputPayerID)
        {
            int i;
            string number;

            try
            {
                // An empty payer ID counts as valid, unlike in the other digit-field checks; a
                // non-empty one must have 3 to 31 digits.
                if (InputPayerID.Length == 0)
                {
                    return true;
                }
                if (InputPayerID.Length < 3 || InputPayerID.Length > 31)
                {
                    return false;
                }

                // Same per-character digit test as AmountValidity; a FormatException from a
                // non-digit leaves through the catch as false.
                for (i = 0; i < InputPayerID.Length; ++i)
                {
                    number = InputPayerID[i].ToString();
                    int result = int.Parse(number);
                }

                // The zero test scans characters because 31 digits exceed the long range and could
                // not go through Convert.ToInt64. The loop stops at the first non-zero digit, and
                // the false branch is reached only when the last character is still a zero. So
                // "000" fails, while "0001" and "100" pass.
                for (i = 0; i < InputPayerID.Length; i++)
                {
                    if (InputPayerID[i] != '0')
                    {
                        break;
                    }
                    else if (InputPayerID[i] == '0' && i == InputPayerID.Length - 1)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool AccountIDValidity(String InputAccountID)
        {
            int i;
            string number;

            try
            {
                // Accepts 1 to 20 digits with at least one non-zero digit; an empty string fails
                // here rather than being treated as optional.
                if (InputAccountID.Length == 0)
                {
                    return false;
                }
                else if (InputAccountID.Length > 20)
                {
                    return false;
                }

                // A non-digit character throws here and becomes false in the catch.
                for (i = 0; i < InputAccountID.Length; ++i)
                {
                    number = InputAccountID[i].ToString();
                    int result = int.Parse(number);
                }

                // Twenty digits can exceed long.MaxValue, which has 19 digits, so the all-zero
                // test scans characters instead of converting. "00000000000000000000" fails, while
                // "00000000000000000001" passes.
                for (i = 0; i < InputAccountID.Length; i++)
                {
                    if (InputAccountID[i] != '0')
                    {
                        break;
                    }
                    else if (InputAccountID[i] == '0' && i == InputAccountID.Length - 1)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        //This function checks the validity of bill ID which must be at least 6 digits and not zero
        bool BillIdValidity(String InputBillId)
        {
            int i;
            string number;

            try
            {
                // Only a minimum length is enforced here; the upper limit effectively comes from
                // Convert.ToInt64 below.
                if (InputBillId.Length < 6)
                {
                    return false;
                }
                // Per-character digit test, as in AmountValidity.
                for (i = 0; i < InputBillId.Length; ++i)
                {
                    number = InputBillId[i].ToString();
                    int result = int.Parse(number);
                }
                // Converting to long rejects the all-zero case. Through the OverflowException
                // caught below, it also rejects any value above long.MaxValue, so at most 19
                // digits are accepted in practice. For example, "000123" passes and "000000"
                // fails.
                if (Convert.ToInt64(InputBillId) == 0)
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
        //This function checks the validity of payment ID which must be at least 6 digits and not zero
        bool PayIdValidity(String InputPayId)
        {
            int i;
            string number;

            try
            {
                // Same rules as BillIdValidity: at least six characters, digits only, not zero,
                // and no larger than fits in a long.
                if (InputPayId.Length < 6)
                {
                    return false;
                }
                for (i = 0; i < InputPayId.Length; ++i)
                {
                    number = InputPayId[i].ToString();
                    int result = int.Parse(number);
                }
                // "000000" fails here. A value of 20 or more digits throws OverflowException and
                // is caught as false.
                if (Convert.ToInt64(InputPayId) == 0)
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
        //The function checks the validity of reference number which is between 1 and 18 digits and not all digits are zero
        bool ReferenceNumberValidity(String InputReferenceNumber)
        {
            int i;
            string number;

            try
            {
                // Accepts 1 to 18 digits. A reference number of all zeros is detected by the
                // character scan below, so "000000" fails and "000010" passes.
                if (InputReferenceNumber.Length == 0)
                {
                    return false;
                }
                else if (InputReferenceNumber.Length > 18)
                {
                    return false;
                }

                // A non-digit anywhere throws FormatException here and returns false from the
                // catch.
                for (i = 0; i < InputReferenceNumber.Length; ++i)
                {
                    number = InputReferenceNumber[i].ToString();
                    int result = int.Parse(number);
                }

                for (i = 0; i < InputReferenceNumber.Length; i++)
                {
                    if (InputReferenceNumber[i] != '0')
                    {
                        break;
                    }
                    else if (InputReferenceNumber[i] == '0' && i == InputReferenceNumber.Length - 1)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool multiPayment_AccountIDValidity(String InputAccountID)
        {
            int i;
            string number;

            try
            {
                // Same shape as AccountIDValidity but capped at 10 digits for multi-payment
                // entries. "0000000000" fails and "0000000007" passes.
                if (InputAccountID.Length == 0)
                {
                    return false;
                }
                else if (InputAccountID.Length > 10)
                {
                    return false;
                }

                for (i = 0; i < InputAccountID.Length; ++i)
                {
                    number = InputAccountID[i].ToString();
                    int result = int.Parse(number);
                }

                for (i = 0; i < InputAccountID.Length; i++)
                {
                    if (InputAccountID[i] != '0')
                    {
                        break;
                    }
                    else if (InputAccountID[i] == '0' && i == InputAccountID.Length - 1)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        bool multiPayment_AmountValidity(String InputAmount)
        {
            int i;
            string number;

            try
            {
                // Accepts 1 to 10 digits with a non-zero value. A 10-digit value such as
                // "9999999999" exceeds the int range, but it converts without overflow to long
                // below.
                if (InputAmount.Length == 0)
                {
                    return false;
                }
                if (InputAmount.Length > 10)
                {
                    return false;
                }
                for (i = 0; i < InputAmount.Length; ++i)
                {
                    number = InputAmount[i].ToString();
                    int result = int.Parse(number);
                }
                if (Convert.ToInt64(InputAmount) == 0)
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
        Result.return_codes CheckCommuType()
        {
            // Validation stops at the first failure and returns its specific code. RET_OK comes
            // back only when every check for the selected type passes.
            Result.return_codes returnValue = Result.return_codes.RET_OK;
            string commType = Connection.POSPC_CommunicationType;

            // The type is checked first because its value decides which of the following checks
            // apply. A null, empty or unknown type never reaches the port checks.
            if (!IsPosPcCommuConfigOK(commType))
            {
                return Result.return_codes.ERR_PC_INVALID_POSPC_COMMUNICATION_TYPE;
            }
            string posPort;
            // The comparison is case-insensitive, as in IsPosPcCommuConfigOK, so any type that
            // passed and is not TCP/IP is SERIAL and takes the else branch.
            if (commType.ToUpper() == "TCP/IP".ToUpper())
            {
                // The port goes through its string form so that TCP_SocketPortNumberValidity can
                // apply its 4-to-5 character test. A port of 80 becomes "80" and fails.
                posPort = Connection.POS_IpPort.PORT.ToString();
                if (!TCP_SocketPortNumberValidity(posPort))
                {
                    return Result.return_codes.ERR_PC_INVALID_INPUT_TCP_SOCKET_PORT;
                }
            }
            else
            {
                // For serial links both the port name and the read timeout are checked, name
                // first. The timeout is not checked at all on the TCP/IP branch.
                if (!PortNameValidity(Connection.PC_PORT.PortName))
                {
                    return Result.return_codes.ERR_PC_INVALID_INPUT_PORTNAME;
                }

                if (!TimeoutValidity(Connection.PC_PORT.ReadTimeout))
                {
                    return Result.return_codes.ERR_PC_INVALID_INPUT_TIMEOUT;
                }
            }
            return returnValue;
        }
        void SerialPortClose(SerialPort POS_Serial_Port)
        {
            try
            {
                // Both buffers are discarded before closing, so pending bytes in either direction
                // are dropped. Any exception is swallowed. If a discard call throws, for example
                // on a port that is not open, Close is skipped for that call.
                POS_Serial_Port.DiscardInBuffer();
                POS_Serial_Port.DiscardOutBuffer();
                POS_Serial_Port.Close();
            }
            catch (Exception)
            {
                // ignored
            }
        }
        //This function determines whether the return code is fatal or not.
        //If not, it means that the return code is one of the input problem codes.
        public Boolean IS_FATAL_ERROR(Result.return_codes retCode)
        {
            // Ten codes are treated as non-fatal. These are the invalid-input codes for account,
            // payer, amount, reference number, bill, payment, additional data and multi-payment
            // amount, plus ERR_POS_UNCONFIRM_REC_DATA and RET_OK_RequestID. Any value not listed
            // here returns true, so a further non-fatal code has to be added to this condition.
            if (retCode != Result.return_codes.ERR_POS_INVALID_INPUT_ACCOUNTID &&
                retCode != Result.return_codes.ERR_POS_INVALID_INPUT_PAYERID &&
                retCode != Result.return_codes.ERR_POS_INVALID_INPUT_AMOUNT &&
                retCode != Result.return_codes.ERR_POS_INVALID_INPUT_REFRENCE_NUMBER &&
                retCode != Result.return_codes.ERR_POS_INVALID_INPUT_BILL_ID &&
                retCode != Result.return_codes.ERR_POS_INVALID_INPUT_PAYMENT_ID &&
                retCode != Result.return_codes.ERR_POS_INVALID_INPUT_ADDITIONALDATA &&
                retCode != Result.return_codes.ERR_POS_INVALID_MULTI_PAYMENT_AMOUNT &&
                retCode != Result.return_codes.ERR_POS_UNCONFIRM_REC_DATA &&
                retCode != Result.return_codes.RET_OK_RequestID)
            {
                return true;
            }
            else { return false; }
        }

        //Convert BCD to Decimal
        long ConverBCDtoDecimal(byte[] BCD_Value)
        {
            // Packed BCD holds two decimal digits per byte, high nibble first, and each byte
            // shifts the running total two decimal places. The value in lowerBits, taken from the
            // high nibble, is the tens digit. For {0x12, 0x34}: 0*100+1*10+2 = 12, then
            // 12*100+3*10+4 = 1234. An empty array gives 0.
            long decimalConverted = 0;

            foreach (var item in BCD_Value)
            {
                int lowerBits = (int)(item >> 4);
                int higherBits = item & 0x0F;
                decimalConverted = decimalConverted * 100 + lowerBits * 10 + higherBits;
            }
            return decimalConverted;
        }

        private static byte[] ByteArray2BCD(byte[] inArray)
        {
            // Input holds one decimal digit per byte. An odd count is padded with a leading zero,
            // so digits pair up from the right and the numeric value is kept. For {1,2,3} the
            // buffer becomes {0,1,2,3} and the result is {0x01, 0x23}. An empty input yields an
            // empty result.
            int BCD_arraySize = inArray.Length;
            if (BCD_arraySize % 2 != 0) { BCD_arraySize++; }
            byte[] byteArray = new byte[BCD_arraySize];
            if (inArray.Length % 2 != 0)
            {
                Array.Copy(inArray, 0, byteArray, 1, inArray.Length);
            }
            else
            {
                Array.Copy(inArray, 0, byteArray, 0, inArray.Length);
            }
            // Masking keeps only the low nibble, so ASCII digit characters '0'-'9' (0x30-0x39)
            // become their values 0-9. The ASCII text "1234" therefore gives {0x12, 0x34}.
            for (int i = 0; i < byteArray.Length; i++)
            {
                byteArray[i] &= 0x0f;
            }

            var result = new byte[BCD_arraySize / 2];
            for (var i = 0; i < result.Length; i++)
            {
                int higherNum = byteArray[i * 2] << 4;
                int lowerNum = byteArray[(i * 2) + 1] & 0x0F;
                // After masking, a nibble above 9 cannot be a decimal digit, and the whole
                // conversion returns null, so callers must handle a null result.
                if ((byteArray[i * 2] > 9) || (byteArray[(i * 2) + 1] > 9)
                   || (byteArray[i * 2] < 0) || (byteArray[(i * 2) + 1] < 0))
                { return null; }
                result[i] = (byte)(higherNum | lowerNum);
            }

            return result;
        }
        //Convert BCD to a byte per digit
        private static byte[] BCD2ByteArray(byte[] inArray)
        {
            // Reverses ByteArray2BCD: each packed byte becomes two bytes, high digit first. {0x12,
            // 0x34} gives {1,2,3,4}, and {0x05} gives {0,5}, keeping the leading zero. A byte with
            // a nibble above 9, such as 0x1F, makes the method return null. ExtractReceiveBytes
            // uses this for every BCD tag, and a null there ends in its outer catch.
            byte[] resultByte = new byte[inArray.Length * 2];
            for (int i = 0; i < inArray.Length; i++)
            {
                int higherNum = inArray[i] >> 4;
                int lowerNum = inArray[i] & 0x0F;
                if ((higherNum > 9) || (lowerNum > 9) || (higherNum < 0) || (lowerNum < 0))
                { return null; }

                resultByte[i * 2] = (byte)higherNum;
                resultByte[(i * 2) + 1] = (byte)lowerNum;
            }
            return resultByte;
        }
        //Convert Hex String to hex bytes
        private static byte[] Hexstr_HexBytes2Binary(byte[] inArray)
        {
            // Input is text with one hex-digit character per byte, so its length must be even; an
            // odd count returns null.
            if (inArray.Length % 2 != 0) { return null; }
            else
            {
                byte[] resultByte = new byte[inArray.Length / 2];

                // The loop advances i twice per pass, once inside the index expression inArray[i
                // += 1] and once in the for header, so each pass reads one pair. At the write, i
                // is the pair's second index, and i / 2 is the output position. For the ASCII text
                // "1234", the pairs ('1','2') and ('3','4') give {0x12, 0x34}.
                for (int i = 0; i < inArray.Length; i++)
                {
                    // Only the low nibble of each character is used, so the digit characters
                    // '0'-'9' map to 0-9 before being shifted into the high half.
                    int higherNum = (inArray[i] & 0x0F) << 4;
                    int lowerNum = inArray[i += 1] & 0x0F;
                    if ((higherNum > 0xF0) || (lowerNum > 0x0F) || (higherNum < 0x00) || (lowerNum < 0))
                    { return null; }
                    resultByte[i / 2] = (byte)(higherNum | lowerNum);
                }
                return resultByte;
            }
        }

        private Result ExtractReceiveBytes(byte[] inRecData, string inTransPCode)
        {
            Result result = new Result();

            //Initialization
            result.SerialTransaction = "000000";
            // These placeholders are what the caller receives when the frame is rejected on
            // length, CRC or the processing-code echo, because those paths return result before
            // any decoded value is copied in.
            result.TraceNumber = "0000000000000";
            result.TransactionDate = "0000000000";
            result.TransactionTime = "00000";
            result.TransactionDateTimeSec = "000000000000000000";
            result.PAN = "000000***0000";
            result.TerminalNo = "00000000";
            result.AccountNo = "00000000000000";
            result.ReasonCode = "";
            result.RequestId = "";
            result.Amount = "";
            result.AccountSaleCreadit = "";

            //String Variables
            string S_Serial = "000000";
            // Decoded fields collect in these locals and are copied into result only after the
            // whole payload has been walked. A tag missing from the frame leaves its default; an
            // absent trace tag, for example, leaves twelve zeros, which long.Parse later turns
            // into "0".
            string S_Trace = "000000000000";
            string S_Date = "0000000000";
            string S_Time = "00000";
            string S_Sec = "000000000000000000";
            string S_CardPanEnd = "";
            string S_CardPan = "000000***0000";
            string S_PosId = "00000000";
            string S_AccountNo = "00000000000000";
            string S_MerchantNo = "00000000000000";
            string P0 = "";
            string S_ReqID = "";
            string S_AccountSaleCreadit = "";
            string S_Amount = "";
            string S_DiscountAmount = "";

            // Stays ERR_POS_PC_OTHER unless the status text from tag 0xc0 maps to a known code or
            // to a numeric reason code from 1 to 99.
            Result.return_codes RetCode = Result.return_codes.ERR_POS_PC_OTHER;
            int Lenth = 0;
            ////////////////////////////////////////////////////////////
            try
            {
                // Decoding works on this copy of the received bytes.
                byte[] Bin = new byte[inRecData.Length];
                for (int i = 0; i < inRecData.Length; i++)
                {
                    Bin[i] = inRecData[i];
                }

                //Check Lenth
                string S_Lenth = "";
                // The first four bytes are ASCII decimal digits giving the total frame length,
                // with the header and CRC included, so "0032" means exactly 32 bytes. A frame
                // shorter than four bytes, or a header with non-digits, throws and ends in the
                // outer catch as ERR_POS_PC_OTHER.
                for (int i = 0; i < 4; i++)
                {
                    S_Lenth += (Convert.ToChar(Bin[i])).ToString();
                }
                Lenth = (Int32)Convert.ToInt32(S_Lenth);
                // If the declared length differs from the actual length, the frame is rejected
                // before any CRC or tag work.
                if (Lenth != Bin.Length)
                {
                    //Invalid Data
                    result.ReturnCode = (int)Result.return_codes.ERR_POS_INVALID_DATA;
                    return result;
                }
                else
                {
                    //CRC
                    byte[] S_HexCRC = new byte[2];
                    int y = 0;
                    // The last two bytes of the frame are the received CRC, kept in the order they
                    // arrived.
                    for (int x = Lenth - 2; x < Lenth; x++)
                    {
                        S_HexCRC[y] = Bin[x];
                        y++;
                    }

                    byte[] CRC_Cal = new byte[2];

                    try
                    {
                        CRCTool crcTool = new CRCTool();
                        // The CRC covers only the bytes between the 4-byte header and the 2-byte
                        // CRC; for a 32-byte frame that is bytes 4 to 29, or 26 bytes. A frame of
                        // 4 or 5 bytes gives a negative size, and the resulting exception is
                        // reported as ERR_POS_PC_CRC_CALCULATION_ERROR.
                        int NewRecArrayLenth = Bin.Length - 4 - 2;
                        byte[] NewRecArray = new byte[NewRecArrayLenth];
                        y = 4;
                        for (int t = 0; t < NewRecArrayLenth; t++)
                        {
                            NewRecArray[t] = Bin[y];
                            y++;
                        }
                        crcTool.Init(CRCTool.CRCCode.CRC16);
                        // BitConverter.GetBytes writes the 16-bit CRC in the machine's byte order,
                        // low byte first on little-endian machines. The loop below compares it
                        // byte by byte with the frame's trailing two bytes in that same order.
                        CRC_Cal = (BitConverter.GetBytes((ushort)crcTool.crctablefast(NewRecArray)));
                    }
                    catch (System.Exception)
                    {
                        result.ReturnCode = (int)Result.return_codes.ERR_POS_PC_CRC_CALCULATION_ERROR;
                        return result;
                    }

                    //Check CRC
                    try
                    {
                        if (CRC_Cal.Length != S_HexCRC.Length)
                        {
                            result.ReturnCode = (int)Result.return_codes.ERR_POS_PC_CRCERROR_INVALID_DATA;
                            return result;
                        }
                        // Any differing byte rejects the frame with
                        // ERR_POS_PC_CRCERROR_INVALID_DATA.
                        for (int w = 0; w < CRC_Cal.Length; w++)
                        {
                            if (CRC_Cal[w] != S_HexCRC[w])
                            {
                                result.ReturnCode = (int)Result.return_codes.ERR_POS_PC_CRCERROR_INVALID_DATA;
                                return result;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        result.ReturnCode = (int)Result.return_codes.ERR_POS_PC_CRCERROR_INVALID_DATA;
                        return result;
                    }

                    // The payload without header and CRC is copied again; the tag parser walks
                    // this copy with y as its read position.
                    int NewRecArrayLen2 = Lenth - 4 - 2;
                    byte[] NewRecArray2 = new byte[NewRecArrayLen2];
                    y = 4;
                    for (int w = 0; w < NewRecArrayLen2; w++)
                    {
                        NewRecArray2[w] = Bin[y];
                        y++;
                    }

                    y = 0;
                    //Extract Transaction
                    while (y < NewRecArray2.Length)
                    {
                        // Each record is one tag byte, one length byte and that many value bytes.
                        // A tag with no case below consumes only its tag byte, so the byte after
                        // it, its length, is then read as the next tag. If a length byte
                        // overstates the remaining data, reading past the payload end throws and
                        // the frame ends as ERR_POS_PC_OTHER.
                        byte T_Tag = NewRecArray2[y];
                        y++;

                        switch (T_Tag)
                        {
                            //Hex-Ascii
                            case 0xa2:
                                {
                                    // The value is packed BCD, and its digits are joined into a
                                    // decimal string; the bytes 0x00 0x12 give "0012".
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += Convert.ToUInt16(T_Value[w]);
                                    }

                                    // When the caller's processing code parses as a ushort, the
                                    // code echoed by the device must equal it numerically ("0012"
                                    // equals "12"), and a mismatch returns
                                    // ERR_POS_INVALID_DATA_IN_ERROR_BULLETIN at once. A
                                    // non-numeric inTransPCode such as "ff" skips the comparison.
                                    // An echoed value above 65535 makes ushort.Parse throw and
                                    // ends in the outer catch.
                                    if (ushort.TryParse(inTransPCode, out ushort inPCodeValue) && inPCodeValue != ushort.Parse(T_ValueS))
                                    {
                                        result.ReturnCode = (int)Result.return_codes.ERR_POS_INVALID_DATA_IN_ERROR_BULLETIN;
                                        return result;
                                    }
                                    break;
                                }

                            //Ascii
                            case 0xa4:
                                {
                                    // ASCII text, one character per byte; after the loop it
                                    // becomes result.PcID.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    string T_Value = "";
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        T_Value += (Convert.ToChar(NewRecArray2[y])).ToString();
                                        y++;
                                    }

                                    S_MerchantNo = T_Value;
                                    break;
                                }

                            //Hex-Ascii
                            case 0xb0:
                                {
                                    // Packed BCD amount, decoded digit by digit like the other BCD
                                    // tags.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += Convert.ToUInt16(T_Value[w]);
                                    }

                                    // long.Parse drops leading zeros, so the digits "000000012500"
                                    // become "12500". TotalAmount is set right away, while Amount
                                    // is copied after the loop only under the trace-number
                                    // condition.
                                    S_Amount = long.Parse(T_ValueS).ToString();
                                    result.TotalAmount = long.Parse(T_ValueS).ToString();
                                    break;
                                }

                            //Ascii
                            case 0xba:
                                {
                                    // ASCII request identifier, copied to result.RequestId after
                                    // the loop. Tag 0xe4 is a separate field, filling
                                    // result.ReqID.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    string T_Value = "";
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        T_Value += (Convert.ToChar(NewRecArray2[y])).ToString();
                                        y++;
                                    }

                                    S_ReqID = T_Value;
                                    break;
                                }

                            //Ascii
                            case 0xc0:
                                {
                                    // ASCII status text; after the loop its first two characters
                                    // decide the return code.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    string T_Value = "";
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        T_Value += (Convert.ToChar(NewRecArray2[y])).ToString();
                                        y++;
                                    }

                                    P0 = T_Value;
                                    break;
                                }

                            //Hex-Ascii
                            case 0xc1:
                                {
                                    // Serial number kept as a digit string here; its leading zeros
                                    // are removed when it is copied into result.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += Convert.ToUInt16(T_Value[w]);
                                    }

                                    S_Serial = T_ValueS;
                                    break;
                                }

                            //Hex-Ascii
                            case 0xc2:
                                {
                                    // Trace number as a digit string. Whether it is zero after
                                    // conversion decides later whether Amount is filled.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += Convert.ToUInt16(T_Value[w]);
                                    }

                                    S_Trace = T_ValueS;
                                    break;
                                }

                            //Ascii
                            case 0xc3:
                                {
                                    // ASCII date, copied to result.TransactionDate unchanged.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    string T_Value = "";
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        T_Value += (Convert.ToChar(NewRecArray2[y])).ToString();
                                        y++;
                                    }

                                    S_Date = T_Value;
                                    break;
                                }

                            //Ascii
                            case 0xc4:
                                {
                                    // ASCII time, copied to result.TransactionTime unchanged.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    string T_Value = "";
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        T_Value += (Convert.ToChar(NewRecArray2[y])).ToString();
                                        y++;
                                    }

                                    S_Time = T_Value;
                                    break;
                                }

                            //Hex-Ascii
                            case 0xc5:
                                {
                                    // First part of the card number. Its digits are joined with
                                    // byte.ToString, which gives the same text as Convert.ToUInt16
                                    // for values 0-9. It is combined as S_CardPan + "***" +
                                    // S_CardPanEnd, so "123456" and "7890" give "123456***7890".
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += (T_Value[w]).ToString();
                                    }

                                    S_CardPan = T_ValueS;
                                    break;
                                }

                            //Hex-Ascii
                            case 0xc6:
                                {
                                    // Last part of the card number, placed after the "***"
                                    // separator when result.PAN is built.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += (T_Value[w]).ToString();
                                    }

                                    S_CardPanEnd = T_ValueS;
                                    break;
                                }

                            //Hex-Ascii
                            case 0xc7:
                                {
                                    // Terminal number as BCD digits; it becomes result.TerminalNo
                                    // with leading zeros removed.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += Convert.ToUInt16(T_Value[w]);
                                    }

                                    S_PosId = T_ValueS;
                                    break;
                                }

                            //Hex-Ascii
                            case 0xc8:
                                {
                                    // Account number as BCD digits; it becomes result.AccountNo
                                    // with leading zeros removed.
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += Convert.ToUInt16(T_Value[w]);
                                    }

                                    S_AccountNo = T_ValueS;
                                    break;
                                }
                            //Hex-Ascii
                            case 0xca:
                                {
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += Convert.ToUInt16(T_Value[w]);
                                    }
                                    // The value is parsed to Int64 right away, so a discount with
                                    // more digits than a long holds throws into the outer catch.
                                    // result.DiscountAmount is set only when this tag appears.
                                    Int64 longval = Int64.Parse(T_ValueS);
                                    S_DiscountAmount = longval.ToString();

                                    break;
                                }
                            //Hex-Ascii
                            case 0xcb:
                                {
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += Convert.ToUInt16(T_Value[w]);
                                    }
                                    // Parsed to Int64 immediately, like the discount. The
                                    // leading-zero-free text is copied to
                                    // result.AccountSaleCreadit only when this tag was present.
                                    Int64 longval = Int64.Parse(T_ValueS);
                                    S_AccountSaleCreadit = longval.ToString();

                                    break;
                                }

                            //Hex-Ascii
                            case 0xcf:
                                {
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += Convert.ToUInt16(T_Value[w]);
                                    }

                                    // The digits are kept as a string with their leading zeros,
                                    // unlike serial and trace, and stored as
                                    // TransactionDateTimeSec.
                                    S_Sec = T_ValueS;
                                    break;
                                }

                            //Hex-Ascii
                            case 0xe4:
                                {
                                    byte T_Lenth = NewRecArray2[y];
                                    y++;

                                    byte[] Hex_T_Value = new byte[(int)T_Lenth];
                                    for (int w = 0; w < T_Lenth; w++)
                                    {
                                        Hex_T_Value[w] = NewRecArray2[y];
                                        y++;
                                    }

                                    byte[] T_Value = BCD2ByteArray(Hex_T_Value);
                                    string T_ValueS = "";
                                    for (int w = 0; w < T_Value.Length; w++)
                                    {
                                        T_ValueS += Convert.ToUInt16(T_Value[w]);
                                    }

                                    // Fills result.ReqID directly inside the loop, with leading
                                    // zeros removed. This is the field the inquiry check after the
                                    // loop inspects.
                                    result.ReqID = long.Parse(T_ValueS).ToString();
                                    break;
                                }
                        }
                    }
                }

                //Extract data
                result.SerialTransaction = long.Parse(S_Serial).ToString();
                // Serial and trace lose their leading zeros here, so a missing or all-zero trace
                // yields "0".
                result.TraceNumber = long.Parse(S_Trace).ToString();
                // Text from tag 0xa4, or the fourteen-zero default when that tag is missing.
                result.PcID = S_MerchantNo;
                result.TransactionDate = S_Date;
                result.TransactionTime = S_Time;
                result.PAN = S_CardPan + "***" + S_CardPanEnd;
                result.RequestId = S_ReqID;
                result.TransactionDateTimeSec = S_Sec;
                // When tag 0xca was absent, DiscountAmount is left untouched rather than set to an
                // empty string.
                if (S_DiscountAmount != "")
                {
                    result.DiscountAmount = S_DiscountAmount;
                }
                // The amount is copied only when a non-zero trace number came back. In that case
                // tag 0xb0 must have filled S_Amount; if it is still empty, long.Parse throws and
                // the frame ends as ERR_POS_PC_OTHER.
                if (result.TraceNumber != "0")
                {
                    result.Amount = long.Parse(S_Amount).ToString();
                }
                // Account and terminal numbers also go through long.Parse, so their all-zero
                // defaults come out as "0", and a digit string too long for a long throws into the
                // outer catch.
                result.AccountNo = long.Parse(S_AccountNo).ToString();
                result.TerminalNo = long.Parse(S_PosId).ToString();
                // Set only when tag 0xcb supplied a value, since the local starts as an empty
                // string.
                if (S_AccountSaleCreadit.ToString().Length > 0)
                {
                    result.AccountSaleCreadit = long.Parse(S_AccountSaleCreadit).ToString();
                }


                // With the processing code "ff", a frame whose result.ReqID holds text is reported
                // as invalid inquiry input and returned before the status is examined.
                if ((result.ReqID.ToString().Length > 0) && (inTransPCode == "ff"))
                {//Inquiry By Request Id
                    //Input Error in inquiry 
                    result.ReturnCode = (int)Result.return_codes.ERR_POS_PC_INVALID_INQUIRY_INPUT;
                    return result;
                }

                // Only the first two characters of the tag 0xc0 text count, and both "00" and "OK"
                // mean success. A status shorter than two characters, including a frame without
                // tag 0xc0 where P0 stays empty, makes Substring throw, and the outer catch
                // returns ERR_POS_PC_OTHER.
                if (P0.Substring(0, 2) == "00")
                {
                    RetCode = Result.return_codes.RET_OK;
                }
                else if (P0.Substring(0, 2) == "OK")
                {
                    RetCode = Result.return_codes.RET_OK;
                }
                else if (P0.Substring(0, 2) == "NO")
                {
                    // "NO" and, further down, "FS" both map to the generic ERR_POS_PC_OTHER.
                    RetCode = Result.return_codes.ERR_POS_PC_OTHER;
                }
                else if (P0.Substring(0, 2) == "FE")
                {
                    RetCode = Result.return_codes.ERR_POS_INVALID_DATA;
                }
                else if (P0.Substring(0, 2) == "FB")
                {
                    RetCode = Result.return_codes.ERR_POS_INVALID_INPUT_AMOUNT;
                }
                else if (P0.Substring(0, 2) == "FT")
                {
                    RetCode = Result.return_codes.ERR_POS_INVALID_MULTI_PAYMENT_AMOUNT;
                }
                else if (P0.Substring(0, 2) == "FC")
                {
                    RetCode = Result.return_codes.ERR_POS_INVALID_INPUT_PAYERID;
                }
                else if (P0.Substring(0, 2) == "FI")
                {
                    RetCode = Result.return_codes.ERR_POS_INVALID_INPUT_ADDITIONALDATA;
                }
                else if (P0.Substring(0, 2) == "FL")
                {
                    // "FL" maps to ERR_POS_UNCONFIRM_REC_DATA, which IS_FATAL_ERROR treats as
                    // non-fatal.
                    RetCode = Result.return_codes.ERR_POS_UNCONFIRM_REC_DATA;
                }
                else if (P0.Substring(0, 2) == "FU")
                {
                    RetCode = Result.return_codes.ERR_POS_USER_ABORT;
                }
                else if (P0.Substring(0, 2) == "FD")
                {
                    RetCode = Result.return_codes.ERR_POS_TO_SEND_TRANSACTION;
                }
                else if (P0.Substring(0, 2) == "FA")
                {
                    RetCode = Result.return_codes.ERR_POS_COMMUNICATION;
                }
                else if (P0.Substring(0, 2) == "FF")
                {
                    RetCode = Result.return_codes.ERR_POS_RESPONSE_RECEIVED_TOO_LATE;
                }
                else if (P0.Substring(0, 2) == "FH")
                {
                    RetCode = Result.return_codes.ERR_POS_INVALID_INPUT_ACCOUNTID;
                }
                else if (P0.Substring(0, 2) == "FG")
                {
                    RetCode = Result.return_codes.ERR_POS_INVALID_INPUT_BILL_ID;
                }
                else if (P0.Substring(0, 2) == "FP")
                {
                    RetCode = Result.return_codes.ERR_POS_INVALID_INPUT_PAYMENT_ID;
                }
                else if (P0.Substring(0, 2) == "FR")
                {
                    RetCode = Result.return_codes.ERR_POS_PC_CRCERROR_INVALID_DATA;
                }
                else if (P0.Substring(0, 2) == "FM")
                {
                    RetCode = Result.return_codes.ERR_POS_INVALID_INPUT_REFRENCE_NUMBER;
                }
                else if (P0.Substring(0, 2) == "FS")
                {
                    RetCode = Result.return_codes.ERR_POS_PC_OTHER;
                }
                else if (P0.Substring(0, 2) == "BB")
                {
                    // "BB" reports the device as busy through RET_POS_Busy.
                    RetCode = Result.return_codes.RET_POS_Busy;
                }
                else if (P0.Substring(0, 2) == "FW")
                {
                    RetCode = Result.return_codes.ERR_POS_INCORRECT_PASSWORD;
                }
                else if (P0.Substring(0, 2) == "FX")
                {
                    RetCode = Result.return_codes.ERR_POS_INSUFFICIENT_BALANCE;
                }
                else if (P0.Substring(0, 2) == "FY")
                {
                    RetCode = Result.return_codes.ERR_POS_CARD_BLOCKED;
                }
                else
                {
                    try
                    {
                        // Any other two-character status is tried as a number. A value from 1 to
                        // 99, such as "51", is saved as ReasonCode and reported as
                        // ERR_POS_FAILED_TRANSACTION. A numeric value outside that range leaves
                        // RetCode at ERR_POS_PC_OTHER. Text such as "ZZ" throws FormatException,
                        // which is logged and also gives ERR_POS_PC_OTHER.
                        if ((Convert.ToInt16(P0.Substring(0, 2)) > 0) && (Convert.ToInt16(P0.Substring(0, 2)) < 100))
                        {
                            result.ReasonCode = P0.Substring(0, 2);
                            RetCode = Result.return_codes.ERR_POS_FAILED_TRANSACTION;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + " (Catch TransResult) : " + ex.Message + " ");
                        RetCode = Result.return_codes.ERR_POS_PC_OTHER;
                    }
                }
                // The code is stored as its int value; on this path the decoded fields are already
                // in result.
                result.ReturnCode = (int)RetCode;
                return result;
            }
            catch (Exception ex)
            {
                // This catch covers every failure not handled above: short headers, overstated tag
                // lengths, null from BCD2ByteArray and unparsable numbers. Fields already copied
                // into result stay in it alongside the ERR_POS_PC_OTHER code.
                _logger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + " (Catch Total) : " + ex.Message + " ");
                result.ReturnCode = (int)Result.return_codes.ERR_POS_PC_OTHER;
                return result;

            }
        }

        private static string ToHex(byte[] bytes)
        {
            // Produces two characters per byte, high nibble first, using uppercase A-F. {0x1F,
            // 0xA0} gives "1FA0", and an empty array gives an empty string.
            char[] c = new char[bytes.Length * 2];
            int b;
            int i = 0;

            int pos = 0;

            while (pos < bytes.Length)
            {
                b = bytes[pos] >> 4;
                // A nibble of 10-15 maps to 'A'-'F' by offsetting from 'A', and smaller ones are
                // offset from '0'. i is pre-incremented for the low-nibble character and
                // incremented again after it, moving two positions per byte.
                c[i] = (char)(b > 9 ? b - 10 + 'A' : b + '0');

                b = bytes[pos] & 0xF;
                c[++i] = (char)(b > 9 ? b - 10 + 'A' : b + '0');

                pos++;
                i++;
            }

            return new string(c);
        }
    }
}
