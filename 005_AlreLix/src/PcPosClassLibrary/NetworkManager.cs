/*
 * Keeps one shared link to a POS device, over TCP or a serial port, sends request bytes to it and
 * turns each reply packet into RecievedData raised through DataRecieved. The two getInstance
 * overloads decide whether to keep or rebuild the static instance, based on whether the link is
 * open, the target changed or an error flag is set. Over TCP, LanReceiveAsync starts a
 * BeginReceive and a one-shot timer, and ReceiveCallback and OnReceiveTimeout race on timeoutflag
 * so only one of them reports. Over serial, sp_DataReceived reads a 16-byte header and then the
 * body. Both paths route a packet by its main type into PosCheck, Inquiry or financial parsing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using System.Text;
using System.Threading;


namespace PcPosClassLibrary
{
    internal class NetworkManager
    {
        public event DataRecievedEventHandler DataRecieved;

        /// <summary>
        /// Handlers run on whatever thread raised the data: a socket completion, a timer or the
        /// serial port's event thread.
        /// </summary>
        public virtual void OnDataRecieved(DataRecievedArgs e)
        {
            if (DataRecieved != null)
            {
                DataRecieved(this, e);
            }
        }

        private  SerialPort sp = null;
        public RecievedData RD1=new RecievedData();
        public string posIp;
        public int posPort;
        /// <summary>
        /// Static, so a header read in one DataReceived call is still available when a later call
        /// reads that packet's body.
        /// </summary>
        private  static byte[] header = new byte[16];
        /// <summary>
        /// Stays true after the header is read while the body is still incomplete, so the next
        /// serial event skips straight to the body.
        /// </summary>
        private  bool readHeader = false;
        private static NetworkManager instance = null;
        /// <summary>
        /// Selects TCP or serial in Close, sendData, SetError and HasError. InitLan sets it to true
        /// before anything can throw.
        /// </summary>
        private bool isLan = false;
        private int payloadLen = 0;
        public Socket client;
        public bool spHasError = false;
        public bool lanHasError = false;
        /// <summary>
        /// Valid only after InitCom has created sp.
        /// </summary>
        public string ComPort
        {
            get { return sp.PortName; }
            set { sp.PortName = value; }
        }
        private bool needToClose = false;
        public static WriteLog logger = null;
        public static NetworkManager getInstance(string posIp1, int posPort1, DataRecievedEventHandler DataRecieved1)
        {
            bool needToInitialize = false;

            // A missing instance, a missing socket or a dropped connection always forces a new
            // instance.
            if (instance == null || instance.client == null || !instance.client.Connected)
            {
                needToInitialize = true;
            }
            else if ((instance.posIp!=posIp1|| instance.posPort!=posPort1 || instance.HasError()))
            {
                // A different IP or port, or a LAN error flag, also forces a rebuild; for example,
                // asking for another port closes the open socket first.
                needToInitialize = true;
                if(instance.client.Connected)
                    instance.Close();
            }

                    // On reuse, InitLan sees the socket still connected and returns early, so the
                    // existing connection and any data waiting on it are kept.
                    if (needToInitialize==true)
                {
                    // The constructor catches connection failures, so this method does not throw
                    // for them; callers must check HasError() on the result.
                    instance = new NetworkManager(posIp1, posPort1, DataRecieved1);
                }
                else
                {
                    instance.setNetWorkParameters(posIp1, posPort1, DataRecieved1);
                }
                return instance;
        }

        public static NetworkManager getInstance(string portName, DataRecievedEventHandler DataRecieved1)
        {
            bool needToInitialize = false;
            if (!portNameIsValid(portName))
            {
                // Only names currently listed by SerialPort.GetPortNames are accepted.
                throw new Exception("Invalid port name.");
            }
            if (instance == null || instance.sp == null || !instance.sp.IsOpen)
            {
                needToInitialize = true;
            }
            else if ((instance.sp.PortName != portName || instance.HasError()))
            {
                needToInitialize = true;
                if (instance.sp.IsOpen)
                    instance.Close();
            }


            if (needToInitialize == true)
            {
                // The serial constructor swallows open failures and sets spHasError instead.
                instance = new NetworkManager(portName, DataRecieved1);
            }
            else
            {
                instance.setNetWorkParameters(portName, DataRecieved1);
            }
            return instance;
        }

        private static bool portNameIsValid(string portName)
        {
            // The comparison is an exact, case-sensitive string match.
            foreach (String s in SerialPort.GetPortNames())
            {
                if (portName == s)
                {
                    return true;
                }
            }
            return false;
        }

        private NetworkManager(string posIp1, int posPort1, DataRecievedEventHandler DataRecieved1)
        {
            try
            {
                // A failed connect surfaces here as POSNotFoundException, and an unparsable IP as
                // a FormatException from IPAddress.Parse; both end up as lanHasError.
                InitLan(posIp1, posPort1);
            }
            catch (Exception ex)
            {
                log("NetworkManager-ConstructLan-Exception : " + ex.Message);
                lanHasError = true;
            }
        }

        private NetworkManager(string portName, DataRecievedEventHandler DataRecieved1)
        {
            try
            {
                InitCom(portName);
            }
            catch (Exception ex)
            {
                log("NetworkManager-ConstructSerial-Exception : " + ex.Message);
                spHasError = true;
            }
        }

        private void setNetWorkParameters(string posIp1, int posPort1, DataRecievedEventHandler DataRecieved1)
        {
            try
            {
                InitLan(posIp1, posPort1);
            }
            catch (Exception ex)
            {
                log("NetworkManager-setNetWorkParametersLan-Exception : " + ex.Message);
                lanHasError = true;
            }
        }

        private void setNetWorkParameters(string portName, DataRecievedEventHandler DataRecieved1)
        {
            try
            {
                InitCom(portName);
            }
            catch (Exception ex)
            {
                log("NetworkManager-setNetWorkParametersSerial-Exception : " + ex.Message);
                spHasError = true;
            }
        }


        private void InitLan(string posIp1, int posPort1)
        {
            isLan = true;
            // A socket that is already connected is kept as is, and posIp/posPort are not updated.
            if (client != null && client.Connected)
            {
                needToClose = true;
                return;
            }
            posIp = posIp1;
            posPort = posPort1;

            IPAddress ipAddress = IPAddress.Parse(posIp);

            IPEndPoint iPEndPoint = new IPEndPoint(ipAddress, posPort1);
            client = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                client.Connect(iPEndPoint);
            }
            catch (SocketException e)
            {
                // Every SocketException from Connect is reported as this exception type.
                throw new POSNotFoundException();
            }

            try
            {
                // Drains bytes left over from an earlier exchange with a 300 ms limit per Receive,
                // so stale data is not read as the next reply. A timeout during the drain throws
                // and is ignored.
                client.ReceiveTimeout = 300;
                byte[] bytes = new byte[4096];
                while (client.Available > 0) client.Receive(bytes);
            }
            catch (SocketException e1)
            {

            }
            finally
            {
                // Restores blocking reads with no limit; the timer in LanReceiveAsync, not this
                // value, bounds asynchronous receives.
                client.ReceiveTimeout = 0;
            }
            needToClose = true;
            lanHasError = false;
            return;
        }

        private void InitCom(string portName)
        {
            // Disables Windows Forms' cross-thread check, because DataReceived runs on a secondary
            // thread and its handlers may touch controls.
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
            // An already open port is reused without creating a new handler subscription.
            if (sp != null && sp.IsOpen)
            {
                needToClose = false;
                return;
            }

            sp = new SerialPort(portName);

            sp.BaudRate = 9600;
            sp.DtrEnable = true;
            sp.RtsEnable = true;

            ComPort = portName;

            // The handler is attached only to this newly created SerialPort, so a reused port
            // never gets a second subscription.
            sp.DataReceived += new SerialDataReceivedEventHandler(sp_DataReceived);

            sp.Open();
            needToClose = true;
            spHasError = false;
            // Drops any bytes buffered before the port was ready, so the first packet read starts
            // at a header.
            sp.DiscardInBuffer();
        }
        /// <summary>
        /// Setting sp to null makes the serial getInstance build a new port next time, but ComPort
        /// and discard fail until then.
        /// </summary>
        public void dispose()
        {
            if (sp != null && sp.IsOpen)
            {
                sp.Close();
                sp = null;
            }
        }

        public void Close()
        {
            try
            {
                if (isLan)
                {
                        if (client.Connected)
                        client.Close();
                }
                else
                {
                    if (sp.IsOpen)
                        sp.Close();
                }
            }
            catch (Exception e)
            {
                log("NetworkManager-Close-Exception : " + e.Message);
                // The exception is logged and then rethrown to the caller.
                throw e;
            }
        }

        public void discard()
        {
            sp.DiscardInBuffer();
        }

        private void log(string str)
        {
            if(logger!=null)
                logger(str);
        }

        /// <summary>
        /// The first length bytes are copied, written as two hex digits each and parsed back, so
        /// the bytes sent equal data[0..length). For example, 0A FF becomes "0aff" and then 0A FF
        /// again. A length larger than data throws from BlockCopy before the try.
        /// </summary>
        public void sendData(byte[] data, int length)
        {
            byte[] SDdata = new byte[length];

            System.Buffer.BlockCopy(data, 0, SDdata, 0, length);

            string dataStr = "";

            for (int i = 0; i < length; i++)
            {
                dataStr += string.Format("{0:x2}", (int)SDdata[i]);
            }

            length = dataStr.Length / 2;

            SDdata = new byte[length];

            for (int i = 0; i < dataStr.Length - 1; i += 2)
            {
                string digit = dataStr.Substring(i, 2);
                SDdata[i / 2] = Convert.ToByte(digit, 16);
            }

            try
            {
                if (isLan)
                {
                    client.Send(SDdata);
                }
                else
                {
                    sp.Write(SDdata, 0, SDdata.Length);
                }
            }
            catch (Exception e)
            {
                // Send failures are only logged; the caller is not told and DataRecieved is not
                // raised.
                log("NetworkManager-SendData-Exception : " + e.Message);
            }
        }

        // State object for receiving data from remote device.
        public class StateObject
        {
            // Client socket.
            public Socket workSocket;
            // Size of receive buffer.
            public const int BufferSize = 66560;
            /// <summary>
            /// A single packet must fit in these 66560 bytes, because later reads only fill the
            /// space left after the bytes already stored.
            /// </summary>
            public byte[] buffer = new byte[BufferSize];
            /// <summary>
            /// ASCII decoding gives one char per byte, so sb.Length is also the number of bytes
            /// stored in buffer.
            /// </summary>
            public StringBuilder sb = new StringBuilder();
            public bool isFinancial;



        }

        /// <summary>
        /// Get the incomming data from the POS
        /// </summary>
        /// <param name="receivedData"> the message recieved from the POS</param>
        /// <returns>an encapsulation of state and flags</returns>
        private RecievedData ProcessReceivedPacket_financial(byte[] receivedData)
        {
            // The parsed fields come from parseFinancialResponse. The error fields are then
            // overwritten from SetSatus, which is given the raw packet and the parsed status.
            RecievedData data = new RecievedData();
            RecievedData data1 = new RecievedData();
            data = RD1.parseFinancialResponse(receivedData);

            data1 = RD1.SetSatus(receivedData, data.TransactionStatus);

            data.HasError = data1.HasError;

            data.ErrorCode = data1.ErrorCode;

            data.ErrorMessage = data1.ErrorMessage;

            // On an error, pending serial input is dropped so the next read starts fresh.
            if (data.HasError && sp != null)
                sp.DiscardInBuffer();

            LogParsedData(data);

            return data;
        }
        private RecievedData[] ProcessReceivedPacket_inquiry(byte[] receivedData)
        {
            RecievedData data = new RecievedData();

            RecievedData[] RCVData = RD1.parseInquiryResponse(receivedData);

            if (RCVData.Length > 1)
            {
                // Each inquiry record gets its own status lookup using the same raw packet.
                for (int i = 0; i < RCVData.Length; i++)
                {
                    data = RD1.SetSatus(receivedData, RCVData[i].TransactionStatus);

                    RCVData[i].HasError = data.HasError;

                    RCVData[i].ErrorCode = data.ErrorCode;

                    RCVData[i].ErrorMessage = data.ErrorMessage;

                    LogParsedData(RCVData[i]);
                }
            }
            else
            {
                // An empty array from parseInquiryResponse throws IndexOutOfRangeException here,
                // which ReceiveCallback reports as an error result.
                data = RD1.SetSatus(receivedData, RCVData[0].TransactionStatus);

                RCVData[0].HasError = data.HasError;

                RCVData[0].ErrorCode = data.ErrorCode;

                RCVData[0].ErrorMessage = data.ErrorMessage;

                LogParsedData(RCVData[0]);
            }

            return RCVData;
        }

        /// <summary>
        /// Updates the receive timeout
        /// </summary>
        /// <param name="timeout">Number of seconds of the timeout</param>
        public void updateLanTimer(int timeout)
        {
            // The timeout is given in seconds and converted to milliseconds; the -1 period makes
            // the timer fire once. timeoutflag is not reset here.
            if (lanReceiveTimer != null)
                lanReceiveTimer.Change(timeout * 1000, -1);
            else
                lanReceiveTimer = new Timer(new TimerCallback(OnReceiveTimeout), null, timeout * 1000, -1);
        }

        /// <summary>
        /// creates a non blocking receiver and delegates any incomming data to a callback
        /// </summary>

        public void LanReceiveAsync(bool isFinancial)
        {
            try
            {
                // Resetting to 0 lets whichever comes first, the data callback or the timer, claim
                // this receive.
                timeoutflag = 0;

                StateObject state = new StateObject();
                state.workSocket = client;
                state.isFinancial = isFinancial;

                // This call is non-blocking, the data will be delegated to the callback routine
                IAsyncResult result = client.BeginReceive
                (
                    state.buffer,
                    0,
                    StateObject.BufferSize,
                    SocketFlags.None,
                    new AsyncCallback(ReceiveCallback),
                    state
                );

                // The timer is only armed while the receive is pending. The default receiveTimeout
                // of 300 seconds gives 300000 ms.
                if (result.IsCompleted == false)
                    lanReceiveTimer = new Timer(new TimerCallback(OnReceiveTimeout), null, receiveTimeout * 1000, -1);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                // A failure to start the receive is reported through the same event as a reply,
                // with HasError set.
                OnDataRecieved(new DataRecievedArgs() {
                    recievedData = new RecievedData() {
                        ErrorMessage = ex.Message,
                        HasError = true
                    }
                });
            }

        }

        Timer lanReceiveTimer = null;
        private object lockThis = new object();
        /// <summary>
        /// In seconds; used both for the LAN timer and for the time limits in the serial read
        /// loops.
        /// </summary>
        private int receiveTimeout = 300;
        public void SetReceiveTimeout(int timeout)
        {
            // Zero or negative values are ignored and the previous value is kept.
            if (timeout > 0)
                receiveTimeout = timeout;

        }
        /// <summary>
        /// 0 means waiting, 1 means data claimed the receive, and 2 means the timer claimed it.
        /// </summary>
        private int timeoutflag = 0;

        /// <summary>
        /// Called by the receive timer when no data arrived in time
        /// </summary>    
        private void OnReceiveTimeout(object state)
        {
            // Only a move from 0 to 2 reports a timeout. If the callback already set 1, the timer
            // does nothing, and a callback arriving after 2 finds the flag taken and drops its
            // data.
            if (Interlocked.CompareExchange(ref timeoutflag, 2, 0) == 0)
            {
                lanReceiveTimer.Dispose();
                lanReceiveTimer = null;

                {
                    RecievedData rcvData =new RecievedData();
                    
                     rcvData = rcvData.setErrorTransactionStatus(133);

                    // Both the single result and the one-element array are filled, so financial
                    // and inquiry listeners each find a result.
                    RecievedData[] rcvDataInquiry = new RecievedData[] { rcvData };

                        OnDataRecieved(new DataRecievedArgs(){
                        recievedData= rcvData, 
                        recievedDataInquiry= rcvDataInquiry
                    });
                }
            }
        }

        public void SetError()
        {
            // Marks the active channel as failed, so the next getInstance call rebuilds the
            // connection.
            if (isLan)
                lanHasError = true;
            else
                spHasError = true;
        }
        /// <summary>
        /// This call is a non-blocking and the data will be delegated to the callback upon completion 
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Claims the receive by moving the flag from 0 to 1 before touching the timer, so
                // a timeout that already fired suppresses this completion.
                if (Interlocked.CompareExchange(ref timeoutflag, 1, 0) == 0)
                {
                    if (lanReceiveTimer != null)
                    {
                        lanReceiveTimer.Dispose();
                        lanReceiveTimer = null;
                    }

                    // Data was recieved from the POS

                    // Retrieve the state object and the client socket
                    // from the asynchronous state object.
                    StateObject state = (StateObject)ar.AsyncState;

                    // Read data from the data buffer
                    int bytesReadCount = state.workSocket.EndReceive(ar);

                    // bytesReadCount is the number of bytes actually read.
                    if (bytesReadCount > 0)
                    {
                        // New bytes were written at offset sb.Length, so decoding starts there and
                        // the running count grows by bytesReadCount.
                        state.sb.Append(System.Text.Encoding.ASCII.GetString(state.buffer, state.sb.Length, bytesReadCount));

                        // A packet is the 16-byte header, the body (its length in the first 4 bytes) and 20 bytes more (128 with
                        // the data flag in byte 8): the rest of a packet that TCP delivers in pieces is read before it is parsed
                        if (state.sb.Length < 16 || state.sb.Length < 16 + (state.buffer[0] << 24 | state.buffer[1] << 16 | state.buffer[2] << 8 | state.buffer[3]) + (state.buffer[8] == 1 ? 128 : 20))
                        {
                            // Example: length bytes give 100 and byte 8 is 0, so 16+100+20 = 136
                            // bytes are needed; after a 60-byte read, the flag is reset, a fresh
                            // timer is armed and reading resumes at offset 60.
                            timeoutflag = 0;
                            lanReceiveTimer = new Timer(new TimerCallback(OnReceiveTimeout), null, receiveTimeout * 1000, -1);
                            state.workSocket.BeginReceive(state.buffer, state.sb.Length, StateObject.BufferSize - state.sb.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                            return;
                        }

                        RecievedData rcvData = new RecievedData();

                        RecievedData[] rcvDataInquiry = null;

                        // This array only takes its size from sb; the BlockCopy below fills it
                        // with the raw bytes, so values above 127 that ASCII decoding turned into
                        // '?' are restored.
                        byte[] rcvBuffer = System.Text.Encoding.ASCII.GetBytes(state.sb.ToString());

                        System.Buffer.BlockCopy(state.buffer, 0, rcvBuffer, 0, rcvBuffer.Length);

                        if (state.buffer.Length == 0)
                        {
                            if (state.isFinancial)
                                rcvData = RD1.setErrorTransactionStatus(133);
                            else
                                rcvDataInquiry = new RecievedData[] { RD1.setErrorTransactionStatus(133) };

                        }
                        else
                        {
                            state.isFinancial = true;

                            byte[] buff = new byte[2];
                            // Bytes 4 and 5 of the packet carry the message main type.
                            Array.Copy(rcvBuffer, 4, buff, 0, 2);

                            MessageMainType tranMainType = MessagePcPos.GetMainTypeFromBytes(buff, 0);

                            switch (tranMainType)
                            {
                                // PosCheck replies are raised right here and leave rcvDataInquiry
                                // null, so the dispatch below does not raise them again.
                                case MessageMainType.PosCheck:
                                    state.isFinancial = false;
                                    OnDataRecieved(new DataRecievedArgs() { recievedData = RD1.ParsAckResponse(rcvBuffer) });
                                    break;

                                case MessageMainType.Inquiry:
                                    state.isFinancial = false;
                                    rcvDataInquiry = ProcessReceivedPacket_inquiry(rcvBuffer);
                                    break;
                                default:
                                    state.isFinancial = true;
                                    rcvData = ProcessReceivedPacket_financial(rcvBuffer);
                                    break;

                            }
                        }

                        // Financial replies go out as recievedData. Inquiries with several records
                        // go out as recievedDataInquiry, and a single record as recievedData.
                        if (state.isFinancial)
                        {
                            OnDataRecieved(new DataRecievedArgs() { recievedData = rcvData });
                        }
                        else
                        {
                            if (rcvDataInquiry != null)
                            {
                                if (rcvDataInquiry.Length > 1)
                                    OnDataRecieved(new DataRecievedArgs() { recievedDataInquiry = rcvDataInquiry });
                                else
                                    OnDataRecieved(new DataRecievedArgs() { recievedData = rcvDataInquiry[0] });
                            }
                        }
                    }
                    else
                    {
                        // Zero bytes means the POS closed the connection; this is reported like a
                        // timeout, with both result fields filled.
                        RecievedData rcvData = new RecievedData();
                        rcvData = rcvData.setErrorTransactionStatus(133);

                        RecievedData[] rcvDataInquiry = new RecievedData[] { rcvData };
                        OnDataRecieved(new DataRecievedArgs() {
                            recievedData = rcvData,
                            recievedDataInquiry = rcvDataInquiry
                        });
                    }
                }
            }
            catch (Exception e1)
            {
                // Any exception, including one from the parsers, is turned into an error result
                // with HasError set.
                OnDataRecieved(new DataRecievedArgs() { 
                    recievedData=new RecievedData(){ 
                    ErrorMessage=e1.Message,
                    HasError=true
                }
                });
            }
        }

        private void sp_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {


            // lockThis keeps overlapping DataReceived events from interleaving reads.
            // PCPOS.readLock is also taken, so reads here cannot run alongside other code that
            // locks that object.
            lock (lockThis)
            {
                lock (PCPOS.readLock)
                {
                    // While a header is pending from an earlier event, byte 8 of that stored
                    // header decides whether 128 or 20 extra bytes follow the body.
                    int addToBuffCount = (readHeader && header[8] == 1) ? 128 : 20;
                    try
                    {
                        // At least 16 bytes must be buffered before anything is read, even when
                        // only the body is still missing.
                        if (sp.IsOpen && sp.BytesToRead >= 16)
                        {
                            RecievedData rcvData = new RecievedData();

                            if (readHeader == false)
                            {
                                // The first 16 bytes of every packet are the header
                                int hl = 0;
                                DateTime sttime = DateTime.Now;
                                log("NetworkManager-sp_DataReceived-Starting Time :" + DateTime.Now.ToString());
                                // If receiveTimeout seconds pass, the loop stops with a partial
                                // header and the packet length is taken from whatever header bytes
                                // are present.
                                while (hl < 16 )
                                {
                                        if((DateTime.Now-sttime).TotalSeconds > receiveTimeout)
                                        {
                                        break;
                                        }
                                    
                                    // Read returns the bytes available up to the count asked for,
                                    // so hl moves toward 16 in steps.
                                    hl += sp.Read(header, hl, 16 - hl);

                                }

                                // First 4 bytes of the header describe the packet length in big endian
                                payloadLen = header[0] * 256 * 256 * 256 + header[1] * 256 * 256 + header[2] * 256 + header[3];

                                // If data=1, then the payload length is 128bytes more than specified by LEN
                                if (header[8] == 1)
                                    addToBuffCount = 128;


                                readHeader = true;
                            }

                            // Example: payloadLen 300 with byte 8 equal to 0 waits until 320 bytes
                            // are buffered. Otherwise the method returns with readHeader still
                            // true, and a later DataReceived event resumes from here.
                            if (readHeader == true)
                                     if(sp.BytesToRead >= payloadLen + addToBuffCount) // Finish reading the remainder of the packet based on the payload length int "payloadLen"
                        
                            {

                                readHeader = true;
                                // Pad buffer to be same size as received packet
                                byte[] revBuffer = new byte[payloadLen + addToBuffCount + 16];



                                // The packet is rebuilt as header plus body, because the parsers
                                // expect the full packet from offset 0.
                                Buffer.BlockCopy(header, 0, revBuffer, 0, 16);

                                int xx = 0;
                                DateTime sttm = DateTime.Now;

                                // The body read is bounded by receiveTimeout seconds, so a stalled
                                // port yields a partly zero-filled buffer.
                                while (xx < payloadLen + addToBuffCount)
                                {
                                        if ((DateTime.Now - sttm).TotalSeconds > receiveTimeout)
                                        {
                                        break;
                                        }

                                    
                                    xx += sp.Read(revBuffer, 16 + xx, payloadLen + addToBuffCount - xx);
                                }

                                // Cleared before parsing, so the next event starts at a new header
                                // even if parsing throws.
                                readHeader = false;

                                if (revBuffer != null)
                                {
                                    log("NetworkManager-sp_DataReceived-Recieved Data :" + BitConverter.ToString(revBuffer));
                                    log("NetworkManager-sp_DataReceived-Recieved Time :" + DateTime.Now.ToString());
                                }
                                else
                                {
                                    log("NetworkManager-sp_DataReceived-Recieved Data :");
                                    log("NetworkManager-sp_DataReceived-Recieved Time :" + DateTime.Now.ToString());
                                }

                                 RecievedData recievedData = null;

                            log("NetworkManager-sp_DataReceived-tranType : " + BitConverter.ToString(header, 4, 4));
                            // The main type is read from the header starting at byte 4, the same
                            // offset the LAN path uses.
                            MessageMainType tranMainType = MessagePcPos.GetMainTypeFromBytes(header, 4);
                            if (tranMainType == MessageMainType.Inquiry)
                            {
                                RecievedData[] RCVData = RD1.parseInquiryResponse(revBuffer);

                                if (RCVData.Length > 1)
                                {
                                    for (int i = 0; i < RCVData.Length; i++)
                                    {
                                        // Over serial, SetSatus is given the 16-byte header rather
                                        // than the whole packet.
                                        rcvData = RD1.SetSatus(header, RCVData[i].TransactionStatus);

                                        RCVData[i].HasError = rcvData.HasError;

                                        RCVData[i].ErrorCode = rcvData.ErrorCode;

                                        RCVData[i].ErrorMessage = rcvData.ErrorMessage;

                                        LogParsedData(RCVData[i]);
                                    }
                                        // Several inquiry records are raised as one array; a
                                        // single record goes out below as recievedData.
                                        OnDataRecieved(new DataRecievedArgs() { recievedDataInquiry = RCVData });

                                }
                                else
                                {
                                    rcvData = RD1.SetSatus(header, RCVData[0].TransactionStatus);

                                    RCVData[0].HasError = rcvData.HasError;

                                    RCVData[0].ErrorCode = rcvData.ErrorCode;

                                    RCVData[0].ErrorMessage = rcvData.ErrorMessage;

                                    LogParsedData(RCVData[0]);
                                    OnDataRecieved(new DataRecievedArgs() { recievedData = RCVData[0] });

                                }
                            }
                            else if (tranMainType == MessageMainType.PosCheck)
                            {
                                recievedData = RD1.ParsAckResponse(revBuffer);
                            }
                            else
                            {
                                recievedData = RD1.parseFinancialResponse(revBuffer);

                                rcvData = RD1.SetSatus(header, recievedData.TransactionStatus);

                                recievedData.HasError = rcvData.HasError;

                                recievedData.ErrorCode = rcvData.ErrorCode;

                                recievedData.ErrorMessage = rcvData.ErrorMessage;

                                // After an error status, unread serial input is discarded so stale
                                // bytes are not read as the next header.
                                if (recievedData.HasError == true)
                                    sp.DiscardInBuffer();
                            }

                            // Inquiry results were already raised above, so only PosCheck and
                            // financial results are raised here.
                            if (tranMainType != MessageMainType.Inquiry)
                            {
                                LogParsedData(recievedData);
                                OnDataRecieved(new DataRecievedArgs() { recievedData = recievedData });
                            }
                        }

                               
                            }
                            
                    }
                    catch (Exception e1)
                    {
                        log("NetworkManager-sp_DataReceived-Exception : "+e1.Message);
                        // Read or parse failures reach listeners as an error result, and the
                        // serial handler keeps running for later events.
                        OnDataRecieved(new DataRecievedArgs() { 
                            recievedData=new RecievedData(){ErrorMessage=e1.Message,
                            HasError=true
                            }
                        });
                    }

                           }


            }
            }

        /// <summary>
        /// Logs each field of the result, writing an empty value for null fields. A null result
        /// writes only the heading line.
        /// </summary>
        private void LogParsedData(RecievedData rcvDataObj)
            {
            log("Parsed Recieved Data :");

            if (rcvDataObj != null)
            {
                if (rcvDataObj.Amount != null)
                    log("Amount :" + rcvDataObj.Amount.ToString());
                else
                    log("Amount :");
                if (rcvDataObj.CardNumber != null)
                    log("CardNumber :" + rcvDataObj.CardNumber.ToString());
                else
                    log("CardNumber :");

                if (rcvDataObj.Date != null)
                    log("Date :" + rcvDataObj.Date.ToString());
                else
                    log("Date :");
                log("ErrorCode :" + rcvDataObj.ErrorCode.ToString());

                if (rcvDataObj.ErrorMessage != null)
                    log("ErrorMessage :" + rcvDataObj.ErrorMessage.ToString());
                else
                    log("ErrorMessage :");

                log("Has Error :" + rcvDataObj.HasError.ToString());
                if (rcvDataObj.MerchantCode != null)
                    log("MerchantCode :" + rcvDataObj.MerchantCode.ToString());
                else
                    log("MerchantCode :");

                if (rcvDataObj.ReferenceNumber != null)
                    log("ReferenceNumber :" + rcvDataObj.ReferenceNumber.ToString());
                else
                    log("ReferenceNumber :");

                if (rcvDataObj.RequestCode != null)
                    log("RequestCode :" + rcvDataObj.RequestCode.ToString());
                else
                    log("RequestCode :");

                if (rcvDataObj.SequenceNumber != null)
                    log("SequenceNumber :" + rcvDataObj.SequenceNumber.ToString());
                else
                    log("SequenceNumber :");

                if (rcvDataObj.TerminalCode != null)
                    log("TerminalCode :" + rcvDataObj.TerminalCode.ToString());
                else
                    log("TerminalCode :");
                if (rcvDataObj.TransactionStatus != null)
                    log("TransactionStatus :" + rcvDataObj.TransactionStatus.ToString());
                else
                    log("TransactionStatus :");
                log("****************************************************");
            }
            }

        /// <summary>
        /// Reports the flag of the channel last set up, so getInstance can rebuild a link that
        /// failed earlier.
        /// </summary>
        public bool HasError()
        {

            bool hasErro;
            if (isLan)
                hasErro = lanHasError;
            else
                hasErro = spHasError;
            return hasErro;
        }
        }
    }
