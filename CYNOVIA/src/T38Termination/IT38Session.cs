/*
 * COM session handle. EndCreate completes a session begun with BeginCreateT38Session by supplying
 * the mode, file, remote endpoint and fax options.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.T38Termination
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("70AAD2B5-F822-47d1-96E2-5CA6EE51C6F4")]
    public interface IT38Session
    {
        void Destroy();
        void PollEvents();
        void EndCreate(FaxSessionMode mode, string fileName, string remoteAddress, int remotePort, string identity, string pageHeaderInfo, bool useEcm);
    }
}
