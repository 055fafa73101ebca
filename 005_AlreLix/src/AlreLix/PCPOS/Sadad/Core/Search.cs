/*
 * Sends a search request with function code 0015 to a Sadad PC-POS device, built from a
 * SearchParam-to-TLV dictionary, and parses the matching transaction-log records. Each record may
 * carry PAN, terminal id and merchant id after its order id. Start follows the same INM, Ack,
 * request, receive and acknowledge exchange as the report activities and disconnects on every
 * exit. The order id in the criteria, if any, is read back through OrderId and copied onto every
 * result, including failures. Deserialize fills Result, which Start returns after Analyse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using AlreLix.PCPOS.Sadad.Core.MessageEngine;
using AlreLix.PCPOS.Sadad.Core.ReceiveMessageEngine;

namespace AlreLix.PCPOS.Sadad.Core
{
    internal class Search : PcPosActivity<PosReportResult>
    {

        /// <summary>
        /// Starts with an empty dictionary, so OrderId yields an empty TLV until SetSearchData
        /// provides an order id entry.
        /// </summary>
        internal Search(IModem modem) : base(modem)
        {
            IsCanceled = false;
            SearchData = new Dictionary<SearchParam, TLV>();
        }

        private Dictionary<SearchParam, TLV> SearchData { get; set; } 
        /// <summary>
        /// Looks the key up on every read, so later changes to the dictionary are seen. A missing
        /// key gives a new TLV over an empty string with a two-digit length format. SearchData must
        /// not be null when this runs.
        /// </summary>
        private TLV OrderId {
            get {
                TLV result;
                if (!SearchData.TryGetValue(SearchParam.OrderId, out result))
                {
                    result = new TLV("", "D2");
                }
                return result;
            }
        }

        /// <summary>
        /// Keeps a reference to the caller's dictionary, not a copy; Start passes it to
        /// SetSearchParam.
        /// </summary>
        internal Search SetSearchData(Dictionary<SearchParam, TLV>  searchData)
        {
            SearchData = searchData;
            return this;
        }

        /// <summary>
        /// Each record is the 60-character fixed block, a two-digit order id length and the order
        /// id, followed by up to three optional fields that are read only while they fit.
        /// </summary>
        internal override PosReportResult Deserialize(byte[] buffer)
        {
            try
            {
                var reportList = new List<PosReport>();
                var resultTlvResponse = new List<char>();
                var i = 0;
                // ASCII decoding gives one char per byte, keeping offsets aligned with the buffer.
                resultTlvResponse.AddRange(Encoding.ASCII.GetChars(buffer));
                
                {
                    var unknownBeforeTotalLength = new string(resultTlvResponse.GetRange(i, 4).ToArray()).TrimEnd('\0');
                    i += 4;
                    var totalMessageLength = new string(resultTlvResponse.GetRange(i, 3).ToArray()).TrimEnd('\0');
                    i += 3;
                    try
                    {
                        // The bound is the absolute offset i against the declared length, with i
                        // already past the 7 header characters.
                        while (i < int.Parse(totalMessageLength))
                        {
                            var posReport = new PosReport();
                            posReport.TransactionType = new string(resultTlvResponse.GetRange(i, 2).ToArray()).TrimEnd('\0');
                            i += 2;

                            posReport.Amount = new string(resultTlvResponse.GetRange(i, 12).ToArray()).TrimEnd('\0');
                            i += 12;

                            posReport.TransactionNo = new string(resultTlvResponse.GetRange(i, 6).ToArray()).TrimEnd('\0');
                            i += 6;

                            posReport.TransactionDate = new string(resultTlvResponse.GetRange(i, 8).ToArray()).TrimEnd('\0');
                            i += 8;

                            posReport.TransactionTime = new string(resultTlvResponse.GetRange(i, 6).ToArray()).TrimEnd('\0');
                            i += 6;

                            posReport.CardNo = new string(resultTlvResponse.GetRange(i, 12).ToArray()).TrimEnd('\0');
                            i += 12;

                            posReport.Rrn = new string(resultTlvResponse.GetRange(i, 12).ToArray()).TrimEnd('\0');
                            i += 12;
                            posReport.ResponseCode = new string(resultTlvResponse.GetRange(i, 2).ToArray()).TrimEnd('\0');
                            i += 2;

                            // A non-numeric length throws here, outside the optional-field catch,
                            // so the whole parse fails.
                            var orderIdLength = int.Parse(new string(resultTlvResponse.GetRange(i, 2).ToArray()).TrimEnd('\0'));
                            i += 2;
                            posReport.OrderId = new string(resultTlvResponse.GetRange(i, orderIdLength).ToArray()).TrimEnd('\0');
                            i += orderIdLength;

                            // Optional fields are tried in order: PAN (16), terminal id (8),
                            // merchant id (15). Each is read only if it ends within the declared
                            // length plus 7 header characters, so a shorter later field can still
                            // be read after a longer one was skipped.
                            try
                            {
                                // Example: declared length 78 gives a limit of 85. With an empty
                                // order id i is 69, so PAN fits (69 + 16 = 85) and i becomes 85.
                                // Terminal id (93) and merchant id (100) are then skipped, and the
                                // loop ends because 85 is not below 78.
                                if((int.Parse(totalMessageLength)+4+3)>= i + 16)
                                {
                                    posReport.Pan = new string(resultTlvResponse.GetRange(i, 16).ToArray()).TrimEnd('\0');
                                    i += 16;

                                }
                                if(( int.Parse(totalMessageLength) + 4 + 3) >= i + 8)
                                {
                                    posReport.TerminalId = new string(resultTlvResponse.GetRange(i, 8).ToArray()).TrimEnd('\0');
                                    i += 8;
                                }

                                if(( int.Parse(totalMessageLength) + 4 + 3) >= i + 15)
                                {
                                    posReport.MerchantId = new string(resultTlvResponse.GetRange(i, 15).ToArray()).TrimEnd('\0');
                                    i += 15;
                                }
                            }
                            catch
                            {
                                
                            }
                            // Reached even when an optional field read failed, because that catch
                            // swallows the error; the record keeps whatever fields were already
                            // set.
                            reportList.Add(posReport);
                        }
                    }
                    catch
                    {
                        throw;
                    }
                    // Setting Result here is what Start reads once Analyse has run.
                    return Result=new PosReportResult(reportList);
                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows every parse error.
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Every return, success or failure, carries OrderId.RawData taken from the search
        /// criteria.
        /// </summary>
        internal override PosReportResult Start(string serialNo)
        {
            var message = new MessageEngine.NonTransactionMessage();
            try
            {
                CheckConfigPolicy();

                try
                {
                    // Any connect exception returns PcPosIsNotReady; the finally still
                    // disconnects.
                    Modem.Connect();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    return new PosReportResult(new List<PosReport>()) { OrderId = this.OrderId.RawData, PcPosStatusCode = (int)SadadExceptions.PcPosIsNotReady };
                }
                message.SetPacketType(PacketType.Inm);
                message.SetVersion(FrameVersion.Sadad);
                // Only an Ack in State after this INM lets the search request go out.
                var inmResponse = Transmitter(message);

                if (State == PacketType.Ack && true)
                {
                    message = new MessageEngine.NonTransactionMessage();
                    message.SetPacketType(packetType: PacketType.Request);
                    message.SetVersion(FrameVersion.SadadV2);
                    message.SetSerialNo(serialNo);
                    // 0015 marks the request as a search; the criteria go out through
                    // SetSearchParam rather than report data.
                    message.SetFunctionCode("0015");
                    message.SetSearchParam( SearchData );
                    var resultResponse = Transmitter(message);
                    if (State == PacketType.Ack)
                    {
                        try
                        {
                            // The search results arrive in their own frame after the request's
                            // Ack.
                            resultResponse = Modem.Receive();
                            Analyse(resultResponse);
                            // States other than Response return an empty list with the analysis
                            // status code.
                            if (State == PacketType.Response)
                            {
                                var result= Result;
                                result.OrderId = OrderId.RawData;
                                result.PcPosStatusCode = PcPosStatusCode;
                                return result;
                            }
                            return new PosReportResult(new List<PosReport>()) { OrderId = this.OrderId.RawData, PcPosStatusCode = PcPosStatusCode };
                        }
                        finally
                        {
                            // Unless canceled, Response or Eot gets Ack and a modem timeout gets
                            // Nack; other states send the message with no packet type set.
                            if (IsCanceled != true)
                            {
                                message = new MessageEngine.NonTransactionMessage();
                                if (State == PacketType.Response || State == PacketType.Eot)
                                {
                                    message.SetPacketType(packetType: PacketType.Ack);
                                }
                                else if (Modem.HasTimeoutError)
                                {
                                    message.SetPacketType(packetType: PacketType.Nack);
                                }
                                message.SetVersion(FrameVersion.Sadad);
                                Modem.Send(message);
                            }
                        }
                    }
                    else
                    {
                        return new PosReportResult(new List<PosReport>()) { OrderId = this.OrderId.RawData, PcPosStatusCode = PcPosStatusCode };
                    }
                }
                else
                {
                    return new PosReportResult(new List<PosReport>()) { OrderId = this.OrderId.RawData, PcPosStatusCode = PcPosStatusCode };
                }
            }
            catch (SocketException sockEx)
            {
                // Socket and IO failures give PcPosIsNotReady; BaseExceptions and any other
                // exception give NotInitialized.
                Utility.LogPcPos(sockEx);
                return new PosReportResult(new List<PosReport>()) { OrderId = OrderId.RawData, PcPosStatusCode = (int)SadadExceptions.PcPosIsNotReady };
            }
            catch (IOException ioEx)
            {
                Utility.LogPcPos(ioEx);
                return new PosReportResult(new List<PosReport>()) { OrderId = OrderId.RawData, PcPosStatusCode = (int)SadadExceptions.PcPosIsNotReady };
            }
            catch (BaseExceptions be)
            {
                Utility.LogPcPos(be);
                return new PosReportResult(new List<PosReport>()) { OrderId = OrderId.RawData, PcPosStatusCode = (int)SadadExceptions.NotInitialized };
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return new PosReportResult(new List<PosReport>()) { OrderId = OrderId.RawData, PcPosStatusCode = (int)SadadExceptions.NotInitialized };
            }
            finally
            {
                // Disconnects on every exit from the try.
                Modem.Disconnect();
            }
        }

        /// <summary>
        /// No checks, so Start never stops here.
        /// </summary>
        internal override void CheckConfigPolicy()
        {
        }

    }
}
