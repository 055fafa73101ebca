/*
 * Reads a Sadad PC-POS device's description with the same Inm, request and receive exchange, using
 * function code 0005, and fills a PosDevice from colon-separated text. Unlike the account and
 * card-info reads, it carries no order id or status. Every failed step or caught exception yields
 * a new, empty PosDevice, and a connect exception is only logged while the exchange goes on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;
using AlreLix.PCPOS.Sadad.Core.Models.Configurations;
namespace AlreLix.PCPOS.Sadad.Core
{
    internal class DeviceInfo : PcPosActivity<PosDevice>
    {
        internal DeviceInfo(IModem modem) : base(modem)
        {
            this.IsCanceled = false;
        }

        /// <summary>
        /// Decodes the buffer as UTF-8, skips the 4-char source and 3-char length, and splits the
        /// rest on ':'. Field n goes to the n-th property in the order GetProperties returns them,
        /// so extra fields are dropped and missing ones leave properties untouched. Example: a:b:c
        /// against two properties sets them to a and b and ignores c.
        /// </summary>
        internal override PosDevice Deserialize(byte[] buffer)
        {
            try
            {
                PosDevice posDevice = new PosDevice();
                List<char> data = new List<char>();
                data.AddRange(System.Text.Encoding.UTF8.GetChars(buffer));
                int index = 0;
                string source = new string(data.GetRange(index, 4).ToArray()).TrimEnd('\0');
                index += 4;
                string resLength = new string(data.GetRange(index, 3).ToArray()).TrimEnd('\0');
                index += 3;
                // The length field does not bound the data here: everything to the end of the
                // buffer is used, with trailing NULs trimmed.
                var devicesData = new string(data.GetRange(index, data.Count - index).ToArray()).TrimEnd('\0');

                var descriptions = devicesData.Split(':');

                var propertyInfo = posDevice.GetType().GetProperties();
                var n = 0;
                for (; n < descriptions.Length; n++)
                {
                    if (n < propertyInfo.Length)
                    {
                        // SetValue is given a string, so any property that receives a field must
                        // accept a string. Otherwise the call throws, and the exception is logged
                        // and rethrown.
                        propertyInfo[n].SetValue(posDevice, descriptions[n] ?? "127.0.0.1", null);
                    }
                }
                // Kept in Result so Start can return it after Analyse.
                return this.Result = posDevice;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        internal override PosDevice Start(string serialNo)
        {
            NonTransactionMessage runCommandMessage = new NonTransactionMessage();
            try
            {
                CheckConfigPolicy();

                #region connect
                // A connect failure is logged without returning, and the Inm frame is still
                // attempted.
                try
                {
                    this.Modem.Connect();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex); 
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
                    // Function code 0005 selects the device-description request.
                    runCommandMessage.SetFunctionCode("0005");
                    data = Transmitter(runCommandMessage);
                    if (this.State == PacketType.Ack)
                    {
                        try
                        {
                            data = this.Modem.Receive();
                            this.Analyse(data);

                            if (this.State == PacketType.Response)
                            {
                                return this.Result;
                            }
                            // the application did not receive the result
                            return new PosDevice();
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
                        return new PosDevice();
                    }
                }
                else
                {
                    return new PosDevice();
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                // Every exception kind ends the same way: it is logged, then an empty PosDevice is
                // returned.
                Utility.LogPcPos(ex);
                return new PosDevice();
            }
            catch (System.IO.IOException ex)
            {
                Utility.LogPcPos(ex);
                return new PosDevice();
            }
            catch (BaseExceptions ex)
            {
                Utility.LogPcPos(ex);
                return new PosDevice();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return new PosDevice();
            }
            finally
            {
                // Disconnect runs on every path, including after a failed Connect.
                this.Modem.Disconnect();
            }
        }

        internal override void CheckConfigPolicy()
        {
            // nothing to do
        }
    }
}
