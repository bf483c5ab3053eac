/*
 * COM interface that answers a REFER transaction with a status and text, and reports subscription
 * state, status and text through Notify.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    [Guid("D6A9A819-36E8-42e5-B003-379A7A0EA19C")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IReferee
    {
        void AnswerReferTransaction(StatusCode status, string text);

        void Notify(EventSubscriptionState state, StatusCode status, string statusText);

    } // IReferee
}
