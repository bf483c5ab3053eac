/*
 * Holds one request's raw bytes together with its remote endpoint.
 */
using System.Net;

namespace CYNOVIA.Mgcp.Implementation
{
    public class RequestDataClass
    {
        public byte[] Data { get; set; }
        public EndPoint RemoteEndPoint { get; set; }
    }
}
