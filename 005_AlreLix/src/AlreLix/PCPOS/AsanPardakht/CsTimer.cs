/*
 * Millisecond stopwatch with a timeout. Start records the current wall-clock time, and IsTimeOut,
 * ElapsedTime and RemainTime all measure from it. Stop only clears the started flag.
 */
using System;

namespace AlreLix.PCPOS.AsanPardakht
{
    internal class CsTimer
    {
        private bool _started;
        private DateTime _time;

        public CsTimer(long timeout)
        {
            TimeOut = timeout;
            _started = false;
        }

        public CsTimer()
        {
            _started = false;
        }

        public long TimeOut { get; set; }

        public void Start()
        {
            _started = true;
            _time = DateTime.Now;
        }

        public void Stop()
        {
            _started = false;
        }

        public bool IsTimeOut()
        {
            // Returns false while the timer is stopped, however much time has passed.
            return _started && ElapsedTime() > TimeOut;
        }

        public bool IsActive()
        {
            return _started;
        }

        public long ElapsedTime()
        {
            TimeSpan diff;
            // Measured from the last Start. Before any Start, _time is DateTime's default value,
            // so the result is very large.
            diff = DateTime.Now - _time;
            return (long) diff.TotalMilliseconds;
        }

        public long RemainTime()
        {
            TimeSpan diff;
            diff = DateTime.Now - _time;
            long res = TimeOut - (long) diff.TotalMilliseconds;
            // Clamped to at least 1 so a caller never gets a zero or negative wait. For example,
            // TimeOut 5000 after 6000 ms gives 1, not -1000.
            if (res < 1)
                res = 1;
            return res;
        }
    }
}
