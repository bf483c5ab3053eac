using System.Collections.Generic;

namespace CYNOVIA.Mgcp
{
    /// <summary>
    /// An MGCP command: "&lt;Comand&gt; &lt;TransactionId&gt; &lt;Endpoint&gt; &lt;MgcpVersion&gt;", the parameter lines
    /// ("C: ...") and an optional SDP.
    /// </summary>
    public class MgcpRequest
    {
        public string Comand { get; set; }
        public int TransactionId { get; set; }
        public string Endpoint { get; set; }
        public string MgcpVersion { get; set; }
        public string SessionDescription { get; set; }
        public Dictionary<string, string> Parameters { get; private set; }

        public MgcpRequest()
        {
            Parameters = new Dictionary<string, string>();
        }
    }
}
