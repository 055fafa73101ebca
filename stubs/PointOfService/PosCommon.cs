// Stand-in for Microsoft.PointOfService.PosCommon (POS for .NET SDK): what every device class has, with the UPOS state
// rules (open, claim, enable) that the SDK's base service objects apply before a device member runs.
using System;
using System.Collections.Generic;

namespace Microsoft.PointOfService
{
    public abstract class PosCommon : IDisposable
    {
        private bool claimed;
        private bool deviceEnabled;
        private readonly Dictionary<string, object> statistics = new Dictionary<string, object>();

        public ControlState State { get; private set; } = ControlState.Closed;

        public string DevicePath { get; set; }

        public abstract event DirectIOEventHandler DirectIOEvent;

        public abstract event DeviceErrorEventHandler ErrorEvent;

        public abstract string CheckHealthText { get; }

        public virtual bool Claimed => claimed;

        public virtual bool DeviceEnabled
        {
            get => deviceEnabled;
            set
            {
                VerifyState(true, false);
                deviceEnabled = value;
            }
        }

        public virtual void Open()
        {
            if (State != ControlState.Closed) throw new PosControlException("The device is already open", ErrorCode.Illegal);
            State = ControlState.Idle;
        }

        /// <summary>
        /// The timeout is ignored and the claim succeeds at once. In POS for .NET, a claim held by
        /// another application makes Claim wait up to timeout milliseconds and then fail.
        /// </summary>
        public virtual void Claim(int timeout)
        {
            VerifyState(false, false);
            claimed = true;
        }

        public virtual void Release()
        {
            VerifyState(true, false);
            deviceEnabled = false;
            claimed = false;
        }

        public virtual void Close()
        {
            VerifyState(false, false);
            Dispose(true);
        }

        public abstract string CheckHealth(HealthCheckLevel level);

        public abstract DirectIOData DirectIO(int command, int data, object obj);

        protected void VerifyState(bool mustBeClaimed, bool mustBeEnabled)
        {
            if (State == ControlState.Closed) throw new PosControlException("The device is closed", ErrorCode.Closed);
            if (mustBeClaimed && !claimed) throw new PosControlException("The device is not claimed", ErrorCode.NotClaimed);
            if (mustBeEnabled && !deviceEnabled) throw new PosControlException("The device is disabled", ErrorCode.Disabled);
        }

        protected void SetStatisticValue(string name, object value)
        {
            statistics[name] = value;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Releases the device: the object is closed afterwards.</summary>
        protected virtual void Dispose(bool disposing)
        {
            deviceEnabled = false;
            claimed = false;
            State = ControlState.Closed;
        }
    }
}
