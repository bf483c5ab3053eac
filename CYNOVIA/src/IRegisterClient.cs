using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// A registration of the stack at a remote registrar, made by <see cref="IMediaGateway.BeginRegisterUAC"/>.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("E5D3280D-DC66-41D8-BA01-61DB1EA02FEF")]
    public interface IRegisterClient
    {
        void Unregister();
    }
}
