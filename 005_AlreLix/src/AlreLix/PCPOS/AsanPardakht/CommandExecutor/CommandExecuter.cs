/*
 * Base class for the transports that send a command frame to the POS and report back to an
 * ITransactionDoneHandler. Subclasses implement ExecuteCommand and Close. The shared helpers send
 * each failure through ExecutionError, which closes the transport and then calls OnFinish.
 * OnFinish clears PCPos.IsExecutionInProgress before it notifies Handler, so Handler must already
 * be assigned when any error or finish path runs.
 */
using System;

namespace AlreLix.PCPOS.AsanPardakht.CommandExecutor
{
    abstract class CommandExecuter
    {
        protected CsTimer ExecutionTimer = new CsTimer();
        protected int ExpectedResponseCount;
        protected ITransactionDoneHandler Handler;
        protected const int MaxCommandLen = 1000;

        public abstract void ExecuteCommand(byte[] command, ITransactionDoneHandler handler, int expectedResponseCount, int timeOutPerTransaction, bool disablePosResponse, bool responseConnectionMode);

        public abstract void Close();

        /// <summary>
        /// Close runs first. The exception message and stack trace, when ex is not null, are then
        /// appended to msg, and the combined text goes to the handler.
        /// </summary>
        protected void ExecutionError(Exception ex, string msg)
        {
            Close();
            string stackTrace = "";
            if (ex != null)
            {
                stackTrace += " Exception Message = " + ex.Message;
                stackTrace += " Exception Stack Trace = " + ex.StackTrace;
            }
            OnFinish(msg + stackTrace);
        }

        protected void ExecutionError(string msg)
        {
            ExecutionError(null, msg);
        }

        protected void ExecutionError(Exception ex)
        {
            ExecutionError(ex, "");
        }

        protected void OnFinish(string msg)
        {
            PCPos.IsExecutionInProgress = false;
            Handler.OnFinish(msg);
        }

        /// <summary>
        /// A false result means the timeout error has already been reported and the execution is
        /// finished.
        /// </summary>
        protected bool CheckTimeOut()
        {
            if (ExecutionTimer.IsTimeOut())
            {
                ExecutionError("‍مدت زمان تنظیم شده برای دریافت پاسخ به اتمام رسید");
                return false;
            }

            return true;
        }

        /// <summary>
        /// True for error codes 402, 501, 502 and 909, the codes that end the execution.
        /// </summary>
        public bool PosRequsetToFinishExecution(TransactionResult result)
        {
            return result.ErrorCode == 402 || result.ErrorCode == 501 || result.ErrorCode == 502 || result.ErrorCode == 909;
        }
    }
}
