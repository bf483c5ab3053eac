/*
 * Lets COM callers read the headers of a SIP message by position, each as a name and value pair.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("E9B17B7E-5364-4F33-99AD-6F057308B5CC")]
    public interface IMessageHeaders
    {
        int Count { get; }

        void GetHeader(int index, out string name, out string value);
    }
}
