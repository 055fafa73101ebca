/*
 * Exposes the POS operations to callers, including COM clients through AutoDual, in both blocking
 * and callback forms. InitLAN or InitSerial selects the transport executor. Each DoASync* method
 * starts a background thread that checks the shared IsExecutionInProgress flag and the executor,
 * builds a frame with CommandMessageUtil, and passes it to the executor with the caller's handler.
 * The DoSync* methods pass this object as the handler, reset the event, block until OnFinish sets
 * it, and then read what OnTransactionDone collected. Because the flag is static, a run in one
 * instance also refuses new requests on every other instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using AlreLix.PCPOS.AsanPardakht.CommandMessage;
using AlreLix.PCPOS.AsanPardakht.CommandExecutor;

namespace AlreLix.PCPOS.AsanPardakht
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PCPos : ITransactionDoneHandler
    {
        private string _finishMsg;
        /// <summary>
        /// The event starts signalled. Each DoSync* resets it first, so WaitOne blocks until
        /// OnFinish sets it again.
        /// </summary>
        private ManualResetEvent _executionFinished = new ManualResetEvent(true);
        /// <summary>
        /// OnTransactionDone fills this list from the executor's thread, and DoSync* reads it after
        /// the wait.
        /// </summary>
        private List<TransactionResult> _transactionResults = new List<TransactionResult>();
        private CommandExecuter _executor;
        /// <summary>
        /// Shared by all instances. CommandExecuter.OnFinish and Stop set it back to false.
        /// </summary>
        public static bool IsExecutionInProgress = false;

        //Timeout per transaction
        private int _timeOutPerTransaction = 120000;
        /// <summary>
        /// Kept so that Stop can abort the most recently started worker.
        /// </summary>
        private Thread _currentExecutorThread;

        /// <summary>
        /// Replaces any earlier executor without closing it.
        /// </summary>
        public void InitLAN(string ipAddress, int portNumber)
        {
            _executor = new SocketCommandExecuter(ipAddress, portNumber);
        }

        public void InitSerial(string serialPortName, int baudRate)
        {
            _executor = new SerialPortCommandExecuter(baudRate, serialPortName);
        }

        public PaymentResult DoSyncPayment(string PaymentAmount, string Tashim, string InvoiceNumber, DateTime Date)
        {
            // The reset happens before the worker starts, so a signal left over from an earlier
            // call cannot end the wait immediately.
            _executionFinished.Reset();
            DoASyncPayment(PaymentAmount, Tashim, InvoiceNumber, Date, this);
            _executionFinished.WaitOne();
            PaymentResult result;
            // Only the first result is returned. If the worker refused the request or the executor
            // ended with no response, the list is empty and the caller gets ErrorCode -1 with the
            // text passed to OnFinish.
            if (_transactionResults.Count > 0)
            {
                result = (PaymentResult)_transactionResults[0];
            }
            else
            {
                result = new PaymentResult { ErrorCode = -1, ErrorMsg = _finishMsg };
            }
            return result;
        }

        public PaymentResult DoSyncPayment(string PaymentAmount, string Tashim, string InvoiceNumber, string pcposAppId, DateTime Date)
        {
            _executionFinished.Reset();
            DoASyncPayment(PaymentAmount, Tashim, InvoiceNumber, pcposAppId, Date, this);
            _executionFinished.WaitOne();
            PaymentResult result;
            if (_transactionResults.Count > 0)
            {
                result = (PaymentResult)_transactionResults[0];
            }
            else
            {
                result = new PaymentResult { ErrorCode = -1, ErrorMsg = _finishMsg };
            }
            return result;
        }

        public PaymentResult DoSyncPaymentWithInquiry(int inquiryCode, string PaymentAmount, string Tashim, string InvoiceNumber, DateTime Date)
        {
            _executionFinished.Reset();
            DoASyncPaymentWithInquiry(inquiryCode, PaymentAmount, Tashim, InvoiceNumber, Date, this);
            _executionFinished.WaitOne();
            PaymentResult result;
            if (_transactionResults.Count > 0)
            {
                result = (PaymentResult)_transactionResults[0];
            }
            else
            {
                result = new PaymentResult { ErrorCode = -1, ErrorMsg = _finishMsg };
            }
            return result;
        }

        //Synchronize Inquiry
        public PaymentResult DoSyncInquiry()
        {
            _executionFinished.Reset();
            DoASyncInquiry(this);
            _executionFinished.WaitOne();
            PaymentResult result;
            if (_transactionResults.Count > 0)
            {
                result = (PaymentResult)_transactionResults[0];
            }
            else
            {
                result = new PaymentResult { ErrorCode = -1, ErrorMsg = _finishMsg };
            }
            return result;
        }

        //Asynchronize Payament
        public void DoASyncPayment(string PaymentAmount, string Tashim, string InvoiceNumber, DateTime Date, ITransactionDoneHandler handler)
        {
            // A payment expects exactly one response.
            int expectedResponseCount = 1;
            // This overload sends an empty app id, so the frame ends with an empty field.
            string pcposAppId = "";
            // The list is cleared on the calling thread only when idle, so a call made during
            // another run does not wipe that run's results.
            if (!IsExecutionInProgress)
            {
                _transactionResults.Clear();
            }
            ThreadStart currntExection = () =>
            {
                // The flag is checked again on the worker thread. A refusal is reported through
                // handler.OnFinish, which ends the wait for DoSync* callers.
                if (IsExecutionInProgress)
                {
                    handler.OnFinish("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست");
                    return;
                }
                else if (_executor == null)
                {
                    handler.OnFinish("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید");
                    return;
                }
                // This runs only after the guards pass. It clears the results and the invoice map
                // just before the new message id is recorded.
                InitForNewExecution();
                int shebaCount;
                var command = CommandMessageUtil.MakePaymentCommand(PaymentAmount, Tashim, InvoiceNumber, pcposAppId, Date, out shebaCount);
                _executor.ExecuteCommand(command, handler, expectedResponseCount, TimeOutPerTransaction, DisablePosResponse, ResponseConnectionMode);
            };

            // A background thread does not keep the process alive if an execution never finishes.
            _currentExecutorThread = new Thread(currntExection) { IsBackground = true };
            _currentExecutorThread.Start();
        }

        public void DoASyncPayment(string PaymentAmount, string Tashim, string InvoiceNumber, string pcposAppId, DateTime Date, ITransactionDoneHandler handler)
        {
            int expectedResponseCount = 1;
            if (!IsExecutionInProgress)
            {
                _transactionResults.Clear();
            }
            ThreadStart currntExection = () =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست");
                    return;
                }
                else if (_executor == null)
                {
                    handler.OnFinish("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید");
                    return;
                }
                InitForNewExecution();
                int shebaCount;
                var command = CommandMessageUtil.MakePaymentCommand(PaymentAmount, Tashim, InvoiceNumber, pcposAppId, Date, out shebaCount);
                _executor.ExecuteCommand(command, handler, expectedResponseCount, TimeOutPerTransaction, DisablePosResponse, ResponseConnectionMode);
            };

            _currentExecutorThread = new Thread(currntExection) { IsBackground = true };
            _currentExecutorThread.Start();
        }

        //Synchronize Bill Payment
        public BillPaymentResult[] DoSyncBillPayment(string paymentIds, string billIds, DateTime date)
        {
            _executionFinished.Reset();
            DoASyncBillPayment(paymentIds, billIds, date, this);
            _executionFinished.WaitOne();
            BillPaymentResult[] result;
            if (_transactionResults.Count > 0)
            {
                // Every collected result is cast to BillPaymentResult, one per bill response.
                result = _transactionResults.ConvertAll(c =>
                {
                    return (BillPaymentResult)c;
                }).ToArray();
            }
            else
            {
                result = new BillPaymentResult[] { new BillPaymentResult { ErrorCode = -1, ErrorMsg = _finishMsg } };
            }

            return result;
        }

        public void DoASyncBillPayment(string PaymentIds, string BillIds, DateTime Date, ITransactionDoneHandler handler)
        {
            int expectedResponseCount = 1;
            if (!IsExecutionInProgress)
            {
                _transactionResults.Clear();
            }

            ThreadStart currntExection = () =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست");
                    return;
                }
                else if (_executor == null)
                {
                    handler.OnFinish("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید");
                    return;
                }
                string message = "";
                // The payment and bill id lists must split on ';' into the same number of parts.
                if (!CheckBillParam(PaymentIds, BillIds, ref message))
                {
                    handler.OnFinish("فرمت درخواست ورودی صحیح نیست" + message);
                    return;
                }
                InitForNewExecution();
                // expectedResponseCount is overwritten with the number of payment ids, so the
                // executor waits for one response per bill.
                var command = CommandMessageUtil.MakeBillCommand(PaymentIds, BillIds, Date, out expectedResponseCount);
                // The 10-bill limit is checked after the frame is built, so a refused request
                // still uses up a message id.
                if (expectedResponseCount > 10)
                {
                    handler.OnFinish("فراخوانی درخواست برای حداکثر ۱۰ قبض مجاز است");
                    return;
                }
                _executor.ExecuteCommand(command, handler, expectedResponseCount, TimeOutPerTransaction, DisablePosResponse, ResponseConnectionMode);
            };

            _currentExecutorThread = new Thread(currntExection) { IsBackground = true };
            _currentExecutorThread.Start();
        }

        //Asynchronize Inquiry
        public void DoASyncInquiry(ITransactionDoneHandler handler)
        {
            int expectedResponseCount = 1;
            if (!IsExecutionInProgress)
            {
                _transactionResults.Clear();
            }
            ThreadStart currntExection = () =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست");
                    return;
                }
                else if (_executor == null)
                {
                    handler.OnFinish("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید");
                    return;
                }
                InitForNewExecution();
                var command = CommandMessageUtil.MakeInquiryCommand();
                _executor.ExecuteCommand(command, handler, expectedResponseCount, TimeOutPerTransaction, DisablePosResponse, ResponseConnectionMode);
            };

            _currentExecutorThread = new Thread(currntExection) { IsBackground = true };
            _currentExecutorThread.Start();
        }

        public void DoASyncPaymentWithInquiry(int inquiryCode, string PaymentAmount, string Tashim, string InvoiceNumber, DateTime Date, ITransactionDoneHandler handler)
        {
            int expectedResponseCount = 1;
            if (!IsExecutionInProgress)
            {
                _transactionResults.Clear();
            }
            ThreadStart currntExection = () =>
            {
                if (IsExecutionInProgress)
                {
                    handler.OnFinish("هم‌اکنون درخواست قبلی در حال اجرا است و امکان درخواست جدید نیست");
                    return;
                }
                else if (_executor == null)
                {
                    handler.OnFinish("ابتدا می‌بایست سوکت یا سریال را با فراخوانی توابع مربوطه مقداردهی اولیه کنید");
                    return;
                }
                else if (inquiryCode <= 0)
                {
                    handler.OnFinish("کد استعلام صحیح نیست");
                    return;
                }
                InitForNewExecution();
                int shebaCount;
                var command = CommandMessageUtil.MakePaymentWithInquiryCommand(inquiryCode, PaymentAmount, Tashim, InvoiceNumber, Date, out shebaCount);
                _executor.ExecuteCommand(command, handler, expectedResponseCount, TimeOutPerTransaction, DisablePosResponse, ResponseConnectionMode);
            };

            _currentExecutorThread = new Thread(currntExection) { IsBackground = true };
            _currentExecutorThread.Start();
        }

        /// <summary>
        /// This method is public, so a caller can also clear collected results and pending invoice
        /// numbers between runs.
        /// </summary>
        public void InitForNewExecution()
        {
            _transactionResults.Clear();
            CommandMessageUtil.ClearMaps();
        }

        /// <summary>
        /// Results accumulate in arrival order.
        /// </summary>
        public void OnTransactionDone(TransactionResult result)
        {
            _transactionResults.Add(result);
        }

        /// <summary>
        /// The message is stored before the event is set, so the waiting DoSync* thread reads the
        /// current text.
        /// </summary>
        public void OnFinish(string message)
        {
            _finishMsg = message;
            _executionFinished.Set();
        }

        public int TimeOutPerTransaction
        {
            get
            {
                return _timeOutPerTransaction;
            }
            set
            {
                // Only values strictly between 60000 and 300000 are kept; others are ignored and
                // the previous value stays. For example, 60000 and 300000 are rejected, while
                // 60001 and 299999 are accepted. The default is 120000.
                if (value > 60000 && value < 300000)
                {
                    _timeOutPerTransaction = value;
                }
            }
        }

        /// <summary>
        /// Passed unchanged to the executor with each command.
        /// </summary>
        public bool DisablePosResponse { get; set; }

        /// <summary>
        /// Passed unchanged to the executor with each command.
        /// </summary>
        public bool ResponseConnectionMode { get; set; }

        /// <summary>
        /// Aborts the worker, waits while it reports Running, closes the transport and clears the
        /// in-progress flag. Any exception from Abort is swallowed.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (_currentExecutorThread != null)
                {
                    _currentExecutorThread.Abort();
                }
            }
            catch (Exception)
            {
            }
            // Polls every 10 ms until the thread leaves the Running state.
            while (_currentExecutorThread != null && _currentExecutorThread.ThreadState == ThreadState.Running)
            {
                Thread.Sleep(10);
            }
            if (_executor != null)
            {
                _executor.Close();
            }
            // The flag is cleared here as well because an aborted worker may never reach
            // CommandExecuter.OnFinish.
            IsExecutionInProgress = false;
        }

        /// <summary>
        /// Only the counts are compared. "1;2" against "a" gives 2 versus 1 and fails, while "1;2"
        /// and "a;" both split into 2 parts and pass.
        /// </summary>
        private bool CheckBillParam(string PaymentIds, string BillIds, ref string Message)
        {
            string[] paymentData = PaymentIds.Split(';');
            string[] billData = BillIds.Split(';');
            if (!(paymentData.GetLength(0) == billData.GetLength(0)))
            {
                Message = "تعداد شناسه قبض ها و شناسه پرداخت ها برابر نیست";
                return false;
            }
            return true;
        }
    }
}
