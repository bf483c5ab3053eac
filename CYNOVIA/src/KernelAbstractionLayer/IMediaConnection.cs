using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    /// <summary>
    /// The COM entry of the softswitch for a media control client.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("591A83EF-E51C-43E8-9943-7943C4F82869")]
    public interface IMediaConnection
    {
        void Connect(IMediaEventSink eventSink);

        void GetVersionInfo();

        IMediaControl GetMediaControl();
    }
}
