/*
 * Empty COM interface returned by IMediaConnection.GetMediaControl; MediaControlWrapper implements
 * it around a kernel.
 */
using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("BDEBCD6F-B7C6-457D-8114-1C5BFCB4C4DD")]
    public interface IMediaControl
    {
    }
}
