/*
 * Disposable listener that raises WeightReceived events between Start and Stop.
 */
using System;

namespace AlreLix.Services.Interfaces
{
    public interface IPosScaleListener : IDisposable
    {
        event EventHandler<PosScaleWeightEventArgs> WeightReceived;
        void Start();
        void Stop();
    }
}
