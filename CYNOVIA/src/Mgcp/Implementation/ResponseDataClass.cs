/*
 * Holds raw response bytes, its remote endpoint, and the pending request linked to it.
 */
using System.Net;

namespace CYNOVIA.Mgcp.Implementation
{
    public class ResponseDataClass
    {
        public byte[] Data { get; set; }
        public EndPoint RemoteEndPoint { get; set; }
        public PendingRequest PendingRequest { get; set; }
    }  
}
