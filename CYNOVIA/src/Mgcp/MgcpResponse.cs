using System.Collections.Generic;

namespace CYNOVIA.Mgcp
{
    /// <summary>
    /// An MGCP response: the return code, the parameter lines (a name may repeat) and an optional SDP.
    /// </summary>
    public class MgcpResponse
    {
        public int ResponseCode { get; set; }
        public Dictionary<string, List<string>> Parameters { get; private set; }
        public string SessionDescription { get; set; }

        public MgcpResponse()
        {
            Parameters = new Dictionary<string, List<string>>();
        }
    }
}
