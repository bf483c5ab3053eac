using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// A session description (RFC 4566) passed between the SIP stack and its users.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CA5BD064-98AF-484E-9ADD-9DE09B8EDE0E")]
    public interface ISessionDescription
    {
        /// <summary>
        /// The SDP text, lines ended by CRLF.
        /// </summary>
        string GetText();
    }
}
