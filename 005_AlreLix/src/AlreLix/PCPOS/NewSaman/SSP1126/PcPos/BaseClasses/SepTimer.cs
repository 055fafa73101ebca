using System.Timers;
using AlreLix.PCPOS.NewSaman.SSP1126.PcPos.Infrastructure;

namespace AlreLix.PCPOS.NewSaman.SSP1126.PcPos.BaseClasses
{
    /// <summary>
    /// One-shot timer of a PcPos step: raises SSPPosTimeout and sets EndofTimer when the time runs out.
    /// </summary>
    internal class SepTimer
    {
        private readonly Timer _timer = new Timer { AutoReset = false };
        private int _time;

        internal event PcPos.SSPPosTimeoutDelegate SSPPosTimeout;

        internal AsyncType AsyncType { get; set; }

        internal bool EndofTimer { get; private set; }

        internal void InitTimer()
        {
            _timer.Elapsed += (sender, e) =>
            {
                EndofTimer = true;
                SSPPosTimeout?.Invoke();
            };
        }

        /// <param name="time">miliseconds; 0 restarts with the last time</param>
        internal void SetTimer(int time)
        {
            _timer.Stop();
            if (time > 0)
                _time = time;
            EndofTimer = false;
            if (_time <= 0)
                return;
            _timer.Interval = _time;
            _timer.Start();
        }

        internal void UnSetTimer()
        {
            _timer.Stop();
        }
    }
}
