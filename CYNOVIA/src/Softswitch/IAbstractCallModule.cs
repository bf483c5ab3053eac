using System;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// A module that makes and receives the calls of one URI scheme (SIP, ISUP). The kernel picks
    /// the module by the scheme of the called URI.
    /// </summary>
    public interface IAbstractCallModule
    {
        AbstractCallUriScheme AbstractCallUriScheme { get; }

        /// <summary>
        /// Returns the call at once; the callback gets null when the call is answered, or the
        /// failure.
        /// </summary>
        AbstractCall BeginCreateOutgoingCall(string callerId, AbstractCallUri calledId, Action<Exception> callback);

        bool TryGetCall(int id, out AbstractCall call);

        event Action<AbstractCall> IncomingCallCreated;

        event Action<bool> AvailabilityChanged;
    }
}
