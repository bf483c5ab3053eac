namespace CYNOVIA.Application
{
    /// <summary>
    /// How the numbers of a call group are dialled (the mode attribute of &lt;g&gt;).
    /// </summary>
    public enum CallGroupMode
    {
        serial,
        parallel,
        queue
    }
}
