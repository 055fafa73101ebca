/*
 * Builds a binary request frame for a card terminal, sends it over TCP or a serial port, and turns
 * the reply into a Result. Public entry points each fill a TransInfo with a fixed process code and
 * pass it on. Veri_Rev_Transaction writes tag-length-value fields into a 1024-byte buffer, appends
 * a two-byte CRC16 over them, and prefixes the frame with its total length as four ASCII digits.
 * Which fields are written depends only on trans.ProcessCode. Most entry points go to
 * RunTransaction, Veri_Rev_RunTransaction, RunDebitTransaction or RunGetCardTransaction, but
 * Verify_Service and Reverse_Service call Veri_Rev_Transaction directly. Settings come from
 * connectInfo and the static Connection members, and the TCP path reuses the shared
 * synchronousClient.
 */
using System;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.Diagnostics;
using System.IO.Ports;
using System.IO;
using System.Windows;
using System.Net.Sockets;
using MKII.Interface;
using AlreLix.Model;
using AlreLix.Services.Pos.NewMellat;

namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    /// <summary>
    /// خلاصه‌ای برای Transaction
    /// </summary>
    public partial class Transaction
    {

        /// <summary>
        /// Encodes trans into a length-prefixed, CRC-terminated frame, exchanges it with the
        /// terminal over the configured link, and returns the parsed reply or an error code. An
        /// exception while writing the fields returns INVALID_INPUT_DATA_FAIL before anything is
        /// sent. Examples are a null string reaching Encoding.GetBytes, a non-hex merchant message,
        /// or fields overrunning the 1024-byte buffer.
        /// </summary>
        private Result Veri_Rev_Transaction(Connection connect, TransInfo trans)
        {
            int j = 0;
            int transactionLength;
            ulong Amounttmp = 0;
            string Alltmp = "";
            byte amlen;
            ushort dlen;
            string strSize;
            // Working buffer for the tag-length-value fields. TransNdx is the next free index and,
            // after the CRC is appended, the number of bytes used.
            byte[] TransArr = new byte[1024];
            byte[] sendarray = null;
            Result MyResult = new Result();
            string dump_debug_string = "";
            // MyResult starts as the CheckTransInfo result. Error paths below overwrite its
            // ReturnCode, and a completed exchange replaces it with the parsed reply.
            MyResult = CheckTransInfo(trans);
            try
            {
                int TransNdx = 0;
                // Every field has the same layout: one tag byte, one length byte, then the value
                // bytes. The first field carries Globals.dllType as ASCII, so a three-character
                // type yields the tag, 3, and three bytes.
                byte[] ByteArr = System.Text.Encoding.ASCII.GetBytes(Globals.dllType);
                TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_TYP;
                dump_debug_string += "A0";
                TransNdx++;
                TransArr[TransNdx] = (byte)ByteArr.Length;
                TransNdx++;
                for (j = 0; j < ByteArr.Length; j++)
                {
                    TransArr[TransNdx] = ByteArr[j];
                    dump_debug_string += " " + TransArr[TransNdx];
                    TransNdx++;
                }
                //ورژو ن
                ByteArr = System.Text.Encoding.ASCII.GetBytes(Globals.dllVersion);
                // The version text is packed by ByteArray2BCD. The length byte written is the
                // length of the packed form, not of the ASCII text.
                byte[] dllVersion_BCD = ByteArray2BCD(ByteArr);
                TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_VER;
                dump_debug_string += ", A1";
                TransNdx++;
                TransArr[TransNdx] = (byte)dllVersion_BCD.Length;
                TransNdx++;
                for (j = 0; j < dllVersion_BCD.Length; j++)
                {
                    TransArr[TransNdx] = dllVersion_BCD[j];
                    dump_debug_string += " " + TransArr[TransNdx];
                    TransNdx++;
                }
                //کد انجام تراکنش
                ByteArr = System.Text.Encoding.ASCII.GetBytes(trans.ProcessCode);
                // ProcessCode is packed the same way. It decides every optional field written
                // below and which reply path runs later.
                byte[] transID_BCD = ByteArray2BCD(ByteArr);
                TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_TRA;
                dump_debug_string += ", A2";
                TransNdx++;
                TransArr[TransNdx] = (byte)transID_BCD.Length;
                TransNdx++;
                for (j = 0; j < transID_BCD.Length; j++)
                {
                    TransArr[TransNdx] = transID_BCD[j];
                    dump_debug_string += " " + TransArr[TransNdx];
                    TransNdx++;
                }
                // PcID is sent as plain ASCII with a single length byte.
                ByteArr = System.Text.Encoding.ASCII.GetBytes(trans.PcID);
                TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_POS;
                dump_debug_string += ", A4";
                TransNdx++;
                dlen = (ushort)ByteArr.Length;
                TransArr[TransNdx] = (byte)dlen;
                TransNdx++;
                for (j = 0; j < ByteArr.Length; j++)
                {
                    TransArr[TransNdx] = ByteArr[j];
                    dump_debug_string += " " + TransArr[TransNdx];
                    TransNdx++;
                }
                // Codes 01, 18, 02, 05, 16, 04 and 06 get the request block. Other codes, such as
                // 22 and 23, skip to the additional-data, auto-settle and reference fields further
                // down.
                if (trans.ProcessCode == "01" || trans.ProcessCode == "18" || trans.ProcessCode == "02" || trans.ProcessCode == "05" || trans.ProcessCode == "16" || trans.ProcessCode == "04" || trans.ProcessCode == "06")
                {
                    //شماره درخواست
                    if (trans.ProcessCode != "06" && trans.RequestID.Length > 0)
                    {
                        ByteArr = System.Text.Encoding.ASCII.GetBytes(trans.RequestID);
                        TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_REQID;
                        dump_debug_string += ", BA";
                        TransNdx++;
                        TransArr[TransNdx] = (byte)ByteArr.Length;
                        TransNdx++;
                        for (j = 0; j < ByteArr.Length; j++)
                        {
                            TransArr[TransNdx] = ByteArr[j];
                            dump_debug_string += " " + TransArr[TransNdx];
                            TransNdx++;
                        }
                    }
                    // Of the codes that reach this point, 01, 18, 02, 05 and 04 carry the amount,
                    // packed by ByteArray2BCD.
                    if (trans.ProcessCode == "01" || trans.ProcessCode == "18" || trans.ProcessCode == "02" || trans.ProcessCode == "05" || trans.ProcessCode == "04" || trans.ProcessCode == "11" || trans.ProcessCode == "12" || trans.ProcessCode == "13")
                    {
                        ByteArr = System.Text.Encoding.ASCII.GetBytes(trans.Amount);
                        byte[] amountArr = ByteArray2BCD(ByteArr);
                        TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_AMO;
                        dump_debug_string += ", B0";
                        TransNdx++;
                        TransArr[TransNdx] = (byte)amountArr.Length;
                        TransNdx++;
                        for (j = 0; j < amountArr.Length; j++)
                        {
                            TransArr[TransNdx] = amountArr[j];
                            dump_debug_string += " " + TransArr[TransNdx];
                            TransNdx++;
                        }
                    }
                    // Codes 01, 18 and 02 carry a payer ID, but only when it is non-empty.
                    if (trans.ProcessCode == "01" || trans.ProcessCode == "18" || trans.ProcessCode == "02" || trans.ProcessCode == "12" || trans.ProcessCode == "13")
                    {
                        if (trans.PayerID.Length > 0)
                        {
                            ByteArr = System.Text.Encoding.ASCII.GetBytes(trans.PayerID);
                            byte[] payerIDArr = ByteArray2BCD(ByteArr);
                            TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_PYI;
                            dump_debug_string += ", B1";
                            TransNdx++;
                            TransArr[TransNdx] = (byte)payerIDArr.Length;
                            TransNdx++;
                            for (j = 0; j < payerIDArr.Length; j++)
                            {
                                TransArr[TransNdx] = payerIDArr[j];
                                dump_debug_string += " " + TransArr[TransNdx];
                                TransNdx++;
                            }
                        }
                    }
                    // The account number is packed and written without an emptiness check.
                    if (trans.ProcessCode == "02" || trans.ProcessCode == "13")
                    {
                        ByteArr = System.Text.Encoding.ASCII.GetBytes(trans.AccountID);
                        byte[] accIDArr = ByteArray2BCD(ByteArr);
                        TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_ACN;
                        dump_debug_string += ", B2";
                        TransNdx++;
                        TransArr[TransNdx] = (byte)accIDArr.Length;
                        TransNdx++;
                        for (j = 0; j < accIDArr.Length; j++)
                        {
                            TransArr[TransNdx] = accIDArr[j];
                            dump_debug_string += " " + TransArr[TransNdx];
                            TransNdx++;
                        }
                    }
                    // Bill payments carry both the bill ID and the payment ID, each packed.
                    // Bill_Payment_Service derives Amount from these before calling in.
                    if (trans.ProcessCode == "05")
                    {
                        ByteArr = System.Text.Encoding.ASCII.GetBytes(trans.BillID);
                        byte[] BillIDArr = ByteArray2BCD(ByteArr);
                        TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_BIN;
                        dump_debug_string += ", B3";
                        TransNdx++;
                        TransArr[TransNdx] = (byte)BillIDArr.Length;
                        TransNdx++;
                        for (j = 0; j < BillIDArr.Length; j++)
                        {
                            TransArr[TransNdx] = BillIDArr[j];
                            dump_debug_string += " " + TransArr[TransNdx];
                            TransNdx++;
                        }
                        ByteArr = System.Text.Encoding.ASCII.GetBytes(trans.PayID);
                        byte[] PayIDArr = ByteArray2BCD(ByteArr);
                        TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_PID;
                        dump_debug_string += ", B4";
                        TransNdx++;
                        TransArr[TransNdx] = (byte)PayIDArr.Length;
                        TransNdx++;
                        for (j = 0; j < PayIDArr.Length; j++)
                        {
                            TransArr[TransNdx] = PayIDArr[j];
                            dump_debug_string += " " + TransArr[TransNdx];
                            TransNdx++;
                        }
                    }
                    // Code 06 writes three fields with literal tags 0xE1, 0xE2 and 0xE3: the fixed
                    // ASCII value "1", then the Persian and the English message text as UTF-8.
                    // Each length byte is the UTF-8 byte count, not the character count, so
                    // Persian letters take two bytes each.
                    if (trans.ProcessCode == "06")
                    {
                        byte[] ReqIDuestMsgFa_byte = System.Text.Encoding.UTF8.GetBytes(trans.ReqIDuestMsgFa);
                        byte[] ReqIDuestMsgFa = new byte[ReqIDuestMsgFa_byte.Length];
                        System.Array.Copy(ReqIDuestMsgFa_byte, ReqIDuestMsgFa, ReqIDuestMsgFa_byte.Length);

                        byte[] ReqIDuestMsgEn_byte = System.Text.Encoding.UTF8.GetBytes(trans.ReqIDuestMsgEn);
                        byte[] ReqIDuestMsgEn = new byte[ReqIDuestMsgEn_byte.Length];
                        System.Array.Copy(ReqIDuestMsgEn_byte, ReqIDuestMsgEn, ReqIDuestMsgEn_byte.Length);

                        ByteArr = System.Text.Encoding.ASCII.GetBytes("1");

                        TransArr[TransNdx] = 0xe1;
                        TransNdx++;
                        TransArr[TransNdx] = (byte)(ByteArr.Length);
                        TransNdx++;
                        for (j = 0; j < ByteArr.Length; j++)
                        {
                            TransArr[TransNdx] = ByteArr[j];
                            TransNdx++;
                        }

                        TransArr[TransNdx] = 0xe2;
                        TransNdx++;
                        TransArr[TransNdx] = (byte)(ReqIDuestMsgFa.Length);
                        TransNdx++;
                        for (j = 0; j < ReqIDuestMsgFa.Length; j++)
                        {
                            TransArr[TransNdx] = ReqIDuestMsgFa[j];
                            TransNdx++;
                        }

                        TransArr[TransNdx] = 0xe3;
                        TransNdx++;
                        TransArr[TransNdx] = (byte)(ReqIDuestMsgEn.Length);
                        TransNdx++;
                        for (j = 0; j < ReqIDuestMsgEn.Length; j++)
                        {
                            TransArr[TransNdx] = ReqIDuestMsgEn[j];
                            TransNdx++;
                        }
                    }
                    // Multi-payment needs one to ten entries in RequestList. An empty list, or one
                    // with more than ten entries, returns NO_MULTIPAYMENT_DETAIL before any entry
                    // is checked.
                    if (trans.ProcessCode == "04")
                    {
                        if (trans.RequestList.Length == 0 || trans.RequestList.Length > 10)
                        {
                            MyResult.ReturnCode = (byte)Result.return_codes.NO_MULTIPAYMENT_DETAIL;
                            return MyResult;
                        }
                        // Entries are handled in order, and the loop stops at the first entry
                        // whose AccountID is null, so later entries are ignored. Each handled
                        // entry must pass the account, amount and payer checks. Its amount is
                        // added to Amounttmp and it is appended to Alltmp as
                        // "account,amount,payer;".
                        for (int i = 0; i < trans.RequestList.Length; i++)
                        {
                            if (trans.RequestList[i].AccountID == null)
                                break;

                            string accountID = trans.RequestList[i].AccountID;
                            if (!multiPayment_AccountIDValidity(accountID))
                            {
                                MyResult.ReturnCode = (byte)Result.return_codes.MULTIPAYMENT_ACCOUNTID_ERROR;
                                return MyResult;
                            }

                            string amount = trans.RequestList[i].Amount;
                            if (!multiPayment_AmountValidity(amount))
                            {
                                MyResult.ReturnCode = (byte)Result.return_codes.AMOUNT_POSITIVE;
                                return MyResult;
                            }
                            // ulong.Parse runs only after multiPayment_AmountValidity accepts the
                            // text. If parsing still fails, the outer catch reports
                            // INVALID_INPUT_DATA_FAIL.
                            Amounttmp = ulong.Parse(amount) + Amounttmp;

                            string payerID = trans.RequestList[i].PayerID;
                            if (!PayerIDValidity(payerID))
                            {
                                MyResult.ReturnCode = (byte)Result.return_codes.MULTIPAYMENT_PAYERID_ERROR;
                                return MyResult;
                            }

                            Alltmp = Alltmp + trans.RequestList[i].AccountID + "," + trans.RequestList[i].Amount + "," + trans.RequestList[i].PayerID + ";";
                        }
                        // The entries must add up exactly to the total. Entries of 1000 and 2500
                        // require trans.Amount to be "3500"; any other total returns
                        // MULTIPAYMENT_INCONSISTENCY_DETAIL_AMOUNT.
                        if (Amounttmp != ulong.Parse(trans.Amount))
                        {
                            MyResult.ReturnCode = (byte)Result.return_codes.MULTIPAYMENT_INCONSISTENCY_DETAIL_AMOUNT;
                            return MyResult;
                        }
                        // Alltmp is empty when the first entry's AccountID is null and the total
                        // matched zero. An empty detail string, or one over 400 characters,
                        // returns NO_MULTIPAYMENT_DETAIL.
                        if (Alltmp.Length <= 0 || Alltmp.Length > 400)
                        {
                            MyResult.ReturnCode = (byte)Result.return_codes.NO_MULTIPAYMENT_DETAIL;
                            return MyResult;
                        }
                        ByteArr = System.Text.Encoding.ASCII.GetBytes(Alltmp);
                        TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_C3;
                        dump_debug_string += ", B7";
                        TransNdx++;
                        dlen = (ushort)ByteArr.Length;
                        // The detail field has a variable-length header. Under 255 bytes it takes
                        // one length byte; otherwise it takes the marker 255 followed by the
                        // ushort length from BitConverter. A 300-byte list on a little-endian
                        // machine writes 0xFF, 0x2C, 0x01. A length of exactly 255 also takes the
                        // extended form.
                        if (dlen < 255)
                        {
                            TransArr[TransNdx] = (byte)dlen;
                            TransNdx++;
                        }
                        else
                        {
                            TransArr[TransNdx] = (byte)255;
                            TransNdx++;
                            byte[] tmp2 = new byte[2];
                            tmp2 = System.BitConverter.GetBytes(dlen);
                            for (j = 0; j < tmp2.Length; j++)
                            {
                                TransArr[TransNdx] = (byte)tmp2[j];
                                TransNdx++;
                            }
                        }

                        for (j = 0; j < ByteArr.Length; j++)
                        {
                            TransArr[TransNdx] = ByteArr[j];
                            dump_debug_string += " " + TransArr[TransNdx];
                            TransNdx++;
                        }
                        // A second code-04 field, with a fixed length of 1, carries PrintDetail as
                        // a single byte.
                        TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_C4;
                        dump_debug_string += ", B8";
                        TransNdx++;
                        TransArr[TransNdx] = (byte)1;
                        TransNdx++;
                        TransArr[TransNdx] = (byte)trans.PrintDetail;
                        dump_debug_string += " " + TransArr[TransNdx];
                        TransNdx++;
                    }
                    // A non-empty merchant message is converted by ConvertUniToIransystem,
                    // uppercased and stripped of the listed separators. The result is read as hex
                    // text, two characters per byte, so "E1A2" becomes 0xE1 and 0xA2.
                    if (trans.MerchantMsg.Length > 0)
                    {
                        string tmp = ConvertUniToIransystem(trans.MerchantMsg).ToUpper().Replace(":", "").Replace("0x", "").Replace("\\x", "").Replace("\\X", "");
                        // An odd number of hex characters cannot form whole bytes and returns
                        // MERCHANTMSG_SIZE_ERROR. A non-hex pair makes Convert.ToByte throw, which
                        // the outer catch reports as INVALID_INPUT_DATA_FAIL.
                        if (tmp.Length % 2 != 0)
                        {
                            MyResult.ReturnCode = (byte)Result.return_codes.MERCHANTMSG_SIZE_ERROR;
                            return MyResult;
                        }
                        int Len = tmp.Length;
                        byte[] arr = new byte[Len / 2];
                        for (int i = 0; i < Len; i += 2)
                        {
                            arr[i / 2] = Convert.ToByte(tmp.Substring(i, 2), 16);
                        }
                        // More than 160 decoded bytes gets the same size error, so the single
                        // length byte always holds the true count.
                        if (arr.Length > 160)
                        {
                            MyResult.ReturnCode = (byte)Result.return_codes.MERCHANTMSG_SIZE_ERROR;
                            return MyResult;
                        }
                        TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_C2;
                        dump_debug_string += ", B6";
                        TransNdx++;
                        TransArr[TransNdx] = (byte)arr.Length;
                        TransNdx++;
                        for (j = 0; j < arr.Length; j++)
                        {
                            TransArr[TransNdx] = arr[j];
                            TransNdx++;
                        }
                    }
                }
                // Additional data is written for any process code when non-empty, as UTF-8 with a
                // one-byte length.
                if (trans.MerchantadditionalData.Length > 0)
                {
                    TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_DF;
                    dump_debug_string += ", B9";
                    TransNdx++;
                    byte[] MerchantadditionalData_ = System.Text.Encoding.UTF8.GetBytes(trans.MerchantadditionalData);
                    TransArr[TransNdx] = (byte)(MerchantadditionalData_.Length);
                    TransNdx++;
                    for (j = 0; j < MerchantadditionalData_.Length; j++)
                    {
                        TransArr[TransNdx] = MerchantadditionalData_[j];
                        TransNdx++;
                    }
                }
                // Codes 01, 02 and 04 always get the auto-settle field with the fixed value "1",
                // whatever trans.AutoSettle holds.
                if (trans.ProcessCode == "01" || trans.ProcessCode == "02" || trans.ProcessCode == "04")
                {
                    TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_DE;
                    dump_debug_string += ", BB";
                    TransNdx++;
                    byte[] AutoSettle_ = System.Text.Encoding.UTF8.GetBytes("1");
                    TransArr[TransNdx] = (byte)(AutoSettle_.Length);
                    TransNdx++;
                    for (j = 0; j < AutoSettle_.Length; j++)
                    {
                        TransArr[TransNdx] = AutoSettle_[j];
                        dump_debug_string += " " + TransArr[TransNdx];
                        TransNdx++;
                    }
                }
                // Verify (22) and reverse (23) send the reference ID packed by ByteArray2BCD. For
                // these codes the frame holds only the type, version, process code, PcID,
                // additional-data and reference fields.
                if (trans.ProcessCode == "22" || trans.ProcessCode == "23")
                {
                    ByteArr = System.Text.Encoding.ASCII.GetBytes(trans.ReferenceID);
                    byte[] referenceIDArray = ByteArray2BCD(ByteArr);
                    TransArr[TransNdx] = (byte)POSPC_TLV.POSPC_RI;
                    dump_debug_string += ", B5";
                    TransNdx++;
                    TransArr[TransNdx] = (byte)referenceIDArray.Length;
                    TransNdx++;
                    for (j = 0; j < referenceIDArray.Length; j++)
                    {
                        TransArr[TransNdx] = referenceIDArray[j];
                        dump_debug_string += " " + TransArr[TransNdx];
                        TransNdx++;
                    }
                }
                // حساب crc
                try
                {
                    // The CRC16 covers exactly the first TransNdx bytes; they are copied out so
                    // the unused tail of the buffer is left out. The two checksum bytes are
                    // appended in BitConverter order, low byte first on a little-endian machine.
                    // Any failure here returns CTRLREQUEST_CALCULATION_ERROR.
                    CRCTool crc16 = new CRCTool();
                    byte[] commandArray = new byte[TransNdx];
                    for (int i = 0; i < TransNdx; i++)
                    {
                        commandArray[i] = TransArr[i];
                    }
                    crc16.Init(Transaction.CRCTool.CRCCode.CRC16);
                    UInt16 temp1 = (ushort)crc16.crctablefast(commandArray);
                    byte[] temp2 = new byte[2];
                    temp2 = BitConverter.GetBytes(temp1);
                    for (int i = 0; i < temp2.Length; i++)
                    {
                        TransArr[TransNdx] = temp2[i];
                        TransNdx++;
                    }
                }
                catch (Exception)
                {
                    //خطا در محاسبه کد کنترلی
                    MyResult.ReturnCode = (byte)Result.return_codes.CTRLREQUEST_CALCULATION_ERROR;
                    return MyResult;
                }
                // The total counts the four ASCII length digits plus the fields and the CRC. With
                // 38 bytes of fields and CRC the total is 42, and the frame begins with "0042".
                // The 1024-byte buffer keeps the total at four digits.
                transactionLength = TransNdx + 4;

                sendarray = new byte[transactionLength];
                var lenStr = transactionLength.ToString();
                strSize = lenStr.PadLeft(4, '0');
                byte[] lenBytes = System.Text.Encoding.ASCII.GetBytes(strSize);
                for (j = 0; j < lenBytes.Length; j++)
                {
                    sendarray[j] = lenBytes[j];
                }

                // After the prefix loop j equals 4, so the field and CRC bytes are copied into
                // sendarray starting at index 4.
                int k = 0;
                for (int i = j; i < transactionLength; i++)
                {
                    sendarray[i] = TransArr[k];
                    k++;
                }
            }
            catch (Exception)
            {
                MyResult.ReturnCode = (byte)Result.return_codes.INVALID_INPUT_DATA_FAIL;
                return MyResult;
            }
            // The link type is compared case-insensitively with "TCP/IP"; any other value takes
            // the serial path.
            if (Connection.POSPC_CommunicationType.ToUpper() == "TCP/IP".ToUpper())
            {
                try
                {
                    // A failed send shuts the shared client down and returns
                    // CANNOT_SEND_TO_PAYSERVER. The outer catch is reached only if that shutdown
                    // itself throws, and it reports CANNOT_CONNECT_TO_PAYSERVER.
                    try
                    {
                        synchronousClient.SendClient(sendarray);
                    }
                    catch (Exception ex)
                    {
                        string exmsg = ex.Message.ToString();
                        synchronousClient.ShutDown();
                        MyResult.ReturnCode = (byte)Result.return_codes.CANNOT_SEND_TO_PAYSERVER;
                        return MyResult;
                    }
                }
                catch (Exception ex)
                {
                    string exmsg = ex.Message.ToString();
                    MyResult.ReturnCode = (byte)Result.return_codes.CANNOT_CONNECT_TO_PAYSERVER;
                    return MyResult;
                }
                try
                {
                    // The reply comes from a single GetClient call into a 1024-byte buffer. Zero
                    // bytes returns CANNOT_RECEIVE_FROM_PAYSERVER after shutting the client down.
                    // Only the n received bytes go to ExtractReceiveBytes, using the overload
                    // without the amount.
                    Byte[] bytes = new Byte[1024];
                    int n = 0;
                    n = synchronousClient.GetClient(bytes);
                    if (n == 0)
                    {
                        synchronousClient.ShutDown();
                        MyResult.ReturnCode = (byte)Result.return_codes.CANNOT_RECEIVE_FROM_PAYSERVER;
                        return MyResult;
                    }
                    byte[] b = new byte[n];
                    for (int m = 0; m < n; m++)
                    {
                        b[m] = bytes[m];
                    }
                    MyResult = ExtractReceiveBytes(b, trans.ProcessCode);
                }
                catch (Exception)
                {
                    synchronousClient.ShutDown();
                    MyResult.ReturnCode = (byte)Result.return_codes.CANNOT_RECEIVE_FROM_PAYSERVER;
                    return MyResult;
                }
            }
            else
            {
                // The port object is created once from Connection.PC_PORT and kept in the static
                // Connection.POS_Serial_Port, so later calls reuse it. Handshake and timeouts are
                // set on it again on each call.
                if (Connection.POS_Serial_Port == null)
                {
                    Connection.POS_Serial_Port = new SerialPort(Connection.PC_PORT.PortName, Connection.PC_PORT.BaudRate, Connection.PC_PORT.Parity, Connection.PC_PORT.DataBits, Connection.PC_PORT.StopBits);
                }
                SerialPort PC_Port = Connection.POS_Serial_Port;
                PC_Port.Handshake = Handshake.None;
                PC_Port.WriteTimeout = 15000;
                PC_Port.ReadTimeout = Connection.PC_PORT.ReadTimeout;
                try
                {
                    // The port is closed first so that Open starts from a closed state. The
                    // ArgumentOutOfRangeException catch must stay ahead of ArgumentException, its
                    // base class, or it would never be reached; the write and read catches keep
                    // the same order.
                    SerialPortClose(PC_Port);
                    PC_Port.Open();
                }
                catch (InvalidOperationException)
                {
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_ISOPEN;
                    return MyResult;
                }
                catch (ArgumentOutOfRangeException)
                {
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_OUTRANGE;
                    return MyResult;
                }
                catch (ArgumentException)
                {
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_INVALIDNAME;
                    return MyResult;
                }
                catch (IOException)
                {
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_CANOTOPEN;
                    return MyResult;
                }
                catch (UnauthorizedAccessException)
                {
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_ACCESSDENIED;
                    return MyResult;
                }
                try
                {
                    // Each write failure closes the port before returning its own code.
                    PC_Port.Write(sendarray, 0, sendarray.Length);
                }
                catch (ArgumentNullException)
                {
                    SerialPortClose(PC_Port);
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_NULL_ARRAY;
                    return MyResult;
                }
                catch (InvalidOperationException)
                {
                    SerialPortClose(PC_Port);
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_ISOPEN;
                    return MyResult;
                }
                catch (ArgumentOutOfRangeException)
                {
                    SerialPortClose(PC_Port);
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_OUTRANGE;
                    return MyResult;
                }
                catch (ArgumentException)
                {
                    SerialPortClose(PC_Port);
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_INVALIDNAME;
                    return MyResult;
                }
                catch (TimeoutException)
                {
                    SerialPortClose(PC_Port);
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_OUTTIME;
                    return MyResult;
                }
                try
                {
                    // The port is not read until the reply looks complete. The loop polls
                    // BytesToRead every 20 ms and stops once a non-zero count is unchanged between
                    // two polls, so counts of 0, 40, 64, 64 stop with 64 bytes. It runs for at
                    // most 30 seconds, whatever PC_Port.ReadTimeout is.
                    int _BytesRead = 0;
                    TimeSpan _End = new TimeSpan(0, 0, 0, 0, PC_Port.ReadTimeout);
                    DateTime TimeStart = DateTime.Now;
                    Stopwatch _ContValue = new Stopwatch();
                    _ContValue.Start();
                    while (_ContValue.Elapsed.TotalSeconds < 30)
                    {
                        try
                        {
                            int SizeItem = _BytesRead;
                            Thread.Sleep(20);
                            _BytesRead = PC_Port.BytesToRead;
                            if (_BytesRead == SizeItem && _BytesRead != 0)
                                break;
                        }
                        catch (IOException)
                        {
                            SerialPortClose(PC_Port);
                            MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_INPUT_ERROR;
                            return MyResult;
                        }
                        catch (InvalidOperationException)
                        {
                            SerialPortClose(PC_Port);
                            MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_INPUT_ERROR;
                            return MyResult;
                        }
                    }
                    // No bytes within the 30 seconds is reported as POSPC_TIMEOUT.
                    if (_BytesRead == 0)
                    {
                        SerialPortClose(PC_Port);
                        MyResult.ReturnCode = (byte)Result.return_codes.POSPC_TIMEOUT;
                        return MyResult;
                    }
                    // Exactly the counted number of bytes is read into a buffer of that size.
                    byte[] _ReadBuffer = new byte[_BytesRead];
                    try
                    {
                        PC_Port.Read(_ReadBuffer, 0, _BytesRead);
                    }
                    catch (ArgumentNullException)
                    {
                        SerialPortClose(PC_Port);
                        MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_READ_NULL_ARRAY;
                        return MyResult;
                    }
                    catch (InvalidOperationException)
                    {
                        SerialPortClose(PC_Port);
                        MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_INPUT_ERROR;
                        return MyResult;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        SerialPortClose(PC_Port);
                        MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_OUTRANGE;
                        return MyResult;
                    }
                    catch (ArgumentException)
                    {
                        SerialPortClose(PC_Port);
                        MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_INVALIDNAME;
                        return MyResult;
                    }
                    catch (TimeoutException)
                    {
                        SerialPortClose(PC_Port);
                        MyResult.ReturnCode = (byte)Result.return_codes.POSPC_TIMEOUT;
                        return MyResult;
                    }
                    // The port is closed before ExtractReceiveBytes runs, and on this path that
                    // call also receives trans.Amount.
                    SerialPortClose(PC_Port);
                    MyResult = ExtractReceiveBytes(_ReadBuffer, trans.ProcessCode, trans.Amount);
                }
                catch (Exception)
                {
                    SerialPortClose(PC_Port);
                    MyResult.ReturnCode = (byte)Result.return_codes.SERIALPORT_INPUT_ERROR;
                    return MyResult;
                }
            }

            // On TCP only, a result code that IS_FATAL_ERROR classes as fatal shuts the shared
            // client down; otherwise the connection stays open for the next call.
            if (Connection.POSPC_CommunicationType.ToUpper() == "TCP/IP".ToUpper())
            {
                if (IS_FATAL_ERROR((Result.return_codes)MyResult.ReturnCode))
                {
                    synchronousClient.ShutDown();
                }
            }
            return MyResult;
        }


        /// <summary>
        /// Builds a TransInfo with PcID and the two message texts and passes it to RunTransaction.
        /// No ProcessCode is set here.
        /// </summary>
        public Result ID_Request(string PcID, string ReqIDuestMsgFa, string ReqIDuestMsgEn)
        {
            // An empty PcID is replaced with "1". Every entry point in this file applies the same
            // default.
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.PcID = PcID;
            clientinfo.ReqIDuestMsgFa = ReqIDuestMsgFa;
            clientinfo.ReqIDuestMsgEn = ReqIDuestMsgEn;
            return RunTransaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Inquiry by request number with code 16, with empty merchant message and barcode fields,
        /// sent through RunTransaction.
        /// </summary>
        public Result Inquery_Service(string RequestID, string PcID, string MerchantadditionalData)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.ProcessCode = "16";
            clientinfo.MerchantMsg = "";
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            return RunTransaction(this.connectInfo, clientinfo);
        }


        /// <summary>
        /// Same as Inquery_Service but with code 17 and no request number.
        /// </summary>
        public Result Last_Inquery_Service(string PcID, string MerchantadditionalData)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.PcID = PcID;
            clientinfo.ProcessCode = "17";
            clientinfo.MerchantMsg = "";
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            return RunTransaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Sets code 20 with an empty merchant message and dispatches to RunGetCardTransaction.
        /// </summary>
        public Result Get_Card_Service(string ProcessCode, string PcID, string MerchantadditionalData)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.PcID = PcID;
            clientinfo.ProcessCode = "20";
            clientinfo.MerchantMsg = "";
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            return RunGetCardTransaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Purchase with code 01 routed through RunDebitTransaction instead of RunTransaction; no
        /// barcode fields are set.
        /// </summary>
        public Result Get_Card_Debits_Goods_And_Service(string RequestID, string PcID, string Amount, string PayerID, string MerchantMsg, string MerchantadditionalData)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.PayerID = PayerID;
            clientinfo.ProcessCode = "01";
            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            return RunDebitTransaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Purchase with code 01. When Settle is true (the default) it goes through RunTransaction;
        /// when false it sets AutoSettle to "1" and uses Veri_Rev_RunTransaction.
        /// </summary>
        public Result Debits_Goods_And_Service(string RequestID, string PcID, string Amount, string PayerID, string MerchantMsg, string MerchantadditionalData, bool Settle = true)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.PayerID = PayerID;
            clientinfo.ProcessCode = "01";
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            if (Settle)
                return RunTransaction(this.connectInfo, clientinfo);
            else
            {
                clientinfo.AutoSettle = "1";
                return Veri_Rev_RunTransaction(this.connectInfo, clientinfo);
            }
        }

        /// <summary>
        /// Same Settle routing as the Debits_Goods_And_Service overload above, with process code
        /// 28.
        /// </summary>
        public Result GAM_Debits_Goods_And_Service(string RequestID, string PcID, string Amount, string PayerID, string MerchantMsg, string MerchantadditionalData, bool Settle = true)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.PayerID = PayerID;
            clientinfo.ProcessCode = "28";
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            if (Settle)
                return RunTransaction(this.connectInfo, clientinfo);
            else
            {
                clientinfo.AutoSettle = "1";
                return Veri_Rev_RunTransaction(this.connectInfo, clientinfo);
            }
        }


        /// <summary>
        /// Refund with code 30. RegisterNo travels in the RequestID field, and the message,
        /// additional-data and barcode fields are empty.
        /// </summary>
        public Result Refound(string PcID, string Amount, string RegisterNo)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RegisterNo;
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.ProcessCode = "30";
            clientinfo.MerchantMsg = "";
            clientinfo.MerchantadditionalData = "";
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            return RunTransaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Same Settle routing as Debits_Goods_And_Service, with process code 29.
        /// </summary>
        public Result Karid_Az_Mahale_Etebar_Service(string RequestID, string PcID, string Amount, string PayerID, string MerchantMsg, string MerchantadditionalData, bool Settle = true)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.PayerID = PayerID;
            clientinfo.ProcessCode = "29";
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            if (Settle)
                return RunTransaction(this.connectInfo, clientinfo);
            else
            {
                clientinfo.AutoSettle = "1";
                return Veri_Rev_RunTransaction(this.connectInfo, clientinfo);
            }
        }

        /// <summary>
        /// Purchase with code 01 that also carries the caller's barcode number and type; it always
        /// goes through RunTransaction.
        /// </summary>
        public Result Debits_Goods_And_Service(string RequestID, string PcID, string Amount, string PayerID, string MerchantMsg, string MerchantadditionalData, string BarcodeNum, string BarcodeType)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.PayerID = PayerID;
            clientinfo.ProcessCode = "01";
            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.BarcodeNum = BarcodeNum;
            clientinfo.BarcodeType = BarcodeType;
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            return RunTransaction(this.connectInfo, clientinfo);
        }


        /// <summary>
        /// Purchase variant with code 18, sent through RunTransaction with empty barcode fields.
        /// </summary>
        public Result Etebary_Debits_Goods_And_Service(string RequestID, string PcID, string Amount, string PayerID, string MerchantMsg, string MerchantadditionalData)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.PayerID = PayerID;
            clientinfo.ProcessCode = "18";
            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            return RunTransaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Code 21 with amount and request number, always through Veri_Rev_RunTransaction; no payer
        /// ID is set.
        /// </summary>
        public Result AppSekeh_Debits_Goods_And_Service(string PcID, string Amount, string RequestID, string MerchantMsg, string MerchantadditionalData)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.ProcessCode = "21";
            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            return Veri_Rev_RunTransaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Verify with code 22 calls Veri_Rev_Transaction directly. Besides the header fields, the
        /// frame holds the reference ID and the fixed additional-data text set here.
        /// </summary>
        public Result Verify_Service(string PcID, string ReferenceID)
        {
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.PcID = PcID;
            clientinfo.ProcessCode = "22";
            clientinfo.ReferenceID = ReferenceID;
            clientinfo.MerchantadditionalData = "hello 123";
            return Veri_Rev_Transaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Reverse with code 23, built like Verify_Service with its own fixed additional-data text.
        /// </summary>
        public Result Reverse_Service(string PcID, string ReferenceID)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.PcID = PcID;
            clientinfo.ProcessCode = "23";
            clientinfo.ReferenceID = ReferenceID;
            clientinfo.MerchantadditionalData = "bye 123";
            return Veri_Rev_Transaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Charge with code 11 carrying an amount but no payer or account ID, sent through
        /// RunTransaction.
        /// </summary>
        public Result EsfahanCitizenCharge(string PcID, string Amount, string MerchantMsg, string MerchantadditionalData)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.ProcessCode = "11";
            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            return RunTransaction(this.connectInfo, clientinfo);
        }


        /// <summary>
        /// CardType "0" selects code 12, and any other value, including null, selects code 13.
        /// Payer and account IDs are set in both cases.
        /// </summary>
        public Result EsfahanResellerCharge(string PcID, string CardType, string Amount, string PayerID, string AccountID, string MerchantMsg, string MerchantadditionalData)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.PayerID = PayerID;
            clientinfo.AccountID = AccountID;
            if (CardType == "0")
                clientinfo.ProcessCode = "12";
            else
                clientinfo.ProcessCode = "13";
            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            return RunTransaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Bill payment with code 05. The amount is not passed in; it is cut from PayID according
        /// to BillID's length.
        /// </summary>
        public Result Bill_Payment_Service(string RequestID, string PcID, string BillID, string PayID, string MerchantMsg, string MerchantadditionalData)
        {
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.BillID = BillID;
            clientinfo.PayID = PayID;
            clientinfo.ProcessCode = "05";

            // An 18-character BillID takes PayID without its last 8 characters, so
            // "25000012345678" gives "250000"; a PayID of 8 or fewer characters gives an empty
            // amount. A BillID of 13 or fewer characters drops PayID's last 5 and appends "000",
            // so "123450012" gives "1234000". Other lengths only drop the last 5. In those last
            // two cases a PayID shorter than five characters makes Substring throw before
            // RunTransaction is called.
            if (clientinfo.BillID.Length == 18)
                clientinfo.Amount = clientinfo.PayID.Length > 8 ? clientinfo.PayID.Substring(0, clientinfo.PayID.Length - 8) : "";
            else if (clientinfo.BillID.Length <= 13)
                clientinfo.Amount = clientinfo.PayID.Substring(0, clientinfo.PayID.Length - 5) + "000";
            else
                clientinfo.Amount = clientinfo.PayID.Substring(0, clientinfo.PayID.Length - 5);

            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            return RunTransaction(this.connectInfo, clientinfo);
        }

        /// <summary>
        /// Payment to an account with code 02 and an empty merchant message, using the same Settle
        /// routing as Debits_Goods_And_Service.
        /// </summary>
        public Result Payment(string RequestID, string PcID, string Amount, string PayerID, string AccountID, string MerchantadditionalData, bool Settle = true)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.PayerID = PayerID;
            clientinfo.AccountID = AccountID;
            clientinfo.MerchantMsg = "";
            clientinfo.ProcessCode = "02";
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            if (Settle)
                return RunTransaction(this.connectInfo, clientinfo);
            else
            {
                clientinfo.AutoSettle = "1";
                return Veri_Rev_RunTransaction(this.connectInfo, clientinfo);
            }
        }

        /// <summary>
        /// Same as the Payment overload above, except that the merchant message comes from the
        /// caller.
        /// </summary>
        public Result Payment(string RequestID, string PcID, string Amount, string PayerID, string AccountID, string MerchantadditionalData, string MerchantMsg, bool Settle = true)
        {

            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.Amount = Amount;
            clientinfo.PayerID = PayerID;
            clientinfo.AccountID = AccountID;
            clientinfo.MerchantMsg = MerchantMsg;
            clientinfo.ProcessCode = "02";
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            if (Settle)
                return RunTransaction(this.connectInfo, clientinfo);
            else
            {
                clientinfo.AutoSettle = "1";
                return Veri_Rev_RunTransaction(this.connectInfo, clientinfo);
            }
        }

        /// <summary>
        /// Multi-payment with code 04. TotalAmount becomes Amount, which Veri_Rev_Transaction
        /// requires to equal the sum of the RequestList amounts. PrintDetail is sent as one byte,
        /// and Settle routing matches Debits_Goods_And_Service.
        /// </summary>
        public Result MultiPayment(string RequestID, string PcID, string TotalAmount, MultiPaymentReqDataSet[] RequestList, byte PrintDetail, string MerchantadditionalData, bool Settle = true)
        {
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
            {
                PcID = "1";
            }
            TransInfo clientinfo;
            clientinfo = new TransInfo();//initialize to zero
            clientinfo.RequestID = RequestID;
            clientinfo.PcID = PcID;
            clientinfo.Amount = TotalAmount;
            clientinfo.PrintDetail = PrintDetail;
            clientinfo.RequestList = RequestList;
            clientinfo.MerchantMsg = "";
            clientinfo.ProcessCode = "04";
            clientinfo.MerchantadditionalData = MerchantadditionalData;
            clientinfo.BarcodeNum = "";
            clientinfo.BarcodeType = "";
            if (Settle)
                return RunTransaction(this.connectInfo, clientinfo);
            else
            {
                clientinfo.AutoSettle = "1";
                return Veri_Rev_RunTransaction(this.connectInfo, clientinfo);
            }
        }

    }
}
