using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("6D36713A-A7BE-4E97-91C4-60BE33127913")]
    public interface ICallTerm : ITerm
    {
        void StartAnnouncement(string descriptor, int repeatCount);

        void StopAnnouncement();

        /// <summary>
        /// recordMode 1 is speech recognition with destinationId as the command list; recordId returns the name of
        /// the record.
        /// </summary>
        void StartRecord(ref string recordId, string destinationId, int recordMode);

        void StopRecord();

        void Redirect(int direction, string cid, string called, int media);

        void Activate();

        /// <summary>
        /// faxModemParameters: a root element of "par" elements with "name" and "value" (mode, action, filename).
        /// </summary>
        void StartFaxModem(string faxModemParameters);

        void StopFaxModem();
    }
}
