namespace CYNOVIA
{
    /// <summary>
    /// Handles a DTMF digit received by a call; returns true when the handlers after it are not to be called.
    /// </summary>
    public delegate bool DtmfEventHandler(string digit);
}
