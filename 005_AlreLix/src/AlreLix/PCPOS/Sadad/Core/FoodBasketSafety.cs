/*
 * Sends one request, carrying a function code and an amount, to a PC-POS terminal through Modem
 * and returns the parsed reply as a PosResult. Callers chain SetOrderId, SetAmount and
 * SetTransactionFunctionCode, then call Start with a serial number. Start checks the inputs
 * against the sale configuration and connects. It then sends an Inm packet and, if State comes
 * back as Ack, a request frame. After a second Ack it receives a frame and passes it to Analyse;
 * when State is Response it returns Result, which Deserialize fills from a fixed-width UTF-16
 * reply. Every PosResult that Start returns carries the order id, and the modem is disconnected on
 * every exit.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;
using AlreLix.PCPOS.Sadad.Core.Models.Configurations;

namespace AlreLix.PCPOS.Sadad.Core
{
    internal class FoodBasketSafety: PcPosActivity<PosResult>
    {
        #region Fields

        private decimal Amount { get; set; }
        private string TransactionFunctionCode { get; set; }
        private string OrderId { set; get; }
        #endregion


        #region Constructor
       
        /// <summary>
        /// IsCanceled starts false, so by default Start sends its closing Ack or Nack packet.
        /// </summary>
        internal FoodBasketSafety(IModem modem):base(modem)
        {
            IsCanceled = false;
        }
        #endregion


        #region Functions
        /// <summary>
        /// Each setter returns this so the three values can be chained before Start; none of them
        /// validates, which is left to CheckConfigPolicy.
        /// </summary>
        internal FoodBasketSafety SetOrderId(string orderId)
        {
            OrderId = orderId;
            return this;
        }
        internal FoodBasketSafety SetAmount(decimal amount)
        {
            Amount = amount;
            return this;
        }
        internal FoodBasketSafety SetTransactionFunctionCode(string transactionFunctionCode)
        {
            TransactionFunctionCode = transactionFunctionCode;
            return this;
        }

        /// <summary>
        /// Decodes the buffer as UTF-16 little-endian, so each character takes two bytes, then
        /// slices thirteen fixed-width fields in order, trimming trailing NUL padding from each.
        /// The widths add up to 108 characters, or 216 bytes; a shorter buffer makes GetRange
        /// throw, and that exception is logged and rethrown to the caller.
        /// </summary>
        internal override PosResult Deserialize(byte[] buffer)
        {
            try
            {
                Result = new PosResult();
                var identity = new List<char>();
                identity.AddRange(Encoding.Unicode.GetChars(buffer));

                // startIndex advances by each field's width: the amount, for example, starts at 4
                // + 3 + 2 = 9 and occupies characters 9 through 20.
                int startIndex = 0;
                var version = new string(identity.GetRange(startIndex, 4).ToArray()).TrimEnd('\0');
                startIndex += 4;

                var length = new string(identity.GetRange(startIndex, 3).ToArray()).TrimEnd('\0');
                startIndex += 3;

                var reponseCode = new string(identity.GetRange(startIndex, 2).ToArray()).TrimEnd('\0');
                startIndex += 2;

                var amount = new string(identity.GetRange(startIndex, 12).ToArray()).TrimEnd('\0');
                startIndex += 12;

                var cardNo = new string(identity.GetRange(startIndex, 16).ToArray()).TrimEnd('\0');
                startIndex += 16;

                var processingCode = new string(identity.GetRange(startIndex, 6).ToArray()).TrimEnd('\0');
                startIndex += 6;

                var transactionNo = new string(identity.GetRange(startIndex, 6).ToArray()).TrimEnd('\0');
                startIndex += 6;

                var rrn = new string(identity.GetRange(startIndex, 12).ToArray()).TrimEnd('\0');
                startIndex += 12;

                var approvalCode = new string(identity.GetRange(startIndex, 6).ToArray()).TrimEnd('\0');
                startIndex += 6;

                var terminalId = new string(identity.GetRange(startIndex, 8).ToArray()).TrimEnd('\0');
                startIndex += 8;

                var merchantId = new string(identity.GetRange(startIndex, 15).ToArray()).TrimEnd('\0');
                startIndex += 15;

                var transactionDate = new string(identity.GetRange(startIndex, 10).ToArray()).TrimEnd('\0');
                startIndex += 10;

                var transactionTime = new string(identity.GetRange(startIndex, 8).ToArray()).TrimEnd('\0');
                startIndex += 8;

               
                // Eleven of the decoded fields are copied to Result as raw strings, without
                // numeric parsing.
                Result.ResponseCode = reponseCode;
                Result.Amount = amount;
                Result.CardNo = cardNo;
                Result.ProcessingCode = processingCode;
                Result.TransactionNo = transactionNo;
                Result.Rrn = rrn;
                Result.ApprovalCode = approvalCode;
                Result.TerminalId = terminalId;
                Result.MerchantId = merchantId;
                Result.TransactionDate = transactionDate;
                Result.TransactionTime = transactionTime;

                // Success here only means the frame was sliced; the terminal's own outcome stays
                // in ResponseCode as text.
                Result.PcPosStatusCode = (int)Core.PcPosStatusCode.Success;
                return Result;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Runs the whole exchange and reports failures in the returned PosResult instead of
        /// throwing: socket and I/O errors map to Cancel with PcPosNotConnected, BaseExceptions to
        /// Failed with their own code, and anything else to Failed with no response code.
        /// </summary>
        internal override PosResult Start(string serialNo)
        {
            var message = new NonTransactionMessage();

            PosResult result;
            try
            {
                // Validation runs before connecting, so bad input is rejected before the terminal
                // is contacted; its exceptions land in the catch blocks below.
                this.CheckConfigPolicy();
                try
                {
                    // A failed connect returns early with Cancel, yet the outer finally still
                    // calls Disconnect.
                    Modem.Connect();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    return new PosResult { OrderId = OrderId, PcPosStatusCode = (int)Core.PcPosStatusCode.Cancel, ResponseCode = ((int)SadadErrorCodes.PcPosNotConnected).ToString() };
                }

                // The Inm packet uses the Sadad frame version; the State left after Transmitter
                // decides whether the request is sent at all.
                message.SetPacketType(PacketType.Inm);
                message.SetVersion(FrameVersion.Sadad);
                var buffer = Transmitter(message);
                if (State == PacketType.Ack)
                {
                    // The request itself is framed with SadadV2 and carries the serial number,
                    // function code and amount.
                    message = new NonTransactionMessage();
                    message.SetPacketType(PacketType.Request);
                    message.SetVersion(FrameVersion.SadadV2);
                    message.SetSerialNo(serialNo);
                    message.SetFunctionCode(TransactionFunctionCode);
                    message.SetAmount(Amount);
                    buffer = Transmitter(message);

                    if (State == PacketType.Ack)
                    {
                        try
                        {
                            // The reply is read by a separate receive after the request's Ack; the
                            // State left after Analyse decides between returning this.Result and a
                            // bare status.
                            buffer = Modem.Receive();
                            this.Analyse(buffer);

                            if (State == PacketType.Response)
                            {
                                var res = this.Result;
                                res.OrderId = OrderId;
                                res.PcPosStatusCode = PcPosStatusCode;
                                return res;
                            }

                            // Any other frame kind yields a result with no reply fields, its
                            // status taken from the inherited PcPosStatusCode.
                            return new PosResult { OrderId = OrderId, PcPosStatusCode = PcPosStatusCode };

                        }
                        finally
                        {
                            // This finally runs even after the returns above and answers the
                            // terminal unless the activity was canceled: Ack after a Response or
                            // Eot, Nack when the modem reports a timeout.
                            if (!IsCanceled)
                            {
                                message = new NonTransactionMessage();
                                if ((State == PacketType.Response) || (State == PacketType.Eot))
                                {
                                    message.SetPacketType(PacketType.Ack);
                                }
                                else if (Modem.HasTimeoutError)
                                {
                                    message.SetPacketType(PacketType.Nack);
                                }
                                message.SetVersion(FrameVersion.Sadad);

                                this.Modem.Send(message);
                            }
                        }
                    }

                    // Reached only when the request frame was not acknowledged, since the block
                    // above always returns or throws.
                    result = new PosResult { OrderId = OrderId, PcPosStatusCode = PcPosStatusCode };
                }
                else
                {
                    // The Inm packet was not acknowledged, so no request is sent.
                    result = new PosResult { OrderId = OrderId, PcPosStatusCode = PcPosStatusCode };
                }
            }
            catch (SocketException ex)
            {
                // Socket and I/O failures are both reported as a lost terminal link, with Cancel
                // status.
                Utility.LogPcPos(ex);
                result = new PosResult { OrderId = OrderId, PcPosStatusCode = (int)Core.PcPosStatusCode.Cancel, ResponseCode = ((int)SadadErrorCodes.PcPosNotConnected).ToString() };
            }
            catch (System.IO.IOException ex)
            {
                Utility.LogPcPos(ex);
                result = new PosResult { OrderId = OrderId, PcPosStatusCode = (int)Core.PcPosStatusCode.Cancel, ResponseCode = ((int)SadadErrorCodes.PcPosNotConnected).ToString() };
            }
            catch (BaseExceptions ex)
            {
                Utility.LogPcPos(ex);
                // Typed errors keep their SadadErrorCodes value, converted to a string, as the
                // response code.
                result = new PosResult { OrderId = OrderId, PcPosStatusCode = (int)Core.PcPosStatusCode.Failed, ResponseCode = ((int)ex.ResponseCode).ToString() };
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                result = new PosResult { OrderId = OrderId, PcPosStatusCode = (int)Core.PcPosStatusCode.Failed };
            }
            finally
            {
                // Disconnect runs on every path, including the early return after a failed
                // connect.
                Modem.Disconnect();
            }
            return result;
        }

        internal override void CheckConfigPolicy()
        {
            // Limits are always read from the Sale scenario configuration, whatever function code
            // is set.
            var scenario = TransactionScenario.Sale;
            if (Config.GetValue<bool>(scenario, ConfigValueName.IsAmountRequired))
            {
                // Both amount checks apply only when IsAmountRequired is true; MinAmount is read
                // as an int and compared to the decimal amount.
                if (this.Amount < Config.GetValue<int>(scenario, ConfigValueName.MinAmount))
                {
                    throw new MinimumValueException(PcPosActivity.ResourceSet.GetString("SmallAmountException"), SadadErrorCodes.InvalidAmount);
                }
                else if (this.Amount > 999999999999)
                {
                    // The cap of 999999999999 is the largest twelve-digit value, matching the
                    // amount field width in Deserialize; 1000000000000 would throw here.
                    throw new MaximumValueException(PcPosActivity.ResourceSet.GetString("BigAmountException"), SadadErrorCodes.InvalidAmount);
                }
            }
            // The order id is checked only when configured; null and empty both fail, while a
            // whitespace-only id passes.
            if (Config.GetValue<bool>(scenario, ConfigValueName.IsOrderIdRequired) && string.IsNullOrEmpty(this.OrderId))
            {
                throw new PcPosBadInputException(SadadErrorCodes.InvalidOrderId);
            }
        }
        #endregion
    }
}
