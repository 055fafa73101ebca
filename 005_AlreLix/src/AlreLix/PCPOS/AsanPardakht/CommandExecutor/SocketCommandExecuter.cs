/*
 * Sends a command to a payment terminal over TCP and collects its responses in one of two ways.
 * With responseConnectionMode false, it closes the sending connection and listens on the same port
 * number; the terminal then connects back once per response. With responseConnectionMode true, it
 * reads the responses on the sending connection itself. Connecting and sending use fixed 20-second
 * limits. Response collection is bounded by ExecutionTimer, sized as the per-transaction timeout
 * times the remaining response count. Each parsed response goes to the caller's handler on a
 * background thread, and the last one also triggers OnFinish and closes the socket in use.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using AlreLix.PCPOS.AsanPardakht.CommandMessage;

namespace AlreLix.PCPOS.AsanPardakht.CommandExecutor
{
    class SocketCommandExecuter : CommandExecuter
    {
        /// <summary>
        /// _clientSocket sends the command and, in same-connection mode, receives the replies;
        /// _serverSocket listens for call-backs; _receiveSocket holds the current accepted
        /// call-back.
        /// </summary>
        private Socket _clientSocket = null, _serverSocket = null, _receiveSocket = null;
        readonly string _ipAddress;
        readonly int _portNumber;

        public SocketCommandExecuter(string ipAddress, int portNumber)
        {
            _ipAddress = ipAddress;
            _portNumber = portNumber;
        }


        public override void ExecuteCommand(byte[] command, ITransactionDoneHandler handler, int expectedResponseCount, int timeOutPerTransaction, bool disablePosResponse, bool responseConnectionMode)
        {
            // Fixed limits for connecting and for sending, separate from the per-transaction
            // response timeout.
            int connectTimeOutMiliSecond = 20000;
            int sendRecieveTimeOutMiliSecond = 20000;


            PCPos.IsExecutionInProgress = true;

            // With responses disabled, the count and the timer budget both become 0, so both
            // response paths end right after sending.
            if (disablePosResponse) expectedResponseCount = 0;

            this.Handler = handler;
            this.ExpectedResponseCount = expectedResponseCount;
            // Example: 15000 ms per transaction with 2 responses gives 30000 ms; with responses
            // disabled the budget is 0.
            this.ExecutionTimer.TimeOut = timeOutPerTransaction * this.ExpectedResponseCount;
            IPEndPoint serverIpEndPoint;

            #region Create The Socket...
            try
            {
                // IPAddress.Parse throws on a malformed address; the catch then ends the call with
                // a settings error before any socket is used.
                serverIpEndPoint = new IPEndPoint(IPAddress.Parse(_ipAddress), _portNumber);
                _clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            catch (Exception ex)
            {
                ExecutionError(ex, "تنظیمات وارد شده برای آدرس شبکه صحیح نیست");
                return;
            }

            //Set Socket buffer size
            _clientSocket.ReceiveBufferSize = int.MaxValue;
            _clientSocket.SendBufferSize = int.MaxValue;

            #endregion

            #region Socket Connection Process...

            // The connection must complete within 20 s; on timeout or refusal the call ends with
            // an error before anything is sent.
            if (ConnectWithTimeout(_clientSocket, serverIpEndPoint, connectTimeOutMiliSecond) == false)
            {
                ExecutionError("در زمان موردنظر اتصال برقرار نشد");
                return;
            }
            #endregion


            #region Send the command to server...
            try
            {
                int n = 0;
                _clientSocket.SendTimeout = sendRecieveTimeOutMiliSecond;
                // Send can transmit fewer bytes than asked, so the loop continues from offset n
                // until the whole command has gone out.
                while (n < command.Length)
                {
                    n += _clientSocket.Send(command, n, command.Length - n, System.Net.Sockets.SocketFlags.None);
                }
            }
            catch (Exception ex)
            {
                // On a failed send, the connection is disconnected and closed before the error is
                // reported.
                _clientSocket.Disconnect(false);
                _clientSocket.Close();
                ExecutionError(ex, "ارسال فرمان موفق نبود");
                return;
            }
            #endregion

            // Call-back mode: the terminal is expected to open its own connection to this machine
            // for each response.
            if (responseConnectionMode == false)
            {
                try
                {
                    _clientSocket.Disconnect(false);
                    _clientSocket.Close();
                }
                catch (Exception ex)
                {
                    ExecutionError(ex);
                    return;
                }
                // Transactions that produce no response end here, and the end-of-operation text is
                // passed through ExecutionError rather than OnFinish.
                if (expectedResponseCount <= 0) //جواب برخی از تراکنش‌ها دریافت نمی‌شوند
                {
                    ExecutionError("پایان عملیات");
                    return;
                }

                // The response budget starts only after sending, so connect and send time does not
                // count against it.
                ExecutionTimer.Start();

                #region Open Socket To Listen Port...
                if (CheckTimeOut() == false) return;
                try
                {
                    // Listens on every local interface on the same port number used to reach the
                    // terminal, with a backlog of one.
                    var x = new IPEndPoint(IPAddress.Any, _portNumber);
                    _serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _serverSocket.Bind(x);
                    _serverSocket.Listen(1);      //tell the socket to listen the defined port
                }
                catch (Exception ex)
                {
                    ExecutionError(ex, "اشکال در دریافت پاسخ از پوز");
                    return;
                }
                #endregion


                if (CheckTimeOut() == false) return;

                #region Accept The Data From Server...
                while (this.ExpectedResponseCount > 0)
                {
                    // Closes the previous call-back connection before waiting for the next one.
                    _receiveSocket?.Close();

                    // Each accept may wait only for the remaining budget; null means no connection
                    // arrived in time.
                    _receiveSocket = AcceptWithTimeout(_serverSocket, (int)ExecutionTimer.RemainTime());

                    if (_receiveSocket == null)
                    {
                        ExecutionError("Accept Socket: دریافت پاسخ ناموفوق");
                        return;
                    }

                    var response = new byte[MaxCommandLen]; //حافظه پاسخ دستور
                    int responseLen = 0;                    //طول پاسخ دستور

                    TransactionResult result = null;

                    var isLenOk = true;

                    var isReadingError = false;

                    // Reading continues until a full response parses, the length check fails, the
                    // buffer fills, or time runs out.
                    while (result == null && isLenOk && responseLen < MaxCommandLen && !isReadingError && ExecutionTimer.IsTimeOut() == false)
                    {
                        try
                        {
                            _receiveSocket.ReceiveTimeout = (int)ExecutionTimer.RemainTime();
                            // Receive appends after the bytes already held and is limited to the
                            // space left in the buffer.
                            responseLen += _receiveSocket.Receive(response, responseLen, MaxCommandLen - responseLen, SocketFlags.None);

                            if (CommandMessageUtil.ExtractCommandResponse(response, responseLen, out isLenOk, out result))
                            {
                                var cnt = this.ExpectedResponseCount;
                                var res = result.Clone();
                                // A flagged final response sets both the loop count and the
                                // captured cnt to 1. The thread then finishes the run, and the
                                // loop ends after the decrement.
                                if (PosRequsetToFinishExecution(res))
                                {
                                    ExpectedResponseCount = 1;
                                    cnt = 1;
                                }

                                // cnt is captured per response; when it is 1, the thread calls
                                // OnFinish after the handler and then closes the listener.
                                new Thread(() => {
                                    handler.OnTransactionDone(res);

                                    if (cnt == 1)
                                    {
                                        OnFinish("پایان عملیات");
                                        _serverSocket.Close();
                                    }

                                })
                                { IsBackground = true }.Start();

                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            isReadingError = true;
                            ExecutionError(ex, "دریافت پاسخ ناموفق");
                            return;
                        }
                    }

                    //منتظر پاسخ تراکنش بعدی بمان
                    ExpectedResponseCount -= 1;
                    ExecutionTimer.Stop();
                    // The budget shrinks with the count: 3 responses at 10000 ms start at 30000,
                    // then drop to 20000, 10000 and finally 0.
                    ExecutionTimer.TimeOut = ExpectedResponseCount * timeOutPerTransaction;
                    ExecutionTimer.Start();

                    // After each response, a malformed length, no bytes, or an incomplete message
                    // each stop the run with its own error.
                    if (isLenOk == false)
                    {
                        ExecutionError("فرمت پاسخ دریافتی از پوز معتبر نیست");
                        return;
                    }
                    if (responseLen == 0)
                    {
                        ExecutionError("پاسخی از پوز دریافت نشد");
                        return;
                    }
                    if (result == null)
                    {
                        ExecutionError("پاسخ کاملی از پوز دریافت نشد");
                        return;
                    }
                }
                #endregion

                Close();
            }
            else
            {
                // Same-connection mode: responses come back on _clientSocket, so no listener is
                // opened.
                if (expectedResponseCount <= 0) //جواب برخی از تراکنش‌ها دریافت نمی‌شوند
                {
                    ExecutionError("پایان عملیات");
                    return;
                }

                ExecutionTimer.Start();

                if (CheckTimeOut() == false) return;

                #region Accept The Data...
                while (this.ExpectedResponseCount > 0)
                {
                    var response = new byte[MaxCommandLen]; //حافظه پاسخ دستور
                    var responseLen = 0;                    //طول پاسخ دستور

                    TransactionResult result = null;

                    var isLenOk = true;


                    // A throwing Receive here leaves the method at once through the catch, so this
                    // loop needs no read-error flag.
                    while (result == null && isLenOk && responseLen < MaxCommandLen && ExecutionTimer.IsTimeOut() == false)
                    {
                        try
                        {
                            _clientSocket.ReceiveTimeout = (int)ExecutionTimer.RemainTime();
                            responseLen += _clientSocket.Receive(response, responseLen, MaxCommandLen - responseLen, SocketFlags.None);

                            if (CommandMessageUtil.ExtractCommandResponse(response, responseLen, out isLenOk, out result))
                            {
                                var cnt = this.ExpectedResponseCount;
                                var res = result.Clone();
                                if (PosRequsetToFinishExecution(res))
                                {
                                    ExpectedResponseCount = 1;
                                    cnt = 1;
                                }

                                // On the final response, the thread closes _clientSocket after
                                // OnFinish.
                                new Thread(() =>
                                {
                                    handler.OnTransactionDone(res);

                                    if (cnt == 1)
                                    {
                                        OnFinish("پایان عملیات");

                                        _clientSocket.Close();
                                    }

                                })
                                { IsBackground = true }.Start();

                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            ExecutionError(ex, "دریافت پاسخ ناموفق");
                            return;
                        }
                    }

                    //منتظر پاسخ تراکنش بعدی بمان
                    ExpectedResponseCount -= 1;
                    ExecutionTimer.Stop();
                    ExecutionTimer.TimeOut = ExpectedResponseCount * timeOutPerTransaction;
                    ExecutionTimer.Start();

                    if (isLenOk == false)
                    {
                        ExecutionError("فرمت پاسخ دریافتی از پوز معتبر نیست");
                        return;
                    }
                    if (responseLen == 0)
                    {
                        ExecutionError("پاسخی از پوز دریافت نشد");
                        return;
                    }
                    if (result == null)
                    {
                        ExecutionError("پاسخ کاملی از پوز دریافت نشد");
                        return;
                    }
                }
                #endregion

                // Releases every socket once the expected count reaches zero.
                Close();
            }
        }

        /// <summary>
        /// Each socket is closed only if it was created; before any command this does nothing.
        /// </summary>
        public override void Close()
        {
            _serverSocket?.Close();
            _clientSocket?.Close();
            _receiveSocket?.Close();
        }

        #region Socket Connection With TimeOut functions...
        /// <summary>
        /// Returns the accepted socket, or null when none arrives within timeOut ms, when EndAccept
        /// fails, or when BeginAccept throws.
        /// </summary>
        private static Socket AcceptWithTimeout(Socket serverSocket, int timeOut)
        {
            Socket connectedSocket = null;
            var waitHandle = new ManualResetEvent(false);
            try
            {
                // The callback runs on another thread; it stores the accepted socket and always
                // signals the wait handle in its finally block.
                serverSocket.BeginAccept((result) =>
                {
                    try
                    {
                        var socket = result.AsyncState as Socket;
                        connectedSocket = socket.EndAccept(result);
                    }
                    catch (Exception)
                    {
                        //connection timed out
                    }
                    finally
                    {
                        waitHandle.Set();
                    }
                }, serverSocket);
            }
            catch { }

            // If the wait times out, null is returned even if a connection is accepted afterwards.
            if (waitHandle.WaitOne(TimeSpan.FromMilliseconds(timeOut), false))
            {
                return connectedSocket;
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the connect callback signals within timeOut ms and EndConnect
        /// succeeded.
        /// </summary>
        private static bool ConnectWithTimeout(Socket socket, IPEndPoint endpoint, int timeOut)
        {
            bool connected = false;
            var waitHandle = new ManualResetEvent(false);

            socket.BeginConnect(endpoint, (result) =>
                {
                    try
                    {
                        var connectingSocket = result.AsyncState as Socket;
                        connectingSocket.EndConnect(result);
                        connected = true;
                        // The 200 ms pause happens before the handle is signalled, so it counts
                        // against the connect timeout.
                        Thread.Sleep(200);
                    }
                    catch (Exception)
                    {
                        connected = false;
                    }
                    finally
                    {
                        waitHandle.Set();
                    }
                }, socket);

            // The single & evaluates both sides; a timed-out wait gives false even if connected is
            // set later.
            return waitHandle.WaitOne(TimeSpan.FromMilliseconds(timeOut), false) & connected;
        }
        #endregion

    }
}
