/*
 * Shared helpers for a card-terminal link: fixed protocol codes, lazily cached settings, receipt
 * print encoding, DES encryption, bill and payment ID checks, SHA-1 hashing and response-code
 * text. Settings are read from the application's appSettings first and from a fixed fallback XML
 * file second, and are cached in static fields. Receipt items flow in two steps:
 * ConvertXmlToPrintResult turns XML into a validated list, then CreatePrintMessage turns that list
 * into one length-prefixed string capped at 1000 characters. ValidatePaymentId and
 * CalcCheckDigitBillId work together, using the same mod-11 check digit for both digits they test.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure
{
    public class Common
    {
        #region Attributes
        internal static string SSPStep1 = "100";
        internal static string SSPStep2 = "200";
        /// <summary>
        /// The codes below are six-digit strings; many request codes have a partner that differs in
        /// the last digits, such as 170000 and 170003, or 380000 and 380001.
        /// </summary>
        internal static string SSPMti = "0300";
        internal static string SSPCurrency = "364";
        internal static string SSPPurchase = "000000";
        internal static string SSPCancle = "000001";
        internal static string SSPTimeout = "000002";
        internal static string SSPPurchaseSwiped = "000003";
        internal static string SSPAck = "000004";
        internal static string SSPNack = "000005";
        internal static string SSPInvalid = "000006";
        internal static string SSPEOT = "000007";
        internal static string SSPQR = "000008";
        internal static string SSPQRInquery = "000009";
        internal static string SSPQRInqueryRes = "900003";
        /// <summary>
        /// Unlike the string codes this is an int; because it is static and not readonly, one value
        /// is shared across the process.
        /// </summary>
        internal static int SSPQRFlag = 0;
        internal static string SSPQRresult = "800003";
        internal static string SSPNoTransaction = "000010";
        internal static string SSPMCIBill = "170000";
        internal static string SSPMCIBillResult = "170003";
        internal static string SSPTCIBill = "180000";
        internal static string SSPTCIBillResult = "180003";
        internal static string SSPPinCharge = "300000";
        internal static string SSPPinChargeResult = "300003";
        internal static string SSPBalance = "310000";
        internal static string SSPBalanceResult = "310003";
        internal static string SSPTopup = "370000";
        internal static string SSPTopupResult = "370003";
        internal static string SSPReport = "380000";
        internal static string SSPReportResult = "380001";
        internal static string SSPAuthOp = "390000";
        internal static string SSPAuthOpResult = "390001";
        internal static string SSPTransactionIquery = "395000";
        internal static string SSPTransactionIqueryResponse = "395001";
        internal static string SSPBill = "400000";
        internal static string SSPBillResult = "400003";
        internal static string SSPConnection = "410000";
        internal static string SSPConnectionResult = "410003";
        internal static string SSPPaymentService = "600000";
        internal static string SSPPaymentServiceResult = "600003";
        /// <summary>
        /// Two-character response codes. 35, 07, 98, 99, 08, 04 and A1 each have their own text in
        /// GetResponseMessage. 15, 16 and 17 map to null there, and 18 has no case, so it gets the
        /// unknown-error text.
        /// </summary>
        internal static string SSPPrintError = "35";
        internal static string SSPAccessRes = "07";
        internal static string SSPCancleRes = "98";
        internal static string SSPTimeOutRes = "99";
        internal static string SSPAckRes = "15";
        internal static string SSPNackRes = "16";
        internal static string SSPEOTRes = "17";
        internal static string SSPAmountRecieved = "18";
        internal static string SSPNoTransactionRes = "08";
        internal static string SSPInvalidRes = "04";
        internal static string SSPInvalidAccountType = "A1";
        internal static byte[] SSPkey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// 0x4ad is 1197 in decimal.
        /// </summary>
        internal static int SSpPort = 0x4ad;
        internal static string MPK = "1122334455667788";
        /// <summary>
        /// Fallback file that LogPath and MinimumAmount read only when the application's own
        /// appSettings lack the key.
        /// </summary>
        internal static readonly string MainConfigPath = @"D:\Sep.PcPos.config";
        /// <summary>
        /// Shows the layout the positional lookups depend on. Once LoadXml drops whitespace,
        /// appSettings is child 1 of the root, MinimumAmount is its entry 0 and LogPath its entry
        /// 2, and attribute 1 of each add element is value. Reordering these elements changes what
        /// is read.
        /// </summary>
        internal static readonly string InitialConfigValue = "<?xml version=\"1.0\"?> " + " <configuration> " + "   <configSections> " + "     <section name=\"log4net\" type=\"log4net.Config.Log4NetConfigurationSectionHandler, log4net\" /> " + "   </configSections> " + "   <appSettings> " + "     <add key=\"MinimumAmount\" value=\"1000\" /> " + "     <add key=\"AuthorizationId\" value=\"000001\"/> " + "     <add key=\"LogPath\" value=\"D:\\Log\\\"/> " + "   </appSettings> " + " </configuration> ";
        #endregion

        #region Properties
        /// <summary>
        /// Resolved lazily in this order: the cached field, appSettings LogPath, the third
        /// appSettings entry of the fallback file, then the application base directory. Only a
        /// non-empty value counts as cached, so an empty result is looked up again on the next
        /// read.
        /// </summary>
        public static string LogPath
        {
            get
            {
                if (string.IsNullOrEmpty(_logPath))
                {
                    _logPath = ConfigurationManager.AppSettings["LogPath"];

                    if (string.IsNullOrEmpty(_logPath))
                    {
                        try
                        {
                            string text = File.ReadAllText(MainConfigPath);
                            XmlDocument document = new XmlDocument();
                            document.LoadXml(text);
                            // A pure position lookup with no key check: whichever add element sits
                            // third is taken, and a missing node throws into the catch below.
                            _logPath = document.DocumentElement.ChildNodes[1].ChildNodes[2].Attributes[1].Value;

                            return _logPath;
                        }
                        catch (Exception)
                        {
                            // Any failure, such as a missing file, malformed XML or a shorter node
                            // list, falls back to the base directory, which is then cached.
                            _logPath = AppDomain.CurrentDomain.BaseDirectory;
                            return _logPath;
                        }
                    }
                    return _logPath;
                }
                else
                {
                    return _logPath;
                }
            }
        }

        private static string _logPath;

        /// <summary>
        /// Always returns at least 1000. The field starts at 0, so the first read resolves it from
        /// appSettings MinimumAmount or from the fallback file's first appSettings entry. Every
        /// path clamps the value to 1000 or more, so later reads hit the cache. For example, a
        /// setting of 500 gives 1000, and 2500 gives 2500.
        /// </summary>
        public static int MinimumAmount
        {
            get
            {
                if (_minimumAmount < 1000)
                {
                    string minimumAmount = ConfigurationManager.AppSettings["MinimumAmount"];

                    if (string.IsNullOrEmpty(minimumAmount))
                    {
                        try
                        {
                            string text = File.ReadAllText(MainConfigPath);
                            XmlDocument document = new XmlDocument();
                            document.LoadXml(text);
                            minimumAmount = document.DocumentElement.ChildNodes[1].ChildNodes[0].Attributes[1].Value;
                            _minimumAmount = int.Parse(minimumAmount);
                            if (_minimumAmount < 1000)
                            {
                                _minimumAmount = 1000;
                            }
                            return _minimumAmount;
                        }
                        catch (Exception)
                        {
                            // A missing file, malformed XML or a non-numeric file value all end
                            // here with the floor of 1000.
                            _minimumAmount = 1000;
                            return _minimumAmount;
                        }
                    }
                    else
                    {
                        // Unlike the file branch, this parse sits outside any try, so a
                        // non-numeric appSettings value throws FormatException to the caller and
                        // nothing is cached.
                        _minimumAmount = int.Parse(minimumAmount);
                        if (_minimumAmount < 1000)
                        {
                            _minimumAmount = 1000;
                        }
                        return _minimumAmount;
                    }

                }
                else
                {
                    return _minimumAmount;
                }
            }
        }

        private static int _minimumAmount = 0;
        #endregion

        #region Constructors

        static Common()
        {

        }
        #endregion

        #region Utilities
        /// <summary>
        /// Mod-11 check digit. Digits are weighted 2, 3, up to 7, starting from the rightmost digit
        /// and cycling back to 2. The products are summed and reduced mod 11; a remainder of 0 or 1
        /// gives 0, otherwise the digit is 11 minus the remainder. The result comes back as a
        /// character code (digit plus 0x30), so callers compare it straight to a char. For "1234":
        /// 4×2 + 3×3 + 2×4 + 1×5 = 30, 30 mod 11 = 8, 11 − 8 = 3, which returns '3'.
        /// </summary>
        private static int CalcCheckDigitBillId(string inp)
        {
            int num = 2;
            int num2 = 0;
            for (int i = inp.Length - 1; i >= 0; i--)
            {
                num2 += (inp[i] - '0') * ((ushort)num);
                num++;
                if (num > 7)
                {
                    num = 2;
                }
            }
            num2 %= 11;
            num2 = ((num2 != 1) && (num2 != 0)) ? (11 - num2) : 0;
            return (num2 + 0x30);
        }

        /// <summary>
        /// Parses a '*'-separated list of alternating keys and values; "1*A*2*B" gives {1: A, 2:
        /// B}. An empty key skips its pair. A repeated key or a null input throws inside the try,
        /// so the method returns null.
        /// </summary>
        public static Dictionary<string, string> ConvertPurchaseTypes(string purchaseTypes)
        {
            try
            {
                string[] substr = purchaseTypes.Split('*');
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                // Length / 2 rounds down, which drops an unpaired trailing element: "1*A*2" gives
                // {1: A}.
                for (int i = 0; i < (substr.Length / 2); i++)
                {
                    if (!string.IsNullOrEmpty(substr[i * 2]))
                    {
                        dictionary.Add(substr[i * 2], substr[(i * 2) + 1]);
                    }
                }
                return dictionary;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses receipt print items from XML in which each child of the root is one item. Each
        /// item's child elements item, value, alignment and receipttype are matched
        /// case-insensitively; other names are ignored, and an absent alignment or receipttype
        /// leaves the enum default. Null or empty input returns true with an empty list. Any broken
        /// rule or parse error returns false, and the out list keeps the items added before that
        /// point.
        /// </summary>
        internal static bool ConvertXmlToPrintResult(string printList, out List<PrintItemResult> printItemResults)
        {
            printItemResults = new List<PrintItemResult>();
            if (string.IsNullOrEmpty(printList))
                return true;

            try
            {
                // Running total of item and value lengths across all items, not per item.
                int i = 0;
                XmlDocument document = new XmlDocument();
                document.LoadXml(printList);
                if (document.DocumentElement != null)
                {
                    foreach (XmlNode node in document.DocumentElement.ChildNodes)
                    {
                        PrintItemResult result = new PrintItemResult();
                        foreach (XmlNode node2 in node)
                        {
                            if (node2.Name.ToLower() == "item")
                            {
                                result.Item = node2.InnerText;
                                // 0x19 is 25; a longer text fails the whole list.
                                if (result.Item.Length <= 0x19)
                                {
                                    i += result.Item.Length;
                                    continue;
                                }
                                return false;
                            }
                            if (node2.Name.ToLower() == "value")
                            {
                                result.Value = node2.InnerText;
                                if (result.Value.Length <= 0x19)
                                {
                                    i += result.Value.Length;
                                    continue;
                                }
                                return false;
                            }
                            if (node2.Name.ToLower() == "alignment")
                            {
                                // Accepts either the word in any case or its digit: right or 0,
                                // left or 1, center or 2. Anything else fails.
                                if ((node2.InnerText.ToLower() != "right") && (node2.InnerText != "0"))
                                {
                                    if ((node2.InnerText.ToLower() != "left") && (node2.InnerText != "1"))
                                    {
                                        if ((node2.InnerText.ToLower() != "center") && (node2.InnerText != "2"))
                                        {
                                            return false;
                                        }
                                        result.Alignment = Alignment.Center;
                                    }
                                    else
                                    {
                                        result.Alignment = Alignment.Left;
                                    }
                                }
                                else
                                {
                                    result.Alignment = Alignment.Right;
                                }
                            }
                            else if (node2.Name.ToLower() == "receipttype")
                            {
                                // Same pattern: customer or 0, merchant or 1, both or 2.
                                if ((node2.InnerText.ToLower() != "customer") && (node2.InnerText != "0"))
                                {
                                    if ((node2.InnerText.ToLower() != "merchant") && (node2.InnerText != "1"))
                                    {
                                        if ((node2.InnerText.ToLower() != "both") && (node2.InnerText != "2"))
                                        {
                                            return false;
                                        }
                                        result.ReceiptType = ReceiptType.Both;
                                    }
                                    else
                                    {
                                        result.ReceiptType = ReceiptType.Merchant;
                                    }
                                }
                                else
                                {
                                    result.ReceiptType = ReceiptType.Customer;
                                }
                            }
                        }
                        // 0x3e8 is 1000. The check runs after each item against the total so far.
                        // For example, 20 items that each have a 25-character item and a
                        // 25-character value reach 1000 on the 20th item and fail.
                        if (i >= 0x3e8)
                        {
                            return false;
                        }
                        printItemResults.Add(result);
                        // Checked after Add, so the list may hold up to 30 items; a 31st is added
                        // and then causes false.
                        if (printItemResults.Count > 30)
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Encodes the list as the item count followed by, for each item: the alignment and
        /// receipt-type enum numbers, a three-digit zero-padded item length, the item text, then a
        /// three-digit value length and the value, or 000 when Value is null. One item with Item
        /// "Total" and Value "100" becomes "1" + alignment + receiptType + "005Total003100". A null
        /// list gives an empty string, an empty list gives "0", and a result over 1000 characters
        /// gives null.
        /// </summary>
        internal static string CreatePrintMessage(List<PrintItemResult> printList)
        {
            if (printList == null)
                return string.Empty;

            string text = string.Empty;

            // The count is written unpadded, so ten or more items take two digits.
            int count = printList.Count;
            text = text + count.ToString();

            foreach (PrintItemResult result in printList)
            {
                // Each enum is written as its underlying number with no padding.
                count = (int)result.Alignment;
                text = text + count.ToString();

                count = (int)result.ReceiptType;
                text = text + count.ToString();

                // Pipe characters become spaces before lengths are taken. This writes back into
                // the caller's PrintItemResult objects, and a null Item throws here.
                result.Item = result.Item.Replace('|', ' ');
                if (result.Value != null)
                    result.Value = result.Value.Replace('|', ' ');

                // Pads the length to three digits: one-digit lengths get 00 and two-digit lengths
                // get 0.
                if (result.Item.Length.ToString().Length == 1)
                    text += "00";
                else if (result.Item.Length.ToString().Length == 2)
                    text += "0";

                count = result.Item.Length;
                text = text + count.ToString();
                text += result.Item;

                if (result.Value != null)
                {
                    if (result.Value.Length.ToString().Length == 1)
                        text += "00";
                    else if (result.Value.Length.ToString().Length == 2)
                        text += "0";

                    count = result.Value.Length;
                    text = text + count.ToString();
                    text += result.Value;
                }
                else
                    text += "000";

            }

            // 0x3e8 is 1000 characters, checked on the whole message including counts and length
            // fields.
            if (text.Length <= 0x3e8)
                return text;

            return null;
        }

        /// <summary>
        /// DES in ECB mode with an all-zero IV, which ECB does not use. It expects an 8-byte key
        /// and input whose length is a multiple of 8 bytes. The output buffer has the input's
        /// length, so trailing zero bytes from Encryption's padding stay in the result.
        /// </summary>
        public static byte[] Decryption(byte[] InputText, byte[] KeyCode)
        {
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider
            {
                Padding = PaddingMode.Zeros,
                Mode = CipherMode.ECB
            };
            byte[] inputBuffer = new byte[InputText.Length];
            ICryptoTransform transform = provider.CreateDecryptor(KeyCode, new byte[8]);
            transform.TransformBlock(InputText, 0, InputText.Length, inputBuffer, 0);

            return inputBuffer;
        }

        /// <summary>
        /// Encodes the text as ASCII, where non-ASCII characters become '?', then DES-encrypts it
        /// in ECB mode. Zero padding rounds the length up to the next multiple of 8: 10 characters
        /// give 16 bytes, and 8 give 8. Passing TextInput.Length as the count works because ASCII
        /// yields one byte per character.
        /// </summary>
        public static byte[] Encryption(string TextInput, byte[] KeyCode)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(TextInput);
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider
            {
                Padding = PaddingMode.Zeros,
                Mode = CipherMode.ECB
            };
            ICryptoTransform transform = provider.CreateEncryptor(KeyCode, new byte[8]);
            return transform.TransformFinalBlock(bytes, 0, TextInput.Length);
        }

        /// <summary>
        /// Treats everything except the last five digits of the payment ID as an amount in
        /// thousands. "1234500123" drops "00123" and gives 12345 × 1000 = 12345000. An ID of five
        /// characters or fewer, or a non-numeric prefix, throws.
        /// </summary>
        internal static string GetBillAmount(string payId)
        {
            if (((long.Parse(payId.Substring(0, payId.Length - 5)) * 0x3e8L)).ToString() == string.Empty)
            {
                return "0";
            }
            return (long.Parse(payId.Substring(0, payId.Length - 5)) * 0x3e8L).ToString();
        }

        /// <summary>
        /// Filled on the first GetBillType call and kept for the life of the process. The keys are
        /// 1 to 7 and 9; there is no 8.
        /// </summary>
        private static Dictionary<int, string> BillTypes = new Dictionary<int, string>();
        internal static string GetBillType(string billId)
        {
            if (BillTypes.Count == 0)
            {
                BillTypes.Add(1, "قبض آب");
                BillTypes.Add(2, "قبض برق");
                BillTypes.Add(3, "قبض  گاز");
                BillTypes.Add(4, "قبض  تلفن");
                BillTypes.Add(5, "قبض موبایل");
                BillTypes.Add(6, "قبض شهرداری قدیم");
                BillTypes.Add(7, "قبض  شهرداری");
                BillTypes.Add(9, "جرایم راهنمایی و رانندگی");
            }

            var billTypeN = GetBillTypeWithoutLanguage(billId);

            var billTypeStr = string.Empty;
            // TryGetValue sets the out value to null on a miss, so an unknown digit returns null,
            // not an empty string.
            BillTypes.TryGetValue(billTypeN, out billTypeStr);

            return billTypeStr;
        }

        /// <summary>
        /// The type is the second-to-last character read as a digit, so "9876543" gives 4. A
        /// non-digit yields a number outside 0 to 9, and an ID shorter than two characters throws.
        /// </summary>
        private static int GetBillTypeWithoutLanguage(string billId)
        {
            return (billId[billId.Length - 2] - '0');
        }

        /// <summary>
        /// SHA-1 over the UTF-8 bytes of the input, which always gives 20 bytes.
        /// </summary>
        public static byte[] GetHash(string inputString)
        {
            HashAlgorithm algorithm = SHA1.Create();
            return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// Two uppercase hex digits per byte, so the result is 40 characters.
        /// </summary>
        public static string GetHashString(string inputString)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte num in GetHash(inputString))
            {
                builder.Append(num.ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Maps a terminal response code to Farsi text when language is Farsi and to English
        /// otherwise. Codes match exactly as strings, so "3" and "03" each need their own case. Any
        /// code not listed returns the unknown-error text.
        /// </summary>
        public static string GetResponseMessage(ResponseLanguage language, string responseCode)
        {
            string responseMessage;
            int minimumAmount;

            switch (responseCode)
            {
                case "00":
                    responseMessage = language == ResponseLanguage.Farsi ? "عملیات موفق" : "Successful Transaction";
                    break;
                case "01":
                    responseMessage = language == ResponseLanguage.Farsi ? "کارت کشیده شد" : "Card Swiped";
                    break;
                case "02":
                    if (language == ResponseLanguage.Farsi)
                    {
                        // Reading MinimumAmount may resolve it from configuration on the first
                        // call, so this case can read the fallback file or throw on a non-numeric
                        // appSettings value.
                        minimumAmount = MinimumAmount;
                        responseMessage = $"مبلغ تراکنش نمی تواند از \"{minimumAmount.ToString()}\" کوچکتر باشد";
                    }
                    else
                    {
                        minimumAmount = MinimumAmount;
                        responseMessage = string.Format("Amount can not be less than \"{0}\"", minimumAmount.ToString());
                    }
                    break;
                case "03":
                    responseMessage = language == ResponseLanguage.Farsi ? "عدم ارتباط با دستگاه" : "No Connection";
                    break;
                case "3":
                    responseMessage = language == ResponseLanguage.Farsi ? "عدم ارتباط با دستگاه" : "No Connection";
                    break;
                case "04":
                    responseMessage = language == ResponseLanguage.Farsi ? "اطلاعات نامعتبر" : "Invalid Data";
                    break;
                case "05":
                    responseMessage = language == ResponseLanguage.Farsi ? "صفر ریال بدهی" : "No Debt";
                    break;
                case "06":
                    responseMessage = language == ResponseLanguage.Farsi ? "خطا در دریافت اطلاعات" : "Error Receiving Data";
                    break;
                case "07":
                    responseMessage = language == ResponseLanguage.Farsi ? "عدم دسترسی به این عملیات" : "Access Restricted";
                    break;
                case "08":
                    responseMessage = language == ResponseLanguage.Farsi ? "تراکنش یافت نشد" : "No Transaction Found";
                    break;
                case "09":
                    responseMessage = language == ResponseLanguage.Farsi ? "ترمینال نامعتبر" : "Invalid Terminal";
                    break;
                case "10":
                    responseMessage = language == ResponseLanguage.Farsi ? "خطا در پاسخ" : "No Transaction Found";
                    break;
                case "12":
                    responseMessage = language == ResponseLanguage.Farsi ? "تراکنش نامعتبر" : "Invalid Transaction";
                    break;
                case "13":
                    responseMessage = language == ResponseLanguage.Farsi ? "مبلغ نامعتبر" : "Invalid Amount";
                    break;
                case "14":
                    responseMessage = language == ResponseLanguage.Farsi ? "خطا در مقداردهی" : "Initialization Error";
                    break;
                // 15, 16 and 17 return null rather than text, so callers get no message for these
                // codes.
                case "15":
                    responseMessage = null;
                    break;
                case "16":
                    responseMessage = null;
                    break;
                case "17":
                    responseMessage = null;
                    break;
                case "20":
                    responseMessage = language == ResponseLanguage.Farsi ? "پاسخ نامعتبر" : "Invalid Response";
                    break;
                case "26":
                    responseMessage = language == ResponseLanguage.Farsi ? "خطا در تراکنش" : "Transaction Error";
                    break;
                case "27":
                    responseMessage = language == ResponseLanguage.Farsi ? "این قبض قبلا پرداخت شده است" : "Bill was paid already";
                    break;
                case "28":
                    responseMessage = language == ResponseLanguage.Farsi ? "غیرقابل پرداخت" : "Not Payable";
                    break;
                case "30":
                    responseMessage = language == ResponseLanguage.Farsi ? "خطا در قالب اطلاعات" : "Format Error";
                    break;
                case "33":
                    responseMessage = language == ResponseLanguage.Farsi ? "تاریخ انقضای کارت سپری شده است" : "Expired Card";
                    break;
                case "34":
                    responseMessage = language == ResponseLanguage.Farsi ? "اخطار امنیتی" : "Warning";
                    break;
                case "35":
                    responseMessage = language == ResponseLanguage.Farsi ? "لطفا پرینتر را چک نمایید" : "Please check printer";
                    break;
                case "38":
                    responseMessage = language == ResponseLanguage.Farsi ? "تعداد دفعات ورود رمز غلط بیش از حدمجاز است" : "Pin Try Exceeded";
                    break;
                case "43":
                    responseMessage = language == ResponseLanguage.Farsi ? "اخطار امنیتی" : "Warning";
                    break;
                case "51":
                    responseMessage = language == ResponseLanguage.Farsi ? "موجودی کافی نمی باشد" : "Insufficient Funds";
                    break;
                case "55":
                    responseMessage = language == ResponseLanguage.Farsi ? "رمز کارت نا معتبر است" : "Incorrect Pin";
                    break;
                case "57":
                    responseMessage = language == ResponseLanguage.Farsi ? "انجام تراکنش مربوطه توسط دارنده ی کارت مجاز نمی باشد" : "Not Permitted By Card Holder";
                    break;
                case "58":
                    responseMessage = language == ResponseLanguage.Farsi ? "انجام تراکنش مربوطه توسط پایانه ی انجام دهنده مجاز نمی باشد" : "Not Permitted By Terminal";
                    break;
                case "61":
                    responseMessage = language == ResponseLanguage.Farsi ? "مبلغ تراکنش بیش از حد مجاز می باشد" : "Pay Amount Exceeds Withdraw";
                    break;
                case "63":
                    responseMessage = language == ResponseLanguage.Farsi ? "اخطار امنیتی" : "Warning";
                    break;
                case "68":
                    responseMessage = language == ResponseLanguage.Farsi ? "عدم دریافت پاسخ در زمان مناسب" : "Late Response";
                    break;
                case "69":
                    responseMessage = language == ResponseLanguage.Farsi ? "تعداد دفعات ورود رمزغلط بیش از حدمجاز است" : "Pin Try Exceeded";
                    break;
                case "71":
                    responseMessage = language == ResponseLanguage.Farsi ? " استفاده از ترمینال نامعتبر" : "Use Of Invalid Terminal";
                    break;
                case "72":
                    responseMessage = language == ResponseLanguage.Farsi ? "عدم دریافت پاسخ در زمان مناسب از دستگاه کارتخوان" : "Late Response";
                    break;
                case "73":
                    responseMessage = language == ResponseLanguage.Farsi ? "خطا در شماره شبای وارد شده" : "Error in Accounts Number";
                    break;
                case "75":
                    responseMessage = language == ResponseLanguage.Farsi ? "تعداد دفعات ورود رمزغلط بیش از حدمجاز است" : "Pin Try Exceeded";
                    break;
                case "78":
                    responseMessage = language == ResponseLanguage.Farsi ? "کارت غیرفعال می  باشد" : "CARD IS INACTIVE";
                    break;
                case "79":
                    responseMessage = language == ResponseLanguage.Farsi ? "مبلغ نامعتبر" : "Invalid Amount";
                    break;
                case "80":
                    responseMessage = language == ResponseLanguage.Farsi ? "عدم پاسخ از سوی صادرکننده ی کارت" : "Issuer Is Down";
                    break;
                case "84":
                    responseMessage = language == ResponseLanguage.Farsi ? "عدم پاسخ از سوی صادرکننده ی کارت" : "Issuer Is Down";
                    break;
                case "91":
                    responseMessage = language == ResponseLanguage.Farsi ? "عدم پاسخ از سوی صادرکننده ی کارت" : "Issuer Is Down";
                    break;
                case "92":
                    responseMessage = language == ResponseLanguage.Farsi ? "مبالغ متفاوت" : "Different Amounts";
                    break;
                case "96":
                    responseMessage = language == ResponseLanguage.Farsi ? "خطای نامشخص" : "Unknown Error";
                    break;
                case "97":
                    responseMessage = language == ResponseLanguage.Farsi ? "عدم ارتباط با مرکز" : "No Connection";
                    break;
                case "98":
                    responseMessage = language == ResponseLanguage.Farsi ? "لغو عملیات توسط کاربر" : "Canceled By User";
                    break;
                case "99":
                    responseMessage = language == ResponseLanguage.Farsi ? "عدم دریافت پاسخ در زمان مناسب در کارتخوان" : "POS Timeout";
                    break;
                case "100":
                    responseMessage = language == ResponseLanguage.Farsi ? "شماره حساب اشتباه وارد شده است" : "Invalid IBAN";
                    break;
                case "101":
                    responseMessage = language == ResponseLanguage.Farsi ? "تعداد شماره حساب وارد شده بیشتر از حد مجاز است" : "Invalid IBAN Count";
                    break;
                case "102":
                    responseMessage = language == ResponseLanguage.Farsi ? "مبلغ وارد شده اشتباه است" : "Invalid Amount";
                    break;
                case "103":
                    responseMessage = language == ResponseLanguage.Farsi ? "تعداد مبلغ وارد شده اشتباه است" : "POS Timeout";
                    break;
                case "104":
                    responseMessage = language == ResponseLanguage.Farsi ? "جمع مبالغ درست نمی باشد" : "Invalid TotalAmount";
                    break;
                case "105":
                    responseMessage = language == ResponseLanguage.Farsi ? "تراکنشی یافت نشد" : "No Such Transaction";
                    break;
                case "A1":
                    responseMessage = language == ResponseLanguage.Farsi ? "وضعیت حساب نامعتبر" : "Invalid AccountType";
                    break;
                default:
                    responseMessage = language == ResponseLanguage.Farsi ? "خطای نامشخص" : "Unknown Error";
                    break;
            }

            return responseMessage;

        }

        /// <summary>
        /// Checks a payment ID against its bill ID after stripping leading zeros from both; each
        /// must then be 6 to 13 characters long. The payment ID's second-to-last digit must be the
        /// check digit of the payment ID without its last two digits. Its last digit must be the
        /// check digit of the bill ID followed by the payment ID without its last digit. It returns
        /// the stripped payment ID on success and an empty string otherwise; the bill ID's own
        /// check digit is not tested.
        /// </summary>
        internal static string ValidatePaymentId(string billId, string payId)
        {
            billId = billId.TrimStart('0');
            payId = payId.TrimStart('0');
            try
            {
                if (!string.IsNullOrEmpty(billId) && !string.IsNullOrEmpty(payId) && (((billId.Length >= 6) && (billId.Length <= 13)) && ((payId.Length >= 6) && (payId.Length <= 13))))
                {
                    // Example: bill 100001 and payment 123437. "1234" gives check digit 3, which
                    // matches the fifth digit. "10000112343" weighs to 59, 59 mod 11 = 4, and 11 −
                    // 4 = 7, which matches the last digit.
                    if ((CalcCheckDigitBillId(payId.Substring(0, payId.Length - 2)) == payId[payId.Length - 2]) && (CalcCheckDigitBillId(billId + payId.Substring(0, payId.Length - 1)) == payId[payId.Length - 1]))
                    {
                        return payId;
                    }
                }

                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        #endregion
    }
}
