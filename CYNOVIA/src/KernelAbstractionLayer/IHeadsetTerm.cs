/*
 * Headset term for the media control client: the ITerm operations plus starting and stopping
 * announcements and records, as ICallTerm also offers them.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("ABAE7062-10C0-4082-B2AA-9718B078EC36")]
    public interface IHeadsetTerm : ITerm
    {
        void StartAnnouncement(string descriptor, int repeatCount);

        void StopAnnouncement();

        void StartRecord(ref string recordId, string destinationId, int recordMode);

        void StopRecord();
    }
}
