/*
 * Reads card information from a Sadad PC-POS device with the same Inm, request and receive
 * exchange as the account query, using function code 0003 and a PosCardInfoResult.
 * CheckConfigPolicy runs first and can throw before any connection is made. Deserialize cuts a
 * fixed-width ASCII frame into card info, terminal id, merchant id, card number and PAN. Failures
 * come back as results tagged with the order id and a PcPosStatusCode; connection and Sadad errors
 * also carry a ResponseCode string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;
using AlreLix.PCPOS.Sadad.Core.Models.Configurations;
namespace AlreLix.PCPOS.Sadad.Core
{
    internal class CardInfo : PcPosActivity<PosCardInfoResult>
    {
        internal CardInfo(IModem modem) : base(modem)
        {
            this.IsCanceled = false;
        }
        private string OrderId { get; set; }
        /// <summary>
        /// Set this before Start: CheckConfigPolicy may require a non-empty order id, and every
        /// result echoes it.
        /// </summary>
        internal CardInfo SetOrderId(string orderId)
        {
            this.OrderId = orderId;
            return this;
        }

        /// <summary>
        /// The layout after the 4-char source and 3-char length is: 64 chars of card info at offset
        /// 7, an 8-char terminal id at 71, then a 15-char merchant id at 79, a 12-char card number
        /// at 94 and a 16-char PAN at 106. A full frame is 122 chars.
        /// </summary>
        internal override PosCardInfoResult Deserialize(byte[] buffer)
        {
            try
            {
                this.Result = new PosCardInfoResult();

                List<char> data = new List<char>();
                data.AddRange(Encoding.ASCII.GetChars(buffer));
                int index = 0;
                string source = new string(data.GetRange(index, 4).ToArray()).TrimEnd('\0');
                index += 4;
                string resLength = new string(data.GetRange(index, 3).ToArray()).TrimEnd('\0');
                index += 3;

                // Card info and terminal id are read unconditionally, so a frame shorter than 79
                // chars makes GetRange throw, and the exception is logged and rethrown.
                this.Result.CardInfo = new string(data.GetRange(index, 64).ToArray()).TrimEnd('\0');
                index += 64;

                this.Result.TerminalId = new string(data.GetRange(index, 8).ToArray()).TrimEnd('\0');
                index += 8;
                // The merchant id, card number and PAN are read only if more than two chars remain
                // past the terminal id; otherwise all three are set to empty strings. Example: an
                // 81-char frame gives 81 - 2 = 79, which is not greater than index 79, so it takes
                // the empty branch.
                if (data.Count - 2 > index)//2 aware
                {
                    this.Result.MerchantId = new string(data.GetRange(index, 15).ToArray()).TrimEnd('\0');
                    index += 15;
                    // Only the card number and PAN reads are guarded here. A tail too short for
                    // them is logged and swallowed, leaving them unset while MerchantId is kept. A
                    // tail shorter than the 15-char merchant id throws out of Deserialize.
                    try
                    {
                        this.Result.CardNo = new string(data.GetRange(index, 12).ToArray()).TrimEnd('\0');
                        index += 12;

                        this.Result.Pan = new string(data.GetRange(index, 16).ToArray()).TrimEnd('\0');
                        index += 16;
                    }
                    catch (Exception ex)
                    {
                        Utility.LogPcPos(ex);
                    }
                }
                else
                {
                    this.Result.MerchantId = string.Empty;
                    this.Result.CardNo = string.Empty;
                    this.Result.Pan = string.Empty;
                }
                //Faild
                this.Result.PcPosStatusCode = (int)p006.LocalTokenFaild;

                // The result leaves here with status LocalTokenFaild; Start replaces that status
                // before returning a Response.
                return this.Result;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        internal override PosCardInfoResult Start(string serialNo)
        {
            NonTransactionMessage runCommandMessage = new NonTransactionMessage();
            try
            {
                // A missing required order id throws inside the try, so a handler below turns it
                // into a result and Disconnect still runs.
                CheckConfigPolicy();

                #region connect
                try
                {
                    this.Modem.Connect();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    // Connection failures report LocalNotConnect with the RevocationMode code as
                    // ResponseCode text. The socket and IO handlers below do the same.
                    return new PosCardInfoResult() { OrderId = OrderId, PcPosStatusCode = (int)p006.LocalNotConnect, ResponseCode = ((int)SadadErrorCodes.RevocationMode).ToString() };
                }
                #endregion

                runCommandMessage.SetPacketType(PacketType.Inm);
                runCommandMessage.SetVersion(FrameVersion.Sadad);
                byte[] data = Transmitter(runCommandMessage);

                if (this.State == PacketType.Ack)
                {
                    runCommandMessage = new NonTransactionMessage();
                    runCommandMessage.SetPacketType(PacketType.Request);
                    runCommandMessage.SetVersion(FrameVersion.SadadV2);
                    runCommandMessage.SetSerialNo(serialNo);
                    // Function code 0003 selects the card-info request.
                    runCommandMessage.SetFunctionCode("0003");
                    data = Transmitter(runCommandMessage);
                    if (this.State == PacketType.Ack)
                    {
                        try
                        {
                            data = this.Modem.Receive();
                            this.Analyse(data);

                            if (this.State == PacketType.Response)
                            {
                                var r = this.Result;
                                r.OrderId = OrderId;
                                // Overwrites the LocalTokenFaild status that Deserialize set with
                                // the activity's own PcPosStatusCode.
                                r.PcPosStatusCode = PcPosStatusCode;
                                return r;
                            }
                            // the application did not receive the result
                            return new PosCardInfoResult { OrderId = OrderId, PcPosStatusCode = PcPosStatusCode };
                        }
                        finally
                        {
                            // Unless canceled, the device is answered even when Receive or Analyse
                            // threw. It gets Ack after a Response or Eot, Nack on a modem timeout,
                            // and otherwise a frame with no packet type set.
                            if (!this.IsCanceled)
                            {
                                runCommandMessage = new NonTransactionMessage();
                                if (State == PacketType.Response || State == PacketType.Eot)
                                {
                                    runCommandMessage.SetPacketType(PacketType.Ack);
                                }
                                else if (Modem.HasTimeoutError)
                                {
                                    runCommandMessage.SetPacketType(PacketType.Nack);
                                }
                                runCommandMessage.SetVersion(FrameVersion.Sadad);
                                this.Modem.Send(runCommandMessage);
                            }
                        }
                    }
                    else
                    {
                        return new PosCardInfoResult { OrderId = OrderId, PcPosStatusCode = PcPosStatusCode };
                    }
                }
                else
                {
                    return new PosCardInfoResult { OrderId = OrderId, PcPosStatusCode = PcPosStatusCode };
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Utility.LogPcPos(ex);
                return new PosCardInfoResult { OrderId = OrderId, PcPosStatusCode = (int)p006.LocalNotConnect, ResponseCode = ((int)SadadErrorCodes.RevocationMode).ToString() };
            }
            catch (System.IO.IOException ex)
            {
                Utility.LogPcPos(ex);
                return new PosCardInfoResult { OrderId = OrderId, PcPosStatusCode = (int)p006.LocalNotConnect, ResponseCode = ((int)SadadErrorCodes.RevocationMode).ToString() };
            }
            catch (BaseExceptions ex)
            {
                Utility.LogPcPos(ex);
                // A Sadad error reports its own ResponseCode as text; the general handler below
                // leaves ResponseCode unset.
                return new PosCardInfoResult { OrderId = OrderId, PcPosStatusCode = (int)p006.LocalUnExpected, ResponseCode = ((int)ex.ResponseCode).ToString() };
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return new PosCardInfoResult { OrderId = OrderId, PcPosStatusCode = (int)p006.LocalUnExpected };
            }
            finally
            {
                this.Modem.Disconnect();
            }
        }

        internal override void CheckConfigPolicy()
        {
            // Uses the Sale scenario's IsOrderIdRequired flag. A null or empty OrderId fails only
            // when that flag is true, and the failure carries InvalidOrderId.
            if (Config.GetValue<bool>(TransactionScenario.Sale, ConfigValueName.IsOrderIdRequired) && string.IsNullOrEmpty(OrderId))
            {
                throw new PcPosBadInputException(SadadErrorCodes.InvalidOrderId);
            }
        }
    }
}
