/*
 * Builds a binary request frame from a TransInfo, sends it to a POS device over TCP/IP or a serial
 * port, and turns the device's reply into a Result. RunTransaction first validates the input with
 * CheckTransInfo. It then writes tag, length and value fields, chosen by ProcessCode, into a
 * 2048-byte buffer, appends a CRC16 and prefixes the frame with its own length as four ASCII
 * digits. Ready_cancel and QR_Sekeh send a caller-supplied string as raw UTF-8 bytes instead, with
 * no framing. All three choose the transport from the shared Connection.POSPC_CommunicationType
 * and use the shared synchronousClient or serial port; only RunTransaction calls StartClient, and
 * even it skips that for codes 22 and 23. Failures come back as Result.return_codes values, and on
 * TCP the client may be shut down depending on IS_FATAL_ERROR.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AlreLix.PCPOS.NewMellat.POS_PC_v3 {
    public partial class Transaction {

        /// <summary>
        /// Returns the CheckTransInfo result unchanged unless it is TRNAS_INFO_IS_OK. The
        /// ProcessCode string decides which fields are written. Their order on the wire is the
        /// order of the blocks below, and the device reply is decoded by ExtractReceiveBytes.
        /// </summary>
        private Result RunTransaction(Connection connect, TransInfo trans) {

            // Running sum of the per-entry amounts for ProcessCode 04; it must equal trans.Amount
            // before the B7 field is written.
            ulong totalAmount = 0;
            // Text form of the multi-account list, one "account,amount,payer;" group per entry,
            // sent as ASCII under tag B7.
            string multiAcc = "";
            // Scratch buffer for the frame body; only the first ind bytes plus the two CRC bytes
            // are later copied into senddata.
            byte[] data = new byte[2048];
            byte[] senddata = null;

            // retValue is replaced first by the CheckTransInfo result and later by the
            // ExtractReceiveBytes result; the error paths in between set only its ReturnCode
            // before returning.
            Result retValue = new Result();

            // Text trace of the frame: each tag appears as two hex characters and each value byte
            // as its decimal value. Most length bytes and the E2 and E3 fields are left out of it.
            string ieee_log = "";
            // Validation runs before anything is written, so a rejected TransInfo never reaches
            // the transport.
            retValue = CheckTransInfo(trans);
            if (retValue.ReturnCode != (int)Result.return_codes.TRNAS_INFO_IS_OK) {
                return retValue;
            }

            try {
                // ind always points at the next free byte of data; every write is followed by
                // ind++, so after the last field ind equals the body length.
                int ind = 0;
                byte[] bytes;

                //Write PCPOS_type
                bytes = Encoding.ASCII.GetBytes(Globals.dllType);
                // Each field is a tag byte, a one-byte length and then the value bytes. Here the
                // value is the ASCII text of Globals.dllType, written unchanged.
                data[ind] = 0xA0;
                ieee_log += "A0";
                ind++;
                // Like every single-byte length in this method, the cast keeps only the low 8 bits
                // of the count.
                data[ind] = (byte)bytes.Length;
                ind++;
                for (int i = 0; i < bytes.Length; i++) {
                    data[ind] = bytes[i];
                    ieee_log = ieee_log + " " + data[ind].ToString();
                    ind++;
                }

                //Write PCPOS_Ver
                bytes = Encoding.ASCII.GetBytes(Globals.dllVersion);
                // The version text goes through ByteArray2BCD, and the length byte records the
                // converted length rather than the character count.
                var bcdBytes = ByteArray2BCD(bytes);
                data[ind] = 0xA1;
                ieee_log += ", A1";
                ind++;
                data[ind] = (byte)bcdBytes.Length;
                ind++;
                for (int i = 0; i < bcdBytes.Length; i++) {
                    data[ind] = bcdBytes[i];
                    ieee_log = ieee_log + " " + data[ind].ToString();
                    ind++;
                }

                //Write ProcessCode
                bytes = Encoding.ASCII.GetBytes(trans.ProcessCode);
                // ProcessCode itself is sent in converted form under A2; the same string then
                // steers every conditional block that follows.
                bcdBytes = ByteArray2BCD(bytes);
                data[ind] = 0xA2;
                ieee_log += ", A2";
                ind++;
                data[ind] = (byte)bcdBytes.Length;
                ind++;
                for (int i = 0; i < bcdBytes.Length; i++) {
                    data[ind] = bcdBytes[i];
                    ieee_log = ieee_log + " " + data[ind].ToString();
                    ind++;
                }

                //write PCID
                bytes = Encoding.ASCII.GetBytes(trans.PcID);
                // PcID is written as plain ASCII. numOfbytes is reused later for the B7 length.
                data[ind] = 0xA4;
                ieee_log += ", A4";
                ind++;
                ushort numOfbytes = (ushort)bytes.Length;
                data[ind] = (byte)numOfbytes;
                ind++;
                for (int i = 0; i < bytes.Length; i++) {
                    data[ind] = bytes[i];
                    ieee_log = ieee_log + " " + data[ind].ToString();
                    ind++;
                }
                //فیلد Request ID اختيار می باشد
                if ((trans.ProcessCode == "01" || trans.ProcessCode == "18" || trans.ProcessCode == "21" || trans.ProcessCode == "02" || trans.ProcessCode == "05" || trans.ProcessCode == "16" || trans.ProcessCode == "04" || trans.ProcessCode == "24" || trans.ProcessCode == "25" || trans.ProcessCode == "28" || trans.ProcessCode == "29") && trans.RequestID.Length != 0) {
                    // An empty RequestID leaves out tag BA, even for the listed codes. The value
                    // is plain ASCII and is not passed through ByteArray2BCD.
                    bytes = Encoding.ASCII.GetBytes(trans.RequestID);
                    data[ind] = 0xBA;
                    ieee_log += ", BA";
                    ind++;
                    data[ind] = (byte)bytes.Length;
                    ind++;
                    for (int i = 0; i < bytes.Length; i++) {
                        data[ind] = bytes[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                }

                //فیلد Amount در هر این پردازش
                if (trans.ProcessCode == "01" || trans.ProcessCode == "18" || trans.ProcessCode == "21" || trans.ProcessCode == "02" || trans.ProcessCode == "05" || trans.ProcessCode == "04" || trans.ProcessCode == "11" || trans.ProcessCode == "12" || trans.ProcessCode == "13" || trans.ProcessCode == "24" || trans.ProcessCode == "25" || trans.ProcessCode == "28" || trans.ProcessCode == "29" || trans.ProcessCode == "30") {
                    // Amount is written for every listed code with no emptiness check, converted
                    // through ByteArray2BCD. For 04 this happens before the entry list is
                    // validated, and the later total check compares against this same trans.Amount
                    // string.
                    bytes = Encoding.ASCII.GetBytes(trans.Amount);
                    bcdBytes = ByteArray2BCD(bytes);
                    data[ind] = 0xB0;
                    ieee_log += ", B0";
                    ind++;
                    data[ind] = (byte)bcdBytes.Length;
                    ind++;
                    for (int i = 0; i < bcdBytes.Length; i++) {
                        data[ind] = bcdBytes[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                }
                //فیلد Payer ID اختيار می باشد
                if ((trans.ProcessCode == "01" || trans.ProcessCode == "18" || trans.ProcessCode == "02" || trans.ProcessCode == "12" || trans.ProcessCode == "13" || trans.ProcessCode == "26" || trans.ProcessCode == "28" || trans.ProcessCode == "29") && trans.PayerID.Length != 0) {
                    // PayerID, like RequestID, is skipped when empty, but unlike RequestID it is
                    // converted through ByteArray2BCD before being written under B1.
                    bytes = Encoding.ASCII.GetBytes(trans.PayerID);
                    bcdBytes = ByteArray2BCD(bytes);
                    data[ind] = 0xB1;
                    ieee_log += ", B1";
                    ind++;
                    data[ind] = (byte)bcdBytes.Length;
                    ind++;
                    for (int i = 0; i < bcdBytes.Length; i++) {
                        data[ind] = bcdBytes[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                }

                //فیلد Account ID در پردازش فوق و مانده حساب
                if (trans.ProcessCode == "02" || trans.ProcessCode == "13") {
                    // Codes 02 and 13 always carry AccountID under B2, with no emptiness check.
                    bytes = Encoding.ASCII.GetBytes(trans.AccountID);
                    bcdBytes = ByteArray2BCD(bytes);
                    data[ind] = 0xB2;
                    ieee_log += ", B2";
                    ind++;
                    data[ind] = (byte)bcdBytes.Length;
                    ind++;
                    for (int i = 0; i < bcdBytes.Length; i++) {
                        data[ind] = bcdBytes[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                }

                //فیلد Bill ID و Pay ID در این پردازش
                if (trans.ProcessCode == "05") {
                    // Code 05 always writes two fields in a fixed order: BillID under B3 and then
                    // PayID under B4.
                    bytes = Encoding.ASCII.GetBytes(trans.BillID);
                    bcdBytes = ByteArray2BCD(bytes);
                    data[ind] = 0xB3;
                    ieee_log += ", B3";
                    ind++;
                    data[ind] = (byte)bcdBytes.Length;
                    ind++;
                    for (int i = 0; i < bcdBytes.Length; i++) {
                        data[ind] = bcdBytes[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }

                    bytes = Encoding.ASCII.GetBytes(trans.PayID);
                    bcdBytes = ByteArray2BCD(bytes);
                    data[ind] = 0xB4;
                    ieee_log += ", B4";
                    ind++;
                    data[ind] = (byte)bcdBytes.Length;
                    ind++;
                    for (int i = 0; i < bcdBytes.Length; i++) {
                        data[ind] = bcdBytes[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                }

                //فیلد Total Request ID در پردازش شارژ گروهی موبایل
                if (trans.ProcessCode == "30") {
                    // For code 30 the RequestID string is sent in converted form under B5. Code 30
                    // is not in the BA list above, so RequestID appears only in this form.
                    bytes = Encoding.ASCII.GetBytes(trans.RequestID);
                    bcdBytes = ByteArray2BCD(bytes);
                    data[ind] = 0xB5;
                    ieee_log += ", B5";
                    ind++;
                    data[ind] = (byte)bcdBytes.Length;
                    ind++;
                    for (int i = 0; i < bcdBytes.Length; i++) {
                        data[ind] = bcdBytes[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                }

                //فیلد Request Message در پردازش ارسال پیام به خریدار
                if (trans.ProcessCode == "06") {
                    // Both message strings are UTF-8 encoded, so a non-ASCII character takes
                    // several bytes and the length byte counts bytes, not characters. The arrays
                    // made next hold the same bytes as the encoded ones.
                    byte[] ReadMe1Dataspersian = Encoding.UTF8.GetBytes(trans.ReqIDuestMsgFa);
                    byte[] Read1Datapersian = new byte[ReadMe1Dataspersian.Length];
                    Array.Copy(ReadMe1Dataspersian, Read1Datapersian, ReadMe1Dataspersian.Length);

                    byte[] readMe1DataEnglish = Encoding.UTF8.GetBytes(trans.ReqIDuestMsgEn);
                    byte[] read1DataEnglish = new byte[readMe1DataEnglish.Length];
                    Array.Copy(readMe1DataEnglish, read1DataEnglish, readMe1DataEnglish.Length);

                    // E2 carries the first text and E3 the second, each with a one-byte length;
                    // neither is added to ieee_log.
                    data[ind] = 0xE2;
                    ind++;
                    data[ind] = (byte)Read1Datapersian.Length;
                    ind++;
                    for (int i = 0; i < Read1Datapersian.Length; i++) {
                        data[ind] = Read1Datapersian[i];
                        ind++;
                    }

                    data[ind] = 0xE3;
                    ind++;
                    data[ind] = (byte)read1DataEnglish.Length;
                    ind++;
                    for (int i = 0; i < read1DataEnglish.Length; i++) {
                        data[ind] = read1DataEnglish[i];
                        ind++;
                    }
                }

                //فیلد Request List در پردازش پرداخت چند حسابی
                if (trans.ProcessCode == "04") {
                    //Request List should not be empty and also it can not contain more than 10 elements. 
                    //It also should not excess 400 bytes in total
                    if (trans.RequestList.Length == 0 || trans.RequestList.Length > 10) {
                        retValue.ReturnCode = (int)Result.return_codes.MULTI_ACCOUNT_NUMBER_OF_TRANSACTIONS_NOT_VALID;
                        return retValue;
                    }

                    for (int i = 0; i < trans.RequestList.Length; i++) {
                        //We assume the Request List is not null and not empty (we are sure about it because of earlier checking).
                        //The general form of item validity check is:
                        //If the element is not null, then we check its validity. If it is not valid, then we exit with the error code.
                        //If the element is of default content (e.g empty string, zero length, byte 0x00, ...), then we exit the loop 
                        //and move on because there is no point in checking other parts.
                        if (trans.RequestList[i].AccountID == null) {
                            // Because this is a break, entries after the first null AccountID are
                            // neither validated, summed nor sent. For example, three entries whose
                            // second AccountID is null produce only the first group.
                            break;
                        }
                        string tempacc = trans.RequestList[i].AccountID;
                        // The account, amount and payer checks run in that order, so the first one
                        // that fails decides the returned code.
                        if (!multiPayment_AccountIDValidity(tempacc)) {
                            retValue.ReturnCode = (int)Result.return_codes.INVALID_ACCOUNT_ID;
                            return retValue;
                        }
                        string tempAmount = trans.RequestList[i].Amount;
                        if (!multiPayment_AmountValidity(tempAmount)) {
                            retValue.ReturnCode = (int)Result.return_codes.AMOUNT_IS_INVALID;
                            return retValue;
                        }
                        // Parsing happens only after the amount check has passed; if ulong.Parse
                        // still throws, the outer catch reports BUFFER_FILL_FAILED.
                        totalAmount += ulong.Parse(trans.RequestList[i].Amount);
                        string tempPaid = trans.RequestList[i].PayerID;
                        if (!PayerIDValidity(tempPaid)) {
                            retValue.ReturnCode = (int)Result.return_codes.PAYERID_IS_INVALID;
                            return retValue;
                        }
                        // Example: AccountID 123, Amount 5000 and PayerID 7 append "123,5000,7;"
                        // to multiAcc.
                        multiAcc = multiAcc + trans.RequestList[i].AccountID + "," + trans.RequestList[i].Amount + "," + trans.RequestList[i].PayerID + ";";
                    }
                    // The entry amounts must add up exactly to trans.Amount; entries of 3000 and
                    // 2000 need trans.Amount "5000". A non-numeric trans.Amount makes ulong.Parse
                    // throw, which ends as BUFFER_FILL_FAILED.
                    if (totalAmount != ulong.Parse(trans.Amount)) {
                        retValue.ReturnCode = (int)Result.return_codes.TOTAL_AMOUNT_NOT_VALID;
                        return retValue;
                    }
                    // An empty multiAcc can reach this check only when the first entry had a null
                    // AccountID and trans.Amount parsed to 0. The 400 limit counts characters of
                    // multiAcc.
                    if (multiAcc.Length <= 0 || multiAcc.Length > 400) {
                        retValue.ReturnCode = (int)Result.return_codes.MULTI_ACCOUNT_NUMBER_OF_TRANSACTIONS_NOT_VALID;
                        return retValue;
                    }

                    bytes = Encoding.ASCII.GetBytes(multiAcc);
                    data[ind] = 0xB7;
                    ieee_log += ", B7";
                    ind++;
                    numOfbytes = (ushort)bytes.Length;
                    // Lengths below 255 take one byte. Lengths of 255 and above are written as
                    // 0xFF followed by the two bytes of the ushort from BitConverter, in machine
                    // byte order; 300 bytes give FF 2C 01 on a little-endian machine.
                    if (numOfbytes < 255) {
                        data[ind] = (byte)numOfbytes;
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    } else {
                        data[ind] = 0xFF;
                        ind++;
                        byte[] bytes2 = new byte[2];
                        bytes2 = BitConverter.GetBytes(numOfbytes);
                        for (int i = 0; i < bytes2.Length; i++) {
                            data[ind] = bytes2[i];
                            ieee_log = ieee_log + " " + data[ind].ToString();
                            ind++;
                        }
                    }
                    for (int i = 0; i < bytes.Length; i++) {
                        data[ind] = bytes[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }

                    // B8 always follows B7 for code 04, with a fixed length of 1 and the single
                    // PrintDetail byte as its value.
                    data[ind] = 0xB8;
                    ieee_log += ", B8";
                    ind++;
                    data[ind] = 1;
                    ind++;
                    data[ind] = trans.PrintDetail;
                    ieee_log = ieee_log + " " + data[ind].ToString();
                    ind++;

                }

                //فیلد Merchant Message در در هر این پردازش باید به صورت اختياللازمیکددهی شده و ارسالشود
                StringBuilder sb = new StringBuilder();
                // An empty MerchantMsg leaves out tag B6 entirely.
                if (trans.MerchantMsg.Length != 0) {
                    string flipString = "";
                    sb = new StringBuilder();
                    // Every carriage return is dropped first, so CRLF and bare LF line breaks
                    // split the same way in the next step.
                    var sp = trans.MerchantMsg.Split('\r');
                    for (int i = 0; i < sp.Length; i++) {
                        sb.Append(sp[i]);
                    }

                    var splitStringArray = sb.ToString().Split('\n');

                    // Lines are joined in reverse order, each followed by CRLF. Example: lines A
                    // then B, separated by CRLF, become A LF B, split into A and B, and are
                    // rebuilt as B CRLF A CRLF.
                    for (int i = splitStringArray.Length - 1; i >= 0; i--) {
                        flipString = flipString + splitStringArray[i] + "\r\n";
                    }

                    // The result of ConvertUniToIransystem is treated as a hex string: it is
                    // upper-cased and the listed separator texts are removed before pairs of
                    // characters are parsed as bytes.
                    string datastring = ConvertUniToIransystem(flipString).ToUpper().Replace(":", "").Replace("0x", "").Replace("\\x", "").Replace("\\X", "");
                    // An odd count of hex digits cannot form whole bytes, so it is rejected with
                    // BAD_MERCHANT_MSG_FORMAT.
                    if (datastring.Length % 2 != 0) {
                        retValue.ReturnCode = (int)Result.return_codes.BAD_MERCHANT_MSG_FORMAT;
                        return retValue;
                    }

                    int numOfChars = datastring.Length;
                    byte[] Datap1 = new byte[numOfChars / 2];
                    // Each two-character pair becomes one byte, so "4A" gives 0x4A. A non-hex pair
                    // makes Convert.ToByte throw, which the outer catch reports as
                    // BUFFER_FILL_FAILED.
                    for (int i = 0; i < numOfChars; i += 2) {
                        Datap1[i / 2] = Convert.ToByte(datastring.Substring(i, 2), 16);
                    }

                    // The 512 limit applies to decoded bytes, so up to 1024 hex characters are
                    // accepted.
                    if (Datap1.Length > 512) {
                        retValue.ReturnCode = (int)Result.return_codes.BAD_MERCHANT_MSG_FORMAT;
                        return retValue;
                    }

                    data[ind] = 0xB6;
                    ieee_log += ", B6";
                    ind++;
                    Console.WriteLine("*****************************");
                    Console.WriteLine("index:" + ind.ToString());
                    // Lengths of 255 and above are written as 0xFF, then the low byte, then the
                    // high byte. The bytes come from shifts, so their order does not depend on the
                    // machine: 300 gives FF 2C 01, while 254 gives the single byte FE.
                    if (Datap1.Length >= 255) {
                        data[ind] = 0xFF;
                        ieee_log += " FF";
                        ind++;
                        int nBytes = Datap1.Length;
                        data[ind] = (byte)(nBytes);
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                        data[ind] = (byte)(nBytes >> 8);
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    } else {
                        data[ind] = (byte)Datap1.Length;
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                    for (int i = 0; i < Datap1.Length; i++) {
                        data[ind] = Datap1[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                }//END if (trans.MerchantMsg.Length != 0)
                // MerchantadditionalData, BarcodeType and BarcodeNum are each written only when
                // non-empty, UTF-8 encoded, with a single length byte.
                if (trans.MerchantadditionalData.Length != 0) {
                    data[ind] = 0xB9;
                    ieee_log += ", B9";
                    ind++;
                    byte[] bytesMerchantadditionalData;
                    bytesMerchantadditionalData = Encoding.UTF8.GetBytes(trans.MerchantadditionalData);
                    // This field has no extended length form like B6 and B7; only the low 8 bits
                    // of the UTF-8 byte count are written.
                    data[ind] = (byte)bytesMerchantadditionalData.Length;
                    ind++;
                    for (int i = 0; i < bytesMerchantadditionalData.Length; i++) {
                        data[ind] = bytesMerchantadditionalData[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                }

                if (trans.BarcodeType.Length != 0) {
                    data[ind] = 0xBD;
                    ieee_log += ", BD";
                    ind++;
                    byte[] bytesBarcode;
                    bytesBarcode = Encoding.UTF8.GetBytes(trans.BarcodeType);
                    data[ind] = (byte)bytesBarcode.Length;
                    ind++;
                    for (int i = 0; i < bytesBarcode.Length; i++) {
                        data[ind] = bytesBarcode[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                }

                if (trans.BarcodeNum.Length != 0) {
                    // BarcodeNum uses tag 1E, the only tag here outside the A0 to E3 range; its
                    // layout is the same tag, length byte and UTF-8 value.
                    data[ind] = 0x1E;
                    ieee_log += ", 1E";
                    ind++;
                    byte[] bytesBarcode;
                    bytesBarcode = Encoding.UTF8.GetBytes(trans.BarcodeNum);
                    data[ind] = (byte)bytesBarcode.Length;
                    ind++;
                    for (int i = 0; i < bytesBarcode.Length; i++) {
                        data[ind] = bytesBarcode[i];
                        ieee_log = ieee_log + " " + data[ind].ToString();
                        ind++;
                    }
                }

                try {
                    // The checksum covers exactly the ind body bytes written so far, copied into
                    // ddd, and is appended right after them. A failure here is reported as
                    // CRC_FIELD_FAILED rather than BUFFER_FILL_FAILED.
                    CRCTool check = new CRCTool();
                    byte[] ddd = new byte[ind];
                    for (int i = 0; i < ind; i++) {
                        ddd[i] = data[i];
                    }

                    check.Init(CRCTool.CRCCode.CRC16);
                    ushort datacrc = (ushort)check.crctablefast(ddd);
                    byte[] datacrc1 = new byte[2];
                    // The two CRC bytes come from BitConverter and so follow machine byte order,
                    // low byte first on little-endian machines. They are not added to ieee_log.
                    datacrc1 = BitConverter.GetBytes(datacrc);
                    for (int i = 0; i < datacrc1.Length; i++) {
                        data[ind] = datacrc1[i];
                        ind++;
                    }
                } catch (Exception) {
                    retValue.ReturnCode = (int)Result.return_codes.CRC_FIELD_FAILED;
                    return retValue;
                }

                //actual frame
                int finalSize = ind + 4;
                // The frame is a four-digit ASCII length followed by the body and CRC, and that
                // length includes the four prefix bytes. Example: 60 bytes of body and CRC give
                // finalSize 64 and the prefix "0064".
                senddata = new byte[finalSize];
                //نوشتن طول پیام در بافر ارسالی
                string FinalStringSize = finalSize.ToString().PadLeft(4, '0');
                // Because any write beyond the 2048-byte data array throws, finalSize stays at
                // most 2052, so PadLeft always yields exactly four digits.
                bytes = Encoding.ASCII.GetBytes(FinalStringSize);
                ind = 0;
                for (; ind < bytes.Length; ind++) {
                    senddata[ind] = bytes[ind];
                }
                // ind leaves the prefix loop at 4 while ind2 walks data from its start, so
                // everything from senddata[4] on is the body followed by the CRC.
                int ind2 = 0;
                for (int i = ind; i < finalSize; i++) {
                    senddata[i] = data[ind2];
                    ind2++;
                }

            } catch (Exception) {
                // Any other exception while building the frame, such as a write past the end of
                // data or a parse or hex failure, is reported as BUFFER_FILL_FAILED.
                retValue.ReturnCode = (int)Result.return_codes.BUFFER_FILL_FAILED;
                return retValue;
            }
            // The transport is chosen by comparing the shared Connection.POSPC_CommunicationType
            // with TCP/IP, ignoring case; any other value takes the serial branch.
            if (Connection.POSPC_CommunicationType.ToUpper() == ("TCP/IP").ToUpper()) {
                try {
                    // Codes 22 and 23 skip StartClient and send on whatever connection
                    // synchronousClient already holds. Every other code first starts a client to
                    // POS_IP and POS_PORTtcp with the configured receive timeout.
                    if (trans.ProcessCode != "22" && trans.ProcessCode != "23") {
                        synchronousClient.StartClient(connect.POS_IP, connect.POS_PORTtcp, connect.POSPC_TCPCOMMU_SocketRecTimeout, 0);
                    }//END if (trans.ProcessCode != "22" || trans.ProcessCode != "23")
                    try {
                        string ddd = BitConverter.ToString(senddata);
                        // A send failure shuts the client down and returns
                        // TCP_SOCKET_SENDING_FAIL. The outer catch, which returns
                        // TCP_SOCKET_INITIALIZE_FAIL, receives StartClient failures and anything
                        // thrown by that shutdown.
                        synchronousClient.SendClient(senddata);
                    } catch (Exception dee) {
                        var haa = dee.Message.ToString();
                        synchronousClient.ShutDown();
                        retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_SENDING_FAIL;
                        return retValue;
                    }
                } catch (Exception cee) {
                    var haa = cee.Message.ToString();
                    retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_INITIALIZE_FAIL;
                    return retValue;
                }
                try {
                    byte[] receiveBuffer = new byte[1024];
                    // The reply is taken from a single GetClient call into a 1024-byte buffer. A
                    // count of 0 is treated as a failed read and shuts the client down.
                    int sizeReceive = synchronousClient.GetClient(receiveBuffer);
                    if (sizeReceive == 0) {
                        synchronousClient.ShutDown();
                        retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_READ_FAIL;
                        return retValue;
                    }

                    byte[] response = new byte[sizeReceive];
                    for (int i = 0; i < sizeReceive; i++) {
                        response[i] = receiveBuffer[i];
                    }
                    // A 29 request is parsed as a 01 response; the assignment overwrites
                    // trans.ProcessCode.
                    if (trans.ProcessCode == "29") {
                        trans.ProcessCode = "01";
                    }
                    // ExtractReceiveBytes gets only the received bytes, the process code and the
                    // requested amount, and its Result replaces retValue.
                    retValue = ExtractReceiveBytes(response, trans.ProcessCode, trans.Amount);

                } catch (System.Exception) {
                    synchronousClient.ShutDown();
                    retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_READ_FAIL;
                    return retValue;
                }//END try-catch
            } else {

                // The port object is created from Connection.PC_PORT only when the shared
                // Connection.POS_Serial_Port is null. While it stays non-null, the existing object
                // is reused with the port name, baud rate, parity, data bits and stop bits it was
                // built with.
                if (Connection.POS_Serial_Port == null) {
                    Connection.POS_Serial_Port = new System.IO.Ports.SerialPort(Connection.PC_PORT.PortName, Connection.PC_PORT.BaudRate,
                Connection.PC_PORT.Parity, Connection.PC_PORT.DataBits, Connection.PC_PORT.StopBits);
                }

                SerialPort port = Connection.POS_Serial_Port;
                // Handshake and both timeouts are set on every call; the write timeout is fixed at
                // 15000 ms and the read timeout comes from PC_PORT.
                port.Handshake = Handshake.None;
                port.WriteTimeout = 15000;
                port.ReadTimeout = Connection.PC_PORT.ReadTimeout;
                try {
                    // SerialPortClose runs before Open. Each exception from opening is mapped to
                    // its own COM_PORT code and returned without another close.
                    SerialPortClose(port);
                    port.Open();
                } catch (System.InvalidOperationException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_IS_NOT_OPEN);
                    return retValue;
                } catch (System.ArgumentOutOfRangeException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_2);
                    return retValue;
                } catch (System.ArgumentException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_3);
                    return retValue;
                } catch (System.IO.IOException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_FAILSAFE);
                    return retValue;
                } catch (UnauthorizedAccessException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_NOT_FAIL);
                    return retValue;
                } // end of exceptions

                try {
                    // Every write failure calls SerialPortClose before returning its code.
                    port.Write(senddata, 0, senddata.Length);
                } catch (ArgumentNullException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_WRITE_FIRST_ARG);
                    return retValue;
                } catch (InvalidOperationException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_IS_NOT_OPEN);
                    return retValue;
                } catch (ArgumentOutOfRangeException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_2);
                    return retValue;
                } catch (ArgumentException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_3);
                    return retValue;
                } catch (TimeoutException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_WRITE_TIMEOUT);
                    return retValue;
                } // end of exceptions

                try {
                    // The reply wait is capped at 30 seconds, or 250 seconds for code 30.
                    int maxWaitSeconds = 30;
                    if (trans.ProcessCode == "30") {
                        maxWaitSeconds = 250;
                    }
                    int rxcount = 0;
                    TimeSpan tsp = new TimeSpan(0, 0, 0, 0, port.ReadTimeout);
                    DateTime lastReceived = DateTime.Now;
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    // The loop polls BytesToRead every 20 ms and stops once a non-zero count is
                    // unchanged between two polls. Counts of 12, 40 and 40 at 20, 40 and 60 ms
                    // stop it with 40 bytes to read. If the cap is reached while bytes are still
                    // arriving, the last count seen is what gets read.
                    while (timer.Elapsed.TotalSeconds < (double)maxWaitSeconds) {
                        try {
                            int beforesleep = rxcount;
                            System.Threading.Thread.Sleep(20);
                            rxcount = port.BytesToRead;
                            if (rxcount == beforesleep && rxcount != 0)
                                break;
                        } catch (System.IO.IOException) {
                            SerialPortClose(port);
                            retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                            return retValue;
                        } catch (InvalidOperationException) {
                            SerialPortClose(port);
                            retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                            return retValue;
                        }
                    }
                    // No bytes at all by the cap is reported as COM_PORT_ERROR_READ_TIMEOUT.
                    if (rxcount == 0) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ_TIMEOUT);
                        return retValue;
                    }
                    byte[] response = new byte[rxcount];
                    try {
                        // response is sized to the polled count, and Read is asked for exactly
                        // that many bytes.
                        port.Read(response, 0, rxcount);
                    } catch (ArgumentNullException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_READ_FIRST_ARG);
                        return retValue;
                    } catch (InvalidOperationException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                        return retValue;
                    } catch (ArgumentOutOfRangeException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_2);
                        return retValue;
                    } catch (ArgumentException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_3);
                        return retValue;
                    } catch (TimeoutException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ_TIMEOUT);
                        return retValue;
                    } // end of exceptions
                    // On success the port is closed before parsing, so each serial transaction
                    // opens and closes the shared port itself.
                    SerialPortClose(port);
                    // This is the same 29 to 01 substitution as on the TCP path, again overwriting
                    // trans.ProcessCode.
                    if (trans.ProcessCode == "29") {
                        trans.ProcessCode = "01";
                    }
                    retValue = ExtractReceiveBytes(response, trans.ProcessCode, trans.Amount);
                } catch (Exception) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                    return retValue;
                }//END try-catch
            }

            // On TCP only, the client is shut down when IS_FATAL_ERROR classes the final code as
            // fatal. Otherwise it is left as it is, and codes 22 and 23 send on it later without
            // calling StartClient.
            if (Connection.POSPC_CommunicationType.ToUpper() == ("TCP/IP").ToUpper()) {
                if (IS_FATAL_ERROR((Result.return_codes)retValue.ReturnCode)) {
                    synchronousClient.ShutDown();
                }
            }
            return retValue;
        }//End of Run_Transaction

        /// <summary>
        /// Sends str as raw UTF-8 bytes, with no length prefix, tags or CRC, and waits for a reply
        /// on the current transport. On TCP it calls SendClient without StartClient. The reply is
        /// read and copied but not passed to ExtractReceiveBytes, so a successful exchange returns
        /// the Result as first constructed.
        /// </summary>
        private Result Ready_cancel(Connection connect, string str) {
            byte[] senddata = null;
            Result retValue = new Result();
            try {
                // A null str makes GetBytes throw, which is reported as CANCEL_CMD_CREATION_FAIL.
                senddata = Encoding.UTF8.GetBytes(str);
            } catch (Exception) {
                retValue.ReturnCode = (int)Result.return_codes.CANCEL_CMD_CREATION_FAIL;
                return retValue;
            }

            if (Connection.POSPC_CommunicationType.ToUpper() == ("TCP/IP").ToUpper()) {
                try {
                    try {
                        // The inner catch handles send failures; the outer catch receives only
                        // exceptions thrown from within the inner one, such as from ShutDown.
                        synchronousClient.SendClient(senddata);
                    } catch (Exception) {
                        synchronousClient.ShutDown();
                        retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_SENDING_FAIL;
                        return retValue;
                    }
                } catch (Exception Exp) {
                    str = Exp.Message.ToString();
                    retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_INITIALIZE_FAIL;
                    return retValue;
                }
                try {
                    byte[] receiveBuffer = new byte[1024];
                    // As in RunTransaction, up to 1024 bytes come from one GetClient call, and 0
                    // bytes counts as a read failure.
                    int sizeReceive = synchronousClient.GetClient(receiveBuffer);
                    if (sizeReceive == 0) {
                        synchronousClient.ShutDown();
                        retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_READ_FAIL;
                        return retValue;
                    }
                    byte[] response = new byte[sizeReceive];
                    for (int i = 0; i < sizeReceive; i++) {
                        response[i] = receiveBuffer[i];
                    }

                } catch (System.Exception) {
                    synchronousClient.ShutDown();
                    retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_READ_FAIL;
                    return retValue;
                }//END try-catch
            } else {
                // When the shared port exists it is reused as it is and opened only if closed, so
                // its handshake and timeouts are whatever an earlier call set. Otherwise a new
                // local port is configured from PC_PORT and is not stored in
                // Connection.POS_Serial_Port.
                SerialPort port = new SerialPort();
                try {
                    if (Connection.POS_Serial_Port != null) {
                        port = Connection.POS_Serial_Port;
                        if (!Connection.POS_Serial_Port.IsOpen) {
                            port.Open();
                        }
                    } else {
                        port.PortName = Connection.PC_PORT.PortName;
                        port.BaudRate = Connection.PC_PORT.BaudRate;
                        port.Parity = Connection.PC_PORT.Parity;
                        port.DataBits = Connection.PC_PORT.DataBits;
                        port.StopBits = Connection.PC_PORT.StopBits;
                        port.Handshake = Handshake.None;
                        port.WriteTimeout = 15000;
                        port.ReadTimeout = Connection.PC_PORT.ReadTimeout;
                        port.Open();
                    }
                } catch (System.InvalidOperationException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_IS_NOT_OPEN);
                    return retValue;
                } catch (System.ArgumentOutOfRangeException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_2);
                    return retValue;
                } catch (System.ArgumentException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_3);
                    return retValue;
                } catch (System.IO.IOException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_FAILSAFE);
                    return retValue;
                } catch (UnauthorizedAccessException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_NOT_FAIL);
                    return retValue;
                } // end of exceptions

                // Write failures close the port and map to the same codes as in RunTransaction.
                try {
                    port.Write(senddata, 0, senddata.Length);
                } catch (ArgumentNullException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_WRITE_FIRST_ARG);
                    return retValue;
                } catch (InvalidOperationException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_IS_NOT_OPEN);
                    return retValue;
                } catch (ArgumentOutOfRangeException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_2);
                    return retValue;
                } catch (ArgumentException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_3);
                    return retValue;
                } catch (TimeoutException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_WRITE_TIMEOUT);
                    return retValue;
                } // end of exceptions

                try {
                    int rxcount = 0;
                    TimeSpan tsp = new TimeSpan(0, 0, 0, 0, port.ReadTimeout);
                    DateTime lastReceived = DateTime.Now;
                    Stopwatch timer = new Stopwatch();
                    timer.Start();


                    // Same 20 ms stable-count polling as in RunTransaction, with a fixed 30-second
                    // cap.
                    while (timer.Elapsed.TotalSeconds < (double)30) {
                        try {
                            int beforesleep = rxcount;
                            System.Threading.Thread.Sleep(20);
                            rxcount = port.BytesToRead;
                            if (rxcount == beforesleep && rxcount != 0)
                                break;
                        } catch (System.IO.IOException) {
                            SerialPortClose(port);
                            retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                            return retValue;
                        } catch (InvalidOperationException) {
                            SerialPortClose(port);
                            retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                            return retValue;
                        }
                    }
                    if (rxcount == 0) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ_TIMEOUT);
                        return retValue;
                    }

                    byte[] response = new byte[rxcount];
                    try {
                        port.Read(response, 0, rxcount);
                    } catch (ArgumentNullException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_READ_FIRST_ARG);
                        return retValue;
                    } catch (InvalidOperationException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                        return retValue;
                    } catch (ArgumentOutOfRangeException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_2);
                        return retValue;
                    } catch (ArgumentException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_3);
                        return retValue;
                    } catch (TimeoutException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ_TIMEOUT);
                        return retValue;
                    } // end of exceptions
                    // The port is closed after the reply is read, whether it is the shared one or
                    // the local one.
                    SerialPortClose(port);
                } catch (Exception) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                    return retValue;
                }//END try-catch
            }//END else

            // On TCP, a code that IS_FATAL_ERROR classes as fatal shuts the client down before
            // returning.
            if (Connection.POSPC_CommunicationType.ToUpper() == ("TCP/IP").ToUpper()) {
                if (IS_FATAL_ERROR((Result.return_codes)retValue.ReturnCode)) {
                    synchronousClient.ShutDown();
                }
            }
            return retValue;
        }//End of Ready_cancel

        /// <summary>
        /// Sends str as raw UTF-8 bytes like Ready_cancel, but decodes the reply with
        /// ExtractReceiveBytes as a code 21 response checked against amount. An encoding failure
        /// reports the same CANCEL_CMD_CREATION_FAIL code as Ready_cancel.
        /// </summary>
        private Result QR_Sekeh(Connection connect, string str, string amount) {
            byte[] senddata = null;
            Result retValue = new Result();
            try {
                senddata = Encoding.UTF8.GetBytes(str);
            } catch (Exception) {
                retValue.ReturnCode = (int)Result.return_codes.CANCEL_CMD_CREATION_FAIL;
                return retValue;
            }

            if (Connection.POSPC_CommunicationType.ToUpper() == ("TCP/IP").ToUpper()) {
                try {
                    try {
                        synchronousClient.SendClient(senddata);
                    } catch (Exception) {
                        synchronousClient.ShutDown();
                        retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_SENDING_FAIL;
                        return retValue;
                    }
                } catch (Exception Exp) {
                    str = Exp.Message.ToString();
                    retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_INITIALIZE_FAIL;
                    return retValue;
                }
                try {
                    byte[] receiveBuffer = new byte[1024];
                    int sizeReceive = synchronousClient.GetClient(receiveBuffer);
                    if (sizeReceive == 0) {
                        synchronousClient.ShutDown();
                        retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_READ_FAIL;
                        return retValue;
                    }
                    byte[] response = new byte[sizeReceive];
                    for (int i = 0; i < sizeReceive; i++) {
                        response[i] = receiveBuffer[i];
                    }
                    // The process code is fixed at 21 whatever str contains, and amount is passed
                    // through unchanged.
                    retValue = ExtractReceiveBytes(response, "21", amount);

                } catch (System.Exception) {
                    synchronousClient.ShutDown();
                    retValue.ReturnCode = (int)Result.return_codes.TCP_SOCKET_READ_FAIL;
                    return retValue;
                }//END try-catch
            } else {
                // The port is chosen and opened as in Ready_cancel: the shared port is reused if
                // present, otherwise a new local one is built from PC_PORT.
                SerialPort port = new SerialPort();
                try {
                    if (Connection.POS_Serial_Port != null) {
                        port = Connection.POS_Serial_Port;
                        if (!Connection.POS_Serial_Port.IsOpen) {
                            port.Open();
                        }
                    } else {
                        port.PortName = Connection.PC_PORT.PortName;
                        port.BaudRate = Connection.PC_PORT.BaudRate;
                        port.Parity = Connection.PC_PORT.Parity;
                        port.DataBits = Connection.PC_PORT.DataBits;
                        port.StopBits = Connection.PC_PORT.StopBits;
                        port.Handshake = Handshake.None;
                        port.WriteTimeout = 15000;
                        port.ReadTimeout = Connection.PC_PORT.ReadTimeout;
                        port.Open();
                    }
                } catch (System.InvalidOperationException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_IS_NOT_OPEN);
                    return retValue;
                } catch (System.ArgumentOutOfRangeException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_2);
                    return retValue;
                } catch (System.ArgumentException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_3);
                    return retValue;
                } catch (System.IO.IOException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_FAILSAFE);
                    return retValue;
                } catch (UnauthorizedAccessException) {
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_NOT_FAIL);
                    return retValue;
                } // end of exceptions

                try {
                    port.Write(senddata, 0, senddata.Length);
                } catch (ArgumentNullException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_WRITE_FIRST_ARG);
                    return retValue;
                } catch (InvalidOperationException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_IS_NOT_OPEN);
                    return retValue;
                } catch (ArgumentOutOfRangeException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_2);
                    return retValue;
                } catch (ArgumentException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_3);
                    return retValue;
                } catch (TimeoutException) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_WRITE_TIMEOUT);
                    return retValue;
                } // end of exceptions

                try {
                    int rxcount = 0;
                    TimeSpan tsp = new TimeSpan(0, 0, 0, 0, port.ReadTimeout);
                    DateTime lastReceived = DateTime.Now;
                    Stopwatch timer = new Stopwatch();
                    timer.Start();


                    // The reply is collected with the 20 ms stable-count rule and a 30-second cap.
                    while (timer.Elapsed.TotalSeconds < (double)30) {
                        try {
                            int beforesleep = rxcount;
                            System.Threading.Thread.Sleep(20);
                            rxcount = port.BytesToRead;
                            if (rxcount == beforesleep && rxcount != 0)
                                break;
                        } catch (System.IO.IOException) {
                            SerialPortClose(port);
                            retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                            return retValue;
                        } catch (InvalidOperationException) {
                            SerialPortClose(port);
                            retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                            return retValue;
                        }
                    }
                    if (rxcount == 0) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ_TIMEOUT);
                        return retValue;
                    }

                    byte[] response = new byte[rxcount];
                    try {
                        port.Read(response, 0, rxcount);
                    } catch (ArgumentNullException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_READ_FIRST_ARG);
                        return retValue;
                    } catch (InvalidOperationException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                        return retValue;
                    } catch (ArgumentOutOfRangeException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_2);
                        return retValue;
                    } catch (ArgumentException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_INVALID_SPCL_ARG_3);
                        return retValue;
                    } catch (TimeoutException) {
                        SerialPortClose(port);
                        retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ_TIMEOUT);
                        return retValue;
                    } // end of exceptions
                    // The port is closed before ExtractReceiveBytes runs; a parse exception
                    // reaches the catch below, which calls SerialPortClose again and reports
                    // COM_PORT_ERROR_READ.
                    SerialPortClose(port);
                    retValue = ExtractReceiveBytes(response, "21", amount);
                } catch (Exception) {
                    SerialPortClose(port);
                    retValue.ReturnCode = ((int)Result.return_codes.COM_PORT_ERROR_READ);
                    return retValue;
                }//END try-catch
            }//END else

            // IS_FATAL_ERROR is consulted only for codes other than TRANAS_IS_SUCCESSFUL, so a
            // successful reply never shuts the client down here.
            if (Connection.POSPC_CommunicationType.ToUpper() == ("TCP/IP").ToUpper()) {
                if (retValue.ReturnCode != (int)Result.return_codes.TRANAS_IS_SUCCESSFUL &&
                    IS_FATAL_ERROR((Result.return_codes)retValue.ReturnCode)) {
                    synchronousClient.ShutDown();
                }
            }
            return retValue;
        }//End of QR_Sekeh
    }//End class
}//End of Namespace
