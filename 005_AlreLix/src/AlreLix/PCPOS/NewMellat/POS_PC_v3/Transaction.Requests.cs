/*
 * Request builders of the Transaction class for the POS-PC link, together with a CRC helper. Each
 * public request method fills a TransInfo with a fixed or given process code and the caller's
 * values, with an empty PcID replaced by "1". It then hands that TransInfo and connectInfo to
 * RunTransaction or RunGetCardTransaction, or delegates straight to Ready_cancel or QR_Sekeh.
 * Connection exposes serial and TCP settings as instance properties backed by static fields, so
 * all Connection objects share one configuration. CRCTool computes CRCs with table-driven and
 * bit-serial methods once Init has chosen the parameters.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;

namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    public partial class Transaction
    {
        /// <summary>
        /// One entry of a multi-payment: an account, its share of the amount and a payer id, all
        /// kept as strings.
        /// </summary>
        public struct MultiPaymentReqDataSet
        {
            public string AccountID;
            public string Amount;
            public string PayerID;
        }

        /// <summary>
        /// Its instance properties only forward to the static fields below, so setting a value
        /// through any instance changes it for every user of Connection.
        /// </summary>
        public class Connection
        {
            public class SerialInfo
            {
                /// <summary>
                /// The defaults are COM1, 9600 baud, 8 data bits and one stop bit. Parity has no
                /// initializer, so it starts as the enum's zero value, Parity.None.
                /// </summary>
                public string PortName = "COM1";
                public int BaudRate = 9600;
                public Parity Parity;
                public int DataBits = 8;
                public StopBits StopBits = StopBits.One;
                public int ReadTimeout = 1000 * 60 * 3; //3 minutes
            }

            public class TcpIpInfo
            {
                /// <summary>
                /// The default endpoint is port 1024 on the local loopback address.
                /// </summary>
                public string IP = "127.0.0.1";
                public int PORT = 1024;
                public int ReadTimeout = 1000 * 60 * 3; //3 minutes
            }

            /// <summary>
            /// The link selector is kept as text and starts as "SERIAL".
            /// </summary>
            public static string POSPC_CommunicationType = "SERIAL";

            public static SerialInfo PC_PORT = new SerialInfo();
            public static TcpIpInfo POS_IpPort = new TcpIpInfo();


            public string CommunicationType
            {
                get => POSPC_CommunicationType;
                set => POSPC_CommunicationType = value;
            }

            public string PC_PORT_Name
            {
                get => PC_PORT.PortName;
                set => PC_PORT.PortName = value;
            }

            public int PC_PORT_BaudRate
            {
                get => PC_PORT.BaudRate;
                set => PC_PORT.BaudRate = value;
            }

            public Parity PC_PORT_Parity
            {
                get => PC_PORT.Parity;
                set => PC_PORT.Parity = value;
            }

            public int PC_PORT_DataBits
            {
                get => PC_PORT.DataBits;
                set => PC_PORT.DataBits = value;
            }

            public StopBits PC_PORT_StopBits
            {
                get => PC_PORT.StopBits;
                set => PC_PORT.StopBits = value;
            }

            public int PC_PORT_ReadTimeout
            {
                get => PC_PORT.ReadTimeout;
                set => PC_PORT.ReadTimeout = value;
            }

            public string POS_IP
            {
                get => POS_IpPort.IP;
                set => POS_IpPort.IP = value;
            }

            public int POS_PORTtcp
            {
                get => POS_IpPort.PORT;
                set => POS_IpPort.PORT = value;
            }

            public int POSPC_TCPCOMMU_SocketRecTimeout
            {
                get => POS_IpPort.ReadTimeout;
                set => POS_IpPort.ReadTimeout = value;
            }

            /// <summary>
            /// Static, so a single serial port object is shared across everything that uses
            /// Connection.
            /// </summary>
            public static SerialPort POS_Serial_Port;
        }

        /// <summary>
        /// Sends process code "04" with the total amount, the per-account list and the print flag.
        /// The barcode fields are set to empty strings rather than left null.
        /// </summary>
        public Result MultiPayment(string RequestID, string PcID, string TotalAmount,
            MultiPaymentReqDataSet[] // 20220614
                RequestList, byte PrintDetail, string MerchantadditionalData, string MerchantMsg)
        {
            // PcID must not be null, because the Length check runs before IsNullOrEmpty and would
            // throw first. An empty PcID becomes "1".
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
                PcID = "1";

            TransInfo tr = new TransInfo(); //20220614
            tr.RequestID = RequestID;
            tr.PcID = PcID;
            tr.Amount = TotalAmount;
            tr.PrintDetail = PrintDetail;
            tr.RequestList = RequestList;
            tr.MerchantMsg = MerchantMsg;
            tr.ProcessCode = "04";
            tr.MerchantadditionalData = MerchantadditionalData;
            tr.BarcodeNum = "";
            tr.BarcodeType = "";
            // connectInfo is the connection data shared by the instance. Every builder here passes
            // it unchanged.
            return RunTransaction(connectInfo, tr);
        }

        public Result Ready_Cancel(string Red) //20231226- result
        {
            // Passes straight through to Ready_cancel with the shared connectInfo. No TransInfo is
            // built.
            return Ready_cancel(connectInfo, Red);
        }

        public Result Sekeh(string Red, string amount) //20231226- result
        {
            // Passes the request and the amount straight through to QR_Sekeh with the shared
            // connectInfo.
            return QR_Sekeh(connectInfo, Red, amount);
        }

        /// <summary>
        /// Process code "14". The QR text is carried in BarcodeNum, not in the struct's EsfahanQR
        /// field, and no amount or request id is set.
        /// </summary>
        public Result EsfahanQR(string PcID, string EsfahanQR, string MerchantMsg)
        {
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
                PcID = "1";

            TransInfo tr = new TransInfo(); //20220614
            tr.PcID = PcID;
            tr.BarcodeNum = EsfahanQR;
            tr.ProcessCode = "14";
            tr.MerchantMsg = MerchantMsg;
            tr.MerchantadditionalData = "";
            tr.BarcodeType = "";
            return RunTransaction(connectInfo, tr);
        }

        /// <summary>
        /// Process code "24", carrying a request id and an amount.
        /// </summary>
        public Result Navosh_Charge_Service(string RequestID, string PcID, string Amount,
            string MerchantMsg, string MerchantadditionalData) //20220614
        {
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
                PcID = "1";

            TransInfo tr = new TransInfo(); //20220614
            tr.RequestID = RequestID;
            tr.PcID = PcID;
            tr.Amount = Amount;
            tr.ProcessCode = "24";
            tr.BarcodeNum = "";
            tr.BarcodeType = "";
            tr.MerchantMsg = MerchantMsg;
            tr.MerchantadditionalData = MerchantadditionalData;
            return RunTransaction(connectInfo, tr);
        }

        /// <summary>
        /// Process code "25", set up like "24" but without an amount.
        /// </summary>
        public Result Navosh_Inventory_Service(string RequestID, string PcID, string MerchantMsg,
            string MerchantadditionalData) //20220614
        {
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
                PcID = "1";

            TransInfo tr = new TransInfo(); //20220614
            tr.RequestID = RequestID;
            tr.PcID = PcID;
            tr.ProcessCode = "25";
            tr.BarcodeNum = "";
            tr.BarcodeType = "";
            tr.MerchantMsg = MerchantMsg;
            tr.MerchantadditionalData = MerchantadditionalData;
            return RunTransaction(connectInfo, tr);
        }

        /// <summary>
        /// Process code "26". The inquiry code travels in PayerID, and no amount or request id is
        /// set.
        /// </summary>
        public Result Ghoveh_Ghazai(string PcID, string InqueryCode)
        {
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
                PcID = "1";

            TransInfo tr = new TransInfo(); //20220614
            tr.PcID = PcID;
            tr.PayerID = InqueryCode;

            tr.ProcessCode = "26";
            tr.MerchantMsg = "";
            tr.MerchantadditionalData = "";
            tr.BarcodeNum = "";
            tr.BarcodeType = "";
            return RunTransaction(connectInfo, tr);
        }

        /// <summary>
        /// The caller chooses the process code. WaitTime and StepTR are passed on, and the request
        /// goes to RunGetCardTransaction instead of RunTransaction. Barcode fields are not set, so
        /// they stay null.
        /// </summary>
        public Result Mana(string ProcessCode, string PcID, string WaitTime, string StepTR)
        {
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
                PcID = "1";

            TransInfo tr = new TransInfo(); //20220614
            tr.PcID = PcID;
            tr.ProcessCode = ProcessCode;
            //'Mana ' Mana Version
            tr.WaitTime = WaitTime;
            tr.StepTrans = StepTR;
            tr.MerchantMsg = "";
            tr.MerchantadditionalData = "";
            return RunGetCardTransaction(connectInfo, tr);
        }

        //'Mana ' Mana Version
        public Result HashCard(string PcID, string WaitTime, string StepTR)
        {
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
                PcID = "1";

            TransInfo tr = new TransInfo(); //20220614
            tr.PcID = PcID;
            // Same card-read path as Mana, but with process code "35" fixed.
            tr.ProcessCode = "35";
            tr.WaitTime = WaitTime;
            tr.StepTrans = StepTR;
            tr.MerchantMsg = "";
            tr.MerchantadditionalData = "";
            return RunGetCardTransaction(connectInfo, tr);
        }

        /// <summary>
        /// Process code "01", with the payer id and barcode data passed through exactly as given.
        /// </summary>
        public Result DisCount_Debits_Goods_And_Service(string RequestID, string PcID, string Amount,
            string PayerID, string MerchantMsg, string MerchantadditionalData, string BarcodeNum,
            string BarcodeType) //20220614
        {
            if (PcID.Length == 0 || String.IsNullOrEmpty(PcID))
                PcID = "1";

            TransInfo tr = new TransInfo(); //20220614
            tr.RequestID = RequestID;
            tr.PcID = PcID;
            tr.Amount = Amount;
            tr.PayerID = PayerID;
            tr.ProcessCode = "01";
            tr.MerchantMsg = MerchantMsg;
            tr.BarcodeNum = BarcodeNum;
            tr.BarcodeType = BarcodeType;
            tr.MerchantadditionalData = MerchantadditionalData;
            return RunTransaction(connectInfo, tr);
        }

        /// <summary>
        /// A mix of Latin and Arabic-script punctuation, including ؟، ؛ and « ».
        /// </summary>
        private static readonly char[] Punctuation = "؟?!@#$%^&*(){}|\\<>-_=+.,~‘’“”\"':;،؛«»¸´-".ToCharArray();

        //20220614
        private struct TransInfo
        {
            /// <summary>
            /// TransInfo is a struct built with new, so any field a builder does not set stays
            /// null, or 0 for PrintDetail.
            /// </summary>
            public string ProcessCode;
            public string Amount;
            public string PayerID;
            public string AccountID;
            public string BillID;
            public string PayID;
            public string MerchantMsg;
            public string MerchantadditionalData; // 20211230
            public string ReqIDuestMsgFa;
            public string ReqIDuestMsgEn;
            public string TotalAmount;
            public string PcID;
            public MultiPaymentReqDataSet[] RequestList;
            public byte PrintDetail;
            public string RequestID;
            public string AccountSaleCreadit;
            public string ReferenceID;
            public string AutoSettle;
            public string Cancell;
            public string BarcodeNum;
            public string BarcodeType;
            public string EsfahanQR;

            public string WaitTime; //'Mana ' Mana Version
            public string StepTrans; //'Mana ' Mana Version
        }

        //'-----------------------------------------------------------

        //'CRC CCITT 

        //'-----------------------------------------------------------
        private class CRCTool
        {
            /// <summary>
            /// Chooses one of three parameter sets in Init.
            /// </summary>
            public enum CRCCode
            {
                CRC_CCITT = 0,
                CRC16 = 1,
                CRC32 = 2 //04C11DB7
            }

            /// <summary>
            /// The field defaults match CRC_CCITT, but crcmask, crchighbit, both init forms and the
            /// table are filled only by Init. Init must therefore run before any CRC method, or
            /// every result is 0.
            /// </summary>
            private int order = 16;
            private ulong polynom = 0x1021;
            private int direct = 1;
            private ulong crcinit = 0xffff;
            /// <summary>
            /// Indexed by a byte value. Each entry is that byte already divided through the
            /// polynomial.
            /// </summary>
            private ulong[] crctab = new ulong[256];
            private ulong crcmask, crchighbit;
            /// <summary>
            /// The initial register value is kept in two forms. The direct form is used by the
            /// methods that feed bytes into the top of the register. The nondirect form is used by
            /// the augmented methods that shift message bits in and then flush order zero bits.
            /// </summary>
            private ulong crcinit_direct, crcinit_nondirect;
            private ulong crcxor = 0;
            /// <summary>
            /// refin reflects each input byte and refout reflects the final register. Both are used
            /// as flags.
            /// </summary>
            private int refin = 0;
            private int refout = 0;

            public void Init(CRCCode CodingType)
            {
                // An unknown code leaves the previous parameters in place, and the derived values
                // are then rebuilt from them.
                switch (CodingType)
                {
                    case CRCCode.CRC_CCITT:
                        order = 16;
                        direct = 1;
                        polynom = 0x1021;
                        crcinit = 0xffff;
                        crcxor = 0x0000;
                        refin = 0x0000;
                        refout = 0x0000;
                        break;
                    case CRCCode.CRC16:
                        order = 16;
                        direct = 1;
                        polynom = 0x8005;
                        crcinit = 0x0000;
                        crcxor = 0x0000;
                        refin = 0x0001;
                        refout = 0x0001;
                        break;
                    case CRCCode.CRC32:
                        order = 32;
                        direct = 1;
                        polynom = 0x04C11DB7;
                        // All 64 bits are set here. The final "& crcmask" in each method cuts the
                        // result down to 0xFFFFFFFF.
                        crcinit = 0xffffffffffffffff;
                        crcxor = 0xffffffffffffffff;
                        refin = 0x0001;
                        refout = 0x0001;
                        break;
                    default:
                        break;
                }

                // For order 16 this gives ((1<<15)-1)<<1 | 1 = 0xFFFF and crchighbit 0x8000.
                // Building the mask this way avoids shifting by a full 64 for order 64.
                crcmask = ((((ulong) 1 << (order - 1)) - 1) << 1) | 1;
                crchighbit = (ulong) 1 << (order - 1);

                generate_crc_table();

                // Every case sets direct to 1, so the else branch runs. It steps the register
                // backwards order times to derive the nondirect start value from crcinit.
                if (direct == 0)
                {
                    ulong crc, bit;
                    int i;

                    crcinit_nondirect = crcinit;
                    crc = crcinit;
                    for (i = 0; i < order; i++)
                    {
                        bit = crc & crchighbit;
                        crc <<= 1;
                        if (bit != 0)
                            crc ^= polynom;
                    }

                    crc &= crcmask;
                    crcinit_direct = crc;
                }
                else
                {
                    ulong c, bit;
                    int i;

                    crcinit_direct = crcinit;
                    c = crcinit;

                    for (i = 0; i < order; i++)
                    {
                        bit = c & 1;
                        // Undoes one forward step. The polynomial's low bit is 1, so a set low bit
                        // shows the XOR happened, and the bit that was shifted out is restored at
                        // the top.
                        if ((c & 1) != 0)
                            c ^= polynom;
                        c >>= 1;

                        if (bit != 0)
                            c |= crchighbit;
                    }

                    crcinit_nondirect = c;
                }
            }

            /// <summary>
            /// Table-driven CRC that XORs each byte with the register's top byte, or its low byte
            /// when reflected, and looks the result up. It starts from crcinit_direct, so no
            /// trailing zero bytes are needed.
            /// </summary>
            public ulong crctablefast(byte[] p)
            {
                ulong crc;
                ulong data;

                crc = crcinit_direct;

                // In reflected mode the register runs bit-reversed, so the start value is reversed
                // first and the loop shifts right.
                if (refin != 0)
                    crc = reflect(crc, order);

                if (refin == 0)
                {
                    for (int i = 0; i < p.Length; i++)
                    {
                        // For order 16 the index is p[i] ^ ((crc >> 8) & 0xff). Bits that pile up
                        // above order from the left shift are never read, because the index keeps
                        // 8 bits and the result is masked at the end.
                        data = checked((ulong) (p[i] ^ unchecked((byte) ((crc >> (order - 8)) & 0xff))));
                        crc = crctab[data] ^ (crc << 8);
                    }
                }
                else
                {
                    for (int i = 0; i < p.Length; i++)
                    {
                        data = checked((ulong) (p[i] ^ unchecked((byte) (crc & 0xff))));
                        crc = crctab[data] ^ (crc >> 8);
                    }
                }

                // The result is reflected again only when input and output reflection differ. When
                // both are set, the register is already in output order.
                if ((refout ^ refin) != 0)
                    crc = reflect(crc, order);

                crc ^= crcxor;
                crc &= crcmask;

                return (crc);
            }

            /// <summary>
            /// Augmented table method. It shifts each message byte into the low end and feeds the
            /// top byte out through the table, starting from crcinit_nondirect.
            /// </summary>
            public ulong crctable(byte[] p)
            {
                ulong crc;
                ulong data;

                crc = crcinit_nondirect;

                if (refin != 0)
                    crc = reflect(crc, order);

                if (refin == 0)
                {
                    for (int i = 0; i < p.Length; i++)
                    {
                        data = checked((ulong) (crc >> (order - 8)) & 0xff);
                        crc = crctab[data] ^ (crc << 8 | p[i]);
                    }
                }
                else
                {
                    for (int i = 0; i < p.Length; i++)
                    {
                        data = checked((ulong) (crc & 0xff));
                        crc = (ulong) (((int) (crc >> 8) | p[i] << (order - 8)) ^ (int) crctab[data]);
                    }
                }

                // The flush runs order/8 zero bytes, for example 2 for a 16-bit CRC, so the last
                // message bits pass through the divisor.
                if (refin == 0)
                {
                    for (int i = 0; i < (order / 8); i++)
                    {
                        data = checked((ulong) (crc >> (order - 8)) & 0xff);
                        crc = crctab[data] ^ (crc << 8);
                    }
                }
                else
                {
                    for (int i = 0; i < (order / 8); i++)
                    {
                        data = checked((ulong) (crc & 0xff));
                        crc = crctab[data] ^ (crc >> 8);
                    }
                }

                if ((refout ^ refin) != 0)
                    crc = reflect(crc, order);

                crc ^= crcxor;
                crc &= crcmask;
                return (crc);
            }

            /// <summary>
            /// Bit-serial form. Each byte enters most significant bit first at the low end, the
            /// polynomial is XORed whenever a 1 leaves the top, and order zero bits follow to
            /// flush.
            /// </summary>
            public ulong crcbitbybit(byte[] p)
            {
                ulong j, c, bit;
                ulong crc;

                crc = crcinit_nondirect;

                foreach (byte t in p)
                {
                    c = t;

                    if (refin != 0)
                        c = reflect(c, 8);

                    for (j = 0x80; j > 0; j >>= 1)
                    {
                        bit = crc & crchighbit;
                        crc <<= 1;
                        if ((c & j) != 0)
                            crc |= 1;
                        if (bit != 0)
                            crc ^= polynom;
                    }
                }

                for (int i = 0; i < order; i++)
                {
                    bit = crc & crchighbit;
                    crc <<= 1;
                    if (bit != 0)
                        crc ^= polynom;
                }

                // Unlike the table methods, this one reflects whenever refout is set, because its
                // register was never reflected.
                if (refout != 0)
                    crc = reflect(crc, order);

                crc ^= crcxor;
                crc &= crcmask;

                return (crc);
            }

            /// <summary>
            /// Bit-serial form without augmentation. The message bit is XORed with the outgoing top
            /// bit to decide the polynomial step, so it starts from crcinit_direct and needs no
            /// flush.
            /// </summary>
            public ulong crcbitbybitfast(byte[] p)
            {
                ulong j, c, bit;
                ulong crc;

                crc = crcinit_direct;

                foreach (byte t in p)
                {
                    c = t;

                    if (refin != 0)
                        c = reflect(c, 8);

                    for (j = 0x80; j > 0; j >>= 1)
                    {
                        bit = crc & crchighbit;
                        crc <<= 1;
                        if ((c & j) != 0)
                            bit ^= crchighbit;

                        if (bit != 0)
                            crc ^= polynom;
                    }
                }

                if (refout > 0)
                    crc = reflect(crc, order);

                crc ^= crcxor;
                crc &= crcmask;

                return (crc);
            }

            /// <summary>
            /// Standalone CRC-CCITT with start value 0xFFFF and polynomial 0x1021, independent of
            /// Init and the table. Empty input returns 0xFFFF.
            /// </summary>
            public ushort CalcCRCITT(byte[] p)
            {
                uint wCRCin = 0xFFFF;
                const uint wCPoly = 0x1021;
                for (int i = 0; i < p.Length; i++)
                {
                    uint be = ((uint) p[i]) << 8;

                    for (int j = 0; j < 8; j++)
                    {
                        // Only bit 15 is tested, so bits that grow above 16 in the uint never
                        // affect the result. The ushort cast drops them on return.
                        if (((wCRCin ^ be) & 0x8000) != 0)
                        {
                            wCRCin = (wCRCin << 1) ^ wCPoly;
                        }
                        else
                        {
                            wCRCin <<= 1;
                        }

                        be <<= 1;
                    }
                }

                return (ushort) wCRCin;
            }

            /// <summary>
            /// Reverses the low bitnum bits and drops any higher bits. For example, reflect(0x01,
            /// 8) = 0x80 and reflect(0b0011, 4) = 0b1100.
            /// </summary>
            private ulong reflect(ulong crc, int bitnum)
            {
                ulong i, j = 1, crcout = 0;

                for (i = (ulong) 1 << (bitnum - 1); i > 0; i >>= 1)
                {
                    if ((crc & i) != 0)
                        crcout |= j;
                    j <<= 1;
                }

                return (crcout);
            }

            /// <summary>
            /// Each entry is byte i placed at the top of the register and run through 8
            /// shift-and-XOR steps. For CRC_CCITT, i = 1 starts as 0x100, reaches 0x8000 after 7
            /// shifts, and on the 8th shift gives 0x10000 ^ 0x1021, which is masked to 0x1021.
            /// </summary>
            private void generate_crc_table()
            {
                ulong i, j;
                ulong crc, bit;

                for (i = 0; i < 256; i++)
                {
                    crc = i;
                    if (refin != 0)
                        crc = reflect(crc, 8);
                    crc <<= order - 8;

                    for (j = 0; j < 8; j++)
                    {
                        bit = crc & crchighbit;
                        crc <<= 1;
                        if (bit != 0)
                            crc ^= polynom;
                    }

                    // For reflected CRCs the entry is reversed back, so the right-shifting loops
                    // can use it directly.
                    if (refin != 0)
                        crc = reflect(crc, order);

                    crc &= crcmask;
                    crctab[i] = crc;
                }
            }
        }
    }
}
