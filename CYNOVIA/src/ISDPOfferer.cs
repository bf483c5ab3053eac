using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// Receives the outcome of an offer made through <see cref="ISDPAgent.Offer"/>; answer is null when status is not 2xx.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("A2EDD6DA-5D0B-4714-940D-EA35D221C0BC")]
    public interface ISDPOfferer
    {
        void Answer(ISDPAgent answerer, ISessionDescription answer, StatusCode status, string statusText);
    }
}
