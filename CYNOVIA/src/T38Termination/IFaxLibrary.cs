/*
 * COM interface (IUnknown) to a T.38 fax library. CreateT38Session builds a session in one call.
 * BeginCreateT38Session takes only the local endpoint, with localPort passed by ref so the call
 * can write back a port, and IT38Session.EndCreate later supplies the remaining parameters.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.T38Termination
{
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("2F159CAC-9F92-428e-AAA5-A571CB4966B2")]
    [ComVisible(true)]
    public interface IFaxLibrary
    {
        void Create(IFaxLibraryUser user);
        IT38Session CreateT38Session(string name, IT38SessionEventHandler eventHandler, 
            FaxSessionMode mode, string fileName, string localAddress, int localPort, 
            string remoteAddress, int remotePort, string identity, string pageHeaderInfo, bool useEcm);
        void Destroy();
        IT38Session BeginCreateT38Session(string name, IT38SessionEventHandler eventHandler, 
            string localAddress, ref int localPort);
    }

}
