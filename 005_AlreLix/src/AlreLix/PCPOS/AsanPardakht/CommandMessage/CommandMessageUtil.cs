/*
 * Builds the ASCII command frames sent to the POS and parses the frames it sends back. Each public
 * Make* method takes the next message id from a shared static counter. The payment variants also
 * record the invoice number under that id, so ExtractCommandResponse can attach it to the matching
 * response and then drop the entry. Every outgoing frame is "$", a comma-separated body ending in
 * ",", "*", a two-digit uppercase hex XOR checksum, and CR LF. Incoming frames are checked against
 * the same checksum, then split on commas into a TransactionResult subclass chosen by their first
 * eight characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlreLix.PCPOS.AsanPardakht.CommandMessage
{
    class CommandMessageUtil
    {
        /// <summary>
        /// Holds the last id handed out. It starts at 0, so the first id is 1, and it is shared by
        /// every command in the process.
        /// </summary>
        static int _currentId = 0;
        /// <summary>
        /// Maps a message id to its invoice number. Entries are added when a payment command is
        /// built and removed one by one as responses arrive, or all at once by ClearMaps.
        /// </summary>
        private static readonly Dictionary<int, string> InvoiceNumberDictionary = new Dictionary<int, string>();

        public static byte[] MakeBillCommand(string paymentIds, string billIds, DateTime date, out int expectedResponseCount)
        {
            int messageId = GetCurrentId();
            return MakeBillCommand(paymentIds, billIds, date, messageId, out expectedResponseCount);
        }

        public static byte[] MakePaymentCommand(string paymentAmount, string tashim, string invoiceNumber, string pcPosAppId, DateTime date, out int shebaCount)
        {
            int messageId = GetCurrentId();
            // Dictionary.Add throws ArgumentException if this id is already a key. PCPos empties
            // the table through ClearMaps before each command, so only ids from the current
            // execution are present.
            InvoiceNumberDictionary.Add(messageId, string.Copy(invoiceNumber));
            return MakePaymentCommand(paymentAmount, tashim, invoiceNumber, pcPosAppId, date, out shebaCount, messageId);
        }

        /// <summary>
        /// Works like MakePaymentCommand but builds a BWI frame, which carries the inquiry code and
        /// has no app id field.
        /// </summary>
        public static byte[] MakePaymentWithInquiryCommand(int inquiryCode, string paymentAmount, string tashim, string invoiceNumber, DateTime date, out int shebaCount)
        {
            int messageId = GetCurrentId();
            InvoiceNumberDictionary.Add(messageId, string.Copy(invoiceNumber));
            return MakePaymentWithInquiryCommand(inquiryCode, paymentAmount, tashim, invoiceNumber, date, out shebaCount, messageId);
        }

        /// <summary>
        /// Inquiry frames carry only a fresh message id and record no invoice number.
        /// </summary>
        public static byte[] MakeInquiryCommand()
        {
            return MakeInquiryCommand(GetCurrentId());
        }

        /// <summary>
        /// Maps a POS error code to a fixed Persian text for TransactionResult.ErrorMsg. Code 0 is
        /// the only success code in the list.
        /// </summary>
        private static string GetMsg(int errorCode)
        {
            string errorMsgStr;
            switch (errorCode)
            {
                case 0:
                    errorMsgStr = "تراکنش موفق";
                    break;
                case 3:
                    errorMsgStr = "پذیرنده فروشگاهی نا معتبر";
                    break;
                case 777:
                    errorMsgStr = "زمان انتظار به اتمام رسيد";
                    break;
                case 5:
                    errorMsgStr = "از انجام تراکنش صرف نظر شد";
                    break;
                case 6:
                    errorMsgStr = "بروز خطا";
                    break;
                case 12:
                    errorMsgStr = "تراکنش نا معتبر";
                    break;
                case 51:
                    errorMsgStr = "موجودي کافي نمي باشد";
                    break;
                case 55:
                    errorMsgStr = "رمز کارت نامعتبر است";
                    break;
                case 56:
                    errorMsgStr = "کارت نامعتبر است";
                    break;
                case 61:
                    errorMsgStr = "مبلغ تراکنش بيش از حد مجاز مي باشد";
                    break;
                case 84:
                    errorMsgStr = "بانک صادر کننده کارت پاسخ نميدهد";
                    break;
                case 400:
                    errorMsgStr = "پوز جوابی از سوئیچ دریافت نکرده است";
                    break;
                case 402:
                    errorMsgStr = "عدم برقراری ارتباط با سوئیچ";
                    break;
                case 403:
                    errorMsgStr = "ارسال ناموفق پوز";
                    break;
                case 410:
                    errorMsgStr = "چاپ رسید ناموفق پوز";
                    break;
                case 412:
                    errorMsgStr = "خطا در پارس کردن درخواست توسط پوز";
                    break;
                case 500:
                    errorMsgStr = "لغو پرداخت قبض";
                    break;
                case 501:
                    errorMsgStr = "عدم انجام پیش نیازها در پوز: لاگین و تسویه و برگشت و";
                    break;
                case 502:
                    errorMsgStr = "لغو تراکنش توسط کاربر";
                    break;
                // Every code not listed above lands here, including 909 and negative values.
                default:
                    errorMsgStr = "تراکنش نا موفق";
                    break;
            }

            return errorMsgStr;
        }

        /// <summary>
        /// Returns true only for text that parses as a long greater than zero. Null, "", "0", "-5"
        /// and "12a" all give false.
        /// </summary>
        private static bool IsPositiveNumber(string param)
        {
            if (string.IsNullOrEmpty(param))
            {
                return false;
            }
            long number;
            if (!long.TryParse(param, out number))
            {
                return false;
            }
            return number > 0;
        }

        /// <summary>
        /// Body is "PCBIL,&lt;date&gt;,&lt;id&gt;,&lt;count&gt;" followed by one bill id and
        /// payment id per entry. For example, paymentIds "11;22" and billIds "aa;bb" with id 5 give
        /// "PCBIL,20200613090640,5,2,aa,11,bb,22" before framing.
        /// </summary>
        private static byte[] MakeBillCommand(string paymentIds, string billIds, DateTime date, int messageId, out int expectedResponseCount)
        {
            expectedResponseCount = 0;
            string dataStr = string.Empty;
            string[] dataPayData = paymentIds.Split(';');
            string[] dataBillData = billIds.Split(';');
            // The count comes from paymentIds alone, so billIds must split into at least as many
            // parts. PCPos.CheckBillParam requires equal counts before this runs.
            expectedResponseCount = dataPayData.GetLength(0);
            dataStr = "PC";
            dataStr += "BIL,";
            dataStr += SetDateTimeFormat(date) + ',' + Convert.ToString(messageId) + ',' + Convert.ToString(expectedResponseCount);
            for (int i = 0; i < expectedResponseCount; i++)
            {
                // Within each pair the bill id comes first and the payment id second, both taken
                // at the same index.
                dataStr += ',' + dataBillData[i] + ',' + dataPayData[i];
            }
            return MakeByteArrayCommand(ref dataStr);
        }

        /// <summary>
        /// Body is
        /// "PCBUY,&lt;amount&gt;,&lt;invoice&gt;,&lt;date&gt;,&lt;id&gt;,&lt;shebaCount&gt;", then
        /// the Tashim pairs, then the app id. shebaCount is also returned to the caller.
        /// </summary>
        private static byte[] MakePaymentCommand(string paymentAmount, string tashim, string invoiceNumber, string pcposAppId, DateTime date, out int shebaCount, int messageId)
        {
            string dataStr = string.Empty;
            // Tashim is read as a flat ';'-separated list and consumed two entries at a time.
            string[] dataStrArray = tashim.Split(';');
            shebaCount = 0;
            shebaCount = dataStrArray.GetLength(0);
            // This is integer division. "a;b;c;d" gives 4 parts and 2 pairs. "a;b;c" gives 1 pair,
            // and the third part is not sent. An empty Tashim splits into one empty part and gives
            // 0 pairs.
            shebaCount = shebaCount / 2;
            dataStr = "PC";
            dataStr += "BUY,";
            dataStr += Convert.ToString(paymentAmount) + ',' + invoiceNumber + ',' + SetDateTimeFormat(date);
            dataStr += "," + Convert.ToString(messageId);
            dataStr += "," + Convert.ToString(shebaCount);
            for (int i = 0; i < shebaCount; i++)
            {
                dataStr += ',' + dataStrArray[2 * i] + ',' + dataStrArray[2 * i + 1];
            }
            // When the app id is empty, the body ends in "," and MakeByteArrayCommand adds
            // another, so the frame ends with ",,*".
            dataStr += "," + Convert.ToString(pcposAppId);

            return MakeByteArrayCommand(ref dataStr);
        }

        private static byte[] MakePaymentWithInquiryCommand(int inquiryCode, string paymentAmount, string tashim, string invoiceNumber, DateTime date, out int shebaCount, int messageId)
        {
            string dataStr = string.Empty;
            string[] dataStrArray = tashim.Split(';');
            shebaCount = 0;
            shebaCount = dataStrArray.GetLength(0);
            shebaCount = shebaCount / 2;
            dataStr = "PC";
            dataStr += "BWI,";
            // The inquiry code comes directly after "BWI,", ahead of the amount.
            dataStr += Convert.ToString(inquiryCode);
            dataStr += "," + Convert.ToString(paymentAmount) + ',' + invoiceNumber + ',' + SetDateTimeFormat(date);
            dataStr += "," + Convert.ToString(messageId);
            dataStr += "," + Convert.ToString(shebaCount);
            for (int i = 0; i < shebaCount; i++)
            {
                dataStr += ',' + dataStrArray[2 * i] + ',' + dataStrArray[2 * i + 1];
            }
            return MakeByteArrayCommand(ref dataStr);
        }

        /// <summary>
        /// For example, id 7 gives the body "PCINQ,7" before framing.
        /// </summary>
        private static byte[] MakeInquiryCommand(int messageId)
        {
            string dataStr = "PC";
            dataStr += "INQ,";
            dataStr += Convert.ToString(messageId);

            return MakeByteArrayCommand(ref dataStr);
        }

        /// <summary>
        /// Create command string with proper start/stop/checksum formats and convert string to bytes.
        /// WARN: the input data string will change by adding ',' at the end of it
        /// </summary>
        /// <param name="data">data string( Ex. PCBILLS,ss )</param>
        /// <returns>Full command</returns>
        private static byte[] MakeByteArrayCommand(ref string data)
        {
            // The trailing comma must be added before encoding because it is part of the
            // checksummed bytes. Encoding.ASCII turns any non-ASCII character in a field into '?'.
            data = data + ",";

            // convert the data string to ascci byte array
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);

            // calculate checksum for data in byte format
            string value = MakeCheckSum(buffer).ToString("X2");

            // The checksum is sent as two ASCII hex digits. For body "AB,", 0x41^0x42^0x2C = 0x2F,
            // so the frame becomes "$AB,*2F\r\n". The "$" marker is added only after the checksum
            // is computed, so it is never included in it.
            byte[] checksum = System.Text.Encoding.ASCII.GetBytes(value);

            //create a command with start/stop sequence.
            //Returns complete commands as bytes.
            byte[] startPos = System.Text.Encoding.ASCII.GetBytes("$");
            byte[] checksumPos = System.Text.Encoding.ASCII.GetBytes("*");
            byte[] endPos = System.Text.Encoding.ASCII.GetBytes("\r\n");

            List<byte> fulldata = new List<byte>();
            fulldata.AddRange(startPos);
            fulldata.AddRange(buffer);
            fulldata.AddRange(checksumPos);
            fulldata.AddRange(checksum);
            fulldata.AddRange(endPos);

            return fulldata.ToArray();
        }

        /// <summary>
        /// Produces yyyyMMddHHmmss; for example, 13 June 2020 09:06:40 gives "20200613090640". The
        /// year is not padded, so a year below 1000 gives fewer than 14 digits.
        /// </summary>
        private static string SetDateTimeFormat(DateTime dateTime)
        {
            return dateTime.Year.ToString() + dateTime.Month.ToString().PadLeft(2, '0') + dateTime.Day.ToString().PadLeft(2, '0')
                + dateTime.Hour.ToString().PadLeft(2, '0') + dateTime.Minute.ToString().PadLeft(2, '0') + dateTime.Second.ToString().PadLeft(2, '0');
        }

        /// <summary>
        /// XORs all the bytes together. Seeding with the first byte gives the same value as
        /// starting from 0, and an empty array returns 0.
        /// </summary>
        private static byte MakeCheckSum(byte[] originalData)
        {
            int j = 0;
            byte checkSum = 0;

            foreach (byte b in originalData)
            {
                if (j == 0)
                {
                    checkSum = b;
                }
                else
                {
                    checkSum = (byte)(checkSum ^ b);
                }
                j++;
            }
            return checkSum;
        }

        /// <summary>
        /// Extract command response from command response bytes.
        /// </summary>
        /// <param name="buffer">Command Response bytes</param>
        /// <param name="size">Size of command response bytes to extract</param>
        /// <param name="isValidData">Set to true if the command response is an option response</param>
        /// <param name="result">The exacted command response</param>
        /// <returns>true if a response is ready to be consumed. false otherwise</returns>
        public static bool ExtractCommandResponse(byte[] buffer, int size, out bool isValidData, out TransactionResult result)
        {
            // A null buffer is treated like a partial frame, so the caller keeps waiting instead
            // of rejecting it.
            if (buffer == null)
            {
                return ExtractCommandResponseReturnIncomplete(out isValidData, out result);
            }
            string strBuffer = System.Text.Encoding.ASCII.GetString(buffer, 0, size);//Example:"$POSBUY,00,000002_623F,,12019B,20200613090640,000053850517000,                       ,                ,1086*D6\r\n";

            // Only the first size bytes are decoded. The frame counts as complete only when those
            // bytes end in CR LF; otherwise the method returns false with isValidData true,
            // meaning more bytes are expected.
            if (!strBuffer.EndsWith("\r\n"))
            {
                return ExtractCommandResponseReturnIncomplete(out isValidData, out result); //Incomplete transaction result, and isValidData dose not matter here
            }

            // Fields by index: 0 "$POSxxx", 1 error code, 2 amount, 3 RRN, 4 Stan, 5 date time, 6
            // merchant id, 7 terminal id, 8 card number, 9 message id, and for bills 10 bill id
            // and 11 payment id. The last field present still carries the "*checksum\r\n" text.
            var seperatedData = strBuffer.Split(new string[] { "," }, StringSplitOptions.None);
            // The first eight characters, including "$" and the comma (for example "$POSBUY,"),
            // select the parser.
            var commandResponseType = strBuffer.Substring(0, 8);
            bool extactionResult;
            switch (commandResponseType)
            {
                case "$POSBUY,":/*bank Asan pardakht*/
                    result = new PaymentResult();
                    extactionResult = ExtractTransactionResult(seperatedData, result, strBuffer, out isValidData);
                    // The invoice number is attached only when the message id parses as an int and
                    // was recorded by a payment Make* method. The entry is then removed, so each
                    // id is matched once.
                    if (int.TryParse(result.MessageId, out int messageId))
                    {
                        if (InvoiceNumberDictionary.TryGetValue(messageId, out string invoiceNumber))
                        {
                            ((PaymentResult)result).InvoiceNumber = invoiceNumber;
                            InvoiceNumberDictionary.Remove(messageId);
                        }
                    }
                    return extactionResult;

                case "$POSBIL,":
                    result = new BillPaymentResult();
                    extactionResult = ExtractTransactionResult(seperatedData, result, strBuffer, out isValidData);
                    if (extactionResult)
                    {
                        // The bill id and payment id fields are optional; a missing or empty field
                        // leaves the default "".
                        if (seperatedData.Length > 10 && !string.IsNullOrEmpty(seperatedData[10]))//بعضی اوقات بجای شماره موفق شماره قبض ناموفق می آید
                        {
                            ((BillPaymentResult)result).BillId = string.Copy(seperatedData[10]);
                        }

                        if (seperatedData.Length > 11 && !string.IsNullOrEmpty(seperatedData[11]))
                        {
                            ((BillPaymentResult)result).PaymentId = string.Copy(seperatedData[11]);
                        }
                        isValidData = true;
                    }
                    return extactionResult;

                case "$POSINQ,"://Example: "$POSINQ,00,2934376597,31536000,202033144505,20200925144505,000002_623F,,30430F,2600*68\r\n";
                    result = new PaymentResult();
                    extactionResult = ExtractTransactionResult(seperatedData, result, strBuffer, out isValidData);
                    // Inquiry responses use the same invoice lookup as BUY responses, keyed by the
                    // message id in field 9.
                    if (int.TryParse(result.MessageId, out int inquiryMessageId))
                    {
                        if (InvoiceNumberDictionary.TryGetValue(inquiryMessageId, out string inquirnyInvoiceNumber))
                        {
                            ((PaymentResult)result).InvoiceNumber = inquirnyInvoiceNumber;
                            InvoiceNumberDictionary.Remove(inquiryMessageId);
                        }
                    }
                    return extactionResult;
            }
            // Any other eight-character prefix is rejected: the method returns false with
            // isValidData false and a null result.
            return ExtractCommandResponseReturnInvalid(out isValidData, out result); //Invalid transaction result
        }

        /// <summary>
        /// Extract TransactionResult from result data
        /// </summary>
        /// <param name="dataArray">Command splited by ',' character</param>
        /// <param name="result">Extracted result. Null if validation fails</param>
        /// <param name="strBuffer">Whole </param>
        /// <param name="isValidData"></param>
        /// <returns></returns>
        private static bool ExtractTransactionResult(string[] dataArray, TransactionResult result, string strBuffer, out bool isValidData)
        {
            //If check sum is incorrect return false
            byte[] checkSumStarter = System.Text.Encoding.ASCII.GetBytes("*");
            // Re-encoding the string as ASCII keeps the byte positions identical to the received
            // frame.
            List<byte> bufferBytes = new List<byte>(System.Text.Encoding.ASCII.GetBytes(strBuffer));
            // The first '*' ends the checksummed region. crIndex is the first CR, which ends the
            // received checksum text.
            int asteriskIndex = bufferBytes.FindIndex(i => i == checkSumStarter[0]);
            int crIndex = bufferBytes.FindIndex(i => i == 0x0D);
            //$POSxxxx,ErrorCode,Amount,RRN,Stan,DateTime,MerchantId,TerminalId,CardNumber,MessageId,BillId,PayId*checkSum<CR><LF>
            //"$POSBIL,500,0017,0001,240318,015421,0100,84554889," + "4F04**9F" + "\r\n"

            if (asteriskIndex > 0)
            {
                // The checksum covers bytes 1 through asteriskIndex-1, which is the body without
                // the leading "$", the same range MakeByteArrayCommand used.
                var cmdTextForChecksum = bufferBytes.GetRange(1, asteriskIndex - 1);
                var cmdTextForChecksumStr = System.Text.Encoding.ASCII.GetString(cmdTextForChecksum.ToArray()); //Ex: POSBIL,500,0010,0001,240318,013136,0100,84554889
                string checkSum = MakeCheckSum(cmdTextForChecksum.ToArray()).ToString("X2");
                var cmdCheckSum = bufferBytes.GetRange(asteriskIndex + 1, crIndex - asteriskIndex - 1);//Ex 9F
                // The received text must match the two uppercase hex digits exactly, so "d6" fails
                // against "D6". A frame with no '*' skips this check entirely.
                if (System.Text.Encoding.ASCII.GetString(cmdCheckSum.ToArray()) != checkSum)
                {
                    return ExtractCommandResponseReturnInvalid(out isValidData, out result); //Invalid transaction result
                }
            }

            if (dataArray.Length > 1 && !string.IsNullOrEmpty(dataArray[1]))
            {
                // Convert.ToInt32 throws FormatException if the error code field is not numeric.
                result.ErrorCode = Convert.ToInt32(dataArray[1]);
                result.ErrorMsg = GetMsg(Convert.ToInt32(dataArray[1]));
            }

            if (dataArray.Length > 2 && !string.IsNullOrEmpty(dataArray[2]))
            {
                result.PaymentAmount = string.Copy(dataArray[2]);
            }

            if (dataArray.Length > 3 && !string.IsNullOrEmpty(dataArray[3]))
            {
                result.RRN = string.Copy(dataArray[3]);
            }

            if (dataArray.Length > 4 && !string.IsNullOrEmpty(dataArray[4]))
            {
                result.Stan = string.Copy(dataArray[4]);
            }

            if (dataArray.Length > 5 && !string.IsNullOrEmpty(dataArray[5]))
            {
                result.DateTime = Convert.ToString(dataArray[5]);
            }

            if (dataArray.Length > 6 && !string.IsNullOrEmpty(dataArray[6]))
            {
                result.MerchantId = string.Copy(dataArray[6]);
            }

            if (dataArray.Length > 7 && !string.IsNullOrEmpty(dataArray[7]))
            {
                result.TerminalId = string.Copy(dataArray[7]);
            }

            if (dataArray.Length > 8 && !string.IsNullOrEmpty(dataArray[8]))
            {
                result.CardNumber = string.Copy(dataArray[8]);
            }

            if (dataArray.Length > 9 && !string.IsNullOrEmpty(dataArray[9]))
            {
                result.MessageId = string.Copy(dataArray[9]);
            }
            // Reaching this point accepts the frame even if some fields were absent; those fields
            // keep their defaults.
            isValidData = true;
            return true;
        }

        /// <summary>
        /// Returning false with isValidData true tells the caller the frame is not finished yet.
        /// </summary>
        private static bool ExtractCommandResponseReturnIncomplete(out bool isValidData, out TransactionResult result)
        {
            isValidData = true;
            result = null;
            return false;
        }

        /// <summary>
        /// Returning false with isValidData false tells the caller the frame arrived but was
        /// rejected.
        /// </summary>
        private static bool ExtractCommandResponseReturnInvalid(out bool isValidData, out TransactionResult result)
        {
            isValidData = false;
            result = null;
            return false;
        }

        /// <summary>
        /// Ids run from 1 to int.MaxValue - 1. When the increment reaches int.MaxValue the counter
        /// wraps to 1, so it never overflows and int.MaxValue is never returned.
        /// </summary>
        private static int GetCurrentId()
        {
            _currentId++;
            if (_currentId == int.MaxValue)
            {
                _currentId = 1;
            }
            return _currentId;
        }

        /// <summary>
        /// PCPos.InitForNewExecution calls this, so invoice numbers from an earlier execution
        /// cannot attach to a later response.
        /// </summary>
        public static void ClearMaps()
        {
            InvoiceNumberDictionary.Clear();
        }
    }
}
