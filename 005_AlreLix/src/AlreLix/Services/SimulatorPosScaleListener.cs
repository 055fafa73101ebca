/*
 * Produces simulated weight readings through WeightReceived from a background loop that cycles
 * through five fixed target weights. Each cycle rises in six unstable one-second steps, then
 * repeats the stable target every two seconds for ten seconds. It then falls in four unstable 750
 * ms steps to zero and reports a stable zero for ten seconds. Start and Stop share a lock over the
 * token source and task, and events are raised on the loop's thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlreLix.Services.Interfaces;

namespace AlreLix.Services
{
    public sealed class SimulatorPosScaleListener : IPosScaleListener, IDisposable
    {
        /// <summary>
        /// Targets for successive cycles, taken in order and repeating after the fifth.
        /// </summary>
        private static readonly decimal[] SimulationWeights = { 1.245m, 2.780m, 0.935m, 3.410m, 1.860m };
        private readonly object _sync = new object();
        /// <summary>
        /// Non-null while a simulation runs; Start uses it as the running flag.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _simulationTask;

        public event EventHandler<PosScaleWeightEventArgs> WeightReceived;

        public void Start()
        {
            lock (_sync)
            {
                // A second Start while a simulation is running does nothing.
                if (_cts != null)
                {
                    return;
                }

                _cts = new CancellationTokenSource();
                _simulationTask = Task.Run(() => RunSimulationAsync(_cts.Token));
            }
        }

        public void Stop()
        {
            CancellationTokenSource ctsToStop;
            Task taskToStop;

            // The fields are swapped out under the lock and the wait happens outside it, so a
            // concurrent Start can create a new run without waiting here.
            lock (_sync)
            {
                ctsToStop = _cts;
                taskToStop = _simulationTask;
                _cts = null;
                _simulationTask = null;
            }

            if (ctsToStop == null)
            {
                return;
            }

            try
            {
                ctsToStop.Cancel();
                // Waits at most two seconds, and a timeout is not reported. A cancelled delay
                // makes Wait throw an AggregateException holding one OperationCanceledException,
                // which the filter absorbs; any other exception propagates after the source is
                // disposed.
                taskToStop?.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Count == 1 && ex.InnerException is OperationCanceledException)
            {
                // Cancelled — no unexpected exception.
            }
            finally
            {
                ctsToStop.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task RunSimulationAsync(CancellationToken token)
        {
            var index = 0;
            while (!token.IsCancellationRequested)
            {
                var targetWeight = SimulationWeights[index % SimulationWeights.Length];
                index++;

                await SimulatePlacementAsync(targetWeight, token).ConfigureAwait(false);
                await HoldStableWeightAsync(targetWeight, TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
                await SimulateRemovalAsync(targetWeight, token).ConfigureAwait(false);
                await HoldStableWeightAsync(0m, TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
            }
        }

        private async Task SimulatePlacementAsync(decimal targetWeight, CancellationToken token)
        {
            for (var step = 1; step <= 6; step++)
            {
                // Step s of 6 gives target × s / 6 to three decimals. For 1.245, step 1 is 0.2075,
                // rounded away from zero to 0.208, and step 6 is exactly 1.245.
                var currentWeight = Math.Round(targetWeight * step / 6m, 3, MidpointRounding.AwayFromZero);
                RaiseWeightReceived(currentWeight, isStable: false);
                await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false);
            }
        }

        private async Task SimulateRemovalAsync(decimal currentWeight, CancellationToken token)
        {
            for (var step = 3; step >= 0; step--)
            {
                // Steps 3, 2 and 1 give three, two and one quarter of the weight, then exactly 0.
                // For 1.245 the readings are 0.934, 0.623, 0.311 and 0.
                var removingWeight = step == 0 ? 0m : Math.Round(currentWeight * step / 4m, 3, MidpointRounding.AwayFromZero);
                RaiseWeightReceived(removingWeight, isStable: false);
                await Task.Delay(TimeSpan.FromMilliseconds(750), token).ConfigureAwait(false);
            }
        }

        private async Task HoldStableWeightAsync(decimal value, TimeSpan duration, CancellationToken token)
        {
            // Ten seconds gives 5 readings two seconds apart; durations under two seconds still
            // give one reading.
            var iterations = Math.Max(1, (int)(duration.TotalSeconds / 2));
            for (var i = 0; i < iterations; i++)
            {
                RaiseWeightReceived(value, isStable: true);
                await Task.Delay(TimeSpan.FromSeconds(2), token).ConfigureAwait(false);
            }
        }

        private void RaiseWeightReceived(decimal value, bool isStable)
        {
            // Handlers run synchronously on the simulation thread, so a slow handler delays the
            // next reading, and one that throws ends the loop.
            WeightReceived?.Invoke(this, new PosScaleWeightEventArgs(value, isStable));
        }
    }
}
