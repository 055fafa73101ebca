/*
 * Turns a TransInfo into a request frame for a card terminal, sends it over TCP or a serial port,
 * and hands the reply to ExtractReceiveBytes. Both Run methods first call CheckTransInfo, which
 * checks the link type and field limits and, for process code "05", rewrites trans.Amount from
 * PayID before anything is packed. Each frame is a run of tag, length, value fields (one-byte tags
 * in the A0 to B9 and E1 to E3 ranges), followed by a two-byte CRC16 of those fields and preceded
 * by a four-digit ASCII length. Failures come back as numeric codes in Result.ReturnCode, and
 * CheckTransInfo uses 100 to mean its checks passed. The methods share static state on Connection
 * (communication type, the serial port object and its settings) and the synchronousClient used for
 * TCP.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Diagnostics;

namespace AlreLix.PCPOS.NewMellat.POS_PC_v3
{
    public partial class Transaction
    {
        /// <summary>
        /// Checks a transaction before any bytes are packed and returns a Result whose ReturnCode
        /// is 100 when every check passes, or the first failing code otherwise. Checks run in a
        /// fixed order (link type, amount, payer, account, bill, pay, additional data, merchant
        /// message), so when several fields are bad only the earliest code is reported. It also
        /// writes trans.Amount for process code "05", and both Run methods later pack and pass on
        /// that rewritten value.
        /// </summary>
        private Result CheckTransInfo(TransInfo trans)
        {
            Result res = new Result();

            // The link check runs before any field check, so a bad communication setting is
            // reported even when the transaction fields are also invalid.
            Result.return_codes CommuResponse = CheckCommuType();
            if (CommuResponse != Result.return_codes.RET_OK)
            {
                // The enum value from CheckCommuType is passed through as its integer, so callers
                // see that code instead of one of the numeric codes set below.
                res.ReturnCode = (int)CommuResponse;
                return res;
            }

            // For bill payments the amount is not taken from the caller but derived from PayID, so
            // any Amount the caller set is overwritten here.
            if (trans.ProcessCode == "05")
            {
                // With an 18-character BillID the last 8 characters of PayID are dropped;
                // otherwise the last 5 are. Example: BillID of 13 characters and PayID "123456789"
                // gives Substring(0, 4) = "1234". A PayID of 8 or fewer characters in the
                // 18-character case gives an empty Amount.
                if (trans.BillID.Length == 18)
                    trans.Amount = trans.PayID.Length > 8 ? trans.PayID.Substring(0, trans.PayID.Length - 8) : "";
                else
                    trans.Amount = trans.PayID.Substring(0, trans.PayID.Length - 5);

                // BillIDs of 13 characters or fewer add three zeros, so the "1234" from the
                // example above becomes "1234000"; longer BillIDs keep the digits as they are.
                if (!(trans.BillID.Length > 13))
                    trans.Amount = trans.Amount + "000";
            }

            // Amount is validated only for process codes 01, 02, 04 and 05, and for 05 it is the
            // value derived just above that gets checked.
            if ((trans.ProcessCode == "01" || trans.ProcessCode == "02" || trans.ProcessCode == "05" || trans.ProcessCode == "04") && !AmountValidity(trans.Amount))
            {
                 res.ReturnCode = 104;
                return res;
            }
            // Payer ID is only checked for codes 01 and 02; RunDebitTransaction also packs it for
            // 12 and 13 without this check.
            if ((trans.ProcessCode == "01" || trans.ProcessCode == "02") && !PayerIDValidity(trans.PayerID))
            {
                 res.ReturnCode = 105;
                return res;
            }
            // Account ID is checked only for code 02, although RunDebitTransaction also packs an
            // account field for 13.
            if (trans.ProcessCode == "02" && !AccountIDValidity(trans.AccountID))
            {
                 res.ReturnCode = 125;
                return res;
            }
            // Both bill-payment identifiers are checked, bill ID first, so a request with both
            // invalid returns 115.
            if (trans.ProcessCode == "05")
            {
                if (!BillIdValidity(trans.BillID))
                {
                     res.ReturnCode = 115;
                    return res;
                }
                if (!PayIdValidity(trans.PayID))
                {
                     res.ReturnCode = 116;
                    return res;
                }
            }
            // The limit of 100 counts string characters; the B9 field later writes the UTF-8 byte
            // count of the same text in one length byte.
            if (trans.MerchantadditionalData.Length != 0 && trans.MerchantadditionalData.Length > 100)
            {
                 res.ReturnCode = 176;
                return res;
            }
            // The 512-character limit applies only to the listed process codes;
            // RunDebitTransaction applies a further limit of 160 bytes after converting the
            // message.
            if ((trans.ProcessCode == "05" || trans.ProcessCode == "01" || trans.ProcessCode == "02" || trans.ProcessCode == "04" || trans.ProcessCode == "18" || trans.ProcessCode == "14") && trans.MerchantMsg.Length != 0 && trans.MerchantMsg.Length > 512)
            {
                 res.ReturnCode = 171;
                return res;
            }
             // 100 is the value both Run methods test for to continue; any other code makes them
             // return this Result unchanged.
             res.ReturnCode = 100;
             return res;
        }

        /// <summary>
        /// Builds and sends the shorter request used by this path: identity fields, process code,
        /// terminal ID, optional additional data and, for process codes 35 and 27, the wait time
        /// and step fields. It opens its own TCP connection with StartClient, or uses the shared
        /// serial port, reads one reply and decodes it with ExtractReceiveBytes. Codes 168 to 175
        /// and 117 to 123 report packing, link and port failures.
        /// </summary>
        private Result RunGetCardTransaction(Connection connect, TransInfo trans)
        {
            //< INPUT >
            //A0 Length DLL_Type
            //A1 Length DLL_Version
            //A2 Length Dehanoo_Kharid
            //A4 Length id_koroshgah
            //B9 Length MerchantadditionalData
            //------------
            //#extra for getcard
            //AA Length WaitTime
            //AB Length StepTrans
            //FF Length CRC16


            byte[] SdBuffer = new byte[1024];
            // Despite its name, RcBuffer ends up holding the outgoing frame: length prefix, fields
            // and CRC.
            byte[] RcBuffer = null;

            // sLOG collects the tag names and the decimal value of each field byte as they are
            // written.
            string sLOG = "";
            Result zResult = new Result();


            // The result of CheckTransInfo is kept and returned as is when it fails, so the caller
            // sees 104, 105 and the other validation codes directly.
            zResult = CheckTransInfo(trans);
            if (zResult.ReturnCode != 100)
                return zResult;

            int SendFieldLength;
            // Any exception while packing, including writing past the 1024 bytes of SdBuffer,
            // lands in the catch below and returns 172.
            try
            {
                // SdBuffer_Pointer is both the write position and, when packing ends, the number
                // of bytes written.
                int SdBuffer_Pointer = 0;
                
                byte[] asciiBytes;
                int BufferLength;
                ushort PreLen;
                byte[] BCD;


                //------------------------------------------------------
                //DLL_TYPE A0 Len DLL_Type
                asciiBytes = System.Text.Encoding.ASCII.GetBytes(Globals.dllType);
                // Each field is written as one tag byte, one length byte and the value bytes, with
                // the pointer advanced after every byte.
                SdBuffer[SdBuffer_Pointer] = 0xA0; sLOG = sLOG + "A0"; SdBuffer_Pointer++;
                // The length is a single byte, so a value longer than 255 bytes would have its
                // length cut to the low eight bits by the cast.
                SdBuffer[SdBuffer_Pointer] = (byte)(asciiBytes.Length); SdBuffer_Pointer++;

                for (int i = 0; i < asciiBytes.Length; i++)
                {
                    SdBuffer[SdBuffer_Pointer] = asciiBytes[i];
                    sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                    SdBuffer_Pointer++;
                }

                //-----------------------------------------------------
                //A1 Length DLL_Version
                asciiBytes = System.Text.Encoding.ASCII.GetBytes(Globals.dllVersion);

                // Version, process code, wait time and step are packed through ByteArray2BCD, and
                // the length byte records the length of its output rather than of the ASCII text.
                BCD = ByteArray2BCD(asciiBytes);

                // The A1 field follows A0 directly; the terminal reads fields in the order they
                // are written here.
                SdBuffer[SdBuffer_Pointer] = 0xA1; sLOG = sLOG + ", A1"; SdBuffer_Pointer++;
                SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                for (int i = 0; i < BCD.Length; i++)
                {
                    SdBuffer[SdBuffer_Pointer] = BCD[i];
                    sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                    SdBuffer_Pointer++;
                }
                //-------------------------------------------------------
                //A2 Len Dehanoo_Kharid
                asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.ProcessCode);
                // Process code goes into tag A2 in BCD form, the same conversion used for the
                // version.
                BCD = ByteArray2BCD(asciiBytes);

                SdBuffer[SdBuffer_Pointer] = 0xA2; sLOG = sLOG + ", A2"; SdBuffer_Pointer++;
                SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                for (int i = 0; i < BCD.Length; i++)
                {
                    SdBuffer[SdBuffer_Pointer] = BCD[i];
                    sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                    SdBuffer_Pointer++;
                }
                //-----------------------------------------------------
                //A4 Len id_koroshgah
                asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.PcID);

                // The terminal ID in A4 is sent as raw ASCII, not converted to BCD.
                SdBuffer[SdBuffer_Pointer] = 0xA4; sLOG = sLOG + ", A4"; SdBuffer_Pointer++;
                // PreLen is a ushort but only its low byte is stored as the field length.
                PreLen = (ushort)asciiBytes.Length;
                SdBuffer[SdBuffer_Pointer] = (byte)(PreLen); SdBuffer_Pointer++;
                for (int i = 0; i < asciiBytes.Length; i++)
                {
                    SdBuffer[SdBuffer_Pointer] = asciiBytes[i];
                    sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                    SdBuffer_Pointer++;
                }
                //----------------------------B9-------------------------------
                //B9 Length MerchantadditionalData
                if (trans.MerchantadditionalData.Length != 0)
                {
                    // B9 is written only when additional data is present, so an empty string
                    // leaves the field out of the frame entirely.
                    SdBuffer[SdBuffer_Pointer] = 0xB9; sLOG = sLOG + ", B9"; SdBuffer_Pointer++;
                    // The additional data is encoded as UTF-8, so non-ASCII characters take more
                    // than one byte each and the length byte counts bytes, not characters.
                    byte[] MerchantadditionalData12 = System.Text.Encoding.UTF8.GetBytes(trans.MerchantadditionalData);
                    SdBuffer[SdBuffer_Pointer] = (byte)MerchantadditionalData12.Length; SdBuffer_Pointer++;
                    for (int i = 0; i < MerchantadditionalData12.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = MerchantadditionalData12[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                }
                //------------------------AA-----------------------------
                //AA Length WaitTime
                if (trans.ProcessCode == "35" || trans.ProcessCode == "27")
                {
                    // Wait time and step are sent only for process codes 35 and 27; for other
                    // codes neither tag appears in the frame.
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.WaitTime);

                    BCD = ByteArray2BCD(asciiBytes);

                    // Tag AA carries the wait time as BCD, using the length of the converted
                    // array.
                    SdBuffer[SdBuffer_Pointer] = 0xAA; sLOG = sLOG + ", AA"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < BCD.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = BCD[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                }
                //--------------------------AB---------------------------
                //AB Length StepTrans
                if (trans.ProcessCode == "35" || trans.ProcessCode == "27")
                {
                    // The step value follows in tag AB under the same process-code condition, so
                    // AA always precedes AB when both are present.
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.StepTrans);

                    BCD = ByteArray2BCD(asciiBytes);

                    // StepTrans is BCD-packed like the wait time; its emptiness later decides
                    // which receive timeout is used.
                    SdBuffer[SdBuffer_Pointer] = 0xAB; sLOG = sLOG + ", AB"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < BCD.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = BCD[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                }

                //-------------------------------------------------------
                //FF Length CRC16
                try
                {
                    // The CRC covers only the fields written so far; the length prefix added
                    // afterwards is outside it.
                    CRCTool crctool_generate = new CRCTool();

                    // m_strPacket is an exact-size copy of the filled part of SdBuffer, so the
                    // unused tail of the 1024-byte buffer does not enter the CRC.
                    byte[] m_strPacket = new byte[SdBuffer_Pointer];
                    for (int i = 0; i < SdBuffer_Pointer; i++)
                    {
                        m_strPacket[i] = SdBuffer[i];
                    }

                    crctool_generate.Init(CRCTool.CRCCode.CRC16);
                    // The table-driven CRC result is cast to 16 bits to fit the two CRC bytes.
                    UInt16 calCRC = (UInt16)crctool_generate.crctablefast(m_strPacket);
                    byte[] _calCRC = new byte[2];
                    // BitConverter.GetBytes writes the value in the machine's byte order, which is
                    // low byte first on little-endian hosts.
                    _calCRC = BitConverter.GetBytes(calCRC);

                    // The two CRC bytes are appended with no tag or length byte of their own.
                    for (int i = 0; i < _calCRC.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = _calCRC[i];
                        SdBuffer_Pointer++;
                    }
                }
                catch (Exception ex)
                {
                    // A failure while computing the CRC is reported as 175 instead of the general
                    // packing code 172.
                    zResult.ReturnCode = 175;
                    return zResult;
                }


                //-------------------------------------------------------

                SendFieldLength = SdBuffer_Pointer + 4;//4baytha 0000 
                // The total length counts the four-character prefix too. Example: 30 field bytes
                // plus 2 CRC bytes give 32, so the frame is 36 bytes and starts with "0036".
                RcBuffer = new byte[SendFieldLength];

                string L = (SendFieldLength).ToString();
                // PadLeft only fills to four characters; a total above 9999 would not fit, but the
                // 1024-byte SdBuffer keeps totals far below that.
                L = L.PadLeft(4, '0');

                asciiBytes = System.Text.Encoding.ASCII.GetBytes(L);
                // The pointer is reused as the write position into RcBuffer, and when the loop
                // below ends it equals 4, where the copied fields begin.
                SdBuffer_Pointer = 0;

                for (; SdBuffer_Pointer < asciiBytes.Length; SdBuffer_Pointer++)
                {
                    RcBuffer[SdBuffer_Pointer] = asciiBytes[SdBuffer_Pointer];
                }

                // BufferLength walks SdBuffer from the start while i walks RcBuffer from offset 4,
                // copying SendFieldLength minus 4 bytes.
                BufferLength = 0;
                for (int i = SdBuffer_Pointer; i < SendFieldLength;i++)
                {
                    RcBuffer[i] = SdBuffer[BufferLength];
                    BufferLength++;
                }
            }
            catch (Exception ex)
            {
                // 172 covers every failure in building the frame other than the CRC step.
                zResult.ReturnCode = 172;
                return zResult;
            }

            int SocketRecTimeout;
            // A non-empty StepTrans switches the receive timeout to the wait time plus two seconds
            // in milliseconds. Example: WaitTime "30" gives (30 + 2) * 1000 = 32000. This parse
            // sits outside any try here, so a non-numeric WaitTime raises to the caller.
            if (trans.StepTrans != "")
            {
                SocketRecTimeout = (int.Parse(trans.WaitTime) + 2) * 1000;
            }
            else
            {
                // Otherwise the timeout configured on the Connection is used.
                SocketRecTimeout = connect.POSPC_TCPCOMMU_SocketRecTimeout;
            }


            // Both sides are uppercased, so any casing of "TCP/IP" selects TCP; every other value
            // takes the serial branch.
            if (Connection.POSPC_CommunicationType.ToUpper() == "TCP/IP".ToUpper())
            {
                try
                {
                    // This path opens its own TCP connection with the computed receive timeout
                    // before sending, unlike RunDebitTransaction, which sends on synchronousClient
                    // directly.
                    synchronousClient.StartClient(connect.POS_IP, connect.POS_PORTtcp, SocketRecTimeout, 0);
                    try
                    {
                        // A send failure shuts the client down and returns 169, while a failure in
                        // StartClient itself falls to the outer catch and returns 168.
                        synchronousClient.SendClient(RcBuffer);
                    }
                    catch (Exception ex)
                    {
                        // The message is read and discarded; only the return code records the
                        // failure.
                        ex.Message.ToString();
                        synchronousClient.ShutDown();
                        zResult.ReturnCode = 169;
                        return zResult;
                    }

                }
                catch (Exception ex)
                {
                    ex.Message.ToString();
                    zResult.ReturnCode = 168;
                    return zResult;
                }
                try
                {
                    // One receive of at most 1024 bytes is made; a reply longer than that would be
                    // split across reads and only this first part decoded.
                    byte[] RcvBytes = new byte[1024];
                    // A read length of 0 is treated as no reply and reported as 170 after shutting
                    // the client down.
                    int ReadLen = synchronousClient.GetClient(RcvBytes);
                    if (ReadLen == 0)
                    {
                        synchronousClient.ShutDown();
                        zResult.ReturnCode = 170;
                        return zResult;
                    }

                    // The reply is copied to an array of exactly ReadLen bytes so
                    // ExtractReceiveBytes sees no trailing zeros.
                    byte[] Buffer = new byte[ReadLen];
                    for (int i = 0; i < ReadLen; i++)
                        Buffer[i] = RcvBytes[i];
                    // ExtractReceiveBytes receives the process code and the possibly rewritten
                    // Amount along with the raw bytes; its Result replaces the one built so far,
                    // and the client is not shut down on this path.
                    zResult = ExtractReceiveBytes(Buffer, trans.ProcessCode, trans.Amount);
                }
                catch (Exception ex)
                {
                    // Any exception during receive or decoding is reported as 170 after shutting
                    // the client down.
                    synchronousClient.ShutDown();
                    zResult.ReturnCode = 170;
                    return zResult;
                }
            }
            else
            {
                // The serial port object is created once from PC_PORT settings and then reused
                // across calls through the static Connection field.
                if (Connection.POS_Serial_Port == null)
                    Connection.POS_Serial_Port = new SerialPort(Connection.PC_PORT.PortName, Connection.PC_PORT.BaudRate, Connection.PC_PORT.Parity, Connection.PC_PORT.DataBits, Connection.PC_PORT.StopBits);

                SerialPort Current_Port = Connection.POS_Serial_Port;
                // Handshake, write timeout and read timeout are reset on every call, so changes to
                // PC_PORT.ReadTimeout take effect on the next transaction.
                Current_Port.Handshake = Handshake.None;
                // WriteTimeout is in milliseconds; 15000 allows a write to block up to 15 seconds
                // before the TimeoutException handled below as 123.
                Current_Port.WriteTimeout = 15000;
                Current_Port.ReadTimeout = Connection.PC_PORT.ReadTimeout;
                try
                {
                    // The port is passed through SerialPortClose before Open; any exception from
                    // Open is mapped by type to codes 117 to 121.
                    SerialPortClose(Current_Port);
                    Current_Port.Open();
                }
                catch (System.InvalidOperationException ex)
                {
                    zResult.ReturnCode = 117;
                    return zResult;
                }
                catch (System.ArgumentOutOfRangeException ex)
                {
                    // ArgumentOutOfRangeException derives from ArgumentException, so its catch
                    // must come first; C# rejects the reverse order.
                    zResult.ReturnCode = 120;
                    return zResult;
                }
                catch (System.ArgumentException ex)
                {
                    zResult.ReturnCode = 121;
                    return zResult;
                }
                catch (System.IO.IOException ex)
                {
                    zResult.ReturnCode = 119;
                    return zResult;
                }
                catch (System.UnauthorizedAccessException ex)
                {
                    zResult.ReturnCode = 118;
                    return zResult;
                }
                try
                {
                    // The whole frame, length prefix included, is written in one call; each
                    // failure closes the port before returning its code.
                    Current_Port.Write(RcBuffer, 0, RcBuffer.Length);
                }
                catch (System.ArgumentNullException ex)
                {
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 122;
                    return zResult;
                }
                catch (System.InvalidOperationException ex)
                {
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 117;
                    return zResult;
                }
                catch (System.ArgumentOutOfRangeException ex)
                {
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 120;
                    return zResult;
                }
                catch (System.ArgumentException ex)
                {
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 121;
                    return zResult;
                }
                catch (System.TimeoutException ex)
                {
                    // A write that does not finish within WriteTimeout is reported as 123.
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 123;
                    return zResult;
                }
                try
                {
                    // nuiBuffer holds the byte count seen at the last poll; it starts at 0 so the
                    // first poll can never end the loop.
                    int nuiBuffer = 0;
                    // The wait is bounded by the port's ReadTimeout in milliseconds, so it lasts
                    // at most that long even if bytes keep arriving.
                    TimeSpan port_timeout = new TimeSpan(0, 0, 0, 0, Current_Port.ReadTimeout);
                    DateTime start_time = DateTime.Now;
                    // The loop ends when the deadline passes or when the reply seems complete,
                    // whichever comes first.
                    while (DateTime.Now < start_time + port_timeout)
                    {
                        try
                        {
                            int nuiBufferT = nuiBuffer;
                            // Bytes are counted every 20 ms; the sleep lets more of a reply arrive
                            // between two counts.
                            System.Threading.Thread.Sleep(20);
                            nuiBuffer = Current_Port.BytesToRead;
                            // The reply is taken as complete when the count is non-zero and
                            // unchanged over one 20 ms poll. Example: counts 0, 40, 80, 80 stop
                            // the loop with 80 bytes.
                            if (nuiBuffer == nuiBufferT && nuiBuffer != 0)
                            {
                                break;
                            }
                        }
                        catch (System.IO.IOException ex)
                        {
                            SerialPortClose(Current_Port);
                            zResult.ReturnCode = 173;
                            return zResult;
                        }
                        catch (System.InvalidOperationException ex)
                        {
                            SerialPortClose(Current_Port);
                            zResult.ReturnCode = 173;
                            return zResult;
                        }
                    }
                    // No bytes by the deadline means the terminal did not answer, reported as 107.
                    if (nuiBuffer == 0)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 107;
                        return zResult;
                    }
                    // The buffer is sized to the last count, so bytes arriving after that poll are
                    // not read in this call.
                    byte[] Buffer = new byte[nuiBuffer];
                    try
                    {
                        // Read failures close the port and map to 174, 173, 120, 121 or 107, the
                        // last for a read timeout.
                        Current_Port.Read(Buffer, 0, nuiBuffer);
                    }
                    catch (System.ArgumentNullException ex)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 174;
                        return zResult;
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 173;
                        return zResult;
                    }
                    catch (System.ArgumentOutOfRangeException ex)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 120;
                        return zResult;
                    }
                    catch (System.ArgumentException ex)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 121;
                        return zResult;
                    }
                    catch (System.TimeoutException ex)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 107;
                        return zResult;
                    }
                    // The port is closed before decoding, so the link is released even if
                    // ExtractReceiveBytes fails.
                    SerialPortClose(Current_Port);
                    // As with TCP, the decoded Result replaces zResult and is returned below.
                    zResult = ExtractReceiveBytes(Buffer, trans.ProcessCode, trans.Amount);
                }
                catch (Exception ex)
                {

                    // Any other exception in the receive block, including one from
                    // ExtractReceiveBytes, closes the port and returns 173.
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 173;
                    return zResult;
                }
            }

            return zResult;
        }

        /// <summary>
        /// Builds the full payment request (purchase, bill payment, multi-payment, request-ID and
        /// other codes), sends it and decodes the reply. Which optional fields are packed depends
        /// on ProcessCode, and the fields go out in this order: A0, A1, A2, A4, BA, B0, B1, B2, B3,
        /// B4, E1, E2, E3, B7, B8, B6, B9, then the CRC. The TCP path sends on synchronousClient
        /// without starting it here and shuts it down afterwards only when IS_FATAL_ERROR accepts
        /// the result code.
        /// </summary>
        private Result RunDebitTransaction(Connection connect, TransInfo trans)
        {

            //< INPUT >
            //A0 Length DLL_Type
            //A1 Length DLL_Version
            //A2 Length Dehanoo_Kharid
            //A4 Length id_koroshgah
            //B0 Length Mablagh
            //B1 Length Shenase_Girande
            //B2 Length Shomare_Hesab

            //B6 Length Matn_Payam_Forooshandegan
            //B9 Length MerchantadditionalData
            //B7 Length Multi_payment_Desc
            //B8 Length Multi_payment_PrintFlag
            //BA Length Shomare_Darkhast

            //E1 Length Req_ID Fa or ReqidEn
            //E2 Length Req_ID_Msg_Fa
            //E3 Length Req_ID_MSG_En
            //B3 Length BillID_Shenase_Gabz
            //B4 Length PayID_Shenase_Pardakht


            //FF Length CRC16


            ulong amountSum = 0;
            // AccAmount collects the multi-payment entries as text, and amountSum their total, for
            // process code 04.
            string AccAmount = ""; ;
            // A fixed 1024-byte work buffer; writing past it throws and is reported as 172 by the
            // outer catch.
            byte[] SdBuffer = new byte[1024];
            byte[] RcBuffer = null;
            Result zResult = new Result();
            string sLOG = "";
            // Validation must come first because CheckTransInfo may rewrite trans.Amount, which is
            // packed into B0 and passed to ExtractReceiveBytes.
            zResult = CheckTransInfo(trans);
            if (zResult.ReturnCode != 100)
                return zResult;

            try
            {
                int SdBuffer_Pointer = 0;
                byte[] asciiBytes;
                int BufferLength;
                ushort PreLen;
                byte[] BCD;


                //DLL_TYPE A0 Len DLL_Type
                asciiBytes = System.Text.Encoding.ASCII.GetBytes(Globals.dllType);
                SdBuffer[SdBuffer_Pointer] = 0xA0; sLOG = sLOG + "A0"; SdBuffer_Pointer++;
                SdBuffer[SdBuffer_Pointer] = (byte)(asciiBytes.Length); SdBuffer_Pointer++;

                for (int i = 0; i < asciiBytes.Length; i++)
                {
                    SdBuffer[SdBuffer_Pointer] = asciiBytes[i];
                    sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                    SdBuffer_Pointer++;
                }

                //A1 Length DLL_Version
                asciiBytes = System.Text.Encoding.ASCII.GetBytes(Globals.dllVersion);

                BCD = ByteArray2BCD(asciiBytes);

                SdBuffer[SdBuffer_Pointer] = 0xA1; sLOG = sLOG + ", A1"; SdBuffer_Pointer++;
                SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                for (int i = 0; i < BCD.Length; i++)
                {
                    SdBuffer[SdBuffer_Pointer] = BCD[i];
                    sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                    SdBuffer_Pointer++;
                }
                //A2 Len Dehanoo_Kharid
                asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.ProcessCode);
                BCD = ByteArray2BCD(asciiBytes);

                SdBuffer[SdBuffer_Pointer] = 0xA2; sLOG = sLOG + ", A2"; SdBuffer_Pointer++;
                SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                for (int i = 0; i < BCD.Length; i++)
                {
                    SdBuffer[SdBuffer_Pointer] = BCD[i];
                    sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                    SdBuffer_Pointer++;
                }
                //A4 Len id_koroshgah
                asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.PcID);

                SdBuffer[SdBuffer_Pointer] = 0xA4; sLOG = sLOG + ", A4"; SdBuffer_Pointer++;
                PreLen = (ushort)asciiBytes.Length;
                SdBuffer[SdBuffer_Pointer] = (byte)(PreLen); SdBuffer_Pointer++;
                for (int i = 0; i < asciiBytes.Length; i++)
                {
                    SdBuffer[SdBuffer_Pointer] = asciiBytes[i];
                    sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                    SdBuffer_Pointer++;
                }

                // BA carries RequestID as raw ASCII for codes 01, 02, 21, 05, 16 and 04; it sits
                // between the terminal ID and the amount.
                if (trans.ProcessCode == "01" || trans.ProcessCode == "02" ||
                    trans.ProcessCode == "21" || trans.ProcessCode == "05" ||
                    trans.ProcessCode == "16" || trans.ProcessCode == "04")
                {
                    // RequestID is sent as raw ASCII text rather than converted to BCD.
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.RequestID);
                    SdBuffer[SdBuffer_Pointer] = 0xBA; sLOG = sLOG + ", BA"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(asciiBytes.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < asciiBytes.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = asciiBytes[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                }

                // B0 carries the amount in BCD; for code 05 this is the value derived from PayID.
                if (trans.ProcessCode == "01" || trans.ProcessCode == "02" || trans.ProcessCode == "21" ||
                    trans.ProcessCode == "05" || trans.ProcessCode == "04" || trans.ProcessCode == "11" ||
                    trans.ProcessCode == "12" || trans.ProcessCode == "13")
                {
                    //------------------------------------------------------------------------------
                    //B0 Len Mablagh max(12 bytes)
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.Amount);

                    // As with the other BCD fields, the length byte is the size of the converted
                    // array rather than the digit count.
                    BCD = ByteArray2BCD(asciiBytes);

                    SdBuffer[SdBuffer_Pointer] = 0xB0; sLOG = sLOG + ", B0"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < BCD.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = BCD[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                    //------------------------------------------------------------------------------
                }

                //----------------------------------------------------------
                //B1 Len Shenase_Girande max(16bytes)
                if( (trans.ProcessCode == "01" ||trans.ProcessCode == "02" ||
                    trans.ProcessCode == "12" ||trans.ProcessCode == "13" )
                        &&
                        trans.PayerID.Length != 0)
                {
                    // An empty PayerID leaves B1 out instead of sending a zero-length field.
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.PayerID);

                    BCD = ByteArray2BCD(asciiBytes);

                    SdBuffer[SdBuffer_Pointer] = 0xB1; sLOG = sLOG + ", B1"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < BCD.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = BCD[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                }
                //----------------------------------------------------------
                //B2 Len Shomare_Hesab
                if (trans.ProcessCode == "02" || trans.ProcessCode == "13")
                {
                    // B2 carries the account number for codes 02 and 13.
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.AccountID);

                    BCD = ByteArray2BCD(asciiBytes);
                    SdBuffer[SdBuffer_Pointer] = 0xB2; sLOG = sLOG + ", B2"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < BCD.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = BCD[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                }

                //------------------------------------------------------------
                //B3 Len BillID_Shenase_Gabz
                //B4 Len PayID_Shenase_Pardakht
                if (trans.ProcessCode == "05")
                {
                    // Bill payment sends both identifiers, BillID in B3 then PayID in B4, each
                    // converted to BCD.
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.BillID);

                    BCD = ByteArray2BCD(asciiBytes);

                    SdBuffer[SdBuffer_Pointer] = 0xB3; sLOG = sLOG + ", B3"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < BCD.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = BCD[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                    // PayID follows BillID immediately, in tag B4.
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes(trans.PayID);

                    BCD = ByteArray2BCD(asciiBytes);

                    SdBuffer[SdBuffer_Pointer] = 0xB4; sLOG = sLOG + ", B4"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(BCD.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < BCD.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = BCD[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                }

                //------------------------------------------------------------
                // E2 E3
                if (trans.ProcessCode == "06")
                {
                    // Both messages are encoded as UTF-8, so the length bytes of E2 and E3 count
                    // bytes, not characters.
                    byte[] ReqIDuestMsgFaByteArray = System.Text.Encoding.UTF8.GetBytes(trans.ReqIDuestMsgFa);
                    byte[] ReqIDuestMsgFaT = new byte[ReqIDuestMsgFaByteArray.Length];
                    Array.Copy(ReqIDuestMsgFaByteArray, ReqIDuestMsgFaT, ReqIDuestMsgFaByteArray.Length);

                    byte[] ReqIDuestMsgEnByteArray = System.Text.Encoding.UTF8.GetBytes(trans.ReqIDuestMsgEn);
                    byte[] ReqIDuestMsgEnT = new byte[ReqIDuestMsgEnByteArray.Length];
                    Array.Copy(ReqIDuestMsgEnByteArray, ReqIDuestMsgEnT, ReqIDuestMsgEnByteArray.Length);

                    // E1 always carries the single ASCII character "1", one byte long.
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes("1");

                    // Tags E1, E2 and E3 are written in lowercase hex literals but are the same
                    // byte values as the E1 to E3 in the comments.
                    SdBuffer[SdBuffer_Pointer] = 0xe1; sLOG = sLOG + ", E1"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(asciiBytes.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < asciiBytes.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = asciiBytes[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }

                    // E2 carries the message from ReqIDuestMsgFa, using its UTF-8 byte count as
                    // the length.
                    SdBuffer[SdBuffer_Pointer] = 0xe2; sLOG =sLOG + ", E2"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(ReqIDuestMsgFaT.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < ReqIDuestMsgFaT.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = ReqIDuestMsgFaT[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }

                    // E3 carries the message from ReqIDuestMsgEn in the same way.
                    SdBuffer[SdBuffer_Pointer] = 0xe3; sLOG =sLOG + ", E3"; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = (byte)(ReqIDuestMsgEnT.Length); SdBuffer_Pointer++;
                    for (int i = 0; i < ReqIDuestMsgEnT.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = ReqIDuestMsgEnT[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }

                }


                //------------------------------------------------------------
                //B7 Len Multi_payment_Desc
                if (trans.ProcessCode == "04")
                {
                    // Multi-payment needs between 1 and 10 entries; an empty or longer list
                    // returns 161 before anything else is checked.
                    if (trans.RequestList.Length==0 || trans.RequestList.Length>10)
                    {
                        zResult.ReturnCode = 161;
                        return zResult;
                    }
                    // Each entry is validated in turn and the first failure returns its code (125,
                    // 104 or 105), so later entries are not examined.
                    for (int i = 0; i < trans.RequestList.Length; i++)
                    {

                        // An entry with a null AccountID ends the list early, so it and any
                        // entries after it are neither checked, summed nor sent.
                        if (trans.RequestList[i].AccountID==null)
                        {
                            break;
                        }
                        string RequestListAccountID = trans.RequestList[i].AccountID;
                        if (!multiPayment_AccountIDValidity(RequestListAccountID))
                        {
                            zResult.ReturnCode = 125;
                            return zResult;
                        }
                        string RequestListAmount = trans.RequestList[i].Amount;
                        if (!multiPayment_AmountValidity(RequestListAmount))
                        {
                            zResult.ReturnCode = 104;
                            return zResult;
                        }
                        // ulong.Parse runs after the amount check; an amount it cannot parse
                        // throws and is reported as 172 by the outer catch.
                        amountSum = ulong.Parse( RequestListAmount) + amountSum;
                        string RequestListPayerID = trans.RequestList[i].PayerID;
                        if (!PayerIDValidity(RequestListPayerID))
                        {
                            zResult.ReturnCode = 105;
                            return zResult;
                        }
                        // Each entry becomes "account,amount,payer;". Example: entries (111, 5000,
                        // 9) and (222, 3000, 8) give "111,5000,9;222,3000,8;" with amountSum 8000.
                        AccAmount = AccAmount 
                            + trans.RequestList[i].AccountID 
                            + "," 
                            + trans.RequestList[i].Amount 
                            + ","
                            + trans.RequestList[i].PayerID + ";";

                    }

                    // The entry amounts must add up exactly to trans.Amount; with the example
                    // above, trans.Amount must be "8000" or 162 is returned.
                    if (amountSum != ulong.Parse( trans.Amount))
                    {
                        zResult.ReturnCode = 162;
                        return zResult;
                    }
                    // The joined text must be non-empty and at most 400 characters, or 161 is
                    // returned.
                    if (AccAmount.Length <= 0 || AccAmount.Length > 400)
                    {
                        zResult.ReturnCode = 161;
                        return zResult;
                    }
                    // The B7 text is ASCII, so its byte length equals its character count.
                    asciiBytes = System.Text.Encoding.ASCII.GetBytes(AccAmount);

                    SdBuffer[SdBuffer_Pointer] = 0xB7; sLOG = sLOG + ", B7"; SdBuffer_Pointer++;
                    PreLen = (ushort)asciiBytes.Length;
                    // Lengths below 255 use one byte; 255 and above use the byte 0xFF followed by
                    // a two-byte length. Example: 300 is written as FF 2C 01 on a little-endian
                    // host.
                    if (PreLen < 255)
                    {
                        SdBuffer[SdBuffer_Pointer] = (byte)(PreLen);
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                    else
                    {
                        SdBuffer[SdBuffer_Pointer] = 0xFF; SdBuffer_Pointer++;
                        byte[] PreLenByteArray = new byte[2];
                        // BitConverter gives the two length bytes in the machine's byte order, low
                        // byte first on little-endian hosts.
                        PreLenByteArray = BitConverter.GetBytes(PreLen);
                        for (int i = 0; i < PreLenByteArray.Length; i++)
                        {
                            SdBuffer[SdBuffer_Pointer] = PreLenByteArray[i];
                            sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                            SdBuffer_Pointer++;
                        }
                    }
                    // The B7 text bytes are copied after whichever length form was chosen.
                    for (int i = 0; i < asciiBytes.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = asciiBytes[i];
                        SdBuffer_Pointer++;
                    }
                    //------------------------------------------------------------
                    //B8 Len Multi_payment_PrintFlag(0,1)

                    SdBuffer[SdBuffer_Pointer] = 0xB8; sLOG = sLOG + ", B8"; SdBuffer_Pointer++;
                    // B8 always has length 1 and carries the PrintDetail byte unchanged.
                    SdBuffer[SdBuffer_Pointer] = 1; SdBuffer_Pointer++;
                    SdBuffer[SdBuffer_Pointer] = trans.PrintDetail;
                    sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                    SdBuffer_Pointer++;
                }
                //------------------------------------------------------------
                //B6 Len Matn_Payam_Forooshandegan
                if (trans.MerchantMsg.Length != 0)
                {
                    // The converted merchant message is treated as hexadecimal text: it is
                    // uppercased and separators are stripped before each pair of characters is
                    // turned into one byte.
                    string aRevertedVal = ConvertUniToIransystem(trans.MerchantMsg).ToUpper().Replace(":", "").Replace("0x", "").Replace("\\x", "").Replace("\\X", "");
                    // Hex text must have an even number of digits, since each byte takes two; an
                    // odd count returns 171.
                    if (aRevertedVal.Length % 2 != 0)
                     {
                        zResult.ReturnCode = 171;
                        return zResult;
                    }
                    int NumberChars = aRevertedVal.Length;
                    byte[] HexData = new byte[NumberChars / 2];
                    // Example: "4142" becomes the bytes 0x41 and 0x42. A pair that is not valid
                    // hex throws FormatException and ends in the outer catch with 172.
                    for (int i = 0; i < NumberChars; i += 2)
                        HexData[i / 2] = Convert.ToByte(aRevertedVal.Substring(i, 2), 16);
                    // The decoded message may be at most 160 bytes, on top of the 512-character
                    // check in CheckTransInfo.
                    if (HexData.Length > 160)
                    {
                        zResult.ReturnCode = 171;
                        return zResult;
                    }

                    SdBuffer[SdBuffer_Pointer] = 0xB6; sLOG = sLOG + ", B6"; SdBuffer_Pointer++;
                    // HexData holds at most 160 bytes here, so its length always fits in the
                    // single length byte.
                    SdBuffer[SdBuffer_Pointer] = (byte)(HexData.Length);  SdBuffer_Pointer++;
                    for (int i = 0; i < HexData.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = HexData[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                }
                //---------------------------B9---------------------------
                //B9 Length MerchantadditionalData
                if (trans.MerchantadditionalData.Length != 0)
                {
                    // B9 is the last field before the CRC and is left out when the additional data
                    // is empty.
                    SdBuffer[SdBuffer_Pointer] = 0xB9; sLOG = sLOG + ", B9"; SdBuffer_Pointer++;
                    byte[] MerchantadditionalData12 = System.Text.Encoding.UTF8.GetBytes(trans.MerchantadditionalData);
                    SdBuffer[SdBuffer_Pointer] = (byte)MerchantadditionalData12.Length; SdBuffer_Pointer++;
                    for (int i = 0; i < MerchantadditionalData12.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = MerchantadditionalData12[i];
                        sLOG =sLOG + " " + SdBuffer[SdBuffer_Pointer].ToString();
                        SdBuffer_Pointer++;
                    }
                }
                //-------------------------------------------------------
                //FF Length CRC16
                try
                {
                    // Same CRC step as in RunGetCardTransaction: a CRC16 over the fields only,
                    // appended as two bytes, with 175 on failure.
                    CRCTool crctool_generate = new CRCTool();

                    byte[] m_strPacket = new byte[SdBuffer_Pointer];
                    for (int i = 0; i < SdBuffer_Pointer; i++)
                    {
                        m_strPacket[i] = SdBuffer[i];
                    }

                    crctool_generate.Init(CRCTool.CRCCode.CRC16);
                    UInt16 calCRC = (UInt16)crctool_generate.crctablefast(m_strPacket);
                    byte[] _calCRC = new byte[2];
                    _calCRC = BitConverter.GetBytes(calCRC);

                    for (int i = 0; i < _calCRC.Length; i++)
                    {
                        SdBuffer[SdBuffer_Pointer] = _calCRC[i];
                        SdBuffer_Pointer++;
                    }
                }
                catch (Exception ex)
                {
                    zResult.ReturnCode = 175;
                    return zResult;
                }


                //-------------------------------------------------------

                int SendFieldLength = SdBuffer_Pointer + 4;//4baytha 0000 
                // The frame length includes the four prefix characters, then the prefix and fields
                // are copied into RcBuffer exactly as in RunGetCardTransaction.
                RcBuffer = new byte[SendFieldLength];

                string L = (SendFieldLength).ToString();
                L = L.PadLeft(4, '0');

                asciiBytes = System.Text.Encoding.ASCII.GetBytes(L);
                SdBuffer_Pointer = 0;

                for (; SdBuffer_Pointer < asciiBytes.Length; SdBuffer_Pointer++)
                {
                    RcBuffer[SdBuffer_Pointer] = asciiBytes[SdBuffer_Pointer];
                }

                BufferLength = 0;
                for (int i = SdBuffer_Pointer; i < SendFieldLength;i++)
                {
                    RcBuffer[i] = SdBuffer[BufferLength];
                    BufferLength++;
                }
            }
            catch (Exception ex)
            {
                zResult.ReturnCode = 172;
                return zResult;
            }

            // Any casing of "TCP/IP" selects TCP; otherwise the serial branch runs.
            if (Connection.POSPC_CommunicationType.ToUpper() == "TCP/IP".ToUpper())
            {
                try
                {
                    try
                    {
                        // No StartClient call is made here; a send failure shuts the client down
                        // and returns 169.
                        synchronousClient.SendClient(RcBuffer);
                    }
                    catch (Exception ex)
                    {
                        ex.Message.ToString();
                        synchronousClient.ShutDown();
                        zResult.ReturnCode = 169;
                        return zResult;
                    }

                }
                catch (Exception ex)
                {
                    ex.Message.ToString();
                    zResult.ReturnCode = 168;
                    return zResult;
                }
                try
                {
                    byte[] RcvBytes = new byte[1024];
                    // A single receive of up to 1024 bytes; zero bytes is reported as 170 after
                    // shutdown.
                    int ReadLen = synchronousClient.GetClient(RcvBytes);
                    if (ReadLen == 0)
                    {
                        synchronousClient.ShutDown();
                        zResult.ReturnCode = 170;
                        return zResult;
                    }

                    byte[] Buffer = new byte[ReadLen];
                    for (int i = 0; i < ReadLen; i++)
                        Buffer[i] = RcvBytes[i];
                    // The decoded Result becomes the return value; whether the connection is then
                    // closed is decided after both branches.
                    zResult = ExtractReceiveBytes(Buffer, trans.ProcessCode, trans.Amount);
                }
                catch (Exception ex)
                {
                    synchronousClient.ShutDown();
                    zResult.ReturnCode = 170;
                    return zResult;
                }
            }
            else
            {
                // Unlike RunGetCardTransaction, a new SerialPort is built from PC_PORT on every
                // call and replaces the one stored on Connection.
                Connection.POS_Serial_Port = new SerialPort(Connection.PC_PORT.PortName, Connection.PC_PORT.BaudRate, Connection.PC_PORT.Parity, Connection.PC_PORT.DataBits, Connection.PC_PORT.StopBits);
                SerialPort Current_Port = Connection.POS_Serial_Port;
                Current_Port.Handshake = Handshake.None;
                Current_Port.WriteTimeout = 15000;
                Current_Port.ReadTimeout = Connection.PC_PORT.ReadTimeout;

                try
                {
                    SerialPortClose(Current_Port);
                    Current_Port.Open();
                }
                catch (System.InvalidOperationException ex)
                {
                    zResult.ReturnCode = 117;
                    return zResult;
                }
                catch (System.ArgumentOutOfRangeException ex)
                {
                    zResult.ReturnCode = 120;
                    return zResult;
                }
                catch (System.ArgumentException ex)
                {
                    zResult.ReturnCode = 121;
                    return zResult;
                }
                catch (System.IO.IOException ex)
                {
                    zResult.ReturnCode = 119;
                    return zResult;
                }
                catch (System.UnauthorizedAccessException ex)
                {
                    zResult.ReturnCode = 118;
                    return zResult;
                }
                try
                {
                    Current_Port.Write(RcBuffer, 0, RcBuffer.Length);
                }
                catch (System.ArgumentNullException ex)
                {
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 122;
                    return zResult;
                }
                catch (System.InvalidOperationException ex)
                {
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 117;
                    return zResult;
                }
                catch (System.ArgumentOutOfRangeException ex)
                {
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 120;
                    return zResult;
                }
                catch (System.ArgumentException ex)
                {
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 121;
                    return zResult;
                }
                catch (System.TimeoutException ex)
                {
                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 123;
                    return zResult;
                }
                try
                {
                    // The reply wait here is a fixed 30 seconds measured with a Stopwatch, not the
                    // port's ReadTimeout as in RunGetCardTransaction.
                    int timeOut = 30;

                    int nuiBuffer = 0;
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    // The loop ends after 30 seconds or once the byte count stops changing,
                    // whichever comes first.
                    while (sw.Elapsed.TotalSeconds < timeOut)
                    {
                        try
                        {
                            int nuiBufferT = nuiBuffer;
                            System.Threading.Thread.Sleep(20);
                            nuiBuffer = Current_Port.BytesToRead;
                            // Same completion rule as in RunGetCardTransaction: a non-zero count
                            // unchanged over one 20 ms poll ends the wait.
                            if (nuiBuffer == nuiBufferT && nuiBuffer != 0)
                            {
                                break;
                            }
                        }
                        catch (System.IO.IOException ex)
                        {
                            SerialPortClose(Current_Port);
                            zResult.ReturnCode = 173;
                            return zResult;
                        }
                        catch (System.InvalidOperationException ex)
                        {
                            SerialPortClose(Current_Port);
                            zResult.ReturnCode = 173;
                            return zResult;
                        }
                    }
                    // No bytes within 30 seconds is reported as 107 after closing the port.
                    if (nuiBuffer == 0)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 107;
                        return zResult;
                    }
                    byte[] Buffer = new byte[nuiBuffer];
                    try
                    {
                        Current_Port.Read(Buffer, 0, nuiBuffer);
                    }
                    catch (System.ArgumentNullException ex)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 174;
                        return zResult;
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 173;
                        return zResult;
                    }
                    catch (System.ArgumentOutOfRangeException ex)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 120;
                        return zResult;
                    }
                    catch (System.ArgumentException ex)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 121;
                        return zResult;
                    }
                    catch (System.TimeoutException ex)
                    {
                        SerialPortClose(Current_Port);
                        zResult.ReturnCode = 107;
                        return zResult;
                    }
                    // The port is closed before decoding, so it is released whatever
                    // ExtractReceiveBytes returns.
                    SerialPortClose(Current_Port);
                    zResult = ExtractReceiveBytes(Buffer, trans.ProcessCode, trans.Amount);
                }
                catch (Exception ex)
                {

                    SerialPortClose(Current_Port);
                    zResult.ReturnCode = 173;
                    return zResult;
                }
            }

            // On TCP the connection is kept open after a reply unless IS_FATAL_ERROR accepts the
            // result code, in which case it is shut down here; serial ports are already closed by
            // this point.
            if (Connection.POSPC_CommunicationType.ToUpper() == "TCP/IP".ToUpper() && IS_FATAL_ERROR((Result.return_codes)zResult.ReturnCode))
                synchronousClient.ShutDown();

            return zResult;
        }
        /// <summary>
        /// Turns bytes into lowercase hex, two characters per byte with no separators. Example:
        /// 0x0A, 0xFF gives "0aff"; an empty array gives an empty string.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            // The builder is sized for exactly two characters per byte.
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);

            return Convert.ToString(hex);
        }
        /// <summary>
        /// Reverses ByteArrayToString: reads two hex characters per byte in base 16, in either
        /// case. Example: "0aff" gives 0x0A, 0xFF. The input must have an even number of hex digits
        /// and no separators.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            // The output holds one byte for each two input characters, so "0aff" gives a 2-byte
            // array.
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);

            return bytes;
        }
    }
}
