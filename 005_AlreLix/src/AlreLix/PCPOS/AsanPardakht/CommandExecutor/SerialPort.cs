/*
 * Sends one command byte array to a payment terminal over a serial port and waits for one or more
 * framed responses. Each response goes to the caller's ITransactionDoneHandler on a background
 * thread. The inherited ExecutionTimer bounds the run: its budget is the per-transaction timeout
 * times the expected response count, and it is resized after each response. Each response is built
 * by polling the port and passing the accumulated bytes to
 * CommandMessageUtil.ExtractCommandResponse until it yields a result. The port is opened fresh on
 * every call and closed at the end or through Close.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using AlreLix.PCPOS.AsanPardakht.CommandMessage;

namespace AlreLix.PCPOS.AsanPardakht.CommandExecutor
{
    class SerialPortCommandExecuter : CommandExecuter
    {
        /// <summary>
        /// Recreated in each ExecuteCommand call; null until the first call.
        /// </summary>
        SerialPort _serialPort = null;
        readonly int _baudRate;
        readonly string _serialPortName;

        public SerialPortCommandExecuter(int baudRate, string serialPortName)
        {
            _baudRate = baudRate;
            _serialPortName = serialPortName;
        }


        /// <summary>
        /// disablePosResponse and responseConnectionMode are not read anywhere on this serial path.
        /// </summary>
        public override void ExecuteCommand(byte[] command, ITransactionDoneHandler handler, int expectedResponseCount, int timeOutPerTransaction, bool disablePosResponse, bool responseConnectionMode)
        {
            PCPos.IsExecutionInProgress = true;

            this.Handler = handler;
            this.ExpectedResponseCount = expectedResponseCount;
            // Example: 30000 ms per transaction with 2 expected responses gives a 60000 ms budget
            // for the whole exchange.
            this.ExecutionTimer.TimeOut = timeOutPerTransaction * this.ExpectedResponseCount;


            ExecutionTimer.Start();

            #region Open/Init the serial port...
            try
            {
                // Closes any port left open by an earlier call before a new SerialPort is opened
                // on the same name.
                Close();

                // Opens at the configured baud rate with 8 data bits, no parity and one stop bit.
                _serialPort = new SerialPort(_serialPortName, _baudRate, Parity.None, 8, StopBits.One);

                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open(); //باز کردن پورت سریال
                }
            }
            catch (Exception ex)
            {
                ExecutionError(ex, "خطا در باز کردن پورت سریال");
                return;
            }
            #endregion


            if (CheckTimeOut() == false) return;



            #region Write the command to serial port...
            try
            {
                // The write may use only the time left in the overall budget, so a slow open
                // shortens the write allowance.
                _serialPort.WriteTimeout = (int)ExecutionTimer.RemainTime();
                _serialPort.Write(command, 0, command.Length); //ارسال فرمان به پوز
            }
            catch (Exception ex)
            {
                ExecutionError(ex, "ارسال فرمان موفق نبود");
                return;
            }
            #endregion


            if (CheckTimeOut() == false) return;


            #region Read the command response...
            while (this.ExpectedResponseCount != 0)
            {
                var response = new byte[MaxCommandLen]; //حافظه پاسخ دستور
                var responseLen = 0;                    //طول پاسخ دستور

                TransactionResult result = null;

                var isLenOk = true;
                var isReadingError = false;

                // Reading continues until a full response parses, the length check fails, the
                // buffer fills, a read throws, or the budget runs out.
                while (result == null && isLenOk && responseLen < MaxCommandLen && !isReadingError && !ExecutionTimer.IsTimeOut())
                {
                    try
                    {
                        _serialPort.ReadTimeout = (int)ExecutionTimer.RemainTime(); //اصلاح زمان مجاز
                        // Only bytes already buffered are read; when none are waiting, the loop
                        // sleeps 10 ms and polls again.
                        var n = _serialPort.BytesToRead;
                        if (n > 0)
                        {
                            _serialPort.Read(response, responseLen, n);
                            responseLen += n;


                            // The whole buffer received so far is parsed each time; a true return
                            // means result now holds a complete response.
                            if (CommandMessageUtil.ExtractCommandResponse(response, responseLen, out isLenOk, out result))
                            {
                                var cnt = this.ExpectedResponseCount;
                                var res = result.Clone();
                                // A response that PosRequsetToFinishExecution flags ends the run
                                // early: forcing the count to 1 makes the decrement below bring it
                                // to 0.
                                var finish = cnt == 1 || PosRequsetToFinishExecution(res);
                                if (finish) this.ExpectedResponseCount = 1;

                                // The handler runs on its own background thread with the cloned
                                // result, so reading the next response is not held up by it.
                                new Thread(() =>
                                {
                                    handler.OnTransactionDone(res);

                                    if (finish)
                                    {
                                        OnFinish("پایان عملیات");
                                    }
                                })
                                { IsBackground = true }.Start();

                                break;
                            }
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }
                    }
                    catch (Exception ex)
                    {
                        isReadingError = true;
                        ExecutionError(ex, "دریافت پاسخ ناموفق");
                    }
                }

                //منتظر پاسخ تراکنش بعدی بمان
                ExpectedResponseCount -= 1;
                ExecutionTimer.Stop();
                // After the first of three responses at 30000 ms each, the budget is reset to 2 ×
                // 30000 = 60000 ms.
                ExecutionTimer.TimeOut = ExpectedResponseCount * timeOutPerTransaction;
                ExecutionTimer.Start();


                // After each response, three checks run in order: bad length, nothing received,
                // incomplete message. Any one of them stops the run.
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

            // Reached once the expected count drops to zero.
            Close();
        }


        /// <summary>
        /// Does nothing when no port exists or it is already closed, so it can be called repeatedly
        /// or before any command.
        /// </summary>
        public override void Close()
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.Close();
            }
        }
    }
}
