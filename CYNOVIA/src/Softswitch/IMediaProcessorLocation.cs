using System.Collections.Generic;

namespace CYNOVIA.Softswitch
{
    /// <summary>
    /// Where the media of a point is processed: in this process, at a remote media server, or at a SIP user agent.
    /// </summary>
    public interface IMediaProcessorLocation
    {
        List<string> HostNames { get; }
    }
}
