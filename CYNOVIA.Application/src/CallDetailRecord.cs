using System;

namespace CYNOVIA.Application
{
    /// <summary>
    /// One call as CdrEventSink gathers it and CdrWriter writes it.
    /// </summary>
    public class CallDetailRecord
    {
        public string callerId;
        public string serviceId;
        public string calledId;
        public string abonentBRouteId;
        public DateTime? startCallA;
        public TimeSpan? durationA;
        public DateTime? startCallB;
        public TimeSpan? durationB;
        public string recordedAudio;
        public int abortStatusCode;
        public string abortStatusText;
    }
}
