using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    /// <summary>
    /// Events of the softswitch to the media control client given to <see cref="IMediaConnection.Connect"/>.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("9ECD11C3-31E8-4280-8AE1-5B078DD44632")]
    public interface IMediaEventSink
    {
        void TermInfo(ITerm term, TermState state);

        void TermAborted(int termId, int cause);

        void TermProceeding(ITerm term, string text);

        void AnnouncementStopped(MediaTermOwnerType ownerType, int id);

        /// <summary>
        /// result is 0 on success, -1 on failure.
        /// </summary>
        void FaxModemFinished(int result, ICallTerm term);
    }
}
