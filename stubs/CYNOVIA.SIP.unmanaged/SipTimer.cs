// Stand-in for the native library CYNOVIA.SIP.unmanaged.dll: a timer of its SIP stack, run by
// MediaGateway.HandleEvents on the processor thread.

using System;

namespace CYNOVIA.SIP.unmanaged
{
    internal class SipTimer
    {
        public readonly DateTime Due;
        public readonly Action Callback;
        public bool IsCancelled { get; private set; }

        public SipTimer(DateTime due, Action callback)
        {
            Due = due;
            Callback = callback;
        }

        public void Cancel()
        {
            IsCancelled = true;
        }
    }
}
