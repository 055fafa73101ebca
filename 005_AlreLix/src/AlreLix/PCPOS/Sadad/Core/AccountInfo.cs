/*
 * Reads the list of accounts from a Sadad PC-POS device. Start connects through the modem and
 * sends an Inm frame. On Ack it sends a SadadV2 request carrying the serial number and function
 * code 0011. On a second Ack it receives one frame and passes it to Analyse; when State is then
 * Response, the Result that Deserialize fills is returned. Results carry the OrderId set through
 * SetOrderId, and failures come back as a PosAccount with a status code instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;
using AlreLix.PCPOS.Sadad.Core.Models.Configurations;

namespace AlreLix.PCPOS.Sadad.Core
{
    internal class AccountInfo : PcPosActivity<PosAccount>
    {
        internal AccountInfo(IModem modem) : base(modem)
        {
            this.IsCanceled = false;
        }
        private string OrderId { get; set; }
        /// <summary>
        /// Fluent setter; call it before Start so every returned PosAccount carries the order id.
        /// </summary>
        internal AccountInfo SetOrderId(string orderId)
        {
            this.OrderId = orderId;
            return this;
        }

        /// <summary>
        /// The frame is decoded as ASCII: 4 chars of source, 3 chars of decimal length N, then N
        /// chars of comma-separated rowNo:iban pairs, each field with trailing NULs trimmed.
        /// Example: length 013 followed by 1:ABCD,2:EFGH gives the accounts (1, ABCD) and (2,
        /// EFGH).
        /// </summary>
        internal override PosAccount Deserialize(byte[] buffer)
        {
            try
            {
                List<Account> accounts = new List<Account>();
                List<char> data = new List<char>();
                int index = 0;
                data.AddRange(Encoding.ASCII.GetChars(buffer));
                string source = new string(data.GetRange(index, 4).ToArray()).TrimEnd('\0');
                index += 4;

                string length = new string(data.GetRange(index, 3).ToArray()).TrimEnd('\0');
                index += 3;
                try
                {
                    // If the length text is not a number, resLength stays 0 and the list comes
                    // back empty. A length that runs past the buffer makes GetRange throw, and the
                    // outer handler logs and rethrows it.
                    int.TryParse(length, out var resLength);
                    string accountsData = new string(data.GetRange(index, resLength).ToArray()).TrimEnd('\0');

                    foreach (string acData in accountsData.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var d = acData.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                        if (d != null && d.Length != 0)
                        {
                            // The part before the colon must be an integer; otherwise int.Parse
                            // throws, and the exception is logged and rethrown.
                            int rowNo = int.Parse(d[0]);
                            accounts.Add(new Account(rowNo, d[1]));
                        }
                    }
                }
                catch
                {
                    throw;
                }

                // Stored in Result as well as returned, because Start reads Result after Analyse.
                return this.Result = new PosAccount(accounts);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        internal override PosAccount Start(string serialNo)
        {
            NonTransactionMessage runCommandMessage = new NonTransactionMessage();
            try
            {
                CheckConfigPolicy();

                #region connect
                try
                {
                    this.Modem.Connect();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    // A connect failure ends the run before any frame is sent, but the outer
                    // finally still calls Disconnect.
                    return new PosAccount() { OrderId = OrderId, PcPosStatusCode = (int)p006.LocalNotConnect };
                }
                #endregion
                runCommandMessage.SetPacketType(PacketType.Inm);
                runCommandMessage.SetVersion(FrameVersion.Sadad);
                // State is checked after Transmitter returns, and only Ack lets the exchange go on
                // to the request.
                byte[] data = Transmitter(runCommandMessage);

                if (this.State == PacketType.Ack)
                {
                    runCommandMessage = new NonTransactionMessage();
                    runCommandMessage.SetPacketType(PacketType.Request);
                    runCommandMessage.SetVersion(FrameVersion.SadadV2);
                    runCommandMessage.SetSerialNo(serialNo);
                    // Function code 0011 selects the account query.
                    runCommandMessage.SetFunctionCode("0011");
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
                                // Replaces any status left on the result with the activity's own
                                // PcPosStatusCode.
                                r.PcPosStatusCode = PcPosStatusCode;
                                return r;
                            }
                            // the application did not receive the result
                            return new PosAccount(new List<Account>()) { OrderId = OrderId, PcPosStatusCode = PcPosStatusCode };
                        }
                        finally
                        {
                            // Unless canceled, the device is answered after every receive attempt,
                            // even when Receive or Analyse threw. It gets Ack after a Response or
                            // Eot, Nack on a modem timeout, and otherwise a frame with no packet
                            // type set.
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
                        return new PosAccount(new List<Account>()) { OrderId = OrderId, PcPosStatusCode = PcPosStatusCode };
                    }
                }
                else
                {
                    return new PosAccount(new List<Account>()) { OrderId = OrderId, PcPosStatusCode = PcPosStatusCode };
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Socket and IO failures map to LocalNotConnect with an empty account list;
                // BaseExceptions and any other exception map to LocalUnExpected.
                Utility.LogPcPos(ex);
                return new PosAccount(new List<Account>()) { OrderId = OrderId, PcPosStatusCode = (int)p006.LocalNotConnect };
            }
            catch (System.IO.IOException ex)
            {
                Utility.LogPcPos(ex);
                return new PosAccount(new List<Account>()) { OrderId = OrderId, PcPosStatusCode = (int)p006.LocalNotConnect };
            }
            catch (BaseExceptions ex)
            {
                Utility.LogPcPos(ex);
                return new PosAccount(new List<Account>()) { OrderId = OrderId, PcPosStatusCode = (int)p006.LocalUnExpected };
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return new PosAccount(new List<Account>()) { OrderId = OrderId, PcPosStatusCode = (int)p006.LocalUnExpected };
            }
            finally
            {
                // Runs on every path, including the early return after a failed Connect.
                this.Modem.Disconnect();
            }
        }

        internal override void CheckConfigPolicy()
        {
            // nothing to do
        }
    }
}
