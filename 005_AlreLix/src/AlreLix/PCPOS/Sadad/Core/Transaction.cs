/*
 * Builds, checks and runs one "0200" payment request against a PC-POS terminal reached through an
 * IModem, and turns the terminal's reply into a PosResult. Callers chain the Set* methods, which
 * only store or pre-pack fields; bill info, multi-account and advertisement data are packed into
 * strings at set time. Start then runs CheckConfigPolicy, connects, sends an Inm packet, sends the
 * request only if that packet gets an Ack, waits for the reply and answers it with a closing
 * packet. Errors in Start become PosResult status codes instead of exceptions, and the finally
 * block disconnects the modem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using AlreLix.PCPOS.Sadad.Core.Logging;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;
using AlreLix.PCPOS.Sadad.Core.Models;
using AlreLix.PCPOS.Sadad.Core.Models.Configurations;

namespace AlreLix.PCPOS.Sadad.Core
{
    // 0200
    internal class Transaction : PcPosActivity<PosResult>
    {
        #region Properties

        private string DllVersion { get; set; }
        private decimal Amount { get; set; }
        private string SaleId { get; set; }
        /// <summary>
        /// Used in place of SaleId when SaleId is empty; Start and CheckConfigPolicy both fall back
        /// to it that way.
        /// </summary>
        private SaleIdProvider MultiSaleId { get; set; }
        private string OrderId { get; set; }
        /// <summary>
        /// Packed multi-account string built by SetMultiAccount and sent as is by Start.
        /// </summary>
        private string MultiAccountInfo { get; set; }
        private string CardInfo { get; set; }
        private string BillInfo { get; set; }
        private int ProviderId { get; set; }
        private int ServiceCode { get; set; }
        private int Count { get; set; }
        private ProcessingCode ProcessingCode { get; set; }
        /// <summary>
        /// Mode of the most recent SetMultiAccount call; CheckConfigPolicy uses it to decide
        /// whether values must sum to 100 or to Amount.
        /// </summary>
        private MultiAccountMode _multiAccountMode { get; set; }
        /// <summary>
        /// Each SetMultiAccount call fills only one of these two lists and leaves the other as it
        /// was, so both can be non-null after calls with different list types; CheckConfigPolicy
        /// then checks only this one.
        /// </summary>
        private List<MultiAccountPosDivider> _multiAccountValue { get; set; }
        private List<MultiAccountPosDividerEx> _multiAccountValueEx { get; set; }
        private string AdvertisementText { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// IsCanceled starts false so the finally block in Start sends the closing packet unless
        /// the activity is canceled later.
        /// </summary>
        internal Transaction(IModem modem, string dllVersion) : base(modem)
        {
            IsCanceled = false;
            DllVersion = dllVersion;
        }

        #endregion

        #region Methods

        internal Transaction SetAmount(decimal amount)
        {
            Amount = amount;
            return this;
        }

        /// <summary>
        /// Setting a single sale id also replaces any processing code set earlier, for example by
        /// SetBillInfo, so the order of setter calls matters.
        /// </summary>
        internal Transaction SetSaleId(string saleId, ProcessingCode processingCode)
        {
            SaleId = saleId;
            ProcessingCode = processingCode;
            return this;
        }

        /// <summary>
        /// The default processing code marks a multi-sale-id government payment; CheckConfigPolicy
        /// maps it to the Government scenario.
        /// </summary>
        internal Transaction SetSaleId(SaleIdProvider multiSaleId, ProcessingCode processingCode = ProcessingCode.MultiSaleIdGovernment)
        {
            MultiSaleId = multiSaleId;
            ProcessingCode = processingCode;
            return this;
        }

        /// <summary>
        /// Start sends these values only when all three are in range (1–999, 1–9999, 1–999);
        /// otherwise it leaves them out of the message without any error.
        /// </summary>
        internal Transaction SetFixedDuty(int providerId, int serviceCode, int count, ProcessingCode processingCode = ProcessingCode.FixedDuty)
        {
            ProviderId = providerId;
            ServiceCode = serviceCode;
            Count = count;
            ProcessingCode = processingCode;
            return this;
        }

        /// <summary>
        /// Packs the dividers into one string: the mode's numeric value, a two-digit entry count,
        /// then one fixed-layout block per entry whose shape depends on the mode and on whether
        /// entries carry a row index or an IBAN.
        /// </summary>
        internal Transaction SetMultiAccount<T>(List<T> multiAccountValue, MultiAccountMode multiAccountMode) where T : IMultiAccountProvider
        {
            var innerValue = "";
            _multiAccountMode = multiAccountMode;
            // The test is on the runtime type of the list, so only a List of exactly
            // MultiAccountPosDivider goes here; any other list is converted item by item with as,
            // which yields null for items of another type.
            if (multiAccountValue is List<MultiAccountPosDivider>)
                _multiAccountValue = multiAccountValue.ConvertAll(x => x as MultiAccountPosDivider);
            else
                _multiAccountValueEx = multiAccountValue.ConvertAll(x => x as MultiAccountPosDividerEx);

            if (multiAccountValue is List<MultiAccountPosDivider>)
            {
                var dividers = multiAccountValue as List<MultiAccountPosDivider>;
                try
                {
                    switch (multiAccountMode)
                    {
                        case MultiAccountMode.PercentOld:
                            // Convert.ToByte gives the enum's numeric value, written as decimal
                            // text; the count is padded to two digits, so 3 entries become "03".
                            innerValue += Convert.ToByte(MultiAccountMode.PercentOld).ToString();
                            innerValue += string.Format("{0,2:00}", multiAccountValue.Count);
                            foreach (var divider in dividers)
                            {
                                var inner = new StringBuilder();
                                // Example: entries (Index 1, Value "60") and (Index 2, Value "40")
                                // add "0160" and "0240" after the mode and "02". PadLeft only
                                // pads, so a value longer than two characters is kept whole.
                                inner.Append(string.Format("{0,2:00}", divider.Index));
                                inner.Append(divider.Value.PadLeft(2, '0'));
                                innerValue += inner.ToString();
                            }
                            MultiAccountInfo = innerValue;
                            break;
                        case MultiAccountMode.AmountOld:
                            innerValue += Convert.ToByte(MultiAccountMode.AmountOld).ToString();
                            innerValue += string.Format("{0,2:00}", multiAccountValue.Count);
                            foreach (var divider in dividers)
                            {
                                var inner = new StringBuilder();
                                inner.Append(string.Format("{0,2:00}", divider.Index));
                                // Amounts are padded to 12 digits, so Value "50000" becomes
                                // "000000050000".
                                inner.Append(divider.Value.PadLeft(12, '0'));
                                innerValue += inner.ToString();
                            }
                            MultiAccountInfo = innerValue;
                            break;
                        case MultiAccountMode.PercentNew:
                            innerValue += Convert.ToByte(MultiAccountMode.PercentNew).ToString();
                            innerValue += string.Format("{0,2:00}", multiAccountValue.Count);
                            foreach (var divider in dividers)
                            {
                                var inner = new StringBuilder();
                                // The new layouts start each entry with a literal 1 here and a
                                // literal 3 in the IBAN branch below. Example: Index 7, Value "25"
                                // gives "1" + "0007" + "025" = "10007025".
                                inner.Append(1);
                                inner.Append(string.Format("{0,4:0000}", divider.Index));
                                inner.Append(divider.Value.PadLeft(3, '0'));
                                innerValue += inner.ToString();
                            }
                            MultiAccountInfo = innerValue;
                            break;
                        case MultiAccountMode.AmountNew:
                            innerValue += Convert.ToByte(MultiAccountMode.AmountNew).ToString();
                            innerValue += string.Format("{0,2:00}", multiAccountValue.Count);
                            foreach (var divider in dividers)
                            {
                                var inner = new StringBuilder();
                                inner.Append(1);
                                inner.Append(string.Format("{0,4:0000}", divider.Index));
                                inner.Append(divider.Value.PadLeft(12, '0'));
                                innerValue += inner.ToString();
                            }
                            MultiAccountInfo = innerValue;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("multiAccountMode", multiAccountMode, string.Format("Parameter {0} is null or invalid,", nameof(multiAccountMode)));
                    }
                    // Returns early for the row-index branch; the IBAN branch falls through to the
                    // return at the end.
                    return this;
                }
                catch (Exception ex)
                {
                    // The error is logged and rethrown unchanged, so callers still see the
                    // ArgumentOutOfRangeException for an unknown mode.
                    Utility.LogPcPos(ex);
                    throw;
                }
            }
            else if (multiAccountValue is List<MultiAccountPosDividerEx>)
            {
                var dividers = multiAccountValue as List<MultiAccountPosDividerEx>;
                try
                {
                    switch (multiAccountMode)
                    {
                        case MultiAccountMode.PercentOld:
                            innerValue += Convert.ToByte(MultiAccountMode.PercentOld).ToString();
                            innerValue += string.Format("{0,2:00}", multiAccountValue.Count);
                            foreach (var divider in dividers)
                            {
                                var inner = new StringBuilder();
                                // The IBAN is appended as given; its 26-character, IR-prefixed
                                // form is only checked later in CheckConfigPolicy.
                                inner.Append(divider.Iban);
                                inner.Append(divider.Value.PadLeft(2, '0'));
                                innerValue += inner.ToString();
                            }
                            MultiAccountInfo = innerValue;
                            break;
                        case MultiAccountMode.AmountOld:
                            innerValue += Convert.ToByte(MultiAccountMode.AmountOld).ToString();
                            innerValue += string.Format("{0,2:00}", multiAccountValue.Count);
                            foreach (var divider in dividers)
                            {
                                var inner = new StringBuilder();
                                inner.Append(divider.Iban);
                                inner.Append(divider.Value.PadLeft(12, '0'));
                                innerValue += inner.ToString();
                            }
                            MultiAccountInfo = innerValue;
                            break;
                        case MultiAccountMode.PercentNew:
                            innerValue += Convert.ToByte(MultiAccountMode.PercentNew).ToString();
                            innerValue += string.Format("{0,2:00}", multiAccountValue.Count);
                            foreach (var divider in dividers)
                            {
                                var inner = new StringBuilder();
                                // Example: IBAN of 26 characters and Value "25" gives "3" + IBAN +
                                // "025", 30 characters per entry.
                                inner.Append(3);
                                inner.Append(divider.Iban);
                                inner.Append(divider.Value.PadLeft(3, '0'));
                                innerValue += inner.ToString();
                            }
                            MultiAccountInfo = innerValue;
                            break;
                        case MultiAccountMode.AmountNew:
                            innerValue += Convert.ToByte(MultiAccountMode.AmountNew).ToString();
                            innerValue += string.Format("{0,2:00}", multiAccountValue.Count);
                            foreach (var divider in dividers)
                            {
                                var inner = new StringBuilder();
                                inner.Append(3);
                                inner.Append(divider.Iban);
                                inner.Append(divider.Value.PadLeft(12, '0'));
                                innerValue += inner.ToString();
                            }
                            MultiAccountInfo = innerValue;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("multiAccountMode", multiAccountMode, string.Format("Parameter {0} is null or invalid,", nameof(multiAccountMode)));
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    throw;
                }
            }
           return this;
        }

        /// <summary>
        /// Turns IBAN entries into row-index entries by asking the web service for each IBAN's row
        /// number, then packs them through the generic overload, so _multiAccountValue is filled
        /// and not _multiAccountValueEx.
        /// </summary>
        internal Transaction SetMultiAccount(string terminalId, string merchantId, List<MultiAccountPosDividerEx> multiAccountValueEx, MultiAccountMode multiAccountMode)
        {
            try
            {
                // error handling
                if (string.IsNullOrEmpty(terminalId))
                    throw new PcPosBadInputException(nameof(terminalId), SadadErrorCodes.InvalidTerminalId);
                if (string.IsNullOrEmpty(merchantId))
                    throw new PcPosBadInputException(nameof(merchantId), SadadErrorCodes.InvalidAccountId);
                // create instance of function result
                var dividers = new List<MultiAccountPosDivider>();
                // create instance of input data
                var ibans = new List<string>();
                // A null list raises a NullReferenceException here, before any request is sent.
                multiAccountValueEx.ForEach(mv => ibans.Add(mv.Iban));
                // convert input to json string
                var jsonInput = Newtonsoft.Json.JsonConvert.SerializeObject(new IbanRowNumberRequest()
                {
                    inp_Acq = merchantId,
                    inp_TerminalId = terminalId,
                    ibans = ibans.ToArray()
                });
                // send request to webservice
                var webResponse = Utility.RequestPcPosWebService<SadadWebResponse>(PcPosBusiness.URL, jsonInput);
                // generate function output
                for (int i = 0; i < webResponse.Output.Length; i++)
                    dividers.Add(new MultiAccountPosDivider()
                    {
                       Index = webResponse.Output[i].RowNo,
                       Value = multiAccountValueEx[i].Value
                    });
                // return function result
                return SetMultiAccount(dividers, multiAccountMode);
            }
            catch { throw; }
        }

        /// <summary>
        /// Bill id and pay id are joined with a comma; CheckConfigPolicy splits on that comma, so a
        /// comma inside either id would shift the fields. This also forces the Bill processing
        /// code.
        /// </summary>
        internal Transaction SetBillInfo(string billId, string payId)
        {
            BillInfo = string.Format("{0},{1}", billId, payId);
            ProcessingCode = ProcessingCode.Bill;
            return this;
        }

        internal Transaction SetCardInfo(string cardInfo)
        {
            CardInfo = cardInfo;
            return this;
        }

        internal Transaction SetOrderId(string orderId)
        {
            OrderId = orderId;
            return this;
        }

        /// <summary>
        /// Builds the entry count followed by, for each pair, key length, key, value length and
        /// value. Example: one pair ("a", "xy") gives "1" + "1a2xy" = "11a2xy". Lengths are not
        /// padded, so a 10-character key writes "10". A null key or value raises a
        /// NullReferenceException.
        /// </summary>
        internal Transaction SetAdvertisement(List<KeyValuePair<string, string>> AdvertisementData)
        {
            if (AdvertisementData == null || AdvertisementData.Count == 0)
                AdvertisementText = "";
            else
            {
                string innerValue = "";
                foreach (var item in AdvertisementData)
                {
                    innerValue += string.Format("{0}{1}{2}{3}", item.Key.Length, item.Key, item.Value.Length, item.Value);
                }
                AdvertisementText = AdvertisementData.Count.ToString() + innerValue;
            }

            return this;
        }

        /// <summary>
        /// Decodes the reply as UTF-16 little-endian text and reads fixed-width fields in order,
        /// removing trailing NUL characters. The layout is 137 characters (274 bytes); a shorter
        /// buffer makes GetRange throw, and the error is logged and rethrown.
        /// </summary>
        internal override PosResult Deserialize(byte[] buffer)
        {
            try
            {
                Result = new PosResult();
                var rMessage = new List<char>();
                rMessage.AddRange(Encoding.Unicode.GetChars(buffer));
                var index = 0;
                // Character offsets: response code 0–3, amount 4–16, card number 17–33, processing
                // code 34–40, transaction number 41–47.
                Result.ResponseCode = new string(rMessage.GetRange(index, 4).ToArray()).TrimEnd('\0');
                index += 4;
                Result.Amount = new string(rMessage.GetRange(index, 13).ToArray()).TrimEnd('\0');
                index += 13;
                Result.CardNo = new string(rMessage.GetRange(index, 17).ToArray()).TrimEnd('\0');
                index += 17;
                Result.ProcessingCode = new string(rMessage.GetRange(index, 7).ToArray()).TrimEnd('\0');
                index += 7;
                Result.TransactionNo = new string(rMessage.GetRange(index, 7).ToArray()).TrimEnd('\0');
                index += 7;
                var dateTimeBytes = new byte[16];
                // Six characters (48–53) are skipped unread, so the date/time field starts at
                // character 54.
                index += 6;
                // An all-NUL date/time field means the terminal sent no timestamp, so the PC's
                // clock is used instead.
                if (new string(rMessage.GetRange(index, 8).ToArray()).Trim('\0').Length == 0)
                {
                    Result.TransactionDate = Utility.GetPersianPcDate();
                    Result.TransactionTime = Utility.GetPersianPcTime();
                }
                else
                {
                    // The same eight characters are reread as raw bytes: character 54 starts at
                    // byte 108, because each UTF-16 character takes two bytes. The 16 bytes are
                    // then read as eight Int16 values.
                    Array.Copy(buffer, index * 2, dateTimeBytes, 0, 16);
                    var pT = Utility.GetPersianPosDate(Utility.ByteArrayToInt16Array(dateTimeBytes));
                    Result.TransactionDate = pT.Date;
                    Result.TransactionTime = pT.Time;
                }
                index += 8;
                // Remaining offsets: RRN 62–74, approval code 75–81, terminal id 82–90, merchant
                // id 91–106, optional field 107–136.
                Result.Rrn = new string(rMessage.GetRange(index, 13).ToArray()).TrimEnd('\0');
                index += 13;
                Result.ApprovalCode = new string(rMessage.GetRange(index, 7).ToArray()).TrimEnd('\0');
                index += 7;
                Result.TerminalId = new string(rMessage.GetRange(index, 9).ToArray()).TrimEnd('\0');
                index += 9;
                Result.MerchantId = new string(rMessage.GetRange(index, 16).ToArray()).TrimEnd('\0');
                index += 16;
                Result.OptionalField = new string(rMessage.GetRange(index, 30).ToArray()).TrimEnd('\0');
                index += 30;
                // Start replaces this status with the activity's own PcPosStatusCode when it
                // returns a successful result.
                Result.PcPosStatusCode = 4;
                return Result;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Runs the exchange: validate, connect, Inm/Ack handshake, send the request, receive and
        /// analyse the reply, then send a closing Ack or Nack unless canceled. Every exit returns a
        /// PosResult, and the outer finally disconnects the modem.
        /// </summary>
        internal override PosResult Start(string serialNo)
        {
            TransactionMessage message = new TransactionMessage();
            try
            {
                // Runs before connecting, so invalid input never opens a connection; its
                // exceptions are turned into status-5 results by the catch blocks below.
                CheckConfigPolicy();
                try
                {
                    Modem.Connect();
                }
                catch (Exception ex)
                {
                    // Connection failure gives status 0 with response "223", the same as socket
                    // and IO errors below; the outer finally still calls Disconnect.
                    Utility.LogPcPos(ex);
                    return new PosResult()
                    {
                        OrderId = OrderId,
                        PcPosStatusCode = 0,
                        ResponseCode = "223",
                    };

                }
                message.SetPacketType(PacketType.Inm);
                message.SetVersion(FrameVersion.Sadad);
                // State is read right after Transmitter, so the request is built only when the
                // terminal's answer to this packet left State at Ack; otherwise the fallback
                // result built from local data is returned.
                var buffer = Transmitter(message);
                if (State == PacketType.Ack)
                {
                    message = new TransactionMessage();
                    message.SetPacketType(PacketType.Request);
                    message.SetVersion(FrameVersion.Sadad);
                    message.SetMessageType("0200");
                    // The processing code's numeric value is padded to six digits, for example 3
                    // becomes "000003".
                    message.SetProcessingCode(((int)ProcessingCode).ToString().PadLeft(6, '0'));
                    message.SetSerialNo(serialNo);
                    message.SetDllVersion(DllVersion);
                    message.SetAmount(Amount);
                    // A non-empty single SaleId takes priority; otherwise MultiSaleId is sent,
                    // which may be null if neither was set.
                    if (!string.IsNullOrEmpty(SaleId))
                        message.SetSaleId(SaleId);
                    else
                        message.SetSaleId(MultiSaleId);
                    if (ProviderId > 0 && ServiceCode > 0 && Count > 0 && ProviderId <= 999 && ServiceCode <= 9999 && Count <= 999)
                        message.SetFixedDuty(ProviderId, ServiceCode, Count);
                    message.SetOrderId(OrderId);
                    message.SetMultiAccount(MultiAccountInfo);
                    message.SetCardInfo(CardInfo);
                    message.SetBillInfo(BillInfo);
                    message.SetAdvertisement(AdvertisementText);
                    try
                    {
                        // Logging errors are ignored so a serialization problem cannot stop the
                        // payment.
                        Logger.Info(Newtonsoft.Json.JsonConvert.SerializeObject(message));
                    }
                    catch { }
                    buffer = Transmitter(message);
                    // Without an Ack for the request, a result with the PC date and time, the
                    // requested amount and empty card data is returned.
                    if (State == PacketType.Ack)
                    {
                        try
                        {
                            // The Ack only confirms the request was received; this second receive
                            // waits for the terminal's actual reply, which Analyse uses to update
                            // State and Result.
                            buffer = Modem.Receive();
                            Analyse(buffer);
                            if (State == PacketType.Response || State == PacketType.Enq)
                            {
                                // Sale ids are echoed back as the single id, the multi ids joined
                                // with commas, or "" when neither is set.
                                Result.SaleId = !string.IsNullOrEmpty(SaleId) ? SaleId : string.Join(",", MultiSaleId != null ? MultiSaleId.SaleIds.ConvertAll(s => s.SaleId).ToArray() : new string[] { "" });
                                Result.OrderId = OrderId;
                                Result.PcPosStatusCode = PcPosStatusCode;
                                return Result;
                            }
                            else
                                return new PosResult()
                                {
                                    Amount = Amount.ToString(),
                                    TransactionDate = Utility.GetPersianPcDate(),
                                    TransactionTime = Utility.GetPersianPcTime(),
                                    ApprovalCode = "",
                                    CardNo = "",
                                    MerchantId = "",
                                    SaleId = !string.IsNullOrEmpty(SaleId) ? SaleId : string.Join(",", MultiSaleId != null ? MultiSaleId.SaleIds.ConvertAll(s => s.SaleId).ToArray() : new string[] { "" }),
                                    OrderId = OrderId,
                                    PcPosStatusCode = PcPosStatusCode,
                                };
                        }
                        finally
                        {
                            // This finally runs on both return paths and on exceptions. It answers
                            // with Ack after a Response, Enq or Eot, with Nack after a modem
                            // timeout, and otherwise sends the packet without setting a packet
                            // type.
                            if (!IsCanceled)
                            {
                                message = new TransactionMessage();
                                if (State == PacketType.Response || State == PacketType.Enq || State == PacketType.Eot)
                                    message.SetPacketType(PacketType.Ack);
                                else if (Modem.HasTimeoutError)
                                    message.SetPacketType(PacketType.Nack);
                                message.SetVersion(FrameVersion.Sadad);
                                Modem.Send(message);
                            }
                        }
                    }
                    else
                        return new PosResult()
                        {
                            Amount = Amount.ToString(),
                            TransactionDate = Utility.GetPersianPcDate(),
                            TransactionTime = Utility.GetPersianPcTime(),
                            ApprovalCode = "",
                            CardNo = "",
                            MerchantId = "",
                            SaleId = !string.IsNullOrEmpty(SaleId) ? SaleId : string.Join(",", MultiSaleId != null ? MultiSaleId.SaleIds.ConvertAll(s => s.SaleId).ToArray() : new string[] { "" }),
                            OrderId = OrderId,
                            PcPosStatusCode = PcPosStatusCode,
                        };
                }
                else
                    return new PosResult()
                    {
                        Amount = Amount.ToString(),
                        TransactionDate = Utility.GetPersianPcDate(),
                        TransactionTime = Utility.GetPersianPcTime(),
                        ApprovalCode = "",
                        CardNo = "",
                        MerchantId = "",
                        SaleId = !string.IsNullOrEmpty(SaleId) ? SaleId : string.Join(",", MultiSaleId != null ? MultiSaleId.SaleIds.ConvertAll(s => s.SaleId).ToArray() : new string[] { "" }),
                        OrderId = OrderId,
                        PcPosStatusCode = PcPosStatusCode,
                    };
            }
            catch(SocketException sE)
            {
                // Socket and IO errors give status 0 with response "223", which callers cannot
                // tell apart from a failed connection.
                Utility.LogPcPos(sE);
                return new PosResult()
                {
                    OrderId = OrderId,
                    PcPosStatusCode = 0,
                    ResponseCode = "223"
                };
            }
            catch (System.IO.IOException oE)
            {
                Utility.LogPcPos(oE);
                return new PosResult()
                {
                    OrderId = OrderId,
                    PcPosStatusCode = 0,
                    ResponseCode = "223"
                };
            }
            catch (BaseExceptions ex)
            {
                // Exceptions derived from BaseExceptions, such as those thrown by the validation
                // below, give status 5 with their numeric response code.
                Utility.LogPcPos(ex);
                return new PosResult()
                {
                    OrderId = OrderId,
                    PcPosStatusCode = 5,
                    ResponseCode = ((int)ex.ResponseCode).ToString()
                };
            }
            catch (Exception ex)
            {
                // Any other error gives status 5 with no response code.
                Utility.LogPcPos(ex);
                return new PosResult()
                {
                    OrderId = OrderId,
                    PcPosStatusCode = 5
                };
            }
            finally
            {
                Modem.Disconnect();
            }
        }

        /// <summary>
        /// Picks a configuration scenario from the processing code, then throws on the first rule
        /// the stored fields break. The checks run in this order: amount, order id, bill id, pay
        /// id, sale ids, multi-account.
        /// </summary>
        internal override void CheckConfigPolicy()
        {
            // pick the configuration scenario for the processing code
            var ts = TransactionScenario.Sale;
            switch (ProcessingCode)
            {
                case ProcessingCode.Normal:
                    ts = TransactionScenario.Sale;
                    break;
                case ProcessingCode.Bill:
                    ts = TransactionScenario.Bill;
                    break;
                // FixedDuty and any code not listed keep the Sale scenario.
                case ProcessingCode.FixedDuty:
                    break;
                case ProcessingCode.Inquired:
                    ts = TransactionScenario.Inquiry;
                    break;
                case ProcessingCode.Government:
                case ProcessingCode.MultiSaleIdGovernment:
                    ts = TransactionScenario.Government;
                    break;
                default:
                    break;
            }

            if (Config.GetValue<bool>(ts, ConfigValueName.IsAmountRequired))
            {
                if (Amount < (decimal)Config.GetValue<int>(ts, ConfigValueName.MinAmount))
                    throw new MinimumValueException(PcPosActivity.ResourceSet.GetString("SmallAmountException"), SadadErrorCodes.InvalidAmount);
                // The upper bound is the largest 12-digit amount, 999,999,999,999, regardless of
                // scenario.
                if (Amount > (decimal)999999999999)
                    throw new MaximumValueException(PcPosActivity.ResourceSet.GetString("BigAmountException"), SadadErrorCodes.InvalidAmount);
            }
            if (Config.GetValue<bool>(ts, ConfigValueName.IsOrderIdRequired) && string.IsNullOrEmpty(OrderId))
                throw new PcPosBadInputException(SadadErrorCodes.InvalidOrderId);

            if (Config.GetValue<bool>(ts, ConfigValueName.IsBillIdRequired))
            {
                var billId = string.Empty;
                try
                {
                    // A null BillInfo makes Split throw; the empty catch leaves billId empty, so
                    // the check below reports InvalidBillId.
                    billId = BillInfo.Split(',')[0];
                }
                catch { }
                if (string.IsNullOrEmpty(billId))
                    throw new PcPosBadInputException(SadadErrorCodes.InvalidBillId);
                // In .NET, \d also matches non-ASCII decimal digits, and $ also matches before a
                // final newline.
                if (!Regex.IsMatch(billId, @"^\d+$"))
                    throw new PcPosBadInputException(PcPosActivity.ResourceSet.GetString("InvalidBillIdException"), SadadErrorCodes.InvalidBillId);
            }
            if (Config.GetValue<bool>(ts, ConfigValueName.IsPayIdRequired))
            {
                var payId = string.Empty;
                try
                {
                    // A BillInfo without a comma makes [1] throw; the empty catch leaves payId
                    // empty, which gives InvalidPayId.
                    payId = BillInfo.Split(',')[1];
                }
                catch { }
                if (string.IsNullOrEmpty(payId))
                    throw new PcPosBadInputException(SadadErrorCodes.InvalidPayId);
                if (!Regex.IsMatch(payId, @"^\d+$"))
                    throw new PcPosBadInputException(PcPosActivity.ResourceSet.GetString("InvalidPayIdException"), SadadErrorCodes.InvalidBillId);
            }
            if (Config.GetValue<bool>(ts, ConfigValueName.IsSaleIdRequired))
            {
                if (Config.GetValue<bool>(ts, ConfigValueName.IsMultiSaleId))
                {
                    // The maximum count is always read from the Government scenario, whatever
                    // scenario was picked above.
                    var maxCountKV = Config.GetValue<int>(TransactionScenario.Government, ConfigValueName.MaxSaleId);
                    if (MultiSaleId == null || MultiSaleId.Count <= 0 || MultiSaleId.Count > maxCountKV)
                        throw new PcPosBadInputException(SadadErrorCodes.InvalidSaleOrInquiryId);
                    if (!MultiSaleId.SaleIds.TrueForAll(sid => sid.SaleId.Length <= 40))
                        throw new PcPosBadInputException(PcPosActivity.ResourceSet.GetString("BigSaleIdException"), SadadErrorCodes.SaleOrInquiryIdLengthMaxExceed);
                    if (!MultiSaleId.SaleIds.TrueForAll(sid => Regex.IsMatch(sid.SaleId, @"^\d+$")))
                        throw new PcPosBadInputException(PcPosActivity.ResourceSet.GetString("InvalidSaleIdException"), SadadErrorCodes.InvalidSaleOrInquiryId);
                    // Each sale id needs at most 40 digits and an index from 1 to 9999.
                    if (!MultiSaleId.SaleIds.TrueForAll(sid => sid.Index > 0 && sid.Index < 10000))
                        throw new PcPosBadInputException(PcPosActivity.ResourceSet.GetString("InvalidSaleIdException"), SadadErrorCodes.InvalidSaleOrInquiryId);
                }
                else
                {
                    if (string.IsNullOrEmpty(SaleId))
                        throw new PcPosBadInputException(SadadErrorCodes.InvalidSaleOrInquiryId);
                    // For FixedDuty only the presence of a sale id is checked, not its length or
                    // its characters.
                    if (ProcessingCode != ProcessingCode.FixedDuty)
                    {
                        if (SaleId.Length > 40)
                            throw new PcPosBadInputException(PcPosActivity.ResourceSet.GetString("BigSaleIdException"), SadadErrorCodes.SaleOrInquiryIdLengthMaxExceed);
                        if (!Regex.IsMatch(SaleId, @"^\d+$"))
                            throw new PcPosBadInputException(PcPosActivity.ResourceSet.GetString("InvalidSaleIdException"), SadadErrorCodes.InvalidSaleOrInquiryId);
                    }
                }
            }
            else if (ProcessingCode != ProcessingCode.FixedDuty && !string.IsNullOrEmpty(SaleId))
            {
                // A sale id that is supplied when not required is still checked, except for
                // FixedDuty.
                if (SaleId.Length > 40)
                    throw new PcPosBadInputException(PcPosActivity.ResourceSet.GetString("BigSaleIdException"), SadadErrorCodes.SaleOrInquiryIdLengthMaxExceed);
                if (!Regex.IsMatch(SaleId, @"^\d+$"))
                    throw new PcPosBadInputException(PcPosActivity.ResourceSet.GetString("InvalidSaleIdException"), SadadErrorCodes.InvalidSaleOrInquiryId);
            }
            // shaparak & bank compatibility check
            if (Config.GetValue<bool>(ts, ConfigValueName.IsMultiAccount))
            {
                // The limit comes from the Sale scenario's MaxIban value; the fixed "1 to 10" text
                // in the messages below does not follow it.
                var maxCountKV = Config.GetValue<int>(TransactionScenario.Sale, ConfigValueName.MaxIban);
                // Row-index entries are checked when present; IBAN entries are checked only when
                // there are none. Missing data in both is an error.
                if (_multiAccountValue != null)
                {
                    if (_multiAccountValue.Count <= 0 || _multiAccountValue.Count > maxCountKV)
                        throw new PcPosBadInputException("Multi-Account must be set and the count must be between 1 to 10.", SadadErrorCodes.MultiAccountCount);
                    if (_multiAccountValue.Exists(mmpd => mmpd.Index <= 0 || !(mmpd.Index < 10000)))
                        throw new PcPosBadInputException("Index must be between 1 to 9999", SadadErrorCodes.UnallowableAccountRowIndex);
                    decimal sum = 0;
                    // Values are parsed with decimal.Parse in the current culture; a non-numeric
                    // value throws FormatException, which Start turns into a status-5 result.
                    _multiAccountValue.ForEach(mav => sum += decimal.Parse(mav.Value));
                    switch (_multiAccountMode)
                    {
                        case MultiAccountMode.PercentOld:
                        case MultiAccountMode.PercentNew:
                            // Percentage modes must total exactly 100, for example "60" and "40".
                            if (sum != 100)
                                throw new PcPosBadInputException("Multi-Account data is not valid.", SadadErrorCodes.MultiAccountInvalidData);
                            break;
                        default:
                            // Amount modes must total the transaction amount: Amount 150000 passes
                            // with "100000" and "50000".
                            if (sum != Amount)
                                throw new PcPosBadInputException("Multi-Account data is not valid.", SadadErrorCodes.MultiAccountInvalidData);
                            break;
                    }
                }
                else
                {
                    if (_multiAccountValueEx == null)
                        throw new PcPosBadInputException("Multi-Account data is not declared.", SadadErrorCodes.MultiAccountInvalidData);
                    if (_multiAccountValueEx.Count <= 0 || _multiAccountValueEx.Count > maxCountKV)
                        throw new PcPosBadInputException("Multi-Account must be set and the count must be between 1 to 10.", SadadErrorCodes.MultiAccountCount);
                    // Each IBAN must start with "IR" in any letter case and be exactly 26
                    // characters long; a null IBAN throws NullReferenceException instead.
                    if (_multiAccountValueEx.Exists(mmpd => !(mmpd.Iban.StartsWith("IR",StringComparison.InvariantCultureIgnoreCase)) || !(mmpd.Iban.Length == 26)))
                        throw new PcPosBadInputException("IBANs must be start with IR and their length must be 26", SadadErrorCodes.InvalidIban);
                    decimal sum = 0;
                    _multiAccountValueEx.ForEach(mav => sum += decimal.Parse(mav.Value));
                    switch (_multiAccountMode)
                    {
                        case MultiAccountMode.PercentOld:
                        case MultiAccountMode.PercentNew:
                            if (sum != 100)
                                throw new PcPosBadInputException("Multi-Account data is not valid.", SadadErrorCodes.MultiAccountInvalidData);
                            break;
                        default:
                            if (sum != Amount)
                                throw new PcPosBadInputException("Multi-Account data is not valid.", SadadErrorCodes.MultiAccountInvalidData);
                            break;
                    }
                }
            }
        }
        #endregion
    }
}
