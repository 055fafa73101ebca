/*
 * Builds the binary request packets that a PC sends to a POS terminal, and checks a bank's
 * composite invoice numbers. Each public generatePacket method allocates a zeroed buffer and
 * passes it through three steps. generatePacketHeader writes the two-byte main type and two-byte
 * subtype and moves the write index to 16. One body writer then appends ASCII fields separated by
 * 0x1c bytes. generatePacketFinish stores the body length in bytes 0–3, appends a 20-byte SHA-1
 * digest and trims the buffer. All steps share one ref index, so the header must run first and the
 * finish step last. The invoice validator is a separate path that parses the number and recomputes
 * its two check digits.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PcPosClassLibrary
{
    // پیام های ارسالی و دریافتی از پوز با سریال پینپد - و با اتصال یواس بی
    //در اسکرین شات های مستند به ارسال پیام گفته شده .یو اس بی نودستلاین و حروف بزرگ
    internal class MessagePcPos
    {
        /// <summary>
        /// Shared ASCII encoder for every text field. ASCII gives one byte per character, so
        /// several writers below use the string Length as the byte count.
        /// </summary>
        ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

        // جستجوی قبض در تجارت الکترونیک
        // فاکتورهای جستجو : آخرین قبض , جستجو با فاکتور خاص
        // بدست آوردن فاکتوربعدی برای پرداخت بیشتر
        //Inquiry COMMAND priority : 1)Last bill 2)Special bill

        private void getMellatInvoiceNumbers(
                                                string accountNumber,
                                                string serial,
                                                string amount,
                                                string mellatInvoiceNumber,
                                                ref string Algorithm_2_InvoiceNumber,
                                                ref string Algorithm_3_InvoiceNumber)
        {
            // Weighted checksum over decimal digits, read right to left. Serial digits take
            // weights[14] down to weights[0] (53 … 3, up to 15 digits). Account digits take
            // weights[10] down to weights[1] (37 … 5, up to 10 digits). Amount digits take
            // weights[16] down to weights[2] (61 … 7, up to 15 digits). Extra leading digits are
            // ignored, and any non-digit makes int.Parse throw. Example: serial "12", account "3",
            // amount "5" give 2*53+1*47=153, 3*37=111 and 5*61=305.
            int[] weights = { 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37, 41, 43, 47, 53, 59, 61 };
            int serialMult = 0;
            int accountNumberMult = 0;
            int amountMult = 0;
            int index = serial.Length - 1;
            for (int i = weights.Length - 3; i >= 0 && index >= 0; i--, index--)
            {
                serialMult += weights[i] * int.Parse(serial[index].ToString());
            }
            index = accountNumber.Length - 1;
            for (int i = weights.Length - 7; i >= 1 && index >= 0; i--, index--)
            {
                accountNumberMult += weights[i] * int.Parse(accountNumber[index].ToString());
            }

            index = amount.Length - 1;
            for (int i = weights.Length - 1; i >= 2 && index >= 0; i--, index--)
            {
                amountMult += weights[i] * int.Parse(amount[index].ToString());
            }
            // Check digits are the sum modulo 99, padded to two characters, so they range from 00
            // to 98. In the example, cd2 = 264 % 99 = 66 and cd3 = 569 % 99 = 74. Only the second
            // value depends on the amount.
            string cd2 = ((serialMult + accountNumberMult) % 99).ToString().PadLeft(2, '0');
            string cd3 = ((serialMult + accountNumberMult + amountMult) % 99).ToString().PadLeft(2, '0');
            // Each candidate is the account, one dash, then the serial with the two check digits
            // appended directly, so the example gives "3-1266" and "3-1274".
            Algorithm_2_InvoiceNumber = accountNumber + "-" + serial + cd2;
            Algorithm_3_InvoiceNumber = accountNumber + "-" + serial + cd3;
        }

        /// <summary>
        /// Splits a candidate into account and serial. It rejects input longer than 30 characters,
        /// input that does not split into exactly two parts on '-', and a second part shorter than
        /// three characters. The last two characters of the second part are dropped as the check
        /// digits. Example: "3-1266" yields account "3" and serial "12". The ref values are
        /// assigned only on success.
        /// </summary>
        private bool InvoiceNumberMellatParser(string InvoiceNumber, ref string AccountNumber, ref string SerialNumber)
        {
            if (InvoiceNumber.Length > 30)
                return false;
            var values = InvoiceNumber.Split(new char[] { '-' });
            if (values.Length != 2)
                return false;
            var serialLength = values[1].Length ;
            if(serialLength < 3)
                return false;
            AccountNumber = values[0].ToString();
            SerialNumber = values[1].Substring(0, serialLength - 2).ToString();
            return true;
        }

        /// <summary>
        /// Checks validness of complex invoice number of mellat bank ("0000-112233-44") by two algorithms 
        /// </summary>
        /// <param name="InvoiceNumber">Complex Invoice Number to validate. it must be "0000-112233-44". "0000" is account number and "112233"is serial number without "44" as check digit</param>
        /// <param name="amount">Amount of bill. This is used to calculate check digits of generated invoice number</param>
        /// <returns></returns>
        public bool InvoiceNumberMellatValidator(string InvoiceNumber, string amount)
        {
            // if invoice number is not is standard format returns false 
            string accountNumber = "", serialNumber="";

            // On a format failure, false is returned before any checksum runs, so input the parser
            // rejects never reaches int.Parse in getMellatInvoiceNumbers.
            bool result =InvoiceNumberMellatParser(InvoiceNumber, ref accountNumber, ref serialNumber);
            if (!result )
            {
                return result;
            }
            //compute the expected invoice numbers
            string algo2 = "", algo3 = "";
            // Rebuilds both candidates from the parsed account and serial, then accepts the input
            // only if it equals one of them exactly. string.Equals here is an ordinal,
            // case-sensitive comparison.
            getMellatInvoiceNumbers(accountNumber, serialNumber, amount, InvoiceNumber, ref algo2, ref algo3);
            //return the validness of compulated Invoice Number
            return (algo3.Equals(InvoiceNumber) || algo2.Equals(InvoiceNumber));
        }

        //end of bill serach mellat


        //وضعیت تجارت الکترونیک
        // تفکیک حروف مربوط به ورودی و خروجی
        //Get messageTypeString and convert it to bytes in Output
        //and converts messageTypeString to message type enum in input

        private void generatePacketHeader(ref int index, ref byte[] packet, MessageTypes messageType)
        {
            // Convert messageType to messageMainType

            MessageMainType messageMainType;
            // Maps each message type to a protocol main type and a two-byte subtype. Some pairs
            // repeat: Banking_Sale and MultiPaymentSale both give TransactionRequest with 0x45
            // 0x70, and Finish uses the same subtype under the Finished main type. Types not
            // listed fall to main type None with subtype 0x00 0x00.
            byte[] messageSubType = new byte[2];
            switch (messageType)
            {
                case MessageTypes.GeneralReport:
                    messageMainType = MessageMainType.POSReport;
                    messageSubType = new byte[2] { 0x50, 0x51 };
                    break;
                case MessageTypes.Banking_Sale:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x45, 0x70 };
                    break;
                case MessageTypes.Banking_Kipaad_Sale:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x45, 0x80 };
                    break;
                case MessageTypes.PCCancel:
                    messageMainType = MessageMainType.PCCancel;
                    messageSubType = new byte[2] { 0x01, 0x70 };
                    break;

                // کارت هدیه
                //غرفه کارت هدیه
                case MessageTypes.Evoucher:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x52, 0x76 };
                    break;

                //Balance Enquiry مانده حساب
                case MessageTypes.BalanceEnquiry:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x59, 0x62 };
                    break;

                //پرداخت قبض
                case MessageTypes.BillPayment:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x4C, 0x62 };
                    break;
                case MessageTypes.Finish:
                    messageMainType = MessageMainType.Finished;
                    messageSubType = new byte[2] { 0x45, 0x70 };
                    break;
                //بیمه
                case MessageTypes.Insurance:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x50, 0x52 };
                    break;
                // فروش چندگانه
                case MessageTypes.MultiPaymentSale:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x45, 0x70 };
                    break;
                // بررسی فاکتور دریافتی
                case MessageTypes.InqUniqInvNum:
                    messageMainType = MessageMainType.Inquiry;
                    messageSubType = new byte[2] { 0x70, 0x74 };
                    break;
                case MessageTypes.InqLastTran:
                    messageMainType = MessageMainType.Inquiry;
                    messageSubType = new byte[2] { 0x70, 0x71 };
                    break;
                case MessageTypes.InqSeqNum:
                    messageMainType = MessageMainType.Inquiry;
                    messageSubType = new byte[2] { 0x70, 0x72 };
                    break;
                case MessageTypes.InqDate:
                    messageMainType = MessageMainType.Inquiry;
                    messageSubType = new byte[2] { 0x70, 0x73 };
                    break;
                //آگاهی از وضعیت پوز
                case MessageTypes.POSStatus:
                    messageMainType = MessageMainType.Inquiry;
                    messageSubType = new byte[2] { 0x80, 0x81 };
                    break;
                //استعلام فاکتور-- اینکوآری
                case MessageTypes.InqFactor:
                    messageMainType = MessageMainType.Inquiry;
                    messageSubType = new byte[2] { 0x70, 0x75 };
                    break;
                case MessageTypes.AmniatGhazai:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x50, 0x53 };
                    break;
                // To print a receipt
                case MessageTypes.PrintReceipt:
                    messageMainType = MessageMainType.PrintReceipt;
                    messageSubType = new byte[2] { 0x00, 0x00 };
                    break;
                case MessageTypes.PartedSalse:
                   messageMainType = MessageMainType.TransactionRequest;
                   messageSubType = new byte[2] { 0x50, 0x54 };
                    break;

                case MessageTypes.PartedConfirm:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x50, 0x55 };
                    break;

                case MessageTypes.PartedReverse:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x50, 0x56 };
                    break;
                // added for supporting Avand Bank
                case MessageTypes.Avand:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x45, 0x91 };
                    break;
                // added for supporting Avand Bank
                case MessageTypes.AvandImmediate:
                    messageMainType = MessageMainType.TransactionRequest;
                    messageSubType = new byte[2] { 0x45, 0x92 };
                    break;
                case MessageTypes.AccessibilityCheck:
                    messageMainType = MessageMainType.PosCheck;
                    messageSubType = new byte[2] { 0xff, 0xfe };
                    break;
                default:
                    messageMainType = MessageMainType.None;
                    messageSubType = new byte[2] { 0x00, 0x00 };
                    break;
            }
            // Header layout: bytes 0–3 hold the body length, written later by
            // generatePacketFinish. Bytes 4–5 hold the main type in big-endian order and bytes 6–7
            // the subtype. Bytes 8–15 keep the zeros of the freshly allocated buffer. The incoming
            // index is ignored and ends at 16, where the body writer starts.
            byte[] main = MainTypeToBytes(messageMainType);
            index = 4;
            Array.Copy(main, 0, packet, index, 2);
            index += 2;
            Array.Copy(messageSubType, 0, packet, index, 2);
            index = 16;

        }


        //تسویه خودکار
        //مانده گیری کارت هدیه
        //تجارت الکترونیک و کارت هدیه--غرفه کارت هدیه--مانده حساب
        //Handling DataType To Create Packet By Types

        private void generatePacketMainDataFinancial(ref int index, ref byte[] packet, SendData tranData)
        {
            // Records whether an accounts field was written. This changes how many empty-field
            // separators are needed before the invoice, Mellat ID, company and AmniatGhazai
            // fields.
            bool hasMoreData = false;
            // Price is written as unpadded decimal text.
            string amount = Convert.ToString(tranData.Price);

            // format voucher amount correctly for a request
            if (tranData.MessageType == MessageTypes.Evoucher)
            {
                // For vouchers the price is a code: 1, 2, 5, 10 and 50 become 10000, 20000, 50000,
                // 100000 and 500000. Any other price is sent as its own decimal text.
                if (tranData.Price == 1)
                    amount = "10000";
                else if (tranData.Price == 2)
                    amount = "20000";
                else if (tranData.Price == 5)
                    amount = "50000";
                else if (tranData.Price == 10)
                    amount = "100000";
                else if (tranData.Price == 50)
                    amount = "500000";
            }

            // These four ASCII characters open the body: "1234" for GeneralReport, "1245" for the
            // listed sale types and "0000" for all others. Exactly 4 bytes are copied, so each
            // value must stay four characters long.
            string additionalDataLength;
            if (tranData.MessageType == MessageTypes.GeneralReport)
                additionalDataLength = "1234";
            else if (tranData.MessageType == MessageTypes.Banking_Sale ||
                tranData.MessageType == MessageTypes.MultiPaymentSale ||
                tranData.MessageType == MessageTypes.Insurance ||
                tranData.MessageType == MessageTypes.Banking_Kipaad_Sale ||
                tranData.MessageType == MessageTypes.PartedSalse ||
                tranData.MessageType == MessageTypes.PartedConfirm ||
                tranData.MessageType == MessageTypes.PartedReverse ||
                tranData.MessageType == MessageTypes.Avand ||
                tranData.MessageType == MessageTypes.AvandImmediate)
                additionalDataLength = "1245";
            else
                additionalDataLength = "0000";


            Buffer.BlockCopy(encoding.GetBytes(additionalDataLength), 0, packet, index, 4);
            index = index + 4;

            // add operator for voucher message
            if (tranData.MessageType == MessageTypes.Evoucher)
            {
                // Vouchers carry a four-character operator code right after that field: "9912" for
                // operator 1 and "9935" for operator 2. The index moves 4 bytes even for any other
                // operator value, which leaves four zero bytes in that slot.
                if (tranData.VoucherOperator == 1)
                {
                    additionalDataLength = "9912";
                    Buffer.BlockCopy(encoding.GetBytes(additionalDataLength), 0, packet, index, 4);
                }
                else if (tranData.VoucherOperator == 2)
                {
                    additionalDataLength = "9935";
                    Buffer.BlockCopy(encoding.GetBytes(additionalDataLength), 0, packet, index, 4);
                }

                index = index + 4;
            }

            // From here the body is positional. Fields are separated by 0x1c bytes that are
            // written even when a field is empty, so the receiver locates fields by counting
            // separators. The order is amount, bill ID, bill payment ID, then sequence number. The
            // bill fields are filled only for BillPayment, and the sequence number only for
            // PartedConfirm and PartedReverse.
            packet[index++] = 0x1c;//Seperator is 0x1c
            Buffer.BlockCopy(encoding.GetBytes(amount), 0, packet, index, encoding.GetBytes(amount).Length);

            index = index + encoding.GetBytes(amount).Length;
            packet[index++] = 0x1c;

            if (tranData.MessageType == MessageTypes.BillPayment)
            {
                Buffer.BlockCopy(encoding.GetBytes(tranData.BillId), 0, packet, index, encoding.GetBytes(tranData.BillId).Length);
                index = index + encoding.GetBytes(tranData.BillId).Length;
            }
            packet[index++] = 0x1c;
            if (tranData.MessageType == MessageTypes.BillPayment)
            {
                Buffer.BlockCopy(encoding.GetBytes(tranData.BillPaymentId), 0, packet, index, encoding.GetBytes(tranData.BillPaymentId).Length);
                index = index + encoding.GetBytes(tranData.BillPaymentId).Length;
            }
            packet[index++] = 0x1c;
            if (tranData.MessageType == MessageTypes.PartedConfirm || tranData.MessageType == MessageTypes.PartedReverse)
            {
                Buffer.BlockCopy(encoding.GetBytes(tranData.SeqNumber), 0, packet, index, tranData.SeqNumber.Length);
                index = index + tranData.SeqNumber.Length;
            }

            packet[index++] = 0x1c;
            // Later fields are written only for the remaining types. Bill payment, voucher,
            // balance enquiry, general report, PC cancel and finish messages end after the
            // separator that follows the sequence number.
            if (tranData.MessageType != MessageTypes.BillPayment &&
                tranData.MessageType != MessageTypes.Evoucher &&
                tranData.MessageType != MessageTypes.BalanceEnquiry && tranData.MessageType != MessageTypes.GeneralReport && tranData.MessageType != MessageTypes.PCCancel
                && tranData.MessageType != MessageTypes.Finish)
            {
                // Insurance adds one more separator and the insurance ID, then returns before the
                // timeout and all later fields.
                if (tranData.MessageType == MessageTypes.Insurance)
                {
                    packet[index++] = 0x1c;//for local data id lenght
                    Buffer.BlockCopy(encoding.GetBytes(tranData.InsuranceId.ToString()), 0, packet, index, tranData.InsuranceId.ToString().Length);
                    index = index + tranData.InsuranceId.ToString().Length;
                    return;
                }
                // added to support Avand
                else if (tranData.MessageType == MessageTypes.AvandImmediate)
                {
                    // AvandImmediate adds three fields, separated by 0x1c: product ID (left empty
                    // when blank), count and action, with the last two rendered as text.
                    packet[index++] = 0x1c;
                    if (tranData.AvandProductId != "")
                    {
                        Buffer.BlockCopy(encoding.GetBytes(tranData.AvandProductId), 0, packet, index, tranData.AvandProductId.Length);
                        index = index + tranData.AvandProductId.Length;
                    }
                    packet[index++] = 0x1c;
                    Buffer.BlockCopy(encoding.GetBytes(tranData.AvandCount.ToString()), 0, packet, index, tranData.AvandCount.ToString().Length);
                    index = index + tranData.AvandCount.ToString().Length;
                    packet[index++] = 0x1c;
                    Buffer.BlockCopy(encoding.GetBytes(tranData.AvandAction.ToString()), 0, packet, index, tranData.AvandAction.ToString().Length);
                    index = index + tranData.AvandAction.ToString().Length;
                }
                packet[index++] = 0x1c;

                // Timeout is written as decimal text only when positive. A zero or negative
                // timeout leaves the field empty, but its separator is still written.
                if (tranData.TimeOut > 0)
                {
                    Buffer.BlockCopy(encoding.GetBytes(tranData.TimeOut.ToString()), 0, packet, index, tranData.TimeOut.ToString().Length);
                    index = index + tranData.TimeOut.ToString().Length;

                }

                //اطلاعات شماره حساب
                if (tranData.Accounts != "")
                {

                    // After the timeout the optional fields are, in order: accounts, invoice
                    // number, Mellat ID, insurance company ID and AmniatGhazai. A field is written
                    // only when non-empty. Before it, the code emits the separators of every
                    // earlier empty field in this list, so its position stays correct. Example:
                    // with only CompanyID set, four 0x1c bytes follow the timeout, then the
                    // company ID.
                    packet[index++] = 0x1c;//Seperator is 0x1c
                    hasMoreData = true;

                    string accs = tranData.Accounts;
                    Buffer.BlockCopy(encoding.GetBytes(accs), 0, packet, index, accs.Length);
                    index = index + accs.Length;

                }

                //شماره فاکتور
                if (tranData.InvoiceNumber != "")
                {
                    // With no accounts written, the first separator stands for the empty accounts
                    // field and the second opens the invoice field. Example: accounts "A" and
                    // invoice "B" give 0x1c A 0x1c B.
                    if (!hasMoreData)
                        packet[index++] = 0x1c;//Seperator is 0x1c

                    packet[index++] = 0x1c;

                    Buffer.BlockCopy(encoding.GetBytes(tranData.InvoiceNumber), 0, packet, index, tranData.InvoiceNumber.Length);
                    index = index + tranData.InvoiceNumber.Length;
                }
                else if (tranData.MellatID != "")
                {
                    // Mellat ID is sent only when the invoice number is empty. The extra separator
                    // leaves the invoice field empty, so the Mellat ID lands in the field after
                    // it.
                    if (!hasMoreData)
                        packet[index++] = 0x1c;//Seperator is 0x1c

                    packet[index++] = 0x1c;
                    packet[index++] = 0x1c;
                    Buffer.BlockCopy(encoding.GetBytes(tranData.MellatID), 0, packet, index, tranData.MellatID.Length);
                    index = index + tranData.MellatID.Length;
                }

                //شماره شرکت بیمه
                if (tranData.CompanyID != "")
                {
                    // When no Mellat ID was written, this first emits the separator for its empty
                    // slot. If the invoice is also empty, it adds the invoice separator, plus the
                    // accounts separator when no accounts were written.
                    if (tranData.MellatID == "")
                    {
                        packet[index++] = 0x1c;//Seperator is 0x1c

                        if (tranData.InvoiceNumber == "")
                        {
                            if (!hasMoreData)
                                packet[index++] = 0x1c;//Seperator is 0x1c

                            packet[index++] = 0x1c;
                        }
                    }


                    packet[index++] = 0x1c;
                    Buffer.BlockCopy(encoding.GetBytes(tranData.CompanyID), 0, packet, index, tranData.CompanyID.Length);
                    index = index + tranData.CompanyID.Length;

                }

                // Uses the same catch-up logic one field later: a separator for an empty company
                // slot is added before the Mellat ID, invoice and accounts catch-up.
                if (tranData.AmniatGhazai != "")
                {
                    if (tranData.CompanyID == "")
                        packet[index++] = 0x1c;
                    if (tranData.MellatID == "")
                    {
                        packet[index++] = 0x1c;//Seperator is 0x1c

                        if (tranData.InvoiceNumber == "")
                        {
                            if (!hasMoreData)
                                packet[index++] = 0x1c;//Seperator is 0x1c

                            packet[index++] = 0x1c;
                        }

                    }
                    packet[index++] = 0x1c;
                    Buffer.BlockCopy(encoding.GetBytes(tranData.AmniatGhazai), 0, packet, index, tranData.AmniatGhazai.Length);
                    index = index + tranData.AmniatGhazai.Length;
                }
            }

        }

        /// <summary>
        /// Inquiry body: sequence number, 0x1c, time, 0x1c, invoice number. Each value is optional
        /// but both separators are written, so an all-empty inquiry body is two 0x1c bytes. The
        /// three strings must be non-null, since Length is read on each.
        /// </summary>
        private void generatePacketMainDataIquiry(ref int index, ref byte[] packet, SendData tranData)
        {
            //DataBuffer
            // شماره توالی در پیام پاسخ برای قبض های چندگانه بر گردانده می شود - فاکتورهای چندگانه
            if (tranData.SeqNumber.Length > 0)
            {
                Buffer.BlockCopy(encoding.GetBytes(tranData.SeqNumber), 0, packet, index, tranData.SeqNumber.Length);
                index = index + tranData.SeqNumber.Length;
            }
            packet[index++] = 0x1c;
            //اطلاعات زمان پیام

            if (tranData.Time.Length > 0)
            {
                Buffer.BlockCopy(encoding.GetBytes(tranData.Time), 0, packet, index, tranData.Time.Length);
                index = index + tranData.Time.Length;
            }

            packet[index++] = 0x1c;

            //شماره فاکتور
            if (tranData.InvoiceNumber.Length > 0)
            {
                Buffer.BlockCopy(encoding.GetBytes(tranData.InvoiceNumber), 0, packet, index, tranData.InvoiceNumber.Length);
                index = index + tranData.InvoiceNumber.Length;
            }
        }

        /// <summary>
        /// Receipt body: the bitmap length as decimal ASCII text, one 0x1c separator, then the raw
        /// bitmap bytes. Example: a 3000-byte bitmap is sent as "3000", 0x1c and the 3000 bytes, so
        /// the body is 3005 bytes.
        /// </summary>
        private void generatePacketMainDataReceipt(ref int index, ref byte[] packet, SendData tranData)
        {
            Buffer.BlockCopy(encoding.GetBytes(tranData.BitMapData.Length.ToString()), 0, packet, index, tranData.BitMapData.Length.ToString().Length);
            index = index + tranData.BitMapData.Length.ToString().Length;
            packet[index++] = 0x1c;//Seperator is 0x1c

            Buffer.BlockCopy(tranData.BitMapData, 0, packet, index, tranData.BitMapData.Length);
            index = index + tranData.BitMapData.Length;
        }

        // پدر سایز پیام

        //.اضافه کردن سایزپیام و هش پیام به بسته ارسالی

        public byte[] generatePacketFinish(int length, byte[] packet)
        {
            // The incoming length is the final write index, which covers header plus body.
            // Subtracting the 16-byte header gives the body length stored in bytes 0–3.
            length = length - 16; // minus 16 bate header message
            // The body length is stored as a 32-bit big-endian value, split into two 16-bit
            // halves. Example: for 70000, 70000 / 65536 = 1 gives bytes 0 and 1 as 0 and 1. Then
            // 70000 % 65536 = 4464 gives bytes 2 and 3 as 17 and 112.
            int Reminder = (length) / 65536;
            packet[0] = (byte)(Reminder / 256);
            packet[1] = (byte)(Reminder % 256);
            Reminder = (length) % 65536;
            packet[2] = (byte)(Reminder / 256);
            packet[3] = (byte)(Reminder % 256);

            // The digest is computed after the length bytes are set, so it covers the full header
            // and body. It is written directly after them.
            addDigestToPacket(packet, length + 16);

            // Returns a copy sized exactly to header plus body plus the 20 digest bytes, dropping
            // the unused tail of the working buffer.
            byte[] temp = new byte[(length) + 16 + 20];
            Array.Copy(packet, temp, length + 16 + 20);
            return temp;
        }
        /// <summary>
        /// Financial packets use a 1024-byte working buffer. Header, body and the 20-byte digest
        /// must fit in it, or a copy or indexed write throws.
        /// </summary>
        public byte[] generatePacket(SendData tranData)
        {
            int index = 0;
            byte[] packet = new byte[1024];

            generatePacketHeader(ref index, ref packet, tranData.MessageType);
            generatePacketMainDataFinancial(ref index, ref packet, tranData);

            return generatePacketFinish(index, packet);
        }
        /// <summary>
        /// Inquiry packets share the header and finish steps with generatePacket and differ only in
        /// the body writer.
        /// </summary>
        public byte[] generatePacketInquiry(SendData tranData)
        {
            int index = 0;
            byte[] packet = new byte[1024];

            generatePacketHeader(ref index, ref packet, tranData.MessageType);
            generatePacketMainDataIquiry(ref index, ref packet, tranData);

            return generatePacketFinish(index, packet);
        }


        /// <summary>
        /// The receipt buffer is 64 KiB plus 512 bytes. This leaves room for a bitmap near 64 KiB
        /// together with the header, its length text, the separator and the digest.
        /// </summary>
        public byte[] generatePacketReceipt(SendData tranData)
        {
            int index = 0;
            byte[] packet = new byte[1024 * 64 + 512];

            generatePacketHeader(ref index, ref packet, tranData.MessageType);
            generatePacketMainDataReceipt(ref index, ref packet, tranData);

            return generatePacketFinish(index, packet);
        }
        //ایجاد بسته ارسالی - هش پیام و شماره پیام

        /// <summary>
        /// این متد برای ایجاد بسته سازی به کار می رود 
        /// </summary>
        /// <param name="packet">بسته</param>
        /// <param name="length">طول بسته</param>
        public void addDigestToPacket(byte[] packet, int length)
        {
            // برای ایجاد هش رمز گذاری بین دو طرف از این کد استفاده می شود

            SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
            // Computes SHA-1 over the first length bytes and writes the 20-byte result starting at
            // offset length. The array therefore needs at least length + 20 bytes. A new provider
            // is created on each call.
            Buffer.BlockCopy(sha.ComputeHash(packet, 0, length), 0, packet, length, 20);
        }
        //نسخه باینری-- بررسی خصوصیت داده-- بازگشت تابع گرفتن نوع اطلاعات

        /// <summary>
        /// برای گرفتن اطلاعات بایتی به صورت روبرو بایت 
        /// </summary>
        /// <param name="bytes">اطلاعات</param>
        /// <param name="startIndex">نقظه شروع</param>
        /// <returns></returns>
        public static MessageMainType GetMainTypeFromBytes(byte[] bytes, int startIndex)
        {
            // Reads two bytes at startIndex as a big-endian unsigned 16-bit value and casts it to
            // MessageMainType. Reversing on little-endian hosts makes the result independent of
            // host byte order. A value with no matching enum member still casts without error.
            byte[] type = new byte[2];
            Array.Copy(bytes, startIndex, type, 0, 2);

            // چک کردن خصوصیت داده از بایت 
            // اضافه کردن شرح برای هر کدام ازاین شمارشی ها در پین پد
            if (BitConverter.IsLittleEndian)
                Array.Reverse(type);

            return (MessageMainType)(BitConverter.ToUInt16(type, 0));
        }


        // برای تبدیل به بایت  نه دستلاین
        public static byte[] MainTypeToBytes(MessageMainType type)
        {
            // Inverse of GetMainTypeFromBytes: returns the type as a 16-bit value in big-endian
            // order, which is the form generatePacketHeader copies into header bytes 4–5.
            byte[] bytes = BitConverter.GetBytes((ushort)type);
            // تغییر نوع داده از نه دستلاین به یواس بی
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

    }

}
