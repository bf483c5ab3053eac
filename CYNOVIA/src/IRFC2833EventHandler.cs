using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// Events of a local RTP term.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("DAEA3A1B-B00F-4436-AFDF-B66792F3CB3E")]
    public interface IRFC2833EventHandler
    {
        /// <summary>
        /// A digit received as an RFC 2833 event: "0".."9", "*", "#", "A".."D".
        /// </summary>
        void OnReceivedDigit(string digit);

        void OnReceivedFirstRtpPacket(string remoteIpAddress, int remotePort);
    }
}
