/*
 * Wraps work started on the thread pool with Task.Run in a Job, or in a Job<T> that has a result.
 * Callers can wait with no limit, with a limit in milliseconds, or until a cancellation source
 * fires. The token given to Run only keeps the work from starting if it is cancelled first; it
 * does not stop work already running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlreLix.PCPOS.Sadad.Core.Jobs
{
    public class JobCancellationTokenSource : CancellationTokenSource
    {
    }

    /// <summary>
    /// کار پس زمینه روی استخر نخ ها
    /// </summary>
    public class Job
    {
        protected Job(Task task)
        {
            Task = task;
        }

        protected Task Task { get; }

        public static Job Run(Action action, string name = null, JobCancellationTokenSource cancel = null, object state = null)
        {
            return new Job(Task.Run(action, cancel?.Token ?? CancellationToken.None));
        }

        public static Job<T> Run<T>(Func<T> function, string name = null, JobCancellationTokenSource cancel = null)
        {
            return new Job<T>(Task.Run(function, cancel?.Token ?? CancellationToken.None));
        }

        /// <summary>
        /// A failure of the action comes back from Wait wrapped in an AggregateException.
        /// </summary>
        public void Wait() => Task.Wait();

        public bool Wait(int timeout) => Task.Wait(timeout);

        /// <returns>false اگر پیش از پایان کار لغو شد</returns>
        public bool Wait(JobCancellationTokenSource cancel)
        {
            try
            {
                // Cancelling ends only the wait: the task goes on running after false is returned.
                Task.Wait(cancel.Token);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }

    public class Job<T> : Job
    {
        internal Job(Task<T> task) : base(task)
        {
        }

        /// <summary>
        /// Blocks until the function finishes.
        /// </summary>
        public T Result => ((Task<T>)Task).Result;
    }
}
