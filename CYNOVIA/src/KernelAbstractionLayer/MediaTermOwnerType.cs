using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    /// <summary>
    /// What the id of <see cref="IMediaEventSink.AnnouncementStopped"/> names.
    /// </summary>
    [ComVisible(true)]
    [Guid("78FFC170-ED9F-4773-9F02-CB7CAE71A366")]
    public enum MediaTermOwnerType
    {
        term
    }
}
