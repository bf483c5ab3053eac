using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// Registrar of local users: the SIP stack authenticates REGISTER requests with the passwords given here.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("83E16F34-10BD-4368-9A0D-A8FC0703F034")]
    public interface IRegisterAuthServer
    {
        string GetUserPassword(string userName);

        /// <summary>
        /// Null: the user was registered or renewed; a SIP status (300 and above) refuses the REGISTER
        /// with that response.
        /// </summary>
        StatusCode OnUserRegistered(string userName, string contact, int expires);
    }
}
