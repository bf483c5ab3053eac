/*
 * COM interface that accepts a session description offer with its offerer, and can cancel the
 * latest offer.
 */
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("7AD376BB-FFE5-423b-A58D-09AE6909BE6F")]
    public interface ISDPAgent
    {
        void Offer(ISessionDescription offer, ISDPOfferer offerer);

        void CancelLastOffer();
    }
}
