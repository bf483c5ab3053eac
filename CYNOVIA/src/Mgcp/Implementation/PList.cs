/*
 * Singly linked list node pairing one request's data with the next node.
 */
namespace CYNOVIA.Mgcp.Implementation
{
    public class PList
    {
        public RequestDataClass RequestData { get; set; }
        public PList Next { get; set; }
    } 
}
