using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// Relays UDP datagrams between two remote endpoints through two local ports (T.38 between two calls).
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("1D706AA5-E4FB-4A01-AF09-DAE97C77C5AF")]
    public interface IUdpProxy
    {
        void Destroy();

        /// <summary>
        /// Opens side 1 toward the remote address and port.
        /// </summary>
        void Connect1(string remoteAddress, int remotePort, out string localAddress, out int localPort);

        /// <summary>
        /// Opens side 2 on the local address that reaches remoteHost; its remote port comes later through EndConnect2.
        /// </summary>
        void BeginConnect2(string remoteHost, out string localAddress, out int localPort);

        void EndConnect2(string remoteAddress, int remotePort);
    }
}
