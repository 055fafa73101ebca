/*
 * Decodes a framed reply from a card terminal into a Result, and adds two static string tests.
 * ExtractReceiveBytes first checks the frame: a four-character ASCII decimal length must equal the
 * buffer size, and a two-byte CRC16 over the body must match the last two bytes. It then walks the
 * body as tag-length-value records. BCD fields become digit strings, ASCII fields become text and
 * one field becomes hex, and these are copied into the Result with leading zeros dropped by
 * long.Parse. Last, it maps the first two characters of the response field to a
 * Result.return_codes value, or returns a fixed numeric code when a check or parse fails.
 * ContainsPunctuation and isPersian do not depend on the decoder.
 */
using System;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Reflection;
using System.Data.Common;
using MKII.Model;
using Radin6700;
using AlreLix.PCPOS.NewMellat.POS_PC;

namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    public partial class Transaction
    {

        /// <summary>
        /// Takes the raw frame and the process code the caller sent. The fixed numeric return codes
        /// are: 101 when the length prefix does not match, 175 when the CRC cannot be computed, 164
        /// when the CRC differs, 103 when the process code does not match, 177 when a request id
        /// comes back for code "ff", and 200 for any other exception.
        /// </summary>
        private Result ExtractReceiveBytes(Byte[] inRecData, String inTransPCode, string inTransSendAmount)
        {
            // These placeholders are set before any check runs, so they are what the caller gets
            // on every early return. Only ReturnCode tells those failures apart.
            Result result = new Result();
            result.SerialTransaction = "000000";
            result.TraceNumber = "0000000000000";
            result.TransactionDate = "0000000000";
            result.TransactionTime = "00000";
            result.PAN = "000000***0000";
            result.TerminalNo = "00000000";
            result.AccountNo = "00000000000000";
            result.ReasonCode = "";
            result.RequestId = "";
            result.Amount = "";
            result.AccountSaleCreadit = "";


            // The walk writes into these locals and copies them into result only after the whole
            // body has been read. A failure during the walk therefore leaves the placeholders
            // above, except TotalAmount and ReqID, which tags B0 and E4 write straight into
            // result.
            String serialTransaction = "000000";
            // When no C2 record arrives, this all-zero default becomes "0" at the trace number
            // copy, and that makes the code skip the Amount assignment.
            String traceNumber = "000000000000";
            String transactionDate = "0000000000";
            String transactionTime = "00000";
            String transactionDateTimeSec = "000000000000000000";
            string pan = "";
            // Holds the part shown after the "***" in PAN. Tag C5 replaces it.
            String panString = "000000***0000";
            String terminalNo = "00000000";
            String accountNo = "00000000000000";
            String response = "";
            String amount = "";
            String AccountsaleCreadit = "";
            String ReqID = "";
            String AdditionalData = "";
            String AdditionalValue = "";
            String snaplen = "";
            String snapdata = "";
            // Reported as PcID when the frame carries no A4 record.
            String PcID = "00000000000000";
            String Discount = "";
            string HashCard = "";

            // Stays at this value unless the response check assigns another. One case that keeps
            // it is a two-digit numeric code outside 1 to 99.
            Result.return_codes retCode = Result.return_codes.ERR_POS_PC_OTHER;


            // بررسی صحت داده

            int dataLength = 0;

            // Everything after this point is guarded, and these all end in the outer catch with
            // code 200: a null input, an input shorter than four bytes, a non-numeric length
            // prefix, a record running past the end of the body, or a failed long.Parse.
            try
            {
                // ارسال داده‌ها به بافر
                byte[] data = new byte[inRecData.Length];
                for (int i = 0; i < inRecData.Length; i++)
                {
                    data[i] = inRecData[i];
                }

                // بررسی طول داده وارد شده
                String receivedLength = "";
                // The first four bytes are ASCII digits giving the size of the whole frame,
                // counting these four bytes and the two CRC bytes. For example, "0025" means 25
                // bytes in total.
                for (int i = 0; i < 4; i++)
                {
                    receivedLength = receivedLength + Convert.ToChar(data[i]);
                }
                // Convert.ToInt32 throws on non-digit characters, and the outer catch turns that
                // into 200.
                dataLength = Convert.ToInt32(receivedLength);

                // بررسی طول داده وارد شده
                if (dataLength != data.Length)
                {
                    // The declared size must equal the byte count received exactly, with no
                    // tolerance for padding or truncation.
                    result.ReturnCode = 101;
                    return result;
                }

                // The last two bytes of the frame are the received CRC, kept in the order they
                // arrive.
                byte[] receivedhash = new byte[2];
                int ps = dataLength - 2;
                int hashcnt = 0;
                for (int j = ps; j < dataLength; j++)
                {
                    receivedhash[hashcnt] = data[j];
                    hashcnt++;
                }
                byte[] checkcrc = new byte[2];
                try
                {
                    CRCTool crctool = new CRCTool();
                    // The CRC covers only the body between the length prefix and the CRC. For a
                    // 25-byte frame that is indexes 4 to 22, which is 19 bytes. A frame shorter
                    // than six bytes gives a negative size here, the allocation throws, and the
                    // inner catch returns 175.
                    int dataLength1 = data.Length - 4 - 2;
                    byte[] newdata = new byte[dataLength1];
                    int cnt = 4;
                    for (int j = 0; j < dataLength1; j++)
                    {
                        newdata[j] = data[cnt];
                        cnt++;
                    }

                    crctool.Init(CRCTool.CRCCode.CRC16);

                    // BitConverter writes the ushort in the machine's byte order, which is
                    // little-endian on common platforms. So a CRC of 0x1234 becomes {0x34, 0x12},
                    // and the frame must carry the low byte first to match.
                    checkcrc = BitConverter.GetBytes((ushort)crctool.crctablefast(newdata));
                }

                catch (Exception)
                {
                    result.ReturnCode = (int)175;
                    return result;
                }
                try
                {


                    // Any difference in length or in any byte returns 164, and so does an
                    // exception during the comparison.
                    if (checkcrc.Length != receivedhash.Length)
                    {
                        result.ReturnCode = 164;
                        return result;
                    }

                    // مقایسه مقدار هش محاسبه شده با هش دریافتی
                    for (int i = 0; i < checkcrc.Length; i++)
                    {
                        if (checkcrc[i] != receivedhash[i])
                        {
                            result.ReturnCode = 164;
                            return result;
                        }
                    }
                }

                catch (Exception)
                {
                    result.ReturnCode = 164;
                    return result;
                }


                // بازیابی داده از بافر (چهار بایت اول و دو بایت آخر جزو داده حساب نمی‌شود)
                dataLength = dataLength - 4 - 2;
                // This is the same slice that was checksummed. The tag walk reads it from index 0.
                byte[] ReceievedData = new byte[dataLength];
                int dataCounter = 4;
                for (int i = 0; i < dataLength; i++)
                {
                    ReceievedData[i] = data[dataCounter];
                    dataCounter++;
                }

                // استخراج بایت های متغیر از داده ها
                dataCounter = 0;

                // Each record is one tag byte, one length byte (0 to 255) and that many value
                // bytes, and dataCounter always points at the next unread byte. A tag with no case
                // consumes only its own byte, and the walk goes on from the byte after it. For
                // example, A4 03 31 32 33 sets PcID to "123".
                while (dataCounter < ReceievedData.Length)
                {
                    Byte tag = ReceievedData[dataCounter++];

                    switch (tag)
                    {

                        // Process code field, given as BCD and checked against the code the caller
                        // sent.
                        case 0xA2:
                            Byte l1 = ReceievedData[dataCounter++];
                            Byte[] v1 = new Byte[l1];
                            for (int i = 0; i < l1; i++)
                            {
                                v1[i] = ReceievedData[dataCounter++];
                            }
                            // Each byte BCD2ByteArray returns is appended as its decimal value
                            // with no padding. So bytes {2, 1} give "21" and bytes {12, 5} give
                            // "125". The other BCD tags build their strings the same way.
                            Byte[] t1 = BCD2ByteArray(v1);
                            String PCode = "";
                            for (int i = 0; i < t1.Length; i++)
                            {
                                PCode = PCode + Convert.ToUInt16(t1[i]);
                            }


                            // The frame is accepted when the caller's code is not a plain decimal
                            // number (such as "ff"), when it is 21, or when it equals the received
                            // code numerically, so "6" matches a received "06". Anything else
                            // returns 103. The received code is parsed only in that last
                            // comparison, and an empty or out-of-range value there throws, which
                            // gives 200.
                            if (!ushort.TryParse(inTransPCode, out ushort inPCodeValue) || inPCodeValue == ushort.Parse("21") || inPCodeValue == ushort.Parse(PCode))
                            {

                            }
                            else
                            {
                                result.ReturnCode = 103;
                                return result;
                            }

                            break;

                        // ASCII fields map one byte to one char by code point. Bytes above 127
                        // become Latin-1 characters and are not decoded as UTF-8.
                        case 0xA4:

                            Byte l2 = ReceievedData[dataCounter++];
                            String v2 = "";
                            for (int i = 0; i < l2; i++)
                            {
                                v2 = v2 + Convert.ToChar(ReceievedData[dataCounter++]);
                            }

                            AdditionalData = AdditionalData + ",A4:" + v2;
                            PcID = v2;


                            break;

                        // TotalAmount is written to result at once, while amount feeds
                        // result.Amount later. long.Parse drops leading zeros, so "000015000"
                        // becomes "15000", and a zero-length value throws here.
                        case 0xB0:
                            Byte len1 = ReceievedData[dataCounter++];
                            Byte[] v3 = new Byte[len1];
                            for (int i = 0; i < len1; i++)
                            {
                                v3[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] Numvalue3 = BCD2ByteArray(v3);
                            String TAmount = "";
                            for (int i = 0; i < Numvalue3.Length; i++)
                            {
                                TAmount = TAmount + Convert.ToUInt16(Numvalue3[i]);
                            }
                            AdditionalData = AdditionalData + ",B0:" + TAmount;

                            amount = long.Parse(TAmount).ToString();
                            result.TotalAmount = long.Parse(TAmount).ToString();



                            break;


                        // The request id text is kept as sent, with no zero trimming, and becomes
                        // result.RequestId.
                        case 0xBA:
                            Byte len10 = ReceievedData[dataCounter++];
                            String v10 = "";
                            for (int i = 0; i < len10; i++)
                            {
                                v10 = v10 + Convert.ToChar(ReceievedData[dataCounter++]);
                            }
                            AdditionalData = AdditionalData + ",BA:" + v10;
                            ReqID = v10;
                            break;


                        // This value reaches result.AdditionalData only when it is non-empty.
                        case 0xBB:
                            Byte len11 = ReceievedData[dataCounter++];
                            String v11 = "";
                            for (int i = 0; i < len11; i++)
                            {
                                v11 = v11 + Convert.ToChar(ReceievedData[dataCounter++]);
                            }
                            AdditionalData = AdditionalData + ",BB:" + v11;
                            AdditionalValue = v11;
                            break;

                        // The response text. Only its first two characters are used to pick the
                        // return code after the walk.
                        case 0xC0:
                            Byte len12 = ReceievedData[dataCounter++];
                            String v12 = "";
                            for (int i = 0; i < len12; i++)
                            {
                                v12 = v12 + Convert.ToChar(ReceievedData[dataCounter++]);
                            }
                            AdditionalData = AdditionalData + "C0:" + v12;
                            response = v12;
                            break;


                        // Serial number. It keeps its leading zeros until the long.Parse step
                        // after the walk.
                        case 0xC1:
                            Byte len3 = ReceievedData[dataCounter++];
                            Byte[] v5 = new Byte[len3];
                            for (int i = 0; i < len3; i++)
                            {
                                v5[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] Num = BCD2ByteArray(v5);
                            String STransActionValue = "";
                            for (int i = 0; i < Num.Length; i++)
                            {
                                STransActionValue = STransActionValue + Convert.ToUInt16(Num[i]);
                            }
                            AdditionalData = AdditionalData + ",C1:" + STransActionValue;
                            serialTransaction = STransActionValue;

                            break;

                        // Trace number. A non-zero value here is what lets the later step fill
                        // result.Amount.
                        case 0xC2:
                            Byte len4 = ReceievedData[dataCounter++];
                            Byte[] v6 = new Byte[len4];
                            for (int i = 0; i < len4; i++)
                            {
                                v6[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] Num2 = BCD2ByteArray(v6);
                            String STraceNumberValue = "";
                            for (int i = 0; i < Num2.Length; i++)
                            {
                                STraceNumberValue = STraceNumberValue + Convert.ToUInt16(Num2[i]);
                            }
                            AdditionalData = AdditionalData + ",C2:" + STraceNumberValue;
                            traceNumber = STraceNumberValue;

                            break;

                        // Date text is copied as received, with no parsing or zero trimming.
                        case 0xC3:
                            Byte len5 = ReceievedData[dataCounter++];
                            String v7 = "";
                            for (int i = 0; i < len5; i++)
                            {
                                v7 = v7 + Convert.ToChar(ReceievedData[dataCounter++]);
                            }
                            AdditionalData = AdditionalData + ",C3:" + v7;
                            transactionDate = v7;
                            break;

                        // Time text is copied as received, like the date.
                        case 0xC4:
                            Byte len6 = ReceievedData[dataCounter++];
                            String v8 = "";
                            for (int i = 0; i < len6; i++)
                            {
                                v8 = v8 + Convert.ToChar(ReceievedData[dataCounter++]);
                            }
                            AdditionalData = AdditionalData + ",C4:" + v8;
                            transactionTime = v8;
                            break;

                        // Tail of the masked PAN. These bytes are appended through their own
                        // ToString, which gives the same decimal digits as the Convert.ToUInt16
                        // path.
                        case 0xC5:
                            Byte len7 = ReceievedData[dataCounter++];
                            Byte[] v9 = new Byte[len7];
                            for (int i = 0; i < len7; i++)
                            {
                                v9[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] PansNum = BCD2ByteArray(v9);
                            String sPanValue = "";
                            for (int i = 0; i < PansNum.Length; i++)
                            {
                                sPanValue = sPanValue + PansNum[i];
                            }
                            AdditionalData = AdditionalData + ",C5:" + sPanValue;
                            panString = sPanValue;
                            break;

                        // Head of the masked PAN, placed before the "***" when PAN is assembled.
                        case 0xC6:
                            Byte len8 = ReceievedData[dataCounter++];
                            Byte[] v13 = new Byte[len8];
                            for (int i = 0; i < len8; i++)
                            {
                                v13[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] SPan = BCD2ByteArray(v13);
                            String SPanValue = "";
                            for (int i = 0; i < SPan.Length; i++)
                            {
                                SPanValue = SPanValue + SPan[i];
                            }
                            AdditionalData = AdditionalData + ",C6:" + SPanValue;
                            pan = SPanValue;
                            break;

                        // Terminal number. It is reduced by long.Parse later, so an absent tag
                        // yields "0".
                        case 0xC7:
                            Byte len9 = ReceievedData[dataCounter++];
                            Byte[] v14 = new Byte[len9];
                            for (int i = 0; i < len9; i++)
                            {
                                v14[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] postTerminalValue = BCD2ByteArray(v14);
                            String sPostTerminalValue = "";
                            for (int i = 0; i < postTerminalValue.Length; i++)
                            {
                                sPostTerminalValue = sPostTerminalValue + Convert.ToUInt16(postTerminalValue[i]);
                            }
                            AdditionalData = AdditionalData + ",C7:" + sPostTerminalValue;
                            terminalNo = sPostTerminalValue;
                            break;

                        // The value goes into accountNo and from there into result.AccountNo.
                        case 0xC8:
                            Byte len13 = ReceievedData[dataCounter++];
                            Byte[] ReqIDcbB = new Byte[len13];
                            for (int i = 0; i < len13; i++)
                            {
                                ReqIDcbB[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] ReqIDcbBNumber = BCD2ByteArray(ReqIDcbB);
                            String ReqIDN = "";
                            for (int i = 0; i < ReqIDcbBNumber.Length; i++)
                            {
                                ReqIDN = ReqIDN + Convert.ToUInt16(ReqIDcbBNumber[i]);
                            }
                            AdditionalData = AdditionalData + ",C8:" + ReqIDN;
                            accountNo = ReqIDN;
                            break;

                        // The only field not passed through BCD2ByteArray. The raw bytes are
                        // rendered by ToHex and stored as HashCard.
                        case 0xC9:
                            Byte len14 = ReceievedData[dataCounter++];
                            Byte[] HashCardcbB = new Byte[len14];
                            for (int i = 0; i < len14; i++)
                            {
                                HashCardcbB[i] = ReceievedData[dataCounter++];
                            }

                            string HEXCard = ToHex(HashCardcbB);
                            AdditionalData = AdditionalData + ",C9:" + HEXCard;
                            HashCard = HEXCard;
                            break;

                        // Discount is parsed at once, so a zero-length value throws and ends in
                        // 200. It reaches result only when this tag was present.
                        case 0xCA:
                            Byte len15 = ReceievedData[dataCounter++];
                            Byte[] DiscXCc = new Byte[len15];
                            for (int i = 0; i < len15; i++)
                            {
                                DiscXCc[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] DiscBCc = BCD2ByteArray(DiscXCc);
                            String DiscBCcNumber = "";
                            for (int i = 0; i < DiscBCc.Length; i++)
                            {
                                DiscBCcNumber = DiscBCcNumber + Convert.ToUInt16(DiscBCc[i]);
                            }
                            AdditionalData = AdditionalData + ",CA:" + DiscBCcNumber;

                            Discount = long.Parse(DiscBCcNumber).ToString();

                            break;

                        // Parsed here and again when copied to result. A missing tag leaves the
                        // string empty and skips the copy.
                        case 0xCB:
                            Byte len16 = ReceievedData[dataCounter++];
                            Byte[] SaleCXc = new Byte[len16];
                            for (int i = 0; i < len16; i++)
                            {
                                SaleCXc[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] SaleCV = BCD2ByteArray(SaleCXc);
                            String SalecbBNumber = "";
                            for (int i = 0; i < SaleCV.Length; i++)
                            {
                                SalecbBNumber = SalecbBNumber + Convert.ToUInt16(SaleCV[i]);
                            }
                            AdditionalData = AdditionalData + ",CB:" + SalecbBNumber;
                            AccountsaleCreadit = long.Parse(SalecbBNumber).ToString();
                            break;
                        // Combined date and time as digits. Without this tag the all-zero default
                        // is reported.
                        case 0xCF:
                            Byte len18 = ReceievedData[dataCounter++];
                            Byte[] TrnsDateTimeXCc = new Byte[len18];
                            for (int i = 0; i < len18; i++)
                            {
                                TrnsDateTimeXCc[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] TrnsDateTimeV = BCD2ByteArray(TrnsDateTimeXCc);
                            String TrnsDateTimeNumber = "";
                            for (int i = 0; i < TrnsDateTimeV.Length; i++)
                            {
                                TrnsDateTimeNumber = TrnsDateTimeNumber + Convert.ToUInt16(TrnsDateTimeV[i]);
                            }
                            AdditionalData = AdditionalData + ",CF:" + TrnsDateTimeNumber;
                            transactionDateTimeSec = TrnsDateTimeNumber;
                            break;


                        // NUL characters in the text are replaced by '0', so two NUL bytes
                        // followed by "12" become "0012".
                        case 0xD0:
                            Byte len19 = ReceievedData[dataCounter++];
                            String SnapLen = "";
                            for (int i = 0; i < len19; i++)
                            {
                                SnapLen = SnapLen + Convert.ToChar(ReceievedData[dataCounter++]);
                            }
                            AdditionalData = AdditionalData + ",D0:" + SnapLen;
                            snaplen = SnapLen;
                            snaplen = snaplen.Replace("\0", "0");
                            break;


                        // Amount stored in snapdata. Its presence also decides whether the D0 text
                        // is copied.
                        case 0xD1:
                            Byte len20 = ReceievedData[dataCounter++];
                            Byte[] SnapLenXc = new Byte[len20];
                            for (int i = 0; i < len20; i++)
                            {
                                SnapLenXc[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] SnapB = BCD2ByteArray(SnapLenXc);
                            String SnapNumber = "";
                            for (int i = 0; i < SnapB.Length; i++)
                            {
                                SnapNumber = SnapNumber + Convert.ToUInt16(SnapB[i]);
                            }
                            AdditionalData = AdditionalData + ",D1:" + SnapNumber;
                            snapdata = long.Parse(SnapNumber).ToString();
                            break;


                        // result.ReqID is written immediately, and the "ff" check after the walk
                        // reads it.
                        case 0xE4:
                            Byte l = ReceievedData[dataCounter++];
                            Byte[] v = new Byte[l];
                            for (int i = 0; i < l; i++)
                            {
                                v[i] = ReceievedData[dataCounter++];
                            }
                            Byte[] P = BCD2ByteArray(v);
                            String sReqID = "";
                            for (int i = 0; i < P.Length; i++)
                            {
                                sReqID = sReqID + Convert.ToUInt16(P[i]);
                            }
                            AdditionalData = AdditionalData + ",E4:" + sReqID;

                            result.ReqID = long.Parse(sReqID).ToString();
                            break;

                    }

                }

                // A missing C1 or C2 leaves the all-zero default, which parses to "0".
                result.SerialTransaction = long.Parse(serialTransaction).ToString();
                result.TraceNumber = long.Parse(traceNumber).ToString();
                result.PcID = PcID;
                result.TransactionDate = transactionDate;
                result.TransactionTime = transactionTime;
                // The C6 value, then "***", then the C5 value. For example, "123456" and "7890"
                // give "123456***7890".
                result.PAN = pan + "***" + panString;
                result.RequestId = ReqID;
                result.TransactionDateTimeSec = transactionDateTimeSec;

                // Optional fields are copied only when their tags arrived. Otherwise result keeps
                // whatever the Result type holds for them.
                if (Discount != "")
                {
                    result.DiscountAmount = Discount;
                }

                if (HashCard != "")
                {
                    result.HashCard = HashCard;
                }
                  
            

                if (AdditionalValue != "")
                {
                    result.AdditionalData = AdditionalValue;
                }

                // SnapLen is copied only together with a D1 amount. D0 text without D1 is not
                // copied.
                if (snapdata != "")
                {
                    result.SnapAmount = long.Parse(snapdata).ToString();
                    result.SnapLen = snaplen;
                }

                // Amount is set only when C2 gave a non-zero trace number. In that case B0 must
                // also have been present, because long.Parse of an empty amount throws and the
                // method returns 200.
                if (result.TraceNumber != "0")
                {
                    result.Amount = long.Parse(amount).ToString();
                }


                // Both fall back to their all-zero defaults, which become "0".
                result.AccountNo = long.Parse(accountNo).ToString();
                result.TerminalNo = long.Parse(terminalNo).ToString();
                // Without a CB record the empty placeholder set at the top stays in place.
                if (AccountsaleCreadit.ToString().Length > 0)
                {
                    result.AccountSaleCreadit = long.Parse(AccountsaleCreadit).ToString();

                }
                // بررسی کد پاسخ
                if (result.ReqID.ToString().Length > 0 && inTransPCode == "ff")
                {
                    // A request id from E4 together with the caller's "ff" code returns 177 before
                    // the response text is examined.
                    result.ReturnCode = 177;
                    return result;
                }
                // Only the first two characters of the C0 text matter. A response shorter than two
                // characters, including a frame with no C0 record, makes Substring throw and ends
                // in 200. The checks run in order, and both "00" and "OK" count as success.
                if (response.Substring(0, 2) == "00")
                {
                    retCode = Result.return_codes.RET_OK;
                }
                else if (response.Substring(0, 2) == "OK")
                {
                    retCode = Result.return_codes.RET_OK;
                }
                else if (response.Substring(0, 2) == "NO")
                {
                    retCode = Result.return_codes.ERR_POS_PC_OTHER;
                }
                else if (response.Substring(0, 2) == "FE")
                {
                    retCode = Result.return_codes.ERR_POS_INVALID_DATA;
                }
                else if (response.Substring(0, 2) == "FB")
                {
                    retCode = Result.return_codes.ERR_POS_INVALID_INPUT_AMOUNT;
                }
                else if (response.Substring(0, 2) == "FT")
                {
                    retCode = Result.return_codes.ERR_POS_INVALID_MULTI_PAYMENT_AMOUNT;
                }
                else if (response.Substring(0, 2) == "FC")
                {
                    retCode = Result.return_codes.ERR_POS_INVALID_INPUT_PAYERID;
                }
                else if (response.Substring(0, 2) == "FI")
                {
                    retCode = Result.return_codes.ERR_POS_INVALID_INPUT_ADDITIONALDATA;
                }
                else if (response.Substring(0, 2) == "FL")
                {
                    retCode = Result.return_codes.ERR_POS_UNCONFIRM_REC_DATA;
                }
                else if (response.Substring(0, 2) == "FU")
                {
                    retCode = Result.return_codes.ERR_POS_USER_ABORT;
                }
                else if (response.Substring(0, 2) == "FD")
                {
                    retCode = Result.return_codes.ERR_POS_TO_SEND_TRANSACTION;
                }
                else if (response.Substring(0, 2) == "FA")
                {
                    retCode = Result.return_codes.ERR_POS_COMMUNICATION;
                }
                else if (response.Substring(0, 2) == "FF")
                {
                    retCode = Result.return_codes.ERR_POS_RESPONSE_RECEIVED_TOO_LATE;
                }
                else if (response.Substring(0, 2) == "FH")
                {
                    retCode = Result.return_codes.ERR_POS_INVALID_INPUT_ACCOUNTID;
                }
                else if (response.Substring(0, 2) == "FG")
                {
                    retCode = Result.return_codes.ERR_POS_INVALID_INPUT_BILL_ID;
                }
                else if (response.Substring(0, 2) == "FP")
                {
                    retCode = Result.return_codes.ERR_POS_INVALID_INPUT_PAYMENT_ID;
                }
                else if (response.Substring(0, 2) == "FR")
                {
                    retCode = Result.return_codes.ERR_POS_PC_CRCERROR_INVALID_DATA;
                }
                else if (response.Substring(0, 2) == "FM")
                {
                    retCode = Result.return_codes.ERR_POS_INVALID_INPUT_REFRENCE_NUMBER;
                }
                else if (response.Substring(0, 2) == "FS")
                {
                    retCode = Result.return_codes.ERR_POS_PC_OTHER;
                }
                else if (response.Substring(0, 2) == "BB")
                {
                    // "BB" reports a busy terminal, which has its own return code.
                    retCode = Result.return_codes.RET_POS_Busy;
                }
                else if (response.Substring(0, 2) == "FN")
                {
                    retCode = Result.return_codes.ERR_POS_TRANSACTION_NOT_FOUND;
                }
                else if (response.Substring(0, 2) == "55")
                {
                    retCode = Result.return_codes.ERR_POS_INCORRECT_PASSWORD;
                }
                else if (response.Substring(0, 2) == "51")
                {
                    retCode = Result.return_codes.ERR_POS_INSUFFICIENT_BALANCE;
                }
                else if (response.Substring(0, 2) == "79")
                {
                    retCode = Result.return_codes.ERR_POS_CARD_BLOCKED;
                }
                else
                {
                    // Any other pair is tried as a number. A value from 1 to 99 is a declined
                    // transaction and its digits are kept as ReasonCode, so "61" gives ReasonCode
                    // "61". A number outside that range leaves retCode at its initial value, and a
                    // non-numeric pair such as "XY" is logged and mapped to ERR_POS_PC_OTHER.
                    try
                    {
                        // بررسی کد مردود پاسخ
                        if (Convert.ToInt16(response.Substring(0, 2)) > 0 &&
                            Convert.ToInt16(response.Substring(0, 2)) < 100)
                        {
                            result.ReasonCode = response.Substring(0, 2);
                            retCode = Result.return_codes.ERR_POS_FAILED_TRANSACTION;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + $" (Catch TransResult) : {ex.Message} ");
                        retCode = Result.return_codes.ERR_POS_PC_OTHER;
                    }
                }

                // The enum value is returned as its integer, in the same field that carries the
                // fixed numeric codes.
                result.ReturnCode = (int)retCode;
                return result;
            }
            catch (Exception ex)
            {
                // Logs the current method name with the message. result may already hold some
                // parsed fields when this runs.
                _logger.Error(System.Reflection.MethodBase.GetCurrentMethod().Name + $" (Catch Total) : {ex.Message} ");
                result.ReturnCode = 200;
                return result;
            }

        }

        /// <summary>
        /// Returns true when any character of text appears in the Punctuation character set. A null
        /// text throws rather than returning false.
        /// </summary>
        public static bool ContainsPunctuation(string text)
        {
            return text.IndexOfAny(Punctuation) >= 0;
        }


        /// <summary>
        /// Returns true if any of three patterns matches. isFa needs one or more characters, all in
        /// the Arabic Unicode block U+0600 to U+06FF. So an empty string, a Latin letter or a space
        /// anywhere gives false, and "سلام" gives true. A null text makes IsMatch throw
        /// ArgumentNullException.
        /// </summary>
        public static bool isPersian(string text)
        {
            // بررسی متن فارسی
            Regex isFa = new Regex(@"^[\u0600-\u06FF]+$");
          

            Regex pinglish = new Regex(@"^[آابپتثجچحخدذرزژسشصضطظعغفقکگلمنوهی] +$ ");
            Regex pinglish2 = new Regex(@"^[۰۱۲۳۴۵۶۷۸۹] +$");
            

            // The three Regex objects are built anew on every call, and the || chain stops at the
            // first pattern that matches.
            return isFa.IsMatch(text) || pinglish.IsMatch(text)|| pinglish2.IsMatch(text);
        }
    }
}
