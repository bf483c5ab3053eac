using System;
using System.Runtime.InteropServices;

namespace CYNOVIA
{
    /// <summary>
    /// The sound card of the machine as a local media term.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("FF0693FE-287E-4007-9D9F-0DD39ACE12C2")]
    public interface ILocalAudioDevice : ILocalMediaTerm
    {
        double PlaybackVolume { get; set; }
    }
}
