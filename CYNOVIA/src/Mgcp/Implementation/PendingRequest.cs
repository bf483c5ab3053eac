namespace CYNOVIA.Mgcp.Implementation
{
    /// <summary>
    /// A request of the MGCP engine that waits for its response.
    /// </summary>
    public class PendingRequest
    {
    }
}
